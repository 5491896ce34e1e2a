using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using log4net;
using log4net.Config;

namespace PelvaZa.BaseComm
{
    /// <summary>
    /// One radio frame to or from a transponder. The header, sub-message bytes and CRC are kept
    /// here and serialized by GetMessage. The frame layout is the 0x7E7F flag, then start, radio
    /// id, sub-message length, a zero node info byte, a 3-byte id and the sub-messages, then a
    /// 2-byte CRC.
    /// </summary>
    public class DeviceMessage
    {
        private ushort m_usFlag;           // 2 bytes, 0x7E7F for messages from Device
        public byte m_yStart;              // 1 byte, 0xE0 to transponder 0x00 from Device
        public byte m_yRadioId;            // 1 bytes, 0x00: terrestrial, 0x01: satellite
        private byte m_ySubMsgLen;         // 1 bytes  length of all submessages
        /// <summary>
        /// the transponder id, 3 bytes
        /// </summary>
        public int m_yTransponderId;  
        public ushort m_CRC = 0;           // 2 bytes
        public bool m_bIsRetransmit
        {
            get
            {
                // Bit 0x04 of the start byte marks a retransmission.
                return (m_yStart & SEDefinition.kRetransmitBit) != 0;
            }
            set
            {
                // Assigning false leaves the bit unchanged. The setter can only turn the
                // retransmit flag on.
                if (value)
                    m_yStart |= SEDefinition.kRetransmitBit;
            }
        }

        public byte[] m_ySubMessages = null;
        public int m_iMsgLocalLen = 0;

        /// <summary>
        /// current attempt number you are on
        /// </summary>
        public int attempt = 0;
        /// <summary>
        /// the full notification message time
        /// </summary>
        public DateTime m_CreatedTime;
            EnumMsgDirection m_eMsgDirection;
            public string m_ipaddress;
        private static readonly ILog s_Log;
        /// <summary>
        /// log4net is configured once, on first use of this type, before any logging happens.
        /// </summary>
        static DeviceMessage()
        {
            BasicConfigurator.Configure();
            //Setup logging
            XmlConfigurator.Configure();
            s_Log = LogManager.GetLogger(typeof(DeviceMessage));
        }
        public DeviceMessage(int iTrpId, EnumMsgDirection msgDir)
        {
                       
            m_yTransponderId = iTrpId;
            m_CreatedTime = DateTime.Now;
            SetDefaultValue(msgDir);
        }

        public DeviceMessage(int iTrpId, string ipAddress, EnumMsgDirection msgDir)
        {
            m_yTransponderId = iTrpId;
            m_CreatedTime = DateTime.Now;
            m_ipaddress = ipAddress;
            SetDefaultValue(msgDir);
        }

        public DeviceMessage(EnumMsgDirection msgDir)
        {
           
            m_CreatedTime = DateTime.Now;
            SetDefaultValue(msgDir);
        }

        public void UpdateTime()
        {
            m_CreatedTime = DateTime.Now;
        }

        public void SetDefaultValue(EnumMsgDirection msgDir)
        {
            m_usFlag = 0x7E7F;
            m_yRadioId = 0x00;
            m_ySubMessages = new byte[SEDefinition.kMaxSubMsgLength];
            m_ySubMsgLen = 0x00;
            m_iMsgLocalLen = 0;
            m_eMsgDirection = msgDir;

            // Only messages to a transponder get a start byte here. Other directions keep the
            // current m_yStart, which is 0 on a new instance.
            if (msgDir == EnumMsgDirection.MsgToTransponder)
            {
                m_yStart = SEDefinition.kMsgToTransponder;
            }
        }

        /// <summary>
        /// Set message length
        /// </summary>
        public bool SetSubMsgLen(int iLen)
        {
            int iMaxLen = 0;
            if (m_eMsgDirection == EnumMsgDirection.MsgFromTransponder)
                iMaxLen = SEDefinition.kMaxSubMsgLength;
            else
                iMaxLen = SEDefinition.kMaxSubMsgLengthToTransponder;

            // The limit depends on direction: 240 bytes from a transponder, 28 otherwise. A length
            // equal to the limit is rejected.
            if (iLen >= iMaxLen)
            {
                s_Log.Error("Invalid submessage length to set");
                return false;
            }

            m_ySubMsgLen = (byte)iLen;
            // This resets the write position and zeroes the buffer, so any bytes added earlier are
            // discarded. Set the length before adding bytes.
            m_iMsgLocalLen = 0;
            for (int i = 0; i < m_ySubMessages.Count(); i++)
            {
                m_ySubMessages[i] = 0x00;
            }

            return true;
        }

