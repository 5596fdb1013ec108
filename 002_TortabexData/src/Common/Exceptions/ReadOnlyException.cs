/*
 * Exception thrown when data that is read-only is written to. The parameterless form supplies a
 * fixed French message, and the protected constructor restores the exception from serialized data.
 */
using System;

using System.Runtime.Serialization;

namespace Tortabex.Data.Common.Exceptions
{
    [Serializable]
    public class ReadOnlyException : Exception
    {
        public ReadOnlyException() : this("Le flux est en lecture seule") { }
        public ReadOnlyException(string message) : base(message) { }
        public ReadOnlyException(string message, Exception inner) : base(message, inner) { }
        protected ReadOnlyException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
