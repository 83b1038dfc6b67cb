/*
 * Internal contract with four void operations: Expose, Extern, EditInterface and ShowingContext.
 */
using System.ComponentModel;

namespace Zalrafen.Designer
{
  internal interface IContextSender
  {
    void Expose( bool showUI, bool allowInterfacePopup);

    void Extern( bool showUI);

    void EditInterface();

    void ShowingContext();
  }

}
