/*
 * Wraps a reference-counted repository item reference and keeps the KernelField it points to as
 * Handle. Both values are set only in the constructor, so the wrapper stays bound to one
 * repository entry for its lifetime.
 */
using System;
using Tortabex.Data.Implementation.Handles;
using Tortabex.FileSystem.Repository.Logic;

namespace Tortabex.Data
{
    namespace Implementation.Repositories
    {
        /// <summary>
        /// Classe publique exposant les membres de FieldReference
        /// </summary>
        public class KernelFieldReference
        {
            #region Membres d'instance
            private RefCountedRepository<UInt64, KernelField, KernelFieldReference>.ItemReference _item;
            private KernelField _handle;
            #endregion

            #region Accesseurs
            public RefCountedRepository<UInt64, KernelField, KernelFieldReference>.ItemReference Item { get => _item; private set => _item = value; }
            public KernelField Handle { get => _handle; private set => _handle = value; }
            #endregion

            #region Constructeur
            public KernelFieldReference(RefCountedRepository<UInt64, KernelField, KernelFieldReference>.ItemReference item)
            {
                // A null reference is rejected before anything is stored, so Item is never null on
                // a constructed instance.
                if (item == null) throw new ArgumentNullException(nameof(item));
                Item = item;
                // Handle is read from Item once, here, and is not re-read if Item.Item changes
                // later.
                Handle = Item.Item;
            }
            #endregion
        }
    }
}
