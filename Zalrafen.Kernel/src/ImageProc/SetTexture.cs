/*
 * Binds a texture resource to a texture stage and builds the sampler and texture-stage state used
 * to draw it. Each property is held in a V-property assigned to one of the groups A, B, F, G or H.
 * ValidateComponent2 rebuilds only the cached state belonging to the groups it is given. SetupAbs
 * then pushes the cached texture, states and mapping matrix to the device, and RestoreAbs undoes
 * that only when Setup asked for it. Serialize and Deserialize handle the properties positionally
 * under version 2, and the legacy AutoResolve path can replace the node with an equivalent
 * material node.
 */
using System;
using System.Drawing;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Nodes;
using SlimDX;
using Zalrafen.Kernel.Sys;
using System.ComponentModel;

namespace Zalrafen.ImageProc
{
	[MetaData()]
	public class SetTexture : VSingleLinkable, IDynamicIcon, IManagedCategories, ILegacyComponentResolvable
	{
		/// <summary>
		/// Property-grid categories that start collapsed; returned as-is by GetDefaultCollapsed.
		/// </summary>
		[System.ComponentModel.Localizable(false)]
		private static readonly string[] COLLAPSED = new string[] { "Filter", "Advanced", "Mapping", "Bump" };

		/// <summary>
		/// Category display order returned by GetSortedCats, which subclasses may override.
		/// </summary>
		[System.ComponentModel.Localizable(false)]
		private static readonly string[] SORTED = new string[] { "Texture", "RenderMode", "Filter", "Mapping", "Bump", "Advanced", "State" };

		/// <summary>
		/// These are exactly the groups the constructor assigns to properties. Each one selects a
		/// block in ValidateComponent2.
		/// </summary>
		protected override BGroup InputGroups
		{
			get
			{
				return BGroup.A | BGroup.B | BGroup.F | BGroup.G | BGroup.H;
			}
		}

		#region Properties

		/// <summary>
		/// Stored as an int. The constructor default of 1 is the value AutoResolve treats as
		/// 'Next', matching the DefaultValue attribute.
		/// </summary>
		protected VInt32 _Stage;
		[VBindable()]
		[VCategory("Texture")]
		[System.ComponentModel.DefaultValue(VTextureStage.Next)]
		[Sort(4, 0)]
		public VTextureStage Stage
		{
			get { return (VTextureStage)_Stage.Value; }
			set { _Stage.SetValue((int)value); }
		}

		/// <summary>
		/// Group A: a change re-reads the texture and stage in ValidateComponent2, and also reruns
		/// the mapping block.
		/// </summary>
		protected VResourceProperty _Texture;
		[VBindable(Substitutable = false)]
		[VCategory("Texture")]
		[Sort(1, 0)]
		public VResTexture Texture
		{
			get { return (VResTexture)_Texture.Value; }
			set { _Texture.SetValue(value); }
		}

		/// <summary>
		/// Used only as the comparison value in AutoResolve; the constructor creates its own
		/// "Default" instance rather than sharing this one.
		/// </summary>
		static VTextureShading DEFAULT_SHADING = new VTextureShading("Default");


		/// <summary>
		/// The value is read as object; anything other than a VTextureShading makes
		/// ValidateComponent2 fall back to the default first-texture state.
		/// </summary>
		protected VValueType _Shading;
		[VBindable()]
		[VCategory("Texture")]
		[Editor("Zalrafen.Designer.Wizards.TexShaderTypeEditor, Zalrafen.Designer",
				typeof(System.Drawing.Design.UITypeEditor))]
		[Sort(2, 0)]
		public VTextureShading Shading
		{
			get { return (VTextureShading)_Shading.Value; }
			set { _Shading.SetValue(value); }
		}

		/// <summary>
		/// Group B; a value that is not MappingData is replaced by MappingData.DEFAULT during
		/// validation.
		/// </summary>
		protected VValueType _Mapping;
		[VBindable()]
		[VCategory("Texture")]
		[Sort(3, 0)]
		public MappingData Mapping
		{
			get { return (MappingData)_Mapping.Value; }
			set { _Mapping.SetValue(value); }
		}

