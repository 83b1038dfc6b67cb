/*
 * Three states, None, Next and Prev, with the default values 0 to 2.
 */
namespace Zalrafen.Designer
{
  internal enum Tabbed
  {
    None,
    Next,
    Prev,
  }
}
