/*
 * Edits the text remote control section: listening flag, TCP port, indexing mode, both separators
 * and the encoding name. UpdateAll shows the separators through Escape, and Store turns the typed
 * text back with Regex.Unescape, so control characters survive a one-line text box.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using Zalrafen.Kernel.Sys;

namespace IxsaZa.Edit
{
    /// <summary>
    /// Configure the CLI / Text Remoting
    /// </summary>
    [Description("Configure the command line (text) remote control of this machine")]
    public class MC_RemotingCli : MC_Page<MachineConfig.CFG_RemotingCli>
    {
        private CheckBox cbEnabled;
        private NumericUpDown numPort;
        private ComboBox cbIndexing;
        private TextBox tbCmdSep;
        private TextBox tbLineSep;
        private TextBox tbEncoding;

        public MC_RemotingCli()
        {
            AddGroup("CLI / Text");
            cbEnabled = AddCheck("Enabled", "accept text commands");
            numPort = AddNumber("TCP Port", 1, 65535, "TCP port of the text commands");
            cbIndexing = AddChoice("Indexing", Enum.GetNames(typeof(MachineConfig.CFG_RemotingCli.IndexingMode)), "indexing of the commands");
            AddGroup("Text");
            tbCmdSep = AddText("Command Separator", "ends a command (\\r, \\n and \\t stand for CR, LF and tab)");
            tbLineSep = AddText("Line Separator", "ends a line of a reply (\\r, \\n and \\t stand for CR, LF and tab)");
            tbEncoding = AddText("Encoding", "text encoding, e.g. utf-8");
        }

        // The separators are control characters: the text boxes show them escaped.
        static string Escape(string s)
        {
            // Backslashes are doubled first, because doubling them later would also double the
            // backslashes just inserted for \r, \n and \t. For example, CR LF shows as \r\n and a
            // literal backslash as \\, and Regex.Unescape reads both back unchanged.
            return (s ?? "").Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
        }

        protected override void UpdateAll()
        {
            cbEnabled.Checked = cfg.Enabled;
            numPort.Value = cfg.Port;
            // The choices come from Enum.GetNames in value order, so an index equals the enum
            // value when the values run 0, 1, 2 and so on. A value past the list falls back to the
            // first choice.
            cbIndexing.SelectedIndex = (int)cfg.Indexing < cbIndexing.Items.Count ? (int)cfg.Indexing : 0;
            tbCmdSep.Text = Escape(cfg.CmdSep);
            tbLineSep.Text = Escape(cfg.LineSep);
            tbEncoding.Text = cfg.Encoding;
        }

        protected override void Store()
        {
            cfg.Enabled = cbEnabled.Checked;
            cfg.Port = (int)numPort.Value;
            cfg.Indexing = (MachineConfig.CFG_RemotingCli.IndexingMode)cbIndexing.SelectedIndex;
            // Regex.Unescape also accepts other regex escapes, such as \x0A, so typed text is not
            // limited to the three shown forms.
            cfg.CmdSep = Regex.Unescape(tbCmdSep.Text);
            cfg.LineSep = Regex.Unescape(tbLineSep.Text);
            cfg.Encoding = tbEncoding.Text;
        }
    }
}
