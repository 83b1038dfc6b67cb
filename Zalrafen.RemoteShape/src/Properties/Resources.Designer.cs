using System.Drawing;
using System.Globalization;
using System.Resources;

namespace Zalrafen.RemoteShape.Properties
{
	/// <summary>
	/// The images of Resources.resx, looked up by name.
	/// </summary>
	internal class Resources
	{
		static ResourceManager resourceMan;
		static CultureInfo resourceCulture;

		internal static ResourceManager ResourceManager
		{
			get
			{
				if (resourceMan == null)
					resourceMan = new ResourceManager("Zalrafen.RemoteShape.Properties.Resources", typeof(Resources).Assembly);
				return resourceMan;
			}
		}

		internal static CultureInfo Culture
		{
			get { return resourceCulture; }
			set { resourceCulture = value; }
		}

		internal static Bitmap CB100H
		{
			get { return (Bitmap)ResourceManager.GetObject("CB100H", resourceCulture); }
		}

		internal static Bitmap CB100V
		{
			get { return (Bitmap)ResourceManager.GetObject("CB100V", resourceCulture); }
		}

		internal static Bitmap ControlGrid
		{
			get { return (Bitmap)ResourceManager.GetObject("ControlGrid", resourceCulture); }
		}

		internal static Bitmap ControlPoint
		{
			get { return (Bitmap)ResourceManager.GetObject("ControlPoint", resourceCulture); }
		}

		internal static Bitmap GammaH
		{
			get { return (Bitmap)ResourceManager.GetObject("GammaH", resourceCulture); }
		}

		internal static Bitmap GammaV
		{
			get { return (Bitmap)ResourceManager.GetObject("GammaV", resourceCulture); }
		}

		internal static Bitmap GridDIA
		{
			get { return (Bitmap)ResourceManager.GetObject("GridDIA", resourceCulture); }
		}

		internal static Bitmap GridHV
		{
			get { return (Bitmap)ResourceManager.GetObject("GridHV", resourceCulture); }
		}

		internal static Bitmap RGB
		{
			get { return (Bitmap)ResourceManager.GetObject("RGB", resourceCulture); }
		}

		internal static Bitmap ShapeGrid
		{
			get { return (Bitmap)ResourceManager.GetObject("ShapeGrid", resourceCulture); }
		}

		internal static Bitmap ShapeTest
		{
			get { return (Bitmap)ResourceManager.GetObject("ShapeTest", resourceCulture); }
		}

		internal static Bitmap TestPattern
		{
			get { return (Bitmap)ResourceManager.GetObject("TestPattern", resourceCulture); }
		}

		internal static Bitmap _09
		{
			get { return (Bitmap)ResourceManager.GetObject("_09", resourceCulture); }
		}

		internal static Bitmap _33
		{
			get { return (Bitmap)ResourceManager.GetObject("_33", resourceCulture); }
		}

		internal static Bitmap add2
		{
			get { return (Bitmap)ResourceManager.GetObject("add2", resourceCulture); }
		}

		internal static Bitmap disk_blue
		{
			get { return (Bitmap)ResourceManager.GetObject("disk_blue", resourceCulture); }
		}

		internal static Bitmap disks
		{
			get { return (Bitmap)ResourceManager.GetObject("disks", resourceCulture); }
		}

		internal static Bitmap export1
		{
			get { return (Bitmap)ResourceManager.GetObject("export1", resourceCulture); }
		}

		internal static Bitmap find
		{
			get { return (Bitmap)ResourceManager.GetObject("find", resourceCulture); }
		}

		internal static Bitmap folder
		{
			get { return (Bitmap)ResourceManager.GetObject("folder", resourceCulture); }
		}

		internal static Bitmap import1
		{
			get { return (Bitmap)ResourceManager.GetObject("import1", resourceCulture); }
		}

		internal static Bitmap redo
		{
			get { return (Bitmap)ResourceManager.GetObject("redo", resourceCulture); }
		}

		internal static Bitmap undo
		{
			get { return (Bitmap)ResourceManager.GetObject("undo", resourceCulture); }
		}
	}
}
