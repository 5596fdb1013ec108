/*
 * Hands out uniquely named entries under /global/objects of a database created in the constructor.
 * Database and root are static, so constructing another instance replaces them for every instance,
 * and Close sets both to null until another instance is constructed.
 */
namespace Tortabex.Data.Models
{
    public class TemporaryDatabase
    {
        private static IDatabase GlobalMemoryRepositoryDatabase { get; set; }

        private static IEntry GlobalMemoryRepositoryDatabaseRoot { get; set; }

        private static object sync = new object();

        public TemporaryDatabase()
        {
            GlobalMemoryRepositoryDatabase = TortabexDatabase.Create(null);
            GlobalMemoryRepositoryDatabaseRoot = GlobalMemoryRepositoryDatabase.RootKey.Child("/global/objects");
        }

        public IEntry GenerateInstanceKey()
        {
            // Draws GUIDs until the root has no child with that name, then returns the child under
            // that name; the lock keeps two callers from checking the same name at once.
            lock (sync)
            {
                System.Guid v;
                do
                {
                    v = System.Guid.NewGuid();
                } while (GlobalMemoryRepositoryDatabaseRoot.ChildExists(v.ToString()));
                return GlobalMemoryRepositoryDatabaseRoot.Child(v.ToString());
            }
        }

        public void Close()
        {
            lock (sync)
            {
                if (GlobalMemoryRepositoryDatabase != null)
                    GlobalMemoryRepositoryDatabase.Close();
                GlobalMemoryRepositoryDatabase = null;
                GlobalMemoryRepositoryDatabaseRoot = null;
            }
        }
    }
}
