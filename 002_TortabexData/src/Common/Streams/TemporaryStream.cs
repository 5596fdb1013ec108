/*
 * Provides scratch files that delete themselves. The static Create overloads hold a shared lock
 * while they pick a free numbered .tmp name under a cache folder, make sure its directory exists
 * and open the file as a TemporaryStream. The stream is opened with FileOptions.DeleteOnClose, and
 * Close also deletes the path, so the file is removed when the stream is closed or finalized,
 * unless CanClose is false. The default folders sit under the user's application-data folder,
 * which is resolved once and then reused. CreateTemporaryDirectory separately reserves a hidden,
 * numbered directory under the temp folder.
 */
using System;
using System.IO;

namespace Tortabex.Data.Common.Streams
{
    /// <summary>
    /// Représente un flot de cache, qui sera effacé automatiquement lors de sa fermeture
    /// </summary>
    public class TemporaryStream : FileStream
    {
        /// <summary>
        /// Full path passed to the constructor; Close deletes this path after the handle is closed.
        /// </summary>
        protected readonly string tmpFileName;
        private bool canClose;
        /// <summary>
        /// Application-data path that BaseDataDirectory caches on its first read; it stays null
        /// until then.
        /// </summary>
        private static string baseDataDirectory = null;
        public static string CreateTemporaryDirectory(string TagName)
        {
            string BaseDirectory = TempDirectoryName;
            int index = -1;
            string tmpdir = null;
            // Tries TagName_0, TagName_1 and so on under the temp folder until no directory has
            // that name; for example, if TagName_0 already exists, the result ends in TagName_1.
            do
            {
                index++;
                tmpdir = BaseDirectory + TagName + "_" + index;
            } while (Directory.Exists(tmpdir));
            DirectoryInfo info = new DirectoryInfo(tmpdir);
            
            info.Create();
            // Assigning Hidden replaces the directory's whole attribute set rather than adding one
            // flag to it.
            info.Attributes = FileAttributes.Hidden;
            return tmpdir;
        }
        public static TemporaryStream Create()
        {
            return Create(true);
        }
        protected static string BaseDataDirectory
        {
            get
            {
                if (baseDataDirectory == null)
                {
                    baseDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                }
                return baseDataDirectory;
            }
        }
        
        public static TemporaryStream Create(bool exclusive_access)
        {
            return Create(exclusive_access, CacheDirectoryName);
        }
        public static TemporaryStream Create(string cacheDirectory)
        {
            return Create(true, cacheDirectory);
        }
        public static TemporaryStream Create(bool exclusive_access,string cacheDirectory)
        {
            // A null or empty folder falls back to the default cache folder.
            if (string.IsNullOrEmpty(cacheDirectory)) cacheDirectory = CacheDirectoryName;
            // The lock spans both the choice of name and the creation of the file, so two threads
            // in this process cannot pick the same free number before either file exists.
            lock (globalLock)
            {
                string tmp = GenerateTempFileName(cacheDirectory);
                if (!Directory.Exists(Path.GetDirectoryName(tmp)))
                    Directory.CreateDirectory(Path.GetDirectoryName(tmp));
                return new TemporaryStream(tmp, exclusive_access);
            }
        }
        public static string CacheDirectoryName
        {
            get
            {
                return BaseDataDirectory +
                        Path.DirectorySeparatorChar + "ElleNia" +
                        Path.DirectorySeparatorChar + "Programs" +
                        Path.DirectorySeparatorChar + "Cache" +
                        Path.DirectorySeparatorChar;
            }
        }
        public static string TempDirectoryName
        {
            get
            {
                return BaseDataDirectory +
                        Path.DirectorySeparatorChar + "ElleNia" +
                        Path.DirectorySeparatorChar + "Programs" +
                        Path.DirectorySeparatorChar + "Temp" +
                        Path.DirectorySeparatorChar;
            }
        }

        public static string GenerateTempFileName()
        {
            return GenerateTempFileName(TempDirectoryName);
        }
        public static string GenerateTempFileName(string basefile)
        {
            
            int i = 0;
            string tmpFileName = null;
            // Each name is the base string, then the counter, then .tmp, with no separator added,
            // so the base must end in a separator for the file to land inside that folder. If
            // 0.tmp and 1.tmp exist, 2.tmp is returned. A directory with the candidate name also
            // counts as taken.
            while (File.Exists(tmpFileName = (basefile + i.ToString() + ".tmp")) || Directory.Exists(tmpFileName = basefile + i.ToString() + ".tmp"))
			{
                i++;
                // The search ends with an exception once the counter reaches int.MaxValue.
                if (i == int.MaxValue) throw new StackOverflowException();
			}
            string basedir = Path.GetDirectoryName(tmpFileName);
            if (!Directory.Exists(basedir))
                Directory.CreateDirectory(basedir);
            return tmpFileName;
            
        }
        
        public TemporaryStream(string FileName)
            : this(FileName, true) { }

        [NonSerialized()]
        private bool closed = false;
        /// <summary>
        /// FileMode.Create truncates any existing file at this path. The 512-byte buffer is passed
        /// along with DeleteOnClose, which makes the OS remove the file when the handle closes.
        /// </summary>
        public TemporaryStream(string FileName, bool exclusive_access)
            : base(FileName,
                   FileMode.Create,
                   FileAccess.ReadWrite,
                   GetFileShare(exclusive_access),
                   512,
                   FileOptions.DeleteOnClose)
        {
            tmpFileName = FileName;
            CanClose = true;
        }
        private static FileShare GetFileShare(bool exclusive_access)
        {
            // Only Windows platforms honour exclusive_access by using FileShare.None; on every
            // other platform other readers are always allowed.
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Win32S:
                case PlatformID.Win32Windows:
                case PlatformID.Win32NT:
                case PlatformID.WinCE:
                case PlatformID.Xbox:
                    return exclusive_access ? FileShare.None : FileShare.Read;
                default:
                    return FileShare.Read;
            }
        }
        /// <summary>
        /// Property that can be used in subclasses to prevent the stream being closed
        /// </summary>
        public virtual bool CanClose
        {
            get
            {
                return canClose;
            }
            set
            {
                canClose = value;
            }
        }

        public override void Close()
        {
            // While CanClose is false, Close does nothing, so the file stays open and in place.
            if (!CanClose) return;
            // The closed flag makes the close-and-delete run only once, even if Close is called
            // again later or by the finalizer.
            if (!closed)
            {
                base.Close();
                closed = true;
                try
                {
                    // Failures to delete are ignored; the file may already be gone through
                    // DeleteOnClose.
                    File.Delete(tmpFileName);
                }
                catch { }
            }
        }
        ~TemporaryStream()
        {
            Close();
        }
        private static object globalLock = new object();
    }
}
