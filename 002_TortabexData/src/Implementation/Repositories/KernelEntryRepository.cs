/*
 * Keeps one live KernelEntry per node id on top of RefCountedRepository. It builds each entry on
 * first request from the parent database's NodesManager and wraps every reference in a
 * KernelEntryReference. SetDeletedState flags the running entries under a parent and can then drop
 * them. DisconnectAllObjects empties the repository at once, and Import merges another
 * repository's running items into this one.
 */
using System;
using System.Collections.Generic;
using Tortabex.Data.Implementation.Handles;
using Tortabex.FileSystem.Repository.Logic;

namespace Tortabex.Data.Implementation.Repositories
{
    /// <summary>
    /// A repository of possibly-lazy to load entries.
    /// </summary>
	public class KernelEntryRepository : RefCountedRepository<ulong, KernelEntry, KernelEntryReference>
	{
        public Tortabex.Data.Kernel.KernelDatabase ParentDatabase { get { return parentDatabase; } private set { parentDatabase = value; } }
        Tortabex.Data.Kernel.KernelDatabase parentDatabase;

        public KernelEntryRepository(Tortabex.Data.Kernel.KernelDatabase parentDatabase, DedicatedThreadPool signalingThread) : base(signalingThread)
        {
            // A null database is refused, so the later methods use ParentDatabase without checks;
            // only this constructor sets it.
            if (parentDatabase == null) throw new ArgumentNullException("parentDatabase");
            this.ParentDatabase = parentDatabase;
        }
        public void Stop()
        {
            StopThreadPool();
        }

        public void SetDeletedState(KernelEntry parent, bool disconnect = true) { 
            if (parent == null) throw new ArgumentNullException("parent");
            // Keys are gathered during the scan and disconnected only after it, so
            // DisconnectObject never runs while RunningObjects is being enumerated. An entry
            // already flagged Deleted is skipped, so this call does not disconnect it. With
            // disconnect false, entries are only flagged and stay in the repository.
            List<ulong> to_disconnect = new List<ulong>();
            foreach (KeyValuePair<ulong,RefCountedItem> entry in base.RunningObjects) { 
                if (!entry.Value.Item.Deleted && ParentDatabase.Cached_IsChildOf(entry.Value.Item, parent)) { 
                    entry.Value.Item.Deleted = true;
                    to_disconnect.Add(entry.Key);
                }
            }
            if (disconnect) {
                for (int i = 0; i<to_disconnect.Count; i++)
                    DisconnectObject(to_disconnect[i]);
            }
        }

        public void DisconnectAllObjects(bool setDeletedState = true) { 
            // With setDeletedState false, entries are dropped without being flagged, so holders
            // still see Deleted as false. Clearing the dictionary directly skips DisconnectObject
            // for each key.
            if (setDeletedState) { 
                foreach (KeyValuePair<ulong,RefCountedItem> obj in base.RunningObjects)
                    obj.Value.Item.Deleted = true;
            }
            RunningObjects.Clear();
        }

        public void Import(KernelEntryRepository repository) { 
            if (repository == null) throw new ArgumentNullException("repository");
            // The indexer overwrites, so for a key held by both repositories the imported item
            // wins; the source is not emptied.
            foreach (KeyValuePair<ulong,RefCountedItem> obj in repository.RunningObjects)
                base.RunningObjects[obj.Key] = obj.Value;
        }

        /// <summary>
        /// Returns the corresponding object for a specified key
        /// </summary>
        protected override KernelEntry GetObjectForKey(ulong key)
        {
            Tortabex.Data.Kernel.NodesManager manager = ParentDatabase.Objects_Nodes;
            // Each call makes a fresh entry: Deleted is false and ParentsTree is null. Indexed is
            // true only when the node's type is IndexedNode, and the name is read from the
            // NodesManager for that id.
            KernelEntry tr = new KernelEntry();
            tr.Deleted = false;
            tr.NodeId = key;
            tr.ParentsTree = null;
            tr.Indexed = manager.Node_GetType(key) == Tortabex.Data.Kernel.NodeType.IndexedNode;
            tr.Name = manager.Node_GetName(key);
            return tr;
        }

        /// <summary>
        /// Wraps a reference in the appropriate wrapper
        /// </summary>
        protected override KernelEntryReference WrapReferenceForObject(RefCountedRepository<ulong,KernelEntry,KernelEntryReference>.ItemReference Reference)
        {
            return new KernelEntryReference(Reference);
        }
	}
}
