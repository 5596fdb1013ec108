/*
 * Maps CLR types to IDataFormatProvider serializers, and each registry access is guarded by a lock
 * on SyncRoot. The static SystemManager is preloaded with providers for primitives, string,
 * DateTime, FileAttributes, Type, Version and CultureInfo. Any other manager looks in its own
 * registry first and then defers to SystemManager. Only SystemManager builds providers on demand,
 * from a DSDataLayoutTypeAttribute, a sequential value type, an enum or an array, and it stores
 * each one it builds in its own registry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Tortabex.FileSystem;
using Tortabex.Data.Kernel;
using Tortabex.Data.Models;
using Tortabex.Data.Common.Exceptions;
using Tortabex.Data.Implementation.Handles;

using Tortabex.Data.DataFormatProviders.Providers;

using System.Reflection;
using System.Runtime.InteropServices;

namespace Tortabex.Data.DataFormatProviders
{
    public class DataFormatsManager
	{
        /// <summary>
        /// System Manager gives definitions for simple types
        /// </summary>
        static DataFormatsManager _SystemManager = null;

        /// <summary>
        /// System Manager gives definitions for simple types
        /// </summary>
        public static DataFormatsManager SystemManager { get { return _SystemManager; } }

        /// <summary>
        /// RegisterTypeProvider is called through the SystemManager property, so _SystemManager
        /// must be assigned before these calls or they would hit a null reference.
        /// </summary>
        static DataFormatsManager()
        {
            _SystemManager = new DataFormatsManager();
            SystemManager.RegisterTypeProvider(typeof(string), new StringValueType());
            SystemManager.RegisterTypeProvider(typeof(byte), new ByteValueType());
            SystemManager.RegisterTypeProvider(typeof(Int16), new ShortValueType());
            SystemManager.RegisterTypeProvider(typeof(Int32), new Int32ValueType());
            SystemManager.RegisterTypeProvider(typeof(Int64), new Int64ValueType());
            SystemManager.RegisterTypeProvider(typeof(double), new DoubleValueType());
            SystemManager.RegisterTypeProvider(typeof(float), new FloatValueType());
            SystemManager.RegisterTypeProvider(typeof(bool), new BoolValueType());
            SystemManager.RegisterTypeProvider(typeof(DateTime), new DateTimeValueType());
            SystemManager.RegisterTypeProvider(typeof(FileAttributes), new FileAttributesValueType());
            SystemManager.RegisterTypeProvider(typeof(Type), new CLRTypeValueType());
            SystemManager.RegisterTypeProvider(typeof(Version), new VersionValueType());
            SystemManager.RegisterTypeProvider(typeof(System.Globalization.CultureInfo), new CultureInfoValueType());
        }

        object syncRoot;

        public object SyncRoot {
            get { return syncRoot; }
            private set { syncRoot = value; }
        }

        /// <summary>
        /// A caller may pass a shared lock object so that several managers lock on the same
        /// monitor; passing null gives each manager a private object.
        /// </summary>
        public DataFormatsManager(object syncObject = null) {
            SyncRoot = syncObject == null ? new object() : syncObject;
            ProvidersRegistry = new Dictionary<Type, IDataFormatProvider>();
        }

        Dictionary<Type, IDataFormatProvider> providersRegistry;

        Dictionary<Type, IDataFormatProvider> ProvidersRegistry {
            get { return providersRegistry; }
            set { providersRegistry = value; }
        }

		public void RegisterTypeProvider(Type type, IDataFormatProvider provider)
		{
            if (type == null) throw new ArgumentNullException("type");
			if(provider == null)throw new ArgumentNullException("provider");

			// Assigning through the indexer replaces any provider already registered for the type
			// instead of throwing on a duplicate.
			lock(SyncRoot)
				ProvidersRegistry[type] = provider;
		}
		public void UnRegisterTypeProvider(Type type)
		{
			if(type == null) throw new ArgumentNullException("type");
			lock(SyncRoot)
				ProvidersRegistry.Remove(type);
		}
		public bool IsTypeRegistered(Type type)
		{
			if(type == null) throw new ArgumentNullException("type");
			lock(SyncRoot)
			{
				if(ProvidersRegistry.ContainsKey(type)) return true;
				// A local miss falls back to SystemManager, and the identity check stops
				// SystemManager from recursing into itself. Types that are only generated on
				// demand report false until they are first requested.
				return this != DataFormatsManager.SystemManager && DataFormatsManager.SystemManager.IsTypeRegistered(type);
			}
		}
		public IDataFormatProvider GetFormatProvider(Type type)
		{
			if(type == null) throw new ArgumentNullException("type");
			IDataFormatProvider provider;
			lock(SyncRoot)
			{
				if(!ProvidersRegistry.TryGetValue(type, out provider))
				{
					// A non-system manager asks SystemManager, which takes its own lock while this
					// one is still held. On SystemManager a miss triggers generation, which can
					// return null.
					if(this != DataFormatsManager.SystemManager) return SystemManager.GetFormatProvider(type);
					else return TryGenerateFormatProvider(type);
				}
				return provider;
			}
		}

		/// <summary>
		/// An attribute takes precedence over the structural checks below. Each provider built here
		/// is stored in the registry, so later lookups find it directly. This runs under the
		/// caller's lock.
		/// </summary>
		private IDataFormatProvider TryGenerateFormatProvider(Type type)
		{
			if(type == null) throw new ArgumentNullException("type");
			IDataFormatProvider formatter = GetClassAttributeLayout(type);
			if(formatter != null)
			{
				return ProvidersRegistry[type] = formatter;
			}
			if(type.IsValueType && type.StructLayoutAttribute.Value == LayoutKind.Sequential)
			{
                return ProvidersRegistry[type] = GenerateGenericProvider(type, typeof(unsafeStructValueType<>));
			}
			if(type.IsEnum)
			{
				return ProvidersRegistry[type] = GenerateGenericProvider(type, typeof(unsafeEnumValueType<>));
			}
			if(type.IsArray)
			{
				// The array provider receives this manager and resolves the element provider in
				// its constructor, which reenters this lock on the same thread. For example,
				// int[,] resolves Int32ValueType for its elements.
				Type tr = typeof(automatedArrayValueType<>).MakeGenericType(type);
				return ProvidersRegistry[type] 
                    = (IDataFormatProvider)tr.GetConstructor(new Type[] { typeof(DataFormatsManager) }).Invoke(new object[] { this });	
			}
			return null;
		}
        /// <summary>
        /// Closes the open generic type over the given type and calls its public parameterless
        /// constructor.
        /// </summary>
        private static IDataFormatProvider GenerateGenericProvider(Type type, Type baseType)
		{
			Type gt = baseType.MakeGenericType(type);
			IDataFormatProvider formatter = (IDataFormatProvider)gt.GetConstructor(new Type[0]).Invoke(new object[0]);
			return formatter;
		}
		
		/// <summary>
		/// Reads a type format info from the class definition
		/// </summary>
		/// <param name="t">Class Type to inspect for DSDataLayoutType attribute</param>
		/// <returns>Null, if none is defined</returns>
		private IDataFormatProvider GetClassAttributeLayout(Type t)
		{
			Attribute[] attributes = Attribute.GetCustomAttributes(t);
			foreach(var attribute in attributes)
			{
				// The first attribute assignable to DSDataLayoutTypeAttribute, including
				// subclasses, decides the format.
				if(typeof(DSDataLayoutTypeAttribute).IsAssignableFrom(attribute.GetType()))
				{
					return ((DSDataLayoutTypeAttribute)attribute).GetTypeFormat();
				}
			}
			return null;
		}
	}
}
