/*
 * Checks rules of the SDK that need no link: how a log item decodes its hex text, what the GPO and
 * GPI JSON converters read and write, which pin ids IoctrlContent.add keeps, that message ids
 * differ in a fresh load of the assembly, and which calls are refused before a link exists.
 */
using System;
using System.Runtime.Loader;
using Newtonsoft.Json;
using Xunit;

namespace fenvetec.Tests
{
    public class RuleTests
    {
        [Fact]
        public void itemDecodesOnly32HexDigits()
        {
            // The 32 digits split 8, 2, 2, 2, 2, 8, 8: 0000000A is time 10, then evt 1, params 2,
            // 3 and 4, and remasks 5 and 0x0f, which is 15; both cases of hex digit are read.
            Item item = new Item("0000000A01020304000000050000000f");
            Assert.Equal(
                new long[] { 10, 1, 2, 3, 4, 5, 15 },
                new long[] { item.time, item.evt, item.param1, item.param2, item.param3, item.remask1, item.remask2 }
            );
            // Only 24 digits: every field is expected to stay 0.
            item = new Item("0000000A0102030400000005");
            Assert.Equal(new long[] { 0, 0, 0 }, new long[] { item.time, item.evt, item.remask1 });
        }

        [Fact]
        public void gpioConvertersReadBothNamesAndWriteLongOnes()
        {
            // The short names r/h/l read like the long ones, and the unknown x is ignored.
            GPO shortGpo = JsonConvert.DeserializeObject<GPO>("{\"r\":1,\"h\":2,\"l\":3,\"x\":9}");
            GPO longGpo = JsonConvert.DeserializeObject<GPO>("{\"repeat\":1,\"on\":2,\"off\":3}");
            Assert.Equal(new[] { 1, 2, 3, 1, 2, 3 }, new[] { shortGpo.repeat, shortGpo.on, shortGpo.off, longGpo.repeat, longGpo.on, longGpo.off });
            Assert.Equal("{\"repeat\":1,\"on\":2,\"off\":3}", JsonConvert.SerializeObject(shortGpo));
            // A bare number, not an object, is expected to read as null.
            Assert.Null(JsonConvert.DeserializeObject<GPO>("5"));

            // "h" and "high" read as high; "l" and the number 1 as low.
            Assert.Equal(
                new[] { GPI.high, GPI.high, GPI.low, GPI.low },
                JsonConvert.DeserializeObject<GPI[]>("[\"h\",\"high\",\"l\",1]")
            );
            Assert.Equal("[\"high\",\"low\"]", JsonConvert.SerializeObject(new[] { GPI.high, GPI.low }));
        }

        [Fact]
        public void ioctrlAddKeepsIdsOneToSix()
        {
            IoctrlContent content = new IoctrlContent();
            // Ids 0 and 7 and the null GPO are expected to be dropped; only 6 of the KeyLight pins
            // stays.
            content.add(GPO.PinType.KeyLight, 0, new GPO(1, 1));
            content.add(GPO.PinType.KeyLight, 7, new GPO(1, 1));
            content.add(GPO.PinType.KeyLight, 2, null);
            content.add(GPO.PinType.KeyLight, 6, new GPO(1, 1));
            content.add(GPO.PinType.ExtendOutput, 3, new GPO(1, 1));
            // Kept pins are keyed by kl or eo followed by the id.
            Assert.Equal(new[] { "kl6" }, content.kls.Keys);
            Assert.Equal(new[] { "eo3" }, content.eos.Keys);
        }

        [Fact]
        public void msgidsDifferAfterARestart()
        {
            // Each load context holds its own statics, as a restarted process does.
            string path = typeof(TormetraKeyMsgBase).Assembly.Location;
            // Each new load context gets a fresh copy of the assembly, and this takes the first
            // randString(8) result from it.
            Func<object> firstMsgid = () => new AssemblyLoadContext(null).LoadFromAssemblyPath(path)
                .GetType("fenvetec.TormetraKeyMsgBase").GetMethod("randString").Invoke(null, new object[] { 8 });
            Assert.NotEqual(firstMsgid(), firstMsgid());
        }

        [Fact]
        public void callsAreRefusedWithoutALinkOrWithBadHeartbeatTimes()
        {
            // Port 1 and no start: the device has no link, so a time call is expected to return
            // -1.
            TormetraKeyDevice device = new TormetraKeyDevice("127.0.0.1", 1);
            Assert.Equal(-1, device.time(1));
            // Period 1 is refused even with timeout 5, and period 2 is refused with timeout 3 but
            // taken with timeout 4; these checks need no link.
            Assert.Equal(-1, device.autoHeartbeatEnable(1, 5));
            Assert.Equal(-1, device.autoHeartbeatEnable(2, 3));
            Assert.Equal(0, device.autoHeartbeatEnable(2, 4));
        }
    }
}
