/*
 * Edits the general section of the machine config. The constructor lays out the Machine and
 * Announcement groups, UpdateAll copies the section's name, IDs and announcement flag into the
 * controls, and Store copies them back when the page is left.
 */
using System.ComponentModel;
using System.Windows.Forms;

using Zalrafen.Kernel.Sys;

namespace IxsaZa.Edit
{
    /// <summary>
    /// Configure the Machine Name and ID
    /// </summary>
    [Description("Configure the name and ID of this machine")]
    public class MC_MachineId : MC_Page<MachineConfig.CFG_General>
    {
        private TextBox tbName;
        private NumericUpDown numID;
        private NumericUpDown numGroupID;
        private CheckBox cbSendOSC;

        public MC_MachineId()
        {
            AddGroup("Machine");
            tbName = AddText("Name", "name of this machine");
            numID = AddNumber("ID", 0, 99999, "ID of this machine");
            numGroupID = AddNumber("Group ID", 0, 99999, "ID of the group of machines this one belongs to");
            AddGroup("Announcement");
            cbSendOSC = AddCheck("Announce Machine by OSC", string.Format("announce this machine on {0}:{1}",
                MachineConfig.CFG_General.OscMulticastAddress, MachineConfig.CFG_General.OscMulticastPort));
        }

        protected override void UpdateAll()
        {
            tbName.Text = cfg.Name;
            // NumericUpDown throws when it is given a value outside its range, so an ID or group
            // ID beyond 0 to 99999 stops UpdateAll here.
            numID.Value = cfg.ID;
            numGroupID.Value = cfg.GroupID;
            cbSendOSC.Checked = cfg.SendOSC;
        }

        protected override void Store()
        {
            cfg.Name = tbName.Text;
            cfg.ID = (int)numID.Value;
            cfg.GroupID = (int)numGroupID.Value;
            cfg.SendOSC = cbSendOSC.Checked;
        }
    }
}
