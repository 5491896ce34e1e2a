/*
 * Maintains an encrypted TCP link to one coordinator. OpenConnection arms a reconnect timer whose
 * handler connects and starts an asynchronous receive loop. Each read is decrypted and fed to a
 * frame-parsing state machine whose state lives in instance fields, so a frame can span reads.
 * Completed frames go to Controller.m_MsgQueue, and a shared static timer hands them to
 * m_MsgProcessor. SendData encrypts and writes one message directly and keeps failed messages in a
 * retry list served by a one-shot timer. A static queue and timer drain messages for every
 * instance through the shared m_mainRecord.
 */
using System;
using System.Timers;
using System.Net.Sockets;
using System.Net;
using log4net;
using System.Collections.Generic;
using System.Linq;

namespace PelvaZa.BaseComm
{
    public class IPInterface
    {
        #region Local declaration

        /// <summary>
        /// Used in both directions: DecryptBytes on each received chunk and EncryptBytes on each
        /// outgoing message.
        /// </summary>
        private AESEncryption aesCrypt = new AESEncryption();
        public string m_IPAddr;
        public int m_IPPort;
        /// <summary>
        /// Per-instance buffer that only receives retry and error counts here. The static
        /// m_mainRecord is the one that performs queued sends.
        /// </summary>
        private SEMainBuffer seMainBuff = new SEMainBuffer();
        /// <summary>
        /// Transponders served by this connection, deduplicated by component id on add. The
        /// connection timer is not started while this list is empty.
        /// </summary>
        private List<SETrpBuff> m_Transponders;

        byte[] m_dataBuffer = new byte[10];

        private static readonly ILog s_Log;

        /// <summary>
        /// Reconnect timer. It is created on first use with the default interval, restarted at 20
        /// seconds after each failed attempt, and disposed once connected or closed.
        /// </summary>
        private Timer m_ConnectionTimer = null;
        /// <summary>
        /// One-shot timer that resends the head of m_sMsgListToSend. It is created on the first
        /// failed send and disposed by StopRetryTimer, either when the retry list empties through
        /// that path or on Close.
        /// </summary>
        private Timer m_RetryTimer = null;

        System.IAsyncResult m_result;
        public System.AsyncCallback m_pfnCallBack;
        public System.Net.Sockets.Socket m_clientSocket;
        /// <summary>
        /// Messages whose send failed and that await a retry. The list is also the lock object for
        /// every access to it, because timer callbacks run on pool threads.
        /// </summary>
        private List<DeviceMessage> m_sMsgListToSend = null;


        /// <summary>
        /// Counts stray bytes seen while hunting for a frame. Leading zero bytes are not counted
        /// while the count is zero, and the count wraps back to zero at kMaxBadBytesAllowed.
        /// </summary>
        int m_iBadByteCount = 0;
        /// <summary>
        /// Counts the sub-message bytes of the current frame; it is reset when the frame's length
        /// byte is accepted.
        /// </summary>
        int m_iCurrentBytePointer = 0;
        bool m_bFoundFirstFlagByte = false;
        /// <summary>
        /// Current parser state, kept between reads so that a frame split across TCP chunks resumes
        /// where it stopped.
        /// </summary>
        EnumRxMsgState m_eNxtRcvState;
        ushort m_usTmpCrc = 0;

        /// <summary>
        /// Message being filled by the parser. It is replaced by a fresh instance after each
        /// completed frame, so a queued message is not touched again.
        /// </summary>
        DeviceMessage m_DevMsg = null;
        // the coordinator id of the frame being parsed, which may arrive over two reads
        int m_iCoordinatorId = 0;
        /// <summary>
        /// How many of the three coordinator id bytes have arrived. It returns to zero once all
        /// three are stored in m_yCoordinatorIdBytes.
        /// </summary>
        int m_iCoordinatorIdByteCount = 0;
        byte[] m_yCoordinatorIdBytes = new byte[3];
        /// <summary>
        /// Bytes of the current frame collected for the debug log. It is cleared at each new first
        /// flag byte and after a frame is logged.
        /// </summary>
        List<byte> m_yLogIncomingBytes = new List<byte>();
        /// <summary>
        /// Frames completed during the current ProcessReceivedData call. They are moved in bulk to
        /// the controller queue when the call ends.
        /// </summary>
        List<DeviceMessage> m_DevMsgList = null;

        /// <summary>
        /// Shared by every instance. This timer drains Controller.m_MsgQueue through
        /// m_MsgProcessor, which must be assigned before the timer first fires.
        /// </summary>
        public static Timer m_DataReceivedTimer;
        public static MessageProcessor m_MsgProcessor;

        /// <summary>
        /// Static queue of outbound messages common to all instances. ProcessMessageToSendFromQueue
        /// drains it under its SyncRoot lock.
        /// </summary>
        public static MessageQueue m_MsgQueueToDevice = new MessageQueue(SEDefinition.kMaxMessageQueueSize);
        public static Timer m_DataSendTimer;
        /// <summary>
        /// Static buffer shared by all instances; it performs the queued sends and supplies the
        /// transponder records that get their status updated.
        /// </summary>
        public static SEMainBuffer m_mainRecord = new SEMainBuffer();

