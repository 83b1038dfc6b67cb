using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ComponentModel;

using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using System.Drawing;
using System;

namespace Zalrafen.Kernel.Nodes.Material
{
	[MetaData]
	public class PgImageBasedLighting : PgMaterialStage
	{
		#region Inner Classes

		[MetaData]
		public class PgSkyBoxEnvironment : PgImageBasedLighting
		{
			#region Public Methods

			public PgSkyBoxEnvironment(IGroupProperty groupProperty, PropertyGroupPreset preset)
				: base(groupProperty, preset)
			{
			}

			#endregion // Public Methods

			#region Properties

			/// <summary>
			/// Static name, used for serialization, etc.
			/// </summary>
			public override string StaticName { get { return DN; } }

			/// <summary>
			/// This hides the base PRESETS so that this type offers only the irradiance preset.
			/// </summary>
			internal static new readonly IEnumerable<PropertyGroupPreset> PRESETS =
				new PropertyGroupPreset[]
				{
					new PropertyGroupPreset<PgImageBasedLighting>("Irradiance", (PgImageBasedLighting pg) =>
						{														
							pg.Color		= new ComponentFunction()
											{
												Target = TexTarget.ColorIrradiance,
												Mask = TexMask.Disabled,
												Operation = TexOperation.Write,
											};
							pg.Alpha		= new ComponentFunction()
											{
												Target = TexTarget.Disabled,
											};
							// The UV source is set only when the mapping is the no-transform
							// preset. Any other mapping keeps its own source.
							var m = pg.Mapping as PgMappingImageBasedLightingMappingNoTransform;
							if (m != null) m.UvSource = TexUvSourceIbl.PreProjected2dToEquirectangular;
						}),
				};

			#endregion // Properties
		}

		[MetaData]
		public class PgSkyBoxReflection : PgImageBasedLighting
		{
			#region Public Methods

			public PgSkyBoxReflection(IGroupProperty groupProperty, PropertyGroupPreset preset)
				: base(groupProperty, preset)
			{
			}

			#endregion // Public Methods

			#region Properties

			/// <summary>
			/// Static name, used for serialization, etc.
			/// </summary>
			public override string StaticName { get { return DN; } }

			/// <summary>
			/// This hides the base PRESETS so that this type offers only the reflection preset.
			/// </summary>
			internal static new readonly IEnumerable<PropertyGroupPreset> PRESETS =
				new PropertyGroupPreset[]
				{
					new PropertyGroupPreset<PgImageBasedLighting>("Reflection", (PgImageBasedLighting pg) =>
						{
							pg.Color			= new ComponentFunction()
												{
													Target = TexTarget.ColorReflection,
													Mask = TexMask.Disabled,
													Operation = TexOperation.Write,
												};
							pg.Alpha			= new ComponentFunction()
												{
													Target = TexTarget.Disabled,
												};
							// The UV source is set only when the mapping is the no-transform
							// preset. Any other mapping keeps its own source.
							var m = pg.Mapping as PgMappingImageBasedLightingMappingNoTransform;
							if (m != null) m.UvSource = TexUvSourceIbl.PreProjected2dToSkyBox;
						}),
				};

			#endregion // Properties
		}

		#endregion // Inner Classes

		#region Private Types

		private enum TextureTypeEnum
		{
			CubeMap,
			LatLongMap,
		}

		#endregion // Private Types

		#region Fields

		internal VGroupProperty<PgTextureStageSource> _Texture;

		/// <summary>
		/// Access to the underlying dual property container of the <see cref="M:Mapping"/> property.
		/// </summary>
		protected VGroupProperty<PgMapping> _Mapping;

		/// <summary>
		/// The color function definition (i.e. what inputs to use for target color)
		/// </summary>
		protected VInt32 _Color;

		/// <summary>
		/// The alpha function definition (i.e. what inputs to use for target alpha)
		/// </summary>
		protected VInt32 _Alpha;

