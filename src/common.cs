/*
 * Fields of the common part of received key and status messages.
 */
using System;

namespace fenvetec
{
    public class Common
    {
        public int power;
        public int rssi;
        public int qos;
        public UInt32 time;
    }
}
