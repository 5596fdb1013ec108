namespace Tortabex.Data.Implementation.Handles
{
    /// <summary>
    /// Objet du noyau lié à une node
    /// </summary>
    public class KernelObject
    {
        /// <summary>
        /// Identifiant de la node
        /// </summary>
        public ulong NodeId { get; set; }

        /// <summary>
        /// Identifiants des ancêtres de la node (triés), null tant qu'ils ne sont pas calculés
        /// </summary>
        public ulong[] ParentsTree { get; set; }

        /// <summary>
        /// L'objet a été supprimé
        /// </summary>
        public bool Deleted { get; set; }

        /// <summary>
        /// Nom de la node (en cache)
        /// </summary>
        public string Name { get; set; }
    }
}