		/// <summary>
		/// Reset method picked up by name by the System.ComponentModel property grid, since
		/// MappingData has no DefaultValue attribute.
		/// </summary>
		void ResetMapping()
		{
			Mapping = MappingData.DEFAULT;
		}


		/// <summary>
		/// Group H and hidden from the grid; changing it only invalidates the render setup of the
		/// abs nodes.
		/// </summary>
		protected VBoolean _ScreenAligned;
		[VCategory("RenderMode")]
		[System.ComponentModel.DefaultValue(false)]
		[Sort(1, 0)]
		[Browsable(false)]
		public bool ScreenAligned
		{
			get { return _ScreenAligned.Value; }
			set { _ScreenAligned.SetValue(value); }
		}

		protected VInt32 _FilterMag;
		[VBindable()]
		[VCategory("Filter")]
		[System.ComponentModel.DefaultValue(VTextureFilterMag.Anisotropic)]
		public VTextureFilterMag FilterMag
		{
			get { return (VTextureFilterMag)_FilterMag.Value; }
			set { _FilterMag.SetValue((int)value); }
		}

		protected VInt32 _FilterMin;
		[VBindable()]
		[VCategory("Filter")]
		[System.ComponentModel.DefaultValue(VTextureFilterMin.Anisotropic)]
		public VTextureFilterMin FilterMin
		{
			get { return (VTextureFilterMin)_FilterMin.Value; }
			set { _FilterMin.SetValue((int)value); }
		}

		protected VInt32 _FilterMipmap;
		[VBindable()]
		[VCategory("Filter")]
		[System.ComponentModel.DefaultValue(VTextureFilterMip.Linear)]
		public VTextureFilterMip FilterMipmap
		{
			get { return (VTextureFilterMip)_FilterMipmap.Value; }
			set { _FilterMipmap.SetValue((int)value); }
		}

		/// <summary>
		/// Only the RGB part is used; ValidateComponent2 replaces the alpha with one derived from
		/// ConstantAlpha.
		/// </summary>
		protected VColor _ConstantColor;
		[VCategory("Advanced")]
		[WithAlpha(false)]
		public Color ConstantColor
		{
			get { return _ConstantColor.Value; }
			set { _ConstantColor.SetValue(value); }
		}
		/// <summary>
		/// Black is also the value AutoResolve compares against as the default.
		/// </summary>
		void ResetConstantColor()
		{
			ConstantColor = Color.Black;
		}

		/// <summary>
		/// A percentage; ValidateComponent2 scales it to 0–255 and clamps it.
		/// </summary>
		protected VSingle _ConstantAlpha;
		[VCategory("Advanced")]
		[System.ComponentModel.DefaultValue(0.0f)]
		[MinMax(0.0f, 100.0f, 1f)]
		public float ConstantAlpha
		{
			get { return _ConstantAlpha.Value; }
			set { _ConstantAlpha.SetValue(value); }
		}

		protected VInt32 _AdvancedMaxMipLevel;
		[VBindable()]
		[VCategory("Advanced")]
		[System.ComponentModel.DefaultValue(0)]
		[MinMax(0, 15)]
		public int AdvancedMaxMipLevel
		{
			get { return _AdvancedMaxMipLevel.Value; }
			set { _AdvancedMaxMipLevel.SetValue(value); }
		}

		/// <summary>
		/// Not written to the sampler directly but passed through VDeviceCaps.MaxAnisotropy first.
		/// </summary>
		protected VInt32 _AdvancedMaxAnisotropy;
		[VBindable()]
		[VCategory("Advanced")]
		[System.ComponentModel.DefaultValue(8)]
		[MinMax(1, 255)]
		public int AdvancedMaxAnisotropy
		{
			get { return _AdvancedMaxAnisotropy.Value; }
			set { _AdvancedMaxAnisotropy.SetValue(value); }
		}

		protected VSingle _AdvancedMipMapLODBias;
		[VBindable()]
		[VCategory("Advanced")]
		[System.ComponentModel.DefaultValue(0.0f)]
		public float AdvancedMipMapLODBias
		{
			get { return _AdvancedMipMapLODBias.Value; }
			set { _AdvancedMipMapLODBias.SetValue(value); }
		}

