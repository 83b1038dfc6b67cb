/*
 * Sub-mesh grouping for X files: Simple is zero, ByMaterial is bit 1.
 */
using System;

namespace Zalrafen.Import 
{
	[Flags]
	public enum XSubMeshGrouping
	{
		Simple			= 0,
		ByMaterial		= 1 << 0,
	}
}
