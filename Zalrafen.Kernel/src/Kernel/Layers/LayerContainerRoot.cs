/*
 * Acts as the root container of a layer tree: it accepts no input groups, cannot be selected, and
 * has no forced tree selection. Its nested absolute node hands viewport queries to its Viewport
 * member. During rendering, that node wraps the subtree between Setup and Restore with an optional
 * recording handle's Begin and End calls. Scans that dive out are passed on to the parent. The
 * layout engine callbacks report no effect and do nothing.
 */
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;

namespace Zalrafen.Kernel.Layers {
    [MetaData]
    public sealed class LayerContainerRoot : VSingleLinkable, IVContainerRoot, IDoNotCount, ILayoutEngine
	{
		private class ABS : AbsNode, IAbsLayer
		{
        
            public ABS(LayerContainerRoot root) : base(root) {}

            protected override void Validate2(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, bool manualBlocked) {
                // Runs before base validation so that base validation already sees the viewport
                // marked invalid whenever the InactiveViewport group is flagged.
                if ((this.InvalidGroups & AbsGroup.InactiveViewport) != 0) {
                    InvalidateViewport();
                }

                base.Validate2(renderer, device, manualBlocked);
            }

            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context) {
                bool descent = base.Setup(renderer, device, context);

                // Begin here pairs with End in Restore; when no handle is set, both steps are
                // skipped.
                if (this.IPPRecordingHandle != null)
                    this.IPPRecordingHandle.Begin();

                return descent;
            }

            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context) {
                if (this.IPPRecordingHandle != null)
                    this.IPPRecordingHandle.End();

                base.Restore(renderer, device, context);
            }

			public Viewport RootViewport => Viewport.RootViewport;
			public Viewport ViewportD3D => Viewport.ViewportD3D;
			public Viewport GetViewport(VDevice device,bool inClusterSpace=false) => Viewport.GetViewport(device, inClusterSpace);
			public void ApplyViewport(VDevice device) => Viewport.ApplyViewport(device);
			public bool Cleared { get => Viewport.Cleared; set => Viewport.Cleared=value; }
            public LayoutEngine Layoutengine => Viewport.Layoutengine;
            public RecordingHandleWrapper IPPRecordingHandle { get; set; }
        }

        protected override BGroup InputGroups => BGroup.None;

		IVComponent[] IVContainerRoot.ForcedTreeSelection => null;

		bool IVContainerRoot.CanSelect => false;

		public override string GetToolTip() => "*** LayerContainerRoot ***";

		internal override void ScanBack(ScanBackHandler scanBack, ScanBackMode mode, object stateObject) {
			base.ScanBack(scanBack, mode, stateObject);
			// The scan continues upward only when DiveOut is set and a parent exists; the parent
			// is cast to VLinkable.
			if ((mode & ScanBackMode.DiveOut) != 0 && Parent != null) ((VLinkable)Parent).ScanBack(scanBack, mode, stateObject);
		}

		internal LayerContainerRoot(VSite site) : base(site, "__layerroot__", "Root") {
		}

		protected override AbsNodeBase CreateAbsNode() {
			return new ABS(this);
		}

        public PgIppEffect.EffectFlag LayoutCallback(LayoutEngine layout)
        {
            // Returns None, so a layout pass requests no effect from this root.
            return PgIppEffect.EffectFlag.None;
        }

        public void NotifyLayout(LayoutEngine layout)
        {
            
        }
    }
}
