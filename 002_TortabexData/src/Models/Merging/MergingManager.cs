/*
 * Recursively copies one entry tree into another: named children, indexed children, properties,
 * then field streams. Named children and properties are merged into the target's entries of the
 * same name, indexed children are always appended as new nodes, and field contents overwrite the
 * target's. The collision flags, all off by default, turn a name already present in the target
 * into a DuplicateKeyNameException.
 */
namespace Tortabex.Data.Models.Merging
{
    using System;
    using Tortabex.Data.Common.Exceptions;

    public class MergingManager
    {
        public MergingManager()
        {
            FailOnFielNameCollision = false;
            FailOnKeyNameCollision = false;
            FailOnPropertyNameCollision = false;
            ClearTargetBeforeMerge = false;
        }

        public bool FailOnKeyNameCollision { get; set; }

        public bool FailOnPropertyNameCollision { get; set; }

        public bool FailOnFielNameCollision { get; set; }

        public bool ClearTargetBeforeMerge { get; set; }

        /// <summary>
        /// Trees where one entry contains the other are refused, since the recursion would walk
        /// into its own output. ClearTargetBeforeMerge is checked on each recursive call, so nested
        /// targets are cleared too.
        /// </summary>
        public void Merge(IEntry source, IEntry target)
        {
            if (source == null)
                throw new ArgumentNullException("source");
            if (target == null)
                throw new ArgumentNullException("target");
            if (target.IsChildOf(source) || source.IsChildOf(target))
                throw new InvalidOperationException("Les deux clefs ne peuvent pas avoir de liens de parenté");

            if (ClearTargetBeforeMerge)
                target.ClearAll();

            MergeChildren(source, target);
            MergeIndexedChildren(source, target);
            MergeProperties(source, target);
            MergeFields(source, target);
        }

        private void MergeFields(IEntry source, IEntry target)
        {
            foreach (var fieldName in source.GetFieldNames())
            {
                var sourceField = source[fieldName, false];
                // The name collision check is skipped for fields whose name is empty.
                if (FailOnFielNameCollision && !string.IsNullOrEmpty(sourceField.Name) && target.FieldExists(sourceField.Name))
                    throw new DuplicateKeyNameException(string.Format("source:{0} target:{1}",
                        sourceField.Parent.FullPath + "+" + sourceField.Name,
                        target.FullPath + "+" + sourceField.Name));

                var targetField = target[sourceField.Name];
                // Target streams are truncated and rewound and source streams rewound, so the
                // target field ends up an exact copy whatever the earlier positions were.
                targetField.BlobStream.SetLength(0);
                targetField.BlobStream.Position = 0;
                targetField.ValueStream.SetLength(0);
                targetField.ValueStream.Position = 0;
                sourceField.BlobStream.Position = 0;
                sourceField.ValueStream.Position = 0;

                MTBufferUtils.CopyStreamsUnsized(sourceField.BlobStream, targetField.BlobStream);
                MTBufferUtils.CopyStreamsUnsized(sourceField.ValueStream, targetField.ValueStream);
            }
        }

        private void MergeProperties(IEntry source, IEntry target)
        {
            foreach (var sourceProperty in source.GetProperties())
            {
                if (FailOnPropertyNameCollision && target.PropertyExists(sourceProperty.Name))
                    throw new DuplicateKeyNameException(string.Format("source:{0} target:{1}",
                        sourceProperty.FullPath,
                        target.Property(sourceProperty.Name).FullPath));

                Merge(sourceProperty, target.Property(sourceProperty.Name));
            }
        }

        private void MergeIndexedChildren(IEntry source, IEntry target)
        {
            foreach (var sourceChild in source.GetIndexedNodes())
            {
                // Every merge adds new indexed nodes, so merging the same source twice doubles
                // them.
                Merge(sourceChild, target.IndexedNodeAdd());
            }
        }

        private void MergeChildren(IEntry source, IEntry target)
        {
            foreach (var sourceChild in source.GetChildren())
            {
                if (FailOnKeyNameCollision && target.ChildExists(sourceChild.Name))
                    throw new DuplicateKeyNameException(string.Format("source:{0} target:{1}",
                        sourceChild.FullPath,
                        target.Child(sourceChild.Name).FullPath));

                Merge(sourceChild, target.Child(sourceChild.Name));
            }
        }
    }
}
