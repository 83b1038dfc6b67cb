using System;

namespace Zalrafen.Designer
{
	[Flags()]
	internal enum RenderSizeMode
	{
		/// <summary>
		/// Enlargeable
		/// </summary>
		Enlargeable = 0x0001,

		/// <summary>
		/// Shrinkable
		/// </summary>
		Shrinkable  = 0x0002,
		
    /// <summary>
    /// No member is zero, so default(RenderSizeMode) has no named meaning.
    /// </summary>
    KeepAspect = 0x0004,

		/// <summary>
		/// Resizable (Enlargeable | Shrinkable)
		/// </summary>
		Sizeable = 0x0003,

		/// <summary>
		/// Default (Shrinkable | KeepAspect)
		/// </summary>
		Default= 0x0006,
	}
}
