/*
 * Material element that turns on per-vertex Perlin noise in the device state and feeds it
 * animation, amount, bias, UV scale, falloff and an octave count. Members are editable and
 * serialized, and Validate turns them into cached flags and floats when BGroup.A is set. Setup
 * saves the device's previous noise state and writes the cached one; Restore puts the previous
 * state back. Setup must precede Restore, and the parameter values are saved and restored only
 * when noise was already enabled.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Zalrafen.Kernel.Nodes.Material
{
	[MetaData]
	public class PgPerlinVertexNoise : PgMaterialElement, IDynamicIcon
	{
		#region Members
		protected VBoolean _ApproximateNormals;
		protected VSingle _Animate;
		protected VSingle _Amount;
		protected VSingle _Bias;
		protected VSingle _ScaleUV;
		protected VInt32 _Octaves;
		protected VSingle _Falloff;
		#endregion

		#region Temp
		/// <summary>
		/// Cached by Validate and written to the device by Setup.
		/// </summary>
		VertexPerlinEnum		flags;
		float					animate;
		float					amount;
		float					bias;
		float					scaleuv;
		float					falloff;
		#endregion

		// Save states
		VertexPerlinEnum		oldFlags;
		/// <summary>
		/// Previous device values, meaningful only when oldFlags had Enabled set.
		/// </summary>
		float					oldAnimate;
		float					oldAmount;
		float					oldBias;
		float					oldScaleUV;
		float					oldFalloff;

		#region Static Name & Display Name
		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return ""; } }
		#endregion

		#region Properties

		[SortAttribute(11, 1)]
		[VBindable(VBindableSupport.None)]
		[System.ComponentModel.DefaultValue(true)]
		public bool ApproximateNormals
		{
			get { return _ApproximateNormals.Value; }
			set { _ApproximateNormals.SetValue(value); }
		}

		[SortAttribute(12, 1)]
		[VBindable]
		[System.ComponentModel.DefaultValue(0f)]
		[MinMax(float.MinValue, float.MaxValue, 0.01f)]
		public float Animate
		{
			get { return _Animate.Value; }
			set { _Animate.SetValue(value); }
		}

		[SortAttribute(13, 1)]
		[VBindable]
		[System.ComponentModel.DefaultValue(1f)]
		[MinMax(float.MinValue, float.MaxValue, 0.01f)]
		public float Amount
		{
			get { return _Amount.Value; }
			set { _Amount.SetValue(value); }
		}

		[SortAttribute(14, 1)]
		[VBindable]
		[System.ComponentModel.DefaultValue(0f)]
		[MinMax(float.MinValue, float.MaxValue, 0.01f)]
		public float Bias
		{
			get { return _Bias.Value; }
			set { _Bias.SetValue(value); }
		}

		[SortAttribute(14, 1)]
		[VBindable]
		[System.ComponentModel.DefaultValue(1f)]
		[MinMax(float.MinValue, float.MaxValue, 0.01f)]
		public float ScaleUV
		{
			get { return _ScaleUV.Value; }
			set { _ScaleUV.SetValue(value); }
		}

		/// <summary>
		/// Not bindable, unlike the float settings; Validate clamps it to 1–4 when packing it into
		/// the flags.
		/// </summary>
		[SortAttribute(21, 1)]
		[System.ComponentModel.DefaultValue(1)]
		[MinMax(1, 4)]
		public int Octaves
		{
			get { return _Octaves.Value; }
			set { _Octaves.SetValue(value); }
		}

		[SortAttribute(22, 1)]
		[VBindable]
		[System.ComponentModel.DefaultValue(1f)]
		[MinMax(float.MinValue, float.MaxValue, 0.01f)]
		public float Falloff
		{
			get { return _Falloff.Value; }
			set { _Falloff.SetValue(value); }
		}
		#endregion


		#region Constructor
		public PgPerlinVertexNoise(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }
		#endregion

		#region Create
		protected override void CreateMembers()
		{
			base.CreateMembers();
			_ApproximateNormals = new VBoolean(BGroup.A, Component, true);
			_Animate = new VSingle(BGroup.A, Component, 0f);
			_Amount = new VSingle(BGroup.A, Component, 1f);
			_Bias = new VSingle(BGroup.A, Component, 0f);
			_ScaleUV = new VSingle(BGroup.A, Component, 1f);
			_Octaves = new VInt32(BGroup.A, Component, 1);
			_Falloff = new VSingle(BGroup.A, Component, 1f);
		}
		#endregion

		#region Serialize
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Members are written in a fixed order that Deserialize reads back one for one.
			serializer.WriteVersion(1);
			serializer.Write(_ApproximateNormals);
			serializer.Write(_Animate);
			serializer.Write(_Amount);
			serializer.Write(_Bias);
			serializer.Write(_ScaleUV);
			serializer.Write(_Octaves);
			serializer.Write(_Falloff);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			var version = deserializer.ReadVersion(1);
			_ApproximateNormals = (VBoolean)deserializer.ReadObject();
			_Animate = (VSingle)deserializer.ReadObject();
			_Amount = (VSingle)deserializer.ReadObject();
			_Bias = (VSingle)deserializer.ReadObject();
			_ScaleUV = (VSingle)deserializer.ReadObject();
			_Octaves = (VInt32)deserializer.ReadObject();
			_Falloff = (VSingle)deserializer.ReadObject();
		}
		#endregion

		#region Validate
		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			if (groups.HasFlag(BGroup.A))
			{
				// Enabled is set on every Validate, so this element always turns noise on.
				flags = VertexPerlinEnum.Enabled;
				if (ApproximateNormals)
					flags |= VertexPerlinEnum.ApproximateNormals;

				int octaves = Octaves;
				// The octave count is stored from bit 4 upward as count minus 1, after clamping to
				// 1–4: Octaves 3 gives (3−1)<<4 = 32.
				int o = ((Misc.Clamp(octaves, 1, 4) - 1) << 4);
				flags |= ((VertexPerlinEnum)(byte)o);
				animate = Animate;
				amount = Amount;
				// Stored as a reciprocal: ScaleUV 2 gives 0.5, and 0 gives infinity under float
				// division.
				scaleuv = 1.0f/ScaleUV;
				falloff = Falloff;
				bias = 0;
				// Bias is summed over the octaves, with each term scaled by falloff: amount 1,
				// Bias 0.5, falloff 0.5 and 3 octaves give 0.5+0.25+0.125 = 0.875. The loop uses
				// the unclamped Octaves, so a count of 0 or less leaves bias at 0.
				float tmpAmount = amount * Bias;
				for (int i = 0; i < octaves; i++)
				{
					bias += tmpAmount;
					tmpAmount *= falloff;
				}
			}
		}
		#endregion

		#region Setup
		public override void Setup(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode, MaterialContext mtrl)
		{
			oldFlags = device.GfxState.VertexPerlin;

			// Parameters are saved only if noise was active; when it was off, Restore disables it
			// again and leaves this element's values in the device.
			if ((oldFlags & VertexPerlinEnum.Enabled) != 0)
			{
				oldAnimate = device.GfxState.VertexPerlinAnimate;
				oldAmount = device.GfxState.VertexPerlinAmount;
				oldBias = device.GfxState.VertexPerlinBias;
				oldFalloff = device.GfxState.VertexPerlinFalloff;
				oldScaleUV = device.GfxState.VertexPerlinScaleUv;
			}

			device.GfxState.VertexPerlin = flags;
			device.GfxState.VertexPerlinAnimate = animate;
			device.GfxState.VertexPerlinAmount = amount;
			device.GfxState.VertexPerlinBias = bias;
			device.GfxState.VertexPerlinFalloff = falloff;
			device.GfxState.VertexPerlinScaleUv = scaleuv;
		}
		#endregion

		#region Restore
		public override void Restore(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
		{
			// Flags are always restored; the parameters only under the same condition Setup used
			// to save them.
			device.GfxState.VertexPerlin = oldFlags;
			if ((oldFlags & VertexPerlinEnum.Enabled) != 0)
			{
				device.GfxState.VertexPerlinAnimate = oldAnimate;
				device.GfxState.VertexPerlinAmount = oldAmount;
				device.GfxState.VertexPerlinBias = oldBias;
				device.GfxState.VertexPerlinFalloff = oldFalloff;
				device.GfxState.VertexPerlinScaleUv = oldScaleUV;
			}
		}
		#endregion

		#region IDynamicIcon
		/// <summary>
		/// Returns this class's icon regardless of the runtime type.
		/// </summary>
		public System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			return classIconProvider.GetClassIcon(typeof(PgPerlinVertexNoise));
		}

		/// <summary>
		/// No member is offered as the default edit target.
		/// </summary>
		public virtual IMember DefaultEditMember { get { return null; } }
		#endregion
		/// <summary>
		/// No presets are defined for this element.
		/// </summary>
		internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[]
		{
		};
	} // Class PgPerlinVertexNoise : PgMaterialElement
} // namespace
