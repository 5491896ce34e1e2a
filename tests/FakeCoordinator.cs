using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using PelvaZa.BaseComm;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelvaZa.BaseComm.Tests
{
    /// <summary>
    /// Plays the coordinator for a test: a TcpListener on 127.0.0.1 that the library reaches through
    /// HardwareInterface.Connect. It frames and encrypts what it sends, and decrypts what it gets.
    /// </summary>
    public sealed class FakeCoordinator : IDisposable
    {
        public const int Id = 0x123456;

        /// <summary>What the library handed to Controller.connectionStatus.</summary>
        public static readonly ConcurrentQueue<object[]> Statuses = new ConcurrentQueue<object[]>();
        public static readonly ConcurrentQueue<TransmitterInformation> Transmitters = new ConcurrentQueue<TransmitterInformation>();
        public static readonly ConcurrentQueue<byte> IpConflicts = new ConcurrentQueue<byte>();

        private readonly TcpListener m_Listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Socket m_Socket;
        private readonly AESEncryption m_Aes = new AESEncryption();
        private readonly Queue<byte[]> m_Frames = new Queue<byte[]>();
        public readonly IPInterface Connection;

        static FakeCoordinator()
        {
            Controller.connectionStatus = status => Statuses.Enqueue(status);
            Controller.addTxTestMessageDelegate = tx => Transmitters.Enqueue(tx);
            Controller.ipConflictResponse = response => IpConflicts.Enqueue(response);
        }

        public FakeCoordinator()
        {
            Statuses.Clear();
            IPInterface.m_MsgQueueToDevice.Clear();
            m_Listener.Start();
            Connection = HardwareInterface.Connect("127.0.0.1", ((IPEndPoint)m_Listener.LocalEndpoint).Port, Id);
            Task<Socket> accept = m_Listener.AcceptSocketAsync();
            Assert.True(accept.Wait(5000));
            m_Socket = accept.Result;
            m_Socket.ReceiveTimeout = 5000;
            Assert.True(Until(HardwareInterface.IsConnectionAlive));
        }

        public SETrpBuff Record
        {
            get { return HardwareInterface.m_Coordinator; }
        }

        public static bool Until(Func<bool> condition)
        {
            for (int i = 0; i < 500 && !condition(); i++)
            {
                Thread.Sleep(10);
            }
            return condition();
        }

        public static bool HasStatus(Constants status)
        {
            return Until(() => Statuses.Any(s => (Constants)s[0] == status));
        }

        public static byte[] Hex(string hex)
        {
            return hex.Split(' ').Select(b => Convert.ToByte(b, 16)).ToArray();
        }

        /// <summary>A frame as the coordinator sends it: 7E FF F0 00 n 00 id, sub-messages, CRC.</summary>
        public static byte[] Frame(string subMessages)
        {
            byte[] subs = Hex(subMessages);
            List<byte> body = new List<byte> { 0xF0, 0x00, (byte)subs.Length, 0x00, 0x12, 0x34, 0x56 };
            body.AddRange(subs);
            byte[] crc = Controller.CalculateCRC(body.ToArray());
            return new byte[] { 0x7E, 0xFF }.Concat(body).Concat(new[] { crc[1], crc[0] }).ToArray();
        }

        public void Send(params byte[][] frames)
        {
            m_Socket.Send(frames.SelectMany(frame => m_Aes.EncryptBytes(frame)).ToArray());
        }

        public void Send(string subMessages)
        {
            Send(Frame(subMessages));
        }

        /// <summary>
        /// The next frame from the library, decrypted. Frames read together keep the padding of
        /// all but the last: each one starts at the 16-byte boundary after the one before.
        /// </summary>
        public byte[] Receive()
        {
            if (m_Frames.Count == 0)
            {
                byte[] buffer = new byte[4096];
                byte[] data = m_Aes.DecryptBytes(buffer.Take(m_Socket.Receive(buffer)).ToArray());
                for (int offset = 0; offset < data.Length; offset += ((data[offset + 4] + 11) / 16 + 1) * 16)
                {
                    m_Frames.Enqueue(data.Skip(offset).Take(data[offset + 4] + 11).ToArray());
                }
            }
            return m_Frames.Dequeue();
        }

        /// <summary>Receives the next frame and checks it is this message to the coordinator.</summary>
        public void Expect(string subMessages)
        {
            DeviceMessage expected = new DeviceMessage(Id, EnumMsgDirection.MsgToTransponder);
            expected.AddSubMessage(Hex(subMessages), Hex(subMessages).Length);
            byte[] frame;
            int length = expected.GetMessage(out frame);
            Assert.Equal(frame.Take(length), Receive());
        }

        /// <summary>Bytes that came in and were not read yet.</summary>
        public int Available
        {
            get { return m_Socket.Available; }
        }

        public void CloseCoordinatorSide()
        {
            m_Socket.Shutdown(SocketShutdown.Both);
            m_Socket.Close();
        }

        public void Dispose()
        {
            // the library closes first, so no late read of this connection closes the next one
            Connection.Close();
            m_Socket.Close();
            m_Listener.Stop();
        }
    }
}
