/*
 * Keeps a fixed number of reusable slots keyed by TKey and looks them up by scanning the array in
 * order. On a miss it hands the caller one slot to refill. ArrayCache owns the slots and chooses
 * which one to reuse, and subclasses create each slot through CreateCacheItem. StructArrayCache
 * fills the array when it is built, and each of its slots owns a struct array of ItemCount
 * elements. Each slot's age is kept in miss, and lockUsage keeps a slot from being chosen for
 * reuse while an unlocked one exists.
 */
using System;

namespace Tortabex.FileSystem.Repository.Caching
{
    public class ArrayCacheItem<TKey>
    {
        public TKey key;
        public bool valid;
        /// <summary>
        /// Age counter. Get raises it each time a scan passes this slot without a hit, and sets it
        /// back to zero on a hit or when the slot is reused.
        /// </summary>
        public int miss;
        /// <summary>
        /// Set from Get's lockForUsage when the slot is hit or reused. It is cleared only by a
        /// later Get on that slot with lockForUsage false.
        /// </summary>
        public bool lockUsage = false;
    }
    public abstract class ArrayCache<TKey, TCacheItem>
        where TKey : IEquatable<TKey>
        where TCacheItem : ArrayCacheItem<TKey>
    {
        protected int cacheSize;
        public virtual int CacheSize
        {
            get
            {
                return cacheSize;
            }
            protected set
            {
                cacheSize = value;
            }
        }
        protected TCacheItem[] cacheItems;
        public virtual TCacheItem[] CacheItems
        {
            get
            {
                return cacheItems;
            }
            protected set
            {
                cacheItems = value;
            }
        }
        /// <summary>
        /// Only records the size. cacheItems stays null until a subclass calls InitializeCache, so
        /// Get cannot run before that.
        /// </summary>
        public ArrayCache(int cacheSize)
        {
            if (cacheSize < 1)
                throw new ArgumentOutOfRangeException("cacheSize < 1");
            this.cacheSize = cacheSize;
        }

        protected abstract TCacheItem CreateCacheItem();

        protected virtual void InitializeCache()
        {
            cacheItems = new TCacheItem[cacheSize];
            for (int i = 0; i < cacheSize; i++)
                cacheItems[i] = CreateCacheItem();
        }

        /// <summary>
        /// A hit resets miss and returns that entry. On a miss, last is the slot to reuse, picked
        /// by preferring an invalid slot, then an unlocked one, then the highest miss count, with
        /// its miss reset; the caller fills it and must set key and valid.
        /// </summary>
        public virtual bool Get(TKey key, out TCacheItem last, bool lockForUsage = false)
        {
            // Slot 0 is checked first and is also the first reuse candidate. The scan below never
            // raises its miss count.
            last = cacheItems[0];
            if (key.Equals(last.key) && last.valid)
            {
                last.miss = 0;
                last.lockUsage = lockForUsage;
                return true;
            }
            TCacheItem curr;
            int biggestMissIndex = 0;
            for (int i = 1; i < cacheSize; i++)
            {
                curr = cacheItems[i];
                if (key.Equals(curr.key) && curr.valid)
                {
                    last = curr;
                    last.miss = 0;
                    last.lockUsage = lockForUsage;
                    return true;
                }
                curr.miss++;
                // Any one clause replaces the candidate. Example: slot 0 is valid with miss 2, and
                // slot 1 is valid and unlocked with miss 3 after the increment, so slot 1 is
                // chosen. A later invalid slot then wins over slot 1 whatever its age.
                if ((last.miss < curr.miss && !curr.lockUsage) || 
                    (!curr.valid && last.valid) ||//prioritize empty
                    (!curr.lockUsage && last.lockUsage))//prioritize unlocked
                {
                    biggestMissIndex = i;
                    last = curr;
                }
            }
            //Getting here means cache miss
            if (last.lockUsage && !key.Equals(last.key))
            {
                throw new CacheFullyLockedException();
            }
            last.lockUsage = lockForUsage;
            // The reused slot starts its age again, so the block loaded into it is not evicted next.
            last.miss = 0;
            return false;
        }
    }

    public class StructArrayCache<TKey, TValue> : ArrayCache<TKey, StructArrayCacheItem<TKey, TValue>>
        where TKey : IEquatable<TKey>
        where TValue : struct
    {
        public int ItemCount { get; private set; }

        public StructArrayCache(int itemCount, int cacheSize)
            : base(cacheSize)
        {
            // Must be set before InitializeCache, because CreateCacheItem reads ItemCount to size
            // each slot's array.
            ItemCount = itemCount;
            InitializeCache();
        }

        protected override StructArrayCacheItem<TKey, TValue> CreateCacheItem()
        {
            return new StructArrayCacheItem<TKey, TValue>(ItemCount);
        }
    }

    public class StructArrayCacheItem<TKey, TBaseType> : ArrayCacheItem<TKey>
        where TBaseType : struct
    {
        public TBaseType[] Value { get; private set; }

        public bool modified = false;

        public StructArrayCacheItem(int itemCount)
        {
            this.Value = new TBaseType[itemCount];
        }
    }
}
