// Stand-in for the key device, which these machines lack: not the device itself, only what the SDK
// sends and reads, answered from what it is sent. It reads and writes the JSON itself, without the
// SDK's classes, so that a run checks the SDK's side of the wire.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace stubs
{
    public class DeviceStub
    {
        public int port;
        public int hw;
        public int power = 90;
        public int rssi = -60;
        public int qos = 2;
        public bool muted;
        /// <summary>
        /// The device clock runs this many seconds ahead of the system's Unix time.
        /// </summary>
        public long clockOffset;
        public JObject rgb = new JObject { ["color"] = 0, ["on"] = 0, ["off"] = 0 };
        public int repeat;
        public JArray keys = new JArray();
        public JObject kls = new JObject();
        public JObject eos = new JObject();
        public JObject eis = new JObject();
        /// <summary>
        /// Event log entries: time, evt, param1, param2, param3, remask1, remask2.
        /// </summary>
        public List<uint[]> log = new List<uint[]>();
        public List<IPEndPoint> links = new List<IPEndPoint>();
        public List<JObject> received = new List<JObject>();
        private Dictionary<string, int> keyMsgids = new Dictionary<string, int>();
        private TcpListener listener;
        private Socket link;
        private Thread thread;

        public DeviceStub(int port, int hw)
        {
            this.port = port;
            this.hw = hw;
        }

        public static void Main(string[] args)
        {
            DeviceStub stub = new DeviceStub(
                args.Length > 0 ? int.Parse(args[0]) : 5000,
                args.Length > 1 ? int.Parse(args[1]) : 2
            );
            stub.start();
            Console.WriteLine("device stand-in on 127.0.0.1:" + stub.port + ", hw " + stub.hw);
            string line;
            while ((line = Console.ReadLine()) != null) {
                stub.command(line);
            }
            stub.stop();
        }

        /// <summary>
        /// Port 0 picks a free port, which is then in port.
        /// </summary>
        public void start()
        {
            this.listener = new TcpListener(IPAddress.Loopback, this.port);
            this.listener.Start();
            this.port = ((IPEndPoint)this.listener.LocalEndpoint).Port;
            this.thread = new Thread(this.serve);
            this.thread.Start();
        }

        public void stop()
        {
            this.listener.Stop();
            this.drop();
            this.thread.Join();
        }

        private void drop()
        {
            lock (this) {
                try {
                    this.link?.Shutdown(SocketShutdown.Both);
                } catch (Exception) { }
                this.link?.Close();
            }
        }

        /// <summary>
        /// Serves one link at a time until the listener is stopped.
        /// </summary>
        private void serve()
        {
            while (true) {
                Socket s;
                try {
                    s = this.listener.AcceptSocket();
                } catch (Exception) {
                    return;
                }
                lock (this) {
                    this.link = s;
                    this.links.Add((IPEndPoint)s.RemoteEndPoint);
                    Console.WriteLine("link from " + s.RemoteEndPoint);
                    this.send("device", new JObject { ["DEV_TYPE_H"] = this.hw, ["SN"] = "STUB" + this.port });
                }
                this.read(s);
                Console.WriteLine("link ended");
            }
        }

        /// <summary>
        /// Splits the input into objects by counting braces, as the SDK does.
        /// </summary>
        private void read(Socket s)
        {
            byte[] buff = new byte[1024];
            List<byte> packet = new List<byte>();
            int depth = 0;
            int n;
            try {
                while ((n = s.Receive(buff)) > 0) {
                    for (int i = 0; i < n; i++) {
                        if (depth == 0 && buff[i] != '{') {
                            Console.WriteLine("byte outside an object: " + buff[i]);
                            continue;
                        }
                        packet.Add(buff[i]);
                        if (buff[i] == '{') {
                            depth++;
                        } else if (buff[i] == '}' && --depth == 0) {
                            this.handle(Encoding.UTF8.GetString(packet.ToArray()));
                            packet.Clear();
                        }
                    }
                }
            } catch (Exception ex) {
                Console.WriteLine(ex.Message);
            }
            s.Close();
        }

        private void handle(string text)
        {
            Console.WriteLine("received: " + text);
            JObject m;
            try {
                m = JObject.Parse(text);
            } catch (Exception ex) {
                Console.WriteLine(ex.Message);
                return;
            }
            lock (this.received) {
                this.received.Add(m);
                Monitor.PulseAll(this.received);
            }
            lock (this) {
                if (this.muted) {
                    return;
                }
                string code = (string)m["code"];
                string msgid = (string)m["msgid"];
                JObject content = m["content"] as JObject;
                if (code != "ack" && !string.IsNullOrEmpty(msgid)) {
                    this.write(new JObject { ["code"] = "ack", ["msgid"] = msgid });
                }
                switch (code) {
                    case "light":
                        this.rgb = (JObject)content["rgb"];
                        this.repeat = (int)content["repeat"];
                        Console.WriteLine("light " + this.rgb.ToString(Formatting.None) + " repeat " + this.repeat);
                        this.status();
                        break;
                    case "ioctrl":
                        this.setOutputs(this.kls, content["kls"]);
                        this.setOutputs(this.eos, content["eos"]);
                        this.status();
                        break;
                    case "time":
                        this.clockOffset = (long)content["time"] - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        this.send("time", new JObject { ["time"] = this.clock() });
                        break;
                    case "log":
                        this.sendLog((JObject)content["log"]);
                        break;
                    case "heartbeat":
                    case "heatbeat":
                        Console.WriteLine(code + " form, " + content[code] + " s");
                        break;
                    case "ack":
                        int key;
                        Console.WriteLine(this.keyMsgids.TryGetValue(msgid, out key) ?
                            "key " + key + " hit acknowledged" : "ack for no key message: " + msgid);
                        break;
                }
            }
        }

        /// <summary>
        /// Keeps outputs under the short names r/h/l that a status report carries.
        /// </summary>
        private void setOutputs(JObject outputs, JToken set)
        {
            if (set is JObject gpos) {
                foreach (JProperty p in gpos.Properties()) {
                    outputs[p.Name] = new JObject { ["r"] = p.Value["repeat"], ["h"] = p.Value["on"], ["l"] = p.Value["off"] };
                }
            }
        }

        private void sendLog(JObject req)
        {
            int filter = (int)req["filter"];
            List<uint[]> match = this.log.Where(e => filter == 0 || e[1] == filter).ToList();
            JArray items = new JArray(match.Skip((int)req["start"]).Take((int)req["maxLen"]).Select(
                e => string.Format("{0:x8}{1:x2}{2:x2}{3:x2}{4:x2}{5:x8}{6:x8}", e.Cast<object>().ToArray())
            ));
            this.send("log", new JObject {
                ["log"] = new JObject { ["start"] = req["start"], ["filter"] = filter, ["total"] = match.Count, ["items"] = items }
            });
        }

        private uint clock()
        {
            return (uint)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() + this.clockOffset);
        }

        private void status()
        {
            this.send("status", new JObject {
                ["rgb"] = this.rgb, ["keys"] = this.keys, ["kls"] = this.kls, ["eos"] = this.eos, ["eis"] = this.eis
            });
        }

        private void send(string code, JObject content)
        {
            this.write(new JObject { ["code"] = code, ["msgid"] = newMsgid(), ["content"] = content });
        }

        private static string newMsgid()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        private void write(JObject m)
        {
            this.write(m.ToString(Formatting.None));
        }

        private void write(string text)
        {
            lock (this) {
                try {
                    this.link?.Send(Encoding.UTF8.GetBytes(text));
                } catch (Exception ex) {
                    Console.WriteLine(ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs one typed command: key N, in N high|low, status, mute, unmute, drop or raw TEXT.
        /// </summary>
        public void command(string line)
        {
            string[] w = line.Trim().Split(' ');
            lock (this) {
                try {
                    switch (w[0]) {
                        case "key":
                            int key = int.Parse(w[1]);
                            uint now = this.clock();
                            string msgid = newMsgid();
                            this.keyMsgids[msgid] = key;
                            this.keys = new JArray(new JObject { ["key"] = key.ToString() });
                            this.log.Add(new uint[] { now, 1, (uint)key, 0, 0, 0, 0 });
                            this.write(new JObject {
                                ["code"] = "key", ["msgid"] = msgid, ["content"] = new JObject { ["keys"] = this.keys },
                                ["common"] = new JObject { ["power"] = this.power, ["rssi"] = this.rssi, ["qos"] = this.qos, ["time"] = now }
                            });
                            return;
                        case "in":
                            this.eis["ei" + int.Parse(w[1])] = w[2] == "high" ? "h" : w[2] == "low" ? "l" : throw new FormatException();
                            this.status();
                            return;
                        case "status":
                            this.status();
                            return;
                        case "mute":
                        case "unmute":
                            this.muted = w[0] == "mute";
                            return;
                        case "drop":
                            this.drop();
                            return;
                        case "raw":
                            this.write(line.TrimStart().Substring(4));
                            return;
                    }
                } catch (Exception) { }
            }
            Console.WriteLine("commands: key N | in N high|low | status | mute | unmute | drop | raw TEXT");
        }

        /// <summary>
        /// Waits up to ms for count received messages that match, and returns those found.
        /// </summary>
        public List<JObject> waitFor(Func<JObject, bool> match, int count, int ms)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            lock (this.received) {
                while (this.received.Count(match) < count && DateTime.Now < end) {
                    Monitor.Wait(this.received, 50);
                }
                return this.received.Where(match).ToList();
            }
        }
    }
}
