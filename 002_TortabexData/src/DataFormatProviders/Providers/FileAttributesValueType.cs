/*
 * Stores a FileAttributes value as its 32-bit integer through BitConvertionHelper.
 */
using System;
using System.IO;

using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;


namespace Tortabex.Data.DataFormatProviders.Providers
{
    public class FileAttributesValueType : IDataFormatProvider
    {
        public Type GetValueType() { return typeof(FileAttributes); }

        public object FromStream(IDatabase caller, System.IO.Stream source)
        {
            // Clearing first means a short read leaves the missing bytes zero rather than holding
            // bytes from a previous call.
            Array.Clear(m_buf, 0,m_buf.Length);
			source.Read(m_buf, 0, m_buf.Length);
			return (FileAttributes)BitConvertionHelper.ReadInt32(m_buf, 0);
        }

        public void ToStream(IDatabase caller, System.IO.Stream target, object value)
        {
            BitConvertionHelper.WriteInt32(m_buf, 0, (int)((FileAttributes)value));
			target.Write(m_buf, 0, m_buf.Length);
        }

        /// <summary>
        /// A four-byte scratch buffer used by both methods of this instance, so calls on one
        /// instance must not run at the same time.
        /// </summary>
        private byte[] m_buf = new byte[4];
	}
}
