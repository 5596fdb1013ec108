using System;
using System.IO;
using System.Text;

using Tortabex.Data.Common.Streams;

using System.Runtime.InteropServices;


namespace Tortabex.Data.DataFormatProviders.Providers
{
    /// <summary>
    /// Base class for static structures
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class unsafeStructValueType<T> : IDataFormatProvider
    {
        public Type GetValueType() { return typeof(T); }

        /// <summary>
        /// Checks the stream, to know if it can hold a new element<br/>
        /// If not, returns false. Override to avoid raising exception when stream is too short
        /// </summary>
        /// <param name="Source">Stream to read</param>
        /// <param name="size">Element size</param>
        /// <returns>Tue, if stream must be read. Otherwise, returns false</returns>
        protected virtual bool checkStreamLength(Stream Source, int size) {
            if (Source.Length - Source.Position < size) return false;
            return true;
        }

        /// <summary>
        /// The size comes from Marshal.SizeOf, so the stream form follows the marshalled layout,
        /// which can differ from the managed size (a bool marshals to 4 bytes, for example).
        /// </summary>
        public object FromStream(IDatabase caller, System.IO.Stream Source)
        {
            // The unsafe struct data type have a fixed length
			int size = Marshal.SizeOf(GetValueType());
            byte[] buf = new byte[size];
            // A truncated stream yields default(T), so a missing value and a stored zero read back
            // the same.
            if (!checkStreamLength(Source, size)) return default(T);

            Source.Read(buf, 0, buf.Length);
            return (T)StructGetter.GetStruct(buf, 0, buf.Length, GetValueType());
        }

        public void ToStream(IDatabase caller, System.IO.Stream Target, object value)
        {
            int size = Marshal.SizeOf(GetValueType());
            byte[] Buffer = new byte[size];
            StructGetter.GetBytes(value, Buffer, 0, Buffer.Length);
            Target.Write(Buffer, 0, Buffer.Length);
        }
    }

    /// <summary>
    /// Generic data structure kind format
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class StructValueType<T> : unsafeStructValueType<T> where T : struct
    {
    }

    /// <summary>
    /// Byte data format
    /// </summary>
    public class ByteValueType : StructValueType<byte>
    {
    }

    /// <summary>
    /// Short data format
    /// </summary>
    public class ShortValueType : StructValueType<Int16>
    {
    }

    /// <summary>
    /// integer data format
    /// </summary>
    public class Int32ValueType : StructValueType<Int32>
    {
    }

    /// <summary>
    /// integer data format
    /// </summary>
    public class Int64ValueType : StructValueType<Int64>
    {
    }

    /// <summary>
    /// Boolean data format
    /// </summary>
    public class BoolValueType : StructValueType<bool>
    {
    }

    /// <summary>
    /// Double data format
    /// </summary>
    public class DoubleValueType : StructValueType<double>
    {
    }

    /// <summary>
    /// Float data format
    /// </summary>
    public class FloatValueType : StructValueType<float>
    {
    }
}
