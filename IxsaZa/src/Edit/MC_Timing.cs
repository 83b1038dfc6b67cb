/*
 * Edits the timing section: a drop-down for the time code counting and a check box for the shared
 * cluster clock, filled by UpdateAll and stored by Store.
 */
using System.ComponentModel;
using System.Windows.Forms;

using Zalrafen.DeviceIO;
using Zalrafen.Kernel.Sys;

namespace IxsaZa.Edit
{
    /// <summary>
    /// Configure the Machine Timing
    /// </summary>
    [Description("Configure the time code and clock of this machine")]
    public class MC_Timing : MC_Page<MachineConfig.CFG_Timing>
    {
        private ComboBox cbTimeCode;
        private CheckBox cbClusterClock;

        public MC_Timing()
        {
            AddGroup("Time Code");
            // in the order of VTimeCodeType's values
            cbTimeCode = AddChoice("Time Code", new string[] { "30 fps", "29.97 fps drop frame", "25 fps" }, "time code counting of this machine");
            AddGroup("Clock");
            cbClusterClock = AddCheck("Cluster Clock", "enable the clock shared by the machines of a cluster");
        }

        protected override void UpdateAll()
        {
            // For example, a TimeCodeType of 2 selects "25 fps". A value of 3 or more has no
            // entry, so the first entry shows, and unless the user changes it, Store then writes 0
            // back.
            cbTimeCode.SelectedIndex = (int)cfg.TimeCodeType < cbTimeCode.Items.Count ? (int)cfg.TimeCodeType : 0;
            cbClusterClock.Checked = cfg.EnableClusterClock;
        }

        protected override void Store()
        {
            cfg.TimeCodeType = (VTimeCodeType)cbTimeCode.SelectedIndex;
            cfg.EnableClusterClock = cbClusterClock.Checked;
        }
    }
}
