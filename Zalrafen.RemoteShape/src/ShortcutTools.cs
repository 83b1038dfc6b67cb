/*
 * Lets a toolbar act on key presses: it clicks the first item whose Tag is a Keys value equal to
 * the pressed key, searching nested drop-down menus depth-first.
 */
using System.Windows.Forms;

namespace Zalrafen.RemoteShape
{
  class ShortcutTools : ToolStrip
  {
    public ShortcutTools()
    {
    }
    public bool CustomProcessCmdKey(ref Message m, Keys keyData)
    {
      return CustomProcessCmdKey(ref m, keyData, this.Items);
    }

    private bool CustomProcessCmdKey(ref Message m, Keys keyData, ToolStripItemCollection coll)
    {
      foreach(ToolStripItem item in coll)
      {
        // The key and its modifiers must all match, so Ctrl+S does not fire an item tagged S.
        if(item.Tag is Keys && (((Keys)item.Tag) == keyData))
        {
          item.PerformClick();
          return true;
        }
        else if(item is ToolStripDropDownItem)
        {
          // A match inside a submenu ends the search at once.
          if(CustomProcessCmdKey(ref m, keyData, ((ToolStripDropDownItem)item).DropDown.Items))
          {
            return true;
          }
        }
      }
      return false;
    }
  }
}
