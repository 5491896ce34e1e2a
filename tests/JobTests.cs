using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using PelvaZa.BaseComm;
using Xunit;
using static PelvaZa.BaseComm.Tests.FakeCoordinator;

namespace PelvaZa.BaseComm.Tests
{
    /// <summary>
    /// One test per job of the library, run as its caller runs it, with a fake coordinator on the
    /// wire where the job crosses it; then the error paths those jobs rest on.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void FramesAndChecksAMessage()
        {
            DeviceMessage devMsg = new DeviceMessage(Id, EnumMsgDirection.MsgToTransponder);
            devMsg.AddSubMessage(new byte[] { 0x90, 0x01 }, 2);
            byte[] frame;
            // The return value is the frame length; the buffer may be longer, which is why it is
            // compared with Take(length).
            int length = devMsg.GetMessage(out frame);

            // The 9 header bytes are 7E 7F E0, a two-byte length 00 02, and the id 0x123456 as 00
            // 12 34 56; the payload and a two-byte CRC follow.
            Assert.Equal(Hex("7E 7F E0 00 02 00 12 34 56 90 01 7D 63"), frame.Take(length));
            // The CRC covers everything after the leading 7E 7F, so the check starts at index 2
            // over length - 2 bytes.
            Assert.True(devMsg.VerifyCRC(frame.Skip(2).ToArray(), length - 2, 0));
            // Byte 10 is the second payload byte (0x01); flipping one bit must fail the CRC.
            frame[10] ^= 0x01;
            Assert.False(devMsg.VerifyCRC(frame.Skip(2).ToArray(), length - 2, 0));
            // The id is printed in decimal: 0x123456 = 1193046.
            Assert.Equal(" Id 1193046 - 90 01 \n", devMsg.ToString());

            // a 0x7E after the flag is sent twice, so it can't be taken for a flag
            DeviceMessage withFlag = new DeviceMessage(Id, EnumMsgDirection.MsgToTransponder);
            withFlag.AddSubMessage(0x7E);
            length = withFlag.GetMessage(out frame);
            // The length field still reads 00 01: it counts payload bytes before the 0x7E is
            // doubled.
            Assert.Equal(Hex("7E 7F E0 00 01 00 12 34 56 7E 7E D0 4D"), frame.Take(length));
        }

        [Fact]
        public void KeepsMessageLengthsToTheirLimits()
        {
            DeviceMessage toDevice = new DeviceMessage(Id, EnumMsgDirection.MsgToTransponder);
            // The same length is refused toward a transponder but accepted from one, so the limit
            // depends on direction.
            Assert.False(toDevice.SetSubMsgLen(SEDefinition.kMaxSubMsgLengthToTransponder));
            Assert.True(new DeviceMessage(Id, EnumMsgDirection.MsgFromTransponder).SetSubMsgLen(SEDefinition.kMaxSubMsgLengthToTransponder));

            // a declared length that the bytes added don't fill gives no frame
            Assert.True(toDevice.SetSubMsgLen(3));
            toDevice.AddSubMessage(0x30);
            byte[] frame;
            // -1 means no frame was built: 3 bytes were declared and only 1 was added.
            Assert.Equal(-1, toDevice.GetMessage(out frame));

            // the longest message from a transponder still frames
            DeviceMessage longest = new DeviceMessage(Id, EnumMsgDirection.MsgFromTransponder);
            // 239 bytes is the payload length used here for the longest frame from a transponder.
            Assert.True(longest.SetSubMsgLen(239));
            longest.AddSubMessage(new byte[239], 239);
            int length = longest.GetMessage(out frame);
            Assert.True(longest.VerifyCRC(frame.Skip(2).ToArray(), length - 2, 0));
        }

        [Fact]
        public void ConnectsToTheCoordinator()
        {
            using (FakeCoordinator coordinator = new FakeCoordinator())
            {
                Assert.True(HasStatus(Constants.ConnectionSuccessfull));
                coordinator.Connection.Close();
                Assert.True(HasStatus(Constants.ConnectionClosed));
                Assert.False(HardwareInterface.IsConnectionAlive());
            }

            // a second coordinator gets its own connection, and closing one leaves the other
            using (FakeCoordinator first = new FakeCoordinator())
            using (FakeCoordinator second = new FakeCoordinator())
            {
                Assert.True(first.Connection.IsOpen());
                first.Connection.Close();
                Assert.True(second.Connection.IsOpen());
            }

            // Binding to port 0 and stopping at once yields a local port with no listener, so the
            // connect is refused.
            TcpListener nobody = new TcpListener(IPAddress.Loopback, 0);
            nobody.Start();
            int port = ((IPEndPoint)nobody.LocalEndpoint).Port;
            nobody.Stop();
            Statuses.Clear();
            IPInterface connection = HardwareInterface.Connect("127.0.0.1", port, Id);
            // Each status entry holds the Constants value at index 0 and the SocketException at
            // index 1.
            Assert.True(Until(() => Statuses.Any(s => (Constants)s[0] == Constants.ConnectionForceClosed &&
                ((SocketException)s[1]).SocketErrorCode == SocketError.ConnectionRefused)));
            Assert.False(HardwareInterface.IsConnectionAlive());

            // it is tried again (every 20 s) until the coordinator answers
            TcpListener late = new TcpListener(IPAddress.Loopback, port);
            late.Start();
            // HasStatus is tried up to five times, because success arrives only with the next
            // reconnect attempt.
            for (int i = 0; i < 5 && !HasStatus(Constants.ConnectionSuccessfull); i++) { }
            Assert.True(HardwareInterface.IsConnectionAlive());
            connection.Close();
            late.Stop();
        }

