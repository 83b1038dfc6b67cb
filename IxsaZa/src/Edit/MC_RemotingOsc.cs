/*
 * Edits the OSC section in two groups: receiving (flag, UDP port, multicast group) and sending
 * (flag, UDP port, target address). UpdateAll and Store copy the same six values, in the same
 * order, between the controls and the section.
 */
using System.ComponentModel;
using System.Windows.Forms;

using Zalrafen.Kernel.Sys;

namespace IxsaZa.Edit
{
    /// <summary>
    /// Configure the OSC Remoting
    /// </summary>
    [Description("Configure the OSC remote control of this machine")]
    public class MC_RemotingOsc : MC_Page<MachineConfig.CFG_RemotingOsc>
    {
        private CheckBox cbEnabled;
        private NumericUpDown numPort;
        private TextBox tbMulticast;
        private CheckBox cbSendEnabled;
        private NumericUpDown numSendPort;
        private TextBox tbSendAddress;

        public MC_RemotingOsc()
        {
            AddGroup("Receive");
            cbEnabled = AddCheck("Enabled", "receive OSC messages");
            numPort = AddNumber("UDP Port", 1, 65535, "UDP port OSC messages are received on");
            // Both addresses are kept as typed text, and this page checks the form of neither
            // before storing it.
            tbMulticast = AddText("Multicast Address", "multicast group OSC messages are received from");
            AddGroup("Send");
            cbSendEnabled = AddCheck("Enabled", "send OSC messages");
            numSendPort = AddNumber("UDP Port", 1, 65535, "UDP port OSC messages are sent to");
            tbSendAddress = AddText("Address", "address OSC messages are sent to");
        }

        protected override void UpdateAll()
        {
            cbEnabled.Checked = cfg.Enabled;
            // Both ports must lie within 1 to 65535 before UpdateAll runs, since NumericUpDown
            // throws on values outside its range.
            numPort.Value = cfg.Port;
            tbMulticast.Text = cfg.Multicast;
            cbSendEnabled.Checked = cfg.SendEnabled;
            numSendPort.Value = cfg.SendPort;
            tbSendAddress.Text = cfg.SendAddress;
        }

        protected override void Store()
        {
            cfg.Enabled = cbEnabled.Checked;
            cfg.Port = (int)numPort.Value;
            cfg.Multicast = tbMulticast.Text;
            cfg.SendEnabled = cbSendEnabled.Checked;
            cfg.SendPort = (int)numSendPort.Value;
            cfg.SendAddress = tbSendAddress.Text;
        }
    }
}
