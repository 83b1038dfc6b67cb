/*
 * Attributes here mark properties and classes for the designer and property grid. Some are display
 * hints such as percentage, unit, visual flag, tab name and device profile; others name types to
 * create for verbs and creators. CustomVerbsAttribute.Get gathers the verbs providers for a
 * selection and, when several remain, wraps them in MergedCV, which concatenates their verbs and
 * maps a merged verb index back to the provider that owns it. RelativeRectangle is a percentage
 * rectangle whose setters keep it within 0 to 100. RelativeRectangleConverter lets the grid show,
 * edit and expand it, and lets designer serialization rebuild it through its four-float
 * constructor.
 */
using System;

using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;
using System.Linq;

using Zalrafen.Kernel.IO;
using Zalrafen.Config;

namespace Zalrafen.Kernel.CModel
{
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class PercentageAttribute : Attribute
	{
	    public PercentageAttribute() { }
		public override bool Equals(object obj)
		{
		    // Any two instances are equal because the attribute carries no data; the hash is the
		    // type's, so equal instances share it.
		    return (obj is PercentageAttribute);
		}
		public override int GetHashCode()
		{
		    return (typeof(PercentageAttribute).GetHashCode());
		}
	}

    #region Units

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class UnitAttribute : Attribute
    {
        public UnitAttribute(string unit)
        {
            // Null, empty or whitespace-only units are rejected, and the stored unit is trimmed,
            // so " m " and "m" compare equal.
            if (string.IsNullOrWhiteSpace(unit))
                throw new ArgumentException("Invalid unit");

            Unit = unit.Trim();
        }

        public string Unit { get; private set; }

        public override bool Equals(object obj)
        {
            return (obj is UnitAttribute) && ((UnitAttribute)obj).Unit == Unit;
        }
        public override int GetHashCode()
        {
            return Unit.GetHashCode();
        }
    }

    #endregion

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class SmallAttribute : Attribute
	{
	    public SmallAttribute() { }
		public override bool Equals(object obj)
		{
		    return (obj is SmallAttribute);
		}
		public override int GetHashCode()
		{
		    return (typeof(SmallAttribute).GetHashCode());
		}
	}

    #region CustomVerbs

    /// <summary>
    /// Presents several verbs providers as one. Verbs are listed provider by provider, and each
    /// provider's maxVerbIndex records the running total after its own verbs. DefaultToolboxVerb
    /// and InvokeVerb use these totals to turn a merged index into an index local to one provider.
    /// </summary>
    public class MergedCV : ICustomVerbsMultiSelection
    {
        /// <summary>
        /// True while the maxVerbIndex values match the current providers. AddCV clears it and
        /// GetVerbs sets it, and the index-based members call GetVerbs first whenever it is false.
        /// </summary>
        public bool Valid = false;
        private List<ContainedCV> CCVs = new List<ContainedCV>();

        // the multiple choice as a single customverbs
        // used for the combined property grid.
        public void AddCV(ICustomVerbs newCV)
        {
            ContainedCV vcv = new ContainedCV();
            vcv.cv = newCV;
            // Null when the provider has no multi-selection support; such providers are skipped
            // when Instances is read or set.
            vcv.mcv = newCV as ICustomVerbsMultiSelection;

            CCVs.Add(vcv);
            Valid = false;
        }

        class ContainedCV
        {
            public ICustomVerbs cv;
            public ICustomVerbsMultiSelection mcv;
            public int maxVerbIndex;
        }

        public object Instance
        {
            get
            {
                object res = null;
                // return the first non-null entry
                foreach (ContainedCV cv in CCVs)
                {
                    res = cv.cv.Instance;
                    if (res != null) return res;
                }
                return res;
            }
            set
            {
                // set to all
                foreach (ContainedCV cv in CCVs)
                    cv.cv.Instance = value;
            }
        }

        public object[] Instances
        {
            get
            {
                // build a merged set of objects from all the cvs
                List<object> res = new List<object>();

                // The first multi-selection provider adds its list unchanged, and later providers
                // add only objects not already present; for example [a, b] followed by [b, c]
                // gives [a, b, c].
                bool first = true;
                foreach (ContainedCV cv in CCVs)
                {
                    if (first)
                    {
                        if (cv.mcv != null)
                        {
                            res.AddRange(cv.mcv.Instances);
                            first = false;
                        }
                    }
                    else
                    {
                        if (cv.mcv != null)
                        {
                            foreach (object oo in cv.mcv.Instances)
                                if (!res.Contains(oo)) res.Add(oo);
                        }
                    }
                }
                return res.ToArray();
            }
            set
            {
                // set to all instances
                foreach (ContainedCV cv in CCVs)
                    if (cv.mcv != null) cv.mcv.Instances = value;
            }
        }


