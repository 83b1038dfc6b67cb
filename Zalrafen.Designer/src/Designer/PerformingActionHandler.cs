/*
 * Internal delegate passing a sender and a string named action.
 */
namespace Zalrafen.Designer
{
  internal delegate void PerformingActionHandler(object sender, string action);
}
