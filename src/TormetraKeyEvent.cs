/*
 * Event kinds and the callback signature that passes each event with its message object and
 * userData.
 */
using System;

namespace fenvetec
{
    public enum TormetraKeyEvent
    {
        ACK,
        KEY_HIT,
        STATUS_REP,
        UGLY_MSG,
        CONNECTED,
        DISCONNECTED,
        TIME,
        LOG,
    };
    public delegate void tormetraKeyCallback(TormetraKeyEvent evt, Object msg, Object userData);
}
