using System.Windows.Forms;

using Zalrafen.Config;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;

namespace IxsaZa.Edit
{
    /// <summary>
    /// Editors the Designer opens by name (Tools > Machine Config).
    /// </summary>
    public static class Launch
    {
        /// <summary>
        /// Edits the machine config in the "Machine Configuration" dialog. On OK the edited config
        /// becomes MachineConfig.CONFIG and is saved; true when it was saved.
        /// </summary>
        public static bool EditMachineConfig(IWin32Window owner)
        {
            IConfiguration modified;
            if (ConfigForm.EditConfig(owner, MachineConfig.CONFIG, out modified, owner) != DialogResult.OK || modified == null)
                return false;
            MachineConfig.CONFIG = (MachineConfig)modified;
            return MachineConfig.SaveCONFIG();
        }
    }
}
