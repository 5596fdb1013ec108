using System;
using System.IO;
using System.Linq;

namespace Tortabex.Data.DataFormatProviders.Providers
{
    /// <summary>
    /// Provides a provider to return values as a System.Version
    /// </summary>
    public class VersionValueType : IDataFormatProvider
    {
        /// <summary>
        /// Retrieve the .Net type associated to the provider
        /// </summary>
        /// <returns>Type</returns>
        public Type GetValueType()
        {
            return typeof(Version);
        }

        /// <summary>
        /// Get an object from raw data
        /// </summary>
        /// <param name="caller">Database in which the data have been retrieved</param>
        /// <param name="source">Source containing the raw data</param>
        /// <returns>Object</returns>
        public object FromStream(IDatabase caller, Stream source)
        {
            if (source.Length < 16)
                return new Version(0, 0, 0, 0);

            // The shared buffer makes one instance unsafe to use from two threads at once.
            source.Read(m_buf, 0, m_buf.Length);

            // Negative stored parts are clamped to 0, because Version rejects negative components.
            return new Version(
                Math.Max(0, System.BitConvertionHelper.ReadInt32(m_buf, 0)),
                Math.Max(0, System.BitConvertionHelper.ReadInt32(m_buf, 4)),
                Math.Max(0, System.BitConvertionHelper.ReadInt32(m_buf, 8)),
                Math.Max(0, System.BitConvertionHelper.ReadInt32(m_buf, 12))
            );
        }

        byte[] m_buf = new byte[16];

        /// <summary>
        /// Save an object in a database
        /// </summary>
        /// <param name="caller">Database in which the object should be saved</param>
        /// <param name="target">Target where the data are to be saved</param>
        /// <param name="v">Object to be saved in the database</param>
        public void ToStream(IDatabase caller, Stream target, object v)
        {
            Version ve = (Version)v;
            // Version reports unset Build and Revision as -1; clamping stores them as 0, so 1.2 is
            // written as four ints 1, 2, 0, 0 and reads back as 1.2.0.0.
            System.BitConvertionHelper.WriteInt32(m_buf, 0, Math.Max(0, ve.Major));
            System.BitConvertionHelper.WriteInt32(m_buf, 4, Math.Max(0, ve.Minor));
            System.BitConvertionHelper.WriteInt32(m_buf, 8, Math.Max(0, ve.Build));
            System.BitConvertionHelper.WriteInt32(m_buf, 12, Math.Max(0, ve.Revision));
            target.Write(m_buf, 0, m_buf.Length);
        }
    }
}
