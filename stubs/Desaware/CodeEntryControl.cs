// Stand-in for Desaware.MachineLicense's CodeEntryControl: the licence-code entry box, six text
// boxes for a code such as AAAAA-BBBBB-CCCCC-DDDDD-EEEEE-X. It judges no code valid.
using System;
using System.Windows.Forms;

namespace Desaware.MachineLicense
{
    public class CodeEntryEventArgs : EventArgs
    {
        public CodeEntryEventArgs(bool cancelled, bool isValid)
        {
            IsValid = isValid;
        }

        public bool IsValid { get; private set; }
    }

    public class CodeEntryControl : UserControl
    {
        public delegate void LicenseCodeEnteredEventHandler(object Sender, CodeEntryEventArgs e);

        public event LicenseCodeEnteredEventHandler LicenseCodeEntered;

        /// <summary>
        /// Controls[5] holds the first group and Controls[0] the single last character, as the
        /// callers' paste code fills them.
        /// </summary>
        readonly TextBox[] groups = new TextBox[6];

        public CodeEntryControl()
        {
            for (int i = 0; i < groups.Length; i++)
            {
                TextBox tb = new TextBox();
                tb.MaxLength = i == 0 ? 1 : 5;
                tb.Dock = DockStyle.Left;
                tb.Width = i == 0 ? 23 : 60;
                tb.CharacterCasing = CharacterCasing.Upper;
                tb.TextChanged += new EventHandler(Group_TextChanged);
                groups[i] = tb;
            }
            // Docked left, the control with the highest index sits leftmost.
            for (int i = 0; i < groups.Length; i++)
                Controls.Add(groups[i]);
        }

        /// <summary>The licence the code is entered for.</summary>
        public ClientLicense License { get; set; }

        /// <summary>The groups joined with '-'; empty when nothing is entered.</summary>
        public string InstallCode
        {
            get
            {
                string[] parts = new string[Controls.Count];
                bool any = false;
                for (int i = 0; i < parts.Length; i++)
                {
                    parts[i] = Controls[parts.Length - 1 - i].Text.Trim();
                    any |= parts[i] != "";
                }
                return any ? string.Join("-", parts) : "";
            }
        }

        public void ClearText()
        {
            foreach (Control c in Controls)
                c.Text = "";
        }

        void Group_TextChanged(object sender, EventArgs e)
        {
            if (LicenseCodeEntered != null)
                LicenseCodeEntered(this, new CodeEntryEventArgs(false, false));
        }
    }
}
