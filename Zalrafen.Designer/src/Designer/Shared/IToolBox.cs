using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Designer.Shared
{
  /// <summary>
  /// The CreateInstance overloads differ in their item type (object or Type) and in their last
  /// argument: creation data or a previous component.
  /// </summary>
  public interface IToolBox
  {
    IVComponent CreateInstance(Guid family, object itemTypeObject, IVContainer container, object tbCreateInstanceData);

    IVComponent CreateInstance(Guid family, object itemTypeObject, IVContainer container, IVComponent previous);

    /// <param name="tbCreateInstanceData">Data object with get created by the AddInstance method of the various ToolBoxItem's 
    /// These objects have a method called OnAddInstance that gets called, when the user actually drags them onto the canvas</param>
    IVComponent CreateInstance(Guid family, Type tbItemType, IVContainer container, object tbCreateInstanceData);

    /// <summary>
    /// Returns the object used when dragging the given toolbox item type.
    /// </summary>
    object GetDragDropItem(Type tbItemType);

    Control PopupControl
    {
      get;
    }
  }

  /// <summary>
  /// Interface for a toolbox "wizard", which is selectible until something is "dropped"; 
  /// and then invokes a ManagementTool
  /// or creates things "automatically"
  /// </summary>
  public interface IToolBoxWizard
  {
    /// <summary>
    /// Receives the whole item dictionary plus the dropped instance and its creation data.
    /// </summary>
    void Invoke(System.Collections.IDictionary tbItems, IVContainer container, IVComponent instance, object tbCreateInstanceData, Guid family);
  }
}
