/*
 * Describes a material as a set of optional property groups: alpha, shadow options, lighting
 * model, drawing mode, color write, alpha blending, alpha testing and z-buffer. It also holds an
 * ordered list of material stage elements, M. Setup applies each enabled group in a fixed order,
 * then each enabled stage, all sharing one MaterialContext. Restore undoes the stages in reverse,
 * then the groups, and closes the transparency recording group Setup may have opened. Validate
 * marks the icon dirty and recomputes which icon to show, which GetImage then uses. The tabbed
 * groups arrange the same fields for the editor, and static presets fill them for common uses.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Design;
using System.Linq;
using System.Windows.Forms.Design;
using System.ComponentModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Engine;
using static Zalrafen.Kernel.Tools.PerfMon;
using Zalrafen.Kernel.CModel;
using Zalrafen.Basics;
using Zalrafen.Kernel.Tools;

namespace Zalrafen.Kernel.Nodes.Material
{
    /// <summary>
    /// Acts as its own IMaterialDefinition: MaterialDefinition and GetMaterialDefinition both
    /// return this instance, so presets that go through pg.MaterialDefinition change this same
    /// object.
    /// </summary>
    [MetaData]
    public class PgMaterialDefinition : PgMaterialDefinitionSource, IMaterialDefinition, IDynamicIcon, ITabbedMembers, ILiveLinkable
    {
        #region Tabbed Groups (public – PropertyGrid replacement)

        /// <summary>
        /// Built on first read of Groups. StandardTabOnly later replaces it with a one-element
        /// list.
        /// </summary>
        List<TabbedMemberGroup> tabbedMemberGroups;
        /// <summary>
        /// Null means the active tab has not been determined yet, and the ActiveTab getter then
        /// computes it.
        /// </summary>
        int? activeTab;

        IEnumerable<TabbedMemberGroup> ITabbedMembers.Groups
        {
            get
            {
                // Built once and then reused. Each group gets a label, an active icon name, an
                // inactive icon name and its fields. Standard holds Alpha, LightingModel and M;
                // Blending holds AlphaBlending and ColorWrite; Testing holds AlphaTesting and
                // ZBuffer.
                return tabbedMemberGroups ?? (tabbedMemberGroups = new List<TabbedMemberGroup>
                {
                    new TabbedMemberGroup(
                        Zalrafen.Kernel.MetaData.PropertyGroups.PgMaterialDefinition_Tab_Standard, "AppIcons.Misc.MaterialOption01", "AppIcons.Misc.MaterialOption01_inactive",
                        Alpha,
                        LightingModel,
                        M
                        ),
                    new TabbedMemberGroup(
                        Zalrafen.Kernel.MetaData.PropertyGroups.PgMaterialDefinition_Tab_ShadowOptions, "AppIcons.Misc.MaterialOption02", "AppIcons.Misc.MaterialOption02_inactive",
                        ShadowOptions
                        ),
                    new TabbedMemberGroup(
                        Zalrafen.Kernel.MetaData.PropertyGroups.PgMaterialDefinition_Tab_DrawMode, "AppIcons.Misc.MaterialOption03", "AppIcons.Misc.MaterialOption03_inactive",
                        Drawing
                        ),
                    new TabbedMemberGroup(
                        Zalrafen.Kernel.MetaData.PropertyGroups.PgMaterialDefinition_Tab_Blending, "AppIcons.Misc.MaterialOption04", "AppIcons.Misc.MaterialOption04_inactive",
                        AlphaBlending,
                        ColorWrite
                        ),
                    new TabbedMemberGroup(
                        Zalrafen.Kernel.MetaData.PropertyGroups.PgMaterialDefinition_Tab_Testing, "AppIcons.Misc.MaterialOption05", "AppIcons.Misc.MaterialOption05_inactive",
                        AlphaTesting,
                        ZBuffer
                        ),
                });
            }
        }

        int? ITabbedMembers.ActiveTab
        {
            get
            {
                // On the first read, the tab found by FindActiveTab is both stored and activated,
                // so the editor state matches the returned index.
                if (activeTab == null)
                {
                    activeTab = this.FindActiveTab();
                    this.ActivateTab(activeTab);
                }

                return activeTab;
            }

            set
            {
                // Stores what ActivateTab returns rather than the requested value, so the field
                // holds whatever ActivateTab settled on.
                activeTab = this.ActivateTab(value);
            }
        }

        /// <summary>
        /// Marks every group from Groups as hidden, then narrows the list to the Standard group
        /// alone and selects it.
        /// </summary>
        internal void StandardTabOnly()
        {
            var tabs = ((ITabbedMembers)this).Groups;
            foreach (var tmg in tabs)
                tmg.Hidden = true;
            // First throws if no group carries the Standard label. The list built in Groups always
            // has one, and a second call finds it again in the one-element list.
            tabbedMemberGroups = new List<TabbedMemberGroup> { tabs.First(tmg => tmg.Label == Zalrafen.Kernel.MetaData.PropertyGroups.PgMaterialDefinition_Tab_Standard) };
            ((ITabbedMembers)this).ActiveTab = 0;
        }

        #endregion

        #region PG API access

        public override IMaterialDefinition MaterialDefinition
        {
            get { return this; }
        }

        public override string StaticName
        {
            get { return DN; }
        }

        public override string DisplayName
        {
            get { return ""; }
        }

        public override MemberExtractionType CanExtract
        {
            // Extraction is offered only when the owning component is a MaterialV6, which decides
            // the allowed kind. Any other component gets None.
            get { return Component is MaterialV6 v6 ? v6.CanExtractMaterial : MemberExtractionType.None; }
        }

        public override MemberExtraction Extraction
        {
            get
            {
                return new PgToPgHostNodeExtraction(typeof(PgMaterialDefinitionProperty), "MaterialRef", typeof(MaterialV6C), null, "Material", "MaterialRef");
            }
        }

        #region A Group

        [OrdinaryProperty(null, BGroup = BGroup.A, Sort = 101, Group = 4, AutoHide = true), PropertyGroupOption("Inherit", new[] { typeof(PgAlpha) })]
        internal VGroupProperty<PgAlphaBase> Alpha;

        bool IMaterialDefinition.AlphaEnabled
        {
            get
            {
                var pg = Alpha;
                // Returns false when the Alpha field is null, when no alpha value is selected, or
                // when the selected value is disabled.
                return pg == null ? false : pg.Value?.IsEnabled == true;
            }
        }


        float IMaterialDefinition.AlphaValue
        {
            // With no Alpha field or no selected value, the getter reports 100, while
            // AlphaValueValidated below falls back to 1.
            get { return Alpha?.Value?.Alpha ?? 100f; }

            // The write is dropped without error when the Alpha field itself is null. Otherwise
            // EnsureAlpha first creates a PgAlpha value if none is selected.
            set { if (this.EnsureAlpha()) Alpha.Value.Alpha = value; }
        }

        float IMaterialDefinition.AlphaValueValidated
        {
            get { return Alpha?.Value?.AlphaValidated ?? 1; }
        }

        AlphaFlagsEnum IMaterialDefinition.AlphaFlags
        {
            // Falls back to Blocking combined with Relative when no alpha value exists; the
            // validated getter below uses the same default.
            get { return Alpha?.Value?.Flags ?? (AlphaFlagsEnum.Blocking | AlphaFlagsEnum.Relative); }

            set { if (this.EnsureAlpha()) Alpha.Value.Flags = value; }
        }

        AlphaFlagsEnum IMaterialDefinition.AlphaFlagsValidated
        {
            get { return Alpha?.Value?.FlagsValidated ?? (AlphaFlagsEnum.Blocking | AlphaFlagsEnum.Relative); }
        }

        /// <summary>
        /// Returns false only when the field is missing. A missing value is filled by selecting
        /// PgAlpha with no preset, so callers can then write through Alpha.Value.
        /// </summary>
        private bool EnsureAlpha()
        {
            if (this.Alpha == null)
                return false;
            if (this.Alpha.Value == null)
                this.Alpha.SelectPreset<PgAlpha>(null);
            return true;
        }


        [OrdinaryProperty(null, BGroup = BGroup.A, Sort = 102, Group = 4, AutoHide = true), PropertyGroupOption("Inherit", new[] { typeof(PgShadowOptions), typeof(PgShadowOptionsWithFade) })]
        internal VGroupProperty<PgShadowOptions> ShadowOptions;

        [OrdinaryProperty(null, BGroup = BGroup.A, Sort = 103, Group = 3, AutoHide = true), PropertyGroupOption("Inherit", new[] { typeof(PgLightingBaseColor), typeof(PgLightingNoLight), typeof(PgLightingGouraud), typeof(PgLightingPhong), typeof(PgLightingIncidence) })]
        internal VGroupProperty<PgLightingModel> LightingModel;

        PgLightingModel IMaterialDefinition.LightingModel
        {
            // Null when no lighting model is selected or the field is null.
            get { return LightingModel?.Value; }
        }

        /// <summary>
        /// When setNull is true the selection is cleared; otherwise a T is selected using the given
        /// preset. The result is the current value cast to T, or null if it is of another type.
        /// Unlike the other members, this one does not check the LightingModel field for null.
        /// </summary>
        T IMaterialDefinition.SetPresetLightingModel<T>(PropertyGroupPreset preset, bool setNull)
        {
            if (setNull)
                LightingModel.SelectPreset(null, null);
            else
                LightingModel.SelectPreset<T>(preset);
            return LightingModel.Value as T;
        }

        [OrdinaryProperty(null, BGroup = BGroup.A, Sort = 103, Group = 3, Category = "Material", AutoHide = true)]
        [PropertyGroupOption(new[] {
            typeof(PgTexture), typeof(PgNormalMap), typeof(PgUvDistort),
            typeof(PgDisplacementMap),
            typeof(PgAutoTexture), typeof(PgTextureComp), typeof(PgConstColor), null,
            // light mapping
            typeof(PgImageBasedLightingIrradiance), typeof(PgImageBasedLightingSpecular),
            typeof(PgRim), null,
            typeof(PgCelShader), typeof(PgHatchShader), null,
            typeof(PgVertexNoise), typeof(PgPerlinVertexNoise), null,
            typeof(PgFlipbookControl),
        }, Singletons = new[] {
            typeof(PgDisplacementMap), typeof(PgCelShader), typeof(PgHatchShader), typeof(PgVertexNoise), typeof(PgPerlinVertexNoise)
        }, NoIcons = true, Label = "Material Stage")]
        internal VGroupPropertyList<PgMaterialElement> M;

        /// <summary>
        /// Exposes the stage list value directly, so reading it throws if the M field is null.
        /// </summary>
        IGroupPropertyList<PgMaterialElement> IMaterialDefinition.M
        {
            get { return this.M.Value; }
        }

        #endregion

        #region B Group


        /// <summary>
        /// Drawing mode choices are solid, wireframe, lines, path and sprites.
        /// </summary>
        [OrdinaryProperty(null, BGroup = BGroup.A, Sort = 200, Group = 4, AutoHide = true), PropertyGroupOption("Inherit", new[] { typeof(PgDrawingSolid), typeof(PgDrawingWireframe), typeof(PgDrawingLines), typeof(PgDrawingPath), typeof(PgDrawingSprites) })]
        internal VGroupProperty<PgDrawingBase> Drawing;

        [OrdinaryProperty(null, BGroup = BGroup.A, Sort = 201, Group = 4, AutoHide = true), PropertyGroupOption("Inherit", new[] { typeof(PgColorWrite) })]
        internal VGroupProperty<PgColorWrite> ColorWrite;

        [OrdinaryProperty(null, BGroup = BGroup.A, Sort = 202, Group = 4, AutoHide = true), PropertyGroupOption("Inherit", new[] { typeof(PgAlphaBlendingOff), typeof(PgAlphaBlendingSimple), typeof(PgAlphaBlendingAdvanced) })]
        internal VGroupProperty<PgAlphaBlendingBase> AlphaBlending;

        [OrdinaryProperty(null, BGroup = BGroup.A, Sort = 203, Group = 4, AutoHide = true), PropertyGroupOption("Inherit", new[] { typeof(PgAlphaTestingOn), typeof(PgAlphaTestingOff), typeof(PgAlphaTestingAdvanced) })]
        internal VGroupProperty<PgAlphaTestingBase> AlphaTesting;

        [OrdinaryProperty(null, BGroup = BGroup.A, Sort = 204, Group = 4, AutoHide = true), PropertyGroupOption("Inherit", new[] { typeof(PgZBufferSimple), typeof(PgZBufferAdvanced) })]
        internal VGroupProperty<PgZBufferBase> ZBuffer;

        #endregion

        /// <summary>
        /// Chosen by DetermineIconType: when the material has no lighting model and no stages, this
        /// is the class whose icon stands for its render-state settings.
        /// </summary>
        private Type optionType;
        /// <summary>
        /// Null means no material preview is rendered and a class icon is shown. False or true
        /// means a preview is rendered, and true means the option tag is added to it.
        /// </summary>
        private bool? iconRenderWithOptionTag = null;
        [OrdinaryField]
        private MaterialIconType _iconType;
        private Bitmap icon = null;
        /// <summary>
        /// Stays null until Validate or a changed IconType sets it. GetImage renders a preview only
        /// once this has a value.
        /// </summary>
        private bool? iconNeedsUpdate = null;
        /// <summary>
        /// Runs only while the component is in design mode; otherwise all icon fields keep their
        /// earlier values. With a lighting model or at least one stage, a preview is rendered,
        /// tagged when any render-state group is also set. Without them, optionType becomes the
        /// IconClass of the one set render-state group. With two or more set it becomes
        /// RenderOptions; for example, Drawing and ZBuffer give Drawing.IconClass after the first
        /// test and RenderOptions after the last.
        /// </summary>
        private void DetermineIconType()
        {
            if (this.Component?.DesignMode == true)
            {
                if (this.LightingModel.Value != null || this.M.Value.Count > 0)
                {
                    iconRenderWithOptionTag = false;
                    optionType = null;
                    if (this.Drawing.Value != null || this.ColorWrite.Value != null || this.AlphaBlending.Value != null || this.AlphaTesting.Value != null || this.ZBuffer.Value != null)
                        iconRenderWithOptionTag = true;
                    return;
                }
                else
                {
                    iconRenderWithOptionTag = null;
                    optionType = null;
                    if (this.Drawing.Value != null)
                        optionType = optionType != null ? typeof(RenderOptions) : this.Drawing.Value.IconClass;
                    if (this.ColorWrite.Value != null)
                        optionType = optionType != null ? typeof(RenderOptions) : this.ColorWrite.Value.IconClass;
                    if (this.AlphaBlending.Value != null)
                        optionType = optionType != null ? typeof(RenderOptions) : this.AlphaBlending.Value.IconClass;
                    if (this.AlphaTesting.Value != null)
                        optionType = optionType != null ? typeof(RenderOptions) : this.AlphaTesting.Value.IconClass;
                    if (this.ZBuffer.Value != null)
                        optionType = optionType != null ? typeof(RenderOptions) : this.ZBuffer.Value.IconClass;
                }
            }
        }

        public MaterialIconType IconType
        {
            get { return _iconType; }
            // Only a real change marks the icon dirty, so assigning the same type does not trigger
            // a re-render.
            set { if (_iconType != value) { _iconType = value; iconNeedsUpdate = true; } }
        }

        /// <summary>
        /// Takes one of three paths: a class icon when no preview is wanted, a newly rendered
        /// preview when one is due, or the cached preview. If no preview exists, it falls back to
        /// this type's class icon.
        /// </summary>
        System.Drawing.Image CModel.IDynamicIcon.GetImage(CModel.IClassIconProvider classIconProvider, Gfx.VRenderer renderer)
        {
            // The cached preview is dropped here. Either the option class icon or, when no option
            // class was found, the SetAlpha class icon is shown.
            if (!iconRenderWithOptionTag.HasValue)
            {
                icon = null;
                if (optionType != null)
                    return classIconProvider.GetClassIcon(optionType) as Bitmap;
                return classIconProvider.GetClassIcon(typeof(SetAlpha)) as Bitmap;
            }

            // Renders when a render was ever requested and either no preview is cached or a new
            // one is flagged. With the flag false but no cached bitmap, every call tries again.
            if (iconNeedsUpdate.HasValue && (icon == null || iconNeedsUpdate == true))
            {
                // Cleared before rendering, so a render that throws is not retried because of the
                // flag alone.
                iconNeedsUpdate = false;
                try
                {
                    // The old bitmap is handed to Icons.FromMaterial and the field is emptied
                    // first. A failed render therefore leaves icon null and the class icon is
                    // returned.
                    var ico = icon;
                    icon = null;

                    icon = Icons.FromMaterial(this, renderer, ((IMaterialDefinition)this).IconType, ico, iconRenderWithOptionTag.Value);
                }
                catch (Exception) { }
            }
            return icon ?? classIconProvider.GetClassIcon(this.GetType()) as Bitmap;
        }

        public void OnRegister(Guid guid)
        {
        }

        /// <summary>
        /// Only texture resources are handled. Each stage whose texture comes from a loader holding
        /// that same texture is pointed at newResourceUri. The site is marked as needing a save
        /// only when SetValue reports a change.
        /// </summary>
        public void UnlinkResource(Gfx.VResource resource, Uri newResourceUri)
        {
            if (resource is Gfx.VResTexture trRes)
                foreach (var me in this.M.Value)
                    if (me.Value is PgTextureStage tStg && tStg.Texture is PgTextureLoader tLoad)
                        if (tLoad.GetTexture() == trRes.Texture)
                            if (tLoad.FileProperty.SetValue(newResourceUri))
                                this.Component.Site.NeedSave = true;
        }

        #endregion

        #region Base

        public PgMaterialDefinition(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }

        #endregion Base

        #region Validate/Setup/Restore

        /// <summary>
        /// Scratch state passed to every group and stage during Setup. It is created lazily by
        /// Validate or Setup and reset before and after each Setup pass.
        /// </summary>
        MaterialContext materialContext;

        /// <summary>
        /// When the A bit is set in groups, the icon is marked dirty and the pg bit is added to the
        /// caller's flags through the ref parameter. Because the dirty flag stays true afterwards,
        /// GetImage re-renders the preview.
        /// </summary>
        public override void Validate(Gfx.VRenderer renderer, Gfx.VDevice device, ref BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                iconNeedsUpdate = true;
                groups |= BGroup.pg;
            }
            if (iconNeedsUpdate == true)
                DetermineIconType();

            if (materialContext == null)
                materialContext = new MaterialContext();
        }


        /// <summary>
        /// Setup and Restore both time their CPU work under this one shared token.
        /// </summary>
        static Zalrafen.Kernel.Tools.PerfMon.Token MtrlSetupRestoreToken = new Zalrafen.Kernel.Tools.PerfMon.Token("R:MtrlSetupRestore", 0xFF00FFC0u);

        void IMaterialDefinition.Setup(Gfx.VRenderer renderer, Gfx.VDevice device, Gfx.VRenderContext context, AbsNodeBase absNode)
        {
            using (MtrlSetupRestoreToken.MeasureCpu)
            {
                if (materialContext == null)
                    materialContext = new MaterialContext();
                // Reset first so nothing left in the context from an earlier pass reaches this
                // one.
                materialContext.Reset();
                var mtdef = (IMaterialDefinition)this;
                // Enabled alpha with ImproveTransparency opens a recording group. Restore closes
                // it only under the same test, so the alpha state must not change between Setup
                // and Restore, or the begin and end will not pair up.
                if (mtdef.AlphaEnabled && (mtdef.AlphaFlagsValidated & AlphaFlagsEnum.ImproveTransparency) != 0)
                {
                    EngineApi.BeginRecordingItGroup();
                }

                // Each group is applied only if the field exists, a value is selected and that
                // value is enabled. The order is shadow, lighting, alpha, drawing, color write,
                // blending, testing, z-buffer, and then the stages.
                if (this.ShadowOptions?.Value?.IsEnabled == true)
                    this.ShadowOptions.Value.Setup(renderer, device, context, absNode, materialContext);

                if (this.LightingModel?.Value?.IsEnabled == true)
                    this.LightingModel.Value.Setup(renderer, device, context, absNode, materialContext);

                if (this.Alpha?.Value?.IsEnabled == true)
                    this.Alpha.Value.Setup(renderer, device, context, absNode, materialContext);

                if (this.Drawing?.Value?.IsEnabled == true)
                    this.Drawing.Value.Setup(renderer, device, context, absNode, materialContext);

                if (this.ColorWrite?.Value?.IsEnabled == true)
                    this.ColorWrite.Value.Setup(renderer, device, context, absNode, materialContext);

                if (this.AlphaBlending?.Value?.IsEnabled == true)
                    this.AlphaBlending.Value.Setup(renderer, device, context, absNode, materialContext);

                if (this.AlphaTesting?.Value?.IsEnabled == true)
                    this.AlphaTesting.Value.Setup(renderer, device, context, absNode, materialContext);

                if (this.ZBuffer?.Value?.IsEnabled == true)
                    this.ZBuffer.Value.Setup(renderer, device, context, absNode, materialContext);


                // Stages run in list order, skipping null entries and disabled ones. Each receives
                // the shared context.
                foreach (var el in this.M.Value.Items)
                {
                    if (el != null && el.IsEnabled)
                        el.Setup(renderer, device, context, absNode, materialContext);
                }
                materialContext.Reset();
                // Texture overflow is handled only when a node is given, after every stage has
                // added its textures.
                if (absNode != null)
                    absNode.HandleTextureOverflow();
            }
        }

        /// <summary>
        /// Reverses the stage order so stages are undone last-in first-out, then restores the
        /// groups in the same order Setup used. Restore calls receive no MaterialContext.
        /// </summary>
        void IMaterialDefinition.Restore(Gfx.VRenderer renderer, Gfx.VDevice device, Gfx.VRenderContext context, AbsNodeBase absNode)
        {
            using (MtrlSetupRestoreToken.MeasureCpu)
            {
                foreach (var el in this.M.Value.ItemsReverse)
                {
                    if (el != null && el.IsEnabled)
                        el.Restore(renderer, device, context, absNode);
                }

                if (this.ShadowOptions?.Value?.IsEnabled == true)
                    this.ShadowOptions.Value.Restore(renderer, device, context, absNode);

                if (this.LightingModel?.Value?.IsEnabled == true)
                    this.LightingModel.Value.Restore(renderer, device, context, absNode);

                if (this.Alpha?.Value?.IsEnabled == true)
                    this.Alpha.Value.Restore(renderer, device, context, absNode);

                if (this.Drawing?.Value?.IsEnabled == true)
                    this.Drawing.Value.Restore(renderer, device, context, absNode);

                if (this.ColorWrite?.Value?.IsEnabled == true)
                    this.ColorWrite.Value.Restore(renderer, device, context, absNode);

                if (this.AlphaBlending?.Value?.IsEnabled == true)
                    this.AlphaBlending.Value.Restore(renderer, device, context, absNode);

                if (this.AlphaTesting?.Value?.IsEnabled == true)
                    this.AlphaTesting.Value.Restore(renderer, device, context, absNode);

                if (this.ZBuffer?.Value?.IsEnabled == true)
                    this.ZBuffer.Value.Restore(renderer, device, context, absNode);

                var mtdef = (IMaterialDefinition)this;
                if (mtdef.AlphaEnabled && (mtdef.AlphaFlagsValidated & AlphaFlagsEnum.ImproveTransparency) != 0)
                {
                    EngineApi.EndRecordingItGroup();
                }
            }
        }

        #endregion

        #region Cast

        PgMaterialDefinition IMaterialDefinition.GetMaterialDefinition()
        {
            return this;
        }

        #endregion

        #region Auto-Presets

        /// <summary>
        /// Each preset names itself and fills a fresh definition through its lambda. Sprites sets
        /// premultiplied alpha blending, turns z-buffer writes off, uses an unlit white lighting
        /// model, and adds a base texture stage that loads the glow texture.
        /// </summary>
        internal static PropertyGroupPreset PRESET_SPRITES = new PropertyGroupPreset<PgMaterialDefinition>(
            "Sprites", pg =>
            {
                var sb = pg.AlphaBlending.SelectPreset<PgAlphaBlendingSimple>(null);
                sb.Preset.SetValue(PgAlphaBlendingSimple.Preset_Enum.PreMultipliedAlpha);

                var zb = pg.ZBuffer.SelectPreset<PgZBufferSimple>(null);
                zb.Write.SetValue(false);

                pg.MaterialDefinition.SetPresetLightingModel<PgLightingNoLight>(PgLightingBaseColor.PRESET_WHITE, false);

                var tex = pg.MaterialDefinition.M.Add<PgTexture>(PgTexture.PRESET_BASE_PMALPHA);
                tex.SelectTexture<PgTextureLoader>(PgTextureLoader.PRESET_AlphaGlowFull);
            });

        /// <summary>
        /// Lines uses the same blending, depth and white unlit setup as Sprites, switches drawing
        /// to lines, and adds no texture stage.
        /// </summary>
        internal static PropertyGroupPreset PRESET_LINES = new PropertyGroupPreset<PgMaterialDefinition>(
            "Sprites", pg =>
            {
                var sb = pg.AlphaBlending.SelectPreset<PgAlphaBlendingSimple>(null);
                sb.Preset.SetValue(PgAlphaBlendingSimple.Preset_Enum.PreMultipliedAlpha);

                var zb = pg.ZBuffer.SelectPreset<PgZBufferSimple>(null);
                zb.Write.SetValue(false);

                pg.Drawing.SelectPreset<PgDrawingLines>(null);
                pg.MaterialDefinition.SetPresetLightingModel<PgLightingNoLight>(PgLightingBaseColor.PRESET_WHITE, false);
            });

        /// <summary>
        /// Nexus Points draws sprites with the same blending, depth and white unlit setup, plus the
        /// same glow texture stage as Sprites.
        /// </summary>
        internal static PropertyGroupPreset PRESET_NEXUS_VERT = new PropertyGroupPreset<PgMaterialDefinition>(
            "Nexus Points", pg =>
            {
                var sb = pg.AlphaBlending.SelectPreset<PgAlphaBlendingSimple>(null);
                sb.Preset.SetValue(PgAlphaBlendingSimple.Preset_Enum.PreMultipliedAlpha);

                var zb = pg.ZBuffer.SelectPreset<PgZBufferSimple>(null);
                zb.Write.SetValue(false);

                pg.Drawing.SelectPreset<PgDrawingSprites>(null);
                pg.MaterialDefinition.SetPresetLightingModel<PgLightingNoLight>(PgLightingBaseColor.PRESET_WHITE, false);

                var tex = pg.MaterialDefinition.M.Add<PgTexture>(PgTexture.PRESET_BASE_PMALPHA);
                tex.SelectTexture<PgTextureLoader>(PgTextureLoader.PRESET_AlphaGlowFull);
            });

        /// <summary>
        /// Nexus Triangles draws solid geometry using the nexus-triangle drawing preset, with an
        /// orange unlit lighting model and no texture stage.
        /// </summary>
        internal static PropertyGroupPreset PRESET_NEXUS_TRI = new PropertyGroupPreset<PgMaterialDefinition>(
            "Nexus Triangles", pg =>
            {
                var sb = pg.AlphaBlending.SelectPreset<PgAlphaBlendingSimple>(null);
                sb.Preset.SetValue(PgAlphaBlendingSimple.Preset_Enum.PreMultipliedAlpha);

                var zb = pg.ZBuffer.SelectPreset<PgZBufferSimple>(null);
                zb.Write.SetValue(false);

                pg.Drawing.SelectPreset<PgDrawingSolid>(PgDrawingSolid.PRESET_NEXUS_TRI);
                pg.MaterialDefinition.SetPresetLightingModel<PgLightingNoLight>(PgLightingBaseColor.PRESET_ORANGE, false);
            });

        /// <summary>
        /// Render Surface applies exactly the same steps as Nexus Triangles under a different name.
        /// </summary>
        internal static PropertyGroupPreset PRESET_RENDER_AS_MESH = new PropertyGroupPreset<PgMaterialDefinition>(
            "Render Surface",
            pg =>
            {
                var sb = pg.AlphaBlending.SelectPreset<PgAlphaBlendingSimple>(null);
                sb.Preset.SetValue(PgAlphaBlendingSimple.Preset_Enum.PreMultipliedAlpha);

                var zb = pg.ZBuffer.SelectPreset<PgZBufferSimple>(null);
                zb.Write.SetValue(false);

                pg.Drawing.SelectPreset<PgDrawingSolid>(PgDrawingSolid.PRESET_NEXUS_TRI);
                pg.MaterialDefinition.SetPresetLightingModel<PgLightingNoLight>(PgLightingBaseColor.PRESET_ORANGE, false);
            });

        #endregion
    }
}
