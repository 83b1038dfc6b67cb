/*
 * Transformation component flags; each member has its own bit, zero excepted.
 */
using System;

namespace Zalrafen.Import 
{
	[Flags]
	public enum TransformationComponent
	{
		None		= 0,
		X			= 1 << 0,
		Y			= 1 << 1,
		Z			= 1 << 2,
		Angle		= 1 << 3,
		/// <summary>
		/// All is a separate bit (16), not X|Y|Z, which is 7.
		/// </summary>
		All			= 1 << 4,
		Special		= 1 << 5,
	}
}
