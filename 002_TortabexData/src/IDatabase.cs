using System;
using System.IO;
using Tortabex.FileSystem;
using Tortabex.Data.DataFormatProviders;

namespace Tortabex.Data
{
    /// <summary>
    /// Représente un composant de base de données
    /// </summary>
    public interface IDatabase : IDisposable
    {
        /// <summary>
        /// Date de création de la base
        /// </summary>
        DateTime CreationDate { get; }

        /// <summary>
        /// Date de la dernière sauvegarde du fichier
        /// </summary>
        DateTime LastSavedDate { get; }

        /// <summary>
        /// Taille en octets du flux source
        /// </summary>
        Int64 SourceSize { get; }

        /// <summary>
        /// Chaîne utilisée par le système pour l'encodage et le décodage des chaînes de caractères.
        /// L'encodage par défaut est l'encodage UTF-8
        /// </summary>
        DataStringEncoding StringEncoding { get; set; }

        /// <summary>
        /// Noeud racine interne
        /// </summary>
        IEntry InternalRootKey { get; }

        /// <summary>
        /// Noeud racine
        /// </summary>
        IEntry RootKey { get; }

        /// <summary>
        /// Clot la lecture du fichier source et accepte les opérations liées à la lecture.
        /// Après cela, la lecture n'est plus possible par ce biais et les modifications ne seront enregistrées qu'après l'appel de Update (ou avec l'appel de NextUpdate suivi de Flush)
        /// </summary>
        void ReadSourceComplete();

        /// <summary>
        /// Commit dans un flux
        /// </summary>
        /// <param name="Output">Flux de sortie</param>
        void Commit(Stream Output);

        /// <summary>
        /// Commit dans un fichier
        /// </summary>
        /// <param name="FileName">Fichier cible</param>
        /// <param name="canOverwrite">True pour écraser</param>
        void Commit(string FileName, bool canOverwrite = false);

        /// <summary>
        /// Commiter
        /// </summary>
        void Commit();

        /// <summary>
        /// VIDE LE CONTENU
        /// </summary>
        void Flush();

        /// <summary>
        /// Ferme la base de données
        /// </summary>
        void Close();

        /// <summary>
        /// Fermé ?
        /// </summary>
        bool Closed { get; }

        /// <summary>
        /// Gestionnaire des formats de données
        /// </summary>
        DataFormatsManager FormatsManager { get; }

        /// <summary>
        /// Lecture seule
        /// </summary>
        bool ReadOnly { get; }

        /// <summary>
        /// Indique s'il faut utiliser les sauvegardes de sécurité
        /// </summary>
        bool EnsureSafeState { get; set; }
    }
}
