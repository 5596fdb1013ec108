/*
 * Shares one live object per key among many holders and counts the ItemReference handles open on
 * each one. Get creates the object through GetObjectForKey the first time a key is asked for and
 * keeps it in RunningObjects. Every call wraps a new ItemReference through WrapReferenceForObject.
 * When an item's count reaches zero, a job is posted to the dedicated thread, and that job appends
 * the item to SignaledObjects. DisposeSignaled later waits for that thread and drops each signaled
 * item whose count is still zero, first from RunningObjects and then through DeInitializeVal.
 * generalLock guards RunningObjects, and signalLock guards SignaledObjects.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Tortabex.FileSystem.Repository.Logic
{
    public abstract class RefCountedRepository<TKey, TBaseObject, TReferenceType>
        where TBaseObject : class
        where TReferenceType : class
    {
        protected abstract TBaseObject GetObjectForKey(TKey key);
        protected abstract TReferenceType WrapReferenceForObject(ItemReference Reference);

        public class RefCountedItem
        {
            public RefCountedItem(RefCountedRepository<TKey, TBaseObject, TReferenceType> parent, TBaseObject item, TKey key)
            {
                Item = item;
                Parent = parent;
                Key = key;
                refCount = 0;
            }

            public virtual TKey Key { get; protected set; }
            public virtual RefCountedRepository<TKey, TBaseObject, TReferenceType> Parent { get; protected set; }
            public virtual TBaseObject Item { get; protected set; }
            private int refCount = 0;

            public virtual int RefCount
            {
                get { return refCount; }
            }

            public virtual void IncRefCount()
            {
                Interlocked.Increment(ref refCount);
            }

            /// <summary>
            /// Sets the count to zero however many handles are still open, then posts a signal.
            /// Handles disposed afterwards push the count below zero.
            /// </summary>
            public virtual void ForceRelease()
            {
                refCount = 0;
                PostZeroSignal();
            }

            public virtual void DecRefCount()
            {
                Interlocked.Decrement(ref refCount);

                // Signals at zero or below rather than exactly at zero, so a release that follows
                // ForceRelease also posts a signal.
                if (RefCount <= 0)
                {
                    PostZeroSignal();
                }
            }

            /// <summary>
            /// Delivery is deferred to the pool thread, so SignalsZero runs later. No signal
            /// arrives once the pool is null or stopped, because QueueWorkItem drops the item.
            /// </summary>
            protected virtual void PostZeroSignal()
            {
                var ip = Parent.InternalThreadPool;
                if (ip != null)
                    ip.QueueWorkItem((state) => { Parent.SignalsZero(this); });
            }
        }

        /// <summary>
        /// Creating a handle raises the target's count. Dispose or the finalizer lowers it exactly
        /// once, guarded by the disposed flag.
        /// </summary>
        public class ItemReference : IDisposable
        {
            public ItemReference(RefCountedItem target)
            {
                Target = target;
                Target.IncRefCount();
            }

            public virtual RefCountedItem Target
            {
                get;
                protected set;
            }

            public virtual TBaseObject Item
            {
                get
                {
                    return Target.Item;
                }
            }

            private bool disposed = false;

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            private void Dispose(bool disposing)
            {
                if (!disposed)
                {
                    Target.DecRefCount();
                    // Once disposed, reading Item fails because Target is null.
                    Target = null;
                    disposed = true;
                }
            }

            /// <summary>
            /// A handle that is dropped without Dispose still releases its count when it is
            /// collected, and DecRefCount then runs on the finalizer thread.
            /// </summary>
            ~ItemReference()
            {
                Dispose(false);
            }
        }

        protected bool IsInternalThreadPoolCreated { get; set; }

        public RefCountedRepository(DedicatedThreadPool signalingThread)
        {
            // The repository owns the pool only when none was passed in. Only an owned pool is
            // stopped by StopThreadPool.
            IsInternalThreadPoolCreated = signalingThread == null;
            RunningObjects = new Dictionary<TKey, RefCountedItem>();
            SignaledObjects = new LinkedList<RefCountedItem>();
            InternalThreadPool = IsInternalThreadPoolCreated ? new DedicatedThreadPool("Dedicated Thread Worker") : signalingThread;
        }

        ~RefCountedRepository()
        {
            StopThreadPool();
        }

        protected virtual void StopThreadPool()
        {
            if (InternalThreadPool != null && IsInternalThreadPoolCreated)
            {
                InternalThreadPool.Stop();
                InternalThreadPool = null;
            }
        }

        protected object signalLock = new object();
        protected Dictionary<TKey, RefCountedItem> RunningObjects { get; private set; }
        protected LinkedList<RefCountedItem> SignaledObjects { get; private set; }
        protected DedicatedThreadPool InternalThreadPool { get; private set; }

        public virtual void SignalsZero(RefCountedItem refCountedItem)
        {
            lock (signalLock)
                SignaledObjects.AddLast(refCountedItem);
        }

        public virtual void DisposeSignaled()
        {
            lock (generalLock)
            {
                // EnsureCompletion first runs the pending zero-signal jobs. Items released just
                // before this call therefore reach SignaledObjects before the loop below.
                var ip = InternalThreadPool;
                if(ip != null)
                    ip.EnsureCompletion();
            }

            bool canDispose = false;
            RefCountedItem val = null;
            // Items are taken from the end one at a time under signalLock and handled outside it,
            // newest first. SignalsZero can keep appending while disposal runs.
            do
            {
                canDispose = false;
                lock (signalLock)
                    if (SignaledObjects.Count > 0)
                    {
                        val = SignaledObjects.Last.Value;
                        SignaledObjects.RemoveLast();
                        canDispose = true;
                    }
                if (canDispose)
                    DisposeSignaled(val);
            }
            while (canDispose);
        }
        protected virtual void DeInitializeVal(RefCountedItem val)
        {

        }
        protected virtual void DisposeSignaled(RefCountedItem val)
        {
            if (val != null)
            {
                lock (generalLock)
                {
                    // An item that gained a new handle after its signal has a positive count and
                    // is kept.
                    if (val.RefCount <= 0)
                    {
                        RefCountedItem val2;
                        if (RunningObjects.TryGetValue(val.Key, out val2))
                        {
                            // Removes the entry only when it is this very item. Example: after
                            // DisconnectObject(k), a new Get(k) registers a fresh item, and a late
                            // signal for the old item must not remove it.
                            if (val2 == val)
                                RunningObjects.Remove(val.Key);
                        }

                        // Runs even when the key is no longer in RunningObjects, as long as the
                        // count is zero or below.
                        DeInitializeVal(val);
                    }
                }
            }
        }

        /// <summary>
        /// When true, TryGet and Get run DisposeSignaled after every lookup.
        /// </summary>
        protected virtual bool AutomaticSignaledDispose
        {
            get { return true; }
        }

        protected object generalLock = new object();

        /// <summary>
        /// Counts are left as they are, so existing handles keep working. The next Get for the key
        /// creates a fresh object.
        /// </summary>
        public virtual void DisconnectObject(TKey key)
        {
            lock (generalLock)
            {
                RunningObjects.Remove(key);
            }
        }

        public virtual void DisconnectAllObjects()
        {
            lock (generalLock)
            {
                RunningObjects.Clear();
            }
        }
        public virtual bool TryGet(TKey key, out TReferenceType value)
        {
            value = default(TReferenceType);
            try
            {
                lock (generalLock)
                {
                    RefCountedItem Object = null;
                    if (!RunningObjects.TryGetValue(key, out Object))
                    {
                        return false;
                    }

                    var result = new ItemReference(Object);

                    value = WrapReferenceForObject(result);
                    return true;
                }
            }
            finally
            {
                // The finally block runs after generalLock is released, on both the found and
                // not-found paths.
                if (AutomaticSignaledDispose)
                {
                    DisposeSignaled();
                }
            }
        }
        public virtual TReferenceType Get(TKey key)
        {
            TReferenceType res;
            lock (generalLock)
            {
                RefCountedItem Object = null;
                if (!RunningObjects.TryGetValue(key, out Object))
                {
                    // GetObjectForKey is called while generalLock is held.
                    Object = new RefCountedItem(this, GetObjectForKey(key), key);
                    RunningObjects[key] = Object;
                }
                ItemReference result = new ItemReference(Object);

                res = WrapReferenceForObject(result);
            }
            if (AutomaticSignaledDispose)
            {
                DisposeSignaled();
            }
            return res;
        }
    }
}