        public CustomVerb[] GetVerbs()
        {
            List<CustomVerb> cvs = new List<CustomVerb>();
            foreach (ContainedCV cv in CCVs)
            {
                cvs.AddRange(cv.cv.GetVerbs());
                // Running total of verbs so far; providers with 3 and 4 verbs store 3 and 7.
                cv.maxVerbIndex = cvs.Count;
            }
            Valid = true;
            return cvs.ToArray();
        }

        public int DefaultToolboxVerb
        {
            get
            {
                if (!Valid) GetVerbs();

                // Offsets a provider's own default by the verbs listed before it. With counts 3
                // and 4, a first default of -1 and a second default of 1 give 3 + 1 = 4. The
                // result is -1 when no provider reports a default.
                int indexOf = 0;
                foreach (ContainedCV cv in CCVs)
                {
                    int def = cv.cv.DefaultToolboxVerb;
                    if (def >= 0) return indexOf + def;
                    indexOf = cv.maxVerbIndex;
                }
                return -1;
            }
        }


        // invoke the correct index
        // Verbs from More components are merged together.
        // Verbs are stored with their component's group order.
        // There will not be more than 65536 verbs in a collection so the group order is stored in the upper out of a 32 bit number, you're welcome.
        public void InvokeVerb(int index)
        {
            if (!Valid) GetVerbs();

            // Example: index 0x00020005 with maxVerbIndex values 3 and 7 gives local index 5. The
            // first provider fails 3 > 5, the second passes 7 > 5 and receives 0x00020000 + (5 -
            // 3), with the upper half passed through unchanged. An index at or past the total
            // matches no provider, and nothing is invoked.
            int index_internal = index & 0xffff;

            int lastMaxIndex = 0;
            bool found = false;
            for (int number = CCVs.Count, i = 0; i < number && !found; i++)
            {
                ContainedCV cv = CCVs[i];

                found = cv.maxVerbIndex > index_internal;

                if (found)
                {
                    cv.cv.InvokeVerb((int)((index & 0xffff0000) + (index_internal - lastMaxIndex)));
                }
                lastMaxIndex = cv.maxVerbIndex;
            }
        }
    }

