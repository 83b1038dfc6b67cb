/*
 * Shows statistics for one scene module in a tool window with three tabs. The Nodes tab groups
 * component types under their toolbox categories, the Resources tab groups the resource manager's
 * resources by category with memory totals, and the Assets tab shows the module's URI collection.
 * RefreshData rebuilds all three, both from the constructor and from the Refresh button. Type
 * entries on the Nodes tab are filled only when first expanded: BeforeExpand calls AddNode for
 * each component in the entry's list. Double-clicks select the component in its scene document.
 * The window follows the document tab's title, closes when the module is disposed, and Dispose
 * removes both of those handlers.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.CModel;
namespace Zalrafen.Designer {
    
	/// <summary>
	/// Shows node, resource and asset statistics of a scene.
	/// </summary>
	public class SceneStatsForm : System.Windows.Forms.Form {

        /// <summary>
        /// Holds one scene root, then one node per category, then one entry per component type.
        /// LoadOnDemand is set in InitializeComponent, so BeforeExpand fills each type entry the
        /// first time it is expanded.
        /// </summary>
        private Syncfusion.Windows.Forms.Tools.TreeViewAdv treeViewNodes;
        private System.Windows.Forms.Button button_Close;
        private System.Windows.Forms.Button button_Expand;
        private System.Windows.Forms.Button button_Collapse;
        private System.Windows.Forms.TabControl tabs;
        private System.Windows.Forms.TabPage tabNodes;
        private System.Windows.Forms.TabPage tabResources;
        private Syncfusion.Windows.Forms.Tools.TreeViewAdv treeViewResourceCat;
        private System.Windows.Forms.Label lSysMemUse;
        private System.Windows.Forms.Label lNumRes;
        private System.Windows.Forms.Label lVidMemUse;
        private System.Windows.Forms.Label lVidMemUseVal;
        private System.Windows.Forms.Label lSysMemUseVal;
        private System.Windows.Forms.Label lNumResVal;
        private System.Windows.Forms.CheckBox cbGlobalRes;
        private System.Windows.Forms.Label lProNodes;
        private System.Windows.Forms.Label lCENodes;
        private System.Windows.Forms.Label lProNodesVal;
        private System.Windows.Forms.Label lCENodesVal;
        private System.Windows.Forms.Label lHENodesVal;
        private System.Windows.Forms.Label lHENodes;
        private System.Windows.Forms.Label lTotal;
        private System.Windows.Forms.Label lTotalVal;
        private System.Windows.Forms.TabPage tabAssets;
        private Zalrafen.Designer.Shared.UriCollectionTree assetTree;
        private System.ComponentModel.Container components;

        /// <summary>
        /// Supplies the tab title used for the window text. The constructor uses it without a null
        /// check.
        /// </summary>
        private Zalrafen.Designer.Shared.IDocument doc;
        /// <summary>
        /// Source of the scene info, the URI collection and the Disposed event that closes this
        /// form.
        /// </summary>
        private Zalrafen.Kernel.Sys.VModule module;
        /// <summary>
        /// May be null, in which case CreateResourceTree leaves the Resources tab unchanged.
        /// </summary>
        private Zalrafen.Kernel.Gfx.VResourceManager resManager;
        private System.Windows.Forms.Button button_Refresh;
        /// <summary>
        /// Passed both to GetUriCollection and to the asset tree, so both resolve URIs with the
        /// same manager.
        /// </summary>
        private Zalrafen.Kernel.IO.UriManager uriManager;

		#region Constructor / Destruktor and other standards

        /// <summary>
        /// Fields are set first and the controls created next. The event hooks and RefreshData come
        /// last because they need both.
        /// </summary>
        public SceneStatsForm(Zalrafen.Designer.Shared.IDocument doc, Zalrafen.Kernel.Sys.VModule module, Zalrafen.Kernel.Gfx.VResourceManager resManager, Zalrafen.Kernel.IO.UriManager uriManager) {
            this.doc = doc;
            this.module = module;
            this.resManager = resManager;
            this.uriManager = uriManager;

			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

            ((Control)this.doc.TabbedDocument).TextChanged += new EventHandler(TabbedDocument_TextChanged);
            // The window title is set once here, then kept in step with the document tab title
            // through the handler.
            TabbedDocument_TextChanged(this.Text, null);

            // The handler is removed again in Dispose.
            this.module.Disposed += new EventHandler(module_Disposed);

            // All three tabs are filled before the form is first shown. Refresh rebuilds them the
            // same way.
            RefreshData();
        }

        /// <summary>
        /// Called directly by the constructor with a string sender and null args. It uses neither
        /// argument and only reads the tab's current text.
        /// </summary>
        private void TabbedDocument_TextChanged(object sender, EventArgs e) 
        {
            this.Text = string.Format("Statistics of {0}", doc.TabbedDocument.Text);
        }

        private void module_Disposed(object sender, System.EventArgs e)
        {
            // The statistics refer to this module, so the window closes when the module goes away.
            Close();
        }

        /// <summary>
        /// Rebuilds the three tabs in order: nodes, then resources, then assets. Each builder
        /// replaces its own tree's contents, so calling this again does not duplicate entries.
        /// </summary>
        private void RefreshData() 
        {
            CreateNodesTree(module);
            CreateResourceTree(resManager);
            // The URI collection is built again on each refresh, so the Assets tab reflects the
            // module's current state.
            Zalrafen.Kernel.IO.UriCollection uris = module.GetUriCollection(uriManager, null);
            assetTree.InitializeTree(uris, uriManager, Zalrafen.Designer.Shared.UriCollectionFormSizes.SizesWithExtern, false, true, false);
        }


        /// <summary>
        /// Builds a three-level tree from the scene info, scene &gt; category &gt; type entry, and
        /// copies the node counters into the labels. Type entries get no children here; they carry
        /// their component list in Tag for BeforeExpand.
        /// </summary>
        private void CreateNodesTree(Zalrafen.Kernel.Sys.VModule module)
        {
            this.treeViewNodes.BeginUpdate();
            this.treeViewNodes.Nodes.Clear();

            // Two tables share the item-name key: counters maps each name to an ArrayList of
            // components, and categories maps it to a category string.
            VModule.SceneInfo info = module.GetSceneInfo();
            Hashtable counters = info.ToolboxItemsCounter;
            Hashtable categories = info.ToolboxItemsCategory;
            IDictionaryEnumerator enumerator = counters.GetEnumerator();
            // Maps each category string to its node and running total while types are merged.
            Hashtable catCounters = new Hashtable();
            while(enumerator.MoveNext()) 
            {
                ArrayList counterdata = (ArrayList)enumerator.Value;
                string key = (string)enumerator.Key;
                // The category comes from a second table keyed by the same item name. Item types
                // of one category are merged into one category node.
                string cat = (string)categories[key];
                TBItemCategoryCount catdata;
                if (catCounters.ContainsKey(cat)) 
                {
                    catdata = (TBItemCategoryCount)catCounters[cat];
                    // A category's count is the number of components across all of its item types.
                    // For example, 3 of one type and 2 of another give 5.
                    catdata.count += counterdata.Count;
                }
                else 
                {
                    // The first type seen in a category creates the category node and seeds the
                    // total with that type's count.
                    catdata = new TBItemCategoryCount(new Syncfusion.Windows.Forms.Tools.TreeNodeAdv(cat), counterdata.Count);
                    catCounters.Add(cat, catdata);
                }

                string name = key;

                // The node is built without text. Its text is set below once the edition check and
                // count are known.
                Syncfusion.Windows.Forms.Tools.TreeNodeAdv childNode = new Syncfusion.Windows.Forms.Tools.TreeNodeAdv();
                bool pro = false;
                foreach (Zalrafen.Kernel.IO.IEdition comp in counterdata)
                {
                    // One professional-edition component is enough to colour the whole type entry
                    // blue.
                    if (comp.Edition == Zalrafen.Kernel.IO.VEdition.LICENSE_PROFESSIONAL)
                    {
                        pro = true;
                        break;
                    }

                }
                if (pro)
                {
                    childNode.TextColor = Color.Blue;
                }
                // For example, a type with three components is shown as "Name: 3".
                name += ": " + counterdata.Count;
                childNode.Text = name;
                // The component list is kept for lazy expansion in BeforeExpand.
                childNode.Tag = counterdata;
                catdata.treeNode.Nodes.Add(childNode);
            }

            // The scene name is shown without its ".vzs" extension and without any slashes.
            Syncfusion.Windows.Forms.Tools.TreeNodeAdv sceneNode = new Syncfusion.Windows.Forms.Tools.TreeNodeAdv(module.Name.Replace(".vzs", "").Replace("/",""));
            // The root uses a regular size 10 font of the node's own font family, unlike the bold
            // category nodes.
            sceneNode.Font = new Font(sceneNode.Font.FontFamily.Name, 10, FontStyle.Regular);
            sceneNode.Expand();
            // Categories are added in Hashtable enumeration order, which is not sorted.
            IDictionaryEnumerator categoryEnumerator = catCounters.GetEnumerator();
            while(categoryEnumerator.MoveNext())
            {
                TBItemCategoryCount catdata = (TBItemCategoryCount)categoryEnumerator.Value;
                Syncfusion.Windows.Forms.Tools.TreeNodeAdv node = catdata.treeNode;
                // The count is appended only now, after every item type has been added to the
                // category.
                node.Text += ": " + catdata.count.ToString();
                node.Font = new Font(node.Font, FontStyle.Bold);
                sceneNode.Nodes.Add(node);
            }
            this.treeViewNodes.BeginUpdate();
            this.treeViewNodes.Nodes.Clear();
            // The scene node becomes the only root of the tree.
            this.treeViewNodes.Nodes.Add(sceneNode);
            this.treeViewNodes.EndUpdate();

            // These four figures come from the scene info as they are, not from the tree counts
            // above.
            this.lHENodesVal.Text = info.HierarchyNodes.ToString();
            this.lCENodesVal.Text = info.ContentNodes.ToString();
            this.lTotalVal.Text = info.AllNodes.ToString();
            this.lProNodesVal.Text = info.ProfessionalNodes.ToString();

            this.treeViewNodes.EndUpdate();
        }


        /// <summary>
        /// Groups the manager's resources by masked category. It keeps one node and one summed
        /// ResourceMemoryLoad per category in two Hashtables with the same key, then adds the
        /// category nodes under a single "RESOURCES" root and writes the count and memory totals to
        /// the labels.
        /// </summary>
        private void CreateResourceTree(Zalrafen.Kernel.Gfx.VResourceManager resManager)
        {
            // With no resource manager, the Resources tab keeps whatever it showed before.
            if (resManager != null)
            {

                // The list is sorted in place before grouping.
                ArrayList list = resManager.GetResourceList();
                // Resources are added to their category nodes in list order, so this sort decides
                // the name order inside each category.
                list.Sort(new ResourceComparer(ResourceComparer.SortBy.Name));

                this.treeViewResourceCat.BeginUpdate();
                this.treeViewResourceCat.Nodes.Clear();

                Hashtable resCounters = new Hashtable();
                Hashtable resMemCounters = new Hashtable();

                // The resource count shown in lNumResVal is taken here, before any grouping.
                int n = list.Count;
                for (int i = 0; i < n; i++)
                {
                    Zalrafen.Kernel.Gfx.VResource res = ((Zalrafen.Kernel.Gfx.VResource)list[i]);
                    Zalrafen.Kernel.Gfx.ResourceCategories rescat = res.ResourceInformation.Category;
                    // Only the category bits are kept, so resources whose other flag bits differ
                    // still fall into one category group.
                    rescat = rescat & Zalrafen.Kernel.Gfx.ResourceCategories.MaskCategories;

                    Syncfusion.Windows.Forms.Tools.TreeNodeAdv catNode = null;
                    Zalrafen.Kernel.Gfx.ResourceMemoryLoad load = Zalrafen.Kernel.Gfx.ResourceMemoryLoad.None;
                    if (resCounters.ContainsKey(rescat))
                    {
                        catNode = (Syncfusion.Windows.Forms.Tools.TreeNodeAdv)resCounters[rescat];
                        load = (Zalrafen.Kernel.Gfx.ResourceMemoryLoad)resMemCounters[rescat];
                        Zalrafen.Kernel.Gfx.ResourceMemoryLoad res_load = res.ResourceMemoryUse;
                        // The stored total is replaced by a new sum of the old total and this
                        // resource's system and video load.
                        resMemCounters[rescat] = new Zalrafen.Kernel.Gfx.ResourceMemoryLoad(load.MemoryLoad_SYSTEM + res_load.MemoryLoad_SYSTEM, load.MemoryLoad_VIDEO + res_load.MemoryLoad_VIDEO);
                    }
                    else
                    {
                        // The category node's text is the masked enum value's ToString. Its totals
                        // are appended later.
                        catNode = new Syncfusion.Windows.Forms.Tools.TreeNodeAdv(rescat.ToString());
                        resCounters.Add(rescat, catNode);
                        // The first resource of a category seeds its total, so the loop above only
                        // ever adds to an existing entry.
                        load = res.ResourceMemoryUse;
                        resMemCounters.Add(rescat, load);
                    }
                    // Each leaf shows the resource's own system and video load, for example "name:
                    // System x Video y".
                    Syncfusion.Windows.Forms.Tools.TreeNodeAdv resNode = new Syncfusion.Windows.Forms.Tools.TreeNodeAdv(String.Format("{0}: System {1} Video {2}", res.ResourceInformation.Name, res.ResourceMemoryUse.MemoryLoad_SYSTEM, res.ResourceMemoryUse.MemoryLoad_VIDEO));
                    catNode.Nodes.Add(resNode);
                }

                // Holds the category nodes. It is expanded so the categories are visible as soon
                // as the tab is shown.
                Syncfusion.Windows.Forms.Tools.TreeNodeAdv resNode2 = new Syncfusion.Windows.Forms.Tools.TreeNodeAdv("RESOURCES");
                resNode2.Font = new Font(resNode2.Font.FontFamily.Name, 10, FontStyle.Regular);
                resNode2.Expand();

                // Scene totals are summed from the per-category totals, so they equal the sum over
                // all listed resources.
                Zalrafen.Kernel.Gfx.MemoryUsage mem_sys = Zalrafen.Kernel.Gfx.MemoryUsage.None;
                Zalrafen.Kernel.Gfx.MemoryUsage mem_vid = Zalrafen.Kernel.Gfx.MemoryUsage.None;

                // Categories appear in Hashtable enumeration order, while resources inside a
                // category stay in sorted name order.
                IDictionaryEnumerator enumerator = resCounters.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    Syncfusion.Windows.Forms.Tools.TreeNodeAdv catNode = (Syncfusion.Windows.Forms.Tools.TreeNodeAdv)enumerator.Value;
                    catNode.Font = new Font(catNode.Font, FontStyle.Bold);
                    Zalrafen.Kernel.Gfx.ResourceMemoryLoad load = (Zalrafen.Kernel.Gfx.ResourceMemoryLoad)resMemCounters[enumerator.Key];
                    mem_sys += load.MemoryLoad_SYSTEM;
                    mem_vid += load.MemoryLoad_VIDEO;

                    // Category text gets its totals only after every resource has been summed.
                    catNode.Text += String.Format("  System {0}  Video {1}", load.MemoryLoad_SYSTEM.ToString(), load.MemoryLoad_VIDEO.ToString());
                    resNode2.Nodes.Add(catNode);
                }
                // The root is added after all of its children so the tree is filled in one update.
                this.treeViewResourceCat.Nodes.Add(resNode2);
                this.treeViewResourceCat.EndUpdate();

                // This counts every resource in the list across all categories.
                lNumResVal.Text = n.ToString();
                // The labels show MemoryUsage's ToString of the summed values.
                lSysMemUseVal.Text = mem_sys.ToString();
                lVidMemUseVal.Text = mem_vid.ToString();
            }
        }










		/// <summary>
		/// Inserts comp under root together with its chain of parents, and returns comp's node. The
		/// topmost ancestor, the one whose Parent is null, is never added, so paths start one level
		/// below it. Ancestors are looked up in folders first, so components with a common parent
		/// share one folder node. For example, two components under A/B, where A's parent is the
		/// top, give root &gt; A &gt; B with both components under B.
		/// </summary>
		Syncfusion.Windows.Forms.Tools.TreeNodeAdv AddNode (IVComponent comp, Hashtable folders, Syncfusion.Windows.Forms.Tools.TreeNodeAdv root)
		{
			// Stays null when comp's parent is null or is the top ancestor. Below it falls back to
			// root.
			Syncfusion.Windows.Forms.Tools.TreeNodeAdv parentNode = null;
			// Recursion runs from comp upward. An ancestor is therefore created and attached
			// before its child is.
			if (comp.Parent != null && comp.Parent.Parent != null)
			{
	 			parentNode = AddNode (comp.Parent, folders, root);
			}

			// Reached for direct children of the top ancestor, which hang straight under root.
			if (parentNode == null) parentNode = root;

			// folders records every node created in one expansion, so a component reached both as
			// a listed item and as another's ancestor gets one node.
			Syncfusion.Windows.Forms.Tools.TreeNodeAdv thisnode = (Syncfusion.Windows.Forms.Tools.TreeNodeAdv)folders[comp];

			if (thisnode == null) 
			{
				string name = comp.Name;
				// Both null and empty names are shown as "<noname>".
				if ( name == null || name == "")
				{
					name = "<noname>";
				}
				thisnode = new Syncfusion.Windows.Forms.Tools.TreeNodeAdv(name);
				// Marked as already expanded so the BeforeExpand handler returns at once for these
				// nodes and never rebuilds them.
				thisnode.ExpandedOnce = true;
				// The double-click handler reads this Tag to select the component in its scene
				// document.
				thisnode.Tag = comp;
				folders[comp] = thisnode;
				parentNode.Nodes.Add(thisnode);
			}

			return thisnode;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Managed cleanup runs only on an explicit Dispose, not from the finalizer path.
			if( disposing )
			{
                // These handlers are removed so the module and the document tab no longer
                // reference or call into a disposed form.
                if (module != null)
                {
                    // Removal with a new delegate works because delegates with the same target and
                    // method compare equal.
                    module.Disposed -= new EventHandler(module_Disposed);
                }
                if (doc != null && doc.TabbedDocument != null) 
                {
                    ((Control)doc.TabbedDocument).TextChanged -= new EventHandler(TabbedDocument_TextChanged);
                }

                if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#endregion
		#region Windows Form Designer generated code
		/// <summary>
		/// Creates and lays out the tabs, trees, labels and buttons. It wires BeforeExpand and
		/// DoubleClick on the node tree, ItemDoubleClick on the asset tree, and the four button
		/// clicks.
		/// </summary>
		private void InitializeComponent()
		{
            Syncfusion.Windows.Forms.Tools.TreeNodeAdvStyleInfo treeNodeAdvStyleInfo1 = new Syncfusion.Windows.Forms.Tools.TreeNodeAdvStyleInfo();
            Syncfusion.Windows.Forms.Tools.TreeNodeAdvStyleInfo treeNodeAdvStyleInfo2 = new Syncfusion.Windows.Forms.Tools.TreeNodeAdvStyleInfo();
            this.treeViewNodes = new Syncfusion.Windows.Forms.Tools.TreeViewAdv();
            this.button_Close = new System.Windows.Forms.Button();
            this.button_Expand = new System.Windows.Forms.Button();
            this.button_Collapse = new System.Windows.Forms.Button();
            this.tabs = new System.Windows.Forms.TabControl();
            this.tabNodes = new System.Windows.Forms.TabPage();
            this.lTotal = new System.Windows.Forms.Label();
            this.lProNodes = new System.Windows.Forms.Label();
            this.lCENodes = new System.Windows.Forms.Label();
            this.lTotalVal = new System.Windows.Forms.Label();
            this.lProNodesVal = new System.Windows.Forms.Label();
            this.lCENodesVal = new System.Windows.Forms.Label();
            this.lHENodesVal = new System.Windows.Forms.Label();
            this.lHENodes = new System.Windows.Forms.Label();
            this.tabResources = new System.Windows.Forms.TabPage();
            this.cbGlobalRes = new System.Windows.Forms.CheckBox();
            this.lVidMemUse = new System.Windows.Forms.Label();
            this.lSysMemUse = new System.Windows.Forms.Label();
            this.lVidMemUseVal = new System.Windows.Forms.Label();
            this.lSysMemUseVal = new System.Windows.Forms.Label();
            this.lNumResVal = new System.Windows.Forms.Label();
            this.lNumRes = new System.Windows.Forms.Label();
            this.treeViewResourceCat = new Syncfusion.Windows.Forms.Tools.TreeViewAdv();
            this.tabAssets = new System.Windows.Forms.TabPage();
            this.assetTree = new Zalrafen.Designer.Shared.UriCollectionTree();
            this.button_Refresh = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.treeViewNodes)).BeginInit();
            this.tabs.SuspendLayout();
            this.tabNodes.SuspendLayout();
            this.tabResources.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.treeViewResourceCat)).BeginInit();
            this.tabAssets.SuspendLayout();
            this.SuspendLayout();
            // 
            // treeViewNodes
            // 
            this.treeViewNodes.AccelerateScrolling = Syncfusion.Windows.Forms.AccelerateScrollingBehavior.Auto;
            this.treeViewNodes.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            treeNodeAdvStyleInfo1.EnsureDefaultOptionedChild = true;
            treeNodeAdvStyleInfo1.ThemesEnabled = true;
            this.treeViewNodes.BaseStylePairs.AddRange(new Syncfusion.Windows.Forms.Tools.StyleNamePair[] {
            new Syncfusion.Windows.Forms.Tools.StyleNamePair("Standard", treeNodeAdvStyleInfo1)});
            this.treeViewNodes.FullRowSelect = true;
            this.treeViewNodes.GutterSpace = 10;
            this.treeViewNodes.HelpTextControl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.treeViewNodes.HelpTextControl.Location = new System.Drawing.Point(732, 0);
            this.treeViewNodes.HelpTextControl.Name = "helpText";
            this.treeViewNodes.HelpTextControl.Size = new System.Drawing.Size(50, 17);
            this.treeViewNodes.HelpTextControl.TabIndex = 0;
            this.treeViewNodes.HelpTextControl.Text = "help text";
            this.treeViewNodes.LineStyle = System.Drawing.Drawing2D.DashStyle.Solid;
            this.treeViewNodes.LoadOnDemand = true;
            this.treeViewNodes.Location = new System.Drawing.Point(9, 90);
            this.treeViewNodes.Name = "treeViewNodes";
            this.treeViewNodes.Size = new System.Drawing.Size(316, 265);
            this.treeViewNodes.TabIndex = 0;
            this.treeViewNodes.Text = "treeViewAdv1";
            this.treeViewNodes.ThemesEnabled = true;
            this.treeViewNodes.ToolTipControl.BackColor = System.Drawing.SystemColors.Info;
            this.treeViewNodes.ToolTipControl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.treeViewNodes.ToolTipControl.Location = new System.Drawing.Point(642, 0);
            this.treeViewNodes.ToolTipControl.Name = "toolTip";
            this.treeViewNodes.ToolTipControl.Size = new System.Drawing.Size(41, 17);
            this.treeViewNodes.ToolTipControl.TabIndex = 1;
            this.treeViewNodes.ToolTipControl.Text = "toolTip";
            this.treeViewNodes.BeforeExpand += new Syncfusion.Windows.Forms.Tools.TreeViewAdvCancelableNodeEventHandler(this.treeViewAdv1_BeforeExpand);
            this.treeViewNodes.DoubleClick += new System.EventHandler(this.treeViewAdv1_DoubleClick);
            // 
            // button_Close
            // 
            this.button_Close.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.button_Close.Location = new System.Drawing.Point(257, 408);
            this.button_Close.Name = "button_Close";
            this.button_Close.Size = new System.Drawing.Size(75, 23);
            this.button_Close.TabIndex = 1;
            this.button_Close.Text = "Close";
            this.button_Close.Click += new System.EventHandler(this.button_Close_Click);
            // 
            // button_Expand
            // 
            this.button_Expand.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.button_Expand.Location = new System.Drawing.Point(9, 408);
            this.button_Expand.Name = "button_Expand";
            this.button_Expand.Size = new System.Drawing.Size(75, 23);
            this.button_Expand.TabIndex = 3;
            this.button_Expand.Text = "Expand All";
            this.button_Expand.Click += new System.EventHandler(this.button_Expand_Click);
            // 
            // button_Collapse
            // 
            this.button_Collapse.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.button_Collapse.Location = new System.Drawing.Point(90, 408);
            this.button_Collapse.Name = "button_Collapse";
            this.button_Collapse.Size = new System.Drawing.Size(75, 23);
            this.button_Collapse.TabIndex = 4;
            this.button_Collapse.Text = "Collapse All";
            this.button_Collapse.Click += new System.EventHandler(this.button_Collapse_Click);
            // 
            // tabs
            // 
            this.tabs.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tabs.Controls.Add(this.tabNodes);
            this.tabs.Controls.Add(this.tabResources);
            this.tabs.Controls.Add(this.tabAssets);
            this.tabs.Location = new System.Drawing.Point(0, 0);
            this.tabs.Name = "tabs";
            this.tabs.SelectedIndex = 0;
            this.tabs.Size = new System.Drawing.Size(344, 394);
            this.tabs.TabIndex = 6;
            // 
            // tabNodes
            // 
            this.tabNodes.Controls.Add(this.lTotal);
            this.tabNodes.Controls.Add(this.lProNodes);
            this.tabNodes.Controls.Add(this.lCENodes);
            this.tabNodes.Controls.Add(this.lTotalVal);
            this.tabNodes.Controls.Add(this.lProNodesVal);
            this.tabNodes.Controls.Add(this.lCENodesVal);
            this.tabNodes.Controls.Add(this.lHENodesVal);
            this.tabNodes.Controls.Add(this.lHENodes);
            this.tabNodes.Controls.Add(this.treeViewNodes);
            this.tabNodes.Location = new System.Drawing.Point(4, 22);
            this.tabNodes.Name = "tabNodes";
            this.tabNodes.Size = new System.Drawing.Size(336, 368);
            this.tabNodes.TabIndex = 1;
            this.tabNodes.Text = "Nodes";
            this.tabNodes.UseVisualStyleBackColor = true;
            // 
            // lTotal
            // 
            this.lTotal.AutoSize = true;
            this.lTotal.Location = new System.Drawing.Point(8, 52);
            this.lTotal.Name = "lTotal";
            this.lTotal.Size = new System.Drawing.Size(34, 13);
            this.lTotal.TabIndex = 5;
            this.lTotal.Text = "Total:";
            // 
            // lProNodes
            // 
            this.lProNodes.AutoSize = true;
            this.lProNodes.Location = new System.Drawing.Point(8, 72);
            this.lProNodes.Name = "lProNodes";
            this.lProNodes.Size = new System.Drawing.Size(101, 13);
            this.lProNodes.TabIndex = 5;
            this.lProNodes.Text = "Professional Nodes:";
            // 
            // lCENodes
            // 
            this.lCENodes.AutoSize = true;
            this.lCENodes.Location = new System.Drawing.Point(8, 32);
            this.lCENodes.Name = "lCENodes";
            this.lCENodes.Size = new System.Drawing.Size(81, 13);
            this.lCENodes.TabIndex = 6;
            this.lCENodes.Text = "Content Nodes:";
            // 
            // lTotalVal
            // 
            this.lTotalVal.AutoSize = true;
            this.lTotalVal.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lTotalVal.Location = new System.Drawing.Point(144, 52);
            this.lTotalVal.Name = "lTotalVal";
            this.lTotalVal.Size = new System.Drawing.Size(35, 13);
            this.lTotalVal.TabIndex = 7;
            this.lTotalVal.Text = "0000";
            // 
            // lProNodesVal
            // 
            this.lProNodesVal.AutoSize = true;
            this.lProNodesVal.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lProNodesVal.ForeColor = System.Drawing.Color.Blue;
            this.lProNodesVal.Location = new System.Drawing.Point(144, 72);
            this.lProNodesVal.Name = "lProNodesVal";
            this.lProNodesVal.Size = new System.Drawing.Size(35, 13);
            this.lProNodesVal.TabIndex = 7;
            this.lProNodesVal.Text = "0000";
            // 
            // lCENodesVal
            // 
            this.lCENodesVal.AutoSize = true;
            this.lCENodesVal.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lCENodesVal.Location = new System.Drawing.Point(144, 32);
            this.lCENodesVal.Name = "lCENodesVal";
            this.lCENodesVal.Size = new System.Drawing.Size(35, 13);
            this.lCENodesVal.TabIndex = 2;
            this.lCENodesVal.Text = "0000";
            // 
            // lHENodesVal
            // 
            this.lHENodesVal.AutoSize = true;
            this.lHENodesVal.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lHENodesVal.Location = new System.Drawing.Point(144, 12);
            this.lHENodesVal.Name = "lHENodesVal";
            this.lHENodesVal.Size = new System.Drawing.Size(35, 13);
            this.lHENodesVal.TabIndex = 3;
            this.lHENodesVal.Text = "0000";
            // 
            // lHENodes
            // 
            this.lHENodes.AutoSize = true;
            this.lHENodes.Location = new System.Drawing.Point(8, 12);
            this.lHENodes.Name = "lHENodes";
            this.lHENodes.Size = new System.Drawing.Size(89, 13);
            this.lHENodes.TabIndex = 4;
            this.lHENodes.Text = "Hierarchy Nodes:";
            // 
            // tabResources
            // 
            this.tabResources.Controls.Add(this.cbGlobalRes);
            this.tabResources.Controls.Add(this.lVidMemUse);
            this.tabResources.Controls.Add(this.lSysMemUse);
            this.tabResources.Controls.Add(this.lVidMemUseVal);
            this.tabResources.Controls.Add(this.lSysMemUseVal);
            this.tabResources.Controls.Add(this.lNumResVal);
            this.tabResources.Controls.Add(this.lNumRes);
            this.tabResources.Controls.Add(this.treeViewResourceCat);
            this.tabResources.Location = new System.Drawing.Point(4, 22);
            this.tabResources.Name = "tabResources";
            this.tabResources.Size = new System.Drawing.Size(336, 368);
            this.tabResources.TabIndex = 1;
            this.tabResources.Text = "Resources";
            this.tabResources.UseVisualStyleBackColor = true;
            // 
            // cbGlobalRes
            // 
            this.cbGlobalRes.AutoSize = true;
            this.cbGlobalRes.Checked = true;
            this.cbGlobalRes.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbGlobalRes.Enabled = false;
            this.cbGlobalRes.Location = new System.Drawing.Point(269, 67);
            this.cbGlobalRes.Name = "cbGlobalRes";
            this.cbGlobalRes.Size = new System.Drawing.Size(56, 17);
            this.cbGlobalRes.TabIndex = 2;
            this.cbGlobalRes.Text = "Global";
            this.cbGlobalRes.UseVisualStyleBackColor = true;
            // 
            // lVidMemUse
            // 
            this.lVidMemUse.AutoSize = true;
            this.lVidMemUse.Location = new System.Drawing.Point(8, 52);
            this.lVidMemUse.Name = "lVidMemUse";
            this.lVidMemUse.Size = new System.Drawing.Size(73, 13);
            this.lVidMemUse.TabIndex = 1;
            this.lVidMemUse.Text = "GPU Memory:";
            // 
            // lSysMemUse
            // 
            this.lSysMemUse.AutoSize = true;
            this.lSysMemUse.Location = new System.Drawing.Point(8, 32);
            this.lSysMemUse.Name = "lSysMemUse";
            this.lSysMemUse.Size = new System.Drawing.Size(72, 13);
            this.lSysMemUse.TabIndex = 1;
            this.lSysMemUse.Text = "CPU Memory:";
            // 
            // lVidMemUseVal
            // 
            this.lVidMemUseVal.AutoSize = true;
            this.lVidMemUseVal.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lVidMemUseVal.Location = new System.Drawing.Point(144, 52);
            this.lVidMemUseVal.Name = "lVidMemUseVal";
            this.lVidMemUseVal.Size = new System.Drawing.Size(35, 13);
            this.lVidMemUseVal.TabIndex = 1;
            this.lVidMemUseVal.Text = "0000";
            // 
            // lSysMemUseVal
            // 
            this.lSysMemUseVal.AutoSize = true;
            this.lSysMemUseVal.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lSysMemUseVal.Location = new System.Drawing.Point(144, 32);
            this.lSysMemUseVal.Name = "lSysMemUseVal";
            this.lSysMemUseVal.Size = new System.Drawing.Size(35, 13);
            this.lSysMemUseVal.TabIndex = 1;
            this.lSysMemUseVal.Text = "0000";
            // 
            // lNumResVal
            // 
            this.lNumResVal.AutoSize = true;
            this.lNumResVal.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lNumResVal.Location = new System.Drawing.Point(144, 12);
            this.lNumResVal.Name = "lNumResVal";
            this.lNumResVal.Size = new System.Drawing.Size(35, 13);
            this.lNumResVal.TabIndex = 1;
            this.lNumResVal.Text = "0000";
            // 
            // lNumRes
            // 
            this.lNumRes.AutoSize = true;
            this.lNumRes.Location = new System.Drawing.Point(8, 12);
            this.lNumRes.Name = "lNumRes";
            this.lNumRes.Size = new System.Drawing.Size(113, 13);
            this.lNumRes.TabIndex = 1;
            this.lNumRes.Text = "Number of Resources:";
            // 
            // treeViewResourceCat
            // 
            this.treeViewResourceCat.AccelerateScrolling = Syncfusion.Windows.Forms.AccelerateScrollingBehavior.Auto;
            this.treeViewResourceCat.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            treeNodeAdvStyleInfo2.EnsureDefaultOptionedChild = true;
            treeNodeAdvStyleInfo2.ThemesEnabled = true;
            this.treeViewResourceCat.BaseStylePairs.AddRange(new Syncfusion.Windows.Forms.Tools.StyleNamePair[] {
            new Syncfusion.Windows.Forms.Tools.StyleNamePair("Standard", treeNodeAdvStyleInfo2)});
            this.treeViewResourceCat.HelpTextControl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.treeViewResourceCat.HelpTextControl.Location = new System.Drawing.Point(0, 0);
            this.treeViewResourceCat.HelpTextControl.Name = "helpText";
            this.treeViewResourceCat.HelpTextControl.Size = new System.Drawing.Size(49, 15);
            this.treeViewResourceCat.HelpTextControl.TabIndex = 0;
            this.treeViewResourceCat.HelpTextControl.Text = "help text";
            this.treeViewResourceCat.Location = new System.Drawing.Point(9, 90);
            this.treeViewResourceCat.Name = "treeViewResourceCat";
            this.treeViewResourceCat.Size = new System.Drawing.Size(316, 265);
            this.treeViewResourceCat.TabIndex = 0;
            this.treeViewResourceCat.Text = "treeViewAdv1";
            this.treeViewResourceCat.ThemesEnabled = true;
            this.treeViewResourceCat.ToolTipControl.BackColor = System.Drawing.SystemColors.Info;
            this.treeViewResourceCat.ToolTipControl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.treeViewResourceCat.ToolTipControl.Location = new System.Drawing.Point(0, 0);
            this.treeViewResourceCat.ToolTipControl.Name = "toolTip";
            this.treeViewResourceCat.ToolTipControl.Size = new System.Drawing.Size(41, 15);
            this.treeViewResourceCat.ToolTipControl.TabIndex = 1;
            this.treeViewResourceCat.ToolTipControl.Text = "toolTip";
            // 
            // tabAssets
            // 
            this.tabAssets.Controls.Add(this.assetTree);
            this.tabAssets.Location = new System.Drawing.Point(4, 22);
            this.tabAssets.Name = "tabAssets";
            this.tabAssets.Size = new System.Drawing.Size(336, 368);
            this.tabAssets.TabIndex = 2;
            this.tabAssets.Text = "Assets";
            this.tabAssets.UseVisualStyleBackColor = true;
            // 
            // assetTree
            // 
            this.assetTree.Dock = System.Windows.Forms.DockStyle.Fill;
            this.assetTree.Location = new System.Drawing.Point(0, 0);
            this.assetTree.MinimumSize = new System.Drawing.Size(336, 112);
            this.assetTree.Name = "assetTree";
            this.assetTree.Size = new System.Drawing.Size(336, 368);
            this.assetTree.TabIndex = 0;
            this.assetTree.ItemDoubleClick += new System.EventHandler(this.assetTree_ItemDoubleClick);
            // 
            // button_Refresh
            // 
            this.button_Refresh.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.button_Refresh.Location = new System.Drawing.Point(176, 408);
            this.button_Refresh.Name = "button_Refresh";
            this.button_Refresh.Size = new System.Drawing.Size(75, 23);
            this.button_Refresh.TabIndex = 1;
            this.button_Refresh.Text = "Refresh";
            this.button_Refresh.Click += new System.EventHandler(this.button_Refresh_Click);
            // 
            // SceneStatsForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(344, 443);
            this.Controls.Add(this.button_Collapse);
            this.Controls.Add(this.tabs);
            this.Controls.Add(this.button_Refresh);
            this.Controls.Add(this.button_Close);
            this.Controls.Add(this.button_Expand);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(350, 300);
            this.Name = "SceneStatsForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "Scene Statistics";
            ((System.ComponentModel.ISupportInitialize)(this.treeViewNodes)).EndInit();
            this.tabs.ResumeLayout(false);
            this.tabNodes.ResumeLayout(false);
            this.tabNodes.PerformLayout();
            this.tabResources.ResumeLayout(false);
            this.tabResources.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.treeViewResourceCat)).EndInit();
            this.tabAssets.ResumeLayout(false);
            this.ResumeLayout(false);

		}


		#endregion
		#region Events

		/// <summary>
		/// Closing the form also leads to Dispose, which unhooks the module and tab handlers.
		/// </summary>
		private void button_Close_Click(object sender, System.EventArgs e) {
			Close();
		}

		/// <summary>
		/// On the Nodes tab, ExpandAll fires BeforeExpand for type entries not yet built, so every
		/// component hierarchy is created at this point.
		/// </summary>
		private void button_Expand_Click(object sender, System.EventArgs e) 
		{
            // Expand and Collapse act only on the tree of the visible tab.
            if (tabs.SelectedTab == tabNodes)
            {
                this.treeViewNodes.BeginUpdate();
                this.treeViewNodes.ExpandAll();
                this.treeViewNodes.EndUpdate();
            }
            else if (tabs.SelectedTab == tabResources)
            {
                this.treeViewResourceCat.BeginUpdate();
                this.treeViewResourceCat.ExpandAll();
                this.treeViewResourceCat.EndUpdate();
            }
            else if (tabs.SelectedTab == tabAssets)
            {
                assetTree.ExpandAll();
            }
        }

		/// <summary>
		/// Like Expand All, this depends on the selected tab. Collapsing does not remove nodes that
		/// were already built.
		/// </summary>
		private void button_Collapse_Click(object sender, System.EventArgs e) {
            if (tabs.SelectedTab == tabNodes)
            {
                this.treeViewNodes.CollapseAll();
            }
            else if (tabs.SelectedTab == tabResources)
            {
                this.treeViewResourceCat.CollapseAll();
            }
            else if (tabs.SelectedTab == tabAssets)
            {
                assetTree.CollapseAll();
            }

        }

		/// <summary>
		/// Turns a type entry's component list into component nodes, each placed under its chain of
		/// parent folders.
		/// </summary>
		private void treeViewAdv1_BeforeExpand(object sender, Syncfusion.Windows.Forms.Tools.TreeViewAdvCancelableNodeEventArgs e) 
		{
			// Child nodes are built only on the first expansion (LoadOnDemand is on). After that
			// the built children stay, so a second expand must not add them again.
			if (e.Node.ExpandedOnce) return;

			// Only per-type entries carry an ArrayList of components in Tag. Category nodes, the
			// scene node and folder nodes built by AddNode have no such list and expand normally.
			ArrayList ar2 = e.Node.Tag as ArrayList;

			// Folder and component nodes from AddNode also return early above, because AddNode
			// marks them ExpandedOnce.
			if (ar2 == null) return;

			// This is fresh for each expansion, so folder nodes are shared only among the
			// components of this one entry.
			Hashtable folders = new Hashtable();

			// The tree is suspended while nodes are added, possibly many for one entry.
			this.treeViewNodes.BeginUpdate();

            foreach (IVComponent comp in ar2)
            {

				// The returned node is not needed here: AddNode attaches it below e.Node or below
				// a folder node itself.
				AddNode (comp, folders, e.Node);

			}
			this.treeViewNodes.EndUpdate();
		}

		/// <summary>
		/// Only nodes whose Tag is an IVComponent react. These are the nodes built by AddNode;
		/// category, scene and type nodes hold other Tags or none.
		/// </summary>
		private void treeViewAdv1_DoubleClick(object sender, System.EventArgs e) 
		{
			if (treeViewNodes.SelectedNode != null) 
			{
				IVComponent comp = treeViewNodes.SelectedNode.Tag as IVComponent;
				// Components inside a sealed container are not selected.
				if (comp != null && !comp.IsSealedContainerContent())
				{
					// Selection goes to the document that owns the component's site. If that is
					// not a scene document, nothing happens.
					SceneDocument2 doc = Global.Mainform.DocumentManager.GetDocument(comp.Site) as SceneDocument2;
					if (doc != null)
					{
						doc.SetSelection(comp);
					}
				}
			}
		}
		/// <summary>
		/// Works like the node tree's double-click, but starts from the asset tree's selected
		/// loader instead of a tree node's Tag.
		/// </summary>
		private void assetTree_ItemDoubleClick(object sender, System.EventArgs e) 
		{
			if (assetTree.SelectedUriLoader != null) 
			{
				// Only asset loaders that are also scene components can be selected.
				IVComponent comp = assetTree.SelectedUriLoader as IVComponent;
				if (comp != null )
				{
					SceneDocument2 doc = Global.Mainform.DocumentManager.GetDocument(comp.Site) as SceneDocument2;
					if (doc != null )
					{
						doc.SetSelection(comp);
					}
				}
			}
		}

        /// <summary>
        /// Rebuilds all three tabs from the current module and resource manager. Expanded type
        /// entries on the Nodes tab are replaced, so they are filled again on their next expansion.
        /// </summary>
        private void button_Refresh_Click(object sender, EventArgs e) 
        {
            RefreshData();
        }
		#endregion

        /// <summary>
        /// Holds a category tree node and the running component count for that category while the
        /// node tree is built.
        /// </summary>
        internal class TBItemCategoryCount 
        {
            /// <summary>
            /// The node whose text gets ": count" appended once all types are merged.
            /// </summary>
            public Syncfusion.Windows.Forms.Tools.TreeNodeAdv treeNode;
            /// <summary>
            /// Holds the sum of the ArrayList counts of every type in the category.
            /// </summary>
            public int count;
            internal TBItemCategoryCount(Syncfusion.Windows.Forms.Tools.TreeNodeAdv node, int count) 
            {
                this.treeNode = node;
                this.count = count;
            }
        }

        /// <summary>
        /// Compares resources by name or by total memory size. Only SortBy.Name is used in this
        /// form.
        /// </summary>
        internal class ResourceComparer : IComparer
        {
            internal enum SortBy
            {
                Name,
                Size
            };

            /// <summary>
            /// Fixed at construction. Any value other than Name or Size makes every pair compare
            /// equal.
            /// </summary>
            SortBy sorting;

            public ResourceComparer(SortBy sorting)
            {
                this.sorting = sorting;
            }

            /// <summary>
            /// Orders VResource objects for ArrayList.Sort. Anything that is not a VResource sorts
            /// after all resources.
            /// </summary>
            public int Compare(object x, object y)
            {
                // Non-resource items become null here and are ordered by the checks that follow.
                Zalrafen.Kernel.Gfx.VResource res1 = x as Zalrafen.Kernel.Gfx.VResource;
                Zalrafen.Kernel.Gfx.VResource res2 = y as Zalrafen.Kernel.Gfx.VResource;

                if (res1 == null && res2 == null) return 0;
                if (res1 == null) return 1;
                if (res2 == null) return -1;

                if (this.sorting == SortBy.Name)
                {
                    // Resources without a name sort after named ones. Two unnamed resources count
                    // as equal.
                    if (res1.ResourceInformation.Name == null && res2.ResourceInformation.Name == null) return 0;
                    if (res1.ResourceInformation.Name == null) return 1;
                    if (res2.ResourceInformation.Name == null) return -1;

                    // Uses string.CompareTo, which compares with the current culture and is
                    // case-aware.
                    return res1.ResourceInformation.Name.CompareTo(res2.ResourceInformation.Name);
                }
                else if (sorting == SortBy.Size)
                {
                    // Size is the sum of system and video memory. For example, 10+20 sorts before
                    // 5+30.
                    if (res1.ResourceMemoryUse.MemoryLoad_SYSTEM.Size + res1.ResourceMemoryUse.MemoryLoad_VIDEO.Size < res2.ResourceMemoryUse.MemoryLoad_SYSTEM.Size + res2.ResourceMemoryUse.MemoryLoad_VIDEO.Size) return -1;
                    if (res1.ResourceMemoryUse.MemoryLoad_SYSTEM.Size + res1.ResourceMemoryUse.MemoryLoad_VIDEO.Size > res2.ResourceMemoryUse.MemoryLoad_SYSTEM.Size + res2.ResourceMemoryUse.MemoryLoad_VIDEO.Size) return 1;
                    return 0;
                }

                // Reached only when sorting holds a value outside SortBy's two named members.
                return 0;
            }
        }

	}
}
