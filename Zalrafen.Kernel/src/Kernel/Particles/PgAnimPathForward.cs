/*
 * Adds an AnimPathForward module to a particle stream and wraps it in a per-stream Instance that
 * holds a typed pointer to the module's parameter block. Init creates that Instance, and Update
 * later receives it back through its base type; the editor icon depends on the class type alone.
 */
using System;
using System.Drawing;
using System.Drawing.Design;


using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel;
using Matrix = Zalrafen.Kernel.Engine.Matrix44A;
using RectangleF = Zalrafen.Kernel.Engine.vRectangleF;

namespace Zalrafen.Kernel.Particles
{
  [MetaData]
  public class PgAnimPathForward : PgParticleModule, IDynamicIcon
  {

    public override string StaticName { get { return DN; } }

    public PgAnimPathForward(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
    {
    }

    #region VC Overrides

    internal unsafe override ParticleModuleInstance Init(ParticleStream stream, VRenderer renderer, VDevice device)
    {
      var inst = new Instance() { Pg = this };
      IntPtr paradummy;
      // AddModule returns the module's parameter block as a raw IntPtr through the out argument,
      // so it is cast to the typed pointer before being stored in Para.
      inst.Module = stream.AddModule(ParticleStream.ModuleName.AnimPathForward, out paradummy);
      inst.Para = (ParaAnimPathForward*)paradummy;
      return inst;
    }


    internal override void Update(ParticleModuleInstance geninst, ref Matrix ms2ws, bool matrixchanged)
    {
      var i = geninst as Instance;
      if (i.Module != null)
      {
        if (changedFlag)
        {
        }
      }
    }

    #endregion

    #region IDynamicIcon Members

    public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
    {
      // The renderer argument is not used here; every instance of this class gets the same class
      // icon.
      return classIconProvider.GetClassIcon(typeof(PgAnimPathForward));
    }

    #endregion

    // This is the actual instance of the particle module
    // that will be created for each particle stream
    // referencing this preset
    private class Instance : ParticleModuleInstance
    {
      #region Fields

      public unsafe ParaAnimPathForward* Para;
      #endregion

    }
  }
}
