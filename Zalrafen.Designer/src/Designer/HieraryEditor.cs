/*
 * Shows a scene container's link hierarchy as a tree of rows and edits those links. Every paint
 * rebuilds the row list from the container: first the root, then its links depth-first, then
 * optionally the container's unlinked nodes. Hit testing, hover, renaming and dropping all use the
 * rows from the latest paint, so they match what is on screen. Each edit first raises
 * PerformingAction through Perform, when undo is on. It then changes the links and replaces the
 * selection, which repaints and raises SelectedChanged. Pan position shifts the drawing and is
 * subtracted from mouse points before hit testing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Zalrafen.Designer.Shared;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Designer
{
    /// <summary>
    /// Raised with WantDown for a node that opens something below it: a sub-container or a scene port.
    /// </summary>
    internal class SubItemEventArgs : EventArgs
    {
        /// <summary>
        /// Filled from the double-clicked node cast to each type, so either field may be null, and
        /// both are set when the node is both.
        /// </summary>
        public readonly IVContainer SubContainer;
        public readonly IScenePort ScenePort;

        public SubItemEventArgs(IVContainer subContainer, IScenePort scenePort)
        {
            this.SubContainer = subContainer;
            this.ScenePort = scenePort;
        }
    }

    /// <summary>
    /// The hierarchy (tree) editor of a scene document: shows the nodes linked below the
    /// container's root, one row each, indented by depth, and selects, renames, unlinks, copies
    /// and pastes links. The scene document's InitializeComponent brackets it with BeginInit/EndInit.
    /// </summary>
    internal class HieraryEditor : UserControl, Zalrafen.Designer.Shared.IEditMenuWindow, System.ComponentModel.ISupportInitialize
    {
        /// <summary>
        /// Orange, two pixels wide, shared by all instances.
        /// </summary>
        internal static readonly Pen selAnimPen = new Pen(Color.Orange, 2f);
        /// <summary>
        /// RowHeight is the vertical step between rows; Indent is the horizontal step per depth
        /// level.
        /// </summary>
        private const int RowHeight = 20, Indent = 18;

        /// <summary>
        /// One laid-out line of the tree; Bounds is in unpanned coordinates. Link is null for the
        /// root row and unlinked rows. List is the list holding the link: the root row's own Out
        /// list, or null for unlinked rows.
        /// </summary>
        private class Row
        {
            public Rectangle Bounds;
            public VLink Link;
            public VLinkable Node;
            public ILinkList List;
            public int Depth;
        }

        /// <summary>
        /// MouseOverChanged fires when the hovered row changes, which also happens while dragging.
        /// </summary>
        public event EventHandler ContextMenuOnHierarchy, BindingsModified, ContainerChanged, WantUp, WantDown, PanPositionChanged, MouseOverChanged;
        public event ComponentContextEventHandler ComponentContext, FastPropertyEditorOpenRequest;
        public event SelectedChangedHandler SelectedChanged;
        public event PerformingActionHandler PerformingAction, RevertAction;

        /// <summary>
        /// Setting a different container clears the selection and resets the pan.
        /// </summary>
        private VLinkableContainer container;
        private readonly VAdvancedSelection selection = new VAdvancedSelection();
        private readonly List<Row> rows = new List<Row>();
        private Point panPosition;
        private Row mouseOverRow;
        private TextBox nameEdit;

        /// <summary>
        /// Pixels scrolled per arrow key (ScrollArrow) and per wheel notch (ScrollPage).
        /// </summary>
        public int ScrollArrow = 10, ScrollPadding = 10, ScrollPage = 40;
        public bool ShowAnnotations, UnlinkedBarCollapsed;

        public HieraryEditor()
        {
            // UserPaint with double buffering: all drawing happens in OnPaint. Selectable lets the
            // control take focus for keys.
            this.SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        }

        /// <summary>
        /// Nothing is deferred during initialization, so both calls do nothing.
        /// </summary>
        public void BeginInit() { }
        public void EndInit() { }

        /// <summary>The Options page's Tree Editors / Undo setting.</summary>
        public bool UndoEnabled { get { return Zalrafen.Designer.Shared.VDesigner.Config.TreeEditors.UndoEnabled; } }

        public VLinkableContainer Container
        {
            get { return this.container; }
            set
            {
                // Assigning the same container keeps the selection and pan as they are.
                if (this.container == value) return;
                this.container = value;
                // Links of the old container cannot stay selected; this clear raises no
                // SelectedChanged.
                this.selection.Clear();
                this.panPosition = Point.Empty;
                this.Invalidate();
                if (this.ContainerChanged != null) this.ContainerChanged(this, EventArgs.Empty);
            }
        }

        public VAdvancedSelection Selection { get { return this.selection; } }

        /// <summary>
        /// The hovered row's node, which can be the root or an unlinked node as well as a linked
        /// one.
        /// </summary>
        public VComponent MouseOver { get { return this.mouseOverRow == null ? null : this.mouseOverRow.Node; } }

        public ILinkList MouseOverLinkList { get { return this.mouseOverRow == null ? null : this.mouseOverRow.List; } }

        public Point PanPosition
        {
            get { return this.panPosition; }
            set
            {
                // Changing the pan repaints and raises PanPositionChanged; an equal value does
                // neither.
                if (this.panPosition == value) return;
                this.panPosition = value;
                this.Invalidate();
                if (this.PanPositionChanged != null) this.PanPositionChanged(this, EventArgs.Empty);
            }
        }

        #region Selection
        public void SetSelection(VLink link)
        {
            // A null link gives an empty selection.
            SetSelection(link == null ? new VLink[0] : new VLink[] { link });
        }

        public void SetSelection(VLink[] links)
        {
            // Replaces rather than adds, then raises SelectedChanged once for the whole set.
            this.selection.Clear();
            foreach (VLink l in links) this.selection.Add(l);
            OnSelectedChanged();
        }

        /// <summary>
        /// A linked node is selected through its (first) parent link, an unlinked one as itself.
        /// </summary>
        public void SetSelection(VLinkable[] linkables)
        {
            this.selection.Clear();
            foreach (VLinkable l in linkables)
            {
                // A node linked several times is shown selected only on the row of its first link.
                if (l.Links.Count > 0) this.selection.Add(l.Links[0]);
                else this.selection.Add(l);
            }
            OnSelectedChanged();
        }

        /// <summary>
        /// Every selection change goes through here, so the highlight and listeners stay in step.
        /// </summary>
        private void OnSelectedChanged()
        {
            this.Invalidate();
            if (this.SelectedChanged != null) this.SelectedChanged(this, this.selection);
        }
        #endregion

        #region Edit operations
        private void Perform(string action)
        {
            // Raised before the change is made, so listeners see the state that precedes it; with
            // undo off, nothing is raised.
            if (this.UndoEnabled && this.PerformingAction != null) this.PerformingAction(this, action);
        }

        /// <summary>
        /// Removes the selected links; the nodes stay in the container, unlinked.
        /// </summary>
        public void Delete()
        {
            // Unlinked nodes can be selected but have no direct links, so Delete leaves them as
            // they are.
            Unlink(this.selection.DirectLinks);
        }

        public void Unlink(VLink[] links)
        {
            if (links == null || links.Length == 0) return;
            Perform("Unlink");
            // Disposing a link removes it from its list; the target node stays in the container.
            foreach (VLink l in links) l.Dispose();
            this.selection.Clear();
            OnSelectedChanged();
        }

        /// <summary>
        /// The selection in the clipboard's binary format; null when nothing is selected.
        /// </summary>
        public byte[] CopyRaw()
        {
            // Selected unlinked nodes alone do not count: copying needs at least one direct link.
            if (this.selection.DirectLinksCount == 0) return null;
            using (MemoryStream ms = new MemoryStream())
            {
                System.Collections.IDictionary serialized;
                // Only the stream's bytes are returned.
                this.selection.Serialize(ms, out serialized);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Links the components held in data below target, at index (-1 appends).
        /// </summary>
        public void PasteRaw(byte[] data, ILinkList target, int index)
        {
            if (data == null || target == null) return;
            Perform("Paste");
            IVComponent[] comps;
            using (MemoryStream ms = new MemoryStream(data))
            {
                // Components are read back into this editor's container.
                comps = VAdvancedSelection.Deserialize(ms, this.container);
            }
            List<VLink> added = new List<VLink>();
            foreach (IVComponent c in comps)
            {
                VLinkable l = c as VLinkable;
                if (l == null) continue;
                // With a fixed index, index++ keeps the pasted order. For example, index 2 with
                // three nodes gives positions 2, 3 and 4. Non-linkable components are not linked.
                added.Add(index < 0 ? target.LinkTo(l) : target.LinkTo(l, index++));
            }
            SetSelection(added.ToArray());
        }

        /// <summary>
        /// Renames the link's node in place; Enter takes the name, Escape or leaving drops it.
        /// </summary>
        public void EditName(VLinkable node)
        {
            // Only rows from the last paint are searched, so a node not currently shown cannot be
            // renamed.
            Row row = this.rows.Find(r => r.Node == node);
            if (row != null) EditName(row);
        }

        public void EditName(VLink link)
        {
            Row row = this.rows.Find(r => r.Link == link);
            if (row != null) EditName(row);
        }

        private void EditName(Row row)
        {
            // Nodes that refuse renaming get no edit box; any open box is dropped first.
            if (row == null || row.Node == null || !row.Node.CanChangeName) return;
            EndEditName(false);
            Rectangle b = row.Bounds;
            // Row bounds are unpanned, so the pan offset puts the box over the drawn row.
            b.Offset(this.panPosition);
            this.nameEdit = new TextBox();
            // Starts 18 pixels in, past the icon, and is at least 80 pixels wide.
            this.nameEdit.SetBounds(b.X + 18, b.Y, Math.Max(80, b.Width - 18), RowHeight);
            this.nameEdit.Text = row.Node.Name;
            this.nameEdit.Tag = row.Node;
            this.nameEdit.KeyDown += delegate (object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Enter) EndEditName(true);
                else if (e.KeyCode == Keys.Escape) EndEditName(false);
            };
            // Leaving the box counts as cancel, so a click elsewhere never renames.
            this.nameEdit.LostFocus += delegate { EndEditName(false); };
            this.Controls.Add(this.nameEdit);
            this.nameEdit.Focus();
            this.nameEdit.SelectAll();
        }

        private void EndEditName(bool take)
        {
            TextBox tb = this.nameEdit;
            if (tb == null) return;
            // Cleared before the box is removed, so the LostFocus raised during removal finds no
            // box and returns.
            this.nameEdit = null;
            // Empty names and unchanged names are ignored, and no undo step is recorded for them.
            if (take && tb.Text.Length > 0 && tb.Text != ((VLinkable)tb.Tag).Name)
            {
                Perform("Rename");
                ((VLinkable)tb.Tag).Name = tb.Text;
            }
            this.Controls.Remove(tb);
            tb.Dispose();
            this.Invalidate();
        }

        /// <summary>
        /// Called each second by the document; repaints so changes made elsewhere show.
        /// </summary>
        public void OneSecondTimerElapsed()
        {
            // Only repaints; the repaint's layout picks up added, removed or renamed nodes.
            this.Invalidate();
        }

        /// <summary>
        /// The selection's top node: whether it is linkable and the interface it declares.
        /// </summary>
        public static Zalrafen.Repository.SelectionInfo GetSelectionInfo(VAdvancedSelection sel)
        {
            Zalrafen.Repository.SelectionInfo si = new Zalrafen.Repository.SelectionInfo();
            // Only the first directly selected component is examined; with none, both fields keep
            // their defaults.
            IVComponent[] comps = sel == null ? null : sel.DirectSelection;
            if (comps != null && comps.Length > 0)
            {
                si.IsLinkable = comps[0] is VLinkable;
                IVContainer c = comps[0] as IVContainer;
                if (c != null) si.InterfaceDecl = InterfaceDecl.FromContainer(c);
            }
            return si;
        }

        /// <summary>
        /// Draws an annotation text box beside the component's rectangle, optionally with a pointer
        /// line to it and a close box in its corner. The box's place (relative to the component)
        /// is kept in dt.AnnotationBoxCE.
        /// </summary>
        public static void PaintAnnotationBox(string text, Font font, Graphics g, Rectangle compRect, VComponentDT dt, Pen p, Brush b, bool pointerEnd, bool contentEditor, bool closeBox)
        {
            // Text wraps at 200 pixels wide.
            SizeF sz = g.MeasureString(text, font, 200);
            Rectangle box = contentEditor ? dt.AnnotationBoxCE : dt.AnnotationBoxHE;
            // The first paint chooses the box place and stores it in dt, so later paints and both
            // editors keep their own positions.
            if (box.IsEmpty)
            {
                // Right of the component with 10 pixels gap, bottom edge 10 pixels above its top.
                // For example, text 100×30 beside a 80-wide component gives (90, −40, 108, 36).
                box = new Rectangle(compRect.Width + 10, -(int)sz.Height - 10, (int)sz.Width + 8, (int)sz.Height + 6);
                if (contentEditor) dt.AnnotationBoxCE = box; else dt.AnnotationBoxHE = box;
            }
            // Stored places are relative to the component, so they follow it when it moves.
            box.Offset(compRect.X, compRect.Y);
            if (pointerEnd) g.DrawLine(p, new Point(compRect.Right, compRect.Top), new Point(box.Left, box.Bottom));
            g.FillRectangle(Brushes.LightYellow, box);
            g.DrawRectangle(p, box);
            g.DrawString(text, font, b, new RectangleF(box.X + 4, box.Y + 3, box.Width - 8, box.Height - 6));
            // The close box is an 8×8 square inside the top-right corner.
            if (closeBox) g.DrawRectangle(p, new Rectangle(box.Right - 9, box.Top + 1, 8, 8));
        }
        #endregion

        #region Layout and painting
        private void Layout(Graphics g)
        {
            // Runs on every paint, so rows always mirror the container's current links.
            this.rows.Clear();
            if (this.container == null || this.container.Root == null) return;
            // Rows start 4 pixels down and step by RowHeight. Bounds are 2 pixels shorter, which
            // leaves a gap between highlights.
            int y = 4;
            VLinkable root = this.container.Root as VLinkable;
            Row r = new Row { Node = root, List = this.container.Root.Out, Depth = 0 };
            r.Bounds = new Rectangle(4, y, RowWidth(g, this.container.Root.Name, 0), RowHeight - 2);
            this.rows.Add(r);
            y += RowHeight;
            // A fresh path set per paint; the root itself is not in it.
            if (this.container.Root.Out != null) LayoutList(g, this.container.Root.Out, 1, ref y, new HashSet<VLinkable>());
            // When the unlinked bar is collapsed, unlinked nodes have no rows and cannot be
            // hovered or clicked.
            if (this.UnlinkedBarCollapsed) return;
            // Below the tree: the nodes of the container that nothing links.
            y += RowHeight / 2;
            foreach (VComponent c in this.container.Components)
            {
                VLinkable l = c as VLinkable;
                // The root is never listed here even though nothing links it.
                if (l == null || l == root || l.Links.Count > 0) continue;
                this.rows.Add(new Row { Node = l, Depth = 0, Bounds = new Rectangle(4, y, RowWidth(g, l.Name, 0), RowHeight - 2) });
                y += RowHeight;
            }
        }

        /// <summary>
        /// Depth-first: each link's row is followed by the rows of its target's link lists, one
        /// level deeper.
        /// </summary>
        private void LayoutList(Graphics g, ILinkList list, int depth, ref int y, HashSet<VLinkable> path)
        {
            foreach (VLink link in list)
            {
                VLinkable node = link.Target;
                Row r = new Row { Link = link, Node = node, List = list, Depth = depth };
                // A link with no target shows as "?" and is not expanded.
                r.Bounds = new Rectangle(4 + depth * Indent, y, RowWidth(g, node == null ? "?" : node.Name, depth), RowHeight - 2);
                this.rows.Add(r);
                y += RowHeight;
                // A node that links back up its own path is shown once, not followed again.
                if (node == null || link.Collapsed || !path.Add(node)) continue;
                foreach (ILinkList sub in node.LinkLists) LayoutList(g, sub, depth + 1, ref y, path);
                // Removed after its subtree so sibling branches may expand it again.
                path.Remove(node);
            }
        }

        private int RowWidth(Graphics g, string name, int depth)
        {
            // 24 pixels for the icon and padding plus the measured name.
            return 24 + (int)g.MeasureString(name ?? "", this.Font).Width;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(this.BackColor);
            // Layout uses this paint's Graphics for text measuring.
            Layout(g);
            // Rows are laid out unpanned; the transform shifts the whole tree by the pan.
            g.TranslateTransform(this.panPosition.X, this.panPosition.Y);
            using (Pen linePen = new Pen(Color.Gray))
            using (Brush text = new SolidBrush(this.ForeColor))
            {
                foreach (Row r in this.rows)
                {
                    // Connector from the parent's indent to this row. For example, depth 1 (X =
                    // 22) draws from 10 to 22 at the row's middle.
                    if (r.Depth > 0) g.DrawLine(linePen, r.Bounds.X - Indent + 6, r.Bounds.Y + RowHeight / 2, r.Bounds.X, r.Bounds.Y + RowHeight / 2);
                    // Linked rows are selected by their link, so one of several links to a node
                    // can be selected alone. Unlinked rows are selected by node. The root never
                    // shows as selected.
                    bool sel = r.Link != null ? Array.IndexOf(this.selection.DirectLinks, r.Link) >= 0 : r.Node != null && r.Node != this.container.Root && Array.IndexOf(this.selection.DirectSelection, r.Node) >= 0;
                    // A selected row shows the highlight fill; otherwise the hovered row gets an
                    // outline.
                    if (sel) g.FillRectangle(SystemBrushes.Highlight, r.Bounds);
                    else if (r == this.mouseOverRow) g.DrawRectangle(SystemPens.Highlight, r.Bounds);
                    Image icon = r.Node == null ? null : IconDT.GetIconFor(r.Node);
                    if (icon != null) g.DrawImage(icon, r.Bounds.X + 2, r.Bounds.Y + 1, 16, 16);
                    g.DrawString(r.Node == null ? "?" : r.Node.Name, this.Font, sel ? SystemBrushes.HighlightText : text, r.Bounds.X + 20, r.Bounds.Y + 2);
                    // Annotations use the hierarchy editor's box place, not the content editor's.
                    if (this.ShowAnnotations && r.Node != null && VComponentDT.Get(r.Node).AnnotationHE != null)
                        PaintAnnotationBox(VComponentDT.Get(r.Node).AnnotationHE, this.Font, g, r.Bounds, VComponentDT.Get(r.Node), linePen, text, true, false, false);
                }
            }
        }
        #endregion

        #region IEditMenuWindow Members
        /// <summary>
        /// Undo is offered only when the setting is on and someone handles RevertAction; redo is
        /// never offered.
        /// </summary>
        public bool CanUndo { get { return this.UndoEnabled && this.RevertAction != null; } }
        public bool CanRedo { get { return false; } }
        /// <summary>
        /// Cut, copy and delete all need at least one selected link.
        /// </summary>
        public bool CanCut { get { return this.selection.DirectLinksCount > 0; } }
        public bool CanCopy { get { return this.selection.DirectLinksCount > 0; } }
        /// <summary>
        /// Paste needs data in this editor's own clipboard format.
        /// </summary>
        public bool CanPaste { get { return this.container != null && Clipboard.ContainsData(ClipboardFormat); } }
        public bool CanDelete { get { return this.selection.DirectLinksCount > 0; } }

        private const string ClipboardFormat = "Zalrafen.HieraryEditor.Links";

        public void Undo()
        {
            if (this.RevertAction != null) this.RevertAction(this, "Undo");
        }

        public void Redo() { }

        public void Cut()
        {
            // Cut copies and then unlinks the selection; the nodes stay in the container.
            Copy();
            Delete();
        }

        public void Copy()
        {
            byte[] data = CopyRaw();
            if (data != null) Clipboard.SetData(ClipboardFormat, data);
        }

        /// <summary>
        /// Pastes below the selected node, or below the root when nothing is selected.
        /// </summary>
        public void Paste()
        {
            byte[] data = Clipboard.GetData(ClipboardFormat) as byte[];
            if (data == null || this.container == null || this.container.Root == null) return;
            ILinkList target = this.container.Root.Out;
            // With exactly one link selected, the target is its node's first link list. A node
            // with no link lists leaves the root's Out list as target.
            if (this.selection.DirectLinksCount == 1)
            {
                VLinkable node = this.selection.DirectLinks[0].Target;
                foreach (ILinkList l in node.LinkLists) { target = l; break; }
            }
            PasteRaw(data, target, -1);
        }
        #endregion

        #region Drag and drop
        /// <summary>
        /// Items accepted on drag enter; both are cleared when the drag leaves or drops.
        /// </summary>
        private VToolBoxDragDropItem ddToolBoxItem;
        private Zalrafen.Repository.RepItem ddRepItem;

        /// <summary>
        /// The tree takes the linkable toolbox and repository items, which the content view leaves to it.
        /// </summary>
        protected override void OnDragEnter(DragEventArgs e)
        {
            base.OnDragEnter(e);
            // Toolbox items whose type is not linkable are not accepted.
            this.ddToolBoxItem = e.Data.GetData(typeof(VToolBoxDragDropItem)) as VToolBoxDragDropItem;
            if (this.ddToolBoxItem != null && !typeof(VLinkable).IsAssignableFrom(this.ddToolBoxItem.Type)) this.ddToolBoxItem = null;
            this.ddRepItem = e.Data.GetData(typeof(Zalrafen.Repository.RepItem)) as Zalrafen.Repository.RepItem;
            // Repository items are accepted only when their tag marks a linkable selection.
            Zalrafen.Repository.SelectionInfo si = this.ddRepItem == null ? null : this.ddRepItem.Tag as Zalrafen.Repository.SelectionInfo;
            if (si == null || !si.IsLinkable) this.ddRepItem = null;
        }

        protected override void OnDragOver(DragEventArgs e)
        {
            base.OnDragOver(e);
            // The row under the pointer is marked as under the mouse.
            Point p = PointToClient(new Point(e.X, e.Y));
            // Reuses the mouse-move path so the hover outline follows the drag.
            OnMouseMove(new MouseEventArgs(MouseButtons.None, 0, p.X, p.Y, 0));
            // Shows Copy only for an accepted item over a place that has a link list.
            e.Effect = (this.ddToolBoxItem != null || this.ddRepItem != null) && DropTarget(e) != null ? DragDropEffects.Copy : DragDropEffects.None;
        }

        protected override void OnDragLeave(EventArgs e)
        {
            base.OnDragLeave(e);
            this.ddToolBoxItem = null;
            this.ddRepItem = null;
        }

        /// <summary>
        /// The node is linked into the first link list of the row it is dropped on, below the root on empty space.
        /// </summary>
        private ILinkList DropTarget(DragEventArgs e)
        {
            if (this.container == null || this.container.Root == null) return null;
            Row r = HitTest(PointToClient(new Point(e.X, e.Y)));
            // Empty space below the rows drops under the root.
            if (r == null) return this.container.Root.Out;
            // Returns the node's first link list; a node with none, or an unnamed row, cannot take
            // the drop.
            if (r.Node != null) foreach (ILinkList l in r.Node.LinkLists) return l;
            return null;
        }

        protected override void OnDragDrop(DragEventArgs e)
        {
            base.OnDragDrop(e);
            ILinkList target = DropTarget(e);
            try
            {
                // The return still runs the finally block, which clears the drag items.
                if (target == null || (this.ddToolBoxItem == null && this.ddRepItem == null)) return;
                Perform("Insert");
                IVComponent[] comps;
                if (this.ddToolBoxItem != null)
                    comps = new IVComponent[] { VDesigner.ToolBox.CreateInstance(Guid.Empty, this.ddToolBoxItem.TBItem.ItemType, this.container, "") };
                else
                    comps = Persistence.ImportSelection(this.ddRepItem.Repository.GetDataReader(this.ddRepItem), this.container, VDesigner.ZalrafenDesigner.UriManager, true,
                        delegate (object sender, UriCollectionEventArgs u)
                        {
                            // The resource dialog's result sets Cancel for the import.
                            u.Cancel = VDesigner.ZalrafenDesigner.ShowUriCollectionForm("Import Resources from Repository", u.UriCollection, UriCollectionFormSizes.Sizes, true, false);
                            u.UseOwner = VDesigner.ZalrafenDesigner.MainForm;
                        }, null) as IVComponent[];
                List<VLink> added = new List<VLink>();
                // Of an imported selection only its top nodes are linked; the nodes below them keep their links.
                foreach (IVComponent c in comps ?? new IVComponent[0])
                    if (c is VLinkable && ((VLinkable)c).Links.Count == 0) added.Add(target.LinkTo((VLinkable)c));
                SetSelection(added.ToArray());
                // Refresh tells the other editors of this container that it changed.
                VDesigner.NotifyEditors(this, EditorServiceType.Refresh, this.container);
            }
            catch (Exception ex)
            {
                VLog.Error("HE", "Error inserting Component", ex, VPopup.DesignOnly);
            }
            finally
            {
                // Always runs, so a failed or refused drop leaves no stale drag items behind.
                OnDragLeave(EventArgs.Empty);
            }
        }
        #endregion

        #region Mouse and keys
        private Row HitTest(Point p)
        {
            // Mouse points are shifted back by the pan to match the unpanned row bounds.
            p.Offset(-this.panPosition.X, -this.panPosition.Y);
            // A row's hit area spans from the left edge to the wider of the control and the row,
            // at full RowHeight, so clicks right of the name still hit.
            return this.rows.Find(r => new Rectangle(0, r.Bounds.Y, Math.Max(this.Width, r.Bounds.Right), RowHeight).Contains(p));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Row r = HitTest(e.Location);
            // Only a change of hovered row repaints and raises MouseOverChanged.
            if (r == this.mouseOverRow) return;
            this.mouseOverRow = r;
            this.Invalidate();
            if (this.MouseOverChanged != null) this.MouseOverChanged(this, EventArgs.Empty);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Takes focus so the key handling works after a click.
            this.Focus();
            Row r = HitTest(e.Location);
            if (r != null && r.Link != null)
            {
                if ((ModifierKeys & Keys.Control) != 0)
                {
                    // Ctrl toggles the link: Remove returns false when the link was not selected,
                    // and then it is added.
                    if (!this.selection.Remove(r.Link)) this.selection.Add(r.Link);
                    OnSelectedChanged();
                }
                else if (Array.IndexOf(this.selection.DirectLinks, r.Link) < 0 || e.Button == MouseButtons.Left)
                {
                    SetSelection(r.Link);
                }
            }
            else if (r != null && r.Node != null && r.Node != this.container.Root)
            {
                SetSelection(new VLinkable[] { r.Node });
            }
            else if (e.Button == MouseButtons.Left)
            {
                // A left click on empty space clears the selection; a right click there keeps it.
                SetSelection(new VLink[0]);
            }
            if (e.Button == MouseButtons.Right)
            {
                // Any row with a node, the root included, asks for its component menu; empty space
                // asks for the hierarchy menu.
                if (r != null && r.Node != null) { if (this.ComponentContext != null) this.ComponentContext(this, r.Node); }
                else if (this.ContextMenuOnHierarchy != null) this.ContextMenuOnHierarchy(this, EventArgs.Empty);
            }
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            Row r = HitTest(e.Location);
            if (r == null || r.Node == null) return;
            IVContainer sub = r.Node as IVContainer;
            IScenePort port = r.Node as IScenePort;
            // Containers and scene ports ask to open below; other nodes, or these when no one
            // handles WantDown, ask for the fast property editor.
            if ((sub != null || port != null) && this.WantDown != null) this.WantDown(this, new SubItemEventArgs(sub, port));
            else if (this.FastPropertyEditorOpenRequest != null) this.FastPropertyEditorOpenRequest(this, r.Node);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Clamped at 0 so the tree never scrolls below its top. For example, pan −30 with
            // ScrollPage 40 gives 0 on wheel up and −70 on wheel down.
            int y = Math.Min(0, this.panPosition.Y + Math.Sign(e.Delta) * this.ScrollPage);
            this.PanPosition = new Point(this.panPosition.X, y);
        }

        /// <summary>
        /// Backspace goes up to the parent container, F2 renames, Delete unlinks.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled) return;
            // Keys already handled by a base handler or listener are ignored. Rename needs exactly
            // one selected link. Up stops at the top, the same way as the wheel.
            if (e.KeyCode == Keys.Back && this.WantUp != null) this.WantUp(this, EventArgs.Empty);
            else if (e.KeyCode == Keys.F2 && this.selection.DirectLinksCount == 1) EditName(this.selection.DirectLinks[0]);
            else if (e.KeyCode == Keys.Delete) Delete();
            else if (e.KeyCode == Keys.Up) this.PanPosition = new Point(this.panPosition.X, Math.Min(0, this.panPosition.Y + this.ScrollArrow));
            else if (e.KeyCode == Keys.Down) this.PanPosition = new Point(this.panPosition.X, this.panPosition.Y - this.ScrollArrow);
        }
        #endregion
    }
}
