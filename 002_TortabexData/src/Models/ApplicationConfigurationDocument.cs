using System;
using System.IO;
using System.Xml.Serialization;
using System.Reflection;

namespace Tortabex.Data.Models
{
    public class ApplicationConfigurationDocument : DocumentObject
    {
        /// <summary>
        /// Fixed identifier marking a file as an application configuration database.
        /// </summary>
        protected override Guid DatabaseTypeIdentifier { get { return new Guid("{ECCB83EF-AF3C-48BE-98CE-A31B2DE27087}"); } }
        protected override string DatabaseTypeIdentifierName { get { return "Standard Application Configuration File"; } }
        public ApplicationConfigurationDocument(string appId, bool readOnly, string baseDirectory = null, string cacheDirectory = null) : base(GenerateApplicationDefaultDocumentName(appId,true,baseDirectory), readOnly, cacheDirectory)
        {
        }
        public static string GenerateDefaultAppId()
        {
            // The entry assembly file name, e.g. "App.exe", becomes the id; GetEntryAssembly can
            // be null when hosted from unmanaged code.
            return Path.GetFileName(Assembly.GetEntryAssembly().Location);
        }
        /// <summary>
        /// Retourne le dossier de configuration par défaut, présent dans le dossier "C:\Users\[utilisateur]\AppData\Roaming\"
        /// </summary>
        public static string DefaultConfigurationDirectoryName
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Path.Combine("Tortabex", "Configurations"));
            }
        }
        /// <summary>
        /// Retourne le nom du fichier de configuration utilisé par l'application spécifiée
        /// </summary>
        /// <param name="appId">Identifiant de l'application (par défaut: GenerateDefaultAppId())</param>
        /// <param name="baseDirectory">Dossier dans lequel sauvegarder les fichiers de configurations (par défaut: DefaultConfigurationDirectoryName)</param>
        /// <returns>Le fichier de configuration associé à l'application spécifiée</returns>
        private static string GenerateApplicationDefaultDocumentName(string appId = null, bool createDirectoryIfNotExists = true, string baseDirectory = null)
        {
            if (string.IsNullOrEmpty(appId))
                appId = GenerateDefaultAppId();
            // Only invalid path characters are rejected; separators still pass, so an id can point
            // into a subfolder.
            if (!((appId.IndexOfAny(System.IO.Path.GetInvalidPathChars()) < 0)))
                throw new ArgumentException("L'id de l'application n'est pas valide");
            if (string.IsNullOrEmpty(baseDirectory))
                baseDirectory = DefaultConfigurationDirectoryName;
            // The directory is created only when it is missing and creation is allowed.
            if (!((System.IO.Directory.Exists(baseDirectory) || !createDirectoryIfNotExists)))
                System.IO.Directory.CreateDirectory(baseDirectory);

            // For example, id "App.exe" gives "<base>\App.exe.db.config".
            return Path.Combine(baseDirectory, appId + ".db.config");
        }
    }
}
