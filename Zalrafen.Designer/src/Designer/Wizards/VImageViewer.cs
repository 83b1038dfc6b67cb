/*
 * A WinForms control that draws an Atalasoft image scaled by a zoom factor at a pan offset,
 * optionally repeated as tiles to fill the control. Changes to Zoom and Seamless, and resizes, all
 * pass back through the PanPosition setter, which clamps, centers or wraps the offset before
 * storing it and repainting. A middle-button drag pans from the offset captured on press, and a
 * middle double-click resets zoom to 1. The mouse wheel scales zoom by ten percent per notch.
 * OnPaint only reads the stored zoom and offset, and draws nothing until an image is set and zoom
 * is above zero.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Zalrafen.Designer.Wizards
{
    internal class VImageViewer : Control
    {
        Atalasoft.Imaging.AtalaImage image;

        public event EventHandler ZoomChanged;
        double zoom = 1;
        System.Drawing.Point panPosition;
        bool seamless = false;

        public VImageViewer()
        {
            // Selectable lets the Focus call in OnMouseMove take focus, which is what routes wheel
            // input here; double buffering keeps redraws from flickering.
            this.SetStyle(ControlStyles.UserPaint
                | ControlStyles.Selectable |
                ControlStyles.DoubleBuffer, true);
        }

        #region Properties


        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        [System.ComponentModel.Editor(typeof(Atalasoft.Imaging.AtalaImageEditor), typeof(System.Drawing.Design.UITypeEditor))]
        [System.ComponentModel.DefaultValue(null)]
        public Atalasoft.Imaging.AtalaImage Image
        {
            get { return image; }
            set
            {
                // Assigning a new image does not re-run the PanPosition setter, so the old offset
                // stays until the next pan, zoom or resize.
                if (image != value)
                {
                    image = value;
                    this.Invalidate();
                }
            }
        }

        [DefaultValue(1.0)]
        public double Zoom
        {
            get { return zoom; } 
            set
            {
                // A zoom of 0 is kept, and OnPaint then draws nothing.
                if (value < 0) value = 0;
                if (value != zoom)
                {
                    zoom = value;
                    // Re-applies the current offset so it is clamped or wrapped against the new
                    // scaled size; zooming out until the image fits recenters it.
                    this.PanPosition = panPosition;
                    this.Invalidate();
                    if (ZoomChanged != null)
                        ZoomChanged(this, EventArgs.Empty);
                }
            }
        }


        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public System.Drawing.Point PanPosition
        {
            get { return panPosition;  }
            set
            {
                // Without an image the assignment is dropped and the previous offset stays.
                if (image != null)
                {
                    try
                    {
                        // The scaled size is truncated, e.g. a 1000 px width at zoom 0.25 gives
                        // 250.
                        int iw = (int)(image.Width * zoom);
                        int ih = (int)(image.Height * zoom);

                        // In seamless mode the offset is only wrapped by whole tile sizes, so any
                        // pan distance stays within one tile of the visible area. A zoom that
                        // makes iw or ih zero leaves that axis unwrapped.
                        if (seamless)
                        {
                            while (iw > 0 && value.X > this.Width) value.X -= iw;
                            while (iw > 0 && value.X < -iw) value.X += iw;
                            while (ih > 0 && value.Y > this.Height) value.Y -= ih;
                            while (ih > 0 && value.Y < -ih) value.Y += ih;
                        }
                        else
                        {
                            // A wider image is held between Width - iw and 0 so no gap shows: with
                            // Width 400 and iw 1000, X 50 becomes 0 and X -700 becomes -600. A
                            // narrower image is centered whatever X was asked for, e.g. iw 250
                            // gives X 75.
                            if (iw > this.Width)
                                value.X = Math.Max(this.Width - iw, Math.Min(value.X, 0));
                            else
                                value.X = (this.Width - iw) / 2;

                            if (ih > this.Height)
                                value.Y = Math.Max(this.Height - ih, Math.Min(value.Y, 0));
                            else
                                value.Y = (this.Height - ih) / 2;
                        }

                    }
                    catch (ObjectDisposedException)
                    {
                        //Expected iV.Image can be accessed during dispose
                    }

                    // If ObjectDisposedException cut the adjustment short, the unadjusted value is
                    // stored.
                    this.panPosition = value;
                    this.Invalidate();
                }
            }
        }


        public bool Seamless
        {
            get { return seamless; }
            set
            {
                if (seamless != value)
                {
                    seamless = value;
                    // Redoes the offset for the new mode, wrapping it instead of clamping it, or
                    // the reverse.
                    this.PanPosition = panPosition;
                    this.Invalidate();
                }
            }
        }

        #endregion


        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            if (image != null && zoom > 0)
            {
                try
                {
                    int iw = (int)(image.Width * zoom);
                    int ih = (int)(image.Height * zoom);

                    int xp = panPosition.X;
                    int yp = panPosition.Y;

                    // Tiling shifts the start left and up until it is at or below zero so the
                    // first tile covers the top-left corner, e.g. xp 150 with iw 100 becomes -50.
                    // Rows and columns then repeat until past the control's edges.
                    if (seamless && iw > 0 && ih > 0)
                    {
                        while (xp > 0) xp -= iw;
                        while (yp > 0) yp -= ih;

                        do
                        {
                            int x = xp;
                            do
                            {
                                image.Draw(e.Graphics, new Rectangle(x, yp, iw, ih));
                                x += iw;
                            } while (x < this.Width);
                            yp += ih;
                        } while (yp < this.Height);
                    }
                    else
                        image.Draw(e.Graphics, new Rectangle(xp, yp, iw, ih));


                }
                catch (ObjectDisposedException)
                {
                    //Expected iV.Image can be accessed during dispose
                }
            }
            base.OnPaint (e);
        }





        protected override void OnMouseWheel(System.Windows.Forms.MouseEventArgs e)
        {
      
            // Each notch is 120 units, and integer division drops smaller partial deltas. Two
            // notches up multiply zoom by 1.2, and two down divide by 1.2. Zooming out stops once
            // zoom is at or below 0.1.
            int d = e.Delta / 120;

            if (d > 0)
                this.Zoom *= Math.Max(1.0 + 0.1 * d, 0.1);
            else if (d < 0 && zoom > 0.1)
                this.Zoom /= Math.Max(1.0 + 0.1 * (-d), 0.1);

            base.OnMouseWheel (e);
        }

        protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Middle)
            {
                // The double-click only resets zoom and does not start a pan.
                if (e.Clicks == 2)
                    Zoom = 1;
                else
                {
                    panning = true;
                    panStart = new Point(e.X, e.Y);
                    // The start offset and press point are kept so each move computes an absolute
                    // offset rather than adding up steps.
                    panPosStart = panPosition;
                }
            }
            base.OnMouseDown (e);
        }

        protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Middle)
                panning = false;
            base.OnMouseUp (e);
        }

        bool panning = false;
        private Point panStart;
        private Point panPosStart;

        protected override void OnMouseMove(System.Windows.Forms.MouseEventArgs e)
        {
            // Taking focus on every move lets the wheel reach this control once the pointer is
            // over it.
            this.Focus();


            if (panning)
            {
                // New offset is the start offset plus the pointer's movement since the press. The
                // setter then clamps or wraps it.
                PanPosition = new Point(panPosStart.X + (e.X - panStart.X),
                    panPosStart.Y + (e.Y - panStart.Y));
            }
            base.OnMouseMove (e);
        }

        protected override void OnResize(EventArgs e)
        {
            // Recomputes centering or clamping against the new size.
            this.PanPosition = this.panPosition;
            base.OnResize (e);
        }
    }
}
