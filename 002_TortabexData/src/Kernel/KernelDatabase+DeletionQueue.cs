namespace Tortabex.Data.Kernel
{
   public partial class KernelDatabase
   {
      /// <summary>
      /// Gestionaire des suppressions groupées d'objets.
      /// </summary>
      private DeletionQueueManager DeletionQueue
      {
         // Created in the constructor, so it is never null after construction.
         get;
         set;
      }

   }
}
