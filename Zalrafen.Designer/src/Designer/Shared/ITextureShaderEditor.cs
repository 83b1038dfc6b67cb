/*
 * A single Subscribe call that takes an array of VPropertyDescriptor.
 */
namespace Zalrafen.Designer.Shared
{
  public interface ITextureShaderEditor
  {
    void Subscribe( Zalrafen.Kernel.CModel.VPropertyDescriptor[] vpds );
  }
}
