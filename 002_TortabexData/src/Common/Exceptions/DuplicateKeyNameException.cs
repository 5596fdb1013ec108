using System;
using System.Runtime.Serialization;

namespace Tortabex.Data.Common.Exceptions
{
    /// <summary>
    /// Représente une erreur levée lorsqu'un nom est déjà utilisé par un élément de même parent
    /// </summary>
    [Serializable]
    public class DuplicateKeyNameException : Exception
    {
        public DuplicateKeyNameException() { }
        public DuplicateKeyNameException(string message) : base(message) { }
        public DuplicateKeyNameException(string message, Exception inner) : base(message, inner) { }
        protected DuplicateKeyNameException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
