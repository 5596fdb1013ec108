using System;
using System.Collections;
using System.Collections.Generic;
using System.Security;
using System.Text;

using Tortabex.Data.Common;
using Tortabex.Data.Common.Exceptions;
using Tortabex.Data.Implementation.Repositories;
using Tortabex.Data.Kernel;

namespace Tortabex.Data.Implementation
{
	/// <summary>
	/// Implementation of <see cref="IEntry"/> interface
	/// </summary>
	public class Entry : IEntry, IChildElement, IEquatable<IEntry>
	{
		#region Cached parameters

		/// <summary>
		/// Node ID
		/// </summary>
		private UInt64 m_Id;

		/// <summary>
		/// Node ID
		/// </summary>
		public UInt64 NodeId
		{
			get { return m_Id; }
			private set { m_Id = value; }
		}

		/// <summary>
		/// Sync Root
		/// </summary>
		private object m_syncRoot;

		/// <summary>
		/// Sync Root
		/// </summary>
		public object SyncRoot
		{
			get { return m_syncRoot; }
			private set { m_syncRoot = value; }
		}

        public override bool Equals(object obj)
        {
            return this.Equals(obj as IEntry);
        }

        /// <summary>
        /// NodeId HashCode
        /// </summary>
        private int m_NodeIdHashCode;
		/// <summary>
		/// NodeId HashCode
		/// </summary>
		private int NodeIdHashCode
		{
			get { return m_NodeIdHashCode; }
			set { m_NodeIdHashCode = value; }
		}

        public override int GetHashCode()
        {
            return this.NodeIdHashCode;
        }
		#endregion

		#region Entry handle to KernelEntry
		private KernelEntryReference m_KernelEntry;

		/// <summary>
		/// Reference du KernelEntry sous-jacent
		/// </summary>
		private KernelEntryReference KernelEntry
		{
			get { return m_KernelEntry; }
			set { m_KernelEntry = value; }
		}
		#endregion

		#region KernelDatabase
		/// <summary>
		/// KernelDatabase
		/// </summary>
		private KernelDatabase m_KernelDatabase;

		/// <summary>
		/// KernelDatabase
		/// </summary>
		private KernelDatabase KernelDatabase
		{
			get { return m_KernelDatabase; }
			set { m_KernelDatabase = value; }
		}
		#endregion

		#region Database
		/// <summary>
		/// Parent Database
		/// </summary>
		private Database m_Database;

		/// <summary>
		/// Parent Database
		/// </summary>
		private Database Database
		{
			get { return m_Database; }
			set { m_Database = value; }
		}
		#endregion

		#region Nodes
		/// <summary>
		/// Node Manager
		/// </summary>
		private NodesManager m_Nodes;

		/// <summary>
		/// Node Manager
		/// </summary>
		private NodesManager Nodes
		{
			get { return m_Nodes; }
			set { m_Nodes = value; }
		}
		#endregion

		#region Internals Nodes

		/// <summary>
		/// Id du noeud principal
		/// </summary>
		private UInt64 m_InternalNodeId;

		/// <summary>
		/// Id du noeud principal
		/// </summary>
		private UInt64 InternalNodeId
		{
			get { return m_InternalNodeId; }
			set { m_InternalNodeId = value; }
		}

		/// <summary>
		/// Node ID For the fields
		/// </summary>
		private UInt64 m_FieldsNodeId;

		/// <summary>
		/// Node ID For the fields
		/// </summary>
		private UInt64 FieldsNodeId
		{
			get { return m_FieldsNodeId; }
			set { m_FieldsNodeId = value; }
		}

		/// <summary>
		/// Node ID For the indexed nodes
		/// </summary>
		private UInt64 m_IndexedNodeId;

		/// <summary>
		/// Node ID For the indexed nodes
		/// </summary>
		private UInt64 IndexedNodeId
		{
			get { return m_IndexedNodeId; }
			set { m_IndexedNodeId = value; }
		}

		#endregion

