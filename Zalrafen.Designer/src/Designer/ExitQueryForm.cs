/*
 * Builds a fixed-size modal Yes/No dialog entirely in code; the caller reads the answer from the
 * DialogResult that ShowDialog returns.
 */
using System.Windows.Forms;

namespace Zalrafen.Designer
{
    /// <summary>
    /// Asks before the Designer exits; Yes closes it.
    /// </summary>
    internal class ExitQueryForm : Form
    {
        public ExitQueryForm()
        {
            this.Text = "Exit";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new System.Drawing.Size(300, 90);
            Label text = new Label();
            text.SetBounds(12, 12, 276, 36);
            text.Text = "Do you want to exit the Zalrafen Designer?";
            Button yes = new Button(), no = new Button();
            yes.Text = "Yes";
            // A button with a DialogResult closes the modally shown form with that value, so no
            // click handler is needed.
            yes.DialogResult = DialogResult.Yes;
            yes.SetBounds(132, 56, 75, 23);
            no.Text = "No";
            no.DialogResult = DialogResult.No;
            no.SetBounds(213, 56, 75, 23);
            // Enter presses Yes and Escape presses No; closing the form with the title-bar box
            // returns Cancel, not No.
            this.AcceptButton = yes;
            this.CancelButton = no;
            this.Controls.AddRange(new Control[] { text, yes, no });
        }
    }
}
