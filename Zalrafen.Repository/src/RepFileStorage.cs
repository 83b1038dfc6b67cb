/*
 * Keeps a repository on disk. The serialized item tree lives in one file in the repository
 * directory, after a leading Int32 generation. Each data item is its own file, carrying the data
 * extension, at the path built from its ancestors' encoded names, and each folder item is a real
 * directory. Create and Open build the storage through the private constructor, which either
 * prepares an empty directory or loads the tree and links it back to this storage. SaveRepository,
 * CreateItem, ChangeItem and DeleteItem throw unless Lock has opened the lock file.
 * RecoverLostItems compares the tree with the disk and repairs what differs.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Windows.Forms;
using System.Collections;

using Zalrafen.Kernel.IO;

namespace Zalrafen.Repository
{
	public class RepFileStorage : IRepStorage
	{
		static private readonly string REPOSITORY_FILENAME		= "Repository.vzr";
		/// <summary>
		/// The lock file sits beside the repository file, and its name is the repository file name
		/// with a tilde in front.
		/// </summary>
		static private readonly string REPOSITORY_LOCKFILENAME	= "~"+RepFileStorage.REPOSITORY_FILENAME;
		static private readonly string REPOSITORY_DATA_EXT		= ".vrd";

		/// <summary>
		/// Holds the open writer on the lock file while the lock is held; null means unlocked,
		/// which is exactly what IsLocked reports.
		/// </summary>
		IDisposable		locked;
		public bool IsLocked
		{
			get { return !(locked == null); }
		}

		Repository	repository;

		/// <summary>
		/// Absolute directory of the repository file; every data file and folder path is resolved
		/// against it.
		/// </summary>
		string		repPath;
		string		repFile;
		string		repLockFile;

		public void SetRepository(Repository repository)
		{
			this.repository = repository;
		}

		/// <summary>
		/// With create true, the constructor only makes sure the directory exists and that it holds
		/// no repository file yet, leaving repository unset until SetRepository. Otherwise it loads
		/// the tree at once. IOExceptions are rethrown as RepositoryException.
		/// </summary>
		private RepFileStorage(string path, bool create)
		{
			// Store path... and test it !
			if (path == null)
				throw new RepositoryException("Invalid Path");

			try
			{
				// GetFullPath makes both stored paths absolute, so later file operations do not
				// depend on the process's current directory.
				this.repFile = Path.Combine(Path.GetFullPath(path), REPOSITORY_FILENAME);
				this.repLockFile = Path.Combine(Path.GetFullPath(path), REPOSITORY_LOCKFILENAME);
				this.repPath = Path.GetDirectoryName(this.repFile);

				if (create)
				{
					if (! Directory.Exists(this.repPath))
						Directory.CreateDirectory(this.repPath);
					if (File.Exists(this.repFile))
						throw new IOException(string.Format("File {0} already exists", this.repFile));
				}
				else
				{
					this.repository = InternalLoad();
					// A freshly deserialized repository is linked back to this storage so its
					// later saves and data access come here.
					this.repository.storage = this;
				}
			}
			catch (IOException ex)
			{
				throw new RepositoryException("Unable to create Repository Storage: " + ex.Message);
			}
		}

		/// <summary>
		/// Creates the subdirectory name under path and writes the first repository file into it.
		/// absPath receives the repository file's full path, e.g. path C:\Repos and name Lib give
		/// C:\Repos\Lib\Repository.vzr.
		/// </summary>
		static public Repository Create(string path, string name, string docu, string password, out string absPath)
		{
			string realPath = Path.Combine(path, name);
			Directory.CreateDirectory(realPath);
			RepFileStorage strg = new RepFileStorage(realPath, true);
			Repository r = new Repository(strg, name, docu, password);
			r.BeginUpdate();
			strg.SaveRepository();
			r.EndUpdate();
			absPath = strg.repFile;
			return r;
		}

		/// <summary>
		/// path is the directory that holds the repository file, not the file itself.
		/// </summary>
		static public Repository Open(string path)
		{
			RepFileStorage strg = new RepFileStorage(path, false);
			return strg.repository;
		}

		/// <summary>
		/// Reads only the first four bytes, the generation written by SaveRepository, without
		/// deserializing the tree.
		/// </summary>
		public int GetGeneration()
		{
			try
			{
				using (FileStream fs = new FileStream(repFile, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					BinaryReader br = new BinaryReader(fs);
					return br.ReadInt32();
				}
			}
			catch (Exception ex)
			{
				throw new RepositoryException("unable to examine Repository Generation: " + ex.Message);
			}
		}

		/// <summary>
		/// The data file is repPath, then the item's fullPath, then the data extension; fullPath
		/// A\B gives &lt;repPath&gt;\A\B.vrd. A null item yields a null stream.
		/// </summary>
		public Stream GetDataReader(RepItem ri)
		{
			if (ri == null)
				return null;

			try
			{
				return new FileStream(
					Path.Combine(repPath, ri.fullPath) + REPOSITORY_DATA_EXT,
					FileMode.Open, FileAccess.Read, FileShare.Read);
			}
			catch (Exception ex)
			{
				throw new RepositoryException("unable to read Data: " + ex.Message);
			}
		}

		public Stream GetDataWriter(RepItem ri)
		{
			if (ri == null)
				return null;

			try
			{
				// FileMode.Create truncates existing data, and FileShare.None blocks other opens
				// until the caller disposes the stream.
				return new FileStream(
					Path.Combine(repPath, ri.fullPath) + REPOSITORY_DATA_EXT,
					FileMode.Create, FileAccess.Write, FileShare.None);
			}
			catch (Exception ex)
			{
				throw new RepositoryException("unable to write Data: " + ex.Message);
			}
		}

		public Repository Reload()
		{
			repository = InternalLoad();
			repository.storage = this;

			return repository;
		}

		private Repository InternalLoad()
		{
			try
			{
				using (FileStream fs = new FileStream(repFile, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					BinaryReader br = new BinaryReader(fs);
					// Skips the generation header so the formatter starts at the serialized tree.
					// The reader is not disposed, so the stream stays open for the formatter.
					br.ReadInt32();
					VBinaryFormatter fmt = new VBinaryFormatter();
					return (Repository)fmt.Deserialize(fs);
				}
			}
			catch (Exception ex)
			{
				throw new RepositoryException("unable to load Repository: " + ex.Message);
			}
		}

		/// <summary>
		/// Deletes a leftover lock file first, then opens it with CreateNew and FileShare.None. If
		/// another process still holds it open, the delete or open fails and a RepositoryException
		/// is thrown. The machine name and process id are buffered in the writer and reach the file
		/// when Unlock disposes it.
		/// </summary>
		public void Lock()
		{
			try
			{
				if (File.Exists(repLockFile))
					File.Delete(repLockFile);
				StreamWriter sw = new StreamWriter(File.Open(repLockFile, FileMode.CreateNew, FileAccess.Write, FileShare.None));
				Process pr = Process.GetCurrentProcess();
				sw.Write(pr.MachineName);
				sw.Write(pr.Id);
				locked = sw;
			}
			catch (Exception ex)
			{
				throw new RepositoryException("Unable to lock Repository: " + ex.Message);
			}
		}

		public void Unlock()
		{
			try
			{
				// Closing the handle comes before the delete, because the file was opened without
				// delete sharing.
				if (locked != null)
					locked.Dispose();
				locked = null;
				if (File.Exists(repLockFile))
					File.Delete(repLockFile);
			}
			catch (Exception ex)
			{
				throw new RepositoryException("Unable to unlock Repository: " + ex.Message);
			}
		}

		/// <summary>
		/// Layout is an Int32 generation followed by the formatter output. InternalLoad and
		/// GetGeneration read it in that order, so both sides must change together.
		/// </summary>
		public void SaveRepository()
		{
			if (! IsLocked)
				throw new RepositoryException("Repository must be locked");

			try
			{
				using (FileStream fs = new FileStream(repFile, FileMode.Create, FileAccess.Write, FileShare.None))
				{
					BinaryWriter bw = new BinaryWriter(fs);
					bw.Write(repository.generation);
					VBinaryFormatter fmt = new VBinaryFormatter();
					fmt.Serialize(fs, repository);
				}
			}
			catch (Exception ex)
			{
				throw new RepositoryException("unable to store Repository: " + ex.Message);
			}
		}

		/// <summary>
		/// A folder gets its directory now. A data item needs nothing, because its file appears
		/// when GetDataWriter first opens it.
		/// </summary>
		public bool CreateItem(RepItem ri)
		{
			if (! IsLocked)
				throw new RepositoryException("Repository must be locked");

			RepItemType type = ri.itemType;
			if (type == RepItemType.Folder)
			{
				string dir = Path.Combine(repPath, ri.fullPath);
				if (!Directory.Exists(dir))
					Directory.CreateDirectory(dir);
				return true;
			}
			else
			{
				return true;
			}
		}

		/// <summary>
		/// Moves a folder's directory or a data item's file from prevFullPath, the path before the
		/// last UpdateFullPath, to fullPath. Any other item type is left untouched and reports
		/// success.
		/// </summary>
		public bool ChangeItem(RepItem ri)
		{
			if (! IsLocked)
				throw new RepositoryException("Repository must be locked");

			switch (ri.itemType)
			{
				case RepItemType.Folder:
				case RepItemType.Data:
					{
						string dest	 = Path.Combine(repPath, ri.fullPath);
						string src	 = Path.Combine(repPath, ri.prevFullPath);
						if (ri.itemType == RepItemType.Data)
						{
							dest += REPOSITORY_DATA_EXT;
							src	 += REPOSITORY_DATA_EXT;
						}

						// Uppercase/Lowercase problem under Windows
						if (string.Compare(dest, src, true) == 0)
						{
							// Example: renaming Circle to circle moves Circle.vrd to circle.vrd~
							// and then to circle.vrd. Identical paths also take this two-step
							// route.
							string tempo = dest+"~";
							Directory.Move(src, tempo);
							Directory.Move(tempo, dest);
						}
						else
						{
							Directory.Move(src, dest);
						}
					}
					return true;
			}

			return true;
		}

		/// <summary>
		/// IOExceptions yield false, and other exceptions propagate. A folder is deleted with
		/// everything under it. Other item types report success without touching the disk.
		/// </summary>
		public bool DeleteItem(RepItem ri)
		{
			if (! IsLocked)
				throw new RepositoryException("Repository must be locked");

			switch (ri.itemType)
			{
				case RepItemType.Data:
				{
					try
					{
						File.Delete(Path.Combine(repPath, ri.fullPath) + REPOSITORY_DATA_EXT);
						return true;
					}
					catch (IOException)
					{
						return false;
					}
				}
				case RepItemType.Folder:
				{
					try
					{
						Directory.Delete(Path.Combine(repPath, ri.fullPath), true);
					}
					catch (IOException)
					{
						return false;
					}
					return true;
				}
			}
			return true;
		}

		#region SmartRecovery

		/// <summary>
		/// One mismatch found by ExamineItem. Status starts as New, the enum's zero, and Recover
		/// sets Fixed, or sets Error and rethrows. EntryCode and GetMessage form the report line,
		/// e.g. "#103: File not found: X -&gt; Fixed".
		/// </summary>
		private abstract class RecoverEntry
		{
			public enum StatusCode
			{
				New = 0,
				Fixed = 1,
				Error = 2,
			}

			protected StatusCode	status;
			protected RepItem		ri;

			public abstract int		EntryCode{ get; }
			public abstract string	GetMessage();
			public abstract void	Recover(Repository repository);

			public RecoverEntry(RepItem ri)
			{
				this.ri		= ri;
			}
			public StatusCode Status
			{
				get { return status; }
			}

			public virtual bool RequiresReRecover
			{
				get { return false; }
			}

			public override string ToString()
			{
				return string.Format("#{0}: {1} -> {2}",
					EntryCode, GetMessage( ), status);
			}
		}

		/// <summary>
		/// An item that is neither folder nor data. It is removed through both the item and the
		/// folder delete of the repository.
		/// </summary>
		private class BadItemEntry : RecoverEntry
		{
			public override int EntryCode
			{
				get { return 101; }
			}

			public BadItemEntry(RepItem ri) : base(ri)
			{ }

			public override string GetMessage()
			{
				return string.Format("Corrupted Item found: {0}",
					ri.fullPath);
			}

			public override void Recover(Repository repository)
			{
				try
				{
					repository.DeleteItem(ri);
					repository.DeleteFolder(ri);
					this.status = StatusCode.Fixed;
				}
				catch
				{
					this.status = StatusCode.Error;
					throw;
				}
			}
		}

		/// <summary>
		/// A folder item whose directory is missing; recovery drops the item from the tree.
		/// </summary>
		private class NoFolderEntry : RecoverEntry
		{
			string folderPath;

			public override int EntryCode
			{
				get { return 102; }
			}

			public NoFolderEntry(RepItem ri, string folderPath) : base(ri)
			{
				this.folderPath = folderPath;
			}

			public override string GetMessage()
			{
				return string.Format("Folder not found: {0}",
					folderPath);
			}

			public override void Recover(Repository repository)
			{
				try
				{
					repository.DeleteFolder(ri);
					this.status = StatusCode.Fixed;
				}
				catch
				{
					this.status = StatusCode.Error;
					throw;
				}
			}
		}

		/// <summary>
		/// A data item whose file is missing; recovery drops the item from the tree.
		/// </summary>
		private class NoFileEntry : RecoverEntry
		{
			string filePath;

			public override int EntryCode
			{
				get { return 103; }
			}

			public NoFileEntry(RepItem ri, string filePath) : base(ri)
			{
				this.filePath = filePath;
			}

			public override string GetMessage()
			{
				return string.Format("File not found: {0}",
					filePath);
			}

			public override void Recover(Repository repository)
			{
				try
				{
					repository.DeleteItem(ri);
					this.status = StatusCode.Fixed;
				}
				catch
				{
					this.status = StatusCode.Error;
					throw;
				}
			}
		}

		/// <summary>
		/// ri is the folder item whose directory holds the stray file. filePath is the lowercased
		/// lookup key, and origFileName is the path in its on-disk case.
		/// </summary>
		private class UnrefFileEntry : RecoverEntry
		{
			string filePath;
			string origFileName;

			public override int EntryCode
			{
				get { return 104; }
			}

			public UnrefFileEntry(RepItem parent, string filePath, string origFileName) : base(parent)
			{
				this.filePath		= filePath;
				this.origFileName	= origFileName;
			}

			public override string GetMessage()
			{
				return string.Format("Unreferenced File found: {0}",
					filePath);
			}

			public override void Recover(Repository repository)
			{
				try
				{
					// The new data item is named after the file, e.g. ...\Circle.vrd gives Circle.
					string name = Path.GetFileNameWithoutExtension(origFileName);

					repository.AddItem(RepItemType.Data,
						ri, name, "", "",
						null, null, 0, RepToolboxCategory.None, null,
						null, null, null);
					this.status = StatusCode.Fixed;
				}
				catch
				{
					this.status = StatusCode.Error;
					throw;
				}
			}
		}

		/// <summary>
		/// A directory inside a folder's directory that no child item claims. Recovery adds a
		/// folder item for it, and RequiresReRecover asks for another pass because the directory's
		/// own contents were not examined in this pass.
		/// </summary>
		private class UnrefDirEntry : RecoverEntry
		{
			string dirPath;
			string origDirName;

			public override int EntryCode
			{
				get { return 105; }
			}

			public override bool RequiresReRecover
			{
				get { return true; }
			}

			public UnrefDirEntry(RepItem parent, string dirPath, string origDirName) : base(parent)
			{
				this.dirPath			= dirPath;
				this.origDirName		= origDirName;
			}

			public override string GetMessage()
			{
				return string.Format("Unreferenced Folder found: {0}",
					dirPath);
			}

			public override void Recover(Repository repository)
			{
				try
				{
					string name = Path.GetFileName(origDirName);

					RepItem item = repository.AddItem(RepItemType.Folder,
						ri, name, "", "",
						null, null, 0, RepToolboxCategory.NotAvailable, null,
						null, null, null);
					// The folder takes the item's encoded name, so the next pass finds it.
					string dest = Path.Combine(Path.GetDirectoryName(origDirName), item.validName);
					// When the directory already carries the encoded name, no move is needed.
					if (dest != origDirName)
						Directory.Move(origDirName, dest);
					this.status = StatusCode.Fixed;
				}
				catch
				{
					this.status = StatusCode.Error;
					throw;
				}
			}
		}

		#endregion

		public bool CanRecover
		{
			get { return true; }
		}

		/// <summary>
		/// Runs whole passes until no fixed entry asks for another. entryACL persists across
		/// passes, so entries handled earlier are skipped by their status and only new ones are
		/// recovered. A Recover that throws ends the loop with the exception, while EndUpdate still
		/// runs. All report lines are shown together in one message box, and only when there are
		/// any.
		/// </summary>
		public void RecoverLostItems()
		{
			repository.BeginUpdate();
			try
			{
				ArrayList entryACL = new ArrayList();
				bool redo = false;
				System.Text.StringBuilder msgAll = new System.Text.StringBuilder();

				do
				{
					redo = false;

					// Examine the repository,
					// create a list of broken items,
					// create another list of dumped files and folders
					ExamineItem(entryACL, repository.Root, new Hashtable(), new Hashtable());

					if (entryACL.Count > 0)
					{
						foreach (RecoverEntry en in entryACL)
							if (en.Status == RecoverEntry.StatusCode.New)
							{
								en.Recover(repository);
								msgAll.AppendFormat("{0}\n", en.ToString( ));

                                // Items might have spawned new issues that have to
                                // be recovered on a second pass.
                                if(en.Status == RecoverEntry.StatusCode.Fixed && en.RequiresReRecover )
                                    redo |= true;
							}
					}
				}
				while (redo);

				if (msgAll.Length > 0)
				{
					MessageBox.Show(msgAll.ToString( ), "Recovery",
						MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				}
			}
			finally
			{
				repository.EndUpdate();
			}
		}

		/// <summary>
		/// Recursively checks one item against the disk. files and dirs belong to the parent's
		/// directory; each child found removes its own path from them, so whatever is left after
		/// the children are checked is unreferenced. The root call gets empty tables. The result
		/// tells whether the item matched the disk.
		/// </summary>
		private bool ExamineItem(ArrayList entries, RepItem ri,
			Hashtable files, Hashtable dirs)
		{
			// Check Folder
			if (ri.itemType == RepItemType.Folder)
			{
				string dir = Path.Combine(repPath, ri.fullPath);
				if (!Directory.Exists(dir))
				{
					entries.Add(new NoFolderEntry(ri, dir));
					return false;
				}

				// Keys are lowercased, so a directory on disk named Shapes still matches an item
				// path ending in shapes.
				dirs.Remove(dir.ToLower());

				Hashtable myFiles = new Hashtable();
				// Only files with the data extension are considered; any other file in the
				// directory is ignored.
				foreach (string path in Directory.GetFiles(dir, "*" + REPOSITORY_DATA_EXT))
					myFiles.Add(path.ToLower(), path);

				Hashtable myDirs = new Hashtable();
				foreach (string path in Directory.GetDirectories(dir))
					myDirs.Add(path.ToLower(), path);

				foreach (RepItem sub in ri.Items)
					ExamineItem(entries, sub, myFiles, myDirs);

				foreach (string path in myFiles.Keys)
					entries.Add(new UnrefFileEntry(ri, path, (string)myFiles[path]));
				foreach (string path in myDirs.Keys)
					entries.Add(new UnrefDirEntry(ri, path, (string)myDirs[path]));

				return true;
			}

			// Check Data
			if (ri.ItemType == RepItemType.Data)
			{
				string path = Path.Combine(repPath, ri.fullPath) + REPOSITORY_DATA_EXT;
				if (!File.Exists(path))
				{
					entries.Add(new NoFileEntry(ri, path));
					return false;
				}
				files.Remove(path.ToLower());

				// Everything o.k.
				return true;
			}

			// Corrupted Item
			entries.Add(new BadItemEntry(ri));
			return false;
		}
	}
}