		protected VBoolean _AdvancedGammaCorrection;
		[VBindable()]
		[VCategory("Advanced")]
		[System.ComponentModel.DefaultValue(false)]
		public bool AdvancedGammaCorrection
		{
			get { return _AdvancedGammaCorrection.Value; }
			set { _AdvancedGammaCorrection.SetValue(value); }
		}

		protected VInt32 _AdvancedTextureSet;
		[VBindable()]
		[VCategory("Advanced")]
		[System.ComponentModel.DefaultValue(0)]
		public int AdvancedTextureSet
		{
			get { return _AdvancedTextureSet.Value; }
			set { _AdvancedTextureSet.SetValue(value); }
		}

		protected VInt32 _AdvancedDMapOffset;
		[VBindable()]
		[VCategory("Advanced")]
		[System.ComponentModel.DefaultValue(0)]
		public int AdvancedDMapOffset
		{
			get { return _AdvancedDMapOffset.Value; }
			set { _AdvancedDMapOffset.SetValue(value); }
		}

		protected VSingle _BumpLumaOffset;
		[VCategory("Bump")]
		[System.ComponentModel.DefaultValue(0.0f)]
		public float BumpLumaOffset
		{
			get { return _BumpLumaOffset.Value; }
			set { _BumpLumaOffset.SetValue(value); }
		}

		protected VSingle _BumpLumaScale;
		[VCategory("Bump")]
		[System.ComponentModel.DefaultValue(0.0f)]
		public float BumpLumaScale
		{
			get { return _BumpLumaScale.Value; }
			set { _BumpLumaScale.SetValue(value); }
		}

		protected VSingle _Bump00;
		[VCategory("Bump")]
		[System.ComponentModel.DefaultValue(0.0f)]
		public float Bump00
		{
			get { return _Bump00.Value; }
			set { _Bump00.SetValue(value); }
		}

		protected VSingle _Bump01;
		[VCategory("Bump")]
		[System.ComponentModel.DefaultValue(0.0f)]
		public float Bump01
		{
			get { return _Bump01.Value; }
			set { _Bump01.SetValue(value); }
		}

		protected VSingle _Bump10;
		[VCategory("Bump")]
		[System.ComponentModel.DefaultValue(0.0f)]
		public float Bump10
		{
			get { return _Bump10.Value; }
			set { _Bump10.SetValue(value); }
		}

		protected VSingle _Bump11;
		[VCategory("Bump")]
		[System.ComponentModel.DefaultValue(0.0f)]
		public float Bump11
		{
			get { return _Bump11.Value; }
			set { _Bump11.SetValue(value); }
		}

		#endregion


		#region ABS

		/// <summary>
		/// Abs node created by CreateAbsNode; its render-setup flags come from RenderSetup given
		/// the caller's current flags.
		/// </summary>
		private class ABS : AbsNode, IAbsRenderSetup
		{
			private SetTexture texture;

			public ABS(SetTexture texture)
				:base(texture)
			{
				this.texture = texture;
			}

			public RenderSetupManipulator RenderSetupFlags(RenderSetupManipulator currentFlags = RenderSetupManipulator.Valid)
			{
				return RenderSetup.RenderSetupFlags(currentFlags);
			}
		}

		#endregion



		/// <summary>
		/// Cached when group A is validated; may be null, in which case SetupAbs passes a null
		/// texture to the device.
		/// </summary>
		private VResTexture resTexture;
		private VTextureStage state_stage;

		/// <summary>
		/// Starts from the default first-texture state; group G either fills it from the shading or
		/// resets it to this default.
		/// </summary>
		private VTextureState state_ts = VRSTexture.Default_TextureState_1st_Texture;
		private VSamplerState state_ss;
		/// <summary>
		/// Recomputed on every SetupAbs from the cached mapping's Transformation.
		/// </summary>
		private Matrix state_mapping = MatrixEx.Identity;
		/// <summary>
		/// The MappingData resolved during the A/B validation block; SetupAbs reads its
		/// Transformation.
		/// </summary>
		private MappingData mapping;

