/*
 * Shader contract reporting its ShaderType and applying itself to a device.
 */
namespace Zalrafen.Kernel.Sys
{
  using Zalrafen.Kernel.Gfx;

  public interface IAbsShader : IAbsBaseExt
  {
    ShaderType GetShaderType { get; }

    void ApplyShader(VDevice device);
  }
}
