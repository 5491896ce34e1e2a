using log4net;

namespace PelvaZa.BaseComm
{
    /// <summary>
    /// The library's start: connects to a coordinator and starts the timers and the processor that
    /// carry what is sent and received.
    /// </summary>
    public static class HardwareInterface
    {
        private static readonly ILog s_Log = LogManager.GetLogger(typeof(HardwareInterface));
        private static IPInterface m_IPInterface = null;

        /// <summary>
        /// The record of the coordinator connected last.
        /// </summary>
        public static SETrpBuff m_Coordinator = null;

        /// <summary>
        /// True while the coordinator connection is open.
        /// </summary>
        public static bool IsConnectionAlive()
        {
            return m_IPInterface != null && m_IPInterface.IsOpen();
        }

        /// <summary>
        /// Registers the coordinator and opens the connection to it; Controller.connectionStatus
        /// is told how that went.
        /// </summary>
        /// <returns>the connection, whose Close() ends it</returns>
        public static IPInterface Connect(string ipAddress, int port, int coordinatorId)
        {
            if (IPInterface.m_MsgProcessor == null)
            {
                IPInterface.CreateTimers();
                IPInterface.m_DataReceivedTimer.Elapsed += IPInterface.m_DataReceivedTimer_Elapsed;
                IPInterface.m_DataSendTimer.Elapsed += IPInterface.m_DataSendTimer_Elapsed;
                IPInterface.m_MsgProcessor = new MessageProcessor();
            }

            SETrpBuff coordinator = new SETrpBuff();
            coordinator.m_TrpId = coordinatorId;
            coordinator.m_IPAddr = ipAddress;
            coordinator.m_IPPort = port;
            coordinator.Status = new SETrpStatus(coordinatorId);

            IPInterface ipInterface = new IPInterface(ipAddress, port);
            ipInterface.AddTransponder(coordinator);
            new SEMainBuffer().AddTransponderRecord(coordinator, ipInterface);
            m_Coordinator = coordinator;
            m_IPInterface = ipInterface;
            s_Log.Info("Connecting to coordinator " + coordinatorId.ToString("X6") + " " + ipInterface.GetIPDbgString());
            ipInterface.OpenConnection();
            return ipInterface;
        }
    }
}
