/*
 * Three settings, Disabled, Alphabetical and Categorized, numbered 0 to 2.
 */
namespace Zalrafen.Designer.Shared
{
  public enum FastToolboxMode
  {
    Disabled = 0,

    Alphabetical = 1,

    Categorized = 2,
  }
}
