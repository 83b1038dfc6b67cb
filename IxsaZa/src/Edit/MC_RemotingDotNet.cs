/*
 * Edits the .Net remoting section with one group: an enabled flag and a TCP port. UpdateAll copies
 * them in when ConfigForm activates the page, and Store writes them back when it leaves.
 */
using System.ComponentModel;
using System.Windows.Forms;

using Zalrafen.Kernel.Sys;

namespace IxsaZa.Edit
{
    /// <summary>
    /// Configure the .Net Remoting
    /// </summary>
    [Description("Configure the .Net remoting service of this machine")]
    public class MC_RemotingDotNet : MC_Page<MachineConfig.CFG_RemotingDotNet>
    {
        private CheckBox cbEnabled;
        private NumericUpDown numPort;

        public MC_RemotingDotNet()
        {
            AddGroup(".Net Remoting");
            cbEnabled = AddCheck("Enabled", "accept .Net remoting clients");
            numPort = AddNumber("TCP Port", 1, 65535, "TCP port of the .Net remoting service");
        }

        protected override void UpdateAll()
        {
            cbEnabled.Checked = cfg.Enabled;
            // A port of 0 or above 65535 lies outside the spinner's range and makes the Value
            // setter throw.
            numPort.Value = cfg.Port;
        }

        protected override void Store()
        {
            cfg.Enabled = cbEnabled.Checked;
            cfg.Port = (int)numPort.Value;
        }
    }
}
