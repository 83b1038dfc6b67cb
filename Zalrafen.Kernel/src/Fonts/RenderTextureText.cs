/*
 * Renders a text component as texture-mapped glyphs in up to three layers: a shadow, the main text
 * and a front overlay. The constructor creates the bindable inputs, and the properties expose
 * them. ValidateComponent2 turns group C inputs into cached colours, alphas, matrices and texture
 * state. It rebuilds the per-font, per-layer font resources when group A changes. SetupAbs reads
 * those caches and resources each frame to draw the layers in order, and FontRGEx builds the font
 * resources that CreateFonts requests through the resource manager. Serialization, legacy
 * blur-level import, the bounding box, category ordering and the ABS node complete the component.
 */
using System;
using System.Runtime.Serialization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

using SlimDX;
using System.ComponentModel;

using DColor = System.Drawing.Color;
using DWinFont = System.Drawing.Font;
using WColor = System.Windows.Media.Color;

#nullable enable

namespace Zalrafen.Fonts
{
	/// <summary>
	/// Generates a Texture Font
	/// </summary>
    [MetaData]
	public class RenderTextureText : RenderTextBase
		, Zalrafen.Kernel.Sys.IBBSumBlocker
		, Zalrafen.Kernel.CModel.IManagedCategories
	{
		#region Constants

		/// <summary>
		/// Fallback style used at construction and by ResetStyle: a "Plain" preset at medium
		/// quality.
		/// </summary>
		protected static readonly VFontPropertiesRef DEFAULT_STYLE = new VFontPropertiesRef("Plain", new VTextureFontStyle(VFontQuality.Medium));
		/// <summary>
		/// Lookup table for legacy blur levels, indexed 0..4: index 0 means no effect, 1 is the
		/// sharp effect and 2..4 are rising blur levels. The DeleteOld* methods clamp their indices
		/// to this range.
		/// </summary>
		static ITextureFontEffect?[] importEffects = new ITextureFontEffect?[]
		{
			null, // NoEffect
			default(VTextureFontSharpEffect), // Sharp
			new VTextureFontBlurEffect(VTextureFontBlurLevel.Low), // Low
			new VTextureFontBlurEffect(VTextureFontBlurLevel.Medium), // Medium
			new VTextureFontBlurEffect(VTextureFontBlurLevel.High), // High
		};

		/// <summary>
		/// Same array instance is returned by every GetDefaultCollapsed call.
		/// </summary>
		[Localizable(false)]
		private static string[] COLLAPSED = new string[] { "Front" };
		/// <summary>
		/// Category order returned by GetSortedCats; the property VCategory names match these
		/// entries.
		/// </summary>
		[Localizable(false)]
		private static string[] SORTED = new string[] { "Font", "Text", "Texture", "Front", "Shadow" };

		#endregion

		#region Data

		/// <summary>
		/// Group A input: a change here triggers font recreation in ValidateComponent2, unlike the
		/// group C inputs below.
		/// </summary>
		private VValueType _Style;

        /// <summary>
        /// Group C inputs below only feed the cached render values computed in ValidateComponent2.
        /// </summary>
        protected VValueType _Shading;
        protected VBoolean _AnisotropicFilter;

        private VColor _ShadowColor;
        /// <summary>
        /// Percentage 0..100, divided by 100 and clamped into shadowAlpha during validation.
        /// </summary>
        protected VSingle _ShadowAlpha;
        protected VBoolean _ShadowDiffuse;
        protected VSingle _ShadowX;
        protected VSingle _ShadowY;
        protected VSingle _ShadowZ;

        private VColor _FrontColor;
        protected VSingle _FrontAlpha;
        protected VBoolean _FrontDiffuse;
        protected VSingle _FrontX;
        protected VSingle _FrontY;
        protected VSingle _FrontZ;                

		/// <summary>
		/// Index into importEffects for the main layer, set by DeleteOldBlurLevel and read by
		/// DeleteOldShadowBlurLevel.
		/// </summary>
		private int __importedBlurLevel;
		
        private VResText? resText_to_render;
        private VText? vText_to_render;
        /// <summary>
        /// Cleared whenever group A is validated; ABS.Validate2 sets it again after invalidating
        /// reverse nodes once.
        /// </summary>
        private bool haveBB = false;
        
        // These temorary values are updated in Validate and used
        // in Render
        private Zalrafen.Kernel.Gfx.VTextureState TS;

        /// <summary>
        /// Offset matrices built from the X/Y/Z inputs and multiplied onto the node's world matrix
        /// per layer.
        /// </summary>
        private Matrix shadowTranslation;
        private Matrix frontTranslation;

        /// <summary>
        /// 0..1 factors derived from the percentage inputs, multiplied with the text's own alpha at
        /// draw time.
        /// </summary>
        private float shadowAlpha;
        private float frontAlpha;

        private bool shadowDiffuse;
        private bool frontDiffuse;

        private Color4 shadowColor;
        private Color4 frontColor;

        /// <summary>
        /// Allocated first dimension of resFonts and staticFonts; it only grows, so it can exceed
        /// the current text's font count.
        /// </summary>
        private int nFonts;
		/// <summary>
		/// Indexed [font, layer], where layer 0 is shadow, 1 is main and 2 is front; a null slot
		/// means that font has no effect for that layer.
		/// </summary>
		private VResFont?[,]? resFonts;
		/// <summary>
		/// Same layout as resFonts; filled only for non-dynamic text.
		/// </summary>
		private VResStaticFont?[,]? staticFonts;
		
		#endregion

        #region Constructor

		/// <param name="site">Site</param>
		/// <param name="name">Name</param>
		public RenderTextureText(VSite site, string name) : base(site, name)
		{
			// The style sits in group A, while every other input sits in group C; this split
			// decides which half of ValidateComponent2 a change reaches.
			_Style = new VValueType(BGroup.A, this, DEFAULT_STYLE);
			_Style.Favored = true;
			_Shading = new VValueType(BGroup.C, this, new VTextureShading("AlphaMap"));
			_AnisotropicFilter = new VBoolean(BGroup.C, this, true);

			// Alphas start at 100 percent. The shadow starts offset by +0.05, -0.05, +0.05 from
			// the text, and the front layer starts with no offset.
			_ShadowAlpha   = new VSingle (BGroup.C, this, 100.0f);
			_ShadowColor   = new VColor  (BGroup.C, this, DColor.Black);
			_ShadowDiffuse = new VBoolean(BGroup.C, this, false);			    
			_ShadowX       = new VSingle (BGroup.C, this, +0.05f);
			_ShadowY       = new VSingle (BGroup.C, this, -0.05f);
			_ShadowZ       = new VSingle (BGroup.C, this, +0.05f);
			
			_FrontAlpha   = new VSingle (BGroup.C, this, 100.0f);
			_FrontColor   = new VColor  (BGroup.C, this, DColor.Blue);
			_FrontDiffuse = new VBoolean(BGroup.C, this, true);			
			_FrontX       = new VSingle (BGroup.C, this, 0.0f);
			_FrontY       = new VSingle (BGroup.C, this, 0.0f);
			_FrontZ       = new VSingle (BGroup.C, this, 0.0f);
			
		}

		#endregion

		/// <summary>
		/// Adds group C so that changes to the shading, shadow and front inputs reach
		/// ValidateComponent2.
		/// </summary>
		protected override BGroup InputGroups
		{
			get { return base.InputGroups | BGroup.C; }
		}

		#region Input Properties

		[VBindable()]
		[VCategory("Font")]
		[System.ComponentModel.Editor(
			"Zalrafen.Designer.FontPresetTypeUITypeEditor, Zalrafen.Designer",
			typeof(System.Drawing.Design.UITypeEditor))]
		[Zalrafen.Kernel.IO.VFontPresetType(VFontPresetType.TextureStyle)]
		public VFontPropertiesRef Style
		{
			// Casts the stored value; _Style is only ever set from VFontPropertiesRef values in
			// this class.
			get { return (VFontPropertiesRef)_Style.Value; }
			set { _Style.SetValue(value); }
		}
		/// <summary>
		/// Follows the ResetXxx naming that System.ComponentModel property descriptors look for to
		/// reset a property.
		/// </summary>
		private void ResetStyle() { _Style.SetValue(DEFAULT_STYLE); }


		[VBindable()]
		[VCategory("Texture")]
		[System.ComponentModel.Editor(
		   "Zalrafen.Designer.Wizards.TexShaderTypeEditor, Zalrafen.Designer",
		   typeof(System.Drawing.Design.UITypeEditor))]
		[Sort(1, 0)]
		public VTextureShading Shading
		{
			// Converted into texture state via TS.FillShader during group C validation.
			get { return (VTextureShading)_Shading.Value; }
			set { _Shading.SetValue(value); }
		}

		[VCategory("Texture")]
		[System.ComponentModel.DefaultValue(true)]
		[Sort(2, 0)]
		public bool AnisotropicFilter
		{
			// Chooses between the default sampler state and an anisotropic sampler in SetupAbs.
			get { return _AnisotropicFilter.Value; }
			set { _AnisotropicFilter.SetValue(value); }
		}

		[VCategory("Shadow")]
		[WithAlpha(false)]
		[System.ComponentModel.DefaultValue(typeof(DColor), "Blue")]
		[Sort(3, 0)]
		public DColor ShadowColor
		{
			// Converted to a Color4 during validation and used as the material colour of layer 0.
			get { return _ShadowColor.Value; }
			set { _ShadowColor.SetValue(value); }
		}

		[VCategory("Shadow")]
		[System.ComponentModel.DefaultValue(100.0f)]
		[MinMax(0.0f, 100.0f, 1.0f)]
		[Sort(4, 0)]
		public float ShadowAlpha
		{
			// Range 0..100 per MinMax; ValidateComponent2 also clamps after dividing, so
			// out-of-range values still end up in 0..1.
			get { return _ShadowAlpha.Value; }
			set { _ShadowAlpha.SetValue(value); }
		}

		[VCategory("Shadow")]
		[System.ComponentModel.DefaultValue(false)]
		[Sort(5, 0)]
		public bool ShadowDiffuse
		{
		    // When true, layer 0 is set up with Material.SetupDiffuse instead of Material.Setup.
		    get { return _ShadowDiffuse.Value; }
		    set { _ShadowDiffuse.SetValue(value); }
		}

		[VCategory("Shadow")]
		[System.ComponentModel.DefaultValue(0.05f)]
		[MinMax(float.MinValue, float.MaxValue, 0.1f)]
		[Sort(6, 0)]
		public float ShadowX
		{
			// Offsets X, Y and Z form shadowTranslation; they are applied in the text's local
			// space before its world transform.
			get { return _ShadowX.Value; }
			set { _ShadowX.SetValue(value); }
		}

		[VCategory("Shadow")]
		[System.ComponentModel.DefaultValue(-0.05f)]
		[MinMax(float.MinValue, float.MaxValue, 0.1f)]
		[Sort(7, 0)]
		public float ShadowY
		{
			get { return _ShadowY.Value; }
			set { _ShadowY.SetValue(value); }
		}

		[VCategory("Shadow")]
		[System.ComponentModel.DefaultValue(0.05f)]
		[MinMax(float.MinValue, float.MaxValue, 0.1f)]
		[Sort(8, 0)]
		public float ShadowZ
		{
			get { return _ShadowZ.Value; }
			set { _ShadowZ.SetValue(value); }
		}
		
		[VCategory("Front")]
		[WithAlpha(false)]
		[System.ComponentModel.DefaultValue(typeof(DColor), "Black")]
		[Sort(3, 0)]
		public DColor FrontColor
	    {
		    // Colour of layer 2, the front overlay.
		    get { return _FrontColor.Value; }
		    set { _FrontColor.SetValue(value); }
	    }

		[VCategory("Front")]
		[System.ComponentModel.DefaultValue(100.0f)]
		[MinMax(0.0f, 100.0f, 1.0f)]
		[Sort(4, 0)]
		public float FrontAlpha
	    {
		    // Percentage like ShadowAlpha, converted to frontAlpha in validation.
		    get { return _FrontAlpha.Value; }
		    set { _FrontAlpha.SetValue(value); }
	    }

		[VCategory("Front")]
		[System.ComponentModel.DefaultValue(true)]
		[Sort(5, 0)]
		public bool FrontDiffuse
		{
			// Selects SetupDiffuse or Setup for the front layer's material.
			get { return _FrontDiffuse.Value; }
			set { _FrontDiffuse.SetValue(value); }
		}

		[VCategory("Front")]
		[System.ComponentModel.DefaultValue(0.0f)]
		[MinMax(float.MinValue, float.MaxValue, 0.1f)]
		[Sort(6, 0)]
		public float FrontX
		{
			// Offsets X, Y and Z form frontTranslation for layer 2.
			get { return _FrontX.Value; }
			set { _FrontX.SetValue(value); }
		}

		[VCategory("Front")]
		[System.ComponentModel.DefaultValue(0.0f)]
		[MinMax(float.MinValue, float.MaxValue, 0.1f)]
		[Sort(7, 0)]
		public float FrontY
		{
			get { return _FrontY.Value; }
			set { _FrontY.SetValue(value); }
		}

		[VCategory("Front")]
		[System.ComponentModel.DefaultValue(0.0f)]
		[MinMax(float.MinValue, float.MaxValue, 0.1f)]
		[Sort(8, 0)]
		public float FrontZ
		{
			get { return _FrontZ.Value; }
			set { _FrontZ.SetValue(value); }
		}
		#endregion

		#region Serialization

		/// <summary>
		/// Writes version 4 after the base data, then each input in a fixed order that Deserialize
		/// must read back identically; reordering either list corrupts loading.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(4);
			serializer.Write(_ShadowColor);
			serializer.Write(_ShadowAlpha);
			serializer.Write(_ShadowX);
			serializer.Write(_ShadowY);
			serializer.Write(_ShadowZ);
			serializer.Write(_Shading);
			serializer.Write(_AnisotropicFilter);
			serializer.Write(_FrontColor);
			serializer.Write(_FrontAlpha);
			serializer.Write(_FrontX);
			serializer.Write(_FrontY);
			serializer.Write(_FrontZ);
			serializer.Write(_Style);
			serializer.Write(_ShadowDiffuse);
			serializer.Write(_FrontDiffuse);
		}

