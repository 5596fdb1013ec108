namespace Tortabex.Data.Kernel
{
   using System;
   using System.Collections.Generic;

   /// <summary>
   /// File des nodes en attente de suppression, traitées une à une par KernelDatabase.DeleteNode
   /// </summary>
   public class DeletionQueueManager
   {
      private KernelDatabase database;
      private Queue<ulong> queue = new Queue<ulong>();

      public DeletionQueueManager(KernelDatabase database)
      {
         if (database == null) throw new ArgumentNullException("database");
         this.database = database;
      }

      public void EnqueueWork(ulong nodeId)
      {
         queue.Enqueue(nodeId);
      }

      public void EnqueueWork(ulong[] nodeIds)
      {
         if (nodeIds == null) return;
         for (int i = 0; i < nodeIds.Length; i++)
            queue.Enqueue(nodeIds[i]);
      }

      /// <summary>
      /// Supprime une node de la file. Retourne false si la file est vide
      /// </summary>
      public bool DeletionStep()
      {
         if (queue.Count == 0) return false;
         database.DeleteNode(queue.Dequeue());
         return true;
      }

      /// <summary>
      /// Abandonne les suppressions en attente
      /// </summary>
      public void Discard()
      {
         queue.Clear();
      }
   }
}
