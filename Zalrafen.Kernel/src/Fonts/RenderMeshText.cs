/*
 * Renders text as 3D mesh glyphs. When group A is invalid, ValidateComponent2 captures the current
 * text and CreateFonts resolves the style preset into a mesh style and curve flatness. CreateFonts
 * then requests one VResFont per font used by the text from the resource manager, through the
 * shared FontRGEx generator keyed by a FontPSEx. SetupAbs draws the character ranges with those
 * fonts and can add a colorless pre-pass and a stencil pass for transparent text.
 * GetBoundingBoxData builds the box from the text extents and the extrusion depth that CreateFonts
 * stored, and the ABS node uses the haveBB flag to invalidate reverse nodes once after each
 * rebuild.
 */
using System;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.IO;
using SlimDX;

namespace Zalrafen.Fonts
{
    [Zalrafen.Kernel.MetaData]
    public class RenderMeshText : RenderTextBase, IBBSumBlocker, IManagedCategories
    {
        #region Construction

        /// <summary>
        /// Default style is the preset named "Extruded" with a medium-quality mesh style;
        /// ResetStyle restores it.
        /// </summary>
        protected static readonly VFontPropertiesRef DEFAULT_STYLE = new VFontPropertiesRef("Extruded", new VMeshFontStyle(VFontQuality.Medium));

        public RenderMeshText(VSite site, string name)
            : base(site, name)
        {
            // The style lives in group A, the same group ValidateComponent2 checks, so a style
            // change leads to the fonts being rebuilt.
            this._Style = new VValueType(BGroup.A, this, DEFAULT_STYLE);
            this._Style.Favored = true;

            // The transparency flag sits in group D, which InputGroups adds to the groups reported
            // by the base class.
            this._ImproveTransparency = new VBoolean(BGroup.D, this, false);
        }

        #endregion

        #region Members

        private VValueType _Style;
        private VBoolean _ImproveTransparency;

        /// <summary>
        /// Text captured at the last group-A validation and drawn by SetupAbs; null when the text
        /// resource is missing or invalid.
        /// </summary>
        private VText vText_to_render;

        #endregion

        protected override Zalrafen.Kernel.CModel.BGroup InputGroups
        {
            get
            {
                // Group D is added so that the ImproveTransparency property is counted among this
                // component's input groups.
                return base.InputGroups | Zalrafen.Kernel.CModel.BGroup.D;
            }
        }

        #region Serialize / Deserialize

        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Fields follow the base data in a fixed order (style, then transparency flag), and
            // Deserialize reads them back in that order, so both methods must change together.
            serializer.WriteVersion(3);

            serializer.Write(this._Style);

            serializer.Write(this._ImproveTransparency);
        }

        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(3);

            // Reads the same two objects in the order Serialize wrote them; the casts fail if the
            // stream holds other types.
            this._Style = (VValueType)deserializer.ReadObject();

