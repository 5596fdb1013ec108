/*
 * Stores a value of enum type T as a fixed 8-byte field. ToStream checks that the value converts
 * to T, widens it to 64 bits and writes it through an 8-byte buffer. FromStream reads 8 bytes back
 * into that same buffer and converts them to T.
 */
using System;

namespace Tortabex.Data.DataFormatProviders.Providers
{
    public class unsafeEnumValueType<T> : IDataFormatProvider
    {
        public Type GetValueType()
        {
            return typeof(T);
        }
        public object FromStream(IDatabase caller, System.IO.Stream source)
        {
            // Clearing first means a short read leaves zeros in the unread tail rather than bytes
            // from an earlier call.
            Array.Clear(m_buf, 0, m_buf.Length);
            source.Read(m_buf, 0, m_buf.Length);
            return (T)Enum.ToObject(typeof(T), BitConvertionHelper.ReadUInt64(m_buf, 0));
        }
        public void ToStream(IDatabase caller, System.IO.Stream target, object value)
        {
            bool Valid = false;
            try
            {
                // Enum.ToObject throws for a value that is not an integral or enum type, and the
                // catch turns that into the ArgumentException below.
                Valid = Enum.ToObject(typeof(T), value) != null;
            }
            catch(Exception)
            {
                Valid = false;
            }
            if (!Valid) throw new ArgumentException("value is not contained in " + typeof(T).Name);
            
            // Signed values are stored with their two's complement bits, which FromStream reads back.
            BitConvertionHelper.WriteUInt64(m_buf, 0, Enum.GetUnderlyingType(typeof(T)) == typeof(ulong) ? Convert.ToUInt64(value) : unchecked((ulong)Convert.ToInt64(value)));
            target.Write(m_buf, 0, m_buf.Length);
        }

        private byte[] m_buf = new byte[8];
    }
}
