/*
 * Declares particle-system contracts: a destination operation, the EmitDataLayout of attribute
 * offsets, stream content that builds ParticleStreamContentInstances from an engine, renderer and
 * device and supplies an image, and module kinds.
 */
using System.Drawing;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Kernel.Particles
{
  /// <summary>
  /// Default is 0, so a zero-initialized value selects Default rather than Overwrite.
  /// </summary>
  internal enum DestOperationEnum
  {
    Default = 0,
    Overwrite = 1,
    Add = 2,
    Mul = 3,
  }

  /// <summary>
  /// Every field except Stride holds where one attribute sits inside a record Stride long. Code
  /// reading emit data finds attributes through these offsets.
  /// </summary>
  public struct EmitDataLayout
  {
    public int Stride;
    public int PosOffset;
    public int SpeedOffset;
    public int ForwardOffset;
    public int ColorAlphaOffset;
    public int TangentOffset;
    public int SizeOffset;
    public int WidthOffset;
    public int LengthOffset;
    public int LifetimeOffset;
    public int Aux0Offset;
    public int Aux1Offset;
    public int Aux2Offset;
    public int Aux3Offset;
    public int SpriteRotationOffset;
    public int AnimationOffset;
  }

  public interface IParticleStreamContent : ISwitchableControllerInterface, IControllerInterface
  {
    string Name { get; }

    ParticleStreamContentInstances Init(ParticleEngine psys, VRenderer renderer, VDevice device);
    System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer);
  }

  public enum ParticleModuleType
  {
    /// <summary>
    /// Unknown is 0, so default(ParticleModuleType) reads as Unknown.
    /// </summary>
    Unknown = 0,
    Emitter = 1,
    Modifier = 2,
    Renderer = 3,
    Special = 4,
  }
}
