/*
 * Abstract base for a particle stream property group: subclasses supply the init, update, gizmo,
 * link-name and output hooks, and this class adds versioned serialization and a helper that
 * propagates output changes.
 */
using System;
using System.Collections.Generic;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using System.Runtime.Serialization;


namespace Zalrafen.Kernel.Particles
{
	[MetaData]
	public abstract class PgParticleStream : DeferrablePropertyGroup
	{
		internal bool NeedUpdateOutputs;

		internal abstract void Init(ParticleEngine psys, VRenderer renderer, VDevice device);
		internal abstract void AfterInit(ParticleEngine psys);
		internal abstract void Update(ref Matrix44A ms2ws, bool matrixChanged, VRenderer renderer, VDevice device, VRenderContext context, AbsNode absNode, ref int cachedState);
		internal abstract void AfterUpdate();
		internal abstract void RenderGizmos(VRenderer renderer, VDevice device, ref Matrix44A ms2ws);
		internal abstract void AllLinkNames(List<String> names);
		internal abstract bool UpdateOutputs();

		public PgParticleStream(IGroupProperty groupProperty, PropertyGroupPreset preset)  
            : base(groupProperty, preset)
        {

        }


        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Version 0 is written after the base data, and Deserialize reads it back at the same
            // point, so the two methods must change together.
            serializer.WriteVersion(0);
           

        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(0);
        }

		/// <summary>
		/// Asks the instance's group which output groups changed; if any did, it invalidates their
		/// dependants on the component's targets and returns true, otherwise it returns false.
		/// </summary>
		protected bool UpdateOutputs(ParticleModuleInstance inst)
		{
			var gc = inst.Pg.UpdateOutputs(inst);
			if (gc != BGroup.None)
			{
				inst.Pg.Component.Targets.InvalidateDependants(gc, inst.Pg);
				return true;
			}
			return false;
		}
	}
}
