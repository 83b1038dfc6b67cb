/*
 * Shows a list of remote servers as top-level tree nodes whose child nodes are shapes, with a
 * toolbar to refresh, add, remove and discover servers. The server names are read from an ini file
 * when the control is built, and the file is rewritten whenever the top-level node collection
 * changes or a server name is edited. Expanding or refreshing a server node calls its GetShapes to
 * fill it, and double-clicking a Shape node raises ShapeDoubleClicked. When the signature receiver
 * can be created, discovered machines appear under Find Server and disappear when their signature
 * expires; picking one of their IP addresses adds that address as a server unless it is already
 * listed.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Syncfusion.Windows.Forms.Tools;
using System.IO;
using Zalrafen.Kernel.Remoting;

namespace Zalrafen.RemoteShape
{
	/// <summary>
	/// Zusammenfassung für ServerBrowser.
	/// </summary>
	public class ServerBrowser : System.Windows.Forms.UserControl
	{
		private TreeViewAdv tree;
        private ImageList images;
        private System.Timers.Timer pingTimer;
        private ToolStrip toolStrip1;
        private ToolStripButton tsRefresh;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripButton tsAddServer;
        private ToolStripButton tsRemoveServer;
        private ToolStripSplitButton tsFindServer;
        private MachineSignaturReceiver machineSignaturReceiver1;
		/// <summary> 
		/// Erforderliche Designervariable.
		/// </summary>
		private System.ComponentModel.IContainer components;

        /// <summary>
        /// Resolves to CommonApplicationData\Zalrafen\RemoteShape.ini, so the list is per machine,
        /// not per user; each line of the file holds one server name.
        /// </summary>
        private static string RSIniPath = Path.Combine(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "Zalrafen"), "RemoteShape.ini");


		public ServerBrowser()
		{
			//
			// Erforderlich für die Windows Form-Designerunterstützung
			//
			InitializeComponent();

            // If creating or initialising the receiver throws, the control still works without
            // discovery: the partly built receiver is disposed, any error from that is ignored,
            // and the field is set to null, so Find Server never gets items.
            try
            {
                this.machineSignaturReceiver1 = new MachineSignaturReceiver(this.components);
                ((System.ComponentModel.ISupportInitialize)(this.machineSignaturReceiver1)).BeginInit();
                this.machineSignaturReceiver1.SynchronizingObject = this;
                this.machineSignaturReceiver1.SignatureReceived += new MachineSignatureEventHandler(machineSignaturReceiver1_SignatureReceived);
                this.machineSignaturReceiver1.SignatureExpired += new MachineSignatureEventHandler(machineSignaturReceiver1_SignatureExpired);
                ((System.ComponentModel.ISupportInitialize)(this.machineSignaturReceiver1)).EndInit();
            }
            catch (Exception)
            {
                try
                {
                    this.machineSignaturReceiver1.Dispose();
                }
                catch { }
                this.machineSignaturReceiver1 = null;
            }
            // Loading runs before CollectionChanged is subscribed, so adding the stored servers
            // does not rewrite the file once per node.
            LoadServers();
            tree.Nodes.CollectionChanged += new CollectionChangeEventHandler(Nodes_CollectionChanged);
		}

		/// <summary> 
		/// Die verwendeten Ressourcen bereinigen.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Vom Komponenten-Designer generierter Code

		/// <summary> 
		/// Erforderliche Methode für die Designerunterstützung. 
		/// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            Syncfusion.Windows.Forms.Tools.TreeNodeAdvStyleInfo treeNodeAdvStyleInfo1 = new Syncfusion.Windows.Forms.Tools.TreeNodeAdvStyleInfo();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ServerBrowser));
            this.tree = new Syncfusion.Windows.Forms.Tools.TreeViewAdv();
            this.images = new System.Windows.Forms.ImageList(this.components);
            this.pingTimer = new System.Timers.Timer();
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.tsRefresh = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.tsFindServer = new System.Windows.Forms.ToolStripSplitButton();
            this.tsAddServer = new System.Windows.Forms.ToolStripButton();
            this.tsRemoveServer = new System.Windows.Forms.ToolStripButton();
            ((System.ComponentModel.ISupportInitialize)(this.tree)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pingTimer)).BeginInit();
            this.toolStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tree
            // 
            treeNodeAdvStyleInfo1.EnsureDefaultOptionedChild = true;
            treeNodeAdvStyleInfo1.ThemesEnabled = true;
            this.tree.BaseStylePairs.AddRange(new Syncfusion.Windows.Forms.Tools.StyleNamePair[] {
            new Syncfusion.Windows.Forms.Tools.StyleNamePair("Standard", treeNodeAdvStyleInfo1)});
            this.tree.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.tree.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tree.FullRowSelect = true;
            this.tree.HelpTextControl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.tree.HelpTextControl.Location = new System.Drawing.Point(732, 0);
            this.tree.HelpTextControl.Name = "helpText";
            this.tree.HelpTextControl.Size = new System.Drawing.Size(50, 17);
            this.tree.HelpTextControl.TabIndex = 0;
            this.tree.HelpTextControl.Text = "help text";
            this.tree.HotTracking = true;
            this.tree.LabelEdit = true;
            this.tree.LoadOnDemand = true;
            this.tree.Location = new System.Drawing.Point(0, 25);
            this.tree.Name = "tree";
            this.tree.Size = new System.Drawing.Size(480, 447);
            this.tree.TabIndex = 0;
            this.tree.Text = "treeViewAdv1";
            this.tree.ThemesEnabled = true;
            this.tree.ToolTipControl.BackColor = System.Drawing.SystemColors.Info;
            this.tree.ToolTipControl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.tree.ToolTipControl.Location = new System.Drawing.Point(642, 0);
            this.tree.ToolTipControl.Name = "toolTip";
            this.tree.ToolTipControl.Size = new System.Drawing.Size(41, 17);
            this.tree.ToolTipControl.TabIndex = 1;
            this.tree.ToolTipControl.Text = "toolTip";
            this.tree.AfterSelect += new System.EventHandler(this.tree_AfterSelect);
            this.tree.BeforeExpand += new Syncfusion.Windows.Forms.Tools.TreeViewAdvCancelableNodeEventHandler(this.tree_BeforeExpand);
            this.tree.BeforeEdit += new Syncfusion.Windows.Forms.Tools.TreeViewAdvBeforeEditEventHandler(this.tree_BeforeEdit);
            this.tree.NodeEditorValidated += new Syncfusion.Windows.Forms.Tools.TreeNodeAdvEditEventHandler(this.tree_NodeEditorValidated);
            this.tree.DoubleClick += new System.EventHandler(this.tree_DoubleClick);
            // 
            // images
            // 
            this.images.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("images.ImageStream")));
            this.images.TransparentColor = System.Drawing.Color.Transparent;
            this.images.Images.SetKeyName(0, "");
            this.images.Images.SetKeyName(1, "");
            this.images.Images.SetKeyName(2, "");
            this.images.Images.SetKeyName(3, "");
            // 
            // pingTimer
            // 
            this.pingTimer.Enabled = true;
            this.pingTimer.Interval = 5000;
            this.pingTimer.SynchronizingObject = this;
            this.pingTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.pingTimer_Elapsed);
            // 
            // toolStrip1
            // 
            this.toolStrip1.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsRefresh,
            this.toolStripSeparator1,
            this.tsFindServer,
            this.tsAddServer,
            this.tsRemoveServer});
            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new System.Drawing.Size(480, 25);
            this.toolStrip1.TabIndex = 2;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // tsRefresh
            // 
            this.tsRefresh.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsRefresh.Image = global::Zalrafen.RemoteShape.Properties.Resources._33;
            this.tsRefresh.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsRefresh.Name = "tsRefresh";
            this.tsRefresh.Size = new System.Drawing.Size(23, 22);
            this.tsRefresh.Text = "Refresh";
            this.tsRefresh.Click += new System.EventHandler(this.biRefresh_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
            // 
            // tsFindServer
            // 
            this.tsFindServer.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsFindServer.Image = global::Zalrafen.RemoteShape.Properties.Resources.find;
            this.tsFindServer.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsFindServer.Name = "tsFindServer";
            this.tsFindServer.Size = new System.Drawing.Size(32, 22);
            this.tsFindServer.Text = "Find Server";
            // 
            // tsAddServer
            // 
            this.tsAddServer.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsAddServer.Image = global::Zalrafen.RemoteShape.Properties.Resources.add2;
            this.tsAddServer.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsAddServer.Name = "tsAddServer";
            this.tsAddServer.Size = new System.Drawing.Size(23, 22);
            this.tsAddServer.Text = "Add Server IP Address";
            this.tsAddServer.Click += new System.EventHandler(this.biAddServer_Click);
            // 
            // tsRemoveServer
            // 
            this.tsRemoveServer.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsRemoveServer.Image = global::Zalrafen.RemoteShape.Properties.Resources._09;
            this.tsRemoveServer.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsRemoveServer.Name = "tsRemoveServer";
            this.tsRemoveServer.Size = new System.Drawing.Size(23, 22);
            this.tsRemoveServer.Text = "Remove Server";
            this.tsRemoveServer.Click += new System.EventHandler(this.biDelServer_Click);
            // 
            // ServerBrowser
            // 
            this.Controls.Add(this.tree);
            this.Controls.Add(this.toolStrip1);
            this.Name = "ServerBrowser";
            this.Size = new System.Drawing.Size(480, 472);
            ((System.ComponentModel.ISupportInitialize)(this.tree)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pingTimer)).EndInit();
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion




        private void tree_DoubleClick(object sender, System.EventArgs e)
        {
            // Only Shape nodes raise the event; a double-click on a server node or on empty space
            // does nothing, as does one with no subscribers.
            if (tree.SelectedNode is Shape)
            {
                if (doubleClicked!=null)
                    doubleClicked(this, (Shape)tree.SelectedNode);
            }
        }

        public void AddLoadhost()
        {
            // Check for entry
            foreach (Server s in tree.Nodes)
            {
                // The duplicate check compares exact, case-sensitive display names of top-level
                // nodes only.
                if (s.DisplayName == "localhost") return;
            }
            Server loadhost = new Server("localhost");
            tree.Nodes.Add(loadhost);
            loadhost.Expand();            
        }

        private void biAddServer_Click(object sender, System.EventArgs e)
        {
            // The placeholder contains '<', so SaveServers leaves it out of the file until the
            // user renames it.
            tree.Nodes.Add(new Server("<hostname or IP>"));
        }

        private void biDelServer_Click(object sender, System.EventArgs e)
        {
            // Only a selected server is removed; removing it changes the collection, which
            // rewrites the file without that name.
            Server s = tree.SelectedNode as Server;
            if (s != null)
                tree.Nodes.Remove(s);
        }

        private void tree_BeforeExpand(object sender, Syncfusion.Windows.Forms.Tools.TreeViewAdvCancelableNodeEventArgs e)
        {
            // Shapes are fetched again each time a server node is about to expand.
            Server s = e.Node as Server;
            if (s != null)
                s.GetShapes();
        }

        private void tree_AfterSelect(object sender, System.EventArgs e)
        {
            // Map the state of the command bar buttons
            tsAddServer.Enabled = true;
            // Remove and Refresh act only on a server, so they are disabled while a shape or
            // nothing is selected.
            tsRemoveServer.Enabled = (tree.SelectedNode is Server);
            tsRefresh.Enabled = (tree.SelectedNode is Server);
        }

        private void biRefresh_Click(object sender, System.EventArgs e)
        {
            Server s = tree.SelectedNode as Server;
            if (s != null)
                RefreshServer(s);
        }

        /// <summary>
        /// The wait cursor is restored in the finally block even when GetShapes throws; the
        /// exception still reaches the caller.
        /// </summary>
        private void RefreshServer(Server s)
        {
            System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;
            try
            {
                s.GetShapes();
            }
            finally
            {
                System.Windows.Forms.Cursor.Current = Cursors.Default;
            }
        }

        public event ShapeEventHandler ShapeDoubleClicked
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                doubleClicked += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                doubleClicked -= value;
            }
        }
        ShapeEventHandler doubleClicked;

        /// <summary>
        /// Servers are refreshed in tree order; an exception from one server stops the loop,
        /// leaving the later servers unrefreshed.
        /// </summary>
        public void RefreshAll()
        {
            foreach (Server s in tree.Nodes)
            {
                RefreshServer(s);
            }
        }

        private void Nodes_CollectionChanged(object sender, CollectionChangeEventArgs e)
        {
            SaveServers();
        }

        bool loading = false;
        public void LoadServers()
        {
            // The loading flag blocks re-entry and makes SaveServers return at once, so the file
            // being read is not overwritten midway.
            if (loading) return;
            loading = true;
            try
            {
                // A missing or unreadable file is swallowed by the empty catch, leaving whichever
                // servers were already added.
                StreamReader sr = new StreamReader(RSIniPath);
                string l = null;
                while ((l=sr.ReadLine())!=null)
                {
                    // Lines are trimmed and blank ones skipped; duplicate names are not filtered,
                    // so "host" listed twice gives two nodes.
                    l = l.Trim();
                    if (l == "") continue;
                    tree.Nodes.Add(new Server(l));
                }
                sr.Close();
            }
            catch { }
            loading = false;
        }

        public void SaveServers()
        {
            if (loading) return;
            // The folder is made on first save, since nothing else creates it. The file is
            // overwritten with the current list rather than appended to.
            Directory.CreateDirectory(Path.GetDirectoryName(RSIniPath));
            StreamWriter sw = new StreamWriter(RSIniPath, false);
            foreach (Server s in tree.Nodes)
            {
                // Any name containing '<' is skipped, such as the unedited "<hostname or IP>"
                // placeholder.
                if (s.DisplayName.IndexOf('<') < 0)
                {
                    sw.WriteLine(s.DisplayName);
                }
            }
            sw.Close();
        }

        private void tree_NodeEditorValidated(object sender, Syncfusion.Windows.Forms.Tools.TreeNodeAdvEditEventArgs e)
        {
            Server s = e.Node as Server;
            if (s != null)
            {
                // Renaming a node does not change the collection, so the new name must be saved
                // here, and its shapes are then reloaded from the renamed host.
                SaveServers();
                RefreshServer(s);
            }
        }

        private void tree_BeforeEdit(object sender, Syncfusion.Windows.Forms.Tools.TreeNodeAdvBeforeEditEventArgs e)
        {
            // Cancelling edits on every non-server node means only server names can be renamed.
            if (!(e.Node is Server))
                e.Cancel = true;                            
        }

        private void pingTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
        }

        private void machineSignaturReceiver1_SignatureReceived(object sender, MachineSignatureEventArgs e)
        {
            // Each received signature becomes one Find Server entry whose submenu lists its IP
            // addresses.
            tsFindServer.DropDownItems.Add(
                new MachineSignaturMenuItem(e.Signatur, 
                    new EventHandler(this.MachineSignaturMenuItem_Click)));
        }

        private void machineSignaturReceiver1_SignatureExpired(object sender, MachineSignatureEventArgs e)
        {
            // The loop runs backwards so RemoveAt does not shift items not yet checked; every item
            // whose signature equals the expired one is removed.
            for (int i=tsFindServer.DropDownItems.Count-1;i>=0;i--)
            {
                if (((MachineSignaturMenuItem)tsFindServer.DropDownItems[i]).Signature.Equals(e.Signatur))
                {
                    tsFindServer.DropDownItems.RemoveAt(i);
                }
            }
        }


        /// <summary>
        /// The menu item keeps its signature so an expiry can find it again; its text is the
        /// machine name, with " (Designer)" appended when DesignMode is set.
        /// </summary>
        class MachineSignaturMenuItem : ToolStripMenuItem
        {
            MachineSignatur signature;

            public MachineSignatur Signature
            {
                get { return signature; }
            }

            public MachineSignaturMenuItem(MachineSignatur signature, EventHandler onClick)
            {
                this.signature = signature;
                this.Text = signature.Name;
                if (signature.DesignMode) this.Text += " (Designer)";
                foreach (String ip in signature.IPAddresses)
                {
                    // Every IP sub-item shares the same click handler, which reads the address
                    // from the item's text.
                    this.DropDownItems.Add(new ToolStripMenuItem(ip, null, onClick));
                }
            }
        }


        private void MachineSignaturMenuItem_Click(object sender, System.EventArgs e)
        {
            ToolStripMenuItem tsi = sender as ToolStripMenuItem;
            if (tsi != null)
            {
                // Check for entry
                foreach (Server s in tree.Nodes)
                {
                    // Here the check compares Text, not DisplayName, against the clicked address;
                    // an exact match leaves the tree unchanged.
                    if (s.Text == tsi.Text) return;
                }
                tree.Nodes.Add(new Server(tsi.Text));
            }
        }
    }
}
