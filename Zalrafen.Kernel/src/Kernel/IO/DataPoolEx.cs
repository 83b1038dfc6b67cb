using System;

namespace Zalrafen.Kernel.IO
{
	/// <summary>
	/// How a member uses its data pool (file dialogs, resource scans, import).
	/// </summary>
	[Flags]
	public enum DataPoolFlags
	{
		None = 0,
		Default = None,
		Favored = 1 << 0,
		PreferReferenced = 1 << 1,
		Make = 1 << 2,
		Request = 1 << 3,
		StaticValue = 1 << 4,
		ReadOnly = 1 << 5,
		AutoUse = 1 << 6,
		KeyIsPool = 1 << 7,
		CheckForExistance = 1 << 8,
		FixedRoot = 1 << 9,
		RelativePath = 1 << 10,
		AllowExternal = 1 << 11,
		Recursive = 1 << 12,
		SelectOutput = 1 << 13,
		NoExtern = 1 << 14,
	}
}
