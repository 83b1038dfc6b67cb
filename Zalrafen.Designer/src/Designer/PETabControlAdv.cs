/*
 * Selects a tab after a drag hovers over its header for a while. Each drag-over event on the same
 * tab raises a counter, and reaching another tab or leaving the control restarts it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Syncfusion.Windows.Forms.Tools;

namespace Zalrafen.Designer
{
    class PETabControlAdv : TabControlAdv
    {
        int dragovercount = 0;
        int lastTab = 9999;
        public PETabControlAdv()
        {
            this.AllowDrop = true;
        }

        protected override void OnDragLeave(EventArgs e)
        {
            dragovercount = 0;
            lastTab = 9999;
            base.OnDragLeave(e);
        }

        protected override void OnDragOver(DragEventArgs drgevent)
        {
            dragovercount++;
            Point pt = new Point(drgevent.X, drgevent.Y);
            // Drag events report screen coordinates, but tab hit testing needs client coordinates.
            pt = PointToClient(pt);
            int i = this.HitTestTabs(pt);

            if (i != lastTab)
            {
                dragovercount = 0;
                lastTab = i;
            }

            // The first event over a tab resets the count to 0, so the twelfth consecutive event
            // reaches 11 and selects that tab.
            if (dragovercount > 10 && i != -1 && this.SelectedIndex != i)
            {
                this.SelectedIndex = i;
            }

            base.OnDragOver(drgevent);
        }
    }
}
