using System;
using System.ComponentModel;
using System.IO;

namespace Tortabex.Data.Models
{
    /// <summary>
    /// Classe de base des objets associés à un noeud de base de données : les propriétés de
    /// l'objet sont lues et écrites dans les champs du noeud.
    /// </summary>
    public class KeyObject : INotifyPropertyChanged
    {
        /// <summary>
        /// Provoqué lorsqu'une propriété de l'objet change
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Contructeur
        /// </summary>
        /// <param name="key">Noeud</param>
        public KeyObject(IEntry key)
        {
            Key = key;
        }

        /// <summary>
        /// Noeud de l'objet
        /// </summary>
        public IEntry Key { get; protected set; }

        /// <summary>
        /// Ecrit la valeur dans le champ, créé s'il n'existe pas
        /// </summary>
        protected virtual void Set<T>(string field, T value)
        {
            Key[field].setValue<T>(value);
            RaisePropertyChanged(field);
        }

        /// <summary>
        /// Lit la valeur du champ, ou defaultValue s'il n'existe pas ou est vide
        /// </summary>
        protected virtual T Get<T>(string field, T defaultValue = default(T))
        {
            IField w_field;
            return Key.TryGetField(field, out w_field) ? w_field.getValue<T>(defaultValue) : defaultValue;
        }

        /// <summary>
        /// Lit la valeur du champ s'il en a une
        /// </summary>
        protected virtual bool TryGet<T>(string field, out T value)
        {
            IField w_field;
            value = default(T);
            if (!Key.TryGetField(field, out w_field) || w_field.ValueStreamLength < 1) return false;
            value = w_field.getValue<T>();
            return true;
        }

        /// <summary>
        /// Indique si le champ existe et contient une valeur
        /// </summary>
        public virtual bool PropertyHasValue(string field)
        {
            IField w_field;
            return Key.TryGetField(field, out w_field) && w_field.ValueStreamLength > 0;
        }

        /// <summary>
        /// Copie les champs qui ont une valeur dans le noeud de target
        /// </summary>
        public virtual void ExportDefinedProperties(KeyObject target)
        {
            foreach (string w_name in Key.GetFieldNames())
            {
                if (!PropertyHasValue(w_name)) continue;
                Stream w_source = Key[w_name, false].ValueStream;
                Stream w_target = target.Key[w_name].ValueStream;
                w_target.SetLength(0);
                w_target.Position = 0;
                w_source.Position = 0;
                MTBufferUtils.CopyStreamsUnsized(w_source, w_target);
            }
        }

        protected void RaisePropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }
}
