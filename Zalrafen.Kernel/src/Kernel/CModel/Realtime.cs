/*
 * Defines attributes that attach a single capability value to a member: VRealtimeAttribute for
 * properties, and VExposableAttribute for methods, properties and events. Each keeps shared
 * instances per level, with Default aliasing Yes. Each compares by the carried value, so
 * IsDefaultAttribute is true for any instance holding Yes, whether shared or newly built.
 * BGroupCombi pairs an IValidateable with a BGroup and gives that pair value equality for use as a
 * key.
 */
using System;
using System.Windows.Forms;
using System.Reflection;
using System.Xml.Serialization;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel.CModel
{
	[AttributeUsage(
		AttributeTargets.Property,
		
		AllowMultiple = false)]
	public class VRealtimeAttribute : Attribute
	{
		VRealtimeCaps realtimeCaps;

		public VRealtimeCaps RealtimeCaps
		{
			get { return realtimeCaps; }
		}

		public static readonly VRealtimeAttribute Poor = new VRealtimeAttribute(VRealtimeCaps.Poor);
		public static readonly VRealtimeAttribute No = new VRealtimeAttribute(VRealtimeCaps.No);
		public static readonly VRealtimeAttribute Yes = new VRealtimeAttribute(VRealtimeCaps.Yes);
		/// <summary>
		/// Default is the same object as Yes, so IsDefaultAttribute holds for Yes and is false for
		/// Poor and No.
		/// </summary>
		public static readonly VRealtimeAttribute Default = Yes;

		public VRealtimeAttribute(VRealtimeCaps realtimeCaps)
		{
			this.realtimeCaps = realtimeCaps;
		}

		/// <summary>
		/// Compares only the caps value, so new VRealtimeAttribute(VRealtimeCaps.Yes) equals both
		/// Yes and Default; null or an attribute of another type gives false.
		/// </summary>
		public override bool Equals(object obj)
		{
			if(obj == this)
				return true;

			VRealtimeAttribute at = obj as VRealtimeAttribute;
			if(at == null)
				return false;

			return (at.realtimeCaps == realtimeCaps);
		}

		/// <summary>
		/// Hashes the same single value that Equals compares, so equal attributes always produce
		/// equal hashes.
		/// </summary>
		public override int GetHashCode()
		{
			return realtimeCaps.GetHashCode();
		}

		public override bool IsDefaultAttribute()
		{
			return Equals(Default);
		}
	}

	[AttributeUsage(
		AttributeTargets.Method
		| AttributeTargets.Property
		| AttributeTargets.Event,
		
		AllowMultiple = false)]
	public class VExposableAttribute : Attribute
	{
		VExposableCaps exposableCaps;

		public VExposableCaps ExposableCaps
		{
			get { return exposableCaps; }
		}

		public static readonly VExposableAttribute No = new VExposableAttribute(VExposableCaps.No);
		public static readonly VExposableAttribute Yes = new VExposableAttribute(VExposableCaps.Yes);
		/// <summary>
		/// As in VRealtimeAttribute, Default is the Yes instance, so only instances carrying
		/// VExposableCaps.Yes report themselves as default.
		/// </summary>
		public static readonly VExposableAttribute Default = Yes;

		public VExposableAttribute(VExposableCaps exposableCaps)
		{
			this.exposableCaps = exposableCaps;
		}

		public override bool Equals(object obj)
		{
			if(obj == this)
				return true;

			VExposableAttribute at = obj as VExposableAttribute;
			if(at == null)
				return false;

			return (at.exposableCaps == exposableCaps);
		}

		public override int GetHashCode()
		{
			return exposableCaps.GetHashCode();
		}

		public override bool IsDefaultAttribute()
		{
			return Equals(Default);
		}
	}
}

/// <summary>
/// Set to obfuscate all subfields, properties, events etc. of a class or struct
/// </summary>
[AttributeUsage(
	AttributeTargets.Class |
	AttributeTargets.Field |
	AttributeTargets.Method,
	
	AllowMultiple = false)]
public class ObfuscateAttribute : Attribute
{
	/// <summary>
	/// Constructor to obfuscate all subfields, properties, events etc.
	/// </summary>
	public ObfuscateAttribute()
	{
	}
}

[AttributeUsage(
	AttributeTargets.Class |
	AttributeTargets.Field |
	AttributeTargets.Method |
	AttributeTargets.Parameter,
	
	AllowMultiple = false)]
public class DoNotObfuscateAttribute : Attribute
{
	public DoNotObfuscateAttribute()
	{
	}
}

/// <summary>
/// Set to block obfuscation safety net
/// </summary>
[AttributeUsage(
	AttributeTargets.Assembly,
	
	AllowMultiple = true)]
public class ObfuscateBlockAttribute : Attribute
{
	private string BlockString;

	public ObfuscateBlockAttribute(string BlockString)
	{
		this.BlockString = BlockString;
	}

}
	

namespace Zalrafen.Kernel.CModel
{
	internal struct BGroupCombi
	{
		public IValidateable Validateable;
		public BGroup BGroup;
		public BGroupCombi(IValidateable Validateable, BGroup BGroup) 
		{
			this.Validateable = Validateable;
			this.BGroup = BGroup;
		
		}
	
		/// <summary>
		/// Hashes only Validateable, so pairs for one object with different groups collide but are
		/// still told apart by Equals; Validateable must not be null here.
		/// </summary>
		public override int GetHashCode()
		{
			return this.Validateable.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			if(!(obj is BGroupCombi))
				return false;

			BGroupCombi res = (BGroupCombi)obj;
			
			// Validateable is typed as an interface, so == compares references, not an overridden
			// Equals.
			return (res.Validateable == this.Validateable) && (res.BGroup == this.BGroup);

		}

		public override string ToString()
		{
			return string.Format("{0} BGroup.{1}", Validateable, BGroup);
		}
	}
}
