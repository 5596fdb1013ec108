/*
 * Stores a DateTime as the eight BitConverter bytes of its ToBinary value, in the machine's byte
 * order, which keeps the Kind; FromBinary restores it.
 */
using System;
using System.IO;

using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;


namespace Tortabex.Data.DataFormatProviders.Providers
{
    public class DateTimeValueType : IDataFormatProvider
    {
        public Type GetValueType() { return typeof(DateTime); }

        public object FromStream(IDatabase caller, System.IO.Stream Source)
        {
            byte[] ar = new byte[8];
            // When fewer than eight bytes remain, the result is DateTime.MinValue instead of an
            // exception.
            if (Source.Length - Source.Position < ar.Length) return DateTime.MinValue;
            Source.Read(ar, 0, ar.Length);
            return DateTime.FromBinary(BitConverter.ToInt64(ar, 0));
        }

        public void ToStream(IDatabase caller, System.IO.Stream Target, object value) 
        {
            byte[] a = BitConverter.GetBytes(((DateTime)value).ToBinary());
            Target.Write(a, 0, a.Length);
        }
    }
}