	/// <summary>
	/// AllowMultiple lets one class carry several verbs providers, each becoming a separate entry
	/// in Get.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class CustomVerbsAttribute : Attribute
	{
		private string baseTypeName;
		private string typeName;

        /// <summary>
        /// Takes one object or an object array as the selection. Attributes are read only from the
        /// first object's type, and only those whose base type name resolves to ICustomVerbs are
        /// created. Returns null for null, an empty array or no providers; the provider itself when
        /// exactly one remains; otherwise a MergedCV over all of them.
        /// </summary>
        public static CModel.ICustomVerbs Get(object instance)
        {
            if (instance == null)
            {
                return null;
            }

            object[] instances;
            if (instance is object[])
            {
                instances = (object[])instance;
            }
            else
            {
                instances = new object[] { instance };
            }
            if (instances.Length == 0)
            {
                return null;
            }

            List<CModel.ICustomVerbs> list = new List<CModel.ICustomVerbs>();
            foreach (CustomVerbsAttribute attribute in instances[0].GetType().GetCustomAttributes(true).Cast<Attribute>().Where(a => a is CustomVerbsAttribute))
            {
                // A base type name that Type.GetType cannot resolve gives null, so that attribute
                // is skipped.
                if ((attribute != null) && (Type.GetType(attribute.EditorBaseTypeName) == typeof(ICustomVerbs)))
                {
                    CModel.ICustomVerbs item = attribute.CreateInstance() as CModel.ICustomVerbs;
                    // A verbs type that isn't loaded (CreateInstance gives null) offers no verbs.
                    if (item != null) list.Add(item);
                }
            }
            // The selected object itself counts as a provider when it implements ICustomVerbs, and
            // it is added after the providers created from attributes.
            if (instances[0] is CModel.ICustomVerbs)
            {
                list.Add(instances[0] as CModel.ICustomVerbs);
            }

            // Removals are collected first and applied afterwards, because removing from list
            // while enumerating it would throw. A provider is dropped when its exact type appears
            // in some overrider's OverrideCustomVerbs.
            List<CModel.ICustomVerbs> toRemove = new List<CModel.ICustomVerbs>();
            foreach (CModel.ICustomVerbs cv in list)
            {
                //First remove all cvs overridden
                CModel.ICustomVerbsOverride overrider;
                if ((overrider = cv as CModel.ICustomVerbsOverride) != null)
                {
                    Type[] ovt = overrider.OverrideCustomVerbs;
                    toRemove.AddRange(list.Where(ocv => ovt.Contains(ocv.GetType())));
                }
            }

            foreach (CModel.ICustomVerbs cv in toRemove)
            {
                list.Remove(cv);
            }

            // Multi-selection providers receive the whole selection; the others receive only the
            // first object.
            foreach (CModel.ICustomVerbs cv in list)
            {
                if (cv is CModel.ICustomVerbsMultiSelection)
                {
                    ((CModel.ICustomVerbsMultiSelection)cv).Instances = instances;
                }
                else
                {
                    cv.Instance = instances[0];
                }
            }

            if (list.Count == 0)
            {
                return null;
            }
            if (list.Count == 1)
            {
                return list[0];
            }

            {
                MergedCV mcv = new MergedCV();
                foreach (CModel.ICustomVerbs cv in list)
                {
                    mcv.AddCV(cv);
                }
                return mcv;
            }
        }

		public string EditorBaseTypeName
		{
		    get { return baseTypeName; }
		}
	 	public string EditorTypeName
		{
		    get { return typeName; }
		}
		private CustomVerbsAttribute() {}
		public CustomVerbsAttribute(string typeName, string baseTypeName)
		{
			this.typeName = typeName;
			this.baseTypeName = baseTypeName;
		}
		public CustomVerbsAttribute(string typeName, Type baseType)
		{
			this.typeName = typeName;
			this.baseTypeName = baseType.AssemblyQualifiedName;
		}
		/// <summary>
		/// Stores assembly-qualified names so that Type.GetType in Get and CreateInstance can
		/// resolve types outside the calling assembly.
		/// </summary>
		public CustomVerbsAttribute(Type type, Type baseType)
		{
			this.typeName = type.AssemblyQualifiedName;
			this.baseTypeName = baseType.AssemblyQualifiedName;
		}
		public override bool Equals(object obj)
		{
			if (obj == this) return true;
			CustomVerbsAttribute a = obj as CustomVerbsAttribute;
			return (a != null) && (a.typeName == typeName) && (a.baseTypeName == baseTypeName);
		}
		public override int GetHashCode()
		{
		    return base.GetHashCode();
		}
		/// <summary>
		/// Returns null when the type name cannot be resolved; a resolved type still needs a public
		/// parameterless constructor for Activator.
		/// </summary>
		public object CreateInstance()
		{
			Type type1 = Type.GetType(typeName);
			if (type1 != null)
			{
				return Activator.CreateInstance(type1);
			}
			return null;
		}
	}

    #endregion

	#region Visual
		
	[AttributeUsage(AttributeTargets.All)]
	public class VisualAttribute : Attribute
	{
		private VisualFlag visualFlag;

		public VisualFlag Visual
		{
			get { return visualFlag; }
		}
		
		public VisualAttribute(VisualFlag visualFlag)
		{
			this.visualFlag = visualFlag;
		}
		/// <summary>
		/// VisualFlag.None counts as this attribute's default value.
		/// </summary>
		public override bool IsDefaultAttribute()
		{
			return visualFlag == VisualFlag.None;
		}
		public override int GetHashCode()
		{
		    return visualFlag.GetHashCode();
		}
		public override bool Equals(object obj)
		{
			VisualAttribute a = obj as VisualAttribute;
			return (a != null) && (a.visualFlag == visualFlag);
		}
	}

	#endregion


