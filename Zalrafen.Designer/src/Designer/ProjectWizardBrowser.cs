/*
 * Shows a modal dialog where the user picks a project template from a list, types a project name
 * and a folder, and gets back a new ProjectFile together with the chosen wizard and the target
 * .vzp path. CreateProjectFile loads the last used folder, resets earlier results, seeds the name
 * and shows the form. Every edit, selection or browse goes through UpdateUI, which decides whether
 * OK is enabled. The shared itsMe flag keeps the TextChanged handlers quiet while code writes the
 * text boxes. On OK the folder is saved, Doit builds the path, and an IOException keeps the dialog
 * open.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using ComponentAge.Dialogs;


using Zalrafen.Designer;
using Zalrafen.Designer.Shared;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Designer
{
	public class ProjectWizardBrowser : System.Windows.Forms.Form
	{
		/// <summary>
		/// A list entry that copies the wizard's title, symbol and description into its display
		/// fields and keeps the wizard, so Doit can read it back from the selected node.
		/// </summary>
		private class WizardItem : BarBrowserItem
		{
			public ICreateProjectWizard Wizard;

			/// <summary>
			/// The wizard must implement ICreateProjectWizard, or Wizard is null and reading Title
			/// throws.
			/// </summary>
			public WizardItem(IWizard wizard)
			{
				Wizard			= wizard as ICreateProjectWizard;
				Text1			= Wizard.Title;
				NormalImage		= Wizard.Symbol;
				Text3			= Wizard.Description;
			}
		}
		private BarBrowser browser;
		private System.Windows.Forms.Panel btPanel;
		private System.Windows.Forms.Button btCancel;
		private System.Windows.Forms.Button btOk;
		private System.Windows.Forms.TextBox tbFolder;
		private System.Windows.Forms.TextBox tbName;
		private System.Windows.Forms.Label lbName;
		private System.Windows.Forms.Label lbFolder;
		private Syncfusion.Windows.Forms.Tools.XPMenus.XPToolBar tools1;
		private System.Windows.Forms.ImageList toolImages;
		private Syncfusion.Windows.Forms.Tools.XPMenus.XPToolBar tools2;
		private Syncfusion.Windows.Forms.Tools.XPMenus.BarItem biBrowse;
		private Syncfusion.Windows.Forms.Tools.XPMenus.BarItem biProperties;
		private CaFolderDialog folderBrowser;
		private System.Windows.Forms.CheckBox cbCreateSubfolder;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public ProjectWizardBrowser(IWizard[] wizards)
		{
			InitializeComponent();

			// Entries appear in array order, and an element that is not an ICreateProjectWizard
			// throws here through the WizardItem constructor.
			foreach(IWizard w in wizards)
				browser.View.Nodes.Add(new WizardItem(w));

			// Selecting an entry re-checks whether OK may be enabled, and double-clicking acts as
			// OK only when it is enabled.
			browser.View.DoubleClick += new EventHandler(View_DoubleClick);
			browser.View.AfterSelect += new EventHandler(View_AfterSelect);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing ) 
			{
				if(components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		// The file we wanna create
		private ProjectFile			projectFile;
		// The selection path
		private string				selectedPath;
		// The selected wizard
		private ICreateProjectWizard		selectedWizard;

		/// <summary>
		/// The same form instance can be shown again. nameTemplate seeds the new project's name,
		/// and the wizard and path are only filled in when the dialog ends with OK.
		/// </summary>
		public ProjectFile CreateProjectFile(System.Windows.Forms.IWin32Window parentForm, string nameTemplate, out string path, out ICreateProjectWizard wizard)
		{
			LoadPath();

			// The form is reused across calls, so results from an earlier run are cleared.
			selectedPath	= null;
			selectedWizard	= null;

			projectFile		= new ProjectFile(nameTemplate);
			UpdateUI();
			
			// On cancel all results are null.
			if (ShowDialog(parentForm) == DialogResult.OK)
			{
				wizard			= selectedWizard;
				path			= selectedPath;
				return projectFile;
			}
			else
			{
				wizard			= null;
				path			= null;
				return null;
			}
		}


		/// <summary>
		/// True while this class writes text box contents itself, so the TextChanged handlers
		/// return at once.
		/// </summary>
		bool itsMe					= false;

		void UpdateUI()
		{
			// Text assignments below raise TextChanged, and the handlers skip their work while
			// this is set, so the name is not written back and UpdateUI does not run again.
			itsMe					= true;

			tbName.Text				= projectFile.Config.General.Name;
			bool dirOk				= false;

			try
			{
				// A malformed or inaccessible folder path counts as missing instead of breaking
				// the check.
				dirOk				= Directory.Exists(tbFolder.Text);
			}
			catch
			{}

			string fn				= MakeValidFileName(projectFile.Config.General.Name);

			// OK needs an existing folder, a selected template and a name with at least one
			// allowed character.
			btOk.Enabled			= dirOk && browser.View.SelectedNode != null && fn != "";
			
			itsMe					= false;
		}



		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ProjectWizardBrowser));
			this.browser = new BarBrowser();
			this.btPanel = new System.Windows.Forms.Panel();
			this.cbCreateSubfolder = new System.Windows.Forms.CheckBox();
			this.tools2 = new Syncfusion.Windows.Forms.Tools.XPMenus.XPToolBar();
			this.biBrowse = new Syncfusion.Windows.Forms.Tools.XPMenus.BarItem();
			this.toolImages = new System.Windows.Forms.ImageList(this.components);
			this.tools1 = new Syncfusion.Windows.Forms.Tools.XPMenus.XPToolBar();
			this.biProperties = new Syncfusion.Windows.Forms.Tools.XPMenus.BarItem();
			this.lbFolder = new System.Windows.Forms.Label();
			this.lbName = new System.Windows.Forms.Label();
			this.tbName = new System.Windows.Forms.TextBox();
			this.tbFolder = new System.Windows.Forms.TextBox();
			this.btOk = new System.Windows.Forms.Button();
			this.btCancel = new System.Windows.Forms.Button();
			this.folderBrowser = new ComponentAge.Dialogs.CaFolderDialog();
			this.btPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// browser
			// 
			this.browser.Dock = System.Windows.Forms.DockStyle.Fill;
			this.browser.Location = new System.Drawing.Point(0, 0);
			this.browser.Name = "browser";
			this.browser.Size = new System.Drawing.Size(456, 350);
			this.browser.TabIndex = 0;
			// 
			// btPanel
			// 
			this.btPanel.Controls.Add(this.cbCreateSubfolder);
			this.btPanel.Controls.Add(this.tools2);
			this.btPanel.Controls.Add(this.tools1);
			this.btPanel.Controls.Add(this.lbFolder);
			this.btPanel.Controls.Add(this.lbName);
			this.btPanel.Controls.Add(this.tbName);
			this.btPanel.Controls.Add(this.tbFolder);
			this.btPanel.Controls.Add(this.btOk);
			this.btPanel.Controls.Add(this.btCancel);
			this.btPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.btPanel.Location = new System.Drawing.Point(0, 290);
			this.btPanel.Name = "btPanel";
			this.btPanel.Size = new System.Drawing.Size(456, 60);
			this.btPanel.TabIndex = 1;
			// 
			// cbCreateSubfolder
			// 
			this.cbCreateSubfolder.Checked = true;
			this.cbCreateSubfolder.CheckState = System.Windows.Forms.CheckState.Checked;
			this.cbCreateSubfolder.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.cbCreateSubfolder.Location = new System.Drawing.Point(296, 33);
			this.cbCreateSubfolder.Name = "cbCreateSubfolder";
			this.cbCreateSubfolder.TabIndex = 8;
			this.cbCreateSubfolder.Text = "Create Subfolder";
			// 
			// tools2
			// 
			this.tools2.Bar = new Syncfusion.Windows.Forms.Tools.XPMenus.Bar(null, "", ((Syncfusion.Windows.Forms.Tools.XPMenus.BarStyle)(81)), null, null);
			this.tools2.Items.AddRange(new Syncfusion.Windows.Forms.Tools.XPMenus.BarItem[] {
																								 this.biBrowse});
			this.tools2.Location = new System.Drawing.Point(240, 27);
			this.tools2.Name = "tools2";
			this.tools2.Size = new System.Drawing.Size(40, 32);
			this.tools2.TabIndex = 7;
			this.tools2.Text = "xpToolBar1";
			this.tools2.ThemesEnabled = true;
			// 
			// biBrowse
			// 
			this.biBrowse.CategoryIndex = -1;
			this.biBrowse.ID = "";
			this.biBrowse.ImageIndex = 0;
			this.biBrowse.ImageList = this.toolImages;
			this.biBrowse.LargeImageList = this.toolImages;
			this.biBrowse.Tooltip = "Browse for Folder";
			this.biBrowse.Click += new System.EventHandler(this.biBrowse_Click);
			// 
			// toolImages
			// 
			this.toolImages.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
			this.toolImages.ImageSize = new System.Drawing.Size(16, 16);
			this.toolImages.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("toolImages.ImageStream")));
			this.toolImages.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// tools1
			// 
			this.tools1.Bar = new Syncfusion.Windows.Forms.Tools.XPMenus.Bar(null, "", ((Syncfusion.Windows.Forms.Tools.XPMenus.BarStyle)(81)), null, null);
			this.tools1.Items.AddRange(new Syncfusion.Windows.Forms.Tools.XPMenus.BarItem[] {
																								this.biProperties});
			this.tools1.Location = new System.Drawing.Point(240, 3);
			this.tools1.Name = "tools1";
			this.tools1.Size = new System.Drawing.Size(40, 40);
			this.tools1.TabIndex = 6;
			this.tools1.ThemesEnabled = true;
			// 
			// biProperties
			// 
			this.biProperties.CategoryIndex = -1;
			this.biProperties.ID = "More Properties";
			this.biProperties.ImageIndex = 1;
			this.biProperties.ImageList = this.toolImages;
			this.biProperties.LargeImageList = this.toolImages;
			this.biProperties.Text = "More Properties";
			this.biProperties.Click += new System.EventHandler(this.biProperties_Click);
			// 
			// lbFolder
			// 
			this.lbFolder.Location = new System.Drawing.Point(8, 32);
			this.lbFolder.Name = "lbFolder";
			this.lbFolder.Size = new System.Drawing.Size(40, 23);
			this.lbFolder.TabIndex = 5;
			this.lbFolder.Text = "Folder";
			this.lbFolder.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// lbName
			// 
			this.lbName.Location = new System.Drawing.Point(8, 8);
			this.lbName.Name = "lbName";
			this.lbName.Size = new System.Drawing.Size(40, 23);
			this.lbName.TabIndex = 4;
			this.lbName.Text = "Name";
			this.lbName.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// tbName
			// 
			this.tbName.Location = new System.Drawing.Point(64, 8);
			this.tbName.Name = "tbName";
			this.tbName.Size = new System.Drawing.Size(176, 20);
			this.tbName.TabIndex = 3;
			this.tbName.Text = "";
			this.tbName.TextChanged += new System.EventHandler(this.tbName_TextChanged);
			// 
			// tbFolder
			// 
			this.tbFolder.Location = new System.Drawing.Point(64, 32);
			this.tbFolder.Name = "tbFolder";
			this.tbFolder.Size = new System.Drawing.Size(176, 20);
			this.tbFolder.TabIndex = 2;
			this.tbFolder.Text = "";
			this.tbFolder.TextChanged += new System.EventHandler(this.tbFolder_TextChanged);
			// 
			// btOk
			// 
			this.btOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btOk.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btOk.Location = new System.Drawing.Point(296, 8);
			this.btOk.Name = "btOk";
			this.btOk.TabIndex = 1;
			this.btOk.Text = "Ok";
			this.btOk.Click += new System.EventHandler(this.btOk_Click);
			// 
			// btCancel
			// 
			this.btCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btCancel.Location = new System.Drawing.Point(376, 8);
			this.btCancel.Name = "btCancel";
			this.btCancel.TabIndex = 0;
			this.btCancel.Text = "Cancel";
			// 
			// folderBrowser
			// 
			this.folderBrowser.CustDlgParams.BottomForm = null;
			this.folderBrowser.CustDlgParams.BottomFormClassName = "";
			this.folderBrowser.CustDlgParams.Icon = null;
			this.folderBrowser.CustDlgParams.LeftForm = null;
			this.folderBrowser.CustDlgParams.LeftFormClassName = "";
			this.folderBrowser.CustDlgParams.OwnerForm = null;
			this.folderBrowser.CustDlgParams.RightForm = null;
			this.folderBrowser.CustDlgParams.RightFormClassName = "";
			this.folderBrowser.CustDlgParams.TopForm = null;
			this.folderBrowser.CustDlgParams.TopFormClassName = "";
			this.folderBrowser.NewUserInterface = true;
			this.folderBrowser.RootFolder = null;
			this.folderBrowser.SelectedFolder = null;
			this.folderBrowser.ShowNewFolderButton = true;
			this.folderBrowser.SpecRootFolder = ComponentAge.Dialogs.SpecialFolder.None;
			this.folderBrowser.StatusText = null;
			this.folderBrowser.Title = "Select Project Folder";
			// 
			// ProjectWizardBrowser
			// 
			this.AcceptButton = this.btOk;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.btCancel;
			this.ClientSize = new System.Drawing.Size(456, 350);
			this.Controls.Add(this.btPanel);
			this.Controls.Add(this.browser);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
			this.MinimumSize = new System.Drawing.Size(464, 168);
			this.Name = "ProjectWizardBrowser";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Create Project";
			this.Load += new System.EventHandler(this.ProjectWizardBrowser_Load);
			this.btPanel.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The folder dialog opens at the current folder text, and cancelling it leaves everything
		/// unchanged.
		/// </summary>
		private void biBrowse_Click(object sender, System.EventArgs e)
		{
			folderBrowser.SelectedFolder	= tbFolder.Text;
			if (folderBrowser.ShowDialog(this) == DialogResult.OK)
			{
				tbFolder.Text		= folderBrowser.SelectedFolder;
				UpdateUI();
			}
		}

		private void biProperties_Click(object sender, System.EventArgs e)
		{
			// The properties dialog edits projectFile directly and may change its name, so
			// UpdateUI reloads the name box afterwards.
			Global.ProjectManager.EditProjectProperties(this, projectFile);
			UpdateUI();
		}

		private void tbName_TextChanged(object sender, System.EventArgs e)
		{
			if (itsMe) return;
			// The name box is the source of the project name, and every keystroke is written into
			// the config before OK is re-evaluated.
			projectFile.Config.General.Name	= tbName.Text; 
			UpdateUI();
		}

		private void tbFolder_TextChanged(object sender, System.EventArgs e)
		{
			if (itsMe) return;
			UpdateUI();
		}

		private void View_AfterSelect(object sender, EventArgs e)
		{
			UpdateUI();
		}

		/// <summary>
		/// Double-clicking an entry runs the same path as the OK button when the current inputs
		/// allow it.
		/// </summary>
		private void View_DoubleClick(object sender, EventArgs e)
		{
			if (btOk.Enabled)
				btOk_Click(this, e);
		}

		private void btOk_Click(object sender, System.EventArgs e)
		{
			// The folder is remembered before Doit, so it is saved even if Doit returns early or
			// throws.
			SavePath();
			try
			{
				Doit();
			}
			catch (IOException ex)
			{
				MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				// Resetting DialogResult cancels the close that btOk's OK result would cause, so
				// the user can fix the name or folder.
				DialogResult	= DialogResult.None;
			}
		}


		/// <summary>
		/// Reads the LastProjectPath file in the designer folder, which SavePath writes.
		/// </summary>
		private void LoadPath()
		{
			try
			{
				// Set before filling the folder box so tbFolder_TextChanged does not call UpdateUI
				// while projectFile may still be null on the first call.
				itsMe	= true;
				// Only the first line is read; a missing or unreadable file leaves the folder
				// empty.
				using(StreamReader r = new StreamReader(Path.Combine(DesignIO.DesignerPath, "LastProjectPath")))
				{
					tbFolder.Text	= r.ReadLine();
				}
			}
			catch
			{
				tbFolder.Text				= "";
			}
			itsMe	= false;
		}

		private void SavePath()
		{
			try
			{
				// Overwrites the file with the current folder text. A write failure is ignored,
				// and the next dialog then starts with whatever the file held before.
				using(StreamWriter r = new StreamWriter(Path.Combine(DesignIO.DesignerPath, "LastProjectPath")))
				{
					r.WriteLine(tbFolder.Text);
				}
			} catch {}
		}



		/// <summary>
		/// Builds the target path. For example, the name "My Game" with folder C:\Proj and the
		/// subfolder option on gives C:\Proj\My Game\My Game.vzp.
		/// </summary>
		private void Doit()
		{
			// get nice name
			string file				= MakeValidFileName(projectFile.Config.General.Name);
			// With no usable name selectedPath stays null, so the returned path is null even
			// though the dialog ends with OK.
			if (file == "") return;

			string folder			= tbFolder.Text;

			// make subdir
			if (cbCreateSubfolder.Checked)
			{
				folder				= Path.Combine(folder, file);
				if (!Directory.Exists(folder))
					Directory.CreateDirectory(folder);
			}

			// get path
			string path				= Path.ChangeExtension(Path.Combine(folder, file), "vzp");

			// An existing project file stops creation, but the subfolder may already have been
			// created.
			if (System.IO.File.Exists(path))
				throw new System.IO.IOException(string.Format("Project at location '{0}' already exists", path));

			// selectedWizard stays null unless the selected node is a WizardItem.
			if (browser.View.SelectedNode is WizardItem)
			{
				WizardItem item	= (WizardItem)(browser.View.SelectedNode);
				selectedWizard	= item.Wizard;
			}

			selectedPath				= path;
		}


		/// <summary>
		/// Converts a valid file & template name, by throwing out invalid characters
		/// </summary>
		private string MakeValidFileName(string name)
		{
			// A null name is treated as empty, so the result is "" rather than an exception.
			if (name == null) name			= "";
			name						= name.Trim();

			StringBuilder sb			= new StringBuilder();
			// Keeps letters, digits, whitespace and underscores, so "  Space.Run! v2 " becomes
			// "SpaceRun v2".
			for(int i = 0; i < name.Length; i++)
				if (	char.IsLetterOrDigit(name, i)		// alphanumeric
					||  char.IsWhiteSpace(name, i)			// whitespace (so that "An awesome game project (not)" works
					|| name[i] == '_')						// underscore
					sb.Append(name[i]);

			return sb.ToString();
		}





		/// <summary>
		/// UpdateUI runs again once the form loads, after CreateProjectFile has set projectFile and
		/// the folder.
		/// </summary>
		private void ProjectWizardBrowser_Load(object sender, EventArgs e)
		{
			UpdateUI();
		}


	}
}
