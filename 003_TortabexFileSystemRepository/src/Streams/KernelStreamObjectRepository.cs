/*
 * Hands out KernelStream wrappers over shared KernelStreamObject instances, each built with the
 * same Sync object and ReadOnly flag. Objects enter only through Put, which registers them under
 * their id after UnVirtualizeId. Get finds registered objects and fails through GetObjectForKey
 * for any other id. An object that is not deleted is saved when its last handle is released and
 * DisposeSignaled processes it, and Flush saves each running object. Close marks the repository
 * closed, drains pending signals without saving, forgets all objects and stops a pool it owns.
 */
using Tortabex.FileSystem.Repository.Logic;
using System;

namespace Tortabex.FileSystem.Repository.Streams
{
    public class KernelStreamObjectRepository : RefCountedRepository<ulong, KernelStreamObject, KernelStream>
    {
        public bool ReadOnly { get; private set; }
        public bool Closed { get; private set; }
        public object Sync { get; private set; }

        public KernelStreamObjectRepository(object sync, bool readOnly, DedicatedThreadPool signalingThread)
            : base(signalingThread)
        {
            if (sync == null)
                throw new ArgumentNullException("sync");
            Sync = sync;
            Closed = false;
            ReadOnly = readOnly;

        }

        public void Flush()
        {
            if (Closed)
                throw new ObjectDisposedException("KernelStreamObjectRepository");
            DisposeSignaled();
            foreach (var obj in RunningObjects.Values)
            {
                CommitStream(obj.Item);
            }
        }

        public KernelStream Put(KernelStreamObject obj)
        {
            if (Closed)
                throw new ObjectDisposedException("KernelStreamObjectRepository");
            DisposeSignaled();
            // Called before obj.Id is read, so the same id value becomes both the dictionary key
            // and the item key.
            obj.UnVirtualizeId();
            var newVal = new RefCountedItem(this, obj, obj.Id);
            // Replaces any item already stored under this id. A late zero signal for the old item
            // then leaves the new entry in place.
            RunningObjects[obj.Id] = newVal;
            return WrapReferenceForObject(new ItemReference(newVal));
        }

        public override KernelStream Get(ulong key)
        {
            if (Closed)
                throw new ObjectDisposedException("KernelStreamObjectRepository");
            return base.Get(key);
        }
        /// <summary>
        /// Ids are never loaded here. Get on an id not registered by Put throws
        /// InvalidOperationException.
        /// </summary>
        protected override KernelStreamObject GetObjectForKey(ulong key)
        {
            throw new InvalidOperationException();
        }
        protected override KernelStream WrapReferenceForObject(ItemReference Reference)
        {
            return new KernelStream(Sync, Reference, ReadOnly);
        }
        protected override void DeInitializeVal(RefCountedItem val)
        {
            // After Close, items released later are dropped without being saved.
            if (!Closed)
            {
                CommitStream(val.Item);
                base.DeInitializeVal(val);
            }
        }
        private void CommitStream(KernelStreamObject kObj)
        {
            if (kObj != null && !kObj.Deleted)
                kObj.Save(false);
        }

        public void Close()
        {
            if (!Closed)
            {
                // Set before the drain, so DeInitializeVal does not save the items drained during
                // Close.
                Closed = true;
                DisposeSignaled();
                DisconnectAllObjects();
                StopThreadPool();
            }
        }
    }
}
