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
            public void ProtocolHostSet(ushort p1, TransactionDirection p2, byte p3, int p4, byte p5, uint p6)
            {
                this.flag = p1;
                this.startByte = p2;
                this.radio = p3;
                this.TransponderID = p5;
                this.messageLen = (byte)p4;
                this.CoordinatorID = p6;
            }
        }


    }
}
