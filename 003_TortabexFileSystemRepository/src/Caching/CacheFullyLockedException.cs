using System;

namespace Tortabex.FileSystem.Repository.Caching
{
    /// <summary>
    /// Exception indiquant que le cache n'a pas pu allouer de page car toutes sont verrouillés.
    /// </summary>
    [Serializable()]
    public class CacheFullyLockedException : Exception
    {
        /// <summary>
        /// Thrown when no cache page can be allocated because every page is locked.
        /// </summary>
        public CacheFullyLockedException()
        {

        }

        public CacheFullyLockedException(string message)
            : base(message)
        {

        }

        public CacheFullyLockedException(string message, Exception inner)
            : base(message, inner)
        {

        }

        /// <summary>
        /// Needed so the Serializable exception can be rebuilt when deserialized.
        /// </summary>
        protected CacheFullyLockedException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        
        }
    }
}
