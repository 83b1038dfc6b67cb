/*
 * Declares whether sorting applies and returns two string arrays, both marked as not localizable.
 */
using System;
using System.ComponentModel;

namespace Zalrafen.Kernel.CModel
{
	public interface IManagedCategories
	{
		bool CanSort { get; }

		[Localizable(false)]
		string[] GetSortedCats();
		[Localizable(false)]
		string[] GetDefaultCollapsed();
	}
}