	#region Creators

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class CreatorAttribute : Attribute
	{
		private string baseTypeName;
		private string typeName;
		private Type arrayType;
		public string EditorBaseTypeName
		{
			get { return baseTypeName; }
		}
	 	public string EditorTypeName
		{
			get { return typeName; }
		}
		public Type ArrayType
		{
			get { return arrayType; }
		}
		private CreatorAttribute() {}
		public CreatorAttribute(string typeName, string baseTypeName, Type arrayType)
		{
			this.typeName = typeName;
			this.baseTypeName = baseTypeName;
			this.arrayType = arrayType;
		}
		/// <summary>
		/// Leaves ArrayType null; only the three-argument constructor sets it.
		/// </summary>
		public CreatorAttribute(string typeName, string baseTypeName)
		{
			this.typeName = typeName;
			this.baseTypeName = baseTypeName;
		}
		public CreatorAttribute(string typeName, Type baseType)
		{
			this.typeName = typeName;
			this.baseTypeName = baseType.AssemblyQualifiedName;
		}
		public CreatorAttribute(Type type, Type baseType)
		{
			this.typeName = type.AssemblyQualifiedName;
			this.baseTypeName = baseType.AssemblyQualifiedName;
		}
		public override bool Equals(object obj)
		{
			if (obj == this) return true;
			CreatorAttribute a = obj as CreatorAttribute;
			// The array type is part of equality, so attributes that differ only in array type are
			// distinct.
			return (a != null) && (a.typeName == typeName) && (a.baseTypeName == baseTypeName) && (a.arrayType == arrayType);
		}
		public override int GetHashCode()
		{
		    return base.GetHashCode();
		}
		public object CreateInstance()
		{
			Type type1 = Type.GetType(typeName);
			if (type1 != null)
			{
				return Activator.CreateInstance(type1);
			}
			return null;
		}
	}

	#endregion


	#region VProfile


	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class VProfileAttribute : Attribute
	{
		/// <summary>
		/// Shared instance for MachineDeviceType.None, with OnlySwitchableSources left false.
		/// </summary>
		public static VProfileAttribute None = new VProfileAttribute(MachineDeviceType.None);
		public MachineDeviceType MachineDeviceType { get; private set; }
		public bool OnlySwitchableSources { get; set; }

		public VProfileAttribute(MachineDeviceType type)
		{
			MachineDeviceType = type;
		}

		/// <summary>
		/// The hardware set of a profile that lists the devices of this type. Types that no set
		/// lists give TransportV, the set that profiles leave empty.
		/// </summary>
		public HardwareSetType Type
		{
			get
			{
				// Legacy and Pipe flags are masked off before matching, so Midi combined with
				// Legacy still maps to MidiIn; any other flag combination falls to the default.
				switch (MachineDeviceType & ~(MachineDeviceType.Legacy | MachineDeviceType.Pipe))
				{
					case MachineDeviceType.VideoIn: return HardwareSetType.VideoIn;
					case MachineDeviceType.Gamepad: return HardwareSetType.Gamepad;
					case MachineDeviceType.Midi: return HardwareSetType.MidiIn;
					case MachineDeviceType.MidiOut: return HardwareSetType.MidiOut;
					case MachineDeviceType.SerialPort: return HardwareSetType.SerialIO;
					case MachineDeviceType.AudioOut: return HardwareSetType.AudioOut;
					case MachineDeviceType.AudioIn: return HardwareSetType.AudioIn;
					default: return HardwareSetType.TransportV;
				}
			}
		}

		/// <summary>
		/// The hash uses only the device type while Equals also compares OnlySwitchableSources, so
		/// equal attributes still share a hash.
		/// </summary>
		public override int GetHashCode()
		{
		    return (int)MachineDeviceType;
		}
		public override bool Equals(object obj)
		{
			VProfileAttribute a = obj as VProfileAttribute;
			return (a != null) && (a.MachineDeviceType == MachineDeviceType) && (a.OnlySwitchableSources == OnlySwitchableSources);
		}
	}

	#endregion


    #region TabNameAttribute

    public class TabNameAttribute : Attribute
    {
        public string TabName
        {
            get;
            set;
        }

        public TabNameAttribute(string tabName)
        {
            this.TabName = tabName;
        }
    }
    #endregion

    #region HideInNonLegacyModeAttribute

    public class HideInNonLegacyModeAttribute : Attribute
    {
        public HideInNonLegacyModeAttribute()
        {
        }
    }
    #endregion

    #region TickerDataAttribute

    [AttributeUsage(AttributeTargets.Property)]
	public sealed class TickerDataAttribute : Attribute
	{
	    public TickerDataAttribute() { }
		public override bool Equals(object obj)
		{
		    return (obj is TickerDataAttribute);
		}
		public override int GetHashCode()
		{
		    return (typeof(PercentageAttribute).GetHashCode());
		}
	}

	#endregion

	#region CustomToolTips

	/// <summary>
	/// ToString returns the tooltip text, so that text appears wherever the object is shown as a
	/// string.
	/// </summary>
	public class CustomTooltip
	{
		private string tooltip;

		public string Tooltip
		{
			get { return tooltip; }
		}

