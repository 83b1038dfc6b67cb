/*
 * Edits fractal noise texture parameters in a property grid, with buttons to grow or shrink the
 * color map, a preset picker, and a rendered preview. ShowDialog stores the caller's parameters in
 * allParams and rebinds the grid. The Load handler fills the presets and renders the first
 * preview. The color handlers change allParams in place and then rebind the grid, while Apply
 * builds noise from allParams and draws it into the viewer, with the progress bar tracking it. All
 * handlers read allParams, so the form is meant to be shown through ShowDialog(parent, toEdit),
 * which sets it first.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Zalrafen.ImageProc.FNG;
using Zalrafen.Kernel;

namespace Zalrafen.Designer.Wizards
{
    /// <summary>
    /// Dialog to edit the parameters of the fractal noise texture generator.
    /// </summary>
    public class TexGenEdit : Form
    {
        private VImageViewer imageViewer1;
        private Button btAddColor;
        private Button btRemoveColor;
        private Panel panButtons;
        private Panel panMain;
        private Button btCancel;
        private Button btOk;
        private Button btApply;
        private ComboBox cbColorPreset;
        private ToolTip toolTip1;
        private ProgressBar progressBar1;
        private PropertyEditor propEdit;
        private GroupBox gbPreview;
        private GroupBox gbParameters;
        private Label lPreset;
        private Panel pColors;
        private Label label1;
        private Panel pMain;
        private Panel pDist;
        private IContainer components;
        /// <summary>
        /// The parameters being edited. Changes are made directly on this object, and the grid and
        /// preview both read it.
        /// </summary>
        private AllParams allParams;

        public TexGenEdit()
        {
            InitializeComponent();
            // Set after InitializeComponent so these style colors replace the designer's colors.
            this.BackColor = ZalrafenStyle.ToolWindowBackground;
            this.ForeColor = ZalrafenStyle.DefaultForeColor;
            // allParams is still null here, so this clears the designer's placeholder selection of
            // gbPreview.
            SetupPropertyEditor();
        }

        /// <summary>
        /// Shows the dialog to edit the given parameters.
        /// </summary>
        /// <param name="parent">The owner window.</param>
        /// <param name="toEdit">The parameters to edit.</param>
        /// <returns>The edited parameters or null if the dialog was cancelled.</returns>
        public AllParams ShowDialog(IWin32Window parent, AllParams toEdit)
        {
            // Checked before anything is subscribed or stored, so a null argument leaves the
            // form's state unchanged.
            if (toEdit == null)
            {
                throw new ArgumentNullException("AllParams");
            }
            // Subscribe before showing so model changes re-bind the grid. Unsubscribe afterwards,
            // because the form is reused and the old parameters would otherwise keep calling into
            // it.
            toEdit.ModelChanged += new EventHandler(allParams_ModelChanged);
            // Must be set before base.ShowDialog, because the Load handler runs inside that call
            // and Apply reads allParams.
            allParams = toEdit;
            ReselectParams();
            // Edits go straight into toEdit, so Cancel returns null but does not undo them.
            // Callers wanting a discard should pass a copy.
            DialogResult result = base.ShowDialog(parent);
            // A new delegate instance still removes the earlier subscription, since delegates
            // compare equal by target and method.
            toEdit.ModelChanged -= new EventHandler(allParams_ModelChanged);
            // Any result other than OK, including closing the window from its caption, counts as
            // cancelled.
            if (result != DialogResult.OK)
            {
                return null;
            }
            return toEdit;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                // components holds toolTip1, so disposing it releases the tooltips.
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: the button strip is docked at the bottom, and the parameter group is
        /// docked left with the color controls under the grid. The preview fills the rest. Ok and
        /// Cancel close the dialog through their DialogResult values alone, and only Apply has a
        /// click handler.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(TexGenEdit));
            this.panButtons = new Panel();
            this.progressBar1 = new ProgressBar();
            this.btCancel = new Button();
            this.btOk = new Button();
            this.btApply = new Button();
            this.cbColorPreset = new ComboBox();
            this.btAddColor = new Button();
            this.btRemoveColor = new Button();
            this.panMain = new Panel();
            this.pMain = new Panel();
            this.gbPreview = new GroupBox();
            this.imageViewer1 = new VImageViewer();
            this.pDist = new Panel();
            this.gbParameters = new GroupBox();
            this.propEdit = new PropertyEditor();
            this.pColors = new Panel();
            this.lPreset = new Label();
            this.label1 = new Label();
            this.toolTip1 = new ToolTip(this.components);
            this.panButtons.SuspendLayout();
            this.panMain.SuspendLayout();
            this.pMain.SuspendLayout();
            this.gbPreview.SuspendLayout();
            this.gbParameters.SuspendLayout();
            ((ISupportInitialize)(this.propEdit)).BeginInit();
            this.pColors.SuspendLayout();
            this.SuspendLayout();
            // 
            // panButtons
            // 
            this.panButtons.Controls.Add(this.progressBar1);
            this.panButtons.Controls.Add(this.btCancel);
            this.panButtons.Controls.Add(this.btOk);
            this.panButtons.Controls.Add(this.btApply);
            this.panButtons.Dock = DockStyle.Bottom;
            this.panButtons.Location = new Point(0, 531);
            this.panButtons.Name = "panButtons";
            this.panButtons.Size = new Size(621, 40);
            this.panButtons.TabIndex = 1;
            // 
            // progressBar1
            // 
            this.progressBar1.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.progressBar1.Location = new Point(384, 11);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new Size(66, 17);
            this.progressBar1.TabIndex = 3;
            this.progressBar1.Visible = false;
            // 
            // btCancel
            // 
            this.btCancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btCancel.DialogResult = DialogResult.Cancel;
            this.btCancel.Location = new Point(541, 8);
            this.btCancel.Name = "btCancel";
            this.btCancel.Size = new Size(72, 23);
            this.btCancel.TabIndex = 1;
            this.btCancel.Text = "Cancel";
            this.btCancel.UseVisualStyleBackColor = true;
            // 
            // btOk
            // 
            this.btOk.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btOk.DialogResult = DialogResult.OK;
            this.btOk.Location = new Point(461, 8);
            this.btOk.Name = "btOk";
            this.btOk.Size = new Size(72, 23);
            this.btOk.TabIndex = 1;
            this.btOk.Text = "Ok";
            this.btOk.UseVisualStyleBackColor = true;
            // 
            // btApply
            // 
            this.btApply.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btApply.Location = new Point(381, 8);
            this.btApply.Name = "btApply";
            this.btApply.Size = new Size(72, 23);
            this.btApply.TabIndex = 1;
            this.btApply.Text = "Apply";
            this.btApply.UseVisualStyleBackColor = true;
            this.btApply.Click += new EventHandler(this.btApply_Click);
            // 
            // cbColorPreset
            // 
            this.cbColorPreset.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbColorPreset.Location = new Point(143, 35);
            this.cbColorPreset.Name = "cbColorPreset";
            this.cbColorPreset.Size = new Size(126, 21);
            this.cbColorPreset.TabIndex = 2;
            this.toolTip1.SetToolTip(this.cbColorPreset, "Select a ColorMap Preset");
            this.cbColorPreset.SelectedIndexChanged += new EventHandler(this.cbColorPreset_SelectedIndexChanged);
            // 
            // btAddColor
            // 
            this.btAddColor.Location = new Point(143, 8);
            this.btAddColor.Name = "btAddColor";
            this.btAddColor.Size = new Size(60, 23);
            this.btAddColor.TabIndex = 0;
            this.btAddColor.Text = "Add";
            this.toolTip1.SetToolTip(this.btAddColor, "Add a Color to the ColorMap");
            this.btAddColor.UseVisualStyleBackColor = true;
            this.btAddColor.Click += new EventHandler(this.btAddColor_Click);
            // 
            // btRemoveColor
            // 
            this.btRemoveColor.Location = new Point(209, 8);
            this.btRemoveColor.Name = "btRemoveColor";
            this.btRemoveColor.Size = new Size(60, 23);
            this.btRemoveColor.TabIndex = 0;
            this.btRemoveColor.Text = "Remove";
            this.toolTip1.SetToolTip(this.btRemoveColor, "Remove last Color form the ColorMap");
            this.btRemoveColor.UseVisualStyleBackColor = true;
            this.btRemoveColor.Click += new EventHandler(this.btRemoveColor_Click);
            // 
            // panMain
            // 
            this.panMain.Controls.Add(this.pMain);
            this.panMain.Controls.Add(this.panButtons);
            this.panMain.Dock = DockStyle.Fill;
            this.panMain.Location = new Point(0, 0);
            this.panMain.Name = "panMain";
            this.panMain.Size = new Size(621, 571);
            this.panMain.TabIndex = 1;
            // 
            // pMain
            // 
            this.pMain.Controls.Add(this.gbPreview);
            this.pMain.Controls.Add(this.pDist);
            this.pMain.Controls.Add(this.gbParameters);
            this.pMain.Dock = DockStyle.Fill;
            this.pMain.Location = new Point(0, 0);
            this.pMain.Name = "pMain";
            this.pMain.Padding = new Padding(5, 5, 5, 0);
            this.pMain.Size = new Size(621, 531);
            this.pMain.TabIndex = 4;
            // 
            // gbPreview
            // 
            this.gbPreview.Controls.Add(this.imageViewer1);
            this.gbPreview.Dock = DockStyle.Fill;
            this.gbPreview.Location = new Point(292, 5);
            this.gbPreview.Name = "gbPreview";
            this.gbPreview.Padding = new Padding(10, 3, 10, 10);
            this.gbPreview.Size = new Size(324, 526);
            this.gbPreview.TabIndex = 2;
            this.gbPreview.TabStop = false;
            this.gbPreview.Text = "Preview";
            // 
            // imageViewer1
            // 
            this.imageViewer1.BackgroundImage = ((Image)(resources.GetObject("imageViewer1.BackgroundImage")));
            this.imageViewer1.Dock = DockStyle.Fill;
            this.imageViewer1.Location = new Point(10, 16);
            this.imageViewer1.Name = "imageViewer1";
            this.imageViewer1.Seamless = false;
            this.imageViewer1.Size = new Size(304, 500);
            this.imageViewer1.TabIndex = 0;
            this.imageViewer1.Text = "imageViewer1";
            // 
            // pDist
            // 
            this.pDist.Dock = DockStyle.Left;
            this.pDist.Location = new Point(287, 5);
            this.pDist.Name = "pDist";
            this.pDist.Size = new Size(5, 526);
            this.pDist.TabIndex = 4;
            // 
            // gbParameters
            // 
            this.gbParameters.Controls.Add(this.propEdit);
            this.gbParameters.Controls.Add(this.pColors);
            this.gbParameters.Dock = DockStyle.Left;
            this.gbParameters.Location = new Point(5, 5);
            this.gbParameters.Name = "gbParameters";
            this.gbParameters.Padding = new Padding(5, 3, 5, 3);
            this.gbParameters.Size = new Size(282, 526);
            this.gbParameters.TabIndex = 3;
            this.gbParameters.TabStop = false;
            this.gbParameters.Text = "Fractal Noise Parameters";
            // 
            // propEdit
            // 
            this.propEdit.AllowDrop = true;
            this.propEdit.Dock = DockStyle.Fill;
            this.propEdit.FavoredOnly = false;
            this.propEdit.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.propEdit.Location = new Point(5, 16);
            this.propEdit.Name = "propEdit";
            this.propEdit.ScrollArrow = 10;
            this.propEdit.ScrollPadding = 10;
            this.propEdit.ScrollPage = 40;
            this.propEdit.SelectedObject = this.gbPreview;
            this.propEdit.SelectedObjects = new object[] {
                this.gbPreview};
            this.propEdit.Size = new Size(272, 444);
            this.propEdit.TabIndex = 0;
            this.propEdit.Text = "propertyEditor1";
            this.propEdit.WithLabels = false;
            // 
            // pColors
            // 
            this.pColors.Controls.Add(this.cbColorPreset);
            this.pColors.Controls.Add(this.lPreset);
            this.pColors.Controls.Add(this.label1);
            this.pColors.Controls.Add(this.btRemoveColor);
            this.pColors.Controls.Add(this.btAddColor);
            this.pColors.Dock = DockStyle.Bottom;
            this.pColors.Location = new Point(5, 460);
            this.pColors.Name = "pColors";
            this.pColors.Size = new Size(272, 63);
            this.pColors.TabIndex = 4;
            // 
            // lPreset
            // 
            this.lPreset.Location = new Point(91, 34);
            this.lPreset.Name = "lPreset";
            this.lPreset.Size = new Size(53, 21);
            this.lPreset.TabIndex = 3;
            this.lPreset.Text = "Presets";
            this.lPreset.TextAlign = ContentAlignment.MiddleRight;
            // 
            // label1
            // 
            this.label1.Location = new Point(101, 8);
            this.label1.Name = "label1";
            this.label1.Size = new Size(43, 23);
            this.label1.TabIndex = 3;
            this.label1.Text = "Colors";
            this.label1.TextAlign = ContentAlignment.MiddleRight;
            // 
            // TexGenEdit
            // 
            this.AutoScaleBaseSize = new Size(5, 13);
            this.ClientSize = new Size(621, 571);
            this.Controls.Add(this.panMain);
            this.FormBorderStyle = FormBorderStyle.SizableToolWindow;
            this.MinimumSize = new Size(512, 224);
            this.Name = "TexGenEdit";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Texture Generator";
            this.Load += new EventHandler(this.TexGenEdit_Load);
            this.panButtons.ResumeLayout(false);
            this.panMain.ResumeLayout(false);
            this.pMain.ResumeLayout(false);
            this.gbPreview.ResumeLayout(false);
            this.gbParameters.ResumeLayout(false);
            ((ISupportInitialize)(this.propEdit)).EndInit();
            this.pColors.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private void TexGenEdit_Load(object sender, EventArgs e)
        {
            // This guard keeps the presets from being added twice if Load runs again on a reused
            // form.
            if (cbColorPreset.Items.Count == 0)
            {
                // The blank first entry is not a ColorMap, so picking it leaves the colors
                // unchanged. The drop-down height counts it too.
                cbColorPreset.Items.Add("");
                cbColorPreset.Items.AddRange(ColorMap.PreDefined);
                // For example, with five presets the list is allowed six visible rows, so no entry
                // needs scrolling.
                cbColorPreset.MaxDropDownItems = ColorMap.PreDefined.Length + 1;
            }
            // Renders the first preview from the parameters passed in.
            Apply();
        }

        private void SetupPropertyEditor()
        {
            // Binding the grid is the whole setup, so it follows whatever allParams holds at the
            // time.
            ReselectParams();
        }

        private void btAddColor_Click(object sender, EventArgs e)
        {
            SimpleColorMap colorMap = allParams.ColorMap;
            // The change goes straight into the edited parameters, and the preview is not redrawn
            // until Apply runs.
            colorMap.NumColors = colorMap.NumColors + 1;
            ReselectParams();
        }

        private void btRemoveColor_Click(object sender, EventArgs e)
        {
            SimpleColorMap colorMap = allParams.ColorMap;
            // No lower bound is checked here, so any limit on the color count is left to the
            // NumColors setter.
            colorMap.NumColors = colorMap.NumColors - 1;
            ReselectParams();
        }

        private void ReselectParams()
        {
            // Assigning the same object again makes the grid rebuild its rows after the color
            // count or model changes.
            SelectedObject = allParams;
        }

        /// <summary>
        /// Wraps the grid's selection so the rest of the form rebinds through one place.
        /// </summary>
        private object SelectedObject
        {
            get { return propEdit.SelectedObject; }
            set { propEdit.SelectedObject = value; }
        }

        private void allParams_ModelChanged(object sender, EventArgs e)
        {
            // Runs only while ShowDialog holds the subscription, so it keeps the grid in step with
            // model changes made outside the form.
            ReselectParams();
        }

        /// <summary>
        /// Renders the preview image with the current parameters.
        /// </summary>
        private void Apply()
        {
            try
            {
                progressBar1.Value = 0;
                progressBar1.Visible = true;

                NoiseData noise = new NoiseData();
                // A new NoiseData per render, so progress handlers do not pile up.
                noise.ProgressChanged += new EventHandler(n_ProgressChanged);
                noise.AllParams = allParams;

                IColorInterpolator interpolator;
                // Any interpolation value not listed falls back to linear.
                switch (allParams.ColorMap.Interpolation)
                {
                    case ColorInterpolation.SmoothStep:
                        interpolator = new SmoothstepColorInterpolator();
                        break;
                    case ColorInterpolation.Constant:
                        interpolator = new ConstantColorInterpolator();
                        break;
                    default:
                        interpolator = new LinearColorInterpolator();
                        break;
                }

                ImageCreator creator = new ImageCreator();
                // The viewer's current image is passed in and the returned image replaces it. The
                // color map is converted from the editable form to the one the creator uses.
                imageViewer1.Image = creator.CreateImage(imageViewer1.Image, noise, allParams.ColorMap.GetColorMap(), interpolator);
                imageViewer1.Seamless = allParams.Seamless;
                // Forces a repaint, so the new image and seamless setting appear at once.
                imageViewer1.Invalidate();
            }
            catch (Exception ex)
            {
                // A failed render only shows its message, and the dialog stays open.
                MessageBox.Show(ex.Message);
            }
            // Outside the try, so the bar is hidden after failures as well.
            progressBar1.Visible = false;
        }

        private void btApply_Click(object sender, EventArgs e)
        {
            // Only renders; Ok closes the dialog without rendering again.
            Apply();
        }

        private void cbColorPreset_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The blank entry is a string, so the cast yields null. The grid is still rebuilt,
            // which costs nothing but keeps one path for both cases.
            ColorMap preset = cbColorPreset.SelectedItem as ColorMap;
            if (preset != null)
            {
                allParams.ColorMap.FromColorMap(preset);
            }
            ReselectParams();
        }

        private void n_ProgressChanged(object sender, EventArgs e)
        {
            // Progress is treated as a 0–1 fraction scaled to the bar's default 0–100 range. For
            // example, 0.42 shows 42.
            progressBar1.Value = (int)(((NoiseData)sender).Progress * 100f);
        }
    }
}