        /// <summary>
        /// Scratch string for both LogIncomingMessage overloads, cleared after each use.
        /// </summary>
        string sMsgToLog = "";
        #endregion
        #region Private Constructor
        /// <summary>
        /// Runs once, before the type is first used. It configures log4net through both the basic
        /// and the XML configurator, then fetches the one logger that every instance and static
        /// method shares.
        /// </summary>
        static IPInterface()
        {
            log4net.Config.BasicConfigurator.Configure();
            log4net.Config.XmlConfigurator.Configure();
            s_Log = LogManager.GetLogger(typeof(IPInterface));
        }
        #endregion
        #region Public Constructors

        /// <summary>
        /// Leaves the lists, the receive callback and the parser message null. The receive, send
        /// and transponder-list methods therefore need the two-argument constructor.
        /// </summary>
        public IPInterface()
        {
        }
        /// <summary>
        /// Constructor for this class
        /// </summary>
        /// <param name="ipaddr">Device IP Address</param>
        /// <param name="port">Device port number</param>
        /// 
        public IPInterface(string ipaddr, int port)
        {

            // Sets up the lists, the receive callback and a first parser message. The parser
            // starts in the first-flag state, so the first read is scanned for the start of a
            // frame.
            m_sMsgListToSend = new List<DeviceMessage>();
            m_IPAddr = ipaddr;
            m_IPPort = port;
            m_Transponders = new List<SETrpBuff>();
            m_pfnCallBack = new AsyncCallback(OnDataReceived);
            m_eNxtRcvState = EnumRxMsgState.kGetFlagFirstByte;
            m_iBadByteCount = 0;
            m_bFoundFirstFlagByte = false;
            m_iCurrentBytePointer = 0;
            m_DevMsgList = new List<DeviceMessage>();
            m_DevMsg = new DeviceMessage(EnumMsgDirection.MsgFromTransponder);
        }

        #endregion
        /// <summary>
        /// Gets the device IP address and Port.
        /// </summary>
        public string GetIPDbgString()
        {
            return "IP address:  " + m_IPAddr + " Port: " + m_IPPort;
        }

        /// <summary>
        /// Open connection for the device.
        /// </summary>
        /// <returns>Bool</returns>
        public bool OpenConnection()
        {
            // Drops any existing socket and timers first, then leaves the actual connect to the
            // timer. The true result only means the attempt was scheduled. Transponders must be
            // added before this call, because the timer is not started while m_Transponders is
            // empty.
            this.Close();
            this.StartConnectionTimer();
            return true;
        }

        /// <summary>
        /// Connects synchronously when no socket is open. A refused or unreachable host raises
        /// SocketException; the handler closes the socket, reports a forced close and returns false
        /// so that the timer handler reschedules.
        /// </summary>
        private bool TryConnection()
        {
            try
            {
                if (IsOpen() == false)
                {
                    // A fresh IPv4 stream socket is made for each attempt. IPAddress.Parse throws
                    // FormatException on a malformed address string, and only SocketException is
                    // caught here.
                    m_clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    IPAddress ipAdd = IPAddress.Parse(m_IPAddr);
                    IPEndPoint remoteEP = new IPEndPoint(ipAdd, m_IPPort);
                    //Connect to the remote host..
                    m_clientSocket.Connect(remoteEP);
                    if (m_clientSocket.Connected)
                    {
                        s_Log.Debug("Connected successfully to " + GetIPDbgString());
                        // On success, the transponders are marked connected and the asynchronous
                        // receive is armed. Only after that is the reconnect timer stopped and the
                        // controller told.
                        UpdateConnectionStatus(true);
                        /*Wait for data asynchronously */
                        WaitForData();
                        StopConnectionTimer();
                        Controller.connectionStatus(new Object[] { Constants.ConnectionSuccessfull, null, m_IPAddr });
                        return true;
                    }
                    s_Log.Error("Failed to connect " + GetIPDbgString());
                    Controller.connectionStatus(new Object[] { Constants.ConnectionFailed, null, m_IPAddr });
                }
            }
            catch (SocketException se)
            {
                s_Log.Error("Exception " + GetIPDbgString() + " " + se.Message);
                if (m_clientSocket != null)
                    m_clientSocket.Close();
                Controller.connectionStatus(new Object[] { Constants.ConnectionForceClosed, se, m_IPAddr });
            }
            return false;
        }


        /// <summary>
        /// Sets the Connected flag of every transponder on this connection to the same value.
        /// </summary>
        private void UpdateConnectionStatus(bool connectionstate)
        {
            foreach (SETrpBuff trpbf in m_Transponders)
            {
                trpbf.Connected = connectionstate;
            }
        }

        /// <summary>
        /// Disposes the timer and clears the field, so StartConnectionTimer builds a new timer next
        /// time.
        /// </summary>
        private void StopConnectionTimer()
        {
            if (m_ConnectionTimer != null)
            {
                m_ConnectionTimer.Stop();
                m_ConnectionTimer.Dispose();
                m_ConnectionTimer = null;
            }
        }

