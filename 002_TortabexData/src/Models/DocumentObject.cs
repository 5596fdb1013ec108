using System;
using System.IO;

using Tortabex.Data.Common.Exceptions;

namespace Tortabex.Data.Models
{
    /// <summary>
    /// Classe de base des documents stockés dans une base de données. Le type du document est
    /// enregistré dans la racine interne de la base à la création et vérifié à l'ouverture.
    /// </summary>
    public abstract class DocumentObject
    {
        private const string TypeIdentifierField = "DocumentType";
        private const string TypeIdentifierNameField = "DocumentTypeName";

        /// <summary>
        /// Initialise un document sur une base de données temporaire
        /// </summary>
        /// <param name="cacheDirectory">Répertoire des fichiers temporaires</param>
        public DocumentObject(string cacheDirectory = null)
        {
            Database = TortabexDatabase.Create(cacheDirectory);
            WriteDocumentType();
            DocumentInitialize();
        }

        /// <summary>
        /// Initialise un document sur un fichier, créé s'il n'existe pas et que l'écriture est permise
        /// </summary>
        /// <param name="fileName">Chemin d'accès du fichier</param>
        /// <param name="readOnly">True pour ouvrir le fichier en lecture seule</param>
        /// <param name="cacheDirectory">Répertoire des fichiers temporaires</param>
        public DocumentObject(string fileName, bool readOnly, string cacheDirectory = null)
        {
            if (!readOnly && (!File.Exists(fileName) || new FileInfo(fileName).Length <= 0))
            {
                Database = TortabexDatabase.Create(fileName, true, cacheDirectory);
                WriteDocumentType();
                Database.Commit();
            }
            else
            {
                Database = TortabexDatabase.Load(fileName, readOnly, cacheDirectory);
                IField w_type;
                if (!Database.InternalRootKey.TryGetField(TypeIdentifierField, out w_type) || w_type.getValue(Guid.Empty) != DatabaseTypeIdentifier)
                {
                    Database.Close();
                    throw new NotSupportedVersionException("Le document n'est pas dans une version correcte");
                }
            }
            DocumentInitialize();
        }

        /// <summary>
        /// Identifiant du type de document
        /// </summary>
        protected abstract Guid DatabaseTypeIdentifier { get; }

        /// <summary>
        /// Nom du type de document
        /// </summary>
        protected abstract string DatabaseTypeIdentifierName { get; }

        /// <summary>
        /// Base de données du document
        /// </summary>
        protected IDatabase Database { get; private set; }

        /// <summary>
        /// Noeud contenant les données du document
        /// </summary>
        public IEntry ContentKey
        {
            get { return Database.RootKey; }
        }

        /// <summary>
        /// Appelé une fois la base de données ouverte
        /// </summary>
        protected virtual void DocumentInitialize()
        {
        }

        /// <summary>
        /// Enregistre le document dans son fichier
        /// </summary>
        public virtual void Commit()
        {
            Database.Commit();
        }

        /// <summary>
        /// Ferme le document
        /// </summary>
        public virtual void Close()
        {
            Database.Close();
        }

        private void WriteDocumentType()
        {
            Database.InternalRootKey[TypeIdentifierField].setValue(DatabaseTypeIdentifier);
            Database.InternalRootKey[TypeIdentifierNameField].setValue(DatabaseTypeIdentifierName);
        }
    }
}
