using System.Windows.Forms;
using Zalrafen.Kernel;

namespace Zalrafen.Designer
{
    /// <summary>
    /// The cases in which a scene is signed or locked (SignSceneWhen), as a checked list: all four, or only the two
    /// exports in which the Designer may ask first (SignSceneWhen._AskAllowed). CP_ProjectLicense and CP_SystemLock.
    /// </summary>
    internal class SignSceneList : CheckedListBox
    {
        static readonly SignSceneWhen[] Flags = { SignSceneWhen.Saved, SignSceneWhen.StoredInRepository, SignSceneWhen.ExportedToVPR, SignSceneWhen.ExportedToVZA };
        static readonly string[] Names = { "Saved", "Stored in a repository", "Exported to a presentation (.vpr)", "Exported to an archive (.vza)" };
        readonly int first;

        public SignSceneList(bool askAllowedOnly)
        {
            this.first = askAllowedOnly ? 2 : 0;
            for (int i = this.first; i < Flags.Length; i++)
                this.Items.Add(Names[i]);
            this.CheckOnClick = true;
        }

        public SignSceneWhen Value
        {
            get
            {
                SignSceneWhen value = SignSceneWhen.None;
                foreach (int i in this.CheckedIndices)
                    value |= Flags[this.first + i];
                return value;
            }
            set
            {
                for (int i = this.first; i < Flags.Length; i++)
                    this.SetItemChecked(i - this.first, (value & Flags[i]) != 0);
            }
        }
    }
}