        [Fact]
        public void NoticesTheCoordinatorClosing()
        {
            using (FakeCoordinator coordinator = new FakeCoordinator())
            {
                // Closing from the coordinator's end must be noticed without any send from this
                // side.
                coordinator.CloseCoordinatorSide();
                Assert.True(HasStatus(Constants.ConnectionClosed));
                Assert.True(Until(() => !HardwareInterface.IsConnectionAlive()));
                Assert.True(Until(() => !coordinator.Record.Connected));
            }
        }

        [Fact]
        public void SendsEncryptedAndRetriesWithoutAConnection()
        {
            using (FakeCoordinator coordinator = new FakeCoordinator())
            {
                DeviceMessage devMsg = new DeviceMessage(Id, EnumMsgDirection.MsgToTransponder);
                devMsg.AddSubMessage(0x50);
                Assert.True(coordinator.Connection.SendData(devMsg));
                coordinator.Expect("50");

                // sent by the retry timer once the socket is back, and then only once
                Socket socket = coordinator.Connection.m_clientSocket;
                // With no socket, SendData fails and leaves the message for the retry timer;
                // putting the socket back lets that timer deliver it.
                coordinator.Connection.m_clientSocket = null;
                DeviceMessage retried = new DeviceMessage(Id, EnumMsgDirection.MsgToTransponder);
                retried.AddSubMessage(0x51);
                Assert.False(coordinator.Connection.SendData(retried));
                coordinator.Connection.m_clientSocket = socket;
                coordinator.Expect("51");
                // After 2.5 s nothing more may have arrived, so a retried message is sent once and
                // then dropped from the retries.
                Thread.Sleep(2500);
                Assert.Equal(0, coordinator.Available);

                coordinator.Connection.Close();
                DeviceMessage unsent = new DeviceMessage(Id, EnumMsgDirection.MsgToTransponder);
                unsent.AddSubMessage(0x50);
                Assert.False(coordinator.Connection.SendData(unsent));
                // With the connection closed, each retry raises attempt until it passes
                // MaxMessageRetryLimit.
                Assert.True(Until(() => unsent.attempt > SEDefault.MaxMessageRetryLimit));
                // attempt must stay at limit + 1 after a further 1.5 s, so retrying stops there.
                Thread.Sleep(1500);
                Assert.Equal(SEDefault.MaxMessageRetryLimit + 1, unsent.attempt);
                // one retry of the message above, then the limit of this one
                Assert.Equal((uint)SEDefault.MaxMessageRetryLimit + 1, coordinator.Record.Status.ulOutgoingRetries);
            }
        }

        [Fact]
        public void SendsTheQueueWhileConnected()
        {
            using (FakeCoordinator coordinator = new FakeCoordinator())
            {
                DeviceMessage devMsg = new DeviceMessage(Id, EnumMsgDirection.MsgToTransponder);
                devMsg.AddSubMessage(new byte[] { 0x71, 0x02 }, 2);
                // Queued messages go out on their own while connected, with no call to SendData.
                IPInterface.AddMessageToSendQueue(devMsg);
                coordinator.Expect("71 02");
                Assert.True(Until(() => coordinator.Record.Status.ulTotalOutgoingCommunications == 1));
            }
        }