		/// <summary>
		/// The amount/strength of the texture
		/// </summary>
		protected VSingle _Amount;

		/// <summary>
		/// Usage of Roughness Control instead of Highest Mip Package to steer what MIP map to use in GLOSSY symbol in shader.
		/// </summary>
		protected VBoolean _RoughnessControl;

		/// <summary>
		/// The Roughness to use with the GLOSSY symbol in shader.
		/// </summary>
		protected VSingle _Roughness;

		/// <summary>
		/// MIP map LOD Bias: negative decreases to smaller, sharper mesh (increases memory requirements), while positive increases mesh size (decreases memory usage).
		/// </summary>
		protected VSingle _LodBias;

		/// <summary>
		/// Limit Dynamic Range
		/// </summary>
		protected VSingle _LimitDynamicRange;

		/// <summary>
		/// Limit Dynamic Range Exposure
		/// </summary>
		protected VSingle _Exposure;

		private TextureTypeEnum textureType;

		#endregion // Fields

		#region Public Methods

		public PgImageBasedLighting(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}

		#endregion // Public Methods

		#region Protected Methods

		/// <summary>
		/// Default values here must match the fallbacks in Deserialize and the DefaultValue
		/// attributes on the properties.
		/// </summary>
		protected override void CreateMembers()
		{
			base.CreateMembers();

			// Texture
			_Texture = new VGroupProperty<PgTextureStageSource>(this, BGroup.A) { Favored = true, };

			// Mapping
			_Mapping = new VGroupProperty<PgMapping>(this, BGroup.C) { Favored = true, };

			// Set Default Presets
			_Texture.SelectPreset<PgEnvironmentTextureLoader>();
			_Mapping.SelectPreset<PgMappingImageBasedLightingMappingNoTransform>();

			// Set Collapsed to true (makes a difference in how the tools worked when modifing one of the presets on the group property)
			Texture.Collapsed = true;
			Mapping.Collapsed = true;

			// Color
			_Color = new VInt32(BGroup.D, Component, 0);

			// Alpha
			_Alpha = new VInt32(BGroup.D, Component, 0);

			// Amount/Strength of the texture
			_Amount = new VSingle(BGroup.D, Component, 100f);

			// Roughness Control
			_RoughnessControl = new VBoolean(BGroup.E, Component, false) { Favored = true, };

			// Roughness
			_Roughness = new VSingle(BGroup.E, Component, 0) { Favored = true, };

			// Limit Dynamic Range
			_LimitDynamicRange = new VSingle(BGroup.E, Component, 0);

			// Exposure
			_Exposure = new VSingle(BGroup.E, Component, 0) { Favored = true, };

			// LOD Bias
			_LodBias = new VSingle(BGroup.E, Component, 0) { Favored = true, };
		}

		/// <summary>
		/// Called when this object is serialized. Used for implementing the <see cref="ISerializable"/> interface.
		/// </summary>
		/// <param name="serializer">The serializer to perform the actual serialization.</param>
		/// <param name="context">Information about the stream to be serialized and deserialized.</param>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Raising this number requires a matching version gate in Deserialize, and new fields
			// must be appended after the existing ones.
			serializer.WriteVersion(4);

			serializer.Write(_Texture);

			serializer.Write(_Mapping);

			serializer.Write(_Color);
			serializer.Write(_Alpha);
			serializer.Write(_Amount);

			serializer.Write(_RoughnessControl);
			serializer.Write(_Roughness);

			serializer.Write(_LimitDynamicRange);
			serializer.Write(_Exposure);
			serializer.Write(_LodBias);
		}

		/// <summary>
		/// Called when this object is deserialized. Used for implementing the <see cref="ISerializable"/> interface.
		/// </summary>
		/// <param name="deserializer">The deserializer to perform the actual deserialization.</param>
		/// <param name="context">Information about the stream to be serialized and deserialized.</param>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			// Fields must be read in exactly the order Serialize writes them. Each version gate
			// supplies the same defaults as CreateMembers for data older than that version.
			int version = deserializer.ReadVersion(4);