		/// <summary>
		/// Create a new Entry instance
		/// </summary>
		public Entry(Database parentDatabase, KernelDatabase kDatabase, KernelEntryReference kernelEntry)
		{
			if (kDatabase == null) throw new ArgumentNullException("kDatabase");
			if (kernelEntry == null) throw new ArgumentNullException("kernelEntry");
			if (parentDatabase == null) throw new ArgumentNullException("parentDatabase");

			// Save the references
			this.Database = parentDatabase;
			this.KernelDatabase = kDatabase;
			this.KernelEntry = kernelEntry;

			// Attraper directement des proprietés
			this.SyncRoot = this.KernelDatabase.SyncRoot;

			// The cached node id backs both equality-adjacent hashing and every tree lookup below,
			// so it is read once from the handle and never refreshed.
			this.NodeId = kernelEntry.Handle.NodeId;
			// The hash is computed once because Equals compares handles, and entries sharing a
			// handle share a node id, so the hash stays consistent with Equals.
			this.NodeIdHashCode = this.NodeId.GetHashCode();

			// Assign the references for easier access
			this.Nodes = this.KernelDatabase.Objects_Nodes;

			// init me
			this.InternalNodeId = this.Nodes.Node_BTree_Find(this.NodeId, "", true);

			// allocate the two sub nodes if needed
			UInt64 count = this.Nodes.Node_BTree_ChildCount(this.InternalNodeId, false);
			// Tops the internal list up to exactly two sub nodes: count 0 adds two, count 1 adds
			// one, count 2 or more adds none.
			for (UInt64 i = count; i < 2; i++)
				this.Nodes.Node_List_Add(this.InternalNodeId, Nodes.Node_Alloc());

			// find the offsets
			this.FieldsNodeId = this.Nodes.Node_List_GetIndexed(this.InternalNodeId, 0);
			this.IndexedNodeId = this.Nodes.Node_List_GetIndexed(this.InternalNodeId, 1);

			// De plus initier le premier champs
			IField Vf = this.ValueField;
		}

		/// <summary>
		/// Check if the node has been deleted
		/// </summary>
		private void CheckDeleted()
		{
			// Every public member that reads the tree calls this first, so a deleted entry fails
			// with ObjectDisposedException instead of reading freed nodes.
			if (this.KernelEntry.Handle.Deleted) throw new ObjectDisposedException("L'entrée a été supprimée");
		}

		/// <summary>
		/// Determine if the Entry is a property sub node
		/// </summary>
		public bool IsProperty
		{
			get
			{
				lock (this.SyncRoot)
				{
					return this.KernelEntry.Handle.Property.Value;
				}
			}
		}

		/// <summary>
		/// Determine if the Entry is an indexed sub node
		/// </summary>
		public bool IsIndexed
		{
			get
			{
				lock (this.SyncRoot)
				{
					return this.KernelEntry.Handle.Indexed;
				}
			}
		}

		/// <summary>
		/// Builds the path segment for this entry: a property gets the property separator, an
		/// indexed node shows as "*", and any other node gets the default separator.
		/// </summary>
		private string SubName
		{
			get
			{
				if (this.KernelEntry.Handle.Property.Value)
					return DSPathParser.DatabasePropertyNameSeparator + this.Name;
				else
					if (this.KernelEntry.Handle.Indexed)
						return "*";
					else
						return DSPathParser.DatabaseDefaultPathSeparator + this.Name;
			}
		}

		/// <summary>
		/// Same rules as SubName, but read through the interface so it works for any entry met
		/// while walking up the parents.
		/// </summary>
		private string UtilsGetSubName(IEntry entry)
		{			
			if (entry.IsProperty)
				return DSPathParser.DatabasePropertyNameSeparator + entry.Name;
			else
				if (entry.IsIndexed)
					return "*";
				else
					return DSPathParser.DatabaseDefaultPathSeparator + entry.Name;
		}

		/// <summary>
		/// Walks up from this entry, prepending each segment, until it reaches the given parent;
		/// throws InvalidOperationException if the root is passed without meeting it.
		/// </summary>
		public string FullPathFrom(IEntry parent, bool includeParentName = true)
		{
			if (parent == null) throw new ArgumentNullException("parent");

			lock (this.SyncRoot)
			{
				IEntry parentit = this;
				StringBuilder rslt = new StringBuilder(16);

				while(parentit != null)
				{
					rslt.Insert(0, this.UtilsGetSubName(parentit));
					parentit = parentit.Parent;

					// The check runs after stepping up, so passing this entry itself as parent
					// never matches and ends in the exception.
					if (parentit != null && parentit.Equals(parent))
					{
						// Have get the source root
						if (!includeParentName)
							return rslt.ToString(); 

						return UtilsGetSubName(parentit) + rslt.ToString();
					}
				}
			}

			throw new InvalidOperationException("La clef n'est pas un enfant de parent");
		}


