/*
 * Configures a thick-line drawing node that draws a path as an anti-aliased spline. Validate turns
 * the editable width, width mode and two UV mode/scale pairs into the inherited flags, flags2 and
 * para values. It rebuilds the flags only when group A is marked and the numeric parameters only
 * when group B is marked, then passes the groups on to base.Validate.
 */
using System;

using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Nodes;

using static Zalrafen.Kernel.CModel.BGroup;

namespace Zalrafen.Kernel.Nodes.Material
{
    #region Path
    [MetaData]
    public class PgDrawingPath : PgDrawingLinesBase
    {
        public override Type IconClass { get { return typeof(MaterialV6.AliasRenderPath); } }

        private enum UvModeEnum
        {
            Original = 0, Relative = 1,
        }

        /// <summary>
        /// Belongs to group B, so editing it only refreshes the numeric para values, not the flags.
        /// </summary>
        [OrdinaryProperty(BGroup = B, Sort = 12, Default = 0.01f, Step = 0.0001f)]
        protected VSingle Width;

        /// <summary>
        /// A group A value that packs a perspective mode, read through PerspectiveMask, with an
        /// optional PlanarOptimization bit.
        /// </summary>
        [OrdinaryProperty(BGroup = A, Sort = 13, Default = WidthModeEnum.PerspectiveScaled, PropertyType = typeof(WidthModeEnum))]
        protected VInt32 WidthMode;

        [OrdinaryProperty(BGroup = A, Sort = 21, Default = UvModeEnum.Relative, PropertyType = typeof(UvModeEnum))]
        protected VInt32 Uv0;

        [OrdinaryProperty(BGroup = B, Sort = 22, Default = 1f, Step = 0.01f)]
        protected VSingle Uv0Scale;

        [OrdinaryProperty(BGroup = A, Sort = 23, Default = UvModeEnum.Original, PropertyType = typeof(UvModeEnum))]
        protected VInt32 Uv1;

        [OrdinaryProperty(BGroup = B, Sort = 24, Default = 1f, Step = 0.01f)]
        protected VSingle Uv1Scale;

        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return ""; } }

        public PgDrawingPath(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }

        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            // Both flag words start again from fixed values here, so no bit from an earlier
            // setting survives a change.
            if ((groups & BGroup.A) != 0)
            {
                // flags
                flags = ThickLineFlags.AntiAlias | ThickLineFlags.IsSpline;
                flags2 = 0;

                WidthModeEnum mode = (WidthModeEnum)WidthMode.Value;
                UvModeEnum uv0 = (UvModeEnum)Uv0.Value;
                UvModeEnum uv1 = (UvModeEnum)Uv1.Value;

                // A Relative UV mode sets the matching UVAbs bit; the defaults Uv0 = Relative and
                // Uv1 = Original leave UVAbs0 set and UVAbs1 clear.
                if (uv0 == UvModeEnum.Relative)
                    flags2 |= ThickLineFlags2.UVAbs0;
                else
                    flags2 &= ~ThickLineFlags2.UVAbs0;

                if (uv1 == UvModeEnum.Relative)
                    flags2 |= ThickLineFlags2.UVAbs1;
                else
                    flags2 &= ~ThickLineFlags2.UVAbs1;

                // Perspective
                switch (mode & WidthModeEnum.PerspectiveMask)
                {
                // Only the perspective bits of the mode pick a case; PerspectiveScaled leaves the
                // perspective bits of flags2 clear, and a value matching no case leaves them as
                // reset above.
                case WidthModeEnum.PerspectiveUnscaled:
                    flags2 |= ThickLineFlags2.PerspectiveUnscaled;
                    break;
                case WidthModeEnum.PerspectiveScaled:
                    flags2 &= ~ThickLineFlags2.PerspectiveMask;
                    break;
                case WidthModeEnum.UnPerspective:
                    flags2 |= ThickLineFlags2.UnPerspective;
                    break;
                }

                // PlanarOptimization
                if (mode.HasFlag(WidthModeEnum.PlanarOptimization))
                    flags |= ThickLineFlags.SkipAABBValidation;
            }

            if ((groups & BGroup.B) != 0)
            {
                // Only Width and the two UV scales come from properties; the length and cap fields
                // are fixed, with LengthRel at 1 and the others at 0.
                para.Width = Width.Value;
                para.LengthAbs = 0;
                para.LengthRel = 1;
                para.LengthFromWidth = 0;
                para.CapLength = 0;

                para.Uv0Scale = Uv0Scale.Value;
                para.Uv1Scale = Uv1Scale.Value;
            }

            // Called last so the base sees the flags and para values set above, together with the
            // groups.
            base.Validate(renderer, device, ref groups);
        }
    }
    #endregion
}
