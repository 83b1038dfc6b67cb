/*
 * Holds specular color, sharpness, roughness and a flag tying specular power to roughness, on top
 * of the Gouraud lighting group. Validate copies the group-A properties into clamped cached
 * fields. Setup saves the previous device values, then pushes the cached fields into the device
 * material and GfxState with the BlinnPhongStretched model, and Restore writes the saved values
 * back. Deserialize reads older stream versions by creating defaults for members they lack. It
 * also parks a boolean found only in versions below 2 as late data, which OnDeserialization
 * disposes. PgLightingIncidence reuses the cached specular, sharpness and roughness fields.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Kernel.Nodes.Material
{/*meta<classinfo scd="guid://c71fbcd3-6393-433f-aa75-5ce69a2ff04a"><base scd="guid://ef8a28d2-4cdb-438e-a746-dea57a968c4e" /><version>9</version><link scd="guid://445c14a4-8b6d-4976-9fe7-edfbbc8fbaa8"><file path="Kernel/Nodes/Material/PgLighting.scd.cs">PropertyGroup</file></link></classinfo>*/

	[MetaData]
	public class PgLightingPhong : PgLightingGouraud
	{
		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return ""; } }

		/*meta<PropertyList>*/
		/*meta<VMemberDecl scd="guid://69d3c228-b521-4f71-8690-8b7e318c1b67" name="Specular" visibility="Public"><type>Zalrafen.Kernel.CModel.VColor</type><serialization><version scd="guid://d6badf0b-9469-4f1c-bfc1-9bd4a6bcdd9c" deprecated="3">4</version><newMember /></serialization><attribute type="VBindable" />/Category("Material")/DefaultValue(typeof(DColor), "White")/WithAlpha(false)/Sort(4, 2)</VMemberDecl>*/
		protected VColor _Specular;

		[VBindable]
		[VCategory("Material")]
		[DefaultValue(typeof(System.Drawing.Color), "White")]
		[WithAlpha(false)]
		[Sort(4, 2)]
		public System.Drawing.Color Specular
		{
			get { return _Specular.Value; }
			set { _Specular.SetValue(value); }
		}
		/*meta VMemberDecl scd="guid://69d3c228-b521-4f71-8690-8b7e318c1b67" name="Specular" visibility="Public"/*/


		/*meta<VMemberDecl scd="guid://5dd8772c-0d3f-499d-bd3a-ff3ec127d759" name="Sharpness" visibility="Public"><type>Zalrafen.Kernel.CModel.VSingle</type><serialization><version scd="guid://d6badf0b-9469-4f1c-bfc1-9bd4a6bcdd9c" deprecated="4">3</version><newMember /></serialization>/Category("Material")/DefaultValue(30.0f)/MinMax(1.0, 100.0)/Sort(6, 2)</VMemberDecl>*/
		protected VSingle _Sharpness;

		/// <summary>
		/// Validate also clamps this to 1–100 before use, so the cached sharpness handed to the
		/// device stays in that range.
		/// </summary>
		[VCategory("Material")]
		[DefaultValue(30.0f)]
		[MinMax(1.0f, 100.0f, 1.0f)]
		[Sort(6, 2)]
		public float Sharpness { get { return _Sharpness.Value; } set { _Sharpness.SetValue(value); } }
		/*meta VMemberDecl scd="guid://5dd8772c-0d3f-499d-bd3a-ff3ec127d759" name="Sharpness" visibility="Public"/*/


		/*meta<VMemberDecl scd="guid://8e8ef946-7159-4c46-a527-330ff733d7e4" name="Roughness" visibility="Public"><type>Zalrafen.Kernel.CModel.VSingle</type><serialization><version scd="guid://d6badf0b-9469-4f1c-bfc1-9bd4a6bcdd9c" deprecated="5">3</version></serialization>/Category("Material")/DefaultValue(0.0f)/MinMax(0.0, 1.0, 0.002)/Sort(7, 2)</VMemberDecl>*/
		protected VSingle _Roughness;

		/// <summary>
		/// Validate clamps this to 0–1. Streams older than version 3 get 1.0 here instead of the
		/// 0.0 default.
		/// </summary>
		[VCategory("Material")]
		[DefaultValue(0.0f)]
		[MinMax(0.0f, 1.0f, 0.002f)]
		[Sort(7, 2)]
		public float Roughness { get { return _Roughness.Value; } set { _Roughness.SetValue(value); } }
		/*meta VMemberDecl scd="guid://8e8ef946-7159-4c46-a527-330ff733d7e4" name="Roughness" visibility="Public"/*/


		/*meta<VMemberDecl scd="guid://0fa7cc57-27da-4bb8-b850-fe77d17fba74" name="SpecularPowerFromRoughness" visibility="Public"><type>Zalrafen.Kernel.CModel.VBoolean</type><serialization><version scd="guid://d6badf0b-9469-4f1c-bfc1-9bd4a6bcdd9c" deprecated="4">3</version><newMember /></serialization>/Category("Material")/DefaultValue(false)/Sort(5, 2)</VMemberDecl>*/
		protected VBoolean _SpecularPowerFromRoughness;

		/// <summary>
		/// When set, Validate hides Sharpness in the editor, and Setup sends flag value 1 to the
		/// device.
		/// </summary>
		[VCategory("Material")]
		[DefaultValue(false)]
		[Sort(5, 2)]
		public bool SpecularPowerFromRoughness { get { return _SpecularPowerFromRoughness.Value; } set { _SpecularPowerFromRoughness.SetValue(value); } }
		/*meta VMemberDecl scd="guid://0fa7cc57-27da-4bb8-b850-fe77d17fba74" name="SpecularPowerFromRoughness" visibility="Public"/*/
		/*meta>*/

		LightingModel Model;
		/// <summary>
		/// Cached copies filled by Validate for group A. Setup reads these, so Validate must have
		/// run for group A before the first Setup.
		/// </summary>
		protected SlimDX.Color4 specular; /* == _Specular */
		protected float sharpness; /* == _Sharpness*/
		protected float roughness; /* _Roughness */
		protected bool specPowerFromRoughness; /* _SpecularPowerFromRoughness */

		/// <summary>
		/// Device state captured by Setup and written back by Restore. There is one slot per value,
		/// so Setup and Restore calls must alternate.
		/// </summary>
		LightingModel oldModel;
		byte oldFlags;
		float oldOpacity;
		float oldRoughness;
		bool oldTwoSidedLighting;
		VertexColorMode oldVertexColorMode;

		/*meta<Constructors text="default" />*/
		public PgLightingPhong( IGroupProperty groupProperty, PropertyGroupPreset preset )
			: base( groupProperty, preset )
		{
		}
		/*meta </Constructors>*/

		/*meta<CreateMembers>*/
		protected override void CreateMembers()
		{
			base.CreateMembers();

			// These defaults match the DefaultValue attributes: white, 30, 0 and false.
			_Specular = new VColor( BGroup.A, Component, Color.White );
			_Sharpness = new VSingle( BGroup.A, Component, 30.0f );
			_Roughness = new VSingle( BGroup.A, Component, 0.0f );
			_SpecularPowerFromRoughness = new VBoolean( BGroup.A, Component, false );
		}
		/*meta </CreateMembers>*/


		protected override void Serialize( ISerializer serializer, System.Runtime.Serialization.StreamingContext context ) 
		{
			base.Serialize( serializer, context );
			// Version 4 covers all four members; Deserialize checks the stream version to read
			// older layouts.
			serializer.WriteVersion( 4 );

			serializer.Write( _Specular );
			serializer.Write( _Sharpness );
			serializer.Write( _Roughness );
			serializer.Write(_SpecularPowerFromRoughness);
		}


		protected override void Deserialize( IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context ) 
		{
			base.Deserialize( deserializer, context );
			var version = deserializer.ReadVersion( 4 );
			_Specular = (VColor) deserializer.ReadObject();
			_Sharpness = (VSingle) deserializer.ReadObject();

			// Streams below version 2 hold an extra boolean between Sharpness and Roughness. It
			// must be read to keep the reader aligned, and it is stored as late data under
			// "_BlinnPhong" for OnDeserialization.
			if (version < 2)
				deserializer.AddLateData(this, "_BlinnPhong",(VBoolean) deserializer.ReadObject());

			// Version 3 added Roughness and version 4 the power flag; members a stream lacks are
			// created new. For example, a version 2 stream reads only Specular and Sharpness and
			// ends with Roughness 1.0 and the flag false.
			if (version >= 3)
				_Roughness = (VSingle)deserializer.ReadObject();
			else 
				_Roughness = new VSingle(BGroup.A, Component, 1.0f);

			if (version >= 4)
				_SpecularPowerFromRoughness = (VBoolean)deserializer.ReadObject();
			else
				_SpecularPowerFromRoughness = new VBoolean(BGroup.A, Component, false); 
		}


		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);

			var deserializer = sender as IDeserializer;
			VBoolean gpbv;
			// Disposes the legacy boolean stored during Deserialize, if one was found.
			if (deserializer.TryGetLateData(this, "_BlinnPhong", out gpbv))
				gpbv.Dispose();
		}

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			if (groups.HasFlag(BGroup.A))
			{
				Model = LightingModel.BlinnPhongStretched;
				// Keeps only the RGB bits and clears alpha: White, 0xFFFFFFFF, becomes 0x00FFFFFF.
				specular = new SlimDX.Color4(Specular.ToArgb() & 0x00FFFFFF);
				// For example, a stored Sharpness of 150 is used as 100, and a Roughness of -0.2
				// is used as 0.
				sharpness = Misc.Clamp(Sharpness, 1 , 100);
				roughness = Misc.Clamp(Roughness, 0, 1);
				specPowerFromRoughness = SpecularPowerFromRoughness;

				// Editors are refreshed only when the hidden state actually changes, not on every
				// validation.
				if (_Sharpness.Hidden != specPowerFromRoughness)
				{
					_Sharpness.Hidden = specPowerFromRoughness;
					Global.GLOBALBRIDGE?.RefreshEditors(this, false);
				}
			}

			// The base runs after this class has cached its own values.
			base.Validate(renderer, device, ref groups);
		}


		public override void Setup(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode, MaterialContext mtrl)
		{
			float alpha = (absNode as IAbsAlpha)?.AlphaValue ?? 1;

			// Saves each GfxState value overwritten below so that Restore can return it.
			oldModel = device.GfxState.LightingModel;
			oldFlags = device.GfxState.LightingModelFlags;
			oldOpacity = device.GfxState.MtrlOpacity;			
			oldTwoSidedLighting = device.GfxState.TwoSidedLighting;
			oldRoughness = device.GfxState.MtrlRoughness;
			oldVertexColorMode = device.GfxState.VertexColorMode;

			device.VRS.Material.SetupBase( alpha, VRelation.Absolute, emissive, baseColor,  ambient, specular, sharpness, 
										   (options & OptionsEnum.BlackDiffuse) != 0 );
			device.VRS.MaterialOptions.SetupSpecularAndShadeMode( true, (options & OptionsEnum.FlatShading) != 0 ? ShadeMode.Flat : ShadeMode.Smooth );
			device.VRS.RenderOptions.SetupLight(true);

			device.GfxState.MtrlOpacity = opacity;

			device.GfxState.LightingModel = Model;
			// The flag byte is 1 when SpecularPowerFromRoughness was set at the last group-A
			// Validate, else 0.
			device.GfxState.LightingModelFlags = (byte)(specPowerFromRoughness ? 1 : 0);

			device.GfxState.TwoSidedLighting = (options & OptionsEnum.TwoSided) != 0;
			device.GfxState.MtrlRoughness = roughness;
			if ((options & OptionsEnum.VertexColorToBase) != 0)
				device.GfxState.VertexColorMode = VertexColorMode.DiffuseAlpha;
		}


		/// <summary>
		/// Mirrors Setup. Unlike PgLightingIncidence.Restore, it does not touch the lighting
		/// textures, because this Setup never sets them.
		/// </summary>
		public override void Restore(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
		{
			device.VRS.MaterialOptions.Restore();
			device.VRS.Material.Restore();
			device.VRS.RenderOptions.Restore();

			device.GfxState.LightingModel = oldModel;
			device.GfxState.LightingModelFlags = oldFlags;
			device.GfxState.MtrlOpacity = oldOpacity;
			device.GfxState.TwoSidedLighting = oldTwoSidedLighting;
			device.GfxState.MtrlRoughness = oldRoughness;
			device.GfxState.VertexColorMode = oldVertexColorMode;
		}
	}
}