        public int GetSubMsgLen()
        {
            return m_ySubMsgLen;
        }
        /// <summary>
        /// Add submessage
        /// </summary>
        public bool AddSubMessage(byte[] btToAdd, int ilenToAdd)
        {
            // The result of each single-byte add is ignored, so this returns true even when bytes
            // were rejected. ilenToAdd must not exceed btToAdd.Length.
            for (int i = 0; i < ilenToAdd; i++)
            {
                AddSubMessage(btToAdd[i]);
            }

            return true;
        }

        public bool AddSubMessage(byte btToAdd)
        {
            int iMaxLen = 0;
            if (m_eMsgDirection == EnumMsgDirection.MsgFromTransponder)
                iMaxLen = SEDefinition.kMaxSubMsgLength;
            else
                iMaxLen = SEDefinition.kMaxSubMsgLengthToTransponder;

            // The limit is checked only once a length has been set. With a zero length, the
            // 240-byte array is the only bound.
            if ((m_ySubMsgLen!=0)&&(m_iMsgLocalLen >= iMaxLen))
            {
                s_Log.Error("Invalid message length, unable to add message");
                return false;
            }

            m_ySubMessages[m_iMsgLocalLen++] = btToAdd;
            
            return true;
        }

        /// <summary>
        /// builds the frame to send: the 2 byte head flag, followed by the message body and its 2 byte crc
        /// </summary>
        /// <param name="btToSend">the frame to send</param>
        /// <returns>length of the frame, -1 on error</returns>
        public int GetMessage(out byte[] btToSend)
        {
            btToSend = null;
            ushort tmpCrc; 
            //calculate the crc
            byte[] yBufferCrc;
            int iCrcLen;
            if (!CalculateCRC(out yBufferCrc, out iCrcLen, out tmpCrc))
            {
                s_Log.Error("Error in generating CRC");
                return -1;
            }
            
            // The CRC from the last successful calculation is kept on the instance, and it is also
            // returned as tmpCrc.
            m_CRC = tmpCrc;
            
            int iLen = 0; // current constructing pos
            btToSend = new byte[iCrcLen + 4];
            //Head flag 7e7f
            byte[] btBytes = BitConverter.GetBytes(m_usFlag);
            // The flag is sent high byte first, as 7E 7F.
            btBytes = btBytes.Reverse().ToArray();
            btBytes.CopyTo(btToSend, iLen);
            iLen += btBytes.Length;
            //Message
            for (int i = 0; i < iCrcLen; i++)
            {
                btToSend[iLen++] = yBufferCrc[i];
            }
            //CRC
            btBytes = BitConverter.GetBytes(m_CRC);       
            btBytes = btBytes.Reverse().ToArray();
            btBytes.CopyTo(btToSend, iLen);
            iLen += btBytes.Length;
        
           // deal with the open flag in the message
            if (btToSend.Count(e => e == SEDefinition.kFirstFlagByte) > 1)
            {
                int matchCount = 0;
                byte[] newBtToSend = new byte[btToSend.Count() * 2];
                newBtToSend[0] = btToSend[0];
                for (int x = 1; x < btToSend.Count(); x++)
                {
                    newBtToSend[x + matchCount] = btToSend[x];
                    // each 0x7E after the first flag byte is sent twice
                    if (btToSend[x] == SEDefinition.kFirstFlagByte)
                        newBtToSend[x + ++matchCount] = SEDefinition.kFirstFlagByte;
                }
                if (matchCount > 0)
                    btToSend = newBtToSend;
                iLen = iLen + matchCount;
            }

            return iLen;
        }
        /// <summary>
        /// calculate crc before sendout
        /// </summary>
        /// <param name="yCrcCalc">output array not including start flag and crc</param>
        /// <param name="iLen">output array length not including crc</param>
        /// <param name="tmpCrc">the calculated crc</param>
        public bool CalculateCRC(out byte[] yCrcCalc, out int iLen, out ushort tmpCrc)
        {
            yCrcCalc = null;
            iLen = 0;
            tmpCrc = 0;
            // When no length was set, the number of bytes added is used instead.
            if(m_ySubMsgLen==0)
        {
                m_ySubMsgLen = (byte)m_iMsgLocalLen;
        }
            // The declared length must equal the number of bytes actually added, or no CRC is
            // produced.
            if (m_ySubMsgLen != m_iMsgLocalLen)
            {
                s_Log.Error("Message length and the number of messages are not equal, unable to calculate CRC");
                return false;
            }

            int iLenTmp = 0;
            byte[] yBufferTmp = new byte[m_ySubMsgLen + 9];

            yBufferTmp[iLenTmp++] = m_yStart;
            yBufferTmp[iLenTmp++] = m_yRadioId;
            yBufferTmp[iLenTmp++] = m_ySubMsgLen;
            yBufferTmp[iLenTmp++] = 0x00;//Node InfoByte;
            // The id goes out as its low 24 bits, big-endian, so 0x123456 is written as 12 34 56.
            // Any higher bits are dropped.
            yBufferTmp[iLenTmp++] = (byte)(m_yTransponderId >> 16);
            yBufferTmp[iLenTmp++] = (byte)(m_yTransponderId >> 8);
            yBufferTmp[iLenTmp++] = (byte)m_yTransponderId;

            if (m_ySubMessages != null)
            {
                // Only the first m_ySubMsgLen bytes of the 240-byte buffer go into the frame.
                for (int i = 0; i < m_ySubMsgLen; i++)
                {
                    yBufferTmp[iLenTmp++] = m_ySubMessages[i];

                }

            }
            //calculate crc
            ushort j = 0xFFFF;
            int k = 0;

            for (int i = 0; i < iLenTmp; i++)
            {
                // This is a table-driven CRC-16, taken most significant bit first and seeded with
                // 0xFFFF. For a first byte 0xE0: k = (0xFF ^ 0xE0) & 0xFF = 0x1F, then j = 0xFF00
                // ^ gCRCtable[0x1F]. The cast drops the bits shifted above 16.
                k = (j >> 8 ^ yBufferTmp[i]) & 0xff;
                j = (ushort)(j << 8 ^ Controller.gCRCtable[k]);
            }
            tmpCrc = j;
            // BitConverter gives host byte order, which is little-endian on the platforms .NET
            // Framework runs on. Reversing it puts the high byte first, so 0xABCD is written as AB
            // CD.
            byte[] btTmp = BitConverter.GetBytes(tmpCrc);
            btTmp = btTmp.Reverse().ToArray();
            btTmp.CopyTo(yBufferTmp, iLenTmp);
            yCrcCalc = yBufferTmp;
            iLen = iLenTmp;

            m_CRC = j;

            return true;
        }
        /// <summary>
        /// verify crc
        /// </summary>
        /// <param name="yCrcVerf">message array not including start flag, followed by its crc</param>
        /// <param name="iLen">length of the message array</param>
        /// <param name="tmpCrc">receives the calculated remainder</param>
        /// <returns>true if the remainder is 0</returns>
        public bool VerifyCRC(byte[] yCrcVerf, int iLen, ushort tmpCrc)
        {
            ushort j = 0xffFF;
            int k = 0;
          
            // Running the same CRC over a message followed by its own big-endian CRC leaves a
            // remainder of 0 when the bytes are intact.
            for (int i = 0; i < iLen; i++)
            {
                k = (j >> 8 ^ yCrcVerf[i]) & 0xff;
                j = (ushort)(j << 8 ^ Controller.gCRCtable[k]);
            }

            tmpCrc = j;
         
            return tmpCrc == 0;

        }

        public override string ToString()
        {
            string strOutput = "";

            // Messages with no sub-message length render as an empty string.
            if (m_ySubMsgLen <= 0)
                return strOutput;

            strOutput += " Id " + m_yTransponderId + " - ";
            for (int i = 0; i < m_ySubMsgLen; i++)
            {
                strOutput += String.Format("{0:X2} ", m_ySubMessages[i]);
            }
            strOutput += "\n";
            return strOutput;
        }
    }
}
