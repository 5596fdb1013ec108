/*
 * Wraps an item reference from a reference-counted repository keyed by ulong, and keeps the
 * KernelEntry it points to in Handle.
 */
using System;

namespace Tortabex.Data.Implementation.Repositories
{
    public class KernelEntryReference
    {
#pragma warning disable
        FileSystem.Repository.Logic.RefCountedRepository<ulong, Data.Implementation.Handles.KernelEntry, KernelEntryReference>.ItemReference itemReference;

        public FileSystem.Repository.Logic.RefCountedRepository<ulong, Data.Implementation.Handles.KernelEntry, KernelEntryReference>.ItemReference Item { get { return itemReference; }private set { itemReference = value; } }
#pragma warning restore

#pragma warning disable
        Implementation.Handles.KernelEntry handle;

        public Implementation.Handles.KernelEntry Handle { get { return handle; }private set { handle = value; } }
#pragma warning restore

        /// <summary>
        /// A null item throws. Handle is taken from the reference once here rather than read on
        /// each access.
        /// </summary>
        public KernelEntryReference(FileSystem.Repository.Logic.RefCountedRepository<ulong, Data.Implementation.Handles.KernelEntry, KernelEntryReference>.ItemReference item) {
            if (item == null) throw new ArgumentNullException("item");
            Item = item;
            Handle = Item.Item;
        }        
    }
}
