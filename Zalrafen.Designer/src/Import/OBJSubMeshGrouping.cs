/*
 * Flags for grouping OBJ sub-meshes; Simple is zero because it is the first member.
 */
using System;

namespace Zalrafen.Import
{
	[Flags]
	public enum OBJSubMeshGrouping
	{
		Simple,
		ByMaterial		= 1 << 0,
		ByObjectGroup	= 1 << 1,

		/// <summary>
		/// Combines both grouping bits into the value 3.
		/// </summary>
		ByObjectsAndMaterial	= ByMaterial | ByObjectGroup,
	}
}
