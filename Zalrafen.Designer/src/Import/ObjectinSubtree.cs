/*
 * Flags choosing which object kinds a subtree covers; All equals 7.
 */
using System;

namespace Zalrafen.Import
{
	[Flags]
	public enum ObjectInSubtree
	{
		None	= 0,
		Mesh	= 1 << 0,
		Camera	= 1 << 1,
		Light	= 1 << 2,
		All		= Mesh | Camera | Light,
	}
}
