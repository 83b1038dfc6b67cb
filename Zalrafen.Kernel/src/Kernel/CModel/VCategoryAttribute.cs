/*
 * Category attribute whose category name is shown exactly as given, with no localization lookup.
 */
using System;
using System.ComponentModel;

namespace Zalrafen.Kernel.CModel
{
	#region Category

	public class VCategoryAttribute : CategoryAttribute
	{
		public VCategoryAttribute(string category) : base(category) { }
		protected override string GetLocalizedString(string value)
		{
			return value;
		}
	}

	#endregion
}
