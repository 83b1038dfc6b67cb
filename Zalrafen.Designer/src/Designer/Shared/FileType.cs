using System;

namespace Zalrafen.Designer.Shared
{
	public partial class FileType
	{
		/// <summary>
		/// A file type of the embedded list FileExtensions.xml: the pool by name (any case), the
		/// singular and plural names, and the extensions separated by commas, semicolons or blanks.
		/// </summary>
		public FileType(_FileExt x)
			: this((DataPool)Enum.Parse(typeof(DataPool), x.Pool.Trim(), true), x.NameS, x.NameP,
				x.Extensions == null ? null : x.Extensions.Split(new char[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
		{
		}
	}
}
