/*
 * Tags classes or fields with an icon name, an optional index and an optional assembly; instances
 * compare by icon name alone.
 */
using System;

namespace Zalrafen.Kernel.CModel
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Field, AllowMultiple = true)]
	public class ClassIconAttribute : System.Attribute
	{
		/// <summary>
		/// Shared instance with a null icon, the reference value for IsDefaultAttribute.
		/// </summary>
		public static readonly ClassIconAttribute No = new ClassIconAttribute();

		#region Members

		private string icon;
		private int index;
		
		public string Icon
		{
			get { return this.icon; }
		}
		
		/// <summary>The assembly that holds the icon resource; null: the class's own assembly.</summary>
		public string IconAssembly
		{
			get { return this.iconAssembly; }
		}
		private string iconAssembly;

		public int Index
		{
			get { return this.index; }
		}
		
		public bool HasIcon
		{
			get { return this.icon != null; }
		}

		#endregion

		private ClassIconAttribute() : this(null, 0) { }
		public ClassIconAttribute(string icon) : this(icon, 0) { }
		public ClassIconAttribute(string icon, int index)
		{
			this.icon = icon;
			this.index = index;
		}
		/// <summary>
		/// Index stays 0 here.
		/// </summary>
		public ClassIconAttribute(string icon, string iconAssembly) : this(icon, 0)
		{
			this.iconAssembly = iconAssembly;
		}
		#region object overrides

		public override bool Equals(object obj)
		{
			if(obj == this) return true;

			ClassIconAttribute ci = obj as ClassIconAttribute;
			if(ci == null) return false;
			// Index and IconAssembly are ignored, so attributes that differ only there are equal,
			// as are two with null icons.
			return ci.icon == this.icon;
		}

		public override int GetHashCode()
		{
			// Null icons hash to 0, consistent with Equals.
			if(this.icon == null) return 0;
			return this.icon.GetHashCode();
		}
		public override bool IsDefaultAttribute()
		{
			// True whenever the icon is null, because No has a null icon and Equals checks nothing
			// else.
			return this.Equals(ClassIconAttribute.No);
		}

		#endregion
	}
}
