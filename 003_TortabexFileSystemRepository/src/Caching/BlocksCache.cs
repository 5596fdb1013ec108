/*
 * Specializes the generic array cache for ulong keys and byte arrays.
 */
namespace Tortabex.FileSystem.Repository.Caching
{
    public class BlocksCache : StructArrayCache<ulong, byte>
    {
        /// <summary>
        /// The base receives blockSize first and cacheSize second, the reverse of this
        /// constructor's order.
        /// </summary>
        public BlocksCache(int cacheSize, int blockSize) : base(blockSize, cacheSize) { }
    }
}
