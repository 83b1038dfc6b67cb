#region Using directives

using System;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Layers;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using System.Drawing;
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Windows.Forms;
using System.Linq;

#endregion
namespace Zalrafen.Kernel.Layers 
{

	[MetaData]
	public class PgIppMaskedGroup : PgIppEffect
	{
		static internal readonly IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[]
		{
		};

		protected VSingle _Margin;
		protected VGroupProperty<LayerBlending> _Blending;
		protected VGroupProperty<PgIppBaseMask> _Mask;
		protected VGroupPropertyList<PgIppEffect> _FX;

		public PgIppMaskedGroup(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
		{
		}

		protected override void CreateMembers()
		{
			base.CreateMembers();

			_Mask = new VGroupProperty<PgIppBaseMask>(this, BGroup.A) { Favored = true };
			_Blending = new VGroupProperty<LayerBlending>(this, BGroup.A) { Favored = true};
			_FX = new VGroupPropertyList<PgIppEffect>(this, BGroup.A) { Favored = true};
			_Margin = new VSingle(BGroup.B, Component, 0);
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			// Serialize and Deserialize must keep this same order. Blending was added in version 2
			// and Margin in version 3, so Deserialize reads them only from those versions on.
			serializer.WriteVersion(3);
			serializer.Write(_Mask);
			serializer.Write(_FX);
			serializer.Write(_Blending);
			serializer.Write(_Margin);
		}


		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			// Reads in the order Serialize writes; older streams get the same defaults
			// CreateMembers builds.
			int version = deserializer.ReadVersion(3);
			_Mask = (VGroupProperty<PgIppBaseMask>)deserializer.ReadObject();
			_FX = (VGroupPropertyList<PgIppEffect>)deserializer.ReadObject();
			
			if (version >= 2)
				_Blending = (VGroupProperty<LayerBlending>)deserializer.ReadObject();
			else
				_Blending = new VGroupProperty<LayerBlending>(this, BGroup.A) { Favored = true };
			
			if (version >= 3)
				_Margin = (VSingle)deserializer.ReadObject();
			else
				_Margin = new VSingle(BGroup.B, Component, 0);
		}

		#region Margin

		/// <summary>
		/// Validated copy of Margin that GetMargin returns. It is only refreshed in Validate, so it
		/// can lag behind a newly set Margin.
		/// </summary>
		float _margin;

		/// <summary>
		/// The reduction of the effect footprint in percent, optimization for masked groups.
		/// 
		/// Reducing the Margin will reduce the horizontal and vertical range of the obtained footprint, making the group 
		/// pass less pixels on to the rest of the pipeline. This will increase rendering performance if following IPP nodes
		/// are computationally intensive. The default margin is 0 and can be safely used with effects ending in a sort of 
		/// "bounding box" shape. This excludes effects ranging to all directions, such as blurs. Use the default margin if
		/// unsure.
		/// </summary>
		[SortAttribute(1, 0)]
		[DefaultValue(0.0f)]
		[MinMax(0.0f, 50.0f /*Percentage*/, 0.2f)]
		[Percentage]
		public float Margin
		{
			get { return _Margin.Value; }
			set { _Margin.SetValue(value); }
		}

		public float GetMargin()
		{
			return _margin;
		}

		#endregion
		#region Blending

		/// <summary>
		/// The blending mode that is called back when the result image of the group is merged with the parent layer
		/// Defaults to null which results in a default "Mix" operation.
		/// </summary>
		[VBindable(VBindableSupport.None)]
		[PropertyGroupOption("None", new []{ typeof(LayerBlending) }, UIDisabled = false)]
		[SortAttribute(5, 0)]
		public LayerBlending Blending
		{
			get { return _Blending.Value; }
			set {
				_Blending.SetValue(value);
			}
		}

		#endregion
		#region Mask

		/// <summary>
		/// This mask will be applied to the entire group effect, regardless of the mask images attached to individual effects within the group.
		/// It allows to isolate a specific region of the group effect, and composite it over the unaffected original group content.
		/// </summary>
		[VBindable(VBindableSupport.None)]
		[SortAttribute(10, 0)]
		[PropertyGroupOption("None", new [] { typeof(PgIppMask), typeof(PgIppMaskVignette), typeof(PgIppMaskBorder), typeof(PgIppMaskSelf) })]
		public virtual PgIppBaseMask Mask
		{
			get { return _Mask.Value; }
			set { _Mask.SetValue(value); }
		}

		#endregion
		#region FX

		/// <summary>List of effects in this group. These effects are applied one after another
		/// in one single operation.
		/// As the list property is the only property of this group, you can write effects directly below this group if you'd prefer.</summary>
		[SortAttribute(20, 0)]
		[PropertyGroupOption(new[]{ typeof(PropertyGroupOptionBreak), typeof(PgIppMaskedGroup), typeof(PgIppMask), typeof(PgIppMaskVignette), typeof(PgIppMaskBorder), // Masks/Group
										typeof(PropertyGroupOptionBreak), typeof(PgIppGray), typeof(PgIppInvert), typeof(PgIppLiftGain), typeof(PgIppHSV), typeof(PgIppGain), // Color
										typeof(PropertyGroupOptionBreak), typeof(PgIppDropshadow), typeof(PgIppMosaic2), typeof(PgIppBlur), typeof(PgIppGlare), typeof(PgIppCrashZoom), // Blur
										typeof(PgIppRgbNoise), typeof(PgIppFeedback), typeof(PgIppDelay), typeof(PgIppPosterizeRGB),typeof(PgIppPosterizeHSV), typeof(PgIppEdgeDetect), // Generic Effects
										typeof(PpIppColorDiffKey), // Key Effects
										typeof(PropertyGroupOptionBreak), typeof(PgIppUvLens), typeof(PgIppUvRationalLens),typeof(PgIppUvDistort), typeof(PgIppUvChroma), typeof(PgIppUvBump), typeof(PgIppUvNoise), typeof(PgIppUvPolar), typeof(PgIppUvKaleidoscope) } // Uv Effects
										, TableLayout = ToolStripItemDisplayStyle.Text
										, Breaks = "Group/Masks;Color;+Effects;+Distortion"
										, Label = "Effect"
										)]
		public IGroupPropertyList<PgIppEffect> FX
		{
			get { return _FX.Value; }
		}

