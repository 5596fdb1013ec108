/*
 * Adapts strings to DatabaseStringWriter. Writes use the calling database's StringEncoding, while
 * reads accept any recorded encoding, capped at 32 KiB of encoded bytes.
 */
using System;
using System.IO;

using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;


namespace Tortabex.Data.DataFormatProviders.Providers
{
    public class StringValueType : IDataFormatProvider
    {
        public object FromStream(IDatabase caller, System.IO.Stream source)
        {
            return DatabaseStringWriter.ReadStringAttributed(source, 32 * 1024);
        }

        public void ToStream(IDatabase caller, System.IO.Stream target, object value)
        {
            // The caller must be non-null, since the encoding is taken from it.
            DatabaseStringWriter.WriteStringAttributed(target, (string)value, caller.StringEncoding);
        }

        public Type GetValueType()
        {
            return typeof(string);
        }
    }
}
