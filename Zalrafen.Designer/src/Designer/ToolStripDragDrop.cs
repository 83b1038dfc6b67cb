/*
 * Extends ToolStrip so that pressing on an item and dragging the pointer more than 4 pixels raises
 * ItemDrag once for that item. The press records the item and point, each move measures the
 * distance from that point, and both firing and mouse-up clear the recorded item, so one press
 * yields at most one event.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Zalrafen.Designer
{

    public class ToolStripDragDrop : System.Windows.Forms.ToolStrip
    {
        /// <summary>
        /// Null when the last press hit no item, or after the drag has fired or the button was
        /// released.
        /// </summary>
        private ToolStripItem startDragTSI;
        private System.Drawing.Point startDragAt;

        public ToolStripDragDrop() : base()
        {
        }

        protected override void OnMouseDown(MouseEventArgs mea)
        {
            startDragTSI = GetItemAt(mea.Location);
            startDragAt = mea.Location;
            base.OnMouseDown(mea);
        }

        protected override void OnMouseMove(MouseEventArgs mea)
        {
            if (startDragTSI != null)
            {
                // Uses the larger of the two axis offsets, so a move of (3, 5) gives 5 and fires,
                // while (4, 4) gives 4 and does not.
                int d = Math.Max(Math.Abs(mea.X - startDragAt.X), Math.Abs(mea.Y - startDragAt.Y));
                if (d > 4)
                {
                    OnItemDrag(startDragTSI);
                    startDragTSI = null;
                }
            }
            base.OnMouseMove(mea);
        }

        protected override void OnMouseUp(MouseEventArgs mea)
        {
            startDragTSI = null;
            base.OnMouseUp(mea);
        }

        public event ToolStripItemEventHandler ItemDrag;

        protected virtual void OnItemDrag(ToolStripItem item)
        {
            if (ItemDrag != null)
                ItemDrag(this, new ToolStripItemEventArgs(item));
        }
    }

}
