using System;

namespace Zalrafen.Kernel.Sys
{
	/// <summary>
	/// The error bits of a SceneStatus (Zalrafen.Remoting2): Invalid is the bit every error state
	/// sets, Released that of a released scene; together they make SceneStatus.Disposed.
	/// </summary>
	[Flags]
	public enum SceneStatusFlags : uint
	{
		None = 0,
		Released = 0x00010000,
		Invalid = 0x80000000,
	}
}
