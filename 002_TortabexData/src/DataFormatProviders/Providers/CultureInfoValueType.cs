/*
 * Stores a CultureInfo as its culture name, using DatabaseStringWriter's length-prefixed format,
 * and always writes it as Unicode.
 */
using System;
using System.IO;

namespace Tortabex.Data.DataFormatProviders.Providers
{
    public class CultureInfoValueType : IDataFormatProvider
    {
        public Type GetValueType()
        {
            return typeof(System.Globalization.CultureInfo);
        }

        public object FromStream(IDatabase caller, Stream Source)
        {
            // An empty stream reads as null, which matches ToStream writing nothing for a null
            // value. An empty name maps to the invariant culture, whose Name is empty.
            if (Source.Length < 1L) return null;
            string name = DatabaseStringWriter.ReadStringAttributed(Source, 32 * 1024);
            if (name == null || name == "") return System.Globalization.CultureInfo.InvariantCulture;
            return new System.Globalization.CultureInfo(name);
        }

        public void ToStream(IDatabase caller, Stream Target, object value)
        {
            if ( value != null) DatabaseStringWriter.WriteStringAttributed(Target, ((System.Globalization.CultureInfo)value).Name, DataStringEncoding.Unicode);
        }
    }
}
