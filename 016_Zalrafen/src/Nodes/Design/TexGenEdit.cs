/*
 * Runs a modal dialog that edits a texture-generation parameter set (AllParams) and previews it as
 * an image. A property editor control is created by reflection in the left panel, and all access
 * to it goes through cached PropertyDescriptors. ShowDialog attaches to the parameters'
 * ModelChanged event so that model changes rebind the editor, and detaches once the dialog closes.
 * Apply builds a NoiseData from the parameters, picks a colour interpolator from the colour map's
 * interpolation setting, and renders into the image viewer while a progress bar follows the
 * NoiseData progress. The colour buttons and the preset list change the colour map, then rebind
 * the editor.
 */
using Zalrafen.ImageProc.FNG;
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Zalrafen.Nodes.Design
{
	/// <summary>
	/// Summary description for TexGenEdit.
	/// </summary>
	public class TexGenEdit : System.Windows.Forms.Form
	{
        private VImageViewer imageViewer1;
        private System.Windows.Forms.Panel panelPE;
        private System.Windows.Forms.Button btAddColor;
        private System.Windows.Forms.Button btRemoveColor;
        private System.Windows.Forms.Panel panButtons;
        private System.Windows.Forms.Panel panMain;
        private System.Windows.Forms.Button btCancel;
        private System.Windows.Forms.Button btOk;
        private System.Windows.Forms.Panel panCenter;
        private System.Windows.Forms.Button btApply;
        private System.Windows.Forms.ComboBox cbColorPreset;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.ComponentModel.IContainer components;

        private System.Type peType;
        private Control propEdit;
        /// <summary>
        /// Descriptors are looked up by property name once in SetupPropertyEditor and reused for
        /// every get and set on the editor control.
        /// </summary>
        private PropertyDescriptor peSelectedObject;
        private PropertyDescriptor peLabelWidth;
        private PropertyDescriptor peEditWidth;

        private AllParams allParams;

		public TexGenEdit()
		{
			InitializeComponent();
            SetupPropertyEditor();
		}

        /// <summary>
        /// The caller's object is edited in place. It comes back on OK, and null otherwise, with
        /// any edits already made still applied to it.
        /// </summary>
        public AllParams ShowDialog (IWin32Window parent, AllParams toEdit)
        {
            if (toEdit == null)
                throw new ArgumentNullException("AllParams");

            // Subscribing before the dialog opens lets model changes made during the modal loop
            // rebind the editor.
            toEdit.ModelChanged += new EventHandler(allParams_ModelChanged);
            allParams = toEdit;
            ReselectParams();
            DialogResult ret = ShowDialog(parent);
            // A fresh delegate still unsubscribes, because delegates compare equal by target and
            // method.
            toEdit.ModelChanged -= new EventHandler(allParams_ModelChanged);
            if (ret != DialogResult.OK)
                return null;
            return toEdit;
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

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(TexGenEdit));
            this.imageViewer1 = new VImageViewer();
            this.panelPE = new System.Windows.Forms.Panel();
            this.panButtons = new System.Windows.Forms.Panel();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.cbColorPreset = new System.Windows.Forms.ComboBox();
            this.btCancel = new System.Windows.Forms.Button();
            this.btAddColor = new System.Windows.Forms.Button();
            this.btRemoveColor = new System.Windows.Forms.Button();
            this.btOk = new System.Windows.Forms.Button();
            this.btApply = new System.Windows.Forms.Button();
            this.panMain = new System.Windows.Forms.Panel();
            this.panCenter = new System.Windows.Forms.Panel();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.panButtons.SuspendLayout();
            this.panMain.SuspendLayout();
            this.panCenter.SuspendLayout();
            this.SuspendLayout();
            // 
            // imageViewer1
            // 
            this.imageViewer1.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("imageViewer1.BackgroundImage")));
            this.imageViewer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.imageViewer1.Location = new System.Drawing.Point(256, 0);
            this.imageViewer1.Name = "imageViewer1";
            this.imageViewer1.Seamless = false;
            this.imageViewer1.Size = new System.Drawing.Size(384, 470);
            this.imageViewer1.TabIndex = 0;
            this.imageViewer1.Text = "imageViewer1";
            // 
            // panelPE
            // 
            this.panelPE.Dock = System.Windows.Forms.DockStyle.Left;
            this.panelPE.Location = new System.Drawing.Point(0, 0);
            this.panelPE.Name = "panelPE";
            this.panelPE.Size = new System.Drawing.Size(256, 470);
            this.panelPE.TabIndex = 0;
            // 
            // panButtons
            // 
            this.panButtons.Controls.Add(this.progressBar1);
            this.panButtons.Controls.Add(this.cbColorPreset);
            this.panButtons.Controls.Add(this.btCancel);
            this.panButtons.Controls.Add(this.btAddColor);
            this.panButtons.Controls.Add(this.btRemoveColor);
            this.panButtons.Controls.Add(this.btOk);
            this.panButtons.Controls.Add(this.btApply);
            this.panButtons.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panButtons.Location = new System.Drawing.Point(0, 470);
            this.panButtons.Name = "panButtons";
            this.panButtons.Size = new System.Drawing.Size(640, 40);
            this.panButtons.TabIndex = 1;
            // 
            // progressBar1
            // 
            this.progressBar1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Right | System.Windows.Forms.AnchorStyles.Bottom)));
            this.progressBar1.Location = new System.Drawing.Point(400, 8);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(72, 23);
            this.progressBar1.TabIndex = 3;
            this.progressBar1.Visible = false;
            // 
            // cbColorPreset
            // 
            this.cbColorPreset.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbColorPreset.Location = new System.Drawing.Point(96, 8);
            this.cbColorPreset.Name = "cbColorPreset";
            this.cbColorPreset.Size = new System.Drawing.Size(160, 21);
            this.cbColorPreset.TabIndex = 2;
            this.toolTip1.SetToolTip(this.cbColorPreset, "Select a ColorMap Preset");
            this.cbColorPreset.SelectedIndexChanged += new System.EventHandler(this.cbColorPreset_SelectedIndexChanged);
            // 
            // btCancel
            // 
            this.btCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Right | System.Windows.Forms.AnchorStyles.Bottom)));
            this.btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btCancel.Location = new System.Drawing.Point(560, 8);
            this.btCancel.Name = "btCancel";
            this.btCancel.Size = new System.Drawing.Size(72, 23);
            this.btCancel.TabIndex = 1;
            this.btCancel.Text = "Cancel";
            // 
            // btAddColor
            // 
            this.btAddColor.Image = ((System.Drawing.Image)(resources.GetObject("btAddColor.Image")));
            this.btAddColor.Location = new System.Drawing.Point(8, 8);
            this.btAddColor.Name = "btAddColor";
            this.btAddColor.Size = new System.Drawing.Size(32, 23);
            this.btAddColor.TabIndex = 0;
            this.toolTip1.SetToolTip(this.btAddColor, "Add a Color to the ColorMap");
            this.btAddColor.Click += new System.EventHandler(this.btAddColor_Click);
            // 
            // btRemoveColor
            // 
            this.btRemoveColor.Image = ((System.Drawing.Image)(resources.GetObject("btRemoveColor.Image")));
            this.btRemoveColor.Location = new System.Drawing.Point(48, 8);
            this.btRemoveColor.Name = "btRemoveColor";
            this.btRemoveColor.Size = new System.Drawing.Size(32, 23);
            this.btRemoveColor.TabIndex = 0;
            this.toolTip1.SetToolTip(this.btRemoveColor, "Remove last Color form the ColorMap");
            this.btRemoveColor.Click += new System.EventHandler(this.btRemoveColor_Click);
            // 
            // btOk
            // 
            this.btOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Right | System.Windows.Forms.AnchorStyles.Bottom)));
            this.btOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btOk.Location = new System.Drawing.Point(480, 8);
            this.btOk.Name = "btOk";
            this.btOk.Size = new System.Drawing.Size(72, 23);
            this.btOk.TabIndex = 1;
            this.btOk.Text = "Ok";
            // 
            // btApply
            // 
            this.btApply.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Right | System.Windows.Forms.AnchorStyles.Bottom)));
            this.btApply.Location = new System.Drawing.Point(400, 8);
            this.btApply.Name = "btApply";
            this.btApply.Size = new System.Drawing.Size(72, 23);
            this.btApply.TabIndex = 1;
            this.btApply.Text = "Apply";
            this.btApply.Click += new System.EventHandler(this.btApply_Click);
            // 
            // panMain
            // 
            this.panMain.Controls.Add(this.panCenter);
            this.panMain.Controls.Add(this.panButtons);
            this.panMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panMain.Location = new System.Drawing.Point(0, 0);
            this.panMain.Name = "panMain";
            this.panMain.Size = new System.Drawing.Size(640, 510);
            this.panMain.TabIndex = 1;
            // 
            // panCenter
            // 
            this.panCenter.Controls.Add(this.imageViewer1);
            this.panCenter.Controls.Add(this.panelPE);
            this.panCenter.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panCenter.Location = new System.Drawing.Point(0, 0);
            this.panCenter.Name = "panCenter";
            this.panCenter.Size = new System.Drawing.Size(640, 470);
            this.panCenter.TabIndex = 3;
            // 
            // TexGenEdit
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(640, 510);
            this.Controls.Add(this.panMain);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.MinimumSize = new System.Drawing.Size(512, 224);
            this.Name = "TexGenEdit";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Texture Generator";
            this.Load += new System.EventHandler(this.TexGenEdit_Load);
            this.panButtons.ResumeLayout(false);
            this.panMain.ResumeLayout(false);
            this.panCenter.ResumeLayout(false);
            this.ResumeLayout(false);

        }
		#endregion


        private void TexGenEdit_Load(object sender, System.EventArgs e)
        {
            // The guard keeps a second Load from adding duplicate entries. The blank first entry
            // stands for no preset.
            if (cbColorPreset.Items.Count == 0)
            {
                cbColorPreset.Items.Add("");
                cbColorPreset.Items.AddRange(ColorMap.PreDefined);
                // One extra row for the blank entry, so the whole list shows without scrolling.
                cbColorPreset.MaxDropDownItems = ColorMap.PreDefined.Length + 1;
            }
            // Renders the first preview. This relies on allParams already being set by the
            // AllParams overload of ShowDialog.
            Apply();
        }


        private void SetupPropertyEditor()
        {
            // Type.GetType returns null if the assembly or type can't be found, and CreateInstance
            // then throws.
            peType = Type.GetType("Zalrafen.Designer.PropertyEditor, Zalrafen.Designer");
            propEdit = (Control)Activator.CreateInstance(peType);
            (propEdit as ISupportInitialize).BeginInit();
            propEdit.Dock = DockStyle.Fill;

            peSelectedObject = TypeDescriptor.GetProperties(propEdit)["SelectedObject"];
            peLabelWidth = TypeDescriptor.GetProperties(propEdit)["LabelWidth"];
            peEditWidth = TypeDescriptor.GetProperties(propEdit)["EditWidth"];

            // The widths are set between BeginInit and EndInit, so the control receives them as
            // part of one initialization.
            peLabelWidth.SetValue(propEdit, 80);
            peEditWidth.SetValue(propEdit, 90);

            (propEdit as ISupportInitialize).EndInit();

            panelPE.SuspendLayout();
            panelPE.Controls.Add(propEdit);
            panelPE.ResumeLayout();
            // At construction allParams is still null, so the editor starts with nothing selected.
            ReselectParams();
        }

        private void btAddColor_Click(object sender, System.EventArgs e)
        {
            // The editor is rebound after the count changes so it shows the new set of colours.
            allParams.ColorMap.NumColors += 1;
            ReselectParams();
        }

        private void btRemoveColor_Click(object sender, System.EventArgs e)
        {
            allParams.ColorMap.NumColors -= 1;
            ReselectParams();
        }

        private void ReselectParams()
        {
            // Called after every change so the editor reflects the current model.
            SelectedObject = allParams;
        }

        //
        // Property Editor Helpers
        //
        private object SelectedObject
        {
            get { return peSelectedObject.GetValue(propEdit); }
            set { peSelectedObject.SetValue(propEdit, value); }
        }

        private void allParams_ModelChanged(object sender, System.EventArgs e)
        {
            ReselectParams();
        }

        private void Apply()
        {
            try
            {
                progressBar1.Value = 0;
                progressBar1.Visible = true;

                NoiseData n = new NoiseData();
                n.ProgressChanged += new EventHandler(n_ProgressChanged);
                n.AllParams = allParams;
                IColorInterpolator colorInterpolator = null;
                // Values not listed fall back to linear, the same as the Linear case.
                switch (allParams.ColorMap.Interpolation)
                {
                    case ColorInterpolation.Constant:
                        colorInterpolator = new ConstantColorInterpolator();
                        break;
                    case ColorInterpolation.SmoothStep:
                        colorInterpolator = new SmoothstepColorInterpolator();
                        break;
                    case ColorInterpolation.Linear:
                        colorInterpolator = new LinearColorInterpolator();
                        break;
                    default:
                        colorInterpolator = new LinearColorInterpolator();
                        break;
                }
                ImageCreator c = new ImageCreator();
                // The current image is passed in together with the noise source, the colour stops
                // and the chosen interpolator.
                imageViewer1.Image = c.CreateImage(imageViewer1.Image, 
                    n, allParams.ColorMap.GetColorMap(), colorInterpolator);
                imageViewer1.Seamless = allParams.Seamless;

                imageViewer1.Invalidate();
            }
            catch (Exception e)
            {
                // Any failure while generating is shown to the user instead of propagating out of
                // a click or Load handler.
                MessageBox.Show(e.Message);
            }
            // Runs on both the success and the failure path, so the bar is always hidden
            // afterwards.
            progressBar1.Visible = false;
        }

        private void btApply_Click(object sender, System.EventArgs e)
        {
            Apply();
        }

        private void cbColorPreset_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // The blank entry is a string, so the cast yields null and only the rebind runs.
            ColorMap c = cbColorPreset.SelectedItem as ColorMap;
            if (c != null)
            {
                allParams.ColorMap.FromColorMap(c);
            }
            ReselectParams();
        }

        private void n_ProgressChanged(object sender, EventArgs e)
        {
            // Progress is scaled to the bar's range, for example 0.42 becomes 42.
            progressBar1.Value = (int)(((NoiseData)sender).Progress*100);
        }
    }
}
