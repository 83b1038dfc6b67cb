/*
 * One flag bit per transformation channel; None is zero, and any bits combine.
 */
using System;

namespace Zalrafen.Import 
{
	[Flags]
	public enum TransformationChannel
	{
		None		= 0,
		Position	= 1 << 0,
		Rotation	= 1 << 1,
		Scaling		= 1 << 2,
		Center		= 1 << 3,
		Special		= 1 << 4,
	}
}
