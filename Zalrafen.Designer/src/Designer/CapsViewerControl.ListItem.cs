using System.Windows.Forms;

namespace Zalrafen.Designer
{
  /// <summary>
  /// One row of the caps list: the label in the first column, the value in the second.
  /// </summary>
  internal class ListItem : ListViewItem
  {
    public ListItem(string label, string value) : base(label)
    {
      this.SubItems.Add(value);
    }
  }
}
