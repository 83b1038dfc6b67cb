/*
 * Each EventNode is one property-editor row for one or more VEvent objects selected together. It
 * lays out and paints the exposure marker, favored stripe, monitor highlight, label and icon, then
 * moves the shared drawing position down for the next row. Mouse handling is split: OnMouseDown
 * records which area was hit, and OnMouseUp acts only if the release lands on the same node and
 * area. That action is expose, externalize or undo, chosen by button, click count and Ctrl. The
 * file also holds the ExposedState enum, a type-editor contract, a popup host that detaches its
 * children before hiding, and a minimal type-descriptor context.
 */
namespace Zalrafen.Designer
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.Design;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Drawing.Design;
    using System.Windows.Forms;
    using System.Windows.Forms.Design;

    using Zalrafen.Designer;
    using Zalrafen.Kernel;
    using Zalrafen.Kernel.CModel;
    using Zalrafen.Kernel.Remoting;
    using Zalrafen.License;

    using Syncfusion.Windows.Forms.Tools;
    using Syncfusion.Windows.Forms;

    using Res = Zalrafen.Designer.Properties.Resources;
    using Zalrafen.Kernel.IO;
    using Zalrafen.Designer.Shared;

    // =================================================================

    partial class PropertyEditor : 
        PanControl, 
        IServiceProvider, 
        IWindowsFormsEditorService
    {
        partial class EventNode : PropertyEditor.TreeNode, IContextSender
        {
            /// <summary>
            /// Takes the highest monitor counter over all events and repaints only when that
            /// maximum changed. For example, counters 2 and 5 give 5; if the previous value was
            /// also 5, nothing is invalidated.
            /// </summary>
            public void UpdateMonitorValue()
            {
                // store last value
                int lastMC = monitorCount;

                monitorCount = 0;
                for (int i = 0; i < events.Length; i++)
                    monitorCount = Math.Max(monitorCount, VDesigner.ZalrafenDesigner.GetMonitorCounter(events[i]));

                if (monitorCount != lastMC)
                    propertyEditor.Invalidate();
            }

            /// <summary>
            /// With justTest set, only reports whether an undo is possible and changes nothing.
            /// Only events[0] is inspected, even when several are selected. Exposure is checked
            /// before externalization, so an event with both set is only unexposed. A null or empty
            /// array gives false.
            /// </summary>
            public override bool UnExpose_or_UnExternalize(bool justTest)
            {
                if (events != null && events.Length > 0)
                {
                    if (events[0].Exposing != null)
                    {
                        if (!justTest) events[0].Unexpose(true);
                        return true;
                    }
                    else if (events[0].External != null)
                    {
                        if (!justTest) events[0].UnmakeExtern();
                        return true;
                    }
                }

                return false;
            }


            public override bool IsExposed
            {
                get
                {
                    // External proxy rows never report as exposed, which sends OnMouseUp's double
                    // click to Extern instead of Expose.
                    if (isExtProxy) return false;

                    if (events != null && events.Length > 0)
                        return events[0].IsExposed;

                    return false;
                }
            }


            static EventNode()
            {
                // Loaded once for all nodes; Paint skips the icon when this is null.
                eventIcon = IconDT.GetIconFor(typeof(VEvent));
            }
            /// <summary>
            /// Acts only on a single, non-external event of a non-proxy row. When allowed, the
            /// OnShowContext callback may take over with "expose_to_interface"; if it returns true,
            /// the pending click is cleared and nothing is exposed here. Otherwise the event is
            /// exposed without an interface member. The editor repaints even after a logged error.
            /// </summary>
            public override void Expose(bool exposeDialog, bool allowInterfacePopup)
            {
                if (isExtProxy)
                {
                    return;
                }

                try
                {
                    if (events.Length != 1)
                        return;

                    foreach (VEvent e in events)
                        if (e.IsExternal)
                            return;

                    // Ask for Proxy event instead
                    if (allowInterfacePopup)
                        if (propertyEditor.OnShowContext?.Invoke(propertyEditor, this, new IMember[] { events[0] }, "expose_to_interface") == true)
                        {
                            ShowingContext();
                            return;
                        }

                    foreach (VEvent e in events)
                    {
                        e.Expose((IInterfaceMember)null);
                    }

                    if (exposeDialog && events.Length == 1)
                    {
                        if (exposeForm == null) exposeForm = new ExposeForm();
                        // The dialog edits the exposure created just above; Abort removes it
                        // again, while other results keep it.
                        DialogResult r = exposeForm.ShowExposeDialog((IMethodEventAttributes)events[0].Exposing);
                        switch (r)
                        {
                            case DialogResult.OK:
                                // Do nothing
                                break;

                            case DialogResult.Abort: // Unexpose

                                events[0].Unexpose(true);
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    VLog.Error("PE", "Error exposing Event", ex);
                }

                propertyEditor.Invalidate();
            }

            /// <summary>
            /// Needs one non-external event that is both IMethodEventAttributes and
            /// IInterfaceMember. The event is turned into an interface if it is not one yet, and
            /// only then is redirection considered. Under a VModuleMainContainer, a VExposedEvent
            /// is swapped for its connected port proxy, and any other event gets no dialog. Abort
            /// removes the interface and tells all editors to refresh.
            /// </summary>
            public override void EditInterface()
            {
                if (isExtProxy)
                {
                    return;
                }

                try
                {
                    foreach (VEvent e in events)
                        if (e.IsExternal)
                            return;

                    if (events.Length == 1 
                        && events[0] is IMethodEventAttributes  
                        && events[0] is IInterfaceMember)
                    {
                        IMethodEventAttributes pe = (IMethodEventAttributes)events[0];
                        IInterfaceMember ii = (IInterfaceMember)events[0];

                        if (ii.InterfaceMemberStatus == VInterfaceMemberStatus.None)
                        {
                            ii.MakeInterface();
                        }

                        // Ask for Proxy event instead
                        if (ii.Owner is VModuleMainContainer)
                        {
                            if (ii is VExposedEvent)
                            {
                                pe = ((VExposedEvent)ii).ConnectedPortProxy;
                                ii = ((VExposedEvent)ii).ConnectedPortProxy;
                            }
                            else
                            {
                                pe = null;
                                ii = null;
                            }
                        }

                        // After redirection ii may be null, or a proxy whose status is still None;
                        // the dialog opens only for a real interface member.
                        if (ii != null
                            && ii.InterfaceMemberStatus != VInterfaceMemberStatus.None)
                        {
                            if (exposeForm == null) exposeForm = new ExposeForm();
                            DialogResult r = exposeForm.ShowExposeDialog(pe);
                            switch (r)
                            {
                                case DialogResult.OK:
                                    // Do nothing
                                    break;

                                case DialogResult.Abort: // Unexpose

                                    ii.UnmakeInterface();
                                    VDesigner.NotifyEditors(this, EditorServiceType.Refresh, null);
                                    break;
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    VLog.Error("PE", "Error edit interface Event", ex);
                }

                propertyEditor.Invalidate();
            }

            /// <summary>
            /// Works only on exactly one event of a non-proxy row, and the didit flag remembers
            /// whether this call made it external. Cancel reverts only an externalization made by
            /// this call, while Abort removes it whether new or old. Unlike Expose, this method
            /// does not repaint the editor.
            /// </summary>
            public override void Extern(bool externDialog)
            {
                if (isExtProxy)
                {
                    return;
                }

                try
                {
                    if (events != null && events.Length == 1)
                    {
                        bool didit = false;
                        if (!events[0].IsExternal)
                        {
                            events[0].MakeExtern();
                            didit = true;
                        }

                        if (externDialog)
                        {
                            DialogResult res = ExternalForm.ShowDialog(Zalrafen.Designer.Global.Mainform, events[0].External);
                            switch (res)
                            {
                                case DialogResult.OK:
                                    // Do nothing
                                    break;

                                case DialogResult.Cancel:

                                    if (didit) events[0].UnmakeExtern();
                                    break;

                                case DialogResult.Abort: // Unexpose

                                    events[0].UnmakeExtern();
                                    break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    VLog.Error("PE", "externalize event failed", ex);
                }
            }
            public override void OnDragDrop(DragEventArgs e, bool doDrop)
            {
            }

            /// <summary>
            /// For an external proxy row, the label shows the external object's name instead of the
            /// event's.
            /// </summary>
            public EventNode(PropertyEditor propertyEditor, PropertyEditor.TreeNode parent, VEvent[] events, bool isExtProxy)
                : this(propertyEditor, parent, events)
            {
                this.isExtProxy = isExtProxy;

                if (isExtProxy && events[0].External != null)
                {
                    displayName = events[0].External.Name;
                }
            }

            /// <summary>
            /// events must hold at least one element, since its name is read here; rows start
            /// expanded.
            /// </summary>
            public EventNode(PropertyEditor propertyEditor, PropertyEditor.TreeNode parent, VEvent[] events)
                : base(propertyEditor, parent)
            {
                this.events = events;
                this.collapsed = false;

                displayName = events[0].Name;
            }

            /// <summary>
            /// For the exposure marker, the hint depends on the single event's state, checked in
            /// the order exposed, external, proxy, plain; several selected events give no hint. For
            /// other tags it returns the first event's description, plus a scene note when the
            /// owner has no parent.
            /// </summary>
            public override string GetHint(string tag)
            {
                if (tag == TagExposed)
                {
                    if (events != null && events.Length == 1)
                    {
                        if (events[0].Exposing != null)
                        {
                            return events[0].Exposing.ToString() + "\n" + "Right Click to un-expose";
                        }
                        else if (events[0].External != null)
                        {
                            return events[0].External.ToString() + "\n" + "Right Click to un-externalize";
                        }
                        else if (isExtProxy)
                        {
                            return null;
                        }
                        else
                        {
                            return "Click to Expose Event to higher Container Level or\nCtrl-Click to Externalize it for external Control\nDouble Click to edit options";
                        }
                    }
                    
                    return null;
                }
                else
                {
                    if (events[0].Owner.Parent == null)
                        return events[0].Description + "\n" + "Exposed event of the scene, double click to create an interface on the current port";
                    else
                        return events[0].Description;
                }


            }

            public override void Dump(string indent)
            {

            }

            public override string GetHintTag(out string customDescription)
            {
                return events[0].GetDynamicHintTag(out customDescription);
            }

            /// <summary>
            /// Hit-tests against rectangles stored by the last Paint, so results follow the latest
            /// layout. The marker only counts for events whose owner has a parent. The label's
            /// first 6 pixels are the favored strip: x = rLabel.X + 3 gives TagFavored, rLabel.X +
            /// 10 gives TagLabel. The label's last pixel also lies in rWidth, and the label wins
            /// because it is tested first.
            /// </summary>
            public override string GetTag(int x, int y)
            {
                if (events[0].Owner.Parent != null && rPB.Contains(x, y))
                    return TagExposed;
                if (rLabel.Contains(x, y))
                {
                    if (x - rLabel.X < 6) return TagFavored;
                    return TagLabel;
                }
                if (rWidth.Contains(x, y)) return TagWidth;
                if (rWidth2.Contains(x, y)) return TagWidth2;
                return null;
            }

            /// <summary>
            /// Ignores the height argument and always uses 18 pixels. Rectangles are node-local;
            /// the caller's transform positions them. With justMeasure only the layout and max
            /// change. A plain row advances 20 pixels (18 + 2). An interface member shifts 1 pixel
            /// first and 21 at the end, 22 in all, making room for its double frame.
            /// </summary>
            public override void Paint(int height, PaintEventArgs e, ref Point pos, ref int max, bool justMeasure)
            {
                height = 18;

                int yo = 0;
                VInterfaceMemberStatus status = (events[0] is IInterfaceMember ? ((IInterfaceMember)events[0]).InterfaceMemberStatus : VInterfaceMemberStatus.None);

                if (status != VInterfaceMemberStatus.None)
                {
                    e.Graphics.TranslateTransform(0, 1);
                    pos.Y += 1;
                    yo = 1;
                }

                rPB = new Rectangle(0, 0, EXPOSED_WIDTH, height);
                rLabel = new Rectangle(rPB.Right, 0, propertyEditor.labelWidth, height);
                rEdit = new Rectangle(rLabel.Right, 0, propertyEditor.editWidth, height);
                // The 16x16 icon sits 8 pixels into the edit column, vertically centred: top = 0 +
                // 9 - 7 = 2.
                rButton = new Rectangle(rEdit.Left + 8, rEdit.Top + rEdit.Height / 2 - 7, 16, 16);

                // Splitter grab zones are 3 pixels wide, starting one pixel left of the label/edit
                // border and of the edit column's right edge.
                rWidth = new Rectangle(rEdit.Left - 1, rEdit.Top, 3, rEdit.Height);
                rWidth2 = new Rectangle(rEdit.Right - 1, rEdit.Top, 3, rEdit.Height);

                // absRect is the row's bounds in editor coordinates; max keeps the widest row seen
                // during the pass.
                absRect = new Rectangle(0, 0, rEdit.Right, height);
                absRect.Offset(pos);
                if (absRect.Right > max) max = absRect.Right;

                Boolean isLine = (propertyEditor.hotNode == this);
                Pen p = propertyEditor.GetForePen(isLine, false);
                Brush b = propertyEditor.GetForeBrush(isLine, false);
                propertyEditor.GetSelBrushTr(false);
                

                if (!justMeasure)
                {
                    Graphics g = e.Graphics;

                    if (Exposable)
                    {
                        if (!propertyEditor.favoredOnly)
                        {
                            g.DrawLine(p, rLabel.Left + 5, rLabel.Top, rLabel.Left + 5, rLabel.Bottom - 0);
                            if (events[0].Favored)
                            {
                                g.FillRectangle(b, rLabel.Left + 2, rLabel.Top + 2, 2, rLabel.Height - 3);
                            }
                        }
                    }

                    // Priority is interface exposure, then plain exposure, then external.
                    ExposedState state =
                         events[0] != null
                        ? events[0].IsExposedInterface
                            ? ExposedState.ExposedInterface
                            : events[0].IsExposed
                                ? ExposedState.Exposed
                                : events[0].IsExternal
                                    ? ExposedState.Extern
                                    : ExposedState.None
                        : ExposedState.None;

                    if (Exposable)
                        PaintExposed(g, rPB, state, isLine && TagExposed == propertyEditor.hotTag);

                    // The red overlay's alpha grows with monitorCount times MONITOR_ALPHA_FACTOR
                    // and appears only while monitoring is switched on.
                    if (monitorCount > 0 && VDesigner.PropertyEditor != null && VDesigner.PropertyEditor.GetMonitor())
                    {
                        using (Brush br = new SolidBrush(Color.FromArgb(monitorCount * MONITOR_ALPHA_FACTOR, Color.Red)))
                        {
                            g.FillRectangle(br, rLabel);
                        }
                    }

                    {
                        // Text starts 4 pixels in so it clears the favored stripe at rLabel.Left +
                        // 2.
                        Rectangle r = rLabel;
                        r.Width -= 4;
                        r.X += 4;
                        g.DrawString(displayName, propertyEditor.Font, b, r, methodLabelFormat);
                    }
                    g.DrawRectangle(p, rLabel);
                    if (status != VInterfaceMemberStatus.None)
                    {
                        Rectangle r = rLabel;
                        r.Inflate(1, 1);
                        g.DrawRectangle(p, r);
                    }

                    if (eventIcon != null)
                    {
                        g.DrawImage(eventIcon, rButton);
                    }


                    // Proxy interface rows get a half-transparent background wash over the whole
                    // row, from one pixel above to three below, which mutes them.
                    if (status == VInterfaceMemberStatus.Proxy)
                        g.FillRectangle(new SolidBrush(Color.FromArgb(128, propertyEditor.BackColor)), 
                        0, -1, absRect.Width, height + 3);
                }

                int yoo = height + 2 + yo;

                e.Graphics.TranslateTransform(0, yoo);
                pos.Y += yoo;
            }

            /// <summary>
            /// A press with either button on the marker only stores the click count and node; the
            /// action waits for OnMouseUp. A splitter press stores the start point and current
            /// width for OnMouseMove. Double clicks on the favored strip or label act right away. A
            /// right press on the label opens the member menu except on proxy rows. Returns true
            /// only for the marker and splitter cases.
            /// </summary>
            public override bool OnMouseDown(MouseEventArgs e)
            {
                String tag = propertyEditor.hotTag;

                if (e.Button == MouseButtons.Left)
                {
                    if (tag == TagExposed)
                    {
                        mayExpose = e.Clicks;
                        mayExposeNode = propertyEditor.hotNode;
                        return true;
                    }
                    else if (tag == TagWidth)
                    {
                        dragWidth = true;
                        dragWidth2 = false;
                        dragWidthStartPos = new Point(e.X, e.Y);
                        dragWidthStart = propertyEditor.labelWidth;
                        Cursor.Current = Cursors.VSplit;
                        return true;
                    }
                    else if (tag == TagWidth2)
                    {
                        dragWidth = true;
                        dragWidth2 = true;
                        dragWidthStartPos = new Point(e.X, e.Y);
                        dragWidthStart = propertyEditor.editWidth;
                        Cursor.Current = Cursors.VSplit;
                        return true;
                    }
                    else if (tag == TagFavored && e.Clicks == 2 && e.Button == MouseButtons.Left)
                    {
                        if (events != null && events.Length > 0 && events[0] != null)
                        {
                            // All selected events take the inverse of the first one's flag: if the
                            // first is favored and the second is not, both end up unfavored.
                            bool nfav = !events[0].Favored;
                            foreach (VEvent ev in events)
                            {
                                ev.Favored = nfav;
                            }
                            propertyEditor.Invalidate();
                        }
                    }
                    else if (tag == TagLabel && e.Clicks == 2 && e.Button == MouseButtons.Left)
                    {
                        if (events.Length > 0 && events[0] is IInterfaceMember)
                        {
                            EditInterface();

                            // Reassigning the current selection makes the editor rebuild its rows
                            // after the interface edit.
                            propertyEditor.SelectedObjects = propertyEditor.selectedObjects;
                        }
                    }
                }
                else if (e.Button == MouseButtons.Right)
                {
                    if (tag == TagExposed)
                    {
                        mayExpose = e.Clicks;
                        mayExposeNode = propertyEditor.hotNode;
                        return true;
                    }
                    else if (tag == TagLabel && !isExtProxy)
                    {
                        propertyEditor.StartMemberContextMenu(this, GetMembers());
                    }
                }

                return false;
            }

            /// <summary>
            /// Returns a new array, so callers cannot replace entries in the node's own events
            /// array.
            /// </summary>
            public override IMember[] GetMembers()
            {
                IMember[] ms = new IMember[this.events.Length];
                for (int i = 0; i < events.Length; i++)
                    ms[i] = this.events[i];

                return ms;
            }


            #region IContextSender Members

            /// <summary>
            /// Clearing the pending click makes the following mouse-up do nothing once a context
            /// popup has taken over.
            /// </summary>
            public void ShowingContext()
            {
                this.mayExpose = 0;
            }

            #endregion

            /// <summary>
            /// New width is the start width plus horizontal movement since the press, clamped to at
            /// least 16. For example, start 120 with a move from x 200 to 150 gives 70; a move to x
            /// 50 gives -30, clamped to 16.
            /// </summary>
            public override void OnMouseMove(MouseEventArgs e)
            {
                if (dragWidth)
                {
                    int nw = dragWidthStart + (e.X - dragWidthStartPos.X);
                    if (nw < 16)
                        nw = 16;

                    if (dragWidth2)
                        propertyEditor.EditWidth = nw;
                    else
                        propertyEditor.LabelWidth = nw;

                    propertyEditor.Invalidate();
                }
                else if (propertyEditor.hotTag == TagWidth || propertyEditor.hotTag == TagWidth2)
                {
                    Cursor.Current = Cursors.VSplit;
                }
                else
                {
                    Cursor.Current = Cursors.Default;
                }
            }


            /// <summary>
            /// A marker action runs only when the release is on the same node and still on the
            /// marker. A right single click undoes exposure or externalization after testing that
            /// one exists; a right double click does nothing but is consumed. A left single click
            /// exposes, or externalizes with Ctrl. The first release of a double click has already
            /// run the single-click action, so the second opens the expose dialog if the node is
            /// now exposed, or the extern dialog otherwise.
            /// </summary>
            public override bool OnMouseUp(MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Right)
                {
                    // Any right release ends a member context menu that a right press on the label
                    // may have started.
                    propertyEditor.StopMemberContextMenu();

                    if (mayExpose > 0)
                    {
                        int clicks = mayExpose;
                        mayExpose = 0;
                        if (mayExposeNode != null && propertyEditor.hotTag == TagExposed && (mayExposeNode == propertyEditor.hotNode))
                        {
                            if (mayExposeNode.UnExpose_or_UnExternalize(true)
                                && clicks == 1)
                            {
                                mayExposeNode.UnExpose_or_UnExternalize(false);
                                propertyEditor.Invalidate();
                            }
                        }
                        mayExposeNode = null;
                        return true;
                    }
                }
                else if (e.Button == MouseButtons.Left)
                {
                    if (dragWidth)
                    {
                        dragWidth = false;
                        return true;
                    }
                    else if (mayExpose > 0)
                    {
                        int clicks = mayExpose;
                        mayExpose = 0;
                        if (mayExposeNode != null && propertyEditor.hotTag == TagExposed && (mayExposeNode == propertyEditor.hotNode))
                        {
                            if (clicks == 1)
                            {
                                if ((Control.ModifierKeys & Keys.Control) == 0)
                                    mayExposeNode.Expose(false, true);
                                else
                                    mayExposeNode.Extern(false);
                            }
                            else
                            {
                                if (mayExposeNode.IsExposed)
                                    mayExposeNode.Expose(true, true);
                                else
                                    mayExposeNode.Extern(true);
                            }
                        }

                        mayExposeNode = null;
                        return true;
                    }
                }

                return false;
            }
        }
        /// <summary>
        /// Chooses which marker PaintExposed draws for a row.
        /// </summary>
        internal enum ExposedState
        {
            None,
            Exposed,
            ExposedInterface,
            Extern
        }

        // =================================================================
        //
        // Types TypeEditors
        //
        // =================================================================

        #region Interface: IPropTypeEditor
        interface IPropTypeEditor
        {
            String GetHint();
            void Update();
            void Reset();
            void Paint(Graphics g, Rectangle r);

            bool OnMouseDown(MouseEventArgs e);
            bool OnMouseUp(MouseEventArgs e);
            void OnMouseMove(MouseEventArgs e);
            void OnExpand();

            bool CanUpDown { get; }
            bool CanReset { get; }
            bool CanResetNow { get; }
            String GetString();
            void OnDragDrop(DragEventArgs e, bool doDrop);
            void DoEdit();
            bool CanEdit { get; }
        }
        #endregion


        #region MyPopupHost
        /// <summary>
        /// Before hiding, detaches every child from the popup container while layout is suspended.
        /// </summary>
        class MyPopupHost : PopupHost
        {
            public MyPopupHost()
            {

            }

            public override void HidePopup()
            {
                Control c = this.PopupControlContainer;

                c.SuspendLayout();

                // Index 0 is always taken because each Remove moves the remaining children down.
                while (c.Controls.Count > 0)
                {
                    Control sub = c.Controls[0];

                    // Setting Dock to None can restore a control's pre-docking bounds, so the
                    // docked size is read first and put back.
                    Size x = sub.Size;
                    sub.Dock = DockStyle.None;
                    sub.Size = x;

                    c.Controls.Remove(sub);
                }

                c.ResumeLayout();

                base.HidePopup();
            }
        }
        #endregion

        /// <summary>
        /// Minimal context for type editors and converters. Instance is the target's first
        /// instance, or null when there is none. PropertyDescriptor is the target's PD, and there
        /// is no container. Change notifications are ignored and OnComponentChanging reports false.
        /// GetService answers only typeof(Control), with the parent control.
        /// </summary>
        internal class SimpleTypeDescriptorContext : ITypeDescriptorContext
        {
            Control parent;
            private PropertyEditor.PropTarget pt;
            object instance;

            public PropTarget PT
            {
                get { return this.pt; }
            }

            public SimpleTypeDescriptorContext(Control parent, PropTarget pt)
            {
                this.parent = parent;
                this.pt = pt;
                this.instance = pt.Instances == null || pt.Instances.Length <= 0 ? null : pt.Instances[0];
            }

            #region ITypeDescriptorContext Members

            public void OnComponentChanged()
            {

            }

            public IContainer Container
            {
                get { return null; }
            }

            public bool OnComponentChanging()
            {
                return false;
            }

            public object Instance
            {
                get { return instance; }
            }

            public PropertyDescriptor PropertyDescriptor
            {
                get { return pt.PD; }
            }

            #endregion

            #region IServiceProvider Members

            public object GetService(Type serviceType)
            {
                if (serviceType == typeof(Control))
                    return parent;

                return null;
            }

            #endregion
        }
    }
}
