using System;
using System.Drawing;
using System.Windows.Forms;

namespace Zalrafen.Repository
{
	/// <summary>
	/// Asks for the password that unlocks a repository for writing.
	/// </summary>
	public class RepositoryPW : Form
	{
		private TextBox tbPassword;

		private RepositoryPW()
		{
			this.Text = "Repository Password";
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MinimizeBox = false;
			this.MaximizeBox = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.ClientSize = new Size(260, 84);

			Label label = new Label { Text = "Password:", Location = new Point(8, 12), AutoSize = true };
			this.tbPassword = new TextBox { Location = new Point(80, 8), Width = 172, UseSystemPasswordChar = true };
			Button btOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(96, 48) };
			Button btCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(177, 48) };

			this.Controls.AddRange(new Control[] { label, this.tbPassword, btOk, btCancel });
			this.AcceptButton = btOk;
			this.CancelButton = btCancel;
		}

		/// <summary>
		/// Shows the dialog; returns the password entered, or null when it is cancelled.
		/// </summary>
		public static string ShowPWDialog(IWin32Window owner)
		{
			using (RepositoryPW dlg = new RepositoryPW())
			{
				return dlg.ShowDialog(owner) == DialogResult.OK ? dlg.tbPassword.Text : null;
			}
		}
	}
}
