/*
 * A fixed-size cache that is searched linearly. Get looks for a valid slot holding the key; on a
 * miss it picks a slot to reuse, preferring slots that are unlocked, invalid, or have counted more
 * misses. Slots flagged lockUsage stay pinned until the caller clears the flag, and a miss where
 * the chosen candidate is still pinned throws CacheFullyLockedException. Subclasses must call
 * InitializeCache before Get, because Get reads cacheItems[0].
 */
using System;
using System.Timers;

namespace Tortabex.Data.Kernel.Caching
{
    public abstract class ArrayCache<TKey, TCacheItem> where TKey : IEquatable<TKey> where TCacheItem : ArrayCacheItem<TKey>
    {
        protected int cacheSize;
        protected TCacheItem[] cacheItems = null;
        protected abstract TCacheItem CreateCacheItem();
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
        /// Only stores the size; the slot array stays null until InitializeCache runs.
        /// </summary>
        public ArrayCache(int cacheSize)
        {
            if (cacheSize < 1)
                throw new ArgumentOutOfRangeException("cacheSize < 1");
            this.cacheSize = cacheSize;
            
        }
        protected virtual void InitializeCache()
        {
            cacheItems = new TCacheItem[cacheSize];
            for (int i = 0; i < cacheSize; i++)
                cacheItems[i] = CreateCacheItem();
        }
        public virtual bool Get(TKey key, out TCacheItem last, bool lockForUsage = false)
        {

            // Slot 0 is checked first and is the starting candidate for reuse; its miss counter is
            // not raised during a scan.
            last = cacheItems[0];
            TCacheItem item;
            int index = 0;
            if (key.Equals(last.key) && last.valid)
            {
                // A hit keeps a lock taken earlier: the locker releases it itself.
                last.miss = 0;
                last.lockUsage |= lockForUsage;
                return true;
            }
            else
            {
                for (int i = 1; i < cacheSize; i++)
                {
                    item = cacheItems[i];
                    if (key.Equals(item.key) && item.valid)
                    {
                        last = item;
                        last.miss = 0;
                        last.lockUsage |= lockForUsage;
                        return true;
                    }
                    // Every scanned slot that does not match counts one more miss.
                    item.miss++;

                    // The candidate moves to this slot if the slot is unlocked and has more
                    // misses, or is unlocked and invalid while the candidate is valid, or is
                    // unlocked while the candidate is locked. For example, if slot 0 is valid with
                    // 3 misses and slot 1 is valid with 5 misses, slot 1 is picked.
                    if ((last.miss >= item.miss || item.lockUsage) && (!last.valid || item.valid || item.lockUsage) && (!last.lockUsage || item.lockUsage))
                        continue;
                    index = i;
                    last = item;
                }
                // A locked candidate at this point means no unlocked slot was found to replace it.
                if ((last.lockUsage) && (!key.Equals(last.key)))
                    throw new CacheFullyLockedException();
                
                // On a miss, last is the slot to refill, and its lock flag is replaced by
                // lockForUsage; Get itself leaves the slot's key and valid flag unchanged.
                last.lockUsage = lockForUsage;
                return false;
            }
        }
    }
}
