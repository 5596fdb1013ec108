/*
 * Exposes a database node as a field whose typed value lives in a chain-backed value stream and
 * whose optional blob lives in a separate disk stream. The value stream is opened in the
 * constructor, while the blob stream is opened only on first access. Members that touch the node
 * lock the kernel database's SyncRoot and, apart from Deleted, throw ObjectDisposedException once
 * the kernel handle is marked deleted.
 */
#region

using Tortabex.Data.Common;
using Tortabex.Data.Implementation.Handles;
using Tortabex.Data.Implementation.Repositories;
using Tortabex.Data.Implementation.Utils;
using Tortabex.Data.Kernel;
using System;
using System.IO;

#endregion

namespace Tortabex.Data.Implementation
{
	public class Field : IField, IChildElement, IEquatable<IField>
	{
		public override bool Equals(object obj)
		{
			return Equals(obj as IField);
		}

		/// <summary>
		/// Cached from NodeId in the constructor, so GetHashCode needs no lock and fields on the
		/// same node hash alike.
		/// </summary>
		private int NodeIdHashCode { get; set; }

		public override int GetHashCode()
		{

			return NodeIdHashCode;

		}

		private KernelFieldReference KernelField { get; set; }

		private KernelDatabase KernelDatabase { get; set; }
		private Database Database { get; set; }

		private NodesManager Nodes { get; set; }

		public ulong NodeId { get; private set; }

		public object SyncRoot { get; private set; }

		public Field(Database parentDatabase, KernelDatabase kDatabase, KernelFieldReference kernelField)
		{
			if (kDatabase == null)
				throw new ArgumentNullException("kDatabase");
			if (kernelField == null)
				throw new ArgumentNullException("kernelEntry");
			if (parentDatabase == null)
				throw new ArgumentNullException("parentDatabase");

			Database = parentDatabase;
			KernelDatabase = kDatabase;
			KernelField = kernelField;

			// Sharing the kernel database's lock object makes field and database operations
			// serialize on a single lock.
			SyncRoot = KernelDatabase.SyncRoot;

			NodeId = kernelField.Handle.NodeId;
			NodeIdHashCode = NodeId.GetHashCode();
			Nodes = KernelDatabase.Objects_Nodes;

			LoadValueStream();
		}

		private void CheckDeleted()
		{
			if (KernelField.Handle.Deleted)
				throw new ObjectDisposedException("L'entrée a été supprimée");
		}

		/// <summary>
		/// A stream reference already on the kernel handle is reused, so Field objects over one
		/// handle share its position and length. A node with no data chain gets an empty read-only
		/// stream, or, when writable, a new chain recorded on the node. An existing chain is
		/// wrapped with its length unknown.
		/// </summary>
		private void LoadValueStream()
		{
			if (valueStream != null)
				return;

			if (KernelField.Handle.InternalStream == null)
			{
				var datachain = Nodes.Node_GetDataChain(NodeId);

				if (datachain == 0)
				{
					if (ReadOnly)
					{
						KernelField.Handle.InternalStream = new KernelStreamReference();
						KernelField.Handle.InternalStream.Length = 0;

						valueStream = new ReadOnlyEmptyStream();
					}
					else
					{
						datachain = KernelDatabase.Objects_Chains.Chain_Alloc(1);
						Nodes.Node_SetDataChain(NodeId, datachain);
						var handle = new KernelStreamReference();
						handle.ChainId = datachain;
						handle.Length = 0;
						handle.Position = 0;
						KernelField.Handle.InternalStream = handle;

						var stream = new ChainStream(SyncRoot, KernelDatabase.Objects_Chains, handle);
						stream.EnsureLengthCommited();
						valueStream = stream;
						Database.SafeStateHit();
					}
				}
				else
				{
					var handle = new KernelStreamReference();
					handle.ChainId = datachain;
					// -1 marks the length as not computed yet, unlike the 0 set for a chain just
					// allocated.
					handle.Length = -1;
					handle.Position = 0;
					KernelField.Handle.InternalStream = handle;
					valueStream = new ChainStream(SyncRoot, KernelDatabase.Objects_Chains, handle);
				}
			}
			else
			{
				valueStream = new ChainStream(SyncRoot, KernelDatabase.Objects_Chains, KernelField.Handle.InternalStream);
			}
		}

		/// <summary>
		/// Unlike the value stream, the handle keeps the Stream object itself, so every Field over
		/// the same handle gets the same blob stream instance.
		/// </summary>
		private void LoadBlobStream()
		{

			if (blobStream != null)
				return;

			if (KernelField.Handle.BlobStream == null)
			{
				var datachain = Nodes.Node_GetBlobChain(NodeId);

				if (datachain == 0)
				{
					if (ReadOnly)
					{
						KernelField.Handle.BlobStream = new ReadOnlyEmptyStream();
						blobStream = new ReadOnlyEmptyStream();
					}
					else
					{
						// CreateStream fills datachain as an out argument, so the node's blob chain is set
						// only after the call returns the new id.
						blobStream = KernelField.Handle.BlobStream = KernelDatabase.Disk.CreateStream(out datachain, true);
						Nodes.Node_SetBlobChain(NodeId, datachain);
						Database.SafeStateHit();
					}
				}
				else
				{
					blobStream = KernelField.Handle.BlobStream = KernelDatabase.Disk.OpenStream(datachain, true);
				}
			}
			else
			{
				blobStream = KernelField.Handle.BlobStream;
			}
		}

		private Stream valueStream = null;
		private Stream blobStream = null;

