using System;
using System.Drawing;
using System.Windows.Forms;

namespace Zalrafen.Kernel
{
    /// <summary>
    /// A render that draws menus and toolstrips with a flat border style instead of the default gradient.
    /// </summary>
    public class FlatRenderer : ToolStripRenderer
    {
        private Pen penBracesUnselected;
        private Pen penBracesSelected;
        private Pen penStripLines;
        private Pen penChecked;
        private Pen penDropDownBorder;

        private Brush brTrChecked;
        private Brush brTextUnselected;
        private Brush brTextSelected;

        Color textUnselected;
        Color textSelected;

        private Brush brToolStripBackground;
        private Brush brMenuStripBackground;
        private Brush brStatusStripBackground;

        /// <summary>
        /// Constructs a menu renderer that uses the specified colors to draw the toolstrip, menues etc.
        /// </summary>
        public FlatRenderer(Color backgrounds, Color foreground, Color foregroundSelected)
        {
            // At this point, they're just initialized with the same basic colors.
            penBracesUnselected = new Pen(foreground);
            penBracesSelected = new Pen(foregroundSelected);
            penDropDownBorder = new Pen(foreground);

            brTextUnselected = new SolidBrush(foreground);
            brTextSelected = new SolidBrush(foregroundSelected);

            penStripLines = new Pen(foreground);
            // The check frame is always this fixed orange, whatever colours are passed in.
            penChecked = new Pen(Color.FromArgb(255, 128, 0));

            // Alpha 64 of 255 is about a quarter opacity, so the checked fill tints the strip
            // background without hiding it.
            brTrChecked = new SolidBrush(Color.FromArgb(64, penChecked.Color));

            // Save those for later use!
            textUnselected = foreground;
            textSelected = foregroundSelected;

            // The rest are save colors for the backgrounds;
            brMenuStripBackground = new SolidBrush(backgrounds);
            brToolStripBackground = new SolidBrush(backgrounds);
            brStatusStripBackground = new SolidBrush(backgrounds);
        }

        /// <summary>
        /// Draws a braces style (left and/or right) background to the item. 
        /// </summary>
        /// <param name="e">The ToolStripItemRenderEventArgs object that contains the information to draw the item.</param>
        private void DrawBracesBackground(ToolStripItemRenderEventArgs e)
        {            
            var item = e.Item;

            var r = Rectangle.Empty;
            switch (item.DisplayStyle)
            {
                case ToolStripItemDisplayStyle.Image:
                    // With the Image style the box starts one pixel in. For a 24x22 item, r =
                    // (1,1,20,19); for Text or ImageAndText it would be (0,1,20,19). DisplayStyle
                    // None leaves r empty, so every shape below collapses at the origin.
                    r = new Rectangle(1, 1, item.Width - 4, item.Height - 3);
                    break;
                case ToolStripItemDisplayStyle.Text:
                case ToolStripItemDisplayStyle.ImageAndText:
                    r = new Rectangle(0, 1, item.Width - 4, item.Height - 3);
                    break;
            }

            // Drop down menu items get a check mark area on the left and the braces beside it.
            if (item is ToolStripMenuItem)
            {
                // Top-level menu items are not on a drop-down, so they skip this block and fall
                // out of the method without painting any background.
                if (item.IsOnDropDown)
                {
                    var r1 = r;
                    // This splits the row into a square-ish check area and a bracket area. For a
                    // 100x22 item, r = (0,1,96,19), so r1 = (2,1,21,19) and r2 = (25,1,73,19).
                    r1.X += 2;
                    r1.Width = r1.Height + 2;

                    if (item.Selected)
                    {
                        var r2 = r;
                        r2.X += r1.Width + 4;
                        r2.Width -= r1.Width + 2;
                        DrawBraces(e.Graphics, penBracesSelected, r2, 3, false, Braces.Both, false, 1);
                    }

                    var tsmi = (ToolStripMenuItem)item;
                    if (tsmi.Checked)
                    {
                        // Check mark area                        
                        e.Graphics.FillRectangle(brTrChecked, r1);
                        e.Graphics.DrawRectangle(penChecked, r1);
                    }
                    // The return stops drop-down items from also getting the button-style check
                    // and braces drawn below.
                    return;
                }
            }
            else
            {
                // Handle checked
                bool c = false;

                // Only a ToolStripButton exposes Checked here, so every other non-menu item is
                // painted as unchecked.
                if (item is ToolStripButton)
                {
                    var tsb = (ToolStripButton)item;
                    c = tsb.Checked;
                }

                if (c)
                {
                    e.Graphics.FillRectangle(brTrChecked, r);
                    e.Graphics.DrawRectangle(penChecked, r);
                }

                if (item.Selected)
                {
                    DrawBraces(e.Graphics, item.Selected ? penBracesSelected : penBracesUnselected, r, 3, false, Braces.Both, false, 1);
                }
            }
        }

