/*
 * Public delegate passing a sender, an EditorServiceType and an untyped object.
 */
namespace Zalrafen.Designer.Shared
{
  public delegate void EditorServiceHandler( object sender, EditorServiceType type, object obj);
}
