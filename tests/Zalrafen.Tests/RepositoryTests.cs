/*
 * Each test builds a new repository in its own temporary folder through Create and changes it
 * through the Repo API. It then reopens the repository from disk with RepFileStorage.Open to check
 * that the catalogue and the data files match what was done. AddData adds a data item with fixed
 * metadata, and Read returns an item's whole data. Dispose removes the folder, so no test sees
 * another's files. The checks on ~Repository.vzr confirm that no lock file is left after a change,
 * a refused change or a failed save.
 */
using System;
using System.IO;
using Xunit;
using Zalrafen.Repository;
using Repo = Zalrafen.Repository.Repository;

namespace Zalrafen.Tests
{
    /// <summary>The asset repository on a folder: catalogue (Repository.vzr) plus a data tree, as the Designer's RepositoryManager uses it.</summary>
    public class RepositoryTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder name under
        /// the temp path.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "zrep-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Guarded so that Dispose does not throw when nothing was ever created under the
            // folder.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        /// <summary>
        /// Creates a repository named Assets with a padded description and an empty password, so
        /// the reopen checks can see trimming and the null password.
        /// </summary>
        Repo Create(out string repDir)
        {
            string file;
            Repo r = RepFileStorage.Create(dir, "Assets", " shared art ", "", out file);
            // The repository's own folder is taken from the catalogue file's directory, not
            // assumed to be dir; all file checks and reopens use it.
            repDir = Path.GetDirectoryName(file);
            return r;
        }

        /// <summary>
        /// Adds a Data item with a padded hint, the Geometry category, the given keywords and the
        /// given bytes; the other arguments are the same for every call.
        /// </summary>
        static RepItem AddData(Repo r, RepItem parent, string name, byte[] data, params string[] keyWords)
        {
            return r.AddItem(RepItemType.Data, parent, name, " a hint ", null, null, null, 3,
                RepToolboxCategory.Geometry, keyWords, "SceneInfo", "tag", data);
        }

