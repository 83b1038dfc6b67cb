/*
 * Defines a material lighting option that carries a flat base colour and an opacity percentage as
 * editable, serialized members. Validate converts them to render-ready values, and a paired Setup
 * and Restore pushes those values onto the device and later takes them off. Validate must run with
 * BGroup.A before Setup, or the cached baseColor and opacity still hold older values. The same
 * cached colour drives a swatch icon that is rebuilt only when the colour changes. The three
 * static presets change only the colour.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using System;
using System.Runtime.Serialization;
using Zalrafen.Kernel.Engine;
using Zalrafen.Designer.Shared;

namespace Zalrafen.Kernel.Nodes.Material
{
	[MetaData]
	public class PgLightingBaseColor : PgLightingModel, IDynamicIcon, IDynamicEdit
	{

		#region Members
		/// <summary>
		/// Backing members created in CreateMembers or replaced on Deserialize; both belong to
		/// BGroup.A, the group Validate checks.
		/// </summary>
		protected internal VColor		_BaseColor;
		protected VSingle _Opacity;
		#endregion

		// Temp
		protected Vector3 baseColor;
		/// <summary>
		/// Together with baseColor above, a render-ready copy filled by Validate and read by Setup
		/// and GetImage; both keep their old values until a Validate call sees BGroup.A.
		/// </summary>
		protected float opacity;

		#region Static Name & Display Name
		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return ""; } }
		#endregion

		#region Properties
		[VBindable()]
		[System.ComponentModel.DefaultValue(typeof(System.Drawing.Color), "White")]
		[WithAlpha(false)]
		[SortAttribute(2, 1)]
		public System.Drawing.Color BaseColor
		{
			get { return _BaseColor.Value; }
			set { _BaseColor.SetValue(value); }
		}

		[VBindable]
		[System.ComponentModel.DefaultValue(100f)]
		[MinMax(0, 100, 0.2f)]
		[Percentage]
		[SortAttribute(3, 1)]
		public float Opacity
		{
			get { return _Opacity.Value; }
			set { _Opacity.SetValue(value); }
		}
		#endregion

		#region Constructor
		public PgLightingBaseColor(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }
		#endregion

		#region Create
		protected override void CreateMembers()
		{
			base.CreateMembers();
			_BaseColor = new VColor(BGroup.A, this.Component, System.Drawing.Color.White) { Favored = true };
			_Opacity = new VSingle(BGroup.A, Component, 100.0f) { Favored = true };
		}
		#endregion

		#region Serialize
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Version 2 added _Opacity after _BaseColor; the write order must match the read order
			// in Deserialize.
			serializer.WriteVersion(2);
			serializer.Write(_BaseColor);
			serializer.Write(_Opacity);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			var version = deserializer.ReadVersion(2);
			_BaseColor = (VColor)deserializer.ReadObject();
			// Streams written with version 1 hold no opacity, so it is recreated at the 100
			// percent default, as in CreateMembers.
			if (version >= 2)
			{
				_Opacity = (VSingle)deserializer.ReadObject();
			}
			else
			{
				_Opacity = new VSingle(BGroup.A, Component, 100.0f) { Favored = true };
			}
		}
		#endregion

		#region Validate
		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			if (groups.HasFlag(BGroup.A))
			{
				// Scales the 0–255 channels to 0–1, so Orange (255,165,0) becomes (1, 0.647, 0);
				// Opacity 50 becomes 0.5 through float division.
				baseColor.Set(BaseColor.R / 255.0f, BaseColor.G / 255.0f, BaseColor.B / 255.0f);				
				opacity = Opacity / 100;

				// Adds BGroup.pg to the caller's groups; derived overrides that call this method
				// after their own work pass it on as well.
				groups |= BGroup.pg;
			}
		}
		#endregion

		#region Setup
		/// <summary>
		/// Device opacity saved by Setup so Restore can put it back, which makes Setup and Restore
		/// a required pair.
		/// </summary>
		float oldOpacity;
		public override void Setup(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode, MaterialContext mtrl)
		{
			// Nodes that do not implement IAbsAlpha render at full alpha 1.
			float alpha = ((absNode as IAbsAlpha)?.AlphaValue) ?? 1.0f;

			oldOpacity = device.GfxState.MtrlOpacity;
			device.VRS.Material.SetupBase(alpha, VRelation.Absolute, baseColor);
			device.GfxState.MtrlOpacity = opacity;
		}
		#endregion

		#region Restore
		public override void Restore(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
		{
			device.VRS.Material.Restore();
			device.GfxState.MtrlOpacity = oldOpacity;
		}
		#endregion

		System.Drawing.Bitmap icon = null;
		Vector3 iconColor;

		#region IDynamicEdit
		public IMember DefaultEditMember { get { return _BaseColor; } }
		#endregion

		#region IDynamicIcon
		public override System.Drawing.Image GetImage(Zalrafen.Kernel.CModel.IClassIconProvider classIconProvider, VRenderer renderer)
		{
			// Rebuilds only on first use or when Validate has changed baseColor since the last
			// drawing; otherwise the cached bitmap is returned.
			if (icon == null || !iconColor.Equals(baseColor))
			{
				int size = UIStyle.IconSize;
				iconColor = baseColor;
				var i = new System.Drawing.Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
				using (var g = System.Drawing.Graphics.FromImage(i))
				{
					g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
					// OR with -16777216 sets the top byte, the alpha in FromArgb's packed ARGB
					// value, so the swatch is drawn opaque.
					using (var brw = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb((int)baseColor.GetColor() | -16777216)))
					{
						// Sizes scale from a 32-pixel design: at size 32 the fill sits at 6,6 and
						// spans 19, at size 16 it sits at 3,3 and spans 9.
						int p = (size * 6) / 32, w = (size * 19) / 32;
						g.FillEllipse(brw, p, p, w, w);
					}
					
					using (System.Drawing.Pen pen = new System.Drawing.Pen(Global.GLOBALBRIDGE?.ForegroundIcon1 ?? System.Drawing.Color.Black, 1.5f))
					{
						// The outline is drawn after the fill and is larger, from 4,4 spanning 23
						// at size 32, so it rings the swatch.
						int p = (size * 4) / 32, w = (size * 23) / 32;
						g.DrawEllipse(pen, p, p, w, w);
					}
				}

				icon = i;
			}

			return icon;
		}
		#endregion

		#region Presets

		/// <summary>
		/// Presets set only BaseColor; opacity keeps its default.
		/// </summary>
		public static PropertyGroupPreset PRESET_WHITE = new PropertyGroupPreset<PgLightingBaseColor>("White",
			(pg) =>
			{
				pg.BaseColor = System.Drawing.Color.White;
			});
		public static PropertyGroupPreset PRESET_GRAY = new PropertyGroupPreset<PgLightingBaseColor>("Gray",
			(pg) =>
			{
				pg.BaseColor = System.Drawing.Color.DarkGray;
			});
		public static PropertyGroupPreset PRESET_ORANGE = new PropertyGroupPreset<PgLightingBaseColor>("Orange",
			(pg) =>
			{
				pg.BaseColor = System.Drawing.Color.Orange;
			});
		#endregion
	} // Class PgLightingBaseColor : PgLightingModel
} // namespace
