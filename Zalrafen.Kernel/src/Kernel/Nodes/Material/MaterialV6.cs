/*
 * Holds a material definition in the Material group property and applies it at render time through
 * a per-instance ABS node, which calls the definition's Setup and Restore. ValidateComponent2
 * reads the definition's alpha and flags to track the blocking state and sets the unblocked flag.
 * ABS.Validate reads that flag when it combines the material alpha with the inherited alpha.
 * Deserialize reads an extra versioned block only when the deserializer reports an original type,
 * parks it as late data, and OnDeserialization moves it into the definition. The static alpha
 * checks and nested aliases let other code classify alpha nodes and preconfigure new instances.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Basics;
using Zalrafen.Kernel.Tools;

namespace Zalrafen.Kernel.Nodes.Material
{
    [CustomVerbs ("Zalrafen.Designer.Wizards.MaterialV5CV, Zalrafen.Designer", typeof (ICustomVerbs))]
    [MetaData]
    public class MaterialV6 : VSingleLinkable, IMaterialDefinitionProvider, ISwitchableControllerInterface, IControllerInterface, IDynamicIcon, IUriLoader, IUriUpdate, IManagedCategories, IHelpFilter
    {
        /// <summary>
        /// Abstraction node for one MaterialV6: it works out the effective alpha and its relation,
        /// and forwards Setup and Restore to the current material definition.
        /// </summary>
        private new class ABS : AbsNode, IAbsAlpha, IAbsIconRendering
        {
            MaterialV6 materialV5;
            /// <summary>
            /// Starts at -1, so the first recompute differs from any non-negative alpha and always
            /// sends an invalidation.
            /// </summary>
            private float prevAlpha = -1;

            public ABS (MaterialV6 materialV5) : base (materialV5)
            {
                this.materialV5 = materialV5;
            }

            /// <summary>
            /// Recomputes only when InactiveAlpha is invalid. Example: material alpha 0.5 with
            /// Relative and an inherited 0.8 gives 0.4 relative; without Relative it gives 0.5
            /// absolute; with no definition or alpha disabled it gives 1 × 0.8 relative; an
            /// inactive node takes the inherited value as absolute.
            /// </summary>
            public override void Validate (VRenderer renderer, VDevice device)
            {
                if ((InvalidGroups & AbsGroup.InactiveAlpha) > 0)
                {
                    var m = materialV5.MaterialDefinition;
                    float alpha = 1f;
                    bool relative = true;

                    if (m != null && m.AlphaEnabled)
                    {
                        alpha = m.AlphaValueValidated;
                        relative = (m.AlphaFlagsValidated & AlphaFlagsEnum.Relative) != 0;
                    }

                    if (relative)
                        alpha *= Alpha.AlphaValue;

                    if (materialV5.__inactive)
                    {
                        alpha = Alpha.AlphaValue;
                        relative = false;
                    }

                    // AutoBlocked depends on AlphaValue, so the blocked state must be captured
                    // before AlphaValue is overwritten below.
                    bool wasBlocked = false;

                    if (AutoBlocked)
                    {
                        wasBlocked = true;
                    }

                    Relation = (relative) ? VRelation.Relative : VRelation.Absolute;
                    AlphaValue = alpha;

                    // Going from blocked to not blocked refreshes the reverse nodes that were held
                    // back while alpha was a blocking zero.
                    if (wasBlocked && !AutoBlocked)
                    {
                        materialV5.absNodes.InvalidateRevNodes();
                    }


                    // Invalidation is sent only when the alpha changed or the node flagged
                    // unblocked in ValidateComponent2; a blocked result invalidates blocking,
                    // otherwise alpha.
                    if (prevAlpha != AlphaValue || materialV5.unblocked)
                    {
                        prevAlpha = AlphaValue;

                        if (AutoBlocked)
                        {
                            InvalidateBlocking();
                        }
                        else
                        {
                            InvalidateAlpha();
                        }

                        // On the pass right after unblocking, blocking is invalidated even when
                        // the alpha itself also triggered InvalidateAlpha.
                        if (materialV5.unblocked)
                        {
                            InvalidateBlocking();
                        }
                    }
                }

                base.Validate (renderer, device);
            }

            /// <summary>
            /// Icon rendering has no render context, so null is passed through to the material
            /// definition.
            /// </summary>
            void IAbsIconRendering.SetupIconRendering (VRenderer renderer)
            {
                Setup (renderer, renderer.Device, null);
            }

            void IAbsIconRendering.RestoreIconRendering (VRenderer renderer)
            {
                Restore (renderer, renderer.Device, null);
            }

            /// <summary>
            /// Reports success even when no definition is set, so rendering goes on without
            /// material state.
            /// </summary>
            protected override bool Setup (VRenderer renderer, VDevice device, VRenderContext context)
            {
                materialV5.MaterialDefinition?.Setup (renderer, device, context, this);
                return true;
            }

            protected override void Restore (VRenderer renderer, VDevice device, VRenderContext context)
            {
                materialV5.MaterialDefinition?.Restore (renderer, device, context, this);
            }

            public float AlphaValue { get; private set; }
            public VRelation Relation { get; private set; }

            /// <summary>
            /// True only when the alpha is exactly 0 and the definition's validated flags include
            /// Blocking; with no definition the flags default to 0, which gives false.
            /// </summary>
            public bool AutoBlocked
            {
                get
                {
                    if (AlphaValue == 0)
                    {
                        return (materialV5.MaterialDefinition?.AlphaFlagsValidated).GetValueOrDefault (0).HasFlag (AlphaFlagsEnum.Blocking);
                    }

                    return false;
                }
            }
        }


        /// <summary>
        /// Group property whose selected preset supplies the material definition; the constructor
        /// selects PgMaterialDefinition.
        /// </summary>
        [OrdinaryProperty (Category = "Material")]
        [PropertyGroupOption (typeof (PgMaterialDefinition), typeof (PgMaterialDefinitionProperty))]
        internal VGroupProperty<PgMaterialDefinitionSource> Material;

        /// <summary>
        /// Hides help entries whose tags point to sections that are empty in the current
        /// definition.
        /// </summary>
        void IHelpFilter.Filter (HelpInfo helpInfo)
        {
            helpInfo.HideEntries (tag => FilterHelp (MaterialDefinition as PgMaterialDefinition, tag));
        }

        /// <summary>
        /// Returns true to hide an entry. A null md hides every listed tag, and unlisted tags are
        /// never hidden. "LM" stays visible if either a lighting model or a non-empty element list
        /// exists; "AB|CW" is hidden only when both alpha blending and color write are null.
        /// </summary>
        internal static bool FilterHelp (PgMaterialDefinition md, [Localizable (false)] string tag)
        {
            if (tag == "A")
            { if (md?.Alpha?.Value == null) return true; }
            if (tag == "LM")
            { if (md?.LightingModel?.Value == null && (md?.M?.Value == null || md.M.Value.Count == 0)) return true; }
            if (tag == "SHD")
            { if (md?.ShadowOptions?.Value == null) return true; }

            if (tag == "DRW")
            { if (md?.Drawing?.Value == null) return true; }
            if (tag == "AB")
            { if (md?.AlphaBlending?.Value == null) return true; }
            if (tag == "AT")
            { if (md?.AlphaTesting?.Value == null) return true; }
            if (tag == "CW")
            { if (md?.ColorWrite?.Value == null) return true; }
            if (tag == "Z")
            { if (md?.ZBuffer?.Value == null) return true; }
            if (tag == "AB|CW")
            { if (md?.AlphaBlending?.Value == null && md?.ColorWrite?.Value == null) return true; }

            return false;
        }

        /// <summary>
        /// The A group drives the alpha and blocking work in ValidateComponent2.
        /// </summary>
        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.A | BGroup.PG;
            }
        }

        public VGroupProperty<PgMaterialDefinitionSource> MaterialProperty
        {
            get { return Material; }
        }

        /// <summary>
        /// Null when the group property, its value or its definition is missing, and callers
        /// throughout use null-conditional access.
        /// </summary>
        public IMaterialDefinition MaterialDefinition
        {
            get { return Material?.Value?.MaterialDefinition; }
        }

        internal virtual MemberExtractionType CanExtractMaterial
        {
            get { return MemberExtractionType.Content; }
        }

        /// <summary>
        /// Selects the PgMaterialDefinition preset and expands it before properties are refreshed,
        /// so a new node shows the definition opened.
        /// </summary>
        public MaterialV6 (VSite site, String name) : base (site, name)
        {
            Material.SelectPreset<PgMaterialDefinition> (null).Collapsed = false;

            __RefreshProperties ();
        }

        /// <summary>
        /// The extra block is read only when TryGetOriginalType succeeds. Its fields are read in a
        /// fixed order: alpha, flags, lighting model, element list, icon byte, and shadow options
        /// only from version 3. Nothing is applied here; the tuple is stored as late data for
        /// OnDeserialization.
        /// </summary>
        protected override void Deserialize (IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize (deserializer, context);

            Type originalType;
            if (deserializer.TryGetOriginalType (out originalType))
            {
                byte version = deserializer.ReadVersion (3);

                var alpha = (VSingle) deserializer.ReadObject ();
                var alphaFlags = (VInt32) deserializer.ReadObject ();
                var lightingModel = (VGroupProperty<PgLightingModel>) deserializer.ReadObject ();
                var elements = (VGroupPropertyList<PgMaterialElement>) deserializer.ReadObject ();
                var icon = (MaterialIconType) deserializer.ReadByte ();

                VGroupProperty<PgShadowOptions> shadow = null;
                if (version >= 3)
                {
                    shadow = (VGroupProperty<PgShadowOptions>) deserializer.ReadObject ();
                }

                deserializer.AddLateData (this, MAT_LATE, (alpha, alphaFlags, lightingModel, elements, icon, shadow));
            }
        }

        /// <summary>
        /// Moves newProp into oldProp's place. A null newProp keeps oldProp. Otherwise newProp
        /// takes the old descriptor and BGroup, the descriptor points at newProp, and oldProp is
        /// detached and disposed, so callers must not use it afterwards. With a null oldProp,
        /// newProp is returned without any descriptor wiring.
        /// </summary>
        internal static PT ExchangeVProperty<PT> (PT oldProp, PT newProp) where PT : VProperty
        {
            if (newProp == null)
                return oldProp;

            if (oldProp != null)
            {
                oldProp.PropertyDescriptor._SetVProperty (newProp);
                newProp.SetVPD (oldProp.PropertyDescriptor);
                newProp.SetBGroup (oldProp.BGroup);
                oldProp.SetVPD (null);

                oldProp.Dispose ();
            }
            return newProp;
        }

        /// <summary>
        /// Key shared by Deserialize, which stores the tuple, and OnDeserialization, which reads it
        /// back.
        /// </summary>
        const string MAT_LATE = "MatV5";

        /// <summary>
        /// When late data exists, the definition and alpha presets are selected and each stored
        /// property replaces the preset's own. Shadow options are replaced only if read (version 3
        /// or later). The property groups are then re-registered with Material first. Refresh and
        /// expansion run whether or not late data was found.
        /// </summary>
        protected override void OnDeserialization (object sender)
        {
            base.OnDeserialization (sender);
            var deserializer = (IDeserializer) sender;

            (VSingle alpha, VInt32 alphaFlags, VGroupProperty<PgLightingModel> lightingModel, VGroupPropertyList<PgMaterialElement> elements, MaterialIconType icon, VGroupProperty<PgShadowOptions> shadow) data;

            if (deserializer.TryGetLateData (this, MAT_LATE, out data))
            {
                var md = this.Material.SelectPreset<PgMaterialDefinition> (null);

                var a = md.Alpha.SelectPreset<PgAlpha> (null);

                a.AlphaValue = ExchangeVProperty (a.AlphaValue, data.alpha);
                a.AlphaFlags = ExchangeVProperty (a.AlphaFlags, data.alphaFlags);

                md.M = ExchangeVProperty (md.M, data.elements);

                md.MaterialDefinition.IconType = data.icon;

                md.LightingModel = ExchangeVProperty (md.LightingModel, data.lightingModel);

                if (data.shadow != null)
                {
                    md.ShadowOptions = ExchangeVProperty (md.ShadowOptions, data.shadow);
                }
                // The list is copied before _ClearPropertyGroups, so the groups can be reset and
                // registered again after clearing.
                var exRegPG = new List<IGroupProperty> (propertyGroups);
                _ClearPropertyGroups ();

                foreach (var pg in exRegPG)
                {
                    pg.ResetLevel ();
                }

                Register (this.Material);

                foreach (var pg in exRegPG) Register (pg);
                // Runs after registration, so the swapped-in element list links its descriptors in
                // the new registration.
                md.M.FixupPD ();
            }

            __RefreshProperties ();
            this.Material.Value.Collapsed = false;
        }


        /// <summary>
        /// Example of the blocking cycle across passes: alpha 0 with Blocking sets blocking. A
        /// later pass with alpha 0.3 clears blocking and sets unblocked, which ABS.Validate turns
        /// into InvalidateBlocking. The pass after that resets unblocked to false.
        /// </summary>
        protected override BGroup ValidateComponent2 (VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) > 0)
            {
                // Reset on every A pass, so unblocked lasts for just one validation cycle.
                unblocked = false;

                var md = MaterialDefinition;

                float alpha = 1f;
                AlphaFlagsEnum alphaFlags = AlphaFlagsEnum.None;

                if (md != null && md.AlphaEnabled)
                {
                    alpha = md.AlphaValueValidated;
                    alphaFlags = md.AlphaFlagsValidated;
                }

                // ABS nodes must recompute their alpha whenever the material alpha may have
                // changed.
                if (absNodes != null) absNodes.Invalidate (AbsGroup.Alpha);

                if (alphaFlags.HasFlag (AlphaFlagsEnum.Blocking) && alpha == 0)
                {
                    blocking = true;

                    if (absNodes != null)
                    {
                        absNodes.InvalidateRevNodes ();
                    }
                }

                // On the pass that just set blocking, the condition below is false, because it
                // needs alpha above 0 or the flag cleared.
                if (blocking)
                {
                    if (alpha > 0 || !alphaFlags.HasFlag (AlphaFlagsEnum.Blocking))
                    {
                        blocking = false;
                        unblocked = true;

                        if (absNodes != null)
                        {
                            absNodes.InvalidateRevNodes ();
                        }
                    }
                }
            }

            return base.ValidateComponent2 (renderer, device, groups);
        }

        protected override AbsNodeBase CreateAbsNode ()
        {
            return new ABS (this);
        }

        /// <summary>
        /// True while the material holds a blocking zero alpha; it changes only in
        /// ValidateComponent2.
        /// </summary>
        private bool blocking;
        private bool unblocked;

        /// <summary>
        /// Returns null for node types it does not handle, so callers can tell "not applicable"
        /// from false. Set nodes count when alpha is 0, block is on, and neither property is bound
        /// or exposed to scene level. A MaterialV6 counts when NonZero, NonFull and Bound are all
        /// clear: a redundancy of OtherMatOptions alone, 8 &amp; 7 = 0, gives true.
        /// </summary>
        internal static bool? IsAlphaZeroUnbound (VLinkable vl)
        {
            if (vl is SetAlpha || vl is SetColor || vl is SetMaterial)
            {
                bool? stopp = false;

                if (vl is SetAlpha sa)
                {
                    if (sa._AlphaValue.Value == 0 && sa._AlphaBlock.Value
                    && !sa._AlphaValue.IsBound && !sa._AlphaBlock.IsBound
                    && !sa._AlphaValue.IsExposedToSceneLevel && !sa._AlphaBlock.IsExposedToSceneLevel)
                        stopp = true;
                }
                else if (vl is SetColor sc)
                {
                    if (sc._AlphaValue.Value == 0 && sc._AlphaBlock.Value
                    && !sc._AlphaValue.IsBound && !sc._AlphaBlock.IsBound
                    && !sc._AlphaValue.IsExposedToSceneLevel && !sc._AlphaBlock.IsExposedToSceneLevel)
                        stopp = true;
                }
                else if (vl is SetMaterial sm)
                {
                    if (sm._AlphaValue.Value == 0 && sm._AlphaBlock.Value
                    && !sm._AlphaValue.IsBound && !sm._AlphaBlock.IsBound
                    && !sm._AlphaValue.IsExposedToSceneLevel && !sm._AlphaBlock.IsExposedToSceneLevel)
                        stopp = true;
                }

                return stopp;
            }
            else if (vl is MaterialV6 m)
            {
                bool? stopp = false;

                var md = m;
                var ar = md.GetAlphaRedundancy ();
                if ((ar & AlphaRedundancy.ZeroUnboundMask) == 0)
                    stopp = true;

                return stopp;
            }

            return null;
        }

        /// <summary>
        /// Set nodes count when alpha is 0 and block is on but at least one of the two properties
        /// is bound or exposed. For MaterialV6 only the Bound bit is checked, so the alpha value
        /// plays no part there.
        /// </summary>
        internal static bool? IsAlphaZeroBound (VLinkable vl)
        {
            if (vl is SetAlpha || vl is SetColor || vl is SetMaterial)
            {
                bool? stopp = false;

                if (vl is SetAlpha sa)
                {
                    if (sa._AlphaValue.Value == 0 && sa._AlphaBlock.Value
                    && (sa._AlphaValue.IsBound || sa._AlphaBlock.IsBound
                    || sa._AlphaValue.IsExposedToSceneLevel || sa._AlphaBlock.IsExposedToSceneLevel))
                        stopp = true;
                }
                else if (vl is SetColor sc)
                {
                    if (sc._AlphaValue.Value == 0 && sc._AlphaBlock.Value
                    && (sc._AlphaValue.IsBound || sc._AlphaBlock.IsBound
                    || sc._AlphaValue.IsExposedToSceneLevel || sc._AlphaBlock.IsExposedToSceneLevel))
                        stopp = true;
                }
                else if (vl is SetMaterial sm)
                {
                    if (sm._AlphaValue.Value == 0 && sm._AlphaBlock.Value
                    && (sm._AlphaValue.IsBound || sm._AlphaBlock.IsBound
                    || sm._AlphaValue.IsExposedToSceneLevel || sm._AlphaBlock.IsExposedToSceneLevel))
                        stopp = true;
                }

                return stopp;
            }
            else if (vl is MaterialV6 m)
            {
                bool? stopp = false;

                var md = m;
                var ar = md.GetAlphaRedundancy ();

                if ((ar & AlphaRedundancy.Bound) != 0)
                    stopp = true;

                return stopp;
            }

            return null;
        }

        /// <summary>
        /// Handles only SetAlpha and MaterialV6; SetColor and SetMaterial give null. For SetAlpha
        /// the block flag is not checked. A MaterialV6 counts only when the redundancy is exactly
        /// NonZero: no zero-blocking or non-100 alpha group, nothing bound and no other options.
        /// </summary>
        internal static bool? IsAlphaFullUnbound (VLinkable vl)
        {
            if (vl is SetAlpha sa)
            {
                bool? stopp = false;

                if (sa._AlphaValue.Value == 100f
                && !sa._AlphaValue.IsBound && !sa._AlphaValue.IsExposedToSceneLevel)
                    stopp = true;

                return stopp;
            }
            else if (vl is MaterialV6 m)
            {
                bool? stopp = false;

                var md = m;
                var ar = md.GetAlphaRedundancy ();
                if (ar == AlphaRedundancy.NonZero)
                    stopp = true;

                return stopp;
            }

            return null;
        }

        /// <summary>
        /// Bit flags; Zero is the value 0, meaning NonZero has been cleared. ZeroUnboundMask is 7
        /// and leaves out OtherMatOptions.
        /// </summary>
        internal enum AlphaRedundancy
        {
            Zero = 0,
            NonZero = 1,
            NonFull = 2,
            Bound = 4,
            OtherMatOptions = 8,

            ZeroUnboundMask = Zero | NonZero | NonFull | Bound
        }

        /// <summary>
        /// Starts at NonZero and folds in every property group. An alpha group with value 0 and
        /// Blocking clears NonZero; any other value except exactly 100 sets NonFull, so 0 without
        /// Blocking counts as NonFull. A bound or exposed alpha property sets Bound. Other non-null
        /// groups set OtherMatOptions if they are non-empty lists or any non-list except
        /// PgMaterialDefinition. Groups with a null value are skipped.
        /// </summary>
        internal AlphaRedundancy GetAlphaRedundancy ()
        {
            var result = AlphaRedundancy.NonZero;
            foreach (var prop in this.PropertyGroups)
            {
                if (prop is IGroupProperty igp)
                {
                    if (igp.Value is PgAlphaBase pga)
                    {
                        if (pga.Alpha == 0 && pga.Flags.HasFlag (AlphaFlagsEnum.Blocking))
                            result &= ~AlphaRedundancy.NonZero;
                        else if (pga.Alpha != 100f)
                            result |= AlphaRedundancy.NonFull;

                        foreach (var pd in pga.Properties)
                        {
                            if (pd.VProperty.IsBound || pd.VProperty.IsExposedToSceneLevel)
                                result |= AlphaRedundancy.Bound;
                        }
                    }
                    else if (igp.Value != null)
                    {
                        if (igp.Value is IGroupPropertyList gpl)
                        {
                            if (gpl.Count > 0)
                                result |= AlphaRedundancy.OtherMatOptions;
                        }
                        else if (!(igp.Value is PgMaterialDefinition))
                            result |= AlphaRedundancy.OtherMatOptions;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Falls back to the class icon when there is no definition or it gives no image.
        /// </summary>
        Image IDynamicIcon.GetImage (IClassIconProvider classIconProvider, VRenderer renderer)
        {
            return MaterialDefinition?.GetImage (classIconProvider, renderer) ?? classIconProvider.GetClassIcon (GetType ());
        }

        /// <summary>
        /// Returns null rather than an empty array when the selected preset is not a
        /// PgMaterialDefinition.
        /// </summary>
        Uri[] IUriLoader.GetURIs (UriManager uriManager, object context)
        {
            if (Material.Value is PgMaterialDefinition m)
            {
                var ret = new List<Uri> ();
                GetResourceURIsFromPropertyGroups (uriManager, context, ret);
                return ret.ToArray ();
            }
            return null;
        }

        /// <summary>
        /// A test call changes nothing and still returns true; a real call replaces the URI in all
        /// property groups.
        /// </summary>
        public bool SetNewUri (Uri newUri, Uri oldUri, bool test)
        {
            if (!test)
                ReplaceURIsInPropertyGroups (oldUri, newUri);
            return true;
        }

        /// <summary>
        /// Reloads textures only when the selected preset is a PgMaterialDefinition.
        /// </summary>
        void IUriUpdate.Reload ()
        {
            if (Material.Value is PgMaterialDefinition m)
            {
                ReloadPropertyGroupTextures ();
            }
        }

        bool IManagedCategories.CanSort
        {
            get { return true; }
        }

        [Localizable (false)]
        string[] IManagedCategories.GetSortedCats ()
        {
            // Places the Material category ahead of State.
            return new string[] { "Material", "State" };
        }

        string[] IManagedCategories.GetDefaultCollapsed ()
        {
            // No categories are collapsed by default.
            return null;
        }

        /// <summary>
        /// Base for aliases that preconfigure a newly created material. Both entry points end in
        /// Apply, which skips components without a PgMaterialDefinition, so Apply2 always receives
        /// a non-null md.
        /// </summary>
        [MetaData]
        public abstract class MaterialAlias : VComponentAlias<MaterialV6>
        {
            protected abstract void Apply2 (PgMaterialDefinition md);

            /// <summary>
            /// Accepts any IMaterialDefinitionProvider, not only MaterialV6.
            /// </summary>
            public void ExecuteOnInstanceCreated (IVComponent c)
            {
                Apply ((c as IMaterialDefinitionProvider)?.MaterialDefinition as PgMaterialDefinition);
            }

            protected override void OnInstanceCreated (MaterialV6 c)
            {
                Apply (c?.MaterialDefinition as PgMaterialDefinition);
            }

            void Apply (PgMaterialDefinition md)
            {
                if (md != null)
                {
                    Apply2 (md);
                }
            }
        }

        [MetaData]
        public class AliasAlpha : MaterialAlias
        {
            /// <summary>
            /// Selects the PgAlpha preset and expands it, so the alpha controls are visible at
            /// once.
            /// </summary>
            protected override void Apply2 (PgMaterialDefinition md)
            {
                var a = md?.Alpha?.SelectPreset<PgAlpha> (null);
                if (a != null)
                {
                    a.Collapsed = false;
                }
            }
        }

        [MetaData]
        public class AliasSolidColor : MaterialAlias
        {
            /// <summary>
            /// Unlit lighting with the white preset and a sphere icon; LightingModel is used
            /// without a null check.
            /// </summary>
            protected override void Apply2 (PgMaterialDefinition md)
            {
                var lm = md.LightingModel.SelectPreset<PgLightingNoLight> (PgLightingBaseColor.PRESET_WHITE);
                md.IconType = MaterialIconType.Sphere;
                if (lm != null)
                {
                    lm.Collapsed = false;
                }
            }
        }

        [MetaData]
        public class AliasColor : MaterialAlias
        {
            protected override void Apply2 (PgMaterialDefinition md)
            {
                // Lit base color with the white preset, expanded, with a sphere icon.
                var lm = md.LightingModel.SelectPreset<PgLightingBaseColor> (PgLightingBaseColor.PRESET_WHITE);
                md.IconType = MaterialIconType.Sphere;
                if (lm != null)
                {
                    lm.Collapsed = false;
                }
            }
        }

        [MetaData]
        public class AliasMaterial : MaterialAlias
        {
            protected override void Apply2 (PgMaterialDefinition md)
            {
                // Same lighting and icon as AliasColor, but the lighting preset keeps its
                // collapsed state.
                var lm = md.LightingModel.SelectPreset<PgLightingBaseColor> (PgLightingBaseColor.PRESET_WHITE);
                md.IconType = MaterialIconType.Sphere;
            }
        }

        [MetaData]
        public class AliasTexture : MaterialAlias
        {
            protected override void Apply2 (PgMaterialDefinition md)
            {
                // Adds a texture element with the PMALPHA base preset and expands it.
                var m = md.M.Add<PgTexture> (PgTexture.PRESET_BASE_PMALPHA);
                if (m != null)
                {
                    m.Collapsed = false;
                }
            }
        }

        [MetaData]
        public class AliasBlending : MaterialAlias
        {
            protected override void Apply2 (PgMaterialDefinition md)
            {
                // Selects simple alpha blending and expands it; each level is null-checked, so a
                // missing section does nothing.
                var ab = md?.AlphaBlending?.SelectPreset<PgAlphaBlendingSimple> (null);
                if (ab != null)
                {
                    ab.Collapsed = false;
                }
            }
        }

        [MetaData]
        public class AliasRenderSolid : MaterialAlias
        {
            protected override void Apply2 (PgMaterialDefinition md)
            {
                // Selects solid drawing and expands it.
                var d = md?.Drawing?.SelectPreset<PgDrawingSolid> (null);
                if (d != null)
                {
                    d.Collapsed = false;
                }
            }
        }

        [MetaData]
        public class AliasRenderWireframe : MaterialAlias
        {
            protected override void Apply2 (PgMaterialDefinition md)
            {
                // Selects wireframe drawing and expands it.
                var d = md?.Drawing?.SelectPreset<PgDrawingWireframe> (null);
                if (d != null)
                {
                    d.Collapsed = false;
                }
            }
        }

        [MetaData]
        public class AliasRenderLines : MaterialAlias
        {
            protected override void Apply2 (PgMaterialDefinition md)
            {
                // Selects line drawing and expands it.
                var d = md?.Drawing?.SelectPreset<PgDrawingLines> (null);
                if (d != null)
                {
                    d.Collapsed = false;
                }
            }
        }

        [MetaData]
        public class AliasRenderPath : MaterialAlias
        {
            protected override void Apply2 (PgMaterialDefinition md)
            {
                // Path drawing also switches lighting to unlit white before the drawing preset is
                // chosen.
                md?.LightingModel.SelectPreset<PgLightingNoLight> (PgLightingBaseColor.PRESET_WHITE);
                var d = md?.Drawing?.SelectPreset<PgDrawingPath> (null);
                if (d != null)
                {
                    d.Collapsed = false;
                }
            }
        }

        [MetaData]
        public class AliasRenderSprites : MaterialAlias
        {
            protected override void Apply2 (PgMaterialDefinition md)
            {
                // Selects sprite drawing and expands it.
                var d = md?.Drawing?.SelectPreset<PgDrawingSprites> (null);
                if (d != null)
                {
                    d.Collapsed = false;
                }
            }
        }

        [MetaData]
        public class AliasColorWrite : MaterialAlias
        {
            protected override void Apply2 (PgMaterialDefinition md)
            {
                // Selects the color write preset and expands it.
                var cw = md?.ColorWrite?.SelectPreset<PgColorWrite> (null);
                if (cw != null)
                {
                    cw.Collapsed = false;
                }
            }
        }

        [MetaData]
        public class AliasAlphaTesting : MaterialAlias
        {
            protected override void Apply2 (PgMaterialDefinition md)
            {
                // Turns alpha testing on through its preset and expands it.
                var at = md?.AlphaTesting?.SelectPreset<PgAlphaTestingOn> (null);
                if (at != null)
                {
                    at.Collapsed = false;
                }
            }
        }

        [MetaData]
        public class AliasZFunction : MaterialAlias
        {
            protected override void Apply2 (PgMaterialDefinition md)
            {
                // Selects the simple Z buffer preset and expands it.
                var z = md?.ZBuffer?.SelectPreset<PgZBufferSimple> (null);
                if (z != null)
                {
                    z.Collapsed = false;
                }
            }
        }

        [MetaData]
        public class AliasFlipbook : MaterialAlias
        {
            protected override void Apply2 (PgMaterialDefinition md)
            {
                // Uses a quad icon, then adds the flipbook player and a PMALPHA texture whose
                // source switches to the animation loader preset.
                md.IconType = MaterialIconType.Quad;

                //Create flipbook player first so that its file browser setup does not confict with texture
                md.M.Add<PgFlipbookControl> (PgFlipbookControl.PRESET_Player);

                var m = md.M.Add<PgTexture> (PgTexture.PRESET_BASE_PMALPHA);
                if (m != null)
                {
                    m._Texture?.SelectPreset<PgTextureAnimationLoader> (null);
                }
            }
        }
    }
}
