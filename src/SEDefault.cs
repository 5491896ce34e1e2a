using System;

namespace PelvaZa.BaseComm
{
    /// <summary>
    /// Default limits and masks used when sending and decoding messages.
    /// </summary>
    public static class SEDefault
    {
        /// <summary>
        /// SendData retries a failed message until its attempt count passes this limit.
        /// </summary>
        public const Int32 MaxMessageRetryLimit = 3;
        /// <summary>
        /// Keeps the low nibble of a sub-message byte, its status.
        /// </summary>
        public const Int32 LSBMask = 0x0F;
    }
}
