using System;
using System.IO;

namespace Tortabex.Data.Models.Storage
{
    /// <summary>
    /// CompoundDocument représente un document composé de streams, chaque stream
    /// Est indentifié par un nom unique
    /// </summary>
    public abstract class CompoundDocument : DocumentObject
    {
        #region Déclaration de variables d'instance

        private CompoundDocumentItemsContainer _streams;

        #endregion

        #region Constructeur

        /// <summary>
        /// Initialise une nouvelle instance qui utilise un MemoryStream comme support de stockage
        /// </summary>
        /// <param name="cacheDirectory">Chemin d'accès d'un répertoire de fichier qui doit être utilisé
        /// Pour le stockage temporaire des streams</param>
        public CompoundDocument(String cacheDirectory = null) : base(cacheDirectory)
        {
        }

        /// <summary>
        /// Initialise une nouvelle instance qui utilise le fichier spécifié comme support d stockage
        /// </summary>
        /// <param name="fileName">Chemin d'accès du fichier</param>
        /// <param name="readOnly">True pour ouvrir le fichier sans modifications, false pour ouvrir le fichier en écriture</param>
        /// <param name="cacheDirectory">Chemin d'accès d'un répertoire de fichier qui doit être utilisé
        /// Pour le stockage temporaire des streams</param>
        public CompoundDocument(String fileName, Boolean readOnly, String cacheDirectory = null) : base(fileName, readOnly, cacheDirectory)
        {
        }

        #endregion

        #region Fonctions protégées

        /// <summary>
        /// Permet d'initialiser l'instance courante après la création
        /// </summary>
        protected override void DocumentInitialize()
        {
            base.DocumentInitialize();
            // Streams exist only after initialization, and they live under the "content" child of
            // the content key.
            Streams = new CompoundDocumentItemsContainer(ContentKey.Child("content"));
        }

        #endregion

        #region Accesseurs

        /// <summary>
        /// A new child lookup is made on every access.
        /// </summary>
        public Tortabex.Data.IEntry PropertiesKey { get { return ContentKey.Child("metadata/properties"); } }

        public CompoundDocumentItemsContainer Streams
        {
            get { return _streams; }
            private set { _streams = value; }
        }
        #endregion
    }
}
