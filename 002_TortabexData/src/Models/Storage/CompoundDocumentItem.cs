/*
 * A tree node whose content is the blob stream held in its entry's value field.
 */
using System.IO;

using Tortabex.Data.Kernel;

namespace Tortabex.Data.Models.Storage
{
    public class CompoundDocumentItem : TreeObject<CompoundDocumentItem>.TreeItemObject
    {
        public CompoundDocumentItem(CompoundDocumentItemsContainer container, IEntry key) : base(container, key) { }

        public virtual Stream Content {
            get {
                return Key.ValueField.BlobStream;
            }
        }

        public virtual long ContentLength {
            get {
                return Key.ValueField.BlobStreamLength;
            }
        }

        /// <summary>
        /// Truncates the blob to zero bytes and rewinds it, so the next write starts at the
        /// beginning.
        /// </summary>
        public virtual void ClearContent() {
            Stream x = Key.ValueField.BlobStream;
            x.SetLength(0L);
            x.Position = 0L;
        }
    }
}
