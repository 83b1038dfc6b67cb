/*
 * Public delegate passing a sender and VProgressEventArgs to listeners.
 */
namespace Zalrafen.Designer.Shared
{
  public delegate void VProgressEventHandler(object sender, VProgressEventArgs e);
}
