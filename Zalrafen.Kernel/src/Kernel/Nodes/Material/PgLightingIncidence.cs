/*
 * Defines a material lighting group that shades through two texture sources, a diffuse one and an
 * optional specular one, on top of the Phong group it derives from. CreateMembers builds the four
 * extra group-A members. Presets assign internal image files to them, and Serialize and
 * Deserialize stream them after the base data in the same order. Validate passes on to the base,
 * which caches specular, sharpness and roughness. Setup then saves the device lighting state into
 * private fields, pushes the Incidence model with its flag byte and texture handles, and Restore
 * writes the saved values back, so each Setup must be followed by one Restore before the next
 * Setup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Sys;
using System.Xml.Serialization;

namespace Zalrafen.Kernel.Nodes.Material
{/*meta<classinfo scd="guid://36d8c120-3ad3-4d6b-913e-c0aa1f53d16b"><base scd="guid://c71fbcd3-6393-433f-aa75-5ce69a2ff04a" /><version>7</version><link scd="guid://445c14a4-8b6d-4976-9fe7-edfbbc8fbaa8"><file path="Kernel/Nodes/Material/PgLightingIncidence.scd.cs">PropertyGroup</file></link></classinfo>*/

	[MetaData]
	public class PgLightingIncidence : PgLightingPhong
	{
		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return ""; } }

		/*meta<PropertyList>*/
		/*meta<VMemberDecl scd="guid://7a4aa8ad-0f2e-4ab6-9970-8b35b3398aaf" name="DiffuseTexture" visibility="Public"><type>Zalrafen.Kernel.CModel.VGroupProperty, Zalrafen.Kernel.CModel</type><serialization><version scd="guid://d6badf0b-9469-4f1c-bfc1-9bd4a6bcdd9c" deprecated="1">4</version></serialization><attribute type="VBindable" all="" /><type other="PropertyGroup" /><options><option>typeof(PgTextureLoader)</option><option>typeof(PgTextureProperty)</option><option>typeof(PgGradient1D)</option><option>typeof(PgSvgFileLoaderWS)</option><option>typeof(PgSvgTextLoaderWS)</option><option>typeof(PgTextureAnimationLoader)</option><option>typeof(PgTextureStripLoader)</option><option>typeof(PgInternalTexture)</option></options>/Sort(10, 0)</VMemberDecl>*/
		protected VGroupProperty<PgTextureSource> _DiffuseTexture;

		/// <summary>
		/// No "None" entry is offered here, unlike SpecularTexture, so the editor always keeps some
		/// diffuse source, and Setup reads this property without a null check.
		/// </summary>
		[VBindable(VBindableSupport.None)]
		[Sort(10, 0)]
		[PropertyGroupOption(typeof(PgTextureLoader),
												 typeof(PgTextureProperty),
												 typeof(PgGradient1D),
												 typeof(PgSvgFileLoaderWS),
												 typeof(PgSvgTextLoaderWS),
												 typeof(PgTextureAnimationLoader),
												 typeof(PgTextureStripLoader),
												 typeof(PgInternalTexture))]
		public PgTextureSource DiffuseTexture
		{
			get { return _DiffuseTexture.Value; }
			set { _DiffuseTexture.SetValue(value); }
		}
		/*meta VMemberDecl scd="guid://7a4aa8ad-0f2e-4ab6-9970-8b35b3398aaf" name="DiffuseTexture" visibility="Public"/*/

		/*meta<VMemberDecl scd="guid://4576c5db-b9e3-4dc1-8559-d8fe33ac7276" name="SpecularTexture" visibility="Public"><type>Zalrafen.Kernel.CModel.VGroupProperty</type><attribute type="VBindable" all="" /><type other="PropertyGroup" /><options><option>typeof(PgTextureLoader)</option><option>typeof(PgTextureProperty)</option><option>typeof(PgGradient1D)</option><option>typeof(PgSvgFileLoaderWS)</option><option>typeof(PgSvgTextLoaderWS)</option><option>typeof(PgTextureAnimationLoader)</option><option>typeof(PgTextureStripLoader)</option><option>typeof(PgInternalTexture)</option></options>/Sort(11, 0)</VMemberDecl>*/
		protected VGroupProperty<PgTextureSource> _SpecularTexture;

		/// <summary>
		/// The leading "None" option lets the editor clear the specular source; Setup handles that
		/// by passing TextureHandle.Null and leaving flag bit 0x02 unset.
		/// </summary>
		[VBindable(VBindableSupport.None)]
		[Sort(11, 0)]
		[PropertyGroupOption("None", typeof(PgTextureLoader),
															typeof(PgTextureProperty),
															typeof(PgGradient1D),
															typeof(PgSvgFileLoaderWS),
															typeof(PgSvgTextLoaderWS),
															typeof(PgTextureAnimationLoader),
															typeof(PgTextureStripLoader),
															typeof(PgInternalTexture))]
		public PgTextureSource SpecularTexture
		{
			get { return _SpecularTexture.Value; }
			set { _SpecularTexture.SetValue(value); }
		}
		/*meta VMemberDecl scd="guid://4576c5db-b9e3-4dc1-8559-d8fe33ac7276" name="SpecularTexture" visibility="Public"/*/


		/*meta<VMemberDecl scd="guid://1cb98bbd-4b4a-4ff1-8f9c-3613367506aa" name="FlipSpecularUv" visibility="Public"><type>Zalrafen.Kernel.CModel.VBoolean</type><serialization><version scd="guid://d6badf0b-9469-4f1c-bfc1-9bd4a6bcdd9c" deprecated="1">3</version><newMember /></serialization>/Sort(12, 0)/DefaultValue(false)</VMemberDecl>*/
		protected VBoolean _FlipSpecularUv;

		/// <summary>
		/// Setup turns this into bit 0x04 of the lighting flag byte.
		/// </summary>
		[Sort(12, 0)]
		[DefaultValue(false)]
		public bool FlipSpecularUv { get { return _FlipSpecularUv.Value; } set { _FlipSpecularUv.SetValue(value); } }
		/*meta VMemberDecl scd="guid://1cb98bbd-4b4a-4ff1-8f9c-3613367506aa" name="FlipSpecularUv" visibility="Public"/*/


		/*meta<VMemberDecl scd="guid://7b952fcf-1af0-4997-8476-b20bd4b3130c" name="FullRange" visibility="Public"><type>Zalrafen.Kernel.CModel.VBoolean</type><serialization><version scd="guid://d6badf0b-9469-4f1c-bfc1-9bd4a6bcdd9c" deprecated="1">3</version><newMember /></serialization>/Sort(13, 0)/DefaultValue(true)</VMemberDecl>*/
		protected VBoolean _FullRange;

		/// <summary>
		/// Setup turns this into bit 0x01 of the lighting flag byte; the true default matches the
		/// value given in CreateMembers.
		/// </summary>
		[Sort(13, 0)]
		[DefaultValue(true)]
		public bool FullRange { get { return _FullRange.Value; } set { _FullRange.SetValue(value); } }
		/*meta VMemberDecl scd="guid://7b952fcf-1af0-4997-8476-b20bd4b3130c" name="FullRange" visibility="Public"/*/
		/*meta>*/

		/*meta<Constructors text="default" />*/
		public PgLightingIncidence( IGroupProperty groupProperty, PropertyGroupPreset preset )
			: base( groupProperty, preset )
		{
		}
		/*meta </Constructors>*/

		LightingModel oldModel;
		/// <summary>
		/// These fields and the ones around them hold device state captured by Setup and written
		/// back by Restore. They are separate from PgLightingPhong's private copies, because this
		/// class calls neither the base Setup nor the base Restore. Each value has one slot, so a
		/// second Setup before Restore would overwrite what was saved.
		/// </summary>
		TextureHandle oldTex0;
		TextureHandle oldTex1;
		byte oldFlags;
		float oldOpacity;
		float oldRoughness;
		bool oldTwoSidedLighting;
		VertexColorMode oldVertexColorMode;

		/*meta<Presets context="MaterialPresets">*/
		public static System.Collections.Generic.IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[]
		{
			new PropertyGroupPreset<PgLightingIncidence>("Phong",
				pg =>
				{
					// Each preset sets files only on sources that are already PgTextureLoader
					// instances; other source types keep their own settings while FullRange and
					// FlipSpecularUv are still set.
					if (pg.DiffuseTexture is PgTextureLoader)
						((PgTextureLoader)pg.DiffuseTexture).File = UriEx.FromAbsoluteUri("internal://Images/Incidence1dLambert2.png");
					// A cleared specular source is first replaced by a loader so the next check
					// can assign its file; without this step, a preset applied after choosing
					// "None" would leave specular empty.
					if(pg.SpecularTexture == null)
						pg._SpecularTexture.SelectPreset<PgTextureLoader>(null);
					if (pg.SpecularTexture is PgTextureLoader)
						((PgTextureLoader)pg.SpecularTexture).File = UriEx.FromAbsoluteUri("internal://Images/Incidence1dSpecular.png");
					pg.FullRange = true;
					pg.FlipSpecularUv = true;
				}),

			new PropertyGroupPreset<PgLightingIncidence>("BlueBack",
				pg =>
				{
					if (pg.DiffuseTexture is PgTextureLoader)
						((PgTextureLoader)pg.DiffuseTexture).File = UriEx.FromAbsoluteUri("internal://Images/Incidence1dLambertBlueBack.png");
					if(pg.SpecularTexture == null)
						pg._SpecularTexture.SelectPreset<PgTextureLoader>(null);
					if (pg.SpecularTexture is PgTextureLoader)
						((PgTextureLoader)pg.SpecularTexture).File = UriEx.FromAbsoluteUri("internal://Images/Incidence1dSpecular.png");
					pg.FullRange = true;
					pg.FlipSpecularUv = true;
				}),

			new PropertyGroupPreset<PgLightingIncidence>("Rainbow",
				pg =>
				{
					if (pg.DiffuseTexture is PgTextureLoader)
						((PgTextureLoader)pg.DiffuseTexture).File = UriEx.FromAbsoluteUri("internal://Images/Incidence1dLambert2.png");
					if(pg.SpecularTexture == null)
						pg._SpecularTexture.SelectPreset<PgTextureLoader>(null);
					if (pg.SpecularTexture is PgTextureLoader)
						((PgTextureLoader)pg.SpecularTexture).File = UriEx.FromAbsoluteUri("internal://Images/Incidence1dRainbow.png");
					pg.FullRange = true;
					pg.FlipSpecularUv = true;
				}),			

			new PropertyGroupPreset<PgLightingIncidence>("Anisotropic",
				pg =>
				{
					if (pg.DiffuseTexture is PgTextureLoader)
						((PgTextureLoader)pg.DiffuseTexture).File = UriEx.FromAbsoluteUri("internal://Images/IncidenceDiffAniso.png");
					// Unlike the other presets, this one assigns no specular file: a loader source
					// is passed to the two-argument SelectPreset with nulls, and non-loader
					// sources are left as they are.
					if (pg.SpecularTexture is PgTextureLoader)
						pg._SpecularTexture.SelectPreset( null, null);
					pg.FullRange = true;
					pg.FlipSpecularUv = false;
				}),

			new PropertyGroupPreset<PgLightingIncidence>("Colorful",
				pg =>
				{
					if (pg.DiffuseTexture is PgTextureLoader)
						((PgTextureLoader)pg.DiffuseTexture).File = UriEx.FromAbsoluteUri("internal://Images/IncidenceDiff.png");
					if(pg.SpecularTexture == null)
						pg._SpecularTexture.SelectPreset<PgTextureLoader>(null);
					if (pg.SpecularTexture is PgTextureLoader)
						((PgTextureLoader)pg.SpecularTexture).File = UriEx.FromAbsoluteUri("internal://Images/IncidenceSpec.png");
					pg.FullRange = true;
					pg.FlipSpecularUv = false;
				}),
		};
		/*meta>*/

		/*meta<CreateMembers>*/
		/*meta<Predecessor classref="Zalrafen.Kernel.Nodes.Material.PgLightingPhong, Zalrafen.Kernel/Zalrafen.Kernel.Nodes.Material.PgLightingPhong" /> */
		protected override void CreateMembers()
		{
			base.CreateMembers();

			// All four members are tagged with group A, the group that the Validate overrides test
			// before caching values.
			_DiffuseTexture = new VGroupProperty<PgTextureSource>(this, BGroup.A);
			_SpecularTexture = new VGroupProperty<PgTextureSource>(this, BGroup.A);
			_FlipSpecularUv = new VBoolean(BGroup.A, Component, false);
			_FullRange = new VBoolean(BGroup.A, Component, true);

			// Both sources start as texture loaders, so a new instance has a non-null
			// DiffuseTexture for Setup, and presets can set file paths directly.
			_DiffuseTexture.SelectPreset<PgTextureLoader>(null);
			_SpecularTexture.SelectPreset<PgTextureLoader>(null);
		}
		/*meta </Predecessor>*/
		/*meta</CreateMembers>*/

		/*meta<Serialize>*/
		/*meta<Predecessor classref="Zalrafen.Kernel.Nodes.Material.PgLightingPhong, Zalrafen.Kernel/Zalrafen.Kernel.Nodes.Material.PgLightingPhong" /> */
		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			// Base data is written first, with its own version, ahead of this class's version 1
			// block; Deserialize must read in exactly this order.
			base.Serialize(serializer, context); /*meta Predecessor */
			serializer.WriteVersion(1);

			serializer.Write(_DiffuseTexture);
			serializer.Write(_SpecularTexture);
			serializer.Write(_FlipSpecularUv);
			serializer.Write(_FullRange);
		}
		/*meta </Predecessor>*/


		//*meta<Predecessor classref="Zalrafen.Kernel.Nodes.Material.PgLightingPhong, Zalrafen.Kernel/Zalrafen.Kernel.Nodes.Material.PgLightingPhong" /> */
		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context); /*meta Predecessor */
			// Only version 1 exists for this block, so the four members are read unconditionally
			// in the order Serialize wrote them.
			var version = deserializer.ReadVersion(1);

			_DiffuseTexture = (VGroupProperty<PgTextureSource>)deserializer.ReadObject();
			_SpecularTexture = (VGroupProperty<PgTextureSource>)deserializer.ReadObject();
			_FlipSpecularUv = (VBoolean)deserializer.ReadObject();
			_FullRange = (VBoolean)deserializer.ReadObject();
		}
		/*meta </Predecessor>*/
		/*meta</Serialize>*/


		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			if (groups.HasFlag(BGroup.A))
			{
			}

			// The base Validate does the group-A caching of specular, sharpness and roughness that
			// Setup hands to the device, so it must still run.
			base.Validate(renderer, device, ref groups);
		}


		public override void Setup(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode, MaterialContext mtrl)
		{
			// Nodes that implement IAbsAlpha supply their alpha; any other node renders with 1.
			float alpha = (absNode as IAbsAlpha)?.AlphaValue ?? 1;

			// The state saved here is exactly what the lines below overwrite, so Restore can put
			// each value back.
			oldModel = device.GfxState.LightingModel;
			oldFlags = device.GfxState.LightingModelFlags;

			oldTex0 = device.GfxState.LightingModelTex0;
			oldTex1 = device.GfxState.LightingModelTex1;

			oldOpacity = device.GfxState.MtrlOpacity;			
			oldTwoSidedLighting = device.GfxState.TwoSidedLighting;
			oldRoughness = device.GfxState.MtrlRoughness;
			oldVertexColorMode = device.GfxState.VertexColorMode;

			var diffHandle = DiffuseTexture.GetTextureHandle();
			// A missing specular source yields TextureHandle.Null, whose IsValid decides flag bit
			// 0x02 below.
			var specHandle = SpecularTexture != null ? SpecularTexture.GetTextureHandle() : TextureHandle.Null;

			// specular and sharpness are the values cached by PgLightingPhong.Validate; emissive,
			// baseColor, ambient, options and opacity are inherited from further up the hierarchy.
			device.VRS.Material.SetupBase( alpha, VRelation.Absolute, emissive, baseColor,  ambient, specular, sharpness, 
											(options & OptionsEnum.BlackDiffuse) != 0 );
			device.VRS.MaterialOptions.SetupSpecularAndShadeMode( true, (options & OptionsEnum.FlatShading) != 0 ? ShadeMode.Flat : ShadeMode.Smooth );

			// Flag byte for the Incidence model: 0x01 for FullRange, 0x02 when a valid specular
			// handle exists, 0x04 for FlipSpecularUv. For example, FullRange on, specular set to
			// "None" and flip on give 0x01 | 0x04 = 0x05.
			byte flags = 0;
			if (FullRange)
				flags |= 0x01;
			// The bit follows the resolved handle rather than the property, so a selected specular
			// source that yields no valid handle also leaves it clear.
			if (specHandle.IsValid)
				flags |= 0x02;
			if (FlipSpecularUv)
				flags |= 0x04;

			device.GfxState.LightingModel = LightingModel.Incidence;
			device.GfxState.LightingModelFlags = flags;

			device.GfxState.LightingModelTex0 = diffHandle;
			device.GfxState.LightingModelTex1 = specHandle;

			device.GfxState.MtrlOpacity = opacity;

			device.GfxState.TwoSidedLighting = (options & OptionsEnum.TwoSided) != 0;
			device.GfxState.MtrlRoughness = roughness;
			// The vertex color mode changes only when this option is set; otherwise the current
			// mode stays, and Restore writes back the saved one either way.
			if ((options & OptionsEnum.VertexColorToBase) != 0)
				device.GfxState.VertexColorMode = VertexColorMode.DiffuseAlpha;

			device.VRS.RenderOptions.SetupLight(true);
		}


		/// <summary>
		/// Undoes Setup: the three VRS blocks restore themselves, then each GfxState value saved in
		/// Setup is written back, including both lighting textures.
		/// </summary>
		public override void Restore(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
		{
			device.VRS.MaterialOptions.Restore();
			device.VRS.Material.Restore();
			device.VRS.RenderOptions.Restore();

			device.GfxState.LightingModel = oldModel;
			device.GfxState.LightingModelFlags = oldFlags;
			device.GfxState.LightingModelTex0 = oldTex0;
			device.GfxState.LightingModelTex1 = oldTex1;
			device.GfxState.MtrlOpacity = oldOpacity;
			device.GfxState.TwoSidedLighting = oldTwoSidedLighting;
			device.GfxState.MtrlRoughness = oldRoughness;
			device.GfxState.VertexColorMode = oldVertexColorMode;
		}
	}
}
