/*
 * Computes a 32-bit MurmurHash2 of a byte array. Four-byte blocks are mixed into a running hash
 * seeded with the length, the leftover bytes are folded in, and a final shift-and-multiply step
 * spreads the bits.
 */
namespace Tortabex.Data.Kernel
{
   public class MurmurHash2
   {
      const uint m = 0x5bd1e995;
      const int r = 24;

      public uint Hash(byte[] data)
      {
         // Uses a fixed seed and the whole array.
         return this.Hash(data, 0xc58f1a7b, data.Length);
      }

      public uint Hash(byte[] data, uint seed, int length)
      {
         unchecked
         {
            // Empty input returns 0 whatever the seed.
            if (length == 0)
               return 0;

            uint h = seed ^ (uint)length;
            int currentIndex = 0;

            while (length >= 4)
            {
               // The top byte is shifted by r, which is 24, so each block is read little-endian.
               uint k = (uint)(data[currentIndex++] | data[currentIndex++] << 8 | data[currentIndex++] << 16 | data[currentIndex++] << r);
               k *= m;
               k ^= k >> r;
               k *= m;

               h *= m;
               h ^= k;
               length -= 4;
            }

            // Folds in the 1 to 3 bytes left after the four-byte blocks.
            switch (length)
            {
               case 3:
                  h ^= (ushort)(data[currentIndex++] | data[currentIndex++] << 8);
                  h ^= (uint)(data[currentIndex]) << 16;
                  h *= m;
                  break;
               case 2:
                  h ^= (ushort)(data[currentIndex++] | data[currentIndex] << 8);
                  h *= m;
                  break;
               case 1:
                  h ^= data[currentIndex];
                  h *= m;
                  break;
            }

            h ^= h >> 13;
            h *= m;
            h ^= h >> 15;

            return h;
         }
      }
   }
}
