/*
 * Holds a receiver's ID, address and firmware version as strings. They are set through the only
 * constructor and are not checked.
 */
namespace PelvaZa.BaseComm
{
    public class ReceiverInformation
    {
        public string ID { get; set; }
        public string Address { get; set; }
        public string FirmwareVersion { get; set; }

        public ReceiverInformation(string id, string address, string firmwareVersion)
        {
            ID = id;
            Address = address;
            FirmwareVersion = firmwareVersion;
        }
    }
}
