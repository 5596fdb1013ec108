/*
 * Buffers property writes in memory until they are committed. Set stores each value with its
 * declared type under a case-insensitive field name, and Get, TryGet and PropertyHasValue look in
 * that buffer before the underlying key. Commit writes each buffered value into the field's value
 * stream through the format provider for the stored type, then empties the buffer. Discard empties
 * it and re-raises change notifications so readers fall back to stored values.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Tortabex.Data.DataFormatProviders;

namespace Tortabex.Data.Models
{
	public class ValidatingKeyObject : KeyObject
	{
		#region Declaration de variables de classe ou d'instance
		/// <summary>
		/// Maps a field name to its declared type and value; the type is typeof(T) at the time of
		/// Set.
		/// </summary>
		private Dictionary<string, KeyValuePair<Type, Object>> _temporaryStorage;
		#endregion

		#region Accesseurs

		protected Dictionary<string, KeyValuePair<Type, Object>> TemporaryStorage
		{
			get { return _temporaryStorage; }
			private set { _temporaryStorage = value; }
		}
		#endregion

		#region Constructeur
		public ValidatingKeyObject(IEntry key) : base(key)
		{
			// Names that differ only in case share one entry, so Set("Title") followed by
			// Set("title") keeps only the last value.
			TemporaryStorage = new Dictionary<string, KeyValuePair<Type, object>>(StringComparer.OrdinalIgnoreCase);
		}
		#endregion

		#region Fonctions publiques d'édition

		/// <summary>
		/// Annule toutes les modifications en attente d'exécution
		/// </summary>
		public virtual void Discard()
		{
			// Names are copied first because notifications are raised only after the buffer is
			// cleared, so handlers reading a property see the stored value.
			List<String> w_propertiesToRevert = new List<string>();

			foreach (KeyValuePair<string, KeyValuePair<Type, object>> w_item in TemporaryStorage)
			{
				w_propertiesToRevert.Add(w_item.Key);
			}

			TemporaryStorage.Clear();

			foreach (string w_property in w_propertiesToRevert)
			{
				RaisePropertyChanged(w_property);
			}
		}

		/// <summary>
		/// Applique les modifications dans l'instance KeyObject courante
		/// </summary>
		public virtual void Commit()
		{
			foreach (KeyValuePair<string, KeyValuePair<Type, object>> w_item in TemporaryStorage)
			{
				CommitProperty(w_item.Key, w_item.Value.Key, w_item.Value.Value);
			}

			// The buffer is cleared only after every property is written. If CommitProperty
			// throws, all entries stay buffered, including those already written.
			TemporaryStorage.Clear();
		}

		protected virtual void CommitProperty(String property, Type obj_type, Object obj_value)
		{
			// The provider is chosen by the declared type, not by the value's runtime type:
			// Set<object> with an int looks up the provider for object.
			IDataFormatProvider w_formatProvider = Key.ParentDatabase.FormatsManager.GetFormatProvider(obj_type);
			if (w_formatProvider == null) throw new NotSupportedException(obj_type.AssemblyQualifiedName);

			Stream w_str = Key[property].ValueStream;
			// The stream is truncated and rewound so a shorter value leaves no bytes of the
			// previous one.
			w_str.SetLength(0);
			w_str.Position = 0;
			w_formatProvider.ToStream(Key.ParentDatabase, w_str, obj_value);
		}
		#endregion

		#region Surcharges

		protected override void Set<T>(String field, T value)
		{
			TemporaryStorage[field] = new KeyValuePair<Type, object>(typeof(T), value);
			RaisePropertyChanged(field);
		}

		protected override T Get<T>(String field, T defaultValue = default(T))
		{
			KeyValuePair<Type, Object> w_result;
			// The buffered value is cast to the requested T, so reading with a different value
			// type than the one set throws InvalidCastException.
			if (TemporaryStorage.TryGetValue(field, out w_result)) return (T)w_result.Value;
			else return base.Get<T>(field, defaultValue);
		}

		protected override bool TryGet<T>(String field, out T value)
		{
			KeyValuePair<Type, Object> w_result;
			if (TemporaryStorage.TryGetValue(field, out w_result))
			{
				value = (T)w_result.Value;
				return true;
			}
			else return base.TryGet(field, out value);
		}

		public override bool PropertyHasValue(String field)
		{
			return TemporaryStorage.ContainsKey(field) || base.PropertyHasValue(field);
		}

		public override void ExportDefinedProperties(KeyObject target)
		{
			// Refuses while any edit is pending; Commit or Discard must run first.
			if (TemporaryStorage.Count > 0) throw new InvalidOperationException("Le contenu ne peut pas être exporté car il n'a pas été validé");
			base.ExportDefinedProperties(target);
		}
		#endregion
	}
}
