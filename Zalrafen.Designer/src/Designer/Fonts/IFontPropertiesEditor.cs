/*
 * Disposable editor contract with settable FontProperties and UriManager, a DialogOk query and an
 * EditDone event.
 */
using System;
using Zalrafen.Fonts;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Designer.Fonts
{
  public interface IFontPropertiesEditor: IDisposable
  {
    VFontProperties FontProperties { get;  set;}

    UriManager UriManager { get;  set;}

    event EventHandler EditDone;

    bool DialogOk();
  }
}