		internal VGroupPropertyList<PgIppEffect> FXProperty
		{
			get { return _FX; }
		}
		#endregion

		#region Display

		public override string StaticName { get { return DN; } }

		public override string DisplayName
		{
			get 
			{
				// Counts every list entry, including disabled effects.
				int nFX = FX.Count;	
				if (nFX == 0)
					return SR.Layer_Effect_Group_Empty;
				var mask = Mask;
				string result = nFX == 1 ? SR.Layer_Effect_Group_One_Effect : string.Format(SR.Layer_Effect_Group_Multiple_Effects, nFX);
				if (mask?.IsEnabled==true)
					result += " " + string.Format(SR.Layer_Effect_Group_MaskedBy, mask.DisplayName);
				return result;
			}
		}

		#endregion
		#region Effect flags

		public override PgIppEffect.EffectFlag EffectFlags
		{
			get
			{
				PgIppEffect.EffectFlag flags = PgIppEffect.EffectFlag.None;
				// Union of the flags of all non-null entries, so the group reports whatever any
				// inner effect needs.
				foreach (VGroupProperty<PgIppEffect> entry in FX)
				{
					if (entry != null && entry.Value != null)
						flags |= entry.Value.EffectFlags;
				}
				return flags;
			}
		}

		#endregion
		#region Validate

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			// Group A holds the mask, blending and effect list, and group B holds Margin; a change
			// to either can alter the effective margin.
			if (((groups & BGroup.A) != 0) || ((groups & BGroup.B) != 0))
			{
				// All is true for an empty list too, so a group with no enabled effect gets margin
				// 0. Otherwise Margin is clamped to the 0 to 50 percent range of its MinMax
				// attribute; a stored 70 becomes 50.
				_margin = FX.Items.All(effect => !effect.IsEnabled) ? 0.0f : Misc.Clamp(Margin, 0, 50);

			}

			base.Validate(renderer, device, ref groups);
			groups |= BGroup.pg;
		}

		#endregion

		public override Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			return classIconProvider.GetClassIcon(typeof(LayerGroup));
		}

		#region IPP
		protected override bool WantCreateIPP
		{
			get
			{
				// An empty or disabled group builds no IPP nodes at all.
				return _FX != null && _FX.Value.Count > 0 && IsEnabled;
			}
		}

		protected override void CreateIPPInternal(IppBuilder ippBuilder, LayoutEngine layout, Action prepare)
		{
			LayerBlending blending = Blending;
			float blendOpacity = 0.0f;

			if (blending != null)
			{
				// A disabled blending behaves exactly like no blending.
				if (!blending.IsEnabled)
				{
					blending = null;
				}
				else
				{
					blendOpacity = blending.Opacity;

					// Returns before any inner effect is built, so at 0 opacity the whole group
					// contributes nothing.
					if (blending.BlockOnFullTransparency && blendOpacity == 0.0f)
					{
						return;
					}
				}
			}

			PgIppBaseMask mask = Mask;

			// A disabled mask is treated as absent for both the blend and the effect path.
			if (mask != null && !mask.IsEnabled)
			{
				mask = null;
			}

			IppState groupMaskHead = null;
			IppBuilderState stateBeforeMask = new IppBuilderState();

			if (blending != null)
			{
				// The saved state becomes the blend base that LoadState restores after the
				// effects.
				ippBuilder.Seal();

				// We are blending. We remember the current state
				ippBuilder.SaveState(out stateBeforeMask);
			}
			else if (mask != null)
			{
				// We are not blending, but there is a mask.
				groupMaskHead = ippBuilder.Current;

				ippBuilder.Seal();
				ippBuilder.NewHead(IppSampleMode.Interpolated, false, false);
			}

			// Effects are chained in list order, each building on the previous result.
			foreach (PgIppEffect effect in _FX.Value.Items)
			{
				effect.CreateIPP(ippBuilder, layout, prepare);
			}


			if (blending != null)
			{
				// Blending: create mask after the group effect. Otherwise would mask not work with blending
				if (mask != null)
				{
					// The mask is built after the effects so it limits the group result before
					// blending, not the content it is blended with.
					mask.CreateIPP(ippBuilder, layout, prepare);
				}

				ippBuilder.Seal();

				// Captured before LoadState replaces Current with the saved state.
				IppState stateAfterMask = ippBuilder.Current;

				// Take state back before mask, as we want to blend with that, not with the mask

				ippBuilder.LoadState(ref stateBeforeMask);

				// Blend
				int tail = ippBuilder.NewTail(IppProcessType.Merge_Unspecified);
				// Opacity is in percent and the blend takes a fraction; 50 becomes 0.5.
				ippBuilder.Current.TailBlend(tail, stateAfterMask, blending.IppBlendMode, blendOpacity / 100f, IppSamplerType.InterpolatedStencilMixed, blending.BlendPremultiplied, false);
			}
			else
			{
				// We are in "effect mode": either still need to closed mask, as there is no parent to close it
				// or reset the original mask
				if (mask != null)
				{
					mask.CreateEffectGroupIPP(ippBuilder, layout, groupMaskHead, null);
				}
			}
		}
		#endregion
	}

}
