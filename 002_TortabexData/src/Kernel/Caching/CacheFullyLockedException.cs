using System;
using System.Runtime.Serialization;

namespace Tortabex.Data.Kernel.Caching
{
    /// <summary>
    /// Indicates that the current cache instance cannot destroy unused objects,
    /// because all these objects are locked (by other threads, or in direct use)
    /// </summary>
    [Serializable]
    public class CacheFullyLockedException : Exception
    {
        /// <summary>
        /// The cache throws this when every cached object is locked or in use, so none can be
        /// evicted.
        /// </summary>
        public CacheFullyLockedException() { }
        public CacheFullyLockedException(string message) : base(message) { }
        public CacheFullyLockedException(string message, Exception inner) : base(message, inner) { }
        protected CacheFullyLockedException(
            SerializationInfo info,
            StreamingContext context) : base(info, context) { }
    }
}
