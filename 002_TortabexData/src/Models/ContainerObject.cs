/*
 * Presents the children of an entry as a keyed collection. Subclasses map typed keys to child
 * names and back and build an item from a child entry. This class looks children up through Key
 * and keeps built items in a dictionary guarded by sync. Each built item gets an OnBeforeDelete
 * handler that drops it from the dictionary, so a deleted item is not handed out again. Count,
 * Keys, Items and Entries read Key's child list each time, while lookups go through the
 * dictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
namespace Tortabex.Data.Models
{
    public abstract class ContainerObject<TKey, TItem> : KeyObject
        where TItem : DeletableKeyObject
        where TKey : IEquatable<TKey>
    {
        protected virtual Dictionary<TKey, TItem> Cache { get { return cache; } set { cache = value; } }
        Dictionary<TKey, TItem> cache;
        protected abstract string MapNameForKey(TKey key);
        protected abstract TKey MapKeyForName(string name);
        protected abstract TItem ObjectForKey(TKey key, IEntry entry);
        /// <summary>
        /// Guards both the dictionary and the cache switch. C# locks are re-entrant, so Items and
        /// Clear can call the locked indexer and Keys while already holding this lock.
        /// </summary>
        protected object sync = new object();
        private bool usesCache = true;
        public ContainerObject(IEntry entry)
            : base(entry)
        {
            this.Cache = new Dictionary<TKey,TItem>();
        }
        protected virtual bool UsesCache
        {
            get
            {
                lock (sync)
                {
                    return usesCache;
                }
            }
            set
            {
                lock (sync)
                {
                    // Turning caching off also empties the dictionary; items built afterwards are
                    // not stored, so each lookup builds a new item.
                    usesCache = value;
                    if (!value)
                        Cache.Clear();
                }
            }
        }
        public virtual TItem this[TKey key]
        {
            get
            {
                // By default a missing child is created, unless the entry is read-only.
                return this[key, !Key.ReadOnly];
            }
        }
        protected virtual void ValidateKey(TKey key)
        {

        }
        public virtual TItem this[TKey key, bool canCreate]
        {
            get
            {
                TItem item;
                // ValidateKey runs before the lock is taken; the base version accepts every key.
                ValidateKey(key);
                lock (sync)
                {
                    if ((!UsesCache) || (!Cache.TryGetValue(key, out item)))
                    {
                        item = ObjectForKey(key, MapEntryForKey(key, canCreate));
                        // The handler captures key, so deleting the item removes exactly that
                        // dictionary entry; if caching has been turned off since, nothing is
                        // removed.
                        item.OnBeforeDelete += delegate(object s, EventArgs e) { lock (sync) { if (UsesCache) Cache.Remove(key); } };
                        if (UsesCache)
                            Cache[key] = item;
                    }

                    return item;
                }
            }
        }
        public virtual bool TryGetItem(TKey key, out TItem item)
        {
            item = null;
            ValidateKey(key);
            lock (sync)
            {
                if ((!UsesCache) || (!Cache.TryGetValue(key, out item)))
                {
                    IEntry e;
                    // Unlike the indexer, this never creates a child: a missing child returns
                    // false and leaves item null.
                    if (TryMapEntryForKey(key, out e))
                    {
                        item = ObjectForKey(key, e);
                        item.OnBeforeDelete += delegate(object s, EventArgs eb) { lock (sync) { if (UsesCache) Cache.Remove(key); } };
                        if (UsesCache)
                            Cache[key] = item;
                        return true;
                    }
                    else
                        return false;
                }
                else
                    return true;
            }
        }
        protected virtual bool TryMapEntryForKey(TKey key, out IEntry entry)
        {
            return Key.TryGetChild(MapNameForKey(key), out entry);
        }
        protected virtual IEntry MapEntryForKey(TKey key, bool canCreate)
        {
            return Key.Child(MapNameForKey(key), canCreate);
        }
        /// <summary>
        /// Checks the child list directly, without taking the lock or consulting the dictionary.
        /// </summary>
        public virtual bool ItemExists(TKey key)
        {
            return Key.ChildExists(MapNameForKey(key));
        }
        public virtual int Count
        {
            get
            {
                lock (sync)
                {
                    return Key.ChildCount;
                }
            }
        }
        public virtual TKey[] Keys
        {
            get
            {
                lock (sync)
                {
                    // The array is sized from ChildCount and then filled from GetChildNames, so
                    // both must report the same children.
                    TKey[] kys = new TKey[Key.ChildCount];
                    IEnumerable<string> keys = Key.GetChildNames();
                    int i = 0;
                    foreach (string j in keys)
                    {
                        kys[i] = MapKeyForName(j);
                        i++;
                    }
                    return kys;
                }
            }
        }
        public virtual TItem[] Items
        {
            get
            {
                lock (sync)
                {
                    TKey[] kys = Keys;
                    TItem[] itms = new TItem[kys.Length];
                    for (int i = 0; i < kys.Length; i++)
                        itms[i] = this[kys[i], false];
                    return itms;
                }
            }
        }
        /// <summary>
        /// Retourne les clés comprises dans la table mappée ainsi que les valeurs associées
        /// </summary>
        public virtual KeyValuePair<TKey, TItem>[] Entries
        {
            get
            {
                lock (sync)
                {
                    TKey[] kys = Keys;
                    KeyValuePair<TKey, TItem>[] its = new KeyValuePair<TKey, TItem>[kys.Length];
                    for (int i = 0; i < kys.Length; i++)
                        its[i] = new KeyValuePair<TKey, TItem>(kys[i], this[kys[i], false]);
                    return its;
                }
            }
        }
        public void Clear()
        {
            lock (sync)
            {
                // Items is a snapshot, so deleting each item, which fires its OnBeforeDelete
                // handler and edits the dictionary, does not disturb this loop.
                TItem[] to_delete = Items;
                foreach (TItem t in to_delete)
                    t.Delete();
            }
        }
    }
}
