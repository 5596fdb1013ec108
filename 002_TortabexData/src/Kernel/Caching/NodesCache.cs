/*
 * NodesCache specialises ArrayCache for node ids and fills all its slots in its constructor.
 * NodesCacheItem is the record held in each slot: a node's links, counters and blob chain ids,
 * alongside the base key, validity flag, miss count and lock flag.
 */
namespace Tortabex.Data.Kernel.Caching
{
    public class NodesCache : ArrayCache<ulong, NodesCacheItem>
    {
        public NodesCache(int cacheSize)
            : base(cacheSize)
        {
            // Filled here because Get reads the slots directly and needs every one of them to
            // exist.
            InitializeCache();
        }
        protected override NodesCacheItem CreateCacheItem()
        {
            return new NodesCacheItem();
        }
    }
    /// <summary>
    /// A cache item which composes an ArrayCache.
    /// </summary>
    public class ArrayCacheItem<TKey>
    {
        public TKey key;
        public bool valid;
        public int miss;
        /// <summary>
        /// Set through Get when a caller asks to lock the slot; a locked slot is chosen for reuse
        /// only if no unlocked one is found, and then Get throws.
        /// </summary>
        public bool lockUsage = false;
    }
    /// <summary>
    /// A cache item which composes a NodesCache.
    /// </summary>
    public class NodesCacheItem : ArrayCacheItem<ulong>
    {
        public ulong parent = 0;
        public ulong nameHashCode = 0;
        public ulong nameChain = 0;
        public ulong bTreeParent = 0;
        public ulong bTreeRightChild = 0;
        public ulong bTreeLeftChild = 0;
        public ulong firstChild = 0;
        public ulong alternativeRoot = 0;
        public ulong childCount = 0;
        public ulong internalBlob = 0;
        public ulong externalBlob = 0;
        public bool modified = false;
        public override string ToString()
        {
            if (!valid) return "invalid";
            else return string.Format("key:{0} name hash:{1}", key, nameHashCode);
        }
    }
}
