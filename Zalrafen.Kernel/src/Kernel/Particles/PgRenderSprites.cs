/*
 * Renders particles as sprites by adding a Sprite module to the particle stream and writing its
 * parameter block through a raw pointer. Init fills that block from the group A properties. Update
 * rewrites the group B values and billboard reference data when changedFlag or continuousUpdate is
 * set. SetupRestore captures the material's graphics state, with optional culling, into the same
 * block, and GetImage draws the material's icon inside the module's class icon.
 */
using System;
using System.Drawing;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Nodes.Material;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Tools;

namespace Zalrafen.Kernel.Particles {
	[MetaData]
	public class PgRenderSprites : PgParticleModule, IDynamicIcon {
		[OrdinaryProperty(null, BGroup = BGroup.B, Sort = 1, Default = CullMode.None, PropertyType = typeof(CullMode))]
		protected VInt32 Culling;
		private CullMode culling;
		[OrdinaryProperty(null, BGroup = BGroup.B, Sort = 31, Default = 0.1f, Step = 0.001f)]
		protected VSingle Scale;
		[OrdinaryProperty(null, BGroup = BGroup.B, Sort = 31, Default = 0f, Step = 0.001f)]
		protected VSingle Aspect;
		[OrdinaryProperty(null, BGroup = BGroup.B, Sort = 32, Group = 1, Default = 0f, Step = 0.001f)]
		protected VSingle OffsetX;
		[OrdinaryProperty(null, BGroup = BGroup.B, Sort = 33, Group = 1, Default = 0f, Step = 0.001f)]
		protected VSingle OffsetY;
		[OrdinaryProperty(null, BGroup = BGroup.A, Sort = 41, Group = 2, Default = false)]
		protected VBoolean ZNearFadeoutEnable;
		[OrdinaryProperty(null, BGroup = BGroup.B, Sort = 42, Group = 2, Default = 0f, Step = 0.001f)]
		protected VSingle ZNearFadeout;
		[OrdinaryProperty(null, BGroup = BGroup.A, Sort = 51, Group = 3, PropertyType = typeof(PointSpriteBillboard), Default = PointSpriteBillboard.SetNormal)]
		protected VInt32 Billboard;
		[OrdinaryProperty(null, BGroup = BGroup.A, Sort = 52, Group = 3, PropertyType = typeof(PointSpriteAlign), Default = default(PointSpriteAlign))]
		protected VInt32 Alignment;
		[OrdinaryProperty(null, BGroup = BGroup.B, Sort = 61, Group = 3)]
		[PropertyGroupOption(new Type[] { typeof(PgRefMatrixIdentity), typeof(PgRefMatrixManual), typeof(PgRefMatrixSimpleScale), typeof(PgRefMatrixAnchor), typeof(PgRefMatrixTransform), typeof(PgRefMatrixProperty) })]
		protected VGroupProperty<PgRefMatrix> BillboardReference;
		[OrdinaryProperty(null, BGroup = BGroup.A, Sort = 63, Group = 3)]
		[PropertyGroupOption("None", new Type[] { typeof(PgParticleSortRadix) })]
		protected VGroupProperty<PgParticleSort> Sorting;
		[OrdinaryProperty(null, BGroup = BGroup.B, Sort = 71, Group = 4)]
		[PropertyGroupOption("none", new Type[] { typeof(PgMaterialDefinition), typeof(PgMaterialDefinitionProperty) })]
		protected VGroupProperty<PgMaterialDefinitionSource> Material;
		private IMaterialDefinition material;
		private bool continuousUpdate;

		public override ParticleModuleType ModuleType => ParticleModuleType.Renderer;
		public override string StaticName => DN;

		public PgRenderSprites(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) {
			// New modules start with an identity billboard reference and the sprites material
			// preset, shown with a quad icon.
			BillboardReference.SelectPreset<PgRefMatrixIdentity>(null);
			Material.SelectPreset<PgMaterialDefinition>(PgMaterialDefinition.PRESET_SPRITES).MaterialDefinition.IconType = MaterialIconType.Quad;
		}

		private class Instance : ParticleModuleInstance {
			public TextureHandle TexHnd;
			public unsafe ParaWriteSprite* Para;
		}

