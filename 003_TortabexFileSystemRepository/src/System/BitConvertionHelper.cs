/*
 * Reads and writes 32- and 64-bit integers in little-endian order at any byte offset, whatever the
 * machine's own order. It does this by wrapping the buffer slice in a span and calling
 * BinaryPrimitives. The array helpers repeat the 8-byte form at offset, offset + 8, offset + 16
 * and so on.
 */
using System;
using System.Buffers.Binary;

namespace System
{
    /// <summary>
    /// Lecture et écriture de valeurs entières dans un tableau d'octets, à un décalage quelconque, en petit-boutiste (format du fichier).
    /// </summary>
    public static class BitConvertionHelper
    {
        public static ulong ReadUInt64(byte[] buffer, int offset)
        {
            // The span constructor throws ArgumentOutOfRangeException unless 8 bytes exist from
            // offset; bytes 01 00 00 00 00 00 00 00 give 1.
            return BinaryPrimitives.ReadUInt64LittleEndian(new ReadOnlySpan<byte>(buffer, offset, 8));
        }

        public static void WriteUInt64(byte[] buffer, int offset, ulong value)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(new Span<byte>(buffer, offset, 8), value);
        }

        public static ulong[] ReadUInt64Array(byte[] buffer, int offset, int count)
        {
            // Count 0 gives an empty array; offset 4 with count 2 reads bytes 4 to 11, then 12 to
            // 19.
            ulong[] values = new ulong[count];
            for (int i = 0; i < count; i++)
                values[i] = ReadUInt64(buffer, offset + i * 8);
            return values;
        }

        public static void WriteUInt64Array(byte[] buffer, int offset, ulong[] values)
        {
            // No length check comes first, so when the buffer is too short for all values, the
            // leading ones are written before the exception.
            for (int i = 0; i < values.Length; i++)
                WriteUInt64(buffer, offset + i * 8, values[i]);
        }

        public static long ReadInt64(byte[] buffer, int offset)
        {
            // Same bytes, signed reading: eight FF bytes give -1 here but the largest ulong in
            // ReadUInt64.
            return BinaryPrimitives.ReadInt64LittleEndian(new ReadOnlySpan<byte>(buffer, offset, 8));
        }

        public static void WriteInt64(byte[] buffer, int offset, long value)
        {
            BinaryPrimitives.WriteInt64LittleEndian(new Span<byte>(buffer, offset, 8), value);
        }

        public static int ReadInt32(byte[] buffer, int offset)
        {
            return BinaryPrimitives.ReadInt32LittleEndian(new ReadOnlySpan<byte>(buffer, offset, 4));
        }

        public static void WriteInt32(byte[] buffer, int offset, int value)
        {
            BinaryPrimitives.WriteInt32LittleEndian(new Span<byte>(buffer, offset, 4), value);
        }

        public static uint ReadUInt32(byte[] buffer, int offset)
        {
            return BinaryPrimitives.ReadUInt32LittleEndian(new ReadOnlySpan<byte>(buffer, offset, 4));
        }

        public static void WriteUInt32(byte[] buffer, int offset, uint value)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(new Span<byte>(buffer, offset, 4), value);
        }
    }
}
