/*
 * Exception type for block manager faults, with the usual exception constructors.
 */
namespace Tortabex.Data.Kernel {
   using System;

   [Serializable]
   public class BlocksManagerFaultException : Exception {
      public BlocksManagerFaultException() { }
      public BlocksManagerFaultException(string message) : base(message) { }
      public BlocksManagerFaultException(string message, Exception inner) : base(message, inner) { }
      /// <summary>
      /// Rebuilds the exception from serialized data, as the Serializable attribute expects.
      /// </summary>
      protected BlocksManagerFaultException(
       System.Runtime.Serialization.SerializationInfo info,
       System.Runtime.Serialization.StreamingContext context)
         : base(info, context) { }
   }
}
