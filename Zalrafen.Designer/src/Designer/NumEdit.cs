/*
 * NumEdit is a bordered control that shows an integer centred in its client area and lets the user
 * change it by dragging left or right with the left button, or by double-clicking to type a new
 * value into a LabelEdit overlay. All changes go through the Value setter, which clamps the value
 * to Min..Max, repaints and raises ValueChanged only when the stored number actually changes. A
 * mouse-down starts a drag and a mouse-up ends it, and the shared moving, movingX and movingStart
 * fields carry the drag state between those calls.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.ComponentModel;
using System.Windows.Forms;

namespace Zalrafen.Designer
{
    [ DefaultEvent("ValueChanged") ]
    public class NumEdit : Control
    {
        public NumEdit()
        {
            SetStyle(ControlStyles.DoubleBuffer, true);
        }

        int _value = 0;

        [DefaultValue(0)]
        public int Value
        {
            get { return _value; }
            set
            {
                // Clamps before comparing, so with Min 0 and Max 100 setting 150 stores 100, and
                // setting 150 again raises no event.
                value = value >= min ? (value <= max ? value : max) : min;
                if (value != _value)
                {
                    _value = value;
                    Invalidate();
                    if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler ValueChanged;
        int min = 0;

        int max = 100;

        [DefaultValue(0)]
        public int Min
        {
            // Only the Value setter clamps, so changing Min or Max does not re-clamp the value
            // already stored.
            set { min = value; }
            get { return min; }
        }

        [DefaultValue(100)]
        public int Max
        {
            set { max = value; }
            get { return max; }
        }

        /// <summary>
        /// One shared format centres the text both ways and trims it with an ellipsis when the
        /// control is too narrow to show the number.
        /// </summary>
        static StringFormat stringFormat;

        static NumEdit()
        {
            stringFormat = new StringFormat();
            stringFormat.Alignment = StringAlignment.Center;
            stringFormat.LineAlignment = StringAlignment.Center;
            stringFormat.Trimming = StringTrimming.EllipsisCharacter;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Rectangle r = ClientRectangle;
            // DrawRectangle covers Width+1 by Height+1 pixels, so shrinking by one keeps the right
            // and bottom edges of the border inside the client area.
            r.Width--;
            r.Height--;
            e.Graphics.DrawRectangle(new Pen(ForeColor), r);
            e.Graphics.DrawString(_value.ToString(), Font,
                new SolidBrush(ForeColor), 
                r, stringFormat);
        }

        bool moving = false;
        int movingX, movingStart;

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                if (e.Clicks == 1)
                {
                    moving = true;
                    movingX = e.X;
                    // The drag is measured from where it started, not step by step, so moving back
                    // to the press point restores the starting value exactly.
                    movingStart = _value;
                }
                else if (e.Clicks == 2)
                {
                    moving = false;
                    DoEdit();
                }
            }
            base.OnMouseDown(e);
        }

        public void DoEdit()
        {
            Rectangle r = ClientRectangle;
            // Shrinks the editor by one pixel on each side so that it sits inside the painted
            // border.
            r.Inflate(-1, -1);
            new LabelEdit(this, ForeColor, BackColor,
                r,
                _value.ToString(), new LabelEditHandler(editDone),
                null, HorizontalAlignment.Center, false);
        }

        void editDone(object sender, LabelEditEventArgs e)
        {
            // If the typed text is not a valid integer, int.Parse throws, the exception is
            // swallowed, Value stays unchanged and EditDone is not raised.
            try
            {
                if (e.Result == DialogResult.OK)
                {
                    this.Value = int.Parse(e.LabelText);
                }
                if (EditDone != null)
                    EditDone(this, e);
            }
            catch { }
        }

        internal event LabelEditHandler EditDone;

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (moving)
            {
                // One unit per pixel: if the drag starts at value 50 with the mouse at x 10, then
                // x 35 gives 75, and x 200 gives 240, which the setter clamps to Max.
                Value = movingStart + e.X - movingX;
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left && moving)
            {
                moving = false;
            }
            base.OnMouseUp(e);
        }


    }
}
