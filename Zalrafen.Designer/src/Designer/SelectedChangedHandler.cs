/*
 * Internal delegate passing the sending HieraryEditor and a VAdvancedSelection.
 */
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Designer
{
  internal delegate void SelectedChangedHandler( Designer.HieraryEditor sender,
    Zalrafen.Kernel.CModel.VAdvancedSelection selection);
}
