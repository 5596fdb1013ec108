using Tortabex.Data.Common;
using Tortabex.FileSystem.Repository.Streams;
using Tortabex.Data.Kernel;

namespace Tortabex.Data.Implementation.Handles
{
    /// <summary>
    /// Champ lié à un noeud
    /// </summary>
    public class KernelField : KernelObject
    {
        /// <summary>
        /// Constructeur
        /// </summary>
        public KernelField()
        {
            // Both streams start null; a field has neither a value chain nor a blob until one is
            // assigned.
            this.InternalStream = null;
            this.BlobStream = null;
        }

        private KernelStreamReference InternalValue { get; set; }
        private DeletableStream BlobValue { get; set; }

        /// <summary>
        /// Flux interne : Flux de la valeur
        /// </summary>
        public KernelStreamReference InternalStream
        {
            get 
            {
                return this.InternalValue; 
            }
            set 
            {
                this.InternalValue = value; 
            }
        }

        /// <summary>
        /// Flux blob : Piste
        /// </summary>
        public DeletableStream BlobStream
        {
            // The blob track is held as a deletable stream, separate from the value chain
            // reference.
            get 
            {
                return this.BlobValue; 
            }
            set 
            {
                this.BlobValue = value; 
            }
        }
    }
}
