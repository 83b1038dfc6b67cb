using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Globalization;

namespace Zalrafen.Designer.Shared
{
	/// <summary>Shows a RepositoryBookmarkCollection in a property grid as its count of repositories.</summary>
	public class RepositoryBookmarkCollectionTypeConverter : TypeConverter
	{
		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			RepositoryBookmarkCollection rbc = value as RepositoryBookmarkCollection;
			if (destinationType == typeof(string) && rbc != null)
				return string.Format("{0} Repositories", rbc.Count);
			return base.ConvertTo(context, culture, value, destinationType);
		}
	}

	/// <summary>Edits a RepositoryBookmarkCollection in the standard collection dialog; its items are RepositoryBookmarks.</summary>
	public class RepositoryBookmarkCollectionTypeEditor : CollectionEditor
	{
		public RepositoryBookmarkCollectionTypeEditor() : base(typeof(RepositoryBookmarkCollection))
		{
		}

		protected override Type CreateCollectionItemType()
		{
			return typeof(RepositoryBookmark);
		}
	}
}