		/// <summary>
		/// Each property's group decides which block of ValidateComponent2 picks up its changes.
		/// The initial values here match the DefaultValue attributes and the defaults AutoResolve
		/// compares against.
		/// </summary>
		public SetTexture(VSite site, string name)
			: base(site, name)
		{
			_Stage = new VInt32(BGroup.A, this, 1);
			_Texture = new VResourceProperty(BGroup.A, this, typeof(VResTexture));

			_Mapping = new VValueType(BGroup.B, this, MappingData.DEFAULT);

			_Shading = new VValueType(BGroup.G, this, new VTextureShading("Default"));
			_ConstantColor = new VColor(BGroup.G, this, System.Drawing.Color.Black);
			_ConstantAlpha = new VSingle(BGroup.G, this, 0.0f);

			_ScreenAligned = new VBoolean(BGroup.H, this, false);

			_FilterMag = new VInt32(BGroup.F, this, (int)VTextureFilterMag.Anisotropic);
			_FilterMin = new VInt32(BGroup.F, this, (int)VTextureFilterMin.Anisotropic);
			_FilterMipmap = new VInt32(BGroup.F, this, (int)VTextureFilterMip.Linear);

			_AdvancedMaxMipLevel = new VInt32(BGroup.F, this, 0);
			_AdvancedMaxAnisotropy = new VInt32(BGroup.F, this, 8);
			_AdvancedMipMapLODBias = new VSingle(BGroup.F, this, 0.0f);
			_AdvancedGammaCorrection = new VBoolean(BGroup.F, this, false);
			_AdvancedTextureSet = new VInt32(BGroup.F, this, 0);
			_AdvancedDMapOffset = new VInt32(BGroup.F, this, 0);

			_BumpLumaOffset = new VSingle(BGroup.G, this, 0.0f);
			_BumpLumaScale = new VSingle(BGroup.G, this, 0.0f);

			_Bump00 = new VSingle(BGroup.G, this, 0.0f);
			_Bump01 = new VSingle(BGroup.G, this, 0.0f);
			_Bump10 = new VSingle(BGroup.G, this, 0.0f);
			_Bump11 = new VSingle(BGroup.G, this, 0.0f);

			// Marks Shading and Texture as favored properties.
			_Shading.Favored = _Texture.Favored = true;
		}
		
		
		/// <summary>
		/// Fields are written in a fixed order and read back positionally by Deserialize, so any
		/// change to the order or set here must be mirrored there.
		/// </summary>
		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);

			serializer.WriteVersion(2);

			serializer.Write(_Stage);
			serializer.Write(_Texture);
			serializer.Write(_Shading);
			serializer.Write(_Mapping);
			serializer.Write(_ConstantColor);
			serializer.Write(_ConstantAlpha);

			serializer.Write(_FilterMag);
			serializer.Write(_FilterMin);
			serializer.Write(_FilterMipmap);

			serializer.Write(_AdvancedMaxMipLevel);
			serializer.Write(_AdvancedMaxAnisotropy);
			serializer.Write(_AdvancedMipMapLODBias);
			serializer.Write(_AdvancedGammaCorrection);
			serializer.Write(_AdvancedTextureSet);
			serializer.Write(_AdvancedDMapOffset);

			serializer.Write(_BumpLumaOffset);
			serializer.Write(_BumpLumaScale);
			serializer.Write(_Bump00);
			serializer.Write(_Bump01);
			serializer.Write(_Bump10);
			serializer.Write(_Bump11);

