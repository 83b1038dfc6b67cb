/*
 * Configures how an environment texture is sampled for image-based irradiance lighting in a
 * material stage. Each property is stored in a CModel member tagged with a BGroup (A texture, C
 * mapping, D colour, alpha and amount, E range, exposure and LOD bias). Validate receives the set
 * of changed groups and rebuilds only the sampler and texture state that depends on them. The
 * cube-map or lat-long choice made for group A is kept in a field and steers later Validate calls.
 * Serialize and Deserialize handle the members in one fixed order after a version number.
 */
namespace Zalrafen.Kernel.Nodes.Material
{
	using System;
	using Color = System.Drawing.Color;

	using Zalrafen.Kernel.Gfx;

	[MetaData]
	public class PgImageBasedLightingIrradiance : PgMaterialStage
	{
		#region Types

		/// <summary>
		/// Validate sets this from texture.IsCubemap, so a missing texture counts as LatLongMap.
		/// </summary>
		private enum TextureTypeEnum { CubeMap, LatLongMap }

		#endregion

		#region Method & Properties

		public override string	StaticName		{ get { return DN;  } }
		public override string	DisplayName		{ get { return ""; } }

		/// <summary>
		/// Validate gets a texture only when the chosen source is a PgTextureSource; any other
		/// choice leaves the texture null.
		/// </summary>
		[Zalrafen.Kernel.CModel.VBindable(Zalrafen.Kernel.CModel.VBindableSupport.None)]
		[Zalrafen.Kernel.CModel.Sort(10, 1)]
		[Zalrafen.Kernel.CModel.PropertyGroupOption(typeof(PgEnvironmentTextureLoader),
												  typeof(PgTextureProperty),
												  typeof(PgGradient1D),
												  typeof(PgSvgFileLoaderWS),
												  typeof(PgSvgTextLoaderWS),
												  typeof(PgInternalTexture)
		)]
		public virtual PgTextureStageSource	Texture { get { return _Texture.Value;	} set { _Texture.SetValue(value); } }
							internal Zalrafen.Kernel.CModel.VGroupProperty<PgTextureStageSource>	_Texture;

		[Zalrafen.Kernel.CModel.VBindable(Zalrafen.Kernel.CModel.VBindableSupport.None)]
		[Zalrafen.Kernel.CModel.Sort(30, 1)]
		[Zalrafen.Kernel.CModel.PropertyGroupOption(typeof(PgMappingImageBasedLightingMappingNoTransform),
												  typeof( PgMappingImageBasedLightingMapping))]
		public virtual PgMapping	Mapping { get { return _Mapping.Value;	} set { _Mapping.SetValue(value); } }
						protected Zalrafen.Kernel.CModel.VGroupProperty<PgMapping>	_Mapping;
		/// <summary>
		/// Gives internal code the group property itself, not just its current value.
		/// </summary>
		internal Zalrafen.Kernel.CModel.VGroupProperty<PgMapping> MappingProperty { get { return _Mapping; } }

