namespace Zalrafen.Kernel.CModel {
	using System;
	using System.Text.RegularExpressions;

	/// <summary>
	/// A member of a node (property, method or event) made reachable from outside the scene, for
	/// remoting and OSC. It is known by its own name, or by the member's name while it has none.
	/// </summary>
	public abstract class VExternal {
		static readonly Regex NameRegEx = new Regex(@"^[A-Z_][A-Z0-9_]*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

		protected object owner;
		string name;

		protected VExternal (object owner) {
			this.owner = owner;
		}

		/// <summary>The externalized member (VProperty, VMethod or VEvent).</summary>
		public object Owner { get { return owner; } }

		protected abstract IVComponent OwnerComponent { get; }
		public abstract Zalrafen.Kernel.Remoting.VExternalType ExternalType { get; }
		public abstract string Title { get; }
		public abstract string RealName { get; }
		public abstract bool IsInput { get; }
		public abstract bool IsOutput { get; }
		public abstract bool IsPureData { get; }
		public abstract Type DataType { get; }
		public abstract IVComponent Component { get; }

		/// <summary>
		/// The name outside the scene. Setting null, empty or the member's own name goes back to
		/// the member's name; any other name must pass CheckExternalName.
		/// </summary>
		public string Name {
			get { return name ?? RealName; }
			set {
				if (string.IsNullOrEmpty(value) || value == RealName) {
					name = null;
					return;
				}
				CheckExternalName(value);
				name = value;
			}
		}

		public bool IsRealName { get { return name == null; } }

		/// <summary>Set by VExternalCollection.MakePaths when another external has the same path.</summary>
		public bool DuplicateName { get; set; }

		/// <summary>
		/// A name must be usable as a .NET identifier (letters, digits, '_', not starting with a
		/// digit), as the remoting stubs use it for members.
		/// </summary>
		public static void CheckExternalName (string name) {
			if (name == null || !NameRegEx.IsMatch(name))
				throw new ArgumentException(string.Format("Invalid Name: {0}", name), "name");
		}

		/// <summary>What a member saves of its external: null for none, "" for one under the member's own name.</summary>
		public static string Save (VExternal ext) {
			return ext == null ? null : ext.IsRealName ? "" : ext.Name;
		}

		/// <summary>The external that Save gave <paramref name="saved"/> for, made by <paramref name="create"/>; null for none.</summary>
		public static VExternal Load (string saved, Func<VExternal> create) {
			if (saved == null) return null;
			VExternal ext = create ();
			ext.name = saved.Length == 0 ? null : saved;
			return ext;
		}

		public override string ToString () {
			IVComponent c = OwnerComponent;
			return string.Format("{0} {1} ({2}.{3})", Title, Name, c == null ? null : c.Name, RealName);
		}
	}
}
