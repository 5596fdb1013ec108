/*
 * Keeps the live KernelField objects of a KernelDatabase, keyed by node id, on top of a
 * ref-counted repository. When a key is first requested, GetObjectForKey builds the field from the
 * node manager, and WrapReferenceForObject hands it out as a KernelFieldReference. SetDeletedState
 * and DisconnectAllObjects flag loaded fields as deleted when their nodes go away. Import merges
 * another repository's live entries into this one.
 */
using System;
using System.Collections.Generic;
using Tortabex.Data.Implementation.Handles;
using Tortabex.FileSystem.Repository.Logic;

namespace Tortabex.Data.Implementation.Repositories
{
    /// <summary>
    /// A repository of possibly-lazy to load fields.
    /// </summary>
	public class KernelFieldRepository : RefCountedRepository<ulong, KernelField,KernelFieldReference>
	{
        public Tortabex.Data.Kernel.KernelDatabase ParentDatabase { get { return parentDatabase; } private set { parentDatabase = value; } }
        Tortabex.Data.Kernel.KernelDatabase parentDatabase;

        /// <summary>
        /// A null database is rejected because building fields reads its node manager and disk.
        /// </summary>
        public KernelFieldRepository(Tortabex.Data.Kernel.KernelDatabase parentDatabase, DedicatedThreadPool signalingThread) : base(signalingThread)
        {
            if (parentDatabase == null) throw new ArgumentNullException("parentDatabase");
            this.ParentDatabase = parentDatabase;
        }
        public void Stop()
        {
            StopThreadPool();
        }

        public void SetDeletedState(KernelEntry parent, bool disconnect = true) { 
            if (parent == null) throw new ArgumentNullException("parent");
            // Only fields that are not yet deleted and that Cached_IsChildOf places under parent
            // are flagged, together with their internal stream reference. When disconnect is true,
            // their keys are gathered and disconnected after the enumeration ends, so
            // RunningObjects is not changed while it is being walked.
            List<ulong> to_disconnect = null;
            if (disconnect)
                to_disconnect = new List<ulong>();
            foreach (KeyValuePair<ulong,RefCountedItem> field in base.RunningObjects) { 
                if (!field.Value.Item.Deleted) { 
                    if (ParentDatabase.Cached_IsChildOf(field.Value.Item,parent)) { 
                        field.Value.Item.Deleted = true;
                        KernelStreamReference stream = field.Value.Item.InternalStream;
                        if (stream != null) stream.Deleted = true;
                        if (disconnect)
                            to_disconnect.Add(field.Key);
                    }
                }
            }
            if (disconnect) {
                for (int i = 0; i<to_disconnect.Count; i++)
                { 
                    DisconnectObject(to_disconnect[i]);
                }
            }
        }

        /// <summary>
        /// Unlike SetDeletedState, this empties RunningObjects directly, without calling
        /// DisconnectObject for each key.
        /// </summary>
        public void DisconnectAllObjects(bool setDeletedState = true) { 
            if (setDeletedState) { 
                foreach (KeyValuePair<ulong,RefCountedItem> obj in base.RunningObjects) { 
                    obj.Value.Item.Deleted = true;
                }
            }
            RunningObjects.Clear();
        }

        public void Import(KernelFieldRepository repository) { 
            if (repository == null) throw new ArgumentNullException("repository");
            // An entry whose key is already present here is overwritten by the other repository's
            // item; the source repository keeps its own entries.
            foreach (KeyValuePair<ulong,RefCountedItem> obj in repository.RunningObjects) { 
                base.RunningObjects[obj.Key] = obj.Value;
            }
        }
        /// <summary>
        /// Returns the corresponding object for a specified key
        /// </summary>
        protected override KernelField GetObjectForKey(ulong key)
        {
            KernelField tr = new KernelField();
            tr.Deleted = false;
            tr.NodeId = key;
            tr.ParentsTree = null;
            Tortabex.Data.Kernel.NodesManager manager = ParentDatabase.Objects_Nodes;
            // A chain id of 0 means the node has no such chain, and the matching stream is then
            // left null.
            ulong Blob_ChainId = manager.Node_GetBlobChain(key);
            ulong Data_ChainId = manager.Node_GetDataChain(key);
            tr.BlobStream = null;
            tr.InternalStream = null;
            if (Blob_ChainId != 0)
                tr.BlobStream = ParentDatabase.Disk.OpenStream(Blob_ChainId, true);
            if (Data_ChainId != 0)
                tr.InternalStream = new KernelStreamReference() { ChainId = Data_ChainId, Position = 0, Length = -1 };
            tr.Name = manager.Node_GetName(key);
            return tr;
        }

        /// <summary>
        /// Wraps a reference in the appropriate wrapper
        /// </summary>
        protected override KernelFieldReference WrapReferenceForObject(RefCountedRepository<ulong,KernelField,KernelFieldReference>.ItemReference Reference)
        {
            return new KernelFieldReference(Reference);
        }
	}
}
