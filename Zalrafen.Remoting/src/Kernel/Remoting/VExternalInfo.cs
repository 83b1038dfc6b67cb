/*
 * Pairs an external value's name with its VExternalType kind, and maps that kind to the .NET type
 * that holds its value.
 */
using System;
using System.Drawing;

namespace Zalrafen.Kernel.Remoting
{
	/// <summary>
	/// Represents the external meta information on off property.
	/// </summary>
	[System.Serializable, System.Runtime.InteropServices.ComVisible(true)]
	[System.Runtime.InteropServices.Guid("0B69D962-1785-4980-8BEF-06F1B1EF9C0E")]
	public struct VExternalInfo
	{
		public VExternalType Type;
		public string Name;

		public System.Type GetPropertyType()
		{
			switch (Type) {

				case VExternalType.String :		return typeof(string);
				case VExternalType.Float :		return typeof(double);
				case VExternalType.Integer :	return typeof(int);
				case VExternalType.Boolean :	return typeof(bool);
				case VExternalType.AssetURI :	return typeof(Uri);
				case VExternalType.Color :		return typeof(Color);
				// Enum kinds map to string, the same as String kinds, so the returned type alone
				// cannot tell them apart.
				case VExternalType.Enum :       return typeof(string);
			}

			// Any kind not matched above yields null, so callers must check the result before
			// using it.
			return null;
		}

	}
}
