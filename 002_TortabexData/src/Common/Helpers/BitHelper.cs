using System;

namespace Tortabex.Data.Common.Helpers {
   /// <summary>
   /// Bits are numbered from 1, bit 1 being the least significant bit of the byte.
   /// </summary>
   public static class BitHelper {
      public static byte SetBit(byte value, int bit, bool state) {
         if (state)
            return (byte)(value | (1 << (bit - 1)));
         return (byte)(value & ~(1 << (bit - 1)));
      }

      public static bool IsBitSet(byte value, int bit) {
         return (value & (1 << (bit - 1))) != 0;
      }
   }
}
