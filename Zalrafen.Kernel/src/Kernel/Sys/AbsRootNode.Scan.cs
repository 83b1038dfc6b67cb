using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Layers;

namespace Zalrafen.Kernel.Sys
{
    public partial class AbsRootNode
    {
        /// <summary>
        /// The recursive part of the compositing scan (ScanIPP): walks the dependent nodes below
        /// absNode in order. A layer whose rank the scan's pass takes gets its render state and
        /// then its effects and blending (BaseLayer.CreateIPP) onto the chain; blocked nodes and
        /// their subtrees are skipped.
        /// </summary>
        private void ScanIPPRV2(ref ScanIppContext ctx, AbsNodeBase absNode, LayoutEngine parentLayout, int depth, bool onscreen, int rankMask)
        {
            if (absNode == null || absNode.BlockFlags != 0) return;

            LayoutEngine layout = parentLayout;
            BaseLayer layer = absNode.Linkable as BaseLayer;
            if (layer != null)
            {
                int mask = layer.Rank == LayerRank.Foreground ? 2 : layer.Rank == LayerRank.GabageMatte ? 4 : 1;
                if (ctx.CheckRank(mask))
                {
                    layout = new LayoutEngine();
                    layer.DoLayout(layout);
                    ScanIppResult r = CreateIPPRenderStateForLayer(ctx.IppBuilder, absNode, ctx.Context, layout, RenderRequirements.None, ctx.EffectiveRank, ReplayFilter.None);
                    if (r.state != null)
                        layer.CreateIPP(ctx.IppBuilder, layout, r.state, null, !onscreen, null);
                }
            }

            AbsNodeList children = absNode.DepBlocking;
            for (int i = 0; i < children.Count; i++)
                ScanIPPRV2(ref ctx, children.Nodes[i], layout, depth + 1, onscreen, rankMask);
        }
    }
}
