using System;
using System.Text;
using System.Threading;

namespace fenvetec
{
    /// <summary>
    /// Protocol version the SDK claims to support; every message built from TormetraKeyMsgBase carries
    /// it in its "version" field.
    /// </summary>
    public class Version
    {
        // 协议版本的定义
        // 版本2: 增加版本号字段(string类型, 此代码标识SDK认为可以支持的协议版本)
        public const string version = "2";
    }
    public class TormetraKeyMsgBase
    {
        public string version = Version.version;
        public string code;
        public string msgid;
        public object content;
        public object common;
        ~TormetraKeyMsgBase()
        {
        }
        /// <summary>
        /// Serializes this whole object with Newtonsoft.Json defaults and encodes the JSON text as
        /// UTF-8.
        /// </summary>
        public byte[] getBytes()
        {
            return System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(this)); 
        }
        /// <summary>
        /// Shared counter so that each randString call seeds its Random with a different value,
        /// even when calls run in quick succession or on several threads. It starts at a random
        /// value so that another or a restarted process does not repeat the same strings.
        /// </summary>
        static Int32 seed = Random.Shared.Next();
        /// <summary>
        /// Returns len letters drawn only from a-z and A-Z; len of zero or less gives an empty
        /// string.
        /// </summary>
        public static string randString(int len)
        {
            string templete = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
            string result = "";
            Random rand = new Random(Interlocked.Increment(ref seed));
            for (int i = 0; i < len; i++)
            {
                result += templete.Substring(rand.Next(0, templete.Length), 1);
            }

            return result;
        }
    }
}
