using System;
using System.Drawing;
using System.Windows.Forms;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Designer
{
    /// <summary>
    /// Edits the name under which a property, method or event is reachable from outside the scene.
    /// OK keeps the name typed (empty goes back to the member's own name), Cancel changes nothing,
    /// and "Un-externalize" answers Abort, which the callers take as removing the external.
    /// </summary>
    internal sealed class ExternalForm : Form
    {
        private readonly TextBox tbName = new TextBox();
        private readonly Label lbMember = new Label();
        private VExternal external;

        private ExternalForm()
        {
            Text = "Externalize";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(360, 110);

            lbMember.SetBounds(12, 10, 336, 18);
            var lbName = new Label { Text = "External Name:", AutoSize = true, Location = new Point(12, 40) };
            tbName.SetBounds(110, 37, 238, 20);

            var btOk = new Button { Text = "OK", DialogResult = DialogResult.OK };
            var btCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var btRemove = new Button { Text = "Un-externalize", DialogResult = DialogResult.Abort };
            btRemove.SetBounds(12, 75, 100, 24);
            btOk.SetBounds(192, 75, 75, 24);
            btCancel.SetBounds(273, 75, 75, 24);
            btOk.Click += btOk_Click;

            Controls.AddRange(new Control[] { lbMember, lbName, tbName, btRemove, btOk, btCancel });
            AcceptButton = btOk;
            CancelButton = btCancel;
        }

        private void btOk_Click(object sender, EventArgs e)
        {
            try
            {
                external.Name = tbName.Text.Trim();
                DialogResult = DialogResult.OK;
            }
            catch (ArgumentException ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
            }
        }

        /// <summary>Shows the dialog for <paramref name="external"/>; OK, Cancel or Abort (remove the external).</summary>
        public static DialogResult ShowDialog(IWin32Window owner, VExternal external)
        {
            if (external == null) return DialogResult.Cancel;
            using (var form = new ExternalForm())
            {
                form.external = external;
                form.lbMember.Text = external.Title + " " + external.RealName
                    + (external.Component == null ? "" : " of " + external.Component.Name);
                form.tbName.Text = external.Name;
                return form.ShowDialog(owner);
            }
        }
    }
}