		/// <summary>
		/// Retrieve the full path to the node
		/// </summary>
		public string FullPath
		{
			get
			{
				lock (this.SyncRoot)
				{
					this.CheckDeleted();

					IEntry parent = this.Parent;

					// Recursion builds the path root first; a root entry contributes only its
					// name, which Name returns as empty.
					if (parent != null)
						return parent.FullPath + this.SubName;
					else
						return this.Name;
				}
			}
		}

		#region Entry childs contenation
		/// <summary>
		/// Get the sub nodes under the present node
		/// </summary>
		public IEnumerable<IEntry> GetChildren()
		{
			lock (this.SyncRoot)
			{
				this.CheckDeleted();

				UInt64[] childs = this.Nodes.Node_BTree_Children(this.NodeId, true);

				IEntry[] rslt = new IEntry[childs.Length];

				for (int i = 0; i < rslt.Length; i++)
				{
					rslt[i] = this.Database.LoadEntry(childs[i]);
				}

				return rslt;
			}
		}

		/// <summary>
		/// Get the property nodes under the present node
		/// </summary>
		public IEnumerable<IEntry> GetProperties()
		{
			lock (this.SyncRoot)
			{
				this.CheckDeleted();

				// A zero alternative root means no property has ever been created, so the result
				// is empty rather than a lookup on node 0.
				UInt64 propsroot = this.Nodes.Node_GetAlternativeRoot(this.NodeId, false);

				if (propsroot == 0)
					return new IEntry[0];

				UInt64[] childs = this.Nodes.Node_BTree_Children(propsroot, true);

				IEntry[] rslt = new IEntry[childs.Length];

				for (int i = 0; i < rslt.Length; i++)
				{
					rslt[i] = this.Database.LoadEntry(childs[i]);
				}

				return rslt;
			}
		}

		/// <summary>
		/// Get the indexed sub nodes under the present node
		/// </summary>
		public IEnumerable<IEntry> GetIndexedNodes()
		{
			lock (this.SyncRoot)
			{
				this.CheckDeleted();

				UInt64[] childs = this.Nodes.Node_BTree_Children(this.IndexedNodeId, true);

				IEntry[] rslt = new IEntry[childs.Length];

				for (int i = 0; i < rslt.Length; i++)
				{
					rslt[i] = this.Database.LoadEntry(childs[i]);
				}

				return rslt;
			}
		}

		/// <summary>
		/// Get the fields
		/// </summary>
		public IEnumerable<IField> GetFields()
		{
			lock (this.SyncRoot)
			{
				this.CheckDeleted();

				UInt64[] childs = this.Nodes.Node_BTree_Children(this.FieldsNodeId, true);

				IField[] rslt = new IField[childs.Length];

				for (int i = 0; i < rslt.Length; i++)
				{
					rslt[i] = this.Database.LoadField(childs[i]);
				}

				return rslt;
			}
		}

		/// <summary>
		/// Get a given child
		/// </summary>
		/// <param name="path">Child path</param>
		public IEntry Child(string path)
		{
			lock (this.SyncRoot)
			{
				this.CheckDeleted();
				// A read-only database turns lookup into find-only, so a missing child throws
				// KeyNotFoundException instead of being created.
				return this.Child(path, !this.ReadOnly);
			}
		}

		/// <summary>
		/// Get a given child
		/// </summary>
		/// <param name="path">Child path</param>
		/// <param name="canCreate">If true, create the node</param>
		public IEntry Child(string path, bool canCreate)
		{
			// A null or empty path means the entry itself, and this check comes before
			// CheckDeleted, so it succeeds even on a deleted entry.
			if (string.IsNullOrEmpty(path))
				return this;				// Rendre le noeud local

			lock (this.SyncRoot)
			{
				this.CheckDeleted();

				// Rechercher l'entrée
				Entry rslt = this.Database.LoadEntry(this, path, canCreate);

				// Vérifier si le résultat est bon
				if (rslt == null)
					throw new KeyNotFoundException(path);

				// Rendre le résultat
				return rslt;
			}
		}

