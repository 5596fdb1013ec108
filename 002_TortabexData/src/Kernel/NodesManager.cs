/*
 * Stores a tree of named nodes on top of a chain allocator. Each node is a chain holding an
 * 88-byte record: parent, name hash, name chain, binary-tree links, first child, alternative root,
 * child count and two blob chain ids. Records are read into and written back from NodesCacheItem
 * objects held in a small cache. A node's named children form an unbalanced binary search tree
 * rooted at its firstChild, ordered first by a 64-bit name hash and then by a case-insensitive
 * name compare; indexed children reuse the same fields as a doubly linked list. Every public
 * operation takes SyncRoot, and the Cache_ helpers and shared buffers depend on it being held.
 * Changes reach the chains only when a dirty cache slot is recycled for another node or when
 * FlushDisk runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Tortabex.Data.Kernel.Caching;
using Tortabex.Data.Common.Exceptions;

namespace Tortabex.Data.Kernel
{
	public class NodesManager
	{
		//All blocks allocations / reallocations are done in multiple of DefaultBlocksAllocationCount

		#region Accessors

		ChainManager _chains = default(ChainManager);
		/// <summary>
		/// Chain allocator that supplies both node records and name chains; Bitmap and Blocks are
		/// reached through it in the constructor.
		/// </summary>
		public ChainManager Chains
		{
			get { return this._chains; }
			private set { this._chains = value; }
		}

		BitmapManager _bitmap = default(BitmapManager);
		public BitmapManager Bitmap
		{
			get { return this._bitmap; }
			private set { this._bitmap = value; }
		}

		BlocksManager _blocks = default(BlocksManager);
		public BlocksManager Blocks
		{
			get { return this._blocks; }
			private set { this._blocks = value; }
		}

		object _syncRoot = default(object);

		/// <summary>
		/// Same object as the BlocksManager's lock, so node operations serialize with anything else
		/// locking that block manager. Monitor locks are re-entrant, which lets the public methods
		/// here call one another while already holding it.
		/// </summary>
		public object SyncRoot { get { return this._syncRoot; } private set { this._syncRoot = value; } }

		#endregion

		#region Properties

		/// <summary>
		/// Every read or write of a node field goes through an item obtained from Cache_GetNode,
		/// never directly against the chain.
		/// </summary>
		NodesCache _nodesCache = default(NodesCache);

		NodesCache NodesCache { 
			get { return this._nodesCache; } 
			set { this._nodesCache = value; } 
		}

		/// <summary>
		/// One 128-byte record image shared by every load and commit; only the first 88 bytes carry
		/// fields. Because it is shared, Cache_LoadNode and Cache_CommitNode must run under
		/// SyncRoot.
		/// </summary>
		byte[] _nodesDataBuffer;

		byte[] NodesDataBuffer
		{
			get { return this._nodesDataBuffer; }
			set { this._nodesDataBuffer = value; }
		}

		/// <summary>
		/// Number of blocks needed to hold one 128-byte node record, fixed in the constructor.
		/// </summary>
		ulong _defaultBlocksAllocationCount;

		private ulong DefaultBlocksAllocationCount
		{
			get { return this._defaultBlocksAllocationCount; }
			set { this._defaultBlocksAllocationCount = value; }
		}

		/// <summary>
		/// Explicit stack reused by the in-order walk in Node_BTree_ChildrenEnumerated, in place of
		/// recursion.
		/// </summary>
		private Stack<ulong> traversalWorkingStack = new Stack<ulong>();

		/// <summary>
		/// Reused result buffer for Node_BTree_Children; it is copied out with ToArray, so callers
		/// never hold a reference to it.
		/// </summary>
		private List<ulong> traversalResultList = new List<ulong>();

		#endregion

		#region Constructor

		#region HashProvider

		MurmurHash2 _hashProvider = default(MurmurHash2);

		MurmurHash2 HashProvider
		{
			get { return this._hashProvider; }
			set { this._hashProvider = value; }
		}

		/// <summary>
		/// Holds the UTF-8 bytes hashed by ComputeHashCode. It is sized to MaxStringSize, so any
		/// string that passes the size check fits.
		/// </summary>
		private byte[] _stringHashBuffer = default(byte[]);

		private byte[] stringHashBuffer
		{
			get { return this._stringHashBuffer; }
			set { this._stringHashBuffer = value; }
		}

		/// <summary>
		/// Taille maximale d'une chaine, valeur en octets
		/// </summary>
		public static int MaxStringSize { get { return 32 * 1024; } }

		#endregion

		public NodesManager(ChainManager chains, ulong rootBlock)
		{
			if (chains == null)
				throw new ArgumentNullException("chains");

			// rootBlock must be non-zero and must not be one of the allocation bitmap's own
			// blocks.
			if (rootBlock == 0 || chains.Bitmap.Bitmap_IsBitmapBlock(rootBlock))
				throw new ArgumentException("rootBlock n'est pas un block valide");

			this.HashProvider = new MurmurHash2();

			this.stringHashBuffer = new byte[MaxStringSize];


			this.Chains = chains;
			this.Bitmap = this.Chains.Bitmap;
			this.Blocks = this.Bitmap.Blocks;
			this.SyncRoot = this.Blocks.SyncRoot;

			this.NodesCache = new NodesCache(16);

			this.NodesDataBuffer = new byte[128];
			Array.Clear(NodesDataBuffer, 0, NodesDataBuffer.Length);

			// Ceiling of 128 / BlockSize. With 64-byte blocks, 128 % 64 == 0 gives 2. With
			// 100-byte blocks, 128 / 100 = 1 plus 1 gives 2. With 256-byte blocks, 128 / 256 = 0
			// plus 1 gives 1.
			this.DefaultBlocksAllocationCount = (ulong)((128 % this.Blocks.BlockSize == 0)
				? 128 / this.Blocks.BlockSize
				: 128 / this.Blocks.BlockSize + 1);
		}

		#endregion

		#region Cache[impl]

		/// <summary>
		/// A node id is the id of the chain holding its record, so the mapping is the identity.
		/// Load, commit and dispose all go through it.
		/// </summary>
		ulong Cache_LoadNodePhysicalChain(ulong nodeId)
		{
			return nodeId;
		}

		/// <summary>
		/// Fonction permettant d'obtenir un élément de mise en cache des noeuds
		/// </summary>
		/// <param name="nodeId"></param>
		/// <returns></returns>
		private NodesCacheItem Cache_GetNode(ulong nodeId, bool lockForUsage = false)
		{
			// Id 0 means "no node" in every link field, so it can never be looked up.
			if (nodeId == 0)
				throw new ArgumentNullException("nodeId");

			NodesCacheItem result = null;
			// On a miss, the returned item is a slot to refill. If it still holds unsaved changes
			// for another node, they are written to that node's chain before nodeId's record
			// overwrites them. lockForUsage is passed on so callers can keep the item flagged
			// while they make further lookups.
			if (!this.NodesCache.Get(nodeId, out result, lockForUsage))
			{
				if(result.valid && result.modified)
					Cache_CommitNode(result);

				Cache_LoadNode(nodeId, result);
				result.valid = true;
			}

			return result;
		}

		/// <summary>
		/// Applique au cache les données stockées sur le disque correspondant à la nodeId
		/// </summary>
		/// <param name="nodeId"></param>
		private void Cache_LoadNode(ulong nodeId, NodesCacheItem cache)
		{
			// key is set before anything else because Cache_CommitNode later uses it to find the
			// chain to write back to.
			cache.key = nodeId;//debug

			ulong physicalChain = this.Cache_LoadNodePhysicalChain(nodeId);
			// Reads the full 128-byte record, then decodes eleven 8-byte fields at offsets 0
			// through 80.
			this.Chains.Chain_Read(physicalChain, this.NodesDataBuffer, 0, this.NodesDataBuffer.Length, 0);


			cache.parent = BitConvertionHelper.ReadUInt64(this.NodesDataBuffer, 0);
			cache.nameHashCode = BitConvertionHelper.ReadUInt64(this.NodesDataBuffer, 8);
			cache.nameChain = BitConvertionHelper.ReadUInt64(this.NodesDataBuffer, 16);
			cache.bTreeParent = BitConvertionHelper.ReadUInt64(this.NodesDataBuffer, 24);
			cache.bTreeRightChild = BitConvertionHelper.ReadUInt64(this.NodesDataBuffer, 32);
			cache.bTreeLeftChild = BitConvertionHelper.ReadUInt64(this.NodesDataBuffer, 40);

			cache.firstChild = BitConvertionHelper.ReadUInt64(this.NodesDataBuffer, 48);
			cache.alternativeRoot = BitConvertionHelper.ReadUInt64(this.NodesDataBuffer, 56);
			cache.childCount = BitConvertionHelper.ReadUInt64(this.NodesDataBuffer, 64);

			cache.internalBlob = BitConvertionHelper.ReadUInt64(this.NodesDataBuffer, 72);
			cache.externalBlob = BitConvertionHelper.ReadUInt64(this.NodesDataBuffer, 80);

			cache.modified = false;
			cache.valid = true;
		}

		private void Cache_CommitNode(NodesCacheItem cache)
		{
			// Clean items are skipped. Fields are encoded at exactly the offsets Cache_LoadNode
			// decodes, so the two lists must change together or records will be misread.
			if (cache.modified)
			{
				BitConvertionHelper.WriteUInt64(this.NodesDataBuffer, 0, cache.parent);
				BitConvertionHelper.WriteUInt64(this.NodesDataBuffer, 8, cache.nameHashCode);
				BitConvertionHelper.WriteUInt64(this.NodesDataBuffer, 16, cache.nameChain);
				BitConvertionHelper.WriteUInt64(this.NodesDataBuffer, 24, cache.bTreeParent);
				BitConvertionHelper.WriteUInt64(this.NodesDataBuffer, 32, cache.bTreeRightChild);
				BitConvertionHelper.WriteUInt64(this.NodesDataBuffer, 40, cache.bTreeLeftChild);

				BitConvertionHelper.WriteUInt64(this.NodesDataBuffer, 48, cache.firstChild);
				BitConvertionHelper.WriteUInt64(this.NodesDataBuffer, 56, cache.alternativeRoot);
				BitConvertionHelper.WriteUInt64(this.NodesDataBuffer, 64, cache.childCount);

				BitConvertionHelper.WriteUInt64(this.NodesDataBuffer, 72, cache.internalBlob);
				BitConvertionHelper.WriteUInt64(this.NodesDataBuffer, 80, cache.externalBlob);


				// The target chain comes from key, which Cache_LoadNode and Node_Alloc set when
				// the slot is filled.
				ulong physicalChain = Cache_LoadNodePhysicalChain(cache.key);
				this.Chains.Chain_Write(physicalChain, this.NodesDataBuffer, 0, this.NodesDataBuffer.Length, 0);

				// Clearing the flag stops the next eviction or FlushDisk from writing the same
				// record again.
				cache.modified = false;
			}
		}

		#region FlushDisk

		/// <summary>
		/// Fonction permettant de persister l'ensemble des valeurs du cache en mémoire sur le disque
		/// </summary>
		public void FlushDisk()
		{
			lock (this.SyncRoot)
			{
				foreach (NodesCacheItem item in this.NodesCache.CacheItems)
				{
					// Invalid items are skipped, which covers disposed nodes whose chains have
					// already been released.
					if (item.valid && item.modified)
						this.Cache_CommitNode(item);
				}
			}
		}

		#endregion

		#endregion

		#region Node de base

		#region Node_Alloc / Node_Dispose


		/// <summary>
		/// Alloue une nouvelle node
		/// </summary>
		/// <returns></returns>
		public ulong Node_Alloc()
		{
			lock (this.SyncRoot)
			{
				// The new node's record lives in a freshly allocated chain big enough for 128
				// bytes, and the node id is that chain's id.
				ulong nodeId = this.Chains.Chain_Alloc(this.DefaultBlocksAllocationCount);

				NodesCacheItem cache = null;
				// A freshly allocated id must not already be cached. A hit would mean a stale
				// entry for a reused id, so it is treated as an integrity failure.
				if (this.NodesCache.Get(nodeId, out cache, false))
				{
					throw new InvalidOperationException("Node_Alloc #1 : Test d'intégrité échoué");
				}

				// The slot handed back on the miss is recycled, so another node's pending changes
				// are saved first.
				if(cache.valid && cache.modified)
					this.Cache_CommitNode(cache);

				cache.valid = true;

				cache.key = nodeId;//debug

				//node vierge
				cache.alternativeRoot = 0;
				cache.bTreeLeftChild = 0;
				cache.bTreeParent = 0;
				cache.bTreeRightChild = 0;
				cache.childCount = 0;
				cache.externalBlob = 0;
				cache.firstChild = 0;
				cache.internalBlob = 0;
				cache.nameChain = 0;
				cache.nameHashCode = 0;
				// Nothing is read from the new chain. The cleared fields reach disk when the slot
				// is later committed.
				cache.modified = true;

				return nodeId;
			}
		}

		/// <summary>
		/// Détruit la node passée en argument, libère la chaine associée
		/// </summary>
		/// <param name="nodeId"></param>
		public void Node_Dispose(ulong nodeId)
		{
			if (nodeId == 0)
				throw new ArgumentNullException("nodeId");

			lock (this.SyncRoot)
			{
				// The type is read first because only a normal node's nameChain can be a real
				// chain. Alternative roots store ulong.MaxValue there and indexed nodes store 0,
				// and neither is a chain to release.
				NodeType type = this.Node_GetType(nodeId);
				NodesCacheItem cache = this.Cache_GetNode(nodeId);

				if (type == NodeType.NormalNode)
				{
					if (cache.nameChain != 0)
						this.Chains.Chain_Release(cache.nameChain);
				}

				//libérer la chaine correspondante à la donnée nodeid
				this.Chains.Chain_Release(this.Cache_LoadNodePhysicalChain(nodeId));

				// Links held by other nodes are left as they are. The slot is invalidated without
				// a commit, so neither a later eviction nor FlushDisk writes into the released
				// chain.
				cache.key = 0;//debug
				cache.valid = false;
				cache.modified = false;
			}
		}

		#endregion

		#region Name : Get/Set/Hash/Compare

		/// <summary>
		/// Affecte le nom de la variable
		/// </summary>
		/// <param name="nodeId"></param>
		/// <param name="name"></param>
		public void Node_SetName(ulong nodeId, string name)
		{
			lock (this.SyncRoot)
			{
				// The name chain gets one block on first use and is reused afterwards. The hash is
				// recomputed, but the node is not repositioned in any parent tree by this call.
				NodesCacheItem cache = Cache_GetNode(nodeId);

				if (cache.nameChain == 0)
				{
					cache.nameChain = this.Chains.Chain_Alloc(1);
				}

				cache.nameHashCode = this.ComputeHashCode(name);

				this.Chains.Utils_Chain_WriteString(cache.nameChain, 0, name, true);

				cache.modified = true;
			}
		}

		/// <summary>
		/// Permet d'obtenir le hashcode du nom d'une node
		/// </summary>
		/// <param name="nodeId"></param>
		/// <returns></returns>
		public ulong Node_GetNameHash(ulong nodeId)
		{
			lock (this.SyncRoot)
			{
				// Only the cached record is needed; the name chain is not read.
				return Cache_GetNode(nodeId).nameHashCode;
			}
		}

		#region Get_Name

		/// <summary>
		/// Obtient le nom de la node demandée
		/// </summary>
		/// <param name="nodeId"></param>
		/// <returns></returns>
		public string Node_GetName(ulong nodeId)
		{
			lock(this.SyncRoot)
			{
				NodesCacheItem cache = Cache_GetNode(nodeId);
				return this.Node_GetName_FromCacheItem(cache);
			}
		}

		/// <summary>
		/// Obtient le nom de la node demandée, 
		/// à partir d'un NodesCacheItem, non synchro
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		private string Node_GetName_FromCacheItem(NodesCacheItem data)
		{
			// Not synchronized itself; callers already hold SyncRoot. A node that was never named
			// has nameChain 0 and reads as the empty string.
			if (data.nameChain == 0)
				return string.Empty;

			return Chains.Utils_Chain_ReadString(data.nameChain, 0);
		}

		#endregion

		#region Compare_Name

		/// <summary>
		/// Permet de savoir quelle est la plus grande node, comparaison insensible à la casse
		/// </summary>
		/// <param name="nodeIdA"></param>
		/// <param name="nodeIdB"></param>
		/// <returns></returns>
		public int Node_NameCompareTo(ulong nodeIdA, ulong nodeIdB)
		{
			lock(this.SyncRoot)
			{
				// Both items are flagged with lockForUsage, because cacheA is still needed after
				// the lookup of nodeIdB. Each flag is cleared in its own finally, even if the
				// compare throws.
				NodesCacheItem cacheA = Cache_GetNode(nodeIdA, true);
				try
				{
					NodesCacheItem cacheB = this.Cache_GetNode(nodeIdB, true);
					try
					{
						// Ordering is by hash first, matching the tree order of Node_BTree_Find
						// and Node_BTree_Add rather than alphabetical order. Names with different
						// hashes compare by hash alone; only equal hashes fall through to the
						// case-insensitive string compare.
						if (cacheA.nameHashCode < cacheB.nameHashCode)
							return -1;

						if (cacheA.nameHashCode > cacheB.nameHashCode)
							return 1;

						return SafeStringCompare(this.Node_GetName_FromCacheItem(cacheA), this.Node_GetName_FromCacheItem(cacheB));

					}finally
					{
						cacheB.lockUsage = false;
					}
				}finally
				{
					cacheA.lockUsage = false;
				}
			}
		}

		#endregion

		#region ComputeHashCode


		/// <summary>
		/// Fonction permettant d'obtenir le hashcode d'une chaine
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		public ulong ComputeHashCode(string data)
		{
			// Null and empty strings hash to 0. That is also the hash of a freshly allocated,
			// unnamed node, so searching for the empty name matches such nodes.
			if (string.IsNullOrEmpty(data))
				return 0;

			// The lock guards the shared stringHashBuffer.
			lock (this.SyncRoot)
			{
				// Lowercasing makes the hash case-insensitive, so "Abc" and "ABC" get the same key
				// and then compare equal under the ignore-case compare.
				data = data.ToLowerInvariant();

				//Calcul du hashcode approché
				int stringLength = data.Length;

				// GetMaxByteCount is a worst-case bound. The exact, slower GetByteCount runs only
				// when that bound exceeds the 32768-byte buffer, and the call throws only if the
				// real size does too.
				int maxResultSize = Encoding.UTF8.GetMaxByteCount(stringLength);

				if (maxResultSize > MaxStringSize)
				{
					//On regarde si vraiment la chaine est trop grande, ou bien si MaxStringSize n'est pas adapté
					if (Encoding.UTF8.GetByteCount(data) > MaxStringSize)
						throw new ArgumentException(string.Format("La chaine ne peut pas avoir une taille qui occupe plus de {0} octets", MaxStringSize));
				}

				int length = Encoding.UTF8.GetBytes(data, 0, stringLength, this.stringHashBuffer, 0);
				uint partialHashcode = this.HashProvider.Hash(this.stringHashBuffer, (uint)length, length);


				// The high 32 bits hold the Murmur hash and the low 32 bits the UTF-8 byte length.
				// "abc" encodes to 3 bytes, so the result is (hash << 32) | 3. Names of different
				// byte lengths therefore never share a hash.
				return (((ulong)partialHashcode) << 32) | (uint)length;
			}
		}

		/// <summary>
		/// Returns exactly -1, 0 or +1, matching the case labels of the switch statements in Find
		/// and Add.
		/// </summary>
		private static int ULongCompare(ulong a, ulong b)
		{
			if (a < b)
				return -1;
			else if (a > b)
				return +1;
			else //if (a == b)
				return 0;
		}

		/// <summary>
		/// String.Compare may return any negative or positive value, so the result is clamped to
		/// -1, 0 or +1 for those same switches. The ignore-case flag makes names that differ only
		/// in case equal keys.
		/// </summary>
		private static int SafeStringCompare(string a, string b)
		{
			int result = String.Compare(a, b, true);
			if (result < 0)
				return -1;
			else if (result > 0)
				return +1;
			else
				return 0;
		}

		#endregion 

		#endregion

		#region Injection de données dans les noeuds : dataChain / blobChain


		/// <summary>
		/// internalBlob is exposed as the data chain. This class only stores the id; it never
		/// allocates or reads that chain.
		/// </summary>
		public ulong Node_GetDataChain(ulong nodeId)
		{
			lock (this.SyncRoot)
			{
				NodesCacheItem cache = this.Cache_GetNode(nodeId);
				return cache.internalBlob;
			}
		}

		/// <summary>
		/// Replacing the id does not release the previously stored chain.
		/// </summary>
		public void Node_SetDataChain(ulong nodeId, ulong value)
		{
			lock (this.SyncRoot)
			{
				NodesCacheItem cache = this.Cache_GetNode(nodeId);

				cache.internalBlob = value;
				cache.modified = true;
			}
		}

		/// <summary>
		/// externalBlob is exposed as the blob chain and is stored and returned as a plain chain
		/// id.
		/// </summary>
		public ulong Node_GetBlobChain(ulong nodeId)
		{
			lock(this.SyncRoot)
			{
				NodesCacheItem cache = this.Cache_GetNode(nodeId);
				return cache.externalBlob;
			}
		}

		/// <summary>
		/// As with the data chain, the previous id is simply overwritten.
		/// </summary>
		public void Node_SetBlobChain(ulong nodeId, ulong value)
		{
			lock(this.SyncRoot)
			{
				NodesCacheItem cache = this.Cache_GetNode(nodeId);

				cache.externalBlob = value;
				cache.modified = true;
			}
		}

		#endregion

		#region Parent

		/// <summary>
		/// This is the owning node, not the binary-tree parent, which is kept separately in
		/// bTreeParent.
		/// </summary>
		public ulong Node_GetParent(ulong nodeId)
		{
			lock (this.SyncRoot)
			{
				NodesCacheItem cache = this.Cache_GetNode(nodeId);

				return cache.parent;
			}
		}

		/// <summary>
		/// Renvoit true si la node a pour la node parentId comme parent
		/// </summary>
		/// <param name="nodeId"></param>
		/// <param name="parentId"></param>
		/// <returns></returns>
		[Obsolete("Utiliser un cache pour maintenir en mémoire l'ensemble des parents, et faire le test")]
		public bool Node_IsChildOf(ulong nodeId, ulong parentId)
		{
			lock (SyncRoot)
			{
				// Walks up parent links starting with nodeId itself, so a node counts as its own
				// child. The walk stops at a node whose parent is 0, and each step is one cache
				// lookup, so cost grows with depth.
				while (nodeId != 0)
				{
					if (nodeId == parentId)
						return true;

					nodeId = this.Node_GetParent(nodeId);
				}

				return false;
			}
		}

		#endregion

		#region NodeType

		public NodeType Node_GetType(ulong nodeId)
		{
			lock (this.SyncRoot)
			{
				NodesCacheItem cache = this.Cache_GetNode(nodeId);

				// The type is encoded in the name fields, with a nameHashCode of ulong.MaxValue as
				// the marker. Then nameChain ulong.MaxValue means an alternative root (set by
				// Node_GetAlternativeRoot) and nameChain 0 means an indexed node (set by
				// Node_List_Insert). Every other combination is a normal node.
				if (cache.nameHashCode == ulong.MaxValue)
				{
					if (cache.nameChain == ulong.MaxValue)
						return NodeType.AlternativeRoot;

					if (cache.nameChain == 0)
						return NodeType.IndexedNode;

					return NodeType.NormalNode;
				}

				return NodeType.NormalNode;
			}
		}
		#endregion

		#region Racine alternative

		/// <summary>
		/// Obtient la racine alternative correspondant à la node passée en argument
		/// renvoit 0 si la node n'a pas de racine alternative
		/// Si createIfNotExists est à true, alors la racine alternative est créée
		/// </summary>
		/// <param name="nodeId"></param>
		public ulong Node_GetAlternativeRoot(ulong nodeId, bool createIfNotExists = false)
		{
			lock (this.SyncRoot)
			{
				NodesCacheItem cache = this.Cache_GetNode(nodeId);

				// The alternative root is a separate node reached only through the alternativeRoot
				// field. It is not added to this node's firstChild tree or counted in childCount.
				if (cache.alternativeRoot == 0 && createIfNotExists)
				{
					// cache stays in use across Node_Alloc and a second lookup, both of which can
					// recycle cache slots, so it is flagged until the finally.
					cache.lockUsage = true;
					try
					{
						cache.alternativeRoot = this.Node_Alloc();
						cache.modified = true;

						NodesCacheItem alternativeRootCache = this.Cache_GetNode(cache.alternativeRoot);
						// parent points back to the owning node; the two ulong.MaxValue markers
						// below are what Node_GetType reads as an alternative root.
						alternativeRootCache.parent = nodeId;

						//node de type racine alternative
						alternativeRootCache.nameChain = ulong.MaxValue;
						alternativeRootCache.nameHashCode = ulong.MaxValue;
						alternativeRootCache.modified = true;

						//Toutes les autres valeurs sont initialisées à 0 par défaut

						return cache.alternativeRoot;
					}
					finally
					{
						cache.lockUsage = false;
					}
				}
				else
				{
					return cache.alternativeRoot;
				}
			}
		}

		#endregion


		#endregion

		#region Operations sur arbre binaire

		#region Node_BTree_Find / Node_BTree_ChildCount

		/// <summary>
		/// Récupère le nombre d'éléments enfants dans l'arbre, en tenant compte ou non des noeuds qui n'ont pas de noms (racines alternatives / noeuds indexés)
		/// </summary>
		/// <param name="nodeId"></param>
		/// <param name="ignoreEmptyNameNode"></param>
		public ulong Node_BTree_ChildCount(ulong nodeId, bool ignoreEmptyNameNode)
		{
			lock (this.SyncRoot)
			{
				// childCount counts every tree or list child.
				ulong count = this.Cache_GetNode(nodeId).childCount;

				if (ignoreEmptyNameNode)
				{
					// A search for the empty name (hash 0) finds a child that was never named;
					// when one exists, it is left out of the count.
					if (Node_BTree_Find(nodeId, "", false) != 0)
						count--;
				}

				return count;
			}
		}

		/// <summary>
		/// Trouve l'élément enfant à l'endroit ou est normalement la node, dans l'arborescence du parent parentId.
		/// Insensible à la casse.
		/// Si l'élement par défaut n'est pas présent, le retour est 0
		/// </summary>
		/// <param name="parentId"></param>
		/// <param name="name"></param>
		public ulong Node_BTree_Find(ulong parentId, string name, bool canCreate)
		{
			// Descends the parent's tree by (hash, case-insensitive name): right when the sought
			// key is larger, left when it is smaller. Without canCreate, reaching an empty slot
			// returns 0. With canCreate, a new node is linked into that empty slot, and the loop
			// continues into it; since the new node has the same hash and name, the next pass
			// returns it.
			if (parentId == 0)
				throw new ArgumentNullException("parentId");

			lock (this.SyncRoot)
			{
				ulong nameHash = this.ComputeHashCode(name);


				// parentData is held across allocations and lookups that recycle slots, so it is
				// flagged until the outer finally.
				NodesCacheItem parentData = this.Cache_GetNode(parentId, true);
				try
				{

					ulong found = parentData.firstChild;

					NodesCacheItem current = null;

					// Empty tree: the new node becomes the root, with bTreeParent 0.
					if (found == 0 && canCreate)
					{
						found = this.Node_Alloc();
						current = this.Cache_GetNode(found);

						current.parent = parentId;
						current.bTreeParent = 0;
						current.modified = true;

						this.Node_SetName(found, name);

						parentData.firstChild = found;//sera libéré dans le finally
						parentData.childCount++;
						parentData.modified = true;

					}

					while (found != 0)
					{
						current = this.Cache_GetNode(found);

						int hashResult = ULongCompare(nameHash, current.nameHashCode);

						switch (hashResult)
						{
							case 1:
								// Each empty-slot branch below does the same work: it flags
								// current, allocates, links the new node under current with
								// current as its tree parent, names it, and counts it on the
								// owning parent.
								found = current.bTreeRightChild;

								if (found == 0 && canCreate)
								{
									current.lockUsage = true;
									try
									{
										found = this.Node_Alloc();

										current.bTreeRightChild = found;
										current.modified = true;

										NodesCacheItem foundData = this.Cache_GetNode(found);
										foundData.parent = parentId;
										foundData.bTreeParent = current.key;
										foundData.modified = true;

										this.Node_SetName(found, name);

										parentData.childCount++;
										parentData.modified = true;
									}
									finally
									{
										current.lockUsage = false;
									}
								}
								break;
							case -1:
								found = current.bTreeLeftChild;

								if (found == 0 && canCreate)
								{
									current.lockUsage = true;
									try
									{
										found = this.Node_Alloc();

										current.bTreeLeftChild = found;
										current.modified = true;

										NodesCacheItem foundData = this.Cache_GetNode(found);
										foundData.parent = parentId;
										foundData.bTreeParent = current.key;
										foundData.modified = true;

										this.Node_SetName(found, name);

										parentData.childCount++;
										parentData.modified = true;
									}
									finally
									{
										current.lockUsage = false;
									}
								}
								break;
							case 0:
								// Different names can share a hash; the ignore-case compare
								// separates them using the same left/right rule.
								string tempName = this.Node_GetName_FromCacheItem(current);
								hashResult = SafeStringCompare(name, tempName);

								switch (hashResult)
								{
									case 1:
										found = current.bTreeRightChild;

										if (found == 0 && canCreate)
										{
											current.lockUsage = true;
											try
											{
												found = this.Node_Alloc();

												current.bTreeRightChild = found;
												current.modified = true;

												NodesCacheItem foundData = this.Cache_GetNode(found);
												foundData.parent = parentId;
												foundData.bTreeParent = current.key;
												foundData.modified = true;

												this.Node_SetName(found, name);

												parentData.childCount++;
												parentData.modified = true;
											}
											finally
											{
												current.lockUsage = false;
											}
										}
										break;
									case -1:
										found = current.bTreeLeftChild;

										if (found == 0 && canCreate)
										{

											current.lockUsage = true;
											try
											{
												found = this.Node_Alloc();

												current.bTreeLeftChild = found;
												current.modified = true;

												NodesCacheItem foundData = this.Cache_GetNode(found);
												foundData.parent = parentId;
												foundData.bTreeParent = current.key;
												foundData.modified = true;

												this.Node_SetName(found, name);

												parentData.childCount++;
												parentData.modified = true;
											}
											finally
											{
												current.lockUsage = false;
											}
										}

										break;
									case 0:
										// Equal hash and equal name: this is the node sought,
										// including one created on an earlier pass.
										return found;
									default:
										throw new InvalidOperationException("Node_BTree_Find #1");
								}
								break;

							default:
								throw new InvalidOperationException("Node_BTree_Find #2");
						}




					}// while

				}

				finally
				{
					parentData.lockUsage = false;
				}

				return 0;
			}
		}



		#endregion

		#region Node_BTree_Children


		private IEnumerable<ulong> Node_BTree_ChildrenEnumerated(ulong parentId)
		{
			// Iterative in-order walk: push the left spine, pop and yield, then continue from the
			// popped node's right child. Keys come out in ascending (hash, name) order. The
			// iterator is lazy and shares traversalWorkingStack, so it relies on the caller
			// holding SyncRoot until it is fully drained.
			NodesCacheItem parent = this.Cache_GetNode(parentId);


			ulong current = parent.firstChild;
			if (current != 0)
			{

				this.traversalWorkingStack.Clear();

				bool terminateNextPass = false;
				while (!terminateNextPass)
				{
					while (current != 0)
					{
						this.traversalWorkingStack.Push(current);
						current = Cache_GetNode(current).bTreeLeftChild;
					}

					if (this.traversalWorkingStack.Count > 0)
					{
						current = this.traversalWorkingStack.Pop();
						yield return current;
						current = Cache_GetNode(current).bTreeRightChild;
					}
					else
					{
						terminateNextPass = true;
					}
				}
			}
		}

		/// <summary>
		/// Obtient un tableau des enfants, non modifiable
		/// </summary>
		/// <param name="parentId"></param>
		public ulong[] Node_BTree_Children(ulong parentId, bool mustHaveNonEmptyName)
		{
			lock (this.SyncRoot)
			{
				traversalResultList.Clear();


				foreach (ulong nodeId in this.Node_BTree_ChildrenEnumerated(parentId))
				{
					// The filter drops children with hash 0, that is, unnamed ones. Indexed nodes
					// carry hash ulong.MaxValue and always pass.
					if (!mustHaveNonEmptyName || this.Node_GetNameHash(nodeId) != 0)
						traversalResultList.Add(nodeId);
				}

				return traversalResultList.ToArray();
			}
		}


		#endregion

		#region Node_BTree_Add / Node_BTree_Remove


		/// <summary>
		/// Links an existing node into the parent's tree using the same descent as Node_BTree_Find,
		/// then resets the node's tree links so it enters as a leaf. No rebalancing is done, so
		/// depth depends on insertion order and hash spread. A null childNodeName means the stored
		/// name is used.
		/// </summary>
		public void Node_BTree_Add(ulong parentId, ulong childNodeId, string childNodeName = null)
		{
			lock (this.SyncRoot)
			{
				if (childNodeName == null)
					childNodeName = this.Node_GetName(childNodeId);

				ulong nameHash = this.ComputeHashCode(childNodeName);

				// data is flagged because it is still updated after lookups of the nodes along the
				// descent.
				NodesCacheItem data = this.Cache_GetNode(parentId, true);
				try
				{
					// Empty tree: the child becomes the root.
					if (data.firstChild == 0)//Premier élement
					{
						data.firstChild = childNodeId;
						data.childCount++;

						data.modified = true;

						NodesCacheItem childData = this.Cache_GetNode(childNodeId);
						childData.parent = parentId;

						childData.bTreeLeftChild = 0;
						childData.bTreeParent = 0;
						childData.bTreeRightChild = 0;

						childData.modified = true;
					}
					else
					{
						ulong current = data.firstChild;
						NodesCacheItem currentData = null;
						bool found = false;

						while (!found)
						{
							currentData = this.Cache_GetNode(current);

							// Each branch either attaches the child to an empty slot and sets
							// found, or steps down one level and loops.
							int hashResult = ULongCompare(nameHash, currentData.nameHashCode);

							switch (hashResult)
							{
								case 1:
									if (currentData.bTreeRightChild == 0)
									{
										data.childCount++;
										data.modified = true;

										currentData.bTreeRightChild = childNodeId;
										currentData.modified = true;

										NodesCacheItem childData = this.Cache_GetNode(childNodeId);
										childData.parent = parentId;

										childData.bTreeLeftChild = 0;
										childData.bTreeParent = current;
										childData.bTreeRightChild = 0;

										childData.modified = true;

										found = true;
									}
									else
									{
										current = currentData.bTreeRightChild;
									}

									break;
								case -1:
									if (currentData.bTreeLeftChild == 0)
									{
										data.childCount++;
										data.modified = true;

										currentData.bTreeLeftChild = childNodeId;
										currentData.modified = true;

										NodesCacheItem childData = this.Cache_GetNode(childNodeId);
										childData.parent = parentId;

										childData.bTreeLeftChild = 0;
										childData.bTreeParent = current;
										childData.bTreeRightChild = 0;

										childData.modified = true;

										found = true;
									}
									else
									{
										current = currentData.bTreeLeftChild;
									}
									break;
								case 0:
									hashResult = SafeStringCompare(childNodeName, this.Node_GetName_FromCacheItem(currentData));

									switch (hashResult)
									{
										case 1:
											if (currentData.bTreeRightChild == 0)
											{
												data.childCount++;
												data.modified = true;

												currentData.bTreeRightChild = childNodeId;
												currentData.modified = true;

												NodesCacheItem childData = this.Cache_GetNode(childNodeId);
												childData.parent = parentId;

												childData.bTreeLeftChild = 0;
												childData.bTreeParent = current;
												childData.bTreeRightChild = 0;

												childData.modified = true;

												found = true;
											}
											else
											{
												current = currentData.bTreeRightChild;
											}

											break;
										case -1:
											if (currentData.bTreeLeftChild == 0)
											{
												data.childCount++;
												data.modified = true;

												currentData.bTreeLeftChild = childNodeId;
												currentData.modified = true;

												NodesCacheItem childData = this.Cache_GetNode(childNodeId);
												childData.parent = parentId;

												childData.bTreeLeftChild = 0;
												childData.bTreeParent = current;
												childData.bTreeRightChild = 0;

												childData.modified = true;

												found = true;
											}
											else
											{
												current = currentData.bTreeLeftChild;
											}
											break;
										case 0:
											// An equal hash and equal name already present is
											// rejected before any link has changed.
											throw new DuplicateKeyNameException(childNodeName);
										default:
											throw new InvalidOperationException("Node_BTree_Add #1");
									}
									break;
								default:
									throw new InvalidOperationException("Node_BTree_Add #2");
							}

						}

					}
				}
				finally
				{
					data.lockUsage = false;
				}
			}
		}

		/// <summary>
		/// Unlinks a node from its parent's binary tree and decrements the owning parent's
		/// childCount. The node's own record and link fields are left as they were, and the node is
		/// not disposed. The three cases are a leaf, a node with a single child spliced into its
		/// place, and a node with two children replaced by its in-order successor.
		/// </summary>
		public void Node_BTree_Delete(ulong nodeId)
		{
			lock (this.SyncRoot)
			{
				NodesCacheItem current = this.Cache_GetNode(nodeId);

				// parent is the owning node; without one, there is no tree to unlink from.
				if (current.parent == 0)
					throw new InvalidOperationException("Node_BTree_Delete #1 : La node n'a pas de parent");

				if (current.bTreeLeftChild == 0 && current.bTreeRightChild == 0)
				{
					//N'a pas de fils gauche ni droit

					if (current.bTreeParent == 0)
					{
						// A leaf with no tree parent is the root of a one-node tree, so the count
						// must fall from exactly 1 to 0.
						NodesCacheItem parent = this.Cache_GetNode(current.parent);
						parent.firstChild = 0;

						if(parent.childCount != 1)
							throw new InvalidOperationException("Node_BTree_Delete #2 : vérification d'intégrité, échec");

						parent.childCount = 0;

						parent.modified = true;
					}
					else
					{
						NodesCacheItem parentNode = this.Cache_GetNode(current.bTreeParent);

						// The side is found by comparing the stored child ids, since the record
						// keeps no left/right flag.
						if (parentNode.bTreeLeftChild == nodeId)
							parentNode.bTreeLeftChild = 0;
						else
							parentNode.bTreeRightChild = 0;
						parentNode.modified = true;

						// childCount lives on the owning node, reached through the tree parent's
						// parent field.
						NodesCacheItem parent = this.Cache_GetNode(parentNode.parent);

						parent.childCount--;
						parent.modified = true;
					}
				}
				else if (current.bTreeRightChild == 0 || current.bTreeLeftChild == 0)
				{
					//N'a qu'un seul fils

					ulong childNode = current.bTreeRightChild == 0 ? current.bTreeLeftChild : current.bTreeRightChild;
					// Single child: that child takes this node's place under its tree parent, or
					// becomes firstChild if this node was the root.
					ulong parentNodeId = current.bTreeParent;

					if (parentNodeId == 0)
					{
						NodesCacheItem parent = this.Cache_GetNode(current.parent);

						parent.firstChild = childNode;
						parent.childCount--;
						parent.modified = true;

						NodesCacheItem newCurrent = this.Cache_GetNode(childNode);
						newCurrent.bTreeParent = 0;
						newCurrent.modified = true;
					}
					else
					{
						NodesCacheItem parentNode = this.Cache_GetNode(parentNodeId);

						if (parentNode.bTreeLeftChild == nodeId)
							parentNode.bTreeLeftChild = childNode;
						else
							parentNode.bTreeRightChild = childNode;

						parentNode.modified = true;

						NodesCacheItem parent = this.Cache_GetNode(parentNode.parent);

						parent.childCount--;
						parent.modified = true;

						NodesCacheItem newCurrent = this.Cache_GetNode(childNode);
						newCurrent.bTreeParent = parentNodeId;
						newCurrent.modified = true;
					}
				}
				else
				{
					ulong left = current.bTreeLeftChild;
					ulong right = current.bTreeRightChild;
					ulong parentNodeId = current.bTreeParent;
					ulong parentId = current.parent;

					// The owning parent is flagged because it is used after the recursive delete
					// and the further lookups below.
					NodesCacheItem parent = this.Cache_GetNode(parentId, true);

					try
					{

						//search for replacement

						ulong replacementNode = right;
						// The successor is the leftmost node of the right subtree. It has no left
						// child, so the recursive delete below takes the leaf or single-child path
						// and never recurses again.
						NodesCacheItem temp = this.Cache_GetNode(replacementNode);

						while (temp.bTreeLeftChild != 0)
						{
							replacementNode = temp.bTreeLeftChild;
							temp = this.Cache_GetNode(replacementNode);
						}


						temp.lockUsage = true;
						try
						{
							// The successor is detached first, then takes nodeId's place with
							// nodeId's tree parent and subtrees.
							this.Node_BTree_Delete(replacementNode);

							temp.bTreeParent = parentNodeId;

							if (parentNodeId == 0)
							{
								parent.firstChild = replacementNode;
							}
							else
							{
								NodesCacheItem parentNode = this.Cache_GetNode(parentNodeId);
								if (parentNode.bTreeLeftChild == nodeId)
									parentNode.bTreeLeftChild = replacementNode;
								else
									parentNode.bTreeRightChild = replacementNode;

								parentNode.modified = true;

							}

							// Cancels the decrement made by the recursive delete. The decrement at
							// the end counts the removal of nodeId, so the net change is -1, as in
							// the other two cases.
							parent.childCount++;

							// When the replacement is the right child itself, its own link must
							// not point back to itself, so that slot keeps the replacement's own
							// right subtree; the same test on the left side keeps the rule symmetric.
							temp.bTreeLeftChild = left == replacementNode ? 0 : left;
							temp.bTreeRightChild = right == replacementNode ? temp.bTreeRightChild : right;
							temp.modified = true;

							// Both subtrees now hang from the successor, so their bTreeParent
							// links are repointed to it.
							if (temp.bTreeLeftChild != 0)
							{
								NodesCacheItem leftNode = this.Cache_GetNode(temp.bTreeLeftChild);
								leftNode.bTreeParent = replacementNode;
								leftNode.modified = true;
							}

							if (temp.bTreeRightChild != 0)
							{
								NodesCacheItem rigthNode = this.Cache_GetNode(temp.bTreeRightChild);
								rigthNode.bTreeParent = replacementNode;
								rigthNode.modified = true;
							}
						}
						finally
						{
							temp.lockUsage = false;
						}

						parent.childCount--;
						parent.modified = true;
					}
					finally
					{
						parent.lockUsage = false;
					}
				}
			}
		}

		#endregion

		#endregion

		#region Opérations sur noeuds de type liste, le noeud référencé doit être de type NormalNode

		#region GetChildCount / Indexed_Get

		/// <summary>
		/// List and tree children share childCount; no unnamed child is subtracted here.
		/// </summary>
		public ulong Node_List_GetChildCount(ulong parentId)
		{
			return this.Node_BTree_ChildCount(parentId, false);
		}

		#endregion

		#region Add / Insert

		public void Node_List_Add(ulong parentId, ulong childNodeId)
		{
			lock (this.SyncRoot)
			{
				// Appending means inserting at index childCount. Both calls run under one lock
				// hold, so the count cannot change in between.
				this.Node_List_Insert(parentId, childNodeId, this.Node_List_GetChildCount(parentId));
			}
		}

		public void Node_List_Insert(ulong parentId, ulong childNodeId, ulong index)
		{
			lock (this.SyncRoot)
			{
				// Indexed children form a doubly linked list in the tree fields: firstChild is the
				// head, bTreeRightChild the next node, bTreeParent the previous node, with 0 at
				// both ends. Each inserted node is marked indexed with nameHashCode ulong.MaxValue
				// and nameChain 0. Valid indexes run from 0 to childCount.
				NodesCacheItem parent = this.Cache_GetNode(parentId, true);
				try
				{
					// Index 0 also covers the empty list, where oldFirstBackup is 0 and no back
					// link is set.
					if (index == 0)
					{
						ulong oldFirstBackup = parent.firstChild;

						NodesCacheItem child = this.Cache_GetNode(childNodeId);
						child.bTreeParent = 0;
						child.bTreeRightChild = oldFirstBackup;
						child.parent = parentId;
						child.nameHashCode = ulong.MaxValue;
						child.nameChain = 0;
						child.modified = true;

						parent.firstChild = childNodeId;

						if (oldFirstBackup != 0)
						{
							NodesCacheItem oldFirstChild = this.Cache_GetNode(oldFirstBackup);
							oldFirstChild.bTreeParent = childNodeId;
							oldFirstChild.modified = true;
						}
					}
					else
					{
						// An index equal to childCount appends; anything larger throws.
						if (index > parent.childCount)
							throw new ArgumentOutOfRangeException("index >= parentData.childCount");

						if (index == parent.childCount)//add at the end
						{
							// Walks from the head to the node whose next link is 0 and links the
							// child after it. Index 0 took the other branch, so the list is
							// non-empty here when childCount matches the links.
							ulong currentId = parent.firstChild;
							NodesCacheItem current = this.Cache_GetNode(currentId);

							while (current.bTreeRightChild != 0)
							{
								currentId = current.bTreeRightChild;
								current = this.Cache_GetNode(currentId);
							}

							current.bTreeRightChild = childNodeId;
							current.modified = true;

							NodesCacheItem child = this.Cache_GetNode(childNodeId);
							child.bTreeParent = currentId;
							child.bTreeRightChild = 0;
							child.parent = parentId;
							child.nameHashCode = ulong.MaxValue;
							child.nameChain = 0;
							child.modified = true;
						}
						else
						{
							// Walks index steps to the node now at that position and places the
							// child just before it. For A, B, C and index 1, the walk stops at B;
							// A's next and B's previous become the child, giving A, child, B, C.
							// Since index is at least 1, B always has a previous node.
							ulong currentId = parent.firstChild;
							NodesCacheItem current = this.Cache_GetNode(currentId);
							while (index != 0)
							{
								currentId = current.bTreeRightChild;
								current = this.Cache_GetNode(currentId);

								index--;
							}

							ulong oldCurrentParentId = current.bTreeParent;

							current.bTreeParent = childNodeId;
							current.modified = true;

							NodesCacheItem oldCurrentParent = this.Cache_GetNode(oldCurrentParentId);
							oldCurrentParent.bTreeRightChild = childNodeId;
							oldCurrentParent.modified = true;

							NodesCacheItem child = this.Cache_GetNode(childNodeId);
							child.bTreeParent = oldCurrentParentId;
							child.bTreeRightChild = currentId;
							child.parent = parentId;
							child.nameHashCode = ulong.MaxValue;
							child.nameChain = 0;
							child.modified = true;

						}
					}

					// One increment covers all three insert paths.
					parent.childCount++;
					parent.modified = true;
				}
				finally
				{
					parent.lockUsage = false;
				}
			}
		}


		#endregion

		#region Delete


		public void Node_List_Delete(ulong nodeId)
		{
			lock (this.SyncRoot)
			{
				// Joins the node's previous and next neighbours; the node's own link fields and
				// record are left untouched.
				NodesCacheItem node = this.Cache_GetNode(nodeId);

				ulong previousChild = node.bTreeParent;
				ulong nextChild = node.bTreeRightChild;

				NodesCacheItem parent = this.Cache_GetNode(node.parent, true);

				try
				{
					// No previous node means it was the head, so its next node becomes firstChild.
					if (previousChild == 0)
					{
						parent.firstChild = nextChild;
						parent.modified = true;

						if (nextChild != 0)
						{
							NodesCacheItem nextData = this.Cache_GetNode(nextChild);
							nextData.bTreeParent = 0;
							nextData.modified = true;

						}
					}
					else
					{
						NodesCacheItem previousNode = this.Cache_GetNode(previousChild);
						previousNode.bTreeRightChild = nextChild;
						previousNode.modified = true;
					}

					if (nextChild != 0)
					{
						NodesCacheItem nextNode = this.Cache_GetNode(nextChild);
						nextNode.bTreeParent = previousChild;
						nextNode.modified = true;
					}

					// childCount is unsigned, so a zero count is rejected here instead of wrapping
					// around.
					if (parent.childCount == 0)
					{
						//vérification de l'intégrité
						throw new InvalidOperationException("Node_List_Delete #1 vérification d'intégrité échouée");
					}
					parent.childCount--;
					parent.modified = true;
				}
				finally
				{
					parent.lockUsage = false;
				}
			}
		}

		#endregion

		#region Indexed


		public ulong Node_List_GetIndexed(ulong parentId, ulong index)
		{
			lock (this.SyncRoot)
			{
				NodesCacheItem parent = this.Cache_GetNode(parentId);
				ulong current = parent.firstChild;
				NodesCacheItem currentData = null;
				ulong requestedIndex = index;

				// Follows index next links from the head. In a three-item list, index 2 returns
				// the third item; index 3 runs off the end and throws, as does any index on an
				// empty list.
				while (current != 0 && index != 0)
				{
					currentData = this.Cache_GetNode(current);
					current = currentData.bTreeRightChild;

					index--;
				}

				if (current == 0)
					throw new ArgumentOutOfRangeException("index : " + requestedIndex);

				return current;
			}
		}

		public void Node_List_Delete_Indexed(ulong parentId, ulong index)
		{
			lock (this.SyncRoot)
			{
				// Lookup and delete share one lock hold, so the index still names the same node
				// when it is removed.
				this.Node_List_Delete(this.Node_List_GetIndexed(parentId, index));
			}
		}

		#endregion

		#region Children

		public ulong[] Node_List_Children(ulong parentId)
		{
			// List nodes are chained through bTreeRightChild with bTreeLeftChild at 0, so the
			// in-order walk yields them in list order; no name filter is applied.
			return this.Node_BTree_Children(parentId, false);
		}

		#endregion

		#endregion
	}
}
