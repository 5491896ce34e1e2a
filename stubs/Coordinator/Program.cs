// Stand-in for the coordinator device (not rebuilt here): plays the coordinator on 127.0.0.1 for
// the central station. Usage: Coordinator <tcp port> <coordinator id, hex>. Each line typed is hex
// sub-message bytes, framed (7E FF F0 00 n 00 id2 id1 id0 bytes crcH crcL), encrypted and sent.
// Each frame received is decrypted and printed with whether its CRC checks. Input end closes it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using PelvaZa.BaseComm;

namespace PelvaZa.BaseComm.Stubs
{
    public static class Coordinator
    {
        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            int coordinatorId = int.Parse(args[1], NumberStyles.HexNumber);
            AESEncryption aesCrypt = new AESEncryption();

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Coordinator " + coordinatorId.ToString("X6") + " listening on 127.0.0.1:" + port);
            Socket socket = listener.AcceptSocket();
            listener.Stop();
            Console.WriteLine("Central station connected");
            new Thread(() => PrintReceived(socket, aesCrypt)) { IsBackground = true }.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                byte[] subMessages = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(hex => byte.Parse(hex, NumberStyles.HexNumber)).ToArray();
                if (subMessages.Length == 0) continue;
                List<byte> body = new List<byte> { (byte)TransactionDirection.Coordinator_to_CS, 0x00, (byte)subMessages.Length, 0x00,
                    (byte)(coordinatorId >> 16), (byte)(coordinatorId >> 8), (byte)coordinatorId };
                body.AddRange(subMessages);
                byte[] crc = Controller.CalculateCRC(body.ToArray());
                List<byte> frame = new List<byte> { SEDefinition.kFirstFlagByte, SEDefinition.kSecondFlagByte };
                frame.AddRange(body);
                frame.Add(crc[1]);
                frame.Add(crc[0]);
                Console.WriteLine("TX " + ToHex(frame.ToArray(), 0, frame.Count));
                socket.Send(aesCrypt.EncryptBytes(frame.ToArray()));
            }
            Console.WriteLine("Input ended, closing the connection");
            socket.Shutdown(SocketShutdown.Both);
            socket.Close();
        }

        /// <summary>
        /// Each frame was encrypted on its own, so frames read together decrypt with the padding
        /// of all but the last still in place: each frame is 11 bytes plus its length byte, each
        /// 0x7E after its first byte sent twice, and the next starts at the following 16-byte
        /// boundary.
        /// </summary>
        private static void PrintReceived(Socket socket, AESEncryption aesCrypt)
        {
            byte[] buffer = new byte[4096];
            DeviceMessage crcCheck = new DeviceMessage(EnumMsgDirection.MsgToTransponder);
            int read;
            try
            {
                while ((read = socket.Receive(buffer)) > 0)
                {
                    byte[] data = aesCrypt.DecryptBytes(buffer.Take(read).ToArray());
                    for (int offset = 0; offset + 5 <= data.Length; )
                    {
                        List<byte> frame = new List<byte> { data[offset] };
                        int end = offset + 1;
                        for (; end < data.Length && frame.Count < data[offset + 4] + 11; end++)
                        {
                            frame.Add(data[end]);
                            if (data[end] == 0x7E && end + 1 < data.Length && data[end + 1] == 0x7E) end++;
                        }
                        bool crcOk = crcCheck.VerifyCRC(frame.Skip(2).ToArray(), frame.Count - 2, 0);
                        Console.WriteLine("RX " + ToHex(frame.ToArray(), 0, frame.Count) + (crcOk ? "CRC ok" : "CRC BAD"));
                        offset += ((end - offset) / 16 + 1) * 16;
                    }
                }
            }
            catch (Exception)
            {
                // the connection was closed while a read was waiting
            }
            Console.WriteLine("Connection closed");
        }

        private static string ToHex(byte[] data, int offset, int length)
        {
            return string.Concat(data.Skip(offset).Take(length).Select(b => b.ToString("X2") + " "));
        }
    }
}
