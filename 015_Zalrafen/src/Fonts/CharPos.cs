using System;
using System.Drawing;

namespace Zalrafen.Fonts
{
  /// <summary>
  /// Locates a Unicode character within the Mesh/Vertex Stream
  /// </summary>
  public struct UnicodeMeshLocation
  {
    /// <summary>
    /// Records where a glyph lives in the generated geometry: the vertex subset, the first vertex
    /// index inside it, and the XY bounds.
    /// </summary>
    public UnicodeMeshLocation(uint unicode, int subset, int meshIndex, RectangleF boundingXY)
    {
      this.unicode = unicode;
      this.subset = subset;
      this.meshIndex = meshIndex;
      this.boundingXY = boundingXY;
    }

    uint unicode;
    /// <summary>
    /// Gets Unicode value of the character
    /// </summary>
    public uint Unicode { get { return unicode; } }

    int subset;
    /// <summary>
    /// Gets the subvertexbuffer
    /// </summary>
    public int Subset { get { return subset; } }

    int meshIndex;
    /// <summary>
    /// Gets the Index of the first vertex used to represent this character
    /// </summary>
    public int MeshIndex { get { return meshIndex; } }

    RectangleF boundingXY;
    /// <summary>
    /// Gets the Bounding Rectangle for the character
    /// </summary>
    public RectangleF BoundingXY { get { return boundingXY; } }
  }
  
  /// <summary>
  /// Locates a Unicode character within the Texture Stream
  /// </summary>
  public struct UnicodeTexLocation
  {
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="unicode">Unicode character value</param>
    /// <param name="location">Location of the character on the texture</param>
    /// <param name="texIndex">Index of the texture where this character resides</param>
    public UnicodeTexLocation(uint unicode, Rectangle location, int texIndex)
    {
      this.unicode = unicode;
      this.location = location;
      this.texIndex = texIndex;
    }
    /// <summary>
    /// Integer pixel rectangle; UnicodeTexLocationF holds the same data with float precision.
    /// </summary>
    Rectangle location;

    /// <summary>
    /// Gets Location of the character on the texture of the character
    /// </summary>
    public Rectangle Location { get { return location; } }

    int texIndex;

    /// <summary>
    /// Gets Index of the texture going from 0..Count
    /// </summary>
    public int TexIndex { get { return texIndex; } }

    uint unicode;
    /// <summary>
    /// Gets Unicode value of the character
    /// </summary>
    public uint Unicode { get { return unicode; } }
  }
  
  /// <summary>
  /// Locates a Unicode character within the Texture Stream using an RectangleF (Precise Width/Height) instead of a Rectangle
  /// </summary>
  public struct UnicodeTexLocationF
  {
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="unicode">Unicode character value</param>
    /// <param name="location">Location of the character on the texture</param>
    /// <param name="texIndex">Index of the texture where this character resides</param>
    public UnicodeTexLocationF(uint unicode, RectangleF location, int texIndex)
    {
      this.unicode = unicode;
      this.location = location;
      this.texIndex = texIndex;
    }
    /// <summary>
    /// Float variant of the texture rectangle, for sub-pixel width and height.
    /// </summary>
    RectangleF location;

    /// <summary>
    /// Gets Location of the character on the texture of the character
    /// </summary>
    public RectangleF Location { get { return location; } }

    int texIndex;

    /// <summary>
    /// Gets Index of the texture going from 0..Count
    /// </summary>
    public int TexIndex { get { return texIndex; } }

    uint unicode;
    /// <summary>
    /// Gets Unicode value of the character
    /// </summary>
    public uint Unicode { get { return unicode; } }
  }
}