        /// <summary>
        /// Three cases. With no transponders, the timer is torn down. With no timer, one is created
        /// with the System.Timers default interval of 100 ms and enabled, so the first attempt
        /// comes almost at once. Otherwise the existing timer is restarted with a 20000 ms
        /// interval, so later attempts are 20 seconds apart.
        /// </summary>
        private void StartConnectionTimer()
        {
            // if no transponders in this network then no need to try connection   
            if (m_Transponders.Count == 0)
            {
                StopConnectionTimer();
            }
            else if (m_ConnectionTimer == null)
            {
                m_ConnectionTimer = new System.Timers.Timer();
                m_ConnectionTimer.Elapsed += new ElapsedEventHandler(m_ReconnectTimer_Elapsed);
                m_ConnectionTimer.Enabled = true;
            }
            else
            {
                s_Log.Debug("Starting reconnection timer");
                m_ConnectionTimer.Interval = 20000;
                m_ConnectionTimer.Start();

            }
        }

        /// <summary>
        /// Stops and discards the retry timer without touching m_sMsgListToSend; Close relies on
        /// this.
        /// </summary>
        private void StopRetryTimer()
        {
            if (m_RetryTimer != null)
            {
                s_Log.Debug("Stopping retry sending timer");
                m_RetryTimer.Stop();

                // release resources held - dispose should call stop at some point in the future..
                m_RetryTimer.Dispose();
                m_RetryTimer = null;
            }
        }

        /// <summary>
        /// Drops one message from the retry list; a null argument drops none. The timer is torn
        /// down only when no other message is still waiting.
        /// </summary>
        private void StopRetryTimer(DeviceMessage devmsg)
        {
            lock (m_sMsgListToSend)
            {
                if (devmsg != null)
                {
                    // yes already in the list 
                    // so remove from list of messages to send .. its over now..           
                    if (m_sMsgListToSend.Contains(devmsg))
                    {
                        m_sMsgListToSend.Remove(devmsg);
                    }
                }
                if (m_sMsgListToSend.Count() > 0)
                {
                    return;
                }
            }
            // ok stopped so stop the timer and dispose 
            StopRetryTimer();
        }

        /// <summary>
        /// Adds a failed message to the retry list at most once and raises its transponder's retry
        /// error count in seMainBuff. It then starts the one-shot timer, creating the timer on
        /// first use.
        /// </summary>
        private void StartRetryTimer(DeviceMessage devmsg)
        {
            if (devmsg == null) return;
            lock (m_sMsgListToSend)
            {
                // check if message to be resent is already in the list 
                if (!m_sMsgListToSend.Contains(devmsg))
                {
                    m_sMsgListToSend.Add(devmsg);
                }
            }
            this.seMainBuff.UpdateTransponderRetryErrorCount(devmsg.m_yTransponderId, true);

            if (m_RetryTimer == null)
            {
                // create the timer
                s_Log.Debug("Send failed, starting retry timer - creating new");
                m_RetryTimer = new System.Timers.Timer(SEDefinition.k1SecTimerInterval);
                m_RetryTimer.AutoReset = false;    // if this is not set to false then you need to remember to stop the Timer in the processing function
                m_RetryTimer.Elapsed += new ElapsedEventHandler(m_RetryTimer_Elapsed);
                m_RetryTimer.Enabled = true;
                m_RetryTimer.Start();
            }
            else
            {
                s_Log.Debug("Send failed, starting retry timer");
                m_RetryTimer.Start();
            }
        }

        /// <summary>
        /// Resends the oldest pending message without removing it from the list. SendData removes
        /// the message itself on success, or reschedules it on failure.
        /// </summary>
        private void m_RetryTimer_Elapsed(object source, ElapsedEventArgs e)
        {
            DeviceMessage devmsg = null;
            // don't restart this timer but stop - otherwise it'll interfere with other timer functions
            m_RetryTimer.Stop();

            lock (m_sMsgListToSend)
            {
                if (m_sMsgListToSend.Count() == 0)
                {
                    // StopRetryTimer takes the same lock again. Monitor locks are reentrant on one
                    // thread, so this does not block.
                    StopRetryTimer(null);
                    return;
                }
                else
                {
                    devmsg = m_sMsgListToSend[0];
                }
            }
            SendData(devmsg);
        }


        /// <summary>
        /// Arms one asynchronous receive into a fresh 1024-byte SocketPacket. OnDataReceived calls
        /// this again after each read, which keeps the loop going. A null socket leaves the loop
        /// unarmed.
        /// </summary>
        public void WaitForData()
        {
            try
            {
                SocketPacket theSocPkt = new SocketPacket();
                if (m_clientSocket != null)
                {
                    theSocPkt.thisSocket = m_clientSocket;
                    // Start listening to the data pac asynchronously
                    m_result = m_clientSocket.BeginReceive(theSocPkt.dataBuffer, 0,
                                                            theSocPkt.dataBuffer.Length,
                                                            SocketFlags.None,
                                                            m_pfnCallBack,
                                                            theSocPkt);
                }
            }
            catch (SocketException se)
            {
                Controller.connectionStatus(new Object[] { Constants.ConnectionForceClosed, se, m_IPAddr });
                s_Log.Error("Exception in receiving message " + GetIPDbgString() + se.Message);
            }
        }

