/*
 * Exception types raised by the chain storage code: ChainManagerFaultException for bitmap blocks,
 * broken trims and failed allocations, and its subclass ChainStringInvalidDataException for
 * unreadable or oversize stored strings, so catching the base covers both.
 */
namespace Tortabex.Data.Kernel
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    public class ChainManagerFaultException : Exception
    {
        public ChainManagerFaultException()
        {
        }

        public ChainManagerFaultException(string message)
            : base(message)
        {
        }

        public ChainManagerFaultException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Constructor a [Serializable] exception needs to be rebuilt from SerializationInfo.
        /// </summary>
        protected ChainManagerFaultException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public class ChainStringInvalidDataException : ChainManagerFaultException
    {
        public ChainStringInvalidDataException()
        {
        }

        public ChainStringInvalidDataException(string message)
            : base(message)
        {
        }

        public ChainStringInvalidDataException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected ChainStringInvalidDataException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
