/*
 * Shared base for line-drawing nodes: it holds the flag words and parameter block that a derived
 * Validate fills, and applies them around drawing. SetupInternal saves the device's current
 * thick-line values, point-sprite flags and shadow-caster setting, pushes solid fill and no
 * culling, then writes this node's values. RestoreInternal writes the saved values back and pops
 * both render options. The saved values live in instance fields, so on the same node each
 * SetupInternal must be followed by RestoreInternal before the next SetupInternal.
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
    public abstract class PgDrawingLinesBase : PgDrawingBase
    {
        #region Parameters

        /// <summary>
        /// Filled by the derived class's Validate; here they are only read, in SetupInternal.
        /// </summary>
        protected ThickLineFlags flags;
        protected ThickLineFlags2 flags2;
        protected ThickLinePara para;

        [Flags]
        protected enum WidthModeEnum
        {
            /// <summary>
            /// Covers the low two bits that hold the exclusive perspective choice; Validate uses it
            /// to strip PlanarOptimization before matching.
            /// </summary>
            [System.ComponentModel.Browsable(false)]
            PerspectiveMask = 0x3,
            [GroupFlags(0x3, true, DisplayName = "Perspective Unscaled")]
            PerspectiveUnscaled = 0,
            [GroupFlags(0x3, true, DisplayName = "Perspective Scaled")]
            PerspectiveScaled = 1,
            [GroupFlags(0x3, true, DisplayName = "Unperspective")]
            UnPerspective = 2,

            /// <summary>
            /// Bit 4 lies outside PerspectiveMask, so it combines with any perspective choice.
            /// </summary>
            [GroupFlags(0x10, false, DisplayName = "Planar Optimization")]
            PlanarOptimization = 1 << 4,
        }

        #endregion Parameters

        #region Construction

        /// <summary>
        /// Creates a new Node.
        /// </summary>
        public PgDrawingLinesBase(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        #endregion Construction

        #region Rendering

        private ThickLinePara oldPara;
        private ThickLineFlags oldFlags;
        private ThickLineFlags2 oldFlags2;
        private PointSpriteFlags oldSprite;
        private bool oldSimple;

        protected override void SetupInternal(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
        {
            device.VRS.RenderOptions.Setup(FillMode.Solid);
            // Two options are pushed here, which is why RestoreInternal calls Restore twice.
            device.VRS.RenderOptions.Setup(CullMode.None);

            device.GfxState.GetThickLinePara(ref oldPara);
            oldFlags = device.GfxState.ThickLineFlags;
            oldFlags2 = device.GfxState.ThickLineFlags2;
            oldSprite = device.GfxState.PointSpriteFlags;
            oldSimple = device.GfxState.SimpleShadowCasterShader;

            device.GfxState.SetThickLinePara(ref para);
            device.GfxState.ThickLineFlags = flags;
            device.GfxState.ThickLineFlags2 = flags2;
            // Point-sprite flags are cleared while lines draw; the value saved above is put back
            // in RestoreInternal.
            device.GfxState.PointSpriteFlags = 0;

            device.GfxState.SimpleShadowCasterShader = false;
        }

        protected override void RestoreInternal(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
        {
            device.GfxState.SetThickLinePara(ref oldPara);
            device.GfxState.ThickLineFlags = oldFlags;
            device.GfxState.ThickLineFlags2 = oldFlags2;
            device.GfxState.PointSpriteFlags = oldSprite;

            device.GfxState.SimpleShadowCasterShader = oldSimple;

            device.VRS.RenderOptions.Restore();
            // This second pop matches the CullMode push, and leaving out either call would leave a
            // render option on the stack.
            device.VRS.RenderOptions.Restore();
        }

        #endregion Rendering
    }
}
