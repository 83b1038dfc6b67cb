/*
 * A modal dialog that creates or edits a repository's name, documentation and password, plus its
 * folder when creating. CreateNew and Edit both get the one shared instance through EnsureEditor.
 * Each resets that instance's fields, visibility and createNew mode, runs ValidateFields, and
 * shows the dialog. On Ok each copies the field values back through ref or out parameters. Typing
 * in any text box or picking a folder reruns ValidateFields, which alone decides whether Ok is
 * enabled.
 */
namespace Zalrafen.Repository
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;

    using Zalrafen.Kernel;

	public class RepositoryEdit : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button btCancel;
		private System.Windows.Forms.TextBox tbName;
		private System.Windows.Forms.Label lbName;
		private System.Windows.Forms.Button btOk;
		private System.Windows.Forms.Label lbDoc;
		private System.Windows.Forms.TextBox tbDoc;
		private System.Windows.Forms.Label lbFolder;
		private Syncfusion.Windows.Forms.Tools.XPMenus.BarItem biBrowse;
		private System.Windows.Forms.Button btBrowse;
		private System.Windows.Forms.TextBox tbPath;
		/// <summary>
		/// One shared dialog instance, created on first use and reused; every entry point therefore
		/// resets all fields it shows.
		/// </summary>
		private static RepositoryEdit edit;
		private Syncfusion.Windows.Forms.FolderBrowser folderBrowser1;
		/// <summary>
		/// True only while shown from CreateNew; ValidateFields reads it to decide whether the
		/// folder counts.
		/// </summary>
		private bool createNew;
		private System.Windows.Forms.CheckBox cbOpen;
		private System.Windows.Forms.TextBox tbPassword;
		private System.Windows.Forms.Label lbPassword;
		/// <summary>
		/// Erforderliche Designervariable.
		/// </summary>
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Private, so the form is reached only through the static CreateNew and Edit.
		/// </summary>
		private RepositoryEdit()
		{
			InitializeComponent();
            // Applied after InitializeComponent so the style colors override the designer
            // defaults.
            this.BackColor = ZalrafenStyle.ToolWindowBackground;
            this.ForeColor = ZalrafenStyle.DefaultForeColor;
		}

		/// <summary>
		/// path comes in as the proposed folder and on Ok returns the text box content;
		/// disablePathChanges disables both the Browse button and the path box.
		/// </summary>
		public static DialogResult CreateNew(IWin32Window owner, 
			ref string path, 
			out string name, 
			out string docu, 
			out bool open,
			out string password,
			bool disablePathChanges)
		{
			EnsureEditor();

			// Must be set before ValidateFields, which requires a folder only in create mode.
			edit.createNew = true;
			edit.Text = "Create Repository";
			edit.tbPath.ReadOnly = false;
			edit.btBrowse.Enabled = !disablePathChanges;

			edit.tbName.Text = "";
			edit.tbDoc.Text = "";
			edit.tbPath.Text = path;
			edit.tbPassword.Text = "";
			// The open-after-creation box is offered, checked by default, only in create mode;
			// Edit hides and clears it.
			edit.cbOpen.Visible = true;
			edit.cbOpen.Checked = true;

			edit.tbPath.Visible = true;
			edit.lbFolder.Visible = true;
			edit.btBrowse.Visible = true;

			edit.ValidateFields();

			// The path is still validated when locked, so a supplied folder that does not exist
			// keeps Ok disabled.
			edit.tbPath.Enabled = !disablePathChanges;

			DialogResult ret = edit.ShowDialog(owner);

			// Any result other than OK, such as closing the window, is reported as Cancel.
			if (ret == DialogResult.OK)
			{
				path = edit.tbPath.Text;
				// Name and documentation are trimmed; the password and path are returned as typed.
				name = edit.tbName.Text.Trim();
				docu = edit.tbDoc.Text.Trim();
				password = edit.tbPassword.Text;
				open = edit.cbOpen.Checked;
				return DialogResult.OK;
			}
			else
			{
				// Out parameters must be assigned, so cancel yields nulls and open false.
				path = null;
				name = null;
				docu = null;
				password = null;
				open = false;
				return DialogResult.Cancel;
			}
			
		}

		/// <summary>
		/// The ref values prefill the fields and are overwritten only when the user confirms with
		/// Ok.
		/// </summary>
		public static DialogResult Edit(IWin32Window owner, 
			ref string name, 
			ref string docu, 
			ref string password)
		{
			EnsureEditor();

			edit.createNew = false;
			edit.Text = "Edit Repository";
			edit.tbPath.ReadOnly = false;
			// Re-enables the Browse button, which an earlier CreateNew call may have disabled on
			// the shared instance.
			edit.btBrowse.Enabled = true;

			edit.tbName.Text = name;
			edit.tbDoc.Text = docu;
			edit.tbPassword.Text = password;
			// The folder is hidden and ignored by validation when editing.
			edit.tbPath.Text = "";

			edit.tbPath.Visible = false;
			edit.lbFolder.Visible = false;
			edit.btBrowse.Visible = false;

			edit.cbOpen.Visible = false;
			edit.cbOpen.Checked = false;

			edit.ValidateFields();

			DialogResult ret = edit.ShowDialog(owner);

			if (ret == DialogResult.OK)
			{
				name = edit.tbName.Text.Trim();
				docu = edit.tbDoc.Text.Trim();
				password = edit.tbPassword.Text;
				return DialogResult.OK;
			}
			else
			{
				// On cancel the ref arguments keep their incoming values.
				return DialogResult.Cancel;
			}
			
		}

		/// <summary>
		/// Creates the shared instance on first use; later calls reuse it with whatever state the
		/// previous call left.
		/// </summary>
		private static void EnsureEditor()
		{
			if (edit == null)
			{
				edit = new RepositoryEdit();
			}
		}

		/// <summary>
		/// Die verwendeten Ressourcen bereinigen.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Vom Windows Form-Designer generierter Code
		/// <summary>
		/// Erforderliche Methode für die Designerunterstützung.
		/// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.btCancel = new System.Windows.Forms.Button();
			this.tbPassword = new System.Windows.Forms.TextBox();
			this.lbPassword = new System.Windows.Forms.Label();
			this.btBrowse = new System.Windows.Forms.Button();
			this.tbPath = new System.Windows.Forms.TextBox();
			this.lbDoc = new System.Windows.Forms.Label();
			this.tbDoc = new System.Windows.Forms.TextBox();
			this.tbName = new System.Windows.Forms.TextBox();
			this.lbName = new System.Windows.Forms.Label();
			this.lbFolder = new System.Windows.Forms.Label();
			this.btOk = new System.Windows.Forms.Button();
			this.biBrowse = new Syncfusion.Windows.Forms.Tools.XPMenus.BarItem();
			this.folderBrowser1 = new Syncfusion.Windows.Forms.FolderBrowser(this.components);
			this.cbOpen = new System.Windows.Forms.CheckBox();
			this.SuspendLayout();
			// 
			// btCancel
			// 
			this.btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btCancel.Location = new System.Drawing.Point(218, 272);
			this.btCancel.Name = "btCancel";
			this.btCancel.Size = new System.Drawing.Size(75, 23);
			this.btCancel.TabIndex = 101;
			this.btCancel.Text = "Cancel";
			// 
			// tbPassword
			// 
			this.tbPassword.Location = new System.Drawing.Point(12, 201);
			this.tbPassword.Name = "tbPassword";
			this.tbPassword.PasswordChar = '•';
			this.tbPassword.Size = new System.Drawing.Size(256, 20);
			this.tbPassword.TabIndex = 11;
			// 
			// lbPassword
			// 
			this.lbPassword.BackColor = System.Drawing.Color.Transparent;
			this.lbPassword.Location = new System.Drawing.Point(12, 185);
			this.lbPassword.Name = "lbPassword";
			this.lbPassword.Size = new System.Drawing.Size(176, 16);
			this.lbPassword.TabIndex = 10;
			this.lbPassword.Text = "Password (for Write Access)";
			// 
			// btBrowse
			// 
			this.btBrowse.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btBrowse.Location = new System.Drawing.Point(274, 241);
			this.btBrowse.Name = "btBrowse";
			this.btBrowse.Size = new System.Drawing.Size(19, 19);
			this.btBrowse.TabIndex = 5;
			this.btBrowse.Text = "...";
			this.btBrowse.Click += new System.EventHandler(this.btBrowse_Click);
			// 
			// tbPath
			// 
			this.tbPath.Location = new System.Drawing.Point(12, 241);
			this.tbPath.Name = "tbPath";
			this.tbPath.Size = new System.Drawing.Size(256, 20);
			this.tbPath.TabIndex = 4;
			this.tbPath.TextChanged += new System.EventHandler(this.tbPath_TextChanged);
			// 
			// lbDoc
			// 
			this.lbDoc.BackColor = System.Drawing.Color.Transparent;
			this.lbDoc.Location = new System.Drawing.Point(12, 49);
			this.lbDoc.Name = "lbDoc";
			this.lbDoc.Size = new System.Drawing.Size(100, 16);
			this.lbDoc.TabIndex = 9;
			this.lbDoc.Text = "Documentation";
			// 
			// tbDoc
			// 
			this.tbDoc.AcceptsReturn = true;
			this.tbDoc.Location = new System.Drawing.Point(12, 65);
			this.tbDoc.Multiline = true;
			this.tbDoc.Name = "tbDoc";
			this.tbDoc.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.tbDoc.Size = new System.Drawing.Size(280, 112);
			this.tbDoc.TabIndex = 3;
			this.tbDoc.WordWrap = false;
			this.tbDoc.TextChanged += new System.EventHandler(this.tbDoc_TextChanged);
			// 
			// tbName
			// 
			this.tbName.Location = new System.Drawing.Point(12, 25);
			this.tbName.Name = "tbName";
			this.tbName.Size = new System.Drawing.Size(280, 20);
			this.tbName.TabIndex = 2;
			this.tbName.TextChanged += new System.EventHandler(this.tbName_TextChanged);
			// 
			// lbName
			// 
			this.lbName.BackColor = System.Drawing.Color.Transparent;
			this.lbName.Location = new System.Drawing.Point(12, 9);
			this.lbName.Name = "lbName";
			this.lbName.Size = new System.Drawing.Size(100, 16);
			this.lbName.TabIndex = 0;
			this.lbName.Text = "Name";
			// 
			// lbFolder
			// 
			this.lbFolder.BackColor = System.Drawing.Color.Transparent;
			this.lbFolder.Location = new System.Drawing.Point(12, 225);
			this.lbFolder.Name = "lbFolder";
			this.lbFolder.Size = new System.Drawing.Size(100, 16);
			this.lbFolder.TabIndex = 0;
			this.lbFolder.Text = "Location";
			// 
			// btOk
			// 
			this.btOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btOk.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btOk.Location = new System.Drawing.Point(138, 272);
			this.btOk.Name = "btOk";
			this.btOk.Size = new System.Drawing.Size(75, 23);
			this.btOk.TabIndex = 100;
			this.btOk.Text = "Ok";
			// 
			// biBrowse
			// 
			this.biBrowse.ImageIndex = 0;
			// 
			// folderBrowser1
			// 
			this.folderBrowser1.Description = "Select Repository Folder";
			this.folderBrowser1.StartLocation = Syncfusion.Windows.Forms.FolderBrowserFolder.Desktop;
			this.folderBrowser1.Style = Syncfusion.Windows.Forms.FolderBrowserStyles.MinDialog | Syncfusion.Windows.Forms.FolderBrowserStyles.BrowseForComputer | Syncfusion.Windows.Forms.FolderBrowserStyles.BrowseForDomain | Syncfusion.Windows.Forms.FolderBrowserStyles.ReturnFSDirsOnly;
			// 
			// cbOpen
			// 
			this.cbOpen.Location = new System.Drawing.Point(12, 272);
			this.cbOpen.Name = "cbOpen";
			this.cbOpen.Size = new System.Drawing.Size(120, 24);
			this.cbOpen.TabIndex = 102;
			this.cbOpen.Text = "Open after creation";
			// 
			// RepositoryEdit
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(305, 307);
			this.Controls.Add(this.tbPassword);
			this.Controls.Add(this.cbOpen);
			this.Controls.Add(this.lbPassword);
			this.Controls.Add(this.btCancel);
			this.Controls.Add(this.btBrowse);
			this.Controls.Add(this.tbPath);
			this.Controls.Add(this.btOk);
			this.Controls.Add(this.lbDoc);
			this.Controls.Add(this.lbName);
			this.Controls.Add(this.tbDoc);
			this.Controls.Add(this.lbFolder);
			this.Controls.Add(this.tbName);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			// After the border style, as in the folder dialog: under Mono the buttons at the bottom are cut off otherwise.
			this.ControlBox = false;
			this.Name = "RepositoryEdit";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "RepositoryEdit";
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		/// <summary>
		/// Each text box reruns ValidateFields on every edit, although the documentation text never
		/// changes the outcome.
		/// </summary>
		private void tbName_TextChanged(object sender, System.EventArgs e)
		{
			ValidateFields();
		}

		private void tbDoc_TextChanged(object sender, System.EventArgs e)
		{
			ValidateFields();
		}

		private void tbPath_TextChanged(object sender, System.EventArgs e)
		{
			ValidateFields();
		}

		#region Validate Fields

		private void ValidateFields()
		{
			// Ok needs a non-blank name; when creating, also a non-blank path naming an existing
			// directory. A name of "  " keeps Ok disabled.
			if (   tbName.Text.Trim() != "" &&
				(!createNew || 
				   (tbPath.Text.Trim() != "" && System.IO.Directory.Exists(tbPath.Text) ) ) )
			{
				btOk.Enabled = true;
			}
			else
			{
				btOk.Enabled = false;
			}
		}

		#endregion

		private void btBrowse_Click(object sender, System.EventArgs e)
		{
			// Cancelling the folder browser leaves the current path untouched.
			if (this.folderBrowser1.ShowDialog() == DialogResult.OK)
			{
				this.tbPath.Text = folderBrowser1.DirectoryPath;
				// The explicit call still revalidates when the chosen folder equals the current
				// text and so raises no TextChanged.
				ValidateFields();
			}
		}
	}
}
