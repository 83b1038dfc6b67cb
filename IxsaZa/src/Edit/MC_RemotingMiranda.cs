/*
 * Edits the Miranda/Vertigo control section: whether it accepts control and on which TCP port,
 * shown by UpdateAll and written back by Store.
 */
using System.ComponentModel;
using System.Windows.Forms;

using Zalrafen.Kernel.Sys;

namespace IxsaZa.Edit
{
    /// <summary>
    /// Configure the Miranda/Vertigo Remoting
    /// </summary>
    [Description("Configure the Miranda/Vertigo remote control of this machine")]
    public class MC_RemotingMiranda : MC_Page<MachineConfig.CFG_RemotingMiranda>
    {
        private CheckBox cbEnabled;
        private NumericUpDown numPort;

        public MC_RemotingMiranda()
        {
            AddGroup("Miranda/Vertigo");
            cbEnabled = AddCheck("Enabled", "accept Miranda/Vertigo control");
            numPort = AddNumber("TCP Port", 1, 65535, "TCP port of the Miranda/Vertigo control");
        }

        protected override void UpdateAll()
        {
            cbEnabled.Checked = cfg.Enabled;
            numPort.Value = cfg.Port;
        }

        protected override void Store()
        {
            cfg.Enabled = cbEnabled.Checked;
            // Because the spinner's minimum is 1, this page never stores port 0.
            cfg.Port = (int)numPort.Value;
        }
    }
}
