/*
 * Extends the base-colour lighting option with emissive and ambient colours and a set of option
 * bits, and uses them to switch the device into lit Gouraud or flat shading. Validate caches the
 * colours and options, then calls the base Validate for the base colour and opacity. Setup
 * replaces the base Setup entirely: it saves opacity, two-sided lighting and vertex colour mode,
 * then configures material, shade mode and lighting. Restore undoes each of these steps.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using System;
using System.Runtime.Serialization;
using Zalrafen.Kernel.Engine;
using SlimDX;

namespace Zalrafen.Kernel.Nodes.Material
{
	[MetaData]
	public class PgLightingGouraud : PgLightingBaseColor
	{
		#region Members
		protected VColor	_Emissive;
		protected VColor	_Ambient;
		protected VInt32	_Options;
		#endregion

		// Temp
		[Flags]
		public enum OptionsEnum
		{
			/// <summary>
			/// Bit flags tested in Setup; they can be combined, and each GroupFlags value equals
			/// its own bit.
			/// </summary>
			None = 0,

			[GroupFlags(1, false)]
			FlatShading = 1 << 0,
			
			[GroupFlags(2, false)]
			TwoSided = 1 << 1,
			
			[GroupFlags(4, false)]
			VertexColorToBase = 1 << 2,
			
			[GroupFlags(8, false)]
			BlackDiffuse = 1 << 3,
		}
		/// <summary>
		/// Cached by Validate for Setup; options holds a copy of Options so Setup reads no members
		/// directly.
		/// </summary>
		protected Color4 ambient;
		protected Color4 emissive;
		protected OptionsEnum options;

		#region Static Name & Display Name
		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return ""; } }
		#endregion

		#region Properties
		[VBindable]
		[WithAlpha(false)]
		[VisualAttribute(VisualFlag.RepaintAll)]
		[System.ComponentModel.DefaultValue(typeof(System.Drawing.Color), "Black")]
		[SortAttribute(3, 1)]
		public System.Drawing.Color Emissive
		{
			get { return _Emissive.Value; }
			set { _Emissive.SetValue(value); }
		}

		[VBindable]
		[WithAlpha(false)]
		[VisualAttribute(VisualFlag.RepaintAll)]
		[System.ComponentModel.DefaultValue(typeof(System.Drawing.Color), "Black")]
		[SortAttribute(4, 1)]
		public System.Drawing.Color Ambient
		{
			get { return _Ambient.Value; }
			set { _Ambient.SetValue(value); }
		}

		[VBindable]
		[System.ComponentModel.DefaultValue(OptionsEnum.None)]
		[SortAttribute(5, 1)]
		public OptionsEnum Options
		{
			get { return (OptionsEnum)_Options.Value; }
			set { _Options.SetValue((int)value); }
		}
		#endregion

		private static Color4 BLACK = new Color4(0);

		#region Constructor
		public PgLightingGouraud(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }
		#endregion

		#region Create
		protected override void CreateMembers()
		{
			base.CreateMembers();
			// Emissive and ambient default to black and, unlike the base members, are not marked
			// Favored.
			_Emissive = new VColor(BGroup.A, Component, System.Drawing.Color.Black);
			_Ambient = new VColor(BGroup.A, Component, System.Drawing.Color.Black);
			_Options = new VInt32(BGroup.A, Component, 0);
		}
		#endregion

		#region Serialize
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Ambient is written before Emissive; Deserialize reads them back in the same order.
			serializer.WriteVersion(2);
			serializer.Write(_Ambient);
			serializer.Write(_Emissive);
			serializer.Write(_Options);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			var version = deserializer.ReadVersion(2);
			_Ambient = (VColor)deserializer.ReadObject();
			_Emissive = (VColor)deserializer.ReadObject();
			// Version 1 streams carry no options, which then default to 0, all bits clear.
			if (version >= 2)
			{
				_Options = (VInt32)deserializer.ReadObject();
			}
			else
			{
				_Options = new VInt32(BGroup.A, Component, 0);
			}
		}
		#endregion

		#region Validate
		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			if (groups.HasFlag(BGroup.A))
			{
				// Masking with 0xffffff drops the alpha byte, so the cached colours carry only
				// RGB.
				ambient = new Color4(Ambient.ToArgb() & 0xffffff);
				emissive = new Color4(Emissive.ToArgb() & 0xffffff);

				options = Options;
			}
			// Called after the local conversion so the base can cache baseColor and opacity and
			// add BGroup.pg to groups.
			base.Validate(renderer, device, ref groups);
		}
		#endregion

		#region Setup
		/// <summary>
		/// Kept apart from the base class's saved opacity because this Setup does not call the base
		/// Setup.
		/// </summary>
		float oldOpacity;
		bool oldTwoSidedLighting;
		VertexColorMode oldVertexColorMode;
		public override void Setup(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode, MaterialContext mtrl)
		{
			float alpha = ((absNode as IAbsAlpha)?.AlphaValue) ?? 1.0f;

			oldOpacity = device.GfxState.MtrlOpacity;
			oldTwoSidedLighting = device.GfxState.TwoSidedLighting;
			// Saved every time so Restore can write it back, even though Setup changes it only
			// when VertexColorToBase is set.
			oldVertexColorMode = device.GfxState.VertexColorMode;

			// BlackDiffuse is passed as a flag to SetupBase; baseColor comes from the base
			// Validate.
			device.VRS.Material.SetupBase(alpha, VRelation.Absolute, emissive, baseColor, ambient, (options & OptionsEnum.BlackDiffuse) != 0);
			// Specular is turned off; FlatShading selects Flat shading, otherwise Gouraud is used.
			device.VRS.MaterialOptions.SetupSpecularAndShadeMode(false, ((options & OptionsEnum.FlatShading) != 0) ? ShadeMode.Flat : ShadeMode.Gouraud);
			device.VRS.RenderOptions.SetupLight(true);
			device.GfxState.MtrlOpacity = opacity;

			device.GfxState.TwoSidedLighting = (options & OptionsEnum.TwoSided) != 0;
			if ((options & OptionsEnum.VertexColorToBase) != 0)
				device.GfxState.VertexColorMode = VertexColorMode.DiffuseInMaterialKa;
		}
		#endregion

		#region Restore
		public override void Restore(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
		{
			// Each of these three Restore calls matches one setup call on Material,
			// MaterialOptions and RenderOptions.
			device.VRS.Material.Restore();
			device.VRS.MaterialOptions.Restore();
			device.VRS.RenderOptions.Restore();
			device.GfxState.MtrlOpacity = oldOpacity;

			device.GfxState.TwoSidedLighting = oldTwoSidedLighting;
			device.GfxState.VertexColorMode = oldVertexColorMode;
		}
		#endregion
	} // Class PgLightingGouraud : PgLightingBaseColor
} // namespace
