/*
 * Converts objects to and from their marshaled unmanaged byte layout and moves those bytes through
 * streams. WriteBlock sizes a buffer with Marshal.SizeOf, fills it with GetBytes and writes it
 * out. ReadBlock reads the marshaled size of the type and rebuilds the object with GetStruct. Each
 * conversion goes through a temporary unmanaged block that is freed in a finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

namespace Tortabex.Data.Common.Streams
{
    public static class StructGetter
    {
        public static void WriteBlock(System.IO.Stream Output, object structure)
        {
            byte[] buf = new byte[StructGetter.SizeOf(structure)];
            StructGetter.WriteBlock(Output, structure, buf);
        }

        public static void WriteBlock(System.IO.Stream Output, object structure, byte[] buf)
        {
            StructGetter.GetBytes(structure, buf, 0, buf.Length);
            // Writes SizeOf(structure) bytes, so a caller-supplied buf must be at least that long
            // even though GetBytes copies only as much as fits.
            Output.Write(buf, 0, StructGetter.SizeOf(structure));
        }

        public static object ReadBlock(System.IO.Stream Input, Type structure_type)
        {
            byte[] buf = new byte[System.Runtime.InteropServices.Marshal.SizeOf(structure_type)];
            return ReadBlock(Input, structure_type, buf);
        }

        public static object ReadBlock(System.IO.Stream Input, Type structure_type, byte[] buf)
        {
            // A single Read call must return the whole size; a shorter count throws rather than
            // reading again.
            if (Input.Read(buf, 0, System.Runtime.InteropServices.Marshal.SizeOf(structure_type)) < System.Runtime.InteropServices.Marshal.SizeOf(structure_type))
                throw new System.IO.InvalidDataException("IDSBasicStream too short");

            return StructGetter.GetStruct(buf, 0, System.Runtime.InteropServices.Marshal.SizeOf(structure_type), structure_type);
        }

        public static int SizeOf(object structure)
        {
            return System.Runtime.InteropServices.Marshal.SizeOf(structure);
        }

        public static void GetBytes(object val, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Out] byte[] buffer, int offset, int bufsize)
        {
            if (val == null) throw new ArgumentNullException("val");

            int bytes = SizeOf(val);
            IntPtr src = Marshal.AllocHGlobal(bytes);
            try
            {
                // The block was just allocated and holds no earlier structure, so there is nothing
                // old to release.
                Marshal.StructureToPtr(val, src, false);
                // Math.Min limits the copy to bufsize; a 16-byte layout with bufsize 8 copies only
                // its first 8 bytes.
                Marshal.Copy(src, buffer, offset, Math.Min(bytes, bufsize));
                return;
            }
            finally
            {
                Marshal.FreeHGlobal(src);
            }
        }

        public static object GetStruct(byte[] buffer, int offset, int count, Type struct_type)
        {
            IntPtr intPtr = Marshal.AllocHGlobal(count);
            object result = null;
            try
            {
                Marshal.Copy(buffer, offset, intPtr, count);
                result = Marshal.PtrToStructure(intPtr, struct_type);
            }
            finally
            {
                Marshal.FreeHGlobal(intPtr);
            }
            return result;
        }
    }
}