        /// <summary>
        /// Top and Bottom share their values with Left and Right. This lets one mask pick the top
        /// and bottom brackets when DrawBraces is called with vertical set.
        /// </summary>
        [Flags]
        private enum Braces
        { 
            None = 0x0,

            Left = 0x1,
            Right = 0x2,

            Top = 0x1,
            Bottom = 0x2,

            Both = 0x3
        }

        /// <summary>
        /// Paints the specified ToolStripItem object.
        /// </summary>
        /// <param name="e">The ToolStripItemRenderEventArgs object that contains the information to draw the item.</param>
        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            var item = e.Item;

            int w = item.Width;
            int h = item.Height;

            // The straight forward approach
            if (e.Vertical)
            {
                // The line sits two pixels in from the separator's top or left edge.
                e.Graphics.DrawLine(penBracesUnselected, 2, 0, 2, h); 
            }
            else
            {
                e.Graphics.DrawLine(penBracesUnselected, 0, 2, w - 1, 2);
            }

            // The base call raises the RenderSeparator event for any subscribers after the line is
            // drawn.
            base.OnRenderSeparator(e);
        }

        /// <summary>
        /// Paints the text of the item in the selected or unselected color. 
        /// </summary>
        /// <param name="e">The ToolStripItemTextRenderEventArgs object that contains the information to draw the item.</param>
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // The colour must be set before the base call, because the base draws the text with
            // e.TextColor.
            e.TextColor = e.Item.Selected ? textSelected : textUnselected;
            base.OnRenderItemText(e);
        }

        /// <summary>
        /// Draws nothing; the checked state is painted with the item background.
        /// </summary>
        /// <param name="e">The ToolStripItemImageRenderEventArgs object that contains the information to draw the item.</param>
        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {

        }

        /// <summary>
        /// Paints the border of the ToolStrip control.
        /// </summary>
        /// <param name="e">The ToolStripRenderEventArgs object that contains the information to draw the item.</param>
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            if (e.ToolStrip is ToolStripDropDownMenu)
            {
                // DrawRectangle covers width+1 by height+1 pixels, so the frame is drawn at
                // Width-1 and Height-1 to stay inside the drop-down.
                var r = new Rectangle(Point.Empty, e.ToolStrip.Size);
                // Drop-Down
                e.Graphics.DrawRectangle(penStripLines,                    
                    0, 
                    0, 
                    (e.ToolStrip.Width - 1),
                    (e.ToolStrip.Height - 1));
            }
            else if (e.ToolStrip is StatusStrip)
            {
                // There's just one line at the top
                int w = e.ToolStrip.Width;
                int h = e.ToolStrip.Height;
                // A status strip sits below the content, so its separating line runs along row 0.
                e.Graphics.DrawLine(penStripLines, 0, 0, w - 1, 0);
            }
            else // Everything else
            {                
                // There's just one line at the bottom
                int w = e.ToolStrip.Width;
                int h = e.ToolStrip.Height;
                // Other strips get the line on their last pixel row, h - 1.
                e.Graphics.DrawLine(penStripLines, 0, h - 1, w - 1, h - 1);
            }
        }

        /// <summary>
        /// Paints the background of the specified ToolStripPanel control.
        /// </summary>
        /// <param name="e">The ToolStripPanelRenderEventArgs object that contains the information to draw the item.</param>
        protected override void OnRenderToolStripPanelBackground(ToolStripPanelRenderEventArgs e)
        {
            // Simply take the background color of the normal background
            var r = new Rectangle(Point.Empty, e.ToolStripPanel.Size);
            e.Graphics.FillRectangle(brToolStripBackground, r);            

            if (e.ToolStripPanel.Orientation == Orientation.Horizontal)
            {
                // A horizontal panel gets a line along its bottom row; a vertical one gets a line
                // along its right column.
                e.Graphics.DrawLine(penStripLines, r.Left, r.Height - 1, r.Right, r.Height - 1);
            }
            else
            {
                e.Graphics.DrawLine(penStripLines, r.Width - 1, 0, r.Width - 1, r.Height - 1);
            }
            // Handled stops the panel from painting its own background over this fill and line.
            e.Handled = true;
        }

        /// <summary>
        /// Paints the background of the label.
        /// </summary>
        /// <param name="e">The ToolStripItemRenderEventArgs object that contains the information to draw the item.</param>
        protected override void OnRenderLabelBackground(ToolStripItemRenderEventArgs e)
        {

        }


        /// <summary>
        ///   Paints the background of the menu item. 
        /// </summary>
        /// <param name="e">The ToolStripItemRenderEventArgs object that contains the information to draw the item.</param>
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            DrawBracesBackground(e);
        }

        /// <summary>
        ///   Paints the background of the button. 
        /// </summary>
        /// <param name="e">The ToolStripItemRenderEventArgs object that contains the information to draw the item.</param>
        protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
        {
            DrawBracesBackground(e);
        }

        /// <summary>
        /// Paints the arrow (or the background) of the ToolStripDropDownButton object.
        /// </summary>
        /// <param name="e">The ToolStripItemRenderEventArgs object that contains the information to draw the item.</param>
        protected override void OnRenderDropDownButtonBackground(ToolStripItemRenderEventArgs e)
        {
            DrawBracesBackground(e);
        }

        /// <summary>
        /// Paints the split arrow (or the background) of the ToolStripSplitButton object.
        /// </summary>
        /// <param name="e">The ToolStripItemRenderEventArgs object that contains the information to draw the item.</param>
        protected override void OnRenderSplitButtonBackground(ToolStripItemRenderEventArgs e)
        {
            DrawBracesBackground(e);
        }

        /// <summary>
        /// Paints the background of a ToolStripItem object.
        /// </summary>
        /// <param name="e">The ToolStripItemRenderEventArgs object that contains the information to draw the item.</param>
        protected override void OnRenderItemBackground(ToolStripItemRenderEventArgs e)
        {
            DrawBracesBackground(e);
        }

        /// <summary>
        /// Paints the background of a ToolStrip control.
        /// </summary>
        /// <param name="e">The ToolStripRenderEventArgs object that contains the information to draw the item.</param>
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            // r spans the whole strip, while the fills below use only e.AffectedBounds, the region
            // being repainted.
            var r = new Rectangle(Point.Empty, e.ToolStrip.Size);

            // For menu strips, we use a different from the one that would automatically be used!
            if (e.ToolStrip is MenuStrip)
            {
                // Fill standard background
                e.Graphics.FillRectangle(brMenuStripBackground, e.AffectedBounds);
            }
            else if (e.ToolStrip is ToolStrip) // Fill toolstrip?
            {
                e.Graphics.FillRectangle(brToolStripBackground, e.AffectedBounds);
            }
            else if (e.ToolStrip is StatusStrip) // Fill Staus Strip?
            {
                e.Graphics.FillRectangle(brStatusStripBackground, e.AffectedBounds);
            }
            else if (e.ToolStrip is ToolStripDropDownMenu)
            {
                e.Graphics.FillRectangle(Brushes.Red, r);
            }            
        }

        /// <summary>
        /// DrawBraces draws bracket shapes len pixels deep at the edges of r. Horizontal brackets
        /// open toward each other from the left and right sides; vertical ones do the same from the
        /// top and bottom.
        /// </summary>
        private static void DrawBraces(Graphics g, Pen p, Rectangle r, int len, bool vertical, Braces braces, bool collapsed, int depth)
        {
            // Just to be safe
            try
            {
                if (!vertical)
                {
                    // Horizontal left bracket, for example with len 3: from (Left+3,Top) to
                    // (Left,Top), down to (Left,Bottom), then to (Left+3,Bottom).
                    var left = new[]
                    {
                        new Point(r.Left + len, r.Top), 
                        new Point(r.Left, r.Top), 
                        new Point(r.Left, r.Bottom), 
                        new Point(r.Left + len, r.Bottom)
                    };

                    var right = new[]
                    {
                        new Point(r.Right - len, r.Top), 
                        new Point(r.Right, r.Top), 
                        new Point(r.Right, r.Bottom), 
                        new Point(r.Right - len, r.Bottom)
                    };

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
                    // In vertical mode the array named left is the top bracket and right is the
                    // bottom one, selected through the Top and Bottom aliases.
                    var left = new[]
                    {
                        new Point(r.Left, r.Top + len), 
                        new Point(r.Left, r.Top), 
                        new Point(r.Right, r.Top), 
                        new Point(r.Right, r.Top + len)
                    };

                    var right = new[]
                    {
                        new Point(r.Left, r.Bottom - len), 
                        new Point(r.Left, r.Bottom), 
                        new Point(r.Right, r.Bottom), 
                        new Point(r.Right, r.Bottom - len)
                    };

                    if ((braces & Braces.Left) != 0)
                    {
                        g.DrawLines(p, left);
                    }
                    if ((braces & Braces.Right) != 0)
                    {
                        g.DrawLines(p, right);
                    }
                }
            }
            catch (Exception) { }
        }
    }
}
