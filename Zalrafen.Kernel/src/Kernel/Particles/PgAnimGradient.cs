/*
 * A particle module that ties a gradient texture to a chosen source attribute and destination
 * attribute of each particle. It holds editable properties for the gradient, amount, stretch,
 * offset, wrap mode, source, target and operation. Init registers an AnimGradient module on a
 * particle stream and fills the unmanaged parameter block the stream hands back. Update later
 * copies the gradient handle and scalar settings into that same block whenever changedFlag is set,
 * so Init must run first for an instance to have a block.
 */
using System;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Nodes.Material;

namespace Zalrafen.Kernel.Particles
{
	/// <summary>
	/// A module that animates a 1D gradient
	/// </summary>
	[MetaData]
	public class PgAnimGradient : PgParticleModule, IDynamicIcon
	{
		[OrdinaryProperty(BGroup = BGroup.B, Sort = 10)]
		[PropertyGroupOption(new Type[] { typeof(PgTextureLoader), typeof(PgTextureProperty), typeof(PgGradient1D), typeof(PgSvgFileLoaderWS), typeof(PgSvgTextLoaderWS) })]
		internal VGroupProperty<PgTextureSource> Gradient;

		[OrdinaryProperty(BGroup = BGroup.B, Sort = 1, Default = 100f, Step = 1f, Min = 0f, Max = 100f, Percentage = true)]
		protected VSingle Amount;

		[OrdinaryProperty(BGroup = BGroup.B, Sort = 30, Default = (float)1.0, Step = 0.001f)]
		protected VSingle Stretch;

		[OrdinaryProperty(BGroup = BGroup.B, Sort = 31, Default = (float)0.0, Step = 0.001f)]
		protected VSingle Offset;

		/// <summary>
		/// The chosen member is stored as an int in Wrap and copied unchanged into the parameter
		/// block's Wrap field.
		/// </summary>
		enum WrapEnum
		{
			Clamp = 0,
			Wrap = 1,
		}

		[OrdinaryProperty(BGroup = BGroup.B, Sort = 32, Default = WrapEnum.Clamp, PropertyType = typeof(WrapEnum))]
		protected VInt32 Wrap;

		[OrdinaryProperty(BGroup = BGroup.A, Sort = 41)]
		[PropertyGroupOption(new Type[] { typeof(PgParticleSourceAttrNull)
				, typeof(PgParticleSourceAttrOne)
				, typeof(PgParticleSourceAttrAge)
				, typeof(PgParticleSourceAttrPath0)
				, typeof(PgParticleSourceAttrPath1)
				, typeof(PgParticleSourceAttrColor)
				, typeof(PgParticleSourceAttrAlpha)
				, typeof(PgParticleSourceAttrColorAlpha)
				, typeof(PgParticleSourceAttrAmount)
				, typeof(PgParticleSourceAttrSizeXYZ)
				, typeof(PgParticleSourceAttrSpriteRotation)
				, typeof(PgParticleSourceAttrSpeed)
				, typeof(PgParticleSourceAttrAnimation)
				, typeof(PgParticleSourceAttrObjectId)
				, typeof(PgParticleSourceAttrAux0)
				, typeof(PgParticleSourceAttrAux1)
				, typeof(PgParticleSourceAttrAux2)
				, typeof(PgParticleSourceAttrAux3)

				, typeof(PgParticleSourceAttrRandom)
				, typeof(PgParticleSourceAttrTime)
				, typeof(PgParticleSourceAttrPosition)
				, typeof(PgParticleSourceAttrConstant)

				, typeof(PgParticleSourceAttrPointDist)
				, typeof(PgParticleSourceAttrAxisDist)
				, typeof(PgParticleSourceAttrPlaneDist)
		})]

		internal VGroupProperty<PgParticleSourceAttr> Source;

