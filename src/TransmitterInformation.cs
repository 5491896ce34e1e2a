/*
 * Holds one transmitter's report: ID, type, model, the receivers reporting it and their addresses,
 * ageing, version, configuration byte and the time of the last update.
 */
using System;

namespace PelvaZa.BaseComm
{
    public class TransmitterInformation
    {
        public int TransmitterID { get; set; }
        public TransmitterTypes Type { get; set; }
        public ModelTypes Model { get; set; }
        public int NoOfReceiverReporting { get; set; }
        public int[] ReceiverAddress { get; set; }
        public int Ageing { get; set; }
        public string Version { get; set; }
        public int ConfigurationByte { get; set; }
        public DateTime UpdatedDateTime { get; set; }

        public TransmitterInformation()
        { }

        /// <summary>
        /// Model is not a parameter, so it keeps its default unless set afterwards. The receiver
        /// address array is stored by reference, so later changes the caller makes to it show here.
        /// </summary>
        public TransmitterInformation(int transmitterID, TransmitterTypes transmitterType, int noOfReceiverReporting, int[] receiverAddress, int ageing, string version, int configurationByte, DateTime updatedDateTime)
        {
            TransmitterID = transmitterID;
            Type = transmitterType;
            NoOfReceiverReporting = noOfReceiverReporting;
            ReceiverAddress = receiverAddress;
            Ageing = ageing;
            ConfigurationByte = configurationByte;
            Version = version;
            UpdatedDateTime = updatedDateTime;
        }
    }
}