		/// <summary>
		/// The getter builds a new ComponentFunction from the stored 32-bit value each time, so
		/// changing a returned instance stores nothing; assign a whole value to write it back.
		/// </summary>
		[Zalrafen.Kernel.CModel.Sort(101, 2)]
		[Zalrafen.Kernel.CModel.VBindable(Zalrafen.Kernel.CModel.VBindableSupport.None)]
		[System.ComponentModel.Editor("Zalrafen.Designer.Wizards.ComponentFunctionUI, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
		public ComponentFunction	Color { get { return new ComponentFunction() { Value32 = _Color.Value  }; } set { _Color.SetValue(value.Value32); } }
		[Zalrafen.Kernel.CModel.Sort(102, 2)]
		[Zalrafen.Kernel.CModel.VBindable(Zalrafen.Kernel.CModel.VBindableSupport.None)]
		[System.ComponentModel.Editor("Zalrafen.Designer.Wizards.ComponentFunctionUI, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
		public ComponentFunction	Alpha { get { return new ComponentFunction() { Value32 = _Alpha.Value  }; } set { _Alpha.SetValue(value.Value32); } }

		/// <summary>
		/// A percentage: Validate divides it by 100, so the default of 100 is a factor of 1.
		/// </summary>
		[Zalrafen.Kernel.CModel.Sort(103, 2)]
		[System.ComponentModel.DefaultValue(100f)]
		[Zalrafen.Kernel.CModel.MinMax(0f, Single.MaxValue, .2f)]
		[Zalrafen.Kernel.CModel.Percentage]
		public float		Amount { get { return _Amount.Value; } set { _Amount.SetValue(value); } }

		/// <summary>
		/// Passed unchanged to the sampler's MipMapLODBias in Validate.
		/// </summary>
		[Zalrafen.Kernel.CModel.Sort(106, 2)]
		[Zalrafen.Kernel.CModel.VBindable]
		[System.ComponentModel.DefaultValue(0f)]
		[Zalrafen.Kernel.CModel.MinMax(-16f, 16f, .02f)]
		public float		LodBias { get { return _LodBias.Value; } set { _LodBias.SetValue(value); } }

		/// <summary>
		/// Zero turns it off; any positive value sets the TriCube flag and becomes TriplanarPower.
		/// </summary>
		[Zalrafen.Kernel.CModel.Sort(107, 2)]
		[Zalrafen.Kernel.CModel.VBindable]
		[System.ComponentModel.DefaultValue(0f)]
		[Zalrafen.Kernel.CModel.MinMax(0f, Single.MaxValue, .02f)]
		public float		LimitDynamicRange { get { return _LimitDynamicRange.Value;	} set { _LimitDynamicRange.SetValue(value);} }

		/// <summary>
		/// Counted in stops: Validate multiplies by 2 raised to this value, so 1 doubles the factor
		/// and -1 halves it.
		/// </summary>
		[Zalrafen.Kernel.CModel.Sort(108, 2)]
		[Zalrafen.Kernel.CModel.VBindable]
		[System.ComponentModel.DefaultValue(0f)]
		[Zalrafen.Kernel.CModel.MinMax(-Single.MaxValue, Single.MaxValue, .02f)]
		public float		Exposure { get { return _Exposure.Value; } set { _Exposure.SetValue(value); } }

		protected Zalrafen.Kernel.CModel.VSingle	_Amount;
		protected Zalrafen.Kernel.CModel.VSingle	_LodBias;
		protected Zalrafen.Kernel.CModel.VSingle	_LimitDynamicRange;
		protected Zalrafen.Kernel.CModel.VSingle	_Exposure;

				protected Zalrafen.Kernel.CModel.VInt32	_Color;
				protected Zalrafen.Kernel.CModel.VInt32	_Alpha;

		/// <summary>
		/// Kept between Validate calls, so a call without group A reuses the type found by the last
		/// call that had it.
		/// </summary>
		private TextureTypeEnum	textureType;

		#endregion

		#region Construction

		/// <summary>
		/// The setters below write through _Color and _Alpha, so those members must exist once the
		/// base constructor returns.
		/// </summary>
		public PgImageBasedLightingIrradiance(Zalrafen.Kernel.CModel.IGroupProperty groupProperty, Zalrafen.Kernel.CModel.PropertyGroupPreset preset) : base(groupProperty, preset)
		{
			Color		= new ComponentFunction() { Target = Engine.TexTarget.Single3, Mask = default(Zalrafen.Kernel.Engine.TexMask), Operation = default(Zalrafen.Kernel.Engine.TexOperation) };
			Alpha       = new ComponentFunction() { Target = Engine.TexTarget.Single            };

			// Only the no-transform mapping gets this UV source; any other mapping keeps its own.
			if(Mapping is PgMappingImageBasedLightingMappingNoTransform m)
				m.UvSource							= Engine.TexUvSourceIbl.VitualCoordinatesTextureSize;
		}

        /// <summary>
        /// The BGroup given to each member decides which block of Validate reruns when that member
        /// changes.
        /// </summary>
        protected override void CreateMembers()
        {
            base.CreateMembers();
			_Texture    = new Zalrafen.Kernel.CModel.VGroupProperty<PgTextureStageSource>(this, Zalrafen.Kernel.CModel.BGroup.A) { Favored = true };
			_Mapping    = new Zalrafen.Kernel.CModel.VGroupProperty<PgMapping>(this, Zalrafen.Kernel.CModel.BGroup.C) { Favored = true };

			// Collapsed is set on the node each preset selects, so these lines must follow the
			// selection.
			_Texture.SelectPreset<PgEnvironmentTextureLoader>();
			_Mapping.SelectPreset<PgMappingImageBasedLightingMappingNoTransform>();
			Texture.Collapsed = true;
			Mapping.Collapsed = true;

					// Placeholder zeros; the constructor replaces both with real component
					// functions.
					_Color      = new Zalrafen.Kernel.CModel.VInt32(Zalrafen.Kernel.CModel.BGroup.D, Component, 0);
					_Alpha      = new Zalrafen.Kernel.CModel.VInt32(Zalrafen.Kernel.CModel.BGroup.D, Component, 0);

					// Starts at 100 to match the DefaultValue attribute on Amount.
					_Amount                       = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.D, Component, 100);
					_LimitDynamicRange            = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.E, Component, 0);
					_Exposure                     = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.E, Component, 0) { Favored = true };
					_LodBias                      = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.E, Component, 0) { Favored = true };
        }

