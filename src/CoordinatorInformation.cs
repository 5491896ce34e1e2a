/*
 * Holds one coordinator's identity and network settings, all as strings: ID, network name, IP
 * address, gateway, subnet mask, MAC address, serial number, firmware version and TCP port. Values
 * are stored as given, with no parsing or checks.
 */
namespace PelvaZa.BaseComm
{
    public class CoordinatorInformation
    {
        public string ID { get; set; }
        public string NetworkName { get; set; }
        public string IPAddress { get; set; }
        public string Gateway { get; set; }
        public string SubnetMask { get; set; }
        public string MacAddress { get; set; }
        public string SerialNumber { get; set; }
        public string FirmwareVersion { get; set; }
        public string TcpPortNumber { get; set; }

        public CoordinatorInformation()
        {

        }

        /// <summary>
        /// Copies each argument to its property. The port stays a string, so callers must parse it
        /// before they use it as a number.
        /// </summary>
        public CoordinatorInformation(string id, string networkName, string ipAddress, string gateway, string subnetMask, string macAddress, string serialNumber, string firmwareVersion, string tcpPortNumber)
        {
            ID = id;
            NetworkName = networkName;
            IPAddress = ipAddress;
            Gateway = gateway;
            SubnetMask = subnetMask;
            MacAddress = macAddress;
            SerialNumber = serialNumber;
            FirmwareVersion = firmwareVersion;
            TcpPortNumber = tcpPortNumber;
        }
    }
}
