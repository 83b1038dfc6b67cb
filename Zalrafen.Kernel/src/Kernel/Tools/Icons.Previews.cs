// Stand-in for the previews that the native engine renders (textures, meshes and materials drawn
// off screen into icons): the engine behind EngineApi is a plain stand-in that draws nothing, so
// these icons are blank canvases of the icon size (on the checker where transparency shows).
using System.Drawing;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Nodes.Material;

namespace Zalrafen.Kernel.Tools
{
	public sealed partial class Icons
	{
		/// <summary>The icon of a texture resource (on the checker with <paramref name="withChecker"/>).</summary>
		public static Bitmap FromTexture(VResTexture texture, VRenderer renderer, bool withChecker)
		{
			return Blank(IS, IS, null, withChecker);
		}

		/// <summary>The icon of a mesh resource, or of one of its subsets (-1 for all).</summary>
		public static Bitmap FromMesh(VResMesh mesh, VRenderer renderer, int subSet)
		{
			return Blank(IS, IS, null, false);
		}

		/// <summary>The preview of a material on a sphere, quad or torus, into <paramref name="reuseBMP"/> when it fits.</summary>
		private static Bitmap CreateMaterialIcon(IMaterialDefinition material, VRenderer renderer, MaterialIconType type, int width, int height, Bitmap reuseBMP)
		{
			return Blank(width, height, reuseBMP, true);
		}

		private static Bitmap Blank(int width, int height, Bitmap reuse, bool withChecker)
		{
			var bmp = reuse != null && reuse.Width == width && reuse.Height == height ? reuse : new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
			using (var g = Graphics.FromImage(bmp))
			{
				g.Clear(Color.Transparent);
				if (withChecker && checker != null)
					g.FillRectangle(checker, 0, 0, width, height);
			}
			return bmp;
		}
	}
}
