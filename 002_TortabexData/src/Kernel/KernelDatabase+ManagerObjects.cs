namespace Tortabex.Data.Kernel
{
   using Tortabex.FileSystem.Repository;

   unsafe public partial class KernelDatabase
   {
      /// <summary>
      /// Obtient le repository de disque utilisé
      /// </summary>
      public DataStreamRepository Disk
      {
         // Owns the stream; the object blocks sit inside one of its streams.
         get;
         private set;
      }

      /// <summary>
      /// Obtient le gestionaire des objets (objets NTFS, Tags...)
      /// </summary>
      public BlocksManager Objects_Blocks
      {
         get;
         private set;
      }

      /// <summary>
      /// Tracks free blocks with pages of objectPageSize.
      /// </summary>
      public BitmapManager Objects_Bitmap
      {
         get;
         private set;
      }

      public ChainManager Objects_Chains
      {
         get;
         private set;
      }

      /// <summary>
      /// Every node operation of the database goes through this manager.
      /// </summary>
      public NodesManager Objects_Nodes
      {
         get;
         private set;
      }
   }
}