		public string Value
		{
			get
			{
				return getValue<string>();
			}
			set
			{
				setValue<string>(value);
			}
		}

		/// <summary>
		/// Truncating to zero before writing leaves no tail of an older, longer value: writing "ab"
		/// over "abcdef" leaves only the new encoding. The provider is chosen by the static type T,
		/// not the runtime type of value.
		/// </summary>
		public void setValue<T>(T value)
		{
			lock (SyncRoot)
			{
				CheckDeleted();

				var format_provider = ParentDatabase.FormatsManager.GetFormatProvider(typeof(T));
				ValueStream.Position = 0;
				ValueStream.SetLength(0);

				format_provider.ToStream(ParentDatabase, ValueStream, value);
			}
		}

		/// <summary>
		/// An empty value stream returns defaultValue without consulting a provider, so a field
		/// never written reads as the default; otherwise the stream is rewound and the provider's
		/// result is cast to T.
		/// </summary>
		public T getValue<T>(T defaultValue = default(T))
		{
			lock (SyncRoot)
			{
				CheckDeleted();
				if (ValueStreamLength < 1)
					return defaultValue;

				var format_provider = ParentDatabase.FormatsManager.GetFormatProvider(typeof(T));
				ValueStream.Position = 0;
				return (T)format_provider.FromStream(ParentDatabase, ValueStream);
			}
		}

		public Stream ValueStream
		{
			get
			{
				lock (SyncRoot)
				{
					CheckDeleted();

					return valueStream;
				}
			}
		}

		public Stream BlobStream
		{
			get
			{
				lock (SyncRoot)
				{
					CheckDeleted();
					if (blobStream == null)
						LoadBlobStream();

					return blobStream;
				}
			}
		}

		public long ValueStreamLength
		{
			get
			{
				lock (SyncRoot)
				{
					CheckDeleted();
					return ValueStream.Length;
				}
			}
		}

		/// <summary>
		/// Reports 0 when no blob chain exists without calling LoadBlobStream, which in writable
		/// mode would allocate a chain just to measure it.
		/// </summary>
		public long BlobStreamLength
		{
			get
			{
				lock (SyncRoot)
				{
					CheckDeleted();
					if (blobStream != null)
						return blobStream.Length;
					else if (KernelField.Handle.BlobStream == null)
					{
						var datachain = Nodes.Node_GetBlobChain(NodeId);
						if (datachain == 0)
						{
							return 0;
						}
						else
						{
							LoadBlobStream();
							return blobStream.Length;
						}
					}
					else
					{
						LoadBlobStream();
						return blobStream.Length;
					}
				}
			}
		}

		public IDatabase ParentDatabase
		{
			get
			{
				return Database;
			}
		}

		public IEntry Parent
		{
			get
			{
				lock (SyncRoot)
				{
					CheckDeleted();
					return Database.LoadParentEntry(this);
				}
			}
		}

		public string Name
		{
			get
			{
				lock (SyncRoot)
				{
					CheckDeleted();
					return KernelField.Handle.Name;
				}
			}
			// An empty name is accepted only for the default field, whose name is already empty,
			// and the default field can never be given a name. Otherwise the name is validated and
			// checked against sibling fields; the node is then removed from its parent's B-tree,
			// renamed and re-added.
			set
			{
				lock (SyncRoot)
				{
					CheckDeleted();
					if (String.IsNullOrEmpty(value))
					{
						if (!String.IsNullOrEmpty(KernelField.Handle.Name))
							throw new ArgumentNullException("value");
					}
					else
					{
						if (String.IsNullOrEmpty(KernelField.Handle.Name))
						{
							throw new InvalidOperationException("Impossible de renommer le field par défaut");
						}
						else
						{
							DSPathParser.CheckNamePath(value);
							// A rename that only changes letter case skips the duplicate check but
							// still rewrites the node and its B-tree entry.
							if (KernelField.Handle.Name.Equals(value, StringComparison.OrdinalIgnoreCase))
							{

							}
							else
							{
								if (Parent.FieldExists(value))//Tester la validité et la présente d'une propriété portant ce nom
									throw new Common.Exceptions.DuplicateKeyNameException("Field: " + value);
							}
							var parent_id = Nodes.Node_GetParent(NodeId);
							Nodes.Node_BTree_Delete(NodeId);
							Nodes.Node_SetName(NodeId, value);
							Nodes.Node_BTree_Add(parent_id, NodeId, value);
							KernelField.Handle.Name = value;
							Database.SafeStateHit();
						}
					}
				}
			}
		}

		public bool ReadOnly
		{
			get
			{
				lock (SyncRoot)
				{
					CheckDeleted();
					return Database.ReadOnly;
				}
			}
		}

		public void Delete()
		{
			lock (SyncRoot)
			{
				CheckDeleted();
				Database.DeleteField(this);
			}
		}

		public bool Deleted
		{
			get
			{
				lock (SyncRoot)
				{
					return KernelField.Handle.Deleted;
				}
			}
		}

		public bool IsChildOf(IEntry testNode)
		{
			if (testNode == null)
				throw new ArgumentNullException("testNode");
			lock (SyncRoot)
			{
				CheckDeleted();
				return Parent.Equals(testNode) || Parent.IsChildOf(testNode);
			}
		}

		/// <summary>
		/// Only Field instances can be equal, and they compare kernel handles by reference, so two
		/// Field objects over the same handle are equal.
		/// </summary>
		public bool Equals(IField other)
		{
			if (other as Field == null)
				return false;
			else
			{
				var f = (Field)other;
				return KernelField.Handle == f.KernelField.Handle;
			}
		}
	}
}
