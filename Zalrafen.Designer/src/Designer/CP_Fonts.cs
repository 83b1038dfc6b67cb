/*
 * Provides a settings page for a project's font presets: typefaces, texture-font styles and
 * mesh-font styles. The host calls Activate with a CFG_Fonts object and later gets the same object
 * back from Deactivate. While the page is active, each Edit button passes its preset type to
 * ShowFontProperties. That method opens VFontPropertiesForm on a copy of the presets and keeps the
 * copy only if the dialog is confirmed. Editing also needs a UriManager taken from the top-level
 * form during Activate; without one the buttons are disabled and a red warning is shown.
 */
using System;
using System.Windows.Forms;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;
using static Zalrafen.Kernel.Sys.ProjectConfig;
using Zalrafen.Designer.Fonts;
using Zalrafen.Fonts;
using static Zalrafen.Designer.Shared.VDesigner;
using Microsoft.Win32;


namespace Zalrafen.Designer
{
	[System.ComponentModel.Description("Define Typeface and RenderStyle Presets to be used within your project")]
	public class CP_Fonts : UserControl, IConfigEditor
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button btEditTypefaces;
        private System.Windows.Forms.Button btEditTextureStyles;
        private System.Windows.Forms.Button btEditMeshStyles;
        private System.Windows.Forms.GroupBox gbTypefaces;
        private System.Windows.Forms.GroupBox gbStyles;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label lCantEdit;
        private System.Windows.Forms.ToolTip toolTip1;

        /// <summary>
        /// Set by Activate and returned by Deactivate; a confirmed edit replaces its FontPresets
        /// collection as a whole.
        /// </summary>
        CFG_Fonts fonts = null;
        /// <summary>
        /// Acts as the on/off switch for editing: Activate sets the button states from it and
        /// ShowFontProperties checks it.
        /// </summary>
        UriManager uriManager = null;

