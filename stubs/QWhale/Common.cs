// Stand-in for QWhale.Common (QWhale's shared editor types), which no registry serves: text ranges
// by (column, line) points and the editor's border styles.
using System.Drawing;

namespace QWhale.Common
{
	public enum EditBorderStyle { None, Fixed3D, FixedSingle, System }

	/// <summary>A stretch of text from StartPoint to EndPoint; X is the column, Y the line, both from 0.</summary>
	public interface IRange
	{
		Point StartPoint { get; set; }
		Point EndPoint { get; set; }
	}

	public class Range : IRange
	{
		public Range(Point startPoint, Point endPoint) { StartPoint = startPoint; EndPoint = endPoint; }

		public Point StartPoint { get; set; }
		public Point EndPoint { get; set; }

		/// <summary>Whether the point lies in the range, ends included.</summary>
		public bool Contains(Point p)
		{
			return Compare(StartPoint, p) <= 0 && Compare(p, EndPoint) <= 0;
		}

		public static int Compare(Point a, Point b)
		{
			return a.Y != b.Y ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X);
		}
	}
}

// Namespaces the Designer imports without naming any of their types: each holds only this marker.
namespace QWhale { static class NamespaceDoc { } }
namespace QwhaleEditor.Logiq_Editor { static class NamespaceDoc { } }