            this._ImproveTransparency = (VBoolean)deserializer.ReadObject();
        }
        #endregion

        #region Import / Upgrade

        // For upgrade purposes
        private void DeleteOldExtruded(object stateObject)
        {
            // The state object is the legacy boolean property; DeleteProperty removes it, and its
            // returned value decides which mesh style replaces it.
            var toDeleteProp = (VBoolean)stateObject;
            object toDeleteVal = DeleteProperty(this, toDeleteProp, "Extruded", "MeshText");

            // A legacy value of true yields a mesh style built with the extra 1f argument; any
            // other value, including a non-boolean, yields a style with only the imported quality.
            if (toDeleteVal is Boolean && (Boolean)toDeleteVal == true)
            {
                this._Style.Value = new VFontPropertiesRef(new VMeshFontStyle(_importedQuality, 1f));
            }
            else
            {
                this._Style.Value = new VFontPropertiesRef(new VMeshFontStyle(_importedQuality));
            }
        }
        #endregion

        #region Properties

        [VBindable()]
        [VCategory("Font")]
        [System.ComponentModel.Editor("Zalrafen.Designer.FontPresetTypeUITypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
        [VFontPresetType(VFontPresetType.MeshStyle)]
        public VFontPropertiesRef Style
        {
            get { return (VFontPropertiesRef)this._Style.Value; }
            set { this._Style.SetValue(value); }
        }

        /// <summary>
        /// Follows the System.ComponentModel ResetXxx naming pattern, so a property grid can reset
        /// Style to the default preset.
        /// </summary>
        void ResetStyle()
        {
            this._Style.SetValue(DEFAULT_STYLE);
        }

        [VBindable()]
        [VCategory("Font")]
        [System.ComponentModel.DefaultValue(true)]
        public bool ImproveTransparency
        {
            get
            {
                return this._ImproveTransparency.Value;
            }
            set
            {
                this._ImproveTransparency.SetValue(value);
            }
        }

        #endregion

        #region Font
        /// <summary>
        /// Parameter set that identifies a generated mesh font: the font metrics resource, the mesh
        /// style and the curve flatness. It reaches GenerateResource boxed as a System.ValueType
        /// and is unboxed there.
        /// </summary>
        struct FontPSEx : IResourcePSName
        {
            public VResourceRef<VResFontMetrics> FontMetrics;
            public VMeshFontStyle MeshFontStyle;
            public float CurveFlatness;
            public FontPSEx(VResFontMetrics FontMetrics, VMeshFontStyle MeshFontStyle, float flatness)
            {
                this.FontMetrics = new VResourceRef<VResFontMetrics>(FontMetrics);
                this.MeshFontStyle = MeshFontStyle;
                this.CurveFlatness = flatness;
            }

            [System.ComponentModel.Localizable(false)]
            public override string ToString()
            {
                string name;
                try
                {
                    // Name lookup runs in a try block; if it throws, the exception message is used
                    // as the name.
                    name = this.FontMetrics.Resource.FontMetrics.FontName + " "
                    + this.FontMetrics.Resource.FontMetrics.FontStyle.ToString();
                }
                catch (Exception e)
                {
                    name = e.Message;
                }

                return string.Format("Mesh Font: {0}, {1} {2}  Age: {3}",
                    name,
                    this.FontMetrics.Resource.FontMetrics.FontStyle,
                    MeshFontStyle.ToString(),
                    this.FontMetrics.Generation);
            }
            #region IResourcePSName Members

            /// <summary>
            /// Used as the descriptive name in the info log written when a mesh font is generated.
            /// </summary>
            public string GetResourcePSName()
            {
                return string.Format("Mesh Font: {0} {1}, {2} {3}",
                    this.FontMetrics.Resource.FontMetrics.FontName,
                    this.FontMetrics.Resource.FontMetrics.FontStyle,
                    this.MeshFontStyle.ToString("s", null),
                    this.MeshFontStyle.Quality.ToString());
            }

            #endregion
        }

        /// <summary>
        /// Stateless generator shared through a single static instance; the private constructor
        /// keeps callers on SINGLETON.
        /// </summary>
        class FontRGEx : IResourceGenerator
        {

            public static readonly FontRGEx SINGLETON = new FontRGEx();

            private FontRGEx() { }

            #region IResourceGenerator Members

            /// <summary>
            /// Builds a VFont from the metrics, style and flatness in the parameter set. If the
            /// resource manager passes a VResFont to reuse, its font is replaced and it is
            /// returned; otherwise a new VResFont is created. The font stays null when the metrics
            /// are invalid, no glyph typeface is available, or generation throws, and a VResFont is
            /// still returned in those cases.
            /// </summary>
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, System.ValueType parameterSet, VDevice device)
            {
                VResFont resFont = reuse as VResFont;
                FontPSEx PSEx = (FontPSEx)parameterSet;
                VResFontMetrics resFontMetrics = (VResFontMetrics)PSEx.FontMetrics;
                VFont resultFont = null;

                if (resFontMetrics.IsValid)
                {
                    if (Zalrafen.Kernel.VLog.IsInfoLevel)
                    {
                        Zalrafen.Kernel.VLog.Info(global::SR.Fonts_Module, string.Format(global::SR.E20870, PSEx.GetResourcePSName()), VPopup.Never);
                    }
                    var fontMetrics = PSEx.FontMetrics.Resource.FontMetrics;
                    System.Windows.Media.GlyphTypeface typeFace = null;

                    // TryGetGlyphTypeface leaves typeFace null when the WPF typeface has no glyph
                    // typeface, and then no mesh is generated.
                    if (fontMetrics.WinFontResource.Typeface != null)
                    {
                        fontMetrics.WinFontResource.Typeface.TryGetGlyphTypeface(out typeFace);
                    }
                    try
                    {
                        if(typeFace != null)
                        {
                            Zalrafen.Fonts.VFontGeneratorMesh fontGenerator = new Zalrafen.Fonts.VFontGeneratorMesh(resFontMetrics.FontMetrics, PSEx.CurveFlatness, typeFace);
                                                        
                            // A missing style throws inside the try block, so it ends up in the
                            // error log below rather than reaching the caller.
                            if(PSEx.MeshFontStyle == null)
                            {
                                throw new ArgumentNullException("MeshFontStyle", "No Style applied");
                            }
                            // Character sets come from the local machine culture, unless the
                            // metrics parameter set requests __HELP__. The empty catch keeps the
                            // machine sets if the parameter set is not a FontMetricsPS.
                            var charSets = Zalrafen.Kernel.Sys.MachineManager.Local.MachineConfig.Culture.CharSets;
                            try
                            {
                                if (((FontMetricsPS)PSEx.FontMetrics.Resource.ParameterSet).CharSets == Zalrafen.Kernel.Sys.CharacterSets.__HELP__)
                                {
                                    charSets = Zalrafen.Kernel.Sys.CharacterSets.__HELP__;
                                }
                            }
                            catch { }
                            resultFont = fontGenerator.GetVMeshFont(manager.Renderer, PSEx.MeshFontStyle, 7, charSets, true);                                                                                                        
                        }
                    }
                    catch (Exception e)
                    {
                        VLog.Error(creator, "Failed to create Mesh Font", e, VPopup.Never);
                    }
                }
                // Reusing the existing resource keeps the object that callers already hold and
                // only swaps its font.
                if (resFont != null)
                {
                    resFont.SetFont(resultFont);

                    return resFont;
                }
                return new VResFont(manager, resultFont, device);
            }

            public MemoryPools ResourceMemoryPool
            {
                get { return MemoryPools.Managed; }
            }

            public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken
            {
                get { return VResourceManager.VResTextToken; }
            }

            #endregion
        }
        #endregion

        /// <summary>
        /// Cleared after each font rebuild and set by ABS.Validate2 once it has invalidated the
        /// reverse nodes, so that invalidation happens once per rebuild.
        /// </summary>
        private bool haveBB;

        /// <summary>
        /// Capacity of the three arrays below. They only grow: text with 3 fonts after text with 2
        /// reallocates all arrays to length 3, while text with 1 font keeps length 2 and only index
        /// 0 is updated.
        /// </summary>
        private int nFonts = 0;
        private VResFont[] resFonts;
        private VResFontPolygons[] resFontPolys;

        private VFont[] fonts;

        /// <summary>
        /// Only group A triggers a rebuild: the text is captured again, fonts are recreated,
        /// reverse nodes are invalidated and haveBB is cleared so the ABS node refreshes. All
        /// groups are returned unchanged.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                VResText resText = this._Text.Value as VResText;
                this.vText_to_render = null;
                if (resText != null && resText.IsValid)
                {
                    this.vText_to_render = resText.Text;
                }
                // Also runs when the text is null; no fonts are requested then, but the style
                // lookup still updates maxExtrusion.
                CreateFonts(renderer, device, this.vText_to_render);
                if (this.absNodes != null)
                {
                    this.absNodes.InvalidateRevNodes();
                }
                this.haveBB = false;
            }
            return groups;
        }

        /// <summary>
        /// Extrusion depth of the resolved mesh style, or 0 when the style could not be resolved;
        /// GetBoundingBoxData uses it for the box depth.
        /// </summary>
        private float maxExtrusion;

        private void CreateFonts(VRenderer renderer, VDevice device, VText vText)
        {
            // This local count of fonts in the current text shadows the field, which holds the
            // array capacity.
            int nFonts = 0;
            if (vText != null)
            {
                nFonts = vText.FontList.Count;
            }
            if (nFonts > this.nFonts)
            {
                this.nFonts = nFonts;
                this.resFonts = new VResFont[nFonts];
                this.resFontPolys = new VResFontPolygons[nFonts];
                this.fonts = new VFont[nFonts];
            }
            // Style
            VFontPropertiesRef mStyle = this.Style;
            // The style reference is resolved through the project's mesh style presets; a null
            // result (unknown preset or a non-mesh style) is logged by name, or by its string form
            // when unnamed.
            var meshFontStyle = renderer.ProjectFile.Config.Fonts.FontPresets.MeshStyles.Lookup(mStyle) as VMeshFontStyle;
            if (meshFontStyle == null)
            {
                string s = "?";
                if(mStyle.HasName)
                {
                    s = mStyle.Name;
                }
                else
                {
                    s = mStyle.ToString();
                }
                Zalrafen.Kernel.VLog.Error(this, string.Format("Invalid 3D Font Style: {0}", s), VPopup.Never);
            }
            this.maxExtrusion = 0f;

            if (meshFontStyle != null)
            {
                this.maxExtrusion = meshFontStyle.ExtrusionDepth;
            }

            // Higher quality maps to a smaller flatness: Medium gives 3, VeryHigh gives 0.15. The
            // default label shares the Low case, so any other quality value gets 11.5.
            float curveFlatness = 11.5f;

            if (meshFontStyle != null)
            {
                switch (meshFontStyle.Quality)
                {
                    default:
                    case VFontQuality.Low: curveFlatness = 11.5f; break;
                    case VFontQuality.Medium: curveFlatness = 3f; break;
                    case VFontQuality.High: curveFlatness = 0.4f; break;
                    case VFontQuality.VeryHigh: curveFlatness = 0.15f; break;
                }
            }

            for (int iFont = 0; iFont < nFonts; iFont++)
            {
                // A reference that is neither valid nor alive is dropped so that GetResource does
                // not receive it for reuse.
                if (this.resFonts[iFont] != null
                    && !this.resFonts[iFont].IsValid
                    && !this.resFonts[iFont].IsAlive)
                {
                    this.resFonts[iFont] = null;
                }
                
                if (meshFontStyle != null)
                {
                    meshFontStyle.BeginUpdate();
                    meshFontStyle.EndUpdate();
                    FontPSEx psEx = new FontPSEx(vText.FontList[iFont], meshFontStyle, curveFlatness);
                    // At most two requests, which differ only in the last argument (false, then
                    // true). If the first result is invalid and reports STAfailed, it is released
                    // and requested again; otherwise the loop stops after the first request.
                    for (int j = 0; j < 2; j++)
                    {
                        this.resFonts[iFont] = (VResFont)renderer.ResourceManager.GetResource(this, this.resFonts[iFont], FontRGEx.SINGLETON, psEx, device, (j == 1));

                        if (j == 0 && !this.resFonts[iFont].IsValid && this.resFonts[iFont].STAfailed)
                        {
                            renderer.ResourceManager.UngetResource(this, this.resFonts[iFont]);
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                else
                {
                    this.resFonts[iFont] = null;
                }
                // Plain font objects are kept for GetBoundingBoxData; the entry is null when there
                // is no resource.
                this.fonts[iFont] = this.resFonts[iFont] != null ? this.resFonts[iFont].Font : null;

            }
        }
        #region Version 2.0 Abs-Node

        protected override AbsNodeBase CreateAbsNode()
        {
            return new ABS(this);
        }

        /// <summary>
        /// Scene node for this component. World members delegate to World, and the touch members
        /// report no gesture mapping and no bound touches, accept every touch type and ignore touch
        /// events.
        /// </summary>
        private class ABS : ABSBase, IAbsWorld, IAbsBaseExt, IAbsBase, IAbsGesture
        {
            private RenderMeshText meshText;

            public ABS(RenderMeshText rmt)
                : base(rmt)
            {

                this.meshText = rmt;
            }



            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
            {

                // A manual block skips all work, including the world invalidation below.
                if (manualBlocked)
                {
                    return;
                }

                // Only the first validation after a rebuild invalidates reverse nodes; later ones
                // see haveBB set and skip it.
                if (!this.meshText.haveBB && this.meshText.absNodes != null)
                {
                    this.meshText.absNodes.InvalidateRevNodes();
                    this.meshText.haveBB = true;
                }


                if ((this.InvalidGroups & AbsGroup.InactiveWorld) != 0)
                {
                    this.InvalidateWorld();
                }
            }

            #region Version 2.0 Interface

            #region IAbsWorld Members

            public Matrix WorldMatrix
            {
                get { return this.World.WorldMatrix; }
            }

            public Zalrafen.Basics.GeoSystem GetGeoSystem
            {
                get { return this.World.GetGeoSystem; }
            }

            void IAbsWorld.ApplyWorld(VDevice device)
            {
                this.World.ApplyWorld(device);
            }

            #endregion
            #region IAbsBase Members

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

            public bool CanHandleTouchType(Zalrafen.Kernel.Input.Touch.TouchType type, Zalrafen.Basics.TouchGroup touchGroup, Zalrafen.Kernel.Input.TouchMethodEnum touchMethod)
            {
                return true;
            }


            public void HandleTouchBegin(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Input.DeviceMultiTouch.TouchEventEntry tEventEntry)
            {
            }
            public void HandleTouchUpdate(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Input.DeviceMultiTouch.TouchEventEntry tEventEntry)
            {
            }
            public void HandleTouchRemove(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Input.DeviceMultiTouch.TouchEventEntry tEventEntry, bool isCanceled)
            {
            }

            #endregion


            #endregion

        }
        #endregion


        /// <summary>
        /// Returns false only when the device renders neither filtered nor unfiltered content;
        /// otherwise it returns true, even when there is no visible text to draw.
        /// </summary>
        public override bool SetupAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
        {
            if (!device.IsFiltered && !device.RenderUnfiltered)
            {
                return false;
            }

            if (this.vText_to_render != null && this.vText_to_render.VCharCount > 0 && this.vText_to_render.IsVisible)
            {

                Matrix m = device.VRS.World.Top.WorldMatrix;
                device.VRS.Apply();
                

                int FontCount = this.vText_to_render.FontListCount;

                // Number of passes to run. With 1 the loop runs only pass 1 (color); with 2 it
                // first runs pass 0, which writes no color.
                int backColorFacts = 1;

                bool improveTransparency = false;
                bool depthChanged = false;

                if (ImproveTransparency)
                {
                    // The transparency path applies only when the material alpha is below 1 or the
                    // text itself carries alpha.
                    if (device.VRS.Material.GetTopAlpha() < 1f || this.vText_to_render.HasAlpha())
                    {
                        improveTransparency = true;

                        if (IsExtruded())
                        {
                            backColorFacts = 2;

                            // Depth state is changed only when the Z function is not on-top by
                            // default; depthChanged records this so the Z function and alpha
                            // blending are forced back afterwards.
                            if (!device.VRS.ZFunction.IsDefaultOnTop)
                            {
                                depthChanged = true;
                                device.GfxState.DepthTestEnable = false;
                                device.GfxState.DepthTestFunc = CompareFunc.LessEqual;
                                device.GfxState.DepthWriteEnable = true;
                            }
                        }
                    }
                }

                // vertStart is passed by reference to every draw call in both passes, so each call
                // continues from the offset the previous one left.
                int vertStart = 0;
                // Worked example: extruded, transparent text gives backColorFacts 2, so the passes
                // are 0 then 1; all other text gives backColorFacts 1, so only pass 1 runs.
                for (int pass = 2 - backColorFacts; pass < 2; ++pass)
                {
                    
                    if (pass == 1 && improveTransparency)
                    {
                        // Each fragment passes only where the stencil differs from a fresh
                        // reference value and then writes that value. Later fragments on the same
                        // pixel in this pass are rejected, so overlapping transparent faces blend
                        // at most once per pixel.
                        StencilPara stencil = new StencilPara();
                        stencil.Enable = 1;
                        stencil.TwoSidedEnable = 0;
                        stencil.Ref = (byte)device.GetNextStencilValue();
                        stencil.Mask = 0xff;
                        stencil.WriteMask = 0xff;

                        stencil.Fail = StencilOp.Keep;
                        stencil.ZFail = StencilOp.Keep;
                        stencil.Pass = StencilOp.Replace;
                        stencil.Func = CompareFunc.NotEqual;

                        device.GfxState.SetStencil(ref stencil);
                    }

                    // Pass 0: No Color at all
                    if (pass == 0)
                    {
                        // Pass 0 disables all color writes, so only non-color state from that pass
                        // carries into pass 1.
                        device.GfxState.ColorWriteEnable = (byte)0;
                    }

                    // With a single font the whole text, characters 0 up to VCharCount, is drawn
                    // with font 0.
                    if(FontCount == 1)
                    {
                        var resFont = this.resFonts[0];
                        if(resFont != null && resFont.IsValid)
                        {
                            this.resFonts[0].Font.DrawCharacters(absNode, ref vertStart, this.vText_to_render, 0, this.vText_to_render.VCharCount, -1, device, m, -1, true, null);
                        }
                    }
                    else
                    {
                        for (int i = 0; i < FontCount; i++)
                        {
                            // Each font index has its own character ranges. EndIndex is inclusive,
                            // hence the +1: a range 4..7 draws characters 4 up to 8.
                            VText.Range[] ranges = this.vText_to_render.GetFontIndexRanges(i);
                            var rangesCount = ranges.Length;

                            for (int j = 0; j < rangesCount; j++)
                            {
                                var resFont = this.resFonts[i];
                                if(resFont != null && resFont.IsValid)
                                {
                                    resFont.Font.DrawCharacters(absNode, ref vertStart, this.vText_to_render, ranges[j].StartIndex, ranges[j].EndIndex + 1, -1, device, m, -1, true, null);
                                }
                            }
                        }
                    }

                    // Post 2: Turn Stencil off
                    if (pass == 1 && improveTransparency)
                    {
                        // The stencil is disabled right after the color pass so that later draws
                        // are not masked.
                        device.GfxState.StencilEnable = false;
                    }

                    if (pass == 0)
                    {
                        // After the colorless pass, the render options are forced again before the
                        // color pass, which restores color writes.
                        device.VRS.RenderOptions.ApplyForced();
                    }
                }

                if (depthChanged)
                {
                    // Restore render modes

                    device.VRS.ZFunction.ApplyForced();
                    device.VRS.AlphaBlending.ApplyForced();
                }

                // The stencil state changed for pass 1 is restored by forcing the stored stencil
                // state.
                if (improveTransparency)
                {
                    device.VRS.Stencil.ApplyForced();
                }
            }
            
            return true;

        }

        /// <summary>
        /// Returns true when the style is a mesh style with any of the BackSide, Hull or FrontBevel
        /// flags; any other properties type counts as flat.
        /// </summary>
        public bool IsExtruded()
        {
            if ((Style.Properties is Zalrafen.Fonts.VMeshFontStyle))
            {
                Zalrafen.Fonts.VMeshFontStyle style = (Style.Properties as Zalrafen.Fonts.VMeshFontStyle);
                if ((style.Flags & (VMeshFontFlags.BackSide | VMeshFontFlags.Hull | VMeshFontFlags.FrontBevel)) != 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A blocked component yields an empty BBData and false. Otherwise V1 and V2 are the text's
        /// lower-left-front and upper-right-rear corners scaled to the reference character size.
        /// The result is false when the text value is missing or is not a VResText.
        /// </summary>
        public override bool GetBoundingBoxData(ref BBData bbData)
        {
            if (__blocked)
            {
                bbData = new BBData();
                return false;
            }

            bbData.V3 = Vector3Ex.Empty;

            if (this._Text != null && this._Text.Value != null)
            {
                VText vText = (this._Text.Value as VResText)?.Text;
                
                if (vText != null)
                {
                    bbData.V1 = vText.LowLeftFront * VFont.VFONT_CHAR_SIZE_REF;

                    // When the text has no Z extent of its own, the front depth comes from the
                    // style: a maxExtrusion of 0 gives a flat box at Z 0, and any other value
                    // gives a negative Z proportional to maxExtrusion.
                    if (vText.BB_ZValueSet == false)
                    {
                        if (this.maxExtrusion == 0)
                        {
                            bbData.V1.Z = 0;
                        }
                        else
                        {
                            float charSize = 0;
                            if (this.fonts != null)
                            {
                                for(int i = 0; i < this.fonts.Length; i++)
                                {
                                    if (this.fonts[i] != null && this.fonts[i].ScaleToRef > charSize)
                                    {
                                        charSize = this.fonts[i].ScaleToRef;
                                    }
                                }
                            }
                            bbData.V1.Z = -VFontGeneratorMesh.MESH_FONT_EXTRUSION * maxExtrusion * VFont.VFONT_CHAR_SIZE_REF * 4.5075f;
                        }
                    }
                    bbData.V2 = vText.UpRightRear * VFont.VFONT_CHAR_SIZE_REF;
                    bbData.Type = AbsBoundingBoxType.Box;
                    
                    return true;
                }
            }

            return false;
        }

        #region IManagedCategories Members

        /// <summary>
        /// The property grid may sort categories, collapses none by default, and orders them Font,
        /// Text, State.
        /// </summary>
        public bool CanSort
        {
            get { return true; }
        }

        public string[] GetDefaultCollapsed()
        {
            return null;
        }

        [System.ComponentModel.Localizable(false)]
        static readonly string[] SORTED = new string[] { "Font", "Text", "State" };

        public string[] GetSortedCats()
        {
            return SORTED;
        }

        #endregion

    }
}
