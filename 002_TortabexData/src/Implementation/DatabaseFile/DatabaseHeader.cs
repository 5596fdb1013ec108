using System;
using System.Runtime.InteropServices;

namespace Tortabex.Data.Implementation.DatabaseFile
{
    /// <summary>
    /// Structure de l'entête
    /// </summary>
    public struct DatabaseHeader
    {
        /// <summary>
        /// The signature is marshalled as a fixed 32-character string; longer values are truncated
        /// when marshalled.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public String signature;                    // Signature du fichier : Identification du fichier

        public UInt64 formatVersion;                // Version du format du fichier

        /// <summary>
        /// Dates are kept as 64-bit integers rather than DateTime so the struct stays blittable in
        /// size.
        /// </summary>
        public Int64 creationDate;                  // Date de création du fichier
        public Int64 lastSaveDate;                  // Date de la dernière sauvegarde

        /// <summary>
        /// Block and page sizes are 16-bit, so each is limited to 65535.
        /// </summary>
        public UInt16 diskBlockSize;                // Taille d'un bloc disque
        public UInt16 diskPageSize;                 // Taille d'une page disque

        public UInt16 objectBlockSize;              // Taille d'un bloc objet
        public UInt16 objectPageSize;               // Taille d'une page objet

        public UInt64 kernelHeaderBlock;            // Bloc de la sous-entête kernel
        public UInt64 objectHeaderBlock;            // Bloc de la sous-entête objet

        public UInt64 primaryRootNode;              // Noeud racine primaire

        /// <summary>
        /// Holds a DataStringEncoding value as its underlying byte.
        /// </summary>
        public Byte stringEncoding;                 // Encodage des chaînes

        public UInt16 reservedBytes;                // Bytes réservés
    }
}
