using System;

namespace Zalrafen.Repository
{
	/// <summary>
	/// The aliases share values, so LargeIcons == Large and SmallIconList == List.
	/// </summary>
	[Flags]
	public enum VListViewMode
	{
		/// <summary>
		/// Small icons without text (neither Large nor List set)
		/// </summary>
		Icon			=0,
		/// <summary>
		/// Large Icons
		/// </summary>
		Large			=1,
		LargeIcons		=Large,
		/// <summary>
		/// List
		/// </summary>
		List			=2,
		/// <summary>
		/// LargeIconList is 3, so it matches both HasFlag(Large) and HasFlag(List).
		/// </summary>
		SmallIconList	=List,
		/// <summary>
		/// Both combined
		/// </summary>
		LargeIconList	=1|2
	}
}
