using System;
using System.IO;

namespace Tortabex.Data
{
    /// <summary>
    /// Contrat de champ de base de données
    /// </summary>
    public interface IField : IChildElement, IEquatable<IField>
    {
        /// <summary>
        /// Implémentation typée simple
        /// </summary>
        string Value { get; set; }

        /// <summary>
        /// Assigner la valeur du champ
        /// </summary>
        /// <typeparam name="T">Type primitif</typeparam>
        /// <param name="value">Valeur</param>
        void setValue<T>(T value);

        /// <summary>
        /// Obtenir la valeur du champ
        /// </summary>
        /// <typeparam name="T">Type primitif</typeparam>
        /// <param name="defaultValue">Valeur par défaut</param>
        /// <returns>Valeur</returns>
        T getValue<T>(T defaultValue = default(T));

        /// <summary>
        /// Flux de la valeur
        /// </summary>
        Stream ValueStream { get; }

        /// <summary>
        /// Flux blob associé au champ
        /// </summary>
        Stream BlobStream { get; }

        /// <summary>
        /// Taille du flux pour la valeur
        /// </summary>
        Int64 ValueStreamLength { get; }

        /// <summary>
        /// Taille du flux blob associé
        /// </summary>
        Int64 BlobStreamLength { get; }
    }
}
