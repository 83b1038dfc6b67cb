/*
 * PaintHelper is a static toolkit of GDI+ drawing routines for designer glyphs such as bracket
 * outlines, pins, root markers, triangles and a drop shadow, each drawn into a caller-supplied
 * Graphics and Rectangle. The many brace overloads fill in defaults and all funnel into the
 * eight-argument DrawBraces, which draws the outline and then, for a collapsed item, adds stacked
 * offset outlines through DrawBracesBR. DrawShadow builds a shadow of any size from fixed slices
 * of one shared image that is loaded when the class is first used.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Designer
{
 internal sealed class PaintHelper
 {

        /// <summary>
        /// Top and Bottom share their values with Left and Right, so in vertical mode the Left bit
        /// selects the top cap and the Right bit selects the bottom cap.
        /// </summary>
        [Flags]
        public enum Braces
        { 
            None = 0x0,
            Left = 0x1,
            Right = 0x2,
            
            Top = 0x1,
            Bottom = 0x2,

            Both = Left | Right,
        }

        /// <summary>
        /// Defaults for the overloads: 4 is the length of each brace arm in pixels, and 2 is the
        /// number of stacked outlines drawn for a collapsed item.
        /// </summary>
        static int BRACE_LEN = 4;
        static int BRACE_DEPTH = 2;

        #region Shadow
        /// <summary>
        /// Source rectangles within the shadow image: fixed corner pieces (LB, RB, RT) and thin
        /// edge strips (L, R) that DrawShadow stretches along the bottom and right edges.
        /// </summary>
        static Rectangle shadowLB = new Rectangle(0,10,  8,6), shadowL = new Rectangle(8,10, 2,6);
        static Rectangle shadowRB = new Rectangle(10,10, 6,6), shadowR = new Rectangle(10,8, 6,2);
        static Rectangle shadowRT = new Rectangle(10,0,  6,8);
        static Image shadow = ResourceHelper.GetImage(typeof(PaintHelper), "Controls.Shadow.png");
        #endregion
        /// <summary>
        /// The constructor is private and every member is static, so the class is never
        /// instantiated.
        /// </summary>
        private PaintHelper()
        {
        }

        #region Annotation Corner
        public static void DrawAnnotationCorner(Graphics g, Rectangle r)
        {

            // Puts the corner of the triangle one pixel inside the right edge and two pixels below
            // the top edge, with legs five pixels long running left and down.
            int x = r.Right;
            int y = r.Top;

            x--;
            y+=2;

            Point[] P = new Point[3] {
											new Point(x - 5, y), 
											new Point(x, y),
											new Point(x, y + 5)};
            
            g.FillPolygon(Brushes.Red, P);
        }
        #endregion

        #region Extern
        public static void DrawExtern(Graphics g, Brush b, Rectangle r)
        {

            // Draws a triangle pointing right that is half as wide as it is tall: for a height of
            // 10, d is 5 and the points are (x,y), (x+5,y+5) and (x,y+10).
            int d = r.Height / 2; 
            Point[] P = new Point[3] {
										new Point(r.X, r.Y), 
										new Point(r.X + d, r.Y + d),
										new Point(r.X, r.Y + d + d)};

            g.FillPolygon(b, P);
        }
        #endregion

        #region Braces
        public static void DrawBracesWithCollapsed(Graphics g, Pen p, Rectangle r, bool collapsed, Braces braces)
        {
            DrawBracesWithCollapsed(g, p, r, PaintHelper.BRACE_LEN, collapsed, PaintHelper.BRACE_DEPTH, braces);
        }

        public static void DrawBracesWithCollapsed(Graphics g, Pen p, Rectangle r, bool collapsed)
        {
            DrawBracesWithCollapsed(g, p, r, PaintHelper.BRACE_LEN, collapsed, PaintHelper.BRACE_DEPTH, Braces.Both);
        }

        public static void DrawBracesWithCollapsed(Graphics g, Pen p, Rectangle r, bool collapsed, int depth)
        {
            DrawBracesWithCollapsed(g, p, r, PaintHelper.BRACE_LEN, collapsed, depth, Braces.Both);
        }

        public static void DrawBracesWithCollapsed(Graphics g, Pen p, Rectangle r, int len, bool collapsed, int depth, Braces braces)
        {
            DrawBraces(g, p, r, len, false, braces, collapsed, depth);
        }
        
        public static void DrawBracesVertical(Graphics g, Pen p, Rectangle r)
        {
            DrawBracesVertical(g, p, r, Braces.Both);
        }

        public static void DrawBracesVerticalWithCollapsed(Graphics g, Pen p, Rectangle r, bool collapsed, int depth)
        {
            DrawBraces(g, p, r, BRACE_LEN, true, Braces.Both, collapsed, depth);
        }

        public static void DrawBracesVertical(Graphics g, Pen p, Rectangle r, Braces braces)
        {
            DrawBraces(g, p, r, PaintHelper.BRACE_LEN, true, braces, false, 0);
        }

        public static void DrawBraces(Graphics g, Pen p, Rectangle r)
        {
            DrawBraces(g, p, r, PaintHelper.BRACE_LEN, false, Braces.Both, false, 0);
        }

        public static void DrawBraces(Graphics g, Pen p, Rectangle r, Braces braces)
        {
            DrawBraces(g, p, r, PaintHelper.BRACE_LEN, false, braces, false, 0);
        }
        #endregion

        #region ...
        public static void DrawRoot(Graphics g, Pen p, Rectangle r, bool isArrow)
        {
            // Everything below works on a rectangle grown by one pixel on each side; for a width
            // of 10 this gives 12, so l is 3.
            r.Inflate(1,1);
            int w = 4;
            Point[] P = new Point[4] {
											new Point(r.Left + w, r.Top), 
											new Point(r.Left, r.Top),
											new Point(r.Left, r.Bottom),
											new Point(r.Left + w, r.Bottom)};
            // A 2-pixel-wide bracket on the left whose top and bottom arms are 4 pixels long.
            g.DrawLines(new Pen(p.Color, 2), P);

            int y = r.Top + r.Height/2;
            int x = r.Left + r.Width/2;
            g.DrawLine(p, x, y, r.Right, y);
           
            int l = r.Width / 4;
            g.DrawLine(p, x, y - l, x, y + l);

            // The two extra strokes meet at (x - l, y), which turns the stem into an arrowhead
            // pointing left.
            if (isArrow)
            {
                g.DrawLine(p, x - l, y, x, y + l);
                g.DrawLine(p, x - l, y, x, y - l);
            }
        }

        /// <summary>
        /// Draws the same horizontal stem and vertical tick as DrawRoot, but without the bracket or
        /// the arrowhead.
        /// </summary>
        public static void DrawRoot2(Graphics g, Pen p, Rectangle r)
        {
            r.Inflate(1,1);
            int y = r.Top + r.Height/2;
            int x = r.Left + r.Width/2;
            g.DrawLine(p, x, y, r.Right, y);
           
            int l = r.Width / 4;
            g.DrawLine(p, x, y - l, x, y + l);
        }

        public static void DrawOutTriangle(Graphics g, Pen p, Rectangle r)
        {
            // The horizontal centre line is one pixel above the true centre, and l is half the
            // width, so the arrowhead reaches the right edge while the stem reaches the left edge.
            int y = r.Top + r.Height / 2 - 1;
            int x = r.Left + r.Width / 2;
            g.DrawLine(p, x, y, r.Left, y);
           
            int l = r.Width / 2;
            g.DrawLine(p, x, y - l, x, y + l);

            g.DrawLine(p, x + l, y, x, y + l);
            g.DrawLine(p, x + l, y, x, y - l);
        }

        public static void DrawInPin(Graphics g, Pen p, Rectangle r, int len, bool filtered)
        {
            int y = r.Top + r.Height / 2;
            int x = r.Left;
            // The stub lies entirely to the left of r, running from one pixel outside it to len -
            // 1 pixels out; when filtered is set, the lines above and below make it 3 pixels
            // thick.
            g.DrawLine(p, x - 1, y, x - len + 1, y);

            if (filtered)
            {
                g.DrawLine(p, x - 1, y - 1, x - len + 1, y - 1);
                g.DrawLine(p, x - 1, y + 1, x - len + 1, y + 1);
            }
        }

        public static void DrawOutPin(Graphics g, Pen p, Rectangle r, int len)
        {
            int y = r.Top + r.Height / 2;
            int x = r.Right;
            // The stub starts one pixel to the right of r and runs len pixels outward.
            g.DrawLine(p, x + 1, y, x + len, y);
        }

        public static void DrawChildLine(Graphics g, Pen p, Point p1, Point p2, int len)
        {
            // Draws in red whatever pen is passed, shifting both endpoints len pixels to the left.
            g.DrawLine(Pens.Red, p1.X - len, p1.Y, p2.X - len, p2.Y);
        }
        #endregion

        #region Brace drawing
        public static void DrawBraces(Graphics g, Pen p, Rectangle r, int len, bool vertical, Braces braces, bool collapsed, int depth)
        {
            try
            {
                if (!vertical)
                {
                    // Each side is a bracket shape whose arms reach len pixels into the rectangle
                    // from the left and right edges.
                    Point[] left = new Point[4] {
											new Point(r.Left + len, r.Top), 
											new Point(r.Left, r.Top),
											new Point(r.Left, r.Bottom),
											new Point(r.Left + len, r.Bottom)};

                    Point[] right = new Point[4] {
											new Point(r.Right - len, r.Top), 
											new Point(r.Right, r.Top),
											new Point(r.Right, r.Bottom),
											new Point(r.Right - len, r.Bottom)};

                    if ((braces & Braces.Left) != 0)
                    {
                        g.DrawLines(p, left);
                    }
                    if ((braces & Braces.Right) != 0)
                    {
                        g.DrawLines(p, right);
                    }
                }
                else
                {
                    // In vertical mode the arms instead hang len pixels down from the top edge and
                    // up from the bottom edge.
                    Point[] top = new Point[4] {
											new Point(r.Left, r.Top + len), 
											new Point(r.Left, r.Top),
											new Point(r.Right, r.Top),
											new Point(r.Right, r.Top + len)};

                    Point[] bottom = new Point[4] {
											new Point(r.Left, r.Bottom - len), 
											new Point(r.Left, r.Bottom),
											new Point(r.Right, r.Bottom),
											new Point(r.Right, r.Bottom - len)};

                    if ((braces & Braces.Left) != 0)
                    {
                        g.DrawLines(p, top);
                    }
                    if ((braces & Braces.Right) != 0)
                    {
                        g.DrawLines(p, bottom);
                    }
                }

                // Each pass moves the rectangle a further 2 pixels right and down and draws only
                // its bottom-right edges; with depth 2, copies appear offset by (2,2) and (4,4),
                // so it looks like a stack of items.
                if (collapsed)
                {
                    for (int i = 0; i < depth; i++)
                    {
                        r.Offset(2, 2);
                        DrawBracesBR(g, p, r, len, braces);
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Mirrors the bracket from DrawRoot onto the right side of the rectangle, after growing it
        /// by one pixel.
        /// </summary>
        public static void DrawBracesArrow(Graphics g, Pen p, Rectangle r)
        {
            r.Inflate(1, 1);
            int w = 4;
            Point[] P = new Point[4] {
											new Point(r.Right - w, r.Top), 
											new Point(r.Right, r.Top),
											new Point(r.Right, r.Bottom),
											new Point(r.Right - w, r.Bottom)};
            g.DrawLines(new Pen(p.Color, 2), P);
        }


        /// <summary>
        /// Draws an L along the bottom edge and up the right edge; the len and braces parameters do
        /// not change the result.
        /// </summary>
        public static void DrawBracesBR(Graphics g, Pen p, Rectangle r, int len, Braces braces)
        {
            Point[] points;
     
            points = new Point[3] {
											new Point(r.Left, r.Bottom), 
											new Point(r.Right, r.Bottom),
											new Point(r.Right, r.Top)};
      
            g.DrawLines(p, points);
        }
        #endregion

        #region Shadow
        public static void DrawShadow(Graphics g, Rectangle r)
        {
            // The shadow is drawn one pixel below and to the right of r; for a 100 by 40 rectangle
            // at the origin, the bottom strip starts at x 8 and is 93 wide, so it ends at 101,
            // exactly where the bottom-right corner starts at Right + 1.
            g.DrawImage(shadow, new Rectangle(r.Left,      r.Bottom + 1, shadowLB.Width, shadowLB.Height), shadowLB, GraphicsUnit.Pixel);
            g.DrawImage(shadow, new Rectangle(r.Left +  8, r.Bottom + 1, r.Width - 7,    shadowL.Height),  shadowL,  GraphicsUnit.Pixel);
            g.DrawImage(shadow, new Rectangle(r.Right + 1, r.Bottom + 1, shadowRB.Width,  shadowRB.Height), shadowRB, GraphicsUnit.Pixel);
            // Likewise the right strip starts 8 pixels below the top and is Height - 7 tall, so it
            // meets the bottom-right corner at Bottom + 1.
            g.DrawImage(shadow, new Rectangle(r.Right + 1, r.Top + 8,    shadowR.Width,   r.Height - 7),    shadowR,  GraphicsUnit.Pixel);
            g.DrawImage(shadow, new Rectangle(r.Right + 1, r.Top,        shadowRT.Width,  shadowRT.Height), shadowRT, GraphicsUnit.Pixel);
        }
        #endregion

      
 }
}
