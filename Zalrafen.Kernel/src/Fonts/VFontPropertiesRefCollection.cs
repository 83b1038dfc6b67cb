using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Fonts
{
	/// <summary>
	/// Collection of font preset references and their properties.
	/// </summary>
	public class VFontPropertiesRefCollection : ICloneable, IEquatable<VFontPropertiesRefCollection>, IVSerializable
	{
		/// <summary>
		/// Keys compare case-insensitively under the invariant culture, so "Default" and "default"
		/// name the same preset and Add throws for a second one.
		/// </summary>
		Dictionary<string, VFontPropertiesRef> entries = new Dictionary<string, VFontPropertiesRef>(StringComparer.InvariantCultureIgnoreCase);

		private const string HELP1_PRESET_NAME = "__HELP1__";
		private const string HELP2_PRESET_NAME = "__HELP2__";
		private const string HELP3_PRESET_NAME = "__HELP3__";

		/// <summary>
		/// Gets or sets the font properties with the specified name.
		/// </summary>
		/// <value>The properties with the given name (can be null if the name does not exist).</value>
		public VFontProperties this[string name]
		{
			get
			{
				// The reserved help names are matched exactly and case-sensitively here and are
				// never stored in entries.
				if (name == HELP1_PRESET_NAME) return HELP1;
				else if (name == HELP2_PRESET_NAME) return HELP2;
				else if (name == HELP3_PRESET_NAME) return HELP3;

				VFontPropertiesRef r;
				// A stored entry is cloned before its properties are returned, so callers cannot
				// change the stored preset through the result.
				if (entries.TryGetValue(name, out r)) r = r.Clone();
				return r.Properties;
			}
			set
			{
				if (name == null) throw new ArgumentNullException("name");
				name = name.Trim();
				// Any name starting with "__HELP" is refused, which covers the three reserved
				// names and anything else using that prefix.
				if (name == "" || name.StartsWith("__HELP")) throw new ArgumentException("name");

				// Setting an existing name replaces it; unlike Add, this never throws for a
				// duplicate.
				entries[name] = new VFontPropertiesRef(name, value.Clone());
				OnCollectionModified();
			}
		}

		/// <summary>
		/// Looks up the first reference (with "Default" preferred).
		/// </summary>
		/// <param name="pRef">The p reference.</param>
		public bool TryGetFirst(ref VFontPropertiesRef pRef)
		{
			if (entries.ContainsKey("Default"))
			{
				pRef = entries["Default"];
				return true;
			}
			else
			{
				// Without "Default", whichever entry the dictionary enumerates first is returned;
				// that order is not a sorted one.
				foreach (var e in entries.Values)
				{
					pRef = e;
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Looks up the given property reference.
		/// </summary>
		/// <param name="propRef">The prop ref.</param>
		/// <returns>if the reference has a name, tries to look it up or returns 
		/// the embedded properties if not found.</returns>
		public VFontProperties Lookup(VFontPropertiesRef propRef)
		{
			if (propRef.HasName)
			{
				VFontProperties ret = this[propRef.Name];
				if (ret != null) return ret;
			}
			return propRef.Properties;
		}

		/// <summary>
		/// Check if a property name exists.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <returns>true if the given name exists in this collection</returns>
		public bool HasPreset(string name)
		{
			return name != null && entries.ContainsKey(name);
		}

		/// <summary>
		/// Check if a given reference has a reference name in our collection
		/// </summary>
		/// <param name="propRef">The prop ref.</param>
		/// <returns>The name of the preset with all the properties (but not necessarily the name of the ref itself), or null</returns>
		public string HasPreset(VFontPropertiesRef propRef)
		{
			if (propRef.IsEmpty) return null;

			// look for a single name that matches
			foreach (var e in entries)
				if (e.Value.Properties.Equals(propRef.Properties))
					return e.Key;

			return null;
		}

		/// <summary>
		/// Adds a range of presets to the collection.
		/// </summary>
		/// <param name="propRef">The property REF.</param>
		public void Add(VFontPropertiesRef[] propRef)
		{
			if (propRef != null && propRef.Length > 0)
			{
				for (int i = 0; i < propRef.Length; i++)
				{
					if (!propRef[i].HasName) throw new ArgumentException("can not add unnamed property references");
					if (!propRef[i].HasProperties) throw new ArgumentException("can not add property references without values");
					// This overload does not check the reserved help names, and a duplicate name
					// throws partway through, leaving the earlier items added and no event raised.
					entries.Add(propRef[i].Name, propRef[i].Clone());
				}
				OnCollectionModified();
			}
		}

		/// <summary>
		/// Adds the specified prop REF.
		/// </summary>
		/// <param name="propRef">The prop REF.</param>
		public void Add(VFontPropertiesRef propRef)
		{
			if (!propRef.HasName) throw new ArgumentException("can not add unnamed property references");
			if (!propRef.HasProperties) throw new ArgumentException("can not add property references without values");
			if (propRef.Name == HELP1_PRESET_NAME) throw new ArgumentException("invalid name");
			if (propRef.Name == HELP2_PRESET_NAME) throw new ArgumentException("invalid name");
			if (propRef.Name == HELP3_PRESET_NAME) throw new ArgumentException("invalid name");
			entries.Add(propRef.Name, propRef.Clone());
			OnCollectionModified();
		}

		/// <summary>
		/// Removes the property reference with the given name.
		/// </summary>
		/// <param name="name">The name.</param>
		public void Remove(string name)
		{
			if (entries.Remove(name))
				OnCollectionModified();
		}

		/// <summary>
		/// Clears this instance.
		/// </summary>
		public void Clear()
		{
			if (entries.Count > 0)
			{
				entries.Clear();
				OnCollectionModified();
			}
		}

		/// <summary>
		/// Convert to array.
		/// </summary>
		public VFontPropertiesRef[] ToArray()
		{
			var a = new VFontPropertiesRef[entries.Count];
			entries.Values.CopyTo(a, 0);
			for (int i = 0; i < a.Length; i++) a[i] = a[i].Clone();
			return a;
		}

		public Dictionary<string, VFontPropertiesRef>.KeyCollection Names
		{
			// This is a live view of the keys; changing the collection while enumerating it makes
			// the enumerator throw.
			get { return entries.Keys; }
		}

		/// <summary>
		/// Occurs when the collection is modified (new or removed entries).
		/// </summary>
		public event EventHandler CollectionModified;
		private void OnCollectionModified()
		{
			if (CollectionModified != null)
				CollectionModified(this, EventArgs.Empty);
		}

		/// <summary>
		/// Help presets are kept outside entries, so Equals, Clone, ToArray and serialization all
		/// leave them out.
		/// </summary>
		internal VFontProperties HELP1;
		internal VFontProperties HELP2;
		internal VFontProperties HELP3;

		#region ICloneable + IEquatable implementation
		public bool Equals(VFontPropertiesRefCollection other)
		{
			if (other == null) return false;
			if (entries.Count != other.entries.Count) return false;

			foreach (var e in entries)
			{
				if (!other.entries.ContainsKey(e.Key)) return false;
				if (!e.Value.Equals(other.entries[e.Key])) return false;
			}

			return true;
		}

		object ICloneable.Clone()
		{
			return Clone();
		}


		public VFontPropertiesRefCollection Clone()
		{
			VFontPropertiesRefCollection c = new VFontPropertiesRefCollection();
			// Add clones again, so each entry is copied twice; event handlers are not copied to
			// the new collection.
			foreach (var v in entries.Values) c.Add(v.Clone());
			return c;
		}
		#endregion

		#region IVSerializable
		void IVSerializable.Serialize(ISerializer serializer, StreamingContext context)
		{
			serializer.WriteVersion(1);
			serializer.Write(entries.Count);
			foreach (var v in entries.Values)
			{
				serializer.Write(v.Name);
				serializer.Write(v.Properties);
			}
		}
		void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			deserializer.ReadVersion(1);
			var c = deserializer.ReadInt32();

			// The dictionary is replaced and no CollectionModified event is raised while loading.
			entries = new Dictionary<string, VFontPropertiesRef>(StringComparer.InvariantCultureIgnoreCase);
			for (int i = 0; i < c; i++)
			{
				string name = deserializer.ReadString();
				VFontProperties p = (VFontProperties)deserializer.ReadObject();
				// Names read here skip the checks in Add, so a duplicate name in the stream throws
				// from Dictionary.Add.
				entries.Add(name, new VFontPropertiesRef(name, p));
			}
		}
		#endregion
	}
}
