/*
 * Adds a mesh-emitter renderer stage to a particle stream and feeds it the graphics state built
 * from the selected material. Init registers the module and keeps a typed pointer to its parameter
 * block. Update re-reads the material selection, and SetupRestore writes the resulting graphics
 * state through that pointer. The material field carries state between these calls, so
 * SetupRestore uses whatever Init or the latest Update stored.
 */
using System;
using System.Drawing;
using Zalrafen.Basics;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Nodes.Material;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Tools;

namespace Zalrafen.Kernel.Particles
{
	[MetaData]
	public class PgRenderAsMesh : PgParticleModule, IDynamicIcon
	{
		
		#region Rendering
		[PropertyGroupOption("none", typeof(PgMaterialDefinition), typeof(PgMaterialDefinitionProperty))]
		[OrdinaryProperty(Group = 2, BGroup = BGroup.B, Sort = 71)]
		protected VGroupProperty<PgMaterialDefinitionSource> Material;
		private IMaterialDefinition material; 
		#endregion

		#region Constructor & Init

		public override ParticleModuleType ModuleType
		{
			get { return ParticleModuleType.Renderer; }
		}

		public override string StaticName
		{
			get { return DN; }
		}

		public PgRenderAsMesh(IGroupProperty groupProperty, PropertyGroupPreset preset) :
			base(groupProperty, preset)
		{
			// Starts from the render-as-mesh material preset and gives that preset's definition a
			// quad icon.
			Material.SelectPreset(PgMaterialDefinition.PRESET_RENDER_AS_MESH).MaterialDefinition.IconType = MaterialIconType.Quad;
		}

		#endregion
		private class Instance : ParticleModuleInstance
		{
			public unsafe ParaWriteMeshEmitters* Para;
		}
		unsafe internal override ParticleModuleInstance Init(ParticleStream stream, VRenderer renderer, VDevice device)
		{
			// Null when the "none" option is chosen, and that null is what SetupRestore later
			// passes to UpdateGfxState.
			material = Material.Value?.MaterialDefinition;

			Instance ret = new Instance();
			ret.Pg = this;
			IntPtr ptr;
			ret.Module = stream.AddModule(ModuleName.MeshEmitter, out ptr);
			// The parameter block returned by AddModule is reinterpreted as the mesh-emitter
			// layout, so later writes through Para land directly in the stream's module data.
			ret.Para = (ParaWriteMeshEmitters*)ptr;
			return ret;
		}

		internal override void Update(ParticleModuleInstance geninst, ref Matrix44A ms2ws, bool matrixchanged)
		{
			material = Material.Value?.MaterialDefinition;
		}

		unsafe internal override void SetupRestore(ParticleModuleInstance geninst, VRenderer renderer, VDevice device, VRenderContext context, AbsNode absNode, ref int cachedState)
		{
			var inst = geninst as Instance;

			if (inst.Module != null)
			{
				// Skipped when AddModule gave no module, so nothing is written through Para in
				// that case.
				inst.Para->GfxState = UpdateGfxState(material, renderer, device, context, absNode, ref cachedState, 0);
			}
		}

		public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			return classIconProvider.GetClassIcon(GetType());
		}

		internal override bool HasSetupRestore
		{
			get { return true; }
		}

	}
}
