/*
 * A tree container that creates each entry's object as a CompoundDocumentItem bound to this
 * container.
 */
using Tortabex.Data.Kernel;

namespace Tortabex.Data.Models.Storage
{
    public class CompoundDocumentItemsContainer : TreeObject<CompoundDocumentItem>
    {
        public CompoundDocumentItemsContainer(IEntry key)
            : base(key)
        {
        }

        protected override CompoundDocumentItem LoadObject(IEntry key)
        {
            return new CompoundDocumentItem(this, key);
        }
    }
}