		public CustomTooltip(string tooltip)
		{
			this.tooltip = tooltip;
		}

		public override string ToString()
		{
			return tooltip;
		}
	}

	#endregion

	#region RelativeRectangle

	[TypeConverter(typeof(RelativeRectangleConverter))]
	public struct RelativeRectangle : IVSerializable
	{
		#region Private Members

		/// <summary>
		/// Percentages of a container; the setters keep each value in 0..100 and keep x + w and y +
		/// h at most 100.
		/// </summary>
		private float x, y, w, h;

		#endregion


		#region Public Properties

		[DefaultValue(0f)]
		[Percentage]
		public float X
		{
			get
			{
				return x;
			}
			set
			{
				if (value < 0f) value = 0f;
				else if (value > 100f) value = 100f;
				x = value;
				// Moving the left edge right shrinks the width: with w = 70, setting X to 80 cuts
				// w to 20, so Right stays at 100.
				w = Math.Min(100f - x, w);
			}
		}

		[DefaultValue(0f)]
		[Percentage]
		public float Y
		{
			get
			{
				return y;
			}
			set
			{
				if (value < 0f) value = 0f;
				else if (value > 100f) value = 100f;
				y = value;
				h = Math.Min(100f - y, h);
			}
		}

		[DefaultValue(100f)]
		[Percentage]
		public float Width
		{
			get
			{
				return w;
			}
			set
			{
				if (value < 0f) value = 0f;
				else if (value > 100f) value = 100f;
				// The width is clamped against the current x; for example x = 30 and a value of
				// 100 give w = 70.
				w = Math.Min(100f - x, value);
			}
		}

		[DefaultValue(100f)]
		[Percentage]
		public float Height
		{
			get
			{
				return h;
			}
			set
			{
				if (value < 0f) value = 0f;
				else if (value > 100f) value = 100f;
				h = Math.Min(100f - y, value);
			}
		}

		#endregion

		#region Relative Coord Properties

		[Browsable(false)]
		public float Left
		{
			get
			{
				return x;
			}
		}

		[Browsable(false)]
		public float Top
		{
			get
			{
				return y;
			}
		}
		[Browsable(false)]
		public float Right
		{
			get
			{
				return x + w;
			}
		}

		[Browsable(false)]
		public float Bottom
		{
			get
			{
				return y + h;
			}
		}

		[Browsable(false)]
		public bool IsEmpty
		{
			get
			{
				// Empty only when both extents are zero; a rectangle with zero width but some
				// height is not empty.
				return (w <= 0f) && (h <= 0f);
			}
		}

		[Browsable(false)]
		public bool IsFull
		{
			get
			{
				return (x <= 0f) && (y <= 0f) && (w >= 100f) && (h >= 100f);
			}
		}

		#endregion

		#region Constructor

		public RelativeRectangle(float x, float y, float width, float height)
		{

			// Every field must have a value before a struct constructor may call its own property
			// setters. X and Y are set before Width and Height so the size is clamped against the
			// final position; for example (30, 0, 100, 100) yields width 70.
			this.x = 0f;
			this.y = 0f;
			w = 0f;
			h = 0f;

			X = x;
			Y = y;
			Width = width;
			Height = height;
		}

		#endregion

		#region IVSerializable Members

		void IVSerializable.Serialize(ISerializer serializer, StreamingContext context)
		{
			// Version 1 layout is x, y, w and h as four singles. Deserialize reads them in the
			// same order and writes the fields directly, so loaded values are not clamped.
			serializer.WriteVersion(1);
			serializer.Write(x);
			serializer.Write(y);
			serializer.Write(w);
			serializer.Write(h);
		}

		void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			deserializer.ReadVersion(1);
			x = deserializer.ReadSingle();
			y = deserializer.ReadSingle();
			w = deserializer.ReadSingle();
			h = deserializer.ReadSingle();
		}

