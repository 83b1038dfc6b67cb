namespace Zalrafen.Kernel.CModel {
	using System;
	using System.Collections;

	/// <summary>
	/// The externals of one externalized node, a folder of the scene's external interface, with
	/// the folders of the externalized nodes below it. MakePaths on the root gives each external
	/// its path ("folder/sub/name", the root folder left out) and marks clashing paths.
	/// </summary>
	public class VExternalCollection : IEnumerable {
		ArrayList list = new ArrayList ();
		ArrayList subFolders = new ArrayList ();
		IExternalizable externalizable;
		VExternalCollection parent;
		Hashtable paths;

		public VExternalCollection (IExternalizable externalizable) {
			this.externalizable = externalizable;
		}

		public IExternalizable Externalizable { get { return externalizable; } }

		/// <summary>The externalized node's name.</summary>
		public string Name {
			get {
				IVComponent c = externalizable as IVComponent;
				return c == null ? null : c.Name;
			}
		}

		public void Add (VExternal ext) {
			if (ext != null && !list.Contains (ext)) {
				list.Add (ext);
				paths = null;
			}
		}

		public void Remove (VExternal ext) {
			list.Remove (ext);
			paths = null;
		}

		public int Count { get { return list.Count; } }

		public VExternal this [int index] { get { return (VExternal)list[index]; } }

		/// <summary>The folder this one was added to; null for the root.</summary>
		public VExternalCollection Parent { get { return parent; } }

		public void AddSubFolder (VExternalCollection folder) {
			if (folder != null && !subFolders.Contains (folder)) {
				subFolders.Add (folder);
				folder.parent = this;
				paths = null;
			}
		}

		public bool HasSubExternals { get { return subFolders.Count > 0; } }

		public VExternalCollection[] SubFolders {
			get { return (VExternalCollection[])subFolders.ToArray (typeof (VExternalCollection)); }
		}

		/// <summary>
		/// Paths of this folder's externals and of all folders below; clashes (case insensitive)
		/// set DuplicateName on every external involved.
		/// </summary>
		public void MakePaths () {
			paths = new Hashtable ();
			Hashtable byPath = new Hashtable (StringComparer.OrdinalIgnoreCase);
			Collect (this, null, byPath);
			foreach (ArrayList same in byPath.Values)
				foreach (VExternal ext in same)
					ext.DuplicateName = same.Count > 1;
		}

		void Collect (VExternalCollection folder, string prefix, Hashtable byPath) {
			foreach (VExternal ext in folder.list) {
				string path = prefix == null ? ext.Name : prefix + "/" + ext.Name;
				paths[ext] = path;
				ArrayList same = (ArrayList)byPath[path];
				if (same == null) byPath[path] = same = new ArrayList ();
				same.Add (ext);
			}
			foreach (VExternalCollection sub in folder.subFolders) {
				string name = sub.Name;
				if (name == null || name.Trim ().Length == 0) name = "<noname>";
				Collect (sub, prefix == null ? name : prefix + "/" + name, byPath);
			}
		}

		/// <summary>The path of an external of this folder or of one below it; null for any other.</summary>
		public string GetPath (VExternal ext) {
			if (paths == null) MakePaths ();
			return (string)paths[ext];
		}

		public IEnumerator GetEnumerator () {
			return list.GetEnumerator ();
		}
	}
}
