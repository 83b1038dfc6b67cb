using System;

namespace Zalrafen.Basics.Expression
{
	/// <summary>
	/// String casing options
	/// </summary>
	public enum StringCasing
	{
		/// <summary>
		/// Convert all characters to lowercase
		/// </summary>
		ToLower,
		/// <summary>
		/// Conert all characters to uppercase
		/// </summary>
		ToUpper
	}
}
