/*
 * Shows a modal tool window that lists Direct3D 9 adapter details and device capabilities as a
 * tree, with a two-column list showing the rows of whichever node is selected. When the form
 * loads, ScanCaps builds one root node and adds one AdapterTreeNode per adapter. Each
 * AdapterTreeNode tries to add a CapsTreeNode for the hardware and the reference device type.
 * Those nodes fill themselves through Scan, which walks properties by reflection and nests
 * SubTreeNodes for compound values. Each node keeps its rows in its own list, which the list view
 * shows only when AfterSelect copies them in.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;

using System.Windows.Forms;

using Syncfusion.Runtime.Serialization;
using Syncfusion.Windows.Forms.Tools;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Remoting;
using Zalrafen.Kernel.IO;
using Zalrafen.Repository;
using Zalrafen.Designer.Shared;
using Syncfusion.Shared;

namespace Zalrafen.Designer
{
  #region CapsViewerControl

  public partial class CapsViewerControl : System.Windows.Forms.Form
	{
		#region Class BaseTreeNode

		private partial class BaseTreeNode : TreeNodeAdv
		{
			/// <summary>
			/// Filled only through AddItem while the node is being built; the tree never draws
			/// these rows, and the list view shows them only when the node is selected.
			/// </summary>
			private ArrayList	listItems = new ArrayList ();

			/// <summary>
			/// Returns a fresh array on each call, built from the items gathered while the node was
			/// constructed.
			/// </summary>
			public ListItem [] ListItems
			{
				get
				{
					return (ListItem [])listItems.ToArray (typeof (ListItem));
				}
			}

			/// <summary>
			/// False booleans are shown in red, so a missing capability or unset flag stands out in
			/// the list.
			/// </summary>
			protected ListItem AddItem (string label, object value)
			{
				// ToString is called on the value, so it must not be null; every boolean, true or
				// false, goes through this overload.
				ListItem li = this.AddItem (label, value.ToString ());

				if (value is bool && ! (bool)value)
				{
					li.ForeColor = Color.Red;
				}

				return li;
			}

			protected ListItem AddItem (string label, string value)
			{
				// Only the label passes through MakeLabel, so "MaxTextureWidth" becomes "Max
				// Texture Width", while the value text is kept as given.
				ListItem li = new ListItem (MakeLabel (label), value);

				listItems.Add (li);

				return li;
			}

			public BaseTreeNode (string text) : this (text, true)
			{
			}

			/// <summary>
			/// A collapsed node shows only its label until opened; an adapter node starts open.
			/// </summary>
			public BaseTreeNode (string text, bool collapsed) : base (text)
			{
				if (!collapsed) this.Expand ();
			}

			/// <summary>
			/// A leading underscore returns the rest verbatim. A "Caps" suffix is dropped only when
			/// something precedes it. A space then goes before each capital that follows a
			/// non-capital, e.g. "VertexShaderCaps" -&gt; "VertexShader" -&gt; "Vertex Shader",
			/// "DeviceId" -&gt; "Device Id".
			/// </summary>
			public static string MakeLabel (string text)
			{
				// Sonderfaelle behandeln
				if (text.StartsWith ("_"))
				{
					return text.Substring (1);
				}
				else if (text.Length > 4 && text.EndsWith ("Caps"))
				{
					text = text.Substring (0, text.Length - 4);
				}


				// Starting at 1 means the first character never gets a space before it. Runs of
				// capitals stay together, so "WHQLLevel" comes out unchanged.
				for (int i=1;i<text.Length;i++)
				{
					if (Char.IsUpper (text[i]) && ! Char.IsUpper (text[i-1]))
					{
						text = text.Insert (i, " ");

						// Skips the inserted space and the capital after it.
						i += 2;
					}
				}

				return text;
			}

			/// <summary>
			/// Properties are listed by name. Enum values become a child node with one true/false
			/// row per flag. Primitives and Version become rows. Any other type is scanned again as
			/// a child node.
			/// </summary>
			protected void Scan (object scanObject)
			{
				// Sort with no arguments orders the descriptors alphabetically, so rows and child
				// nodes don't follow declaration order.
				PropertyDescriptorCollection ps = TypeDescriptor.GetProperties (scanObject).Sort ();

				foreach (PropertyDescriptor p in ps)
				{
					// The value is read before the type is checked. If a getter throws, the
					// exception leaves Scan, and the node being built is then lost to the caller's
					// catch.
					object value = p.GetValue (scanObject);

					if (p.PropertyType.IsEnum)
					{
						// flags ...
						SubTreeNode sub = new SubTreeNode (p.Name, null);

						// If a value or flag can't be converted to int, the rows added so far
						// stay, and the enum node is still added.
						try
						{
							// For example, value 5 with members A=1, B=2 and C=4 gives the rows A
							// true, B false (shown in red) and C true.
							int val = Convert.ToInt32 (value);

							// An enum's public static fields are exactly its named members; the
							// instance field that holds the underlying value is left out.
							FieldInfo [] fields = p.PropertyType.GetFields (BindingFlags.Static|BindingFlags.Public);

							for (int i=0;i<fields.Length;i++)
							{
								FieldInfo fi = fields[i];

								int fieldVal = Convert.ToInt32 (fi.GetValue (null));

								// A zero-valued field would always read false, so it is not
								// listed.
								if (fieldVal == 0) continue;

								// A field spanning several bits reads true if any of its bits is
								// set.
								sub.AddItem (fi.Name, (val & fieldVal) != 0);
							}
						}
						catch
						{
						}
	
						this.Nodes.Add (sub);
					}
					else if (p.PropertyType.IsPrimitive)
					{
						// Primitive values become rows through their ToString text, and a false
						// bool is coloured red by AddItem.
						this.AddItem (p.Name, value);
					}
					else if (p.PropertyType == typeof (Version))
					{
						this.AddItem (p.Name, value);
					}
					else
					{
						// Any type that is not an enum, a primitive or Version lands here, strings
						// and structs included, and becomes a child whose rows come from that
						// value's own properties.
						this.Nodes.Add (new SubTreeNode (p.Name, value));
					}
				}
			}
		}

		#endregion

		#region Class AdapterTreeNode

		private class AdapterTreeNode : BaseTreeNode
		{
			/// <summary>
			/// The adapter's description serves both as the node's label and as one of its rows.
			/// Passing false makes the node start expanded.
			/// </summary>
			public AdapterTreeNode (SlimDX.Direct3D9.AdapterInformation adapterInfo) : base (adapterInfo.Details.Description, false)
			{
				this.AddItem ("Adapter", adapterInfo.Adapter);
				this.AddItem ("Description", adapterInfo.Details.Description);
				this.AddItem ("DeviceId", adapterInfo.Details.DeviceId);
				this.AddItem ("DeviceIdentifier", adapterInfo.Details.DeviceIdentifier);
				this.AddItem ("DeviceName", adapterInfo.Details.DeviceName);
				this.AddItem ("DriverName", adapterInfo.Details.DriverName);
				this.AddItem ("DriverVersion", adapterInfo.Details.DriverVersion);
				this.AddItem ("Revision", adapterInfo.Details.Revision);
				this.AddItem ("SubSystemId", adapterInfo.Details.SubsystemId);
				this.AddItem ("VendorId", adapterInfo.Details.VendorId);
				this.AddItem ("WhqlLevel", adapterInfo.Details.WhqlLevel);

				// Each device type is queried on its own, so if one query throws, only its node is
				// missing.
				try
				{
					// The CapsTreeNode constructor queries the capabilities and scans them, so a
					// failing query throws before Add and no empty node is left behind.
					CapsTreeNode node = new CapsTreeNode (adapterInfo.Adapter, SlimDX.Direct3D9.DeviceType.Hardware);
					this.Nodes.Add (node);
				}
				catch {}

				try
				{
					CapsTreeNode node = new CapsTreeNode (adapterInfo.Adapter, SlimDX.Direct3D9.DeviceType.Reference);
					this.Nodes.Add (node);
				}
				catch {}
			}
		}

		#endregion

		#region Class DeviceCapsTreeNode

		private class CapsTreeNode : BaseTreeNode
		{
			public CapsTreeNode (int adapter, SlimDX.Direct3D9.DeviceType devicetype) : base (devicetype.ToString ())
			{
				SlimDX.Direct3D9.Capabilities caps = Zalrafen.Kernel.Gfx.Manager.Direct3D.GetDeviceCaps (adapter, devicetype);

				this.Scan (caps);
			}
		}

		#endregion

		#region Class SubTreeNode

		private class SubTreeNode : BaseTreeNode
		{
			public SubTreeNode (string name, object instance) : base (name)
			{
				// A null instance gives an empty grouping node. Enum nodes are filled by their
				// caller instead.
				if (instance != null) Scan (instance);
			}
		}

		#endregion

		private Syncfusion.Windows.Forms.Tools.TreeViewAdv treeViewAdv1;
		private System.Windows.Forms.ListView listView1;
		private System.Windows.Forms.Splitter splitter1;
		private System.Windows.Forms.ColumnHeader labelHeader;
		private System.Windows.Forms.ColumnHeader valueHeader;


    #region Constructor

    /// <summary>
    /// The constructor is private, so this is the only way to open the viewer from outside, and the
    /// call blocks until the dialog closes.
    /// </summary>
    public static void ShowCapsViewer (IWin32Window owner)
    {
			CapsViewerControl f = new CapsViewerControl ();

     	f.ShowDialog (owner);
    }

    private CapsViewerControl ()
    {
      InitializeComponent ();

			// Runs after InitializeComponent, so these style colours replace the fixed grey
			// colours set there.
			this.BackColor						= ZalrafenStyle.DocumentBackground;

			this.listView1.BackColor			= ZalrafenStyle.DocumentBackground;
			this.listView1.ForeColor			= ZalrafenStyle.DefaultForeColor;

			this.treeViewAdv1.BackColor					= ZalrafenStyle.DocumentBackground;
			this.treeViewAdv1.ForeColor					= ZalrafenStyle.DefaultForeColor;
			this.treeViewAdv1.InactiveSelectedNodeForeColor = ZalrafenStyle.DefaultForeColor;
			this.treeViewAdv1.SelectedNodeForeColor		= ZalrafenStyle.DefaultSelectedForeColor;
			this.treeViewAdv1.LineColor					= ZalrafenStyle.DefaultForeColor;
    }

    #endregion

    #region Dispose

    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);
    }

    #endregion

    #region Windows Form Designer generated code

    private void InitializeComponent()
    {
      Syncfusion.Windows.Forms.Tools.TreeNodeAdvStyleInfo treeNodeAdvStyleInfo1 = new Syncfusion.Windows.Forms.Tools.TreeNodeAdvStyleInfo();
      this.treeViewAdv1 = new Syncfusion.Windows.Forms.Tools.TreeViewAdv();
      this.listView1 = new System.Windows.Forms.ListView();
      this.labelHeader = new System.Windows.Forms.ColumnHeader();
      this.valueHeader = new System.Windows.Forms.ColumnHeader();
      this.splitter1 = new System.Windows.Forms.Splitter();
      ((System.ComponentModel.ISupportInitialize)(this.treeViewAdv1)).BeginInit();
      this.SuspendLayout();
      // 
      // treeViewAdv1
      // 
      this.treeViewAdv1.AllowDrop = true;
      treeNodeAdvStyleInfo1.EnsureDefaultOptionedChild = true;
      treeNodeAdvStyleInfo1.ThemesEnabled = false;
      this.treeViewAdv1.BaseStylePairs.AddRange(new Syncfusion.Windows.Forms.Tools.StyleNamePair[] {
                                                                                                      new Syncfusion.Windows.Forms.Tools.StyleNamePair("Standard", treeNodeAdvStyleInfo1)});
      this.treeViewAdv1.BorderStyle = System.Windows.Forms.BorderStyle.None;
      this.treeViewAdv1.Dock = System.Windows.Forms.DockStyle.Left;
      this.treeViewAdv1.Font = new System.Drawing.Font("Verdana", 8F);
      this.treeViewAdv1.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(122)), ((System.Byte)(122)), ((System.Byte)(122)));
      this.treeViewAdv1.FullRowSelect = true;
      // 
      // 
      // 
      this.treeViewAdv1.HelpTextControl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      this.treeViewAdv1.HelpTextControl.Location = new System.Drawing.Point(732, 0);
      this.treeViewAdv1.HelpTextControl.Name = "helpText";
      this.treeViewAdv1.HelpTextControl.Size = new System.Drawing.Size(50, 17);
      this.treeViewAdv1.HelpTextControl.TabIndex = 0;
      this.treeViewAdv1.HelpTextControl.Text = "help text";
      this.treeViewAdv1.HideSelection = false;
      this.treeViewAdv1.IgnoreThemeBackground = true;
      this.treeViewAdv1.InactiveSelectedNodeBackground = new Syncfusion.Drawing.BrushInfo(System.Drawing.Color.FromArgb(((System.Byte)(222)), ((System.Byte)(222)), ((System.Byte)(222))));
      this.treeViewAdv1.InactiveSelectedNodeForeColor = System.Drawing.Color.FromArgb(((System.Byte)(122)), ((System.Byte)(122)), ((System.Byte)(122)));
      this.treeViewAdv1.KeepDottedSelection = false;
      this.treeViewAdv1.LineColor = System.Drawing.Color.FromArgb(((System.Byte)(122)), ((System.Byte)(122)), ((System.Byte)(122)));
      this.treeViewAdv1.Location = new System.Drawing.Point(0, 0);
      this.treeViewAdv1.Name = "treeViewAdv1";
      this.treeViewAdv1.PathSeparator = "/";
      this.treeViewAdv1.SelectedNodeBackground = new Syncfusion.Drawing.BrushInfo(System.Drawing.Color.FromArgb(((System.Byte)(222)), ((System.Byte)(222)), ((System.Byte)(222))));
      this.treeViewAdv1.SelectedNodeForeColor = System.Drawing.Color.FromArgb(((System.Byte)(255)), ((System.Byte)(128)), ((System.Byte)(0)));
      this.treeViewAdv1.Size = new System.Drawing.Size(246, 533);
      this.treeViewAdv1.TabIndex = 0;
      this.treeViewAdv1.Text = "treeViewAdv1";
      this.treeViewAdv1.ThemesEnabled = false;
      // 
      // 
      // 
      this.treeViewAdv1.ToolTipControl.BackColor = System.Drawing.SystemColors.Info;
      this.treeViewAdv1.ToolTipControl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      this.treeViewAdv1.ToolTipControl.Location = new System.Drawing.Point(642, 0);
      this.treeViewAdv1.ToolTipControl.Name = "toolTip";
      this.treeViewAdv1.ToolTipControl.Size = new System.Drawing.Size(41, 17);
      this.treeViewAdv1.ToolTipControl.TabIndex = 1;
      this.treeViewAdv1.ToolTipControl.Text = "toolTip";
      this.treeViewAdv1.TransparentControls = true;
      this.treeViewAdv1.AfterSelect += new System.EventHandler(this.treeViewAdv1_AfterSelect);
      // 
      // listView1
      // 
      this.listView1.BorderStyle = System.Windows.Forms.BorderStyle.None;
      this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
                                                                                this.labelHeader,
                                                                                this.valueHeader});
      this.listView1.Dock = System.Windows.Forms.DockStyle.Fill;
      this.listView1.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(122)), ((System.Byte)(122)), ((System.Byte)(122)));
      this.listView1.FullRowSelect = true;
      this.listView1.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
      this.listView1.Location = new System.Drawing.Point(249, 0);
      this.listView1.Name = "listView1";
      this.listView1.Size = new System.Drawing.Size(493, 533);
      this.listView1.TabIndex = 1;
      this.listView1.UseCompatibleStateImageBehavior = false;
      this.listView1.View = System.Windows.Forms.View.Details;
      this.listView1.SizeChanged += new System.EventHandler(this.listView1_SizeChanged);
      // 
      // labelHeader
      // 
      this.labelHeader.Text = "Capability";
      this.labelHeader.Width = 240;
      // 
      // valueHeader
      // 
      this.valueHeader.Text = "Value";
      this.valueHeader.Width = 250;
      // 
      // splitter1
      // 
      this.splitter1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
      this.splitter1.Location = new System.Drawing.Point(246, 0);
      this.splitter1.Name = "splitter1";
      this.splitter1.Size = new System.Drawing.Size(3, 533);
      this.splitter1.TabIndex = 2;
      this.splitter1.TabStop = false;
      // 
      // CapsViewerControl
      // 
      this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
      this.ClientSize = new System.Drawing.Size(742, 533);
      this.Controls.Add(this.listView1);
      this.Controls.Add(this.splitter1);
      this.Controls.Add(this.treeViewAdv1);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "CapsViewerControl";
      this.ShowIcon = false;
      this.ShowInTaskbar = false;
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "Direct3D Capabilities Viewer";
      this.Load += new System.EventHandler(this.This_Load);
      ((System.ComponentModel.ISupportInitialize)(this.treeViewAdv1)).EndInit();
      this.ResumeLayout(false);

    }
    #endregion

    #region Implementation


		#region Form: Load etc

		/// <summary>
		/// Load fires before the form is first shown, so the tree is complete when the dialog
		/// appears.
		/// </summary>
		private void This_Load(object sender, System.EventArgs e)
		{
			this.ScanCaps ();
		}

		private void ScanCaps ()
		{
			try
			{
				// The underscore keeps this label exactly as written.
				SubTreeNode root = new SubTreeNode ("_Direct3D 9.0", null);

				// alle Geraete
				foreach (SlimDX.Direct3D9.AdapterInformation adapterInfo in Zalrafen.Kernel.Gfx.Manager.Direct3D.Adapters)
				{
					// All device queries for this adapter run inside this constructor.
					AdapterTreeNode nodeAdapter = new AdapterTreeNode (adapterInfo);

					root.Nodes.Add (nodeAdapter);

					nodeAdapter.Expand ();
				}

				root.Expand ();
				// The root is attached only after its children are built, so the tree view
				// receives the finished hierarchy in one Add.
				this.treeViewAdv1.Nodes.Add (root);
			}
			catch
			{
				// Any failure before this point leaves the tree empty, because the root is added
				// only at the end.
				VLog.Error ("CapsViewer", "Could not initialize Caps Viewer!",
					VPopup.Once);
			}
		}


		#endregion

		#region Tree, Select

		private void treeViewAdv1_AfterSelect(object sender, System.EventArgs e)
		{
			// The list is cleared first so that rows from the previously selected node never mix
			// with the new ones.
			this.listView1.Items.Clear ();

			// Selecting a node that is not a BaseTreeNode just clears the list.
			BaseTreeNode node = this.treeViewAdv1.SelectedNode as BaseTreeNode;

			if (node != null)
			{
				// Each selection gets a new array built from the node's stored rows, so the same
				// node can be selected again and show its rows each time.
				this.listView1.Items.AddRange (node.ListItems);
			}
		}

		#endregion

    #endregion

    private void listView1_SizeChanged(object sender, System.EventArgs e)
    {
    }

    }

  #endregion CapsViewerControl
}
