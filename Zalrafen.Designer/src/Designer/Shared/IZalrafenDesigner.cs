using System.Windows.Forms;
using TD.SandDock;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Designer.Shared
{
  /// <summary>
  /// Main designer contract shared by editors: windows, documents, docking, URIs and monitor
  /// counters.
  /// </summary>
  public interface IZalrafenDesigner
  {
    void DoApplicationEvents();

    Form MainForm
    {
      get;
    }

    /// <summary>
    /// Windows are addressed by DesignerWindow bits.
    /// </summary>
    void SetWindowVisibility(DesignerWindow window, bool visible);

    bool GetWindowVisibility(DesignerWindow window);

    bool ToggleWindowVisibility(DesignerWindow window);

    IDocumentManager DocumentManager
    {
      get;
    }

    void UpdateEditMenu(IEditMenuWindow sender);

    /// <summary>
    /// showSizes selects the size columns shown, as described by UriCollectionFormSizes.
    /// </summary>
    bool ShowUriCollectionForm(string title, UriCollection uriColl, UriCollectionFormSizes showSizes, bool zalrafenOnly, bool exporting);

    UriManager UriManager
    {
      get;
    }

    SandDockManager DockingManager
    {
      get;
    }

    /// <summary>
    /// msg is passed by ref, as in Control.ProcessCmdKey, so handlers can see changes to it.
    /// </summary>
    bool ProcessCmdKey(ref Message msg, Keys keyData);

    void DockControlActivated(DockControl dockControl);

    IDocument ActiveDocument
    {
      get;
    }

    /// <param name="vMethod">Method to moitor</param>
    int GetMonitorCounter(VMethod vMethod);

    /// <param name="vEvent">Event to moitor</param>
    int GetMonitorCounter(VEvent vEvent);
  }

  /// <summary>
  /// Sizes which should be shown in the UriCollectionForm
  /// </summary>
  public enum UriCollectionFormSizes
  {
    /// <summary>
    /// no size information 
    /// </summary>
    None,

    /// <summary>
    /// Size only
    /// </summary>
    Sizes,

    /// <summary>
    /// Size + extern checkboxes
    /// </summary>
    SizesWithExtern
  }
}
