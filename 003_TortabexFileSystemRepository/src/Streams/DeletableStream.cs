namespace Tortabex.FileSystem.Repository.Streams
{
    /// <summary>
    /// Flux pouvant être détruit du depot.
    /// </summary>
    public abstract class DeletableStream : System.IO.Stream
    {
        /// <summary>
        /// Delete un flux de façon a ce que l'appel à CanRead, CanSeek et CanWrite pendant une ecriture sur ce flux renvoie false.
        /// Les autres opérations sont soumises à des exceptions
        /// </summary>
        public abstract void Delete();

        /// <summary>
        /// Retourne true si le flux est supprimé.
        /// </summary>
        public abstract bool Deleted { get; }
    }
}
