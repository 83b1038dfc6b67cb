/*
 * Adds a line renderer stage to a particle stream and gives it a graphics state derived from the
 * selected material. Init registers the lines module with the stream and keeps a typed pointer to
 * its parameter block. Update refreshes the cached material, and SetupRestore turns that material
 * into a graphics state written into the block. The material field is the only state shared
 * between these calls, so SetupRestore uses whatever Init or the latest Update stored.
 */
using System;
using System.Drawing;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Nodes.Material;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Tools;

namespace Zalrafen.Kernel.Particles
{
	[MetaData]
	public class PgRenderLines : PgParticleModule, IDynamicIcon
	{
		#region Properties

		#region Rendering
		[PropertyGroupOption("none", typeof(PgMaterialDefinition), typeof(PgMaterialDefinitionProperty))]
		[OrdinaryProperty(Group = 4, BGroup = BGroup.B, Sort = 71)]
		protected VGroupProperty<PgMaterialDefinitionSource> Material;
		private IMaterialDefinition material; 
		#endregion

		#endregion

		private bool continuousUpdate;

		#region Constructor & Init

		public override ParticleModuleType ModuleType
		{
			get { return ParticleModuleType.Renderer; }
		}

		public override string StaticName
		{
			get { return DN; }
		}

		public PgRenderLines(IGroupProperty groupProperty, PropertyGroupPreset preset) :
			base(groupProperty, preset)
		{
			// Starts from the lines material preset and gives that preset's definition a quad
			// icon.
			Material.SelectPreset(PgMaterialDefinition.PRESET_LINES).MaterialDefinition.IconType = MaterialIconType.Quad;
		}
		#endregion

		private class Instance : ParticleModuleInstance
		{
			public unsafe ParaWriteLines* Para;
		}
		unsafe internal override ParticleModuleInstance Init(ParticleStream stream, VRenderer renderer, VDevice device)
		{
			// Null when "none" is selected, and that null is passed on unchanged in SetupRestore.
			material = Material.Value?.MaterialDefinition;

			Instance ret = new Instance();
			ret.Pg = this;
			IntPtr ptr;
			ret.Module = stream.AddModule(ModuleName.Lines, out ptr);
			// Para points into the stream's own module data, so assignments through it change the
			// module directly.
			ret.Para = (ParaWriteLines*)ptr;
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
				// Unlike the two mesh renderers, this call passes no trailing attribute argument,
				// and nothing is written when the module is missing.
				inst.Para->GfxState = UpdateGfxState(material, renderer, device, context, absNode, ref cachedState);
			}
		}

		internal override bool HasSetupRestore
		{
			get { return true; }
		}

		public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			return classIconProvider.GetClassIcon(GetType());
		}

	}
}
