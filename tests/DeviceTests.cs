/*
 * Runs TormetraKeyDevice against a DeviceStub on a loopback port the system picks, with a new pair
 * for each test. connect starts the stub, hooks a callback that records each event with its
 * message under a lock and wakes waiters, lets a test set up the device before start, then waits
 * for the first CONNECTED event and for the stub to accept the link. Tests then drive either side,
 * with SDK calls on the device or typed commands on the stub, and check the recorded events with
 * waitEvents and what the stub received with its waitFor. Dispose stops the device before the
 * stub.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using stubs;
using Xunit;

namespace fenvetec.Tests
{
    /// <summary>
    /// Each test drives TormetraKeyDevice against the device stand-in on a free loopback port.
    /// </summary>
    public class DeviceTests : IDisposable
    {
        private DeviceStub stub;
        private TormetraKeyDevice device;
        /// <summary>
        /// Filled on the callback's thread and read on the test's, so every access locks the list
        /// itself.
        /// </summary>
        private List<KeyValuePair<TormetraKeyEvent, object>> events = new List<KeyValuePair<TormetraKeyEvent, object>>();
        /// <summary>
        /// When set, the callback throws after recording each UGLY_MSG event, so the event is still
        /// counted.
        /// </summary>
        private bool uglyMsgThrows;

        private void connect(int hw, Action<TormetraKeyDevice> beforeStart = null)
        {
            // Port 0 lets the system choose a free port, which start writes back into stub.port
            // before the device is created with it.
            this.stub = new DeviceStub(0, hw);
            this.stub.start();
            this.device = new TormetraKeyDevice("127.0.0.1", this.stub.port);
            this.device.setEventCallback((evt, msg, userData) => {
                lock (this.events) {
                    this.events.Add(new KeyValuePair<TormetraKeyEvent, object>(evt, msg));
                    Monitor.PulseAll(this.events);
                }
                if (evt == TormetraKeyEvent.UGLY_MSG && this.uglyMsgThrows) {
                    throw new InvalidOperationException("handler fault");
                }
            }, null);
            beforeStart?.Invoke(this.device);
            this.device.start(true);
            // Single also checks that exactly one CONNECTED event arrived, not more.
            Assert.Single(this.waitEvents<object>(TormetraKeyEvent.CONNECTED, 1));
            this.waitLinks(1);
        }

        /// <summary>
        /// A link is connected before the stand-in accepts it; its typed commands need it accepted.
        /// </summary>
        private void waitLinks(int count)
        {
            // SpinUntil returns false once the 5000 ms pass, which fails the test.
            Assert.True(SpinWait.SpinUntil(() => this.stub.links.Count >= count, 5000));
        }

        /// <summary>
        /// Waits up to ms for count events of the kind, and returns the messages of those found.
        /// </summary>
        private List<T> waitEvents<T>(TormetraKeyEvent evt, int count, int ms = 5000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            lock (this.events) {
                // The 50 ms wait releases the lock so the callback can add events, and rechecks
                // the deadline even when no pulse comes. A count of 0 skips the loop, so the call
                // returns at once what has already arrived.
                while (this.events.Count(e => e.Key == evt) < count && DateTime.Now < end) {
                    Monitor.Wait(this.events, 50);
                }
                // Each message is cast to T, so asking for the wrong message type throws.
                return this.events.Where(e => e.Key == evt).Select(e => (T)e.Value).ToList();
            }
        }

        private static bool isCode(JObject m, string code)
        {
            return (string)m["code"] == code;
        }

        public void Dispose()
        {
            // Either field can still be null when connect failed before assigning it.
            this.device?.stop();
            this.stub?.stop();
        }

        [Fact]
        public void connectAndStop()
        {
            this.connect(2);
            Assert.True(this.device.isConnected());
            this.device.stop();
            Assert.False(this.device.isConnected());
        }

        [Fact]
        public void reconnectsOnlyWhenAsked()
        {
            this.connect(2);
            // Closing the stub's side of the link should give one DISCONNECTED, then a second
            // CONNECTED because connect started the device with true.
            this.stub.command("drop");
            Assert.Single(this.waitEvents<object>(TormetraKeyEvent.DISCONNECTED, 1));
            Assert.Equal(2, this.waitEvents<object>(TormetraKeyEvent.CONNECTED, 2).Count);

            // Restarting with false is expected to make a third link.
            this.device.start(false);
            Assert.Equal(3, this.waitEvents<object>(TormetraKeyEvent.CONNECTED, 3).Count);
            this.waitLinks(3);
            this.stub.command("drop");
            // Three DISCONNECTED events: one from the first drop, one from the restart ending the
            // second link, one from this drop.
            Assert.Equal(3, this.waitEvents<object>(TormetraKeyEvent.DISCONNECTED, 3).Count);
            // Two seconds pass without a fourth CONNECTED, because the device was last started
            // with false.
            Assert.Equal(3, this.waitEvents<object>(TormetraKeyEvent.CONNECTED, 4, 2000).Count);
        }

        [Fact]
        public void setLocalPointBindsTheNextLink()
        {
            // Binding port 0 and releasing it yields a port number that is free for the device to
            // bind as its local end.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            this.connect(2, d => {
                // The first call is expected to succeed before start and the second, with an
                // address that does not parse, to return -1.
                Assert.Equal(0, d.setLocalPoint("127.0.0.1", port));
                Assert.Equal(-1, d.setLocalPoint("no address", 1));
            });
            this.device.time(1);
            this.waitEvents<object>(TormetraKeyEvent.TIME, 1);
            // Single also checks that only one link was made, and its remote port as the stub sees
            // it is the local port that was set.
            Assert.Equal(port, this.stub.links.Single().Port);
        }

        [Fact]
        public void keyHitIsReportedAndAcked()
        {
            this.connect(2);
            // The stub sends a key message for key 3, with its power, rssi, qos and clock in
            // common, and logs the hit.
            this.stub.command("key 3");
            TormetraKeyMsgKey key = Assert.Single(this.waitEvents<TormetraKeyMsgKey>(TormetraKeyEvent.KEY_HIT, 1));
            Assert.Equal("3", key.content.keys[0]["key"]);
            // The time in common must equal the time of the stub's first log entry, written for
            // this same hit.
            Assert.Equal(
                new long[] { this.stub.power, this.stub.rssi, this.stub.qos, this.stub.log[0][0] },
                new long[] { key.common.power, key.common.rssi, key.common.qos, key.common.time }
            );
            // The device is expected to acknowledge the key message with that message's own msgid.
            Assert.Single(this.stub.waitFor(m => isCode(m, "ack") && (string)m["msgid"] == key.msgid, 1, 5000));
        }

        [Fact]
        public void lightIoctrlAndInputsShowInStatus()
        {
            this.connect(2);
            // The stub answers a light message with a status report echoing the rgb, and keeps the
            // repeat, 5, in its own field.
            Assert.Equal(0, this.device.lightSet(new Rgb(2, 300, 400), 5));
            Rgb rgb = this.waitEvents<TormetraKeyMsgStatus>(TormetraKeyEvent.STATUS_REP, 1)[0].content.rgb;
            Assert.Equal(new[] { 2, 300, 400, 5 }, new[] { rgb.color, rgb.on, rgb.off, this.stub.repeat });

            IoctrlContent io = new IoctrlContent();
            io.add(GPO.PinType.KeyLight, 1, new GPO(1, 100, 200));
            io.add(GPO.PinType.ExtendOutput, 2, new GPO(10, 20));
            Assert.Equal(0, this.device.ioctrl(io));
            StatusContent status = this.waitEvents<TormetraKeyMsgStatus>(TormetraKeyEvent.STATUS_REP, 2)[1].content;
            GPO kl = status.kls["kl1"], eo = status.eos["eo2"];
            // GPO(10, 20) has no repeat, so 0 is expected. The stub stores outputs under r/h/l,
            // which the SDK must read back as repeat/on/off.
            Assert.Equal(new[] { 1, 100, 200, 0, 10, 20 }, new[] { kl.repeat, kl.on, kl.off, eo.repeat, eo.on, eo.off });

            // The stub sets ei3 to "h" and sends a third status report, where "h" must read as
            // GPI.high.
            this.stub.command("in 3 high");
            status = this.waitEvents<TormetraKeyMsgStatus>(TormetraKeyEvent.STATUS_REP, 3)[2].content;
            Assert.Equal(GPI.high, status.eis["ei3"]);
        }

        [Fact]
        public void timeIsSetAndReported()
        {
            this.connect(2);
            // The stub sets its clock to 12345 and replies with a time message read from that
            // clock.
            Assert.Equal(0, this.device.time(12345));
            Assert.Equal(12345u, this.waitEvents<TormetraKeyMsgTime>(TormetraKeyEvent.TIME, 1)[0].content.time);
        }

        [Fact]
        public void logRequestReturnsDecodedEntries()
        {
            this.connect(2);
            // Each key command logs an entry with evt 1 and the key as param1, so the log holds
            // keys 1, 2 and 3 in order.
            this.stub.command("key 1");
            this.stub.command("key 2");
            this.stub.command("key 3");
            // start 1, filter 1, maxLen 1: all three entries have evt 1, so total is 3; skipping
            // one and taking one leaves the key 2 entry.
            Assert.Equal(0, this.device.logReq(new LogReq(1, 1, 1)));
            Log log = this.waitEvents<TormetraKeyMsgLog>(TormetraKeyEvent.LOG, 1)[0].content.log;
            Assert.Equal(new[] { 1, 1, 3 }, new[] { log.start, log.filter, log.total });
            Item item = Assert.Single(log.items);
            Assert.Equal(new long[] { this.stub.log[1][0], 1, 2 }, new long[] { item.time, item.evt, item.param1 });
        }

        [Fact]
        public void sentMessagesAreAcked()
        {
            this.connect(2);
            this.device.lightSet(new Rgb(1, 1, 1));
            this.device.time(5);
            this.device.logReq(new LogReq(0, 0, 1));
            this.device.heartBeat(0);
            // lightSet, time, logReq and heartBeat each carry a msgid, and the stub acks each of
            // them.
            List<TormetraKeyMsgBase> acks = this.waitEvents<TormetraKeyMsgBase>(TormetraKeyEvent.ACK, 4);
            List<JObject> sent = this.stub.waitFor(m => !isCode(m, "ack"), 4, 5000);
            // The msgids must match in the order sent, so the acks are expected in that order too.
            Assert.Equal(sent.Select(m => (string)m["msgid"]), acks.Select(a => a.msgid));
        }

        /// <summary>
        /// hw 1 expects the code and content key "heatbeat", hw 2 "heartbeat".
        /// </summary>
        [Theory]
        [InlineData(1, "heatbeat")]
        [InlineData(2, "heartbeat")]
        public void heartbeatFormFollowsDeviceType(int hw, string form)
        {
            this.connect(hw);
            // The status reply comes after the device message, which sets the type.
            this.stub.command("status");
            this.waitEvents<object>(TormetraKeyEvent.STATUS_REP, 1);
            Assert.Equal(0, this.device.heartBeat(0));
            JObject heartbeat = Assert.Single(this.stub.waitFor(m => isCode(m, "heatbeat") || isCode(m, "heartbeat"), 1, 5000));
            Assert.Equal(form, (string)heartbeat["code"]);
            // heartBeat(0) must send its 0 under the same word as the code.
            Assert.Equal(0, (int)heartbeat["content"][form]);
        }

        [Fact]
        public void autoHeartbeatKeepsTheLinkUntilTheDeviceIsSilent()
        {
            // A period of 2 and a timeout of 4 are set before start, so heartbeats begin with the
            // first link.
            this.connect(2, d => Assert.Equal(0, d.autoHeartbeatEnable(2, 4)));
            Assert.Equal(2, this.stub.waitFor(m => isCode(m, "heartbeat"), 2, 7000).Count);
            // A count of 0 returns at once: no DISCONNECTED while the stub answers.
            Assert.Empty(this.waitEvents<object>(TormetraKeyEvent.DISCONNECTED, 0));

            // A muted stub still records messages but sends no acks or replies, so the device is
            // expected to drop the link within the 8 s wait.
            this.stub.command("mute");
            Assert.Single(this.waitEvents<object>(TormetraKeyEvent.DISCONNECTED, 1, 8000));
            this.stub.command("unmute");
            // Once the stub answers again, the device started with true is expected to make a
            // second link.
            Assert.Equal(2, this.waitEvents<object>(TormetraKeyEvent.CONNECTED, 2).Count);
        }

        [Fact]
        public void badDataIsReportedAndTheLinkGoesOn()
        {
            // A handler that throws on bad data must not upset the parsing of what follows.
            this.uglyMsgThrows = true;
            this.connect(2);
            // "x" arrives outside any object and "{\"code\":}" is balanced but not valid JSON;
            // each is expected to raise UGLY_MSG.
            this.stub.command("raw x");
            this.stub.command("raw {\"code\":}");
            this.stub.command("status");
            Assert.Single(this.waitEvents<object>(TormetraKeyEvent.STATUS_REP, 1));
            // The status report proves the parser went on after the faults; by then both UGLY_MSG
            // events must be in.
            Assert.Equal(2, this.waitEvents<object>(TormetraKeyEvent.UGLY_MSG, 0).Count);
        }

        [Fact]
        public void objectSplitAcrossReadsIsOneMessage()
        {
            this.connect(2);
            // This part opens an object and leaves it unclosed; the second part closes it.
            this.stub.command("raw {\"code\":\"time\",");
            // No event can be waited for here: the pause lets the first part arrive alone.
            Thread.Sleep(300);
            this.stub.command("raw \"content\":{\"time\":7}}");
            // The two parts must join into one time message with no UGLY_MSG.
            Assert.Equal(7u, this.waitEvents<TormetraKeyMsgTime>(TormetraKeyEvent.TIME, 1)[0].content.time);
            Assert.Empty(this.waitEvents<object>(TormetraKeyEvent.UGLY_MSG, 0));
        }
    }
}
