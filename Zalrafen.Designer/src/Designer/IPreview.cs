/*
 * Internal contract for clearing a preview or showing a given Control in it.
 */
using System.Windows.Forms;

namespace Zalrafen.Designer
{
  internal interface IPreview
  {
    void Clear();

    void SetControl(Control control);
  }
}