		/// <summary>
		/// Replaces the input objects created by the constructor with the deserialized ones,
		/// reading in exactly the order Serialize wrote them.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(4);
			_ShadowColor = (VColor)deserializer.ReadObject();
			_ShadowAlpha = (VSingle)deserializer.ReadObject();
			_ShadowX = (VSingle)deserializer.ReadObject();
			_ShadowY = (VSingle)deserializer.ReadObject();
			_ShadowZ = (VSingle)deserializer.ReadObject();
			_Shading = (VValueType)deserializer.ReadObject();
			_AnisotropicFilter = (VBoolean)deserializer.ReadObject();
			_FrontColor = (VColor)deserializer.ReadObject();
			_FrontAlpha = (VSingle)deserializer.ReadObject();
			_FrontX = (VSingle)deserializer.ReadObject();
			_FrontY = (VSingle)deserializer.ReadObject();
			_FrontZ = (VSingle)deserializer.ReadObject();
			_Style = (VValueType)deserializer.ReadObject();
			_ShadowDiffuse = (VBoolean)deserializer.ReadObject();
			_FrontDiffuse = (VBoolean)deserializer.ReadObject();
		}

		/// <summary>
		/// Removes a legacy "BlurLevel" property and turns its value into an importEffects index.
		/// For example, a stored 1 becomes index 2 (low blur), a missing or non-int value becomes 0
		/// (no effect), and results are clamped to 0..4.
		/// </summary>
		private void DeleteOldBlurLevel(object stateObject)
		{
			var state = (VInt32)stateObject;
			var blurLevel = DeleteProperty(this, state, "BlurLevel", "TextureText");
			if (blurLevel is int bl)
				__importedBlurLevel = bl + 1;
			else
				__importedBlurLevel = 0;

			if (__importedBlurLevel < 0)
				__importedBlurLevel = 0;
			else if (__importedBlurLevel > 4)
				__importedBlurLevel = 4;
		}

		/// <summary>
		/// Same mapping for the legacy shadow blur. It then rebuilds Style with the main effect
		/// from __importedBlurLevel and the shadow effect from this value, so DeleteOldBlurLevel
		/// has to have run first or the main effect falls back to index 0.
		/// </summary>
		private void DeleteOldShadowBlurLevel(object stateObject)
		{
			var state = (VInt32)stateObject;
			var blurLevel = DeleteProperty(this, state, "ShadowBlurLevel", "TextureText");
			int bl = 0;
			if (blurLevel is int bli) bl = bli + 1;

			if (bl < 0) bl = 0;
			else if (bl > 4) bl = 4;

			this.Style = new VFontPropertiesRef(
				new VTextureFontStyle(_importedQuality, importEffects[__importedBlurLevel], importEffects[bl]));
		}

		#endregion

		#region Validate and Render

		/// <summary>
		/// Group C recomputes the cached render values; group A re-reads the text and rebuilds
		/// fonts. The incoming groups are returned unchanged.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer,
			VDevice device, BGroup groups)
		{
			if ((groups & BGroup.C) != 0)
			{
        		// Percent to factor with clamping, e.g. 150 gives 1.5 and then 1.0, while -10
        		// gives 0.
        		shadowAlpha = _ShadowAlpha.Value / 100.0f;
				if (shadowAlpha < 0.0f) shadowAlpha = 0.0f;
				else if (shadowAlpha > 1.0f) shadowAlpha = 1.0f;

				frontAlpha = _FrontAlpha.Value / 100.0f;
				if (frontAlpha < 0.0f) frontAlpha = 0.0f;
				else if (frontAlpha > 1.0f) frontAlpha = 1.0f;

				shadowColor = new Color4(_ShadowColor.Value);
				frontColor = new Color4(_FrontColor.Value);
			
				TS.FillShader((VTextureShading)_Shading.Value);

				this.shadowTranslation = Matrix.Translation(_ShadowX.Value, _ShadowY.Value, _ShadowZ.Value);
				this.frontTranslation = Matrix.Translation(_FrontX.Value, _FrontY.Value, _FrontZ.Value);

				shadowDiffuse = _ShadowDiffuse.Value;
				frontDiffuse = _FrontDiffuse.Value;
			}

			if ((groups & BGroup.A) != 0)
			{
        		// A text that is not a VResText, or is not valid, leaves vText_to_render null,
        		// which makes SetupAbs draw nothing.
        		resText_to_render = _Text.Value as VResText;
				vText_to_render = (resText_to_render != null && resText_to_render.IsValid) 
					? resText_to_render.Text : null;
				
        		// Also called with null text, in which case the font count is 0 and no slot is
        		// touched.
        		CreateFonts(renderer, device, vText_to_render,resText_to_render);

                // Marks the bounding box as stale so ABS.Validate2 performs one more reverse-node
                // invalidation later.
                absNodes?.InvalidateRevNodes();
                haveBB = false;         
			}
			return groups;
		}

		/// <summary>
		/// Releases every font and static-font resource held in the nFonts-by-3 grids before base
		/// disposal.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// Dispose resources of any kind
			if (this.resFonts != null)
			{
				for (int i = 0; i < this.nFonts; i++)
				{
					for (int j = 0; j < 3; j++)
					{
						if (this.resFonts[i, j] != null)
							this.resFonts[i, j]!.ResourceManager.UngetResource(this, this.resFonts[i, j]!);
					}
				}
			}

			if (this.staticFonts != null)
			{ 
				for(int i = 0; i < this.nFonts; i++)
				{
					for(int j = 0; j < 3; j++)
					{
						if (this.staticFonts[i, j] != null)
							this.staticFonts[i, j]!.ResourceManager.UngetResource(this, this.staticFonts[i, j]!);
					}
				}
			}
			
			base.Dispose(disposing);
		}
        
        /// <summary>
		/// Reads all parameters for the fonts and creates fonts accordingly.
		/// This method does not create them if bad parameters are set, or
		/// parameters haven't changed
		/// </summary>
		/// <param name="renderer">Current Renderer</param>
		private void CreateFonts(VRenderer renderer, VDevice device, VText? vText, VResText? resText)
		{
			// Local count for this text; the field this.nFonts is the allocated size and is only
			// raised, never lowered.
			int nFonts = vText?.FontList.Count ?? 0;
			try
			{			
				// Reallocating drops the references to earlier resources without ungetting them,
				// so the arrays are recreated only when more fonts are needed.
				if (nFonts > this.nFonts)
				{
				    this.nFonts = nFonts;
				    resFonts = new VResFont[nFonts, 3];
					staticFonts = new VResStaticFont[nFonts, 3];
				}

				// The style reference is resolved through the project's texture-style presets; a
				// lookup that does not yield a VTextureFontStyle leaves every slot cleared.
				var fontPropsRef = (VFontPropertiesRef)_Style.Value;

				VTextureFontStyle? fontStyle = renderer.ProjectFile.Config.Fonts
					.FontPresets.TextureStyles.Lookup(fontPropsRef) as VTextureFontStyle;

				for (int i = 0; i < nFonts; i++)
				{
					for (int j = 0; j < 3; j++)
					{
						// A resource that is neither valid nor alive is dropped so that
						// GetResource below receives null instead of reusing it.
						if (resFonts[i, j] != null
						 && !resFonts[i, j]!.IsValid 
						 && !resFonts[i, j]!.IsAlive)
						{
							resFonts[i, j] = null;
						}

						// Layer j picks its effect: 0 takes the shadow effect, 1 the main effect
						// and 2 the front effect. A null effect clears both slots for that layer.
						var effect = default(ITextureFontEffect);
						if (fontStyle != null)
						{
							if		(j == 0) effect = fontStyle.ShadowEffect;
							else if (j == 1) effect = fontStyle.MainEffect;
							else 			 effect = fontStyle.FrontEffect;
						}
						
						if (effect != null)
						{
							// The parameter set identifies the resource by font metrics, quality,
							// effect and help flag.
							var fontPS = new FontPSEx(vText.FontList[i], fontStyle.Quality, effect, fontStyle.IsHelp);
						
							// I39573: since VStyledTextureFont cannot stand not being run from an STA thread,
							//         we'll attempt to create a font on an STA if the previous attempt failed
							//         also keeping track of success/failure status
							for (int hack = 0; hack < 2; hack++)
							{
								// The first pass requests the font with the last argument false;
								// only when that result is invalid and flagged STAfailed is it
								// released and requested again with true. Any other outcome leaves
								// the loop after one pass.
								resFonts[i, j] = (VResFont)renderer.ResourceManager.GetResource(this, resFonts[i, j], FontRGEx.SINGLETON, fontPS, device, hack == 1);
								
								// Unget fonts that have been tried with STA and failed already.
								// They have been replaced with a new font before.
								if (hack == 0 && !resFonts[i, j]!.IsValid && resFonts[i, j]!.STAfailed)
									renderer.ResourceManager.UngetResource(this, resFonts[i, j]!);
								else
									break;
							}

							// Static (non-dynamic) text also gets a prepared static-font resource
							// built from the text, the font index and the texture font just
							// obtained.
							if (!vText_to_render!.Dynamic)
							{
								var staticFontPS = new StaticFontPS(resText!, i, (VTextureFontEx)resFonts[i, j]!.Font!);
							
								staticFonts[i, j] = renderer.ResourceManager.GetResource<VResStaticFont>(this, staticFonts[i, j],
									StaticFontRG.SINGLETON, staticFontPS, device);
							}
						}
						else
						{
							resFonts[i, j] = null;
							staticFonts[i, j] = null;
						}
					}
				}
			}
			catch { }
		}

		/// <summary>
		/// Each abs node created for this component is an ABS bound back to it.
		/// </summary>
		protected override AbsNodeBase CreateAbsNode()
		{
			return new ABS(this);
		}

		/// <summary>
		/// This method sets up a world matrix and 
		/// constructs and starts multiple draw calls into
		/// the rendered font object
		/// </summary>
		/// <param name="absNode">Abs Node for World and Error Reporting</param>
		/// <param name="renderer">Current Renderer</param>
		/// <returns>
		/// <see langword="false"/> if the device neither filters nor renders unfiltered,
		/// <see langword="true"/> otherwise.
		/// </returns>
		public override bool SetupAbs(Zalrafen.Kernel.Sys.AbsNodeBase absNode, VRenderer renderer, VDevice device,VRenderContext context)
		{
			// return early to keep the indents slightly smaller
			if (!device.IsFiltered && !device.RenderUnfiltered)
				return false;
		
			// Empty, invisible or missing text skips all drawing but still returns true.
			if (vText_to_render != null
				&& vText_to_render.VCharCount > 0
				&& vText_to_render.IsVisible)
			{
				// 1. Save current World Transform
				// (the current world matrix is constantly modified
				// during the rendering)
				device.VRS.World.Setup((IAbsWorld)absNode);
				
				// Captured once and used as the base for all three layer matrices.
				Matrix trafo = ((IAbsWorld)absNode).WorldMatrix;
                
                // 2. Setup correct texture modes
				bool actuallySetup;
                
                // Both branches bind the dummy texture with the shaded state TS; the result tells
                // whether a texture stage was really set up and decides the Restore call at the
                // end.
                if (!_AnisotropicFilter.Value)
				{
                    actuallySetup = device.VRS.Texture.Setup(VTextureStage.Next, VTexture.DummyTexture, TS,
                                                             VRSTexture.Default_SamplerState, MatrixEx.Identity);
				}
				else
				{
					int filter = 2;
					
					actuallySetup = device.VRS.Texture.Setup(VTextureStage.Next, 
					    VTexture.DummyTexture, TS, SamplerStateAF[filter], MatrixEx.Identity);
				}

				absNode.ReportOverflowError(actuallySetup);

				// The stage reserved above is passed to every draw call below.
				int textureStage = device.VRS.Texture.GetCurrentStage();

                int fFontCount = vText_to_render.FontListCount;
                // Declared outside the layer loop, so the same counter is passed by reference to
                // the draw calls of all three layers.
                int fIndex	   = 0; // E20995: continuous character index across all fonts

				// 3. Step through the layers (shadow, real font, front)
				//    and set up the correct material, translation and draw call
				for (int layer = 0; layer < 3; layer++)
				{
					// E23344: Prevent drawing when BOTH font #0 is NULL
					// Reason: we check in constructor if prev nFonts is > 0 but they all can be null
					//         then, when we have a new font assigned, it gets skipped. Let's check the null value only then.
					if (fFontCount == 1 && resFonts![0, layer] == null)
						continue;

					// in some rare cases all fonts are null
					// so basically nothing to do, better not even try it.
					// (Cannot extend if with this, because
					// "break" is needed to break out of outer layer index)
					bool abortRenderStages = true;
					// Skips a layer for which no font slot holds a resource.
					for (int i = 0; i < fFontCount; i++)
					{
						if (this.resFonts![i, layer] != null)
						{
							abortRenderStages = false;
							break;
						}
					}

					if (abortRenderStages)
						continue;
					
					Matrix world;
	
					// Layer 0 (shadow) moves the text by its offset and turns off depth writes.
					// Its alpha is the text alpha times shadowAlpha, e.g. 0.8 × 0.5 = 0.4.
					if (layer == 0)
					{
						Matrix.Multiply(ref this.shadowTranslation, ref trafo, out world);
						
						device.VRS.ZFunction.SetupWrite(YesNo.No);
	
						if (shadowDiffuse)
						{
							device.VRS.Material.SetupDiffuse(vText_to_render.TextAlpha * shadowAlpha,
											VRelation.Relative, shadowColor);
						}
						else
						{
							device.VRS.Material.Setup(vText_to_render.TextAlpha * shadowAlpha,
											VRelation.Relative, shadowColor);
						}
					}
					else if (layer == 1)
					{
						// The main layer keeps the node's own world matrix and takes only the text
						// alpha, with no colour override.
						world = trafo;
						device.VRS.Material.Setup(vText_to_render.TextAlpha, VRelation.Relative);
					}
					else
					{
						// The front layer uses its own offset and frontAlpha but keeps depth
						// writes on.
						Matrix.Multiply(ref this.frontTranslation, ref trafo, out world);

						if (frontDiffuse)
						{
							device.VRS.Material.SetupDiffuse(vText_to_render.TextAlpha * frontAlpha, 
											VRelation.Relative, frontColor);
						}
						else
						{
							device.VRS.Material.Setup(vText_to_render.TextAlpha * frontAlpha, 
											VRelation.Relative, frontColor);
						}
					}
	
					// begin block for rendering
					if (vText_to_render.Dynamic)
					{
						// Dynamic text is drawn from the font resources directly, after
						// ResetLastSaved on every allocated slot; Length / 3 is the allocated font
						// count, not fFontCount.
						device.VRS.Apply();

				        for (int i = 0; i < resFonts!.Length / 3; i++)
				        {
					        for (int j = 0; j < 3; j++)
					        {
						        if (resFonts[i, j] != null && resFonts[i, j]!.Font != null)
					            {
						            resFonts[i, j]!.Font!.ResetLastSaved();
					            }
				            }
			            }

						// The single-font case passes 0 and VCharCount as the range, so the end
						// argument is one past the last character.
						if (fFontCount == 1)
						{
							// OPTIMIZED: only one font, draw all at once
							if (resFonts![0, layer] != null && resFonts[0, layer]!.IsValid)
							{
								resFonts[0, layer]!.Font!.DrawCharacters(absNode, ref fIndex, vText_to_render!,
									0, vText_to_render.VCharCount, textureStage, device,
									world, 0, layer == 1, null);
							}
						}
						else
						{
							// MULTIFONT: draw all fonts as continuous string
							for (int j = 0; j < fFontCount; j++)
							{
								// Each font owns possibly several index ranges; their inclusive
								// EndIndex is passed as EndIndex + 1 to match that exclusive end.
								var indexRange = vText_to_render.GetFontIndexRanges(j);
								var n  = indexRange.Length;
								for (int i = 0; i < n; i++)
								{
									if (resFonts![j, layer] != null && resFonts[j, layer]!.IsValid)
									{
										resFonts[j, layer]!.Font!.DrawCharacters(absNode, ref fIndex, vText_to_render!,
											indexRange[i].StartIndex, indexRange[i].EndIndex + 1, textureStage, device,
											world, 0, layer == 1, null);
									}
								}
							}
						}
					}
					else
					{
                    	// Only the main layer of multi-coloured static text changes the vertex
                    	// colour mode; the mode chosen depends on whether the top material has
                    	// specular.
                    	if (layer == 1 && vText_to_render.IsMultiColored) 
                    	{
							if (device.VRS.Material.GetTopWithSpecular())
								device.GfxState.VertexColorMode = Zalrafen.Kernel.Engine.VertexColorMode.Mix_Diffuse;
							else
								device.GfxState.VertexColorMode = Zalrafen.Kernel.Engine.VertexColorMode.Multiply_DiffuseAlpha;
						}
	
						// Static text is drawn from the prepared static-font resource of each font
						// slot.
						device.VRS.Apply();
	
						for (int j = 0; j < fFontCount; j++)
						{
							if (resFonts![j, layer] != null && resFonts[j, layer]!.IsValid)
								resFonts[j, layer]!.Font!.DrawText(absNode, ref fIndex, textureStage,
									device, staticFonts![j, layer]!, world, null);
						}
	
						// Puts the vertex colour mode back after drawing so later nodes start from
						// the default.
						device.GfxState.VertexColorMode = Zalrafen.Kernel.Engine.VertexColorMode.Default;
					}
	
					// Undoes the state changes made for the layer: the shadow restores the depth
					// write and the material, while the other layers restore only the material.
					if (layer == 0)
					{
						device.VRS.ZFunction.Restore();
						device.VRS.Material.Restore();
					}
					else if (layer == 1)
					{
						device.VRS.Material.Restore();
					}
					else
					{
						device.VRS.Material.Restore();
					}
				}
	
				// Texture, world and overflow handling mirror the setup steps at the top of this
				// block.
				if (actuallySetup)
					device.VRS.Texture.Restore();
				
				device.VRS.World.Restore();
				
				absNode.HandleTextureOverflow();
			}

			return true;
		}

		/// <summary>
		/// Returns the bounding box of the content of this
		/// node. If there is currently no content, an empty
		/// bounding box is returned and <see langword="false"/>
		/// is returned as result.
		/// </summary>
		/// <param name="bbData">Bounding Box. Value is only guaranteed to be valid in case this method returns <see langword="true"/>.</param>
		/// <returns>
		/// <see langword="true"/> in case the node currently contains geometry and could provide a valid bounding box,
		/// <see langword="false"/> otherwise.
		/// </returns>
		public override bool GetBoundingBoxData(ref Zalrafen.Kernel.Sys.BBData bbData)
		{
		    if (__blocked)
		    {
			    bbData = default;
			    return false;
		    }
            
            // V3 is always set to empty before the text corners are filled in.
            bbData.V3 = Vector3Ex.Empty;
            
            if (this._Text != null && this._Text.Value != null)
            {
                VText? vText = (this._Text.Value as VResText)?.Text;
                if (vText != null)
                {
					bbData.V1       = vText.LowLeftFront * VFont.VFONT_CHAR_SIZE_REF;
					bbData.V2       = vText.UpRightRear * VFont.VFONT_CHAR_SIZE_REF;
					bbData.Type     = vText.BBType;

			        return true;
			    }
		    }

			return false;
		}

		#endregion

		#region IManagedCategories Members

		/// <summary>
		/// Lets the property grid reorder categories using GetSortedCats.
		/// </summary>
		public bool CanSort
		{
			get { return true; }
		}

		public string[] GetDefaultCollapsed()
		{
			return COLLAPSED;
		}

		public string[] GetSortedCats()
		{
			return SORTED;
		}

		#endregion

		#region Internal Structs

		/// <summary>
		/// Parameter set handed to the resource manager for a texture font; its name string is
		/// built from font name, style, quality and effect.
		/// </summary>
		private struct FontPSEx : IResourcePSName
		{
			public VResourceRef<VResFontMetrics> FontMetrics;
			public VFontQuality quality;
			public ITextureFontEffect? effect;
			public bool IsHelpFont;
						
			public FontPSEx(VResFontMetrics FontMetrics, VFontQuality quality, ITextureFontEffect? effect, bool IsHelpFont)
			{
				this.FontMetrics = new VResourceRef<VResFontMetrics>(FontMetrics);
				this.quality     = quality;
				this.effect      = effect;
				this.IsHelpFont = IsHelpFont;
			}

			/// <summary>
			/// Falls back to the exception message as the font part when the metrics cannot be
			/// read, so building the name does not throw.
			/// </summary>
			public override string ToString()
			{
				string fontStr;
				try
				{
					fontStr = FontMetrics.Resource.FontMetrics.FontName + " "
						+ FontMetrics.Resource.FontMetrics.FontStyle;
				}
				catch (Exception e)
				{
					fontStr = e.Message;
				}

				return string.Format("Texture Font: {0}, {1} {2}", fontStr, this.quality,
					effect != null ? effect.ToString() : "<noeffect>");
			}

			public string GetResourcePSName ()
			{
				return ToString ();
			}
		}

		#endregion

		#region Font Resource Generator

		/// <summary>
		/// Builds VResFont resources from FontPSEx parameter sets; the private constructor leaves
		/// SINGLETON as the only instance.
		/// </summary>
		private class FontRGEx : IResourceGenerator
		{
			// Singleton
			private FontRGEx()
			{ }

			/// <summary>
			/// Always returns a resource, even when no font could be built: invalid metrics or a
			/// failed build yield a null font. A reused resource is updated in place, otherwise a
			/// new one is created.
			/// </summary>
			public VResource GenerateResource(Zalrafen.Kernel.CModel.IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
			{
				var reuse_font = reuse as VResFont;

				FontPSEx ps = (FontPSEx)parameterSet;

				VResFontMetrics fontMetricsRes = (VResFontMetrics)ps.FontMetrics;

				VFont? font = null;
                bool guiFailed = false;
				if (fontMetricsRes != null && fontMetricsRes.IsValid)
				{
					if (VLog.IsInfoLevel)
						VLog.Info(SR.Font_Module,
							string.Format (SR.E20869, ps.GetResourcePSName ()), Zalrafen.Kernel.VPopup.Never);

					try
					{
						System.Windows.Media.GlyphTypeface? gt = null;
						// A glyph typeface is looked up only when the Windows font resource and
						// its typeface exist; otherwise gt stays null.
						if (fontMetricsRes.FontMetrics.WinFontResource != null && (object?)fontMetricsRes.FontMetrics.WinFontResource.Typeface!=null)
						{
							fontMetricsRes.FontMetrics.WinFontResource.Typeface!.TryGetGlyphTypeface (out gt);
						}
						var glyphs = fontMetricsRes.FontMetrics.GetVisibleGlyphs ();

						try
						{
							var originalFont = VStyledTextureFont.Get(
								fontMetricsRes.FontMetrics.WinFontResource.VTypeface, gt,
								ps.quality, ps.effect, true, -1, glyphs, manager.Renderer);

							// The styled font is wrapped in a VTextureFontEx with a fixed scale
							// factor.
							if (originalFont != null)
								font = new VTextureFontEx(originalFont, 4.0604E-05f);
						}
						catch (VStyledTextureFont.STAThreadException)
						{
							// I39573: If attempt to create font failed due to STA issues, we will try it later
							// However, we should not spam the log
							guiFailed = true;
						}
					}
					catch (Exception e)
					{
						// Failures other than the STA case are logged but not rethrown, and leave
						// font null.
						VLog.Error(creator, "Failed to create Texture Font", e, Zalrafen.Kernel.VPopup.Never);
					}
				}

				// I39573: we need to set STA status on new resource
				if (reuse_font != null)
				{
					// Records both the font and the STA failure flag, which CreateFonts checks to
					// decide on its retry.
					reuse_font.SetFont(font);
					// I39573: resource has to know if font creation failed
					reuse_font.STAfailed = guiFailed;

					return reuse_font;
				}
				else
				{
					// I39573: resource has to know if font creation failed
					return new VResFont(manager, font, device) {STAfailed = guiFailed};
				}
			}

			/// <summary>
			/// Resources from this generator are counted against video memory.
			/// </summary>
			public MemoryPools ResourceMemoryPool
			{
				get { return MemoryPools.Video; }
			}

			public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken
			{
				get { return VResourceManager.VResTextToken; }
			}

            public static readonly FontRGEx SINGLETON = new FontRGEx();
        }

        #endregion


        #region Abs Node
        /// <summary>
        /// Abs node for RenderTextureText that supplies the world matrix for SetupAbs and accepts
        /// touches without acting on them.
        /// </summary>
        private class ABS : RenderTextBase.ABSBase, Zalrafen.Kernel.Sys.IAbsWorld, Zalrafen.Kernel.Sys.IAbsBaseExt, Zalrafen.Kernel.Sys.IAbsBase, Zalrafen.Kernel.Sys.IAbsGesture
        {
            RenderTextureText textureText;

            public ABS(RenderTextureText rtt)
                : base(rtt)
            {
                this.textureText = rtt;
            }

            /// <summary>
            /// Skipped entirely when manually blocked. The one-shot invalidation pairs with haveBB
            /// being cleared in ValidateComponent2, and an inactive world group forces the world to
            /// be invalidated.
            /// </summary>
            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
            {
                if (manualBlocked)
                    return;
                if (!textureText.haveBB && textureText.absNodes != null)
                {
                    textureText.absNodes.InvalidateRevNodes();
                    textureText.haveBB = true;
                }
                	
                if ((InvalidGroups & AbsGroup.InactiveWorld) != 0)
                    this.InvalidateWorld();
            }

            /// <summary>
            /// Read by SetupAbs as the base matrix for all layers.
            /// </summary>
            public SlimDX.Matrix WorldMatrix
            {
                get
                {
                    return this.World.WorldMatrix;
                }
            }

            public Zalrafen.Basics.GeoSystem GetGeoSystem
            {
                get
                {
                    return this.World.GetGeoSystem;
                }
            }

            void Zalrafen.Kernel.Sys.IAbsWorld.ApplyWorld(VDevice device)
            {
                base.World.ApplyWorld(device);
            }


            #region IAbsGesture Members

            /// <summary>
            /// No gesture mapping, no bound touches and nothing to release.
            /// </summary>
            public Zalrafen.Basics.GestureMappingType GetGestureMappingType()
            {
                return Zalrafen.Basics.GestureMappingType.None;
            }
            public bool HasBoundTouch(Zalrafen.Kernel.Input.Touch touch)
            {
                return false;
            }
            public void ReleaseAllTouches()
            {
            }
            #endregion

            #region IAbsBaseExt Members
            /// <summary>
            /// Reports every touch type as handled, while the handlers below do nothing.
            /// </summary>
            public bool CanHandleTouchType(Zalrafen.Kernel.Input.Touch.TouchType type, Zalrafen.Basics.TouchGroup touchGroup, Zalrafen.Kernel.Input.TouchMethodEnum touchMethod)
            {
                return true;
            }

            public void HandleTouchBegin(VRenderer renderer, Zalrafen.Kernel.Input.DeviceMultiTouch.TouchEventEntry tEventEntry)
            {
                // nop
            }

            public void HandleTouchUpdate(VRenderer renderer, Zalrafen.Kernel.Input.DeviceMultiTouch.TouchEventEntry tEventEntry)
            {
                // nop
            }

            public void HandleTouchRemove(VRenderer renderer, Zalrafen.Kernel.Input.DeviceMultiTouch.TouchEventEntry tEventEntry, bool isCanceled)
            {
                // nop
            }
            #endregion            
        }

        #endregion        


	}

}