			serializer.Write(_ScreenAligned);
		}

		/// <summary>
		/// Replaces the property objects made by the constructor with the stored ones, in the same
		/// order Serialize wrote them.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(2);

			_Stage = (VInt32)deserializer.ReadObject();
			_Texture = (VResourceProperty)deserializer.ReadObject();
			_Shading = (VValueType)deserializer.ReadObject();
			_Mapping = (VValueType)deserializer.ReadObject();
			_ConstantColor = (VColor)deserializer.ReadObject();
			_ConstantAlpha = (VSingle)deserializer.ReadObject();

			_FilterMag = (VInt32)deserializer.ReadObject();
			_FilterMin = (VInt32)deserializer.ReadObject();
			_FilterMipmap = (VInt32)deserializer.ReadObject();

			_AdvancedMaxMipLevel = (VInt32)deserializer.ReadObject();
			_AdvancedMaxAnisotropy = (VInt32)deserializer.ReadObject();
			_AdvancedMipMapLODBias = (VSingle)deserializer.ReadObject();
			_AdvancedGammaCorrection = (VBoolean)deserializer.ReadObject();
			_AdvancedTextureSet = (VInt32)deserializer.ReadObject();
			_AdvancedDMapOffset = (VInt32)deserializer.ReadObject();

			_BumpLumaOffset = (VSingle)deserializer.ReadObject();
			_BumpLumaScale = (VSingle)deserializer.ReadObject();
			_Bump00 = (VSingle)deserializer.ReadObject();
			_Bump01 = (VSingle)deserializer.ReadObject();
			_Bump10 = (VSingle)deserializer.ReadObject();
			_Bump11 = (VSingle)deserializer.ReadObject();

			_ScreenAligned = (VBoolean)deserializer.ReadObject();
		}

		/// <summary>
		/// Writes each filter value back onto itself, so that whatever SetValue does on a write
		/// runs once for these three after loading.
		/// </summary>
		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);
			_FilterMag.SetValue(_FilterMag.Value);
			_FilterMin.SetValue(_FilterMin.Value);
			_FilterMipmap.SetValue(_FilterMipmap.Value);
		}

		/// <summary>
		/// Overridable source of the texture; returns null when the property value is not a
		/// VResTexture.
		/// </summary>
		protected virtual VResTexture GetTextureToUse()
		{
			return _Texture.Value as VResTexture;
		}

		/// <summary>
		/// Each block tests an upper-case group and adds the matching lower-case flag to the
		/// result. Example: groups = F yields F | f with only the sampler filters rebuilt. H adds
		/// no flag and only invalidates abs render setup.
		/// </summary>
		protected override BGroup ValidateComponent2(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				resTexture = GetTextureToUse();
				state_stage = (VTextureStage)_Stage.Value;

				groups |= BGroup.a;
			}

			// Runs when either the texture (A) or the mapping (B) changed.
			if ((groups & (BGroup.A | BGroup.B)) != 0)
			{
				var mapping = _Mapping.Value;
				// Guards against a value of a different type by falling back to the default
				// mapping.
				this.mapping = mapping is MappingData ? (MappingData)_Mapping.Value : MappingData.DEFAULT;

				state_ts.TextureCoordinate = this.mapping.CoordIndex;
				state_ss.AddressU = this.mapping.AddrU;
				state_ss.AddressV = this.mapping.AddrV;
				state_ss.AddressW = this.mapping.AddrW;
				state_ss.BorderColor = this.mapping.BorderColor;
				state_ts.TransformFlags = this.mapping.TextureTransform;

				groups |= BGroup.b;
			}

			// Sampler filters and advanced sampler settings; Usage is set to Custom before they
			// are filled in.
			if ((groups & BGroup.F) != 0)
			{
				state_ss.Usage = VStructUsage.Custom;

				state_ss.MagFilter = (VTextureFilterMag)_FilterMag.Value;
				state_ss.MinFilter = (VTextureFilterMin)_FilterMin.Value;
				state_ss.MipFilter = (VTextureFilterMip)_FilterMipmap.Value;
				state_ss.MaxMipLevel = _AdvancedMaxMipLevel.Value;
				state_ss.MaxAnisotropy = VDeviceCaps.MaxAnisotropy(_AdvancedMaxAnisotropy.Value);
				state_ss.MipMapLODBias = _AdvancedMipMapLODBias.Value;
				state_ss.SrgbTexture = _AdvancedGammaCorrection.Value;
				state_ss.ElementIndex = _AdvancedTextureSet.Value;
				state_ss.DMapOffset = _AdvancedDMapOffset.Value;

				groups |= BGroup.f;
			}

			// The shading either fills state_ts or resets it to the default. After that, Usage,
			// bump values and constant colour are always written on top.
			if ((groups & BGroup.G) != 0)
			{
				object shading = _Shading.Value;
				if (shading is VTextureShading)
				{
					state_ts.FillShader((VTextureShading)shading);

				}
				else
				{
					state_ts = VRSTexture.Default_TextureState_1st_Texture;
				}

				state_ts.Usage = VStructUsage.Custom;
				state_ts.BumpLumaScale = _BumpLumaScale.Value;
				state_ts.BumpLumaOffset = _BumpLumaOffset.Value;
				state_ts.Bump00 = _Bump00.Value;
				state_ts.Bump01 = _Bump01.Value;
				state_ts.Bump11 = _Bump11.Value;
				state_ts.Bump10 = _Bump10.Value;

				// Percent to byte: 50 gives 50/100*255 = 127.5, truncated to 127. 150 gives 382,
				// clamped to 255. Negative values clamp to 0.
				int a = (int)(_ConstantAlpha.Value / 100.0f * 255.0f);
				if (a < 0) a = 0; else if (a > 255) a = 255;
				// FromArgb(a, color) keeps the RGB of ConstantColor and swaps in the computed
				// alpha; ToArgb packs it into the int the state expects.
				state_ts.ConstColor = Color.FromArgb(a, _ConstantColor.Value).ToArgb();

				groups |= BGroup.g;
			}

			// absNodes may be null when no abs node exists yet, so the invalidation is skipped.
			if ((groups & BGroup.H) != 0)
			{
				if (absNodes != null) absNodes.Invalidate(AbsGroup.RenderSetup);
			}

			return groups;
		}


		/// <summary>
		/// Set by SetupAbs from the device's Setup result; RestoreAbs calls Restore only when it is
		/// true and then clears it.
		/// </summary>
		bool restoreTex;


		/// <summary>
		/// Uses the state cached by ValidateComponent2. Only the mapping matrix is refreshed here,
		/// from the cached mapping.
		/// </summary>
		public override bool SetupAbs(Zalrafen.Kernel.Sys.AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
		{
			state_mapping = mapping.Transformation;
			restoreTex = device.VRS.Texture.Setup(state_stage, resTexture != null ? resTexture.Texture : null, state_ts, state_ss, state_mapping);
			// The Setup result is also handed to the abs node's overflow reporting before its
			// texture-overflow handling runs.
			absNode.ReportOverflowError(restoreTex);
			absNode.HandleTextureOverflow();
			return true;
		}

		/// <summary>
		/// Clearing restoreTex makes a second RestoreAbs without a new SetupAbs do nothing.
		/// </summary>
		public override void RestoreAbs(Zalrafen.Kernel.Sys.AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
		{
			if (restoreTex)
			{
				device.VRS.Texture.Restore();
				restoreTex = false;
			}
		}

		protected override AbsNodeBase CreateAbsNode()
		{
			return new ABS(this);
		}


		#region IDynamicIcon Members

		/// <summary>
		/// If the texture is bound to a source that draws its own icon, that icon is shown;
		/// otherwise the class icon is used.
		/// </summary>
		public System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			if (_Texture.Binding != null && _Texture.Binding.SourceC is IDynamicIcon)
			{
				return ((IDynamicIcon)_Texture.Binding.SourceC).GetImage(classIconProvider, renderer);
			}
			else
			{
				return classIconProvider.GetClassIcon(GetType());
			}
		}

		#endregion

		#region IManagedCategories Members

		/// <summary>
		/// Tells the property grid to order categories using GetSortedCats.
		/// </summary>
		public bool CanSort
		{
			get { return true; }
		}

		public string[] GetDefaultCollapsed()
		{
			return COLLAPSED;
		}

		public virtual string[] GetSortedCats()
		{
			return SORTED;
		}

		#endregion

		public override bool CanCollapseContent
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Uses the bound texture source's tooltip when it provides one, otherwise the base
		/// tooltip.
		/// </summary>
		public override string GetToolTip()
		{
			if (_Texture.Binding != null && _Texture.Binding.SourceC is IToolTipProvider)
				return ((IToolTipProvider)_Texture.Binding.SourceC).GetToolTipText();

			return base.GetToolTip();
		}

		/// <summary>
		/// Returns null when conversion is possible, or a reason string on the first check that
		/// fails. sort is 10, and resolvingNodes is 1, or 2 when a bound mapping node is absorbed
		/// too. With justTest only the checks run.
		/// </summary>
		[Localizable(false)]
		string ILegacyComponentResolvable.AutoResolve(bool justTest, out int sort, out int resolvingNodes)
		{
			sort = 10;
			resolvingNodes = 1;

			// Check boundaries
			VBinding[] propertyBindings, methodBindings;
			// Bindings on these four names are allowed. The binding arrays returned here are
			// reused later to rebind Inactive and Blocked onto the new node.
			if (ResolveHelper.IsAnyBound(this, null, out propertyBindings, out methodBindings, new string[] { "Inactive", "Blocked", "Texture", "Mapping" }))
				return "Properties or methods are bound";

			// Check types
			if (!ResolveHelper.IsType<SetTexture>(this))
				return "Invalid Type";

			// Check exposed
			if (ResolveHelper.IsExposed(_Texture))
				return "Texture exposed";

			if (ResolveHelper.IsExposed(_Mapping))
				return "Mapping exposed";

			if (ResolveHelper.IsBoundExposedOrNotDefault(_Shading, DEFAULT_SHADING))
				return "Shading bound, exposed or not 'Default'";

			// 1 is the stored value of Stage 'Next', the constructor default.
			if (ResolveHelper.IsBoundExposedOrNotDefault(_Stage, 1))
				return "Stage bound, exposed or not 'Next'";

			// The filters are only checked for binding or exposure, not default values, because
			// non-default filters are carried over into an advanced sampler preset below.
			if (ResolveHelper.IsBoundOrExposed(_FilterMag))
				return "FilterMag bound or exposed";

			if (ResolveHelper.IsBoundOrExposed(_FilterMin))
				return "FilterMin bound or exposed";

			if (ResolveHelper.IsBoundOrExposed(_FilterMipmap))
				return "FilterMipmap bound or exposed";

			if (ResolveHelper.IsBoundExposedOrNotDefault(_Bump00, 0.0f)) return "Bump00 bound, exposed or not default";
			if (ResolveHelper.IsBoundExposedOrNotDefault(_Bump01, 0.0f)) return "Bump01 bound, exposed or not default";
			if (ResolveHelper.IsBoundExposedOrNotDefault(_Bump10, 0.0f)) return "Bump10 bound, exposed or not default";
			if (ResolveHelper.IsBoundExposedOrNotDefault(_Bump11, 0.0f)) return "Bump11 bound, exposed or not default";

			if (ResolveHelper.IsBoundExposedOrNotDefault(_BumpLumaOffset, 0.0f)) return "BumpLumaOffset bound, exposed or not default";
			if (ResolveHelper.IsBoundExposedOrNotDefault(_BumpLumaScale, 0.0f)) return "BumpLumaScale bound, exposed or not default";

			if (ResolveHelper.IsBoundExposedOrNotDefault(_AdvancedDMapOffset, 0)) return "AdvancedDMapOffset bound, exposed or not default";
			if (ResolveHelper.IsBoundExposedOrNotDefault(_AdvancedGammaCorrection, false)) return "AdvancedGammaCorrection bound, exposed or not default";
			if (ResolveHelper.IsBoundExposedOrNotDefault(_AdvancedMaxAnisotropy, 8)) return "AdvancedMaxAnisotropy bound, exposed or not default";
			if (ResolveHelper.IsBoundExposedOrNotDefault(_AdvancedMaxMipLevel, 0)) return "AdvancedMaxMipLevel bound, exposed or not default";
			if (ResolveHelper.IsBoundExposedOrNotDefault(_AdvancedMipMapLODBias, 0.0f)) return "AdvancedMipMapLODBias bound, exposed or not default";
			if (ResolveHelper.IsBoundExposedOrNotDefault(_AdvancedTextureSet, 0)) return "AdvancedTextureSet bound, exposed or not default";

			if (ResolveHelper.IsBoundExposedOrNotDefault(_ConstantAlpha, 0.0f)) return "ConstantAlpha bound, exposed or not default";
			if (ResolveHelper.IsBoundExposedOrNotDefault(_ConstantColor, Color.Black)) return "ConstantColor bound, exposed or not default";

			// A bound mapping must be a TextureMappingBase that can resolve itself; passing null
			// only asks whether it can.
			TextureMappingBase mapping = null;
			if (ResolveHelper.IsBound(_Mapping))
			{
				mapping = ResolveHelper.IsBoundTo<TextureMappingBase>(_Mapping);
				if (mapping == null)
					return "Can't handle mapping type";

				// A non-null string from the mapping's own check is returned as the failure
				// reason.
				string br = mapping._AutoResolve(null);
				if (br != null)
					return br;

				resolvingNodes = 2;
			}

			// A bound texture must come from a TextureBase so its TextureProperty can be rebound
			// onto the new node.
			TextureBase m = null;
			if (ResolveHelper.IsBound(_Texture))
			{
				m = ResolveHelper.IsBoundTo<TextureBase>(_Texture);
				if (m == null)
					return "Can't handle texture source";
			}

			// Conversion: build the material node, copy settings and bindings, swap it in, then
			// dispose this node and the absorbed mapping node.
			if (!justTest)
			{
				var m6 = new Zalrafen.Kernel.Nodes.Material.MaterialV6(Site, Name);

				// Adds a texture entry with the base-alpha preset; pt is the texture property
				// whose source is rebound below.
				var p = m6.MaterialDefinition.M.Add<Zalrafen.Kernel.Nodes.Material.PgTexture>(Zalrafen.Kernel.Nodes.Material.PgTexture.PRESET_BASE_ALPHA);
				var pt = p.SelectTexture<Zalrafen.Kernel.Nodes.Material.PgTextureProperty>(null);

				// An advanced sampler preset is only selected when any filter differs from the
				// default Anisotropic/Anisotropic/Linear combination.
				if (	FilterMag != VTextureFilterMag.Anisotropic
					||	FilterMin != VTextureFilterMin.Anisotropic
					||	FilterMipmap != VTextureFilterMip.Linear)
				{
					var ps = p.SamplerProperty.SelectPreset<Zalrafen.Kernel.Nodes.Material.PgTextureSamplerAdvanced>(null);
					ps.MaxFilter = ConvertFilter(FilterMag);
					ps.MinFilter = ConvertFilter(FilterMin);
					ps.MipFilter = ConvertFilter(FilterMipmap);
				}

				// The absorbed mapping writes its settings into the new texture entry p.
				if (mapping != null)
					mapping._AutoResolve(p);

				ResolveHelper.ReBind(m6, "Inactive", this, "Inactive", propertyBindings);
				ResolveHelper.ReBind(m6, "Blocked", this, "Blocked", propertyBindings);

				if (m != null)
					pt.TextureProperty.BindTo(m.TextureProperty);

				// After the exchange this node is disposed, so nothing on it should be touched
				// once Dispose has run.
				ResolveHelper.ExchangeLinkable(this, m6);
				Dispose();
				if (mapping != null)
					mapping.Dispose();
			}

			return null;
		}


		/// <summary>
		/// Maps magnification filters to engine filters; any value without a case returns None.
		/// </summary>
		static Zalrafen.Kernel.Engine.TexFilter ConvertFilter(VTextureFilterMag f)
		{
			switch (f)
			{
				case VTextureFilterMag.Anisotropic: return Zalrafen.Kernel.Engine.TexFilter.Anisotropic;
				case VTextureFilterMag.Linear: return Zalrafen.Kernel.Engine.TexFilter.Linear;
				case VTextureFilterMag.Point: return Zalrafen.Kernel.Engine.TexFilter.Point;
			}

			return Zalrafen.Kernel.Engine.TexFilter.None;
		}

		/// <summary>
		/// Same mapping for minification filters; unmatched values return None.
		/// </summary>
		static Zalrafen.Kernel.Engine.TexFilter ConvertFilter(VTextureFilterMin f)
		{
			switch (f)
			{
				case VTextureFilterMin.Anisotropic: return Zalrafen.Kernel.Engine.TexFilter.Anisotropic;
				case VTextureFilterMin.Linear: return Zalrafen.Kernel.Engine.TexFilter.Linear;
				case VTextureFilterMin.Point: return Zalrafen.Kernel.Engine.TexFilter.Point;
			}

			return Zalrafen.Kernel.Engine.TexFilter.None;
		}

		/// <summary>
		/// Mip filters have no anisotropic case: Linear and Point map directly, and every other
		/// value returns None.
		/// </summary>
		static Zalrafen.Kernel.Engine.TexFilter ConvertFilter(VTextureFilterMip f)
		{
			switch (f)
			{
				case VTextureFilterMip.Linear: return Zalrafen.Kernel.Engine.TexFilter.Linear;
				case VTextureFilterMip.Point: return Zalrafen.Kernel.Engine.TexFilter.Point;
			}

			return Zalrafen.Kernel.Engine.TexFilter.None;
		}
    }

}
