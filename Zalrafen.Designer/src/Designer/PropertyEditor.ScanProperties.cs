/*
 * Builds the property editor's tree for one or more selected objects. It intersects their property
 * descriptors, filters them by the bindable source/target view flags, and adds property, method
 * and event nodes either under category nodes or directly under the given node. In favored-only
 * mode, a property bound to another object in the same container is replaced by that object's own
 * properties, found by recursion. The same partial class also handles drag-and-drop of properties
 * and methods with custom drag cursors, the label and edit column widths, and rebuilding pens and
 * brushes when the view style changes. Category nodes are shared across recursive calls through
 * one table keyed by category name, so a category appears only once under the root node.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Resources;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.CModel;
using System.Reflection;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Designer
{
    internal partial class PropertyEditor : PanControl, IServiceProvider, IWindowsFormsEditorService
    {
        /// <summary>
        /// Fills node with children for objects. withCategories groups children under category
        /// nodes. withLabel puts a heading node first. markAsSource is passed to each PropertyNode.
        /// followedBindings records objects already expanded, which prevents endless recursion
        /// through binding chains. catsIn lets a recursive call reuse the caller's category nodes.
        /// A null or empty selection adds nothing.
        /// </summary>
        private void __ScanProperties(TreeNode node, object[] objects, bool withCategories, bool withLabel, VProperty markAsSource, Hashtable followedBindings, Hashtable catsIn)
        {
            if (objects == null || objects.Length == 0)
                return;

            // allPresent is true only when the first object is a VComponent and every other object
            // has exactly the same runtime type. It is used only to choose the heading text at the
            // end.
            bool allPresent = objects[0] is VComponent;
            if (allPresent)
            {
                for (int i = 1; i < objects.Length; i++)
                {
                    if (objects[i].GetType() != objects[0].GetType())
                    {
                        allPresent = false;
                        break;
                    }
                }
            }

            // Starts empty and is filled from the first object; later objects can only remove
            // entries, so the result is the intersection.
            PropertyDescriptorCollection allPDs = new PropertyDescriptorCollection(null);

            for (int i = 0; i < objects.Length; i++)
            {
                if (i == 0)
                {
                    // Only the first object consults its type converter for the property list, and
                    // the list is sorted with PDComparer. The other objects use TypeDescriptor
                    // directly, so the converter's list sets both which properties are candidates
                    // and their order.
                    TypeConverter tc = VTypeDescriptor.GetConverter(objects[0]);

                    PropertyDescriptorCollection pdc;
                    if (tc != null && tc.GetPropertiesSupported())
                        pdc = tc.GetProperties(null, objects[0], browsable).Sort(PDComparer.SINGLETON);
                    else
                        pdc = TypeDescriptor.GetProperties(objects[0], browsable).Sort(PDComparer.SINGLETON);

                    for (int k = 0; k < pdc.Count; k++)
                    {
                        // Hidden properties of the first object are never candidates.
                        if (pdc[k] is VPropertyDescriptor && ((VPropertyDescriptor)pdc[k]).VProperty.Hidden)
                            continue;

                        allPDs.Add(pdc[k]);
                    }

                    for (int m = allPDs.Count; m > 0; m = m >> 1)
                    {
                        if ((m & 1) == 1)
                        {
                            if (m != 1)
                                break;

                            allPDs.Add(null);
                            allPDs.RemoveAt(allPDs.Count - 1);
                            break;
                        }
                    }
                }
                else
                {
                    var pdcI = TypeDescriptor.GetProperties(objects[i], browsable);

                    // Walks backwards so that RemoveAt(k) does not shift entries that have not
                    // been visited yet.
                    for (int k = allPDs.Count - 1; k >= 0; k--)
                    {
                        var pdA = allPDs[k];
                        var pdAidx = pdcI.IndexOf(pdA);

                        bool samePD = false;

                        // A property missing on this object, or hidden on it, is dropped from the
                        // shared list.
                        if( pdAidx >= 0 )
                        {
                            var pdB = pdcI[pdAidx];

                            if (pdB is VPropertyDescriptor && ((VPropertyDescriptor)pdB).VProperty.Hidden)
                                samePD = false;
                            else
                            {
                                var srcA = GetSource(pdA);
                                var srcB = GetSource(pdB);

                                // Both descriptors must be bound to the same source object
                                // (compared by reference; both null when unbound) and be of the
                                // same descriptor class. Otherwise one row could not stand for
                                // every selected object.
                                if (srcA == srcB && pdA.GetType() == pdB.GetType())
                                    samePD = true;
                            }
                        }

                        if (!samePD)
                            allPDs.RemoveAt(k);
                    }
                }
            }

            // now filter the "Bindable" Attributes
            var bindableFlag = VBindableSupport.None;
            // The view flags are combined with |=, so both views together give Source|Target and
            // neither gives None.
            if (viewSources)
                bindableFlag |= VBindableSupport.Source;
            if (viewTargets)
                bindableFlag |= VBindableSupport.Target;


            for (int i = allPDs.Count - 1; i >= 0; i--)
            {
                var pd = allPDs[i];
                var bindable = (VBindableAttribute)pd.Attributes[typeof(VBindableAttribute)];
                // A property without a VBindableAttribute (null) is treated as matching the
                // current flag, so the second test below never removes it.
                var support = bindable == null ? bindableFlag : bindable.Support;

                // When only sources are shown, a property must declare some bindable support.
                // Example: no attribute, or Support == None, is removed.
                if (bindableFlag ==  VBindableSupport.Source && (bindable == null || bindable.Support == VBindableSupport.None ))
                {
                    allPDs.RemoveAt(i);
                    continue;
                }

                // Otherwise, a declared support must equal the flag exactly unless it is None.
                // Example: flag Source|Target with Support Source is removed; Support None is
                // kept. Because a missing attribute sets support equal to the flag, bindable is
                // never null when its Support is read here.
                if ( support != bindableFlag && bindable.Support != VBindableSupport.None)
                {
                    allPDs.RemoveAt(i);
                    continue;
                }
            }


            // One descriptor array per object, aligned to allPDs by index, so row i can collect
            // each object's own descriptor for the same property.
            var allPropTags = new PropertyDescriptorCollection[objects.Length];
     
            allPropTags[0] = allPDs;

            for (int i = 1; i < objects.Length; i++)
            {
                var pdsTemp = new PropertyDescriptor[allPDs.Count];

                var col = TypeDescriptor.GetProperties(objects[i], browsable);
                foreach (PropertyDescriptor pd in col)
                {
                    // Finds the descriptor's row through the collection's equality match. A row
                    // that nothing matches keeps a null slot in pdsTemp.
                    int pdIdx = allPDs.IndexOf(pd);
                    if (pdIdx >= 0)
                        pdsTemp[pdIdx] = pd;
                }
                allPropTags[i] = new PropertyDescriptorCollection(pdsTemp);
            }

            // The caller's table is reused on recursion, so properties of a followed binding
            // source join the existing category nodes.
            Hashtable catBin = catsIn == null ? new Hashtable() : catsIn;

            for (int i = 0; i < allPDs.Count; i++)
            {
                PropertyDescriptor[] pds = new PropertyDescriptor[objects.Length];
                for (int j = 0; j < objects.Length; j++)
                    pds[j] = allPropTags[j][i];

                PropTarget pt = new PropTarget(pds, objects);

                // In favored-only mode, a property bound (not by animation) to a source in the
                // same container is not shown itself. Instead, the source's properties are scanned
                // into the same node.
                if (favoredOnly && pt.IsBound && !pt.IsBoundAnimation && pt.IsBoundSameContainer)
                {
                    if (followedBindings == null)
                    {
                        // Seeded with the selected objects themselves, so a binding that leads
                        // back to one of them is not followed.
                        followedBindings = new Hashtable();
                        foreach (var S in objects)
                            if( S != null)
                                followedBindings[S] = null;
                    }

                    // Each source is followed at most once per scan. The recursive call shows no
                    // heading and uses the default category setting rather than withCategories.
                    if (!followedBindings.ContainsKey(pt.BoundSource))
                    {
                        followedBindings.Add(pt.BoundSource, null);
                        __ScanProperties(node, new object[] { pt.BoundSource }, defaultWithCategories, false, null, followedBindings, catBin);
                    }
                }
                else if(!favoredOnly || pt.VPD == null || pt.VPD.VProperty.Favored)
                {
                    if (withCategories)
                    {
                        // Looks up the category node by name; the first property of a new category
                        // creates it and registers it in catBin.
                        CategoryNode cn = (CategoryNode)catBin[pt.PD.Category];

                        if (cn == null)
                        {
                            cn = new CategoryNode(this, node, pt.PD.Category, objects);

                            node.Nodes.Add(cn);
                            catBin.Add(pt.PD.Category, cn);
                        }

                        cn.Nodes.Add(new PropertyNode(this, cn, pt, markAsSource));
                    }
                    else
                    {
                        node.Nodes.Add(new PropertyNode(this, node, pt, markAsSource));
                    }
                }

            }

            // Methods are offered only when the target view is on, because they can serve as
            // binding targets.
            if (viewTargets)
            {
                // A single component lists all its methods that are not hidden, each as its own
                // MethodNode.
                if (objects.Length == 1 && objects[0] is IVComponent)
                {
                    VMethod[] methods = ((IVComponent)objects[0]).Methods.ToArray();

                    for (int i = 0; i < methods.Length; i++)
                    {
                        VMethod vm = methods[i];
                        if ( vm.Hidden)
                            continue;

                        if(favoredOnly && !vm.Favored)
                            continue;

                        if (withCategories)
                        {
                            string cat = vm.Category;
                            CategoryNode cn = (CategoryNode)catBin[cat];

                            if (cn == null)
                            {
                                cn = new CategoryNode(this, node, cat, objects);

                                node.Nodes.Add(cn);
                                catBin.Add(cat, cn);
                            }

                            cn.Nodes.Add(new MethodNode(this, cn, new VMethod[] { vm }));
                        }
                        else
                        {
                            node.Nodes.Add(new MethodNode(this, node, new VMethod[] { vm }));
                        }
                    }
                }
                else if (objects.Length == 1 && objects[0] is ExternalizeView.ExternalProxy)
                {
                    // An externalize proxy's methods always go under one fixed category and are
                    // flagged with true in MethodNode.
                    ExternalizeView.ExternalProxy ep = (ExternalizeView.ExternalProxy)objects[0];

                    foreach (VMethod vm in ep.Methods)
                    {
                        if (favoredOnly && !vm.Favored)
                            continue;

                        if (withCategories)
                        {
                            string cat = "Externalized";
                            CategoryNode cn = (CategoryNode)catBin[cat];

                            if (cn == null)
                            {
                                cn = new CategoryNode(this, node, cat, objects);

                                node.Nodes.Add(cn);
                                catBin.Add(cat, cn);
                            }

                            cn.Nodes.Add(new MethodNode(this, cn, new VMethod[] { vm }, true));
                        }
                        else
                        {
                            node.Nodes.Add(new MethodNode(this, node, new VMethod[] { vm }, true));
                        }
                    }
                }
                else if (objects.Length > 0)
                {
                    // With several objects, methods are grouped by name (prefixed by category when
                    // categories are on, for example "Media__Play"). vms keeps the order in which
                    // keys were first seen.
                    Hashtable ht = new Hashtable();
                    ArrayList vms = new ArrayList();

                    for (int i = 0; i < objects.Length; i++)
                    {
                        var ic = objects[i] as IVComponent;
                        // Objects that are not IVComponent add no methods, so no group can reach
                        // the full count and no method nodes result.
                        if (ic == null)
                            continue;

                        VMethod[] methods = ((IVComponent)objects[i]).Methods.ToArray();

                        for (int j = 0; j < methods.Length; j++)
                        {
                            VMethod vm = methods[j];
                            if ( vm.Hidden)
                                continue;

                            if (favoredOnly && !vm.Favored)
                                continue;


                            string key = "";
                            if (withCategories)
                                key = vm.Category + "__";
                            key += vm.Name;

                            ArrayList al = ht[key] as ArrayList;
                            if (al == null)
                            {
                                vms.Add(key);
                                al = new ArrayList();
                                ht[key] = al;
                            }
                            al.Add(vm);
                        }
                    }
                    foreach (string s in vms)
                    {
                        var al = ht[s] as ArrayList;
                        // A method is shown only when the number of collected entries equals the
                        // number of objects. Example: three selected objects each having "Play"
                        // gives al.Count 3 and one MethodNode covering all three.
                        if (al == null || al.Count != objects.Length)
                            continue;

                        // The first entry supplies the category; the node receives every object's
                        // VMethod.
                        var vm = al[0] as VMethod;

                        if (withCategories)
                        {
                            string cat = vm.Category;
                            CategoryNode cn = (CategoryNode)catBin[cat];

                            if (cn == null)
                            {
                                cn = new CategoryNode(this, node, cat, objects);

                                node.Nodes.Add(cn);
                                catBin.Add(cat, cn);
                            }

                            cn.Nodes.Add(new MethodNode(this, cn, (VMethod[])al.ToArray(typeof(VMethod))));
                        }
                        else
                        {
                            node.Nodes.Add(new MethodNode(this, node, (VMethod[])al.ToArray(typeof(VMethod))));
                        }
                    }
                }
            }

            // Events are listed only in the pure source view, not when targets are also shown.
            if (viewSources && !viewTargets)
            {
                if (objects.Length == 1 && objects[0] is IVComponent)
                {
                    VEvent[] events = ((IVComponent)objects[0]).Events.ToArray();
             
                    for (int i = 0; i < events.Length; i++)
                    {
                        VEvent ev = events[i];
                        if (ev.Hidden)
                            continue;

                        // Animation events are never listed here.
                        if (ev is Zalrafen.Kernel.Animation.AnimationEvent)
                            continue;

                        if (favoredOnly && !ev.Favored)
                            continue;

                        if (withCategories)
                        {
                            string cat = ev.Category;
                            CategoryNode cn = (CategoryNode)catBin[cat];

                            if (cn == null)
                            {
                                cn = new CategoryNode(this, node, cat, objects);

                                node.Nodes.Add(cn);
                                catBin.Add(cat, cn);
                            }

                            cn.Nodes.Add(new EventNode(this, cn, new VEvent[] { ev }));
                        }
                        else
                        {
                            node.Nodes.Add(new EventNode(this, node, new VEvent[] { ev }));
                        }
                    }
                }
                else if (objects.Length == 1 && objects[0] is ExternalizeView.ExternalProxy)
                {
                    ExternalizeView.ExternalProxy ep = (ExternalizeView.ExternalProxy)objects[0];

                    // The proxy's events go under the fixed "Externalized" category. Here only
                    // animation events are skipped.
                    foreach( VEvent vm in ep.Events)
                    {
                        if (vm is Zalrafen.Kernel.Animation.AnimationEvent)
                            continue;
                        
                        if (withCategories)
                        {
                            string cat = "Externalized";
                            CategoryNode cn = (CategoryNode)catBin[cat];

                            if (cn == null)
                            {
                                cn = new CategoryNode(this, node, cat, objects);

                                node.Nodes.Add(cn);
                                catBin.Add(cat, cn);
                            }

                            cn.Nodes.Add(new EventNode(this, cn, new VEvent[] { vm }, true));
                        }
                        else
                        {
                            node.Nodes.Add(new EventNode(this, node, new VEvent[] { vm }, true));
                        }
                    }
                }
            }


            // Categories are ordered after all children exist, and before the heading is inserted
            // at index 0, so the heading stays first.
            if (withCategories)
                SortCategories(node, objects[0]);

            if (withLabel)
            {

                // Heading choice: a single VComponent gets a component label. Several objects of
                // one VComponent type give a count and type name, for example "3 Button". Mixed
                // objects give "N Components". A single other object uses its ToString when that
                // is not empty.
                if (objects.Length == 1 && objects[0] is VComponent)
                {
                    node.Nodes.Insert(0, new LabelNode(this, node, (VComponent)objects[0]));
                }
                else if (objects.Length > 0)
                {
                    if (allPresent)
                        node.Nodes.Insert(0, new LabelNode(this, node, string.Format("{0} {1}", objects.Length, ((VComponent)objects[0]).GetType().Name)));

                    else if (objects.Length > 1)
                        node.Nodes.Insert(0, new LabelNode(this, node, string.Format("{0} Components", objects.Length)));

                    else
                    {
                        string s = objects[0].ToString();
                        if( s != null && s != "")
                            node.Nodes.Insert(0, new LabelNode(this, node, string.Format("{0}", s)));
                        
                    }
                    
                }
            }
            
        }

        /// <summary>
        /// Reorders node's children. An object implementing IManagedCategories that allows sorting
        /// supplies the order; otherwise children are sorted by category name, and only when every
        /// child is a CategoryNode.
        /// </summary>
        private void SortCategories(TreeNode node, object first)
        {
            if (node == null || first == null)
                return;

            if (first is IManagedCategories && ((IManagedCategories)first).CanSort)
            {
                string[] cats = ((IManagedCategories)first).GetSortedCats();

                if (cats == null)
                    return;

                TreeNode[] be = node.Nodes.ToArray();
                TreeNode[] af = new TreeNode[be.Length];

                int idx = 0;
                // Moves each listed category's node into af in the listed order and clears its
                // slot in be, so it is not copied again below. Example: children A, C, B with list
                // [B, A] gives B, A, and then C from the tail loop.
                for (int i = 0; i < cats.Length; i++)
                {
                    for (int j = 0; j < be.Length; j++)
                    {
                        if (be[j] != null && be[j] is CategoryNode && ((CategoryNode)be[j]).Category.Equals(cats[i]))
                        {
                            af[idx++] = be[j];
                            be[j] = null;
                            break;
                        }
                    }
                }

                // catsTail holds sort keys only for the leftover tail. Slots before idxSort stay
                // null but lie outside the sorted range.
                string[] catsTail = new string[af.Length];
                int idxSort = idx;

                for (int j = 0; j < be.Length; j++)
                {
                    if (be[j] != null)
                    {
                        af[idx] = be[j];
                        // Leftover children keep their original order, each keyed by category name
                        // or "" when not a category.
                        catsTail[idx] = be[j] is CategoryNode ? ((CategoryNode)be[j]).Category : "";
                        idx++;
                    }
                }

                // For scene ports, slide managers and slides, the leftover categories are also
                // sorted alphabetically by key after the listed ones.
                if (first is IScenePort || first is ISlideManagerSlide || first is ISlideManager)
                    Array.Sort(catsTail, af, idxSort, af.Length - idxSort);
                node.Nodes.ChangeRange(af);
                return;
            }

            ArrayList cats2 = new ArrayList();
            TreeNode[] nds = node.Nodes.ToArray();
            // A single child that is not a category node stops the fallback sort, leaving the
            // order unchanged.
            foreach (TreeNode n in nds)
            {
                if (n is CategoryNode)
                    cats2.Add(((CategoryNode)n).Category);
                else
                    return;
            }

            // Sorts the nodes by their category names, using the first array as keys.
            Array.Sort(cats2.ToArray(typeof(string)), nds);
            node.Nodes.ChangeRange(nds);
        }

        /// <summary>
        /// Returns the binding source of a V property descriptor, or null when the descriptor is
        /// another kind or the property is unbound. The property intersection uses it to compare
        /// bindings.
        /// </summary>
        private object GetSource(PropertyDescriptor pd)
        {
            var vpd = pd as VPropertyDescriptor;
            if (vpd == null)
                return null;

            if (vpd.VProperty.Binding == null)
                return null;


            return vpd.VProperty.Binding.SourceC;
        }

        internal void PaintBooleanSymbol(Graphics g, bool hot, Rectangle r, bool check)
        {
            // Picks an 11×11 cell from the icon strip: x 33 for checked, 44 for unchecked, from
            // the hot or normal set.
            PaintImage(g, hot ? iconsHot : iconsNorm, r, new Rectangle(check ? 33 : 44, 0, 11, 11));
        }

        /// <summary>
        /// Starts dragging a property row so it can be dropped as a binding target. Nothing happens
        /// if any selected object lacks the descriptor, cannot be a binding target, or is already
        /// bound.
        /// </summary>
        private void StartDragDrop(PropTarget pt, bool rightMouse)
        {
            if (pt == null || pt.Instances == null || pt.Instances.Length == 0)
                return;

            VPropertyDescriptor[] pds = pt.VPDS;

            for (int i = 0; i < pds.Length; i++)
            {
                if (pds[i] == null)
                    return;
                if (!pds[i].Bindable.SupportTarget)
                    return;
                if (pds[i].VProperty.Binding != null)
                    return;
                                
            }

           
            DataObject doIn = new DataObject();
            // The drag payload carries every descriptor and instance together with the
            // right-button flag.
            var ddp = new DragDropProperty(pds, pt.Instances, rightMouse);

            doIn.SetData(ddp);

            Graphics hg = Graphics.FromHwnd(Handle);
            string txt = ddp.ToString();
            SizeF sizeF = hg.MeasureString(txt, Font);

            // Builds both drag cursors before the drag starts. OnGiveFeedback switches between the
            // plain one and the one filled with the style's "yes" color.
            ddPropNorm = MakeDDImage(ref ddPropNormBM, Font, sizeF, txt, BackColor, forePen.Color, Color.Empty);
            ddPropGreen = MakeDDImage(ref ddPropGreenBM, Font, sizeF, txt, BackColor, forePen.Color, viewStyle.Yes.ColorTr);

            // The current value is attached as extra data only when a real value was read, not the
            // NoValue or ErrValue markers.
            object o = pt.ReadValue(false);
            if (o != null && o != PropTarget.NoValue && o != PropTarget.ErrValue)
                doIn.SetData(o);

            // Only Link (plus Scroll) is allowed, so a drop can link but cannot move or copy.
            DoDragDrop(doIn, DragDropEffects.Link | DragDropEffects.Scroll);
        }
        /// <summary>
        /// Public entry for dragging methods with the left mouse button.
        /// </summary>
        public void StartDragDrop(VMethod[] methods)
        {
            StartDragDrop(methods, false);
        }

        private void StartDragDrop(VMethod[] methods, bool rightMouse)
        {
            if (methods == null || methods.Length == 0)
                return;
            DataObject doIn = new DataObject();
            // The array is cloned, so the payload does not change if the caller later alters its
            // array.
            var ddp = new DragDropMethod((VMethod[])methods.Clone(), rightMouse);

            doIn.SetData(ddp);

            Graphics hg = Graphics.FromHwnd(Handle);
            string txt = ddp.ToString();
            SizeF sizeF = hg.MeasureString(txt, Font);

            ddPropNorm = MakeDDImage(ref ddPropNormBM, Font, sizeF, txt, BackColor, forePen.Color, Color.Empty);
            ddPropGreen = MakeDDImage(ref ddPropGreenBM, Font, sizeF, txt, BackColor, forePen.Color, viewStyle.Yes.ColorTr);

            DoDragDrop(doIn, DragDropEffects.Link | DragDropEffects.Scroll);

        }


        /// <summary>
        /// Renders text into a new bitmap and turns it into a cursor with its hotspot at the
        /// top-left. The bitmap is returned through bm so the caller keeps a reference to it.
        /// </summary>
        public static Cursor MakeDDImage(ref Bitmap bm, Font font, SizeF size, string text, Color bgd, Color fgd, Color color)
        {
            // Adds 2 pixels to the rounded-up text size for the border. Example: a measured size
            // of 40.3×13.1 gives a 43×16 bitmap.
            int w = (int)Math.Ceiling(size.Width) + 2;
            int h = (int)Math.Ceiling(size.Height) + 2;

            bm = new Bitmap(w, h, PixelFormat.Format32bppArgb);

            Graphics g2 = Graphics.FromImage(bm);
            g2.Clear(bgd);

            // One pixel less than the bitmap on each axis, so DrawRectangle's right and bottom
            // edges stay inside it.
            Rectangle r = new Rectangle(0, 0, w - 1, h - 1);

            // Fills with the given tint. With Color.Empty the fill is fully transparent and the
            // background color shows.
            g2.FillRectangle(new SolidBrush(color), r);
            g2.DrawRectangle(new Pen(fgd), r);
            g2.DrawString(text, font, new SolidBrush(fgd), r, ddStringFormat);
            // A small black triangle marks the top-left corner where the cursor's hotspot is.
            g2.FillPolygon(Brushes.Black, new Point[] { new Point(0, 0), new Point(0, 4), new Point(4, 0), new Point(0, 0) });

            return GraphicsTools.CreateFromBitmap(bm, new Point(0, 0));
        }

        protected override void OnGiveFeedback(GiveFeedbackEventArgs gfbevent)
        {

            DragDropEffects e = gfbevent.Effect;

            // Only a Link effect, meaning the drop would be accepted, shows the tinted cursor; any
            // other effect shows the plain one.
            if (e == DragDropEffects.Link)
                Cursor.Current = ddPropGreen;
            else
                Cursor.Current = ddPropNorm;

            // Without this, Windows Forms would replace the custom cursors with the system drag
            // cursors.
            gfbevent.UseDefaultCursors = false;
        }

        /// <summary>
        /// Values below 16 are raised to 16. A change repaints the control and raises
        /// LabelOrEditWidthChanged; setting the same value does nothing.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int LabelWidth { get { return labelWidth; } set { if (value < 16) value = 16; if (value != labelWidth) { labelWidth = value; Invalidate(); if (labelOrEditWidthChangedHandler != null) labelOrEditWidthChangedHandler(this, EventArgs.Empty); } } }
        /// <summary>
        /// One handler list is shared by LabelWidth and EditWidth, so listeners cannot tell which
        /// width changed.
        /// </summary>
        EventHandler labelOrEditWidthChangedHandler;
        public event EventHandler LabelOrEditWidthChanged { add { labelOrEditWidthChangedHandler += value; } remove { labelOrEditWidthChangedHandler -= value; } }
        /// <summary>
        /// Applies the same minimum of 16 and the same change notification as LabelWidth.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int EditWidth { get { return editWidth; } set { if (value < 16) value = 16; if (value != editWidth) { editWidth = value; Invalidate(); if (labelOrEditWidthChangedHandler != null) labelOrEditWidthChangedHandler(this, EventArgs.Empty); } } }







        /// <summary>
        /// Rebuilds every cached pen, brush and icon from the style's default colors, then lets the
        /// base class apply the style.
        /// </summary>
        protected override void OnViewStyleChanged(ViewStyle viewStyle)
        {
            this.viewStyle = viewStyle;

            forePen = new Pen(ZalrafenStyle.DefaultForeColor);
            forePenHighLight = new Pen(ZalrafenStyle.DefaultSelectedForeColor);
            // Alpha 48 of 255 gives the faint variants used for translucent drawing.
            forePenTr = new Pen(Color.FromArgb(48, ZalrafenStyle.DefaultForeColor));

            foreBrush = new SolidBrush(ZalrafenStyle.DefaultForeColor);
            foreBrushHighLight = new SolidBrush(ZalrafenStyle.DefaultSelectedForeColor);
            foreBrushTr = new SolidBrush(Color.FromArgb(48, ZalrafenStyle.DefaultSelectedForeColor));

            backBrush = new SolidBrush(BackColor);
            // Selection brushes come from the view style, not from the default colors.
            selBrush = viewStyle.Selected1.Brush;
            selBrushOff = viewStyle.Selected1Off.Brush;
            selBrushTr = viewStyle.Selected1.BrushTr;
            selBrushTrOff = viewStyle.Selected1Off.BrushTr;

            MakeIcons(ZalrafenStyle.DefaultForeColor, 
                      ZalrafenStyle.DefaultSelectedForeColor,
                      Color.FromArgb(48, ZalrafenStyle.DefaultForeColor)
                      );

            base.OnViewStyleChanged(viewStyle);
        }
        /// <summary>
        /// The translucent flag wins over hot. Example: hot and tr both true returns the
        /// translucent pen.
        /// </summary>
        private Pen GetForePen(bool hot, bool tr)
        {
            if (tr)
                return forePenTr;
            if (hot)
                return forePenHighLight;
            return forePen;
        }
        /// <summary>
        /// Same precedence as GetForePen: translucent first, then highlighted, then normal.
        /// </summary>
        private Brush GetForeBrush(bool hot, bool tr)
        {
            if (tr)
                return foreBrushTr;
            if (hot)
                return foreBrushHighLight;
            return foreBrush;
        }
        private Brush GetBackBrush()
        {
            return backBrush;
        }
        /// <summary>
        /// off selects the brush for a selection that is not active.
        /// </summary>
        private Brush GetSelBrush(bool off)
        {
            if (off)
                return selBrushOff;
            else
                return selBrush;
        }
        /// <summary>
        /// Translucent counterpart of GetSelBrush, chosen by the same off flag.
        /// </summary>
        private Brush GetSelBrushTr(bool off)
        {
            if (off)
                return selBrushTrOff;
            else
                return selBrushTr;
        }

    }
}
