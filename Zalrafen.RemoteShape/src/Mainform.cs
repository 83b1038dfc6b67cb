/*
 * Hosts the main window: a fixed-width left strip with the property editor above the server
 * browser, a toolbar, and a SandDock manager whose tabs each hold one Document for one Shape.
 * Double-clicking a shape in the browser opens its tab, or reopens the existing one, through the
 * documents table keyed by the Shape, and closing a tab removes that entry. When the active tab
 * changes, the property editor is pointed at that tab's Document and the document's own toolbar is
 * merged into the form's toolbar. Document events for new data, property updates and edge context
 * clicks are passed on to the property editor. Main either runs the form on its own or, with one
 * argument, places it inside a window whose handle is given on the command line.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using TD.SandDock;
using Syncfusion.Windows.Forms.Tools;
using Zalrafen.Kernel.Remoting;

namespace Zalrafen.RemoteShape
{
	public class Mainform : System.Windows.Forms.Form
	{
		#region " Init "

		/// <summary>
		/// The flag's value is never read; this overload runs the full parameterless constructor
		/// first and then calls AddLoadhost on the server browser.
		/// </summary>
		public Mainform(bool dummy)
			: this()
		{
			serverBrowser1.AddLoadhost();
		}

		public Mainform()
		{
			// InitializeComponent must run first, since the style lines below use the fields it
			// creates.
			InitializeComponent();

			// Apply style...
			this.ForeColor = Zalrafen.Kernel.ZalrafenStyle.DefaultForeColor;

			serverBrowser1.BackColor = Zalrafen.Kernel.ZalrafenStyle.ToolWindowBackground;
			propertyEditor1.BackColor = Zalrafen.Kernel.ZalrafenStyle.ToolWindowBackground;
			sandDM.Renderer = Zalrafen.Kernel.ZalrafenStyle.DockingRenderer;

			// The save-all button keeps its key combination, Ctrl+Shift+S, in Tag as a combined
			// Keys value rather than as a menu shortcut.
			tsSaveAll.Tag = Keys.Control | Keys.Shift | Keys.S;
		}

		#endregion  
		#region " Dispose "
	
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}
		#endregion

		#region " Documents "

		/// <summary>
		/// Maps each open Shape to its Document. Entries are added in OpenShape and removed in
		/// doc_Closed, and both save handlers walk its values.
		/// </summary>
		System.Collections.Hashtable documents = new Hashtable();

		/// <summary>
		/// The test patterns reach only a newly created Document; when the shape is already open
		/// they are ignored and the existing tab is shown again.
		/// </summary>
		private void OpenShape(Shape shape, string[] testPatterns)
		{
			// Documents are keyed by the Shape node itself, so double-clicking an open shape
			// brings its tab forward instead of opening a second one.
			Document doc = (Document)documents[shape];
			if (doc == null)
			{
				// Create new document
				doc = new Zalrafen.RemoteShape.Document(shape, testPatterns);
				doc.EdgeContext += new MouseEventHandler(doc_EdgeContext);
				doc.UpdateProperties += new EventHandler(doc_UpdateProperties);
				// The document is registered before its tab opens; doc_Closed removes it by the
				// same Shape key.
				documents[shape] = doc;
				doc.NewShapeData += new EventHandler(doc_NewShapeData);

				TabbedDocument tdoc = new TabbedDocument(sandDM, doc, shape.DisplayName);
				tdoc.Open();
				tdoc.Closed += new EventHandler(doc_Closed);
			}
			else
			{
				// Open document
				foreach (DockControl d in sandDM.GetDockControls())
				{
					// Finds the dock window that hosts this document so that the existing tab is
					// reopened.
					if (d.Controls.Contains(doc))
					{
						// Only the first dock control that contains the document is reopened; if
						// none contains it, nothing happens.
						d.Open();
						break;
					}
				}
			}
		}
	
		private void doc_UpdateProperties(object sender, EventArgs e)
		{
			propertyEditor1.UpdateEditors();
		}
	
		private void doc_EdgeContext(object sender, MouseEventArgs e)
		{
			// The as-cast yields null for any sender that is not a Document, which the check below
			// also rejects.
			Document doc = sender as Document;
			// The edge popup is shown only for a live document; a closed tab can still raise this
			// event.
			if (doc == null || doc.IsDisposed)
				return;

			// OverSoftEdge is passed as the edge number; ShowEdgePopup opens a popup only for 1 to
			// 4 and shows it at the mouse position.
			propertyEditor1.ShowEdgePopup(doc.OverSoftEdge, e.X, e.Y);
		}
		private void doc_Closed(object sender, EventArgs e)
		{
			// The cast holds because doc_Closed is attached only to the TabbedDocument created in
			// OpenShape.
			TabbedDocument control = (TabbedDocument)sender;
			// The Document is expected to be the tab's first child, the same way
			// ActiveTabbedDocumentChanged reads it.
			Document doc = control.Controls[0] as Document;
			if (doc != null)
				documents.Remove(doc.Shape);

			// Handlers are detached so the closed tab and document no longer hold references back
			// to this form.
			control.Closed -= new EventHandler(doc_Closed);
			doc.NewShapeData -= new EventHandler(doc_NewShapeData);
		}

		private void doc_NewShapeData(object sender, EventArgs e)
		{
			propertyEditor1.UpdateEditors();
		}

		private void serverBrowser1_ShapeDoubleClicked(object sender, Zalrafen.RemoteShape.Shape shape)
		{
			// The new document gets the test patterns of the server that the shape belongs to.
			this.OpenShape(shape, shape.Server.TestPatterns);
		}
	
		private void biFileRefresh_Click(object sender, EventArgs e)
		{
			serverBrowser1.RefreshAll();
		}

		private void biViewServerExplorer_Click(object sender, EventArgs e)
		{
		}

		private void biViewPropertyEditor_Click(object sender, EventArgs e)
		{
		}

		private void barItem2_Click(object sender, EventArgs e)
		{
			// Saves every open document, open tabs only, in no set order.
			foreach (Document doc in documents.Values)
				doc.Save();
		}

		#endregion

		#region " Load / Save "
		#endregion
		#region " Main  "
		[STAThread]
		static void Main(string[] args)
		{
			// SandDock is activated before any form that uses its docking manager is created.
			TD.SandDock.SandDockManager.ActivateProduct("SANDDOCK-LICENSE-KEY-PLACEHOLDER");
			// A single argument is read as a window handle in decimal and must parse as an int.
			if (args.Length == 1)
			{
				// An argument such as "123456" becomes the handle 123456. A non-numeric or
				// out-of-range argument throws from int.Parse before any window exists, and any
				// other argument count takes the plain path.
				IntPtr o = new IntPtr(int.Parse(args[0]));

                Mainform f = new Mainform();
                // Reading f.Handle creates the window handle, so the form can be reparented before
                // its message loop starts. Visual styles are not enabled on this path.
                SetParent(f.Handle, o);
				Application.Run(f);
			}
			else
			{
				Application.EnableVisualStyles();
                Application.DoEvents();
				Application.Run(new Mainform());
			}
		}

		#endregion

		/// <summary>
		/// The previous parent that SetParent returns is not used by Main.
		/// </summary>
		[DllImport("user32.dll")]
		private static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

		private ServerBrowser serverBrowser1;
		private PropertyEditor propertyEditor1;
		private System.Windows.Forms.SplitContainer splitContainer1;
		/// <summary>
		/// The toolbar that receives the active document's merged items and sees command keys
		/// before the form does.
		/// </summary>
		private Zalrafen.RemoteShape.ShortcutTools tools;
		private System.Windows.Forms.ToolStripButton tsLoad;
		private System.Windows.Forms.ToolStripButton tsSave;
		private System.Windows.Forms.ToolStripButton tsSaveAll;
		private System.Windows.Forms.ToolStripSeparator tsSep1;
		private System.Windows.Forms.ToolStripButton tsImport;
		private System.Windows.Forms.ToolStripButton tsExport;
		private System.Windows.Forms.ToolStripSeparator tsSep2;
		private System.Windows.Forms.ToolStripButton tsUndo;
		private System.Windows.Forms.ToolStripButton tsRedo;
        /// <summary>
        /// Its ActiveTabbedDocumentChanged event drives both the property editor and the toolbar
        /// merge.
        /// </summary>
        private SandDockManager sandDM;

		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Mainform));
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.propertyEditor1 = new Zalrafen.RemoteShape.PropertyEditor();
            this.serverBrowser1 = new Zalrafen.RemoteShape.ServerBrowser();
            this.tools = new Zalrafen.RemoteShape.ShortcutTools();
            this.tsLoad = new System.Windows.Forms.ToolStripButton();
            this.tsSave = new System.Windows.Forms.ToolStripButton();
            this.tsSaveAll = new System.Windows.Forms.ToolStripButton();
            this.tsSep1 = new System.Windows.Forms.ToolStripSeparator();
            this.tsImport = new System.Windows.Forms.ToolStripButton();
            this.tsExport = new System.Windows.Forms.ToolStripButton();
            this.tsSep2 = new System.Windows.Forms.ToolStripSeparator();
            this.tsUndo = new System.Windows.Forms.ToolStripButton();
            this.tsRedo = new System.Windows.Forms.ToolStripButton();
            this.sandDM = new TD.SandDock.SandDockManager();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.tools.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Left;
            this.splitContainer1.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.splitContainer1.IsSplitterFixed = true;
            this.splitContainer1.Location = new System.Drawing.Point(0, 25);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.propertyEditor1);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.serverBrowser1);
            this.splitContainer1.Size = new System.Drawing.Size(169, 546);
            this.splitContainer1.SplitterDistance = 120;
            this.splitContainer1.SplitterWidth = 1;
            this.splitContainer1.TabIndex = 8;
            // 
            // propertyEditor1
            // 
            this.propertyEditor1.BackColor = System.Drawing.SystemColors.Window;
            this.propertyEditor1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.propertyEditor1.Location = new System.Drawing.Point(0, 0);
            this.propertyEditor1.Name = "propertyEditor1";
            this.propertyEditor1.Size = new System.Drawing.Size(169, 120);
            this.propertyEditor1.TabIndex = 7;
            // 
            // serverBrowser1
            // 
            this.serverBrowser1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.serverBrowser1.Location = new System.Drawing.Point(0, 0);
            this.serverBrowser1.Name = "serverBrowser1";
            this.serverBrowser1.Size = new System.Drawing.Size(169, 425);
            this.serverBrowser1.TabIndex = 0;
            this.serverBrowser1.ShapeDoubleClicked += new Zalrafen.RemoteShape.ShapeEventHandler(this.serverBrowser1_ShapeDoubleClicked);
            // 
            // tools
            // 
            this.tools.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.tools.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsLoad,
            this.tsSave,
            this.tsSaveAll,
            this.tsSep1,
            this.tsImport,
            this.tsExport,
            this.tsSep2,
            this.tsUndo,
            this.tsRedo});
            this.tools.Location = new System.Drawing.Point(0, 0);
            this.tools.Name = "tools";
            this.tools.Size = new System.Drawing.Size(673, 25);
            this.tools.TabIndex = 10;
            // 
            // tsLoad
            // 
            this.tsLoad.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsLoad.Enabled = false;
            this.tsLoad.Image = global::Zalrafen.RemoteShape.Properties.Resources.folder;
            this.tsLoad.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsLoad.Name = "tsLoad";
            this.tsLoad.Size = new System.Drawing.Size(23, 22);
            this.tsLoad.Text = "Load";
            // 
            // tsSave
            // 
            this.tsSave.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsSave.Enabled = false;
            this.tsSave.Image = global::Zalrafen.RemoteShape.Properties.Resources.disk_blue;
            this.tsSave.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsSave.Name = "tsSave";
            this.tsSave.Size = new System.Drawing.Size(23, 22);
            this.tsSave.Text = "Save";
            // 
            // tsSaveAll
            // 
            this.tsSaveAll.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsSaveAll.Image = global::Zalrafen.RemoteShape.Properties.Resources.disks;
            this.tsSaveAll.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsSaveAll.Name = "tsSaveAll";
            this.tsSaveAll.Size = new System.Drawing.Size(23, 22);
            this.tsSaveAll.Text = "Save All";
            this.tsSaveAll.Click += new System.EventHandler(this.tsSaveAll_Click);
            // 
            // tsSep1
            // 
            this.tsSep1.Name = "tsSep1";
            this.tsSep1.Size = new System.Drawing.Size(6, 25);
            // 
            // tsImport
            // 
            this.tsImport.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsImport.Enabled = false;
            this.tsImport.Image = global::Zalrafen.RemoteShape.Properties.Resources.import1;
            this.tsImport.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsImport.Name = "tsImport";
            this.tsImport.Size = new System.Drawing.Size(23, 22);
            this.tsImport.Text = "Import";
            // 
            // tsExport
            // 
            this.tsExport.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsExport.Enabled = false;
            this.tsExport.Image = global::Zalrafen.RemoteShape.Properties.Resources.export1;
            this.tsExport.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsExport.Name = "tsExport";
            this.tsExport.Size = new System.Drawing.Size(23, 22);
            this.tsExport.Text = "Export";
            // 
            // tsSep2
            // 
            this.tsSep2.Name = "tsSep2";
            this.tsSep2.Size = new System.Drawing.Size(6, 25);
            // 
            // tsUndo
            // 
            this.tsUndo.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsUndo.Enabled = false;
            this.tsUndo.Image = global::Zalrafen.RemoteShape.Properties.Resources.undo;
            this.tsUndo.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsUndo.Name = "tsUndo";
            this.tsUndo.Size = new System.Drawing.Size(23, 22);
            this.tsUndo.Text = "Undo";
            // 
            // tsRedo
            // 
            this.tsRedo.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsRedo.Enabled = false;
            this.tsRedo.Image = global::Zalrafen.RemoteShape.Properties.Resources.redo;
            this.tsRedo.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsRedo.Name = "tsRedo";
            this.tsRedo.Size = new System.Drawing.Size(23, 22);
            this.tsRedo.Text = "Redo";
            // 
            // sandDM
            // 
            this.sandDM.DockSystemContainer = this;
            this.sandDM.IntegralClose = true;
            this.sandDM.MaximumDockContainerSize = 2000;
            this.sandDM.OwnerForm = this;
            this.sandDM.ActiveTabbedDocumentChanged += new System.EventHandler(this.sandDM_ActiveTabbedDocumentChanged);
            // 
            // Mainform
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(673, 571);
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.tools);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Mainform";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Zalrafen Remote Shape";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.Load += new System.EventHandler(this.Mainform_Load);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.ResumeLayout(false);
            this.tools.ResumeLayout(false);
            this.tools.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

		}

        private void sandDM_ActiveTabbedDocumentChanged(object sender, EventArgs e)
        {
            // Runs whenever the active tab changes, including when the last tab closes and there
            // is no active tab.
            TabbedDocument doc = (TabbedDocument)sandDM.ActiveTabbedDocument;

            // A null document clears the property editor.
            Document newDoc = doc != null ? doc.Controls[0] as Document : null;
            // The editor reloads only when the reference differs, so switching back to the same
            // document costs nothing.
            propertyEditor1.Document = newDoc;

            // The previous document's toolbar items are removed before the new ones are merged, so
            // items never pile up across tab switches.
            // Mono throws where nothing is merged yet, where .NET returns false.
            try { ToolStripManager.RevertMerge(tools); } catch (ArgumentNullException) { }
            if (newDoc != null)
            {
                // The next tab change undoes this merge with RevertMerge before merging the next
                // document's tools.
                ToolStripManager.Merge(newDoc.Tools, tools);
            }
        }

        private void tsSaveAll_Click(object sender, EventArgs e)
        {
            // An exception from one Save stops the remaining documents from being saved.
            foreach (Document doc in documents.Values)
                doc.Save();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // The shortcut toolstrip gets the first chance at key strokes; this is skipped in the
            // designer and while the field is still null during construction.
            if (!DesignMode && tools != null && tools.CustomProcessCmdKey(ref msg, keyData))
                return true;

            // Returning true above marks the key as handled and skips this base processing.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void Mainform_Load(object sender, EventArgs e)
        {
        }
	}
}
