/*
 * Sets a tool strip item's text and tooltip from Description.Get for the value; a null value shows
 * NULL with no tooltip.
 */
using System.Collections.Concurrent;

namespace Zalrafen.Kernel.Tools
{
    public static class DescriptionExtensions
    {
        public static void ApplyDescription(this System.Windows.Forms.ToolStripItem item, object value)
        {
            var desc = Description.Get(value);
            item.Text = desc.DisplayName;
            item.ToolTipText = desc.Tooltip;
        }
    }
}
