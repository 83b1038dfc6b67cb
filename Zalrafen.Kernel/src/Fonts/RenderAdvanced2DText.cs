/*
 * Renders a text resource as 2D text, drawing it once per layer of a font style and then drawing
 * any emojis. ValidateComponent2 handles group C first, then group A. Group C reads the style's
 * layers into dfsParam and sets effectEnabled. Group A snapshots the text and calls CreateFonts,
 * which fills resFonts from the resource manager: column 0 holds the plain vector fonts and column
 * 1 the distance-field effect fonts. SetupAbs then reads resFonts, staticFonts, dfsParam and the
 * text snapshot to draw each layer, so it depends on that validation having run. StyleExtraction
 * separately moves unbound Style values into a shared TextStyle2D component and binds them back to
 * it.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Dynamic;
using System.Drawing;
using System.Drawing.Design;
using System.Xml.Serialization;

using Zalrafen.Basics;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.Tools;
using static Zalrafen.Kernel.Tools.PerfMon;

using Zalrafen.OSC;
using Zalrafen.License;

using System.Windows.Forms;

using Engine = Zalrafen.Kernel.Engine;
using Matrix = SlimDX.Matrix;
using System.Windows;


namespace Zalrafen.Fonts
{
    #region

    /// <summary>
    /// Text renderer whose look comes from a bindable 2D font style (group C) and an
    /// ImproveTransparency switch (group D); font resources are kept per font index, in a plain
    /// column and an effect column.
    /// </summary>
    [MetaData]
    public class RenderAdvanced2DText : RenderTextBase, IBBSumBlocker, IManagedCategories
    {
        #region

        /// <summary>
        /// Creates a single TextStyle2D from the unbound Style members in a list, adds it under the
        /// parent of the first member's owner, and binds every matching Style to that new
        /// component.
        /// </summary>
        public class StyleExtraction : MemberExtraction
        {
            public StyleExtraction()
                : base(null)
            {
            }

            /// <summary>
            /// Returns false on a null or empty list, when no member qualifies, or when the first
            /// owner has no parent; otherwise returns true, even if some bindings failed.
            /// </summary>
            public override bool Extract(List<IMember> members)
            {
                if (members == null || members.Count == 0)
                    return false;

                // Styles
                var ms = members
                    .OfType<VValueType>()
                    .Where(m =>
                    {
                        // Keeps only unbound VValueType members that are the very _Style field of
                        // a RenderAdvanced2DText owner; other value members in the list are
                        // ignored.
                        RenderAdvanced2DText r;
                        return !m.IsBound && (r = m.Owner as RenderAdvanced2DText) != null && r._Style == m;
                    })
                    .ToArray();

                if (ms.Length == 0)
                    return false;

                // Only the first member supplies the name, value and parent of the new style; all
                // other matching members are bound to that same component.
                var refValue = (VFontPropertiesRef)ms[0].Value;
                var p = ms[0].Owner?.Parent;
                if (p == null)
                    return false;

                var sty = new TextStyle2D(((IVComponent)p).Site, refValue.Name, refValue.Clone());
                p.Components.Add(sty);

                foreach (var m in ms)
                {
                    try
                    {
                        // Binds sty.Style to the owner's Style and removes the binding's target
                        // member from the list passed in; if binding throws, the member stays in
                        // the list and the loop continues.
                        var tc = VBinding.BindProperty(sty, "Style", (VComponent)m.Owner, "Style");
                        members.Remove(tc.TargetP);
                    }
                    catch (Exception)
                    {
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Only this instance's own _Style member qualifies, and only while it is unbound; the
        /// object cast makes the check a reference comparison.
        /// </summary>
        public override MemberExtractionType CanExtract(IMember m)
        {
            if ((object)m != _Style || m.IsBound)
                return MemberExtractionType.None;

            return MemberExtractionType.Content;
        }

        /// <summary>
        /// Re-checks CanExtract and returns a new StyleExtraction for a qualifying member,
        /// otherwise null.
        /// </summary>
        public override MemberExtraction Extract(IMember m)
        {
            if (CanExtract(m) == MemberExtractionType.None)
                return null;

            return new StyleExtraction();
        }

        #endregion

        #region Fields

        /// <summary>
        /// True when the current style has a layer that is neither None nor FirstPlain; CreateFonts
        /// fills column 1 of resFonts only while it is set.
        /// </summary>
        private bool effectEnabled;
        /// <summary>
        /// Texture state for the dummy texture stage set up by effect layers; Deserialize recreates
        /// it because it is not part of the stream.
        /// </summary>
        private V5TextureState TS5;
        private Font2DPlainRenderTechnique plainTech;
        private Font2DEffectRenderTechnique effectTech;
        /// <summary>
        /// Static, so it is shared by every instance and the ImproveTransparency warning is logged
        /// at most once per process.
        /// </summary>
        private static bool ImproveTransparencyWarningShown;
        /// <summary>
        /// Current capacity of resFonts and staticFonts; it only ever grows.
        /// </summary>
        private int maxFonts;
        /// <summary>
        /// Indexed [font index, column], where column 0 is the plain technique and column 1 the
        /// effect technique.
        /// </summary>
        private VResFont[,] resFonts;
        /// <summary>
        /// One static-text font resource per font index, used by the DrawText path in SetupAbs.
        /// </summary>
        private VResStaticFont[] staticFonts;
        private VResFont resEmojis;
        private VResStaticFont staticEmojis;
        /// <summary>
        /// Text snapshot taken at group-A validation; SetupAbs draws this snapshot rather than
        /// reading _Text again.
        /// </summary>
        private VResText resText_to_render;
        private VText vText_to_render;
        /// <summary>
        /// Configured lazily the first time emojis are drawn, when its type is still Off.
        /// </summary>
        private V5TextureState TS5Emoji;

        /// <summary>
        /// Shader parameters shared by all effect layers: Layers is set from the style in
        /// ValidateComponent2, and renderLayer is set for each layer in SetupAbs.
        /// </summary>
        private VAdv2DTextureFont.DFShaderParams dfsParam = new VAdv2DTextureFont.DFShaderParams();
        /// <summary>
        /// Parameters for FirstPlain layers drawn with a vector technique; SetupAbs sets position,
        /// texture mode and shader id per layer.
        /// </summary>
        private VAdv2DVectorFont.VecShaderParams vecParams = new VAdv2DVectorFont.VecShaderParams();

        #endregion

        #region Construction & Serialization

        /// <summary>
        /// Style starts as DEFAULT_STYLE in group C and ImproveTransparency starts false in group
        /// D; these are the groups ValidateComponent2 checks for style and transparency work.
        /// </summary>
        public RenderAdvanced2DText(VSite site, string name)
            : base(site, name)
        {
            _Style = new VValueType(BGroup.C, this, DEFAULT_STYLE);
            _Style.Favored = true;
            _ImproveTransparency = new VBoolean(BGroup.D, this, false);
            TS5 = new V5TextureState(Engine.TexType.DistanceField);
        }

        /// <summary>
        /// Writes version 2 after the base data, then Style and then ImproveTransparency;
        /// Deserialize must read them back in the same order.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(2);
            serializer.Write(_Style);
            serializer.Write(_ImproveTransparency);
        }

        /// <summary>
        /// Reads the two values back in serialized order, then rebuilds the shader parameters and
        /// TS5 because they are not stored in the stream.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(2);
            _Style = (VValueType)deserializer.ReadObject();
            _ImproveTransparency = (VBoolean)deserializer.ReadObject();
            dfsParam = new VAdv2DTextureFont.DFShaderParams();
            vecParams = new VAdv2DVectorFont.VecShaderParams();
            TS5 = new V5TextureState(Engine.TexType.DistanceField);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Shared default preset named "Plain", used both by the constructor and by ResetStyle.
        /// </summary>
        protected static readonly VFontPropertiesRef DEFAULT_STYLE = new VFontPropertiesRef("Plain", new V2DFontStyle(false));

        [VBindable, VCategory("Font"), Editor("Zalrafen.Designer.FontPresetTypeUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor)), VFontPresetType(VFontPresetType.Font2DStyle)]
        public VFontPropertiesRef Style
        {
            // The stored value is cast back to VFontPropertiesRef; the setter goes through
            // SetValue on the bindable value.
            get { return (VFontPropertiesRef)_Style.Value; }
            set { _Style.SetValue(value); }
        }
        private VValueType _Style;
        /// <summary>
        /// Follows the Reset&lt;Property&gt; naming pattern that component-model designers use to
        /// reset Style to its default.
        /// </summary>
        private void ResetStyle()
        {
            _Style.SetValue(DEFAULT_STYLE);
        }


        /// <summary>
        /// When true, FirstPlain vector layers are drawn with a stencil test whenever the material
        /// or the text has alpha.
        /// </summary>
        [VBindable, VCategory("Font"), DefaultValue(false)]
        public bool ImproveTransparency
        {
            get { return _ImproveTransparency.Value; }
            set { _ImproveTransparency.SetValue(value); }
        }
        private VBoolean _ImproveTransparency;

        #endregion

        #region IBBSumBlocker

        /// <summary>
        /// Cleared whenever fonts are rebuilt; ABS.Validate2 then invalidates the reverse nodes
        /// once more and sets it back to true.
        /// </summary>
        private bool haveBB;
        #endregion

        /// <summary>
        /// Adds groups C (style) and D (transparency) to the base input groups, so changes to
        /// either reach ValidateComponent2.
        /// </summary>
        protected override BGroup InputGroups { get { return base.InputGroups | BGroup.C | BGroup.D; } }

        /// <summary>
        /// Handles the groups in the order C, A, D and returns the possibly widened set; group C
        /// can add A so fonts are rebuilt in the same pass.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.C) != 0)
            {
                var styleValue = (VFontPropertiesRef)_Style.Value;
                if (styleValue.HasProperties)
                {
                    // Resolves the reference to a V2DFontStyle preset in the project's font
                    // configuration; its layers become dfsParam.Layers.
                    var style = renderer.ProjectFile.Config.Fonts.FontPresets.Font2DStyles.Lookup(styleValue) as V2DFontStyle;
                    dfsParam.Layers = style.StyleLayers;

                    // Effects are needed as soon as any layer is neither None nor FirstPlain.
                    // Only a change that turns effects on forces group A, so the distance-field
                    // fonts are created.
                    bool layerEnable = false;
                    foreach (var layer in dfsParam.Layers)
                    {
                        if (layer.Style != VAdv2DTextureFont.DFLayerStyle.None && layer.Style != VAdv2DTextureFont.DFLayerStyle.FirstPlain)
                        {
                            layerEnable = true;
                        }
                    }
                    // Only a switch from off to on adds group A. Example: layers [FirstPlain,
                    // None] give false; once any layer gets another style the flag turns true, A
                    // is added and CreateFonts builds column 1. A switch from on to off only
                    // clears the flag.
                    if (layerEnable != effectEnabled)
                    {
                        if (layerEnable)
                        {
                            groups |= BGroup.A;
                        }
                        effectEnabled = layerEnable;
                    }
                }
                else
                {
                    // For an invalid style the log shows its name when it has one, otherwise its
                    // ToString() text.
                    string name = "?";
                    if (styleValue.HasName)
                    {
                        name = styleValue.Name;
                    }
                    else
                    {
                        name = styleValue.ToString();
                    }
                    VLog.Error(this, String.Format("Invalid 2D Font Style: {0}", name), VPopup.Never);
                }
            }

            // Group A chooses the techniques, snapshots the text, recreates the fonts and resets
            // the bounding-box handshake.
            if ((groups & BGroup.A) != 0)
            {
                // For now always advanced
                plainTech = Font2DPlainRenderTechnique.VectorAdvanced;
                // With exterior distance fields disabled, plain layers fall back to VectorNormal
                // instead of VectorAdvanced.
                if (MachineManager.LocalInternal.MachineConfig.Culture.DisableText2DExterior)
                {
                    plainTech = Font2DPlainRenderTechnique.VectorNormal; // no advance path if exterior distance fields are disabled
                }
                // CreateFonts casts this effect technique to Font2DPlainRenderTechnique for its
                // parameter set.
                effectTech = Font2DEffectRenderTechnique.DistanceField8;

                resText_to_render = _Text.Value as VResText;
                // Null when _Text does not hold a VResText or that resource is invalid;
                // CreateFonts then requests no per-font resources.
                vText_to_render = (resText_to_render != null && resText_to_render.IsValid) ? resText_to_render.Text : null;

                CreateFonts(renderer, device, vText_to_render, resText_to_render);
                // Reverse nodes are invalidated now, and haveBB is cleared so ABS.Validate2
                // invalidates them once more on its next pass.
                if (absNodes != null)
                    absNodes.InvalidateRevNodes();
                haveBB = false;
            }

            if ((groups & BGroup.D) != 0)
            {
                // Show warning only once
                if (_ImproveTransparency.Value && !ImproveTransparencyWarningShown && !MachineManager.LocalInternal.MachineConfig.Culture.DisableText2DExterior)
                {
                    ImproveTransparencyWarningShown = true;
                    VLog.Warning(this, "ImproveTransparency for 2D fonts shows the best results if 'High Quality Text Rendering' is disabled in the Machine Configuration.", VPopup.DesignOnly);
                }
            }

            return groups;
        }

        protected override void Dispose(Boolean disposing)
        {
            // Returns every font resource held in either column, up to maxFonts, to its manager
            // before base disposal.
            if (resFonts != null)
            {
                for (int i = 0; i < maxFonts; i++)
                {
                    for (int ef = 0; ef < 2; ef++)
                    {
                        if (resFonts[i, ef] != null)
                        {
                            resFonts[i, ef].ResourceManager.UngetResource(this, resFonts[i, ef]);
                        }
                    }
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets up the Font for rendering
        /// </summary>
        private void CreateFonts(VRenderer renderer, VDevice device, VText vText, VResText resText)
        {
            // Without text numFonts is 0, so the loop is skipped and the arrays are left
            // unchanged.
            var numFonts = (vText != null) ? vText.FontList.Count : 0;

            // Any exception in font creation is swallowed, so entries set before the failure stay
            // and later ones keep their previous values.
            try
            {
                // The arrays only grow. Example: 3 fonts and then 2 leaves both arrays at size 3,
                // and only slots 0 and 1 are requested again.
                if (numFonts > maxFonts)
                {
                    maxFonts = numFonts;

                    resFonts = new VResFont[numFonts, 2];
                    staticFonts = new VResStaticFont[numFonts];
                }

                for (int fontIndex = 0; fontIndex < numFonts; fontIndex++)
                {
                    for (int ef = 0; ef < 2; ef++)
                    {
                        // An entry that is neither valid nor alive is cleared, so it is not passed
                        // to GetResource as the existing resource.
                        if (resFonts[fontIndex, ef] != null && !resFonts[fontIndex, ef].IsValid && !resFonts[fontIndex, ef].IsAlive)
                        {
                            resFonts[fontIndex, ef] = null;
                        }

                        // Column 0 is always requested, using plainTech.
                        if (ef == 0)
                        {
                            var ps = new Font2DPS(vText.FontList[fontIndex], plainTech);
                            resFonts[fontIndex, ef] = (VResFont)renderer.ResourceManager.GetResource(this, resFonts[fontIndex, ef], Font2DRG.SINGLETON, ps, device, false);
                            if (vText_to_render != null && !vText_to_render.Dynamic)
                            {
                                if (plainTech != Font2DPlainRenderTechnique.VectorNormal && plainTech != Font2DPlainRenderTechnique.VectorAdvanced)
                                {
                                    var staticFontps = new StaticFontPS(resText, fontIndex, (VAdv2DTextureFont)resFonts[fontIndex, ef].Font);
                                    staticFonts[fontIndex] = (VResStaticFont)renderer.ResourceManager.GetResource(this, staticFonts[fontIndex], StaticFontRG.SINGLETON, staticFontps, device);
                                }
                            }
                        }
                        else if (ef == 1 && effectEnabled)
                        {
                            // Column 1 is requested only while effectEnabled; for static text a
                            // static font is also built from the distance-field texture font.
                            var ps = new Font2DPS(vText.FontList[fontIndex], (Font2DPlainRenderTechnique)effectTech);
                            resFonts[fontIndex, ef] = (VResFont)renderer.ResourceManager.GetResource(this, resFonts[fontIndex, ef], Font2DRG.SINGLETON, ps, device, false);
                            if (vText_to_render != null && !vText_to_render.Dynamic)
                            {
                                var staticFontps = new StaticFontPS(resText, fontIndex, (VAdv2DTextureFont)resFonts[fontIndex, ef].Font);
                                staticFonts[fontIndex] = (VResStaticFont)renderer.ResourceManager.GetResource(this, staticFonts[fontIndex], StaticFontRG.SINGLETON, staticFontps, device);
                            }
                        }
                    }
                }

                // apply for Emojis
                if (vText_to_render != null && vText_to_render.EmojiCount > 0)
                {
                    // Emojis use the shared VTextProvider.EMOJI_FONT; for static text a static
                    // font is built with font index -1.
                    resEmojis = VTextProvider.EMOJI_FONT;
                    if (!vText_to_render.Dynamic)
                    {
                        var staticFontps = new StaticFontPS(resText, -1, resEmojis.Font);
                        staticEmojis = (VResStaticFont)renderer.ResourceManager.GetResource(this, staticEmojis, StaticFontRG.SINGLETON, staticFontps, device);
                    }
                }
                else
                {
                    // Without emojis both references are dropped, and SetupAbs skips the emoji
                    // pass.
                    resEmojis = null;
                    staticEmojis = null;
                }
            }
            catch { }
        }

        #region PS

        /// <summary>
        /// Parameter set that keys a font resource by its font metrics and render technique.
        /// </summary>
        private struct Font2DPS : IResourcePSName
        {
            public VResourceRef<VResFontMetrics> FontMetrics;
            public Font2DPlainRenderTechnique Technique;

            public Font2DPS(VResFontMetrics FontMetrics, Font2DPlainRenderTechnique technique)
            {
                this.FontMetrics = new VResourceRef<VResFontMetrics>(FontMetrics);
                this.Technique = technique;
            }

            [Localizable(false)]
            public override string ToString()
            {
                // Builds a readable name from the font name and style; if reading the metrics
                // throws, the exception message is used in their place.
                string fname;

                try
                {
                    fname = FontMetrics.Resource.FontMetrics.FontName + " " + FontMetrics.Resource.FontMetrics.FontStyle;
                }
                catch (Exception e)
                {
                    fname = e.Message;
                }

                return string.Format("2D Font: {0}, {1}", fname, Technique.ToString());
            }

            /// <summary>
            /// Used by GenerateResource as the resource name in its info log.
            /// </summary>
            public string GetResourcePSName()
            {
                return this.ToString();
            }
        }
        
        #endregion

        #region RG

        /// <summary>
        /// Stateless generator exposed only through SINGLETON; it puts its resources in the video
        /// memory pool and counts them under the text performance token.
        /// </summary>
        private class Font2DRG : IResourceGenerator
        {
            private Font2DRG() { }

            public static readonly Font2DRG SINGLETON = new Font2DRG();

            /// <summary>
            /// Always returns a resource, whose font can be null when the metrics are invalid or
            /// generation threw; the reuse resource is updated through SetFont, otherwise a new
            /// VResFont is created.
            /// </summary>
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                VResFont res = reuse as VResFont;

                var ps = (Font2DPS)parameterSet;

                VResFontMetrics fontMetrics = (VResFontMetrics)ps.FontMetrics;
                VFont font = null;
                if (fontMetrics != null && fontMetrics.IsValid)
                {
                    if (VLog.IsInfoLevel)
                        VLog.Info(SR.Fonts_Module, string.Format(SR.E20871, ps.GetResourcePSName()), VPopup.Never);

                    try
                    {
                        System.Windows.Media.GlyphTypeface gtyp = null;
                        // The WPF glyph typeface is optional; it stays null when there is no
                        // Windows font resource or typeface, or when TryGetGlyphTypeface fails.
                        if (fontMetrics.FontMetrics.WinFontResource != null && fontMetrics.FontMetrics.WinFontResource.Typeface != null)
                            fontMetrics.FontMetrics.WinFontResource.Typeface.TryGetGlyphTypeface(out gtyp);

                        var v2dchartsFontGen = new VFontGeneratorAdv2D(fontMetrics.FontMetrics, gtyp);
                        v2dchartsFontGen.GetAdv2DFont(ps.Technique, manager.Renderer, true, 3, out font);
                    }
                    catch (Exception e)
                    {
                        VLog.Error(creator, "Failed to create Adv. 2D Font", e, VPopup.Never);
                    }
                }

                if (res != null)
                {
                    res.SetFont(font);
                    return res;
                }

                return new VResFont(manager, font, device);
            }


            /// <summary>
            /// Resources from this generator are placed in the video memory pool.
            /// </summary>
            public MemoryPools ResourceMemoryPool { get { return MemoryPools.Video; } }
            public PerfMon.Token PerformanceToken { get { return VResourceManager.VResTextToken; } }
        } 

        #endregion

        #region ABS

        /// <summary>
        /// Each render node created for this component is an ABS bound to this instance.
        /// </summary>
        protected override AbsNodeBase CreateAbsNode()
        {
            return new ABS(this);
        }

        /// <summary>
        /// Render node that passes world access to World and implements the gesture interface
        /// inertly: no mapping, no bound touches, every touch type accepted, and empty handlers.
        /// </summary>
        private class ABS : ABSBase, IAbsWorld, IAbsGesture
        {
            public ABS(RenderAdvanced2DText rtt)
                : base(rtt)
            {
                adv2DText = rtt;
            }

            #region Validate

            /// <summary>
            /// Does nothing when manually blocked; after a font rebuild it invalidates the owner's
            /// reverse nodes once, and it invalidates the world while the InactiveWorld group is
            /// invalid.
            /// </summary>
            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
            {
                if (manualBlocked)
                    return;

                if (!adv2DText.haveBB && adv2DText.absNodes != null)
                {
                    adv2DText.absNodes.InvalidateRevNodes();
                    adv2DText.haveBB = true;
                }

                if ((InvalidGroups & AbsGroup.InactiveWorld) != 0)
                {
                    InvalidateWorld();
                }
            }


            #endregion
            /// <summary>
            /// Owner component, read for haveBB and absNodes.
            /// </summary>
            RenderAdvanced2DText adv2DText;

            public Matrix WorldMatrix
            {
                get
                {
                    return World.WorldMatrix;
                }
            }

            public GeoSystem GetGeoSystem
            {
                get
                {
                    return World.GetGeoSystem;
                }
            }

            void IAbsWorld.ApplyWorld(VDevice device)
            {
                World.ApplyWorld(device);
            }

            #region IAbsNode Members

            /// <summary>
            /// Returns None, so this node maps no gestures.
            /// </summary>
            public GestureMappingType GetGestureMappingType()
            {
                return GestureMappingType.None;
            }

            public bool HasBoundTouch(Touch touch)
            {
                return false;
            }

            public void ReleaseAllTouches()
            {
            }

            /// <summary>
            /// Accepts every touch type, while the begin, update and remove handlers below do
            /// nothing.
            /// </summary>
            public bool CanHandleTouchType(Touch.TouchType type, TouchGroup touchGroup, TouchMethodEnum touchMethod)
            {
                return true;
            }
            public void HandleTouchBegin(VRenderer renderer, DeviceMultiTouch.TouchEventEntry tEventEntry)
            {
            }

            public void HandleTouchUpdate(VRenderer renderer, DeviceMultiTouch.TouchEventEntry tEventEntry)
            {
            }

            public void HandleTouchRemove(VRenderer renderer, DeviceMultiTouch.TouchEventEntry tEventEntry, bool isCanceled)
            {
            }
            #endregion
        }

        #endregion

        /// <summary>
        /// Returns false only when the device is neither filtered nor rendering unfiltered;
        /// otherwise it returns true even when nothing is drawn, and it restores the render options
        /// on both paths.
        /// </summary>
        public override bool SetupAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
        {
            if (!device.IsFiltered && !device.RenderUnfiltered)
                return false;

            device.VRS.RenderOptions.Setup(Engine.FillMode.Solid);

            // Drawing happens only when the snapshot exists, has characters and is visible.
            if (vText_to_render != null && vText_to_render.VCharCount > 0 && vText_to_render.IsVisible)
            {
                device.VRS.World.Setup((IAbsWorld)absNode);

                var wm = ((IAbsWorld)absNode).WorldMatrix;
                int stage = 0;

                // No need to blend, if no transparency
                device.VRS.Material.Setup(device.VRS.Material.GetTopAlpha());

                // Set when stage 0 is copied to the current stage in fixed-function mode; that
                // extra stage is restored after all layers.
                bool hasCopyStage = false;

                //restore stage 0 so Color tex can be seen again but with the color or the fonttexture as fonttexture is in stage 0
                //But only if previous stage is GT 0
                if (device.GfxState.ShaderControl == Engine.ShaderControlMode.Off)
                {
                    int cur = device.VRS.Texture.GetCurrentStage();
                    if (cur > 0)
                    {
                        device.VRS.Texture.SetupCopyState(0, cur);
                        hasCopyStage = true;
                    }
                }

                // Set up by the first effect layer and reused by every later layer, then restored
                // once after the layer loop.
                bool stageIsDummy = false;
                const int samplerStateAF = 2;
                int numFonts = vText_to_render.FontListCount;
                // Shared by every draw call in this pass, including the emoji draws, through ref.
                int charCounter = 0;
                // Layers are walked from last to first, so layer 0 is drawn last.
                for (int i = dfsParam.Layers.Length - 1; i >= 0; i--)
                {
                    // The shader parameters read renderLayer to know which layer is being drawn.
                    dfsParam.renderLayer = i;
                    var curLayer = dfsParam.Layers[dfsParam.renderLayer];
                    if (curLayer.Style != VAdv2DTextureFont.DFLayerStyle.None)
                    {
                        // Layers default to the effect column. Example: with plainTech
                        // VectorAdvanced, a FirstPlain layer uses column 0 and vector parameters
                        // with ShaderId 1; with VectorNormal the ShaderId is 0.
                        int curEF = 1;
                        bool plainNoEffect = false;
                        if (curLayer.Style == VAdv2DTextureFont.DFLayerStyle.FirstPlain)
                        {
                            if (plainTech == Font2DPlainRenderTechnique.VectorNormal || plainTech == Font2DPlainRenderTechnique.VectorAdvanced)
                            {
                                curEF = 0;
                                plainNoEffect = true;
                            }
                            vecParams.Position = curLayer.Position;
                            vecParams.TextureMode = curLayer.TextureMode;
                            vecParams.ShaderId = plainTech == Font2DPlainRenderTechnique.VectorAdvanced ? 1 : 0;
                        }

                        VFont.IShaderParams curShaderParams = dfsParam;
                        if (plainNoEffect)
                        {
                            curShaderParams = vecParams;
                        }

                        // A fresh copy of the world matrix for each layer, because SetShaders
                        // takes it by ref and any change it makes stays within this layer.
                        Matrix charWorldMatrix = wm;

                        // Layers other than FirstPlain and Plain draw without depth writes; the
                        // matching Restore follows after drawing.
                        if (curLayer.Style != VAdv2DTextureFont.DFLayerStyle.FirstPlain && curLayer.Style != VAdv2DTextureFont.DFLayerStyle.Plain)
                        {
                            device.VRS.ZFunction.SetupWrite(YesNo.No);
                        }

                        if (!plainNoEffect && !stageIsDummy)
                        {
                            // The dummy texture occupies the next stage with TS5; whether that
                            // stage overflowed is reported to the node and then read back as the
                            // stage index.
                            stageIsDummy = device.VRS.Texture.Setup(VTextureStage.Next, VTexture.DummyTexture, TS5, RenderTextBase.SamplerStateAF[samplerStateAF], MatrixEx.Identity);

                            absNode.ReportOverflowError(stageIsDummy);
                            device.VRS.Apply();

                            stage = device.VRS.Texture.GetCurrentStage();
                        }

                        // The stencil is used only for plain vector layers with
                        // ImproveTransparency on, and only when the material's top alpha is below
                        // 1 or the text has alpha.
                        bool useStencil = plainNoEffect && _ImproveTransparency.Value && (device.VRS.Material.GetTopAlpha() < 1 || vText_to_render.HasAlpha());

                        if (useStencil)
                        {
                            var sp = new Engine.StencilPara();
                            sp.Enable = 1;
                            sp.TwoSidedEnable = 0;
                            // With a fresh reference value, Greater and Replace, the first
                            // fragment at a pixel passes and stores the reference, and later
                            // fragments fail equality, so each pixel is blended at most once per
                            // layer.
                            sp.Ref = (byte)device.GetNextStencilValue();
                            sp.Mask = 0xFF;
                            sp.WriteMask = 0xFF;

                            sp.Fail = Engine.StencilOp.Keep;
                            sp.ZFail = Engine.StencilOp.Keep;
                            sp.Pass = Engine.StencilOp.Replace;

                            sp.Func = Engine.CompareFunc.Greater;

                            device.GfxState.SetStencil(ref sp);
                        }

                        // Dynamic text and plain vector layers draw characters directly; static
                        // text in an effect layer draws prebuilt static fonts through DrawText.
                        if (vText_to_render.Dynamic || plainNoEffect)
                        {
                            device.VRS.Apply();

                            for (int fontIndex = 0; fontIndex < numFonts; fontIndex++)
                            {
                                if (resFonts[fontIndex, curEF] != null && resFonts[fontIndex, curEF].Font != null)
                                {
                                    var afont = resFonts[fontIndex, curEF].Font;
                                    afont.ResetLastSaved();
                                }
                            }

                            // With one font the whole character range 0 to VCharCount is drawn in
                            // one call.
                            if (numFonts == 1)
                            {
                                if (resFonts[0, curEF] != null && resFonts[0, curEF].IsValid)
                                {
                                    // Set shaders & Constants

                                    resFonts[0, curEF].Font.SetShaders(device, curShaderParams, ref charWorldMatrix, vText_to_render);

                                    // Render characters
                                    resFonts[0, curEF].Font.DrawCharacters(absNode, ref charCounter, vText_to_render, 0, vText_to_render.VCharCount, stage, device, charWorldMatrix, 0, false, curShaderParams);
                                }
                            }
                            else
                            {
                                for (int fontIndex = 0; fontIndex < numFonts; fontIndex++)
                                {
                                    // EndIndex is inclusive, hence the +1. Example: range 4..7 is
                                    // drawn as DrawCharacters(start 4, end 8).
                                    VText.Range[] ranges = vText_to_render.GetFontIndexRanges(fontIndex);
                                    int rangeCount = ranges.Length;

                                    if (resFonts[fontIndex, curEF] != null && resFonts[fontIndex, curEF].IsValid)
                                    {
                                        // Set shaders & Constants
                                        resFonts[fontIndex, curEF].Font.SetShaders(device, curShaderParams, ref charWorldMatrix, vText_to_render);

                                        for (int i2 = 0; i2 < rangeCount; i2++)
                                        {
                                            // Render characters
                                            resFonts[fontIndex, curEF].Font.DrawCharacters(absNode, ref charCounter, vText_to_render, ranges[i2].StartIndex, ranges[i2].EndIndex + 1, stage, device, charWorldMatrix, 0, false, curShaderParams);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Static path: each valid font draws its whole text from staticFonts
                            // at the same index.
                            for (int fontIndex = 0; fontIndex < numFonts; fontIndex++)
                            {
                                if (resFonts[fontIndex, curEF] != null && resFonts[fontIndex, curEF].IsValid)
                                {
                                    // Set shaders & Constants
                                    resFonts[fontIndex, curEF].Font.SetShaders(device, curShaderParams, ref charWorldMatrix, vText_to_render);

                                    // Render text
                                    resFonts[fontIndex, curEF].Font.DrawText(absNode, ref charCounter, stage, device, staticFonts[fontIndex], charWorldMatrix, curShaderParams);
                                }
                            }
                        }

                        // Font mode and texture state are reset and the material reapplied after
                        // each layer, so the next layer starts from a known state.
                        device.GfxState.FontMode = Engine.AdvancedFontMode.Off;
                        device.GfxState.FontDisableTextures = false;
                        device.VRS.Material.ApplyForced();

                        if (useStencil)
                        {
                            // Stencil state is force-applied again only when this layer set it.
                            device.VRS.Stencil.ApplyForced();
                        }

                        if (curLayer.Style != VAdv2DTextureFont.DFLayerStyle.FirstPlain && curLayer.Style != VAdv2DTextureFont.DFLayerStyle.Plain)
                        {
                            device.VRS.ZFunction.Restore();
                        }
                    }
                }

                // The dummy stage is undone once after all layers, and the stage-0 copy is undone
                // after it.
                if (stageIsDummy)
                {
                    device.VRS.Texture.Restore();
                }

                // restore stage 0
                if (hasCopyStage)
                {
                    device.VRS.Texture.Restore();
                }

                // Emoji pass, drawn after all style layers with a relative base material of white.
                if (vText_to_render.EmojiCount > 0)
                {
                    device.VRS.Material.SetupBase(1, VRelation.Relative, new Engine.Vector3(1, 1, 1));

                    // Create texture state

                    if (TS5Emoji.t.Type == Engine.TexType.Off)
                    {
                        // First-time setup of the emoji texture state: modulated standard-alpha
                        // texturing.
                        TS5Emoji.t.Type = Engine.TexType.StandardAlpha;
                        TS5Emoji.t.ColorOp = Engine.TexOperation.Modulate;
                        TS5Emoji.t.ColorTarget = Engine.TexTarget.Texture;
                        TS5Emoji.t.AlphaOp = Engine.TexOperation.Modulate;
                        TS5Emoji.t.AlphaTarget = Engine.TexTarget.Both;
                        TS5Emoji.t.Extra = Engine.TexExtra.TEXTURE_TEXTURE_1;
                    }

                    // do proper transformation
                    Matrix charWorldMatrix = wm;

                    // Tile size, map size and multisampling are saved here and restored after the
                    // emoji draw.
                    var oldTileSize = device.GfxState.TileSize;
                    var oldMapSize = device.GfxState.MapSize;
                    bool oldMS = device.GfxState.MultisampleEnable;


                    // Setup textures
                    stageIsDummy = device.VRS.Texture.Setup(VTextureStage.Next, VTexture.DummyTexture, TS5Emoji, RenderTextBase.SamplerStateHdr[device.GfxState.HdrEnable ? 1 : 0], MatrixEx.Identity);
                    VTextureFont font = (VTextureFont)resEmojis.Font;
                    // Map size comes from texHD and tile size from texCH, the first parameter and
                    // glyph textures of the emoji font.
                    var texHD = font.TextureParas[0];
                    var texCH = font.TextureGlyphs[0];

                    // Multisampling is turned off while emojis are drawn.
                    device.GfxState.MultisampleEnable = false;
                    device.GfxState.TileSize = new Engine.Vector2(texCH.SizeX, texCH.SizeY);
                    device.GfxState.MapSize = new Engine.Vector2(texHD.SizeX, texHD.SizeY);


                    absNode.ReportOverflowError(stageIsDummy);
                    device.VRS.Apply();
                    stage = device.VRS.Texture.GetCurrentStage();

                    // "draw"
                    if (vText_to_render.Dynamic)
                    {
                        // Dynamic text draws emojis 0 to EmojiCount directly; static text uses
                        // staticEmojis. Neither draw passes shader parameters.
                        resEmojis.Font.DrawCharacters(absNode, ref charCounter, vText_to_render, 0, vText_to_render.EmojiCount, stage, device, charWorldMatrix, 0, false, null);
                    }
                    else
                    {
                        resEmojis.Font.DrawText(absNode, ref charCounter, stage, device, staticEmojis, charWorldMatrix, null);
                    }

                    if (stageIsDummy)
                    {
                        device.VRS.Texture.Restore();
                    }

                    // Undoes the SetupBase made at the start of the emoji pass.
                    device.VRS.Material.Restore();

                    device.GfxState.TileSize = oldTileSize;
                    device.GfxState.MapSize = oldMapSize;
                    device.GfxState.MultisampleEnable = oldMS;
                }

                // Undoes the Material.Setup made before the layers, then the world setup.
                device.VRS.Material.Restore();

                device.VRS.World.Restore();

                // Handles any texture overflow reported by the stage setups above.
                absNode.HandleTextureOverflow();
            }

            device.VRS.RenderOptions.Restore();
            return true;
        }

        #region bb

        /// <summary>
        /// A blocked component returns default data and false; otherwise the box corners come from
        /// the text's LowLeftFront and UpRightRear scaled by VFONT_CHAR_SIZE_REF, with V3 left
        /// empty.
        /// </summary>
        public override bool GetBoundingBoxData(ref BBData bbData)
        {
            if (__blocked)
            {
                bbData = default(BBData);
                return false;
            }

            bbData.V3 = Vector3Ex.Empty;
            if (_Text != null && _Text.Value != null)
            {
                var t = (_Text.Value as VResText)?.Text;
                if (t != null)
                {
                    bbData.V1 = t.LowLeftFront * VFont.VFONT_CHAR_SIZE_REF;
                    bbData.V2 = t.UpRightRear * VFont.VFONT_CHAR_SIZE_REF;

                    bbData.Type = t.BBType;

                    return true;
                }
            }

            // False when there is no text resource; V3 has already been set to empty by this
            // point.
            return false;
        }
        #endregion

        #region Style Properties

        /// <summary>
        /// Category ordering is supplied by GetSortedCats.
        /// </summary>
        public bool CanSort { get { return true; } }

        [Localizable(false)]
        private static string[] COLLAPSED = { 
            "Layer1",
            "Layer3",
            "Layer4"
        };
        /// <summary>
        /// Layer1, Layer3 and Layer4 start collapsed, while Layer2 is not listed.
        /// </summary>
        public string[] GetDefaultCollapsed()
        {
            return COLLAPSED;
        }

        [Localizable(false)]
        private static string[] SORTED = new string[]{
            "Font","Text","Texture",
            "Layer1","Layer2","Layer3","Layer4"
        };
        /// <summary>
        /// Categories are shown in this fixed order: Font, Text, Texture, then the four layers.
        /// </summary>
        public string[] GetSortedCats()
        {
            return SORTED;
        }

        #endregion
    }

    #endregion

    #region EmojiTexPS

    /// <summary>
    /// Parameter set for an emoji texture, keyed by file and filter; a null file is shown as
    /// "&lt;node&gt;" in its name.
    /// </summary>
    struct EmojiTexPS : Zalrafen.Kernel.Gfx.IResourcePSName
    {
        public string EmojiFile;
        public EmojiFlags EmojiFilter;

        public EmojiTexPS(string emojiFile, EmojiFlags emojiFilter)
        {
            EmojiFile = emojiFile;
            EmojiFilter = emojiFilter;
        }

        [Localizable(false)]
        public override string ToString()
        {
            return string.Format("Emoji Texture: {0}, {1}", (EmojiFile != null) ? EmojiFile : "<node>", EmojiFilter.ToString());
        }

        /// <summary>
        /// Equal only when the other value is an EmojiTexPS with the same file, compared ordinally
        /// and null-aware, and the same filter.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is EmojiTexPS))
                return false;

            EmojiTexPS o = (EmojiTexPS)obj;
            return String.Equals(this.EmojiFile, o.EmojiFile) && this.EmojiFilter == o.EmojiFilter;
        }

        /// <summary>
        /// Hashes only the file, with 0 for null, so values that Equals treats as equal always hash
        /// alike.
        /// </summary>
        public override int GetHashCode()
        {
            if (EmojiFile != null)
                return EmojiFile.GetHashCode();

            return 0;
        }

        /// <summary>
        /// The resource name is the same text as ToString.
        /// </summary>
        public string GetResourcePSName()
        {
            return ToString();
        }
    }

    #endregion
}
