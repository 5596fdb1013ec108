using System;
using System.IO;

namespace Tortabex.Data.DataFormatProviders
{
    /// <summary>
    /// Provider de sérialisation/désérialisation
    /// </summary>
    public interface IDataFormatProvider
    {
        /// <summary>
        /// Retourne le type géré par le provider
        /// </summary>
        /// <returns>Type</returns>
        Type GetValueType();

        /// <summary>
        /// Désérialiser un objet depuis un flux
        /// </summary>
        /// <param name="caller">Appelant</param>
        /// <param name="source">Flux source</param>
        /// <returns>Objet</returns>
        object FromStream(IDatabase caller, Stream source);

        /// <summary>
        /// Sérialiser un objet dans un flux
        /// </summary>
        /// <param name="caller">Appelant</param>
        /// <param name="target">Flux cible</param>
        /// <param name="value">Objet</param>
        void ToStream(IDatabase caller, Stream target, Object value);
    }
}
