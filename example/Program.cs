// The library's caller: connects to a coordinator, sends one command (read configuration data),
// and prints what the library hands back. Usage: Example <address> <port> <coordinator id, hex>.
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using PelvaZa.BaseComm;

namespace PelvaZa.BaseComm.Example
{
    public static class Program
    {
        private const int kEventTag = 0x01;

        /// <summary>
        /// Arguments are read by position: address, port, then the coordinator id in hex without a
        /// "0x" prefix, since NumberStyles.HexNumber does not accept one.
        /// </summary>
        public static void Main(string[] args)
        {
            string address = args[0];
            int port = int.Parse(args[1]);
            int coordinatorId = int.Parse(args[2], NumberStyles.HexNumber);

            // Index 0 of the status array holds the Constants value; it is printed together with
            // index 2.
            Controller.connectionStatus = status => Console.WriteLine("connection: " + status[0] + " " + status[2]);
            Controller.addTxTestMessageDelegate = tx => Console.WriteLine("transmitter: id " + tx.TransmitterID.ToString("X6") +
                " type " + tx.Type + " ageing " + tx.Ageing + " configuration " + tx.ConfigurationByte +
                " version " + tx.Version + " model " + tx.Model);
            Controller.ipConflictResponse = response => Console.WriteLine("IP conflict response: " + response);
            Controller.ScanTransmitterStarted = true;

            // Waits at most 50 × 100 ms = 5 s for the link, then carries on whether or not it came
            // up.
            IPInterface connection = HardwareInterface.Connect(address, port, coordinatorId);
            for (int i = 0; i < 50 && !HardwareInterface.IsConnectionAlive(); i++)
            {
                Thread.Sleep(100);
            }

            DeviceMessage command = new DeviceMessage(coordinatorId, EnumMsgDirection.MsgToTransponder);
            command.AddSubMessage((byte)SEDefinition.kRequestReadConfigDataMessage);
            command.AddSubMessage((byte)kEventTag);
            // The tag is stored in the controller and in the sent-command list before the command
            // is queued, so a reply carrying tag 0x01 can be matched to this command.
            Controller.SentCommandEventTagId = kEventTag;
            IPInterface.m_MsgProcessor.AddCommandSentToTransponderRecord(coordinatorId, SEDefinition.kRequestReadConfigDataMessage, kEventTag);
            IPInterface.AddMessageToSendQueue(command);

            // These counts hold how many entries have been printed already, so each pass prints
            // only what was added since.
            int versions = 0;
            int receivers = 0;
            SEDefinition.EnumRxOpResponse rxOpStatus = Controller.bRxOpStatus;
            SEDefinition.EnumRxOpResponse fwOpStatus = Controller.enumFwOpStatus;
            // Enter ends the loop; until then the shared state is polled once a second.
            Task<string> enter = Task.Run(() => Console.ReadLine());
            while (!enter.Wait(1000))
            {
                for (; versions < Controller.gsVersion.Count; versions++)
                    Console.WriteLine("version: " + Controller.gsVersion[versions]);
                for (; receivers < Controller.gsAvailableReceivers.Count; receivers++)
                    Console.WriteLine("available receiver: " + Controller.gsAvailableReceivers[receivers]);
                // The assignment inside the print stores the new value, so each change is printed
                // once.
                if (rxOpStatus != Controller.bRxOpStatus)
                    Console.WriteLine("receiver operation status: " + (rxOpStatus = Controller.bRxOpStatus));
                if (fwOpStatus != Controller.enumFwOpStatus)
                    Console.WriteLine("firmware operation status: " + (fwOpStatus = Controller.enumFwOpStatus));
            }
            connection.Close();
        }
    }
}
