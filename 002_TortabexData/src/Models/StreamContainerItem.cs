/*
 * A deletable object that exposes its entry's value-field blob as a stream, together with that
 * blob's length.
 */
using Tortabex.Data.Kernel;

namespace Tortabex.Data.Models
{
    public class StreamContainerItem : DeletableKeyObject
    {
        public StreamContainerItem(IEntry key) : base(key) { }

        /// <summary>
        /// Gets the stored data
        /// </summary>
        public System.IO.Stream Data
        {
            get
            {
                return Key.ValueField.BlobStream;
            }
        }

        public long DataLength { 
            get {
                return Key.ValueField.BlobStreamLength;
            }
        }
    }
}
