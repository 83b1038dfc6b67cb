/*
 * Shows the entries of a UriCollection as a checkable tree: root "All", then one node per uri
 * scheme, then one per data pool for Zalrafen uris, then one per entry, with optional loader nodes
 * below entries. Each node recalculates its size bottom-up from the checked children, and a check
 * change cascades down to the children, then up to the parents, and then triggers a fresh size
 * pass over the whole tree. The static noCheckEvents flag turns that cascade off while code sets
 * check states itself. In resource add mode, pool nodes load their items from the UriManager on
 * first expand, and checking an item or pool adds entries to the collection. Done writes the check
 * states back into the entries' Selected flags.
 */
using System;
using System.IO;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using Syncfusion.Windows.Forms.Tools;
using Syncfusion.Windows.Forms;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Designer.Shared
{
	public class UriCollectionTree : UserControl
	{
		/// <summary>
		/// Base for every node kind: it caches the aggregated size and reference count, builds the
		/// display text, and keeps check states consistent between a node, its children and its
		/// parents.
		/// </summary>
		abstract class NodeBase : TreeNodeAdv
		{
			// cached sizes in bytes
			protected int refCount = 0;
			/// <summary>
			/// Summed sizes of counted children, or the node's own size for a uri node; meaningful
			/// only while hasSize is true.
			/// </summary>
			protected long size = 0;
			protected bool hasSize = false;
			/// <summary>
			/// Set when at least one counted child has no known size, which makes SizeString append
			/// a "+" to show the total is a lower bound.
			/// </summary>
			protected bool hasChildrenWithNoSize = false;

			// the parent form
			protected UriCollectionTree form;

			// used to prevent checkbox recursion
			static int byProg = 0;
			/// <summary>
			/// While true, OnCheckStateChanged returns at once, so code can set states without
			/// triggering propagation or size recalculation.
			/// </summary>
			public static bool noCheckEvents;

			// overridden to display resource name in tree node
			protected abstract string GetTitle();

			/// <summary>
			/// Returns an empty string when no counted descendant has a size; otherwise the
			/// formatted total in parentheses, for example "(2 KB+)" when some counted child lacks
			/// a size.
			/// </summary>
			public string SizeString()
			{
				if (hasSize)
				{
					if (hasChildrenWithNoSize)
						return string.Format("({0}+)", GetFormattedSize(size));
					else
						return string.Format("({0})", GetFormattedSize(size));
				}
				else
					return "";
			}

			/// <summary>
			/// Plain bytes below 1024 carry no unit, so 500 gives "500". Otherwise kilobytes are
			/// rounded to the nearest unit: 1536 gives (1536+512)/1024 = 2, shown as "2 KB".
			/// 3,000,000 gives 2930 KB, which is not below 1024, so it becomes 2930/1024 ≈ 2.86 and
			/// is shown as "2.9 MB".
			/// </summary>
			protected string GetFormattedSize(long size)
			{
				if (size < 1024) return string.Format("{0}", size);
				long kb = (size + 512) / 1024;
				if (kb < 1024) return string.Format("{0} KB", kb);
				else return string.Format("{0:0.0} MB", kb / 1024f);
			}

			/// <summary>
			/// Sorts depth-first, children before parents; Nodes.Sort relies on the sibling
			/// comparers, and SchemeNode and PoolNode throw ArgumentException when compared to
			/// another kind.
			/// </summary>
			public void SortAll()
			{
				if (Nodes.Count > 0)
				{
					foreach (NodeBase node in Nodes)
						node.SortAll();
				}
				Nodes.Sort ();
			}

			protected NodeBase(UriCollectionTree form)
			{
				this.form = form;
			}

			/// <summary>
			/// Text depends on form.showSizes, so that field must be set before any size pass runs.
			/// </summary>
			protected void SetText()
			{
				if (form.showSizes != UriCollectionFormSizes.None)
					Text = string.Format("{0} {1}", GetTitle(), SizeString());
				else
					Text = GetTitle();
			}

			/// <summary>
			/// Rebuilds this node's totals from scratch. Every child is recalculated, because
			/// &amp;= does not short-circuit, so even unchecked children get fresh text. Only
			/// checked or indeterminate children add to the totals, or all children when checkboxes
			/// are hidden. The return value is false if any descendant is missing, checked or not.
			/// </summary>
			public virtual bool CalcSize(UriManager uriManager, bool checkAvailability)
			{
				refCount = 0;
				size = 0;
				hasSize = false;
				hasChildrenWithNoSize = false;

				bool exists = true;
				foreach (NodeBase node in Nodes)
				{
					exists &= node.CalcSize(uriManager, checkAvailability);
					// When the tree has no checkboxes every child counts, because check states
					// then mean nothing to the user.
					if (node.CheckState != CheckState.Unchecked || !TreeView.ShowCheckBoxes)
					{
						if (node.hasSize)
						{
							refCount += node.refCount;
							size += node.size;
							hasSize = true;
						}
						else
							hasChildrenWithNoSize = true;
					}
				}
				SetText();
				return exists;
			}

			protected virtual bool CanBeChecked()
			{
				return true;
			}

			/// <summary>
			/// Refuses a check the node does not allow, pushes the state to all children, and lets
			/// only the outermost call repair the parents and redo sizes. byProg counts nested
			/// calls: the child handlers run from the loop below see it above zero and skip the
			/// upward pass.
			/// </summary>
			protected override void OnCheckStateChanged(EventArgs e)
			{
				if (noCheckEvents) return;

				if (CheckState == CheckState.Checked && !CanBeChecked())
					CheckState = CheckState.Unchecked;

				byProg += 1;

				foreach (NodeBase node in Nodes)
					node.CheckState = CheckState;

				byProg -= 1;
				if (byProg == 0)
				{
					// Parent states are set with events off, so setting a parent to Indeterminate
					// does not push that state back down onto its children.
					noCheckEvents = true;
					UpdateCheckState();
					noCheckEvents = false;
					// Sizes follow the new selection, but availability is not rechecked here, so a
					// check click does not rerun availability tests.
					form.CalcSize(false);
				}
			}

			/// <summary>
			/// totalChecked counts down once for each checked child. If it still equals the child
			/// count, nothing is checked; if it is zero, everything is checked; any indeterminate
			/// child forces -1. Example: 3 children with 2 checked gives 1, so the node becomes
			/// Indeterminate. Childless nodes keep their state, and the walk continues up to the
			/// root.
			/// </summary>
			private void UpdateCheckState()
			{
				int totalChecked = Nodes.Count;

				if (totalChecked > 0)
				{
					foreach (NodeBase node in Nodes)
					{
						if (node.CheckState == CheckState.Indeterminate)
						{
							totalChecked = -1;
							break;
						}
						else if (node.CheckState == CheckState.Checked)
							totalChecked--;
					}

					if (totalChecked == Nodes.Count)
						CheckState = CheckState.Unchecked;
					else if (totalChecked == 0)
						CheckState = CheckState.Checked;
					else
						CheckState = CheckState.Indeterminate;
				}

				if (this.Parent is NodeBase)
					((NodeBase)this.Parent).UpdateCheckState();
			}
		}

		class RootNode : NodeBase
		{
			protected override string GetTitle()
			{
				return "All";
			}

			public RootNode(UriCollectionTree form) : base(form)
			{
			}
		}

		class SchemeNode : NodeBase, IComparable
		{
			/// <summary>
			/// Order of the known schemes in the tree; the index becomes the sort key.
			/// </summary>
			private static string[] STD_SCHEMES = new string[] { "ZALRAFEN", "FILE", "HTTP", "HTTPS", "FTP" };
			private int sortIndex;
			private bool isZalrafen;
			private string scheme;

			/// <summary>
			/// Gets the uri scheme this node contains
			/// </summary>
			public string Scheme
			{
				get
				{
					return scheme;
				}
			}

			/// <summary>
			/// In Zalrafen-only mode, only the Zalrafen scheme node may be checked; other scheme
			/// nodes revert to unchecked.
			/// </summary>
			protected override bool CanBeChecked()
			{
				if (form.zalrafenOnly)
					return isZalrafen;
				else
					return true;
			}

			protected override string GetTitle()
			{
				return scheme;
			}

			/// <summary>
			/// The sort index is the position in STD_SCHEMES, so ZALRAFEN sorts first. Unknown
			/// schemes, including LOCAL, all get int.MaxValue and compare equal to one another.
			/// isZalrafen holds only for the ZALRAFEN scheme.
			/// </summary>
			public SchemeNode(UriCollectionTree form, string scheme) : base(form)
			{
				this.scheme = scheme.ToUpper();
				this.sortIndex = System.Array.IndexOf <string>(STD_SCHEMES, this.scheme);
				if (this.sortIndex < 0)
					this.sortIndex = int.MaxValue;
				this.isZalrafen = (this.sortIndex == 0);
			}

			#region IComparable Members
			public int CompareTo(object obj)
			{
				if (!(obj is SchemeNode))
				{
					throw new System.ArgumentException();
				}
				else
				{
					SchemeNode node = (SchemeNode) obj;
					return this.sortIndex.CompareTo(node.sortIndex);
				}
			}
			#endregion
		}

		/// <summary>
		/// Pool nodes sort by the numeric value of their DataPool and are shown in bold.
		/// </summary>
		class PoolNode : NodeBase, IComparable
		{
			private DataPool pool;

			/// <summary>
			/// Gets the data pool that this node represents.
			/// </summary>
			public DataPool Pool
			{
				get
				{
					return pool;
				}
			}
			
			protected override string GetTitle()
			{
				return pool.ToString();
			}

			public PoolNode(UriCollectionTree form, DataPool pool) : base(form)
			{
				this.pool = pool;
				this.NodeStyle.Font = new Font(this.NodeStyle.Font, FontStyle.Bold);
			}

			#region IComparable Members
			public int CompareTo(object obj)
			{
				if (!(obj is PoolNode))
				{
					throw new System.ArgumentException();
				}
				else
				{
					PoolNode node = (PoolNode) obj;
					return ((int)this.pool).CompareTo((int)node.pool);
				}
			}
			#endregion
		}

		class UriNode : NodeBase
		{
			/// <summary>
			/// False once an availability check finds no content; the node is then shown red and
			/// cannot be checked.
			/// </summary>
			private bool exists;
			private long sizeCore;
			private bool triedToGetSize;
			private UriCollectionEntry uriEntry;

			/// <summary>
			/// Gets the UriCollectionEntry contained in this node.
			/// </summary>
			public UriCollectionEntry UriEntry
			{
				get
				{
					return uriEntry;
				}
			}

			/// <summary>
			/// A node is checkable only if it passes the Zalrafen-only filter, was not found
			/// missing, and its entry is marked available.
			/// </summary>
			protected override bool CanBeChecked()
			{
				if (!form.zalrafenOnly || uriEntry.ZalrafenUri.IsZalrafen)
					return exists? uriEntry.Available: false;
				else
					return false;
			}

			/// <summary>
			/// Entries in the Scripts pool are shown without their file extension; all others are
			/// shown as the converter's invariant string.
			/// </summary>
			protected override string GetTitle()
			{
				string text = TC.ConvertToInvariantString(uriEntry.ZalrafenUri);
				DataPool pool;
				if (uriEntry.ZalrafenUri.TryGetDataPool(out pool) && pool == DataPool.Scripts)
					return Path.ChangeExtension(text, null);

				return text;
			}

			/// <summary>
			/// Checked only if the entry is both selected and available. Unavailable entries are
			/// disabled, and ExpandedOnce makes BeforeExpand skip them.
			/// </summary>
			public UriNode(UriCollectionTree form, UriCollectionEntry uriEntry) : base(form)
			{
				this.exists = true;
				this.uriEntry = uriEntry;
				this.NodeStyle.TextColor = Color.Navy;
				this.CheckState = uriEntry.Selected && uriEntry.Available ? CheckState.Checked : CheckState.Unchecked;
				this.Enabled = uriEntry.Available;
				this.ExpandedOnce = true; // has no children...
			}

			/// <summary>
			/// The size is fetched from the manager once per node, so later recalculations after
			/// check changes reuse it. Only Zalrafen and file uris are tested for availability, and
			/// a size of 0 or less counts as missing.
			/// </summary>
			public override bool CalcSize(UriManager uriManager, bool checkAvailability)
			{
				refCount = uriEntry.RefCount;
				try
				{
					if (uriManager != null)
					{
						if (!triedToGetSize)
						{
							// The second argument asks the manager to include external sizes when
							// showSizes is SizesWithExtern.
							sizeCore = uriManager.GetSize(uriEntry.ZalrafenUri, form.showSizes == UriCollectionFormSizes.SizesWithExtern);
							triedToGetSize = true;
						}

						if (checkAvailability && (uriEntry.ZalrafenUri.IsZalrafen || uriEntry.ZalrafenUri.IsFile))
						{
							// check if resource exists
							this.exists = this.sizeCore > 0;
							// Writes the result back to the entry, so CanBeChecked and BeforeCheck
							// see it later.
							uriEntry.Available = exists;

							if (!exists)
							{
								// Unchecks without raising the cascade, because this runs inside a
								// size pass and the cascade would start another one.
								Designer.Shared.UriCollectionTree.NodeBase.noCheckEvents = true;
								CheckState = CheckState.Unchecked;
								Designer.Shared.UriCollectionTree.NodeBase.noCheckEvents = false;
							}
						}
						else
							exists = true;
					}
					else
					{
						// Without a manager, Zalrafen entries show a fixed placeholder size and
						// other entries show no size.
						sizeCore = uriEntry.ZalrafenUri.IsZalrafen ? 20000 : -1;
						exists = true;
					}
				}
				catch (Exception)
				{
					// A failed lookup leaves the node without a size but keeps the previous exists
					// value.
					sizeCore = -1;
				}

				// Any negative size, including the -1 sentinel, means "no size"; the node then
				// adds nothing to its parent's total and marks it with "+".
				hasSize = this.sizeCore >= 0;
				size = hasSize ? this.sizeCore : 0;
				hasChildrenWithNoSize = false;
				if (!exists)
					TextColor = Color.Red;

				SetText();
				return exists;
			}
			/// <summary>
			/// Shared converter used by GetTitle to turn a ZalrafenUri into display text.
			/// </summary>
			static TypeConverter TC = TypeDescriptor.GetConverter(typeof(ZalrafenUri));
		}

		/// <summary>
		/// Child of a uri node listing a loader of that uri. It is added only when checkboxes are
		/// hidden, and it can never be checked.
		/// </summary>
		class UriLoaderNode : NodeBase
		{
			private IUriLoader uriLoader;

			/// <summary>
			/// Gets the UriLoader contained in this node.
			/// </summary>
			public IUriLoader UriLoader
			{
				get
				{
					return uriLoader;
				}
			}

			protected override bool CanBeChecked()
			{			
				return false;
			}

			protected override string GetTitle()
			{
				return uriLoader.ToString();
			}

			public UriLoaderNode(UriCollectionTree form, IUriLoader uriLoader) : base(form)
			{
				this.uriLoader = uriLoader;
				// Because CalcSize is overridden and never calls SetText, this constructor text is
				// the one that stays: a component's Name when the loader has one, otherwise
				// ToString.
				this.Text = (uriLoader is IVComponent) ? ((IVComponent)uriLoader).Name : uriLoader.ToString();
			}

			public override bool CalcSize(UriManager uriManager, bool checkAvailability)
			{
				// Leaves the size fields at their defaults, so this node never adds to its
				// parent's size.
				return true; 
			}
		}

		private RootNode rootNode;
		private SchemeNode zalrafenSchemeNode;
		private UriCollectionFormSizes showSizes;

		/// <summary>
		/// Lookup tables used while building: schemes by upper-case scheme name, pools by DataPool,
		/// uri nodes by UriCollectionEntry. Done reads the uri nodes from the last of these.
		/// </summary>
		private Hashtable schemes = new Hashtable();
		private Hashtable pools = new Hashtable();
		private Hashtable uris = new Hashtable();

		private UriCollection uriCollection;
		private UriManager uriManager;
		/// <summary>
		/// Makes CanBeChecked refuse non-Zalrafen scheme and uri nodes.
		/// </summary>
		private bool zalrafenOnly = false;
		/// <summary>
		/// Turns on the BeforeExpand, BeforeCheck and AfterCheck handlers; only InitializeTreeFull
		/// sets it.
		/// </summary>
		private bool resourcesAddMode = false;

		private TreeViewAdv tree;
		private ImageList images;
		private IContainer components;

		#region Events
		// handling double clicks within the tree
		public event EventHandler ItemDoubleClick;
		#endregion

		#region Properties
		/// <summary>
		/// Gets the UriLoader of the currently selected node.
		/// </summary>
		public IUriLoader SelectedUriLoader
		{
			get
			{
				// Returns null unless the selected node is a loader node.
				var selNode = this.tree.SelectedNode as UriLoaderNode;
				return (selNode != null)? selNode.UriLoader: null;
			}
		}
		#endregion

		public UriCollectionTree()
		{
			InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
				components.Dispose();

			base.Dispose(disposing);
		}

		/// <summary>
		/// Creates the tree with checkboxes on, docks it to fill the control, loads the state image
		/// list from the resources and wires DoubleClick.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			TreeNodeAdvStyleInfo treeNodeAdvStyleInfo1 = new TreeNodeAdvStyleInfo();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UriCollectionTree));
			this.tree = new TreeViewAdv();
			this.images = new ImageList(this.components);
			((System.ComponentModel.ISupportInitialize)(this.tree)).BeginInit();
			this.SuspendLayout();
			// 
			// tree
			// 
			treeNodeAdvStyleInfo1.EnsureDefaultOptionedChild = true;
			treeNodeAdvStyleInfo1.ShowCheckBox = true;
			treeNodeAdvStyleInfo1.ShowOptionButton = false;
			treeNodeAdvStyleInfo1.ShowPlusMinus = true;
			treeNodeAdvStyleInfo1.ThemesEnabled = true;
			this.tree.BaseStylePairs.AddRange(new StyleNamePair[] {
				new StyleNamePair("Standard", treeNodeAdvStyleInfo1)});
			this.tree.BorderStyle = BorderStyle.None;
			this.tree.Dock = DockStyle.Fill;
			this.tree.FullRowSelect = true;
			this.tree.GutterSpace = 10;
			// 
			// 
			// 
			this.tree.HelpTextControl.BorderStyle = BorderStyle.FixedSingle;
			this.tree.HelpTextControl.Location = new Point(732, 0);
			this.tree.HelpTextControl.Name = "helpText";
			this.tree.HelpTextControl.Size = new Size(50, 17);
			this.tree.HelpTextControl.TabIndex = 0;
			this.tree.HelpTextControl.Text = "help text";
			this.tree.HotTracking = true;
			this.tree.LineStyle = System.Drawing.Drawing2D.DashStyle.Solid;
			this.tree.Location = new Point(0, 0);
			this.tree.Name = "tree";
			this.tree.ShowCheckBoxes = true;
			this.tree.ShowRootLines = false;
			this.tree.Size = new Size(456, 318);
			this.tree.StateImageList = this.images;
			this.tree.TabIndex = 0;
			this.tree.ThemesEnabled = true;
			// 
			// 
			// 
			this.tree.ToolTipControl.BackColor = SystemColors.Info;
			this.tree.ToolTipControl.BorderStyle = BorderStyle.FixedSingle;
			this.tree.ToolTipControl.Location = new Point(642, 0);
			this.tree.ToolTipControl.Name = "toolTip";
			this.tree.ToolTipControl.Size = new Size(41, 17);
			this.tree.ToolTipControl.TabIndex = 1;
			this.tree.ToolTipControl.Text = "toolTip";
			this.tree.DoubleClick += new System.EventHandler(this.tree_DoubleClick);
			// 
			// images
			// 
			this.images.ImageStream = ((ImageListStreamer)(resources.GetObject("images.ImageStream")));
			this.images.TransparentColor = Color.Transparent;
			this.images.Images.SetKeyName(0, "");
			this.images.Images.SetKeyName(1, "");
			this.images.Images.SetKeyName(2, "");
			// 
			// UriCollectionTree
			// 
			this.Controls.Add(this.tree);
			this.Name = "UriCollectionTree";
			this.Size = new Size(456, 318);
			((System.ComponentModel.ISupportInitialize)(this.tree)).EndInit();
			this.ResumeLayout(false);
		}


		/// <summary>
		/// Initializes the tree view with the structure of the given UriCollection
		/// </summary>
		/// <param name="uriCollection">The uri collection to show.</param>
		/// <param name="uriManager">The respecting Uri manager.</param>
		/// <param name="showSizes">How to handle sizes.</param>
		/// <param name="zalrafenOnly">If true, only Zalrafen resources can be selected.</param>
		/// <param name="exporting">True if it's export otherwise false.</param>
		/// <param name="showCheckBoxes">If true, do show the checkboxes.</param>
		public void InitializeTree(UriCollection uriCollection, UriManager uriManager, UriCollectionFormSizes showSizes, bool zalrafenOnly, bool exporting, bool showCheckBoxes)
		{
			// Fields are set first because BuildTree and the node constructors read them.
			// Availability is tested only when exporting; then SelectAll checks everything, and
			// CanBeChecked turns unavailable or filtered nodes back to unchecked.
			if (uriCollection == null) throw new ArgumentNullException("uriCollection");

			this.zalrafenOnly = zalrafenOnly;
			this.uriManager = uriManager;
			this.showSizes = showSizes;
			this.uriCollection = uriCollection;
			this.tree.ShowCheckBoxes = showCheckBoxes;
			BuildTree();

			if (!CalcSize(exporting))
				VLog.Warning("Export", "Some Resources for the Export are missing.\nMissing Resources are marked red.", VPopup.Warning);

			SelectAll();
			if (zalrafenOnly) SelectZalrafenOnly();
		}

		/// <summary>
		/// Initializes the tree view with a full resource scan..
		/// </summary>
		/// <param name="uriCollection">The uri collection to show.</param>
		/// <param name="uriManager">The respecting Uri manager.</param>
		/// <param name="showSizes">How to handle sizes.</param>
		/// <param name="showCheckBoxes">If true, do show the checkboxes.</param>
		public void InitializeTreeFull(UriCollection uriCollection, UriManager uriManager, UriCollectionFormSizes showSizes, bool showCheckBoxes)
		{
			// Unlike InitializeTree, this forces Zalrafen-only mode and subscribes the add-mode
			// handlers each time it is called.
			if (uriCollection == null) throw new ArgumentNullException("uriCollection");

			this.zalrafenOnly = true;
			this.showSizes = showSizes;
			this.resourcesAddMode = true;
			this.uriManager = uriManager;
			this.uriCollection = uriCollection;
			this.tree.ShowCheckBoxes = showCheckBoxes;
			tree.BeforeExpand += new TreeViewAdvCancelableNodeEventHandler(BeforeExpand);
			tree.BeforeCheck += new TreeViewAdvBeforeCheckEventHandler(BeforeCheck);
			tree.AfterCheck += new TreeNodeAdvEventHandler(AfterCheck);
			BuildFullResourceTree();
		}

		/// <summary>
		/// Build the complete tree structure from the uriCollection.
		/// </summary>
		private void BuildTree()
		{
			// Loader children are gathered only when checkboxes are hidden.
			Dictionary<ZalrafenUri, List<IUriLoader>> uriLoadersForUriMap = null;
			if (!tree.ShowCheckBoxes)
				uriLoadersForUriMap = this.uriCollection.UriLoadersForUri;

			schemes.Clear();
			pools.Clear();
			uris.Clear();

			tree.BeginUpdate();
			// Events stay off for the whole build, so the constructors' CheckState assignments do
			// not cascade or start size passes.
			NodeBase.noCheckEvents = true;
			tree.Nodes.Clear();
			rootNode = new RootNode(this);
			rootNode.Expand();
			zalrafenSchemeNode = null;
			tree.Nodes.Add (rootNode);

			int len = uriCollection.Count;
			for (int i = 0; i < len; ++i)
			{
				UriCollectionEntry entry = uriCollection[i];
				ZalrafenUri entryUri = entry.ZalrafenUri;
				if (entryUri != null)
				{
					// Relative uris have no scheme and are grouped under "LOCAL", which sorts
					// after the known schemes.
					string scheme = entryUri.IsAbsoluteUri? entryUri.Scheme.ToUpper() : "LOCAL";
					SchemeNode schemeNode = (SchemeNode) schemes[scheme];
					if (schemeNode == null)
					{
						schemeNode = new SchemeNode(this, scheme);
						schemes[scheme] = schemeNode;
						this.rootNode.Nodes.Add (schemeNode);
						if (entryUri.IsZalrafen)
							zalrafenSchemeNode = schemeNode;
					}

					TreeNodeAdv parentNode = schemeNode;
					if (entryUri.IsZalrafen)
					{
						DataPool dataPool;
						try
						{
							// The pool name comes from the host, or else from the first path
							// segment with trailing slashes removed. For example "scripts/"
							// becomes "scripts" and is parsed, ignoring case, to DataPool.Scripts.
							// Names that do not parse fall back to the Server pool.
							string host = entryUri.Host;
							if (String.IsNullOrEmpty(host))
							{
								host = entryUri.Segments[0];
								while (host.EndsWith("/"))
									host = host.Substring(0, host.Length - 1);
							}

							dataPool = (DataPool) Enum.Parse(typeof(DataPool), host, true);
						}
						catch (ArgumentException)
						{
							dataPool = DataPool.Server;
						}

						// Pools are keyed by DataPool alone, so all Zalrafen entries share one
						// pool node per pool under the single Zalrafen scheme node.
						PoolNode poolNode = (PoolNode) this.pools[dataPool];
						if (poolNode == null)
						{
							poolNode = new PoolNode(this, dataPool);
							this.pools[dataPool] = poolNode;
							parentNode.Nodes.Add (poolNode);
						}
						parentNode = poolNode;
					}

					// An entry already in the table is skipped, so a duplicate entry object gets
					// only one node.
					UriNode node = (UriNode) uris[entry];
					if (node == null)
					{
						node = new UriNode(this, entry);
						// Without checkboxes, unavailable entries stay enabled so they remain
						// selectable.
						if (!tree.ShowCheckBoxes)
							node.Enabled = true;
						uris[entry] = node;
						parentNode.Nodes.Add (node);

						// and finally, if we have uriLoadersForUri and that node is available therein, add them.
						List <IUriLoader> uriLoaderForUriList;
						if ((uriLoadersForUriMap != null) && uriLoadersForUriMap.TryGetValue (entry.ZalrafenUri, out uriLoaderForUriList))
						{
							foreach (IUriLoader uriLoader in uriLoaderForUriList)
							{
								var uriLoaderNode = new UriLoaderNode (this, uriLoader);
								node.Nodes.Add (uriLoaderNode);
							}
						}
					}
				}
			}

			rootNode.SortAll();
			NodeBase.noCheckEvents = false;
			tree.EndUpdate();
		}

		// This method will recursively show the full resource tree
		// This will only be used for the resource add dialog
		private void BuildFullResourceTree()
		{
			schemes.Clear();
			pools.Clear();
			uris.Clear();

			tree.BeginUpdate();
			NodeBase.noCheckEvents = true;
			tree.Nodes.Clear();
			// Load-on-demand makes BeforeExpand fill the pool nodes as they are opened.
			tree.LoadOnDemand = true;
			tree.Name = "Resources";
			rootNode = new RootNode(this);
			rootNode.Expand();
			zalrafenSchemeNode = null;
			tree.Nodes.Add (rootNode);
			string scheme = "ZALRAFEN";
			SchemeNode schemeNode = new SchemeNode(this, scheme);
			schemes[scheme] = schemeNode;
			rootNode.Nodes.Add (schemeNode);
			zalrafenSchemeNode = schemeNode;
			// create all data pools
			int maxPools = 19;
			for (int i = 0; i < maxPools; ++i)
			{
				if ((i == (int)DataPool.Internal) || (i == (int)DataPool.Web))
					continue;

				DataPool dataPool = (DataPool)i;
				PoolNode poolNode = new PoolNode(this, dataPool);
				poolNode.ShowPlusMinus = true;
				pools[dataPool] = poolNode;
				zalrafenSchemeNode.Nodes.Add (poolNode);
			}

			int max = uriCollection.Count;
			for (int i = 0; i < max; ++i)
			{
				UriCollectionEntry entry = uriCollection[i];
				ZalrafenUri entryUri = entry.ZalrafenUri;
				if (entryUri != null)
				{
					TreeNodeAdv parentNode = schemeNode;
					if (entryUri.IsZalrafen)
					{
						DataPool dataPool;
						try
						{
							string host = entryUri.Host;
							if (String.IsNullOrEmpty(host))
							{
								host = entryUri.Segments[0];
								while (host.EndsWith("/"))
									host = host.Substring(0, host.Length - 1);
							}

							dataPool = (DataPool) Enum.Parse(typeof(DataPool), host, true);
						}
						catch (ArgumentException)
						{
							dataPool = DataPool.Server;
						}

						// A pool not created above, such as the Server fallback when it lies
						// outside the range, is created here.
						parentNode = (PoolNode) this.pools[dataPool];
						if (parentNode == null)
						{
							PoolNode poolNode = new PoolNode(this, dataPool);
							pools[dataPool] = poolNode;
							zalrafenSchemeNode.Nodes.Add (poolNode);
							parentNode = poolNode;
						}

						UriNode node = (UriNode) uris[entry];
						if (node == null)
						{
							node = new UriNode(this, entry);
						}

						uris[entry] = node;
						parentNode.Nodes.Add (node);
						// A pool that already holds collection entries starts Indeterminate, which
						// means partly selected.
						parentNode.CheckState = CheckState.Indeterminate;
					}
				}
			}

			if (max > 0)
			{
				this.zalrafenSchemeNode.CheckState = CheckState.Indeterminate;
				this.rootNode.CheckState = CheckState.Indeterminate;
			}
			// Runs with events still off, so nodes found missing are unchecked silently.
			CalcSize (true);
			rootNode.SortAll();
			NodeBase.noCheckEvents = false;
			tree.EndUpdate();
		}

		/// <summary>
		/// Recalculates the total size of the tree..
		/// </summary>
		/// <param name="checkAvailability"></param>
		/// <returns></returns>
		private bool CalcSize(bool checkAvailability)
		{
			// Before any tree is built there is nothing to check, so the result is true.
			if (rootNode != null)
				return rootNode.CalcSize(uriManager, checkAvailability);
			else
				return true;
		}
		
		// only used for resource add mode
		// here the way to resource is built
		private void BeforeExpand(object sender, TreeViewAdvCancelableNodeEventArgs e)
		{
			// Runs only on the first expansion, and only in add mode.
			if (!resourcesAddMode || e.Node.ExpandedOnce)
				return;
			PoolNode poolNode = e.Node as PoolNode;
			if (poolNode != null)
			{
				Cursor.Current = Cursors.WaitCursor;
				try
				{
					PoolNode subNode = (PoolNode) this.pools[poolNode.Pool];
					// Non-ZalrafenUri results are rebuilt from their absolute uri so the
					// collection lookups can match them.
					ZalrafenUri[] list = Array.ConvertAll(this.uriManager.GetDataPoolItems (poolNode.Pool), u => u as ZalrafenUri ?? ZalrafenUri.FromAbsoluteUri(u.AbsoluteUri));
					int exist = 0;
					int len = list.Length;
					for (int j = 0; j < len; j++)
					{
						// Items already in the collection are counted, not added; only new items
						// become nodes.
						if (uriCollection.IndexOf (list[j]) >= 0)
						{
							exist += 1;
						}
						else
						{
							UriCollectionEntry entry = new UriCollectionEntry(list[j]);
							entry.Available = true;
							UriNode node = new UriNode (this, entry);
							this.uris[entry] = node;
							subNode.Nodes.Add (node);
						}
					}
					// If every item is already in the collection the pool is shown checked. A pool
					// with no items also ends up checked, since 0 equals 0.
					if (exist == len)
					{
						subNode.CheckState = CheckState.Checked;
					}
					subNode.CalcSize(this.uriManager, false);
					subNode.Nodes.Sort ();
				}
				catch
				{
				}
				Cursor.Current = Cursors.Default;
			}
		}

		// only used for resource add mode
		// gets the uriLoader and add it to the uriCollection
		private void BeforeCheck(object sender, TreeNodeAdvBeforeCheckEventArgs e)
		{
			// Adds an available entry to the collection before its box is checked; unchecking
			// removes nothing here.
			if (!resourcesAddMode)
				return;
			UriNode uriNode = e.Node as UriNode;
			if (uriNode != null)
			{
				try
				{
					UriCollectionEntry entry = uriNode.UriEntry;
					if (entry.Available)
					{
						if (!this.uriCollection.Contains(entry.ZalrafenUri))
						{
							this.uriCollection.Add (entry);
						}
					}
				}
				catch
				{
				}
			}
		}

		// only used for resource add mode
		// goes throgh a checked pool node and marks all uriLoaders for adding them to the uriCollection
		private void AfterCheck(object sender, TreeNodeAdvEventArgs e)
		{
			// When a pool becomes checked in add mode, every pool item not yet in the collection
			// is added to it and gets a checked node.
			if (!resourcesAddMode)
				return;
			PoolNode poolNode = e.Node as PoolNode;
			if (poolNode != null)
			{
				Cursor.Current = Cursors.WaitCursor;
				try
				{
					PoolNode subNode = (PoolNode)pools[poolNode.Pool];
					if (subNode.CheckState == CheckState.Checked)
					{
						ZalrafenUri[] list = Array.ConvertAll(this.uriManager.GetDataPoolItems(poolNode.Pool), u => u as ZalrafenUri ?? ZalrafenUri.FromAbsoluteUri(u.AbsoluteUri));
						int len = list.Length;
						for (int j = 0; j < len; j++)
						{
							if (this.uriCollection.IndexOf(list[j]) < 0)
							{
								UriCollectionEntry entry = new UriCollectionEntry(list[j]);
								entry.Available = true;
								this.uriCollection.Add (entry);
								UriNode node = new UriNode(this, entry);
								node.CheckState = CheckState.Checked;
								this.uris[entry] = node;
								subNode.Nodes.Add (node);
							}
						}
						if (len > 0)
						{
							subNode.CheckState = CheckState.Checked;
						}
						subNode.CalcSize(this.uriManager, false);
						subNode.Nodes.Sort ();
					}
				}
				catch
				{
				}
				Cursor.Current = Cursors.Default;
			}
		}

		/// <summary>
		/// Marks all resources as selected.
		/// </summary>
		public void SelectAll()
		{
			// The cascade pushes the state down to every node, and CanBeChecked reverts the nodes
			// that may not be checked.
			rootNode.CheckState = CheckState.Checked;
		}

		/// <summary>
		/// Marks all resources as unselected.
		/// </summary>
		public void SelectNone()
		{
			rootNode.CheckState = CheckState.Unchecked;
		}

		/// <summary>
		/// Marks only Zalrafen resources as selected.
		/// </summary>
		public void SelectZalrafenOnly()
		{
			// Does nothing when the tree has no Zalrafen scheme node.
			if (this.zalrafenSchemeNode != null)
			{
				// Everything is unchecked first, so only the Zalrafen branch stays selected.
				rootNode.CheckState = CheckState.Unchecked;
				this.zalrafenSchemeNode.CheckState = CheckState.Checked;
			}
		}

		/// <summary>
		/// This method has to be called before the dialog is closed. It saves the checked state of all nodes
		/// within the tree into the underlying UriCollection.
		/// </summary>
		public void Done()
		{
			// Only a fully Checked state counts as selected; Indeterminate and Unchecked both
			// clear the flag.
			foreach (UriNode node in uris.Values)
				node.UriEntry.Selected = node.CheckState == CheckState.Checked;
		}

		/// <summary>
		/// Collapses the full tree.
		/// </summary>
		public void CollapseAll()
		{
			this.tree.CollapseAll();
		}

		/// <summary>
		/// Expands the full tree.
		/// </summary>
		public void ExpandAll()
		{
			this.tree.ExpandAll();
		}

		private void tree_DoubleClick(object sender, System.EventArgs e)
		{
			// Re-raises the tree's double click with this control as the sender.
			if (ItemDoubleClick != null)
			{
				ItemDoubleClick(this, e);
			}
		}
	}
}
