/*
 * Exercises the embedded database through IDatabase and IEntry, and a few kernel and cache classes
 * directly. Most tests create a database on a unique temporary file or with no file at all, then
 * write through entries and fields. They then Commit, Flush or just Close, and reopen with Load to
 * see what was kept. Commit and Close must come before a Load of the same file, and read-only
 * loads are used to check contents without changing them. The kernel tests build BlocksManager,
 * BitmapManager and ChainManager by hand over a MemoryStream to check chain repacking, string
 * placement and page trimming.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Tortabex.Data;
using Tortabex.Data.Common.Exceptions;
using Tortabex.Data.Kernel;
using Tortabex.Data.Kernel.Caching;
using Xunit;

namespace Tortabex.Tests
{
    public class DatabaseTests
    {
        /// <summary>
        /// Returns a fresh path under a shared tortabex-tests folder. The GUID in "N" form (32 hex
        /// digits, no dashes) keeps tests from colliding, and the file itself is not created here.
        /// </summary>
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
            // Create with false fails on an existing file, as checked below, so a new unique path
            // is required.
            IDatabase db = TortabexDatabase.Create(file, false);
            IEntry app = db.RootKey.Child("config/app");
            app.ValueField.Value = "root value";
            app["port"].setValue(8080);
            app.Property("p").ValueField.Value = "prop";
            // Commit before Close is what makes the three values visible to the Load below;
            // NewFileClosedBeforeCommitReopensEmpty checks the opposite case.
            db.Commit();
            db.Close();
            // The file now exists, so creating it again with the same false argument is expected
            // to throw IOException rather than replace it.
            Assert.Throws<IOException>(() => TortabexDatabase.Create(file, false));

            IDatabase ro = TortabexDatabase.Load(file, true);
            IEntry read = ro.RootKey.Child("config/app");
            Assert.Equal("root value", read.ValueField.Value);
            Assert.Equal(8080, read["port"].getValue<int>());
            Assert.Equal("prop", read.Property("p").ValueField.Value);
            // Dates are compared with local time: creation within the last five minutes, last save
            // no earlier than creation.
            Assert.InRange(ro.CreationDate, DateTime.Now.AddMinutes(-5), DateTime.Now);
            Assert.InRange(ro.LastSavedDate, ro.CreationDate, DateTime.Now);
            ro.Close();

            string empty = TempFile();
            // A zero-length file has nothing to read, so Load is expected to reject it with
            // IOException.
            File.WriteAllBytes(empty, new byte[0]);
            Assert.Throws<IOException>(() => TortabexDatabase.Load(empty));
        }

        /// <summary>
        /// Builds a committed file holding entry "a" with value "x" and returns its path, for tests
        /// that need existing data.
        /// </summary>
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
            // Given only a directory, the database has no file to commit to, so the bare Commit
            // below throws. Commit with a stream or a path writes a copy instead.
            IDatabase db = TortabexDatabase.Create(Path.GetTempPath());
            db.RootKey.Child("a").ValueField.Value = "x";
            Assert.Throws<InvalidOperationException>(() => db.Commit());
            MemoryStream ms = new MemoryStream();
            db.Commit(ms);
            string file = TempFile();
            db.Commit(file, false);
            db.Close();

            // Rewinds so that Load reads the snapshot from its start.
            ms.Position = 0;
            db = TortabexDatabase.Load(ms);
            db.RootKey.Child("a").ValueField.Value = "changed";
            // A database loaded from a stream commits back into that same stream. Close leaves the
            // caller's stream usable, as the CanRead check shows.
            db.Commit();
            db.Close();
            Assert.True(ms.CanRead);
            ms.Position = 0;
            db = TortabexDatabase.Load(ms, true);
            Assert.Equal("changed", db.RootKey.Child("a").ValueField.Value);
            db.Close();
            db = TortabexDatabase.Load(file, true);
            // The file copy was written before the change, so it still holds "x".
            Assert.Equal("x", db.RootKey.Child("a").ValueField.Value);
            db.Close();
            File.Delete(file);
        }

        [Fact]
        public void NewFileClosedBeforeCommitReopensEmpty()
        {
            string file = TempFile();
            IDatabase db = TortabexDatabase.Create(file, false);
            db.RootKey.Child("a").ValueField.Value = "unsaved";
            // Closing without Commit drops the change, so the reopened file has no "a" child.
            db.Close();
            db = TortabexDatabase.Load(file);
            Assert.False(db.RootKey.ChildExists("a"));
            db.Close();
        }

        [Fact]
        public void ReadOnlyRefusesWrites()
        {
            IDatabase db = TortabexDatabase.Load(Committed(), true);
            Assert.Throws<ReadOnlyException>(() => db.RootKey.Child("a").ValueField.Value = "y");
            // Flush counts as a write, so a read-only database refuses it too.
            Assert.Throws<ReadOnlyException>(() => db.Flush());
            db.Close();
        }

        [Fact]
        public void IsValidFileAndStream()
        {
            Exception reason;
            Assert.True(TortabexDatabase.IsValidFile(Committed(), out reason));
            Assert.Null(reason);
            // 2048 zero bytes are expected to fail with InvalidDataException. 4 bytes fail too,
            // with a message expected to contain the fragment checked below.
            Assert.False(TortabexDatabase.IsValidStream(new MemoryStream(new byte[2048]), out reason));
            Assert.IsType<InvalidDataException>(reason);
            Assert.False(TortabexDatabase.IsValidStream(new MemoryStream(new byte[4]), out reason));
            Assert.Contains("court", reason.Message);
        }

        [Fact]
        public void Tree()
        {
            IDatabase db = TortabexDatabase.Create(Path.GetTempPath());
            IEntry root = db.RootKey, e = root.Child("e");
            // Inserting at 0 after the add shifts i0 to index 1, which is why IndexedNode(1)
            // equals i0 below.
            IEntry c = e.Child("c/d"), p = e.Property("p"), i0 = e.IndexedNodeAdd(), i1 = e.IndexedNodeInsert(0);
            IEntry found;
            Assert.True(e.ChildExists("c") && e.TryGetChild("c/d", out found) && found.Equals(c));
            Assert.False(e.TryGetChild("zz", out found));
            // Child("c/d") adds only "c" directly under e, so ChildCount is 1 and "d" is a
            // grandchild.
            Assert.Equal(new[] { 1, 1, 2 }, new[] { e.ChildCount, e.PropertyCount, e.IndexedNodeCount });
            Assert.True(e.IndexedNode(1).Equals(i0) && p.IsProperty && i0.IsIndexed);
            Assert.True(i0.Parent.Equals(e) && p.Parent.Equals(e) && c.Parent.Parent.Equals(e));
            Assert.Equal("/e/c/d", c.FullPath);
            // Paths join children with "/" and name a property after ":".
            Assert.Equal("/e:p", p.FullPath);
            Assert.Equal("/c/d", c.FullPathFrom(e, false));
            Assert.True(c.IsChildOf(e) && !e.IsChildOf(c));
            e["f"].Value = "v";
            e["g"].Value = "w";
            // Renaming onto an existing sibling name is refused. Renaming to a free name keeps the
            // field's value under the new name.
            Assert.Throws<DuplicateKeyNameException>(() => e["f"].Name = "g");
            e["f"].Name = "h";
            Assert.Equal("v", e["h"].Value);
            Assert.True(e["h"].Parent.Equals(e));
            Assert.Throws<DuplicateKeyNameException>(() => e.Child("x").Name = "c");
            c.Parent.Name = "c2";
            Assert.Equal("/e/c2/d", c.FullPath);
            // Deleting "c2" invalidates handles to its descendants, so using c afterwards throws
            // ObjectDisposedException.
            c.Parent.Delete();
            Assert.Throws<ObjectDisposedException>(() => c.Child("z"));
            Assert.False(e.ChildExists("c2"));
            e.ClearFields();
            e.ClearIndexedNodes();
            e.ClearProperties();
            // The test expects one field to remain after ClearFields and the child "x" to survive
            // the three partial clears. ClearAll then removes children as well.
            Assert.Equal(new[] { 1, 0, 0, 1 }, new[] { e.FieldCount, e.IndexedNodeCount, e.PropertyCount, e.ChildCount });
            e.ClearAll();
            Assert.Equal(0, e.ChildCount);
            db.Close();
        }

        [Fact]
        public void DeletingChildrenKeepsTheOthers()
        {
            IDatabase db = TortabexDatabase.Create(Path.GetTempPath());
            IEntry r = db.RootKey;
            // Each of the 30 children gets a grandchild with a field, so every deletion frees more
            // than a single node.
            for (int i = 0; i < 30; i++) r.Child("e" + i + "/x")["f"].Value = "v";
            // Deletes the even-numbered children e0, e2 … e28, which leaves 15.
            for (int i = 0; i < 30; i += 2) r.Child("e" + i).Delete();
            Assert.Equal(15, new List<string>(r.GetChildNames()).Count);
            Assert.Equal(15, r.ChildCount);
            // After the flush, new children are added where space was freed, and the odd survivors
            // must still read "v".
            db.Flush();
            for (int i = 0; i < 30; i += 2) r.Child("n" + i + "/x")["f"].Value = "n";
            for (int i = 1; i < 30; i += 2) Assert.Equal("v", r.Child("e" + i + "/x")["f"].Value);
            db.Close();
        }

        /// <summary>
        /// The type name serves as the field name, so each type round-trips in its own field of e.
        /// </summary>
        static void RoundTrip<T>(IEntry e, T value)
        {
            e[typeof(T).Name].setValue(value);
            Assert.Equal(value, e[typeof(T).Name].getValue<T>());
        }

        [Fact]
        public void TypedValues()
        {
            IDatabase db = TortabexDatabase.Create(Path.GetTempPath());
            IEntry e = db.RootKey.Child("t");
            RoundTrip(e, "texte é");
            RoundTrip(e, -42);
            RoundTrip(e, long.MaxValue);
            RoundTrip(e, 3.25);
            RoundTrip(e, true);
            RoundTrip(e, new DateTime(2020, 5, 6, 7, 8, 9));
            RoundTrip(e, new Version(1, 2, 3, 4));
            RoundTrip(e, CultureInfo.GetCultureInfo("fr-FR"));
            RoundTrip(e, typeof(Uri));
            RoundTrip(e, FileAttributes.Hidden | FileAttributes.ReadOnly);
            RoundTrip(e, DayOfWeek.Friday);
            RoundTrip(e, System.Net.Sockets.SocketError.SocketError);
            RoundTrip(e, Guid.NewGuid());
            RoundTrip(e, new[] { 1, 2, 3 });
            // "empty" was never written, so getValue with a default returns that default, 7.
            Assert.Equal(7, e["empty"].getValue(7));
            // The encoding applies to strings written afterwards, so the next value is stored as
            // UTF-8.
            db.StringEncoding = DataStringEncoding.UTF8;
            e.ValueField.Value = "utf8 é";
            // "utf8 é" is 7 bytes in UTF-8 because é takes two. The test expects the value stream
            // to hold 5 bytes beyond that.
            Assert.Equal(5 + 7, e.ValueField.ValueStreamLength);
            Assert.Equal("utf8 é", e.ValueField.Value);
            db.Close();
        }

        [Fact]
        public void ValueAndBlobStreams()
        {
            string file = TempFile();
            IDatabase db = TortabexDatabase.Create(file, false);
            IField f = db.RootKey.Child("s")["data"];
            byte[] data = new byte[5000];
            // i % 251 + 1 ranges from 1 to 251, so no data byte is zero and any zero read back
            // must come from truncation or growth.
            for (int i = 0; i < data.Length; i++) data[i] = (byte)(i % 251 + 1);
            f.ValueStream.Write(data, 0, 200);
            // Shrinking to 2 and growing back to 10 must zero bytes 2 to 9 rather than restore
            // them. So read[1] is data[1] but read[2] is 0.
            f.ValueStream.SetLength(10);
            f.ValueStream.SetLength(2);
            f.ValueStream.SetLength(10);
            f.BlobStream.Write(data, 0, data.Length);
            f.BlobStream.SetLength(4000);
            db.Commit();
            db.Close();

            db = TortabexDatabase.Load(file, true);
            f = db.RootKey.Child("s")["data"];
            Assert.Equal(new long[] { 10, 4000 }, new[] { f.ValueStreamLength, f.BlobStreamLength });
            byte[] read = new byte[4000];
            f.ValueStream.Position = 0;
            // Asking for 100 bytes returns only the 10 that exist.
            Assert.Equal(10, f.ValueStream.Read(read, 0, 100));
            Assert.Equal(new byte[] { data[1], 0 }, new[] { read[1], read[2] });
            // From position 10, seeking back 20 would go below zero. The test expects the position
            // to end at 0 and the next byte to be data[0].
            Assert.Equal(0, f.ValueStream.Seek(-20, SeekOrigin.Current));
            Assert.Equal(data[0], f.ValueStream.ReadByte());
            f.BlobStream.Position = 0;
            Assert.Equal(4000, new BinaryReader(f.BlobStream).Read(read, 0, 4000));
            Assert.Equal(data[3999], read[3999]);
            db.Close();
        }

        [Fact]
        public void KernelBlocksAndChains()
        {
            BlocksManager blocks = new BlocksManager(new MemoryStream(), false, 64, 64, 2, 2, 0);
            ChainManager chains = new ChainManager(new BitmapManager(blocks, 64), 2);
            // chain gets two blocks, so it has a next block. spare is allocated first and then
            // released, which leaves a free block for the repack.
            ulong spare = chains.Chain_Alloc(1), chain = chains.Chain_Alloc(2), oldNext = chains.Stat_Chain_GetNext(chain), newNext;
            chains.Chain_Release(spare);
            // Repack_Next is expected to move the chain's next block into the freed spare block
            // and free the old one.
            chains.Repack_Next(chain, out newNext);
            Assert.True(newNext == spare && chains.Bitmap.Bitmap_IsFreeBlock(oldNext));

            // Strings are written at offsets 54 and 130 of the chain and must read back unchanged
            // from the same offsets.
            chains.Utils_Chain_WriteString(chain, 54, "straddles", false);
            Assert.Equal("straddles", chains.Utils_Chain_ReadString(chain, 54));
            chains.Utils_Chain_WriteString(chain, 130, "beyond", false);
            Assert.Equal("beyond", chains.Utils_Chain_ReadString(chain, 130));

            // A byte written into an extended page must not come back after Page_Trim and a new
            // Page_Extend, so the reread gives 0.
            blocks.Page_Extend();
            blocks.Block_Low_Write(64 + 5, new byte[] { 7 }, 0, 1, 0);
            blocks.Page_Trim();
            blocks.Page_Extend();
            byte[] read = new byte[1];
            blocks.Block_Low_Read(64 + 5, read, 0, 1, 0);
            Assert.Equal(0, read[0]);
        }

        [Fact]
        public void NodesCacheMissSkipsLockedSlots()
        {
            // Three slots: 0 and 1 are valid, 1 holds key 1, and 2 is locked below.
            NodesCache cache = new NodesCache(3);
            NodesCacheItem item;
            cache.CacheItems[0].valid = cache.CacheItems[1].valid = true;
            cache.CacheItems[1].key = 1;
            // A slot handed out locked and not yet filled.
            cache.CacheItems[2].lockUsage = true;
            // Key 5 is not cached, so Get misses and hands back a slot to reuse. The test expects
            // slot 1, passing over the locked slot 2.
            Assert.False(cache.Get(5, out item));
            Assert.Same(cache.CacheItems[1], item);
        }

        [Fact]
        public void FlushAndSafeStateKeepDataWithoutCommit()
        {
            string file = TempFile();
            IDatabase db = TortabexDatabase.Create(file, false);
            // "a" is only flushed. "b" is written after EnsureSafeState is set, with no Flush or
            // Commit, and both must survive Close.
            db.RootKey.Child("a").ValueField.Value = "flushed";
            db.Flush();
            db.EnsureSafeState = true;
            db.RootKey.Child("b")["n"].setValue(5);
            IField blob = db.RootKey.Child("x")["b"];
            // The 3000-byte blob is written and deleted before Close, and the reopen must still
            // show the other values intact.
            blob.BlobStream.Write(new byte[3000], 0, 3000);
            blob.Delete();
            db.Close();
            db = TortabexDatabase.Load(file, true);
            Assert.Equal("flushed", db.RootKey.Child("a").ValueField.Value);
            Assert.Equal(5, db.RootKey.Child("b")["n"].getValue<int>());
            db.Close();
        }
    }
}