        static byte[] Read(Repo r, RepItem item)
        {
            // The reader is disposed once its contents are copied out, so the stream is closed
            // before the test goes on.
            using (Stream s = r.GetDataReader(item))
            {
                var ms = new MemoryStream();
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        [Fact]
        public void CreatedRepositoryReopensWithItemsAndData()
        {
            string repDir;
            Repo r = Create(out repDir);
            // The 64x48 folder image comes back at 32x32 after the reopen.
            RepItem folder = r.AddFolder(r.Root, "Logos & Bugs", null, null, new System.Drawing.Bitmap(64, 48));
            RepItem item = AddData(r, folder, "Lower third", new byte[] { 1, 2, 3 }, "news", "sport");

            // The catalogue and the item's data file exist on disk as soon as AddItem returns,
            // under Data and the folder's stored name.
            Assert.True(File.Exists(Path.Combine(repDir, "Repository.vzr")));
            Assert.True(File.Exists(Path.Combine(repDir, "Data", "Logos202620Bugs", "Lower20third.vrd")));
            Assert.False(File.Exists(Path.Combine(repDir, "~Repository.vzr")));

            // From here on, every check reads the saved catalogue, not the in-memory r.
            Repo back = RepFileStorage.Open(repDir);
            Assert.Equal("Assets", back.Name);
            // The description and the hint come back trimmed, and the empty password comes back as
            // null.
            Assert.Equal("shared art", back.Docu);
            Assert.Null(back.Password);
            Assert.Equal(r.Generation, back.Generation);
            // Child lookups ignore case: the names were added as Logos & Bugs and Lower third.
            RepItem f2 = back.Root.Items["logos & bugs"];
            RepItem i2 = f2.Items["LOWER THIRD"];
            // Lookup by ID and lookup by path give the same object, and the parent link is rebuilt
            // on open.
            Assert.Same(i2, back[item.ID]);
            Assert.Same(f2, i2.Parent);
            Assert.Equal("a hint", i2.Hint);
            Assert.Equal(RepToolboxCategory.Geometry, i2.Category);
            // A folder carries no toolbox category of its own.
            Assert.Equal(RepToolboxCategory.NotAvailable, f2.Category);
            Assert.Equal(new System.Drawing.Size(32, 32), f2.Image.Size);
            Assert.Equal(new[] { "news", "sport" }, i2.KeyWords);
            Assert.Equal(new byte[] { 1, 2, 3 }, Read(back, i2));
            // Only the one data item counts as a scene item and as a toolbox item; the folder is
            // in neither list, and its two keywords are the only ones in use.
            Assert.Equal(new[] { i2 }, back.GetAllSceneItems());
            Assert.Equal(new[] { i2 }, back.CollectAllToolboxItems());
            Assert.Equal(2, back.GetAllUsedKeywords().Length);
        }

        [Fact]
        public void DeletingFolderRemovesItsTreeFromDiskAndCatalogue()
        {
            string repDir;
            Repo r = Create(out repDir);
            RepItem folder = r.AddFolder(r.Root, "Clips", null, null, null);
            RepItem item = AddData(r, folder, "Intro", new byte[] { 9 });
            RepItem keep = AddData(r, r.Root, "Keep", new byte[] { 7 });

            r.DeleteFolder(folder);

            // The folder's directory goes with its contents, and the item is gone from the live
            // catalogue as well as from the reopened one.
            Assert.False(Directory.Exists(Path.Combine(repDir, "Data", "Clips")));
            Assert.Null(r[item.ID]);
            Repo back = RepFileStorage.Open(repDir);
            // A missing child name gives null rather than throwing, which this assertion relies
            // on.
            Assert.Null(back.Root.Items["Clips"]);
            Assert.Null(back[item.ID]);
            // The sibling outside the deleted folder keeps its data.
            Assert.Equal(new byte[] { 7 }, Read(back, back[keep.ID]));
        }

        [Fact]
        public void RenamingFolderMovesItsDataOnDisk()
        {
            string repDir;
            Repo r = Create(out repDir);
            RepItem folder = r.AddFolder(r.Root, "Old", null, null, null);
            RepItem item = AddData(r, folder, "Clip", new byte[] { 5, 6 });

            // ChangeFolder renames the folder; the item inside keeps its data under the new folder
            // name.
            r.ChangeFolder(folder, "New", null, null, null, null, 0, RepToolboxCategory.NotAvailable, null);

            Assert.False(Directory.Exists(Path.Combine(repDir, "Data", "Old")));
            Repo back = RepFileStorage.Open(repDir);
            Assert.Null(back.Root.Items["Old"]);
            Assert.Equal(new byte[] { 5, 6 }, Read(back, back.Root.Items["New"].Items["Clip"]));
        }

        [Fact]
        public void BadNamesAreRefusedAndLeaveTheTreeUnchanged()
        {
            string repDir;
            Repo r = Create(out repDir);
            AddData(r, r.Root, "Logo", new byte[] { 1 });
            // The generation after the last successful save; the refused adds below must not
            // advance it on disk.
            int gen = r.Generation;

            // The same name in another case, a blank folder name and a second Root item are each
            // refused with RepositoryException.
            Assert.Throws<RepositoryException>(() => AddData(r, r.Root, "LOGO", new byte[] { 2 }));
            Assert.Throws<RepositoryException>(() => r.AddFolder(r.Root, "  ", null, null, null));
            Assert.Throws<RepositoryException>(() => r.AddItem(RepItemType.Root, r.Root, "X", null, null, null, null, 0, RepToolboxCategory.None, null, null, null, null));

            Assert.Single(r.Root.Items);
            Assert.Equal(gen, RepFileStorage.Open(repDir).Generation);
            Assert.False(File.Exists(Path.Combine(repDir, "~Repository.vzr")));
        }

        [Fact]
        public void CreatingOverAnExistingRepositoryOrOpeningNoneFails()
        {
            string file;
            Create(out file);
            // Creating over an existing repository, opening a folder that holds none, and
            // constructing a Repo with a null first argument all fail.
            Assert.Throws<RepositoryException>(() => RepFileStorage.Create(dir, "Assets", null, null, out file));
            Assert.Throws<RepositoryException>(() => RepFileStorage.Open(Path.Combine(dir, "None")));
            Assert.Throws<RepositoryException>(() => new Repo(null, "X", null, null));
        }

        /// <summary>Repository, Properties: the new name, description and password are saved; reopened, they hold.</summary>
        [Fact]
        public void EditedPropertiesAreSavedAndHoldWhenReopened()
        {
            string repDir;
            Repo r = Create(out repDir);
            // UpdateInfo writes the catalogue at once, so a plain reopen sees the new values.
            r.UpdateInfo("Studio", "logos", "secret");

            Repo back = RepFileStorage.Open(repDir);
            Assert.Equal(new[] { "Studio", "logos", "secret" }, new[] { back.Name, back.Docu, back.Password });
        }

        /// <summary>Two Designers on one repository: the one that is behind reloads before it changes anything.</summary>
        [Fact]
        public void StaleCopyReloadsNewerGenerationBeforeAdding()
        {
            string repDir;
            Repo a = Create(out repDir);
            // a and b are two separate in-memory copies of one catalogue, like two Designers.
            Repo b = RepFileStorage.Open(repDir);
            RepItem fromA = AddData(a, a.Root, "FromA", new byte[] { 1 });
            Repo reloaded = null;
            // Reloaded hands over the fresh Repo that replaces the stale copy.
            b.Reloaded += (sender, fresh) => reloaded = fresh;

            // b is behind a's save, so this add first reloads and then adds to the reloaded
            // repository, not to b.
            RepItem fromB = AddData(b, b.Root, "FromB", new byte[] { 2 });

            Assert.NotNull(reloaded);
            Assert.Same(reloaded, fromB.Repository);
            Assert.NotNull(reloaded[fromA.ID]);
            Repo back = RepFileStorage.Open(repDir);
            Assert.Equal(2, back.Root.Items.Count);
            // b's add advanced the generation once more, to one above a's after a's own add.
            Assert.Equal(a.Generation + 1, back.Generation);
        }

        /// <summary>Repository, Properties with the name left empty: refused, the stored name holds.</summary>
        [Fact]
        public void EmptyNameInPropertiesIsRefused()
        {
            string repDir;
            Repo r = Create(out repDir);
            // An empty name is an argument error, not a RepositoryException, and nothing is
            // written.
            Assert.Throws<ArgumentException>(() => r.UpdateInfo("", "logos", null));
            Assert.Equal("Assets", RepFileStorage.Open(repDir).Name);
        }

        /// <summary>A catalogue that can't be written: the change is reported as not saved, and the lock is given back.</summary>
        [Fact]
        public void SaveThatKeepsFailingIsReportedAndUnlocks()
        {
            string repDir;
            Repo r = Create(out repDir);
            File.Delete(Path.Combine(repDir, "Repository.vzr"));
            // A directory in the catalogue's place makes every write of the catalogue fail.
            Directory.CreateDirectory(Path.Combine(repDir, "Repository.vzr"));

            Assert.Throws<RepositoryException>(() => r.UpdateInfo("Studio", null, null));
            Assert.False(File.Exists(Path.Combine(repDir, "~Repository.vzr")));
        }

        /// <summary>"a b" is stored as a20b, so a sibling named "a20b" would share its file; renaming an item in case only still works.</summary>
        [Fact]
        public void SiblingWithTheSameFileNameIsRefused()
        {
            string repDir;
            Repo r = Create(out repDir);
            RepItem item = AddData(r, r.Root, "a b", new byte[] { 1 });

            Assert.Throws<RepositoryException>(() => AddData(r, r.Root, "a20b", new byte[] { 2 }));
            // A rename that changes only case is allowed on the item itself, and its data stays
            // readable under the new name.
            r.ChangeFolder(item, "A B", null, null, null, null, 0, RepToolboxCategory.Geometry, null);
            Repo back = RepFileStorage.Open(repDir);
            Assert.Equal(new byte[] { 1 }, Read(back, back.Root.Items["A B"]));
        }

        /// <summary>Repository, Recover on a folder copied into the data tree whose name has a dot: it is taken in with its data, once.</summary>
        [Fact]
        public void RecoveryTakesInAFolderWithADotInItsName()
        {
            string repDir;
            Repo r = Create(out repDir);
            // A folder and a data file put into the data tree by hand, without any catalogue
            // entry.
            Directory.CreateDirectory(Path.Combine(repDir, "Data", "Show 1.2"));
            File.WriteAllBytes(Path.Combine(repDir, "Data", "Show 1.2", "Clip.vrd"), new byte[] { 4 });

            // Runs on a worker because recovery shows a form titled Recovery; the When call, set
            // up first, closes that form.
            var recovery = System.Threading.Tasks.Task.Run(() =>
            {
                DesignerProjectTests.When<System.Windows.Forms.Form>(box => box.Close(), box => box.Text == "Recovery");
                r.RecoverLostItems();
            });
            // If recovery hangs, the test fails after 30 seconds instead of blocking the run.
            Assert.True(recovery.Wait(30000), "recovery does not end");

            Repo back = RepFileStorage.Open(repDir);
            // The dot stays part of the folder's name, and Clip is named after its file without
            // the .vrd extension.
            Assert.Equal(new byte[] { 4 }, Read(back, back.Root.Items["Show 1.2"].Items["Clip"]));
        }
    }
}