		internal override unsafe ParticleModuleInstance Init(ParticleStream stream, VRenderer renderer, VDevice device) {
			this.material = Material.Value?.MaterialDefinition;
			Instance inst = new Instance();

			// The stored value holds a billboard type in the TypeMask bits plus Invert and
			// SetNormal flag bits, which are split into separate fields below.
			var btyp = (PointSpriteBillboard)(byte)Billboard.Value;

			inst.Pg = this;
			IntPtr mod;
			inst.Module = stream.AddModule(ModuleName.Sprite, out mod);
			inst.Para = (ParaWriteSprite*)mod.ToPointer();

			inst.Para->ZNearFadeoutEnable = ZNearFadeoutEnable.Value ? 1 : 0;
			inst.Para->Billboard = btyp & PointSpriteBillboard.TypeMask;
			inst.Para->Align = (PointSpriteAlign)(byte)Alignment.Value;
			inst.Para->BillboardInvert = (((int)btyp) & ((int)PointSpriteBillboard.Invert)) == ((int)PointSpriteBillboard.Invert) ? 1 : 0;
			inst.Para->BillboardSetNormal = (((int)btyp) & ((int)PointSpriteBillboard.SetNormal)) == ((int)PointSpriteBillboard.SetNormal) ? 1 : 0;
			inst.Para->PreMultiply = 0;
			inst.Para->AnimationFiltering = 0;

			// These fields are cleared first so that without a sorting module the block carries no
			// sort. A selected sorter then overwrites both fields.
			inst.Para->Sort = SortAlgo.None;
			inst.Para->SortFlags = 0;

			var sorting = Sorting.Value;
			if (sorting != null) {
				sorting.Modify(inst.Para);
			}

			// The check uses the masked type written to the block, so the Invert and SetNormal
			// bits do not affect whether alignment is hidden.
			Alignment.Hidden = (inst.Para->Billboard == PointSpriteBillboard.None) || (inst.Para->Billboard == PointSpriteBillboard.MatrixFull);

			return inst;
		}

		internal override unsafe void Update(ParticleModuleInstance geninst, ref Engine.Matrix44A ms2ws, bool matrixchanged) {
			// SetupRestore reads these cached fields, so both are refreshed on every Update.
			culling = (CullMode)(byte)this.Culling.Value;
			this.material = Material.Value?.MaterialDefinition;
			var inst = geninst as Instance;

			if (inst.Module != null) {
				// continuousUpdate keeps forcing rewrites while the last reference lookup set it.
				// It is only reassigned inside the billboard cases below when a reference exists.
				if (changedFlag || continuousUpdate) {
					inst.Para->TexHandle = inst.TexHnd.Handle;

					var btyp = inst.Para->Billboard & PointSpriteBillboard.TypeMask;

					inst.Para->Scale = Scale.Value;
					inst.Para->Aspect = Aspect.Value;
					inst.Para->Offset.Set(OffsetX.Value, OffsetY.Value);
					inst.Para->ZNearFadeout = ZNearFadeout.Value;

					var m = Matrix44A.Identity;
					// Camera billboards take the reference's i and j axes as directions, and
					// CameraFull and Matrix take its translation l. MatrixFull and Line take l
					// plus the k axis as DirJ. A missing reference or matrix leaves identity, so
					// Camera then gets unit i and j axes, and other billboard types write nothing
					// here.
					switch (btyp) {
					case PointSpriteBillboard.Camera:
						var m1 = BillboardReference.Value;
						if (m1 != null) {
							var m2 = m1.GetMatrixDruingSetup(out continuousUpdate, ref ms2ws);
							if (m2 != null)
								m = m2.Value;
						}

						inst.Para->BillboardDirI = m.i;
						inst.Para->BillboardDirJ = m.j;
						break;

					case PointSpriteBillboard.CameraFull:
					case PointSpriteBillboard.Matrix:
						var m3 = BillboardReference.Value;
						if (m3 != null) {
							var m4 = m3.GetMatrixDruingSetup(out continuousUpdate, ref ms2ws);
							if (m4 != null)
								m = m4.Value;
						}

						inst.Para->BillboardPos = m.l;
						break;

					case PointSpriteBillboard.MatrixFull:
					case PointSpriteBillboard.Line:
						var m5 = BillboardReference.Value;
						if (m5 != null) {
							var m6 = m5.GetMatrixDruingSetup(out continuousUpdate, ref ms2ws);
							if (m6 != null)
								m = m6.Value;
						}

						inst.Para->BillboardPos = m.l;
						inst.Para->BillboardDirJ = m.k;
						break;
					}
				}
			}

			// The error is set when the material has an enabled drawing plugin other than
			// wireframe and cleared otherwise. Without a material the previous message stays.
			if (material != null) {
				var mat = material.GetMaterialDefinition();
				var drawing = mat.Drawing.Value;
				var hasDrawingPlugin = drawing != null && drawing.IsEnabled && !(drawing is PgDrawingWireframe);
				ErrorMsg = hasDrawingPlugin ? SR.E20701 : null;
			}
		}

		internal override unsafe void SetupRestore(ParticleModuleInstance geninst, VRenderer renderer, VDevice device, VRenderContext context, AbsNode absNode, ref int cachedState) {
			Instance inst = geninst as Instance;

			if (inst.Module != null) {
				// Culling is set up before the state is captured so the cached graphics state
				// includes it. The same condition then undoes it afterwards, keeping Setup and
				// Restore paired.
				if (culling != CullMode.None)
					device.VRS.RenderOptions.Setup(this.culling);

				inst.Para->GfxState = UpdateGfxState(material, renderer, device, context, absNode, ref cachedState);

				if (culling != CullMode.None)
					device.VRS.RenderOptions.Restore();
			}
		}

		internal override bool HasSetupRestore => true;

		public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
			=> DrawModuleIcon(classIconProvider, renderer, Material?.Value?.MaterialDefinition, this.GetType());

	}
}
