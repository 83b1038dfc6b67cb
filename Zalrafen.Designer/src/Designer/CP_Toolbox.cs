/*
 * Edits a toolbox config object held by the page: Activate stores the given CFG_Toolbox and copies
 * its fast-toolbox mode and two flags into radio buttons and check boxes, and Deactivate writes
 * the controls back into that same object and returns it. Reset restores the object's own defaults
 * and refreshes the controls. Activate must run before Deactivate, since Deactivate uses the
 * stored object without a null check. The advanced group box is hidden, but its check boxes are
 * still loaded and saved.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Zalrafen.Kernel;
using Zalrafen.Designer.Shared;

namespace Zalrafen.Designer
{
    /// <summary>
    /// Config page for the Toolbox settings.
    /// </summary>
    [Description("General setting for the Toolbox, the source of all Zalrafen Nodes")]
    public class CP_Toolbox : UserControl, IConfigEditor
    {
        private IContainer components;
        private RadioButton rbFastToolboxDisabled;
        private RadioButton rbFastToolboxAlphabetical;
        private RadioButton rbFastToolboxCategorized;
        private GroupBox gbFastToolbox;
        private GroupBox gbAdvanced;
        private CheckBox cbShowAdvanced;
        private CheckBox cbComplexTexture;
        private ToolTip toolTip1;
        /// <summary>
        /// Null until the first Activate; afterwards edited in place by Deactivate and Reset.
        /// </summary>
        private CFG_Toolbox toolbox;

        public CP_Toolbox()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(CP_Toolbox));
            this.rbFastToolboxDisabled = new RadioButton();
            this.rbFastToolboxAlphabetical = new RadioButton();
            this.rbFastToolboxCategorized = new RadioButton();
            this.gbFastToolbox = new GroupBox();
            this.gbAdvanced = new GroupBox();
            this.cbShowAdvanced = new CheckBox();
            this.cbComplexTexture = new CheckBox();
            this.toolTip1 = new ToolTip(this.components);
            this.gbFastToolbox.SuspendLayout();
            this.gbAdvanced.SuspendLayout();
            this.SuspendLayout();
            // 
            // rbFastToolboxDisabled
            // 
            this.rbFastToolboxDisabled.Location = new Point(24, 24);
            this.rbFastToolboxDisabled.Name = "rbFastToolboxDisabled";
            this.rbFastToolboxDisabled.Size = new Size(104, 16);
            this.rbFastToolboxDisabled.TabIndex = 4;
            this.rbFastToolboxDisabled.Text = "Disabled";
            this.toolTip1.SetToolTip(this.rbFastToolboxDisabled, "disable the Fast-Toolbox");
            // 
            // rbFastToolboxAlphabetical
            // 
            this.rbFastToolboxAlphabetical.Location = new Point(24, 40);
            this.rbFastToolboxAlphabetical.Name = "rbFastToolboxAlphabetical";
            this.rbFastToolboxAlphabetical.Size = new Size(104, 16);
            this.rbFastToolboxAlphabetical.TabIndex = 4;
            this.rbFastToolboxAlphabetical.Text = "Alphabetical";
            this.toolTip1.SetToolTip(this.rbFastToolboxAlphabetical, "the alphabetical Fast-Toolbox requires the knowledge of the names of the node.\r\nThe user has to type some of the characters of the requested node's name to find it.");
            // 
            // rbFastToolboxCategorized
            // 
            this.rbFastToolboxCategorized.Location = new Point(24, 56);
            this.rbFastToolboxCategorized.Name = "rbFastToolboxCategorized";
            this.rbFastToolboxCategorized.Size = new Size(104, 16);
            this.rbFastToolboxCategorized.TabIndex = 4;
            this.rbFastToolboxCategorized.Text = "Categorized";
            this.toolTip1.SetToolTip(this.rbFastToolboxCategorized, resources.GetString("rbFastToolboxCategorized.ToolTip"));
            // 
            // gbFastToolbox
            // 
            this.gbFastToolbox.Controls.Add(this.rbFastToolboxDisabled);
            this.gbFastToolbox.Controls.Add(this.rbFastToolboxAlphabetical);
            this.gbFastToolbox.Controls.Add(this.rbFastToolboxCategorized);
            this.gbFastToolbox.FlatStyle = FlatStyle.System;
            this.gbFastToolbox.Location = new Point(8, 8);
            this.gbFastToolbox.Name = "gbFastToolbox";
            this.gbFastToolbox.Size = new Size(256, 80);
            this.gbFastToolbox.TabIndex = 7;
            this.gbFastToolbox.TabStop = false;
            this.gbFastToolbox.Text = "Fast Toolbox (Space-Key)";
            // 
            // gbAdvanced
            // 
            this.gbAdvanced.BackColor = Color.Maroon;
            this.gbAdvanced.Controls.Add(this.cbShowAdvanced);
            this.gbAdvanced.Controls.Add(this.cbComplexTexture);
            this.gbAdvanced.FlatStyle = FlatStyle.System;
            this.gbAdvanced.Location = new Point(8, 96);
            this.gbAdvanced.Name = "gbAdvanced";
            this.gbAdvanced.Size = new Size(256, 80);
            this.gbAdvanced.TabIndex = 8;
            this.gbAdvanced.TabStop = false;
            this.gbAdvanced.Text = "Advanced (disabled)";
            this.gbAdvanced.Visible = false;
            // 
            // cbShowAdvanced
            // 
            this.cbShowAdvanced.Location = new Point(24, 24);
            this.cbShowAdvanced.Name = "cbShowAdvanced";
            this.cbShowAdvanced.Size = new Size(144, 24);
            this.cbShowAdvanced.TabIndex = 0;
            this.cbShowAdvanced.Text = "Show advanced items.";
            // 
            // cbComplexTexture
            // 
            this.cbComplexTexture.Location = new Point(24, 48);
            this.cbComplexTexture.Name = "cbComplexTexture";
            this.cbComplexTexture.Size = new Size(144, 24);
            this.cbComplexTexture.TabIndex = 0;
            this.cbComplexTexture.Text = "Complex Texture Node";
            // 
            // CP_Toolbox
            // 
            this.Controls.Add(this.gbAdvanced);
            this.Controls.Add(this.gbFastToolbox);
            this.Name = "CP_Toolbox";
            this.Size = new Size(272, 248);
            this.gbFastToolbox.ResumeLayout(false);
            this.gbAdvanced.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        public void Activate(object data)
        {
            // Null or any other type is rejected before the field changes, so the previously
            // stored object stays in place.
            if (!(data is CFG_Toolbox))
            {
                throw new ArgumentException("No Config Data");
            }
            toolbox = (CFG_Toolbox)data;
            UpdateAll();
        }

        public void Reset()
        {
            // Before any Activate there is no object, so Reset does nothing.
            if (toolbox != null)
            {
                toolbox.Reset();
                UpdateAll();
            }
        }

        public object Deactivate()
        {
            // When neither Alphabetical nor Categorized is checked, the else branch stores
            // Disabled.
            if (rbFastToolboxAlphabetical.Checked)
            {
                toolbox.FastToolboxMode = FastToolboxMode.Alphabetical;
            }
            else if (rbFastToolboxCategorized.Checked)
            {
                toolbox.FastToolboxMode = FastToolboxMode.Categorized;
            }
            else
            {
                toolbox.FastToolboxMode = FastToolboxMode.Disabled;
            }
            toolbox.ShowAdvancedItems = cbShowAdvanced.Checked;
            toolbox.ComplexTexture = cbComplexTexture.Checked;
            // Returns the object passed to Activate, changed in place rather than copied.
            return toolbox;
        }

        private void UpdateAll()
        {
            UpdateFastToolbox();
            UpdateAdvanced();
        }

        private void UpdateFastToolbox()
        {
            // A mode outside these three values leaves no button checked, so a following
            // Deactivate would store Disabled.
            rbFastToolboxDisabled.Checked = toolbox.FastToolboxMode == FastToolboxMode.Disabled;
            rbFastToolboxAlphabetical.Checked = toolbox.FastToolboxMode == FastToolboxMode.Alphabetical;
            rbFastToolboxCategorized.Checked = toolbox.FastToolboxMode == FastToolboxMode.Categorized;
        }

        private void UpdateAdvanced()
        {
            cbShowAdvanced.Checked = toolbox.ShowAdvancedItems;
            cbComplexTexture.Checked = toolbox.ComplexTexture;
        }
    }
}
