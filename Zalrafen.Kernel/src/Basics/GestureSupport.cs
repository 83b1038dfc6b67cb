/*
 * Stores tunable gesture parameters (inertia threshold, deceleration, limit elasticity, tick
 * spacing and tick attraction) and named presets of them. VGestureBehaviorSettings is a plain
 * field bag with its own versioned binary layout. VGestureBehavior keeps similar values behind
 * setters that batch change notification through a BeginUpdate/EndUpdate counter.
 * VGestureBehaviorRefCollection maps case-insensitive names to VGestureBehaviorRef entries and
 * raises CollectionModified on edits; most paths in and out clone entries, but TryGetFirst hands
 * back the stored reference. VGestureBehaviorPresets wraps one collection as a configuration, and
 * its static Lookup resolves references against a process-wide ActivePreset.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Basics
{
	/// <summary>
	/// Public fields whose starting values come from the constructor; the interface methods below
	/// persist them in a fixed order that Deserialize must mirror exactly.
	/// </summary>
	public class VGestureBehaviorSettings : IVSerializable
	{
		public float InertiaActivationThreshold;
		public float InertiaDeceleration;
		public float VRRotationCoefficient;
		public float LimitElasticity;
		public float TickSpacing;
		public float TickAttractionThreshold;
		public float TickAttractionSpeed;

		public VGestureBehaviorSettings()
		{
			InertiaActivationThreshold = 10.0f;
			InertiaDeceleration = 0.05f;
			VRRotationCoefficient = 1.0f;
			LimitElasticity = 0.5f;
			TickSpacing = 0.0f;
			TickAttractionThreshold = 10.0f;
			TickAttractionSpeed = 0.5f;
		}

		/// <summary>
		/// Writes version 2, then the seven floats in stream order rather than declaration order:
		/// LimitElasticity comes before TickSpacing and VRRotationCoefficient comes last, because
		/// it was appended in version 2.
		/// </summary>
		void IVSerializable.Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			serializer.WriteVersion(2, Zalrafen6.V6_02, "Interaction Node", false);
			serializer.Write(this.InertiaActivationThreshold);
			serializer.Write(this.InertiaDeceleration);
			serializer.Write(this.LimitElasticity); 
			serializer.Write(this.TickSpacing);
			serializer.Write(this.TickAttractionThreshold);
			serializer.Write(this.TickAttractionSpeed);
			serializer.Write(this.VRRotationCoefficient);
		}
		void IVSerializable.Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			var v = deserializer.ReadVersion(2);
			this.InertiaActivationThreshold = deserializer.ReadSingle();
			this.InertiaDeceleration = deserializer.ReadSingle();
			this.LimitElasticity = deserializer.ReadSingle();
			this.TickSpacing = deserializer.ReadSingle();
			this.TickAttractionThreshold = deserializer.ReadSingle();
			this.TickAttractionSpeed = deserializer.ReadSingle();
			// Version 1 streams end after TickAttractionSpeed. For such a stream only six floats
			// are read and VRRotationCoefficient falls back to the constructor default of 1.0.
			if (v >= 2)
				this.VRRotationCoefficient = deserializer.ReadSingle();
			else
				this.VRRotationCoefficient = 1.0f;
		}
	}

	[Editor("Zalrafen.Designer.Gestures.VGestureBehaviorControl, Zalrafen.Designer", "Zalrafen.Designer.Fonts.IGestureBehaviorEditor, Zalrafen.Designer")]
	public class VGestureBehavior : IFormattable, ICloneable, IVSerializable
	{
		/// <summary>
		/// These defaults match the VGestureBehaviorSettings constructor (0.05, 0.5, 10, 0, 10,
		/// 0.5).
		/// </summary>
		float deceleration = 0.05f;
		float limitElasticity = 0.5f;
		float inertiaThreshold = 10.0f;
		float tickSpacing = 0.0f;
		float attractionThreshold = 10.0f;
		float attractionSpeed = 0.5f;
		/// <summary>
		/// Nesting depth of open BeginUpdate calls; change notification fires only when it drops
		/// back to zero.
		/// </summary>
		int updating;

		public float Deceleration
		{
			get
			{
				return this.deceleration;
			}
			set
			{
				// Assigning the current value is ignored and raises no Updated event. A real
				// change is wrapped in its own Begin/EndUpdate pair, so it notifies at once unless
				// the caller already holds an outer BeginUpdate; the other setters follow the same
				// pattern.
				if (this.deceleration != value)
				{
					this.BeginUpdate();
					this.deceleration = value;
					this.EndUpdate();
				}
			}
		}

		public float LimitElasticity
		{
			get
			{
				return this.limitElasticity;
			}
			set
			{
				if (this.limitElasticity != value)
				{
					this.BeginUpdate();
					this.limitElasticity = value;
					this.EndUpdate();
				}
			}
		}

		public float InertiaThreshold
		{
			get
			{
				return this.inertiaThreshold;
			}
			set
			{
				if (this.inertiaThreshold != value)
				{
					this.BeginUpdate();
					this.inertiaThreshold = value;
					this.EndUpdate();
				}
			}
		}

		public float TickSpacing
		{
			get
			{
				return this.tickSpacing;
			}
			set
			{
				if (this.tickSpacing != value)
				{
					this.BeginUpdate();
					this.tickSpacing = value;
					this.EndUpdate();
				}
			}
		}

		public float AttractionThreshold
		{
			get
			{
				return this.attractionThreshold;
			}
			set
			{
				if (this.attractionThreshold != value)
				{
					this.BeginUpdate();
					this.attractionThreshold = value;
					this.EndUpdate();
				}
			}
		}

		public float AttractionSpeed
		{
			get
			{
				return this.attractionSpeed;
			}
			set
			{
				if (this.attractionSpeed != value)
				{
					this.BeginUpdate();
					this.attractionSpeed = value;
					this.EndUpdate();
				}
			}
		}

		public VGestureBehavior()
		{
		}

		/// <summary>
		/// Version 1 layout: six floats in field order. Deserialize reads them back in the same
		/// order.
		/// </summary>
		public virtual void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			serializer.WriteVersion(1);
			serializer.Write(this.deceleration);
			serializer.Write(this.limitElasticity);
			serializer.Write(this.inertiaThreshold);
			serializer.Write(this.tickSpacing);
			serializer.Write(this.attractionThreshold);
			serializer.Write(this.attractionSpeed);
		}

		public virtual void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			deserializer.ReadVersion(1);
			// Fields are assigned directly rather than through the setters, so loading raises
			// neither OnUpdate nor Updated.
			this.deceleration = deserializer.ReadSingle();
			this.limitElasticity = deserializer.ReadSingle();
			this.inertiaThreshold = deserializer.ReadSingle();
			this.tickSpacing = deserializer.ReadSingle();
			this.attractionThreshold = deserializer.ReadSingle();
			this.attractionSpeed = deserializer.ReadSingle();
		}

		public event EventHandler Updated;

		public void BeginUpdate()
		{
			++this.updating;
		}

		/// <summary>
		/// Only the call that brings the counter back to zero runs OnUpdate and then Updated.
		/// Example: BeginUpdate, then set Deceleration and TickSpacing, then EndUpdate. Each setter
		/// moves the counter 1→2→1 without notifying, and the final EndUpdate (1→0) notifies once.
		/// </summary>
		public void EndUpdate()
		{
			if (--this.updating == 0)
			{
				this.OnUpdate();

				if (this.Updated != null)
				{
					// Any exception from an Updated handler is caught and discarded, so the setter
					// that caused it still returns normally. For a multicast delegate, handlers
					// after the one that threw are not invoked.
					try
					{
						this.Updated(this, EventArgs.Empty);
					}
					catch
					{
					}
				}
			}
		}

		/// <summary>
		/// Hook for subclasses, run before the Updated handlers each time an outermost update ends.
		/// </summary>
		protected virtual void OnUpdate()
		{
		}

		/// <summary>
		/// format and formatProvider are not used. The output is a comma-separated list of
		/// name/value pairs in the invariant culture, with no comma after the last pair. The
		/// defaults give "Deceleration 0.05,LimitElasticity 0.5,InertiaThreshold 10,TickSpacing
		/// 0,AttractionThreshold 10,AttractionSpeed 0.5".
		/// </summary>
		[Localizable(false)]
		public virtual string ToString(string format, IFormatProvider formatProvider)
		{
			StringBuilder sb = new StringBuilder();

			sb.Append("Deceleration ");
			sb.AppendFormat(NumberFormatInfo.InvariantInfo, "{0},", this.Deceleration);

			sb.Append("LimitElasticity ");
			sb.AppendFormat(NumberFormatInfo.InvariantInfo, "{0},", this.LimitElasticity);

			sb.Append("InertiaThreshold ");
			sb.AppendFormat(NumberFormatInfo.InvariantInfo, "{0},", this.InertiaThreshold);

			sb.Append("TickSpacing ");
			sb.AppendFormat(NumberFormatInfo.InvariantInfo, "{0},", this.TickSpacing);

			sb.Append("AttractionThreshold ");
			sb.AppendFormat(NumberFormatInfo.InvariantInfo, "{0},", this.AttractionThreshold);

			sb.Append("AttractionSpeed ");
			sb.AppendFormat(NumberFormatInfo.InvariantInfo, "{0}", this.AttractionSpeed);

			return sb.ToString();
		}

		public override string ToString()
		{
			return this.ToString(null, null);
		}

		[Localizable(false)]
		public static VGestureBehavior Parse(string str)
		{
			if (str == null)
				throw new ArgumentNullException("str");

			List<string> strings = new List<string>();
			foreach (string s in str.Split(','))
				strings.Add(s.Trim());

			throw new FormatException("unknown gesture behavior");
		}

		protected virtual void ParseInternal(string str)
		{
		}
		#region ICloneable Member

		object ICloneable.Clone()
		{
			return this.Clone();
		}

		public VGestureBehavior Clone()
		{
			return this.CloneInternal(null);
		}

		/// <summary>
		/// A subclass can pass an instance of its own type to have the base fields copied into it;
		/// with null, a plain VGestureBehavior is created. Fields are copied directly, so the clone
		/// starts with no Updated handlers and an update counter of zero.
		/// </summary>
		protected virtual VGestureBehavior CloneInternal(VGestureBehavior clone)
		{
			if (clone == null)
				clone = new VGestureBehavior();

			clone.deceleration = this.deceleration;
			clone.limitElasticity = this.limitElasticity;
			clone.inertiaThreshold = this.inertiaThreshold;
			clone.tickSpacing = this.tickSpacing;
			clone.attractionThreshold = this.attractionThreshold;
			clone.attractionSpeed = this.attractionSpeed;

			return clone;
		}

		#endregion
	}


	public class VGestureBehaviorRefCollection : ICloneable, IEquatable<VGestureBehaviorRefCollection>, IVSerializable
	{
		/// <summary>
		/// Keys compare case-insensitively under the invariant culture, so "default" and "Default"
		/// address the same entry.
		/// </summary>
		private Dictionary<string, VGestureBehaviorRef> entries = new Dictionary<string, VGestureBehaviorRef>(StringComparer.InvariantCultureIgnoreCase);

		public VGestureBehavior this[string name]
		{
			get
			{
				VGestureBehaviorRef pr;
				
				if (this.entries.TryGetValue(name, out pr))
					pr = pr.Clone();

				return pr.Behavior;
			}
			set
			{
				if (name == null)
					throw new ArgumentNullException("name");

				// The name is trimmed, so " Fast " and "Fast" store the same entry, and a name
				// that is empty after trimming is rejected. Unlike Add, assignment replaces an
				// existing entry, and it stores a clone of value, so later edits to the caller's
				// object are not seen here.
				name = name.Trim();
				if (name == "")
					throw new ArgumentException("name");
				this.entries[name] = new VGestureBehaviorRef(name, value.Clone());
				this.OnCollectionModified();
			}
		}

		/// <summary>
		/// Prefers the entry named "Default" in any casing; otherwise it yields the first entry the
		/// dictionary enumerates, an order Dictionary does not specify. On an empty collection it
		/// returns false and leaves pRef unchanged.
		/// </summary>
		public bool TryGetFirst(ref VGestureBehaviorRef pRef)
		{
			if (this.entries.ContainsKey("Default"))
			{
				pRef = this.entries["Default"];
				return true;
			}
			else
			{
				foreach (var r in this.entries.Values)
				{
					pRef = r;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// A named reference resolves to the stored preset of that name. An unnamed reference, or
		/// one whose name the indexer maps to null, falls back to the Behavior carried in the
		/// reference itself.
		/// </summary>
		public VGestureBehavior Lookup(VGestureBehaviorRef propRef)
		{
			if (propRef.HasName)
			{
				VGestureBehavior value = this[propRef.Name];
				if (value != null)
					return value;
			}

			return propRef.Behavior;
		}

		public bool HasPreset(string name)
		{
			return name != null && this.entries.ContainsKey(name);
		}

		/// <summary>
		/// Elements are checked and added one by one, and a single CollectionModified covers the
		/// whole batch; a null or empty array does nothing. If an element is unnamed, lacks a
		/// behavior or repeats a name (Dictionary.Add throws), the earlier elements stay added and
		/// no event is raised.
		/// </summary>
		public void Add(VGestureBehaviorRef[] propRef)
		{
			if (propRef != null && propRef.Length != 0)
			{
				for (int i = 0; i < propRef.Length; ++i)
				{
					if (!propRef[i].HasName)
						throw new ArgumentException("can not add unnamed behavior references");
					if (!propRef[i].HasBehavior)
						throw new ArgumentException("can not add behavior references without values");
					this.entries.Add(propRef[i].Name, propRef[i].Clone());
				}
				this.OnCollectionModified();
			}
		}

		public void Add(VGestureBehaviorRef propRef)
		{
			if (!propRef.HasName)
				throw new ArgumentException("can not add unnamed behavior references");
			if (!propRef.HasBehavior)
				throw new ArgumentException("can not add behavior references without values");
			// A name already present in any casing throws here instead of replacing the entry; use
			// the indexer to overwrite.
			this.entries.Add(propRef.Name, propRef.Clone());
			this.OnCollectionModified();
		}

		public void Remove(string name)
		{
			// The event is raised only when something actually changed: removing an unknown name,
			// like clearing an empty collection, is silent.
			if (this.entries.Remove(name))
				this.OnCollectionModified();
		}

		public void Clear()
		{
			if (this.entries.Count > 0)
			{
				this.entries.Clear();
				this.OnCollectionModified();
			}
		}

		/// <summary>
		/// Returns clones, so edits to the returned references do not reach the collection.
		/// </summary>
		public VGestureBehaviorRef[] ToArray()
		{
			VGestureBehaviorRef[] re = new VGestureBehaviorRef[this.entries.Count];
			this.entries.Values.CopyTo(re, 0);
			for (int i = 0; i < re.Length; ++i)
			{
				re[i] = re[i].Clone();
			}
			return re;
		}

		/// <summary>
		/// Live key view that reflects later additions and removals; as with any Dictionary,
		/// enumerating it while the collection changes throws.
		/// </summary>
		public Dictionary<string, VGestureBehaviorRef>.KeyCollection Names
		{
			get
			{
				return this.entries.Keys;
			}
		}

		public event EventHandler CollectionModified;
		void OnCollectionModified()
		{
			if (this.CollectionModified != null)
				this.CollectionModified(this, EventArgs.Empty);
		}

		/// <summary>
		/// Collections are equal when their counts match and every key here exists in the other
		/// with an equal entry. Because lookup is case-insensitive, names that differ only in
		/// casing still match.
		/// </summary>
		public bool Equals(VGestureBehaviorRefCollection other)
		{
			if (this.entries.Count != other.entries.Count)
				return false;

			foreach (var v in this.entries)
			{
				if (!other.entries.ContainsKey(v.Key))
					return false;
				if (!v.Value.Equals(other.entries[v.Key]))
					return false;
			}

			return true;
		}

		#region ICloneable Member

		object ICloneable.Clone()
		{
			return this.Clone();
		}

		/// <summary>
		/// Rebuilds through Add, so every entry passes the same name and behavior checks again.
		/// CollectionModified subscribers are not carried over.
		/// </summary>
		public VGestureBehaviorRefCollection Clone()
		{
			VGestureBehaviorRefCollection clone = new VGestureBehaviorRefCollection();
			foreach (VGestureBehaviorRef v in this.entries.Values)
				clone.Add(v.Clone());
			return clone;
		}

		#endregion

		#region IVSerializable Member

		/// <summary>
		/// Layout: version 1, the entry count, then one name/behavior pair per entry in dictionary
		/// enumeration order.
		/// </summary>
		void IVSerializable.Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			serializer.WriteVersion(1);
			serializer.Write(entries.Count);

			foreach (var pr in entries.Values)
			{
				serializer.Write(pr.Name);
				serializer.Write(pr.Behavior);
			}
		}

		void IVSerializable.Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			deserializer.ReadVersion(1);
			int c = deserializer.ReadInt32();

			// The dictionary is replaced rather than cleared, keeping the case-insensitive
			// comparer, and no CollectionModified is raised. Two stored names that differ only in
			// case make Add throw.
			this.entries = new Dictionary<string, VGestureBehaviorRef>(StringComparer.InvariantCultureIgnoreCase);
			for (int i = 0; i < c; ++i)
			{
				string name = deserializer.ReadString();
				VGestureBehavior behavior = (VGestureBehavior)deserializer.ReadObject();
				entries.Add(name, new VGestureBehaviorRef(name, behavior));
			}
		}

		#endregion
	}

	public class VGestureBehaviorPresets : IConfiguration, IVSerializable, IEquatable<VGestureBehaviorPresets>, ICloneable
	{
		private VGestureBehaviorRefCollection behaviors;

		public static VGestureBehaviorPresets CreateDefault()
		{
			VGestureBehaviorPresets t = new VGestureBehaviorPresets();
			t.behaviors.Add(new VGestureBehaviorRef("Default", new VGestureBehavior()));
			return t;
		}

		/// <summary>
		/// Process-wide preset set read by the static Lookup; it stays null until some code assigns
		/// it.
		/// </summary>
		public static VGestureBehaviorPresets ActivePreset
		{
			get;
			set;
		}

		/// <summary>
		/// Returns null when no ActivePreset is set; otherwise it resolves the reference as
		/// VGestureBehaviorRefCollection.Lookup does.
		/// </summary>
		public static VGestureBehavior Lookup(VGestureBehaviorRef propRef)
		{
			var v = ActivePreset;
			if (v == null)
				return null;

			return v.Behaviors.Lookup(propRef);
		}

		public VGestureBehaviorRefCollection Behaviors
		{
			get
			{
				return this.behaviors;
			}
		}

		public bool TryGetFirst(ref VGestureBehaviorRef pref)
		{
			return behaviors.TryGetFirst(ref pref);
		}

		public VGestureBehaviorPresets()
		{
			this.behaviors = new VGestureBehaviorRefCollection();
		}
		/// <summary>
		/// Keeps the given collection object rather than a copy, so edits through either holder are
		/// shared. Clone passes a freshly cloned collection for that reason.
		/// </summary>
		public VGestureBehaviorPresets(VGestureBehaviorRefCollection behaviors)
		{
			this.behaviors = behaviors;
		}

		void IConfiguration.CopyFrom(IConfiguration config)
		{
			// Because the collection is cleared first, copying from a configuration of another
			// type leaves the presets empty. A same-type source is copied through ToArray clones,
			// so the two stay independent afterwards. CollectionModified fires for the clear when
			// entries existed, and again for the add when the source had entries.
			behaviors.Clear();
			if (config is VGestureBehaviorPresets)
			{
				behaviors.Add(((VGestureBehaviorPresets)config).behaviors.ToArray());
			}
		}

		/// <summary>
		/// Leaves a single "Default" entry with constructor defaults, reusing the same collection
		/// object so its subscribers stay attached.
		/// </summary>
		void IConfiguration.Reset()
		{
			((IConfiguration)this).CopyFrom(CreateDefault());
		}

		IConfiguration IConfiguration.Clone()
		{
			VGestureBehaviorPresets clone = new VGestureBehaviorPresets();
			clone.behaviors.Add(this.behaviors.ToArray());
			return clone;
		}


		void IVSerializable.Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			serializer.WriteVersion(1);
			serializer.Write(behaviors);
		}

		void IVSerializable.Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			deserializer.ReadVersion(1);
			// Replaces the collection object itself, so handlers attached to the previous
			// collection's CollectionModified stop seeing changes.
			behaviors = (VGestureBehaviorRefCollection)deserializer.ReadObject();
		}

		public bool Equals(VGestureBehaviorPresets other)
		{
			return behaviors.Equals(other.behaviors);
		}

		#region ICloneable Member

		object ICloneable.Clone()
		{
			return this.Clone();
		}

		public VGestureBehaviorPresets Clone()
		{
			return new VGestureBehaviorPresets(this.behaviors.Clone());
		}

		#endregion
	}
}
