/*
 * Draws the current render layout as a grid-shaped tree of scene ports and scenes, and lets the
 * user select, open, drag and drop scenes onto ports. FullUpdate only arms a countdown; a 20 ms
 * timer later runs FullUpdateImmediate, which rebuilds SceneItem and PortItem objects from the
 * scene manager, links each scene to the port or host scene that holds it, and has the items write
 * Cell values into the shared cells array through Grow, SetLine, SetPort and SetScene. OnPaint
 * walks that array row by row at 21 pixels per row using the per-column widths, and the mouse and
 * drag handlers map pixels back to cells through GetCellAt. Selection and drag-over flags are set
 * later on the array elements in place.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.CModel;
using Zalrafen.Designer.Shared;
using TD.SandDock;
using TD.SandDock.Rendering;
using System.Drawing.Drawing2D;

namespace Zalrafen.Designer
{
    /// <summary>
    /// In the layout tree, columns alternate between port columns (even index, default 50 px) and
    /// scene columns (odd index, default 100 px), because each scene's ports go one column to its
    /// right and each port's scenes one further. Rows are a fixed 21 pixels high, and the grid
    /// origin is shifted by PanPosition both when painting and when hit testing.
    /// </summary>
    class StageEditorCtrl : PanControl
    {
        /// <summary>
        /// Bounds applied in OnMouseMove while a column is being resized; a drag that would make a
        /// column 450 pixels wide stops at 400.
        /// </summary>
        private const int MIN_WIDTH = 40;
        private const int MAX_WIDTH = 400;


        /// <summary>
        /// Initial widths that Grow gives to new columns: odd column indices get the scene width
        /// and even ones the port width, so columns 0 to 3 start as 50, 100, 50 and 100.
        /// </summary>
        private const int DEFAULT_WIDTH_PORTS = 50;
        private const int DEFAULT_WIDTH_SCENES = 100;


        /// <summary>
        /// Mouse gesture in progress. Selecting is entered on a single left press over a cell and
        /// becomes a drag once the pointer moves more than 2 pixels. ColumnResize is entered when
        /// the press lands in a column border band.
        /// </summary>
        private enum Action
        {
            None,
            ColumnResize,
            Selecting,
        }

        /// <summary>
        /// Empty cells are gaps. Line cells draw only a vertical connector at their left edge. Port
        /// and Scene cells draw a glyph, text and their own connector stubs.
        /// </summary>
        private enum CellType
        {
            Empty,
            Line,
            Port,
            Scene,
        }
        /// <summary>
        /// Cell is a struct stored in a two-dimensional array, so a change only sticks when it is
        /// made through the array element, as in cells[x, y].Select(...). A local copy, such as the
        /// ones in OnPaint or PerformDragDrop, can only be read. Index and MaxIndex give the cell's
        /// position among its siblings and decide which connector stubs are drawn. Object holds the
        /// PortItem or SceneItem that produced the cell.
        /// </summary>
        private struct Cell
        {
            public CellType Type;
            public int Index;
            public int MaxIndex;
            public string Text;
            public SceneTreeFlags Flags;
            public object Object;
            public bool ForceInactive;

            /// <summary>
            /// Resets the cell for reuse by ClearCells; Flags, Index and MaxIndex are not touched
            /// here.
            /// </summary>
            public void SetEmpty()
            {
                this.Type = CellType.Empty;
                this.Text = null;
                this.Object = null;
                this.ForceInactive = false;
            }

            /// <summary>
            /// ForceInactive and the flags are kept; DrawLine uses neither.
            /// </summary>
            public void SetLine()
            {
                this.Type = CellType.Line;
                this.Text = null;
                this.Object = null;
            }

            /// <summary>
            /// The flags passed here are only a starting value: the control's SetPort and SetScene
            /// call UpdateFlags right after, and it recomputes them.
            /// </summary>
            public void SetPort(int index, int maxIndex, string text, SceneTreeFlags flags, object port)
            {
                this.Type = CellType.Port;
                this.Index = index;
                this.MaxIndex = maxIndex;
                this.Text = text;
                this.Flags = flags;
                this.Object = port;
            }

            /// <summary>
            /// Object is expected to be a SceneItem. UpdateFlags, Select, DblClick and DoDragDrop
            /// each check its type and do nothing for a scene cell that holds anything else.
            /// </summary>
            public void SetScene(int index, int maxIndex, string text, SceneTreeFlags flags, object scene)
            {
                this.Type = CellType.Scene;
                this.Index = index;
                this.MaxIndex = maxIndex;
                this.Text = text;
                this.Flags = flags;
                this.Object = scene;
            }

            /// <summary>
            /// Starts a drag with the scene's SceneItem as the data object; PerformDragDrop reads
            /// it back with GetData(typeof(SceneItem)). Scene cells flagged Locked, whose port is
            /// not controllable, and all port cells return without dragging.
            /// </summary>
            public void DoDragDrop(StageEditorCtrl control)
            {
                if (this.Type != CellType.Scene) return;
                if (!(this.Object is SceneItem)) return;
                if ((this.Flags & SceneTreeFlags.Locked) != 0) return;
                SceneItem itm = (SceneItem)this.Object;
                control.DoDragDrop(itm, DragDropEffects.Move | DragDropEffects.Scroll);
            }

            /// <summary>
            /// UnselectAll clears Selected on every array cell, including this one when called
            /// through cells[x, y], so it has to run before Selected is set here. A valid scene
            /// puts its main container into the property editor and makes its port the layout
            /// manager's current port. A port puts itself into the property editor unless its
            /// owning scene is internal, and in either case it becomes the current port.
            /// </summary>
            public void Select(StageEditorCtrl control)
            {
                if (this.Type != CellType.Port && this.Type != CellType.Scene) return;
                control.UnselectAll();

                this.Flags |= SceneTreeFlags.Selected;

                if (this.Object is SceneItem && ((SceneItem)this.Object).scene != null && ((SceneItem)this.Object).scene.SceneValid)
                {
                    SceneItem itm = (SceneItem)this.Object;
                    VDesigner.PropertyEditor.SetSelectedObjects(new object[] { itm.scene.Scene.MainContainer }, false);

                    if (itm.scene.Port != null)
                        control.renderer.RenderLayoutManager.SetCurrentPort(itm.scene.Port);
                }
                else if (this.Object is PortItem && ((PortItem)this.Object).port != null)
                {
                    PortItem pItem = (PortItem)this.Object;
                    if (!pItem.ownerScene.scene.IsInternalScene)
                    {
                        VDesigner.PropertyEditor.SetSelectedObjects(new object[] { pItem.port }, false);
                    }
                    control.renderer.RenderLayoutManager.SetCurrentPort(pItem.port);
                }

                // Repaint so the Selected flag set above shows.
                control.Invalidate();
            }

            /// <summary>
            /// A scene cell loads its scene into the designer. A port cell whose port is a
            /// VComponent loads the VScene it is sited in, and selects the port in that document
            /// when the document is a SceneDocument2. Both paths then call FullUpdate, so Frame and
            /// Current follow the newly opened document. Exceptions that carry an INTERNAL data key
            /// are dropped; any other exception is logged with a dialog.
            /// </summary>
            public void DblClick(StageEditorCtrl control)
            {
                if (this.Type != CellType.Scene && this.Type != CellType.Port) return;

                if (this.Object is SceneItem && ((SceneItem)this.Object).scene != null && ((SceneItem)this.Object).scene.SceneValid)
                {
                    try
                    {
                        Global.ProjectManager.LoadScene(((SceneItem)this.Object).scene);
                        control.FullUpdate();
                    }
                    catch (Exception ex)
                    {
                        if (!ex.Data.Contains("INTERNAL"))
                            VLog.Error("MAIN", "Couldn't open scene", ex, VPopup.Dlg);
                    }
                }
                else if (this.Object is PortItem && ((PortItem)this.Object).port is VComponent)
                {
                    VScene scene = ((VComponent)((PortItem)this.Object).port).Site as VScene;
                    if (scene != null && scene.SceneHandle != null)
                    {
                        try
                        {
                            Global.ProjectManager.LoadScene(scene.SceneHandle);
                            IDocument doc = Global.ProjectManager.DocumentManager.GetDocument(scene.SceneHandle);
                            if (doc is SceneDocument2)
                                ((SceneDocument2)doc).SetSelection(((PortItem)this.Object).port);
                            control.FullUpdate();
                        }
                        catch (Exception ex)
                        {
                            if (!ex.Data.Contains("INTERNAL"))
                                VLog.Error("MAIN", "Couldn't open scene", ex, VPopup.Dlg);
                        }
                    }
                }
            }

            /// <summary>
            /// Recomputes the state flags and Text of a port or scene cell from the live objects.
            /// The control's SetPort and SetScene call it right after filling a cell, passing the
            /// scene of the active designer document and the layout manager's current port.
            /// </summary>
            public void UpdateFlags(ISceneHandle activeScene, IScenePort currentPort)
            {
                if (this.Type == CellType.Port && this.Object is PortItem)
                {
                    PortItem itm = (PortItem)this.Object;

                    SceneTreeFlags flags = this.Flags;

                    flags &= SceneTreeFlags.Locked;
                    flags &= SceneTreeFlags.Active;

                    // A port missing from the current layout gets null text, which DrawPort
                    // renders as a dotted placeholder box.
                    if (itm.port != null)
                    {
                        this.Text = itm.port.Name;

                        if (itm.port.Controllable == false)
                            flags |= SceneTreeFlags.Locked;

                        // ForceInactive overrides the port's own Active state, so a port under a
                        // scene without a port, or under a subscene or swarm entry, is drawn faded
                        // even when it is active.
                        if (!this.ForceInactive && itm.port.Active)
                            flags |= SceneTreeFlags.Active;

                        if (itm.port == currentPort)
                            flags |= SceneTreeFlags.Current;
                    }
                    else
                        this.Text = null;

                    this.Flags = flags;

                }
                else if (this.Type == CellType.Scene && this.Object is SceneItem)
                {
                    SceneItem itm = (SceneItem)this.Object;

                    SceneTreeFlags flags = this.Flags;

                    // Every flag derived below is cleared first. Bits other than these six, such
                    // as Selected, carry over from the previous value.
                    flags &= ~SceneTreeFlags.Frame;
                    flags &= ~SceneTreeFlags.Remote;
                    flags &= ~SceneTreeFlags.Locked;
                    flags &= ~SceneTreeFlags.Active;
                    flags &= ~SceneTreeFlags.Invalid;
                    flags &= ~SceneTreeFlags.Current;

                    // The cached usedBy is refreshed from the handle on each call, so Frame
                    // (opened in the designer) and Remote reflect the current users rather than
                    // the value captured when the item was built.
                    itm.usedBy = itm.scene.UsedBy;
                    this.Text = itm.scene.GetDisplayName(false, true); 

                    if (itm.scene.Port != null && itm.scene.Port.Controllable == false)
                        flags |= SceneTreeFlags.Locked;

                    if ((itm.usedBy & SceneUserType.Designer) != 0)
                        flags |= SceneTreeFlags.Frame;

                    if ((itm.usedBy & (SceneUserType.RemoteRoot | SceneUserType.RemoteScene)) != 0)
                        flags |= SceneTreeFlags.Remote;

                    // itm.active is set only when FullUpdateImmediate found the scene's port in
                    // the port table. Scenes placed by ordinal keep it false, and subscenes and
                    // swarm entries are forced inactive, so all of these draw faded.
                    if (!this.ForceInactive && itm.active)
                        flags |= SceneTreeFlags.Active;

                    if (itm.scene.SceneValid == false)
                        flags |= SceneTreeFlags.Invalid;

                    // Current marks the scene shown in the designer's active document; the match
                    // is decided by the handle's Equals.
                    if (activeScene != null && this.Object is SceneItem && activeScene.Equals(((SceneItem)this.Object).scene))
                        flags |= SceneTreeFlags.Current;

                    this.Flags = flags;
                }
            }

            /// <summary>
            /// Builds the hover text from the flags UpdateFlags set, so it agrees with what the
            /// cell shows. A scene's text gives its instance ID and users and says whether double
            /// click and drag apply; a port's text says whether it is managed (Locked). Empty and
            /// Line cells, and items without a handle, give null, which OnMouseMove passes straight
            /// to SetToolTip.
            /// </summary>
            public string GetToolTip()
            {
                if (this.Type == CellType.Scene)
                {
                    SceneItem itm = this.Object as SceneItem;
                    if (itm != null && itm.scene != null)
                    {
                        StringBuilder sb = new StringBuilder();
                        
                        sb.AppendFormat("Scene '{0}' InstanceID = {1}", itm.scene.GetDisplayName(true, true), itm.scene.InstanceId);

                        if ((this.Flags & SceneTreeFlags.Active) != 0)
                            sb.AppendFormat(" (Active)");
                        else
                            sb.AppendFormat(" (Inactive)");

                        if ((this.Flags & SceneTreeFlags.Current) != 0)
                            sb.AppendFormat("\ncurrent Document in Designer.");
                        else if ((this.Flags & SceneTreeFlags.Frame) != 0)
                            sb.AppendFormat("\nopened in Designer.");

                        if ((this.Flags & SceneTreeFlags.Remote) != 0)
                            sb.AppendFormat("\naccessed by Remoting.");

                        if ((this.Flags & SceneTreeFlags.Locked) != 0)
                            sb.AppendFormat("\nloaded by a Scene Port node.");

                        sb.Append("\n\nClick to select this Scene in Property Editor");

                        if ((this.Flags & SceneTreeFlags.Frame) == 0)
                            sb.Append(", double click to open Scene for editing.");
                        else
                            sb.Append(".");

                        if ((this.Flags & SceneTreeFlags.Locked) == 0)
                            sb.AppendFormat("\nDrag&Drop this Scene to a valid Managed Port");

                        return sb.ToString();
                    }
                }
                else if (this.Type == CellType.Port)
                {
                    PortItem itm = this.Object as PortItem;
                    if (itm != null && itm.port != null)
                    {
                        StringBuilder sb = new StringBuilder();
                        if ((this.Flags & SceneTreeFlags.Locked) != 0)
                            sb.AppendFormat("Managed Scene Port '{0}' (#{1})", itm.port.Name, itm.port.Ordinal);
                        else
                            sb.AppendFormat("Scene Port '{0}' (#{1})", itm.port.Name, itm.port.Ordinal);

                        if ((this.Flags & SceneTreeFlags.Active) != 0)
                            sb.AppendFormat(" (Active)");
                        else
                            sb.AppendFormat(" (Inactive)");

                        if (itm.ownerScene.scene.IsInternalScene)
                            sb.Append("\n\nClick to select this Port in Property Editor.");
                        else
                            sb.Append("\n\nClick to select this Port in Property Editor, double click to open Scene this port belongs to.");
                        if ((this.Flags & SceneTreeFlags.Locked) == 0)
                            sb.AppendFormat("\nAssign a Scene by Drag&Drop it to this Port.");
                        return sb.ToString();
                    }
                    else if (this.Index >= 0)
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.AppendFormat("Scene Port (#{0}) is not available in the current Layout.", this.Index);
                        return sb.ToString();
                    }
                }

                return null;
            }

        }

        /// <summary>
        /// Tree node for one scene handle, built by FullUpdateImmediate. ports holds one PortItem
        /// per ordinal, subScenes the hosted scenes that are not placed on a port, ownerScene the
        /// host, and cell the grid position of the scene's own cell, or (-1, -1) when it has none.
        /// </summary>
        private class SceneItem
        {
            public ISceneHandle scene;
            public SceneUserType usedBy;
            public List<PortItem> ports;
            public bool active;
            public List<SceneItem> subScenes;
            public SceneItem ownerScene;
            public Point cell;

            /// <summary>
            /// Walks the scene's port indexer from ordinal 0 and stops at the first null port at or
            /// past maxPorts, so every ordinal below maxPorts gets a PortItem even when its port is
            /// null. Example: maxPorts 3 with ports at 0 and 2 gives three items, the middle one
            /// with a null port. With maxPorts 0, as for non-layout scenes, the walk ends at the
            /// first gap. Each non-null port also goes into allPorts, whose Add throws if the port
            /// is already there.
            /// </summary>
            public SceneItem(ISceneHandle scene, int maxPorts, Dictionary<IScenePort, PortItem> allPorts)
            {
                this.scene = scene;
                this.usedBy = scene.UsedBy;
                this.ports = new List<PortItem>();
                this.subScenes = new List<SceneItem>();

                for (int i = 0; ; ++i)
                {
                    IScenePort p = this.scene[i];
                    if (p == null && maxPorts <= i)
                        break;

                    PortItem portItm = new PortItem(this, i, p);
                    this.ports.Add(portItm);
                    if (p != null)
                        allPorts.Add(p, portItm);
                }
            }

            public void Sort()
            {
                // No Sorting for now
            }

            /// <summary>
            /// Selects the scene's own cell unless it has none or is already selected, which skips
            /// the property editor and current-port updates that Select performs.
            /// </summary>
            public void SelectCell(StageEditorCtrl tree)
            {
                if (this.cell.X < 0 || this.cell.Y < 0)
                    return;
                if ((tree.cells[this.cell.X, this.cell.Y].Flags & SceneTreeFlags.Selected) == 0)
                    tree.cells[this.cell.X, this.cell.Y].Select(tree);

            }

            /// <summary>
            /// Writes this scene's subtree into the grid with its own cell at column x and row y,
            /// and advances y to the last row the subtree uses. Ports go one column to the right of
            /// the scene, or at x itself when createSelf is false as for the layout. Each port's
            /// scenes go one column further right, and subScenes are listed below the ports in the
            /// port column. index and maxIndex are this node's position among its siblings, used
            /// for connector drawing.
            /// </summary>
            public void CreateCells(StageEditorCtrl tree, int x, ref int y, int index, int maxIndex, bool createSelf, bool showPorts, ISceneHandle activeScene, IScenePort currentPort, bool forceInactive)
            {
                int scx = this.subScenes.Count;
                this.cell = new Point(-1, -1);
                if (createSelf)
                {
                    // A scene without a port is drawn inactive, together with everything under it.
                    forceInactive = forceInactive || (this.scene.Port == null);
                    tree.Grow(x, y);
                    tree.SetScene(x, y, index, maxIndex, this.scene.GetDisplayName(false, true), SceneTreeFlags.None, this, activeScene, currentPort, forceInactive);
                    this.cell = new Point(x, y);
                    x++;
                }

                int c = this.ports.Count;

                for (int i = 0; i < c; ++i)
                {
                    // Ports are separated by one connector row: after a port that is not the last,
                    // y advances once and Line cells fill from there up to just below the port's
                    // row, and the next port adds one more row. Example with two empty ports at x
                    // = 0, y = 0: port 0 goes at row 0, a Line at row 1 and port 1 at row 2. A
                    // deeper subtree gets Line cells along all of its extra rows.
                    if (i > 0) ++y;

                    int pos = y;
                    // maxIndex also counts the subscenes (c + scx), so the last port still draws a
                    // connector downward when subscenes follow it.
                    this.ports[i].CreateCells(tree, x, ref y, i, c + scx, showPorts, activeScene, currentPort, forceInactive);

                    if (i < c - 1)
                    {
                        y++;
                        for (int a = y; a > pos; --a)
                            tree.SetLine(x, a);
                    }
                }

                // Subscenes start one row below the last port's subtree. The upward fill turns
                // Empty cells in column x into Line cells until it meets an occupied cell, joining
                // the subscene list to the column's connector. The first subscene's SetScene then
                // overwrites the Line at its own row.
                if (scx > 0)
                {
                    ++y;
                    int start = y;
                    tree.Grow(x, start);
                    for (; start > 0 && tree.cells[x, start].Type == CellType.Empty; --start)
                        tree.SetLine(x, start);
                    for (int i = 0; i < scx; ++i)
                    {
                        if (i > 0) ++y;

                        int pos = y;
                        // Subscenes always get their own cell, are forced inactive, and take
                        // indices after the ports.
                        this.subScenes[i].CreateCells(tree, x, ref y, c + i, c + scx, true, true, activeScene, currentPort, true);
                        if (i < scx - 1)
                        {
                            // Unlike ports, a subscene starts on the row right after the previous
                            // subtree, and the Line fill covers only that subtree's extra rows.
                            for (int a = y; a > pos; --a)
                                tree.SetLine(x, a);
                        }
                    }
                }


            }



        }

        /// <summary>
        /// Tree node for one port ordinal of a scene; port is null when that ordinal is not
        /// present. scenes holds the scenes that FullUpdateImmediate assigned to this port, and
        /// cell the port's grid position or (-1, -1).
        /// </summary>
        private class PortItem
        {
            public SceneItem ownerScene;
            public int ordinal;
            public IScenePort port;
            public List<SceneItem> scenes;
            public Point cell;

            public PortItem(SceneItem ownerScene, int ordinal, IScenePort port)
            {
                this.ownerScene = ownerScene;
                this.ordinal = ordinal;
                this.port = port;
                this.scenes = new List<SceneItem>();
            }

            public void Sort()
            {
                // No Sorting for now
            }

            public void SelectCell(StageEditorCtrl tree)
            {
                if (this.cell.X < 0 || this.cell.Y < 0)
                    return;
                if ((tree.cells[this.cell.X, this.cell.Y].Flags & SceneTreeFlags.Selected) == 0)
                    tree.cells[this.cell.X, this.cell.Y].Select(tree);

            }   
             

            /// <summary>
            /// Places the port cell at column x and stacks its assigned scenes in the next column,
            /// starting on the port's own row. Each scene's subtree takes as many rows as it needs,
            /// and Line cells fill the rows between one scene and the next. forceInactive is passed
            /// down, so scenes under a faded port stay faded.
            /// </summary>
            public void CreateCells(StageEditorCtrl tree, int x, ref int y, int index, int maxIndex, bool createSelf, ISceneHandle activeScene, IScenePort currentPort, bool forceInactive)
            {
                this.cell = new Point(-1, -1);
                if (createSelf)
                {
                    tree.Grow(x, y);
                    tree.SetPort(x, y, index, maxIndex, this.port != null ? this.port.Name : null, SceneTreeFlags.None, this, activeScene, currentPort, forceInactive);
                    this.cell = new Point(x, y);
                    x++;
                }

                int c = this.scenes.Count;
                for (int i = 0; i < c; ++i)
                {
                    if (i > 0) ++y;

                    int pos = y;
                    // Child scenes always draw their own cell and their ports.
                    this.scenes[i].CreateCells(tree, x, ref y, i, c, true, true, activeScene, currentPort, forceInactive);

                    if (i < c - 1)
                    {
                        for (int a = y; a > pos; --a)
                            tree.SetLine(x, a);
                    }
                }
            }
        }


        #region Members

        /// <summary>
        /// lineColor and hotColor are replaced from the style in the constructor. remoteColor fills
        /// the small Remote marker on scene glyphs.
        /// </summary>
        Color remoteColor = Color.Red;
        Color managedColor = Color.Empty;
        Color activeColor = Color.LightGray;
        Color lineColor = Color.LightGray;
        Color hotColor = Color.Black;
        Color selectColor = Color.Orange;


        /// <summary>
        /// stringFmt left-aligns scene names and stringFmtPorts right-aligns port names. Both trim
        /// with an ellipsis and never wrap, so the text stays within its 21-pixel row.
        /// </summary>
        StringFormat stringFmt;
        StringFormat stringFmtPorts;
        Image imgLockSmall;
        Font bold;


        private VRenderer renderer;
        private System.Windows.Forms.Timer timer;
        private ToolTip tooltip;
        /// <summary>
        /// Grid indexed as [column, row], null until the first Grow. widths holds one pixel width
        /// per column, and Grow keeps its length equal to the grid's first dimension.
        /// </summary>
        private Cell[,] cells;
        private int[] widths;
        private Action action = Action.None;
        /// <summary>
        /// Cell under the pointer in grid coordinates, or (-1, -1). OnMouseMove and PerformDragDrop
        /// set it through SetOverCell, and the click, drag and paint code read it. resizeColumn is
        /// the column whose right border is under the pointer, or -1, and the same GetCellAt calls
        /// write it.
        /// </summary>
        private Point overCell = new Point(-1, -1);
        private int resizeColumn;
        /// <summary>
        /// Pointer position and column width at the moment a resize began; the new width is the
        /// start width plus the horizontal distance moved.
        /// </summary>
        private Point resizeStarted;
        private int columnStartedWidth;
        private Point selectingStarted;
        private Point lastToolTipCell;

        /// <summary>
        /// Lookup tables rebuilt on each FullUpdateImmediate: scene handle to item, InstanceId to
        /// item (used to resolve a scene's PortSceneID), and port to item (filled by the SceneItem
        /// constructor). swarm collects scenes that could not be attached to any port; they are
        /// drawn below the layout tree.
        /// </summary>
        private Dictionary<ISceneHandle, SceneItem> allScenes = new Dictionary<ISceneHandle, SceneItem>();
        private Dictionary<String, SceneItem> allInstanceIDs = new Dictionary<string, SceneItem>();
        private Dictionary<IScenePort, PortItem> allPorts = new Dictionary<IScenePort, PortItem>();
        private List<SceneItem> swarm = new List<SceneItem>();
        /// <summary>
        /// Ensures the property editor handler is subscribed only once, on the first rebuild where
        /// the editor exists.
        /// </summary>
        private bool propEventsRegistered = false;

        #endregion

        /// <summary>
        /// Assigning a different renderer cancels any gesture, moves the four layout-manager
        /// subscriptions from the old renderer to the new one and empties the grid. A non-null new
        /// renderer then schedules a rebuild. Assigning the same renderer does nothing.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public VRenderer Renderer
        {
            get
            {
                return this.renderer;
            }
            set
            {
                if (this.renderer != value)
                {
                    if (this.renderer != null)
                    {
                        this.action = Action.None;

                        this.renderer.RenderLayoutManager.LayoutIndexChanged -= new EventHandler(RenderLayoutManager_LayoutIndexChanged);
                        this.renderer.RenderLayoutManager.LayoutNamesChanged -= new EventHandler(RenderLayoutManager_LayoutNamesChanged);
                        this.renderer.RenderLayoutManager.PortIndexChanged -= new EventHandler(RenderLayoutManager_PortIndexChanged);
                        this.renderer.RenderLayoutManager.PortNamesChanged -= new EventHandler(RenderLayoutManager_PortNamesChanged);
                        this.ClearCells();
                    }

                    this.renderer = value;

                    if (this.renderer != null)
                    {
                        this.renderer.RenderLayoutManager.LayoutIndexChanged += new EventHandler(RenderLayoutManager_LayoutIndexChanged);
                        this.renderer.RenderLayoutManager.LayoutNamesChanged += new EventHandler(RenderLayoutManager_LayoutNamesChanged);
                        this.renderer.RenderLayoutManager.PortIndexChanged += new EventHandler(RenderLayoutManager_PortIndexChanged);
                        this.renderer.RenderLayoutManager.PortNamesChanged += new EventHandler(RenderLayoutManager_PortNamesChanged);

                        this.FullUpdate();
                    }
                }
            }
        }

        #region SceneEvent (Fulll/Partial Update)

        /// <summary>
        /// Scene events can arrive off the UI thread, so they are marshalled with BeginInvoke and
        /// the rebuild request runs on the control's thread. Tracking error and statistic events
        /// are ignored, and nothing happens before the control is created.
        /// </summary>
        private void SceneManager_SceneEvent(SceneEventType eventType, ISceneHandle scene, ISceneUser user, object data, object data2)
        {
            if (this.Created)
            {
                if (eventType == SceneEventType.TrackingError || eventType == SceneEventType.TrackingStatistic)
                    return;

                if (this.InvokeRequired)
                {
                    BeginInvoke(new SceneEventHandler(this.SceneManager_SceneEvent_MainThread), new object[] { eventType, scene, user, data, data2 });
                }
                else
                {
                    this.SceneManager_SceneEvent_MainThread(eventType, scene, user, data, data2);
                }
            }
        }

        /// <summary>
        /// Every scene event that gets this far schedules a full rebuild; the event details are not
        /// used.
        /// </summary>
        private void SceneManager_SceneEvent_MainThread(SceneEventType eventType, ISceneHandle scene, ISceneUser user, object data, object data2)
        {
            if (this.Created)
            {
                this.FullUpdate();
            }
        }

        /// <summary>
        /// Layout and port changes on the renderer's layout manager, handled here and below, all
        /// schedule a full rebuild.
        /// </summary>
        private void RenderLayoutManager_PortNamesChanged(object sender, System.EventArgs e)
        {
            if (this.Created)
            {
                this.FullUpdate();
            }
        }

        private void RenderLayoutManager_PortIndexChanged(object sender, System.EventArgs e)
        {
            if (this.Created)
            {
                this.FullUpdate();
            }
        }

        private void RenderLayoutManager_LayoutNamesChanged(object sender, System.EventArgs e)
        {
            if (this.Created)
            {
                this.FullUpdate();
            }
        }

        private void RenderLayoutManager_LayoutIndexChanged(object sender, System.EventArgs e)
        {
            if (this.Created)
            {
                this.FullUpdate();
            }
        }

        #endregion


        /// <summary>
        /// Sets up the text formats, the bold font and the colors. Outside design mode it then
        /// starts the 20 ms timer that drives delayed rebuilds and subscribes to the static scene
        /// event. The lock image is read from the assembly's manifest resource stream.
        /// </summary>
        public StageEditorCtrl()
        {
            this.stringFmt = (StringFormat)StringFormat.GenericDefault.Clone();
            this.stringFmt.Alignment = StringAlignment.Near;
            this.stringFmt.LineAlignment = StringAlignment.Center;
            this.stringFmt.Trimming = StringTrimming.EllipsisCharacter;
            this.stringFmt.FormatFlags |= StringFormatFlags.NoWrap;

            this.stringFmtPorts = (StringFormat)this.stringFmt.Clone();
            this.stringFmtPorts.Alignment = StringAlignment.Far;

            bold = new Font(this.Font, FontStyle.Bold);


            this.ForeColor = ZalrafenStyle.DefaultForeColor;
            lineColor = this.ForeColor;
            hotColor = ZalrafenStyle.DefaultSelectedForeColor;

            // Starting overCell at (-1, -1) means no cell is hovered until the first mouse move.
            SetOverCell(new Point(-1, -1));
            this.AllowDrop = true;

            this.tooltip = new ToolTip();

            if (!this.DesignMode)
            {
                timer = new System.Windows.Forms.Timer();
                timer.Interval = 20;
                timer.Enabled = true;
                timer.Tick += new EventHandler(this.timer_Tick);

                SceneUserBase.SceneEvent += new SceneEventHandler(this.SceneManager_SceneEvent);
            }


            this.imgLockSmall = System.Drawing.Image.FromStream(this.GetType().Assembly.GetManifestResourceStream("Images.LockSmall.png"));
        }

        /// <summary>
        /// Releases the rebuild timer and the tooltip when disposing, then lets the base class
        /// dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.timer != null)
                    this.timer.Dispose();
                this.timer = null;

                if (this.tooltip != null)
                    this.tooltip.Dispose();
                this.tooltip = null;
            }
            base.Dispose(disposing);
        }



        void PropertyEditor_SelectedObjectsChanged(object sender, EventArgs e)
        {
        }

        #region Overrided Painting (OnPaint)

        /// <summary>
        /// Takes colors from the new docking view style before the base class handles the change.
        /// </summary>
        protected override void OnViewStyleChanged(ViewStyle viewStyle)
        {
            this.activeColor = ZalrafenStyle.TabTopGradientColor;

            this.selectColor = viewStyle.Selected1.Color;
            base.OnViewStyleChanged(viewStyle);
        }

        /// <summary>
        /// Paints every cell at 21 pixels per row, shifted by PanPosition, and records in EditArea
        /// the extent of the non-empty cells. Example: with widths 50 and 100 and a Port at (1, 2),
        /// drawing reaches x = 150 and y = 63, so EditArea becomes 150 by 63 unless other cells
        /// reach further.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            this.activeColor = ZalrafenStyle.TabTopGradientColor;

            if (this.cells == null)
            {
                // Without a grid the edit area is a single pixel and nothing is drawn.
                this.EditArea = new Rectangle(0, 0, 1, 1);
                return;
            }
            
            Graphics gx = e.Graphics;

            gx.TranslateTransform(this.PanPosition.X, this.PanPosition.Y);

            int maxX = cells.GetLength(0);
            int maxY = cells.GetLength(1);
             
            int ry = 0;
            int rx = 0;

            int mx = 1, my = 1;

            for (int y = 0; y < maxY; y++)
            {
                    
                rx = 0;
                bool atLeastOneDrawn = false;

                for (int x = 0; x < maxX; x++)
                {
                    Cell cell = this.cells[x, y];
                    atLeastOneDrawn = false;
                    // Hot is never kept in the stored flags. It is added here only for the cell
                    // under the pointer, so the hover highlight follows overCell without a
                    // rebuild.
                    SceneTreeFlags flags = cell.Flags & ~SceneTreeFlags.Hot;
                    

                    Rectangle r = new Rectangle(rx, ry, widths[x], 21);

                    switch (cell.Type)
                    {
                        case CellType.Empty:
                            DrawEmpty(e.Graphics, r, flags);
                            break;

                        case CellType.Line: 
                            DrawLine(e.Graphics, r);
                            atLeastOneDrawn = true;
                            break;

                        case CellType.Port:
                            if (overCell.X == x && overCell.Y == y)
                                flags |= SceneTreeFlags.Hot;
                            DrawPort(e.Graphics, r, cell.Index, cell.MaxIndex, cell.Text, flags);
                            atLeastOneDrawn = true;
                            break;

                        case CellType.Scene:
                            if (overCell.X == x && overCell.Y == y)
                                flags |= SceneTreeFlags.Hot;
                            DrawScene(e.Graphics, r, cell.Index, cell.MaxIndex, cell.Text, flags);
                            atLeastOneDrawn = true;
                            break;
                    }

                    rx += widths[x];

                    // Only Line, Port and Scene cells extend mx and my; empty trailing columns and
                    // rows, which exist because Grow rounds sizes up to multiples of 4, do not
                    // count.
                    if (atLeastOneDrawn)
                    {
                        if (rx > mx)
                            mx = rx;

                        if (ry + 21 > my)
                            my = ry + 21;
                    }

                }
                ry += 21;
            }

            this.EditArea = new Rectangle(0, 0, mx, my);
            base.OnPaint(e);
        }

        /// <summary>
        /// Empty cells draw nothing except a dotted rectangle while a scene is dragged over them,
        /// which PerformDragDrop allows for the empty cell to the right of a port.
        /// </summary>
        private void DrawEmpty(Graphics g, Rectangle r, SceneTreeFlags flags)
        {
            r.X += 3;
            r.Y -= 1;
            r.Width -= 4;

            Color sceneColor = this.ForeColor;

            if ((flags & SceneTreeFlags.DragOver) != 0)
            {
                Rectangle r2 = r;
                r2.Inflate(-1, -1);
                r2.Width--;

                Pen p = new Pen(sceneColor);
                p.DashStyle = DashStyle.Dot;

                g.DrawRectangle(p, r2);
            }

        }
 
        /// <summary>
        /// Draws the vertical connector at the cell's original left edge, the same x at which
        /// DrawPort and DrawScene draw their sibling stubs. Stacked Line cells therefore join those
        /// stubs into one continuous line.
        /// </summary>
        private void DrawLine(Graphics g, Rectangle r)
        {
            r.X += 3;
            r.Y -= 1;
            r.Width -= 4;

            Pen plineColor = new Pen(this.lineColor);

            int x = r.X - 3;
            g.DrawLine(new Pen(this.ForeColor), x, r.Y + 1, x, r.Bottom);

        }

        /// <summary>
        /// Draws a scene cell: a tab-like frame for scenes opened in the designer, the name, a
        /// small glyph at the left, connector stubs toward the parent column and the siblings, and
        /// a translucent overlay when the scene is inactive.
        /// </summary>
        private void DrawScene(Graphics g, Rectangle r, int index, int maxIndex, string text, SceneTreeFlags flags)
        {
            r.X += 3;
            r.Y -= 1;
            r.Width -= 6;

            Color sceneColor = this.ForeColor;
            if ((flags & SceneTreeFlags.Hot) != 0)
                sceneColor = this.hotColor;

            Color textColor = this.ForeColor;
            if ((flags & SceneTreeFlags.Hot) != 0)
                textColor = this.hotColor;

            Pen plineColor = new Pen(this.lineColor);

            Rectangle tr = r;
            tr.Height = 20;
            tr.Inflate(-3, -2);
            tr.Y++;
            

            // The Frame background copies the document tabs of the docking renderer in use, with
            // the gradient and borders of its normal, hot or selected tab; Current takes
            // precedence over Hot. Any other renderer gets a plain rectangle in the text color.
            if ((flags & SceneTreeFlags.Frame) != 0)
            {
                Rectangle r2 = r;
                r2.Inflate(-2, -2);

                if (ZalrafenStyle.DockingRenderer is Office2007Renderer)
                {
                    Office2007Renderer o2007R = (Office2007Renderer)ZalrafenStyle.DockingRenderer;

                    LinearGradientBrush b = new LinearGradientBrush(r2, Color.Black, Color.White, LinearGradientMode.Vertical);
                    b.InterpolationColors = o2007R.DocumentNormalTabBackground;
                    Color col1 = o2007R.DocumentNormalTabInnerBorder;
                    Color col2 = o2007R.DocumentNormalTabOuterBorder;

                    if ((flags & SceneTreeFlags.Hot) != 0)
                    {
                        b.InterpolationColors = o2007R.DocumentHotTabBackground;
                        col1 = o2007R.DocumentHotTabInnerBorder;
                        col2 = o2007R.DocumentHotTabOuterBorder;
                    }
                    if ((flags & SceneTreeFlags.Current) != 0)
                    {
                        b.InterpolationColors = o2007R.DocumentSelectedTabBackground;
                        col1 = o2007R.DocumentSelectedTabInnerBorder;
                        col2 = o2007R.DocumentSelectedTabOuterBorder;
                    }

                    g.FillRectangle(b, r2);
                    g.DrawRectangle(new Pen(col1), r2);
                    r2.Inflate(1, 1);
                    g.DrawRectangle(new Pen(col2), r2);
                }
                else if (ZalrafenStyle.DockingRenderer is WhidbeyRenderer)
                {
                    WhidbeyRenderer whidbeyR = (WhidbeyRenderer)ZalrafenStyle.DockingRenderer;


                    Color col1 = SystemColors.ControlLightLight;
                    Color col2 = whidbeyR.DocumentStripBackgroundColor1;

                    if ((flags & SceneTreeFlags.Current) != 0)
                    {
                        col2 = SystemColors.ControlLightLight;
                    }

                    LinearGradientBrush b = new LinearGradientBrush(r2, col1, col2, LinearGradientMode.Vertical);

                    g.FillRectangle(b, r2);
                }
                else
                {
                    g.DrawRectangle(new Pen(textColor), r2);
                }
            }

            if (text != null)
            {
                // The text starts 10 pixels in to leave room for the glyph, and is skipped when
                // the column is too narrow to leave it any width.
                Rectangle tr2 = tr;
                tr2.Width -= 10;
                tr2.X += 10;

                if (tr2.Width > 0)
                    g.DrawString(text, (flags & SceneTreeFlags.Current) == 0 ? this.Font : this.bold, new SolidBrush(textColor), tr2, stringFmt);
            }

            // The glyph is a two-pixel vertical bar 13 pixels high with a two-pixel stub to the
            // right at mid height, drawn red for a scene that is not valid. Remote scenes add a 3
            // by 3 square beside it.
            Color penColor = ((flags & SceneTreeFlags.Invalid) == 0) ? sceneColor : Color.Red;
            Pen p = new Pen(penColor);
            int x = r.X + 4;
            int y = r.Y + 4;

            int h = 13;
            g.DrawLine(p, x, y, x++, y + h);
            g.DrawLine(p, x, y, x++, y + h);

            y = r.Y + 10;
            g.DrawLine(p, x, y, x + 4, y++);
            g.DrawLine(p, x, y, x + 4, y++);

            if ((flags & SceneTreeFlags.Remote) != 0)
                g.FillRectangle(new SolidBrush(this.remoteColor), x + 2, y + 2, 3, 3);


            // Connector stubs are drawn at mid height (top + 10) around the cell's original left
            // edge. The first sibling draws a longer horizontal stub reaching back into the
            // parent's column. Later siblings draw a shorter stub plus a vertical line up to the
            // cell top, and every sibling except the last draws a vertical line down into the next
            // row, where Line cells or the next sibling continue it. Example: index 1 of 3 draws
            // up, across and down.
            x = r.X - 6;
            y = r.Y + 10;

            if (index == 0)
            {
                g.DrawLine(plineColor, x, y, x + 7, y);
                x += 3;
            }
            else
            {
                x += 3;
                g.DrawLine(plineColor, x, y, x + 4, y);
            }
            if (index > 0)
            {
                g.DrawLine(plineColor, x, r.Y, x, y);
            }
            if (index < maxIndex - 1)
            {
                g.DrawLine(plineColor, x, y, x, y + 11);
            }


            // Inactive cells are washed out by painting the background color at alpha 160 over
            // them.
            if ((flags & SceneTreeFlags.Active) == 0)
            {
                g.FillRectangle(new SolidBrush(Color.FromArgb(160, this.BackColor)), r.X + 1, r.Y + 1, r.Width - 1, 20);
            }

        }

        /// <summary>
        /// Draws a port cell: a right-aligned name with an optional tinted lock icon and a leader
        /// line filling the space to its left, or a dotted box when the port is absent. It then
        /// adds a plug glyph at the right edge, the same sibling connectors as DrawScene, a
        /// drag-over outline and the inactive overlay.
        /// </summary>
        private void DrawPort(Graphics g, Rectangle r, int index, int maxIndex, string text, SceneTreeFlags flags)
        {
            r.X += 3;
            r.Y -= 1;
            r.Width -= 4;


            Color sceneColor = this.ForeColor;
            if ((flags & SceneTreeFlags.Hot) != 0)
                sceneColor = this.hotColor;

            Color textColor = this.ForeColor;
            if ((flags & SceneTreeFlags.Hot) != 0)
                textColor = this.hotColor;

            Pen plineColor = new Pen(this.lineColor);

            Rectangle tr = r;
            tr.Height = 20;
            tr.Inflate(-3, -2);
            tr.Y++;

            if (text != null)
            {
                Rectangle tr2 = tr;
                tr2.Width -= 4;

                int lockOffset = 0;

                if ((flags & SceneTreeFlags.Locked) != 0)
                {
                    // The lock image is drawn 9 by 9 through a color matrix that scales its red,
                    // green, blue and alpha by the text color, so it follows the normal or hot
                    // text color. The text area then moves 8 pixels to the right.
                    Rectangle imgRect = new Rectangle(tr.X, tr.Y + 3, 9, 9);
                    ImageAttributes imgAtr = new ImageAttributes();
                    ColorMatrix clrMat = new ColorMatrix();
                    clrMat.Matrix00 = (float)textColor.R / 255;
                    clrMat.Matrix11 = (float)textColor.G / 255;
                    clrMat.Matrix22 = (float)textColor.B / 255;
                    clrMat.Matrix33 = (float)textColor.A / 255;
                    clrMat.Matrix44 = 1;

                    imgAtr.SetColorMatrix(clrMat);
                    g.DrawImage(this.imgLockSmall, imgRect, 0, 0, 9, 9, GraphicsUnit.Pixel, imgAtr);

                    tr2.X += 8;
                    tr2.Width -= 8;
                    lockOffset = 3;
                }

                Font drawFont = (flags & SceneTreeFlags.Current) == 0 ? this.Font : this.bold;
                // The leader line runs from the left of the text area to where the right-aligned
                // text begins, using the measured text width. Example: text area at X 10 and 40
                // wide, text 25 wide, no lock: the line goes from 9 to 24. When the text fills the
                // area the line is skipped.
                SizeF stringsize = g.MeasureString(text, drawFont, tr2.Width, stringFmtPorts);

                int lineY = tr2.Y + 7;

                int lx1 = tr2.X - 1 + lockOffset;
                int lx2 = tr2.X - 1 + tr2.Width - (int)stringsize.Width;
                if (lx2 > lx1)
                    g.DrawLine(plineColor, lx1, lineY, lx2, lineY);

                g.DrawString(text, drawFont, new SolidBrush(textColor), tr2, stringFmtPorts);

            }
            else
            {
                Rectangle rv = tr;
                rv.Width -= 2;
                rv.Height -= 1;

                Pen p = new Pen(textColor);
                p.DashStyle = DashStyle.Dot;
                g.DrawRectangle(p, rv);

            }

            // The plug is a two-pixel vertical bar 17 pixels high, six pixels from the cell's
            // right edge, with short ticks at its top and bottom pointing right, toward the scene
            // column.
            Pen plugColor = new Pen(sceneColor);
            int x = r.Right - 6;
            int y = r.Y + 2;
            int h = 17;

            g.DrawLine(plugColor, x, y, x++, y + h);
            g.DrawLine(plugColor, x, y, x++, y + h);

            g.DrawLine(plugColor, x, y, x + 1, y++);
            g.DrawLine(plugColor, x, y, x + 1, y++);

            y += (h - 3);

            g.DrawLine(plugColor, x, y, x + 1, y++);
            g.DrawLine(plugColor, x, y, x + 1, y++);

            x = r.X - 6;
            y = r.Y + 10;
            if (index == 0)
            {
                g.DrawLine(new Pen(this.ForeColor), x, y, x + 7, y);
                x += 3;
            }
            else
            {
                x += 3;
                g.DrawLine(plineColor, x, y, x + 4, y);
            }
            if (index > 0)
            {
                g.DrawLine(plineColor, x, r.Y, x, y);
            }
            if (index < maxIndex - 1)
            {
                g.DrawLine(plineColor, x, y, x, y + 11);
            }


            // The drag-over outline marks a drop target. PerformDragDrop sets DragOver only on
            // controllable ports that pass its recursion check, or on the empty cell to their
            // right.
            Rectangle r2 = r;
            r2.Inflate(-1, -2);
            r2.Width -= 3;

            if ((flags & SceneTreeFlags.DragOver) != 0)
            {
                Pen p = new Pen(ForeColor);
                p.DashStyle = DashStyle.Dot;

                g.DrawRectangle(p, r2);
            }


            r.Height = 20;
            r.Y++;

            if ((flags & SceneTreeFlags.Active) == 0)
            {
                g.FillRectangle(new SolidBrush(Color.FromArgb(160, BackColor)), r);
            }
        }

      


        #endregion

        #region Cell Management

        /// <summary>
        /// Empties every cell but keeps the array and the column widths, so user-resized columns
        /// survive rebuilds and the grid never shrinks.
        /// </summary>
        private void ClearCells()
        {
            if (this.cells != null)
            {
                int maxX = this.cells.GetLength(0);
                int maxY = this.cells.GetLength(1);

                for (int x = 0; x < maxX; x++)
                    for (int y = 0; y < maxY; y++)
                        this.cells[x, y].SetEmpty();

            }
        }


        private void UnselectAll()
        {
            this.ClearFlags(SceneTreeFlags.Selected);
        }

        /// <summary>
        /// Removes the given bits from every cell. It is used for Selected before a new selection
        /// and for DragOver at the start of each drag event.
        /// </summary>
        private void ClearFlags(SceneTreeFlags flags)
        {

            if (this.cells != null)
            {
                int maxX = this.cells.GetLength(0);
                int maxY = this.cells.GetLength(1);

                for (int x = 0; x < maxX; x++)
                    for (int y = 0; y < maxY; y++)
                        this.cells[x, y].Flags &= ~flags;
            }
        }
        


        /// <summary>
        ///     Makes sure the cell grid contains the given cell.
        /// </summary>
        private void Grow(int needX, int needY)
        {
            // Sizes grow in steps of four. Example: needing column 5 with 4 columns present gives
            // nx = 6 and a new column count of ((6 + 3) / 4) * 4 = 8; the existing cells are
            // copied over, and columns 4 to 7 get widths 50, 100, 50 and 100.
            int nx = needX + 1;
            int ny = needY + 1;

            if (this.cells == null)
            {
                // The first allocation is a fixed 4 by 4 grid with alternating default widths.
                this.cells = new Cell[4, 4];
                
                this.widths = new int[4];
                for (int i = 0; i < 4; i++)
                    this.widths[i] = ((i & 1) != 0) ? DEFAULT_WIDTH_SCENES : DEFAULT_WIDTH_PORTS;
            }
            else
            {
                int cx = cells.GetLength(0), cy = cells.GetLength(1);

                int mx = cx, my = cy;
                
                if (cx < nx) mx = ((nx + 3) / 4) * 4;
                if (cy < ny) my = ((ny + 3) / 4) * 4;

                if (cx != mx || cy != my)
                {
                    Cell[,] nc = new Cell[mx, my];
                    for (int x = 0; x < cx; x++)
                        for (int y = 0; y < cy; y++)
                            nc[x, y] = this.cells[x, y];

                    this.cells = nc;

                    if (cx != mx)
                    {
                        // Widths are only extended when columns are added, so existing user-set
                        // widths stay.
                        Array.Resize<int>(ref this.widths, mx);
                        for (int i = cx; i < mx; i++)
                            this.widths[i] = ((i & 1) != 0) ? DEFAULT_WIDTH_SCENES : DEFAULT_WIDTH_PORTS;
                    }
                }
            }
        }

        private void SetEmpty(int x, int y)
        {
            this.Grow(x, y);
            this.cells[x, y].SetEmpty();
        }

        private void SetLine(int x, int y)
        {
            this.Grow(x, y);
            this.cells[x, y].SetLine();
        }

        /// <summary>
        /// ForceInactive is set before UpdateFlags runs because UpdateFlags reads it to decide the
        /// Active flag. SetScene below follows the same order.
        /// </summary>
        private void SetPort(int x, int y, int index, int maxIndex, string text, SceneTreeFlags flags, object port, ISceneHandle activeScene, IScenePort currentPort, bool forceInactive)
        {
            this.Grow(x, y);
            this.cells[x, y].SetPort(index, maxIndex, text, flags, port);
            this.cells[x, y].ForceInactive = forceInactive;
            this.cells[x, y].UpdateFlags(activeScene, currentPort);


        }

        private void SetScene(int x, int y, int index, int maxIndex, string text, SceneTreeFlags flags, object scene, ISceneHandle activeScene, IScenePort currentPort, bool forceInactive)
        {
            this.Grow(x, y);
            this.cells[x, y].SetScene(index, maxIndex, text, flags, scene);
            this.cells[x, y].ForceInactive = forceInactive;
            this.cells[x, y].UpdateFlags(activeScene, currentPort);

        }

        #endregion


        #region Actions and Mouse Handling

        protected override void OnDragOver(DragEventArgs drgevent)
        {
            this.PerformDragDrop(drgevent, false);
        }

        protected override void OnDragDrop(DragEventArgs drgevent)
        {
            this.PerformDragDrop(drgevent, true);
        }


        /// <summary>
        /// Handles both drag-over and drop. Each call resets the effect and every DragOver flag
        /// first, so only the current target is highlighted. Screen coordinates are turned into
        /// grid pixels by going to client coordinates and subtracting PanPosition, matching
        /// OnPaint's translation. GetCellAt here also overwrites resizeColumn.
        /// </summary>
        private void PerformDragDrop(DragEventArgs drgevent, bool drop)
        {
            drgevent.Effect = DragDropEffects.None;
            SceneItem itm = drgevent.Data.GetData(typeof(SceneItem)) as SceneItem;

            this.ClearFlags(SceneTreeFlags.DragOver);
            this.Invalidate();

            if (itm != null)
            {
                Point p = this.PointToClient(new Point(drgevent.X, drgevent.Y));
                p = new Point(p.X - this.PanPosition.X, p.Y - this.PanPosition.Y);

                Point cell;
                this.GetCellAt(p, out cell, out this.resizeColumn);
                this.SetOverCell(cell);

                if (this.IsOverValidCell(true))
                {
                    Cell cell2 = this.cells[this.overCell.X, this.overCell.Y];

                    // An empty cell directly to the right of a port counts as that port, which
                    // widens the drop target along the port's row.
                    if (cell2.Type == CellType.Empty && this.overCell.X > 0 && this.cells[this.overCell.X - 1, this.overCell.Y].Type == CellType.Port)
                        cell2 = this.cells[this.overCell.X - 1, this.overCell.Y];

                    if (cell2.Type == CellType.Port)
                    {
                        PortItem pi = cell2.Object as PortItem;
                        // A drop is accepted only on a present, controllable port for which
                        // CheckForRecursion with the dragged scene returns false. During drag-over
                        // such a target only gets the DragOver flag.
                        if (pi != null && pi.port != null && pi.port.Controllable && !pi.port.CheckForRecursion(itm.scene))
                        {
                            drgevent.Effect = DragDropEffects.Move;

                            if (drop)
                            {
                                try
                                {
                                    // Scene events are held back while the scene is set and the
                                    // port activated, then re-enabled, followed by a single
                                    // rebuild. If either call throws, EnableSceneEvents still
                                    // runs.
                                    Global.Renderer.RenderLayoutManager.DisableSceneEvents();

                                    try
                                    {
                                        pi.port.SetCurrentScene(Global.Renderer, itm.scene);
                                        pi.port.Activate(Global.Renderer);
                                    }
                                    finally
                                    {
                                        Global.Renderer.RenderLayoutManager.EnableSceneEvents();
                                    }

                                    // The rebuild shows the new assignment. A failure from either
                                    // call is logged with a dialog.
                                    this.FullUpdate();
                                }
                                catch (Exception ex)
                                {
                                    VLog.Error("MAIN", "Couldn't assign to port", ex, VPopup.Dlg);
                                }
                            }
                            else
                                this.cells[this.overCell.X, this.overCell.Y].Flags |= SceneTreeFlags.DragOver;
                        }
                    }
                }

            }
        }
 
        protected override void OnMouseEnter(EventArgs e)
        {
             

            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
        }

        /// <summary>
        /// Uses overCell and resizeColumn from the last mouse move, not e.Location. A single click
        /// only arms Selecting: the selection itself happens on mouse up, or OnMouseMove starts a
        /// drag. A double click runs DblClick at once. A press in a column border band starts a
        /// resize.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (this.action == Action.None && e.Button == MouseButtons.Left)
            {
                if (this.IsOverValidCell(false))
                {
                    if (e.Clicks == 1)
                    {
                        this.action = Action.Selecting;
                        this.selectingStarted = e.Location;
                    }
                    else if (e.Clicks == 2)
                    {
                        this.action = Action.None;
                        this.cells[this.overCell.X, this.overCell.Y].DblClick(this);
                    }
                }
                else if (this.resizeColumn >= 0)
                {
                    this.action = Action.ColumnResize;
                    this.resizeStarted = e.Location;
                    this.columnStartedWidth = this.widths[this.resizeColumn];
                }
            }
            base.OnMouseDown(e);
        }

        /// <summary>
        /// Releasing the button ends a resize, or completes a pending click by selecting overCell.
        /// overCell has not changed since the press, because OnMouseMove stops hit testing while an
        /// action is running.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (this.action == Action.ColumnResize && e.Button == MouseButtons.Left)
            {
                this.action = Action.None;
            }
            if (this.action == Action.Selecting && e.Button == MouseButtons.Left)
            {
                this.action = Action.None;

                this.cells[this.overCell.X, this.overCell.Y].Select(this);

            }


            base.OnMouseUp(e);
        }

        /// <summary>
        /// Repaints only when the hovered cell changes, since the Hot highlight depends on it.
        /// </summary>
        private void SetOverCell(Point p)
        {
            if (p != this.overCell)
            {
                this.overCell = p;
                this.Invalidate();
            }
        }


        /// <summary>
        /// The pointer position is turned into grid pixels by removing PanPosition. With no gesture
        /// running, this updates the hover cell, the resize cursor and the tooltip. During a resize
        /// it sets the column width, and during a pending click it starts a drag once the pointer
        /// has moved more than 2 pixels.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {

            Point p = new Point(e.X - this.PanPosition.X, e.Y - this.PanPosition.Y);

            if (this.action == Action.None)
            {
                Point cell;
                this.GetCellAt(p, out cell, out this.resizeColumn);
                this.SetOverCell(cell);
 

                this.Cursor = this.resizeColumn >= 0 ? Cursors.VSplit : Cursors.Default;


                if (cell.X < 0 || cell.Y < 0)
                {
                    this.tooltip.SetToolTip(this, null);
                }
                else if (this.tooltip.GetToolTip(this) == null || cell != this.lastToolTipCell)
                {
                    this.lastToolTipCell = cell;
                    this.tooltip.SetToolTip(this, this.cells[cell.X, cell.Y].GetToolTip());
                }

            }
            else if (this.action == Action.ColumnResize)
            {
                this.tooltip.SetToolTip(this, null);
                int dx = e.X - this.resizeStarted.X;
                // The width follows the pointer relative to where the resize started and is
                // clamped to MIN_WIDTH..MAX_WIDTH. Example: a 100-pixel column moved 350 pixels
                // right gives 450, clamped to 400; moved 80 pixels left it gives 20, clamped to
                // 40.
                widths[this.resizeColumn] = this.columnStartedWidth + dx;
                if (widths[this.resizeColumn] < MIN_WIDTH)
                    widths[this.resizeColumn] = MIN_WIDTH;
                else if (widths[this.resizeColumn] > MAX_WIDTH)
                    widths[this.resizeColumn] = MAX_WIDTH;
                this.Invalidate();
            }
            else if (this.action == Action.Selecting)
            {
                this.tooltip.SetToolTip(this, null);
                int dx = e.X - this.selectingStarted.X;
                int dy = e.Y - this.selectingStarted.Y;

                if (Math.Abs(dx) > 2 || Math.Abs(dy) > 2)
                {
                    // After the move threshold, a Scene cell starts drag-and-drop; for other cells
                    // DoDragDrop does nothing. In both cases the action is reset, so no selection
                    // follows on mouse up.
                    this.cells[this.overCell.X, this.overCell.Y].DoDragDrop(this);
                    this.action = Action.None;
                }
            }

            base.OnMouseMove(e);
        }

        /// <summary>
        /// True when overCell lies inside the grid on a Port or Scene cell, or on an Empty cell
        /// when includeEmpty is set, as it is for drop targets. Line cells never count.
        /// </summary>
        private bool IsOverValidCell(bool includeEmpty)
        {
            if (this.overCell.X < 0 || this.overCell.Y < 0)
                return false;
            if (this.cells == null)
                return false;

            int maxX = this.cells.GetLength(0);
            int maxY = this.cells.GetLength(1);

            if (this.overCell.X >= maxX || this.overCell.Y >= maxY)
                return false;

            switch (this.cells[this.overCell.X, this.overCell.Y].Type)
            {
                case CellType.Port:
                case CellType.Scene:
                    return true;

                case CellType.Empty:
                    if (includeEmpty)
                        return true;
                    break;
            }
            return false;

        }

        /// <summary>
        /// Maps a grid pixel to a cell or a column border. The row is Y / 21. Columns are walked
        /// left to right: a band from 3 pixels left to 3 pixels right of each column's right edge
        /// reports a resize of that column, and the span from 4 pixels inside the left edge to 4
        /// inside the right edge reports the cell. Example with widths 50 and 100: X 20 hits column
        /// 0, X 48 or 52 resizes column 0, X 60 hits column 1, and X 0 to 3 hits nothing.
        /// </summary>
        private bool GetCellAt(Point pixel, out Point onCell, out int resizeColumn)
        {
            onCell = new Point(-1, -1);
            resizeColumn = -1;

            if (this.cells == null)
                return false;

            int maxX = this.cells.GetLength(0);
            int maxY = this.cells.GetLength(1);


            if (pixel.X >= 0 && pixel.Y >= 0)
            {
                int cy = pixel.Y / 21;
                if (cy >= maxY)
                    return false;

                int px = 0;
                for (int cx = 0; cx < maxX; ++cx)
                {
                    int rpx = px + widths[cx];

                    if (pixel.X < rpx + 4 && pixel.X >= rpx - 3)
                    {

                        resizeColumn = cx;
                        return true;
                    }

                    if (pixel.X >= px + 4 && pixel.X < widths[cx] + px - 3)
                    {
                        onCell = new Point(cx, cy);
                        return true;
                    }
                    px += widths[cx];

                }

            }

            return false;

        }
        #endregion

        #region Update

        /// <summary>
        /// Requests a rebuild by setting the countdown to 5. timer_Tick fires every 20 ms and runs
        /// FullUpdateImmediate when the count reaches zero, about 100 ms later. Further requests in
        /// that window restart the countdown, so a burst of scene events leads to one rebuild.
        /// </summary>
        public void FullUpdate()
        {
            lock (this)
            {
                this.timerCounter = 5;
            }
        }
        /// <summary>
        /// Starting at 0 means no rebuild runs until FullUpdate is called; the Renderer setter
        /// makes the first request.
        /// </summary>
        private int timerCounter = 0;

        private void timer_Tick(object sender, EventArgs e)
        {
            if (this.Created)
            {
                lock (this)
                {
                    // After reaching zero the counter drops to -1 and stays there until FullUpdate
                    // is called again. The lock keeps this test and FullUpdate's assignment from
                    // interleaving.
                    if (this.timerCounter >= 0 && --this.timerCounter == 0)
                    {
                        this.FullUpdateImmediate();
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the whole tree. It creates items for the layout scene and every known scene,
        /// links hosted subscenes, and attaches each non-layout scene to a port. It then writes the
        /// layout tree into the grid with unattached scenes listed below it. Any exception ends the
        /// build at that point, and the control is repainted with whatever cells were already
        /// written.
        /// </summary>
        private void FullUpdateImmediate()
        {
            try
            {
                if (!propEventsRegistered && VDesigner.PropertyEditor != null)
                {
                    propEventsRegistered = true;
                    VDesigner.PropertyEditor.SelectedObjectsChanged += new EventHandler(PropertyEditor_SelectedObjectsChanged);
                }

                this.ClearCells();

                this.allScenes.Clear();
                this.allInstanceIDs.Clear();
                this.allPorts.Clear();
                this.swarm.Clear();


                if (this.renderer != null)
                {

                    ISceneHandle layout = this.renderer.RenderLayoutManager.CurrentLayoutScene;
                    int layoutmaxPortOrdinal = this.renderer.RenderLayoutManager.MaxPorts;

                    // The layout item gets a PortItem for every ordinal below the layout manager's
                    // MaxPorts, so missing ports still show as placeholders.
                    SceneItem layoutItm = new SceneItem(layout, layoutmaxPortOrdinal, this.allPorts);
                    this.allScenes.Add(layout, layoutItm);
                    this.allInstanceIDs.Add(layout.InstanceId, layoutItm);


                    ISceneHandle ActiveScene = null;
                    IScenePort CurrentPort = this.renderer.RenderLayoutManager.Port;

                    // When the active designer document shows a VScene, that scene is the one
                    // marked Current.
                    IDocument doc = VDesigner.ZalrafenDesigner.ActiveDocument;
                    if (doc != null && doc.DocumentInstance is VScene)
                    {
                        ActiveScene = ((VScene)doc.DocumentInstance).SceneHandle;
                    }

                    // Generate Items and InstanceID table
                    foreach (ISceneHandle scene in SceneUserBase.GetAllScenes(SceneUserType.Any))
                    {
                        SceneItem itm;
                        // The layout scene is already in the table and is not created twice. A
                        // repeated InstanceId makes the second Add throw, which ends the rebuild.
                        if (!this.allScenes.TryGetValue(scene, out itm))
                        {
                            itm = new SceneItem(scene, 0, this.allPorts);
                            this.allScenes.Add(scene, itm);
                            this.allInstanceIDs.Add(scene.InstanceId, itm);
                        }
                    }

                    // Find SubScenes
                    foreach (SceneItem scene in this.allScenes.Values)
                    {
                        // Only handles that are SceneUserBase expose hosted scenes; each hosted
                        // scene found in the table is recorded under its host.
                        SceneUserBase host = scene.scene as SceneUserBase;

                        if (host != null)
                        {
                            foreach (ISceneHandle sceneSub in host.Scenes)
                            {
                                SceneItem sub;
                                if (this.allScenes.TryGetValue(sceneSub, out sub))
                                {
                                    scene.subScenes.Add(sub);
                                    sub.ownerScene = scene;
                                }
                            }
                        }
                    }

                    // Find object owners
                    foreach (SceneItem scene in this.allScenes.Values)
                    {
                        string instanceid = scene.scene.Identity; 

                        // Layout scenes are skipped. A valid scene whose port is in the port table
                        // goes under that port, leaves its host's subscene list and is marked
                        // active. A scene that is not placed that way and has no host is placed by
                        // its stored port ordinal: under the scene named by PortSceneID when that
                        // scene exists and is not a layout scene, otherwise under the layout's
                        // port at that ordinal. A negative or out-of-range ordinal sends it to
                        // swarm. Hosted scenes that are not placed by port stay as subscenes.
                        if (scene.scene.IsLayoutScene == false)
                        {
                            IScenePort port = scene.scene.SceneValid ? scene.scene.Port : null;

                            PortItem portItm = null;
                            if (port != null && this.allPorts.TryGetValue(port, out portItm))
                            {
                                portItm.scenes.Add(scene);
                                if (scene.ownerScene != null)
                                    scene.ownerScene.subScenes.Remove(scene);

                                scene.active = true;

                            }
                            else if (scene.ownerScene == null)
                            {
                                int ord = scene.scene.PortOrdinal;
                                if (ord >= 0)
                                {
                                    string portSceneID = scene.scene.PortSceneID;

                                    SceneItem owner;
                                    if (portSceneID != null && this.allInstanceIDs.TryGetValue(portSceneID, out owner) && !renderer.RenderLayoutManager.IsLayoutScene(portSceneID))
                                    {
                                        try
                                        {
                                            // An ordinal past the owner's port list throws here,
                                            // and the scene goes to swarm instead.
                                            owner.ports[ord].scenes.Add(scene);
                                        }
                                        catch (Exception)
                                        {
                                            this.swarm.Add(scene);
                                        }
                                    }
                                    else if (ord < layoutItm.ports.Count)
                                    {
                                        layoutItm.ports[ord].scenes.Add(scene);
                                    }
                                    else
                                        this.swarm.Add(scene);
                                }
                                else
                                    this.swarm.Add(scene);
                            }
                        }
                    }

                    foreach (SceneItem scene in this.allScenes.Values)
                    {
                        scene.Sort();
                    }

                    foreach (PortItem port in this.allPorts.Values)
                    {
                        port.Sort();
                    }


                    // The layout draws no cell of its own, so its ports fill column 0 from row 0.
                    // One empty row follows the layout tree, and each swarm scene goes at column 0
                    // after one more empty row, with its own cell and forced inactive. Example:
                    // layout ports ending at row 2 put the first swarm scene at row 4.
                    int swystart = 0;

                    int swarmX = 0;

                    layoutItm.CreateCells(this, 0, ref swystart, 0, 1, false, true, ActiveScene, CurrentPort, false);

                    swystart++;

                    for (int i = 0; i < this.swarm.Count; ++i)
                    {
                        swystart++;
                        this.swarm[i].CreateCells(this, 0 + swarmX, ref swystart, 0, 0, true, true, ActiveScene, CurrentPort, true);
                    }
                }
            }
            catch (Exception)
            {
            }
            // The repaint runs even when the build ended early.
            this.Invalidate();
        }

        #endregion
    }
}
