/*
 * Serializes a System.Type as its assembly-qualified name, written as a Unicode attributed string,
 * and resolves it back with Type.GetType, reading with a 32768 limit.
 */
using System;
using System.IO;

namespace Tortabex.Data.DataFormatProviders.Providers
{
	public class CLRTypeValueType : IDataFormatProvider
	{
		public System.Type GetValueType()
		{
			return typeof(System.Type);
		}

		public object FromStream(IDatabase caller, Stream source)
		{
			return Type.GetType(DatabaseStringWriter.ReadStringAttributed(source, 32768));//32 KO
		}

		public void ToStream(IDatabase caller, Stream target, object value)
		{
			DatabaseStringWriter.WriteStringAttributed(target, ((Type)value).AssemblyQualifiedName, DataStringEncoding.Unicode);
		}
	}
}
