// Stand-in for WPF's retained drawing in System.Windows.Media (PresentationCore): Color, brushes, Pen, DrawingVisual,
// DrawingContext and FormattedText. A DrawingContext records its drawing; RenderTargetBitmap plays it on System.Drawing.
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Media.Effects;
using DMatrix = System.Drawing.Drawing2D.Matrix;
using Graphics = System.Drawing.Graphics;

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A, R, G, B;
        public static Color FromArgb(byte a, byte r, byte g, byte b) { return new Color { A = a, R = r, G = g, B = b }; }
        public override string ToString() { return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B); }
    }

    public abstract class Brush
    {
        internal abstract System.Drawing.Brush ToGdi();
    }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color) { Color = color; }
        public Color Color { get; set; }
        internal override System.Drawing.Brush ToGdi() { return new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(Color.A, Color.R, Color.G, Color.B)); }
    }

    public static class Brushes
    {
        /// <summary>
        /// Each call gives a new brush whose Color can still be set, while WPF hands out a frozen
        /// brush, whose Color setter throws.
        /// </summary>
        public static SolidColorBrush White { get { return new SolidColorBrush(Color.FromArgb(255, 255, 255, 255)); } }
        public static SolidColorBrush Black { get { return new SolidColorBrush(Color.FromArgb(255, 0, 0, 0)); } }
        public static SolidColorBrush Transparent { get { return new SolidColorBrush(Color.FromArgb(0, 255, 255, 255)); } }
    }

    public class Pen
    {
        public Pen(Brush brush, double thickness) { Brush = brush; Thickness = thickness; }
        public Brush Brush { get; set; }
        public double Thickness { get; set; }
        internal System.Drawing.Pen ToGdi()
        {
            using (var b = Brush.ToGdi()) return new System.Drawing.Pen(b, (float)Thickness);
        }
    }

    public class ScaleTransform : Transform
    {
        public ScaleTransform(double scaleX, double scaleY) { ScaleX = scaleX; ScaleY = scaleY; }
        public double ScaleX { get; set; }
        public double ScaleY { get; set; }
        internal override DMatrix GdiMatrix() { var m = new DMatrix(); m.Scale((float)ScaleX, (float)ScaleY); return m; }
    }

    public abstract class Visual
    {
        internal abstract void RenderTo(Graphics g);
    }

    public class DrawingVisual : Visual
    {
        internal readonly List<Action<Graphics, Stack<GraphicsState>>> Commands = new List<Action<Graphics, Stack<GraphicsState>>>();
        public Transform Transform { get; set; }
        public BitmapEffect BitmapEffect { get; set; }

        /// <summary>Starts the visual's drawing anew.</summary>
        public DrawingContext RenderOpen() { Commands.Clear(); return new DrawingContext(this); }

        internal override void RenderTo(Graphics g)
        {
            var state = g.Save();
            if (Transform != null) using (var m = Transform.GdiMatrix()) g.MultiplyTransform(m);
            var stack = new Stack<GraphicsState>();
            foreach (var c in Commands) c(g, stack);
            g.Restore(state);
        }
    }

    public class DrawingContext : IDisposable
    {
        readonly DrawingVisual visual;
        internal DrawingContext(DrawingVisual visual) { this.visual = visual; }

        public void DrawGeometry(Brush brush, Pen pen, Geometry geometry)
        {
            if (geometry == null) return;
            visual.Commands.Add((g, s) =>
            {
                using (var path = geometry.ToGdiPath())
                {
                    if (brush != null) using (var b = brush.ToGdi()) g.FillPath(b, path);
                    if (pen != null && pen.Brush != null) using (var p = pen.ToGdi()) g.DrawPath(p, path);
                }
            });
        }

        public void DrawRectangle(Brush brush, Pen pen, Rect rectangle)
        {
            var geometry = new PathGeometry();
            var f = new PathFigure { StartPoint = rectangle.TopLeft, IsClosed = true };
            f.Segments.Add(new PolyLineSegment(new[] { rectangle.TopRight, rectangle.BottomRight, rectangle.BottomLeft }, true));
            geometry.Figures.Add(f);
            // WPF blends a brush-only rectangle over what lies beneath it, but this stub switches
            // to SourceCopy, so the brush's alpha replaces the pixels under it.
            if (brush != null && pen == null)
            {
                // A fill replaces what is under it, so a transparent rectangle clears.
                visual.Commands.Add((g, s) =>
                {
                    var mode = g.CompositingMode;
                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    using (var path = geometry.ToGdiPath()) using (var b = brush.ToGdi()) g.FillPath(b, path);
                    g.CompositingMode = mode;
                });
            }
            else DrawGeometry(brush, pen, geometry);
        }

        public void DrawText(FormattedText formattedText, Point origin)
        {
            DrawGeometry(formattedText.Foreground, null, formattedText.BuildGeometry(origin));
        }

        public void PushTransform(Transform transform)
        {
            visual.Commands.Add((g, s) =>
            {
                s.Push(g.Save());
                using (var m = transform.GdiMatrix()) g.MultiplyTransform(m);
            });
        }

        /// <summary>
        /// A Pop with nothing pushed fails here only later, when RenderTo replays the commands and
        /// Stack.Pop throws, while WPF throws at the Pop call itself.
        /// </summary>
        public void Pop() { visual.Commands.Add((g, s) => g.Restore(s.Pop())); }
        /// <summary>
        /// Close does nothing in this stub, since each draw call is recorded at once, and calls
        /// made after Close still add to the visual; WPF throws ObjectDisposedException for them.
        /// </summary>
        public void Close() { }
        public void Dispose() { Close(); }
    }

    /// <summary>One line of text in one typeface; origin is the top left of the line (top right for right-to-left).</summary>
    public class FormattedText
    {
        readonly string text;
        readonly Typeface typeface;
        readonly double emSize;
        readonly FlowDirection flowDirection;

        /// <summary>
        /// The culture and pixelsPerDip arguments are ignored in this stub, while WPF uses them
        /// when it lays out and renders the text.
        /// </summary>
        public FormattedText(string textToFormat, CultureInfo culture, FlowDirection flowDirection, Typeface typeface, double emSize, Brush foreground, double pixelsPerDip)
        {
            if (textToFormat == null) throw new ArgumentNullException("textToFormat");
            if (typeface == null) throw new ArgumentNullException("typeface");
            text = textToFormat; this.typeface = typeface; this.emSize = emSize; this.flowDirection = flowDirection;
            Foreground = foreground;
        }

        public Brush Foreground { get; private set; }

        System.Drawing.StringFormat Format()
        {
            var f = new System.Drawing.StringFormat(System.Drawing.StringFormat.GenericTypographic);
            f.FormatFlags |= System.Drawing.StringFormatFlags.NoWrap;
            if (flowDirection == FlowDirection.RightToLeft) f.FormatFlags |= System.Drawing.StringFormatFlags.DirectionRightToLeft;
            return f;
        }

        GlyphTypeface Glyphs() { GlyphTypeface g; typeface.TryGetGlyphTypeface(out g); return g; }

        /// <summary>Advance width of the line, trailing spaces left out.</summary>
        public double Width
        {
            get
            {
                var gt = Glyphs();
                string t = text.TrimEnd();
                if (gt != null)
                {
                    double w = 0;
                    for (int i = 0; i < t.Length; i += char.IsSurrogatePair(t, i) ? 2 : 1)
                        w += gt.AdvanceWidth(gt.GlyphOf(char.ConvertToUtf32(t, i)));
                    return w * emSize;
                }
                System.Drawing.FontStyle style;
                var family = typeface.GdiFamily(out style);
                using (var bmp = new System.Drawing.Bitmap(1, 1))
                using (var g = Graphics.FromImage(bmp))
                using (var font = new System.Drawing.Font(family, (float)emSize, style, System.Drawing.GraphicsUnit.Pixel))
                using (var format = Format())
                    return g.MeasureString(t, font, new System.Drawing.PointF(0, 0), format).Width;
            }
        }

        /// <summary>Line height: the font's line spacing at this size.</summary>
        public double Height
        {
            get
            {
                var gt = Glyphs();
                if (gt != null) return gt.LineSpacing * emSize;
                System.Drawing.FontStyle style;
                var family = typeface.GdiFamily(out style);
                return family.GetLineSpacing(style) * emSize / family.GetEmHeight(style);
            }
        }

        /// <summary>The glyphs' outlines side by side on the baseline (no kerning or shaping); right-to-left lines run leftwards from the origin.</summary>
        public Geometry BuildGeometry(Point origin)
        {
            var gt = Glyphs();
            if (gt != null)
            {
                var result = new PathGeometry();
                bool rtl = flowDirection == FlowDirection.RightToLeft;
                double x = origin.X, y = origin.Y + gt.Baseline * emSize;
                for (int i = 0; i < text.Length; i += char.IsSurrogatePair(text, i) ? 2 : 1)
                {
                    ushort glyph = gt.GlyphOf(char.ConvertToUtf32(text, i));
                    double advance = gt.AdvanceWidth(glyph) * emSize;
                    if (rtl) x -= advance;
                    foreach (var f in ((PathGeometry)gt.GetGlyphOutline(glyph, emSize, emSize)).Figures)
                        result.Figures.Add(f.Offset(x, y));
                    if (!rtl) x += advance;
                }
                return result;
            }
            System.Drawing.FontStyle style;
            var family = typeface.GdiFamily(out style);
            using (var path = new GraphicsPath())
            using (var format = Format())
            {
                double left = flowDirection == FlowDirection.RightToLeft ? origin.X - Width : origin.X;
                path.AddString(text, family, (int)style, (float)emSize, new System.Drawing.PointF((float)left, (float)origin.Y), format);
                return PathGeometry.FromGdiPath(path);
            }
        }
    }
}
