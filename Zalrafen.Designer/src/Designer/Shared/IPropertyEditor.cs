/*
 * Public contract for the property editor. Callers supply objects through SetSelectedObjects or
 * the write-only HotComponent, read back SelectedObject and SelectedObjects, and hear of changes
 * through SelectedObjectsChanged. It also exposes its ToolStrip, a custom-model editor and a drag
 * start for VMethod arrays.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Designer.Shared
{
  public interface IPropertyEditor
  {
    void Reselect();
    
    Object HotComponent
    {
      set;
    }

    Object SelectedObject
    {
      get;
    }
    
    Object[] SelectedObjects
    {
      get;
    }

    void SetSelectedObjects(Object[] objects, bool onlyFavored);
    
    void ShowCustomModelEditor(ICustomModel cmObject);
    
    ToolStrip ToolStrip
    {
      get;
    }

    bool GetMonitor();

    void StartDragDrop(VMethod[] methods);

    event EventHandler SelectedObjectsChanged;
  }
}