        /// <summary>
        /// Gets called when data packets are received from the device.
        /// </summary>
        public void OnDataReceived(IAsyncResult asyn)
        {
            try
            {
                byte[] decData = null;
                byte[] dataBuffer = null;


                // read the data from the TCP connection
                SocketPacket theSockId = (SocketPacket)asyn.AsyncState;
                // EndReceive completes the read and returns its byte count. This callback runs on
                // a thread-pool thread, alongside the timer handlers.
                int iRx = theSockId.thisSocket.EndReceive(asyn);
                // 0 bytes read: the coordinator closed the connection
                if (iRx == 0)
                {
                    // Close stops both timers and reports the closure. The receive loop ends here
                    // because WaitForData is not called again.
                    Close();
                    UpdateConnectionStatus(false);
                    return;
                }

                // copy to a buffer covering size received rather than just the 1024 buffer - sort out below
                Array.Resize(ref theSockId.dataBuffer, iRx);
                // Resizing is safe because each receive has its own SocketPacket; the next
                // WaitForData allocates a new 1024-byte buffer.
                dataBuffer = theSockId.dataBuffer;


                // Each read is decrypted on its own before parsing, so the frame parser sees only
                // decrypted bytes.
                decData = aesCrypt.DecryptBytes(dataBuffer);

                string strRx = "";
                for (int i = 0; i < decData.Length; i++)
                {
                    strRx += string.Format("{0:X2} ", decData[i]);
                }

                s_Log.Info("Dec RX " + strRx + " count " + decData.Length);
                Console.WriteLine("Dec RX " + strRx + " count " + decData.Length);


                // now process the bytes
                ProcessReceivedData(decData, decData.Length);
                // wait for more data
                WaitForData();
            }
            catch (ObjectDisposedException ode)
            {
                // In both failure cases the transponders are marked disconnected, and WaitForData
                // is not called again, so the receive loop stops.
                s_Log.Error("Socket has been closed " + GetIPDbgString() + " " + ode.Message);
                UpdateConnectionStatus(false);
            }
            catch (SocketException se)
            {
                s_Log.Error("Socket error on receiving data " + GetIPDbgString() + " " + se.Message);
                Controller.connectionStatus(new Object[] { Constants.ConnectionForceClosed, se, m_IPAddr });
                UpdateConnectionStatus(false);
            }
        }

        /// <summary>
        /// Reflects Socket.Connected, which reports the state as of the last send or receive rather
        /// than probing the link.
        /// </summary>
        public bool IsOpen()
        {
            if (m_clientSocket != null)
                return m_clientSocket.Connected;
            return false;
        }

        /// <summary>
        /// Close the created connection.
        /// </summary>
        /// <returns>Bool</returns>
        public bool Close()
        {
            // stop all timers
            StopConnectionTimer();
            // Both timers are stopped first. The socket is closed and released only when it
            // reports Connected, and only then is a closed status reported.
            StopRetryTimer();
            if (m_clientSocket != null)
            {
                if (m_clientSocket.Connected)
                {
                    //Close the created connection
                    m_clientSocket.Close();
                    m_clientSocket = null;
                    Controller.connectionStatus(new Object[] { Constants.ConnectionClosed, null, m_IPAddr });

                }
            }
            return true;
        }

        /// <summary>
        /// Send the data packets to the device.
        /// </summary>
        /// <param name="devMsg">Device message</param>
        /// <returns>Bool</returns>
        public bool SendData(DeviceMessage devMsg)
        {
            try
            {
                byte[] inData = null;
                byte[] encData = null;
                // GetMessage fills inData and returns the frame length. The buffer can be longer
                // than that, so it is trimmed to txlen before logging and encryption.
                int txlen = devMsg.GetMessage(out inData);

                // This early failure, and the empty-encryption failure below, return without
                // touching the retry list or the attempt count.
                if (txlen <= 0 || inData == null)
                {
                    s_Log.Error("Error in getting data to send to the created connection " + GetIPDbgString() + txlen);
                    return false;
                }

                // update to size of data 
                Array.Resize(ref inData, txlen);

                string strTx = "";

                for (int i = 0; i < txlen; i++)
                {
                    strTx += string.Format("{0:X2} ", inData[i]);
                }

                s_Log.Info("Raw TX " + strTx + " count " + txlen);
                Console.WriteLine("Raw TX " + strTx + " count " + txlen);

                encData = aesCrypt.EncryptBytes(inData);

                if (encData.Length == 0)
                {
                    s_Log.Error("Error in Encryption " + GetIPDbgString() + encData.Length);
                    return false;
                }

                if (m_clientSocket != null)
                {
                    LogOutgoingMessage(inData, txlen);
                    LogOutgoingMessage(encData, encData.Length);
                    // A positive byte count from Send counts as delivered. The message leaves the
                    // retry list, and if others are waiting and a retry timer exists, the timer is
                    // started for the next one.
                    if (m_clientSocket.Send(encData) > 0)
                    {
                        // sending w/o failure might still just be a message 
                        // sent but not yet received but then re-send will provide duplicate
                        lock (m_sMsgListToSend)
                        {
                            m_sMsgListToSend.Remove(devMsg);
                            if (m_sMsgListToSend.Count() > 0 && m_RetryTimer != null)
                            {
                                m_RetryTimer.Start();
                            }
                        }
                        return true;
                    }
                }

            }
            catch (Exception ex)
            {
                s_Log.Error("Error in sending data to created connection " + GetIPDbgString() + " " + ex.Message);
                Controller.connectionStatus(new Object[] { Constants.ConnectionForceClosed, ex, m_IPAddr });
            }

            // Reached on a null socket, a zero-byte send or any exception. attempt counts
            // failures. Once it exceeds SEDefault.MaxMessageRetryLimit the message is dropped from
            // the retry list; otherwise it is queued for another try. With a limit of 3, the
            // failure that raises attempt to 4 drops it.
            s_Log.Error("Failed to send to the created connection " + GetIPDbgString());
            devMsg.attempt++;
            if (devMsg.attempt > SEDefault.MaxMessageRetryLimit)
            {
                StopRetryTimer(devMsg);
            }
            else
            {
                StartRetryTimer(devMsg);

            }
            return false;
        }

