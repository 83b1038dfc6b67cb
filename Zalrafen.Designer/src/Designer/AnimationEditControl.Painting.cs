/*
 * Paints the animation editor's panes: the channel tree, the value column beside it, the time
 * scale with its grid, the Y grid, the play-time line, state marks, the splitters and the slice
 * name. The tree painter lays out nodes recursively and rebuilds treeNodeDTGroup and
 * channelDTGroup on each pass. The value column, AddControlPoints and SelectState read those
 * rebuilt channel rows, so they match the layout from the latest tree paint. State marks likewise
 * rebuild markerDTGroup with fresh hit rectangles. Most painters save the Graphics clip, narrow it
 * to their own area, and restore it afterwards so later painters start from the full clip.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Windows.Forms;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Animation;
using Zalrafen.Designer;

namespace Zalrafen.Designer
{
    partial class AnimationEditControl : System.Windows.Forms.Control, System.ComponentModel.ISupportInitialize
    {

        /// <summary>
        /// Draws each state mark of the slice as a dashed vertical line with a small triangle and
        /// its state name, and refreshes the hit rectangles in markerDTGroup. It also draws a
        /// translucent band over the whole span of marks and a second band over the pair of marks
        /// that encloses timeLine.
        /// </summary>
        private void PaintStateMarks(Graphics g)
        {
            // The group is emptied first, so marks from an earlier paint cannot be hit-tested once
            // they are gone.
            markerDTGroup.Clear();

            // Marks are not drawn in the logic view or without a slice, and markerDTGroup is then
            // left empty.
            if (slice == null || viewMode == AnimEditViewMode.Logic)
                return;

            Region clip = g.Clip;

            Rectangle vR = diagramArea;

            // The clip is the diagram joined with the state strip, so the triangles and names
            // drawn above the diagram origin stay visible.
            g.SetClip(vR);

            g.SetClip(stateArea, CombineMode.Union);

            // From here on, x and y are relative to the diagram's top-left corner. The names are
            // therefore placed at stateArea.Y - vR.Y to land back in the state strip.
            g.TranslateTransform(vR.X, vR.Y);

            // top and last hold the pixel x of the first and latest mark. prev and next hold the
            // pixels of the first pair of neighbouring marks whose times enclose timeLine.
            int top = 0;
            int last = 0;
            double lastTime = 0;
            bool found = false;
            int prev = 0;
            int next = 0;

            Pen penSMHL = new Pen(Color.FromArgb(64, 64, 255));
            Pen penSM = new Pen(Color.FromArgb(64, 64, 64));

            penSMHL.DashStyle = DashStyle.Dash;
            penSM.DashStyle = DashStyle.Dash;

            Pen penHLSM = new Pen(Color.FromArgb(0, 0, 255));
            Pen penSoftSM = new Pen(Color.FromArgb(0, 0, 0));

            int count = 0;

            IEnumerator e = slice.Animation.Logic.Marks.Enumerate(slice);
            while (e.MoveNext())
            {
                StateMark m = (StateMark)e.Current;

                MarkerDT mDT = markerDTGroup.Get(m);
                markerDTGroup.Add (mDT);
                bool HL = (markerDTGroup.Over == mDT);                

                Pen pen;

				// Hard states use the blue dashed pen and switch to solid blue while hovered. Soft
				// states use dark gray dashed and switch to black while hovered.
				if (!m.IsSoftState)
					if (!HL) pen = penSMHL;
					else pen = penHLSM;
				else if (!HL) pen = penSM;
					else pen = penSoftSM;

                double pos = m.Position;

                // Converts mark time to a diagram pixel. For example, with Start 2.0, 0.01 per
                // pixel and a position of 2.5, the result is 50.
                int xPos = (int)((pos - timeRange.Start) / timeRangePerPixel);

				// The hit area is 11 pixels wide, centred on the line, and spans the full height
				// of the state strip.
				mDT.Rectangle = new Rectangle (xPos - 5, 0, 11, stateArea.Height);

                // The first mark only sets the start of the span. Later marks compare the previous
                // mark's time with the current one, so timeLine must lie strictly between two
                // marks; a timeLine equal to a mark's time never sets found.
                if (count == 0) top = xPos;
                else if (!found)
                {
                    if ((lastTime < timeLine) && (timeLine < pos))
                    {
                        found = true;
                        prev = last;
                        next = xPos;
                    }
                }

                lastTime = pos;
                last = xPos;

                count++;

                g.FillPolygon(new SolidBrush(pen.Color), new Point[] 
                               { new Point (xPos, -1), 
                                 new Point (xPos - 3, -5), 
                                 new Point (xPos + 4, -5), 
                                 new Point (xPos, -1) 
                               });

                g.DrawLine(pen, xPos, 0, xPos, diagramArea.Height);

                string text = mDT.mark.State.Name;
                if (!String.IsNullOrEmpty (text))
                {
					// Adding 2 pixels to the measured width gives the centred name a little room
					// before it is clipped.
					SizeF s = g.MeasureString(text, Font, 0, fmtCenter);
					Size size = s.ToSize();
					size.Width += 2;

					if (!mDT.Selected)
						g.DrawString(text, Font, new SolidBrush(pen.Color), new Rectangle(xPos - size.Width / 2, stateArea.Y - vR.Y, size.Width, size.Height), fmtCenter);
					else
						g.DrawString(text, Font, Brushes.Red, new Rectangle(xPos - size.Width / 2, stateArea.Y - vR.Y, size.Width, size.Height), fmtCenter);
                }
            }

            // Bands need at least two marks. The enclosing-pair band appears only if some pair
            // straddles timeLine.
            if (count > 1)
            {
                g.DrawLine(new Pen(Color.FromArgb(90, penSMHL.Color), 4f), top, -3, last, -3);

                if (found)
                {
                    g.DrawLine(new Pen(Color.FromArgb(90, penSMHL.Color), 4f), prev, -3, next, -3);
                }
            }
            // Restores the untranslated transform and the saved clip for the painters that run
            // after this one.
            g.ResetTransform();
            g.Clip = clip;
        }


        /// <summary>
        /// Draws the property pane title and, for every channel row visible in the tree, a
        /// bracketed value editor aligned with that row. It uses the row Y and height that
        /// PaintTree stored in channelDTGroup.
        /// </summary>
        private void PaintValues(Graphics g)
        {
            // With no selected state the title reads "Current", indented 5 pixels and drawn only
            // when more than 5 pixels are available. A selected hard state also gets a blue frame
            // around the pane.
            if (selectedState == null)
            {
                Rectangle titleR = propTitleArea;
                if (titleR.Width > 5)
                {
                    titleR.X += 5;
                    titleR.Width -= 5;
                    g.DrawString("Current", Font, new SolidBrush(ForeColor), titleR, fmtNearTrimmed);
                }
            }
            else
            {
                g.DrawString(selectedState.Name, Font, new SolidBrush(Color.FromArgb(64, 64, 255)), propTitleArea, fmtNearTrimmed);

                if (!selectedState.IsSoftState)
                {
                    Rectangle frameR = propArea;
                    frameR.X--;
                    frameR.Height--;
                    g.DrawRectangle(new Pen(Color.FromArgb(64, 64, 255)), frameR);
                }
            }

            Region clip = g.Clip;

            Rectangle clipr = propArea;
            clipr.Inflate(-2, -1);

            g.SetClip(clipr);

            // The vertical tree scroll offset is added so each editor lines up with its tree row.
            g.TranslateTransform(clipr.X, clipr.Y + treePos.Y);

            // The editor width is clamped to 16–100 pixels and centred. A width of 160 gives 100
            // at x = 30. A width of 10 gives 16 at x = 0, overflowing into the clipped edge.
            int width = Math.Max(16, Math.Min(clipr.Width, 100));

            int x;
            if (clipr.Width <= width)
                x = 0;
            else
                x = (clipr.Width - width) / 2;

            foreach (ChannelDT sc in channelDTGroup)
            {
                if (!sc.InViewY)
                    continue;

                bool HL = (sc == channelDTGroup.Over);
                Color color = HL ? foreColorHL : ForeColor;

                TreeNodeDT tndt = treeNodeDTGroup.Get(sc.Channel.TreeNode);

                Rectangle itemR = new Rectangle(x, sc.Y, width, sc.Height);
                // The rectangle is stored on the channel row so that it can be looked up again
                // after painting.
                sc.Rectangle = itemR;

                ValueEditor ed = sc.GetEditor(this);
                if (ed.ShouldPaint())
                {
                    // The selection fill follows the tree node's selection and is skipped in the
                    // logic view. A partial selection uses its own colour.
                    if (viewMode != AnimEditViewMode.Logic && tndt.Selection != TreeNodeSelection.No)
                    {
                        Brush brush = new SolidBrush(tndt.Selection == TreeNodeSelection.Partial ? treePartialColor : treeSelectedColor);
                        g.FillRectangle(brush, itemR);
                    }

                    Rectangle r2 = itemR;
                    r2.Width--;
                    r2.Height--;

                    PaintHelper.DrawBraces(g, new Pen(color), r2);

                    ed.Paint(g, HL, color);
                }
            }

            g.ResetTransform();
            g.Clip = clip;
        }



        #region Tree 

        /// <summary>
        /// Stores the requested scroll offset, then clamps it to the content size measured by the
        /// last tree paint.
        /// </summary>
        private void SetTreePos(Point p)
        {
            this.treePos = p;
            this.AdjustTreePos();
        }
        /// <summary>
        /// Clamps treePos to the tree content size in maxPos and decides whether the vertical
        /// scroll bar is shown. Narrow content is pushed right by a third of the spare width: with
        /// 200 pixels available and 80 used, posX becomes 40. Wide content is kept between
        /// constraintX - maxX and 0.
        /// </summary>
        private void AdjustTreePos()
        {
            int posX = this.treePos.X;
            int posY = this.treePos.Y;

            int maxX = this.maxPos.X;
            int maxY = this.maxPos.Y;

            int constraintX = this.treeArea.Width - 4;
            int constraintY = this.treeArea.Height - 2;

            // The 4 and 2 subtracted above match the 2-by-1 inset that PaintTree applies to the
            // tree area on each side.
            if (maxX < constraintX)
            {
                posX = ((constraintX - maxX) / 3);
            }
            else
            {
                if (posX > 0)
                    posX = 0;
                if (posX < (constraintX - maxX))
                    posX = (constraintX - maxX);
            }

            bool tmpVBarVisible = vBarVisible;

            // Content that fits keeps posY within 0 and constraintY - maxY. Taller content is
            // limited to the range from constraintY - maxY up to 0: with 100 pixels available and
            // 300 used, posY stays between -200 and 0.
            if (maxY <= constraintY)
            {
                vBarVisible = false;

                if (posY < 0)
                    posY = 0;
                if (posY + maxY > constraintY)
                    posY = constraintY - maxY;
            }
            else
            {
                vBarVisible = true;

                if (posY > 0)
                    posY = 0;
                if (posY < (constraintY - maxY))
                    posY = (constraintY - maxY);
            }

            this.treePos.X = posX;
            this.treePos.Y = posY;
            Invalidate();
            // Showing or hiding the bar changes the layout, so the areas are recomputed only when
            // visibility actually flips.
            if (vBarVisible != tmpVBarVisible)
                UpdateAreas();
        }

        /// <summary>
        /// Rebuilds the tree and channel hit groups by painting the channel tree from the root,
        /// then draws the vertical scroll bar. If the measured content size changed, it re-clamps
        /// the scroll position.
        /// </summary>
        private void PaintTree(Graphics g)
        {
            treeNodeDTGroup.Clear();
            channelDTGroup.Clear();
            Point maxPos = new Point(0, 0);

            if (slice != null)
            {
                // PaintTreeNode sets this when it meets the node being dragged over. The arrow is
                // then drawn after all nodes, so no node covers it.
                paintDDArrow = false;

                Region clip = g.Clip;

                Rectangle r = treeArea;

                r.Inflate(-2, -1);

                // paintTreeRect is the visible window in content coordinates. Each node tests
                // itself against it to set InView and InViewY.
                paintTreeRect = r;
                paintTreeRect.X = -treePos.X;
                paintTreeRect.Y = -treePos.Y;

                g.SetClip(r);

                g.TranslateTransform(r.X + treePos.X, r.Y + treePos.Y);

                Point pos = new Point(0, 0);
                PaintTreeNode(0, g, animation.Channels.Root, ref pos, ref maxPos, false);

                if (paintDDArrow)
                    PaintDDArrow(g, ddArrowR, foreColorHL);

                g.ResetTransform();
                g.Clip = clip;

                if (vBarVisible)
                {
                    int h = treeArea.Height - 2; //	top+scrollbarheight+bottom
                    int cpHeight = maxPos.Y; // content area height

                    // The bar height is h²/content height. With h = 100 and content 400, the bar
                    // is 25 pixels. Its top moves down by -treePos.Y·h/content, so treePos.Y =
                    // -200 puts it 50 pixels lower. Zero content falls back to a full-height bar.
                    int barHeight;
                    if (cpHeight <= 0)
                        barHeight = h;
                    else
                        barHeight = (h * h) / cpHeight;


                    int barY;
                    if (cpHeight <= 0)
                        barY = treeArea.Y + 1;
                    else
                        barY = treeArea.Y + 1 - (treePos.Y * h) / cpHeight;


                    // The bar is drawn after the transform is reset, so x = 1 is in control
                    // coordinates, at the left edge.
                    treeBarRect = new Rectangle(1, barY, 7, barHeight);

                    Brush barBrush;

                    if (treeBarOver == false)
                        barBrush = new SolidBrush(gridColorDark);
                    else
                        barBrush = new SolidBrush(gridColorLight);

                    g.FillRectangle(barBrush, treeBarRect);
                }
                else
                    treeBarRect = Rectangle.Empty;
            }

            // Compares against the field, so AdjustTreePos, and through it Invalidate, runs only
            // when the content size really changes. This avoids repainting on every pass.
            if (maxPos != this.maxPos)
            {
                this.maxPos = maxPos;
                AdjustTreePos();
            }
        }

        /// <summary>
        /// Lays out and paints one node, then its children, and returns the node's hit object. pos
        /// is shared layout state: every child after the first moves pos.Y down one row, so a first
        /// child sits on its parent's row to the right. Children are offset in pos.X by the
        /// parent's width plus 3, and that offset is undone on return. maxPos collects the furthest
        /// right and bottom edges.
        /// </summary>
        private TreeNodeDT PaintTreeNode(int index, Graphics g, ChannelTreeNode node, ref Point pos, ref Point maxPos, bool selHighlight)
        {
            TreeNodeDT treeNodeDT = treeNodeDTGroup.Get(node);

            string text = node.Name;
            // An empty name is replaced by a space so that measuring and the box size still give a
            // usable row height.
            if (String.IsNullOrEmpty (text))
                text = " ";

            bool refName = treeNodeDT.TreeNode.IsReferencedName;
            Font font = refName ? fontBold : Font;

            // Once a referenced name is in treeHighLight, selHighlight is passed down, so all
            // descendants are also drawn highlighted.
            if (refName && treeHighLight.Contains(treeNodeDT.TreeNode.NameObject))
                selHighlight = true;

            // The node is lit when the hovered keyframe belongs to this node's channel.
            bool HL = ((keyFrameDTGroup.Over != null) && (keyFrameDTGroup.Over.kf.Collection.Channel == node.Channel));

            // Highlighted names are orange unless hovered. Hovered names, or names whose keyframe
            // is hovered, use foreColorHL in either case.
            Color color =
                selHighlight ?
                ((!HL && treeNodeDT != treeNodeDTGroup.Over) ? Color.FromArgb(255, 128, 0) : foreColorHL) :
                ((!HL && treeNodeDT != treeNodeDTGroup.Over) ? ForeColor : foreColorHL);

            SizeF s = g.MeasureString(text, font, 0, fmtCenter);


            Size size = new Size((int)Math.Ceiling(s.Width), (int)Math.Ceiling(s.Height));

            size.Width += 6;
            size.Height += 2;

            if (index > 0)
                pos.Y += (size.Height + 2);

            Rectangle r;
            // The root is drawn as a square as tall as one row, with no text.
            if (node.ParentNode == null)
            {
                r = new Rectangle(pos.X, pos.Y, size.Height, size.Height);

                treeNodeDT.InView = r.IntersectsWith(paintTreeRect);
                treeNodeDT.InViewY = ((paintTreeRect.Y < r.Bottom) && (r.Y < paintTreeRect.Bottom));

                if (treeNodeDT.InView)
                    PaintHelper.DrawRoot2(g, new Pen(color), r);
            }
            else
            {
                Rectangle tr = new Rectangle(pos, size);

                r = tr;

                // Icon ?
                Image icon = node.Icon;

                // An icon widens the box by 18 pixels and pushes the text 16 pixels right. The
                // icon is centred vertically at 16×16.
                if (icon != null)
                {
                    tr.X += 16;
                    r.Width += 18;

                    Rectangle iconR = new Rectangle(r.X + 2, r.Y + (r.Height - 16) / 2, 16, 16);

                    InterpolationMode oldMode = g.InterpolationMode;
                    g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    g.DrawImage(icon, iconR);
                    g.InterpolationMode = oldMode;
                }

                treeNodeDT.InView = r.IntersectsWith(paintTreeRect);
                treeNodeDT.InViewY = ((paintTreeRect.Y < r.Bottom) && (r.Y < paintTreeRect.Bottom));

                if (treeNodeDT.InView)
                {
                    Rectangle r2 = r;
                    r2.Width--;
                    r2.Height--;

                    // Nodes without a channel are groups, drawn with a collapse marker. Channel
                    // nodes get a left brace only.
                    if (treeNodeDT.TreeNode.Channel == null)
                        PaintHelper.DrawBracesWithCollapsed(g, new Pen(color), r2, treeNodeDT.Collapsed, 1);
                    else
                        PaintHelper.DrawBraces(g, new Pen(color), r2, PaintHelper.Braces.Left);

                    if (dragNodeOverNode == node)
                    {
                        this.ddArrowR = r2;
                        this.paintDDArrow = true;
                    }

                    if (treeNodeDT.Selection != TreeNodeSelection.No)
                    {
                        Brush brush = new SolidBrush(treeNodeDT.Selection == TreeNodeSelection.Partial ? treePartialColor : treeSelectedColor);
                        g.FillRectangle(brush, r);
                    }

                    if (TreeHasFocus == treeNodeDT)
                        g.DrawRectangle(new Pen(Color.FromArgb(255, 128, 0)), r2);

                    g.DrawString(text, font, new SolidBrush(color), tr, fmtCenter);
                }

                // This short stub on the left joins the node to the vertical connector drawn by
                // the parent's child loop.
                Point p1 = new Point(r.Left - 1, r.Top + r.Height / 2);
                Point p2 = new Point(r.Left - 1 - 1, r.Top + r.Height / 2);
                g.DrawLine(new Pen(gridColorLight), p1, p2);
            }

            treeNodeDT.Rectangle = r;
            treeNodeDTGroup.Add(treeNodeDT);

            if (node.Channel != null)
            {
                int rcy = r.Y + r.Height / 2;
                // A guide line runs from a channel row to x = 1000 in tree coordinates, and the
                // tree clip cuts it off.
                g.DrawLine(new Pen(gridColorLight), new Point(r.Right + 1, rcy), new Point(1000, rcy));

                ChannelDT channelDT = channelDTGroup.Get(node.Channel);

                // The channel row copies this node's vertical placement and visibility.
                // PaintValues uses them to place the value editors.
                channelDT.InViewY = treeNodeDT.InViewY;
                channelDT.Y = r.Y;
                channelDT.Height = r.Height;

                channelDTGroup.Add(channelDT);
            }

            if (r.Right > maxPos.X)
                maxPos.X = r.Right;

            if (r.Bottom > maxPos.Y)
                maxPos.Y = r.Bottom;

            // Children of a collapsed node are not visited, so their channels do not appear in
            // channelDTGroup for this paint.
            if (!treeNodeDT.Collapsed)
            {
                pos.X += (r.Width + 3);
                if (PaintTreeNodeChildren(g, node, ref pos, ref maxPos, selHighlight))
                {
                    Point p1 = new Point(r.Right + 1, r.Top + r.Height / 2);
                    Point p2 = new Point(r.Right + 1 - 1, r.Top + r.Height / 2);
                    g.DrawLine(new Pen(gridColorLight), p1, p2);
                }
                pos.X -= (r.Width + 3);
            }

            return treeNodeDT;
        }
        /// <summary>
        /// Paints all children of a node. It returns true if there were any, so the caller adds a
        /// connector stub on the parent's right. With two or more children, a vertical line joins
        /// the middles of the first and last child, 2 pixels left of the children's column.
        /// </summary>
        private bool PaintTreeNodeChildren(Graphics g, ChannelTreeNode node, ref Point pos, ref Point maxPos, bool selHighlight)
        {
            if (node.Count <= 0)
                return false;

            int item = 0;
            int prevY = 0;
            int lastY = 0;
            foreach (ChannelTreeNode child in node)
            {
                TreeNodeDT childDT = PaintTreeNode(item, g, child, ref pos, ref maxPos, selHighlight);

                if (item == 0)
                    prevY = childDT.Rectangle.Top + childDT.Rectangle.Height / 2;
                else
                    lastY = childDT.Rectangle.Top + childDT.Rectangle.Height / 2;

                item++;
            }
            if (item > 1)
                g.DrawLine(new Pen(gridColorLight), pos.X - 2, prevY, pos.X - 2, lastY);
            return true;
        }

        /// <summary>
        /// Draws the red drop marker inside the hovered node's box. Before is an upward triangle at
        /// the centre and After a downward one 2 pixels lower. AsChild is a right-pointing triangle
        /// at the right edge. Any other value draws nothing.
        /// </summary>
        private void PaintDDArrow(Graphics g, Rectangle R, Color color)
        {
            int x, y;
            switch (dragNodeOverNodeTop)
            {

                case TreeNodeDD.Before:
                    x = R.Left + R.Width / 2;
                    y = R.Top + R.Height / 2;
                    g.FillPolygon(System.Drawing.Brushes.Red, new Point[] { 
                    new Point (x - 8, y), new Point (x, y - 9), new Point (x + 9, y), new Point (x - 7, y) });
                    break;

                case TreeNodeDD.After:
                    x = R.Left + R.Width / 2;
                    y = R.Top + R.Height / 2 + 2;
                    g.FillPolygon(System.Drawing.Brushes.Red, new Point[] { 
                    new Point (x - 7, y), new Point (x + 8, y), new Point (x, y + 8), new Point (x - 7, y) });
                    break;
                case TreeNodeDD.AsChild:
                    x = R.Right - 2;
                    y = R.Top + R.Height / 2;
                    g.FillPolygon(System.Drawing.Brushes.Red, new Point[] { 
                    new Point (x, y), new Point (x - 7, y + 7), new Point (x - 7, y - 7), new Point (x, y) });
                    break;
            }
        }

        #endregion Tree

        /// <summary>
        /// Draws the left splitter and the horizontal separators above the status and tree areas.
        /// When the property pane is shown it also draws the right splitter, whose position is an
        /// offset from the left one. The open or close arrow is lit while hovered.
        /// </summary>
        private void PaintSplitter(Graphics g)
        {
            g.DrawLine(new Pen((mouseOver == MouseOver.SplitterL) ? foreColorHL : ForeColor), splitterLPos, 0, splitterLPos, Height);

            g.DrawLine(new Pen(ForeColor), 0, statusArea.Y - 1, Width, statusArea.Y - 1);
            g.DrawLine(new Pen(ForeColor), 0, treeArea.Y - 1, Width, treeArea.Y - 1);

            Brush pbrush = new SolidBrush((mouseOver == MouseOver.Arrow) ? foreColorHL : ForeColor);

            if (showPropertyPane)
            {
                g.DrawLine(new Pen((mouseOver == MouseOver.SplitterR) ? foreColorHL : ForeColor), splitterLPos + splitterRPos, 0, splitterLPos + splitterRPos, Height);

                g.FillPolygon(pbrush, closePropsPoints);
            }
            else
                g.FillPolygon(pbrush, openPropsPoints);
        }

        private void PaintSlice(Graphics g)
        {
            Brush normalBrush = new SolidBrush(ForeColor);
            Brush HLBrush = new SolidBrush(foreColorHL);

            if (slice != null && !sliceNameArea.IsEmpty)
            { 
                // The leading space keeps the slice name off the area's left edge. The name is lit
                // only while the mouse is over the slice name.
                g.DrawString(" " + slice.Name,
                             Font,
                             (mouseOver == MouseOver.Slice && mouseOverSlice == MouseOverSlice.Name) ? HLBrush : normalBrush,
                             sliceNameArea,
                             fmtNearTrimmed);
            }
        }

        /// <summary>
        /// Draws the time scale's scroll bar, vertical grid lines with time labels, a shade over
        /// negative time, and the band over the keyframe selection.
        /// </summary>
        private void PaintTimeScale(Graphics g)
        {
            if (slice == null || viewMode == AnimEditViewMode.Logic)
                return;

            Region clip = g.Clip;

            g.SetClip(scaleArea);

            g.SetClip(diagramArea, CombineMode.Union);

            if (timeBar != Rectangle.Empty)
            {
                Rectangle r = timeBar;
                // While the bar is being dragged it is drawn 2 pixels thinner at top and bottom,
                // in the light colour.
                if (action is TimeBarMoveAction) r.Inflate(0, -2);

                Brush barBrush;
                if ((timeBarOver == false) || (mouseOver != MouseOver.Scale) || (action is TimeBarMoveAction))
                    barBrush = new SolidBrush(gridColorLight);
                else
                    barBrush = new SolidBrush(gridColorDark);

                g.FillRectangle(barBrush, r);
            }

            double gi = timeGridFirst;

            double start = timeRange.Start;
            double end = timeRange.End;

            if (validTimeGrid)
            {
                Pen pen = new Pen(gridColorLight);
                Pen pen5 = new Pen(gridColorDark);

                int index = timeGridFirstIndex;

                if (start < 0)
                {
                    g.FillRectangle(new SolidBrush(gridColorLight),
                                     diagramArea.Left,
                                     diagramArea.Top,
                                     (int)(-start / timeRangePerPixel),
                                     diagramArea.Height);
                }

                // Each grid line is timeGridStep apart, and index counts lines from
                // timeGridFirstIndex. Lines at negative time are skipped but still counted, so the
                // divSub and divMain rhythm keeps its alignment.
                while (gi < end)
                {
                    if (gi >= 0)
                    {
                        // An index divisible by divSub gives a dark line, 2 pixels longer at the
                        // bottom. An index divisible by divMain also gets a time label centred on
                        // the line.
                        bool mainSub = ((index % divSub) != 0);
                        bool main5 = ((index % divMain) == 0);

                        Pen p = mainSub ? pen : pen5;

                        int xpos = (int)((gi - start) / timeRangePerPixel) + diagramArea.Left;
                        g.DrawLine(p,
                            xpos, diagramArea.Top,
                            xpos, diagramArea.Bottom - 1 + (mainSub ? 0 : 2));

                        if (main5)
                        {
                            string s = FormatTime(gi, false);
                            SizeF size = g.MeasureString(s, Font, 0, fmtCenter);
                            int width = (int)Math.Ceiling(size.Width);

                            Rectangle bounds = scaleArea;
                            bounds.Width = width;
                            bounds.X = xpos - width / 2;

                            g.DrawString(
                                s, Font,
                                new SolidBrush(ForeColor),
                                bounds, fmtCenter);

                        }
                    }
                    gi += timeGridStep;
                    index++;
                }
            }

            // KeyFrame selection
            if (kfSelection.CountKF >= 2)
            {
                int minpos = (int)((kfSelection.MinKF - start) / timeRangePerPixel) + diagramArea.Left;
                int maxpos = (int)((kfSelection.MaxKF - start) / timeRangePerPixel) + diagramArea.Left;

                if (maxpos - minpos > 2)
                {
                    g.FillRectangle(new SolidBrush(Color.FromArgb(32, 255, 128, 0)), minpos + 1, diagramArea.Top, maxpos - minpos - 1, diagramArea.Height);
                    g.DrawLine(new Pen(Color.FromArgb(128, 255, 128, 0)), maxpos, diagramArea.Top, maxpos, diagramArea.Top + diagramArea.Height);
                    g.DrawLine(new Pen(Color.FromArgb(128, 255, 128, 0)), minpos, diagramArea.Top, minpos, diagramArea.Top + diagramArea.Height);
                }

                kfSelection.MinKFpixel = minpos;
                kfSelection.MaxKFpixel = maxpos;
            }

            g.Clip = clip;
        }

        /// <summary>
        /// Draws the play time in two places. On the scale it is placed in proportion to maxTime
        /// across the full width. In the diagram it uses the zoomed time-to-pixel mapping and is
        /// drawn only when it falls inside the diagram. The time text goes in the status area.
        /// </summary>
        private void PaintTimeLine(Graphics g)
        {
            if (slice == null || viewMode == AnimEditViewMode.Logic)
                return;

            int x = scaleArea.X + (int)(((timeLine) / maxTime) * scaleArea.Width);
            g.DrawLine(Pens.Red, x, scaleArea.Y, x, scaleArea.Bottom);

            int xx = (int)((timeLine - timeRange.Start) / timeRangePerPixel);
            if (xx >= 0 && xx < diagramArea.Width)
                g.DrawLine(Pens.Red, diagramArea.X + xx, diagramArea.Y, diagramArea.X + xx, diagramArea.Bottom);

            Brush normalBrush = new SolidBrush(ForeColor);
            Brush HLBrush = new SolidBrush(foreColorHL);

            g.DrawString(timeLineString, Font, (mouseOver == MouseOver.Status) ? HLBrush : normalBrush, statusArea, fmtCenter);
        }

        /// <summary>
        /// Draws horizontal value grid lines in the diagram view only. Values grow upward from the
        /// diagram's bottom edge. Every fifth index is dark, and index 0 uses the highlight pen.
        /// </summary>
        private void PaintYScale(Graphics g)
        {
            if (slice == null || viewMode != AnimEditViewMode.Diagram)
                return;

            Region clip = g.Clip;


            g.SetClip(diagramArea);

            if (validYGrid)
            {
                Pen pen = new Pen(gridColorLight);
                Pen pen5 = new Pen(gridColorDark);
                Pen pen0 = new Pen(foreColorHL);

                double gi = yGridFirst;

                double start = yRange.Start;
                double end = yRange.End;

                int index = yGridFirstIndex;

                while (gi < end)
                {
                    bool main5 = ((index % 5) == 0);

                    Pen p = (index == 0) ? pen0 : (main5 ? pen5 : pen);

                    int yPos = diagramArea.Bottom - (int)((gi - start) / yRangePerPixel);
                    g.DrawLine(p,
                        diagramArea.Left, yPos,
                        diagramArea.Right, yPos);

                    gi += yGridStep;
                    index += 1;
                }
            }

            g.Clip = clip;
        }

        #region State and Logic Handling

        private State selectedState;
        public State SelectedState { get { return selectedState; } }

        /// <summary>
        /// Makes the given state current. With apply set, it applies the state to the animation and
        /// invalidates its targets first, so the refreshed editors read the new values. The
        /// StateSelected event is raised only for selections made through the logic editor.
        /// </summary>
        private void SelectState (State state, bool apply, bool viaLogicEditor)
        {
            if (apply)
            {
                // apply only marker state
                Animation.ApplyState (state, true);
                Animation.InvalidateTargets();
            }
            selectedState = state;

            // update value panel
            if (showPropertyPane)
            {
                // Editors are refreshed only for channel rows from the latest tree paint, and only
                // while the property pane is shown.
                foreach (ChannelDT sc in channelDTGroup)
                {
                    ValueEditor ed = sc.GetEditor(this);

                    ed.InvalidateValue();
                    ed.UpdateValue();
                }
                Invalidate();
            }
            
            if (viaLogicEditor && StateSelected != null)
                StateSelected (this, EventArgs.Empty);            
        }


        public event EventHandler StateSelected;

        #endregion

        #region Help Methods
        public bool CanAddControlPoints
        {
            get {return (slice != null) && (viewMode != AnimEditViewMode.Logic);}
        }

        /// <summary>
        /// Creates a keyframe at the play time for every channel whose tree node is fully selected.
        /// Partially selected nodes, and channels hidden under collapsed nodes (which are missing
        /// from channelDTGroup), are left out. OnPerformingAction is called before any change is
        /// made.
        /// </summary>
        public void AddControlPoints()
        {
            if (!CanAddControlPoints) 
                return;

            OnPerformingAction("Add Control Points");

            double t = timeLine;

            foreach (ChannelDT scDT in channelDTGroup)
            {
                TreeNodeDT tndt = treeNodeDTGroup.Get(scDT.Channel.TreeNode);
                if (tndt.Selection == TreeNodeSelection.Yes)
                { 
                    KeyFrameCollection kfc = slice[scDT.Channel];
                    kfc.CreateKeyFrame(t);
                }
            }
            // Refreshes the displayed values at the play time so they reflect the new keyframes,
            // then repaints.
            UpdateValueByTimeline();
            Invalidate();
        }
#endregion
    }
}
