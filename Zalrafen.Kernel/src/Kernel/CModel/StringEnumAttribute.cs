using System;

namespace Zalrafen.Kernel.CModel
{
	/// <summary>
	/// Attribute for properly exposing object enums
	/// </summary>
	[AttributeUsage (AttributeTargets.Property)]
	public class StringEnumAttribute : Attribute
	{
		/// <summary>
		/// Constructs a new StringEnumAttribute.
		/// </summary>
		public StringEnumAttribute()
		{
		}

	  public override bool Equals (object obj)
	  {
	    // Every instance carries no state, so all instances are equal and share one hash code.
	    return obj is StringEnumAttribute;
	  }

	  public override int GetHashCode ()
	  {
	    return 1;
	  }
	}
}
