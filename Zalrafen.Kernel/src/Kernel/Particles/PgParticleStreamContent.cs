/*
 * Exposes a chosen particle stream content as a property group and passes the particle engine's
 * lifecycle calls to every instance that stream creates. Validate copies the controller's value
 * into a cached field when group A is flagged. Init then asks that cached stream for an instance
 * set. AfterInit, Update, AfterUpdate, UpdateOutputs, RenderGizmos and AllLinkNames each loop over
 * that set, and each skips all work when the group is disabled or Init produced no instances.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.MetaData;

namespace Zalrafen.Kernel.Particles
{
  [MetaData]
  public class PgParticleStreamContent : PgParticleStream, IDynamicIcon
  {
    [OrdinaryProperty(BGroup = BGroup.A, Favored = true)]
    internal VController<IParticleStreamContent> Stream;

    /// <summary>
    /// Cached copy of Stream.Value, refreshed only in Validate. Init reads this field and not the
    /// controller, so a newly chosen stream takes effect only once Validate has run before Init.
    /// </summary>
    IParticleStreamContent stream;
    ParticleStreamContentInstances Instances;

    public override string StaticName => DN;
    public override string DisplayName => DN;

    public override string IconTag => Stream?.Value?.Name ?? PropertyGroups.PgParticleStreamContent_TAG;

    public PgParticleStreamContent(IGroupProperty groupProperty, PropertyGroupPreset preset)
      : base(groupProperty, preset)
    {
    }

    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);

      // Only a version number follows the base data. Deserialize reads the same version back, so
      // the two must stay in step.
      serializer.WriteVersion(0);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);

      deserializer.ReadVersion(0);
    }


    internal override void Init(ParticleEngine psys, VRenderer renderer, VDevice device)
    {
      // A disabled group or an unset stream clears Instances, which turns every later per-instance
      // pass into a no-op.
      if (IsEnabled && stream != null)
        Instances = stream.Init(psys, renderer, device);
      else
        Instances = null;
    }

    internal override void AfterInit(ParticleEngine psys)
    {
      // Reset before the loop and raised if any instance asks for it, so it ends as an OR across
      // all instances.
      NeedUpdateOutputs = false;
      if (IsEnabled && Instances != null)
      {
        foreach (var instance in Instances.Instances)
        {
          instance.Pg.ErrorMsg = instance.GetError();
          instance.Module.GetInfo(ref instance.Pg.ModuleInfo);
          if (instance.Pg.NeedUpdateOutputs)
            NeedUpdateOutputs = true;
          instance.Pg.AfterInit(instance);
        }
      }
    }

    internal override void Update(ref Matrix44A ms2ws, bool matrixChanged, VRenderer renderer, VDevice device, VRenderContext context, Sys.AbsNode absNode, ref int cachedState)
    {
      if (IsEnabled && Instances != null)
      {
        foreach (var instance in Instances.Instances)
        {
          // Raised here for each instance and cleared in AfterUpdate, so it holds only between
          // Update and AfterUpdate.
          instance.Pg.changedFlag = true;

          // When the stream's disableComputation is set, the instance's Update is skipped, but
          // SetupRestore below still runs.
          if (!(Instances.Stream != null && Instances.Stream.disableComputation))
            instance.Pg.Update(instance, ref ms2ws, matrixChanged);

          if (instance.Pg.HasSetupRestore)
            instance.Pg.SetupRestore(instance, renderer, device, context, absNode, ref cachedState);
        }
      }
    }

    internal override void AfterUpdate()
    {
      if (IsEnabled && Instances != null)
      {
        foreach (var instance in Instances.Instances)
        {
          instance.Pg.changedFlag = false;
          instance.Pg.changedFlagExtra = false;
        }
      }
    }


    internal override bool UpdateOutputs()
    {
      bool changed = false;
      if (IsEnabled && Instances != null)
      {
        // The loop does not stop early, so every instance's outputs are updated even after one has
        // reported a change.
        foreach (var instance in Instances.Instances)
          if (UpdateOutputs(instance))
            changed = true;
      }
      return changed;
    }

    internal override void RenderGizmos(VRenderer renderer, VDevice device, ref Matrix44A ms2ws)
    {
      if (IsEnabled && Instances != null)
      {
        foreach (var instance in Instances.Instances)
        {
          instance.Pg.RenderGizmos(instance, renderer, device, ref ms2ws);
        }
      }
    }


    public override void Validate(VRenderer rendere, VDevice device, ref BGroup groups)
    {
      if (groups.HasFlag(BGroup.A))
      {
        stream = Stream.Value;
        Component.Invalidate(BGroup.A);
      }
    }

    public System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
    {
      if (stream != null)
        return stream.GetImage(classIconProvider, renderer);
      // Used when no stream has been cached by Validate.
      return classIconProvider.GetClassIcon(typeof(PgParticleStreamContent));
    }

    internal override void AllLinkNames(List<string> names)
    {
      if (IsEnabled && Instances != null)
      {
        foreach (var instance in Instances.Instances)
          instance.Pg.AllLinkNames(names);
      }
    }
  }
}
