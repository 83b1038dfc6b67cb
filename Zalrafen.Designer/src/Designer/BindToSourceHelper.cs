/*
 * Binds dragged designer properties or methods to a source chosen by drag and drop: a property, an
 * event, a component's property picked from a popup menu, or an animation. Each instance works in
 * either property mode or method mode, and the DragDrop entry points dispatch on that mode. While
 * hovering (doDrop false) they decide whether binding is allowed and set a Link or None drop
 * effect; on drop they bind every dragged target through BindNow. The temp fields cache the last
 * source, so the ownership checks rerun only when the pointer reaches a different source. The
 * method drop and the event menu raise the action handler before binding, and these plus the
 * property menu raise the revert handler when a bind fails.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.CModel;

using Zalrafen.Designer.Shared;

namespace Zalrafen.Designer
{
    internal partial class BindToSourceHelper
    {
        /// <summary>
        /// The constructor that was used sets one of these and nulls the other, and the non-null
        /// one selects the mode.
        /// </summary>
        private DragDropProperty ddProperty;
        private DragDropMethod ddMethod;
        /// <summary>
        /// Callbacks supplied by the owner: actionHandler receives the action label before a bind,
        /// and revertHandler is raised after a failed bind.
        /// </summary>
        private PerformingActionHandler actionHandler;
        private PerformingActionHandler revertHandler;

        // temp members
        private IVComponent srcComponent;
        /// <summary>
        /// Together with srcComponent, this keys the cached canBind result in the property path.
        /// </summary>
        private VProperty srcProperty;
        private Animation srcAnimation;
        /// <summary>
        /// Cached verdict for the current source. It is recomputed only when the source changes and
        /// is otherwise reused on each hover event.
        /// </summary>
        private bool canBind;

        // temp members (method, event)
        private VEvent[] srcEvents;
        /// <summary>
        /// Set by tsmiEvent_Click while the event menu is open and read after the menu closes.
        /// </summary>
        private VEvent selectedEvent;

        // temp members (property)
        private ArrayList srcVPDs;
        /// <summary>
        /// Set by bi_Click while the property menu is open and read after the menu closes.
        /// </summary>
        private VPropertyDescriptor selectedVPD;

        /// <summary>
        /// Invokes actionHandler with this helper as sender and the action label, for example "Bind
        /// Method"; without a handler nothing happens.
        /// </summary>
        private void OnPerformingAction(string action)
        {
            if (this.actionHandler != null)
            {
                this.actionHandler(this, action);
            }
        }

        /// <summary>
        /// Passes null as the action string, since a revert carries no label.
        /// </summary>
        private void OnRevertAction()
        {
            if (this.revertHandler != null)
            {
                this.revertHandler(this, null);
            }
        }

        /// <summary>
        /// A helper is built for either a property or a method drag, never both.
        /// </summary>
        public bool IsMethod { get { return ddMethod != null; } }
        /// <summary>
        /// IsMethod is tested first, so ddMethod is never dereferenced in property mode; a drag of
        /// two methods also yields null.
        /// </summary>
        public VMethod SingleMethod
        {
            get
            {
                // Null unless exactly one method is being dragged.
                if (this.IsMethod == false ||
                    this.ddMethod.Methods.Length != 1)
                    return null;

                return this.ddMethod.Methods[0];
            }
        }


        #region class BindToSourceHelper

        /// <summary>
        /// Property mode: ddMethod is left null, so IsMethod is false and the method paths refuse
        /// drops.
        /// </summary>
        public BindToSourceHelper(DragDropProperty ddProperty, PerformingActionHandler actionHandler, PerformingActionHandler revertHandler)
        {
            this.ddProperty = ddProperty;
            this.ddMethod = null;
            this.actionHandler = actionHandler;
            this.revertHandler = revertHandler;
        }

        /// <summary>
        /// Method mode: ddProperty is null, so DragDropToVProperty and BindToAnimation refuse.
        /// </summary>
        public BindToSourceHelper(DragDropMethod ddMethod, PerformingActionHandler actionHandler, PerformingActionHandler revertHandler)
        {
            this.ddProperty = null;
            this.ddMethod = ddMethod;
            this.actionHandler = actionHandler;
            this.revertHandler = revertHandler;
        }

        /// <summary>
        /// Overload for callers without a popup; it passes a null parent and Point.Empty on to the
        /// full form.
        /// </summary>
        public bool DragDrop(IVComponent component, DragEventArgs e, bool doDrop)
        {
            return DragDrop(component, e, doDrop, null, Point.Empty);
        }

        /// <summary>
        /// Property mode is checked first, though the constructors set only one of the two sources.
        /// </summary>
        public bool DragDrop(IVComponent component, DragEventArgs e, bool doDrop, Control parent, Point popupPos)
        {
            if (this.ddProperty != null)
                return DragDropProperty(component, e, doDrop, parent, popupPos);
            if (this.ddMethod != null)
                return DragDropMethod(component, e, doDrop, parent, popupPos);
            else
            {
                // Neither drag source is set, so the drop is refused.
                e.Effect = DragDropEffects.None;
                return false;
            }
        }

        /// <summary>
        /// Entry point for dropping onto a single source property; only property mode can accept
        /// it.
        /// </summary>
        public bool DragDropToVProperty(VProperty srcProp, DragEventArgs e, bool doDrop)
        {
            if (this.ddProperty != null)
                return DragDropSourceProperty(srcProp, e, doDrop);
            else
            {
                e.Effect = DragDropEffects.None;
                return false;
            }
        }

        /// <summary>
        /// The dragged property is dst and binds itself to the dropped-on src, so the argument
        /// order decides which side is the source.
        /// </summary>
        private bool BindNow(VProperty src, VProperty dst)
        {
            bool res;

            try
            {
                dst.BindTo(src);
                res = true;
            }
            catch (Exception ex)
            {
                // Binding failures are logged and reported as false rather than thrown, so callers
                // can revert.
                VLog.Error("BIND", "Binding failed", ex, VPopup.Log);
                res = false;
            }

            return res;
        }

        /// <summary>
        /// Same pattern for events: the dragged method binds itself to the event.
        /// </summary>
        private bool BindNow(VEvent src, VMethod dst)
        {
            bool res;

            try
            {
                dst.BindTo(src);
                res = true;
            }
            catch (Exception ex)
            {
                VLog.Error("BIND", "Binding failed", ex, VPopup.Log);
                res = false;
            }

            return res;
        }

        /// <summary>
        /// Method mode only; a dragged method can be dropped onto an event.
        /// </summary>
        public bool DragDropToVEvent(VEvent srcEvent, DragEventArgs e, bool doDrop)
        {
            if (this.ddMethod != null)
                return DragDropMethod(srcEvent, e, doDrop);
            else
            {
                e.Effect = DragDropEffects.None;
                return false;
            }
        }

        /// <summary>
        /// Hover and drop logic for binding the dragged methods to one event. On drop it binds all
        /// methods and does not set the drop effect.
        /// </summary>
        private bool DragDropMethod(VEvent srcEvent, DragEventArgs e, bool doDrop)
        {
            // Get proper Events, test if Drop not possible, bind drop to a 
            // "Bind All Events" if none found do nothing

            if (srcEvent == null)
            {
                // A null event clears the cached source, so the next real event recomputes
                // canBind.
                this.srcComponent = null;
                this.srcAnimation = null;
                this.srcVPDs = null;
                this.canBind = false;
            }
            else
            if (srcEvent.Owner != this.srcComponent)
            {
                // Reached only when the event belongs to a different component than last time, so
                // hovering over several events of one component reuses canBind. Example: methods
                // on components A and B, both children of container P, dropped onto an event of C
                // under P give true. If A is C itself, or A sits under another parent, the result
                // is false.
                this.srcComponent = srcEvent.Owner;
                this.canBind = true;

                foreach (VMethod m in this.ddMethod.Methods)
                {
                    // Binding is refused if any target method belongs to the source component
                    // itself or to a component with another parent.
                    if (m.Owner == this.srcComponent)
                    {
                        this.canBind = false;
                        break;
                    }
                    else
                    if (m.Owner.Parent != this.srcComponent.Parent)
                    {
                        this.canBind = false;
                        break;
                    }
                }
            }

            // On drop the effect is left untouched, and canBind alone decides whether anything is
            // bound.
            if (doDrop)
            {
                if (this.canBind)
                {
                    // Perform drop!
                    OnPerformingAction("Bind Method");

                    // Any failure stops the loop, reverts everything already bound, and returns
                    // false.
                    for (int i = 0; i < this.ddMethod.Count; ++i)
                    {
                        // Methods bound before a failure are left for the revert handler to deal
                        // with.
                        if (BindNow(srcEvent, this.ddMethod.Methods[i]) == false)
                        {
                            OnRevertAction();
                            return false;
                        }
                    }

                    return true;
                }
                else
                    return false;
            }

            // Hovering shows the Link cursor only when binding is allowed.
            e.Effect = this.canBind ? DragDropEffects.Link : DragDropEffects.None;
            return canBind;
        }

        /// <summary>
        /// Lets the user pick one of srcEvents from a context menu and binds every dragged method
        /// to it. srcEvents, ddMethod and parent must be non-null. Example: sorted events A$x, A$y,
        /// B$z produce the items x, y, a separator, then z.
        /// </summary>
        private bool ShowEventPopupMenu(Control parent, Point popupPos)
        {
            // Sorting by Category then Name keeps each category contiguous, so one separator per
            // category change suffices.
            Array.Sort(this.srcEvents, VEventComparer.SINGLETON);

            ContextMenuStrip cms = new ContextMenuStrip();

            string lastCat = null;
            ToolStripSeparator tss = null;
            int count = 0;

            foreach (VEvent ev in this.srcEvents)
            {
                if (ev.Category != lastCat)
                {
                    lastCat = ev.Category;
                    tss = new ToolStripSeparator();

                    // No separator before the first category.
                    if (count > 0)
                        cms.Items.Add(tss);

                    ++count;
                }

                // The Tag carries the event, so the click handler can recover it without a lookup.
                ToolStripMenuItem tsi = new ToolStripMenuItem(ev.Name);

                tsi.Tag = ev;
                tsi.ToolTipText = ev.Description;

                tsi.Click += new EventHandler(tsmiEvent_Click);
                cms.Items.Add(tsi);
            }

            // Cleared before showing, so a choice from an earlier menu cannot be bound again.
            this.selectedEvent = null;

            // Shown relative to the parent; popupPos is in screen coordinates.
            cms.Show(parent, parent.PointToClient(popupPos));

            // Pumps messages until the menu closes so this method can return the user's choice
            // synchronously.
            while (cms.Visible)
                Application.DoEvents();

            // Any Click has already run inside DoEvents by now, so selectedEvent holds the choice
            // before the menu is disposed.
            cms.Dispose();

            // Null when the menu closed without a click.
            if (this.selectedEvent != null)
            {
                // Perform drop!
                OnPerformingAction("Bind Method");

                // Follows the same bind-all-or-revert rule as a direct drop.
                for (int i = 0; i < this.ddMethod.Methods.Length; ++i)
                {
                    if (BindNow(this.selectedEvent, this.ddMethod.Methods[i]) == false)
                    {
                        OnRevertAction();
                        return false;
                    }
                }

                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Runs during the message pump in ShowEventPopupMenu; the pump loop sees the value once
        /// the menu closes. A Tag that is not a VEvent leaves the selection null.
        /// </summary>
        private void tsmiEvent_Click(object sender, EventArgs e)
        {
            this.selectedEvent = (sender as ToolStripItem).Tag as VEvent;
        }

        /// <summary>
        /// Orders events by category and then by name for the event menu. The private constructor
        /// leaves SINGLETON as the only instance.
        /// </summary>
        private class VEventComparer : System.Collections.IComparer
        {
            private VEventComparer()
            {
            }

            public int Compare(
                Object x,
                Object y)
            {
                VEvent a = x as VEvent;
                VEvent b = y as VEvent;

                // "$" joins category and name; a null category sorts as empty, a null event as
                // null (before any string).
                string sx = a == null ? null : (a.Category == null ? "" : a.Category) + "$" + a.Name;
                string sy = b == null ? null : (b.Category == null ? "" : b.Category) + "$" + b.Name;

                // string.Compare with two strings uses the current culture, so the order follows
                // culture rules; for example "Mouse$Click" sorts before "Mouse$Move".
                return string.Compare(sx, sy);
            }

            public static readonly VEventComparer SINGLETON = new VEventComparer();
        }

        #endregion



        /// <summary>
        /// Returns the animation the editor has open, or a newly created one in container; a null
        /// container returns null. createDefaultStates applies only to a newly created animation.
        /// </summary>
        private static IAnimation GetOrCreateAnimation(IVContainer container, bool createDefaultStates)
        {
            if (container == null)
                return null;

            // The editor's current animation is reused; one is created only if none is open.
            Zalrafen.Kernel.Animation.IAnimation anim = Zalrafen.Designer.Shared.VDesigner.AnimationEditor.CurrentAnimation;
            if (anim == null)
            {
                // Created through the toolbox with an empty Guid and name, then used as an
                // Animation so its Logic and Slices can be set up.
                Animation newAnim = Zalrafen.Designer.Shared.VDesigner.ToolBox.CreateInstance(Guid.Empty, typeof(Animation), container, "") as Animation;
                anim = newAnim;

                if (createDefaultStates)
                {
                    // Three states at 0, 10 and 20 on the first slice: BeginDefault, PresentedDefault and EndDefault.
                    StateMark sm1 = newAnim.Logic.States.Add(newAnim.Slices[0], 0.0, 0.0, false, false);
                    StateMark sm2 = newAnim.Logic.States.Add(newAnim.Slices[0], 10.0, 0.0, false, false);
                    StateMark sm3 = newAnim.Logic.States.Add(newAnim.Slices[0], 20.0, 0.0, false, false);

                    // Names and state types are set after creation, because Add only places the
                    // marks.
                    sm1.State.Name = "BEG";
                    sm1.State.StateType = StateType.BeginDefault;

                    sm2.State.Name = "PRESENT";
                    sm2.State.StateType = StateType.PresentedDefault;

                    sm3.State.Name = "END";
                    sm3.State.StateType = StateType.EndDefault;

                    // Adjust Connections: into the presented state, then out of it
                    StateConnection sc = newAnim.Logic.Connections.Find(newAnim.Slices[0], sm1.Position + 0.1);
                    sc.ConnectionType = StateConnectionType.In;

                    sc = newAnim.Logic.Connections.Find(newAnim.Slices[0], sm2.Position + 0.1);
                    sc.ConnectionType = StateConnectionType.Out;
                }
            }

            return anim;
        }

        /// <summary>
        /// Binds the dragged properties with the animation as the source component, dropping at
        /// once with no event args or popup. Method mode returns false.
        /// </summary>
        public bool BindToAnimation(IAnimation animation)
        {
            if (this.ddProperty != null)
                return DragDropProperty((IVComponent)animation, null, true, null, Point.Empty);
            return false;
        }

        /// <summary>
        /// Property counterpart of DragDropMethod for a single source property. It applies the same
        /// ownership rules, and the source must also support acting as a source.
        /// </summary>
        private bool DragDropSourceProperty(VProperty srcProp, DragEventArgs e, bool doDrop)
        {
            if (srcProp == null)
            {
                this.srcComponent = null;
                this.srcProperty = null;
                this.srcAnimation = null;
                this.srcVPDs = null;
                this.canBind = false;
            }
            else
            if (srcProp.Owner != this.srcComponent || srcProp != this.srcProperty)
            {
                // Recomputed when either the owner or the property changes, since two properties
                // of one owner may differ in SupportSource.
                this.srcComponent = srcProp.Owner;
                this.srcProperty = srcProp;
                this.canBind = true;

                foreach (VPropertyDescriptor dpd in ddProperty.PropertyDescriptors)
                {
                    if (dpd.VProperty.Owner == this.srcComponent)
                    {
                        this.canBind = false;
                        break;
                    }
                    else
                    if (dpd.VProperty.Owner.Parent != this.srcComponent.Parent)
                    {
                        this.canBind = false;
                        break;
                    }
                }

                // The source property must also support acting as a binding source.
                this.canBind = canBind &&
                               srcProp.PropertyDescriptor.Bindable.SupportSource;
            }

            if (canBind && doDrop)
            {
                // InstanceCount is the number of dragged descriptors; the loop stops at the first
                // failure.
                for (int i = 0; i < this.ddProperty.InstanceCount; ++i)
                {
                    // Unlike the method path, a failure here returns false without calling
                    // OnRevertAction.
                    if (BindNow(srcProp, ddProperty.PropertyDescriptors[i].VProperty) == false)
                        return false;
                }

                return true;
            }
            else
            if (canBind)
            {
                // While hovering, every target must accept the source for the Link cursor to
                // appear.
                for (int i = 0; canBind && i < this.ddProperty.InstanceCount; ++i)
                {
                    // A false result is written into the cached canBind, so later hover events
                    // over the same property keep reporting None without rechecking.
                    if (ddProperty.PropertyDescriptors[i].VProperty.CouldBindTo(srcProp) == false)
                        canBind = false;
                }
            }

            // e is null when called from BindToAnimation.
            if (e != null)
                e.Effect = canBind ? DragDropEffects.Link : DragDropEffects.None;
            return canBind;
        }

        /// <summary>
        /// Lets the user pick a source property from srcVPDs in a context menu and binds every
        /// dragged property to it; srcVPDs and parent must be non-null. Separators are added
        /// wherever Category changes in SortName order, so a category split by that order gets more
        /// than one separator.
        /// </summary>
        private bool ShowSourcePropertiesPopupMenu(Control parent, Point popupPos)
        {
            this.srcVPDs.Sort(VPDComparer.SINGLETON);

            ContextMenuStrip cms = new ContextMenuStrip();

            string lastCat = null;
            ToolStripSeparator tss = null;
            int count = 0;

            foreach (VPropertyDescriptor vpd in this.srcVPDs)
            {
                if (vpd.Category != lastCat)
                {
                    lastCat = vpd.Category;
                    tss = new ToolStripSeparator();

                    if (count > 0)
                        cms.Items.Add(tss);

                    ++count;
                }

                ToolStripMenuItem tsi = new ToolStripMenuItem(vpd.Name);
                tsi.Tag = vpd;
                tsi.ToolTipText = vpd.Description;
                // Entries that cannot also be targets always go to the overflow menu.
                tsi.Overflow = vpd.Bindable.SupportTarget ? ToolStripItemOverflow.Never : ToolStripItemOverflow.Always;
                tsi.Click += new EventHandler(bi_Click);
                cms.Items.Add(tsi);
            }

            // Cleared so that an earlier choice is not reused.
            this.selectedVPD = null;

            cms.Show(parent, parent.PointToClient(popupPos));

            while (cms.Visible)
            {
                Application.DoEvents();
            }

            cms.Dispose();

            if (this.selectedVPD != null)
            {
                // Each dragged descriptor binds to the chosen property, and the first failure
                // raises the revert handler.
                int i = this.ddProperty.InstanceCount;

                for (int n = 0; n < i; ++n)
                {
                    if (BindNow(this.selectedVPD.VProperty, ddProperty.PropertyDescriptors[n].VProperty) == false)
                    {
                        OnRevertAction();
                        return false;
                    }
                }

                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Stores the clicked descriptor for the pump loop in ShowSourcePropertiesPopupMenu to
        /// read.
        /// </summary>
        private void bi_Click(object sender, EventArgs e)
        {
            this.selectedVPD = (sender as ToolStripItem).Tag as VPropertyDescriptor;
        }

        /// <summary>
        /// Orders descriptors by SortName, with the same null handling as VEventComparer.
        /// </summary>
        private class VPDComparer : System.Collections.IComparer
        {
            private VPDComparer()
            {
            }

            public int Compare(
                Object x,
                Object y)
            {
                VPropertyDescriptor a = x as VPropertyDescriptor;
                VPropertyDescriptor b = y as VPropertyDescriptor;

                string sx = a == null ? null : a.SortName;
                string sy = b == null ? null : b.SortName;

                return string.Compare(sx, sy);
            }

            public static readonly VPDComparer SINGLETON = new VPDComparer();
        }

        /// <summary>
        /// Collects the descriptors on srcComponent that every dragged property could bind to;
        /// srcComponent must be set first. It returns an empty list when none qualify.
        /// </summary>
        private ArrayList ScanForPossiblySources(bool ignoreRightMouse)
        {
            ArrayList list = new ArrayList();
            PropertyDescriptorCollection PDs = this.srcComponent.Properties;

            ScanForPossiblySources2(PDs, list, ignoreRightMouse);

            return list;
        }

        /// <summary>
        /// Recursive worker that appends qualifying descriptors from pdc to possiblySources,
        /// descending through the bindings of substitutable properties.
        /// </summary>
        private void ScanForPossiblySources2(PropertyDescriptorCollection pdc, ArrayList possiblySources, bool ignoreRightMouse)
        {
            foreach (VPropertyDescriptor pd in pdc)
            {
                // Example of the filter below: on a left-button drag with ignoreRightMouse false,
                // a property supporting both source and target is skipped and a source-only one is
                // kept. A right-button drag keeps both.
                if (pd.Bindable.SupportSource == true)
                {
                    // When ignoreRightMouse is false and the drag was not right-button, only
                    // source-only properties are offered.
                    if (ignoreRightMouse == true ||
                        ddProperty.RightMouse == true ||
                        pd.Bindable.SupportTarget == false)
                    {
                        // A substitutable property is not listed itself; the search follows its
                        // binding to the source component's properties.
                        if (pd.Bindable.Substitutable == true)
                        {
                            if (pd.VProperty.Binding != null)
                            {
                                // Descriptors found under the bound component go into the same
                                // list, so entries from several levels are mixed before any
                                // sorting.
                                IVComponent sourceC = pd.VProperty.Binding.SourceC;
                                if (sourceC != null)
                                    ScanForPossiblySources2(sourceC.Properties, possiblySources, ignoreRightMouse);
                            }
                        }
                        else
                        {
                            // Example: if two properties are dragged and one of them cannot bind
                            // to pd, pd is left out.
                            bool couldBind = true;

                            // Listed only if every dragged target could bind to it.
                            for (int i = 0; i < ddProperty.InstanceCount; ++i)
                                if (ddProperty.PropertyDescriptors[i].VProperty.CouldBindTo(pd.VProperty) == false)
                                {
                                    couldBind = false;
                                    break;
                                }

                            if (couldBind)
                                possiblySources.Add(pd);
                        }
                    }
                }
            }
        }
    }
}
