/*
 * Sub-mesh grouping flags; Simple is zero, with neither bit set.
 */
using System;

namespace Zalrafen.Import
{
	[Flags]
	public enum SubMeshGrouping
	{
		Simple = 0,
		ByMaterial			= 1 << 0,
		ByObjectGroup		= 1 << 1
	}
}
