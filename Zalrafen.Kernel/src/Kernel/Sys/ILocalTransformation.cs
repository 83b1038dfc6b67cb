/*
 * Local-matrix contract with identity flag, plus a contract that supplies one.
 */
namespace Zalrafen.Kernel.Sys
{
  using SlimDX;

  public interface ILocalTransformation
  {
    Matrix GetLocalMatrix(out bool isIdentity );
  }

  public interface ILocalTransformationEmbedded
  {
    ILocalTransformation GetLocalTransformation();
  }
}