        /// <summary>
        /// Matches by transponder id, so a different object with the same id also counts. A null
        /// argument gives false.
        /// </summary>
        public bool IsTransponderIdInList(SETrpBuff trpbuf)
        {
            if (trpbuf == null) return false;
            return IsTransponderIdInList(trpbuf.m_TrpId);
        }

        /// <summary>
        /// Search the m_Transponders for given transponder
        /// </summary>
        /// <param name="trpid">Transponder Id</param>
        /// <returns>Bool</returns>
        public bool IsTransponderIdInList(int trpid)
        {
            SETrpBuff existTrpBuf = m_Transponders.Find(
                (tmptrpbuf) => { return tmptrpbuf.m_TrpId == trpid; });

            return existTrpBuf != null;
        }

        /// <summary>
        /// Search the m_Transponders for given transponder component id
        /// </summary>
        /// <param name="cmptId">Transponder Component Id</param>
        /// <returns>Bool</returns>
        public bool IsTransponderComponentInList(string cmptId)
        {
            SETrpBuff existTrpBuf = m_Transponders.Find(
                (tmptrpbuf) => { return tmptrpbuf.m_componentId == cmptId; });

            return existTrpBuf != null;
        }

        /// <summary>
        /// Deduplicates by component id, not by transponder id. An entry whose component id is
        /// already present is refused, and the method returns false.
        /// </summary>
        public bool AddTransponder(SETrpBuff trpbuf)
        {
            if (!IsTransponderComponentInList(trpbuf.m_componentId))
            {
                m_Transponders.Add(trpbuf);
                return true;
            }
            return false;
        }


