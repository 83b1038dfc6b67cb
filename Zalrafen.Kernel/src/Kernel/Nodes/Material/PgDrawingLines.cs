/*
 * Turns the node's editable line settings into the flag words and parameter block that
 * PgDrawingLinesBase writes to the device when drawing thick lines. Validate rebuilds flags and
 * flags2 from the culling bits, both UV channel modes and the width mode when group A is named. It
 * copies the group B numbers into para when group B is named, then calls the base Validate.
 * SetupInternal in the base class applies whatever these inherited fields hold, so a settings
 * change reaches the device only after Validate has run for its group.
 */
#region Using Directives

using System;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Nodes;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;

#endregion Using Directives

namespace Zalrafen.Kernel.Nodes.Material
{
    [MetaData]
    public class PgDrawingLines : PgDrawingLinesBase
    {
        #region Parameters

        public override System.Type IconClass
        {
            get
            {
                return typeof (MaterialV6.AliasRenderLines);
            }
        }

        /// <summary>
        /// The values are bit sets, not indexes. Validate tests bits 0, 1, 2 and 3 one by one and
        /// maps them to CullBack, CullFront, CullRim and NoCaps. The three low bits form the
        /// exclusive choice (group 7), and bit 3 is a separate toggle.
        /// </summary>
        [GroupName(7, "Show")]
        [Flags]
        private enum LineCullingEnum
        {
            /// <summary>
            /// ShowAll sets no bits, so Validate adds no cull flags and every part of the line is
            /// drawn.
            /// </summary>
            [GroupFlags(7, true, DisplayName = "Show All")]
            ShowAll = (0 << 0),
            /// <summary>
            /// Each Show choice sets the bits of the parts it hides: Show Rim sets bits 0 and 1,
            /// which Validate turns into CullBack and CullFront, so only the rim is left.
            /// </summary>
            [GroupFlags(7, true, DisplayName = "Show Rim")]
            ShowRim = (1<<0) | (1<<1),
            [GroupFlags(7, true, DisplayName = "Show Front")]
            ShowFrom = (1<<0) | (1<<2),
            [GroupFlags(7, true, DisplayName = "Show Back")]
            ShowBack = (1<<1) | (1<<2),
            /// <summary>
            /// Single-bit choices hide one part only: Show Front+Rim sets just bit 0, so Validate
            /// adds only CullBack.
            /// </summary>
            [GroupFlags(7, true, DisplayName = "Show Front+Rim")]
            ShowFrontAndRim = (1<<0),
            [GroupFlags(7, true, DisplayName = "Show Back+Rim")]
            ShowBackAndRim = (1<<1),
            [GroupFlags(7, true, DisplayName = "Show Front+Back")]
            ShowFrontAndBack = (1<<2),
            
            /// <summary>
            /// Group 8 is not the exclusive group, so this bit combines with any Show choice; for
            /// example ShowRim plus this bit is 11, which Validate turns into CullBack, CullFront
            /// and NoCaps.
            /// </summary>
            [GroupFlags(8, false, DisplayName = "Remove Flat Tesselation")]
            NoDiagonals = (1<<3),
        }
        /// <summary>
        /// Stored as a plain integer whose bits Validate tests one at a time, so any mix of the
        /// four bits is accepted, including mixes no menu entry names.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 11, Default = LineCullingEnum.ShowAll, PropertyType = typeof(LineCullingEnum), OldNames = "Culling")]
        protected VInt32 LineCulling;

