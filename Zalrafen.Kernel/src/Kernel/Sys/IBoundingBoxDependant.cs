/*
 * Reports static and dynamic bounding-box validation types and receives invalidation for an
 * AbsGroup.
 */
namespace Zalrafen.Kernel.Sys
{
  public interface IBoundingBoxDependant
  {
    AbsBBValidationType GetBBValidationType();
    AbsBBValidationType GetDynamicBBValidationType();
    void InvalidateDueBBValidation(AbsGroup absGroup);
  }
}
