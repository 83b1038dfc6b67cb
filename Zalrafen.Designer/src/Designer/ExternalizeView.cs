/*
 * Shows the externalized members of a VModule in two panes: a tree of external collections on the
 * left and, for the selected collection, its externals in a list on the right. Setting Instance
 * swaps the module and its ExternalsModified subscription, then RefreshData rebuilds the tree from
 * module.CollectExternals(). Selecting a folder fills the list with ExNode items and passes an
 * ExternalProxy for that collection to the shared property editor. Renaming a list item writes the
 * name back to the external, and Delete through IEditMenuWindow unmakes externals and removes them
 * from their collections. The export and import buttons forward to the document only when it is a
 * SceneDocument2.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

using Syncfusion.Windows.Forms;
using Syncfusion.Windows.Forms.Tools;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Properties;
using Zalrafen.Kernel.Remoting;
using Zalrafen.Kernel.Sys;
using Zalrafen.Designer.Shared;

using Zalrafen.Kernel.IO;


namespace Zalrafen.Designer
{
	public partial class ExternalizeView : System.Windows.Forms.UserControl, IEditMenuWindow
	{
		private Syncfusion.Windows.Forms.Tools.TreeViewAdv tree;
		private System.Windows.Forms.TextBox tbMsg;
		private System.Windows.Forms.Splitter splitter;
		private System.Windows.Forms.ImageList leftImages;
		private System.Windows.Forms.ImageList toolImages;
		private System.Windows.Forms.Panel mainPanel;
		private Syncfusion.Windows.Forms.Tools.TreeViewAdv list;
		private Syncfusion.Windows.Forms.Tools.GridLayout gridLayout;
		private System.Windows.Forms.TextBox tbName;
		private Syncfusion.Windows.Forms.Tools.XPMenus.BarItem biExportOscCSharp;
		private Syncfusion.Windows.Forms.Tools.XPMenus.BarItem biExportOscVB;
		private Syncfusion.Windows.Forms.Tools.XPMenus.BarItem biExportOscJSharp;
		private System.Windows.Forms.ToolStrip toolsMain;
		private System.Windows.Forms.ToolStripButton tiRefresh;
		private System.Windows.Forms.ToolStripSeparator tiSep1;
		private System.Windows.Forms.ToolStripButton tiExcel;
		private System.Windows.Forms.ToolStripButton tiXML;
		private System.Windows.Forms.ToolStripDropDownButton tiOSC;
		private System.Windows.Forms.ToolStripMenuItem tiOSC_CSharp;
		private System.Windows.Forms.ToolStripMenuItem tiOSC_VB;
		private System.Windows.Forms.ToolStripMenuItem tiOSC_JSharp;
		private System.Windows.Forms.ToolStripSeparator tiSep2;
		private System.Windows.Forms.ToolStripButton tiImport;

		/// <summary>
		/// Module whose externals are shown; written by the Instance setter, which also keeps the
		/// ExternalsModified subscription matched to it.
		/// </summary>
		private VModule				module;
		/// <summary>
		/// Target of the export and import buttons, which act only when this is a SceneDocument2.
		/// </summary>
		private IDocument			document;

		/// <summary>
		/// Node in Exernal Collection Tree
		/// </summary>
		private class ExCollNode : TreeNodeAdv
		{
			/// <summary>
			/// Cleared each time SetExColl rebinds the node.
			/// </summary>
			public bool			deleteFlag;
			public VExternalCollection		exColl;
			public ExCollNode(VExternalCollection exColl)
			{
				SetExColl(exColl);
			}
			/// <summary>
			/// Sets the label in order: a null or blank name becomes "&lt;noname&gt;", and a
			/// collection whose Externalizable.ExternalIsRoot is true is then shown as "/", so the
			/// root check wins over the name.
			/// </summary>
			public void SetExColl(VExternalCollection exColl)
			{
				this.deleteFlag	= false;
				this.exColl	= exColl;
				string x	= this.exColl.Name;
				if (x == null || x.Trim().Length == 0)
					x	= "<noname>";
				if (this.exColl.Externalizable.ExternalIsRoot)
					x	= "/";

                this.Text = x;
			}
		} // ExCollNode

		/// <summary>
		/// Node in External list
		/// </summary>
		private class ExNode : TreeNodeAdv
		{
			public  VExternal				ex;
			public  VExternalCollection		exColl;

			public ExNode(VExternal ex, VExternalCollection exColl)
			{
				this.ex	= ex;
				this.exColl	= exColl;
				UpdateVisual();
			}
			/// <summary>
			/// Recomputes label, icon, colour and font from the external, so it can be called again
			/// after the external changes.
			/// </summary>
			public void UpdateVisual()
			{
				string x	= ex.Name;
				if (x == null || x.Trim().Length == 0)
					x	= "<noname>";

				this.Text	= x;

				int  t = 0;
				// Bits outside VExternalType.MaskType are cleared before the switch, so only the
				// masked part picks the icon index: Integer/Float 3, String/Boolean 4, Method 5,
				// Event 6, anything else 7.
				switch (ex.ExternalType & VExternalType.MaskType)
				{
					case VExternalType.Integer:
					case VExternalType.Float:
						t	= 3;
						break;
					case VExternalType.String: 
					case VExternalType.Boolean:
						t	= 4;	
						break;
					case VExternalType.Method:
						t	= 5;
						break;
					case VExternalType.Event:
						t	= 6;
						break;
					default:
						t	= 7;
						break;
				}
				// The index is resolved against leftImages, which the designer assigns as the
				// list's LeftImageList.
				this.LeftImageIndices	= new int[] {t};
				// Externals flagged DuplicateName are drawn red; all others are reset to black, so
				// a cleared duplicate loses the red.
				this.TextColor	= ex.DuplicateName ? Color.Red : Color.Black;
				// Bold marks externals whose IsRealName is true; otherwise the node's font is
				// reset so an earlier bold does not stick.
				if (ex.IsRealName)
					this.Font	= new Font(this.Font, FontStyle.Bold);
				else
					this.ResetFont();
			}
		} // ExNode

		/// <summary>
		/// Proxy object holding the info of an external collection and acting
		/// as a PropertyGrid-Editable thing here.
		/// </summary>
		internal partial class ExternalProxy : ICustomTypeDescriptor
		{
            /// <summary>
            /// Returns the slash path built in the constructor, for example "/A/B/".
            /// </summary>
            public override string ToString()
            {
                return this.path;
            }

			private PropertyDescriptorCollection	properties;
			private ArrayList	methods;
			private ArrayList	events;
			private VExternalCollection		exColl;
            /// <summary>
            /// Slash-separated path from the root to this collection; the root's own name is never
            /// part of it.
            /// </summary>
            private string path = "";

			public ICollection	Methods
			{
				get { return methods; }
			}
			public ICollection	Events
			{
				get { return events; }
			}

            /// <summary>
            /// Splits the collection's members by runtime type and builds its path; the proxy is a
            /// snapshot, so tree_AfterSelect creates a new one on each selection.
            /// </summary>
            public ExternalProxy(VExternalCollection exColl)
            {
                this.exColl = exColl;
                var exTmp = exColl;
                // Walks up until a collection without a parent. For C named "B" under A named "A"
                // under the root: "B/", then "A/B/", and the loop stops at the root, leaving
                // "/A/B/" after the leading slash is added; the root alone gives "/".
                while (exTmp.Parent != null)
                {
                    this.path = exTmp.Name + "/" + this.path;
                    exTmp = exTmp.Parent;
                }
                this.path = "/" + this.path;
                this.events = new ArrayList();
                this.methods = new ArrayList();
                var lP = new ArrayList();

                // Methods and events go to their own lists; properties are wrapped in descriptors
                // for the property grid; any other external kind is ignored.
                foreach (VExternal e in exColl)
                {
                    if (e is VExternalMethod)
                    {
                        var eM = (VExternalMethod)e;
                        this.methods.Add(eM.Method);
                    }
                    else if (e is VExternalEvent)
                    {
                        var eE = (VExternalEvent)e;
                        this.events.Add(eE.Event);
                    }
                    else if (e is VExternalProperty)
                    {
                        var eP = (VExternalProperty)e;
                        lP.Add(new VExternalPropertyDescriptor(eP));
                    }
                }
                // The descriptor set is fixed here; GetProperties returns this same collection
                // whether or not attributes are passed.
                this.properties = new PropertyDescriptorCollection((PropertyDescriptor[])lP.ToArray(typeof(PropertyDescriptor)));
            }

            #region ICustomTypeDescriptor Members

            TypeConverter ICustomTypeDescriptor.GetConverter()
            {
                return TypeDescriptor.GetConverter(this, true);
            }



            /// <summary>
            /// Passing true skips this custom descriptor and reports the proxy's own reflected
            /// events, not the externalized ones; those are reachable only through Events.
            /// </summary>
            EventDescriptorCollection ICustomTypeDescriptor.GetEvents(Attribute[] attributes)
            {
                return TypeDescriptor.GetEvents(this, attributes, true);
            }

            EventDescriptorCollection ICustomTypeDescriptor.GetEvents()
            {
                return TypeDescriptor.GetEvents(this, true);
            }

            string ICustomTypeDescriptor.GetComponentName()
            {
                return "n.n.";
            }

            object ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor pd)
            {
                return this;
            }

            AttributeCollection ICustomTypeDescriptor.GetAttributes()
            {
                return new AttributeCollection(new Attribute[0]);
            }

            /// <summary>
            /// The attribute filter is ignored; every externalized property is returned.
            /// </summary>
            PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties(Attribute[] attributes)
            {
                return this.properties;
            }

            PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties()
            {
                return this.properties;
            }

            object ICustomTypeDescriptor.GetEditor(Type editorBaseType)
            {
                return TypeDescriptor.GetEditor(this, editorBaseType, true);
            }

            PropertyDescriptor ICustomTypeDescriptor.GetDefaultProperty()
            {
                return null; // default PropertyDescriptor
            }

            EventDescriptor ICustomTypeDescriptor.GetDefaultEvent()
            {
                return null; // default EventDescriptor
            }

            /// <summary>
            /// Declared public instead of explicitly, but it still implements
            /// ICustomTypeDescriptor.GetClassName.
            /// </summary>
            public string GetClassName()
            {
                return null; // default Class Name
            }

            #endregion

            private partial class VExternalPropertyDescriptor : PropertyDescriptor
            {
                private VExternalProperty extP;
                /// <summary>
                /// Descriptor to which type, read-only state and value get/set are delegated; name
                /// and category come from this class.
                /// </summary>
                private PropertyDescriptor pd;

                public override string Name
                {
                    get { return this.extP.Name; }
                }

                public override string Category
                {
                    // One fixed category, so the grid groups every externalized property together.
                    get { return "Externalized"; }
                }

                /// <summary>
                /// No reset is offered; ResetValue below does nothing to match this.
                /// </summary>
                public override bool CanResetValue(object component)
                {
                    return false;
                }

                public override Type ComponentType
                {
                    get { return this.pd.ComponentType; }
                }

                public override object GetValue(object component)
                {
                    return this.pd.GetValue(component);
                }

                public override void SetValue(object component, object value)
                {
                    this.pd.SetValue(component, value);
                }

                public override bool IsReadOnly
                {
                    get { return this.pd.IsReadOnly; }
                }

                public override Type PropertyType
                {
                    get { return this.pd.PropertyType; }
                }

                /// <summary>
                /// Returning false means the grid never shows these values as changed from their
                /// default.
                /// </summary>
                public override bool ShouldSerializeValue(object component)
                {
                    return false;
                }

                public override void ResetValue(object component)
                {
                }


            };
        } // ExternalProxy
		

		private System.ComponentModel.IContainer components;

		/// <summary>
		/// GotFocus is routed to tree_AfterSelect so focusing the tree again re-pushes the proxy to
		/// the property editor; OnModuleChanged runs with no module yet, which disables the panes
		/// and toolbar.
		/// </summary>
		public ExternalizeView()
		{
			InitializeComponent();
			this.tree.GotFocus	+= new EventHandler(tree_GotFocus);
			OnModuleChanged();
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
		public object Instance
		{
			get
			{
				return this.module;
			}
			set
			{
				// The value is compared after the "as" cast, so anything that is not a VModule
				// counts as null; setting the same module again causes no refresh.
				if(this.module != value as VModule)
				{
					if(this.module != null)
					{
						module.ExternalsModified	-= new EventHandler(this.module_ExternalsModified);
					};
					this.module = value as VModule;
					if(this.module != null)
					{
						this.module.ExternalsModified	+= new EventHandler(this.module_ExternalsModified);
					};
					OnModuleChanged();
				};
			}
		}

		void module_ExternalsModified(object sender, EventArgs e)
		{
		}

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public IDocument Document
		{
			get
			{
				return document;
			}
			set
			{
				document = value;
			}
		}
		private void OnModuleChanged()
		{
			RefreshData();
		}
		/// <summary>
		/// True while RefreshData rebuilds the nodes, so tree_AfterSelect ignores the selection
		/// events that clearing and adding nodes raise.
		/// </summary>
		private bool refreshing	= false;

		/// <summary>
		/// Root collection from the last refresh, used by list_AfterSelect to compute paths; null
		/// when no module is set.
		/// </summary>
		private VExternalCollection	ext;
		/// <summary>
		/// Clears both panes, rebuilds the tree when a module is set, and enables or disables the
		/// tree, list and toolbar items to match; nothing runs in design mode.
		/// </summary>
		private void RefreshData()
		{
			if (DesignMode)
				return;

			refreshing	= true;
			// The list is cleared first because its nodes belong to the collections about to be
			// replaced.
			this.list.BeginUpdate();
			this.list.Nodes.Clear();
			this.list.SelectedNode = null;
			this.list.EndUpdate();

			this.tree.BeginUpdate();
			this.tree.Nodes.Clear();
			this.tree.SelectedNode	= null;

			if(this.module != null)
			{
				ext = this.module.CollectExternals();
				// Runs before any nodes are built; list_AfterSelect later reads paths from this
				// same collection through GetPath.
				ext.MakePaths();

				ExCollNode root	= new ExCollNode(ext);
				this.tree.Nodes.Add(root);
				Recursive(root);
				
				this.tbMsg.Text	= "";
				this.tbMsg.Enabled	= false;
				this.tree.Enabled	= true;
				this.list.Enabled	= true;
				this.tiRefresh.Enabled	= true;
				this.tiXML.Enabled		= true;
				this.tiExcel.Enabled	= true;
			}
			else
			{
				this.ext	= null;
				this.tbMsg.Text	= "";
				this.tbMsg.Enabled	= false;
				this.tree.Enabled	= false;
				this.list.Enabled	= false;
				this.tiRefresh.Enabled	= false;
				this.tiXML.Enabled		= false;
				this.tiExcel.Enabled	= false;
			}

			// Every folder level is expanded; no tree node is selected afterwards, so the list
			// stays empty until the user picks one.
			this.tree.ExpandAll();
			this.tree.EndUpdate();
            
            if (!this.DesignMode && Zalrafen.License.LicInfo.ProfessionalFeatures && this.document != null)
            {
                var O = VCommonRemoting.Remoting;
            }

			refreshing	= false;
		}

		/// <summary>
		/// Depth-first: one ExCollNode per sub-folder, added under its parent before that
		/// sub-folder's own children.
		/// </summary>
		private void Recursive(ExCollNode parent)
		{
			if (parent.exColl.HasSubExternals)
			{
				foreach(VExternalCollection exColl in parent.exColl.SubFolders)
				{
					ExCollNode colln	= new ExCollNode(exColl);
					parent.Nodes.Add(colln);
					Recursive(colln);
				}
			}
		}

		/// <summary>
		/// Refills the list from the selected collection, then sorts it and clears the path box
		/// because no list item is selected any more. Also called from GotFocus, after a rename and
		/// after a delete.
		/// </summary>
		private void tree_AfterSelect(object sender, EventArgs e)
		{
            if (this.refreshing)
				return;
			list.BeginUpdate();
			this.list.Nodes.Clear();
			ExCollNode exNode	= this.tree.SelectedNode as ExCollNode;
			if (exNode != null && exNode.exColl.Count > 0)
			{
				foreach(VExternal ex in exNode.exColl)
				{
					ExNode exxNode	= new ExNode(ex, exNode.exColl);
					this.list.Nodes.Add(exxNode);
				}

			}
			// A tree Tag of "NOPROPEDIT" keeps the property editor untouched; otherwise a new
			// proxy for the selected collection replaces its selection.
			if(!("NOPROPEDIT".Equals(this.tree.Tag))
                && exNode != null)
			{
				VDesigner.PropertyEditor.SetSelectedObjects(new object [] {new ExternalProxy(exNode.exColl)}, false);
			}
			this.list.Nodes.Sort();	
			this.list.EndUpdate();
			this.tbName.Text	= "";
		}
	
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (this.components != null)
				{
					this.components.Dispose();
				}
            }
            base.Dispose( disposing );
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            Syncfusion.Windows.Forms.Tools.TreeNodeAdvStyleInfo treeNodeAdvStyleInfo1 = new Syncfusion.Windows.Forms.Tools.TreeNodeAdvStyleInfo();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ExternalizeView));
            Syncfusion.Windows.Forms.Tools.TreeNodeAdvStyleInfo treeNodeAdvStyleInfo2 = new Syncfusion.Windows.Forms.Tools.TreeNodeAdvStyleInfo();
            this.tree = new Syncfusion.Windows.Forms.Tools.TreeViewAdv();
            this.leftImages = new System.Windows.Forms.ImageList(this.components);
            this.tbMsg = new System.Windows.Forms.TextBox();
            this.toolImages = new System.Windows.Forms.ImageList(this.components);
            this.biExportOscCSharp = new Syncfusion.Windows.Forms.Tools.XPMenus.BarItem();
            this.biExportOscVB = new Syncfusion.Windows.Forms.Tools.XPMenus.BarItem();
            this.biExportOscJSharp = new Syncfusion.Windows.Forms.Tools.XPMenus.BarItem();
            this.splitter = new System.Windows.Forms.Splitter();
            this.mainPanel = new System.Windows.Forms.Panel();
            this.list = new Syncfusion.Windows.Forms.Tools.TreeViewAdv();
            this.gridLayout = new Syncfusion.Windows.Forms.Tools.GridLayout(this.components);
            this.tbName = new System.Windows.Forms.TextBox();
            this.toolsMain = new System.Windows.Forms.ToolStrip();
            this.tiRefresh = new System.Windows.Forms.ToolStripButton();
            this.tiSep1 = new System.Windows.Forms.ToolStripSeparator();
            this.tiExcel = new System.Windows.Forms.ToolStripButton();
            this.tiXML = new System.Windows.Forms.ToolStripButton();
            this.tiOSC = new System.Windows.Forms.ToolStripDropDownButton();
            this.tiOSC_CSharp = new System.Windows.Forms.ToolStripMenuItem();
            this.tiOSC_VB = new System.Windows.Forms.ToolStripMenuItem();
            this.tiOSC_JSharp = new System.Windows.Forms.ToolStripMenuItem();
            this.tiSep2 = new System.Windows.Forms.ToolStripSeparator();
            this.tiImport = new System.Windows.Forms.ToolStripButton();
            ((System.ComponentModel.ISupportInitialize)(this.tree)).BeginInit();
            this.mainPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.list)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridLayout)).BeginInit();
            this.toolsMain.SuspendLayout();
            this.SuspendLayout();
            // 
            // tree
            // 
            treeNodeAdvStyleInfo1.EnsureDefaultOptionedChild = true;
            treeNodeAdvStyleInfo1.ThemesEnabled = false;
            this.tree.BaseStylePairs.AddRange(new Syncfusion.Windows.Forms.Tools.StyleNamePair[] {
            new Syncfusion.Windows.Forms.Tools.StyleNamePair("Standard", treeNodeAdvStyleInfo1)});
            this.tree.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.tree.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tree.FullRowSelect = true;
            // 
            // tree.HelpTextControl
            // 
            this.tree.HelpTextControl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.tree.HelpTextControl.Location = new System.Drawing.Point(732, 0);
            this.tree.HelpTextControl.Name = "helpText";
            this.tree.HelpTextControl.Size = new System.Drawing.Size(50, 17);
            this.tree.HelpTextControl.TabIndex = 0;
            this.tree.HelpTextControl.Text = "help text";
            this.tree.Location = new System.Drawing.Point(0, 0);
            this.gridLayout.SetMinimumSize(this.tree, new System.Drawing.Size(124, 270));
            this.tree.Name = "tree";
            this.tree.Office2007ScrollBars = true;
            this.gridLayout.SetParticipateInLayout(this.tree, true);
            this.gridLayout.SetPreferredSize(this.tree, new System.Drawing.Size(124, 270));
            this.tree.Size = new System.Drawing.Size(128, 263);
            this.tree.TabIndex = 0;
            this.tree.ThemesEnabled = false;
            // 
            // tree.ToolTipControl
            // 
            this.tree.ToolTipControl.BackColor = System.Drawing.SystemColors.Info;
            this.tree.ToolTipControl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.tree.ToolTipControl.Location = new System.Drawing.Point(642, 0);
            this.tree.ToolTipControl.Name = "toolTip";
            this.tree.ToolTipControl.Size = new System.Drawing.Size(41, 17);
            this.tree.ToolTipControl.TabIndex = 1;
            this.tree.ToolTipControl.Text = "toolTip";
            this.tree.AfterSelect += new System.EventHandler(this.tree_AfterSelect);
            // 
            // leftImages
            // 
            this.leftImages.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("leftImages.ImageStream")));
            this.leftImages.TransparentColor = System.Drawing.Color.Transparent;
            this.leftImages.Images.SetKeyName(0, "");
            this.leftImages.Images.SetKeyName(1, "");
            this.leftImages.Images.SetKeyName(2, "");
            this.leftImages.Images.SetKeyName(3, "");
            this.leftImages.Images.SetKeyName(4, "");
            this.leftImages.Images.SetKeyName(5, "");
            this.leftImages.Images.SetKeyName(6, "");
            this.leftImages.Images.SetKeyName(7, "");
            // 
            // tbMsg
            // 
            this.tbMsg.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.tbMsg.Enabled = false;
            this.tbMsg.Location = new System.Drawing.Point(0, 304);
            this.tbMsg.Multiline = true;
            this.tbMsg.Name = "tbMsg";
            this.tbMsg.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.tbMsg.Size = new System.Drawing.Size(256, 56);
            this.tbMsg.TabIndex = 1;
            this.tbMsg.Visible = false;
            // 
            // toolImages
            // 
            this.toolImages.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("toolImages.ImageStream")));
            this.toolImages.TransparentColor = System.Drawing.Color.Transparent;
            this.toolImages.Images.SetKeyName(0, "");
            this.toolImages.Images.SetKeyName(1, "");
            this.toolImages.Images.SetKeyName(2, "");
            this.toolImages.Images.SetKeyName(3, "");
            this.toolImages.Images.SetKeyName(4, "");
            // 
            // biExportOscCSharp
            // 
            this.biExportOscCSharp.ID = "C#.NET";
            this.biExportOscCSharp.Text = "C#.NET";
            // 
            // biExportOscVB
            // 
            this.biExportOscVB.ID = "VB.NET";
            this.biExportOscVB.Text = "VB.NET";
            // 
            // biExportOscJSharp
            // 
            this.biExportOscJSharp.ID = "J#.NET";
            this.biExportOscJSharp.Text = "J#.NET";
            // 
            // splitter
            // 
            this.splitter.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.splitter.Location = new System.Drawing.Point(0, 301);
            this.splitter.Name = "splitter";
            this.splitter.Size = new System.Drawing.Size(256, 3);
            this.splitter.TabIndex = 3;
            this.splitter.TabStop = false;
            this.splitter.Visible = false;
            // 
            // mainPanel
            // 
            this.mainPanel.Controls.Add(this.tree);
            this.mainPanel.Controls.Add(this.list);
            this.mainPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainPanel.Location = new System.Drawing.Point(0, 38);
            this.mainPanel.Name = "mainPanel";
            this.mainPanel.Size = new System.Drawing.Size(256, 263);
            this.mainPanel.TabIndex = 4;
            // 
            // list
            // 
            treeNodeAdvStyleInfo2.EnsureDefaultOptionedChild = true;
            treeNodeAdvStyleInfo2.ThemesEnabled = false;
            this.list.BaseStylePairs.AddRange(new Syncfusion.Windows.Forms.Tools.StyleNamePair[] {
            new Syncfusion.Windows.Forms.Tools.StyleNamePair("Standard", treeNodeAdvStyleInfo2)});
            this.list.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.list.FullRowSelect = true;
            // 
            // list.HelpTextControl
            // 
            this.list.HelpTextControl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.list.HelpTextControl.Location = new System.Drawing.Point(732, 0);
            this.list.HelpTextControl.Name = "helpText";
            this.list.HelpTextControl.Size = new System.Drawing.Size(50, 17);
            this.list.HelpTextControl.TabIndex = 0;
            this.list.HelpTextControl.Text = "help text";
            this.list.LabelEdit = true;
            this.list.LeftImageList = this.leftImages;
            this.list.Location = new System.Drawing.Point(128, 0);
            this.gridLayout.SetMinimumSize(this.list, new System.Drawing.Size(128, 263));
            this.list.Name = "list";
            this.list.Office2007ScrollBars = true;
            this.list.Office2007ScrollBarsColorScheme = Syncfusion.Windows.Forms.Office2007ColorScheme.Black;
            this.gridLayout.SetParticipateInLayout(this.list, true);
            this.gridLayout.SetPreferredSize(this.list, new System.Drawing.Size(128, 263));
            this.list.SelectionMode = Syncfusion.Windows.Forms.Tools.TreeSelectionMode.MultiSelectSameLevel;
            this.list.ShowRootLines = false;
            this.list.Size = new System.Drawing.Size(128, 263);
            this.list.TabIndex = 0;
            this.list.ThemesEnabled = false;
            // 
            // list.ToolTipControl
            // 
            this.list.ToolTipControl.BackColor = System.Drawing.SystemColors.Info;
            this.list.ToolTipControl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.list.ToolTipControl.Location = new System.Drawing.Point(642, 0);
            this.list.ToolTipControl.Name = "toolTip";
            this.list.ToolTipControl.Size = new System.Drawing.Size(41, 17);
            this.list.ToolTipControl.TabIndex = 1;
            this.list.ToolTipControl.Text = "toolTip";
            this.list.AfterSelect += new System.EventHandler(this.list_AfterSelect);
            this.list.NodeEditorValidating += new Syncfusion.Windows.Forms.Tools.TreeNodeAdvCancelableEditEventHandler(this.list_NodeEditorValidating);
            this.list.NodeEditorValidated += new Syncfusion.Windows.Forms.Tools.TreeNodeAdvEditEventHandler(this.list_NodeEditorValidated);
            this.list.DoubleClick += new System.EventHandler(this.list_DoubleClick);
            // 
            // gridLayout
            // 
            this.gridLayout.Columns = 2;
            this.gridLayout.ContainerControl = this.mainPanel;
            this.gridLayout.Rows = 1;
            // 
            // tbName
            // 
            this.tbName.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.tbName.Dock = System.Windows.Forms.DockStyle.Top;
            this.tbName.Location = new System.Drawing.Point(0, 25);
            this.tbName.Name = "tbName";
            this.tbName.ReadOnly = true;
            this.tbName.Size = new System.Drawing.Size(256, 13);
            this.tbName.TabIndex = 5;
            // 
            // toolsMain
            // 
            this.toolsMain.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolsMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tiRefresh,
            this.tiSep1,
            this.tiExcel,
            this.tiXML,
            this.tiOSC,
            this.tiSep2,
            this.tiImport});
            this.toolsMain.Location = new System.Drawing.Point(0, 0);
            this.toolsMain.Name = "toolsMain";
            this.toolsMain.Size = new System.Drawing.Size(256, 25);
            this.toolsMain.TabIndex = 6;
            // 
            // tiRefresh
            // 
            this.tiRefresh.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tiRefresh.Image = ((System.Drawing.Image)(resources.GetObject("tiRefresh.Image")));
            this.tiRefresh.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tiRefresh.Name = "tiRefresh";
            this.tiRefresh.Size = new System.Drawing.Size(23, 22);
            this.tiRefresh.Text = "Refresh";
            this.tiRefresh.Click += new System.EventHandler(this.biRefresh_Click);
            // 
            // tiSep1
            // 
            this.tiSep1.Name = "tiSep1";
            this.tiSep1.Size = new System.Drawing.Size(6, 25);
            // 
            // tiExcel
            // 
            this.tiExcel.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tiExcel.Image = ((System.Drawing.Image)(resources.GetObject("tiExcel.Image")));
            this.tiExcel.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tiExcel.Name = "tiExcel";
            this.tiExcel.Size = new System.Drawing.Size(23, 22);
            this.tiExcel.Text = "Export Excel";
            this.tiExcel.Click += new System.EventHandler(this.biExportExcel_Click);
            // 
            // tiXML
            // 
            this.tiXML.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tiXML.Image = ((System.Drawing.Image)(resources.GetObject("tiXML.Image")));
            this.tiXML.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tiXML.Name = "tiXML";
            this.tiXML.Size = new System.Drawing.Size(23, 22);
            this.tiXML.Text = "Export XML";
            this.tiXML.Click += new System.EventHandler(this.biExportXML_Click);
            // 
            // tiOSC
            // 
            this.tiOSC.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tiOSC.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tiOSC_CSharp,
            this.tiOSC_VB,
            this.tiOSC_JSharp});
            this.tiOSC.Enabled = false;
            this.tiOSC.Image = ((System.Drawing.Image)(resources.GetObject("tiOSC.Image")));
            this.tiOSC.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tiOSC.Name = "tiOSC";
            this.tiOSC.Size = new System.Drawing.Size(29, 22);
            this.tiOSC.Text = "Export OSC Stub";
            // 
            // tiOSC_CSharp
            // 
            this.tiOSC_CSharp.Enabled = false;
            this.tiOSC_CSharp.Name = "tiOSC_CSharp";
            this.tiOSC_CSharp.Size = new System.Drawing.Size(100, 22);
            this.tiOSC_CSharp.Text = "C#";
            // 
            // tiOSC_VB
            // 
            this.tiOSC_VB.Enabled = false;
            this.tiOSC_VB.Name = "tiOSC_VB";
            this.tiOSC_VB.Size = new System.Drawing.Size(100, 22);
            this.tiOSC_VB.Text = "VB";
            // 
            // tiOSC_JSharp
            // 
            this.tiOSC_JSharp.Enabled = false;
            this.tiOSC_JSharp.Name = "tiOSC_JSharp";
            this.tiOSC_JSharp.Size = new System.Drawing.Size(100, 22);
            this.tiOSC_JSharp.Text = "J#";
            // 
            // tiSep2
            // 
            this.tiSep2.Name = "tiSep2";
            this.tiSep2.Size = new System.Drawing.Size(6, 25);
            // 
            // tiImport
            // 
            this.tiImport.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tiImport.Image = ((System.Drawing.Image)(resources.GetObject("tiImport.Image")));
            this.tiImport.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tiImport.Name = "tiImport";
            this.tiImport.Size = new System.Drawing.Size(23, 22);
            this.tiImport.Text = "Import Scene Data";
            this.tiImport.Click += new System.EventHandler(this.biImport_Click);
            // 
            // ExternalizeView
            // 
            this.Controls.Add(this.mainPanel);
            this.Controls.Add(this.tbName);
            this.Controls.Add(this.splitter);
            this.Controls.Add(this.tbMsg);
            this.Controls.Add(this.toolsMain);
            this.Name = "ExternalizeView";
            this.Size = new System.Drawing.Size(256, 360);
            ((System.ComponentModel.ISupportInitialize)(this.tree)).EndInit();
            this.mainPanel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.list)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridLayout)).EndInit();
            this.toolsMain.ResumeLayout(false);
            this.toolsMain.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

		#endregion

		#region Button Events

		private void biRefresh_Click(object sender, System.EventArgs e)
		{
            // Ends any label edit in the list before its nodes are cleared by the refresh.
            this.list.EndEdit(true);
            this.RefreshData();
		}


        private void list_AfterSelect(object sender, System.EventArgs e)
        {
            // Lets the edit menu re-read CanDelete, which depends on the list selection.
            VDesigner.ZalrafenDesigner.UpdateEditMenu(this);

            // Label bekommen
            ExNode node = this.list.SelectedNode as ExNode;
            if (node != null && this.ext != null)
            {
                // Only a string result is shown; any other result, or no selected ExNode, leaves
                // the path box empty.
                object m = ext.GetPath(node.ex);
                if (m is string)
                {
                    this.tbName.Text = (string)m;
                }
                else
                {
                    this.tbName.Text = "";
                }
            }
            else
            {
                this.tbName.Text = "";
            }
        }

		private void biExportExcel_Click(object sender, System.EventArgs e)
		{
			SceneDocument2 doc	= this.document as SceneDocument2;
			if(doc != null)
			{
				doc.ExportExcel();
			}
		}

		private void biExportXML_Click(object sender, System.EventArgs e)
		{
			SceneDocument2 doc	= this.document as SceneDocument2;
			if(doc != null)
			{
				doc.ExportXML();
			}
		}

		private void biImport_Click(object sender, System.EventArgs e)
		{
			SceneDocument2 doc	= this.document as SceneDocument2;
			if(doc != null)
			{
				doc.ImportData();
			}
		}
		#endregion

		#region Dynamic Help
		/// <summary>
		/// Shows a hint keyed "MainMenu." plus the item ID, for example "MainMenu.C#.NET" for
		/// biExportOscCSharp; a sender that is not a BarItem clears the hint.
		/// </summary>
		private void bi_Selected(object sender, System.EventArgs e)
		{
			Syncfusion.Windows.Forms.Tools.XPMenus.BarItem  bi	= sender as Syncfusion.Windows.Forms.Tools.XPMenus.BarItem;
            if (VDesigner.DynamicHint != null)
            {
                if (bi != null)
                    VDesigner.DynamicHint.SetHint(string.Format("MainMenu.{0}", bi.ID));
                else
                    VDesigner.DynamicHint.Clear();
            }
		}
		#endregion

		private void tree_GotFocus(object sender, EventArgs e)
		{
			this.tree_AfterSelect(sender, e);
		}

		/// <summary>
		/// Selects the external's component in the active document, but only when that document's
		/// DocumentInstance is the component's Site.
		/// </summary>
		private void list_DoubleClick(object sender, System.EventArgs e)
		{
			ExNode exNode	= this.list.SelectedNode as ExNode;
			if (exNode != null)
			{
				SceneDocument2 doc	= VDesigner.ZalrafenDesigner.ActiveDocument as SceneDocument2;
				if (doc != null && doc.DocumentInstance == exNode.ex.Component.Site)
				{
					object o	= exNode.ex.Component;
					// A linkable component with at least one link selects its first link instead
					// of itself.
					if (o is VLinkable && ((VLinkable)o).Links.Count > 0)
						o=((VLinkable)o).Links[0];

					doc.SetSelection(o);
				}
			}
		}

        /// <summary>
        /// An empty label skips the check because it means clearing the custom name; an invalid
        /// name is logged, the edit is rejected and the editor stays open.
        /// </summary>
        private void list_NodeEditorValidating(object sender, TreeNodeAdvCancelableEditEventArgs e)
        {
            if (e.Label != "")
            {
                try
                {
                    VExternal.CheckExternalName(e.Label);
                }
                catch (Exception E)
                {
                    VLog.Error("Externalize", "Invalid Name", E, VPopup.Once);
                    e.Cancel = true;
                    e.ContinueEditing = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Writes the edited label back: an empty label or one equal to RealName clears Name to
        /// null, so typing "Speed" for RealName "Speed" gives null and "Velocity" gives "Velocity".
        /// </summary>
        private void list_NodeEditorValidated(object sender, TreeNodeAdvEditEventArgs e)
        {
            try
            {
                if (e.Label == "")
                {
                    ((ExNode)e.Node).ex.Name = null;
                }
                else
                {
                    if (((ExNode)e.Node).ex.RealName == e.Label)
                        ((ExNode)e.Node).ex.Name = null;
                    else
                        ((ExNode)e.Node).ex.Name = e.Label;
                }
            }
            catch (Exception E)
            {
                // A failing Name setter is logged only; the list is still rebuilt and the module
                // still notified below.
                VLog.Error("Externalize", "Invalid Name", E, VPopup.Once);
            }

            // Rebuilds the list so colour, bold state, order and labels reflect the new name.
            tree_AfterSelect(this.tree.SelectedNode, EventArgs.Empty);

            if (this.module != null)
            {
                this.module.OnExternalsModified();
            }
        }


        #region EditMenu implementation

        bool IEditMenuWindow.CanUndo
        {
            get
            {
                // You cannot Undo or Redo on this.
                return false;
            }
        }

        bool IEditMenuWindow.CanRedo
        {
            get
            {
                // You cannot Undo or Redo on this.
                return false;
            }
        }

        bool IEditMenuWindow.CanCut
        {
            get
            {
                // You cannot cut, copy, or paste on this.
                return false;
            }
        }

        bool IEditMenuWindow.CanCopy
        {
            get
            {
                // You cannot cut, copy, or paste on this.
                return false;
            }
        }

        bool IEditMenuWindow.CanPaste
        {
            get
            {
                // You cannot cut, copy, or paste on this.
                return false;
            }
        }

        /// <summary>
        /// True only with a module set and at least one item selected in the list.
        /// </summary>
        bool IEditMenuWindow.CanDelete
        {
            get
            {
                if (this.module != null)
                {
                    return this.list.SelectedNodes.Count > 0;
                }

                return false;
            }
        }

        void IEditMenuWindow.Undo()
        {
            // Shouldn't ever be called.  No work to do here.
        }

        void IEditMenuWindow.Redo()
        {
            // Shouldn't ever be called.  No work to do here.
        }

        void IEditMenuWindow.Cut()
        {
            // Shouldn't ever be called.  No work to do here.
        }

        void IEditMenuWindow.Copy()
        {
            // Shouldn't ever be called.  No work to do here.
        }

        void IEditMenuWindow.Paste()
        {
            // Shouldn't ever be called.  No work to do here.
        }

        /// <summary>
        /// Works in two passes: first each selected external is unmade, then the ones that
        /// succeeded are removed from their collections and from the list.
        /// </summary>
        void IEditMenuWindow.Delete()
        {
            if (this.module != null && this.list.SelectedNodes.Count > 0)
            {
                ArrayList delNodes = new ArrayList();
                // Removing nodes here would change SelectedNodes while it is being enumerated, so
                // successes are only collected.
                foreach (ExNode exn in this.list.SelectedNodes)
                {
                    try
                    {
                        if (exn.ex is VExternalProperty)
                        {
                            ((VExternalProperty)(exn.ex)).Property.UnmakeExternal();
                        }
                        else if (exn.ex is VExternalMethod)
                        {
                            ((VExternalMethod)(exn.ex)).Method.UnmakeExtern();
                        }
                        else if (exn.ex is VExternalEvent)
                        {
                            ((VExternalEvent)(exn.ex)).Event.UnmakeExtern();
                        }
                        // Reached only when unmaking did not throw; a failed external stays in its
                        // collection and in the list.
                        delNodes.Add(exn);
                    }
                    catch (Exception E)
                    {
                        VLog.Error("Externalize", "unable to delete External", E, VPopup.Once);
                    }
                }
                this.list.BeginUpdate();
                foreach(ExNode exn in delNodes)
                {
                    exn.exColl.Remove(exn.ex);
                    exn.Remove();
                }
                this.list.EndUpdate();
                // Rebuilds the list from the collections, which now lack the removed externals,
                // then notifies the module.
                tree_AfterSelect(this.tree.SelectedNode, EventArgs.Empty);

                if (this.module != null)
                {
                    this.module.OnExternalsModified();
                }
            }
        }

        #endregion

	}
}
