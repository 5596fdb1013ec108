/*
 * Exception type for bitmap manager faults, with the usual message and inner-exception
 * constructors.
 */
using System;

namespace Tortabex.Data.Kernel
{
    [Serializable]
    public class BitmapManagerFaultException : Exception
    {
        public BitmapManagerFaultException() { }
        public BitmapManagerFaultException(string message) : base(message) { }
        public BitmapManagerFaultException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// Deserialization constructor, used when the exception is rebuilt from serialized data.
        /// </summary>
        protected BitmapManagerFaultException(
        System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }
}
