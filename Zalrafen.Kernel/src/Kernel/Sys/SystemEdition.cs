/*
 * Product editions as integers that rise from Express (10) through Touch (15) and Professional
 * (20) to Broadcast (30). Each display name shows its number in parentheses.
 */
using Microsoft.Win32;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Kernel.Sys
{
    public enum SystemEdition : int
    {
        [DisplayName("Express (10)")]
        Express = 10,
        [DisplayName("Touch (15)")]
        Touch = 15,
        [DisplayName("Professional (20)")]
        Professional = 20,
        [DisplayName("Broadcast (30)")]
        Broadcast = 30,
    }
}
