/*
 * Internal contract exposing one read-only ViewStyle through its Style property.
 */
namespace Zalrafen.Designer
{
  internal interface IStyleProvider
  {
    ViewStyle Style
    {
      get;
    }

  }
}
