/*
 * Acknowledgement message with code "ack"; it reuses the given msgid instead of generating a
 * random one.
 */
namespace fenvetec
{
    public class TormetraKeyMsgAck : TormetraKeyMsgBase
    {
        public TormetraKeyMsgAck(string msgid)
        {
            code = "ack";
            this.msgid = msgid;
        }
    }
}