        /// <summary>
        /// Remove transponder in the list.
        /// </summary>
        /// <param name="trpbuf">Transponder</param>
        /// <returns>Bool</returns>
        public bool RemoveTransponder(SETrpBuff trpbuf)
        {
            // Membership is tested by transponder id; List.Remove then removes the passed object
            // by equality.
            if (IsTransponderIdInList(trpbuf))
            {
                m_Transponders.Remove(trpbuf);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Remove transponder in the list given transponder id.
        /// </summary>
        /// <param name="trpId">Transponder Id</param>
        /// <returns>Bool</returns>
        public bool RemoveTransponder(int trpId)
        {
            // Removes only the first entry with this id, because List.Find returns the first
            // match.
            SETrpBuff existTrpBuf = m_Transponders.Find(
                (tmptrpbuf) => { return tmptrpbuf.m_TrpId == trpId; });

            if (existTrpBuf != null)
            {
                m_Transponders.Remove(existTrpBuf);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Remove transponder in the list given transponder component id
        /// </summary>
        /// <param name="cmptId">Transponder Component Id</param>
        /// <returns>Bool</returns>
        public bool RemoveTransponder(string cmptId)
        {
            // Same as the id overload, keyed on component id; only the first match is removed.
            SETrpBuff existTrpBuf = m_Transponders.Find(
                (tmptrpbuf) => { return tmptrpbuf.m_componentId == cmptId; });

            if (existTrpBuf != null)
            {
                m_Transponders.Remove(existTrpBuf);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs the receive state machine over the first iNoOfBytes bytes. A frame is: first flag
        /// byte, second flag byte, start byte, radio id, length, transponder id, three coordinator
        /// id bytes, length sub-message bytes, CRC high byte, then CRC low byte. State survives
        /// between calls, so a partial frame continues on the next read. Completed frames are
        /// handed to Controller.m_MsgQueue once, at the end.
        /// </summary>
        public void ProcessReceivedData(byte[] yBytesToProcess, int iNoOfBytes)
        {
            byte yValue;

            for (int i = 0; i < iNoOfBytes; i++)
            {
                // Set when a state rejects its byte. That byte is then re-examined below as a
                // possible start of a frame.
                bool bStateResend = false;

                // check each byte
                yValue = yBytesToProcess[i];


                /* HANDLE STATE EVENTS
                 */

                switch (m_eNxtRcvState)
                {
                    case EnumRxMsgState.kGetFlagFirstByte:
                        {
                            if (yValue == SEDefinition.kFirstFlagByte)
                            {
                                m_yLogIncomingBytes.Clear();
                                m_yLogIncomingBytes.Add(yValue); // this one of 0x7e

                                // this byte is flag
                                m_eNxtRcvState = EnumRxMsgState.kGetFlagSecondByte;
                            }
                            else if (!((m_iBadByteCount == 0) && (yValue == 0)))
                            {
                                m_iBadByteCount++;
                                // else just wait for the first byte
                            }

                            break;
                        }
                    case EnumRxMsgState.kGetFlagSecondByte:
                        {
                            // for the next byte transaction type
                            if (yValue == SEDefinition.kSecondFlagByte)
                            {
                                m_yLogIncomingBytes.Add(yValue); // this 0xFF

                                m_eNxtRcvState = EnumRxMsgState.kGetStartByte;
                            }
                            else
                            {
                                m_iBadByteCount++;
                                // all bad - so reset back to first state or flag 
                                // also in case we get flag re-set to second byte of flag state event
                                if (yValue != SEDefinition.kFirstFlagByte)
                                    m_eNxtRcvState = EnumRxMsgState.kGetFlagFirstByte;
                            }
                            break;
                        }
                    case EnumRxMsgState.kGetStartByte:
                        {
                            // Only the bits in kBothStartByteMask are compared with fixed values
                            // here. The direction bits are tested again when the frame completes.
                            int iMask = yValue & SEDefinition.kBothStartByteMask;

                            if (iMask == SEDefinition.kBothStartByteFixedBits) // Check incoming msg Start or Direction Byte
                            {
                                m_yLogIncomingBytes.Add(yValue);
                                m_DevMsg.m_yStart = yValue;
                                m_eNxtRcvState = EnumRxMsgState.kGetRadioID;

                            }
                            else
                                bStateResend = true;
                            break;
                        }
                    case EnumRxMsgState.kGetRadioID:
                        {
                            // A radio id equal to the first flag byte is rejected and treated as
                            // the start of a new frame.
                            if (yValue != SEDefinition.kFirstFlagByte)
                            {
                                m_yLogIncomingBytes.Add(yValue);
                                m_DevMsg.m_yRadioId = yValue;
                                m_eNxtRcvState = EnumRxMsgState.kGetMessageLength;
                            }
                            else
                                bStateResend = true;
                            break;
                        }

                    case EnumRxMsgState.kGetMessageLength:
                        {
                            // The length must be between 1 and kMaxReceiveMessageLength. A zero
                            // length also abandons the frame.
                            if (yValue <= SEDefinition.kMaxReceiveMessageLength && yValue > 0) // MSG Length should not exceed 220 Bytes 
                            {
                                m_yLogIncomingBytes.Add(yValue);
                                m_DevMsg.SetSubMsgLen(yValue);
                                m_iCurrentBytePointer = 0; // to count submessages              
                                m_eNxtRcvState = EnumRxMsgState.kGetTransponder_ID;
                            }
                            else
                                bStateResend = true;
                            break;
                        }
                    case EnumRxMsgState.kGetTransponder_ID:
                        {
                            // Any value is accepted for the transponder id, including the flag
                            // byte.
                            m_yLogIncomingBytes.Add(yValue);
                            m_DevMsg.m_yTransponderId = yValue;
                            m_bFoundFirstFlagByte = yValue == SEDefinition.kFirstFlagByte;

                            m_eNxtRcvState = EnumRxMsgState.kGetCoordinator_ID;
                            break;
                        }
                    case EnumRxMsgState.kGetCoordinator_ID:
                        {
                            // Coordinator id bytes accumulate across reads. Once three are in
                            // hand, Controller.GetCoordinatorID converts them. The result is kept
                            // for AddDeviceMessage and also written to the message's
                            // m_yTransponderId.
                            m_yCoordinatorIdBytes[m_iCoordinatorIdByteCount++] = yValue;
                            if (m_iCoordinatorIdByteCount == 3)
                            {
                                m_iCoordinatorId = (int)Controller.GetCoordinatorID(m_yCoordinatorIdBytes);
                                m_DevMsg.m_yTransponderId = m_iCoordinatorId;

                                m_eNxtRcvState = EnumRxMsgState.kGetSubMessages;
                                m_iCoordinatorIdByteCount = 0;
                            }
                            break;
                        }

                    case EnumRxMsgState.kGetSubMessages:
                        {
                            // Appends body bytes until m_iCurrentBytePointer equals the length
                            // from the length byte. With a length of 4, the parser moves to the
                            // CRC state right after the fourth body byte.
                            m_yLogIncomingBytes.Add(yValue);

                            m_DevMsg.AddSubMessage(yValue);
                            m_bFoundFirstFlagByte = yValue == SEDefinition.kFirstFlagByte;
                            m_iCurrentBytePointer++;
                            if (m_iCurrentBytePointer == m_DevMsg.GetSubMsgLen())
                            {
                                m_eNxtRcvState = EnumRxMsgState.kGetCRC_MSB;
                            }
                            break;
                        }
                    case EnumRxMsgState.kGetCRC_MSB:
                        {
                            m_yLogIncomingBytes.Add(yValue);
                            byte[] crcbuf;
                            int count = 0;
                            ushort usTmpCrc = 0;
                            // CalculateCRC runs over the message built so far, and only its ushort
                            // result is used here. For a CRC of 0x1A2B, the high byte expected at
                            // this step is 0x1A.
                            bool bsuccess = m_DevMsg.CalculateCRC(out crcbuf, out count, out usTmpCrc);

                            m_usTmpCrc = yValue;
                            if (((usTmpCrc >> 8) & 0xff) == yValue)
                            {
                                m_eNxtRcvState = EnumRxMsgState.kGetCRC_LSB;
                                m_iCurrentBytePointer++;
                            }
                            else
                            {
                                // On a mismatch, LogIncomingErrorMessage logs it and counts it
                                // before the frame is abandoned.
                                bStateResend = true;
                                LogIncomingErrorMessage(m_DevMsg.m_yTransponderId);
                            }

                            m_bFoundFirstFlagByte = yValue == SEDefinition.kFirstFlagByte;
                            break;
                        }
                    case EnumRxMsgState.kGetCRC_LSB:
                        {
                            // The low byte is compared with the low byte of m_DevMsg.m_CRC; if
                            // m_CRC is 0x1A2B, the byte must be 0x2B. A frame whose start byte
                            // fails the direction test is neither logged nor queued, but the
                            // parser still returns to the first-flag state.
                            if ((m_DevMsg.m_CRC & 0xFF) == yValue)
                            {
                                if ((m_DevMsg.m_yStart & SEDefinition.kStartByteMask) == SEDefinition.kStartByteFixedBits) // check if direction from Transponder
                                {
                                    m_yLogIncomingBytes.Add(yValue);

                                    // log incoming message
                                    LogIncomingMessage(m_yLogIncomingBytes);

                                    m_yLogIncomingBytes.Clear();
                                    AddDeviceMessage(m_iCoordinatorId);
                                }
                                m_eNxtRcvState = EnumRxMsgState.kGetFlagFirstByte;
                            }
                            else
                                bStateResend = true;
                            break;
                        }
                    default:
                        break;
                }
                // Resend event for current state
                if (bStateResend)
                {
                    // A rejected flag byte is taken as the first byte of a new frame, so the next
                    // byte is checked as the second flag byte. Any other rejected byte restarts
                    // the search for a frame.
                    if (yValue == SEDefinition.kFirstFlagByte)
                    {
                        m_eNxtRcvState = EnumRxMsgState.kGetFlagSecondByte;
                    }
                    else
                    {
                        m_eNxtRcvState = EnumRxMsgState.kGetFlagFirstByte;
                    }
                }
                // The bad-byte count climbs only as far as kMaxBadBytesAllowed and then restarts
                // from zero.
                if (m_iBadByteCount >= SEDefinition.kMaxBadBytesAllowed)
                {
                    m_iBadByteCount = 0;
                }

            }

            // Called once per buffer, even when no frame completed. An empty pending list enqueues
            // nothing, and the timer is still started whenever the controller queue is not empty.
            AddMessageToReceivedQueue(Controller.m_MsgQueue);

        }


        /// <summary>
        /// Stamps the time on the finished message, keeps it in the pending list and starts a new
        /// message tagged with the coordinator id. The next frame's bytes therefore cannot alter
        /// the stored message.
        /// </summary>
        public void AddDeviceMessage(int iCoordinatorID)
        {
            m_DevMsg.UpdateTime();
            m_DevMsgList.Add(m_DevMsg);
            m_DevMsg = new DeviceMessage(iCoordinatorID, EnumMsgDirection.MsgFromTransponder);
        }

        /// <summary>
        /// Enqueues and clears the pending list under the queue's SyncRoot, and starts the timer
        /// inside the same lock.
        /// </summary>
        public void AddMessageToReceivedQueue(MessageQueue msgQueue)
        {
            lock (msgQueue.SyncRoot)
            {

                foreach (var msg in m_DevMsgList)
                {
                    msgQueue.Enqueue(msg);
                }
                m_DevMsgList.Clear();
                if (msgQueue.Count > 0)
                    StartDataReceivedTimer();
            }
        }

        /// <summary>
        /// Both timers tick at 10 ms, and no handlers are attached here. This must run before
        /// StartDataReceivedTimer or AddMessageToSendQueue, which use the timers without null
        /// checks.
        /// </summary>
        public static void CreateTimers()
        {
            m_DataReceivedTimer = new Timer(10);
            m_DataSendTimer = new Timer(10);

        }

        /// <summary>
        /// Leaves a running timer alone. The handler stops the timer on each tick, so each new
        /// batch restarts it here.
        /// </summary>
        public static void StartDataReceivedTimer()
        {
            if (!m_DataReceivedTimer.Enabled)
            {
                m_DataReceivedTimer.Start();
            }
        }

        void m_ReconnectTimer_Elapsed(object source, ElapsedEventArgs e)
        {
            // Stopped before the attempt so that a slow synchronous Connect is not overlapped by
            // another tick. On failure, the timer restarts with a 20-second interval.
            m_ConnectionTimer.Stop();

            if (!TryConnection())
                StartConnectionTimer();
        }

        public static void m_DataReceivedTimer_Elapsed(object source, ElapsedEventArgs e)
        {

            // Stopped first because the timer auto-resets. It restarts only when
            // AddMessageToReceivedQueue sees a non-empty queue.
            m_DataReceivedTimer.Stop();

            DateTime start = DateTime.Now;

            m_MsgProcessor.ProcessReceivedMsgFromQueue();

            DateTime end = DateTime.Now;

            TimeSpan elapsed = end - start;

            // if taking more than N seconds for some reason - output stuff if required  
            if (elapsed.TotalSeconds > 30.0)
            {
                s_Log.Error("Message processing took more seconds, need to consider why " + elapsed.TotalSeconds);
            }
        }

        public static void m_DataSendTimer_Elapsed(object source, ElapsedEventArgs e)
        {

            // Stopped first so that one tick drains the queue; AddMessageToSendQueue starts it
            // again.
            m_DataSendTimer.Stop();
            ProcessMessageToSendFromQueue();
        }


        /// <summary>
        /// Any thread may enqueue. After the lock is released, the send timer is started if it is
        /// not already running, so the drain follows on its next tick.
        /// </summary>
        public static void AddMessageToSendQueue(DeviceMessage devMsg)
        {
            lock (m_MsgQueueToDevice.SyncRoot)
            {
                m_MsgQueueToDevice.Enqueue(devMsg);
            }
            if (!m_DataSendTimer.Enabled)
            {
                m_DataSendTimer.Start();
            }
        }


        public static SETrpBuff GetTransponderRecord(int iTrpId)
        {
            return m_mainRecord.GetTransponderRecord(iTrpId);
        }

        /// <summary>
        /// Drains the whole shared queue under its lock while HardwareInterface reports the
        /// connection alive; otherwise messages stay queued until a later enqueue starts the timer
        /// again. Each dequeued message is sent once through m_mainRecord. Success marks the
        /// transponder record's status. Failure drops the message after a 2-second pause, during
        /// which enqueuers wait on the same lock.
        /// </summary>
        private static void ProcessMessageToSendFromQueue()
        {
            int success = 0;
            lock (m_MsgQueueToDevice.SyncRoot)
            {
                try
                {
                    if (HardwareInterface.IsConnectionAlive())
                    {
                        while (m_MsgQueueToDevice.Count > 0)
                        {
                            DeviceMessage devMsg = (DeviceMessage)m_MsgQueueToDevice.Dequeue();
                            if (devMsg != null)
                            {
                                bool bok = m_mainRecord.SendMessageToDevice(devMsg);
                                if (bok)
                                {
                                    SETrpBuff TrpRecord = GetTransponderRecord(devMsg.m_yTransponderId);
                                    if (TrpRecord != null)
                                    {
                                        // hmm state doesn't belong in SETrpBuff 
                                        TrpRecord.Status.DataSent(bok);
                                    }
                                    success++;
                                }
                                else
                                {
                                    System.Threading.Thread.Sleep(2000);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception is logged and ends the drain; messages not yet dequeued stay in
                    // the queue.
                    s_Log.Error(ex.ToString());
                }
            }
        }


        /// <summary>
        /// Bytes equal to 0x55 are left out of the hex dump and switch on the "Transponder -&gt; "
        /// prefix instead. Only strings longer than 42 characters are logged, and each byte adds
        /// three characters. With the 15-character prefix, ten bytes make 45 characters and are
        /// logged; nine make exactly 42 and are not.
        /// </summary>
        public void LogIncomingMessage(byte[] rcvdBytes, int iTotalBytes)
        {
            string sDirection = "";
            if (iTotalBytes <= 0) return;
            for (int count = 0; count < iTotalBytes; count++)
            {
                if (rcvdBytes[count] == 0x55)
                {
                    sDirection = "Transponder -> ";
                }
                else
                    sMsgToLog += string.Format("{0:X2} ", rcvdBytes[count]);

            }
            sMsgToLog = sDirection + sMsgToLog;
            if (sMsgToLog.Length > 42)
                s_Log.Debug(sMsgToLog);
            sMsgToLog = "";
        }

        /// <summary>
        /// Always adds the "Transponder -&gt; " prefix, so a frame is logged only at ten or more
        /// bytes; nine bytes make exactly 42 characters.
        /// </summary>
        public void LogIncomingMessage(List<byte> rcvdBytes)
        {
            if (rcvdBytes == null || rcvdBytes.Count() == 0) return;
            string sDirection = "Transponder -> ";

            foreach (var byteVal in rcvdBytes)
            {
                sMsgToLog += string.Format("{0:X2} ", byteVal);
            }
            sDirection = sDirection + sMsgToLog;
            if (sDirection.Length > 42)
                s_Log.Debug(sDirection);
            sMsgToLog = "";
        }

        /// <summary>
        /// Logs on every call, whatever the length. SendData calls it for both the plain and the
        /// encrypted bytes.
        /// </summary>
        public void LogOutgoingMessage(byte[] sndBytes, int iTotalBytes)
        {
            string sTmpMsg = "-> Transponder ";
            if (iTotalBytes <= 0) return;
            for (int count = 0; count < iTotalBytes; count++)
            {

                sTmpMsg += string.Format("{0:X2} ", sndBytes[count]);
            }
            s_Log.Debug(sTmpMsg);
        }

        /// <summary>
        /// Passes false to UpdateTransponderRetryErrorCount; StartRetryTimer passes true for send
        /// failures.
        /// </summary>
        public void LogIncomingErrorMessage(int trpid)
        {
            s_Log.Error("Error data received");
            this.seMainBuff.UpdateTransponderRetryErrorCount(trpid, false);
        }

        /// <summary>
        /// Returns 0 when the parameterless constructor was used, because it leaves the list null.
        /// </summary>
        internal int GetTranspondersCount()
        {
            if (m_Transponders == null) return 0;
            return this.m_Transponders.Count;
        }

        /// <summary>
        /// Async state for one receive: the socket that finishes the read, and a 1024-byte buffer
        /// that OnDataReceived trims to the received size.
        /// </summary>
        public class SocketPacket
        {
            public System.Net.Sockets.Socket thisSocket;
            public byte[] dataBuffer = new byte[1024];
        }
    }
}