        /// <summary>
        /// Group B values like this one are copied into para unchanged whenever group B is
        /// validated.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 12, Default = 0.01f, Step = 0.0001f)]
        protected VSingle Width;
        /// <summary>
        /// The default PerspectiveScaled (1) has no PlanarOptimization bit, so by default Validate
        /// adds PerspectiveLines but not PlanarLines.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 13, Default = WidthModeEnum.PerspectiveScaled, PropertyType = typeof(WidthModeEnum))]
        protected VInt32 WidthMode;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 14, Default = 0f, Step = 0.01f)]
        protected VSingle LengthAbs;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 15, Default = 1f, Step = 0.01f)]
        protected VSingle LengthRel;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 16, Default = 0f, Step = 0.01f, OldNames = "LengthFromHeight")]
        protected VSingle LengthFromWidth;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 17, Default = .5f, Step = 0.01f)]
        protected VSingle CapLength;

        /// <summary>
        /// Each channel's mode picks its flags2 bits in Validate: Original adds none, Relative only
        /// the Rel bit, Absolute only the Abs bit, and Stretched both bits plus the shared
        /// ThickLineFlags.Stretched.
        /// </summary>
        private enum UvModeEnum
        {
            Original = 0,
            Relative = 1,
            Absolute = 2,
            Stretched = 3,
        }

        /// <summary>
        /// Channel 0 maps to the PE bits of flags2; its default Stretched also turns on
        /// ThickLineFlags.Stretched.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 21, Default = UvModeEnum.Stretched, PropertyType = typeof(UvModeEnum))]
        protected VInt32 Uv0;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 22, Default = 1f, Step = 0.01f)]
        protected VSingle Uv0Scale;

        /// <summary>
        /// Channel 1 maps to the SE bits; its default Original adds nothing.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 23, Default = UvModeEnum.Original, PropertyType = typeof(UvModeEnum))]
        protected VInt32 Uv1;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 24, Default = 1f, Step = 0.01f)]
        protected VSingle Uv1Scale;

        #endregion Parameters

        #region Construction

        /// <summary>
        /// Creates a new Node.
        /// </summary>
        public PgDrawingLines(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        #endregion Construction

        #region Overrides

        /// <summary>
        /// Only the halves named in groups are rebuilt, and a call naming neither group leaves
        /// flags, flags2 and para as they were and only calls the base.
        /// </summary>
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                // Rebuilding from Enable and zero means bits from an earlier setting never linger,
                // since everything below only ORs bits in.
                flags = ThickLineFlags.Enable;
                flags2 = 0;

                switch ((UvModeEnum)Uv0.Value)
                {
                    case UvModeEnum.Relative:
                        flags2 |= ThickLineFlags2.PERel;
                        break;
                    case UvModeEnum.Absolute:
                        flags2 |= ThickLineFlags2.PEAbs;
                        break;
                    // Either channel being Stretched is enough to set ThickLineFlags.Stretched;
                    // the other channel's case never clears it.
                    case UvModeEnum.Stretched:
                        flags2 |= ThickLineFlags2.PEAbs | ThickLineFlags2.PERel;
                        flags |= ThickLineFlags.Stretched;
                        break;
                }

                switch ((UvModeEnum)Uv1.Value)
                {
                    case UvModeEnum.Relative:
                        flags2 |= ThickLineFlags2.SERel;
                        break;
                    case UvModeEnum.Absolute:
                        flags2 |= ThickLineFlags2.SEAbs;
                        break;
                    case UvModeEnum.Stretched:
                        flags2 |= ThickLineFlags2.SEAbs | ThickLineFlags2.SERel;
                        flags |= ThickLineFlags.Stretched;
                        break;
                }

                WidthModeEnum wm = (WidthModeEnum)WidthMode.Value;
                // Only the low two bits pick the perspective mode, and a value of 3 matches no
                // case and adds no perspective flag. For 0x11 (PerspectiveScaled with
                // PlanarOptimization), 0x11 & 0x3 is 1, which gives PerspectiveLines, and the
                // check below adds PlanarLines.
                switch (wm & WidthModeEnum.PerspectiveMask)
                {
                    case WidthModeEnum.PerspectiveUnscaled: flags2 |= ThickLineFlags2.UnscaledPerspectiveLines; break;
                    case WidthModeEnum.PerspectiveScaled: flags2 |= ThickLineFlags2.PerspectiveLines; break;
                    case WidthModeEnum.UnPerspective: flags2 |= ThickLineFlags2.UnperspectiveLines; break;
                }

                if ((wm).HasFlag(WidthModeEnum.PlanarOptimization))
                    flags |= ThickLineFlags.PlanarLines;

                // For ShowFront (5), bits 0 and 2 are set, giving CullBack and CullRim.
                int lc = LineCulling.Value;
                if ((lc & 1) != 0) flags |= ThickLineFlags.CullBack;
                if ((lc & 2) != 0) flags |= ThickLineFlags.CullFront;
                if ((lc & 4) != 0) flags |= ThickLineFlags.CullRim;
                if ((lc & 8) != 0) flags |= ThickLineFlags.NoCaps;
            }

            if ((groups & BGroup.B) != 0)
            {
                para.Width = Width.Value;
                para.LengthAbs = LengthAbs.Value;
                para.LengthRel = LengthRel.Value;
                para.LengthFromWidth = LengthFromWidth.Value;
                para.CapLength = CapLength.Value;
                para.Uv0Scale = Uv0Scale.Value;
                para.Uv1Scale = Uv1Scale.Value;
            }

            // The base Validate runs last, once this node's fields are current, and gets the same
            // groups by reference.
            base.Validate(renderer, device, ref groups);
        }

        #endregion Overrides

        #region Rendering

        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return ""; } }

        #endregion Rendering
    }

}
