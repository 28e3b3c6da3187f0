using System;
using Newtonsoft.Json;
using fenvetec;

namespace example
{
    /// <summary>
    /// Connects to a key device, prints each event and runs one SDK call per typed command.
    /// </summary>
    class Program
    {
        const string usage = "commands: light COLOR ON OFF [REPEAT] | io kl|eo ID ON OFF [REPEAT] | time [SECONDS]"
            + " | log START FILTER MAXLEN | hb SECONDS | auto PERIOD TIMEOUT | noauto | bind IP PORT | stop | start | quit";

        static void Main(string[] args)
        {
            TormetraKeyDevice device = new TormetraKeyDevice(
                args.Length > 0 ? args[0] : "127.0.0.1",
                args.Length > 1 ? int.Parse(args[1]) : 5000
            );
            device.setEventCallback((evt, msg, userData) => {
                Console.WriteLine(evt + " " + JsonConvert.SerializeObject(msg));
            }, null);
            // The tests expect a device started with true to reconnect after the far end drops the
            // link, and one started with false not to.
            device.start(true);
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit") {
                try {
                    // RemoveEmptyEntries keeps repeated spaces from making empty words; an empty
                    // line gives an empty array, so w[0] throws and the usage is printed.
                    Console.WriteLine("returned " + run(device, line.Split(' ', StringSplitOptions.RemoveEmptyEntries)));
                } catch (Exception) {
                    Console.WriteLine(usage);
                }
            }
            device.stop();
        }

        static int run(TormetraKeyDevice device, string[] w)
        {
            switch (w[0]) {
                case "light":
                    // "light 2 300 400 5" gives Rgb(2, 300, 400) with repeat 5; without the fifth
                    // word the repeat is 0.
                    return device.lightSet(
                        new Rgb(int.Parse(w[1]), int.Parse(w[2]), int.Parse(w[3])),
                        w.Length > 4 ? int.Parse(w[4]) : 0
                    );
                case "io":
                    IoctrlContent content = new IoctrlContent();
                    // "io kl 1 100 200 3" gives pin 1 of KeyLight with GPO(3, 100, 200): the
                    // optional sixth word is the repeat and goes first, then on and off. Any pin
                    // word but kl or eo throws.
                    content.add(
                        w[1] == "kl" ? GPO.PinType.KeyLight : w[1] == "eo" ? GPO.PinType.ExtendOutput : throw new FormatException(),
                        int.Parse(w[2]),
                        new GPO(w.Length > 5 ? int.Parse(w[5]) : 0, int.Parse(w[3]), int.Parse(w[4]))
                    );
                    return device.ioctrl(content);
                case "time":
                    // Without a seconds word this sends the current Unix time, cut to uint.
                    return device.time(w.Length > 1 ? uint.Parse(w[1]) : (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                case "log":
                    return device.logReq(new LogReq(int.Parse(w[1]), byte.Parse(w[2]), int.Parse(w[3])));
                case "hb":
                    return device.heartBeat(int.Parse(w[1]));
                case "auto":
                    return device.autoHeartbeatEnable(int.Parse(w[1]), int.Parse(w[2]));
                case "noauto":
                    // autoHeartbeatDisable and stop return nothing, so 0 is printed for them.
                    device.autoHeartbeatDisable();
                    return 0;
                case "bind":
                    return device.setLocalPoint(w[1], int.Parse(w[2]));
                case "stop":
                    device.stop();
                    return 0;
                case "start":
                    return device.start(true);
            }
            // An unknown command word ends here, and Main prints the usage.
            throw new FormatException();
        }
    }
}
