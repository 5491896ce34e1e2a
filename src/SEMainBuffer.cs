using System.Collections.Generic;
using log4net;

namespace PelvaZa.BaseComm
{
    /// <summary>
    /// The records of the transponders and coordinators the CS talks to, and the IPInterface each
    /// is reached through. Every instance shares the same static records.
    /// </summary>
    public class SEMainBuffer
    {
        private static readonly ILog s_Log = LogManager.GetLogger(typeof(SEMainBuffer));
        private static Dictionary<int, SETrpBuff> m_Records = new Dictionary<int, SETrpBuff>();
        private static List<IPInterface> m_Interfaces = new List<IPInterface>();

        /// <summary>
        /// Registers a record, replacing one with the same id, and the IPInterface it is reached
        /// through.
        /// </summary>
        public void AddTransponderRecord(SETrpBuff trpBuff, IPInterface ipInterface)
        {
            m_Records[trpBuff.m_TrpId] = trpBuff;
            m_Interfaces.Add(ipInterface);
        }

        /// <returns>the record with that id, null where there is none</returns>
        public SETrpBuff GetTransponderRecord(int iTrpId)
        {
            SETrpBuff trpBuff;
            m_Records.TryGetValue(iTrpId, out trpBuff);
            return trpBuff;
        }

        /// <summary>
        /// Counts a failed send that is retried (outgoing), or a received frame that failed its CRC.
        /// </summary>
        public void UpdateTransponderRetryErrorCount(int iTrpId, bool outgoing)
        {
            SETrpBuff trpBuff = GetTransponderRecord(iTrpId);
            if (trpBuff == null)
            {
                s_Log.Error("Record not found to count retry for transponder " + iTrpId);
                return;
            }
            if (outgoing)
                trpBuff.Status.DataOutRetry();
            else
                trpBuff.Status.DataReceived(true);
        }

        /// <summary>
        /// Sends the message through the IPInterface (the last registered) that holds its transponder.
        /// </summary>
        public bool SendMessageToDevice(DeviceMessage devMsg)
        {
            IPInterface ipInterface = m_Interfaces.FindLast((tmpif) => { return tmpif.IsTransponderIdInList(devMsg.m_yTransponderId); });
            if (ipInterface == null)
            {
                s_Log.Error("No connection holds transponder " + devMsg.m_yTransponderId);
                return false;
            }
            return ipInterface.SendData(devMsg);
        }
    }
}
