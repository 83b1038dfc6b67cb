/*
 * Edits the logo section as one settings page: a show switch, a corner list, and whole-number
 * boxes for the style and the horizontal and vertical margins. Activate keeps the CFG_Logo object
 * and fills the controls, Deactivate writes them back into that object and returns it, and Reset
 * restores defaults and fills the controls again. The number boxes are built with
 * CP_Gestures.AddNumber and loaded through CP_Gestures.InRange.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Zalrafen.Kernel;
using static Zalrafen.Kernel.Sys.ProjectConfig;

namespace Zalrafen.Designer
{
    /// <summary>
    /// Config page for the logo (CFG_Logo) that the render setup's branding draws over the output: shown or
    /// not, its corner, its style (0-4 dark, 5-9 light) and its margins.
    /// </summary>
    [Description("The logo drawn over the project's output: its corner, style and margins")]
    public class CP_Logo : UserControl, IConfigEditor
    {
        private CheckBox cbShow;
        private ComboBox cbPosition;
        private NumericUpDown nudStyle;
        private NumericUpDown nudMarginH;
        private NumericUpDown nudMarginV;
        private CFG_Logo logo;

        public CP_Logo()
        {
            this.cbShow = new CheckBox { Location = new Point(8, 8), Size = new Size(256, 24), Name = "cbShow", Text = "Show the logo" };
            this.Controls.Add(new Label { Location = new Point(8, 44), Size = new Size(120, 21), Text = "Position", TextAlign = ContentAlignment.MiddleLeft });
            this.cbPosition = new ComboBox { Location = new Point(136, 44), Size = new Size(128, 21), Name = "cbPosition", DropDownStyle = ComboBoxStyle.DropDownList };
            // In the order of CFG_Logo.Position's values: TL, TR, BR, BL.
            this.cbPosition.Items.AddRange(new object[] { "Top left", "Top right", "Bottom right", "Bottom left" });
            this.Controls.AddRange(new Control[] { this.cbShow, this.cbPosition });
            // With zero decimals these boxes step by 1. The style box runs from 0 to 9 and each
            // margin from 0 to 4096.
            this.nudStyle = CP_Gestures.AddNumber(this, "Style (0-4 dark, 5-9 light)", 72, 9, 0);
            this.nudMarginH = CP_Gestures.AddNumber(this, "Horizontal margin (pixels)", 100, 4096, 0);
            this.nudMarginV = CP_Gestures.AddNumber(this, "Vertical margin (pixels)", 128, 4096, 0);
            this.Name = "CP_Logo";
            this.Size = new Size(272, 248);
        }

        public void Activate(object data)
        {
            if (!(data is CFG_Logo))
                throw new ArgumentException("No Config Data");
            logo = (CFG_Logo)data;
            UpdateAll();
        }

        public void Reset()
        {
            // Before any Activate there is no section to reset.
            if (logo != null)
            {
                logo.Reset();
                UpdateAll();
            }
        }

        public object Deactivate()
        {
            logo.Show = cbShow.Checked;
            // The corner is the list index cast to the enum, which depends on the list order
            // matching the enum's values.
            logo.LogoPosition = (CFG_Logo.Position)cbPosition.SelectedIndex;
            // These boxes have no decimal places, so the int cast loses nothing.
            logo.Style = (int)nudStyle.Value;
            logo.MarginH = (int)nudMarginH.Value;
            logo.MarginV = (int)nudMarginV.Value;
            return logo;
        }

        private void UpdateAll()
        {
            cbShow.Checked = logo.Show;
            // This is the reverse mapping: the enum's number picks the list row.
            cbPosition.SelectedIndex = (int)logo.LogoPosition;
            // A stored value outside a box's range is clamped, so a style of 12 shows as 9, and
            // Deactivate then writes back the clamped value.
            nudStyle.Value = CP_Gestures.InRange(nudStyle, logo.Style);
            nudMarginH.Value = CP_Gestures.InRange(nudMarginH, logo.MarginH);
            nudMarginV.Value = CP_Gestures.InRange(nudMarginV, logo.MarginV);
        }
    }
}
