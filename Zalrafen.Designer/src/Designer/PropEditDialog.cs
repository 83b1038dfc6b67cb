/*
 * Shows a modal property grid over any object and returns the button the user pressed. The static
 * ShowDialog builds the form, runs it over owner and disposes it. The grid writes each change
 * straight into data, and this code keeps no copy to restore, so Cancel does not roll anything
 * back.
 */
using System.Windows.Forms;

namespace Zalrafen.Designer
{
    /// <summary>
    /// Edits model data in a property grid (IDialogs.EditDataViaPropertyEditor); the grid changes
    /// the object in place, OK or Cancel is the answer.
    /// </summary>
    internal class PropEditDialog : Form
    {
        /// <summary>
        /// Fixed pixel layout in a 360×420 client area, with an 8-pixel margin; the anchors keep
        /// the grid stretching and the buttons pinned bottom-right when the window is resized.
        /// </summary>
        private PropEditDialog(string caption, object data)
        {
            this.Text = caption;
            this.ShowInTaskbar = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new System.Drawing.Size(360, 420);
            PropertyGrid grid = new PropertyGrid();
            // 8 + 344 + 8 = 360 across; the grid ends at y 380, which leaves room for the 23-pixel
            // buttons at y 389 (389 + 23 = 412, 8 short of 420).
            grid.SetBounds(8, 8, 344, 372);
            grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            grid.SelectedObject = data;
            Button ok = new Button(), cancel = new Button();
            ok.Text = "OK";
            // A button's DialogResult closes the modal form by itself, so no click handlers are
            // needed.
            ok.DialogResult = DialogResult.OK;
            ok.SetBounds(196, 389, 75, 23);
            cancel.Text = "Cancel";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.SetBounds(277, 389, 75, 23);
            ok.Anchor = cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.AcceptButton = ok;
            this.CancelButton = cancel;
            this.Controls.AddRange(new Control[] { grid, ok, cancel });
        }

        public static DialogResult ShowDialog(IWin32Window owner, string caption, object data)
        {
            // A form shown with ShowDialog is not disposed when it closes, so the using block does
            // that after the result is read.
            using (PropEditDialog d = new PropEditDialog(caption, data))
            {
                return d.ShowDialog(owner);
            }
        }
    }
}
