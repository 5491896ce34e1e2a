using System.Collections;

namespace PelvaZa.BaseComm
{
    /// <summary>
    /// Queue of DeviceMessage objects shared between the socket, timer and processor threads;
    /// callers lock SyncRoot around Enqueue and Dequeue.
    /// </summary>
    public class MessageQueue : Queue
    {
        public MessageQueue(int capacity)
            : base(capacity)
        {
        }
    }
}
