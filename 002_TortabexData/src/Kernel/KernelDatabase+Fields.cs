/*
 * Declares shared block-number constants and a reusable list that ancestor lookups clear, fill,
 * sort and copy out.
 */
namespace Tortabex.Data.Kernel
{
   using System.Collections.Generic;

   unsafe public partial class KernelDatabase
   {
      static public readonly ulong kernel_Header_Block = 4;
      static public readonly ulong kernel_ObjectsHeader_Block = 4;

      #region Association avec des objets dans le temps.
      List<ulong> parentsResolvingList = new List<ulong>();
      #endregion

   }
}
