/*
 * Keeps a TCP client link to one key device. It receives brace-delimited JSON messages and hands
 * them to a registered callback, and it sends command and heartbeat messages back. start launches
 * a background thread running loop, which connects (optionally from a bound local endpoint), reads
 * bytes, splits them into JSON objects by counting braces and passes each to bottomHalf for
 * decoding and dispatch. The socket and connected flag are shared between that thread and callers
 * of the send methods and guarded by stateLock: only loop takes the write lock to swap the socket,
 * and the other methods that touch it take the read lock. In automatic heartbeat mode the loop
 * uses the socket receive timeout as its timer, sending heartbeats and closing the link when
 * acknowledgements stop, then reconnecting while reconnect is set.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;

namespace fenvetec
{
    public class TormetraKeyDevice
    {

        /// <summary>
        /// Opaque value handed back unchanged as the last argument of every callback invocation.
        /// </summary>
        private object userData;

        /// <summary>
        /// Set true by loop after a successful connect and false when the link drops; volatile so
        /// isConnected can read it from other threads without the lock.
        /// </summary>
        private volatile bool connected;
        private string ipStr;
        /// <summary>
        /// Selects the heartbeat message format in heartBeat: 2 or above sends the newer format,
        /// anything lower sends the V1 format. A "device" message overwrites it with the reported
        /// hardware type.
        /// </summary>
        private int hwVersion = 1;
        /// <summary>
        /// Checked at the end of each connection cycle in loop; when false the thread exits after
        /// the current link ends or a connect attempt fails. stop clears it so the thread can be
        /// joined.
        /// </summary>
        private volatile bool reconnect = true;

        private int port = 5000;
        private Thread mainThread;
        /// <summary>
        /// Current connected socket, or null between connections; replaced only under the write
        /// lock.
        /// </summary>
        private Socket msger;
        /// <summary>
        /// Optional local endpoint bound before each connect attempt; null lets the OS choose.
        /// </summary>
        private IPEndPoint bindPoint;

        /// <summary>
        /// Automatic heartbeat settings: whether loop sends heartbeats itself, the interval between
        /// requests and the silence after which the link is dropped, both in seconds. Defaults are
        /// off, 4 and 8.
        /// </summary>
        private class HeartbeatCtrl
        {
            private bool auto;
            private int period = 4;
            private int timeout = 8;

            public HeartbeatCtrl() { }

            public bool isAuto()
            {
                return auto;
            }

            public void setAuto(bool auto)
            {
                this.auto = auto;
            }

            public int getPeriod()
            {
                return period;
            }

            public void setPeriod(int period)
            {
                this.period = period;
            }

            public int getTimeout()
            {
                return timeout;
            }

            public void setTimeout(int timeout)
            {
                this.timeout = timeout;
            }

            public void setHeartbeatCtrl(bool auto, int period, int timeout)
            {
                this.auto = auto;
                this.period = period;
                this.timeout = timeout;
            }


        }       


        /// <summary>
        /// Times of the last heartbeat sent and the last message that counts as an acknowledgement.
        /// They are stored as TimeSpans of DateTime.Now ticks, so TotalMilliseconds gives a
        /// comparable millisecond clock value; zero means unset.
        /// </summary>
        private class HeartBeatTimestamp
        {
            private TimeSpan lastReqTimestamp;
            private TimeSpan lastAckTimestamp;

            public HeartBeatTimestamp()
            {
                lastReqTimestamp = new TimeSpan(0);
                lastAckTimestamp = new TimeSpan(0);
            }

            /// <summary>
            /// Starts both clocks now, so a fresh connection or newly enabled auto mode gets a full
            /// period before the first heartbeat and a full timeout before the link is judged dead.
            /// </summary>
            public void init()
            {
                lastAckTimestamp = new TimeSpan(DateTime.Now.Ticks);
                lastReqTimestamp = lastAckTimestamp;
            }

            public void updateAckTimestamp()
            {
                lastAckTimestamp = new TimeSpan(DateTime.Now.Ticks);
            }

            /// <summary>
            /// After reset the ack time is zero; copying the request time into it makes the timeout
            /// count from this first heartbeat rather than from tick zero.
            /// </summary>
            public void updateReqTimestamp()
            {
                lastReqTimestamp = new TimeSpan(DateTime.Now.Ticks);
                if (lastAckTimestamp.TotalMilliseconds == 0) {
                    lastAckTimestamp = lastReqTimestamp;
                }
            }

            /// <summary>
            /// True once period seconds have passed since the last heartbeat request; with period 4
            /// and the last request at 10000 ms, a heartbeat is due from 14000 ms.
            /// </summary>
            public bool periodTimeout(long period)
            {
                TimeSpan now = new TimeSpan(DateTime.Now.Ticks);
                return now.TotalMilliseconds >= lastReqTimestamp.TotalMilliseconds + (period * 1000);
            }

            /// <summary>
            /// Milliseconds until the earlier of the next heartbeat due time and the ack deadline,
            /// never below 100, so the receive timeout stays positive even when both are past.
            /// Example: period 4000, timeout 8000, last request 1000 ms ago and last ack 3000 ms
            /// ago give min(3000, 5000) = 3000.
            /// </summary>
            public int nextWakeup(long periodInMs, long timeoutInMs)
            {
                long now = (long)new TimeSpan(DateTime.Now.Ticks).TotalMilliseconds;
                return Math.Max(
                    (int)Math.Min(
                        lastReqTimestamp.TotalMilliseconds + periodInMs - now,
                        lastAckTimestamp.TotalMilliseconds + timeoutInMs - now
                    ),
                100);
            }

            /// <summary>
            /// True when more than seconds have passed since the last acknowledgement; a gap of
            /// exactly seconds is not yet a timeout.
            /// </summary>
            public bool timeout(int seconds)
            {
                TimeSpan now = new TimeSpan(DateTime.Now.Ticks);
                return now.TotalMilliseconds - lastAckTimestamp.TotalMilliseconds > (seconds * 1000);
            }

            public void reset()
            {
                lastReqTimestamp = new TimeSpan(0);
                lastAckTimestamp = new TimeSpan(0);
            }

        }

        private HeartbeatCtrl heartbeatCtrl = new HeartbeatCtrl();
        private HeartBeatTimestamp heartBeatTimestamp = new HeartBeatTimestamp();

        /// <summary>
        /// Recursion is required because the receive-timeout handler in loop calls heartBeat, and
        /// through it sendData, while still holding the read lock.
        /// </summary>
        private System.Threading.ReaderWriterLockSlim stateLock = new System.Threading.ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        public TormetraKeyDevice(string ip)
        {
            this.ipStr = ip;
        }

        public TormetraKeyDevice(string ip, int port)
        {
            this.ipStr = ip;
            this.port = port;
        }

        public TormetraKeyDevice(int hwVersion, string ip, int port)
        {
            this.hwVersion = hwVersion;
            this.ipStr = ip;
            this.port = port;
        }

        /// <summary>
        /// Finalizer runs stop, which closes the socket and joins the loop thread.
        /// </summary>
        ~TormetraKeyDevice()
        {
            this.stop();
        }

        /// <summary>
        /// Sets the local endpoint used by the next connect attempt; a null address or port 0
        /// clears it and returns 0. An unparsable address logs the error, returns -1 and leaves the
        /// previous binding in place.
        /// </summary>
        public int setLocalPoint(string ipStr, int port)
        {
            if (ipStr == null || port == 0) {
                this.bindPoint = null;
                return 0;
            }
            try {
                this.bindPoint = new IPEndPoint(
                    IPAddress.Parse(ipStr),
                    port
                );
                return 0;
            } catch (Exception ex) {
                Console.WriteLine(ex.ToString());
                return -1;
            }
        }

        /// <summary>
        /// Replaces any previous handler. The handler runs on the loop thread and receives the
        /// event kind, the decoded message or null, and userData.
        /// </summary>
        public void setEventCallback(tormetraKeyCallback callBack, object userData)
        {
            this.callBack = callBack;
            this.userData = userData;
        }

        public bool isConnected()
        {
            return this.connected;
        }

        /// <summary>
        /// Decodes one framed message. With packet true, buff holds datalen bytes of UTF-8 JSON:
        /// they are first read as the base type to get code and msgid, then deserialized again as
        /// the concrete type for the callback. Any parse or handler exception escapes to loop,
        /// which reports the same bytes again as UGLY_MSG. With packet false nothing is decoded and
        /// only UGLY_MSG is raised.
        /// </summary>
        private void bottomHalf(byte[] buff, int datalen, bool packet)
        {
            if (packet) {
                if (buff != null && datalen > 0) {
                    string jstr = Encoding.UTF8.GetString(buff.Take(datalen).ToArray());
                    TormetraKeyMsgBase msg = JsonConvert.DeserializeObject<TormetraKeyMsgBase>(jstr);
                    // Every handled code except "log" counts as proof of life for the heartbeat
                    // timeout; unknown codes, including a missing code, are dropped silently.
                    switch (msg.code) {
                        case "key":
                            heartBeatTimestamp.updateAckTimestamp();
                            if (this.callBack != null) {
                                TormetraKeyMsgKey msgKey = JsonConvert.DeserializeObject<TormetraKeyMsgKey>(jstr);
                                this.callBack(TormetraKeyEvent.KEY_HIT, msgKey, userData);
                            }
                            // A key message is acknowledged after the handler returns, and only
                            // when it carries a message id.
                            if (msg.msgid != null && msg.msgid.Length > 0) {
                                this.ack(msg.msgid);
                            }
                            break;
                        case "time":
                            heartBeatTimestamp.updateAckTimestamp();
                            if (this.callBack != null) {
                                TormetraKeyMsgTime msgTime = JsonConvert.DeserializeObject<TormetraKeyMsgTime>(jstr);
                                this.callBack(TormetraKeyEvent.TIME, msgTime, userData);
                            }
                            break;
                        case "log":
                            if (this.callBack != null) {
                                TormetraKeyMsgLog msgLog = JsonConvert.DeserializeObject<TormetraKeyMsgLog>(jstr);
                                this.callBack(TormetraKeyEvent.LOG, msgLog, userData);
                            }
                            break;
                        case "status":
                            heartBeatTimestamp.updateAckTimestamp();
                            if (this.callBack != null) {
                                TormetraKeyMsgStatus msgStatus = JsonConvert.DeserializeObject<TormetraKeyMsgStatus>(jstr);
                                this.callBack(TormetraKeyEvent.STATUS_REP, msgStatus, userData);
                            }
                            break;
                        case "ack":
                            heartBeatTimestamp.updateAckTimestamp();
                            Console.WriteLine("ack for: " + msg.msgid);
                            if (this.callBack != null) {
                                this.callBack(TormetraKeyEvent.ACK, msg, userData);
                            }
                            break;
                        case "device":
                            heartBeatTimestamp.updateAckTimestamp();
                            TormetraKeyMsgDevice msgDevice = JsonConvert.DeserializeObject<TormetraKeyMsgDevice>(jstr);
                            // Switches the heartbeat format used by heartBeat for the rest of this
                            // object's life, including later reconnects.
                            this.hwVersion = msgDevice.content.DEV_TYPE_H;
                            break;
                        default:
                            break;
                    }
                }
            } else {
                // A handler that throws here must not cut short the parsing of the read.
                try {
                    this.callBack?.Invoke(TormetraKeyEvent.UGLY_MSG, null, userData);
                } catch (Exception ex) {
                    Console.WriteLine(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Body of the background thread. Each outer pass makes one connection attempt. A failure
        /// sleeps one second when reconnecting, and the continue jumps to the while (reconnect)
        /// test, so the thread ends when reconnect is false.
        /// </summary>
        private void loop()
        {
            // buff receives raw bytes; packetBuff gathers the current JSON object across reads, so
            // a message longer than 1024 bytes is reported as UGLY_MSG and discarded.
            byte[] buff = new byte[1024];
            byte[] packetBuff = new byte[1024];
            int packetLen = 0;
            int rlen = 0;
            int nestedJson = 0;
            do {
                Socket s = null;
                try {
                    s = new Socket(
                        AddressFamily.InterNetwork, 
                        SocketType.Stream, 
                        ProtocolType.Tcp
                    );
                    if (bindPoint != null) {
                        s.Bind(bindPoint);
                    }
                    s.Connect(new IPEndPoint(
                         IPAddress.Parse(ipStr),
                         port
                 ));
                    // The socket and heartbeat state change together under the write lock, so
                    // senders never see connected with a null socket. In auto mode the receive
                    // timeout becomes the heartbeat clock.
                    try {
                        stateLock.EnterWriteLock();
                        this.msger = s;
                        this.connected = true;
                        if (heartbeatCtrl.isAuto()) {
                            heartBeatTimestamp.init();
                            this.msger.ReceiveTimeout = heartbeatCtrl.getPeriod() * 1000;                                                        
                        }
                        else {
                            heartBeatTimestamp.reset();
                        }
                    }
                    catch (Exception) {
                        this.msger = null;
                        this.connected = false;
                        throw new Exception();
                    }
                    finally {
                        stateLock.ExitWriteLock();
                    }
                    Console.WriteLine("连接成功.");
                } catch (Exception e) {
                    try {
                        if (s != null) {
                            s.Close();
                            s = null;
                        }
                    } catch (Exception) { }
                    Console.WriteLine("连接失败:");
                    Console.WriteLine(e.ToString());
                    if (reconnect) {
                        Thread.Sleep(1000);
                    }
                    continue;
                }

                // Framing state is reset for each connection so a partial object from a dropped
                // link is not joined to the new stream.
                nestedJson = 0;
                packetLen = 0;
                this.callBack?.Invoke(TormetraKeyEvent.CONNECTED, null, userData);
                while (true) {
                    try {
                        stateLock.EnterReadLock();
                        // A socket closed or cleared by stop or by a heartbeat timeout lands here
                        // and takes the disconnect path below.
                        if (this.msger == null || this.msger.Connected == false) {
                            throw new Exception();
                        }
                        // Receive blocks; with a receive timeout set it throws SocketException
                        // TimedOut, handled below. A return of 0 means the peer closed the
                        // connection.
                        rlen = this.msger.Receive(buff);
                        if (rlen <= 0) {
                            throw new Exception();
                        }                        
                        // The read lock is released before dispatch, so callbacks and the ack send
                        // do not run under it. On the exception paths it is still held, and each
                        // catch releases it.
                        stateLock.ExitReadLock();
                        try {
                            // Brace counting frames messages: bytes are appended until the depth
                            // returns to zero. For {"a":{"b":1}} the depth runs 1, 2, 1, 0, and
                            // the whole object is dispatched at the final brace. A byte outside
                            // any object, such as a newline between messages, closes a one-byte
                            // packet that is reported as UGLY_MSG. Braces inside JSON strings are
                            // counted too.
                            for (int i = 0; i < rlen; i++) {
                                byte c = buff[i];
                                packetBuff[packetLen++] = c;
                                if (c == '{') {
                                    nestedJson++;
                                }
                                else if (c == '}') {
                                    nestedJson--;
                                }
                                if (nestedJson == 0) {
                                    if (packetBuff[0] == '{' && packetBuff[packetLen - 1] == '}') {
                                        try {
                                            this.bottomHalf(packetBuff, packetLen, true);
                                        }
                                        catch (Exception) {
                                            this.bottomHalf(packetBuff, packetLen, false);
                                        }
                                    }
                                    else {
                                        this.bottomHalf(packetBuff, packetLen, false);
                                    }
                                    packetLen = 0;
                                }
                                else if (nestedJson < 0 || packetLen == packetBuff.Length) {
                                    this.bottomHalf(packetBuff, packetLen, false);
                                    nestedJson = 0;
                                    packetLen = 0;
                                }                                                                                                                        
                            }
                        } catch (Exception) {
                            
                        }
                    } catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut) {
                        // Timeout
                        if (!heartbeatCtrl.isAuto()) {
                            // In manual mode a timeout left over from auto mode is cleared so
                            // Receive blocks without limit, and one heartbeat is sent with no ack
                            // check.
                            if (this.msger != null) {
                                this.msger.ReceiveTimeout = 0;
                            }
                            this.heartBeat(0);
                        }
                        stateLock.ExitReadLock();
                    } catch (Exception ex) {
                        // Any other receive failure ends this connection. The read lock must be
                        // released before taking the write lock because ReaderWriterLockSlim
                        // cannot upgrade a held read lock.
                        stateLock.ExitReadLock();
                        stateLock.EnterWriteLock();
                        this.connected = false;
                        try {
                            if (this.msger != null) {
                                this.msger.Close();
                            }                            
                        } catch (Exception) { }
                        this.msger = null;                                                
                        stateLock.ExitWriteLock();
                        // DISCONNECTED fires after the socket is cleared; break then returns to
                        // the outer loop to reconnect or exit.
                        this.callBack?.Invoke(TormetraKeyEvent.DISCONNECTED, null, userData);
                        Console.WriteLine("连接断开: " + ex.ToString());
                        break;
                    }
                    // Runs after every read or timeout. A heartbeat goes out once the period has
                    // elapsed or the ack timeout has passed. In the timeout case heartBeat closes
                    // the socket instead of sending, which makes the next Receive fail.
                    if (heartbeatCtrl.isAuto()) {
                        if (heartBeatTimestamp.periodTimeout(heartbeatCtrl.getPeriod()) ||
                            heartBeatTimestamp.timeout(heartbeatCtrl.getTimeout())) {
                            this.heartBeat(heartbeatCtrl.getTimeout());
                        }
                        try {
                            stateLock.EnterReadLock();
                            if (connected && this.msger != null) {
                                // The next wakeup is whichever comes first, the next heartbeat or
                                // the ack deadline, so the loop never waits past either.
                                this.msger.ReceiveTimeout = heartBeatTimestamp.nextWakeup(
                                    heartbeatCtrl.getPeriod() * 1000,
                                    heartbeatCtrl.getTimeout() * 1000
                                );
                            }
                        } catch (Exception) {

                        } finally {
                            stateLock.ExitReadLock();
                        }
                    }
                }
            } while (reconnect);
        }

        /// <summary>
        /// Clears reconnect and closes the socket, which makes a blocked Receive in loop throw and
        /// take the disconnect path. Join then waits for the thread to end; a thread in the
        /// one-second retry sleep ends after the sleep.
        /// </summary>
        public void stop()
        {
            stateLock.EnterReadLock();
            reconnect = false;
            if (this.msger != null) {
                try {
                    this.msger.Close();
                } catch (Exception) { }
                this.msger = null;
            }
            stateLock.ExitReadLock();
            if (mainThread != null) {
                try {
                    mainThread.Join();
                } catch (Exception) { }
                mainThread = null;
            }
        }

        /// <summary>
        /// Stops any running loop first so one background thread owns the connection, then starts a
        /// new one. Always returns 0; connection results are reported through the callback.
        /// </summary>
        public int start(bool reconnect)
        {
            this.stop();
            this.reconnect = reconnect;
            this.mainThread = new Thread(this.loop);
            this.mainThread.Start();
            return 0;
        }

        /// <summary>
        /// Returns 0 when every byte was sent and the negative shortfall on a partial send (10 of
        /// 30 bytes gives -20). It returns -1 when not connected or when the send throws.
        /// </summary>
        private int sendData(byte[] data)
        {
            try {
                stateLock.EnterReadLock();
                if (this.connected && this.msger != null) {
                    return this.msger.Send(data) - data.Length;
                }
            } catch (Exception ex) {
                Console.WriteLine("消息发送失败:");
                Console.WriteLine(ex.ToString());
            } finally {
                stateLock.ExitReadLock();
            }            
            return -1;
        }

        /// <summary>
        /// While auto mode is on, calls from any thread except loop are ignored and report success.
        /// With seconds above zero the ack age is checked first: past the limit, the clocks are
        /// reset, the socket is closed and -1 is returned, so loop sees the link drop. Otherwise a
        /// heartbeat in the format chosen by hwVersion is sent, and the request time is updated
        /// only when the whole message went out.
        /// </summary>
        public int heartBeat(int seconds)
        {
            if (heartbeatCtrl.isAuto() && Thread.CurrentThread != mainThread) {
                return 0;
            }
            if (seconds > 0 && heartBeatTimestamp.timeout(seconds)) {
                heartBeatTimestamp.reset();
                try {
                    stateLock.EnterReadLock();
                    Console.WriteLine("Heartbeat Timeout: close socket.");
                    if (this.msger != null) {
                        this.msger.Close();
                    }
                } catch (Exception) {

                } finally {
                    stateLock.ExitReadLock();
                }
                return -1;
            }
            int rc = this.sendData(
                this.hwVersion >= 2 ?
                new TormetraKeyMsgHeartbeat(seconds).getBytes() :
                new TormetraKeyMsgHeartbeatV1(seconds).getBytes()
            );
            if (rc == 0) {
                heartBeatTimestamp.updateReqTimestamp();
                return 0;
            }
            return -1;
        }

        public int lightSet(Rgb rgb)
        {
            return this.lightSet(rgb, 0);
        }

        /// <summary>
        /// Like the other send helpers, returns the sendData result: 0 on a complete send, negative
        /// otherwise.
        /// </summary>
        public int lightSet(Rgb rgb, int repeat)
        {
            return this.sendData(
                new TormetraKeyMsgLight(rgb, repeat).getBytes()
            );
        }

        public int time(uint time)
        {
            return this.sendData(
                new TormetraKeyMsgTime(time).getBytes()
            );
        }

        public int logReq(LogReq logReq)
        {
            return this.sendData(
                new TormetraKeyMsgLogReq(logReq).getBytes()
            );
        }

        /// <summary>
        /// Acknowledges a device message by id; called from bottomHalf on the loop thread.
        /// </summary>
        private int ack(string msgid)
        {
            return this.sendData(
                new TormetraKeyMsgAck(msgid).getBytes()
            );
        }

        public int ioctrl(IoctrlContent content)
        {
            return this.sendData(
                new TormetraKeyMsgIoctrl(content).getBytes()
            );
        }

        /// <summary>
        /// Requires a period of at least 2 seconds and a timeout at least 2 seconds longer: 4 and 6
        /// pass, while 4 and 5 return -1. Both clocks restart now, and the receive timeout is cut
        /// to one period so a loop blocked in Receive wakes up and starts heartbeating.
        /// </summary>
        public int autoHeartbeatEnable(int period, int timeout)
        {
            if (period < 2 || (timeout - period) < 2) {
                return -1;
            }
            heartbeatCtrl.setHeartbeatCtrl(true, period, timeout);
            heartBeatTimestamp.init();
            try {
                stateLock.EnterReadLock();
                if (this.msger != null) {
                    this.msger.ReceiveTimeout = period * 1000;
                }
            }            
            catch (Exception) { }
            finally {
                stateLock.ExitReadLock();
            }            
            return 0;
        }

        /// <summary>
        /// A receive timeout of 0 makes Receive block without limit, so loop stops waking for
        /// heartbeats.
        /// </summary>
        public void autoHeartbeatDisable()
        {            
            heartbeatCtrl.setAuto(false);
            try {
                stateLock.EnterReadLock();
                if (this.msger != null) {
                    this.msger.ReceiveTimeout = 0;
                }
            }
            catch (Exception) { }
            finally {
                stateLock.ExitReadLock();
            }            
        }

        /// <summary>
        /// Single handler set through setEventCallback; invoked on the loop thread, and every call
        /// site checks it for null.
        /// </summary>
        private event tormetraKeyCallback callBack;
    }

}
