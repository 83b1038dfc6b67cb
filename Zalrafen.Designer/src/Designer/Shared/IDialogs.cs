/*
 * Public contract that edits any data object under a caption and returns a DialogResult.
 */
using System.Windows.Forms;

namespace Zalrafen.Designer.Shared
{
  public interface IDialogs
  {
    DialogResult EditDataViaPropertyEditor(string caption, object data);
  }
}
