using Syncfusion.Windows.Forms.Tools;

namespace Zalrafen.Designer
{
  public partial class CapsViewerControl
  {
    private partial class BaseTreeNode : TreeNodeAdv
    {
      /// <summary>
      /// A collapsed node shows only its label until opened; an adapter node starts open.
      /// </summary>
      public BaseTreeNode (string text, bool collapsed) : base (text)
      {
        if (!collapsed) this.Expand ();
      }
    }
  }
}
