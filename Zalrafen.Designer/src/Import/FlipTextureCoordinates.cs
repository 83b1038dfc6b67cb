/*
 * Flags for texture axes; FlipUV is both bits set, value 3.
 */
using System;

namespace Zalrafen.Import
{
	// ReSharper disable InconsistentNaming
	[Flags]
	public enum FlipTextureCoordinates
	{
		Default = 0,
		FlipU   = 1 << 0,
		FlipV   = 1 << 1,
		FlipUV  = Default | FlipU | FlipV,
	}
}