			_Texture = (VGroupProperty<PgTextureStageSource>)deserializer.ReadObject();

			_Mapping = (VGroupProperty<PgMapping>)deserializer.ReadObject();

			// Color, Alpha and Amount exist only from version 3.
			if (version >= 3)
			{
				_Color = (VInt32)deserializer.ReadObject();           // Color
				_Alpha = (VInt32)deserializer.ReadObject();           // Alpha
				_Amount = (VSingle)deserializer.ReadObject();         // Amount
			}
			else
			{
				_Color = new VInt32(BGroup.D, Component, 0);
				_Alpha = new VInt32(BGroup.D, Component, 0);
				_Amount = new VSingle(BGroup.D, Component, 100f);
			}

			_RoughnessControl = (VBoolean)deserializer.ReadObject();  // RoughnessControl
			_Roughness = (VSingle)deserializer.ReadObject();          // Roughness

			// LimitDynamicRange and Exposure exist only from version 2.
			if (version >= 2)
			{
				_LimitDynamicRange = (VSingle)deserializer.ReadObject();  // LimitDynamicRange
				_Exposure = (VSingle)deserializer.ReadObject();           // Exposure
			}
			else
			{
				_LimitDynamicRange = new VSingle(BGroup.E, Component, 0f);
				_Exposure = new VSingle(BGroup.E, Component, 0f);
			}