		/// <summary>
		/// Get a given child
		/// </summary>
		/// <param name="path">Child path</param>
		/// <param name="child">OUTPUT - if result, the child found at the path</param>
		public bool TryGetChild(string path, out IEntry child)
		{
			// Mirrors Child: an empty path yields this entry and true without checking deletion.
			if (string.IsNullOrEmpty(path)) // LookIn query
			{
				child = this;
				return true;
			}

			lock (this.SyncRoot)
			{
				this.CheckDeleted();

				// Recup l'entree
				child = this.Database.LoadEntry(this, path, false);

				// Rechercher le resultat
				return (child != null);
			}
		}

		/// <summary>
		/// Return true if a given child exist
		/// </summary>
		/// <param name="path">Child path</param>
		public bool ChildExists(string path)
		{
			IEntry test;
			return this.TryGetChild(path, out test);
		}

		/// <summary>
		/// Get the names of the child nodes
		/// </summary>
		public IEnumerable<string> GetChildNames()
		{
			lock (this.SyncRoot)
			{
				this.CheckDeleted();

				UInt64[] childs = this.Nodes.Node_BTree_Children(this.NodeId, true);

				return this.InternalRetriveNodeNames(childs);
			}
		}

		private IEnumerable<string> InternalRetriveNodeNames(UInt64[] childs)
		{
			string[] rslt = new string[childs.Length];

			for (int i = 0; i < rslt.Length; i++)
			{
				rslt[i] = this.Nodes.Node_GetName(childs[i]);
			}

			return rslt;
		}

		/// <summary>
		/// Get the count of childs
		/// </summary>
		public int ChildCount
		{
			get
			{
				lock (this.SyncRoot)
				{
					this.CheckDeleted();

					// The kernel count is unsigned 64-bit; the cast to int wraps silently above
					// int.MaxValue.
					return (int)this.Nodes.Node_BTree_ChildCount(this.NodeId, true);
				}
			}
		}
		#endregion
		#region Entry Properties contenation

		/// <summary>
		/// Get a given property
		/// </summary>
		/// <param name="path">Property path</param>
		public IEntry Property(string path)
		{
			lock (this.SyncRoot)
			{
				this.CheckDeleted();
				return this.Property(path, !this.ReadOnly);
			}
		}

		/// <summary>
		/// Get a given property
		/// </summary>
		/// <param name="path">Property path</param>
		/// <param name="canCreate">If true, create the node</param>
		public IEntry Property(string path, bool canCreate)
		{
			// Properties live in the same path namespace as children, told apart by the separator
			// prefix.
			return this.Child(DSPathParser.DatabasePropertyNameSeparator + path, canCreate);
		}

		/// <summary>
		/// Get a given property
		/// </summary>
		/// <param name="path">Property path</param>
		/// <param name="property">OUTPUT - if result, the property found at the path</param>
		public bool TryGetProperty(string path, out IEntry property)
		{
			return this.TryGetChild(DSPathParser.DatabasePropertyNameSeparator + path, out property);
		}

		/// <summary>
		/// Return true if a given property exist
		/// </summary>
		/// <param name="path">Property path</param>
		public bool PropertyExists(string path)
		{
			IEntry test;
			return this.TryGetProperty(path, out test);
		}

		/// <summary>
		/// Get the names of the properties
		/// </summary>
		public IEnumerable<string> GetPropertyNames()
		{
			lock (this.SyncRoot)
			{
				this.CheckDeleted();

				UInt64 propsroot = this.Nodes.Node_GetAlternativeRoot(this.NodeId, false);

				if (propsroot == 0)
					return new string[0];

				UInt64[] childs = this.Nodes.Node_BTree_Children(propsroot, true);

				return this.InternalRetriveNodeNames(childs);
			}
		}

