namespace Tortabex.Data.Kernel
{
   using System;
   using System.IO;

   using Tortabex.FileSystem.Repository.Logic;

   /// <summary>
   /// Le database encapsule un stream et ajoute un système de gestion de blocks, de nodes, d'entrées btrees nommées
   /// </summary>
   unsafe public partial class KernelDatabase
   {
      /// <summary>
      /// Instancie une base de donnée en utilisant un flux donné
      /// </summary>
      /// <param name="dataStream">Flux de données sur lequel se base la base de donnée</param>
      /// <param name="readOnly">Accès en lecture seule sur les données.</param>
      /// <param name="reservedBytes">nombre d'octets à conserver au début du flux de données. N'ATTEINT PAS LA TAILLE RESERVÉE VOUS DEVEZ ÉCRIRE CES OCTETS DE FORMAT</param>
      /// <param name="syncRoot">objet de synchronisation partagé ; un nouvel objet est créé s'il est absent</param>
      public KernelDatabase(Stream dataStream, bool readOnly, long reservedBytes, DedicatedThreadPool signalingThread, ushort diskBlockSize = 4096, ushort diskPageSize = 256, ushort objectBlockSize = 64, ushort objectPageSize = 64, ushort objectCacheSize = 2, object syncRoot = null)
      {
         // Sharing syncRoot lets several databases serialize on one lock; the disk repository and
         // block manager get the same object.
         SyncRoot = syncRoot != null ? syncRoot : new object();

         this.Disk = new Tortabex.FileSystem.Repository.DataStreamRepository(dataStream, reservedBytes, !readOnly, readOnly, signalingThread, SyncRoot);
         // A zero root block in the user header means a new store: its header stream is created
         // and recorded before being opened.
         if (Disk_RootBlock == 0)
         {
            var headerStream = this.Disk.CreateStream(false);
            Disk_RootBlock = headerStream.Id;
            // Only the Id is kept; the stream is opened again below through the common path.
            headerStream.Close();
         }

         var mainstream = this.Disk.OpenStream(Disk_RootBlock, false);

         // The managers are stacked in order: blocks on the header stream, then the bitmap, chains
         // and nodes, each built on the previous one.
         this.Objects_Blocks = new BlocksManager(mainstream, readOnly, objectBlockSize, objectPageSize, objectCacheSize, 2, 0, SyncRoot);

         Objects_Bitmap = new BitmapManager(this.Objects_Blocks, objectPageSize);



         this.Objects_Chains = new ChainManager(this.Objects_Bitmap, 2);

         this.Objects_Nodes = new NodesManager(this.Objects_Chains, KernelDatabase.kernel_ObjectsHeader_Block);

         // Created last because it takes this database and its managers.
         this.DeletionQueue = new DeletionQueueManager(this);
      }




      public object SyncRoot
      {
         get; private set;
      }

      public void FlushDeletionQueue()
      {
         // Runs steps until DeletionStep returns false, all under the lock, so no other work runs
         // until the queue is empty.
         lock (SyncRoot)
         {
            while (DeletionQueue.DeletionStep()) ;
         }
      }
      /// <summary>
      /// Supprime tous les objets et les attributs de la base de donnée. 
      /// </summary>
      public void DiscardDeletionQueue()
      {
         lock (SyncRoot)
         {
            DeletionQueue.Discard();
         }
      }

      /// <summary>
      /// Supprime un nodeId (BLOB STREAMS AND ALL)
      /// </summary>
      /// <param name="nodeId">le node a supprimer</param>
      public void DeleteNode(ulong nodeId)
      {
         // Node id 0 is the end marker of parent chains, so it never names a real node.
         if (nodeId == 0)
            throw new ArgumentNullException("nodeId");
         ulong dataChain, blobChain, altChain;

         lock (SyncRoot)
         {
            dataChain = 0;
            blobChain = 0;
            altChain = 0;

            // The data and blob chains are freed right away, while the alternative root and child
            // trees are queued so large subtrees are freed in later steps.
            dataChain = this.Objects_Nodes.Node_GetDataChain(nodeId);
            blobChain = Objects_Nodes.Node_GetBlobChain(nodeId);
            if (dataChain != 0) Objects_Chains.Chain_Release(dataChain);
            if (blobChain != 0) Disk.ReleaseStream(blobChain);
            altChain = Objects_Nodes.Node_GetAlternativeRoot(nodeId, false);
            if (altChain != 0)
               DeletionQueue.EnqueueWork(altChain);
            DeletionQueue.EnqueueWork(Objects_Nodes.Node_BTree_Children(nodeId, false));

            // Freed last, after its chain ids have been read from it.
            Objects_Nodes.Node_Dispose(nodeId);
         }
      }





      internal bool Cached_IsChildOf(Implementation.Handles.KernelObject node, Implementation.Handles.KernelObject possibleParent)
      {
         if (possibleParent == null || node == null)
            throw new ArgumentNullException(node == null ? "node" : "possibleParent");
         // Each node computes its ancestor list once and keeps it; it is not rebuilt if the node
         // is moved later.
         if (node.ParentsTree == null)
         {
            this.parentsResolvingList.Clear();
            // Includes the node itself, so a node counts as a child of itself.
            for (ulong nodeId = node.NodeId; nodeId != 0; nodeId = Objects_Nodes.Node_GetParent(nodeId))
            {
               this.parentsResolvingList.Add(nodeId);
            }
            // Sorted so that BinarySearch is valid; the shared list makes this unsafe to call
            // outside the lock.
            this.parentsResolvingList.Sort();
            node.ParentsTree = this.parentsResolvingList.ToArray();
         }

         return Array.BinarySearch(node.ParentsTree, possibleParent.NodeId) >= 0;
      }
   }
}