			// LodBias exists only from version 4.
			if (version >= 4)
			{
				_LodBias = (VSingle)deserializer.ReadObject();        // LodBias
			}
			else
			{
				_LodBias = new VSingle(BGroup.E, Component, 0f);
			}
		}

		#endregion // Protected Methods

		#region Public Methods

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			if (groups.HasFlag(BGroup.A))
			{
				PgTextureSource source = Texture as PgTextureSource;
				texture = (source != null) ? source.GetTexture() : null; // this gets us the environment map. no 2-way binding so re-assigning the texture state every frame.

				// A missing texture counts as LatLongMap, so a null source gets wrap/clamp
				// addressing and lat/long UV sources. The result is kept in textureType, which
				// later blocks read even when group A is not being validated.
				textureType = (texture != null && texture.IsCubemap) ? TextureTypeEnum.CubeMap : TextureTypeEnum.LatLongMap;

				samplerState.MaxAnisotropy = 8;  //we need anisotropic filtering for skybox stretching over extremely wide screen angles.
				samplerState.Usage = VStructUsage.Custom;

				if (textureType == TextureTypeEnum.CubeMap)
				{
					// Cube maps clamp on every axis.
					samplerState.AddressU = samplerState.AddressV = samplerState.AddressW = Engine.TexAddress.Clamp;
				}
				else
				{
					// environment as LatLongMap - this would allow an animated or dynamically time-based environment map. 
					samplerState.AddressU = Engine.TexAddress.Wrap;
					samplerState.AddressV = Engine.TexAddress.Clamp;
					samplerState.AddressW = Engine.TexAddress.Wrap;
					samplerState.MinFilter = VTextureFilterMin.Anisotropic;
					samplerState.MagFilter = VTextureFilterMag.Anisotropic;
				}

				samplerState.MinFilter = VTextureFilterMin.Anisotropic;
				samplerState.MagFilter = VTextureFilterMag.Anisotropic;

				// Point mip filtering selects a single mip level, which the roughness and max-mip
				// settings then steer.
				samplerState.MipFilter = VTextureFilterMip.Point;
			}

			if (groups.HasFlag(BGroup.D) || groups.HasFlag(BGroup.C) || groups.HasFlag(BGroup.A))
			{
				textureState = new V5TextureState(Color, Alpha);

				//check if we need to build a UV transform due to custom transformations
				TexUvSource source = TexUvSource.EnvironmentSpecular3; // IBL Cube or Latlong map default source channels
				SlimDX.Matrix? localTransform = null;
				if (Mapping != null)
				{
					source = Mapping.UvSourceInternal; // the method also translates lat/long specific uv sources!
					localTransform = Mapping.Transformation;
				}

				if (localTransform != null)
				{
					// translation or scaling (or,in general, linear transformations that can be expressed in the texture transformation matrix)
					transform = localTransform.Value;
					textureState.t.UvTransform = Zalrafen.Kernel.Engine.TexUvTransform.Transform;
				}
				else
				{
					textureState.t.UvTransform = Zalrafen.Kernel.Engine.TexUvTransform.Identity;
				}

				if (textureType == TextureTypeEnum.LatLongMap)
				{
					// Lat/long maps need the LatLong variant of each environment source. Any
					// source not listed leaves UvSource as the new V5TextureState set it.
					switch (source)
					{
						case TexUvSource.EnvironmentSpecular: textureState.t.UvSource = TexUvSource.EnvironmentLatLongSpecular; break;
						case TexUvSource.EnvironmentSpecular2: textureState.t.UvSource = TexUvSource.EnvironmentLatLongSpecular2; break;
						case TexUvSource.EnvironmentSpecular3: textureState.t.UvSource = TexUvSource.EnvironmentLatLongSpecular3; break;
						case TexUvSource.EnvironmentSpecular4: textureState.t.UvSource = TexUvSource.EnvironmentLatLongSpecular4; break;
						case TexUvSource.EnvironmentSpecular5: textureState.t.UvSource = TexUvSource.EnvironmentLatLongSpecular5; break;
					}
				}
				else
				{
					textureState.t.UvSource = source;
				}
			}

			if (groups.HasFlag(BGroup.D) || groups.HasFlag(BGroup.C) || groups.HasFlag(BGroup.A) || groups.HasFlag(BGroup.E))
			{
				// The Amount and LimitDynamicRange bits are cleared first so they are recomputed
				// from current values each time. Other Extra bits carry over from textureState.
				// That state is rebuilt just above when D, C or A changed, so this block must stay
				// after that one.
				Engine.TexExtra extra = textureState.t.Extra & ~(Engine.TexExtra.Amount | Engine.TexExtra.LimitDynamicRange);
				Engine.TexRoughness roughness = Engine.TexRoughness.None;

				// Exposure is in f-stops, so it scales as a power of two. For example, Amount 50
				// with Exposure 1 gives 0.5 × 2 = 1.0, and Amount 100 with Exposure -1 gives 0.5.
				var expFactor = Engine.Misc.Pow(2f, Exposure);
				var opacity = Amount / 100f * expFactor;

				if (RoughnessControl)
				{
					roughness = Engine.TexRoughness.RoughnessControl;
					textureState.MaxRoughness = Roughness;
					textureState.ScaleRoughness = 0f;
					samplerState.MaxMipLevel = 0;
					textureState.ShaderMipmapLodBias = LodBias;
					samplerState.MipMapLODBias = 0f;
				}
				else
				{
					// Without roughness control, Roughness is truncated to a whole mip level. For
					// example, 2.7 becomes MaxMipLevel 2, and LodBias moves to the sampler.
					samplerState.MaxMipLevel = (int)Roughness;
					textureState.ShaderMipmapLodBias = 0f;
					samplerState.MipMapLODBias = LodBias;
				}

				// A dynamic Amount or Exposure keeps the Amount path enabled even while the
				// current opacity is exactly 1, because the value can change without revalidation.
				if (_Amount.IsDynamic || _Exposure.IsDynamic || (opacity != 1f)) extra |= Engine.TexExtra.Amount;

				// Only a positive limit enables dynamic-range limiting, and 0 leaves it off. The
				// limit reaches the shader through TriplanarPower.
				if (LimitDynamicRange > 0)
				{
					extra |= Engine.TexExtra.LimitDynamicRange;
					textureState.TriplanarPower = LimitDynamicRange;
				}

				textureState.t.Extra = extra;
				textureState.t.Roughness = roughness;
				textureState.Opacity = opacity;
			}

			// Marks this property group as validated for the caller.
			groups |= BGroup.pg;
		}

		#endregion

		#region Properties

		/// <summary>
		/// Static name, used for serialization, etc.
		/// </summary>
		public override string StaticName { get { return DN; } }

		/// <summary>
		/// Textual description of this item, displayed in lists.
		/// </summary>
		public override string DisplayName { get { return ""; } }

		/// <summary>
		/// Texture loader for the base texture
		/// </summary>
		[VBindable(VBindableSupport.None)]
		[PropertyGroupOption(typeof(PgEnvironmentTextureLoader), typeof(PgTextureProperty), typeof(PgInternalTexture))]
		[Sort(10, 1)]
		public virtual PgTextureStageSource Texture
		{
			get { return _Texture.Value; }
			set { _Texture.SetValue(value); }
		}

		/// <summary>
		/// Mapping settings for EnvironmentTransformation
		/// </summary>
		[VBindable(VBindableSupport.None)]
		[PropertyGroupOption(typeof(PgMappingImageBasedLightingMappingNoTransform), typeof(PgMappingImageBasedLightingMapping))]
		[Sort(30, 1)]
		public virtual PgMapping Mapping
		{
			get { return _Mapping.Value; }
			set { _Mapping.SetValue(value); }
		}
		/// <summary>
		/// Exposes the container itself rather than its value, for internal callers.
		/// </summary>
		internal VGroupProperty<PgMapping> MappingProperty { get { return _Mapping; } }

		/// <summary>
		/// The color function definition (i.e. what inputs to use for target color)
		/// </summary>
		[VBindable(VBindableSupport.None)]
		[Sort(101, 2)]
		[System.ComponentModel.Editor("Zalrafen.Designer.Wizards.ComponentFunctionUI, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
		public ComponentFunction Color
		{
			// Each get returns a new ComponentFunction, so changing the returned object does not
			// write back. Assign a whole value instead.
			get { return new ComponentFunction() { Value32 = _Color.Value }; }
			set { _Color.SetValue(value.Value32); }
		}

		/// <summary>
		/// The alpha function definition (i.e. what inputs to use for target alpha)
		/// </summary>
		[VBindable(VBindableSupport.None)]
		[Sort(102, 2)]
		[System.ComponentModel.Editor("Zalrafen.Designer.Wizards.ComponentFunctionUI, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
		public ComponentFunction Alpha
		{
			get { return new ComponentFunction() { Value32 = _Alpha.Value }; }
			set { _Alpha.SetValue(value.Value32); }
		}

		/// <summary>
		/// The amount/strength of the texture
		/// </summary>
		[Sort(103, 2)]
		[System.ComponentModel.DefaultValue(100.0f)]
		[MinMax(0.0f, float.MaxValue, 0.2f)]
		[Percentage]
		public float Amount
		{
			get { return _Amount.Value; }
			set { _Amount.SetValue(value); }
		}

		/// <summary>
		/// A boolean that determines if a Roughness Control should be used. 
		/// This controls speed of probing the GLOSSY symbol to the MIP levels in IBL (i.e skybox)
		/// True, means that a Roughness value can be set which means the MIP levels loaded by the IBL (Skybox), will go from most blurriness to most defined.
		/// False, means a Highest MIP Package can be used to steer the most defined level.
		/// </summary>
		[Sort(104, 2)]
		[VBindable]
		[DefaultValue(false)]
		public bool RoughnessControl
		{
			get { return _RoughnessControl.Value; }
			set { _RoughnessControl.SetValue(value); }
		}

		/// <summary>
		/// The Roughness to use with the GLOSSY symbol. This is the value, that will be used in the MIP selection.
		/// </summary>
		[Sort(105, 2)]
		[VBindable]
		[DefaultValue(0f)]
		[MinMax(0f, float.MaxValue, 0.02f)]
		public float Roughness
		{
			get { return _Roughness.Value; }
			set { _Roughness.SetValue(value); }
		}

		/// <summary>
		/// MIP map LOD Bias: negative decreases to smaller, sharper size (increases memory requirements), 
		/// while positive increases size, which can make part of surface indiscernible by part of its internal structure being too small/compressed for visual, 
		/// but decreasing memory usage as a result.
		/// </summary>
		[Sort(106, 2)]
		[VBindable]
		[DefaultValue(0f)]
		[MinMax(-16f, 16f, 0.02f)]
		public float LodBias
		{
			get { return _LodBias.Value; }
			set { _LodBias.SetValue(value); }
		}

		/// <summary>
		/// Limit image dynamic range. 
		/// 0 disables HDR processing, 
		/// 1 limits range to 0 to 1, 
		/// >1 a larger number limits the range further and makes more of the effect visible in the output (a very large number will create a binary effect IBL on/off).
		/// </summary>
		[Sort(107, 2)]
		[VBindable]
		[DefaultValue(0f)]
		[MinMax(0f, float.MaxValue, 0.02f)]
		public float LimitDynamicRange
		{
			get { return _LimitDynamicRange.Value; }
			set { _LimitDynamicRange.SetValue(value); }
		}

		/// <summary>
		/// Exposure correction. Limit image dynamic range in f-stops (0 neutral, -1 half brightness, 1 double brightness)
		/// </summary>
		[Sort(108, 2)]
		[VBindable]
		[DefaultValue(0f)]
		[MinMax(float.MinValue, float.MaxValue, 0.02f)]
		public float Exposure
		{
			get { return _Exposure.Value; }
			set { _Exposure.SetValue(value); }
		}

		#endregion // Properties

		#region DesignMode

		public override System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			IDynamicIcon di = Texture;
			// Without a texture there is no icon.
			if (di == null) return null;
			return di.GetImage(classIconProvider, renderer);
		}

		public override IMember DefaultEditMember
		{
			get
			{
				IDynamicEdit de = Texture;
				// Without a texture there is no member to edit by default.
				if (de == null) return null;
				return de.DefaultEditMember;
			}
		}

		/// <summary>
		/// The base type offers both presets. The nested types each expose one of them.
		/// </summary>
		internal static readonly IEnumerable<PropertyGroupPreset> PRESETS =
			new PropertyGroupPreset[]
			{
				new PropertyGroupPreset<PgImageBasedLighting>("Reflection", (PgImageBasedLighting pg) =>
					{
						pg.Color		= new ComponentFunction()
										{
											Target = TexTarget.ColorReflection,
											Mask = TexMask.Disabled,
											Operation = TexOperation.Write,
										};

						pg.Alpha		= new ComponentFunction()
										{
											Target = TexTarget.Disabled,
										};

						// The UV source is set only when the mapping is the no-transform preset.
						// Any other mapping keeps its own source.
						var m = pg.Mapping as PgMappingImageBasedLightingMappingNoTransform;
						if (m != null) m.UvSource = TexUvSourceIbl.PreProjected2dToSkyBox;
					}),
				new PropertyGroupPreset<PgImageBasedLighting>("Irradiance", (PgImageBasedLighting pg) =>
					{
						pg.Color		= new ComponentFunction()
										{
											Target = TexTarget.ColorIrradiance,
											Mask = TexMask.Disabled,
											Operation = TexOperation.Write,
										};

						pg.Alpha		= new ComponentFunction()
										{
											Target = TexTarget.Disabled,
										};
						// The UV source is set only when the mapping is the no-transform preset.
						// Any other mapping keeps its own source.
						var m = pg.Mapping as PgMappingImageBasedLightingMappingNoTransform;
						if (m != null) m.UvSource = TexUvSourceIbl.PreProjected2dToEquirectangular;
					}),
			};

		#endregion
	}
}