		[OrdinaryProperty(BGroup = BGroup.A, Sort = 51)]
		[PropertyGroupOption(new Type[] { typeof(PgParticleDestAttrColor)
				, typeof(PgParticleDestAttrAlpha)
				, typeof(PgParticleDestAttrColorAlpha)
				, typeof(PgParticleDestAttrAmount)
				, typeof(PgParticleDestAttrSizeXYZ)
				, typeof(PgParticleDestAttrSpriteRotation)
				, typeof(PgParticleDestAttrAnimation)
				, typeof(PgParticleDestAttrPositionXYZ)
				, typeof(PgParticleDestAttrAux0)
				, typeof(PgParticleDestAttrAux1)
				, typeof(PgParticleDestAttrAux2)
				, typeof(PgParticleDestAttrAux3)
		})]

		internal VGroupProperty<PgParticleDestAttr> Target;

		[OrdinaryProperty(BGroup = BGroup.A, Sort = 52,
			PropertyType = typeof(DestOperationEnum),
			Default = DestOperationEnum.Default)]
		protected VInt32 Operation;


		public override string StaticName => DN;

		/// <summary>
		/// Applies the preset with Age as source, ColorAlpha as target and a 1D gradient as the
		/// texture source.
		/// </summary>
		public PgAnimGradient(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
			Source.SelectPreset<PgParticleSourceAttrAge>(preset);
			Target.SelectPreset<PgParticleDestAttrColorAlpha>(preset);
			Gradient.SelectPreset<PgGradient1D>(preset);
		}

		/// <summary>
		/// Per-stream state: Para points into parameter memory supplied by the stream, and TexHnd
		/// is the texture handle whose Handle value was last written there.
		/// </summary>
		unsafe class Instance : ParticleModuleInstance
		{
			public ParaAnimGradient* Para;
			public TextureHandle TexHnd;
		}

		internal override unsafe ParticleModuleInstance Init(ParticleStream stream, VRenderer renderer, VDevice device)
		{
			var geninst = new Instance();
			geninst.Pg = this;

			IntPtr priv;
			// AddModule returns the module and, through priv, a pointer to its private parameters;
			// every later write through Para goes directly into that memory.
			geninst.Module = stream.AddModule(ModuleName.AnimGradient, out priv);
			geninst.Para = (ParaAnimGradient*)priv;

			(*geninst.Para).Operation = (DestOp)Operation.Value;

			// If no source or target is selected, SetAttr is not called and those block fields are
			// left as AddModule supplied them.
			Source.Value?.SetAttr(out (*geninst.Para).Source, out (*geninst.Para).SourceF);
			Target.Value?.SetAttr(out (*geninst.Para).Dest);

			return geninst;
		}

		internal override unsafe void Update(ParticleModuleInstance geninst, ref Matrix44A ms2ws, bool matrixchanged)
		{
			var inst = geninst as Instance;
			// A null Module means the stream gave no module, so there is no parameter block to
			// write.
			if (inst.Module == null)
				return;

			// Parameters are pushed only after a property change, not on every call. Operation and
			// Dest are written only in Init and are not refreshed here.
			if (changedFlag)
			{
				// Falls back to TextureHandle.Null when the gradient property, its value or the
				// returned handle is null, so Null's Handle is what gets written.
				inst.TexHnd = Gradient?.Value?.GetTextureHandle() ?? TextureHandle.Null;
				(*inst.Para).GradientHandle = inst.TexHnd.Handle;
				(*inst.Para).Stretch = Stretch.Value;
				(*inst.Para).Offset = Offset.Value;

				(*inst.Para).Amount = Amount.Value;
				(*inst.Para).Wrap = Wrap.Value;

				// Only SourceF is refreshed; the source attribute written into src is discarded.
				SourceAttr src;
				Source.Value?.SetAttr(out src, out (*inst.Para).SourceF);
			}
		}

		/// <summary>
		/// The icon is drawn from whatever gradient source is currently selected.
		/// </summary>
		public System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			return DrawModuleIcon(classIconProvider, renderer, Gradient.Value, GetType());
		}
	}
}
