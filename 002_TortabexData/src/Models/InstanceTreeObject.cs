/*
 * A tree node that holds a value of type T under a Guid. Its InstanceTreeManager container is told
 * when the value is set and when the node is deleted.
 */
using System;

using Tortabex.Data.Kernel;

namespace Tortabex.Data.Models
{
    public class InstanceTreeObject<T> : TreeObject<InstanceTreeObject<T>>.TreeItemObject
    {
        public InstanceTreeObject(InstanceTreeManager<T> container, IEntry key, Guid id, T value) : base(container, key)
        {
            Id = id;
            InternalValue = value;
        }
        /// <summary>
        /// The container is told first, while Id still holds the node's Guid; Id is cleared only
        /// after base.Delete has run.
        /// </summary>
        public override void Delete()
        {
            ((InstanceTreeManager<T>)Container).ObjectInstanceDelete(Id);
            base.Delete();
            Id = Guid.Empty;
        }

#pragma warning disable
        Guid id;

        private Guid Id { get { return id; }set { id = value; } }
#pragma warning restore

        public string Name { get { return Key.Name; } }

#pragma warning disable
        T internalValue;

        private T InternalValue { get { return internalValue; }set { internalValue = value; } }
#pragma warning restore
        /// <summary>
        /// The setter stores the value locally before passing it to the container with this node's
        /// Id.
        /// </summary>
        public virtual T Value { get { return InternalValue; }set { InternalValue = value;((InstanceTreeManager<T>)Container).UpdateValue(Id, value); } }
    }
}
