/*
 * Holds a receiver's address status byte, starting at zero, and a four-byte radio ID buffer.
 */
namespace PelvaZa.BaseComm
{
    class Receiver
    {
        public byte AddressStatus { get; set; }
        public byte[] RadioID { get; set; }

        public Receiver()
        {
            AddressStatus = 0x00;
            RadioID = new byte[4];
        }

    }
}
