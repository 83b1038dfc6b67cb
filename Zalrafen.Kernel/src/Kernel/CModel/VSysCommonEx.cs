using System;
using System.Collections.Generic;

namespace Zalrafen.Kernel.CModel
{
	/// <summary>
	/// String resources of this module, looked up by language and id (the managed form of the
	/// native string table).
	/// </summary>
	public static class VSysCommonEx
	{
		public static class ModuleHandle
		{
			/// <summary>Handle naming this module's own resources.</summary>
			public static readonly object ThisDll = typeof(VSysCommonEx).Assembly;
		}

		public static class LocalizedStringTable
		{
			public static class Native
			{
				// Resources of this module, by id. Language 0 is the neutral language.
				static readonly Dictionary<int, string> strings = new Dictionary<int, string>
				{
					// Template of a virtual instrument definition (.vzi).
					{ 410, "<Instrument Type=\"\" Name=\"\"><Description></Description><AudioChannels>2</AudioChannels></Instrument>" },
				};

				public static string LoadStringFromResEx(int language, int id, object module)
				{
					if (module != ModuleHandle.ThisDll || !strings.TryGetValue(id, out var s))
						throw new ArgumentException("No string resource " + id + " in module");
					return s;
				}
			}
		}
	}
}
