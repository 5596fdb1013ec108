using System.IO;
using Tortabex.Data.Common.Streams;
namespace Tortabex.Data
{
    /// <summary>
    /// A central point that helps multiple data containers to work together.
    /// </summary>
	public static class TortabexDatabase
	{
        public static bool IsValidFile(string fileName, out System.Exception checkException)
        {
            // Opens read-only; a missing file throws instead of returning false.
            using (FileStream stm = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                return IsValidStream(stm, out checkException);
            }
        }
        public static bool IsValidStream(Stream stream, out System.Exception checkException)
        {
            Implementation.Database.LoadHeaderFromStream(stream, out checkException);
            // Valid only when reading the header reports no exception; checkException carries the
            // reason.
            return checkException == null;
        }
        /// <summary>
        /// Creates a new instance of the database.
        /// </summary>
        /// <param name="cacheDirectory">specifies the directory to be used for cache or temporary file. if null the default one is used.</param>

		public static IDatabase Create(string cacheDirectory = null)
		{
            // Backed by a self-deleting temporary file, so the content is lost unless committed
            // elsewhere.
            return new Implementation.Database(TemporaryStream.Create(cacheDirectory), false, false, cacheDirectory);
		}
        /// <summary>
        /// Creates a new instance of the database.
        /// </summary>
        /// <param name="fileName">The file where the content of the database should be stored</param>
        /// <param name="canReplace">TRUE if we should replace the file if it already exists</param>
        /// <param name="cacheDirectory">specifies the directory to be used for cache or temporary file. if null the default one is used.</param>
        public static IDatabase Create(string fileName, bool canReplace, string cacheDirectory = null)
        {
            if (string.IsNullOrEmpty(fileName)) throw new System.ArgumentNullException("fileName");

            // An existing file is truncated only when canReplace is true.
            if (System.IO.File.Exists(fileName) && (!canReplace))
                throw new IOException(string.Format("Le fichier {0} existe déjà", fileName));
            FileStream file = new FileStream(fileName, FileMode.Create);
            // The file stream is kept open by the returned database, and closed if it fails.
            IDatabase tr;
            try { tr = Load(file, false, cacheDirectory); }
            catch { file.Dispose(); throw; }
            ((Implementation.Database)tr).LastCommitFile = fileName;
            ((Implementation.Database)tr).OwnsSourceStream = true;
            return tr;
        }
        /// <summary>
        /// Uses an existing file or creates a new one for the database.
        /// </summary>
        /// <param name="fileName">The file where the content of the database should be stored</param>
        /// <param name="cacheDirectory">specifies the directory to be used for cache or temporary file. if null the default one is used.</param>
		public static IDatabase OpenOrCreate(string fileName, string cacheDirectory = null)
        {
            if (string.IsNullOrEmpty(fileName)) throw new System.ArgumentNullException("fileName");
            // A missing or zero-length file is created fresh, because Load rejects empty files.
            if (!System.IO.File.Exists(fileName) || new FileInfo(fileName).Length <= 0) return Create(fileName, true,cacheDirectory);
            else return Load(fileName,false,cacheDirectory);
		}
        /// <summary>
        /// Loads an existing database. Fails if the file doesn't exist
        /// </summary>
        /// <param name="fileName">The file where the content of the database should be stored</param>
        /// <param name="readOnly">TRUE if we should open the file in read only state</param>
        /// <param name="cacheDirectory">specifies the directory to be used for cache or temporary file. if null the default one is used.</param>
        public static IDatabase Load(string fileName, bool readOnly = false, string cacheDirectory = null)
        {
            if (string.IsNullOrEmpty(fileName)) throw new System.ArgumentNullException("fileName");

            if ((!System.IO.File.Exists(fileName)) || (new FileInfo(fileName).Length <= 0))
                throw new IOException(string.Format("Le fichier {0} n'existe pas ou est vide",fileName));
            
            
            // In read-only mode the file is opened with read access only, so writes to it fail.
            FileStream file = new FileStream (fileName,System.IO.FileMode.Open, readOnly ? FileAccess.Read : FileAccess.ReadWrite);
            IDatabase tr;
            try { tr = Load(file, readOnly, cacheDirectory); }
            catch { file.Dispose(); throw; }
            
            ((Implementation.Database)tr).LastCommitFile = fileName;
            ((Implementation.Database)tr).OwnsSourceStream = true;
            return tr;
        }
        /// <summary>
        /// Loads the contents of the database from a stream
        /// </summary>
        /// <param name="stream">The stream that contains the database</param>
        /// <param name="readOnly">A boolean value that represents if this instance should allow/disallow write operations</param>
        /// <param name="cacheDirectory">specifies the directory to be used for cache or temporary file. if null the default one is used.</param>
        public static IDatabase Load(Stream stream, bool readOnly = false, string cacheDirectory = null)
        {
            if (stream == null) throw new  System.ArgumentNullException();
            // The stream becomes the commit target; file overloads then also set LastCommitFile.
            return new Implementation.Database(stream, readOnly, true, cacheDirectory) { LastCommitStream = stream };
        }
	}
}
