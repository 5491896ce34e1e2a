/*
 * ProtocolHostS holds the host-to-coordinator header fields in the order the receive parser reads
 * them: flag, start byte, radio, length, transponder ID and coordinator ID.
 */
namespace PelvaZa.BaseComm
{
    public class Structures
    {
        public Structures()
        {
        }

        //structure for host (PC) to coordinator protocol
        public struct ProtocolHostS
        {
            public ushort flag;
            public TransactionDirection startByte;
            public byte radio;
            public byte messageLen;
            public byte TransponderID;
            public uint CoordinatorID;
            public void ProtocolHostSet(ushort flag, TransactionDirection startByte, byte radio, int messageLen, byte transponderID, uint coordinatorID)
            {
                this.flag = flag;
                this.startByte = startByte;
                this.radio = radio;
                this.TransponderID = transponderID;
                // The int length is narrowed to a byte. In an unchecked context, 300 becomes 44.
                this.messageLen = (byte)messageLen;
                this.CoordinatorID = coordinatorID;
            }
        }


    }
}
