/*
 * Holds a tree of polygon outlines, where each node keeps an index array, an offset and point
 * count, and a winding flag, with child nodes attached lazily; Clone copies the whole tree deeply.
 */
namespace Zalrafen.Fonts
{
  using System.Collections.Generic;

  public class VPolygonTree
  {
    public int[] Indices;
    public List<VPolygonTree> Children;

    public int PointIndexOffset;
    public int PointCount;

    public bool CWWinding;

    public VPolygonTree(int[] indices, int indexOffset, int pointCount, bool cwWinding)
    {
      this.Indices = indices;
      this.Children = null;
      this.PointIndexOffset = indexOffset;
      this.PointCount = pointCount;
      this.CWWinding = cwWinding;
    }

    internal void AddChildren(VPolygonTree pTree)
    {
      // Children stays null until the first child is added, so readers must check for null, as
      // Clone does.
      if (this.Children == null)
      {
        this.Children = new List<VPolygonTree>();
      }

      this.Children.Add(pTree);
    }

    public VPolygonTree Clone()
    {
      // Indices must not be null here; the array copy keeps clones independent of the source.
      var result = new VPolygonTree((int[])this.Indices.Clone(), this.PointIndexOffset, this.PointCount, this.CWWinding);
      if (this.Children != null && this.Children.Count > 0)
      {
        // Clone the entire chain... 
        foreach (var pChild in this.Children)
        {
          result.AddChildren(pChild.Clone());
        }
      }
      return result;
    }

  }


}
