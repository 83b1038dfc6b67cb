/*
 * A group box that accepts a transparent BackColor, so its parent's background shows through.
 */
using System.Windows.Forms;

namespace Zalrafen.Designer
{
    class TransparentGroupBox : GroupBox
    {
        public TransparentGroupBox()
            : base()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            // Clearing Opaque keeps background painting on, which the simulated transparency
            // needs.
            SetStyle(ControlStyles.Opaque, false);
        }
    }
}
