/*
 * Creates one IVComponent from a parent window, a Type, a VSite, a name and a family Guid.
 */
using System;
using Zalrafen.Kernel.CModel;
using System.Windows.Forms;

namespace Zalrafen.Designer.Shared
{
  public interface IComponentCreator
  {
    IVComponent CreateInstance(IWin32Window mainWindow, Type componentType, VSite site, string name, Guid family);
  }
}