        [Fact]
        public void ParsesFramesAndDropsABadCrc()
        {
            using (FakeCoordinator coordinator = new FakeCoordinator())
            {
                Controller.gsVersion.Clear();
                // two frames in one read both survive
                coordinator.Send(Frame("C9 00 01 02 03 04"), Frame("C9 00 05 06 07 08"));
                byte[] bad = Frame("C9 00 09 09 09 09");
                // Flipping one bit breaks the CRC; that frame is dropped and counted once in
                // ulIncomingRetries.
                bad[12] ^= 0x01;
                coordinator.Send(bad);
                coordinator.Send("C9 00 0A 0B 0C 0D");

                Assert.True(Until(() => Controller.gsVersion.Count == 3));
                Assert.Equal(new[] { "1.2.3.4", "5.6.7.8", "10.11.12.13" }, Controller.gsVersion);
                Assert.Equal(1u, coordinator.Record.Status.ulIncomingRetries);

                // a frame whose coordinator id is split over two reads
                byte[] split = Frame("C9 00 0E 0F 10 11");
                // The id sits at bytes 5..8, so a first read of 7 bytes ends in the middle of it;
                // the parser must keep the partial frame until the rest arrives.
                coordinator.Connection.ProcessReceivedData(split.Take(7).ToArray(), 7);
                coordinator.Connection.ProcessReceivedData(split.Skip(7).ToArray(), split.Length - 7);
                Assert.True(Until(() => Controller.gsVersion.Contains("14.15.16.17")));
            }
        }

        [Fact]
        public void AcknowledgesWhatTheCoordinatorReports()
        {
            using (FakeCoordinator coordinator = new FakeCoordinator())
            {
                // a configuration reply with an error nibble is not acknowledged
                coordinator.Send("91 00 00 00 05 00");
                coordinator.Send("80 00 00 00 05 07");
                coordinator.Send("20 00 00 00 05 00");
                coordinator.Expect("3F 07");
                coordinator.Expect("30 05 00");
            }
        }

        [Fact]
        public void ReportsAScannedTransmitter()
        {
            using (FakeCoordinator coordinator = new FakeCoordinator())
            {
                Controller.ScanTransmitterStarted = true;
                Controller.gTransmitterInformation.Clear();
                Transmitters.Clear();
                // The transmitter id AB CD EF is followed by ageing 0x40, configuration 01, and
                // version bytes 02 03, read as "02.03".
                coordinator.Send("10 21 00 01 05 00 AB CD EF 40 01 02 03 01 00");

                coordinator.Expect("31 05 00");
                coordinator.Expect("C0 AB CD EF");
                TransmitterInformation tx = Assert.Single(Transmitters);
                Assert.Same(tx, Assert.Single(Controller.gTransmitterInformation));
                Assert.Equal(0xABCDEF, tx.TransmitterID);
                Assert.Equal(TransmitterTypes.Security, tx.Type);
                Assert.Equal(0x40, tx.Ageing);
                Assert.Equal(1, tx.ConfigurationByte);
                Assert.Equal("02.03", tx.Version);
                Assert.Equal(ModelTypes.SE3_TRM_Series, tx.Model);
            }
        }

        [Fact]
        public void TakesTheCoordinatorsReplies()
        {
            using (FakeCoordinator coordinator = new FakeCoordinator())
            {
                Controller.gsVersion.Clear();
                Controller.gsAvailableReceivers.Clear();
                // 0x07 is the tag the firmware replies below carry; the firmware status checks
                // below depend on this match.
                Controller.SentFwEventTagId = 0x07;
                IpConflicts.Clear();

                coordinator.Send("CF 04 00 00 07 00");
                Assert.True(Until(() => Controller.enumFwOpStatus == SEDefinition.EnumRxOpResponse.kRxFwUploadUpdated));
                coordinator.Send("C8 00 00 07 00");
                Assert.True(Until(() => Controller.enumFwOpStatus == SEDefinition.EnumRxOpResponse.kRxFwUploadReqNextPkt));
                coordinator.Send("C1 01 00");
                Assert.True(Until(() => Controller.bRxOpStatus == SEDefinition.EnumRxOpResponse.kManualIPConflict));
                coordinator.Send("CC 07 04 00");
                Assert.True(Until(() => IpConflicts.Contains((byte)0x07)));
                coordinator.Send("C9 00 01 02 03 04");
                Assert.True(Until(() => Controller.gsVersion.Contains("1.2.3.4")));
                coordinator.Send("D3 05 06 07 08");
                Assert.True(Until(() => Controller.gsVersion.Contains("5.6.7.8")));
                // Replies C9 and D3 both add to gsVersion, in the order they arrived.
                Assert.Equal(new[] { "1.2.3.4", "5.6.7.8" }, Controller.gsVersion);
                coordinator.Send("C5 01 25 00 00 01 00 00 02");
                Assert.True(Until(() => Controller.gsAvailableReceivers.Contains("1-2-5-0-1")));
                coordinator.Send("C6 01 02 03 04 05");
                Assert.True(Until(() => Controller.ReceiverOpStatus.SequenceEqual(Hex("01 02 03 04 05"))));
                coordinator.Send("C7 01 02 03 04 06");
                Assert.True(Until(() => Controller.bRxOpStatus == SEDefinition.EnumRxOpResponse.kRxOpNack));
            }
        }

