/*
 * Delegate for callbacks that pass a sender and an untyped item object.
 */
namespace Zalrafen.Designer
{
  internal delegate void ComponentContextEventHandler(object sender, object item);
}
