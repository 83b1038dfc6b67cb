/*
 * Private static entry point that hands the command-line arguments and splash form to
 * Mainform.Launch.
 */
using System.Windows.Forms;
namespace Zalrafen.Designer
{
    public class InternalLaunch
    {
        static private void _Main(string[] args, System.Windows.Forms.Form splash)
        {
            Zalrafen.Designer.Mainform.Launch( args, splash);
        }
    }
}
