namespace Zalrafen.Kernel.CModel
{
	public static class InterfaceMemberExtensions
	{
		/// <summary>
		/// Gives <paramref name="member"/> the settings of the exposure it replaces: its name,
		/// category, description and tab (for methods and events), and whether it is favored or
		/// hidden.
		/// </summary>
		public static void CopyFrom(this IInterfaceMember member, IInterfaceMember from)
		{
			if (member == null || from == null || member == from)
				return;
			var dst = member as VEventMethodBase;
			var src = from as VEventMethodBase;
			if (dst != null && src != null)
			{
				dst.Name = src.Name;
				dst.Category = src.Category;
				dst.Description = src.Description;
				dst.SetTabName(src.TabName);
			}
			member.Favored = from.Favored;
			member.Hidden = from.Hidden;
		}
	}
}
