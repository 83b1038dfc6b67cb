/*
 * Handles the scene document's File menu commands (save, close, archive export, Excel and schema
 * template export, geometry and data import), the component context menu built from custom verbs,
 * undo by swapping in a stored scene instance, the shortcut, toolbox and container popups, and
 * selection bookmarks. The context menu runs in a fixed cycle: ShowComponentContextMenu clears old
 * verb items, AddCMItems inserts new ones tagged with their verb data, and ctxCM_Click invokes the
 * verb and then removes them. The categorized toolbox moves one shared control into pccToolbox.
 * When that popup closes with Done and its Tag holds a control, the control moves on into
 * pccToolbox2. Bookmarks register themselves on the bookmarks bar, follow the Disposed events of
 * what they hold, and persist through SaveBookmarks.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.ComponentModel;

using Zalrafen.OSC;
using Zalrafen.Import;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Zalrafen.License;
using Zalrafen.Kernel.Remoting;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;

using Syncfusion.Windows.Forms;
using System.Drawing.Drawing2D;

using Zalrafen.Designer.Shared;
using Zalrafen.Repository;
using Microsoft.VisualBasic.CompilerServices;




namespace Zalrafen.Designer
{
	public partial class SceneDocument2 : Form, IDocument, IEditMenuWindow
	{
		#region Importer / Exporter

		/// <summary>
		/// Dispatches by comparing sender with each menu item, so only the first matching branch
		/// runs. An exception that no inner catch handles is logged with an error toast here. The
		/// runtime archive export runs only when LicInfo.ProfessionalFeatures is true; otherwise
		/// that click matches no branch and does nothing.
		/// </summary>
		private void biFile_Click(object sender, System.EventArgs e)
		{
			try
			{
				if (sender == cmdFileSave)
				{
					// A file URI or the zalrafen scheme can be written back in place; any other
					// scheme goes through Save As so the user picks a writable target.
					if (documentUri.IsFile || string.Compare(documentUri.Scheme, "zalrafen", true) == 0)
						Global.ProjectManager.SaveScene(documentUri);
					else
						Global.ProjectManager.SaveSceneAs(documentUri);
				}
				else if (sender == miFileSaveAs)
				{
					Global.ProjectManager.SaveSceneAs(documentUri);
				}
				else if (sender == miFileClose)
				{
					VDesigner.ZalrafenDesigner.DocumentManager.CloseDocument(this.DocumentUri, true);
				}
				else if (sender == miFileExportArchive)
				{
					Global.ProjectManager.ExportSceneArchive(scene.SceneHandle);
				}
				else if (sender == miFileExportRuntimeArchive && LicInfo.ProfessionalFeatures)
				{
					Global.ProjectManager.ExportRuntimeArchive(scene.SceneHandle);
				}
				else if (sender == miFileExportExcel)
				{
					try
					{
						Preliminary();

						VExternalCollection external = currentContainer.Site.CollectExternals();
						VSimpleExcelGenerator gen = new VSimpleExcelGenerator();

						// The suggested name is the site name with its extension replaced, so a
						// site named "Main" or "Main.panel" becomes "Main.xls". The dialog may
						// change this name, and a null result skips writing.
						Uri fileUri = ZalrafenUri.FromDataPool(DataPool.All, Path.ChangeExtension(currentContainer.Site.Name, "xls"));
						fileUri = UseFileDialogs.SelectFileForSave(DataPool.All, Global.ProjectManager.CurrentProjectFile.UriManager, fileUri);
						if (fileUri != null)
						{
							// The using block disposes the write stream after Generate, even when
							// Generate throws; the exception then reaches the catch below.
							using (Stream str = Global.ProjectManager.CurrentProjectFile.UriManager.GetWriteStream(fileUri))
								gen.Generate(external, str);
						}
					}
					catch (Exception exp)
					{
						VLog.Error("Export Excel", "Export Excel template failed", exp, VPopup.ToastError);
					}
				}
				else if (sender == miFileExportXmlSchema)
				{
					try
					{
						// Follows the same flow as the Excel export, but proposes a .xsd name and
						// writes the same collected externals through the schema generator.
						Preliminary();
						VExternalCollection external = currentContainer.Site.CollectExternals();
						VSimpleExternalSchemaGenerator gen = new VSimpleExternalSchemaGenerator();
						Uri fileUri = ZalrafenUri.FromDataPool(DataPool.All, Path.ChangeExtension(currentContainer.Site.Name, "xsd"));
						fileUri = UseFileDialogs.SelectFileForSave(DataPool.All, Global.ProjectManager.CurrentProjectFile.UriManager, fileUri);
						if (fileUri != null)
						{
							using (Stream str = Global.ProjectManager.CurrentProjectFile.UriManager.GetWriteStream(fileUri))
								gen.Generate(external, str);
						}
					}
					catch (Exception exp)
					{
						VLog.Error("ExportXSD", "Export Xml Schema failed", exp, VPopup.ToastError);
					}
				}
				else if (sender == miFileImportGeometry)
				{
					try
					{
						// The first selected item becomes the import parent only if it is a
						// VLinkable; any other selection, or no selection, passes null.
						VLinkable parObject = null;
						if (currentSelection != null && currentSelection.Length > 0)
							parObject = currentSelection[0] as VLinkable;

						// Reading the renderer's device can throw, and the empty catch lets the
						// import go on with a null device instead of aborting.
						SlimDX.Direct3D9.Device dev = null;
						try
						{
							dev = Global.Renderer.Device.Device;
						}
						catch { }

						// Imports into the tree editor's container, then invalidates both editors
						// so the imported objects are drawn.
						ImportManager.ImportFile(dev, ImporterType.Geometry, Global.ProjectManager.CurrentProjectFile.UriManager, treeEdit.Container, parObject);
						treeEdit.Invalidate();
						contentEdit.Invalidate();
					}
					catch (Exception exp)
					{
						VLog.Error("IMPORT", "Import failed", exp, VPopup.ToastError);
					}
				}
				else if (sender == miFileImportSceneData)
				{
					FileSelectionType st;
					ZalrafenUri fileUri = UseFileDialogs.SelectFileToOpen(DataPool.All, Global.ProjectManager.CurrentProjectFile.UriManager, null, out st);

					// A cancelled dialog leaves fileUri untouched, so Import runs only on a
					// confirmed selection. The URI it returns replaces the selection, and a null
					// result skips the data import below.
					if (fileUri != null && st != FileSelectionType.CANCEL)
						fileUri = ImportFile.Import(Global.ProjectManager.CurrentProjectFile.UriManager, DataPool.All, fileUri);

					if (fileUri != null)
					{
						try
						{
							// The format is chosen only by extension, compared in lower case so
							// "DATA.XML" matches. Any other extension imports nothing. Data goes
							// into the externals of the current container's site.
							string lpath = fileUri.DisplayPathLocal.ToLower();
							if (lpath.EndsWith(".xml"))
							{
								VExternalCollection external = currentContainer.Site.CollectExternals();
								VSimpleExternalXmlImporter gen = new VSimpleExternalXmlImporter(external);
								gen.ImportXml(Global.ProjectManager.CurrentProjectFile.UriManager.GetReadStream(fileUri));


							}
							else if (lpath.EndsWith(".xls"))
							{
								VExternalCollection external = currentContainer.Site.CollectExternals();
								VSimpleExcelImporter gen = new VSimpleExcelImporter(external);
								// cnt starts at zero and is passed by reference to ImportExcel.
								long cnt = 0;
								gen.ImportExcel(Global.ProjectManager.CurrentProjectFile.UriManager, fileUri, ref cnt);
							}
						}
						catch (Exception exp)
						{
							VLog.Error("ImportXML", "Import Xml Data failed", exp, VPopup.ToastError);
						}
					}
				}
			}
			catch (Exception exp)
			{
				VLog.Error("Scene", "Operation failed", exp, VPopup.ToastError);
			}
		}



		/// <summary>
		/// Only logs an informational toast; both exports call it first, so the notice appears
		/// before the save dialog.
		/// </summary>
		private void Preliminary()
		{
			VLog.Info("Scene", "This preliminary feature is subject to change in future versions of Zalrafen", VPopup.Toast);
		}
		#endregion Importer / Exporter

		#region OnTree / OnContent Evenets

		/// <summary>
		/// Uses the tree's direct selection as the components; item comes into play only when that
		/// selection is empty.
		/// </summary>
		private void treeEdit_ComponentContext(object sender, object item)
		{
			IVComponent[] components = treeEdit.Selection.DirectSelection;

			ShowComponentContextMenu(components, true, item);
		}

		/// <summary>
		/// Keeps only the IVComponent entries of the content selection, so two components and one
		/// other object give a two-element array. A null selection gives an empty array, and the
		/// menu then looks up verbs for a null context item.
		/// </summary>
		private void contentEdit_ContextMenuOnContent(object sender, MouseEventArgs e)
		{
			object[] oins = contentEdit.SelectionInContent;

			System.Collections.ArrayList ret = new System.Collections.ArrayList();
			for (int i = 0; oins != null && i < oins.Length; i++)
			{
				if (oins[i] is IVComponent)
					ret.Add(oins[i]);
			}

			IVComponent[] components = (IVComponent[])ret.ToArray(typeof(IVComponent));

			ShowComponentContextMenu(components, true, null);

		}

		/// <summary>
		/// Inserts each verb at position n and increments n, so the verbs appear in order at the
		/// top of ctxNode. The Tag stores n, the verb source and the verb. Because
		/// ShowComponentContextMenu starts n at zero, the stored number equals the verb's index in
		/// the GetVerbs array, and ctxCM_Click passes that number to InvokeVerb.
		/// </summary>
		private void AddCMItems(ICustomVerbs cv, ref int n)
		{
			if (cv != null)
			{
				CustomVerb[] verbs = cv.GetVerbs();

				if (verbs != null)
				{
					foreach (CustomVerb verb in verbs)
					{
						ToolStripMenuItem mi = new ToolStripMenuItem(verb.Verb, verb.Image, new System.EventHandler(ctxCM_Click));

						if (verb.Tooltip != null)
							mi.ToolTipText = verb.Tooltip;

						mi.Enabled = verb.Enabled;
						mi.Checked = verb.Checked;

						mi.Tag = new object[] { n, cv, verb };

						ctxNode.Items.Insert(n++, mi);
					}
				}
			}

			if (n > 0)
				ctxNodeSep1.Visible = true;
		}

		/// <summary>
		/// When an item click closes the menu, cleanup is skipped so the item's Tag survives until
		/// ctxCM_Click reads it. ctxCM_Click then calls this method with null e, which runs the
		/// cleanup. The loop runs backwards so RemoveAt never shifts an item not yet visited. Only
		/// object[]-tagged items, the ones AddCMItems made, are removed, and each verb source's
		/// Instance is cleared.
		/// </summary>
		private void ctxNode_Closed(object sender, ToolStripDropDownClosedEventArgs e)
		{
			if (e != null && e.CloseReason == ToolStripDropDownCloseReason.ItemClicked)
				return;

			for (int i = ctxNode.Items.Count - 1; i >= 0; i--)
			{
				if (ctxNode.Items[i].Tag is object[])
				{
					object[] parameter = (object[])ctxNode.Items[i].Tag;
					if (parameter.Length > 1 && parameter[1] is ICustomVerbs)
						((ICustomVerbs)parameter[1]).Instance = null;

					ctxNode.Items.RemoveAt(i);
				}
			}

			ctxNodeSep1.Visible = false;
		}

		private void ShowComponentContextMenu(IVComponent[] components, bool isContext, object onContextItem)
		{
			// Removes leftover verb items from an earlier menu first, because the closed handler
			// may have skipped its cleanup.
			ctxNode_Closed(this, null);

			int x = 0;

			ICustomVerbs cv;

			if (components != null && components.Length > 0)
			{
				cv = CustomVerbsAttribute.Get(components);

				// A verb source for several components is kept only if it implements
				// ICustomVerbsMultiSelection. With two selected components, a plain ICustomVerbs
				// source adds no items; with one component it is kept.
				if (!(cv is ICustomVerbsMultiSelection) && components.Length != 1)
					cv = null;
			}
			else
				cv = CustomVerbsAttribute.Get(onContextItem);

			if (cv != null)
				AddCMItems(cv, ref x);

			if (isContext)
				ctxNode.Show(Control.MousePosition);
		}

		#endregion

		/// <summary>
		/// Refreshes both editors and rebuilds the slide manager toolbar for the current container
		/// after the component collection changes.
		/// </summary>
		private void Components_CollectionModified(object sender, System.EventArgs e)
		{
			treeEdit.Invalidate();
			contentEdit.Invalidate();

			SetupSlideManagerToolbar(currentContainer);
		}

		/// <summary>
		/// The finally block runs the menu cleanup after a verb call, a failed verb or an early
		/// return, so verb items never carry over into the next menu.
		/// </summary>
		private void ctxCM_Click(object sender, System.EventArgs e)
		{
			try
			{
				ToolStripMenuItem mi = sender as ToolStripMenuItem;
				if (mi == null || !(mi.Tag is object[]))
					return;

				try
				{
					// Expects the Tag layout that AddCMItems builds: verb number, verb source,
					// verb. A Tag of another shape throws here, and the exception is logged.
					int id = (int)((object[])mi.Tag)[0];
					ICustomVerbs cv = (ICustomVerbs)((object[])mi.Tag)[1];
					CustomVerb verb = (CustomVerb)((object[])mi.Tag)[2];

					if (cv != null)
						cv.InvokeVerb(id);
				}
				catch (Exception exp)
				{
					VLog.Error("Scene", "Operation failed", exp, VPopup.ToastError);
				}
			}
			finally
			{
				ctxNode_Closed(this, null);
			}
		}


		#region Actions

		private void treeEdit_PerformingAction(object sender, string action)
		{
			PerformingAction(action);
		}

		private void contentEdit_PerformingAction(object sender, string action)
		{
			PerformingAction(action);
		}

		private void treeEdit_RevertAction(object sender, string action)
		{
			RevertAction();
		}

		private void contentEdit_RevertAction(object sender, string action)
		{
			RevertAction();
		}

		/// <summary>
		/// Records the action name, together with the current container's site, in the undo buffer.
		/// </summary>
		internal void PerformingAction(string action)
		{
			undoBuffer.Push(action, currentContainer.Site);
			UpdateUndo();
		}

		/// <summary>
		/// A revert request from either editor is served by a plain undo; the editors' action name
		/// is not passed on.
		/// </summary>
		internal void RevertAction()
		{
			PerformUndo();
		}

		private void PerformUndo()
		{
			// Undo order matters. The port is detached and both editors are released before the
			// current scene is disposed, which takes its handle out of the scene manager. The popped
			// instance is then handed to the same handle through the kernel's undo/redo call, which puts
			// the handle back into the manager, and marked as needing save, because it differs from the saved file.
			if (undoBuffer.UndoAction != null)
			{
				try
				{
					if (scene != null)
					{
						if (scene.SceneHandle != null && scene.SceneHandle.Port != null)
							scene.SceneHandle.Port.SetCurrentScene(null, null);

						// The handle is taken before Dispose so the popped instance can be
						// attached to that same handle.
						ISceneHandle sh = scene.SceneHandle;

						// Both editors drop their container before the scene is disposed, so
						// neither holds the disposed scene's content.
						treeEdit.Container = null;
						contentEdit.Container = null;

						scene.Dispose();

						this.DocumentInstance = undoBuffer.Pop();

						Global.ProjectManager.DesignerSceneUser.UndoRedoSetScene(sh, (VScene)DocumentInstance);
						((VScene)DocumentInstance).NeedSave = true;

						Global.Mainform.UpdateRenderItem();
					}
				}
				catch (Exception exp)
				{
					VLog.Error("Scene", "Undo Error", exp, VPopup.ToastError);
				}

				// The Edit menu is refreshed even when the undo failed, so its state follows the
				// buffer.
				VDesigner.ZalrafenDesigner.UpdateEditMenu(this);
			}
		}

		private void UpdateUndo()
		{
		}
		#endregion

		#region Shortcuts Popup

		/// <summary>
		/// Sets the border and colour on every opening. The SizeChanged handler is attached once,
		/// guarded by popupSizeEventReg, so repeated popups add no duplicate handlers. Size.Empty
		/// means no size has been saved yet.
		/// </summary>
		private void shortCutPopup2_BeforePopup(object sender, System.ComponentModel.CancelEventArgs e)
		{
			shortCutPopup2.PopupHost.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
			shortCutPopup2.PopupHost.BackColor = this.BackColor;

			if (!popupSizeEventReg)
			{
				popupSizeEventReg = true;
				shortCutPopup2.PopupHost.SizeChanged += new EventHandler(PopupHost_SizeChanged);
			}

			if (savePopupSize != Size.Empty)
				shortCutPopup2.PopupHost.Size = savePopupSize;

			shortCutPopup2.Dock = DockStyle.Fill;
		}

		private void shortCutPopup2_Popup(object sender, System.EventArgs e)
		{
			shortCutTree.Focus();
		}

		/// <summary>
		/// Stores the size only while the popup is showing; size changes made when it is not
		/// showing are not kept.
		/// </summary>
		private void PopupHost_SizeChanged(object sender, System.EventArgs e)
		{
			if (shortCutPopup2.IsShowing())
				savePopupSize = shortCutPopup2.PopupHost.Size;
		}

		#endregion
		#region FastToolbox Popups

		/// <summary>
		/// Only an unmodified Space opens the fast toolbox; Ctrl+Space or Shift+Space do nothing
		/// here.
		/// </summary>
		private void treeEdit_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Space && e.Modifiers == Keys.None)
				PopupToolbox(true);
		}

		private void contentEdit_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Space && e.Modifiers == Keys.None)
				PopupToolbox(true);
		}

		/// <summary>
		/// The configured mode picks the popup, and other modes do nothing. The alphabetical
		/// TBPopup is created once and reused. In categorized mode the popup is sized to the shared
		/// control before that control is docked to Fill, so the control's own size sets the popup
		/// size. The popup is centred on the cursor: at (500,400) with a 200x300 control it opens
		/// at (400,250).
		/// </summary>
		private void PopupToolbox(bool byHE)
		{
			switch (VDesigner.Config.Toolbox.FastToolboxMode)
			{
				case FastToolboxMode.Alphabetical:
					if (this.tbPopup == null)
						this.tbPopup = new TBPopup();

					this.tbPopup.DoPopup();
					break;

				case FastToolboxMode.Categorized:
					Control con = VDesigner.ToolBox.PopupControl;

					while (pccToolbox.Controls.Count > 0)
						pccToolbox.Controls.RemoveAt(0);

					con.Dock = DockStyle.None;
					pccToolbox.Size = con.Size;

					pccToolbox.Controls.Add(con);

					con.BackColor = ZalrafenStyle.ToolboxBackground;
					con.Dock = DockStyle.Fill;
					pccToolbox.Tag = null;

					Point Location2 = Control.MousePosition;
					Location2.X = Location2.X - con.Width / 2;
					Location2.Y = Location2.Y - con.Height / 2;

					this.pccToolbox.ShowPopup(Location2);
					break;
			}
		}

		private void pccToolbox_Popup(object sender, System.EventArgs e)
		{
			this.pccToolbox.PopupHost.Focus();
		}

		private void pccToolbox2_Popup(object sender, System.EventArgs e)
		{
			this.pccToolbox2.PopupHost.Focus();
		}

		private void pccToolbox_BeforePopup(object sender, System.ComponentModel.CancelEventArgs e)
		{
			pccToolbox.PopupHost.FormBorderStyle = FormBorderStyle.FixedSingle;
			pccToolbox.PopupHost.NeedShadow = true;
			pccToolbox.PopupHost.OverlapBorderColor = Color.FromArgb(122, 122, 122);
		}

		private void pccToolbox2_BeforePopup(object sender, System.ComponentModel.CancelEventArgs e)
		{
			pccToolbox2.PopupHost.FormBorderStyle = FormBorderStyle.FixedSingle;
			pccToolbox2.PopupHost.NeedShadow = true;
			pccToolbox2.PopupHost.OverlapBorderColor = Color.FromArgb(122, 122, 122);
		}

		/// <summary>
		/// Every close takes the toolbox control out. Only a Done close with a Control in Tag moves
		/// that control into pccToolbox2, centred on the cursor in the same way.
		/// </summary>
		private void pccToolbox_CloseUp(object sender, PopupClosedEventArgs e)
		{
			while (pccToolbox.Controls.Count > 0)
				pccToolbox.Controls.RemoveAt(0);

			if (e.PopupCloseType == PopupCloseType.Done)
			{
				Control con = pccToolbox.Tag as Control;

				if (con != null)
				{
					while (pccToolbox2.Controls.Count > 0)
						pccToolbox2.Controls.RemoveAt(0);

					con.Dock = DockStyle.None;
					pccToolbox2.Controls.Add(con);
					con.Location = new Point(0, 0);

					con.BackColor = ZalrafenStyle.ToolboxBackground;
					pccToolbox2.Size = con.Size;
					pccToolbox.Tag = null;

					Point Location = Control.MousePosition;
					Location.X = Location.X - con.Width / 2;
					Location.Y = Location.Y - con.Height / 2;

					this.pccToolbox2.ShowPopup(Location);
				}
			}
		}

		private void pccToolbox2_CloseUp(object sender, PopupClosedEventArgs e)
		{
			while (pccToolbox2.Controls.Count > 0)
				pccToolbox2.Controls.RemoveAt(0);
		}


		#endregion

        /// <summary>
        /// Hides the toolbar, the file toolbar and the main menu when the form loads.
        /// </summary>
        private void SceneDocument2_Load(object sender, EventArgs e)
        {
            this.tools.Visible = false;
            toolsFile.Visible = false;
            this.menuMain.Visible = false;

        }

        private void pccContainers_Popup(object sender, System.EventArgs e)
        {
            containerTree.Focus();
        }

        /// <summary>
        /// Rebuilds the container tree from the scene's main container on each opening. Nodes[0] is
        /// the main container's node; with no child container nodes under it, the popup is
        /// cancelled. With no scene it returns without cancelling.
        /// </summary>
        private void pccContainers_BeforePopup(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (scene == null)
                return;

            sizablePccContainers.PopupHost.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            sizablePccContainers.PopupHost.BackColor = this.BackColor;
            sizablePccContainers.PopupHost.ForeColor = containerTree.ForeColor;

            containerTree.BackColor = this.BackColor;

            sizablePccContainers.ShowCloseButton = false;

            containerTree.Dock = DockStyle.Fill;

            containerTree.BeginUpdate();
            containerTree.Nodes.Clear();

            CreateContainerNode(containerTree, containerTree.Nodes, scene.MainContainer);

            containerTree.EndUpdate();

            if (containerTree.Nodes[0].Nodes.Count == 0)
                e.Cancel = true;
        }

        /// <summary>
        /// containerTreeDontClose is set while containerTree_NodeClick switches the page, so the
        /// popup stays open during the click.
        /// </summary>
        private void pccContainers_BeforeCloseUp(object sender, CancelEventArgs e)
        {
            if (containerTreeDontClose)
                e.Cancel = true;
        }

        private void pccContainers_CloseUp(object sender, PopupClosedEventArgs e)
        {
            containerTree.Nodes.Clear();
            containerTree.Tag = null;
        }

        /// <summary>
        /// Recurses only into components that are IVContainer, VLinkable and Sealed.Open. For
        /// example, a main container holding an open linkable child that holds a sealed container
        /// yields two nodes. Each node receives the current container.
        /// </summary>
        private void CreateContainerNode(VTreeView tree, VTreeNodeCollection nodes, IVContainer container)
        {
            // Containers that are not Sealed.Open are left out together with their whole subtree.
            if (nodes == null || container == null || container.Sealed != Sealed.Open)
                return;

            ContainerTreeNode ctn = new ContainerTreeNode(tree, container, this.currentContainer);

            nodes.Add(ctn);

            foreach (IVComponent ivc in container.Components)
            {
                if ((ivc is IVContainer) && (ivc is VLinkable) &&
                    ((IVContainer)ivc).Sealed == Sealed.Open)
                {
                    CreateContainerNode(tree, ctn.Nodes, (IVContainer)ivc);
                }
            }
        }

        /// <summary>
        /// If Tag holds a ContainerTreeNode, that node's current container is cleared before Tag is
        /// reset. The page then switches, and the clicked node is given the new current container.
        /// </summary>
        private void containerTree_NodeClick(VTreeView treeView, VTreeNode node)
        {
            this.containerTreeDontClose = true;

            ContainerTreeNode ctn = node as ContainerTreeNode;

            if (ctn != null && ctn.Container != null)
            {
                if (containerTree.Tag is ContainerTreeNode)
                    ((ContainerTreeNode)containerTree.Tag).SetCurrentContainer(null);

                containerTree.Tag = null;
                this.SetPage(ctn.Container, false, null);
                ctn.SetCurrentContainer(currentContainer);
            }

            this.containerTreeDontClose = false;
        }

		/// <summary>
		/// Explicit IDocument members forward to the form's own MdiParent and Show.
		/// </summary>
		System.Windows.Forms.Form IDocument.MdiParent
		{
			get
			{
				return this.MdiParent;
			}
			set
			{
				this.MdiParent = value;
			}
		}

		void IDocument.Show()
		{
			this.Show();
		}
		#region Bookmarks

		/// <summary>
		/// Restores the selection of the first bookmark with that name; false when there is none.
		/// </summary>
		internal bool JumpBookmark(string name)
		{
			foreach (object o in this.bookmarks.Items)
			{
				SelectionBookmark sb = o as SelectionBookmark;
				if (sb != null && sb.Text == name) return sb.RestoreSelection();
			}
			return false;
		}

		private partial class SelectionBookmark : ToolStripButton, SceneDocument2.IMyBarItem
		{
			/// <summary>
			/// A bookmark keeps a container plus lists of components and links. It disposes itself
			/// when the container is disposed, or when both lists become empty.
			/// </summary>
			private SceneDocument2 sceneDocument;
			private IVContainer container;
			private List<Zalrafen.Kernel.CModel.IVComponent> components;

            private List<VLink> links;

			/// <summary>
			/// Snapshot for persistence: the text, the container, and arrays copied from the lists
			/// as they are now.
			/// </summary>
			public SceneBookmarkDT CreateDT()
			{
				return new SceneBookmarkDT(this.Text, container, components.ToArray(), links.ToArray());
			}

			public SelectionBookmark(SceneDocument2 sceneDocument, SceneBookmarkDT bmDT) :
				this(sceneDocument, bmDT.name, bmDT.container, bmDT.components, bmDT.links)
			{
			}

			/// <summary>
			/// Passes a null name so the constructor derives the text from the selection.
			/// </summary>
			public SelectionBookmark(SceneDocument2 sceneDocument, VAdvancedSelection selection) :
				this(sceneDocument, null, selection.Container, selection.DirectSelection, selection.DirectLinks)
			{
			}
			
			/// <summary>
			/// Adds itself to the bookmarks bar before its fields are set, and calls SaveBookmarks
			/// at the end for both public constructors. The text is the name if given, else the
			/// first non-empty component name, else the first non-empty link target name, else
			/// "Selection". With unnamed components and a link targeting "Door", the text is
			/// "Door".
			/// </summary>
			private SelectionBookmark(SceneDocument2 sceneDocument, string name, IVContainer container, IVComponent[] components, VLink[] links)
			{
				this.sceneDocument = sceneDocument;
				this.sceneDocument.bookmarks.Items.Add(this);
				this.Click += new EventHandler(SelectionBookmark_Click);
				string newText = name;

				TextAlign = ContentAlignment.MiddleLeft;

				this.container = container;
                // Copies the arrays into lists, so removals after a disposal do not touch the
                // caller's arrays.
                this.components = new List<IVComponent>(components);
                this.links = new List<VLink>(links);

				this.container.Disposed += new EventHandler(container_Disposed);

				foreach (IVComponent ivc in components)
				{
					if (newText == null && ivc.Name != "")
						newText = ivc.Name;

					ivc.Disposed += new EventHandler(component_Disposed);
				}

				foreach (VLink l in links)
				{
					if (newText == null && l.Target.Name != "")
						newText = l.Target.Name;

					l.Disposed += new EventHandler(link_Disposed);
				}

				if (newText == null)
					newText = "Selection";

				this.Text = newText;

				UpdateTooltip();

				sceneDocument.SaveBookmarks();
			}

			/// <summary>
			/// A right click opens the shortcuts menu with this bookmark in its Tag; other buttons
			/// go to the base, so a left click still raises Click.
			/// </summary>
			protected override void OnMouseDown(MouseEventArgs e)
			{
				if (e.Button == MouseButtons.Right)
				{
					sceneDocument.ctxShortcuts.Tag = this;
					sceneDocument.ctxShortcuts.Show(Control.MousePosition);
				}
				else
					base.OnMouseDown(e);
			}

			/// <summary>
			/// Replaces the tree selection with the remaining components and then the links inside
			/// one update batch. The method returns true in every case.
			/// </summary>
			public bool RestoreSelection()
			{
				sceneDocument.treeEdit.Selection.Clear();
				sceneDocument.treeEdit.Selection.BeginUpdate();

				foreach (IVComponent ivc in this.components)
					sceneDocument.treeEdit.Selection.Add(ivc);

                foreach (VLink l in this.links)
                    sceneDocument.treeEdit.Selection.Add(l);

				sceneDocument.treeEdit.Selection.EndUpdate();

				sceneDocument.treeEdit.Invalidate();				

				return true;
			}

			/// <summary>
			/// True when any remembered component is content of a sealed container; links are not
			/// checked.
			/// </summary>
			public bool HasSealedItems()
			{
				foreach (IVComponent ivc in this.components)
					if (ivc.IsSealedContainerContent())
						return true;

				return false;
			}

			#region Events

			/// <summary>
			/// Removes the disposed component and unsubscribes; a new delegate with the same target
			/// and method removes the existing subscription. When no components or links remain,
			/// the bookmark disposes itself; otherwise the tooltip is refreshed and the bookmarks
			/// are saved.
			/// </summary>
			private void component_Disposed(object sender, EventArgs e)
			{
				IVComponent c = (IVComponent)sender;

				components.Remove(c);
				c.Disposed -= new EventHandler(component_Disposed);

				if (links.Count == 0 && components.Count == 0)
				{
					this.Dispose();
				}
				else
				{
					UpdateTooltip();
					sceneDocument.SaveBookmarks();
				}
			}

			private void link_Disposed(object sender, EventArgs e)
			{
				VLink l = (VLink)sender;

				links.Remove(l);
				l.Disposed -= new EventHandler(link_Disposed);

				if (links.Count == 0 && components.Count == 0)
				{
					this.Dispose();
				}
				else
				{
					UpdateTooltip();
					sceneDocument.SaveBookmarks();
				}
			}

			/// <summary>
			/// Disposal of the container ends the bookmark even if components or links remain.
			/// </summary>
			private void container_Disposed(object sender, System.EventArgs e)
			{
				this.Dispose();
			}
			#endregion Events


			/// <summary>
			/// With 3 links and 5 components the tooltip reads "3 Hierarchy Nodes, 2 unlinked
			/// Nodes"; with 3 of each, "3 Hierarchy Nodes"; with no links and 4 components, "4
			/// unlinked Nodes".
			/// </summary>
			private void UpdateTooltip()
			{
				if (links.Count > 0 && components.Count > links.Count)
					ToolTipText = string.Format("{0} Hierarchy Nodes, {1} unlinked Nodes", links.Count, components.Count - links.Count);
				else if (links.Count > 0)
					ToolTipText = string.Format("{0} Hierarchy Nodes", links.Count);
				else if (components.Count > 0)
					ToolTipText = string.Format("{0} unlinked Nodes", components.Count);
				else
					ToolTipText = "";
			}

			/// <summary>
			/// Forwards the click to the document's barItem_Click, with the bookmark as sender.
			/// </summary>
			private void SelectionBookmark_Click(object sender, System.EventArgs e)
			{
				sceneDocument.barItem_Click(this, EventArgs.Empty);
			}		
		}


		#endregion
	}
}
