using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using log4net;
namespace PelvaZa.BaseComm
{
    public class SEUDPComm
    {
        private readonly ILog s_Log = LogManager.GetLogger(typeof(SEUDPComm));
        /// <summary>
        /// Every instance and the static start and stop methods share this socket; binded records
        /// whether Bind has run on it.
        /// </summary>
        public static Socket udpSock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        public static EndPoint senderRemote;
        public static IPEndPoint broadcast;
        public static IPEndPoint remoteEndPoint;
        public byte bEventTag = 0;

        static bool binded = false;

        private static void OpenUDPConnection(int port)
        {
            IPEndPoint groupEP = new IPEndPoint(IPAddress.Broadcast, port);
            // The port argument does not affect this target, and UDPSend always sends here.
            broadcast = new IPEndPoint(IPAddress.Parse("255.255.255.255"), 57632);
            udpSock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
            IPHostEntry ipHostInfo;
            string strIPAddress = "?";

            ipHostInfo = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress ip in ipHostInfo.AddressList)
            {
                // The loop keeps the last IPv4 address in the list. With none, strIPAddress stays
                // "?" and IPAddress.Parse throws a FormatException.
                if (ip.AddressFamily.ToString() == "InterNetwork")
                {
                    strIPAddress = ip.ToString();
                }
            }
            groupEP = new IPEndPoint(IPAddress.Parse(strIPAddress), 19999);
            senderRemote = groupEP;
            // Bind can run only once per socket, so a second start without a stop skips it.
            if (!binded)
            {
                udpSock.Bind(senderRemote);     //Its important for getting back to application
                binded = true;
            }
        }

        private static void CloseUDPConnection()
        {
            udpSock.Close();
            // a closed socket can't be used again: the next start gets a new one, bound anew
            udpSock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            binded = false;
        }

        public static void StartUDPBroadCasting()
        {
            OpenUDPConnection(57632);
        }

        public static void StopUDPBroadCasting()
        {
            CloseUDPConnection();
        }

        public void UDPSend(byte[] tx_Packet, IPEndPoint destination)
        {
            udpSock.SendTo(tx_Packet, broadcast);
        }

        public byte[] UDPReceive(int port, IPEndPoint destination)
        {
            byte[] receiveBuf = new byte[256];
            Array.Clear(receiveBuf, 0, 256);
            // ReceiveFrom blocks until a datagram arrives and overwrites the static senderRemote
            // with the sender's endpoint. The buffer is then trimmed to the received length.
            int byte_received = udpSock.ReceiveFrom(receiveBuf, ref senderRemote);
            Array.Resize<byte>(ref receiveBuf, byte_received);
            return receiveBuf;
        }


        //Function added for TCP to UDP Acknowledgement
        public byte[] TransmitUDPPacketToCoordinator( List<byte> command )
        {
            int i = 0;
            // The packet is 6 header bytes, the command, one tag byte and 2 CRC bytes, which is 9
            // + Count; a 5-byte command gives 14.
            byte[] tx_Packet = new byte[9 + command.Count];

            tx_Packet[i++] = (byte)SEDefinition.kFirstFlagByte;
            tx_Packet[i++] = (byte)SEDefinition.kSecondFlagByte;
            tx_Packet[i++] = (byte)SEDefinition.kMsgToTransponder;
            tx_Packet[i++] = 0;  //Radio ID
            // The length byte is Count - 2, so a 5-byte command gives 3. Convert.ToByte throws an
            // OverflowException when Count is below 3.
            tx_Packet[i++] = (byte)(1 + Convert.ToByte(command.Count - 3));  //Message Len
            tx_Packet[i++] = 0;  //Bytes for CRC

            for (int j = 0; j < command.Count; j++)
                tx_Packet[i++] = command[j];

            // The tag is written before it is incremented and is reset once it passes 99, so each
            // instance cycles 0 to 99.
            tx_Packet[i++] = bEventTag++;
            if (bEventTag > 99)
                bEventTag = 0;

            // The CRC is taken over the whole array while its last two bytes are still zero, and
            // its two result bytes are written in reverse index order.
            byte[] crc = Controller.CalculateCRC(tx_Packet);

            tx_Packet[i++] = crc[1];
            tx_Packet[i++] = crc[0];

            string strTx = "UDP TX ";
            foreach (byte b in tx_Packet)
                strTx += string.Format("{0:X2}", b) + " ";
            strTx += "\r\n";
            s_Log.Info(strTx);
            Console.WriteLine(strTx);

            return tx_Packet;
        }
    }
}
