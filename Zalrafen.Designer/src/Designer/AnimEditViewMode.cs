/*
 * Three view modes, Time, Diagram and Logic, numbered 0 to 2.
 */
namespace Zalrafen.Designer
{
  public enum AnimEditViewMode
  {
    Time = 0,

    Diagram = 1,

    Logic = 2,
  }
}