		/// <summary>
		/// Get the count of properties
		/// </summary>
		public int PropertyCount
		{
			get
			{
				lock (this.SyncRoot)
				{
					this.CheckDeleted();

					UInt64 propsroot = this.Nodes.Node_GetAlternativeRoot(this.NodeId, false);

					if(propsroot == 0)
						return 0;

					return (int)this.Nodes.Node_BTree_ChildCount(propsroot, true);
				}
			}
		}
		#endregion

		#region Indexed Nodes

		/// <summary>
		/// Return the indexed child at a given position
		/// </summary>
		/// <param name="index">Indice of the indexed node to retreive</param>
		public IEntry IndexedNode(int index)
		{
			// Only negative indexes are rejected here; an index past the end is left to the node
			// list lookup.
			if (index < 0) throw new ArgumentOutOfRangeException("index");

			lock (this.SyncRoot)
			{
				this.CheckDeleted();

				return this.Database.LoadEntry(this.Nodes.Node_List_GetIndexed(this.IndexedNodeId, (UInt64)index));
			}
		}

		/// <summary>
		/// Add an indexed node at the end of the index
		/// </summary>
		public IEntry IndexedNodeAdd()
		{
			lock (this.SyncRoot)
			{
				this.CheckDeleted();

				// Inserting at the current count appends; the lock is re-entrant, so the nested
				// lock in IndexedNodeInsert is fine.
				return this.IndexedNodeInsert(this.IndexedNodeCount);
			}
		}

		/// <summary>
		/// Insert an indexed node at a given position
		/// </summary>
		public IEntry IndexedNodeInsert(int index)
		{
			if (index < 0) throw new ArgumentOutOfRangeException("index");

			lock (this.SyncRoot)
			{
				this.CheckDeleted();

				// The node is allocated before insertion, so if the insert or load throws it is
				// disposed in finally to avoid leaking an unlinked node.
				UInt64 node = this.Nodes.Node_Alloc();
				bool success = false;

				try
				{
					this.Nodes.Node_List_Insert(this.IndexedNodeId, node, (UInt64)index);
					success = true;
					return this.Database.LoadEntry(node);
				}
				finally
				{
					if (!success)
					{
						this.Nodes.Node_Dispose(node);
					}

					// Runs on success and on failure alike, so the database state is marked after
					// either outcome.
					this.Database.SafeStateHit();
				}
			}
		}

		/// <summary>
		/// Get the number of indexes nodes
		/// </summary>
		public int IndexedNodeCount
		{
			get
			{
				lock (this.SyncRoot)
				{
					this.CheckDeleted();

					return (int)this.Nodes.Node_List_GetChildCount(this.IndexedNodeId);
				}
			}
		}
		#endregion
		#region Entry Fields contenation

		/// <summary>
		/// Get the component of the current entry
		/// </summary>
		public IField ValueField
		{
			// The value field is the field named by the empty string.
			get { return this[""]; }
		}

		/// <summary>
		/// Get a field of the current entry
		/// </summary>
		public IField this[string name]
		{
			get
			{
				lock (this.SyncRoot)
				{
					this.CheckDeleted();
					return this[name, !this.ReadOnly];
				}
			}
		}

		/// <summary>
		/// Get a field of the current item
		/// </summary>
		public IField this[string name, bool canCreate]
		{
			get
			{
				lock (this.SyncRoot)
				{
					this.CheckDeleted();
					IField rslt = this.Field_SearchAndLoad(name, canCreate);

					if(rslt == null)
						throw new KeyNotFoundException(string.Format("[{0}]", name)); // Throw the exception

					return rslt;
				}
			}
		}

		/// <summary>
		/// Try to get a field on the current object
		/// </summary>
		/// <param name="name">Name of the field</param>
		/// <param name="field">OUTPUT - if result, the description of the field</param>
		public bool TryGetField(string name, out IField field)
		{
			lock (this.SyncRoot)
			{
				this.CheckDeleted();
				field = this.Field_SearchAndLoad(name, false);
				return (field != null);
			}
		}

