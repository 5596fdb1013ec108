namespace Tortabex.Data
{
    /// <summary>
    /// Contrat d'un objet enfant
    /// </summary>
    public interface IChildElement
    {
        /// <summary>
        /// Database parente
        /// </summary>
        IDatabase ParentDatabase { get; }

        /// <summary>
        /// Noeud parent
        /// </summary>
        IEntry Parent { get; }
        
        /// <summary>
        /// Nom de l'élément
        /// </summary>
        string Name { get; set; }
        
        /// <summary>
        /// Indique si en lecture seule
        /// </summary>
        bool ReadOnly { get; }

        /// <summary>
        /// Suppression
        /// </summary>
        void Delete();
        
        /// <summary>
        /// Indique si supprimé
        /// </summary>
        bool Deleted { get; }

        /// <summary>
        /// Indique si parent
        /// </summary>
        /// <param name="testNode">Noeud à vérifier</param>
        /// <returns>Vrai si parent</returns>
        bool IsChildOf(IEntry testNode);
    }
}
