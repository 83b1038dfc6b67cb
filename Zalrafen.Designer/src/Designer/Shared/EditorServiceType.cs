/*
 * Four request kinds, numbered 0 to 3, carried in EditorServiceHandler's type argument.
 */
namespace Zalrafen.Designer.Shared
{
  public enum EditorServiceType
  {
    Repaint = 0,

    Refresh = 1,

    RefreshAnimValues = 2,

    FastAnimateSpecial = 3,
  }
}
