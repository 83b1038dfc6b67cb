using System;
using System.Drawing;

using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.CModel
{
	[AttributeUsage(AttributeTargets.All)]
	public class IconAttribute : Attribute
	{
		/// <summary>
		/// This is the default instance, with no icon and no assembly. IsDefaultAttribute compares
		/// against it, so any attribute with both fields null counts as default.
		/// </summary>
		public static readonly IconAttribute No = new IconAttribute();

		string icon;
		string iconAssembly;

		public string Icon { get { return this.icon; } }
		public string IconAssembly { get { return this.iconAssembly; } }

		/// <summary>
		/// Only null means no icon. An empty string still counts as an icon.
		/// </summary>
		public bool HasIcon { get { return this.icon != null; } }

		#region .ctor

		private IconAttribute() : this(null, null) { }

		/// <param name="icon">Resource Reference (e.g. "ICON.icon.ico" or "icon.ico" for the current assembly) if not fully qualified.</param>
		public IconAttribute(string icon)
			: this(icon, null)
		{
		}

		/// <param name="icon">Resource Reference (e.g. "ICON.icon.ico" or "icon.ico" for iconAssembly) if not fully qualified.</param>
		/// <param name="iconAssembly">Null specifies the current assembly.</param>
		public IconAttribute(string icon, string iconAssembly)
		{
			this.icon = icon;
			this.iconAssembly = iconAssembly;
		}

		#endregion

		#region public override bool Equals(object obj)

		public override bool Equals(object obj)
		{
			if (obj == this) return true;

			IconAttribute attr = obj as IconAttribute;
			if (attr == null) return false;

			// String != compares by value and is case-sensitive, and two nulls count as equal.
			if (attr.icon != this.icon) return false;
			if (attr.iconAssembly != this.iconAssembly) return false;

			return true;
		}

		#endregion

		#region public override int GetHashCode()

		public override int GetHashCode()
		{
			// Either null part contributes 0. Swapping icon and assembly gives the same hash,
			// while Equals still tells the two apart.
			return
                ((icon != null)
					? icon.GetHashCode()
					: 0) ^
                ((iconAssembly != null)
					? iconAssembly.GetHashCode()
					: 0);
		}

		#endregion

		#region public override bool IsDefaultAttribute()

		public override bool IsDefaultAttribute()
		{
			return Equals(No);
		}

		#endregion
	}
}
