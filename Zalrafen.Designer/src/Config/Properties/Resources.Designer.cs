using System.Drawing;
using System.Globalization;
using System.Resources;

namespace Zalrafen.Config.Properties
{
	/// <summary>The accessor of Config's Properties/Resources.resx (check box images of DevCfgControl).</summary>
	internal class Resources
	{
		static ResourceManager resourceMan;
		static CultureInfo resourceCulture;

		internal static ResourceManager ResourceManager
		{
			get
			{
				if (resourceMan == null)
					resourceMan = new ResourceManager("Zalrafen.Config.Properties.Resources", typeof(Resources).Assembly);
				return resourceMan;
			}
		}

		internal static CultureInfo Culture
		{
			get { return resourceCulture; }
			set { resourceCulture = value; }
		}

		internal static Bitmap cb
		{
			get { return (Bitmap)ResourceManager.GetObject("cb", resourceCulture); }
		}

		internal static Bitmap cbc
		{
			get { return (Bitmap)ResourceManager.GetObject("cbc", resourceCulture); }
		}
	}
}
