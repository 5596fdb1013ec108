/*
 * Kernel object that carries two node flags: whether the entry is indexed, and a nullable property
 * marker. Each flag is kept in a private auto-property behind a public pass-through. A new entry
 * starts non-indexed with Property null, so null means the property state has not yet been set.
 */
using Tortabex.Data.Common;
using Tortabex.Data.Kernel;

namespace Tortabex.Data.Implementation.Handles
{
    /// <summary>
    /// Entrée génèrique
    /// </summary>
    public class KernelEntry : KernelObject
    {
        /// <summary>
        /// Constructeur
        /// </summary>
        public KernelEntry()
        {
            this.Indexed = false;
            this.Property = null;
        }

        private bool PrIndexed { get; set; }
        private bool? PrProperty { get; set; }

        /// <summary>
        /// Noeud indexé
        /// </summary>
        public bool Indexed
        {
            get 
            {
                return this.PrIndexed; 
            }
            set 
            {
                this.PrIndexed = value; 
            }
        }

        /// <summary>
        /// Noeud propriété
        /// </summary>
        public bool? Property
        {
            get 
            {
                return this.PrProperty; 
            }
            set 
            {
                this.PrProperty = value; 
            }
        }
    }
}
