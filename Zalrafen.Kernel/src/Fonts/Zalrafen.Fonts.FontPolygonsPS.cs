/*
 * Parameter set that identifies a font-polygon resource by its font metrics and curve flatness.
 * ToString and GetResourcePSName both read the font name through FontMetrics.Resource and format
 * it together with the flatness.
 */
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Fonts
{
  internal struct FontPolygonsPS : IResourcePSName
  {
    public VResourceRef<VResFontMetrics> FontMetrics;
    public float Flatness;

    public FontPolygonsPS(VResFontMetrics fontMetrics, float flatness)
    {
      // Wraps the metrics in a resource reference, which the two name methods read through.
      this.FontMetrics = new VResourceRef<VResFontMetrics>(fontMetrics);
      this.Flatness = flatness;
    }

    public override string ToString()
    {
      return string.Format("FontPolygonPS: {0} {1}", 
				this.FontMetrics.Resource.FontMetrics.FontName,
				this.Flatness);
    }

    public string GetResourcePSName()
    {
      return string.Format("Font Polygons: {0} {1}",
				this.FontMetrics.Resource.FontMetrics.FontName,
				this.Flatness);
    }

  }
}
