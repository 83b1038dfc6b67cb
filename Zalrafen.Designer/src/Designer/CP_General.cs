/*
 * Edits the General configuration section as one settings page: the update check at start and the
 * renderer statistics mode. Activate keeps the CFG_General object and shows its values, Deactivate
 * copies the controls back into the same object and returns it, and Reset restores the object's
 * defaults and shows them again. The statistics list holds the StatisticsDisplayMode values
 * themselves, not their text, so a selection converts straight back to the enum.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Tools;
using Zalrafen.Designer.Shared;

namespace Zalrafen.Designer
{
    /// <summary>
    /// Config page for the General settings (CFG_General): the update check at start and the
    /// renderer's statistics display.
    /// </summary>
    [Description("General settings of the Designer")]
    public class CP_General : UserControl, IConfigEditor
    {
        private CheckBox cbAutoUpdate;
        private Label lStatistics;
        private ComboBox cbStatistics;
        private CFG_General general;

        public CP_General()
        {
            this.cbAutoUpdate = new CheckBox { Location = new Point(8, 8), Size = new Size(256, 24), Name = "cbAutoUpdate", Text = "Check for updates at start" };
            this.lStatistics = new Label { Location = new Point(8, 44), Size = new Size(256, 16), Text = "Renderer statistics" };
            // DropDownList keeps the choice to the four listed modes and allows no free text.
            this.cbStatistics = new ComboBox { Location = new Point(8, 62), Size = new Size(256, 21), Name = "cbStatistics", DropDownStyle = ComboBoxStyle.DropDownList };
            this.cbStatistics.Items.AddRange(new object[] { StatisticsDisplayMode.FullPerFrameUpdate, StatisticsDisplayMode.FullPerSecondUpdate, StatisticsDisplayMode.MinimalPerSecondUdate, StatisticsDisplayMode.Off });
            this.Controls.AddRange(new Control[] { this.cbAutoUpdate, this.lStatistics, this.cbStatistics });
            this.Name = "CP_General";
            this.Size = new Size(272, 248);
        }

        public void Activate(object data)
        {
            if (!(data is CFG_General))
                throw new ArgumentException("No Config Data");
            general = (CFG_General)data;
            UpdateAll();
        }

        public void Reset()
        {
            // Before any Activate there is no section to reset.
            if (general != null)
            {
                general.Reset();
                UpdateAll();
            }
        }

        public object Deactivate()
        {
            general.AutoUpdate = cbAutoUpdate.Checked;
            // The selected item is the enum value added in the constructor, so a cast is enough.
            general.PerfStatsDisplayMode = (StatisticsDisplayMode)cbStatistics.SelectedItem;
            return general;
        }

        private void UpdateAll()
        {
            cbAutoUpdate.Checked = general.AutoUpdate;
            // Boxed enum values compare by value, so the listed item for the same mode is
            // selected.
            cbStatistics.SelectedItem = general.PerfStatsDisplayMode;
        }
    }
}
