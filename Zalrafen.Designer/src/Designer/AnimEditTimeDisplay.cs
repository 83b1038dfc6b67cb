/*
 * Six named choices, numbered 0 to 5: Value, Sec10th and four TimeCode variants.
 */
namespace Zalrafen.Designer
{
  public enum AnimEditTimeDisplay
  {
    Value = 0,

    Sec10th = 1,

    TimeCode25 = 2,

    TimeCode25f = 3,

    TimeCode30 = 4,

    TimeCode30f = 5,
  }
}
