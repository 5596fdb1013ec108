using System;
using System.Collections;
using System.Collections.Generic;
using Tortabex.Data.Common;

namespace Tortabex.Data.Models
{
    /// <summary>
    /// Classe de base pour les listes
    /// </summary>
    /// <typeparam name="TItem">Element de la liste</typeparam>
    public class ListObject<TItem> : KeyObject, IList<TItem>, ICollection<TItem>
        where TItem : IEquatable<TItem>
    {
        /// <summary>
        /// Contructeur
        /// </summary>
        /// <param name="key">Noeud</param>
        public ListObject(IEntry key)
            : base(key)
        {
        }

        /// <summary>
        /// Count 
        /// </summary>
        public virtual int Count
        {
            get 
            {
                // Count is the number of indexed child nodes under the key; each item is one
                // indexed node.
                return this.Key.IndexedNodeCount;
            }
        }

        /// <summary>
        /// IndexOf
        /// </summary>
        /// <param name="item">Item</param>
        /// <returns>Index</returns>
        public virtual int IndexOf(TItem item)
        {
            // Linear scan in enumeration order; returns the first match, so with duplicates only
            // the lowest index is found.
            int reference = 0;
            foreach (TItem i in this)
            {
                // Null items match only a null search value, avoiding a call to Equals on null.
                if (i == null ? item == null : i.Equals(item))
                {
                    return reference;
                }
                reference++;
            }
            return -1;
        }

        /// <summary>
        /// Insért
        /// </summary>
        /// <param name="index">Index</param>
        /// <param name="item">Item</param>
        public virtual void Insert(int index, TItem item)
        {
            // Inserts a new indexed node at the index, shifting later nodes, then stores the item
            // as its value.
            IEntry child = this.Key.IndexedNodeInsert(index);
            child.ValueField.setValue<TItem>(item);
        }

        /// <summary>
        /// Supprime un élément
        /// </summary>
        /// <param name="index">Index</param>
        public virtual void RemoveAt(int index)
        {
            // Removal deletes the indexed node itself rather than clearing its value.
            this.Key.IndexedNode(index).Delete();
        }

        /// <summary>
        /// Indexeur
        /// </summary>
        /// <param name="index">Index</param>
        /// <returns>Objet</returns>
        public virtual TItem this[int index]
        {
            get
            {
                // An item whose value cannot be read comes back as default(TItem).
                return this.Key.IndexedNode(index).ValueField.getValue<TItem>(default(TItem));
            }
            set
            {
                this.Key.IndexedNode(index).ValueField.setValue<TItem>(value);
            }
        }

        /// <summary>
        /// Adds
        /// </summary>
        /// <param name="item">Item</param>
        public virtual void Add(TItem item)
        {
            IEntry child = this.Key.IndexedNodeAdd();
            child.ValueField.setValue<TItem>(item);
        }

        /// <summary>
        /// Clear the list
        /// </summary>
        public virtual void Clear()
        {
            this.Key.ClearIndexedNodes();
        }

        /// <summary>
        /// Provient si l'élément est contenu
        /// </summary>
        /// <param name="item">Item</param>
        /// <returns>True si contenu</returns>
        public virtual bool Contains(TItem item)
        {
            return this.IndexOf(item) >= 0;
        }

        /// <summary>
        /// Copy into
        /// </summary>
        /// <param name="array">Array</param>
        /// <param name="arrayIndex">Array index</param>
        public virtual void CopyTo(TItem[] array, int arrayIndex)
        {
            // No bounds check here; an array too short for Count items throws from the indexer
            // mid-copy.
            foreach (TItem item in this)
            {
                array[arrayIndex] = item;
                arrayIndex++;
            }
        }

        /// <summary>
        /// Is readonly list
        /// </summary>
        public virtual bool IsReadOnly
        {
            get
            {
                // Read-only state comes from the whole database, not from this list.
                return this.Key.ParentDatabase.ReadOnly;
            }
        }
 
        /// <summary>
        /// Remove an item
        /// </summary>
        /// <param name="item">Item</param>
        /// <returns>True if removed</returns>
        public virtual bool Remove(TItem item)
        {
            int reference = this.IndexOf(item);
            if (reference >= 0)
            {
                this.RemoveAt(reference);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Get enumerator for list
        /// </summary>
        /// <returns>Enumerator</returns>
        public virtual IEnumerator<TItem> GetEnumerator()
        {
            // Values are read lazily per node as enumeration advances, so changes to the list
            // during enumeration show up in later items.
            IEnumerable<IEntry> vars = this.Key.GetIndexedNodes();
            foreach (IEntry child in vars)
                yield return child.ValueField.getValue<TItem>(default(TItem));
            yield break;
        }

        /// <summary>
        /// Get enumerator
        /// </summary>
        /// <returns>Enumerator</returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
