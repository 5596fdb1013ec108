using System;
using System.Reflection;

namespace Tortabex.Data.DataFormatProviders
{
    /// <summary>
    /// Indique que le type spécifié peut être traité par Tortabex
    /// </summary>																									
    [AttributeUsage(
        /** Seulement s'applique aux classes, struct, enums, et interfaces */
        AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface)]
    public abstract class DSDataLayoutTypeAttribute : Attribute
    {
        /// <summary>
        /// Recupère le format de type associé à l'attribut appliqué
        /// </summary>
        public abstract IDataFormatProvider GetTypeFormat();
    }
    /// <summary>
    /// Indique que le type spécifié peut être traité par Tortabex
    /// sans methode de sérialization particulière.
    /// </summary>
    [AttributeUsage(
        /** Seulement s'applique aux classes, struct, enums, et interfaces */
        AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface)]
    public class DSAutoDataLayoutTypeAttribute : DSDataLayoutTypeAttribute
    {
        private Type t;
        private ConstructorInfo cachedConstructorInfo = null;
        public DSAutoDataLayoutTypeAttribute(Type t)
        {
            this.t = t;
        }
        protected virtual ConstructorInfo Constructor
        {
            get
            {
                // The constructor lookup is cached on first use; a missing one throws every time
                // since null is never stored.
                if (cachedConstructorInfo == null)
                {
                    // Only a public parameterless constructor is found.
                    cachedConstructorInfo = t.GetConstructor(new Type[0]);
                    if (cachedConstructorInfo == null)
                        throw new InvalidOperationException(string.Format("Impossible de trouver un constructeur sans paramètres pour {0}", t.FullName));
                }
                return cachedConstructorInfo;
            }
        }
        public override IDataFormatProvider GetTypeFormat()
        {
            // Each call builds a new provider instance, and a type not implementing
            // IDataFormatProvider throws on the cast.
            return (IDataFormatProvider) Constructor.Invoke(new object[0]);
        }
    }
}
