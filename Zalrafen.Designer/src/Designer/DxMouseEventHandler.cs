/*
 * Public delegate for callbacks that pass a sender and a DxMouseState value.
 */
namespace Zalrafen.Designer
{
  public delegate void DxMouseEventHandler(object sender, DxMouseState state);
}
