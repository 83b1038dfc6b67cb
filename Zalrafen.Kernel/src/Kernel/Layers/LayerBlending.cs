/*
 * Holds a layer's blending settings as change-tracked values: blend mode, opacity, two blocking
 * flags and a list of masks. It maps the stored mode onto the renderer's IppBlendMode and saves
 * everything through a versioned stream. When group A is flagged, Validate copies the current
 * values into plain fields, and CreateIPP then adds an effect group for each enabled mask. The
 * mode integer keeps the blend mode in its low byte and a separate flag in bit 0x100;
 * ConvertBlendMode masks that flag off, while BlendPremultiplied tests only that flag.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Kernel.Layers
{
	#region Definition

	[MetaData]
	public class LayerBlending : DeferrablePropertyGroup, IFlagRuntimeOptions
	{
		#region Blend Modes

		/// <summary>
		/// Values are stored as plain integers in _Mode and written to the stream, so renumbering
		/// entries changes what saved data means. Value 1 has no entry and converts to Source.
		/// </summary>
		[SuppressMessage("Microsoft.Naming", "CA1712:DoNotPrefixEnumValuesWithTypeName", Justification = "Reviewed.")]
		[SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", Justification = "Reviewed.")]
		public enum BlendModes
		{
			// Framebuffer always has premul alpha; texture can either be premul or not

			// Cs = source RGB color       Cd = destination RGB color
			// As = source alpha value     Ad = destination alpha value

			[GroupFlags(255, true, DisplayName = "Normal")]
			Normal = 0,
			[GroupFlags(255, true, DisplayName = "Darken")]
			Darken = 2,
			[GroupFlags(255, true, DisplayName = "Multiply")]
			Multiply,
			[GroupFlags(255, true, DisplayName = "Color Burn")]
			ColorBurn,
			[GroupFlags(255, true, DisplayName = "Linear Burn")]
			LinearBurn,
			[GroupFlags(255, true, DisplayName = "Darker Color")]
			DarkerColor,
			[GroupFlags(255, true, DisplayName = "Lighten")]
			Lighten,
			[GroupFlags(255, true, DisplayName = "Screen")]
			Screen,
			[GroupFlags(255, true, DisplayName = "Color Dodge")]
			ColorDodge,
			[GroupFlags(255, true, DisplayName = "Linear Dodge (add)")]
			LinearDodgeAdd,
			[GroupFlags(255, true, DisplayName = "Lighter Color")]
			LighterColor,
			[GroupFlags(255, true, DisplayName = "Overlay")]
			Overlay,
			[GroupFlags(255, true, DisplayName = "Soft Light")]
			SoftLight,
			[GroupFlags(255, true, DisplayName = "Hard Light")]
			HardLight,
			[GroupFlags(255, true, DisplayName = "Vivid Light")]
			VividLight,
			[GroupFlags(255, true, DisplayName = "Pin Light")]
			PinLight,
			[GroupFlags(255, true, DisplayName = "Hard Mix")]
			HardMix,
			[GroupFlags(255, true, DisplayName = "Difference")]
			Difference,
			[GroupFlags(255, true, DisplayName = "Exclusion")]
			Exclusion,
			[GroupFlags(255, true, DisplayName = "Subtract")]
			Subtract,
			[GroupFlags(255, true, DisplayName = "Divide")]
			Divide,
			[GroupFlags(255, true, DisplayName = "Hue")]
			Hue,
			[GroupFlags(255, true, DisplayName = "Saturation")]
			Saturation,
			[GroupFlags(255, true, DisplayName = "Color")]
			Color,
			[GroupFlags(255, true, DisplayName = "Luminosity")]
			Luminosity,
			[GroupFlags(255, true, DisplayName = "Linear Light")]
			LinearLight,

			[GroupFlags(255, true, DisplayName = "Pass Through")]
			PassThrough = byte.MaxValue,
			/// <summary>
			/// Bit 0x100 lies above the mode byte, so it can be OR-ed onto any mode without
			/// changing the low byte.
			/// </summary>
			[GroupFlags(0x100, false, DisplayName = "Texture is not pre-multiplied")]
			Premul = 0x100
		}

		/// <summary>
		/// Masks the mode with 0xFF before the switch so the 0x100 flag does not affect the result:
		/// Multiply | Premul is 0x103, and 0x103 &amp; 0xFF = 3 gives IppBlendMode.Multiply.
		/// Unlisted values such as 1 fall through default to Source, and PassThrough also becomes
		/// Source unless allowPassthrough is true.
		/// </summary>
		public static IppBlendMode ConvertBlendMode(BlendModes mode, bool allowPassthrough = false)
		{
			switch (mode & BlendModes.PassThrough)
			{
				default:
				case BlendModes.Normal: return IppBlendMode.Source;
				case BlendModes.Darken: return IppBlendMode.Darken;
				case BlendModes.Multiply: return IppBlendMode.Multiply;
				case BlendModes.ColorBurn: return IppBlendMode.ColorBurn;
				case BlendModes.LinearBurn: return IppBlendMode.LinearBurn;
				case BlendModes.DarkerColor: return IppBlendMode.DarkerColor;
				case BlendModes.Lighten: return IppBlendMode.Lighten;
				case BlendModes.Screen: return IppBlendMode.Screen;
				case BlendModes.ColorDodge: return IppBlendMode.ColorDodge;
				case BlendModes.LinearDodgeAdd: return IppBlendMode.LinearDodgeAdd;
				case BlendModes.LighterColor: return IppBlendMode.LighterColor;
				case BlendModes.Overlay: return IppBlendMode.Overlay;
				case BlendModes.SoftLight: return IppBlendMode.SoftLight;
				case BlendModes.HardLight: return IppBlendMode.HardLight;
				case BlendModes.VividLight: return IppBlendMode.VividLight;
				case BlendModes.PinLight: return IppBlendMode.PinLight;
				case BlendModes.HardMix: return IppBlendMode.HardMix;
				case BlendModes.Difference: return IppBlendMode.Difference;
				case BlendModes.Exclusion: return IppBlendMode.Exclusion;
				case BlendModes.Subtract: return IppBlendMode.Subtract;
				case BlendModes.Divide: return IppBlendMode.Divide;
				case BlendModes.Hue: return IppBlendMode.HSLHue;
				case BlendModes.Saturation: return IppBlendMode.HSLSaturation;
				case BlendModes.Color: return IppBlendMode.HSLColor;
				case BlendModes.Luminosity: return IppBlendMode.HSLLuminosity;
				case BlendModes.LinearLight: return IppBlendMode.LinearLight;
				case BlendModes.PassThrough: return allowPassthrough ? IppBlendMode.PassThrough : IppBlendMode.Source;
			}
		}

		#endregion

		#region Properties

		public override string StaticName { get { return DN; } }
		/// <summary>
		/// Builds text such as "Multiply 75%" for Mode = Multiply and Opacity = 75.4, because {1:0}
		/// rounds to a whole number. When any mask exists, a space and the localized masked label
		/// are appended.
		/// </summary>
		public override string DisplayName
		{
			get
			{
				int nMasks = _M.Value.Count;
				return string.Format("{0} {1:0}%{2}",
					Mode,
					Opacity,
					nMasks == 0 ? "" : " " + SR.Layer_Blending_Masked);
			}
		}

		public bool HasMasks { get { return _M.Value.Count > 0; } }

		/// <summary>
		/// Only the mode member is checked: the flag is read as a candidate BlendModes value and
		/// marked Error when the owning component is a BaseLayer that does not support it. Any
		/// other member, or a component that is not a BaseLayer, gets None.
		/// </summary>
		FlagRuntimeOption IFlagRuntimeOptions.GetOption(object member, int flag)
		{
			if (member != null && object.Equals(_Mode, member))
			{
				var bb = Component as BaseLayer;
				if (bb != null && !bb.IsSupportedBlendMode((BlendModes)flag))
				{
					return FlagRuntimeOption.Error;
				}
			}
			return FlagRuntimeOption.None;
		}

		#endregion

		#region Setup

		public LayerBlending(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }

		/// <summary>
		/// New groups start with Normal, 100% opacity, not blocked, blocking on full transparency
		/// enabled and an empty mask list. Blocked alone is registered under BGroup.BLOCKED; the
		/// others use BGroup.A.
		/// </summary>
		protected override void CreateMembers()
		{
			base.CreateMembers();

			_Mode = new VInt32(BGroup.A, Component, 0) { Favored = true, };
			_Opacity = new VSingle(BGroup.A, Component, 100f) { Favored = true, };
			_Blocked = new VBoolean(BGroup.BLOCKED, Component, false) { Favored = true, };
			_BlockOnFullTransparency = new VBoolean(BGroup.A, Component, true) { Favored = true, };
			_M = new VGroupPropertyList<PgIppBaseMask>(this, BGroup.A);
		}

		#endregion

		////////////////////////////////////////////////////////////////////////////   Values

		#region Values

		// Mode

		protected VInt32 _Mode;

		[VCategory("Blending")]
		[Sort(10, 0)]
		public BlendModes Mode { get { return (BlendModes)_Mode.Value; } set { _Mode.SetValue((int)value); } }
		/// <summary>
		/// The default depends on the component: layer groups reset to PassThrough and every other
		/// component to Normal. ShouldSerializeValue uses the same split to report whether the mode
		/// differs from that default.
		/// </summary>
		private void ResetMode() { if (Component is LayerGroup) _Mode.SetValue((int)BlendModes.PassThrough); else _Mode.SetValue((int)BlendModes.Normal); }
		private bool ShouldSerializeValue() { if (Component is LayerGroup) return Mode != BlendModes.PassThrough; else return Mode != BlendModes.Normal; }

		/// <summary>
		/// Calls ConvertBlendMode with allowPassthrough left false, so a PassThrough mode comes out
		/// as Source here.
		/// </summary>
		public IppBlendMode IppBlendMode { get { return ConvertBlendMode(Mode); } }
		public bool BlendPremultiplied { get { return (Mode & BlendModes.Premul) != 0; } }

		// Opacity

		internal VSingle _Opacity;

		/// <summary>
		/// Opacity runs from 0 to 100 in percent, not 0 to 1; Validate treats exactly 100 as no
		/// change.
		/// </summary>
		[VCategory("Blending")]
		[Sort(15, 0)]
		[MinMax(0f, 100f)]
		[DefaultValue(100f)]
		[Percentage]
		public float Opacity { get { return _Opacity.Value; } set { _Opacity.SetValue(value); } }

		// Blocked

		internal VBoolean _Blocked;

		[VCategory("Blending")]
		[Sort(20, 0)]
		[DefaultValue(false)]
		public bool Blocked { get { return _Blocked.Value; } set { _Blocked.SetValue(value); } }


		// BlockOnFullTransparency

		internal VBoolean _BlockOnFullTransparency;

		[VCategory("Blending")]
		[Sort(20, 0)]
		[DefaultValue(true)]
		public bool BlockOnFullTransparency { get { return _BlockOnFullTransparency.Value; } set { _BlockOnFullTransparency.SetValue(value); } }

		// FX

		protected VGroupPropertyList<PgIppBaseMask> _M;

		[PropertyGroupOption(typeof(PgIppMask), typeof(PgIppMaskVignette), typeof(PgIppMaskBorder), Label = "Mask")]
		[Sort(30, 0)]
		[VBindable(VBindableSupport.None)]
		public IGroupPropertyList<PgIppBaseMask> M { get { return _M.Value; } }
		internal VGroupPropertyList<PgIppBaseMask> FXProperty { get { return _M; } }
		#endregion

		////////////////////////////////////////////////////////////////////////////   Serialization

		#region Serialization

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			// Version 3 layout is mode, opacity, blocked, mask list, then
			// block-on-full-transparency. Deserialize reads in this same order, so any new value
			// has to be appended at the end with a higher version.
			serializer.WriteVersion(3);
			serializer.Write(_Mode);
			serializer.Write(_Opacity);
			serializer.Write(_Blocked);
			serializer.Write(_M);
			serializer.Write(_BlockOnFullTransparency);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			// Version 1 data has no mask list, which leaves _M null until OnDeserialization
			// creates an empty one. Data before version 3 lacks the transparency flag, which then
			// defaults to true as in CreateMembers.
			byte ver = deserializer.ReadVersion(3);
			_Mode = (VInt32)deserializer.ReadObject();
			_Opacity = (VSingle)deserializer.ReadObject();
			_Blocked = (VBoolean)deserializer.ReadObject();
			if (ver >= 2) _M = (VGroupPropertyList<PgIppBaseMask>)deserializer.ReadObject();
			if (ver >= 3) _BlockOnFullTransparency = (VBoolean)deserializer.ReadObject();
			else _BlockOnFullTransparency = new VBoolean(BGroup.A, Component, true) { Favored = true, };
		}

		protected override void OnDeserialization(object sender)
		{
			// Creates the empty mask list before the base handler runs, so _M is non-null by the
			// time that handler is called.
			if (_M == null) _M = new VGroupPropertyList<PgIppBaseMask>(this, BGroup.A);
			base.OnDeserialization(sender);
		}

		#endregion

		////////////////////////////////////////////////////////////////////////////   Validation

		#region Validation

		internal BlendModes mode;
		internal float opacity;
		internal bool blockOnFullTransparency;
		internal IGroupPropertyList<PgIppBaseMask> masks;
		internal bool hasEffect;

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			// The snapshot fields are refreshed only when BGroup.A is flagged; other calls keep
			// their previous values.
			if (groups.HasFlag(BGroup.A))
			{
				mode = Mode;
				opacity = Opacity;
				blockOnFullTransparency = BlockOnFullTransparency;
				masks = M;
				// Any difference from the plain case counts as an effect. Multiply, Normal with
				// the 0x100 flag (0x100 != 0), opacity 99.9 or a single mask each set hasEffect;
				// Normal at 100 with no masks leaves it false.
				hasEffect = mode != BlendModes.Normal || opacity != 100 || (masks != null && masks.Count > 0);
			}

			base.Validate(renderer, device, ref groups);
		}

		#endregion

		////////////////////////////////////////////////////////////////////////////   IPP

		#region IPP

		internal void CreateIPP(IppBuilder ippBuilder, LayoutEngine layout, Action prepare, IppState passState, Matrix33ST? passMat)
		{
			// Nothing is added when the group is disabled or has no masks.
			if (!IsEnabled) return;

			if (_M.Value.Count == 0) return;

			foreach (var mask in _M.Value.Items)
			{
				if (mask != null && mask.IsEnabled)
				{
					// prepare runs once before each enabled mask, so three enabled masks call it
					// three times. Null or disabled entries are skipped without calling it.
					prepare();
					mask.CreateEffectGroupIPP(ippBuilder, layout, passState, passMat);
				}
			}
		}

		#endregion
	}

	#endregion
}
