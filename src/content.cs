/*
 * Defines the JSON message types exchanged with the device, all derived from TormetraKeyMsgBase,
 * which Newtonsoft.Json serializes. Outgoing messages (light, heartbeat, time, device, ioctrl, log
 * request) set their code and an 8-letter random msgid in their constructors. Inbound messages
 * (key, status, log) have no constructors and are filled by deserialization. GPIConverter and
 * GPOConverter map pin states and accept both long and one-letter property names. Log entries
 * arrive as 32-character hex strings, and Item decodes them into numeric fields.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace fenvetec
{
    public class Rgb
    {
        public Rgb(int color, int on, int off)
        {
            this.color = color;
            this.on = on;
            this.off = off;
        }
        public int color;
        public int on;
        public int off;
    }
    public class KeyContent
    {
        public Dictionary<string, string>[] keys;
    }
    /// <summary>
    /// No constructor sets code or msgid here, so they are filled only when received JSON is
    /// deserialized into this type.
    /// </summary>
    public class TormetraKeyMsgKey : TormetraKeyMsgBase
    {
        public KeyContent content;
        public Common common;
    }

    public class StatusContent
    {
        public Rgb rgb;
        public Dictionary<string, string>[] keys;
        /// <summary>
        /// The attributes on GPO and GPI route these dictionary values through GPOConverter and
        /// GPIConverter, so short names such as "h" and "l" are accepted.
        /// </summary>
        public Dictionary<string, GPO> kls;
        public Dictionary<string, GPO> eos;
        public Dictionary<string, GPI> eis;
    }

    public class TormetraKeyMsgStatus : TormetraKeyMsgBase
    {
        public StatusContent content;
        public Common common;
    }
    public class LightContent
    {
        /// <summary>
        /// With this constructor repeat keeps its default of 0.
        /// </summary>
        public LightContent(Rgb rgb)
        {
            this.rgb = rgb;
        }
        public LightContent(Rgb rgb, int repeat)
        {
            this.rgb = rgb;
            this.repeat = repeat;
        }
        public Rgb rgb;
        public int repeat;
    }
    public class TormetraKeyMsgLight : TormetraKeyMsgBase
    {
        public TormetraKeyMsgLight(Rgb rgb)
        {
            code = "light";
            // randString(8) gives each new message its own 8-letter id, drawn from upper- and
            // lower-case letters.
            msgid = randString(8);
            content = new LightContent(rgb);
        }
        public TormetraKeyMsgLight(Rgb rgb, int repeat)
        {
            code = "light";
            msgid = randString(8);
            content = new LightContent(rgb, repeat);
        }
        public LightContent content;
    }
    public class HeatbeatContent
    {
        public HeatbeatContent(int seconds)
        {
            heatbeat = seconds;
        }
        public int heatbeat;
    }
    /// <summary>
    /// Older heartbeat form: code "heatbeat" and content field "heatbeat", spelled as the receiver
    /// expects them; TormetraKeyMsgHeartbeat uses "heartbeat" for both.
    /// </summary>
    public class TormetraKeyMsgHeartbeatV1 : TormetraKeyMsgBase
    {
        public TormetraKeyMsgHeartbeatV1(int seconds)
        {
            code = "heatbeat";
            msgid = randString(8);
            content = new HeatbeatContent(seconds);
        }
        public HeatbeatContent content;
    }
    public class HeartbeatContent
    {
        public HeartbeatContent(int seconds)
        {
            heartbeat = seconds;
        }
        public int heartbeat;
    }
    public class TormetraKeyMsgHeartbeat : TormetraKeyMsgBase
    {
        public TormetraKeyMsgHeartbeat(int seconds)
        {
            code = "heartbeat";
            msgid = randString(8);
            content = new HeartbeatContent(seconds);
        }
        public HeartbeatContent content;
    }
    public class TimeContent
    {
        public TimeContent(UInt32 time)
        {
            this.time = time;
        }
        public UInt32 time;
    }
    public class TormetraKeyMsgTime : TormetraKeyMsgBase
    {
        public TormetraKeyMsgTime(UInt32 time)
        {
            code = "time";
            msgid = randString(8);
            content = new TimeContent(time);
        }
        public TimeContent content;
    }
    public class DeviceContent
    {
        public string SN;
        /// <summary>
        /// DEV_TYPE_H starts at 1; the other numbers start at 0 and the strings at null unless set
        /// before sending.
        /// </summary>
        public int DEV_TYPE_H = 1;
        public int FIRM_VER_H;
        public int FIRM_VER_L;
        public string FIRM_DATE;
        public int DEV_TYPE_L;
        public int PROTOCOL_VERSION;
    }
    public class TormetraKeyMsgDevice : TormetraKeyMsgBase
    {
        public TormetraKeyMsgDevice()
        {
            code = "device";
            msgid = randString(8);
            content = new DeviceContent();
        }
        public DeviceContent content;
    }

    public class GPIConverter : JsonConverter<GPI>
    {
        /// <summary>
        /// Only the string "high" or "h" becomes GPI.high; any other string, a number or null
        /// becomes GPI.low.
        /// </summary>
        public override GPI ReadJson(JsonReader reader, Type objectType, GPI existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.String)
            {
                string tmp = reader.Value.ToString();
                if (tmp == "high" || tmp == "h")
                    return GPI.high;
            }

            return GPI.low;
        }

        public override void WriteJson(JsonWriter writer, GPI value, JsonSerializer serializer)
        {
            // Always writes the long form, so a value read as "h" is written back as "high".
            writer.WriteValue(value==GPI.high?"high":"low");
        }
    }

    public class GPOConverter : JsonConverter<GPO>
    {
        public override GPO ReadJson(JsonReader reader, Type objectType, GPO existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // Reads property/value pairs until the object's EndObject. For example
            // {"r":2,"h":100,"l":50} gives repeat 2, on 100 and off 50. Absent fields stay 0, and
            // unknown names are passed over.
            if (reader.TokenType == JsonToken.StartObject)
            {
                GPO status = new GPO();
                while (reader.Read())
                {
                    if (reader.TokenType == JsonToken.PropertyName)
                    {
                        string name = reader.Value.ToString();
                        // Moves from the property name to its value before the switch reads
                        // reader.Value.
                        reader.Read();
                        switch (name)
                        {
                            case "repeat":
                            case "r":
                                // Convert.ToInt32 turns a null value into 0 and throws
                                // FormatException on non-numeric text.
                                status.repeat = Convert.ToInt32(reader.Value);
                                break;
                            case "on":
                            case "h":
                                status.on = Convert.ToInt32(reader.Value);
                                break;
                            case "off":
                            case "l":
                                status.off = Convert.ToInt32(reader.Value);
                                break;
                        }
                    }
                    else if (reader.TokenType == JsonToken.EndObject)
                        return status;
                }

            }

            // Reached when the token is not an object or the input ends before the closing brace.
            return null;
        }

        public override void WriteJson(JsonWriter writer, GPO value, JsonSerializer serializer)
        {
            // Always writes the long names repeat, on and off, whichever names were used when
            // reading.
            writer.WriteStartObject();
            writer.WritePropertyName("repeat");
            writer.WriteValue(value.repeat);

            writer.WritePropertyName("on");
            writer.WriteValue(value.on);
            
            writer.WritePropertyName("off");
            writer.WriteValue(value.off);
            
            writer.WriteEndObject();
        }
    }

    [JsonConverter(typeof(GPIConverter))]
    public enum GPI
    {
        low,
        high
    }
    [JsonConverter(typeof(GPOConverter))]
    public class GPO
    {
        public int repeat;
        public int on;
        public int off;
        public GPO()
        {

        }
        /// <summary>
        /// Sets repeat to 0, the same value the converter leaves when repeat is absent.
        /// </summary>
        public GPO(int on, int off)
        {
            this.repeat = 0;
            this.on = on;
            this.off = off;
        }
        public GPO(int repeat, int on, int off)
        {
            this.repeat = repeat;
            this.on = on;
            this.off = off;
        }

        /// <summary>
        /// Selects which IoctrlContent dictionary add() puts a GPO into.
        /// </summary>
        public enum PinType
        {
            KeyLight, ExtendOutput
        }
    };
    public class IoctrlContent
    {
        public Dictionary<string, GPO> kls = new Dictionary<string, GPO>();
        public Dictionary<string, GPO> eos = new Dictionary<string, GPO>();
        public IoctrlContent()
        {

        }
        /// <summary>
        /// Ids outside 1 to 6 and a null gpo are ignored silently. Id 3 becomes key "eo3" for
        /// ExtendOutput and "kl3" for KeyLight; any other PinType also goes to kls. Adding the same
        /// pin twice throws ArgumentException from Dictionary.Add.
        /// </summary>
        public void add(GPO.PinType pinType, int id, GPO gpo)
        {
            if (id < 1 || id > 6 || gpo ==null)
                return;
            if (pinType == GPO.PinType.ExtendOutput)
            {
                eos.Add("eo" + id.ToString(), gpo);
                return;
            }
            kls.Add("kl" + id.ToString(), gpo);
        }
    }

    public class TormetraKeyMsgIoctrl : TormetraKeyMsgBase
    {
        public IoctrlContent content;
        public TormetraKeyMsgIoctrl(IoctrlContent content)
        {
            code = "ioctrl";
            msgid = randString(8);
            this.content = content;
        }
    }

    public class LogReq
    {
        public int start;
        public byte filter;
        public int maxLen;
        public LogReq(int start, byte filter, int maxLen)
        {
            this.start = start;
            this.filter = filter;
            this.maxLen = maxLen;
        }
    }
    public class LogReqContent
    {
        public LogReq log;
        public LogReqContent(LogReq log)
        {
            this.log = log;
        }

    }
    public class TormetraKeyMsgLogReq : TormetraKeyMsgBase
    {
        public TormetraKeyMsgLogReq(LogReq log)
        {
            code = "log";
            msgid = randString(8);
            content = new LogReqContent(log);
        }
        public LogReqContent content;
    }
    /// <summary>
    /// One log entry decoded from a 32-character hex string, with the original text kept in hex.
    /// </summary>
    public class Item
    {
        public string hex;
        public UInt32 time;
        public byte evt;
        public byte param1;
        public byte param2;
        public byte param3;
        public int remask1;
        public int remask2;

       /// <summary>
       /// Builds the value one hex digit at a time, shifting 4 bits per character, so "1A" gives
       /// 26. Non-hex characters count as digit 0, so "zz" gives 0. Eight digits fill the 32 bits,
       /// and "FFFFFFFF" gives -1.
       /// </summary>
       private int str2int(string str)
        {
            int value = 0;
            foreach (char c in str)
            {
                byte b = (byte)c;
                if (b >= 48 && b <= 57)
                {
                    value = (value << 4) | (b - 48);
                }
                else if (b >= 97 && b <= 102)
                {
                    value = (value << 4) | (b - 97 + 10);
                }
                else if (b >= 65 && b <= 70)
                {
                    value = (value << 4) | (b - 65 + 10);
                }
                else 
                {
                    value = (value << 4) | 0;
                }
            }

            return value;
        }
        public Item(string hex)
        {
            this.hex = hex;
            // Any other length keeps only hex and leaves every numeric field at 0.
            if (this.hex.Length != 32) return;
            // Layout: characters 0–7 hold time, 8–15 the packed event bytes, 16–23 remask1 and
            // 24–31 remask2.
            time = (UInt32)str2int(hex.Substring(0, 8));
            int tmp = str2int(hex.Substring(8, 8));
            // Each byte cast keeps the low 8 bits after the shift, so sign extension of a negative
            // tmp does no harm. For example "0A0B0C0D" gives evt 10, param1 11, param2 12 and
            // param3 13.
            evt = (byte)(tmp >> 24);
            param1 = (byte)(tmp >> 16);
            param2 = (byte)(tmp >> 8);
            param3 = (byte)(tmp);
            remask1 = str2int(hex.Substring(16, 8));
            remask2 = str2int(hex.Substring(24, 8));
        }
    }
    /// <summary>
    /// CanConvert accepts any type, so this converter acts only where it is attached by attribute,
    /// as on Log.items.
    /// </summary>
    class ItemArrayConvert : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return true;
        }
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Reads the JSON array as plain strings and decodes each string into an Item.
            var tmp = serializer.Deserialize<string[]>(reader);
            Item[] items = new Item[tmp.Length];
            for(int i=0; i<tmp.Length; i++)
            {
                items[i] = new Item(tmp[i]);
            }
            return items;
        }
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            Item[] items = (Item[])value;
            writer.WriteStartArray();
            foreach (Item item in items)
            {
                // Writes back the stored hex text rather than re-encoding the decoded fields, so
                // read data round-trips unchanged; null entries are written as JSON null.
                writer.WriteValue(item == null ? null : item.hex);
            }
            writer.WriteEndArray();
        }
    }
    /// <summary>
    /// Received log data, with items decoded through ItemArrayConvert.
    /// </summary>
    public class Log
    {
        public int start;
        public byte filter;
        public int total;
        [JsonConverter(typeof(ItemArrayConvert))]
        public Item[] items;
    }
    public class LogContent
    {
        public Log log;
    }
    /// <summary>
    /// Inbound reply type with no constructor; its fields come only from deserialized JSON.
    /// </summary>
    public class TormetraKeyMsgLog : TormetraKeyMsgBase
    {
        public LogContent content;
    }
}
