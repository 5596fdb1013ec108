/*
 * Exercises the model classes built on IEntry: ListObject, the container and tree wrappers,
 * CompoundDocument, ValidatingKeyObject, ApplicationConfigurationDocument, InstanceTreeManager,
 * TemporaryDatabase and MergingManager. Small nested subclasses supply what the abstract bases
 * need. That is an identity mapping between keys and entry names, and a factory that wraps each
 * entry in an item object. Each test writes through the model, often commits and reopens, and
 * checks both the model view and the raw entries beneath it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Tortabex.Data;
using Tortabex.Data.Common.Exceptions;
using Tortabex.Data.Models;
using Tortabex.Data.Models.Merging;
using Tortabex.Data.Models.Storage;
using Xunit;

namespace Tortabex.Tests
{
    public class ModelsTests
    {
        /// <summary>
        /// Each call makes its own directory, so document files with fixed names cannot clash
        /// between tests.
        /// </summary>
        static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "tbxm-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Keys and entry names are the same string here, and each item wraps its entry in a
        /// StreamContainerItem.
        /// </summary>
        class Streams : ContainerObject<string, StreamContainerItem>
        {
            public Streams(IEntry e) : base(e) { }
            protected override string MapNameForKey(string key) { return key; }
            protected override string MapKeyForName(string name) { return name; }
            protected override StreamContainerItem ObjectForKey(string key, IEntry entry) { return new StreamContainerItem(entry); }
        }

        /// <summary>
        /// Uses the same identity mapping on the deletable base, whose Count drops when an item is
        /// deleted.
        /// </summary>
        class DeletableStreams : DeletableContainerObject<string, StreamContainerItem>
        {
            public DeletableStreams(IEntry e) : base(e) { }
            protected override string MapNameForKey(string key) { return key; }
            protected override string MapKeyForName(string name) { return name; }
            protected override StreamContainerItem ObjectForKey(string key, IEntry entry) { return new StreamContainerItem(entry); }
        }

        class Folders : TreeObject<Folders.Folder>
        {
            /// <summary>
            /// LoadObject wraps every tree key in a Folder tied to this tree.
            /// </summary>
            public class Folder : TreeItemObject { public Folder(Folders c, IEntry k) : base(c, k) { } }
            public Folders(IEntry e) : base(e) { }
            protected override Folder LoadObject(IEntry key) { return new Folder(this, key); }
        }

        class Doc : CompoundDocument
        {
            public Doc(string file, bool readOnly) : base(file, readOnly) { }
            /// <summary>
            /// A fixed type identifier is checked on open, so a document of another kind is refused
            /// at the end of the compound-document test.
            /// </summary>
            protected override Guid DatabaseTypeIdentifier { get { return new Guid("11111111-2222-3333-4444-555555555555"); } }
            protected override string DatabaseTypeIdentifierName { get { return "Test document"; } }
        }

        class Person : ValidatingKeyObject
        {
            public Person(IEntry e) : base(e) { }
            /// <summary>
            /// Get and Set go through the staging in ValidatingKeyObject, so the "name" field is
            /// written only on Commit.
            /// </summary>
            public string Name { get { return Get<string>("name"); } set { Set("name", value); } }
        }

        [Fact]
        public void ListObjectEditsAndKeepsItemsAcrossReopen()
        {
            string file = Path.Combine(NewDir(), "list.db");
            IDatabase db = TortabexDatabase.Create(file, false);
            ListObject<int> list = new ListObject<int>(db.RootKey.Child("list"));
            // Trace: Add 1 and Add 3 give [1,3]; Insert(1,2) gives [1,2,3]; Add 9 and Add 4 give
            // [1,2,3,9,4]; list[3]=8 gives [1,2,3,8,4]; Remove(8) gives [1,2,3,4]; RemoveAt(3)
            // leaves [1,2,3].
            list.Add(1); list.Add(3); list.Insert(1, 2); list.Add(9); list.Add(4);
            list[3] = 8;
            Assert.True(list.Remove(8));
            Assert.False(list.Remove(42));
            list.RemoveAt(3);
            Assert.Equal(new[] { 1, 2, 3 }, list.ToArray());
            Assert.True(list.Contains(3));
            Assert.Equal(2, list.IndexOf(3));
            // The out-of-range message is expected to name the bad index.
            var ex = Assert.Throws<ArgumentOutOfRangeException>(() => list[5]);
            Assert.Contains("5", ex.Message);
            db.Commit(); db.Close();

            db = TortabexDatabase.Load(file, true);
            list = new ListObject<int>(db.RootKey.Child("list"));
            int[] copy = new int[4];
            // Copying at offset 1 leaves copy[0] at its default of 0.
            list.CopyTo(copy, 1);
            Assert.Equal(new[] { 0, 1, 2, 3 }, copy);
            Assert.Equal(3, list.Count);
            db.Close();
            // Reopened writable this time, since Clear changes the list.
            db = TortabexDatabase.Load(file);
            list = new ListObject<int>(db.RootKey.Child("list"));
            list.Clear();
            Assert.Empty(list);
            db.Close();
        }

        [Fact]
        public void ContainersCreateFindListAndDropItems()
        {
            IDatabase db = TortabexDatabase.Create();
            Streams streams = new Streams(db.RootKey.Child("s"));
            streams["a"].Data.Write(new byte[] { 1, 2, 3 }, 0, 3);
            // Passing false looks up without creating. It returns the cached object for "a" and
            // throws for the missing "b".
            Assert.Same(streams["a"], streams["a", false]);
            Assert.Throws<KeyNotFoundException>(() => streams["b", false]);
            StreamContainerItem item;
            Assert.False(streams.TryGetItem("b", out item));
            // The default indexer creates "b"; ToString only forces the access.
            streams["b"].ToString();
            Assert.True(streams.TryGetItem("a", out item));
            Assert.Equal(3, item.DataLength);
            Assert.Equal(new[] { "a", "b" }, streams.Keys.OrderBy(k => k));
            Assert.Equal(2, streams.Items.Length);
            Assert.Equal(2, streams.Entries.Length);
            item.Delete();
            Assert.True(item.Deleted);
            Assert.False(streams.ItemExists("a"));
            // After deletion the entry is gone, and a later lookup creates a new object rather
            // than reviving the deleted one.
            Assert.NotSame(item, streams["a"]);

            DeletableStreams ds = new DeletableStreams(db.RootKey.Child("d"));
            StreamContainerItem x = ds["x"];
            Assert.Throws<KeyNotFoundException>(() => ds["y", false]);
            Assert.Equal(new[] { "x" }, ds.Keys);
            x.Delete();
            Assert.Equal(0, ds.Count);
            Assert.NotSame(x, ds["x"]);
            db.Close();
        }

        [Fact]
        public void TreeObjectFindsNamesAndDeletesChildren()
        {
            IDatabase db = TortabexDatabase.Create();
            Folders tree = new Folders(db.RootKey.Child("t"));
            // Child with a path creates every missing level: a, b and c.
            Folders.Folder c = tree.Root.Child("a/b/c");
            Assert.True(tree.Root.ChildExists("a/b"));
            Folders.Folder found;
            Assert.True(tree.Root.Child("a").TryGetChild("b/c", out found));
            Assert.Equal(c.Key, found.Key);
            Assert.False(tree.Root.TryGetChild("z", out found));
            tree.Root.Child("a/d");
            Assert.Equal(new[] { "b", "d" }, tree.Root.Child("a").ChildNames.OrderBy(n => n));
            // Only "a" sits directly under the root.
            Assert.Single(tree.Root.Children);
            tree.Root.Child("a/b").Delete();
            Assert.False(tree.Root.ChildExists("a/b/c"));
            // The root of a tree cannot be deleted.
            Assert.False(tree.Root.CanDelete);
            db.Close();
        }

        [Fact]
        public void CompoundDocumentSavesStreamsAndPropertiesAndChecksItsKind()
        {
            string dir = NewDir(), file = Path.Combine(dir, "doc.cdb");
            Doc doc = new Doc(file, false);
            // Streams are addressed by path in the Streams tree, while properties live under
            // PropertiesKey.
            doc.Streams.Root.Child("images/logo.png").Content.Write(new byte[] { 7, 8, 9 }, 0, 3);
            doc.PropertiesKey["author"].setValue("me");
            // Commit before Close so that the read-only reopen sees the content.
            doc.Commit(); doc.Close();

            doc = new Doc(file, true);
            CompoundDocumentItem logo = doc.Streams.Root.Child("images/logo.png");
            Assert.Equal(3, logo.ContentLength);
            Assert.Equal(9, new BinaryReader(logo.Content).ReadBytes(3)[2]);
            Assert.Equal("me", doc.PropertiesKey["author"].getValue<string>());
            doc.Close();
            doc = new Doc(file, false);
            // Even when opened writable, deleting the streams root is refused.
            Assert.Throws<InvalidOperationException>(() => doc.Streams.Root.Delete());
            doc.Close();

            // The configuration document saves as "other.db.config" in the same directory. Opening
            // it as a Doc fails the type check with NotSupportedVersionException.
            ApplicationConfigurationDocument other = new ApplicationConfigurationDocument("other", false, dir);
            other.Commit(); other.Close();
            Assert.Throws<NotSupportedVersionException>(() => new Doc(Path.Combine(dir, "other.db.config"), true));
        }

        [Fact]
        public void ValidatingKeyObjectStagesCommitsAndDiscards()
        {
            IDatabase db = TortabexDatabase.Create();
            Person p = new Person(db.RootKey.Child("p"));
            List<string> changed = new List<string>();
            p.PropertyChanged += delegate(object s, PropertyChangedEventArgs e) { changed.Add(e.PropertyName); };
            // Setting Name only stages the value: the getter returns "Ann" but no "name" field
            // exists yet.
            p.Name = "Ann";
            Assert.Equal("Ann", p.Name);
            Assert.False(p.Key.FieldExists("name"));
            Person other = new Person(db.RootKey.Child("q"));
            // Exporting is refused while a change is staged.
            Assert.Throws<InvalidOperationException>(() => p.ExportDefinedProperties(other));
            p.Commit();
            Assert.Equal("Ann", p.Key["name"].getValue<string>());
            p.Name = "Bob";
            p.Discard();
            Assert.Equal("Ann", p.Name);
            // The test expects exactly three "name" notifications over the two sets, the commit
            // and the discard.
            Assert.Equal(new[] { "name", "name", "name" }, changed);
            // After the discard nothing is staged, so the export copies the committed "Ann".
            p.ExportDefinedProperties(other);
            Assert.Equal("Ann", other.Name);
            Assert.True(other.PropertyHasValue("name"));
            db.Close();
        }

        [Fact]
        public void ApplicationConfigurationKeepsSettings()
        {
            string dir = Path.Combine(NewDir(), "conf");
            // The file is named after the application name plus ".db.config", in the given
            // directory.
            ApplicationConfigurationDocument conf = new ApplicationConfigurationDocument("App.exe", false, dir);
            conf.ContentKey.Child("window")["width"].setValue(640);
            conf.Commit(); conf.Close();
            Assert.True(File.Exists(Path.Combine(dir, "App.exe.db.config")));
            conf = new ApplicationConfigurationDocument("App.exe", true, dir);
            Assert.Equal(640, conf.ContentKey.Child("window")["width"].getValue<int>());
            conf.Close();
            // A name containing a null character is not a usable file name and is refused.
            Assert.Throws<ArgumentException>(() => new ApplicationConfigurationDocument("a\0b", false, dir));

            conf = new ApplicationConfigurationDocument("Fresh.exe", false, dir);
            conf.ContentKey["unsaved"].setValue(1);
            // Closed without Commit, so the next open of Fresh.exe has no "unsaved" field.
            conf.Close();
            conf = new ApplicationConfigurationDocument("Fresh.exe", false, dir);
            Assert.False(conf.ContentKey.FieldExists("unsaved"));
            conf.Close();
        }

        [Fact]
        public void InstanceTreeManagerRegistersInstancesByPath()
        {
            InstanceTreeManager<string> m = new InstanceTreeManager<string>();
            m.RegisterInstance("a", "one");
            m.RegisterInstance("a/b", "two");
            // Registered paths come back with a leading "/". Both sides are sorted for a stable
            // comparison.
            Assert.Equal(new[] { "one", "two" }, m.All().OrderBy(v => v));
            Assert.Equal(new[] { "/a/b=two", "/a=one" }, m.AllWithPath().Select(kv => kv.Key + "=" + kv.Value).OrderBy(v => v));
            m.Close();
            // Close leaves Key null.
            Assert.Null(m.Key);
        }

        [Fact]
        public void TemporaryDatabaseClosesTwice()
        {
            TemporaryDatabase t = new TemporaryDatabase();
            // A second Close on the same temporary database must not throw.
            t.Close();
            t.Close();
        }

        [Fact]
        public void MergingManagerCopiesTreesAndReportsClashes()
        {
            IDatabase src = TortabexDatabase.Create(), dst = TortabexDatabase.Create();
            IEntry s = src.RootKey.Child("s");
            // The collection initializer calls Add, which fills the list under s/list with "x" and
            // "y".
            new ListObject<string>(s.Child("list")) { "x", "y" };
            s["f"].setValue(5);
            s.ValueField.setValue("v");
            s.Property("p")["g"].setValue(true);

            // The first merge copies the list items, the field, the value field and the property
            // into a fresh target.
            new MergingManager().Merge(s, dst.RootKey.Child("t"));
            IEntry t = dst.RootKey.Child("t");
            Assert.Equal(new[] { "x", "y" }, new ListObject<string>(t.Child("list")));
            Assert.Equal(5, t["f"].getValue<int>());
            Assert.Equal("v", t.ValueField.getValue<string>());
            Assert.True(t.Property("p")["g"].getValue<bool>());

            // Merging again into t collides with what the first merge created, so each Fail flag
            // turns the clash into DuplicateKeyNameException.
            Assert.Throws<DuplicateKeyNameException>(() => new MergingManager { FailOnKeyNameCollision = true }.Merge(s, t));
            Assert.Throws<DuplicateKeyNameException>(() => new MergingManager { FailOnPropertyNameCollision = true }.Merge(s, t));
            dst.RootKey["f"].setValue(1);
            // The root field "f" clashes with the field "f" of s. The message gives both paths,
            // with "+" marking the field.
            var ex = Assert.Throws<DuplicateKeyNameException>(() => new MergingManager { FailOnFielNameCollision = true }.Merge(s, dst.RootKey));
            Assert.Equal("source:/s+f target:+f", ex.Message);
            // Merging s into its own descendant is refused.
            Assert.Throws<InvalidOperationException>(() => new MergingManager().Merge(s, s.Child("list")));
            src.Close(); dst.Close();
        }
    }
}