		#endregion
	}

	public class RelativeRectangleConverter : TypeConverter
	{
		#region Constructor

		public RelativeRectangleConverter()
			: base()
		{
		}

		#endregion

		#region TypeConverter Overrides

		public override bool CanConvertFrom(ITypeDescriptorContext context,
			Type sourceType)
		{
			if (sourceType == typeof(string))
			{
				return true;
			}
			return base.CanConvertFrom(context, sourceType);
		}

		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			if (destinationType == typeof(InstanceDescriptor))
			{
				return true;
			}
			return base.CanConvertTo(context, destinationType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context,
			CultureInfo culture, object value)
		{
			string sValue = value as string;

			if (sValue == null)
			{
				return base.ConvertFrom(context, culture, value);
			}

			sValue = sValue.Trim();


			// An empty or whitespace-only string yields null rather than a rectangle.
			if (sValue.Length == 0) return null;

			if (culture == null)
			{
				culture = CultureInfo.CurrentCulture;
			}

			// Only the first character of the culture's list separator splits the text, such as
			// "," in en-US. ConvertTo writes that separator followed by a space, for example "10,
			// 20, 70, 80".
			char listSeparator = culture.TextInfo.ListSeparator[0];

			string[] parts = sValue.Split(listSeparator);
	   

			// Exactly four parts are required, in X, Y, Width, Height order. Each part is parsed
			// by the float converter with the same culture, and the constructor then clamps the
			// result.
			if (parts.Length != 4)
			{
				throw new ArgumentException();
			}


			// Convert each component 
			float[] numbers = new float[parts.Length];
			TypeConverter converter = TypeDescriptor.GetConverter(typeof(float));

			for (int i = 0; i < parts.Length; i++)
			{
				// The TypeDescriptor will convert the type - calling it directly now
				numbers[i] = (float)converter.ConvertFromString(context, culture, parts[i]);
			}

			return new RelativeRectangle(numbers[0], numbers[1], numbers[2], numbers[3]);

		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture,
			object value, Type destinationType)
		{
			if (destinationType == null)
			{
				throw new ArgumentNullException("destinationType");
			}

			if (value is RelativeRectangle)
			{
				if (destinationType == typeof(string))
				{
					RelativeRectangle r = (RelativeRectangle)value;

					if (culture == null)
					{
						culture = CultureInfo.CurrentCulture;
					}

					string separator = culture.TextInfo.ListSeparator + " ";
					TypeConverter converter = TypeDescriptor.GetConverter(typeof(float));
					string[] parts = new string[4];

					// The TypeDescriptor will convert the type - calling it directly now
					parts[0] = converter.ConvertToString(context, culture, r.X);
					parts[1] = converter.ConvertToString(context, culture, r.Y);
					parts[2] = converter.ConvertToString(context, culture, r.Width);
					parts[3] = converter.ConvertToString(context, culture, r.Height);

					return string.Join(separator, parts);
				}
				// Gives designer serialization the public four-float constructor and the current
				// values, so generated code calls new RelativeRectangle(x, y, width, height).
				if (destinationType == typeof(InstanceDescriptor))
				{
					RelativeRectangle r = (RelativeRectangle)value;

					ConstructorInfo ctor = typeof(RelativeRectangle).GetConstructor(
								new Type[] { typeof(float), typeof(float), typeof(float), typeof(float) });
					if (ctor != null)
					{
						return new InstanceDescriptor(ctor, new object[] { r.X, r.Y, r.Width, r.Height });
					}
				}
			}

			return base.ConvertTo(context, culture, value, destinationType);
		}

		/// <summary>
		/// Tells the property grid to apply edited sub-properties by building a new rectangle
		/// through CreateInstance, because the struct is handled as a value copy.
		/// </summary>
		public override bool GetCreateInstanceSupported(ITypeDescriptorContext context)
		{
			return true;
		}

		[
			Localizable(false),
			SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters"),
			SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "2#")
		]
		public override object CreateInstance(ITypeDescriptorContext context, IDictionary propertyValues)
		{
			if (propertyValues == null)
			{
				throw new ArgumentNullException("propertyValues");
			}

			object x = propertyValues["X"];
			object y = propertyValues["Y"];
			object width = propertyValues["Width"];
			object height = propertyValues["Height"];
			// All four values must be boxed floats; anything else, including a missing key, throws
			// ArgumentException.
			if ((x is float) && (y is float) && (width is float) && (height is float))
			{
				return new RelativeRectangle((float)x, (float)y, (float)width, (float)height);
			}

			throw new ArgumentException();
		}

		public override bool GetPropertiesSupported(ITypeDescriptorContext context)
		{
			return true;
		}

		public override PropertyDescriptorCollection GetProperties(
			ITypeDescriptorContext context, object value, Attribute[] attributes)
		{
			// Fixes the order of the expanded sub-properties to X, Y, Width, Height in place of
			// the default order.
			return TypeDescriptor.GetProperties(typeof(RelativeRectangle),
				attributes).Sort(new string[] { "X", "Y", "Width", "Height" });
		}

		#endregion
	}

	#endregion
}
