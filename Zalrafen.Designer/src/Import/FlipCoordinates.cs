/*
 * Flags with one bit per axis; Default means no axis flipped.
 */
using System;

namespace Zalrafen.Import
{
	// ReSharper disable InconsistentNaming
	[Flags]
	public enum FlipCoordinates
	{
		Default = 0,
		FlipX = 1 << 0,
		FlipY = 1 << 1,
		FlipZ = 1 << 2
	}
}
