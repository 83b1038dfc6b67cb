/*
 * Turns a texture into a mask step for an image-processing pipeline builder. Its settings (texture
 * source, sampler, channel, offset, scale, rotation, lift, gain, offset, random offset and amount)
 * are property members that are written and read in one fixed order. Validate converts those
 * percent and degree settings into cached fields when group A is flagged. TextureMask turns the
 * cached fields into a texture matrix and emits a mask step followed by an invert and wet/dry
 * step. CreateIPPInternal and CreateEffectGroupIPP share that path and differ only in passing a
 * group head and its matrix, so Validate must have run for group A before either is called.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.Serialization;
using Atalasoft.Imaging.Codec;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Nodes.Material;

namespace Zalrafen.Kernel.Layers
{
	[MetaData]
	public class PgIppMask : PgIppBaseMask
	{
		#region Member
		#region Create

		/// <summary>
		/// All of these members are created under BGroup.A with Component, which is the group
		/// Validate checks before it refreshes the cached render parameters.
		/// </summary>
		protected VGroupProperty<PgTextureSource> _Texture;
		protected VSingle _Amount;
		protected VInt32 _Sampler;
		protected VInt32 _Channel;
		protected VSingle _OffsetX;
		protected VSingle _OffsetY;
		protected VSingle _ScaleX;
		protected VSingle _ScaleY;
		protected VSingle _Rotation;
		protected VSingle _Lift;
		protected VSingle _Gain;
		protected VSingle _Offset;
		protected VBoolean _Random;
		protected VSingle _RandomX;
		protected VSingle _RandomY;


		#endregion

		#endregion

		#region Properties

		#region Static/Dynamic

		public override string StaticName
		{
			get { return DN; }
		}

		public override string DisplayName
		{
			// Falls back to an empty string when no texture source is set.
			get { return Texture?.DisplayName ?? ""; }
		}

		public override PgIppEffect.EffectFlag EffectFlags
		{
			get { return PgIppEffect.EffectFlag.None; }
		}

		#endregion

		[VBindable(VBindableSupport.None)]
		[Sort(10, 1)]
		[PropertyGroupOption(typeof(PgTextureLoader), typeof(PgTextureProperty), typeof(PgGradient1D), typeof(PgSvgFileLoader), typeof(PgSvgTextLoader))]
		public PgTextureSource Texture { get { return _Texture.Value; } set { _Texture.SetValue(value); } }
		/// <summary>
		/// With setNull false this selects a new preset of type T. Otherwise it calls the untyped
		/// overload with null arguments and casts with as, so the result is null whenever that call
		/// does not return a T.
		/// </summary>
		public T SetPresetTexture<T>(bool setNull = false) where T : PgTextureSource
		{
			if (!setNull)
				return _Texture.SelectPreset<T>(null);
			else
				return _Texture.SelectPreset(null, null, MigrationData.None) as T;
		}

		[Sort(11, 1)]
		[DefaultValue(100.0f)]
		[MinMax(0f, 100f, 0.1f)]
		[Percentage]
		public float Amount { get { return _Amount.Value; } set { _Amount.SetValue(value); } }

		[Sort(12, 1)]
		[DefaultValue(IppSamplerType.BilinearTransparent)]
		public IppSamplerType Sampler { get { return (IppSamplerType)_Sampler.Value; } set { _Sampler.SetValue((int)value); } }

		[Sort(13, 1)]
		[DefaultValue(IppMaskFlags.L)]
		public IppMaskFlags Channel { get { return (IppMaskFlags)_Channel.Value; } set { _Channel.SetValue((int)value); } }

		[Sort(15, 2)]
		[DefaultValue(0.0f)]
		[MinMax(float.MinValue, float.MaxValue, 0.1f)]
		[Percentage]
		public float OffsetX { get { return _OffsetX.Value; } set { _OffsetX.SetValue(value); } }

		[Sort(16, 2)]
		[DefaultValue(0.0f)]
		[MinMax(float.MinValue, float.MaxValue, 0.1f)]
		[Percentage]
		public float OffsetY { get { return _OffsetY.Value; } set { _OffsetY.SetValue(value); } }

		[Sort(17, 2)]
		[DefaultValue(100.0f)]
		[MinMax(float.MinValue, float.MaxValue, 0.1f)]
		[Percentage]
		public float ScaleX { get { return _ScaleX.Value; } set { _ScaleX.SetValue(value); } }

		[Sort(18, 2)]
		[DefaultValue(100.0f)]
		[MinMax(float.MinValue, float.MaxValue, 0.1f)]
		[Percentage]
		public float ScaleY { get { return _ScaleY.Value; } set { _ScaleY.SetValue(value); } }

		[Sort(19, 2)]
		[DefaultValue(0.0f)]
		[MinMax(float.MinValue, float.MaxValue, 1.0f)]
		public float Rotation { get { return _Rotation.Value; } set { _Rotation.SetValue(value); } }

		[Sort(41, 3)]
		[DefaultValue(0.0f)]
		[MinMax(float.MinValue, float.MaxValue, 0.1f)]
		[Percentage]
		public float Lift { get { return _Lift.Value; } set { _Lift.SetValue(value); } }

		[Sort(42, 3)]
		[DefaultValue(100.0f)]
		[MinMax(float.MinValue, float.MaxValue, 0.1f)]
		[Percentage]
		public float Gain { get { return _Gain.Value; } set { _Gain.SetValue(value); } }

		[Sort(43, 3)]
		[DefaultValue(0.0f)]
		[MinMax(-100f, 100f, 0.1f)]
		[Percentage]
		public float Offset { get { return _Offset.Value; } set { _Offset.SetValue(value); } }

		[Sort(61, 4)]
		[DefaultValue(false)]
		public bool Random { get { return _Random.Value; } set { _Random.SetValue(value); } }

		[Sort(62, 4)]
		[DefaultValue(0.0f)]
		[MinMax(0.0f, 100f, 0.1f)]
		[Percentage]
		public float RandomX { get { return _RandomX.Value; } set { _RandomX.SetValue(value); } }

		[Sort(63, 4)]
		[DefaultValue(0.0f)]
		[MinMax(0.0f, 100f, 0.1f)]
		[Percentage]
		public float RandomY { get { return _RandomY.Value; } set { _RandomY.SetValue(value); } }
		#endregion



		#region Methods

		public PgIppMask(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}

		/// <summary>
		/// The base members are created first. The initial values here repeat the DefaultValue
		/// attributes on the properties, so the two must be changed together. The PgTextureLoader
		/// preset is selected last, after the texture member exists, so a new mask starts with a
		/// loader texture.
		/// </summary>
		protected override void	CreateMembers()
		{
			base.CreateMembers();
			_Texture		= new VGroupProperty<PgTextureSource>(this, BGroup.A);
			_Sampler		= new VInt32(BGroup.A, Component, (int)IppSamplerType.BilinearTransparent);
			_Channel		= new VInt32(BGroup.A, Component, (int)IppMaskFlags.L);
			_OffsetX		= new VSingle(BGroup.A, Component, 0.0f);
			_OffsetY		= new VSingle(BGroup.A, Component, 0.0f);
			_ScaleX			= new VSingle(BGroup.A, Component, 100.0f);
			_ScaleY			= new VSingle(BGroup.A, Component, 100.0f);
			_Rotation		= new VSingle(BGroup.A, Component, 0.0f);
			_Amount			= new VSingle(BGroup.A, Component, 100.0f);
			_Lift			= new VSingle(BGroup.A, Component, 0.0f);
			_Gain			= new VSingle(BGroup.A, Component, 100.0f);
			_Offset			= new VSingle(BGroup.A, Component, 0.0f);
			_Random			= new VBoolean(BGroup.A, Component, false);
			_RandomX		= new VSingle(BGroup.A, Component, 0.0f);
			_RandomY		= new VSingle(BGroup.A, Component, 0.0f);
			_Texture.SelectPreset<PgTextureLoader>(null);
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// The write order must match the read order in Deserialize exactly. Any new member has
			// to be written and read at the same position in both methods.
			serializer.WriteVersion(1);
			serializer.Write(_Texture);
			serializer.Write(_Sampler);
			serializer.Write(_Channel);
			serializer.Write(_OffsetX);
			serializer.Write(_OffsetY);
			serializer.Write(_ScaleX);
			serializer.Write(_ScaleY);
			serializer.Write(_Rotation);
			serializer.Write(_Amount);
			serializer.Write(_Lift);
			serializer.Write(_Gain);
			serializer.Write(_Offset);
			serializer.Write(_Random);
			serializer.Write(_RandomX);
			serializer.Write(_RandomY);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			// The members are replaced by the deserialized objects, in place of the ones built by
			// CreateMembers.
			deserializer.ReadVersion(1);
			_Texture		= (VGroupProperty<PgTextureSource>)deserializer.ReadObject();
			_Sampler		= (VInt32)deserializer.ReadObject();
			_Channel		= (VInt32)deserializer.ReadObject();
			_OffsetX		= (VSingle)deserializer.ReadObject();
			_OffsetY		= (VSingle)deserializer.ReadObject();
			_ScaleX			= (VSingle)deserializer.ReadObject();
			_ScaleY			= (VSingle)deserializer.ReadObject();
			_Rotation		= (VSingle)deserializer.ReadObject();
			_Amount			= (VSingle)deserializer.ReadObject();
			_Lift			= (VSingle)deserializer.ReadObject();
			_Gain			= (VSingle)deserializer.ReadObject();
			_Offset			= (VSingle)deserializer.ReadObject();
			_Random			= (VBoolean)deserializer.ReadObject();
			_RandomX		= (VSingle)deserializer.ReadObject();
			_RandomY		= (VSingle)deserializer.ReadObject();
		}

		/// <summary>
		/// Render parameters cached by Validate and read by TextureMask: percentages are divided by
		/// 100 and the angle is in radians.
		/// </summary>
		Vector2 paraTrans;
		Vector2 paraScale;
		float paraAngle;
		float paraGain;
		float paraLift;
		float paraOffset;
		Vector4 paraMix;
		bool paraInvert;
		float paraWetDry;
		IppSamplerType paraSampler;
		bool paraRandom;
		Vector2 paraRandomOffset;

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			if (groups.HasFlag(BGroup.A))
			{
				// For example, OffsetX 25 gives 0.25, ScaleX 200 gives 2, and Rotation 90 gives 90
				// × 2π / 360 ≈ 1.5708.
				paraTrans = new Vector2(OffsetX / 100.0f, OffsetY / 100.0f);
				paraScale = new Vector2(ScaleX / 100.0f, ScaleY / 100.0f);
				paraAngle = Rotation * (2 * (float)Math.PI) / 360.0f;
				paraGain = Gain / 100.0f;
				paraLift = Lift / 100.0f;
				paraOffset = Offset / 100.0f;
				// Only the bits in 14 decide the channel weights, so bits outside that mask don't
				// change the choice. L and any other combination fall back to the Rec. 709 luma
				// weights 0.2126, 0.7152 and 0.0722.
				switch ((int)Channel & 14)
				{
					case (int)IppMaskFlags.R: paraMix.Set(1, 0, 0, 0); break;
					case (int)IppMaskFlags.G: paraMix.Set(0, 1, 0, 0); break;
					case (int)IppMaskFlags.B: paraMix.Set(0, 0, 1, 0); break;
					case (int)IppMaskFlags.A: paraMix.Set(0, 0, 0, 1); break;
					case (int)IppMaskFlags.L:
					default: paraMix.Set(0.2126f, 0.7152f, 0.0722f, 0); break;
				}
				// The invert flag is read separately from the same Channel value.
				paraInvert = Channel.HasFlag(IppMaskFlags.Invert);
				paraWetDry = Amount / 100.0f;
				paraSampler = Sampler;
				paraRandom = Random;
				paraRandomOffset = new Vector2(RandomX / 100.0f, RandomY / 100.0f);
			}
		}

		private void TextureMask(IppBuilder bld, LayoutEngine layout, IppState tex, IppState groupHead, Matrix33ST? groupHeadMat)
		{
			float theta = paraAngle;
			// Subtracting 0.5 here and adding 0.5 back in texMat.l makes rotation and scale pivot
			// about the texture centre. With no rotation, scale 1 and OffsetX 0.25: transX is
			// -0.75, so l.x = 0.5 - 0.75 = -0.25.
			float transX = -0.5f - paraTrans.x;
			float transY = -0.5f - paraTrans.y;
			Matrix44A texMat;
			texMat = new Matrix44A();
			float displayAspectWithPixel = layout.displayAspectWithPixel;
			// Any scale with magnitude up to 1e-30 is replaced by ±1e-30, keeping its sign, to
			// avoid dividing by zero. Because Math.Sign(0) is 0, a zero scale becomes +1e-30.
			float 	sscaleX = Math.Abs(paraScale.x) > 1e-30  ? paraScale.x : 1e-30f * (Math.Sign(paraScale.x) < 0 ? -1.0f : 1.0f), 
					sscaleY = Math.Abs(paraScale.y) > 1e-30  ? paraScale.y : 1e-30f * (Math.Sign(paraScale.y) < 0 ? -1.0f : 1.0f);
			// The linear part divides by the scale, so a scale of 2 gives a coefficient of
			// cos(theta) / 2.
			texMat.i.x =  (float)Math.Cos(theta) / sscaleX;
			// The display aspect multiplies one off-diagonal term and divides the other, which
			// corrects rotation for non-square pixels. With theta 0 both terms are 0 and the
			// aspect has no effect.
			texMat.i.y =  (float)Math.Sin(theta) / sscaleY * displayAspectWithPixel;
			texMat.j.x = -(float)Math.Sin(theta) / sscaleX / displayAspectWithPixel;
			texMat.j.y =  (float)Math.Cos(theta) / sscaleY;
			texMat.l.x   = 0.5f + texMat.i.x * transX + texMat.j.x * transY;
			texMat.l.y   = 0.5f + texMat.i.y * transX + texMat.j.y * transY;
			// The texture matrix is combined with the layout's margin scale and translation.
			Matrix44A scaleMat = Matrix44A.Identity;
			scaleMat.i.x = layout.margin.s.x;
			scaleMat.j.y = layout.margin.s.y;
			scaleMat.l.x = layout.margin.t.x;
			scaleMat.l.y = layout.margin.t.y;
			texMat = Matrix44A.Mul(ref texMat, ref scaleMat);
			int takeTail = bld.NewTail(IppProcessType.Mask);
			IppSamplerType sampler = paraSampler;
			// The lift, gain and offset become two factors: (1 - lift) × gain and lift × gain +
			// offset. The defaults (lift 0, gain 1, offset 0) give 1 and 0. Lift 20% with gain
			// 100% gives 0.8 and 0.2.
			bld.Current.MaskTexture(takeTail, groupHead, tex, ref texMat, paraMix,
									(1.0f - paraLift) * paraGain, paraLift * paraGain + paraOffset, sampler, 
									paraRandom, paraRandomOffset.x, paraRandomOffset.y, groupHeadMat);
			// Invert and the amount (wet/dry) are applied to the same tail created for the mask
			// step.
			bld.Current.MaskInvert(takeTail, paraInvert, paraWetDry);
		}

		protected override void CreateIPPInternal(IppBuilder bld, LayoutEngine layout, Action prepare)
		{
			// When the texture is missing, empty, or has no valid handle, no mask step is added.
			if(Texture != null && !Texture.GetTextureEmpty())
			{
				VTexture vTexture = Texture.GetTexture();
				if (vTexture != null && vTexture.IsValid)
				{
					IppState tex = bld.MakeTexture(vTexture.Handle);
					TextureMask(bld, layout, tex, null, null);
				}
			}
		}

		/// <summary>
		/// This path is identical to CreateIPPInternal except that it forwards the group head and
		/// its optional matrix to MaskTexture.
		/// </summary>
		public override void CreateEffectGroupIPP(IppBuilder bld, LayoutEngine layout, IppState groupHead, Matrix33ST? groupHeadMat)
		{
			if(Texture != null && !Texture.GetTextureEmpty())
			{
				VTexture vTexture = Texture.GetTexture();
				if (vTexture != null && vTexture.IsValid)
				{
					IppState tex = bld.MakeTexture(vTexture.Handle);
					TextureMask(bld, layout, tex, groupHead, groupHeadMat);
				}
			}
		}

		/// <summary>
		/// Delegates to the texture source's own default edit member, or returns null when no
		/// texture is set.
		/// </summary>
		public override IMember DefaultEditMember { get { return Texture == null ? null : (Texture as IDynamicEdit).DefaultEditMember; } }

		public override Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			return Texture == null ? null : (Texture as IDynamicIcon).GetImage(classIconProvider, renderer);
		}


		/// <summary>
		/// Hides the base PRESETS with an empty list.
		/// </summary>
		internal static new readonly IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[0];
		#endregion
	}
}