        /// <summary>
        /// Recherche une valeur et met à jour l'état de la base de données
        /// </summary>
        /// <param name="name"></param>
        /// <param name="canCreate"></param>
        /// <returns></returns>
        private IField Field_SearchAndLoad(string name, bool canCreate)
        {
            // An empty name is allowed without validation because it selects the value field.
            if (!string.IsNullOrEmpty(name))
            {
                DSPathParser.CheckNamePath(name);
            }

            // Effectuer la recherche
            UInt64 index = this.Nodes.Node_BTree_Find(this.FieldsNodeId, name, canCreate);

            // Zero means not found and nothing created, which callers turn into null or
            // KeyNotFoundException.
            if (index != 0)
            {
                try
                {
                    return this.Database.LoadField(index);
                }
                finally
                {
                    this.Database.SafeStateHit();
                }
            }
            else
                return null;
        }

		/// <summary>
		/// Check if a given field exist
		/// </summary>
		/// <param name="name">Name of the field to test</param>
		public bool FieldExists(string name)
		{
			IField test;
			return this.TryGetField(name, out test);
		}

		/// <summary>
		/// Get the named of the fields store in the database
		/// </summary>
		public IEnumerable<string> GetFieldNames()
		{
			lock (this.SyncRoot)
			{
				this.CheckDeleted();

				// Fields are counted and listed with false here, while GetFields passes true; the
				// two may not agree if that flag changes what is included.
				UInt64[] childs = this.Nodes.Node_BTree_Children(this.FieldsNodeId, false);

				return this.InternalRetriveNodeNames(childs);
			}
		}

		/// <summary>
		/// Get the number of fields inside the current node
		/// </summary>
		public int FieldCount
		{
			get
			{
				lock (this.SyncRoot)
				{
					this.CheckDeleted();

					return (int)this.Nodes.Node_BTree_ChildCount(this.FieldsNodeId, false);
				}
			}
		}
		#endregion

		#region Super Utils Function :-)
		public void ClearChildren()
		{
			lock (this.SyncRoot)
			{
				this.CheckDeleted();

				foreach (IEntry child in this.GetChildren())
					child.Delete();
			}
		}

		public void ClearProperties()
		{
			lock (this.SyncRoot)
			{
				this.CheckDeleted();

				foreach (IEntry child in this.GetProperties())
					child.Delete();
			}
		}

		public void ClearFields()
		{
			lock (this.SyncRoot)
			{
				this.CheckDeleted();

				foreach (IField child in this.GetFields())
					child.Delete();
			}
		}

		public void ClearIndexedNodes()
		{
			lock (this.SyncRoot)
			{
				this.CheckDeleted();

				foreach (IEntry child in this.GetIndexedNodes())
					child.Delete();
			}
		}

		/// <summary>
		/// Children, properties, fields and indexed nodes are each collected into an array before
		/// deleting, so the loops do not enumerate a tree they are changing.
		/// </summary>
		public void ClearAll()
		{
			lock (this.SyncRoot)
			{
				this.CheckDeleted();

				// Delete childs
				foreach (IEntry child in this.GetChildren())
					child.Delete();

				// Delete properties
				foreach (IEntry child in this.GetProperties())
					child.Delete();

				// Delete fields
				foreach (IField field in this.GetFields())
					field.Delete();

				// Delete indexed nodes
				foreach (IEntry child in this.GetIndexedNodes())
					child.Delete();
			}
		}
		#endregion

		#region Informations about the database
		/// <summary>
		/// Acces au Database
		/// </summary>
		public IDatabase ParentDatabase
		{
			get { return this.Database; }
		}

		/// <summary>
		/// Get the parent entry of the current node
		/// </summary>
		public IEntry Parent
		{
			get
			{
				lock (this.SyncRoot)
				{
					this.CheckDeleted();

					return this.Database.LoadParentEntry(this);
				}
			}
		}

		/// <summary>
		/// Check if the node is a root node or a child node
		/// </summary>
		private bool IsRootNode
		{
			get
			{
				// Costs a full parent load on each call; Name and its setter both use it.
				return this.Parent == null;
			}
		}

