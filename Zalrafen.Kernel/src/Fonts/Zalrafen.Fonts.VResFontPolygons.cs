/*
 * Resource wrapper around a sorted map from glyph index to VPolygon. It counts as alive and valid
 * exactly while that map is non-null. SetGlyphPolygons, used by the constructor and on reuse,
 * replaces the map and increments the inherited generation counter.
 */
using System.Collections.Generic;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Fonts
{
  public class VResFontPolygons : VResource
  {
    #region Private Members

    private SortedList<ushort, VPolygon> glyphPolygons;

    #endregion

    #region Public Properties

    public override bool IsAlive
    {
      // A null map, as produced when no typeface was found, makes the resource count as not alive.
      get { return glyphPolygons != null; }
    }

    public override bool IsValid
    {
      get { return glyphPolygons != null; }
    }

    public override object Value
    {
      get { return glyphPolygons; }
    }

    public SortedList<ushort, VPolygon> GlyphPolygons
    {
      get { return glyphPolygons; }
    }
    
    public override ResourceInfo ResourceInformation
    {
      get
      {
        string name = null;
        // FontPolygonsPS implements IResourcePSName and supplies a name built from font name and
        // flatness; other parameter sets leave the name null.
        if (ParameterSet is IResourcePSName)
          name = ((IResourcePSName)ParameterSet).GetResourcePSName();

        return new ResourceInfo(ResourceCategories.TextFont, name);
      }
    }

    public override ResourceMemoryLoad ResourceMemoryUse
    {
      get
      {
        if (glyphPolygons == null)
          return ResourceMemoryLoad.None;

        // Sums GetMemoryUsage over the stored polygons into the first usage slot; the second slot
        // reports none.
        uint sysMem = 0;
        IEnumerator<KeyValuePair<ushort, VPolygon>> glyphEnum = glyphPolygons.GetEnumerator();

        while (glyphEnum.MoveNext())
        {
          // A null entry left by a failed glyph is skipped here.
          if (glyphEnum.Current.Value != null)
            sysMem += glyphEnum.Current.Value.GetMemoryUsage();
        }

        return new ResourceMemoryLoad(new MemoryUsage(sysMem, true), MemoryUsage.None);
      }
    }

    #endregion

    public void SetGlyphPolygons(SortedList<ushort, VPolygon> glyphPolygons)
    {
      this.glyphPolygons = glyphPolygons;
      generation++;
    }

    public VResFontPolygons(VResourceManager resManager, SortedList<ushort, VPolygon> glyphPolygons)
      : base(resManager, null)
    {
      this.SetGlyphPolygons(glyphPolygons);
    }
  }
}
