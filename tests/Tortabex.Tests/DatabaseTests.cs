using System;
using System.Globalization;
using System.IO;
using Tortabex.Data;
using Tortabex.Data.Common.Exceptions;
using Xunit;

namespace Tortabex.Tests
{
    public class DatabaseTests
    {
        static string TempFile()
        {
            string dir = Path.Combine(Path.GetTempPath(), "tortabex-tests");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, Guid.NewGuid().ToString("N") + ".tdb");
        }

        [Fact]
        public void CreateCommitAndLoadReadOnly()
        {
            string file = TempFile();
            IDatabase db = TortabexDatabase.Create(file, false);
            IEntry app = db.RootKey.Child("config/app");
            app.ValueField.Value = "root value";
            app["port"].setValue(8080);
            app.Property("p").ValueField.Value = "prop";
            db.Commit();
            db.Close();
            Assert.Throws<IOException>(() => TortabexDatabase.Create(file, false));

            IDatabase ro = TortabexDatabase.Load(file, true);
            IEntry read = ro.RootKey.Child("config/app");
            Assert.Equal("root value", read.ValueField.Value);
            Assert.Equal(8080, read["port"].getValue<int>());
            Assert.Equal("prop", read.Property("p").ValueField.Value);
            Assert.InRange(ro.CreationDate, DateTime.Now.AddMinutes(-5), DateTime.Now);
            Assert.InRange(ro.LastSavedDate, ro.CreationDate, DateTime.Now);
            ro.Close();

            string empty = TempFile();
            File.WriteAllBytes(empty, new byte[0]);
            Assert.Throws<IOException>(() => TortabexDatabase.Load(empty));
        }

        static string Committed()
        {
            string file = TempFile();
            IDatabase db = TortabexDatabase.Create(file, false);
            db.RootKey.Child("a").ValueField.Value = "x";
            db.Commit();
            db.Close();
            return file;
        }

        [Fact]
        public void TemporaryDatabaseCommitsToStreamAndFile()
        {
            IDatabase db = TortabexDatabase.Create(Path.GetTempPath());
            db.RootKey.Child("a").ValueField.Value = "x";
            Assert.Throws<InvalidOperationException>(() => db.Commit());
            MemoryStream ms = new MemoryStream();
            db.Commit(ms);
            string file = TempFile();
            db.Commit(file, false);
            db.Close();

            ms.Position = 0;
            db = TortabexDatabase.Load(ms);
            db.RootKey.Child("a").ValueField.Value = "changed";
            db.Commit();
            db.Close();
            Assert.True(ms.CanRead);
            ms.Position = 0;
            db = TortabexDatabase.Load(ms, true);
            Assert.Equal("changed", db.RootKey.Child("a").ValueField.Value);
            db.Close();
            db = TortabexDatabase.Load(file, true);
            Assert.Equal("x", db.RootKey.Child("a").ValueField.Value);
            db.Close();
            File.Delete(file);
        }

        [Fact]
        public void ReadOnlyRefusesWrites()
        {
            IDatabase db = TortabexDatabase.Load(Committed(), true);
            Assert.Throws<ReadOnlyException>(() => db.RootKey.Child("a").ValueField.Value = "y");
            Assert.Throws<ReadOnlyException>(() => db.Flush());
            db.Close();
        }
    }
}