		#endregion

		#region Serialization

		/// <summary>
		/// Deserialize reads the same members in exactly this order, so any change here must be
		/// mirrored there.
		/// </summary>
		protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(_Texture);			
			serializer.Write(_Mapping);

			serializer.Write(_Color);
			serializer.Write(_Alpha);

					serializer.Write(_Amount);
					serializer.Write(_LimitDynamicRange);
					serializer.Write(_Exposure);
					serializer.Write(_LodBias);
		}

		protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			// Each ReadObject result is cast to the type written at that position; reading out of
			// order would fail the cast.
			var v = deserializer.ReadVersion(1);
			_Texture		= (Zalrafen.Kernel.CModel.VGroupProperty<PgTextureStageSource>)deserializer.ReadObject();
			_Mapping		= (Zalrafen.Kernel.CModel.VGroupProperty<PgMapping>)deserializer.ReadObject();
					    
			_Color			= (Zalrafen.Kernel.CModel.VInt32)deserializer.ReadObject();
			_Alpha			= (Zalrafen.Kernel.CModel.VInt32)deserializer.ReadObject();

					_Amount                       = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
					_LimitDynamicRange            = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
					_Exposure                     = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
					_LodBias                      = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
		}

		#endregion

		#region IMaterialStage

		// --------------------------------------------------------------------
		// IMaterialStage
		// --------------------------------------------------------------------

        public override void Validate(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, ref Zalrafen.Kernel.CModel.BGroup groups)
		{
            // Group A means the texture source changed, so the texture, its type and the sampler
            // are rebuilt.
            if (groups.HasFlag(Zalrafen.Kernel.CModel.BGroup.A))
            {
				var	tx					= Texture;
				texture		= (tx as PgTextureSource)?.GetTexture();

				// Without a texture the lat-long path is taken.
				textureType		 = (texture != null && texture.IsCubemap) ? TextureTypeEnum.CubeMap : TextureTypeEnum.LatLongMap;

				samplerState.MaxAnisotropy		= 8;
				samplerState.Usage				= VStructUsage.Custom;

				// Cube map faces clamp on every axis.
				if(textureType == TextureTypeEnum.CubeMap)
				{
					samplerState.AddressU			= Engine.TexAddress.ClampToEdge;
					samplerState.AddressV			= Engine.TexAddress.ClampToEdge;
					samplerState.AddressW			= Engine.TexAddress.ClampToEdge;
				}
				else
				if(textureType == TextureTypeEnum.LatLongMap)
				{
					// A lat-long map wraps horizontally around the sphere and clamps vertically at
					// the poles.
					samplerState.AddressU       	= Engine.TexAddress.Wrap;
					samplerState.AddressV       	= Engine.TexAddress.ClampToEdge;
					samplerState.AddressW       	= Engine.TexAddress.Wrap;
					samplerState.MinFilter			= Zalrafen.Kernel.Gfx.VTextureFilterMin.Anisotropic;
					samplerState.MagFilter			= Zalrafen.Kernel.Gfx.VTextureFilterMag.Anisotropic;
				}

				// Set after the branch, so both texture types end up with anisotropic filtering
				// and linear mip blending.
				samplerState.MinFilter			= Zalrafen.Kernel.Gfx.VTextureFilterMin.Anisotropic;
				samplerState.MagFilter			= Zalrafen.Kernel.Gfx.VTextureFilterMag.Anisotropic;
				samplerState.MipFilter			= Zalrafen.Kernel.Gfx.VTextureFilterMip.Linear;
			}

            // A fresh texture state is built here, dropping earlier UV and extra settings,
            // whenever colour, mapping or texture changed.
            if (groups.HasFlag(Zalrafen.Kernel.CModel.BGroup.D) || groups.HasFlag(Zalrafen.Kernel.CModel.BGroup.C) || groups.HasFlag(Zalrafen.Kernel.CModel.BGroup.A))
            {
				textureState					= new Zalrafen.Kernel.Gfx.V5TextureState(Color, Alpha);
				// Used when no mapping is present: default source, no transform.
				var	source						= Engine.TexUvSource.VitualCoordinatesTextureSizeRot0;
				var	trans						= ((SlimDX.Matrix?)(null));

				if(Mapping				!= null)
				{
					source						= Mapping.UvSourceInternal;
					trans						= Mapping.Transformation;
				}
				
				// The transform field is written only when the mapping supplies one; otherwise the
				// state is marked Identity and the old matrix stays unused.
				if(trans					!= null)
				{
					transform					=  trans.Value;
					textureState.t.UvTransform	= Engine.TexUvTransform.Inside;
				}
				else
				{
					textureState.t.UvTransform	= Engine.TexUvTransform.Identity;
				}

				// Lat-long maps remap the five listed sources to their V5 counterparts; any other
				// source leaves the value the new state started with. Cube maps take the source
				// unchanged.
				if(textureType == TextureTypeEnum.LatLongMap)
				{
					switch(source)
					{
						case Engine.TexUvSource.VitualCoordinatesTextureSize            : textureState.t.UvSource = Engine.TexUvSource.VitualCoordinatesTextureSizeV5;   break;
						case Engine.TexUvSource.VitualCoordinatesTextureSizeFlip        : textureState.t.UvSource = Engine.TexUvSource.VitualCoordinatesTextureSizeFlipV5;   break;
						case Engine.TexUvSource.VitualCoordinatesTextureSizeRot0        : textureState.t.UvSource = Engine.TexUvSource.VitualCoordinatesTextureSizeRot0V5;   break;
						case Engine.TexUvSource.VitualCoordinatesTextureSizeRot1        : textureState.t.UvSource = Engine.TexUvSource.VitualCoordinatesTextureSizeRot1V5;   break;
						case Engine.TexUvSource.VitualCoordinatesTextureSizeRot2        : textureState.t.UvSource = Engine.TexUvSource.VitualCoordinatesTextureSizeRot2V5;   break;
						default: break;
					}
				}
				else
				{
					textureState.t.UvSource			= source;
				}
			}


            // Also runs for group E alone, and then changes the texture state kept from an earlier
            // call.
            if (groups.HasFlag(Zalrafen.Kernel.CModel.BGroup.D) || groups.HasFlag(Zalrafen.Kernel.CModel.BGroup.C) || groups.HasFlag(Zalrafen.Kernel.CModel.BGroup.A) || groups.HasFlag(Zalrafen.Kernel.CModel.BGroup.E))
            {
				// DynIbl and TriCube are cleared first so both are derived again from the current
				// values.
				var xtra					= textureState.t.Extra & ~ (Engine.TexExtra.DynIbl | Engine.TexExtra.TriCube);
				// Amount 100 with Exposure 0 gives 1; Amount 50 with Exposure 2 gives 0.5 × 4 = 2.
				var	exposure				= (Amount / 100f) * Zalrafen.Kernel.Engine.Misc.Pow(2f, Exposure);

				// The shader-side mip bias is zeroed, so LodBias reaches sampling only through the
				// sampler state.
				samplerState.MaxMipLevel		= 0;
				textureState.ShaderMipmapLodBias= 0;
				samplerState.MipMapLODBias		= LodBias;

				// The dynamic flag is set when either value is bound to change at run time, or
				// when the fixed factor differs from exactly 1.
				if(_Amount.IsDynamic || _Exposure.IsDynamic || exposure != 1.0f)
				{
					xtra					   |= Engine.TexExtra.DynIbl;
				}

				if(LimitDynamicRange > 0)
				{
					xtra						|= Engine.TexExtra.TriCube;
					textureState.TriplanarPower	= LimitDynamicRange;
				}

				textureState.t.Extra			= xtra;
				textureState.t.Roughness        = Engine.TexRoughness.None;
				// The exposure factor reaches the texture state through its Opacity field.
				textureState.Opacity            = exposure;
			}

			// Adds the pg group to the caller's set through the ref parameter, whichever blocks
			// ran.
			groups	= groups | Zalrafen.Kernel.CModel.BGroup.pg;
		}

		#endregion

		#region IDynamicIcon, IDynamicEdit

		// --------------------------------------------------------------------
		// IDynamicIcon
		// --------------------------------------------------------------------

		public override System.Drawing.Image GetImage(Zalrafen.Kernel.CModel.IClassIconProvider classIconProvider, Zalrafen.Kernel.Gfx.VRenderer renderer)
		{
			// The icon comes from the texture node when it can supply one, else null.
			var t	= Texture as Zalrafen.Kernel.CModel.IDynamicIcon;
			return t == null ? null : t.GetImage(classIconProvider, renderer);
		}

		public override Zalrafen.Kernel.CModel.IMember DefaultEditMember
		{
			get
			{
				// Editing goes to the texture node's default member when it has one, else null.
				var tx	= Texture as Zalrafen.Kernel.CModel.IDynamicEdit;
				return tx == null ? null : tx.DefaultEditMember;
			}
		}

		#endregion

		#region Skybox Derived

		/// <summary>
		/// Same defaults as the base constructor, but with its own StaticName.
		/// </summary>
		[MetaData]
		public class PgSkyBoxIrradiance : Zalrafen.Kernel.Nodes.Material.PgImageBasedLightingIrradiance
		{
			public override string	StaticName		{ get { return DN;  } }

			public PgSkyBoxIrradiance(Zalrafen.Kernel.CModel.IGroupProperty groupProperty, Zalrafen.Kernel.CModel.PropertyGroupPreset preset) : base(groupProperty, preset)
			{
				Color		= new ComponentFunction() { Target = Engine.TexTarget.Single3, Mask = default(Zalrafen.Kernel.Engine.TexMask), Operation = default(Zalrafen.Kernel.Engine.TexOperation) };
				Alpha       = new ComponentFunction() { Target = Engine.TexTarget.Single            };

				if(Mapping is Zalrafen.Kernel.Nodes.Material.PgMappingImageBasedLightingMappingNoTransform m)
					m.UvSource							= Engine.TexUvSourceIbl.VitualCoordinatesTextureSize;
			}
		}

		/// <summary>
		/// Differs from the base only by a Single1 colour target and its own StaticName.
		/// </summary>
		[MetaData]
		public class PgSkyBoxTextureIrr : Zalrafen.Kernel.Nodes.Material.PgImageBasedLightingIrradiance
		{
			public override string	StaticName		{ get { return DN;  } }

			public PgSkyBoxTextureIrr(Zalrafen.Kernel.CModel.IGroupProperty groupProperty, Zalrafen.Kernel.CModel.PropertyGroupPreset preset) : base(groupProperty, preset)
			{
				Color		= new ComponentFunction() { Target = Engine.TexTarget.Single1, Mask = default(Zalrafen.Kernel.Engine.TexMask), Operation = default(Zalrafen.Kernel.Engine.TexOperation) };
				Alpha       = new ComponentFunction() { Target = Engine.TexTarget.Single            };

				if(Mapping is Zalrafen.Kernel.Nodes.Material.PgMappingImageBasedLightingMappingNoTransform m)
					m.UvSource							= Engine.TexUvSourceIbl.VitualCoordinatesTextureSize;

			}
		}

		#endregion
	}
}
