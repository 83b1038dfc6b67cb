/*
 * Draws each particle as an instance of a chosen geometry by registering a chunk-geometry module
 * with the particle stream. Init fetches the mesh resource, stores its handle in the module's
 * parameter block and applies the chosen sorting. Update refreshes the material and, when the
 * change flag is set, writes the transform matrix. SetupRestore builds the graphics state from the
 * material and the block's output attributes. The block pointer kept in Instance carries every
 * write, while the material and GeoResource fields hold state between calls.
 */
using System;
using System.Drawing;
using Zalrafen.Basics;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Nodes.Material;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Kernel.Particles
{
	[MetaData]
	public class PgRenderMeshes : PgParticleModule, IDynamicIcon
	{
		#region Properties

		[PropertyGroupOption(typeof (PgRectangle), typeof (PgRoundedRectangle), typeof(PgCube), typeof(PgSphere), typeof(PgCircle), typeof(PgCylinder), typeof(PgCone), typeof(PgTorus), typeof(PgMeshLoader), null, typeof(PgGeometryProperty))]
		[OrdinaryProperty(BGroup = BGroup.A, Category = "Mesh", Sort = 1)]
		protected VGroupProperty<PgGeometryBase> Geometry;

		[PropertyGroupOption(typeof(PgRefMatrixIdentity), typeof(PgRefMatrixManual), typeof(PgRefMatrixSimpleScale), typeof(PgRefMatrixTransform), typeof(PgRefMatrixProperty))]
		[OrdinaryProperty(BGroup = BGroup.B, Sort = 2, OldNames = "Position")]
		internal VGroupProperty<PgRefMatrix> Transform;
		
		[PropertyGroupOption("None", typeof(PgParticleSortRadix))]
		[OrdinaryProperty(Group = 3, BGroup = BGroup.A, Sort = 63)]
		protected VGroupProperty<PgParticleSort> Sorting;

		#region Rendering
		[PropertyGroupOption("none", typeof (PgMaterialDefinition), typeof (PgMaterialDefinitionProperty))]
		[OrdinaryProperty(Group = 2, BGroup = BGroup.B, Sort = 71)]
		protected VGroupProperty<PgMaterialDefinitionSource> Material;
		private IMaterialDefinition material;
		#endregion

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

		public PgRenderMeshes(IGroupProperty groupProperty, PropertyGroupPreset preset) :
			base(groupProperty, preset)
		{
			// Defaults to a cube drawn with an identity transform.
			Geometry.SelectPreset<PgCube>();
			Transform.SelectPreset<PgRefMatrixIdentity>();
		}

		#endregion

		VResMesh GeoResource;

		private class Instance : ParticleModuleInstance
		{
			public unsafe ParaWriteChunk* Para;
		}
		unsafe internal override ParticleModuleInstance Init(ParticleStream stream, VRenderer renderer, VDevice device)
		{
			material = Material.Value?.MaterialDefinition;

			Instance ret = new Instance();
			ret.Pg = this;
			IntPtr ptr;
			ret.Module = stream.AddModule(ModuleName.ChunkGeometry, out ptr);
			ret.Para = (ParaWriteChunk*)ptr;

			// The previous resource is passed back to GetGeometry and replaced by its result. With
			// no geometry selected the field becomes null, and MeshHandle is left as the block
			// already had it.
			GeoResource = Geometry.Value?.GetGeometry(renderer, device, GeoResource);
			if (GeoResource != null)
				ret.Para->MeshHandle = GeoResource.Geometry.Handle;

			// Sorting is first reset to none with zero flags, so a chosen sort only needs to
			// change what it uses. With "None" selected, these defaults stay in place.
			ret.Para->Sort = SortAlgo.None;
			ret.Para->SortFlags = 0;

			var sort = Sorting.Value;
			if (sort != null)
				sort.Modify(ret.Para);

			return ret;
		}

		unsafe internal override void Update(ParticleModuleInstance geninst, ref Matrix44A ms2ws, bool matrixchanged)
		{
			material = Material.Value?.MaterialDefinition;
			// This local shadows the field of the same name, which is why the property is reached
			// through this.Transform.
			var Transform = this.Transform.Value;

			var inst = geninst as Instance;

			// The matrix is rewritten only when a module exists and changedFlag is set. A missing
			// transform or a null matrix falls back to identity.
			if (inst.Module != null && changedFlag)
			{
				bool IsIdenManOrSim;
				Matrix44A? matrix = Transform?.GetMatrixDruingSetup(out IsIdenManOrSim, ref ms2ws);
				if (matrix != null)
					inst.Para->Transform = matrix.Value;
				else
					inst.Para->Transform = Matrix44A.Identity;
			}
		}

		unsafe internal override void SetupRestore(ParticleModuleInstance geninst, VRenderer renderer, VDevice device, VRenderContext context, AbsNode absNode, ref int cachedState)
		{
			var inst = geninst as Instance;

			if (inst.Module != null)
			{
				// The block's OutAttributes value is passed as the extra argument, where the
				// mesh-emitter renderer passes 0.
				inst.Para->GfxState = UpdateGfxState(material, renderer, device, context, absNode, ref cachedState, inst.Para->OutAttributes);
			}
		}

		internal override bool HasSetupRestore
		{
			get { return true; }
		}

		public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			// The icon is drawn from the current geometry rather than taken as a plain class icon.
			return DrawModuleIcon(classIconProvider, renderer, Geometry.Value, GetType());
		}

		

	}
}
