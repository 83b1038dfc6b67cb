using System.Drawing;
using System.Globalization;
using System.Resources;

namespace Zalrafen.Designer.Shared.Properties
{
	/// <summary>The accessor of Designer/Shared's Properties/Resources.resx (menu images of FolderEdit).</summary>
	internal class Resources
	{
		static ResourceManager resourceMan;
		static CultureInfo resourceCulture;

		internal static ResourceManager ResourceManager
		{
			get
			{
				if (resourceMan == null)
					resourceMan = new ResourceManager("Zalrafen.Designer.Shared.Properties.Resources", typeof(Resources).Assembly);
				return resourceMan;
			}
		}

		internal static CultureInfo Culture
		{
			get { return resourceCulture; }
			set { resourceCulture = value; }
		}

		internal static Bitmap _04
		{
			get { return (Bitmap)ResourceManager.GetObject("_04", resourceCulture); }
		}

		internal static Bitmap _07
		{
			get { return (Bitmap)ResourceManager.GetObject("_07", resourceCulture); }
		}

		internal static Bitmap _08
		{
			get { return (Bitmap)ResourceManager.GetObject("_08", resourceCulture); }
		}

		internal static Bitmap _09
		{
			get { return (Bitmap)ResourceManager.GetObject("_09", resourceCulture); }
		}
	}
}
