/*
 * Two named integer codes, Video and Audio, whose values are used as given.
 */
namespace Zalrafen.Designer
{
  public enum ICType
  {
    Video = 1667524982,

    Audio = 1667528033
  }
}
