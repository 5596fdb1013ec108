/*
 * Walks through the database API end to end. It creates a file, and under config/app it writes a
 * value, typed properties, a named property, an indexed node and a blob, then commits and closes.
 * It then checks the file and reopens it to print everything back, expecting a ReadOnlyException
 * when a value is assigned. The last part makes the same round trip for one setting through
 * ApplicationConfigurationDocument, kept in the database file's folder.
 */
using System;
using System.IO;
using System.Text;
using Tortabex.Data;
using Tortabex.Data.Common.Exceptions;
using Tortabex.Data.Models;

namespace TortabexExample
{
    /// <summary>
    /// Creates a database file, writes a small tree, commits, checks and reopens it read-only.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // The first argument names the database file; without one it is example.tdb in the
            // working directory.
            string file = args.Length > 0 ? args[0] : "example.tdb";

            IDatabase db = TortabexDatabase.Create(file, true);
            IEntry app = db.RootKey.Child("config/app");
            app.ValueField.Value = "My application";
            app["version"].setValue(new Version(1, 2, 3));
            app["port"].setValue(8080);
            app["started"].setValue(new DateTime(2024, 1, 2, 3, 4, 5));
            app.Property("owner").ValueField.Value = "admin";
            // IndexedNodeAdd appends an indexed child, read back below by position as
            // IndexedNode(0).
            app.IndexedNodeAdd().ValueField.Value = "first item";
            byte[] blob = Encoding.UTF8.GetBytes("blob content");
            app["logo"].BlobStream.Write(blob, 0, blob.Length);
            db.Commit();
            db.Close();

            Exception reason;
            Console.WriteLine("IsValidFile: " + TortabexDatabase.IsValidFile(file, out reason));

            db = TortabexDatabase.Load(file, true);
            app = db.RootKey.Child("config/app");
            Console.WriteLine(app.FullPath + " = " + app.ValueField.Value);
            Console.WriteLine("  version = " + app["version"].getValue<Version>());
            Console.WriteLine("  port = " + app["port"].getValue<int>());
            Console.WriteLine("  started = " + app["started"].getValue<DateTime>().ToString("s"));
            Console.WriteLine("  " + app.Property("owner").FullPath + " = " + app.Property("owner").ValueField.Value);
            Console.WriteLine("  indexed node 0 = " + app.IndexedNode(0).ValueField.Value);
            // The buffer is sized from BlobStreamLength: 12 bytes for the UTF-8 text written
            // above.
            byte[] read = new byte[app["logo"].BlobStreamLength];
            app["logo"].BlobStream.Read(read, 0, read.Length);
            Console.WriteLine("  logo blob = " + Encoding.UTF8.GetString(read));
            Console.WriteLine("Created " + db.CreationDate + ", saved " + db.LastSavedDate);
            try
            {
                // Any exception other than ReadOnlyException is not caught here and ends the
                // program.
                app.ValueField.Value = "changed";
                Console.WriteLine("Write accepted (unexpected)");
            }
            catch (ReadOnlyException ex)
            {
                Console.WriteLine("Write refused: " + ex.Message);
            }
            db.Close();

            // An object model over a database: an application settings file beside the database file.
            string folder = Path.GetDirectoryName(Path.GetFullPath(file));
            // Opened with false to set and commit the theme, then again with true to read it back.
            ApplicationConfigurationDocument settings = new ApplicationConfigurationDocument("TortabexExample", false, folder);
            settings.ContentKey["theme"].setValue("dark");
            settings.Commit();
            settings.Close();
            settings = new ApplicationConfigurationDocument("TortabexExample", true, folder);
            Console.WriteLine("Settings theme = " + settings.ContentKey["theme"].getValue<string>());
            settings.Close();
            return 0;
        }
    }
}
