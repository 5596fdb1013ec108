/*
 * Stores the root stream id as a 64-bit value at offset 0 of the disk's user header.
 */
namespace Tortabex.Data.Kernel
{
   public partial class KernelDatabase
   {
      private ulong Disk_RootBlock
      {
         get
         {
            return System.BitConvertionHelper.ReadUInt64(this.Disk.UserHeader, 0);
         }
         set
         {
            System.BitConvertionHelper.WriteUInt64(this.Disk.UserHeader, 0, value);
         }
      }
   }
}
