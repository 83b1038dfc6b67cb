/*
 * Substance textures are managed as resources here. SubstanceTexturePS names one output of a
 * substance resource together with its input bytes, and SubstanceTextureRG builds or recycles a
 * VResSubstanceTexture for it. Generating a resource only arms a render flag. The first read of
 * Texture then queues the texture and parameter set on the substance's render list. On device loss
 * the handle is swapped back to the dummy, and a device reset runs generation again on the same
 * resource, which arms the render again.
 */
using System;
using System.Linq;

using System.Drawing;
using System.Threading;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Tools;
using Zalrafen.Kernel.Engine;

using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using SR = global::SR;

namespace Zalrafen.ImageProc.Substance
{
  public struct SubstanceTexturePS : IEquatable<SubstanceTexturePS>, IResourcePSName
  {
    public VResourceRef<VResSubstance> linker;
    public int outputIndex;
    public byte[] inputs;

    public override bool Equals(object obj)
    {
      if (obj is SubstanceTexturePS temp) return this.Equals(temp);
      return false;
    }

    public bool Equals(SubstanceTexturePS other) => 
      this.linker.Equals(other.linker) &&
      this.outputIndex == other.outputIndex &&
      this.inputs.SequenceEqual(other.inputs);

    /// <summary>
    /// Hashes only the output index. Parameter sets that differ only in linker or inputs share a
    /// hash, and Equals still tells them apart.
    /// </summary>
    public override int GetHashCode() => outputIndex;

    public string GetResourcePSName() => linker.Resource?.GetOutputName(outputIndex);
  }

  public class SubstanceTextureRG : IResourceGeneratorEx
  {
    public static SubstanceTextureRG SINGLETON = new SubstanceTextureRG();

    public MemoryPools ResourceMemoryPool => MemoryPools.Video;

    public PerfMon.Token PerformanceToken => VResourceManager.VResTextureToken;

    public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, System.ValueType parameterSet, VDevice device)
    {
      SubstanceTexturePS ps = (SubstanceTexturePS)parameterSet;
      string outputName = ps.linker.Resource.GetOutputName(ps.outputIndex);
      VResSubstanceTexture vres;
      // A recycled resource keeps its texture object and only takes the new output name. isNew is
      // raised again until the next Texture read clears it.
      if ((vres = reuse as VResSubstanceTexture) != null)
      {
        vres.SetTexture(vres.TextureInternal, outputName);
        vres.isNew = true;
      }
      else
      {
        VTexture vt = new VTexture(TextureHandle.Dummy) { DontDestoryTextureHandle = true };
        vres = new VResSubstanceTexture(manager, device, vt, outputName);
      }
      
      vres.NeedRender(); /* Init texture */
      return vres;
    }
    public void DeviceReset(VResourceManager manager, VDevice vDevice, VResource res) => GenerateResource(null, manager, res, res.ParameterSet, vDevice);
    public void DeviceLost(VResourceManager manager, VDevice vDevice, VResource res) {
      var vres = (VResSubstanceTexture)res;
      vres.Texture.UpdateHandle(TextureHandle.Dummy, true);
    }
  }

  public class VResSubstanceTexture : VResTexture
  {
    private int needRender = 0;
    public bool isNew = true;

    public VResSubstanceTexture(VResourceManager resManager, VDevice device, VTexture texture, string name) 
      : base(resManager, device, texture, name) { }

    public VTexture TextureInternal => base.Texture;
    
    public void NeedRender() => needRender = 1;

    public override object Value => Texture;
    public override VTexture Texture
    {
      get
      {
        // Interlocked.Exchange clears the flag and returns its old value in one step, so each
        // NeedRender call queues at most one render even if several threads read Texture at once.
        if (Interlocked.Exchange(ref needRender, 0) == 1 && ParameterSet is SubstanceTexturePS ps)
        {
          ps.linker.Resource.AddToRenderList(TextureInternal, ps);
        }
        isNew = false;
        return TextureInternal;
      }
    }

    /// <summary>
    /// Returns no icon while the texture holds the dummy handle, which is the case after
    /// construction and after DeviceLost.
    /// </summary>
    public override System.Drawing.Bitmap GetIcon(VRenderer renderer) => TextureInternal.Handle.IsDummy ? null : base.GetIcon(renderer);
  }

}
