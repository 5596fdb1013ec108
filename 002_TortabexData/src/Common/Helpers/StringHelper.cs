/*
 * Static search helpers over strings and char arrays. Each returns -1 or false when nothing
 * matches, and a null or empty target string gives -1 before any search.
 */
using System;

namespace Tortabex.Data.Common.Helpers {
   public static class StringHelper {
      public static int IndexOf(string Target, string[] anyOfVals) {
         if (string.IsNullOrEmpty(Target))
            return -1;
         else {
            int pos = 0;
            for (int i = 0; i < anyOfVals.Length; i++) //of doit etre assez optimisé pour une petite liste.
            {
               // The first candidate in array order that occurs wins, not the earliest position:
               // for "abc" with {"c","a"} the result is 2.
               if ((pos = Target.IndexOf(anyOfVals[i])) > -1) {
                  return pos;
               }
            }
         }
         return -1;
      }

      public static int IndexOf(string Target, char[] anyOfVals) {
         if (string.IsNullOrEmpty(Target))
            return -1;
         else
            return Target.IndexOfAny(anyOfVals);
      }

      public static bool IsCharOf(char c, char[] databasePathSeparatorChars) {
         for (int i = 0; i < databasePathSeparatorChars.Length; i++)
            if (c == databasePathSeparatorChars[i])
               return true;

         return false;
      }
   }
}