        public CP_Fonts()
        {
            // Until Activate runs, the buttons stay enabled and the warning label stays visible as
            // the designer left them.
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        /// The typeface group is at the top, the render-style group sits below it, and the warning
        /// label is at y=225 under both.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.btEditTypefaces = new System.Windows.Forms.Button();
            this.btEditTextureStyles = new System.Windows.Forms.Button();
            this.btEditMeshStyles = new System.Windows.Forms.Button();
            this.gbTypefaces = new System.Windows.Forms.GroupBox();
            this.label1 = new System.Windows.Forms.Label();
            this.gbStyles = new System.Windows.Forms.GroupBox();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.lCantEdit = new System.Windows.Forms.Label();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.gbTypefaces.SuspendLayout();
            this.gbStyles.SuspendLayout();
            this.SuspendLayout();
            // 
            // btEditTypefaces
            // 
            this.btEditTypefaces.Location = new System.Drawing.Point(139, 35);
            this.btEditTypefaces.Name = "btEditTypefaces";
            this.btEditTypefaces.Size = new System.Drawing.Size(75, 23);
            this.btEditTypefaces.TabIndex = 0;
            this.btEditTypefaces.Text = "Edit";
            this.toolTip1.SetToolTip(this.btEditTypefaces, "define typeface presets to be used within your project.\r\nusing presets makes it easy to change project wide typeface settings later.");
            this.btEditTypefaces.UseVisualStyleBackColor = true;
            this.btEditTypefaces.Click += new System.EventHandler(this.btEditTypefaces_Click);
            // 
            // btEditTextureStyles
            // 
            this.btEditTextureStyles.Location = new System.Drawing.Point(139, 39);
            this.btEditTextureStyles.Name = "btEditTextureStyles";
            this.btEditTextureStyles.Size = new System.Drawing.Size(75, 23);
            this.btEditTextureStyles.TabIndex = 0;
            this.btEditTextureStyles.Text = "Edit";
            this.toolTip1.SetToolTip(this.btEditTextureStyles, "define display style presets for texture fonts to be used within your project.\r\nusing presets makes it easy to change project wide styles settings later.");
            this.btEditTextureStyles.UseVisualStyleBackColor = true;
            this.btEditTextureStyles.Click += new System.EventHandler(this.btEditTextureStyles_Click);
            // 
            // btEditMeshStyles
            // 
            this.btEditMeshStyles.Location = new System.Drawing.Point(139, 78);
            this.btEditMeshStyles.Name = "btEditMeshStyles";
            this.btEditMeshStyles.Size = new System.Drawing.Size(75, 23);
            this.btEditMeshStyles.TabIndex = 0;
            this.btEditMeshStyles.Text = "Edit";
            this.toolTip1.SetToolTip(this.btEditMeshStyles, "define display style presets for mesh fonts to be used within your project.\r\nusing presets makes it easy to change project wide styles settings later.");
            this.btEditMeshStyles.UseVisualStyleBackColor = true;
            this.btEditMeshStyles.Click += new System.EventHandler(this.btEditMeshStyles_Click);
            // 
            // gbTypefaces
            // 
            this.gbTypefaces.Controls.Add(this.label1);
            this.gbTypefaces.Controls.Add(this.btEditTypefaces);
            this.gbTypefaces.Location = new System.Drawing.Point(3, 3);
            this.gbTypefaces.Name = "gbTypefaces";
            this.gbTypefaces.Size = new System.Drawing.Size(266, 100);
            this.gbTypefaces.TabIndex = 1;
            this.gbTypefaces.TabStop = false;
            this.gbTypefaces.Text = "Typefaces";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(17, 40);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(69, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "Project Fonts";
            // 
            // gbStyles
            // 
            this.gbStyles.Controls.Add(this.label3);
            this.gbStyles.Controls.Add(this.label2);
            this.gbStyles.Controls.Add(this.btEditMeshStyles);
            this.gbStyles.Controls.Add(this.btEditTextureStyles);
            this.gbStyles.Location = new System.Drawing.Point(3, 109);
            this.gbStyles.Name = "gbStyles";
            this.gbStyles.Size = new System.Drawing.Size(266, 113);
            this.gbStyles.TabIndex = 2;
            this.gbStyles.TabStop = false;
            this.gbStyles.Text = "Render Styles";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(17, 83);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(88, 13);
            this.label3.TabIndex = 1;
            this.label3.Text = "Mesh Font Styles";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(17, 44);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(98, 13);
            this.label2.TabIndex = 1;
            this.label2.Text = "Texture Font Styles";
            // 
            // lCantEdit
            // 
            this.lCantEdit.AutoSize = true;
            this.lCantEdit.ForeColor = System.Drawing.Color.Red;
            this.lCantEdit.Location = new System.Drawing.Point(3, 225);
            this.lCantEdit.Name = "lCantEdit";
            this.lCantEdit.Size = new System.Drawing.Size(257, 13);
            this.lCantEdit.TabIndex = 3;
            this.lCantEdit.Text = "Can't edit Font Presets until Project has been created";
            // 
            // CP_Fonts
            // 
            this.Controls.Add(this.lCantEdit);
            this.Controls.Add(this.gbStyles);
            this.Controls.Add(this.gbTypefaces);
            this.Name = "CP_Fonts";
            this.Size = new System.Drawing.Size(272, 248);
            this.gbTypefaces.ResumeLayout(false);
            this.gbTypefaces.PerformLayout();
            this.gbStyles.ResumeLayout(false);
            this.gbStyles.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

        #region IConfigEditor members
        //---------------------------------------
        //						IConfigEditor
        //---------------------------------------

        public void Activate(object data)
        {
            // Any argument that is not a CFG_Fonts, null included, is rejected here, so later code
            // can assume fonts is set.
            if (!(data is CFG_Fonts))
                throw new ArgumentException("No Config Data");

            fonts = (CFG_Fonts)data;

            // Cleared first so that a manager from an earlier activation is not reused when the
            // new host offers none.
            uriManager = null;

            // The UriManager comes only from a top-level form that provides services. If the
            // control is hosted anywhere else it stays null, editing is blocked and the warning
            // label is shown.
            if (this.TopLevelControl is IServiceProvider)
                uriManager = ((IServiceProvider)this.TopLevelControl).GetService(typeof(UriManager)) as UriManager;

            btEditMeshStyles.Enabled = uriManager != null;
            btEditTextureStyles.Enabled = uriManager != null;
            btEditTypefaces.Enabled = uriManager != null;
            lCantEdit.Visible = uriManager == null;
        }

        public void Reset()
        {
            // Before the first Activate there is nothing to reset, so this does nothing.
            if (fonts != null)
                fonts.Reset();
        }

        public object Deactivate()
        {
            // Clearing the UriManager makes ShowFontProperties do nothing until the next Activate.
            // The same fonts instance is handed back.
            uriManager = null;
            return fonts;
        }

        #endregion

        /// <summary>
        /// Opens the preset editor for one preset type, starting from the first preset of that
        /// type.
        /// </summary>
        void ShowFontProperties(VFontPresetType presetType)
        {
            if (uriManager == null)
                return;


            // TryGetFirst's return value is ignored, so when no preset of this type exists the
            // dialog starts from whatever data holds after the call.
            VFontPropertiesRef data = new VFontPropertiesRef();
            fonts.FontPresets.TryGetFirst(presetType, ref data);

            // The dialog edits a clone, and it is stored back only when the dialog returns true,
            // so cancelling leaves the project presets unchanged.
            VFontPresets presets = fonts.FontPresets.Clone();
            // The dialog gets the URI manager, the main designer form, the cloned presets, the
            // starting preset by ref and the type to edit.
            if (VFontPropertiesForm.ShowDialog(uriManager, ZalrafenDesigner.MainForm, presets, ref data, presetType))
            {
                // The whole edited clone is stored, so every change made in the dialog is kept,
                // not only the change to data.
                fonts.FontPresets = presets;
            }
        }
        private void btEditTypefaces_Click(object sender, EventArgs e)
        {
            // The typeface presets are stored under Typeface.
            ShowFontProperties(VFontPresetType.Typeface);
        }

        private void btEditTextureStyles_Click(object sender, EventArgs e)
        {
            // Same flow as the typeface button, but for texture font styles.
            ShowFontProperties(VFontPresetType.TextureStyle);
        }

        private void btEditMeshStyles_Click(object sender, EventArgs e)
        {
            // Same flow, but for mesh font styles.
            ShowFontProperties(VFontPresetType.MeshStyle);
        }


    }
}
