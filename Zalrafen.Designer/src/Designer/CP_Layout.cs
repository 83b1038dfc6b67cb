/*
 * Edits a Shared.CFG_Layout settings object through four checkboxes and a color scheme list.
 * Activate takes the object and fills the controls from it, and Deactivate copies the control
 * states back into that same object and returns it. Reset restores the object's defaults and
 * refreshes the controls. Activate has to come before Deactivate.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using Zalrafen.Kernel;

namespace Zalrafen.Designer
{
	/// <summary>
	/// Summary description for CP_Layout.
	/// </summary>
	[Description("Options for the Docked Window Layout and Color Schemes")]
	public class CP_Layout : System.Windows.Forms.UserControl, IConfigEditor
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.CheckBox cbAutoSave;
		private System.Windows.Forms.CheckBox cbPreferFullscreen;
		private System.Windows.Forms.CheckBox cbOpenScene;
		private System.Windows.Forms.CheckBox cbBlankScene;
		private System.Windows.Forms.ComboBox cbColorScheme;
		private System.Windows.Forms.Label lbColorScheme;
		private System.Windows.Forms.ToolTip toolTip1;
		/// <summary>
		/// Set by Activate and shared by all three entry points. Deactivate mutates and returns
		/// this same instance.
		/// </summary>
		private Zalrafen.Designer.Shared.CFG_Layout layout;

		public CP_Layout()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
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

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            this.cbAutoSave = new System.Windows.Forms.CheckBox();
            this.cbPreferFullscreen = new System.Windows.Forms.CheckBox();
            this.cbOpenScene = new System.Windows.Forms.CheckBox();
            this.cbBlankScene = new System.Windows.Forms.CheckBox();
            this.cbColorScheme = new System.Windows.Forms.ComboBox();
            this.lbColorScheme = new System.Windows.Forms.Label();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.SuspendLayout();
            // 
            // cbAutoSave
            // 
            this.cbAutoSave.Location = new System.Drawing.Point(0, 56);
            this.cbAutoSave.Name = "cbAutoSave";
            this.cbAutoSave.Size = new System.Drawing.Size(269, 24);
            this.cbAutoSave.TabIndex = 3;
            this.cbAutoSave.Text = "Autosave Projects Window Layout";
            this.toolTip1.SetToolTip(this.cbAutoSave, "the windows layout gets saved automatically if this option is enabled");
            // 
            // cbPreferFullscreen
            // 
            this.cbPreferFullscreen.Location = new System.Drawing.Point(0, 80);
            this.cbPreferFullscreen.Name = "cbPreferFullscreen";
            this.cbPreferFullscreen.Size = new System.Drawing.Size(269, 24);
            this.cbPreferFullscreen.TabIndex = 4;
            this.cbPreferFullscreen.Text = "Prefer FullscreenMode on Dual Head Displays";
            this.toolTip1.SetToolTip(this.cbPreferFullscreen, "on multi screen system, Zalrafen will initialize the renderer in fullscreen, otherw" +
        "ise it will be shown in windowed mode.");
            // 
            // cbOpenScene
            // 
            this.cbOpenScene.Location = new System.Drawing.Point(0, 8);
            this.cbOpenScene.Name = "cbOpenScene";
            this.cbOpenScene.Size = new System.Drawing.Size(269, 24);
            this.cbOpenScene.TabIndex = 1;
            this.cbOpenScene.Text = "OpenScene Dialog after Open Project";
            this.toolTip1.SetToolTip(this.cbOpenScene, "enabling this option will automaticall display the open scene dialog after openin" +
        "g a project");
            // 
            // cbBlankScene
            // 
            this.cbBlankScene.Location = new System.Drawing.Point(0, 32);
            this.cbBlankScene.Name = "cbBlankScene";
            this.cbBlankScene.Size = new System.Drawing.Size(269, 24);
            this.cbBlankScene.TabIndex = 2;
            this.cbBlankScene.Text = "Blank scene after Project opened";
            this.toolTip1.SetToolTip(this.cbBlankScene, "create a black scene after opening a project");
            // 
            // cbColorScheme
            // 
            this.cbColorScheme.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbColorScheme.Location = new System.Drawing.Point(93, 106);
            this.cbColorScheme.Name = "cbColorScheme";
            this.cbColorScheme.Size = new System.Drawing.Size(151, 21);
            this.cbColorScheme.TabIndex = 5;
            this.toolTip1.SetToolTip(this.cbColorScheme, "select the GUI color scheme (skin)\r\nautomatic will select the default scheme for " +
        "each Zalrafen edition automatically.");
            // 
            // lbColorScheme
            // 
            this.lbColorScheme.AutoSize = true;
            this.lbColorScheme.Location = new System.Drawing.Point(16, 109);
            this.lbColorScheme.Name = "lbColorScheme";
            this.lbColorScheme.Size = new System.Drawing.Size(73, 13);
            this.lbColorScheme.TabIndex = 6;
            this.lbColorScheme.Text = "Color Scheme";
            // 
            // CP_Layout
            // 
            this.Controls.Add(this.lbColorScheme);
            this.Controls.Add(this.cbColorScheme);
            this.Controls.Add(this.cbPreferFullscreen);
            this.Controls.Add(this.cbAutoSave);
            this.Controls.Add(this.cbOpenScene);
            this.Controls.Add(this.cbBlankScene);
            this.Name = "CP_Layout";
            this.Size = new System.Drawing.Size(272, 248);
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion

        public void Activate(object data)
        {
            // The as-cast yields null both for null and for any other type, so both cases are
            // rejected before the hard cast.
            if (data as Shared.CFG_Layout == null)
                throw new System.ArgumentException("No Config Data");
            layout = (Shared.CFG_Layout)data;
            UpdateAll();
        }

        public void Reset()
        {
            // Before any Activate this does nothing.
            if (layout != null)
            {
                layout.Reset();
                UpdateAll();
            }
        }

        public object Deactivate()
        {
            // No null check here, so calling this before Activate throws.
            layout.Autosave = cbAutoSave.Checked;
            layout.PreferFullscreen = cbPreferFullscreen.Checked;
            layout.OpenSceneDialogAfterOpenProject = cbOpenScene.Checked;
            layout.BlankSceneAfterProjectOpened = cbBlankScene.Checked;

            // If no item is selected, SelectedItem is null and the as-cast stores null.
            layout._ColorScheme = cbColorScheme.SelectedItem as string;

            return layout;
        }

        private void UpdateAll()
        {
            cbAutoSave.Checked = layout.Autosave;
            cbPreferFullscreen.Checked = layout.PreferFullscreen;
            cbOpenScene.Checked = layout.OpenSceneDialogAfterOpenProject;
            cbBlankScene.Checked = layout.BlankSceneAfterProjectOpened;

            // Clearing first keeps repeated Activate or Reset calls from duplicating the list
            // entries.
            cbColorScheme.Items.Clear();
            cbColorScheme.Items.AddRange(ZalrafenStyle.SupportedColorSchemes);
            // The selection comes from the currently applied style, not from layout. A scheme
            // missing from the list leaves SelectedIndex at -1, so the next line picks the first
            // entry.
            cbColorScheme.SelectedItem = ZalrafenStyle.GetColorScheme();
            if (cbColorScheme.SelectedIndex < 0) cbColorScheme.SelectedIndex = 0;
            // Writes into layout already during Activate and Reset, not only in Deactivate.
            layout._ColorScheme = cbColorScheme.SelectedItem as string;
        }

	}
}
