/*
 * Defines a material node that holds diffuse, emissive, ambient and specular colors, sharpness,
 * alpha and shading options as V-values, all created in input group A. When group A is validated,
 * ValidateComponent2 copies these values into plain state fields, clamps them, and tracks whether
 * zero alpha with blocking on makes the node a blocker. The nested ABS node reads those fields to
 * compute its effective alpha, pushes the material onto the device in Setup and pops it in
 * Restore. The same state tints the designer icon in GetImage. AutoResolve can replace the node
 * with an equivalent MaterialV6 when its checks pass.
 */
namespace Zalrafen.Basics
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using Zalrafen.Kernel;
    using Zalrafen.Kernel.CModel;
    using Zalrafen.Kernel.Engine;
    using Zalrafen.Kernel.Gfx;
    using Zalrafen.Kernel.IO;
    using Zalrafen.Kernel.Nodes.Material;
    using Zalrafen.Kernel.Sys;

    [MetaData]
    public class SetMaterial : MaterialBase, IDynamicIcon, ILegacyComponentResolvable
    {
        #region Fields

        private VInt32 _ShadeMode;
        private VInt32 _Normalize;

        private VColor _Diffuse;
        private VColor _Emissive;
        private VBoolean _SpecularOn;
        private VColor _Specular;
        private VColor _Ambient;
        protected VSingle _Sharpness;

        /// <summary>
        /// Holds a percentage; ValidateComponent2 divides it by 100 before use.
        /// </summary>
        protected internal VSingle _AlphaValue;
        protected VInt32 _AlphaRelation;
        protected internal VBoolean _AlphaBlock;

        #endregion

        #region Constructor

        /// <summary>
        /// Every V-value in the constructor is created in group A, which matches the group that
        /// ValidateComponent2 checks.
        /// </summary>
        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.A;
            }
        }

        /// <summary>
        /// Returns null when the node can be replaced and a reason string otherwise. With justTest
        /// true it only runs the checks; otherwise it builds a MaterialV6, copies values and
        /// bindings, swaps it in and disposes this node.
        /// </summary>
        [Localizable(false)]
        string ILegacyComponentResolvable.AutoResolve(bool justTest, out int sort, out int resolvingNodes)
        {
            // Both out values are set before any check, so they are returned even when the
            // conversion is refused.
            sort = 10;
            resolvingNodes = 1;

            if (!ResolveHelper.IsType<SetMaterial>(this)) return "Invalid Type";

            if (ResolveHelper.IsBoundOrExposed(_AlphaBlock)) return "AlphaBlock bound or exposed";
            if (ResolveHelper.IsBoundOrExposed(_AlphaRelation)) return "AlphaRelation bound or exposed";
            if (ResolveHelper.IsBoundOrExposed(_ShadeMode)) return "ShadeMode bound or exposed";
            if (ResolveHelper.IsBoundOrExposed(_Normalize)) return "Normalize bound or exposed";
            if (ResolveHelper.IsBoundOrExposed(_Specular)) return "Specular bound or exposed";

            VBinding[] copyBindingsInProperty;
            VBinding[] unusedBindings;
            // copyBindingsInProperty, filled here for the listed property names, is the array
            // later passed to every ReBind call.
            if (ResolveHelper.IsAnyBound(this, null, out copyBindingsInProperty, out unusedBindings,
                                         "Inactive", "Blocked", "AlphaValue", "Diffuse", "Emissive", "Specular", "Ambient", "Sharpness"))
                return "Properties or methods are bound";

            if (!justTest)
            {
                // neues Material zusammenbauen

                var nm = new MaterialV6(Site, Name);

                // SpecularOn picks the lighting model: Phong when true, so Specular and Sharpness
                // have a target, and Gouraud otherwise. Both presets start from white, and lm is
                // handled through the Gouraud type for the shared colors.
                bool spec = this.SpecularOn;
                PgLightingGouraud lm = (spec ? (PgLightingGouraud)nm.MaterialDefinition.SetPresetLightingModel<PgLightingPhong>(PgLightingBaseColor.PRESET_WHITE, false) : nm.MaterialDefinition.SetPresetLightingModel<PgLightingGouraud>(PgLightingBaseColor.PRESET_WHITE, false));
                // Werte etc. kopieren
                lm.BaseColor = this.Diffuse;
                lm.Emissive = this.Emissive;
                lm.Ambient = this.Ambient;

                if (spec)
                {
                    ((PgLightingPhong)lm).Specular = this.Specular;
                    ((PgLightingPhong)lm).Sharpness = this.Sharpness;
                }

                // Only Flat changes the options; Inherit and any other shade mode leave the
                // preset's options unchanged.
                if (this.ShadeMode == Zalrafen.Kernel.Engine.ShadeMode.Flat)
                    lm.Options = PgLightingGouraud.OptionsEnum.FlatShading;

                nm.MaterialDefinition.AlphaValue = this.AlphaValue;
                // Relation and blocking become flags; for the defaults, Relative and true, the
                // result is Relative | Blocking.
                AlphaFlagsEnum flags = AlphaFlagsEnum.None;
                if (this.AlphaRelation == VRelation.Relative) flags |= AlphaFlagsEnum.Relative;
                if (this.AlphaBlock) flags |= AlphaFlagsEnum.Blocking;
                nm.MaterialDefinition.AlphaFlags = flags;

                // These calls pass this node as the source, so they run before Dispose. Diffuse
                // maps to BaseColor, and Specular and Sharpness are rebound only when the Phong
                // model exists.
                ResolveHelper.ReBind(nm, "Inactive", this, "Inactive", copyBindingsInProperty);
                ResolveHelper.ReBind(nm, "Blocked", this, "Blocked", copyBindingsInProperty);
                ResolveHelper.ReBind(nm, "AlphaValue", this, "AlphaValue", copyBindingsInProperty);

                ResolveHelper.ReBind(lm, "BaseColor", "Diffuse", copyBindingsInProperty);
                ResolveHelper.ReBind(lm, "Emissive", "Emissive", copyBindingsInProperty);
                ResolveHelper.ReBind(lm, "Ambient", "Ambient", copyBindingsInProperty);
                if (spec)
                {
                    ResolveHelper.ReBind(lm, "Specular", "Specular", copyBindingsInProperty);
                    ResolveHelper.ReBind(lm, "Sharpness", "Sharpness", copyBindingsInProperty);
                }



                // ExchangeLinkable swaps this node for nm; this node is then disposed, and the
                // method reports success by returning null.
                ResolveHelper.ExchangeLinkable(this, nm);
                Dispose();
            }

            return null;
        }

        /// <summary>
        /// Initial values match the properties' DefaultValue attributes, for example DarkGray
        /// diffuse, 100 percent alpha and sharpness 30. Favored is set only on Diffuse, Specular,
        /// Sharpness and AlphaValue.
        /// </summary>
        public SetMaterial(VSite site, string name)
            : base(site, name)
        {
            _Ambient = new VColor(BGroup.A, this, Color.Gray);
            _Specular = new VColor(BGroup.A, this, Color.White);
            _Diffuse = new VColor(BGroup.A, this, Color.DarkGray);
            _Emissive = new VColor(BGroup.A, this, Color.Black);
            _AlphaValue = new VSingle(BGroup.A, this, 100);
            _Sharpness = new VSingle(BGroup.A, this, 30);

            _SpecularOn = new VBoolean(BGroup.A, this, true);
            _AlphaRelation = new VInt32(BGroup.A, this, (int)VRelation.Relative);
            _AlphaBlock = new VBoolean(BGroup.A, this, true);

            _ShadeMode = new VInt32(BGroup.A, this, (int)ShadeMode.Inherit);
            _Normalize = new VInt32(BGroup.A, this, (int)YesNo.Inherit);

            _Diffuse.Favored = true;
            _Specular.Favored = true;
            _Sharpness.Favored = true;
            _AlphaValue.Favored = true;
        }
        #endregion

        #region Public Properties
        [VCategory("Options")]
        [DefaultValue(ShadeMode.Inherit)]
        public ShadeMode ShadeMode
        {
            // The stored int is narrowed to byte before the enum cast, so only its low eight bits
            // are used; ValidateComponent2 reads it the same way.
            get { return (ShadeMode)(byte)_ShadeMode.Value; }
            set { _ShadeMode.SetValue((int)value); }
        }

        [VCategory("Options")]
        [DefaultValue(YesNo.Inherit)]
        public YesNo Normalize
        {
            get { return (YesNo)_Normalize.Value; }
            set { _Normalize.SetValue((int)value); }
        }

        [VBindable]
        [VCategory("Material")]
        [DefaultValue(typeof(Color), "DarkGray")]
        [WithAlpha(false)]
        [Sort(1)]
        [Visual(VisualFlag.RepaintAll)]
        public Color Diffuse
        {
            get { return _Diffuse.Value; }
            set { _Diffuse.SetValue(value); }
        }

        [VBindable]
        [VCategory("Material")]
        [DefaultValue(typeof(Color), "Black")]
        [WithAlpha(false)]
        [Sort(3)]
        [Visual(VisualFlag.RepaintAll)]
        public Color Emissive
        {
            get { return _Emissive.Value; }
            set { _Emissive.SetValue(value); }
        }

        [VCategory("Material")]
        [DefaultValue(true)]
        [Sort(6)]
        public bool SpecularOn
        {
            get { return _SpecularOn.Value; }
            set { _SpecularOn.SetValue(value); }
        }

        [VBindable]
        [VCategory("Material")]
        [DefaultValue(typeof(Color), "White")]
        [WithAlpha(false)]
        [Sort(4)]

        public Color Specular
        {
            get { return _Specular.Value; }
            set { _Specular.SetValue(value); }
        }

        [VBindable]
        [VCategory("Material")]
        [DefaultValue(typeof(Color), "Gray")]
        [WithAlpha(false)]
        [Sort(2)]

        public Color Ambient
        {
            get { return _Ambient.Value; }
            set { _Ambient.SetValue(value); }
        }

        /// <summary>
        /// Validation clamps only negative sharpness to 0; values above 100 reach the device
        /// unchanged.
        /// </summary>
        [VCategory("Material")]
        [DefaultValue(30f)]
        [MinMax(0f, 100f, 1f)]
        [Sort(5)]
        public float Sharpness
        {
            get { return _Sharpness.Value; }
            set { _Sharpness.SetValue(value); }
        }
        // ******************** Alpha ********************
        [VCategory("Alpha")]
        [DefaultValue(100.0f)]
        [Percentage]
        [MinMax(0f, 100f, 1f)]
        [Sort(1)]
        [Visual(VisualFlag.RepaintAll)]
        public float AlphaValue
        {
            get { return _AlphaValue.Value; }
            set { _AlphaValue.SetValue(value); }
        }

        /// <summary>
        /// With Relative, ABS.Validate multiplies this node's alpha by the inherited alpha; with
        /// Absolute, the node's own alpha is used directly.
        /// </summary>
        [VCategory("Alpha")]
        [DefaultValue(VRelation.Relative)]
        [Sort(2)]
        public VRelation AlphaRelation
        {
            get { return (VRelation)_AlphaRelation.Value; }
            set { _AlphaRelation.SetValue((int)value); }
        }

        /// <summary>
        /// With AlphaBlock on, an effective alpha of exactly 0 makes the node block; see
        /// AutoBlocked and ValidateComponent2.
        /// </summary>
        [VCategory("Alpha")]
        [DefaultValue(true)]
        [Sort(3)]
        public bool AlphaBlock
        {
            get { return _AlphaBlock.Value; }
            set { _AlphaBlock.SetValue(value); }
        }
        #endregion

        #region Serialization

        /// <summary>
        /// Writes version 1 and then eleven V-values in a fixed order. Deserialize must read the
        /// same types in the same order, so any change to one list needs the same change in the
        /// other.
        /// </summary>
        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion((byte)1);
            serializer.Write(_Ambient);
            serializer.Write(_Specular);
            serializer.Write(_Diffuse);
            serializer.Write(_Emissive);
            serializer.Write(_Sharpness);
            serializer.Write(_SpecularOn);
            serializer.Write(_AlphaValue);
            serializer.Write(_AlphaRelation);
            serializer.Write(_AlphaBlock);
            serializer.Write(_ShadeMode);
            serializer.Write(_Normalize);
        }

        /// <summary>
        /// Reads the values back in the order Serialize wrote them, replacing the instances the
        /// constructor created.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion((byte)1);
            _Ambient = (VColor)deserializer.ReadObject();
            _Specular = (VColor)deserializer.ReadObject();
            _Diffuse = (VColor)deserializer.ReadObject();
            _Emissive = (VColor)deserializer.ReadObject();
            _Sharpness = (VSingle)deserializer.ReadObject();
            _SpecularOn = (VBoolean)deserializer.ReadObject();
            _AlphaValue = (VSingle)deserializer.ReadObject();
            _AlphaRelation = (VInt32)deserializer.ReadObject();
            _AlphaBlock = (VBoolean)deserializer.ReadObject();
            _ShadeMode = (VInt32)deserializer.ReadObject();
            _Normalize = (VInt32)deserializer.ReadObject();
        }

        #endregion

        /// <summary>
        /// blocking persists across validations while the node blocks. unblocked is true only from
        /// the validation in which blocking ended until the next one, and ABS.Validate reads it.
        /// </summary>
        private bool blocking = false;
        private bool unblocked = false;

        /// <summary>
        /// This is a snapshot of the V-values, taken in ValidateComponent2; ABS.Setup and GetImage
        /// read these fields rather than the V-values.
        /// </summary>
        private bool state_alphablock;
        private float state_alpha = 0f;
        private VRelation state_alpha_relation;

        private SlimDX.Color4 state_emissive;
        private SlimDX.Color4 state_diffuse;
        private SlimDX.Color4 state_ambient;

        private SlimDX.Color4 state_specular;
        private bool state_specular_on = false;
        private float state_sharpness;

        private ShadeMode state_shadeMode = ShadeMode.Inherit;
        private YesNo state_normalize = YesNo.Inherit;

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                // Clearing this first limits unblocked to the single validation that leaves the
                // blocked state.
                unblocked = false;
                state_alphablock = this._AlphaBlock.Value;
                // The percentage becomes a clamped 0..1 factor: 50 gives 0.5, 150 gives 1 and -10
                // gives 0.
                state_alpha = this._AlphaValue.Value / 100;
                if (state_alpha < 0) state_alpha = 0;
                else if (state_alpha > 1) state_alpha = 1;
                state_alpha_relation = (VRelation)this._AlphaRelation.Value;

                state_emissive = new SlimDX.Color4(this._Emissive.Value);
                state_diffuse = new SlimDX.Color4(this._Diffuse.Value);
                state_ambient = new SlimDX.Color4(this._Ambient.Value);

                state_specular = new SlimDX.Color4(this._Specular.Value);
                state_specular_on = this._SpecularOn.Value;
                state_sharpness = this._Sharpness.Value;
                if (state_sharpness < 0) state_sharpness = 0;

                state_shadeMode = (ShadeMode)(byte)this._ShadeMode.Value;
                state_normalize = (YesNo)this._Normalize.Value;

                // The ABS node's alpha group is invalidated on every group A change, so its next
                // Validate recomputes the effective alpha from these fields.
                if (absNodes != null) absNodes.Invalidate(AbsGroup.Alpha);

                // The two branches cannot both fire in one call: the first needs blocking on with
                // alpha 0, the second needs alpha above 0 or blocking off. Entering and leaving
                // the blocked state each invalidate the reverse nodes.
                if (state_alphablock && (state_alpha == 0))
                {
                    blocking = true;
                    if (absNodes != null) absNodes.InvalidateRevNodes();
                }
                if (blocking)
                {
                    if ((state_alpha > 0) || !state_alphablock)
                    {
                        blocking = false;
                        unblocked = true;
                        if (absNodes != null) absNodes.InvalidateRevNodes();
                    }
                }
                // Makes GetImage repaint the icon with the new colors and alpha.
                iconValid = false;
            }

            return groups;
        }

        protected override Zalrafen.Kernel.Sys.AbsNodeBase CreateAbsNode()
        {
            return new ABS(this);
        }

        /// <summary>
        /// A per-node render object that keeps the effective alpha and relation computed from the
        /// owner's state, reports them through IAbsAlpha and IAbsBaseExt, and applies the owner's
        /// material around rendering.
        /// </summary>
        private class ABS : AbsNode, IAbsBaseExt, IAbsAlpha
        {
            private SetMaterial setMaterial;

            public ABS(SetMaterial setMaterial)
                : base(setMaterial)
            {
                this.setMaterial = setMaterial;
            }

            private VRelation relation;
            private float alphaValue;

            /// <summary>
            /// Starts at -1, so the first pass with a non-negative alpha counts as a change.
            /// </summary>
            private float prevAlpha = -1f;

            public override void Validate(VRenderer renderer, VDevice device)
            {
                if ((InvalidGroups & AbsGroup.InactiveAlpha) != 0)
                {

                    // With Relative, the node's own alpha scales the inherited one: 0.5 times an
                    // inherited 0.8 gives 0.4, while Absolute keeps 0.5.
                    float ua = setMaterial.state_alpha;
                    VRelation urel = setMaterial.state_alpha_relation;
                    if (urel == VRelation.Relative)
                    {
                        ua *= Alpha.AlphaValue;
                    }

                    // An inactive node passes the inherited alpha through as absolute, so its own
                    // alpha has no effect.
                    if (setMaterial.__inactive)
                    {
                        ua = Alpha.AlphaValue;
                        urel = VRelation.Absolute;
                    }

                    // AutoBlocked is read here, before alphaValue is updated, and again below,
                    // after the update. If the node was blocked and no longer is, the reverse
                    // nodes are invalidated.
                    bool invalRev = AutoBlocked ? true : false;

                    this.relation = urel;
                    this.alphaValue = ua;

                    if (invalRev && !AutoBlocked)
                        setMaterial.absNodes.InvalidateRevNodes();

                    // Dependents are invalidated only when the effective alpha changed or the
                    // owner just left blocking; in the latter case blocking is invalidated even if
                    // alpha stayed the same.
                    if ((prevAlpha != alphaValue) || (setMaterial.unblocked))
                    {
                        prevAlpha = alphaValue;

                        if (AutoBlocked)
                            InvalidateBlocking();
                        else
                            InvalidateAlpha();

                        if (setMaterial.unblocked)
                        {
                            InvalidateBlocking();
                        }

                    }

                }

                base.Validate(renderer, device);
            }

            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {

                // Relative scaling was already applied in Validate, so the combined alpha is
                // passed as Absolute; colors and sharpness come from the owner's snapshot.
                device.VRS.Material.Setup(this.alphaValue, VRelation.Absolute, setMaterial.state_emissive, setMaterial.state_diffuse, setMaterial.state_ambient, setMaterial.state_specular, setMaterial.state_sharpness);

                device.VRS.MaterialOptions.Setup(
                  setMaterial.state_shadeMode,
                  setMaterial.state_normalize,
                  YesNo.Inherit,
                  setMaterial.state_specular_on
                  );

                return true;
            }

            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {

                // Restores in the reverse order of Setup: options first, then the material.
                device.VRS.MaterialOptions.Restore();
                device.VRS.Material.Restore();
            }

            #region IAbsAlpha Members

            public VRelation Relation
            {
                get
                {
                    return relation;
                }
            }

            public float AlphaValue
            {
                get
                {
                    return alphaValue;
                }
            }

            #endregion

            #region IAbsBaseExt Members

            /// <summary>
            /// The node is blocked when blocking is on and the effective alpha is exactly 0. With
            /// Relative, this also happens when the inherited alpha is 0, even if the node's own
            /// alpha is not.
            /// </summary>
            public bool AutoBlocked
            {
                get
                {
                    return setMaterial.state_alphablock && (this.alphaValue == 0);
                }
            }

            #endregion

        }

        /// <summary>
        /// iconTemplate and iconSphere are static and shared by every SetMaterial instance.
        /// iconResult is this node's copy of the template and is repainted whenever iconValid is
        /// false.
        /// </summary>
        bool iconFailed = false;
        bool iconValid = false;
        System.Drawing.Image iconResult = null;
        static System.Drawing.Image iconTemplate;
        static System.Drawing.Image iconSphere = null;

        /// <summary>
        /// Returns null outside design mode or after a failed template lookup. Otherwise it loads
        /// the shared images lazily, copies the template once per node, and repaints the copy only
        /// after ValidateComponent2 marks it stale.
        /// </summary>
        public System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            if (iconFailed || !VRenderer.DesignMode)
                return null;

            if (iconTemplate == null)
            {
                iconValid = false;
                iconTemplate = classIconProvider.GetClassIcon(GetType());
                if (iconSphere == null)
                    iconSphere = Designer.Shared.UIStyle.IconManager.LookupImage("NodeIcons.Color.MaterialInner");
                if (iconTemplate == null)
                {
                    // A missing class icon turns the icon off for this node for good; the static
                    // template stays null, so other nodes try the lookup again.
                    iconFailed = true;
                    return null;
                }
            }

            if (iconResult == null)
            {
                iconResult = new System.Drawing.Bitmap(iconTemplate);
            }

            if (!iconValid)
            {
                using (var g = System.Drawing.Graphics.FromImage(iconResult))
                {

                    Bitmap alpha = Designer.Shared.UIStyle.IconManager.LookupImage("NodeIcons.Color.Alpha");

                    // SourceCopy replaces the icon's pixels, alpha included, with the alpha
                    // pattern, clearing the previous tint.
                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    g.DrawImage(alpha, 0, 0, iconResult.Width, iconResult.Height);

                    var ia = new System.Drawing.Imaging.ImageAttributes();
                    var d = state_diffuse;
                    var e = state_emissive;

                    // For each sphere pixel, red becomes red times diffuse red plus pixel alpha
                    // times emissive red, and likewise for green and blue; alpha is scaled by
                    // state_alpha. For example, an opaque white pixel with DarkGray diffuse and
                    // black emissive gives about 0.66 per channel.
                    var cMatrix = new System.Drawing.Imaging.ColorMatrix();
                    cMatrix.Matrix00 = d.Red; cMatrix.Matrix11 = d.Green; cMatrix.Matrix22 = d.Blue;
                    cMatrix.Matrix30 = e.Red; cMatrix.Matrix31 = e.Green; cMatrix.Matrix32 = e.Blue;
                    cMatrix.Matrix33 = (this.state_alpha);
                    ia.SetColorMatrix(cMatrix);
                    if (this.state_alpha < 1.0f)
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    // SourceOver blends the tinted sphere onto the pattern, so the pattern shows
                    // through wherever the sphere is translucent.
                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                    g.DrawImage(iconSphere, new Rectangle(0, 0, iconResult.Width, iconResult.Height), 0, 0, iconSphere.Width, iconSphere.Height, System.Drawing.GraphicsUnit.Pixel, ia);
                }

                iconValid = true;
            }

            return iconResult;
        }
    }

}
