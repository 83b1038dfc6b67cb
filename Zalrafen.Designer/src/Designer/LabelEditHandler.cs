/*
 * Internal delegate passing a sender and LabelEditEventArgs to listeners.
 */
namespace Zalrafen.Designer
{
  internal delegate void LabelEditHandler(object sender, LabelEditEventArgs e);
}