		/// <summary>
		/// Get the name of the current node
		/// </summary>
		public string Name
		{
			get
			{
				lock (this.SyncRoot)
				{
					this.CheckDeleted();

					// Indexed and root entries have no name of their own and always report the
					// empty string.
					if (this.KernelEntry.Handle.Indexed || this.IsRootNode)
						return String.Empty;
					else
						return this.KernelEntry.Handle.Name;
				}
			}
			set
			{
				lock (this.SyncRoot)
				{
					// Manage Access Rights & State Validity
					this.CheckDeleted();

					if(this.KernelEntry.Handle.Indexed)
						throw new InvalidOperationException("Impossible de renommer une clef indexée");

					if (this.IsRootNode)
						throw new InvalidOperationException("Impossible de renommer une clef racine");

					if (string.IsNullOrEmpty(value))
						throw new ArgumentNullException("value");

					DSPathParser.CheckNamePath(value);

					// A rename that differs only in case skips the duplicate check, since the
					// existing name would otherwise count as a clash with itself.
					if (KernelEntry.Handle.Name.Equals(value, StringComparison.OrdinalIgnoreCase))
					{
					}
					else
					{						
						if (this.KernelEntry.Handle.Property.Value)
						{
							if(this.Parent.PropertyExists(value))
								throw new DuplicateKeyNameException("Property: " + value);
						}
						else
						{
							if(this.Parent.ChildExists(value))
								throw new DuplicateKeyNameException("Child: " + value);
						}
					}

					// Lire le Parent
					UInt64 parent = this.Nodes.Node_GetParent(this.NodeId);

					// Delete node from the name tree
					this.Nodes.Node_BTree_Delete(this.NodeId);

					// Effectuer la modification sur le kernel database
					this.Nodes.Node_SetName(this.NodeId, value);

					// Rajouter le noeud dans l'arbre
					this.Nodes.Node_BTree_Add(parent, this.NodeId, value);

					// Mettre l'entrée en cache à jour
					this.KernelEntry.Handle.Name = value;

					// Forcer la sauvegarde sur disque
					this.Database.SafeStateHit();
				}
			}
		}

		/// <summary>
		/// Get the ReadOnly state of the current entry
		/// </summary>
		public bool ReadOnly
		{
			get
			{
				lock (this.SyncRoot)
				{
					this.CheckDeleted();

					return this.Database.ReadOnly;
				}
			}
		}
		#endregion

		#region Special Function :-)

		/// <summary>
		/// Delete the current entry
		/// </summary>
		public void Delete()
		{
			lock (this.SyncRoot)
			{
				this.CheckDeleted();
				this.Database.DeleteEntry(this);
			}
		}

		/// <summary>
		/// Get the deleted state of the Entry
		/// </summary>
		public bool Deleted
		{
			get
			{
				lock (this.SyncRoot)
				{
					return this.KernelEntry.Handle.Deleted;
				}
			}
		}

		/// <summary>
		/// Recherche si un noeud est un enfant d'un autre noeud
		/// </summary>
		/// <param name="testNode">Clef représentant le parent à tester</param>
		public bool IsChildOf(IEntry testNode)
		{
			if (testNode == null)
				throw new ArgumentNullException("testNode");

			lock (this.SyncRoot)
			{
				this.CheckDeleted();

				// Vérifier que les databases coincident
				if (this.ParentDatabase != testNode.ParentDatabase)
					return false;

				// Abiliter par défaut les recherches sur nodes externes
				if (!(testNode is Entry))
				{
					// Effectuer une recherche à l'arrache
					IEntry it = this;

					while (it != null)
					{
						if (it.Equals(testNode))
							return true;

						it = it.Parent;
					}

					return false;
				}

				// Effectuer la recherche dans le cache en passant par la clef de cache de la DB
				// Effectuer donc la recherche dans le cache 
				return this.KernelDatabase.Cached_IsChildOf(
					this.KernelEntry.Item.Item,
					((Entry)testNode).KernelEntry.Item.Item);
			}
		}
		#endregion

		#region Equals Helper
		/// <summary>
		/// Check the given entries agrees
		/// </summary>
		/// <param name="other"></param>
		public bool Equals(IEntry other)
		{
			// Check both are entries
			if (other as Entry == null)
				return false;

			// Cast to a good type
			Entry that = (Entry)other;

			// Check the handles reference the same entry
			return (this.KernelEntry.Handle == that.KernelEntry.Handle);
		}
		#endregion
	}
}
