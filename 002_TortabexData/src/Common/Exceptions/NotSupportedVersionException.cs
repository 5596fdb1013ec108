using System;
using System.Runtime.Serialization;

namespace Tortabex.Data.Common.Exceptions
{
    /// <summary>
    /// Représente une erreur empèchant d'ouvrir un document dans une version incorrecte
    /// </summary>
    [Serializable]
    public class NotSupportedVersionException : Exception
    {
        public NotSupportedVersionException() { }
        public NotSupportedVersionException(string message) : base(message) { }
        public NotSupportedVersionException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// Serialization constructor, used when the exception is rebuilt from serialized data.
        /// </summary>
        protected NotSupportedVersionException(
          SerializationInfo info,
          StreamingContext context) : base(info, context)
        {
        }
    }
}
