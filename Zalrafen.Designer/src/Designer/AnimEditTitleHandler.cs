/*
 * Delegate for callbacks that receive a sender object and a title string.
 */
namespace Zalrafen.Designer
{
  internal delegate void AnimEditTitleHandler( object sender, string title);
}
