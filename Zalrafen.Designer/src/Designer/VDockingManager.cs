/*
 * Swaps in a chain of Syncfusion docking subclasses so that docked tab strips switch to a tab when
 * a drag hovers over it. The manager's CreateDockHost builds a VDockHost, whose controller factory
 * builds a VDockHostController, whose tab-control factory builds a VDockTabControl. The last two
 * factories cast the manager with "as", so the chain relies on it being a VDockingManager. Only
 * VDockTabControl adds behaviour, by counting DragOver events per hovered tab.
 */
using System;
using Syncfusion.Windows.Forms.Tools;
using System.Windows.Forms;
using System.Drawing;
using Syncfusion.Windows.Forms;
namespace Zalrafen.Designer
{
    class VDockingManager : Syncfusion.Windows.Forms.Tools.DockingManager
    {
        public VDockingManager()
        {
        }

        public VDockingManager(System.ComponentModel.IContainer container) : base(container)
        {}
        protected override DockHost CreateDockHost(Control ctrl)
        {
            return new VDockHost(this, ctrl);
        }
    }

    class VDockHost : DockHost
    {
        public VDockHost(VDockingManager dmgr, Control ctrl) : base(dmgr,ctrl)
        {
        }
        protected override DockHostController CreateDockHostController(Syncfusion.Windows.Forms.Tools.DockingManager dmgr)
        {
            return new VDockHostController((dmgr as VDockingManager),this);
        }
    }

 class VDockHostController :DockHostController
    {

        public VDockHostController(VDockingManager dmgr,VDockHost host) : base(dmgr,host)
        {
        }

 protected override DockTabControl CreateDockTabControl()
        {
            return new VDockTabControl(this.DockingManager as VDockingManager,this);
        }
    }



 class VDockTabControl : DockTabControl
    {
        public VDockTabControl(VDockingManager dmgr, VDockHostController ctrl) : base(dmgr, ctrl)
        {
            AllowDrop = true;
        }
        /// <summary>
        /// Counts DragOver events since the hovered tab last changed; OnDragLeave resets it.
        /// </summary>
        int dragovercount = 0;
        /// <summary>
        /// 9999 is never a tab index or -1, so the first DragOver always counts as a tab change.
        /// </summary>
        int lastTab = 9999;
        protected override void OnDragLeave(EventArgs e)
        {
            dragovercount = 0;
            lastTab = 9999;
            base.OnDragLeave(e);
        }
        protected override void OnDragOver(DragEventArgs drgevent)
        {
            dragovercount++;
            Point p = new Point(drgevent.X, drgevent.Y);
            // DragEventArgs gives screen coordinates, while HitTestTabs needs client coordinates.
            p = PointToClient(p);
            int tab = HitTestTabs(p);
            if (tab != lastTab)
            {
                dragovercount = 0;
                lastTab = tab;
            }
            // -1 means no tab was hit. Example: hovering on tab 2, the first event resets the
            // count to 0, and the twelfth event brings it to 11 and selects the tab.
            if (dragovercount > 10 && tab != -1 && SelectedIndex != tab)
            {
                SelectedIndex = tab;
            }
            base.OnDragOver(drgevent);
        }
    }
}
