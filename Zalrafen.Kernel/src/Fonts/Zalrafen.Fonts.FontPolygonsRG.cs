/*
 * Builds or refreshes a VResFontPolygons resource for a FontPolygonsPS. It resolves the WPF
 * GlyphTypeface behind the font metrics, extracts polygons for the visible glyphs through
 * GlyphOutline.GetGlyphPolygons, and then either refills the resource offered for reuse or creates
 * a new one.
 */
using Zalrafen.Kernel.Gfx;
using System;
using System.Collections.Generic;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Fonts
{
  internal class FontPolygonsRG : IResourceGenerator
  {
    private FontPolygonsRG()
    {
    }

    /// <summary>
    /// With the constructor private, this instance is the only one.
    /// </summary>
    public static readonly FontPolygonsRG SINGLETON = new FontPolygonsRG();

    public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, System.ValueType parameterSet, VDevice device)
    {
      VResFontPolygons reuseRes = reuse as VResFontPolygons;
      // The cast throws InvalidCastException unless the parameter set is a FontPolygonsPS.
      FontPolygonsPS ps = (FontPolygonsPS) parameterSet;

			VFontMetrics fontMetrics = ps.FontMetrics.Resource.FontMetrics;
			System.Windows.Media.GlyphTypeface winTypeFace = null;
			if (fontMetrics.WinFontResource.Typeface != null)
				fontMetrics.WinFontResource.Typeface.TryGetGlyphTypeface(out winTypeFace);

			SortedList<ushort, VPolygon> glyphPolygons = null;
            // Without a typeface glyphPolygons stays null, so the resulting resource reports
            // IsAlive and IsValid as false.
            if (winTypeFace != null)
            {
				glyphPolygons = GlyphOutline.GetGlyphPolygons(winTypeFace,
	                                                            fontMetrics.GetVisibleGlyphs().ToArray(),
	                                                            ps.Flatness,
	                                                            VFontGeneratorMesh.MESH_FONT_SHRINKANGLETHRESH,
	                                                            VFontGeneratorMesh.MESH_FONT_EXTRUDEANGLETHRESH,
	                                                            true,
	                                                            manager.Renderer);
            }
			
          // A reused resource keeps its identity; SetGlyphPolygons swaps in the new list and bumps
          // its generation.
          if (reuseRes != null)
          {
            reuseRes.SetGlyphPolygons(glyphPolygons);
            return reuseRes;
          }
          return new VResFontPolygons(manager, glyphPolygons);
    }

    public MemoryPools ResourceMemoryPool
    {
      get { return MemoryPools.System; }
    }

    public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken
    {
      get
      {
        return VResourceManager.VResTextToken;
      }
    }
  }
}
