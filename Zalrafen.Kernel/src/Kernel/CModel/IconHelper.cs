/*
 * Loads an embedded checker bitmap once, in the static constructor, and wraps it in a
 * TextureBrush; both are shared static values, and the private constructor prevents instances.
 */
using System.Drawing;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.CModel
{
	public class IconHelper
	{
		static Bitmap checker;
		public static Bitmap Checker { get { return IconHelper.checker; } }

		static Brush checkerBrush;
		public static Brush CheckerBrush { get { return IconHelper.checkerBrush; } }

		static IconHelper()
		{
			checker = (Bitmap)ResourceHelper.GetImage(typeof(IconHelper), "CModel.Checker.bmp");
			checkerBrush = new TextureBrush(checker);
		}

		private IconHelper() { }
	}
}
