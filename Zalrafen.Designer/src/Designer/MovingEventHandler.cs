/*
 * Public delegate passing a sender and an int named diff.
 */
namespace Zalrafen.Designer
{
  public delegate void MovingEventHandler(
    object sender,
    int diff
   );
}
