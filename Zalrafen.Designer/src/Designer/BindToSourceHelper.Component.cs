/*
 * Decides whether properties or methods dragged in the designer can be linked to the node under
 * the mouse, and on drop makes the bindings. Both methods serve the drag-over and the drop call:
 * they cache what they found for a node in srcComponent, canBind and the source lists. Repeated
 * calls over the same node then reuse that result. During a drag they only set the cursor effect;
 * on drop they bind at once or open a menu. A failed bind calls OnRevertAction after the action
 * was announced.
 */
using System.Drawing;
using System.Windows.Forms;

using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Designer
{
    internal partial class BindToSourceHelper
    {
        /// <summary>
        /// Dragged properties over a node: the node is the source. Binding is refused onto the
        /// targets' own node or a node of another container. An animation animates each target
        /// in a new channel of its own; any other node offers its source properties (see
        /// ScanForPossiblySources): one is bound at once, several are offered in a menu at
        /// popupPos when a parent is given.
        /// </summary>
        private bool DragDropProperty(IVComponent component, DragEventArgs e, bool doDrop, Control parent, Point popupPos)
        {
            // With no node under the mouse the cache is cleared, so the next node is scanned
            // afresh and the drag shows no link.
            if (component == null)
            {
                this.srcComponent = null;
                this.srcProperty = null;
                this.srcAnimation = null;
                this.srcVPDs = null;
                this.canBind = false;
            }
            else
            if (component != this.srcComponent || this.srcProperty != null)
            {
                // Recomputed only for a new node or when a property source is cached; otherwise
                // canBind and srcVPDs from the last call stay.
                this.srcComponent = component;
                this.srcProperty = null;
                this.srcAnimation = component as Animation;
                this.srcVPDs = null;
                this.canBind = true;

                // A single offending property refuses the whole drop. For example, with two
                // dragged properties where the second's owner sits under another parent, canBind
                // becomes false.
                foreach (VPropertyDescriptor dpd in ddProperty.PropertyDescriptors)
                {
                    if (dpd.VProperty.Owner == component ||
                        dpd.VProperty.Owner.Parent != component.Parent)
                    {
                        this.canBind = false;
                        break;
                    }
                }

                // An animation needs no scan, since new channels become the sources; for other
                // nodes an empty scan result refuses binding.
                if (this.canBind && this.srcAnimation == null)
                {
                    this.srcVPDs = ScanForPossiblySources(false);
                    this.canBind = this.srcVPDs.Count > 0;
                }
            }

            if (doDrop)
            {
                if (!this.canBind)
                    return false;

                if (this.srcAnimation != null)
                {
                    OnPerformingAction("Animate Property");

                    // The first channel that cannot be created, or cannot be bound, stops the
                    // loop; earlier targets were bound under the same announced action before
                    // OnRevertAction is called.
                    for (int i = 0; i < this.ddProperty.InstanceCount; ++i)
                    {
                        VProperty target = ddProperty.PropertyDescriptors[i].VProperty;
                        PropertyChannel ch = ChannelFactory.CreateChannel(target.Value, this.srcAnimation, false,
                            target.PropertyDescriptor.PropertyType, new object[] { target.Owner, target.Name }) as PropertyChannel;
                        if (ch == null || BindNow(ch.VProperty, target) == false)
                        {
                            OnRevertAction();
                            return false;
                        }
                    }

                    return true;
                }

                // Exactly one candidate source is bound to every dragged target without asking.
                if (this.srcVPDs.Count == 1)
                {
                    OnPerformingAction("Bind Property");

                    VProperty source = ((VPropertyDescriptor)this.srcVPDs[0]).VProperty;
                    for (int i = 0; i < this.ddProperty.InstanceCount; ++i)
                    {
                        if (BindNow(source, ddProperty.PropertyDescriptors[i].VProperty) == false)
                        {
                            OnRevertAction();
                            return false;
                        }
                    }

                    return true;
                }

                // Several candidates need a menu, and without a control to host it the drop fails.
                if (parent == null)
                    return false;

                return ShowSourcePropertiesPopupMenu(parent, popupPos);
            }

            // This is the drag-over path: the cursor shows Link or None from the cached canBind.
            if (e != null)
                e.Effect = this.canBind ? DragDropEffects.Link : DragDropEffects.None;
            return this.canBind;
        }

        /// <summary>
        /// Dragged methods over a node: the node's events are the sources, under the same rules
        /// as for properties. A single event is bound at once, several are offered in a menu.
        /// </summary>
        private bool DragDropMethod(IVComponent component, DragEventArgs e, bool doDrop, Control parent, Point popupPos)
        {
            if (component == null)
            {
                this.srcComponent = null;
                this.srcEvents = null;
                this.canBind = false;
            }
            else
            if (component != this.srcComponent || this.srcEvents == null)
            {
                // Recomputed for a new node, or when no events are cached yet.
                this.srcComponent = component;
                this.canBind = true;

                // Rejected on the same terms as dragged properties: a method owned by the node
                // itself or by a node under another parent.
                foreach (VMethod m in this.ddMethod.Methods)
                {
                    if (m.Owner == component || m.Owner.Parent != component.Parent)
                    {
                        this.canBind = false;
                        break;
                    }
                }

                // Only a VComponent supplies events; any other node gets an empty array, which
                // leaves canBind false.
                VComponent vc = component as VComponent;
                this.srcEvents = vc != null ? vc.GetEvents() : new VEvent[0];
                this.canBind = this.canBind && this.srcEvents.Length > 0;
            }

            if (doDrop)
            {
                if (!this.canBind)
                    return false;

                // The single event is bound to each dragged method in order; the first failure
                // reverts and reports false.
                if (this.srcEvents.Length == 1)
                {
                    OnPerformingAction("Bind Method");

                    for (int i = 0; i < this.ddMethod.Methods.Length; ++i)
                    {
                        if (BindNow(this.srcEvents[0], this.ddMethod.Methods[i]) == false)
                        {
                            OnRevertAction();
                            return false;
                        }
                    }

                    return true;
                }

                if (parent == null)
                    return false;

                return ShowEventPopupMenu(parent, popupPos);
            }

            if (e != null)
                e.Effect = this.canBind ? DragDropEffects.Link : DragDropEffects.None;
            return this.canBind;
        }
    }
}
