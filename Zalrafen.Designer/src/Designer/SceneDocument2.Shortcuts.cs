/*
 * Manages the scene document's shortcuts: navigating to components, binding a scene as the
 * document instance, building the tab title, timing autosave, keeping selection bookmarks, the
 * shortcut tree and its toolbar items, the slide-manager toolbar and the tree editor's drill-down.
 * SetPage is the hub: every switch of container passes through it, saving the old container's
 * selection, finding or creating the node and bar item for the new one, retiring temporary ones,
 * pointing both editors at the new container and writing the permanent shortcut list back into
 * sceneDT. Nodes opened with keepOld false are marked Temp and disappear when the user moves on,
 * unless a later keepOld true switch makes them permanent. The DocumentInstance setter must run
 * first, since it assigns scene and sceneDT, which the other members read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;

using TD.SandDock;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;
using Zalrafen.Repository;

using Zalrafen.Designer.Shared;


namespace Zalrafen.Designer {
    public partial class SceneDocument2 : Form , IDocument, IEditMenuWindow {
        #region Navigate, Refresh, IsEmpty, ...
        /// <summary>
        /// Finds the component by a linear scan of scene.Components, comparing IDs. It returns
        /// false for an empty Guid, a missing or disposed scene, or no match. On a match the scene
        /// is loaded through the project manager, the component is selected, and true is returned.
        /// </summary>
        public bool Navigate(Guid id) {
            if(id == Guid.Empty)
                return false;
            if(scene == null || scene.IsDisposed)
                return false;
            foreach(IVComponent comp in scene.Components) {
                if(comp.ID == id) {
                    Global.ProjectManager.LoadScene(scene.SceneHandle);
                    SetSelection(comp);
                    return true;
                }
            }
            
            return false;
        }


        

        public void NotifyCultureChanged() {
            scene.NotifyCultureChanged();
        }

        public void NotifyConfigChanged() {
            // The refresh is sent only for the container the content editor is currently showing.
            VDesigner.NotifyEditors(this, EditorServiceType.Refresh, contentEdit.Container);
        }

        public void OneSecondTimerElapsed() {
            // The tick is forwarded only after the tree editor's control has been created.
            if (treeEdit != null && treeEdit.Created) {
                treeEdit.OneSecondTimerElapsed();
            }
        }

        public void UpdateEditors() {
            if(sceneDT == null)
                return; // not yet initialized

            // The container remembered in sceneDT is shown again, or the scene's main container if
            // none is remembered. keepOld is true, so the page that was current becomes a
            // permanent shortcut.
            IVContainer newContainer = sceneDT.SelectedContainer;
            if(newContainer == null)
                newContainer = scene.MainContainer;
            SetPage(newContainer, true, null);

            treeEdit.ShowAnnotations = sceneDT.ShowAnnotations;
            contentEdit.ShowAnnotations = sceneDT.ShowAnnotations;

            // The property editor is shared, so it is updated only while this document is active.
            // The favored-only flag applies only when the tree editor is the active editor.
            if(VDesigner.ZalrafenDesigner.ActiveDocument == this) {
                VDesigner.PropertyEditor.SetSelectedObjects(currentSelection, VDesigner.Config.TreeEditors.HEFavoredOnly && ((editor == Editor.Tree)));
            }
        }
        #endregion

        #region NeedSave, DocumentUri, DocumentInstance...
        public bool NeedSave {
            get { return scene.NeedSave; }
            set { scene.NeedSave = value; }
        }

        public bool IsEmpty {
            get {
                return scene.Components.Count == 2;
            }
        }

        public System.Uri DocumentUri {
            get {
                return documentUri;
            }
            set {
                // Assigning a URI enables Save and rebuilds the title. It also clears the undo
                // buffer, so undo steps recorded before the assignment are discarded.
                documentUri = value;
                this.cmdFileSave.Enabled = true;
                MakeDocumentTitle();
                FixSceneName();

                undoBuffer.Clear();
                UpdateUndo();
            }
        }
        /// <summary>
        /// The first call only records the time and returns false. Each later call returns true
        /// once more than `seconds` have passed since the last recorded time, and then resets that
        /// time. With seconds = 60: the first call at t0 gives false, a call at t0+30s gives false,
        /// and a call at t0+61s gives true and moves the recorded time to t0+61s.
        /// </summary>
        public bool QueryAutoSaveNow(int seconds) {
            if (firstAutoSaveQuery) {
                firstAutoSaveQuery = false;
                lastAutoSaveQuery = DateTime.Now;
                return false;
            }

            TimeSpan ts = DateTime.Now - lastAutoSaveQuery;
            if (ts.TotalSeconds > seconds) {
                lastAutoSaveQuery = DateTime.Now;
                return true;
            }

            return false;
        }

        public object DocumentInstance {
            get { return scene; }
            set {
                bool first = scene == null;

                // Handlers are detached from the previous scene before the new value is checked.
                // An invalid value therefore leaves the document with no scene, and the
                // ArgumentException is thrown.
                if (scene != null) {
                    scene.NeedSaveChanged -= new EventHandler(scene_NeedSaveChanged);
                    scene.Components.CollectionModified -= new EventHandler(Components_CollectionModified);
                    scene = null;
                }

                if(value == null || !(value is VScene))
                    throw new ArgumentException("invalid DocumentInstance");

                scene = (VScene)value;
                sceneDT = SceneDT.Get(scene);
                
                this.cmdViewAnnotations.Checked = sceneDT.ShowAnnotations;

                scene.NeedSaveChanged += new EventHandler(scene_NeedSaveChanged);
                scene.Components.CollectionModified += new EventHandler(Components_CollectionModified);

                // Selections from the previous scene are dropped, so the animation editor and the
                // property editor start out empty.
                currentSelection = new IVComponent[0];
                currentSelectedLinks = new VLink[0];

                // The bar items are copied to an array, so the loop does not enumerate allBarItems
                // while each item is disposed.
                IMyBarItem[] biArray = new IMyBarItem[allBarItems.Count];
                allBarItems.Values.CopyTo(biArray, 0);
                for (int i = 0; i < biArray.Length; i++) {
                    biArray[i].Dispose();
                }
                
                this.shortCutTree.Nodes.Clear();
                this.FixSceneName();
                
                // Each stored shortcut container is reopened with keepOld true, so its node and
                // bar item become permanent. SetPage overwrites sceneDT.SelectedContainer and
                // ShortCutContainers on every call, so the selected container is read first and
                // reopened last.
                if(sceneDT.ShortCutContainers != null) {
                    IVContainer selected = sceneDT.SelectedContainer;
                    foreach(IVContainer sc in sceneDT.ShortCutContainers)
                        SetPage(sc, true, null);
                    if(selected != null)
                        SetPage(selected, true, null);
                }
                LoadBookmarks();

                VDesigner.AnimationEditor.SetHeCeSelection(currentSelection);

                UpdateEditors();

                // Only on the first assignment, if annotations start out hidden, the annotations
                // command handler is called with the command as sender.
                if (first && !cmdViewAnnotations.Checked)
                    biComponent_Click(cmdViewAnnotations, null);
            }
        }

        private void FixSceneName() {
        }



        /// <summary>
        /// Builds a slash-separated path from the container up to, but not including, the root,
        /// which is the ancestor with no Parent. Empty names become "&lt;unnamed&gt;". For root
        /// &gt; "A" &gt; (no name) the result is "A/&lt;unnamed&gt;". The root itself, or null,
        /// gives "".
        /// </summary>
        static string GetContainerPathName(IVContainer c) {
            string ret = "";
            string part = "";
            while(c != null && c.Parent != null) {
                part = c.Name;
                if(part == null || part.Length == 0)
                    part = "<unnamed>";
                if(ret.Length > 0)
                    ret = part + "/" + ret;
                else
                    ret = part;
                c = c.Parent;
            }
            return ret;

        }
        private void scene_NeedSaveChanged(object sender, EventArgs e) {
            MakeDocumentTitle();
        }

        public void UpdateDocumentTitle() {
            MakeDocumentTitle();
        }

        /// <summary>
        /// The title is the file name without extension, taken from DisplayPathLocal for a
        /// ZalrafenUri and from LocalPath otherwise. DocumentUri must therefore be set before this
        /// runs. A "*" is appended while the scene needs saving.
        /// </summary>
        private void MakeDocumentTitle() {
            IVContainer c = currentContainer;
            string subname = GetContainerPathName(c);
            string title = "???";
            if(this.DocumentUri is ZalrafenUri)
                title = ((ZalrafenUri)this.DocumentUri).DisplayPathLocal;
            else
                title = this.DocumentUri.LocalPath;

            string instName = Path.GetFileNameWithoutExtension(title);

            title = instName;
                
            if (scene != null && scene.NeedSave)
                title += "*";

            if (tabbedDocument != null) {
                tabbedDocument.TabImage = Properties.Resources.scene1;

                // The tab shows the Layout image instead of the scene image when a renderer exists
                // and the scene's UsedBy flags include Renderer.
                if (Global.Renderer != null && scene != null && scene.SceneHandle!= null) {
                    SceneUserType s = scene.SceneHandle.UsedBy;
                    if((s & SceneUserType.Renderer) != 0)
                        tabbedDocument.TabImage = Properties.Resources.Layout;
                }
            }
                

            this.Text = title;
        }

        #endregion

        #region Bookmarks and menus
        private ToolStripItem FindBarItem(IVContainer container) {
            // allBarItems is keyed by container. The as cast gives null when the stored value is
            // not a ToolStripItem, and SetPage then creates a new item.
            return allBarItems[container] as ToolStripItem;
        }

        private void UnselectAllBarItems() {
            foreach (ToolStripItem i in allBarItems.Values) {
                // Only ToolStripButton entries carry a check state, so only they are cleared.
                if(i is ToolStripButton)
                    ((ToolStripButton)i).Checked = false;
            }
        }
        private void LoadBookmarks() {
            // While the flag is set, any SaveBookmarks call made during the rebuild returns early,
            // so sceneDT.bookmarks is not cleared while it is being iterated. The finally block
            // resets the flag even if a bookmark constructor throws.
            doNotSaveBookmarks = true;
            try {
                if (sceneDT.bookmarks != null) {
                    foreach (SceneBookmarkDT b in sceneDT.bookmarks) {
                        if (b != null) {
                            new SelectionBookmark(this, b);                            
                        }
                    }
                }
            } finally {
                doNotSaveBookmarks = false;
            }
        }

        private void SaveBookmarks() {
            if (disposed) return;
            if (doNotSaveBookmarks) return;
            try {
                // The stored list is rebuilt from scratch in the order of the bookmarks strip, and
                // only SelectionBookmark entries are kept.
                sceneDT.bookmarks.Clear();
                foreach (object o in this.bookmarks.Items) {
                    if(o is SelectionBookmark)
                        sceneDT.bookmarks.Add(((SelectionBookmark)o).CreateDT());
                }
            } catch {

            }
        }

        private void removeToolStripMenuItem_Click(object sender, EventArgs e) {
            // The context menu's Tag holds the item it was opened on. A non-root shortcut is
            // removed as a shortcut, and a selection bookmark is disposed.
            if (ctxShortcuts.Tag is MyBarItemNonRoot) {
                ((MyBarItemNonRoot)ctxShortcuts.Tag).RemoveShortcut();
                return;
            }
            if (ctxShortcuts.Tag is SelectionBookmark) {
                ((SelectionBookmark)ctxShortcuts.Tag).Dispose();
            }

        }

        private void ctxShortcuts_Opening(object sender, CancelEventArgs e) {
            MyBarItemNonRoot nonRoot = ctxShortcuts.Tag as MyBarItemNonRoot;
            // A permanent non-root shortcut shows the menu without the rename box. A selection
            // bookmark shows the box filled with its current text. Any other Tag cancels the menu.
            if (nonRoot != null && !nonRoot.Temp) {
                // no temp shortcut -> do not show rename textbox
                renameSelBM.Visible = false;
                return;
            }

            SelectionBookmark sb = ctxShortcuts.Tag as SelectionBookmark;
            if (sb != null) {
                renameSelBM.Visible = true;
                renameSelBM.Text = sb.Text;
            } else
                e.Cancel = true;
        }

        private void renameSelBM_KeyPress(object sender, KeyPressEventArgs e) {
            // Only Enter (character 13) with non-empty text renames the bookmark. The new name is
            // then saved to sceneDT at once and the menu is closed.
            if (e.KeyChar == 13 && ctxShortcuts.Tag is SelectionBookmark && renameSelBM.Text != "") {
                ((SelectionBookmark)ctxShortcuts.Tag).Text = renameSelBM.Text;
                e.Handled = true;
                SaveBookmarks();
                ctxShortcuts.Close(ToolStripDropDownCloseReason.Keyboard);
            }
        }

        private void tsAddBookmark_Click(object sender, EventArgs e) {
            try {
                if (treeEdit.Visible) {
                    VAdvancedSelection sel = treeEdit.Selection;
                    // A bookmark is created only while the tree editor is visible and its
                    // selection belongs to a container with the same Site as the current
                    // container.
                    if (sel != null && sel.Container.Site == currentContainer.Site) {
                        new SelectionBookmark(this, sel);
                    }
                }
            } catch {}
        }

        private void barItem_Click(object sender, EventArgs e) {
            // Reopens the item's container as a permanent page. The item is passed along, so its
            // own selection restore is tried before the saved one.
            SetPage(((IMyBarItem)sender).VContainer, true, (IMyBarItem)sender);
        }
        #endregion

        #region Selection related Bookmarks and Menu Items
        private void SaveSelection() {
            // Only linkable containers keep a selection. The direct components and links are
            // stored under the container as key. The active editor is stored under the shared
            // "EDITOR" key, so only the most recent save is kept for it.
            if (currentContainer is VLinkable) {
                VAdvancedSelection sel = treeEdit.Selection;
                IVComponent[] currentSelection = sel.DirectSelection;
                VLink[] currentSelectedLinks = sel.DirectLinks;
                savedSelections[currentContainer] = new SavedSelection(currentSelection, currentSelectedLinks);

                savedSelections["EDITOR"] = editor;
            }
        }

        private void RestoreSelection() {
            if (currentContainer is VLinkable) {
                // The saved entry is used once: it is removed after being applied, so a later
                // return to the same container needs a fresh SaveSelection.
                SavedSelection sel = (SavedSelection)savedSelections[currentContainer];
                if (sel != null) {
                    // The components and links are added between BeginUpdate and EndUpdate, so the
                    // selection changes as one update.
                    treeEdit.Selection.BeginUpdate();
                    if (sel.currentSelection != null) {
                        foreach (IVComponent comp in sel.currentSelection)
                            treeEdit.Selection.Add(comp);
                    }
                    if (sel.currentSelectedLinks != null) {
                        foreach (VLink link in sel.currentSelectedLinks)
                            treeEdit.Selection.Add(link);
                    }
                    treeEdit.Selection.EndUpdate();
                    savedSelections.Remove(currentContainer);

                    // The tree editor is the default when no Editor value was stored. The docked
                    // window of the remembered editor is brought to the front.
                    Editor e = Editor.Tree;
                    object o = savedSelections["EDITOR"];
                    if (o is Editor)
                        e = (Editor)o;
                    if (e == Editor.Tree)
                        dockedTree.Open(WindowOpenMethod.OnScreenActivate);
                    else
                        dockedContent.Open(WindowOpenMethod.OnScreenActivate);
                }
            }
        }
        #endregion



        #region Shortcut Tree
        private void SetPage(IVContainer container, bool keepOld, IMyBarItem restoreItem = null) {
            if(container == null)
                return;

            // This must run before currentContainer is reassigned, so the selection is filed under
            // the container being left.
            SaveSelection();

            // find or create container...
            ShortCutNode node = FindShortCutNode(shortCutTree.Nodes, container);
            // A node created here is Temp when keepOld is false. Drilling from A into B with
            // keepOld false gives B a temporary node. Drilling on into C then deletes B's node (C
            // is passed as newSelected) and lifts C's node to B's former place.
            if(node == null) {
                node = CreateNode(container);
                node.Temp = !keepOld;
            }

            // find or create bar item...
            ToolStripItem bi = FindBarItem(container);
            if(bi == null) {
                if(container.Parent != null)
                    bi = new MyBarItemNonRoot(this, container);
                else
                    bi = new MyBarItemRoot(this, container);
                ((IMyBarItem)bi).Temp = !keepOld;
            }



            // remove temp selection
            if(selectedShortCutNode != null) {
                selectedShortCutNode.Selected = false;
                // keepOld true makes the previous page permanent. keepOld false deletes it only if
                // it was temporary.
                if(keepOld) {
                    selectedShortCutNode.Temp = false;
                } else {
                    if(selectedShortCutNode.Temp) {
                        DeleteNode(selectedShortCutNode, node);
                    }
                }
            }

            // set new selection
            selectedShortCutNode = node;
            selectedShortCutNode.Selected = true;

            UnselectAllBarItems();

            if(selectedBarItem != null) {
                if(keepOld) {
                    selectedBarItem.Temp = false;
                } else {
                    if(selectedBarItem.Temp) {
                        selectedBarItem.Dispose();
                    }
                }
            }
            selectedBarItem = (IMyBarItem)bi;
            // SelectionBookmark items are never given a checked state.
            if(!(bi is SelectionBookmark))
                selectedBarItem.Checked = true;

            SetupSlideManagerToolbar(container);

            // The shortcut strip is shown only when it holds more than one item.
            shortcuts.Visible = shortcuts.Items.Count > 1;
            bookmarks.Visible = true;


            currentContainer = container;
            // The tree editor accepts only VLinkableContainer. For other containers it gets null,
            // its docked window is closed and bookmarking is disabled.
            treeEdit.Container = container as VLinkableContainer;
            if(treeEdit.Container == null && dockedTree.IsOpen)
                dockedTree.Close();

            tsAddBookmark.Enabled = treeEdit.Container != null;

            contentEdit.Container = container;

            VComponentDT dt = VComponentDT.Get(container);

            // The tree's pan position is restored from the container's own design-time data.
            treeEdit.PanPosition = dt.TreePanPosition;

            MakeDocumentTitle();
            FixSceneName();
            shortCutTree.Invalidate();

            // Non-temporary containers are stored in depth-first tree order. The DocumentInstance
            // setter replays this list when the scene is bound again.
            ArrayList al = new ArrayList();
            CollectContainer(shortCutTree.Nodes, al);
            sceneDT.ShortCutContainers = (IVContainer[])al.ToArray(typeof(IVContainer));

            // The item-specific restore comes first. The saved per-container selection is used
            // when there is no item or the item reports that it did not restore.
            if(restoreItem == null || !restoreItem.RestoreSelection()) {
                RestoreSelection();
            }

            sceneDT.SelectedContainer = container;
            VDesigner.AnimationEditor.AnimationContainer = container;
            UpdateComponentMenu();
            
        }


        /// <summary>
        /// Looks first for a SlideManager among the container's direct components. If none is
        /// found, it walks from the container up through its parents and stops at a SlideManager,
        /// or at a VSlideManagerSlide, whose owner is used. With nothing found the toolbar is
        /// hidden and the current manager's handlers are removed. The toolbar is rebound only when
        /// a different manager is found.
        /// </summary>
        private void SetupSlideManagerToolbar(IVContainer container) {
            SlideManager newSlideManager = null;
            if(container != null) {
                foreach(IVComponent c in container.Components) {
                    if(c is SlideManager) {
                        newSlideManager = (SlideManager)c;
                        break;
                    }
                }

                if(newSlideManager == null) {
                    IVContainer p = container;
                    do {
                        if(p is SlideManager) {
                            newSlideManager = (SlideManager)p;
                            break;
                        }
                        if(p is VSlideManagerSlide) {
                            newSlideManager = ((VSlideManagerSlide)p).SlideManager;
                            break;
                        }
                        p = p.Parent;
                    } while(p != null);
                }
            }

            if(newSlideManager == null) {
                smToolStrip.Visible = false;
                if(smToolStrip.Tag != null) {
                    ((SlideManager)smToolStrip.Tag).Disposed -= new EventHandler(SlideManager_Disposed);
                    ((SlideManager)smToolStrip.Tag).NameChanged -= new EventHandler(SlideManager_NameChanged);
                }
                smToolStrip.Tag = null;
                smToolName.Text = "";
                return;
            }

            if(newSlideManager != smToolStrip.Tag) {
                smToolName.Text = newSlideManager.Name;
                smToolStrip.Visible = true;
                newSlideManager.Disposed += new EventHandler(SlideManager_Disposed);
                newSlideManager.NameChanged += new EventHandler(SlideManager_NameChanged);
                smToolStrip.Tag = newSlideManager;
            }
        }

        void SlideManager_Disposed(object sender, EventArgs e) {
            // Hides the toolbar and forgets the manager once the manager is disposed.
            smToolStrip.Visible = false;
            if(smToolStrip.Tag != null) {
                ((SlideManager)smToolStrip.Tag).Disposed -= new EventHandler(SlideManager_Disposed);
            }
            smToolStrip.Tag = null;
            smToolName.Text = "";

        }

        void SlideManager_NameChanged(object sender, EventArgs e) {
            // Name changes from any manager other than the one in the Tag are ignored.
            if(sender==smToolStrip.Tag) {
                smToolName.Text = ((SlideManager)smToolStrip.Tag).Name;
            }
        }

        private void smToolbarItem_Click(object sender, EventArgs e) {
            // The toolbar buttons share this handler. The action is chosen by comparing the
            // sender's reference, and nothing happens when no manager is bound.
            ISlideManager sm = smToolStrip.Tag as ISlideManager;
            if(sm == null)
                return;

            try {
                if(sender == null) {
                } else if(sender == smToolReset) {
                    sm.Reset();
                } else if(sender == smToolNextSlide) {
                    sm.NextSlide();
                } else if(sender == smToolPrev) {
                    sm.PrevSlide();
                } else if(sender == smToolAdd) {
                    sm.AddSlide(false);
                } else if(sender == smToolRemove) {
                    sm.RemoveSlide();
                } else if(sender == smToolNext) {
                    sm.Next();
                } else if(sender == smToolBack) {
                    sm.Prev();
                } else if(sender == smToolBegin) {
                    sm.Begin();
                } else  if(sender == smToolPresent) {
                    sm.Present();
                } else if(sender == smToolEnd) {
                    sm.End();
                }

            } catch(Exception ex) {
                // A failed slide operation is logged with a normal popup and is not passed on.
                VLog.Error("SlideManager","Operation failed", ex, VPopup.Normal);
            }

        }










        /// <summary>
        /// Pre-order, depth-first walk. Temporary nodes are skipped, but their children are still
        /// visited.
        /// </summary>
        private void CollectContainer(VTreeNodeCollection nodes, IList collect) {
            if(nodes.Count == 0) return;
            foreach(ShortCutNode n in nodes) {
                if(!n.Temp)
                    collect.Add(n.Container);
                CollectContainer(n.Nodes, collect);
            }
        }

        // Checks if any of the shortcut tree nodes contains a sealed container
        private void DeleteSealedNodes(IVContainer justSealedContainer) {
            VTreeNodeCollection parent = this.shortCutTree.Nodes;

            // a special case: delete all bookmarks that contain sealed items
            DeleteSealedSelectionBookmarks();

            // The shortcut tree is swept starting from its top-level nodes.
            _DeleteSealedNodes(justSealedContainer, parent);

        }

        /// <summary>
        /// Children are swept before their parent. A node goes when its container or any ancestor
        /// has a Sealed value other than Open, and its bar item is disposed with it. Removing a
        /// node that has a parent changes the collection, so the scan restarts from index 0 and
        /// repeats until a full pass deletes nothing.
        /// </summary>
        private void _DeleteSealedNodes(IVContainer justSealedContainer, VTreeNodeCollection nodes) {
            bool deleted;
            do {
                deleted = false;
                for(int i = 0; i < nodes.Count; ++i) {
                    ShortCutNode node = (ShortCutNode)nodes[i];
                    if(node.Nodes != null && node.Nodes.Count > 0) {
                        // check childs so we don't remove parents in advance...
                        _DeleteSealedNodes(justSealedContainer, node.Nodes);
                    }

                    IVContainer c = node.Container;
                    do {
                        if(c.Sealed != Sealed.Open) {
                            ToolStripItem bi = FindBarItem(node.Container);
                            if(bi != null) bi.Dispose();
                            DeleteNode(node, selectedShortCutNode);

                            // delete the whole array again (recursion)
                            if(node.Parent != null)
                                deleted = true;
                            break;
                        }
                        c = c.Parent;
                    } while(c != null);
                    if(deleted)
                        break;
                }
            } while(deleted);
        }

        /// <summary>
        /// Removes the node from its parent's children and puts the node's children at its old
        /// index, in order, so shortcuts below it stay reachable. Then it clears the node's own
        /// collection. If the parent is temporary and is not newSelected, the parent is deleted
        /// too, which can cascade upward. A top-level node has no parent node and is left in place.
        /// </summary>
        private void DeleteNode(ShortCutNode node, ShortCutNode newSelected) {
            if(node == null)
                return;

            ShortCutNode parentNode = node.Parent;

            if(parentNode != null) {
                int i = parentNode.Nodes.IndexOf(node);
                if(i >= 0) {
                    parentNode.Nodes.RemoveAt(i);
                }

                node.Detatch();

                foreach(ShortCutNode n in node.Nodes) {
                    // добавляем под-контейнеры выше их родителя :)
                    parentNode.Nodes.InsertAt(n, i++);
                    n.Parent = parentNode;
                }

                ClearAllShortCuts(node.Nodes);

                if(parentNode.Temp && parentNode != newSelected)
                    DeleteNode(parentNode, newSelected);
            }
        }


        private void DeleteSealedSelectionBookmarks() {
            ToolStripItemCollection c = this.bookmarks.Items;

            // Matches are collected first and disposed afterwards, so the index scan over
            // bookmarks.Items ends before any bookmark is disposed.
            List<SelectionBookmark> l = new List<SelectionBookmark>();

            for(int i = 0; i < c.Count; ++i) {
                object o = c[i];
                if(!(o is SelectionBookmark))
                    continue;
                SelectionBookmark sb = (SelectionBookmark)o;
                if(sb.HasSealedItems())
                    l.Add(sb);
            }

            foreach(SelectionBookmark sb in l) {
                sb.Dispose();
            }
        }


        /// <summary>
        /// Walks up the parents to the nearest ancestor that already has a node. With none, the
        /// node goes at the top level. Existing siblings whose containers lie below the new
        /// container are moved under it. For shortcuts R and R/X/Y, creating R/X places it under
        /// R's node and moves Y beneath it.
        /// </summary>
        private ShortCutNode CreateNode(IVContainer container) {
            VTreeNodeCollection parent = null;
            IVContainer p = container;
            ShortCutNode parentNode = null;
            do {
                p = p.Parent;
                if(p == null) {
                    parent = shortCutTree.Nodes;
                    break;
                }

                parentNode = FindShortCutNode(shortCutTree.Nodes, p);

            } while(parentNode == null);
            if(parentNode != null) {
                parent = parentNode.Nodes;
            }

            ShortCutNode newNode = new ShortCutNode(this, parentNode, shortCutTree, container);

            ArrayList move = new ArrayList();
            foreach(ShortCutNode n in parent) {
                if(IsUnder(n.Container, newNode.Container)) {
                    newNode.Nodes.Add(n);
                    n.Parent = newNode;
                    move.Add(n);
                }
            }
            foreach(ShortCutNode ru in move) {
                parent.Remove(ru);
            }

            parent.Add(newNode);



            return newNode;
        }

        /// <summary>
        /// True only when p is a proper ancestor of c. For c = R/X/Y, p = R/X gives true, while p =
        /// R/X/Y itself gives false.
        /// </summary>
        private bool IsUnder(IVContainer c, IVContainer p) {
            while(c != null) {
                if(c.Parent == p)
                    return true;
                c = c.Parent;
            }
            return false;
        }

        /// <summary>
        /// Depth-first search that compares containers by reference, since == on an interface type
        /// is reference equality.
        /// </summary>
        private ShortCutNode FindShortCutNode(VTreeNodeCollection nodes, IVContainer container) {
            if(nodes.Count > 0) {
                foreach(ShortCutNode n in nodes) {
                    if(n.Container == container)
                        return n;
                    ShortCutNode q = FindShortCutNode(n.Nodes, container);
                    if(q != null)
                        return q;
                }
            }
            return null;
        }

        private void ClearAllShortCuts(VTreeNodeCollection nodes) {
            foreach(ShortCutNode n in nodes) {
                ClearAllShortCuts(n.Nodes);
            }
            nodes.Clear();
        }

        /// <summary>
        /// Clicking a shortcut opens its container as a permanent page.
        /// </summary>
        private void shortCutTree_NodeClick(VTreeView treeView, VTreeNode node) {
            SetPage(((ShortCutNode)node).Container, true, null);
        }
        #endregion

        #region Content & Tree Editors
        private void treeEdit_SelectedChanged(HieraryEditor sender, VAdvancedSelection selection) {
            // Selection events are dropped while ignoreSelectionEvents is set.
            if(!ignoreSelectionEvents)
                SelectTreeSelection();
        }


        private void treeEdit_WantDown(object sender, System.EventArgs e) {
            SubItemEventArgs seva = e as SubItemEventArgs;

            // Only an Open sub-container is entered, as a temporary page. Sealed sub-containers do
            // not navigate.
            if(seva != null && seva.SubContainer != null && seva.SubContainer.Sealed == Sealed.Open) {
                SetPage(seva.SubContainer, false, null);
                return;
            }
            if(seva != null && seva.ScenePort != null) {
                ISceneHandle scene = seva.ScenePort.GetCurrentScene();
                if(scene != null) {
                    try {
                        Zalrafen.Designer.Global.ProjectManager.LoadScene(scene);
                    } catch(Exception ex) {
                        // Exceptions whose Data contains the "INTERNAL" key are not logged here.
                        // Any other load failure is logged with a popup.
                        if(!ex.Data.Contains("INTERNAL"))
                            VLog.Error("Scene", "Couldn't open scene", ex, VPopup.Always);
                    }
                }
            }
        }
        #endregion
    }
}
