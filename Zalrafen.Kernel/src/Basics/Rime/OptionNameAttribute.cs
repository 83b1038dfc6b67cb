// A repeat of OptionNameAttribute of Options.cs, moved here from RimeConsts.cs: it stays out of the
// build, Options.cs holds the copy that the Options enum and RimeOptionsImpl use.
using System;

namespace Zalrafen.Basics.Rime
{
	#region Attributes
	internal class OptionNameAttribute : Attribute
	{
		/// <summary>
		/// Set only by the constructor.
		/// </summary>
		public string OptionName { get; private set; }

		public OptionNameAttribute(string optionName)
		{
			this.OptionName = optionName;
		}
	}
	#endregion
}
