using System;
using System.Collections.Generic;

using Tortabex.Data.Kernel;

namespace Tortabex.Data.Models
{
    /// <summary>
    /// Ensures you no null object will be loaded
    /// </summary>
    /// <typeparam name="TItem"></typeparam>
    public abstract class DeletableContainerObject<TKey, TItem> : DeletableKeyObject
        where TKey : IEquatable<TKey>
        where TItem : DeletableKeyObject
    {
        protected abstract string MapNameForKey(TKey key);
        protected abstract TKey MapKeyForName(string name);
        protected abstract TItem ObjectForKey(TKey key, IEntry entry);

        protected object sync = new object();

        public DeletableContainerObject(IEntry entry) : base(entry) {
            Cache = new Dictionary<TKey, TItem>();
        }

        Dictionary<TKey, TItem> cache;
        protected virtual Dictionary<TKey, TItem> Cache {
            get { return cache; }set { cache = value; }
        }

        /// <summary>
        /// Open a present object. If not, created it.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public virtual TItem this[TKey key] {
            get {
                // Children are created on access only when the entry is not read-only.
                return this[key, !Key.ReadOnly];
            }
        }

        protected virtual void ValidateKey(TKey key) { }

        /// <summary>
        /// Recupère un objet à partir de <paramref name="key"/>
        /// </summary>
        /// <param name="key">Clé permettant de localiser l'objet</param>
        /// <param name="canCreate">Si <paramref name="canCreate"/> est égale à true, l'objet sera créé si il n'existe pas</param>
        /// <returns>Une instance de l'objet, ou null si il n'existe pas</returns>
        public virtual TItem this[TKey key, bool canCreate] {
            get {
                TItem result;
                ValidateKey(key);
                lock (sync) {
                    // Only the first access for a key builds the item and subscribes its eviction
                    // handler, so each cached item gets one handler.
                    if (!Cache.TryGetValue(key, out result)) {
                        Cache[key] = result = ObjectForKey(key, MapEntryForKey(key, canCreate));
                        result.OnBeforeDelete += delegate { lock (sync) Cache.Remove(key); };
                    }
                    return result;
                }
            }
        }

        protected virtual IEntry MapEntryForKey(TKey key, bool canCreate) {
            return Key.Child(MapNameForKey(key), canCreate);
        }

        public virtual bool ItemExists(TKey key) {
            return Key.ChildExists(MapNameForKey(key));
        }

        /// <summary>
        /// Gets the count of keys currently stored
        /// </summary>
        /// <remarks>Override this member for user-controlled types repository</remarks>
        public virtual int Count {
            get {
                lock (sync) return Key.ChildCount;
            }
        }

        /// <summary>
        /// Gets a list of all items keys
        /// </summary>
        public virtual TKey[] Keys {
            get {
                lock (sync) {
                    // The array is sized from ChildCount before the names are listed, so both need
                    // to agree while the lock is held.
                    TKey[] result = new TKey[Key.ChildCount];
                    var childnames = Key.GetChildNames();
                    int num = 0;
                    foreach (var x in childnames) {
                        result[num] = MapKeyForName(x);
                        num++;
                    }
                    return result;
                }
            }
        }


        /// <summary>
        /// Gets a list of all keys object
        /// </summary>
        public virtual TItem[] Items {
            get {
                lock (sync) {
                    var keys = Keys;
                    TItem[] result = new TItem[keys.Length];
                    // Existing keys are opened without creation. Items already in the cache come
                    // back as the same instances.
                    for (int i = 0; i < keys.Length; i++) result[i] = this[keys[i], false];
                    return result;
                }
            }
        }

        /// <summary>
        /// Gets a list of all keys and objects
        /// </summary>
        public virtual KeyValuePair<TKey, TItem>[] Entries {
            get {
                lock (sync) {
                    var keys = Keys;
                    KeyValuePair<TKey, TItem>[] result = new KeyValuePair<TKey, TItem>[keys.Length];
                    for (int i = 0; i < keys.Length; i++) result[i] = new KeyValuePair<TKey, TItem>(keys[i], this[keys[i], false]);
                    return result;
                }
            }
        }

        /// <summary>
        /// Deletes every items of the object
        /// </summary>
        /// <remarks>This member cannot be overwritten</remarks>
        public void Clear() {
            lock (sync) {
                var items = Items; foreach (var x in items) x.Delete();
            }
        }
    }
}