        [Fact]
        public void TracksACommandUntilItsEventAcknowledge()
        {
            using (FakeCoordinator coordinator = new FakeCoordinator())
            {
                Controller.SentCommandEventTagId = 0x21;
                // The record for tag 0x21 must exist before the event reply comes; an acknowledge
                // (70) or a refusal (72) removes it.
                IPInterface.m_MsgProcessor.AddCommandSentToTransponderRecord(Id, SEDefinition.kRequestReadConfigDataMessage, 0x21);
                Controller.bRxOpStatus = SEDefinition.EnumRxOpResponse.kRxOpIdle;
                coordinator.Send("70 21 00 00 00 00");
                Assert.True(Until(() => Controller.bRxOpStatus == SEDefinition.EnumRxOpResponse.kRxOpAck));
                Assert.DoesNotContain(SETrpBuff.m_commandsSentList, sent => sent.IsExist(0x21));

                // a refused command
                IPInterface.m_MsgProcessor.AddCommandSentToTransponderRecord(Id, SEDefinition.kRequestReadConfigDataMessage, 0x21);
                coordinator.Send("72 21 00 00 00 00");
                Assert.True(Until(() => Controller.bRxOpStatus == SEDefinition.EnumRxOpResponse.kRxOpNack));
                Assert.DoesNotContain(SETrpBuff.m_commandsSentList, sent => sent.IsExist(0x21));
            }
        }

        [Fact]
        public void TakesHoldingControl()
        {
            using (FakeCoordinator coordinator = new FakeCoordinator())
            {
                coordinator.Send("01 00 00 00 05 00");
                coordinator.Expect("30 05 00");
                Assert.True(coordinator.Record.m_holdingControl);
            }
        }

        [Fact]
        public void KeepsTheTranspondersOfAConnection()
        {
            // The transponder list works on an IPInterface that was never connected.
            IPInterface connection = new IPInterface("127.0.0.1", 1);
            SETrpBuff first = new SETrpBuff { m_TrpId = 1, m_componentId = "A" };
            Assert.True(connection.AddTransponder(first));
            // A component id already in the list is refused even when the transponder id is new.
            Assert.False(connection.AddTransponder(new SETrpBuff { m_TrpId = 2, m_componentId = "A" }));
            Assert.True(connection.AddTransponder(new SETrpBuff { m_TrpId = 3, m_componentId = "B" }));
            Assert.True(connection.IsTransponderIdInList(3));
            Assert.False(connection.IsTransponderIdInList(2));
            Assert.True(connection.IsTransponderComponentInList("B"));

            Assert.True(connection.RemoveTransponder(first));
            Assert.False(connection.IsTransponderIdInList(1));
            Assert.True(connection.RemoveTransponder("B"));
            // Transponder 3 was already removed through its component "B", so removing it by id
            // fails.
            Assert.False(connection.RemoveTransponder(3));
        }

        [Fact]
        public void TalksUdpToTheCoordinator()
        {
            SEUDPComm.StartUDPBroadCasting();
            using (UdpClient coordinator = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // Pointing the broadcast endpoint at a local client lets the test receive what is
                // sent.
                SEUDPComm.broadcast = (IPEndPoint)coordinator.Client.LocalEndPoint;
                SEUDPComm.udpSock.ReceiveTimeout = 5000;
                coordinator.Client.ReceiveTimeout = 5000;
                SEUDPComm udp = new SEUDPComm();

                byte[] packet = udp.TransmitUDPPacketToCoordinator(new List<byte> { 0x11, 0x22, 0x33 });
                // Byte 9 holds the event tag, 00 for the first packet.
                Assert.Equal(Hex("7E FF E0 00 01 00 11 22 33 00 E5 02"), packet);
                udp.UDPSend(packet, null);
                IPEndPoint from = null;
                Assert.Equal(packet, coordinator.Receive(ref from));

                // The reply goes to senderRemote, the endpoint UDPReceive listens on.
                coordinator.Send(new byte[] { 0x7E, 0xFF, 0xF0 }, 3, (IPEndPoint)SEUDPComm.senderRemote);
                Assert.Equal(Hex("7E FF F0"), udp.UDPReceive(0, null));

                // event tags run 0..99, then start again
                for (int tag = 1; tag < 100; tag++)
                {
                    Assert.Equal(tag, udp.TransmitUDPPacketToCoordinator(new List<byte> { 0x11, 0x22, 0x33 })[9]);
                }
                Assert.Equal(0, udp.TransmitUDPPacketToCoordinator(new List<byte> { 0x11, 0x22, 0x33 })[9]);

                // stopped and started again, it still sends
                SEUDPComm.StopUDPBroadCasting();
                SEUDPComm.StartUDPBroadCasting();
                SEUDPComm.broadcast = (IPEndPoint)coordinator.Client.LocalEndPoint;
                udp.UDPSend(packet, null);
                Assert.Equal(packet, coordinator.Receive(ref from));
            }
        }
    }
}
