/*
 * Shows a modal dialog that edits a clone of an IConfiguration. Each browsable property whose type
 * implements IConfiguration and carries a ConfigEntryAttribute becomes a tree leaf under a group
 * node, and selecting a leaf loads that leaf's editor page. EditConfig reuses one static form,
 * calls Initialize to clone the config and rebuild the tree, then returns the clone through
 * modified only when the result is OK. The CurrentNode setter moves values between pages and the
 * clone: leaving a leaf writes its editor's value back, and entering a leaf loads the property
 * value into its page.
 */
using System;
using System.Collections;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using Zalrafen.Kernel;

namespace Zalrafen.Config
{
	/// <summary>
	/// Summary description for ConfigForm.
	/// </summary>
	public class ConfigForm : System.Windows.Forms.Form, IAppReference
	{
		/// <summary>
		/// Created on the first EditConfig call and reused afterwards; Initialize rebuilds its
		/// tree, so pages are created again for each call.
		/// </summary>
		private static ConfigForm CONFIGFORM;

		public IConfiguration Config
		{
			get
			{
				return currentConfig;
			}
		}

		private Hashtable groups = new Hashtable();

		private IConfiguration currentConfig;
		private ConfigNode currentNode;
 
		private ConfigNode CurrentNode
		{
			get
			{
				return currentNode;
			}
			set
			{
				// Acts only on a real change. The old leaf is deactivated before the panel is
				// cleared, so its edited value is stored in currentConfig before its page is
				// detached.
				if (currentNode != value)
				{
					if (currentNode != null)
					{
						currentNode.ShowArrow = false;
						currentNode.Deactivate(currentConfig);
					}

					currentNode = value; 

					panEdit.SuspendLayout();
					try
					{
						// Pages stay cached in their ConfigNode; clearing only detaches them from
						// the panel, and they are added again on later selection.
						panEdit.Controls.Clear();

						if (currentNode != null)
						{
							currentNode.ShowArrow = true;
							gbEdit.Text = currentNode.GetTitle();

							Control page = currentNode.Page;
							if (page != null)
							{
								panEdit.Controls.Add(page);
							}

							currentNode.Activate(currentConfig);
						}
						else
						{
							gbEdit.Text = "";
						}
					}
					finally
					{
						panEdit.ResumeLayout();
					}
				}
			}

		}

		/// <summary>
		/// Public accessor to the Config
		/// </summary>
		public IConfiguration CurrentConfig
		{
			get { return currentConfig; }
		}

		/// <summary>
		/// Public accessor, that 
		/// enables to store/retrieve
		/// an application reference with its respective data.
		/// </summary>
		public object AppReference
		{
			get { return appReference; }
			set { appReference = value; }
		}
		private object appReference = null;



		private ConfigForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}


		/// <summary>
		/// Calls are serialized on the type lock because they share one form. modified stays null
		/// for any result other than OK.
		/// </summary>
		public static DialogResult EditConfig(IWin32Window owner, IConfiguration config, out IConfiguration modified, object appReference)
		{
			lock (typeof(ConfigForm))
			{
				if (CONFIGFORM == null)
				{
					CONFIGFORM = new ConfigForm();
				}

				CONFIGFORM.AppReference = appReference;

				CONFIGFORM.Initialize(config);

				modified = null;

				// With no owner there is no parent to centre on, so the form centres on the screen
				// and shows in the taskbar.
				if (owner == null)
				{
					CONFIGFORM.StartPosition = FormStartPosition.CenterScreen;
					CONFIGFORM.ShowInTaskbar = true;
				}
				else
				{
					CONFIGFORM.StartPosition = FormStartPosition.CenterParent;
					CONFIGFORM.ShowInTaskbar = false;
				}

				DialogResult ret = CONFIGFORM.ShowDialog(owner);

				if (ret == DialogResult.OK)
				{
					modified = CONFIGFORM.currentConfig;
				}

				return ret;
			}
		}




		private void Initialize(IConfiguration config)
		{
			if (config == null)
				throw new ArgumentNullException("config");
			
			// Deactivates the shown page into the old copy before it is replaced. Edits go to
			// this clone; the caller's object stays untouched unless it takes modified.
			this.CurrentNode = null;
			currentConfig = config.Clone();
			this.groups.Clear();

			tree.BeginUpdate();
			try
			{
				tree.Nodes.Clear();
				tree.SelectedNode = null;

				try
				{
					// The dialog title comes from the config's DisplayNameAttribute, or is
					// "Config" when it has none.
					CModel.DisplayNameAttribute dna = (CModel.DisplayNameAttribute)TypeDescriptor.GetAttributes(currentConfig)[typeof(CModel.DisplayNameAttribute)];
					this.Text = dna != null ? dna.DisplayName : "Config";

					foreach (PropertyDescriptor pd in TypeDescriptor.GetProperties(this.currentConfig, new Attribute[] { BrowsableAttribute.Yes }))
					{
						if (typeof(IConfiguration).IsAssignableFrom(pd.PropertyType))
						{
							object[] pdCustom = pd.PropertyType.GetCustomAttributes(typeof(ConfigEntryAttribute), true);

							if (pdCustom != null && pdCustom.Length > 0)
							{
								ConfigEntryAttribute entry = (ConfigEntryAttribute)pdCustom[0];

								pdCustom = pd.PropertyType.GetCustomAttributes(typeof(BrowsableAttribute), true);
								// The property type must carry exactly one BrowsableAttribute and
								// it must be true; a type with none is skipped.
								if (pdCustom != null && pdCustom.Length == 1 && ((BrowsableAttribute)pdCustom[0]).Browsable)
								{	
									// Groups are keyed by the raw group name, and the first entry
									// for a name creates its root node.
									GroupNode grp = (GroupNode)groups[entry.Group];
									if (grp == null)
									{
										grp = new GroupNode(entry.Group, this);
										groups.Add(entry.Group, grp);

										tree.Nodes.Add(grp);
									}

									new ConfigNode(grp, pd, entry);
								}
							}
						}
					}
				}
				catch
				{ }
			}
			finally
			{
				// If the scan throws, the nodes added so far are still sorted and shown. Groups
				// sort by Tag, which holds the unstripped name, so "_1Disk" comes before "_2Net"
				// even though they display as "Disk" and "Net".
				tree.Nodes.Sort(GroupNodeComparer.Singleton);
				tree.ExpandAll();
				tree.EndUpdate(true);
			}
		}

		private class ConfigNode : Syncfusion.Windows.Forms.Tools.TreeNodeAdv
		{
			private GroupNode groupNode;
			private PropertyDescriptor pd;
			private ConfigEntryAttribute entry;
			private Control page;

			/// <summary>
			/// Only pages that implement IConfigEditor take part; other pages are shown but never
			/// read from or written to the config.
			/// </summary>
			public void Activate(IConfiguration config)
			{
				if (this.Page is IConfigEditor)
				{
					((IConfigEditor)this.Page).Activate(pd.GetValue(config));
				}
			}

			public void Deactivate(IConfiguration config)
			{
				if (this.Page is IConfigEditor)
				{
					// The value the editor returns replaces the property on the given config,
					// which here is always the clone.
					pd.SetValue(config, ((IConfigEditor)this.Page).Deactivate());
				}
			}


			public Control Page
			{
				get
				{
					if (page == null)
					{
						try
						{
							// The page type is resolved from its name on first access. If that
							// fails, page stays null, the panel stays empty, and creation is tried
							// again on the next access.
							page = (Control)Activator.CreateInstance(Type.GetType(entry.PageClass));
							if (page is IAppReference)
							{
								((IAppReference)page).AppReference = this.groupNode.ConfigForm.AppReference;
							}
						}
						catch
						{
						}
					}

					return page;
				}
			}


			public bool ShowArrow
			{
				set
				{
					// Index 2 marks the shown leaf and 3 an idle one. Setting true also makes this
					// leaf its group's remembered selection.
					this.LeftImageIndices = new int[] { value ? 2 : 3} ;

					if (value)
						this.groupNode.LastSelected = this;
				}
			}
			

			public string GetTitle()
			{
				string group = entry.Group;
				// A name longer than two characters that starts with '_' loses its first two
				// characters, so "_1Network" becomes "Network", while "_1" is left unchanged.
				if (group.Length > 2 && group[0] == '_')
					group = group.Substring(2);

				return String.Format("{0} / {1}", group, entry.Label);
			}


			public ConfigNode(GroupNode groupNode, PropertyDescriptor pd, ConfigEntryAttribute entry)
				: base(entry.Label)
			{
				this.groupNode = groupNode;
				this.pd = pd;
				this.entry = entry;

				this.LeftImageIndices = new int[] { 3 } ;
				this.ClosedImgIndex = -1;
				this.OpenImgIndex = -1;
				this.NoChildrenImgIndex = -1;

				// The node attaches itself to its group, which is why Initialize discards the new
				// instance.
				this.groupNode.Nodes.Add(this);
			}
		}

		private class GroupNodeComparer : IComparer
		{
			private GroupNodeComparer()
			{
			}

			public int Compare(object x, object y)
			{
				Syncfusion.Windows.Forms.Tools.TreeNodeAdv nx = x as Syncfusion.Windows.Forms.Tools.TreeNodeAdv;
				Syncfusion.Windows.Forms.Tools.TreeNodeAdv ny = y as Syncfusion.Windows.Forms.Tools.TreeNodeAdv;
				if (nx == null || ny == null)
					throw new ArgumentException();

				return String.Compare((string)nx.Tag, (string)ny.Tag);
			}


			public static IComparer Singleton = new GroupNodeComparer();
		}

		private class GroupNode : Syncfusion.Windows.Forms.Tools.TreeNodeAdv
		{
			private ConfigForm configForm;
			public ConfigForm ConfigForm
			{
				get { return configForm; }
			}


			private ConfigNode lastSelected = null;
			public ConfigNode LastSelected
			{
				get
				{
					// Falls back to the group's first child. Initialize adds a leaf immediately
					// after creating each group.
					if (lastSelected == null)
						lastSelected = this.Nodes[0] as ConfigNode;

					return lastSelected;
				}
				set { lastSelected = value; }
			}
	 

			public GroupNode(string group, ConfigForm configForm)
				: base(group)
			{
				this.configForm = configForm;
				this.Tag = group;

				// Only the display text is stripped; Tag keeps the full name for sorting.
				if (group.Length > 2 && group[0] == '_')
					this.Text = group.Substring(2);

				this.ClosedImgIndex = 0;
				this.OpenImgIndex = 1;
				this.NoChildrenImgIndex = -1;
			}
		}

		/// <summary>
		/// Selecting a group opens its remembered leaf, so the editor panel is never left on a bare
		/// group.
		/// </summary>
		private void tree_AfterSelect(object sender, System.EventArgs e)
		{
			this.CurrentNode = GetConfigNodeFromNode(tree.SelectedNode);
		}

		private ConfigNode GetConfigNodeFromNode(Syncfusion.Windows.Forms.Tools.TreeNodeAdv node)
		{
			ConfigNode ret = null;
			if (node is GroupNode)
			{
				ret = ((GroupNode)node).LastSelected;
			}
			else if (node is ConfigNode)
			{
				ret = (ConfigNode)node;
			}

			return ret;
		}

		private void btOk_Click(object sender, System.EventArgs e)
		{
			// Clearing the selection deactivates the shown page, so its last edit reaches
			// currentConfig before the OK result closes the form and EditConfig hands the clone
			// back.
			CurrentNode = null;
		}

		private void btCancel_Click(object sender, System.EventArgs e)
		{
			// The clone still receives the page's value here, but EditConfig discards it because
			// the result is Cancel.
			CurrentNode = null;
		}


		#region Dispose etc
		/// <summary>
		/// Clean up any resources being used.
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

		private System.Windows.Forms.Panel panButtons;
		private System.Windows.Forms.Button btCancel;
		private System.Windows.Forms.Button btOk;
		/// <summary>
		/// Supplies the tree icons: indices 0 and 1 for closed and open groups, and 2 and 3 for the
		/// leaf markers.
		/// </summary>
		private System.Windows.Forms.ImageList images;
		private System.ComponentModel.IContainer components;
		private Syncfusion.Windows.Forms.Tools.TreeViewAdv tree;
		private System.Windows.Forms.Panel panEdit;
		private System.Windows.Forms.GroupBox gbEdit;

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			Syncfusion.Windows.Forms.Tools.TreeNodeAdvStyleInfo treeNodeAdvStyleInfo1 = new Syncfusion.Windows.Forms.Tools.TreeNodeAdvStyleInfo();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ConfigForm));
			this.tree = new Syncfusion.Windows.Forms.Tools.TreeViewAdv();
			this.images = new System.Windows.Forms.ImageList(this.components);
			this.panButtons = new System.Windows.Forms.Panel();
			this.btOk = new System.Windows.Forms.Button();
			this.btCancel = new System.Windows.Forms.Button();
			this.gbEdit = new System.Windows.Forms.GroupBox();
			this.panEdit = new System.Windows.Forms.Panel();
			((System.ComponentModel.ISupportInitialize)(this.tree)).BeginInit();
			this.panButtons.SuspendLayout();
			this.gbEdit.SuspendLayout();
			this.SuspendLayout();
			// 
			// tree
			// 
			treeNodeAdvStyleInfo1.ShowPlusMinus = true;
			treeNodeAdvStyleInfo1.ThemesEnabled = true;
			this.tree.BaseStylePairs.AddRange(new Syncfusion.Windows.Forms.Tools.StyleNamePair[] {
																									  new Syncfusion.Windows.Forms.Tools.StyleNamePair("Standard", treeNodeAdvStyleInfo1)});
			this.tree.BorderColor = System.Drawing.Color.Black;
			this.tree.HelpTextControl.BackgroundColor = new Syncfusion.Drawing.BrushInfo();
			this.tree.HelpTextControl.Border3DStyle = System.Windows.Forms.Border3DStyle.Sunken;
			this.tree.HelpTextControl.BorderSingle = System.Windows.Forms.ButtonBorderStyle.Solid;
			this.tree.HelpTextControl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.tree.HelpTextControl.IgnoreKeys = true;
			this.tree.HelpTextControl.Location = new System.Drawing.Point(732, 0);
			this.tree.HelpTextControl.Name = "helpText";
			this.tree.HelpTextControl.RestrictWidth = 0;
			this.tree.HelpTextControl.Size = new System.Drawing.Size(50, 17);
			this.tree.HelpTextControl.TabIndex = 0;
			this.tree.HelpTextControl.Text = "help text";
			this.tree.HelpTextControl.Visible = false;
			this.tree.HorizontalThumbTrack = true;
			this.tree.ItemHeight = 16;
			this.tree.LeftImageList = this.images;
			this.tree.LineStyle = System.Drawing.Drawing2D.DashStyle.Solid;
			this.tree.Location = new System.Drawing.Point(8, 13);
			this.tree.Name = "tree";
			this.tree.ShowLines = false;
			this.tree.ShowRootLines = false;
			this.tree.Size = new System.Drawing.Size(160, 295);
			this.tree.SmartSizeBox = false;
			this.tree.StateImageList = this.images;
			this.tree.TabIndex = 0;
			this.tree.Text = "treeViewAdv1";
			this.tree.ThemesEnabled = true;
			this.tree.ToolTipControl.BackColor = System.Drawing.SystemColors.Info;
			this.tree.ToolTipControl.BackgroundColor = new Syncfusion.Drawing.BrushInfo();
			this.tree.ToolTipControl.Border3DStyle = System.Windows.Forms.Border3DStyle.Sunken;
			this.tree.ToolTipControl.BorderSingle = System.Windows.Forms.ButtonBorderStyle.Solid;
			this.tree.ToolTipControl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.tree.ToolTipControl.IgnoreKeys = true;
			this.tree.ToolTipControl.Location = new System.Drawing.Point(642, 0);
			this.tree.ToolTipControl.Name = "toolTip";
			this.tree.ToolTipControl.RestrictWidth = 0;
			this.tree.ToolTipControl.Size = new System.Drawing.Size(41, 17);
			this.tree.ToolTipControl.TabIndex = 1;
			this.tree.ToolTipControl.Text = "toolTip";
			this.tree.ToolTipControl.Visible = false;
			this.tree.VerticalThumbTrack = true;
			this.tree.VScrollPos = 1;
			this.tree.AfterSelect += new System.EventHandler(this.tree_AfterSelect);
			// 
			// images
			// 
			this.images.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
			this.images.ImageSize = new System.Drawing.Size(16, 16);
			this.images.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("images.ImageStream")));
			this.images.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// panButtons
			// 
			this.panButtons.Controls.Add(this.btOk);
			this.panButtons.Controls.Add(this.btCancel);
			this.panButtons.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panButtons.Location = new System.Drawing.Point(0, 308);
			this.panButtons.Name = "panButtons";
			this.panButtons.Size = new System.Drawing.Size(474, 40);
			this.panButtons.TabIndex = 2;
			// 
			// btOk
			// 
			this.btOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btOk.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btOk.Location = new System.Drawing.Point(304, 8);
			this.btOk.Name = "btOk";
			this.btOk.TabIndex = 1;
			this.btOk.Text = "Ok";
			this.btOk.Click += new System.EventHandler(this.btOk_Click);
			// 
			// btCancel
			// 
			this.btCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btCancel.Location = new System.Drawing.Point(384, 8);
			this.btCancel.Name = "btCancel";
			this.btCancel.TabIndex = 0;
			this.btCancel.Text = "Cancel";
			this.btCancel.Click += new System.EventHandler(this.btCancel_Click);
			// 
			// gbEdit
			// 
			this.gbEdit.Controls.Add(this.panEdit);
			this.gbEdit.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.gbEdit.Location = new System.Drawing.Point(176, 8);
			this.gbEdit.Name = "gbEdit";
			this.gbEdit.Size = new System.Drawing.Size(304, 300);
			this.gbEdit.TabIndex = 3;
			this.gbEdit.TabStop = false;
			this.gbEdit.Text = "groupBox1";
			// 
			// panEdit
			// 
			this.panEdit.AutoScroll = true;
			this.panEdit.Location = new System.Drawing.Point(16, 24);
			this.panEdit.Name = "panEdit";
			this.panEdit.Size = new System.Drawing.Size(272, 268);
			this.panEdit.TabIndex = 0;
			// 
			// ConfigForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(474, 348);
			this.ControlBox = false;
			this.Controls.Add(this.gbEdit);
			this.Controls.Add(this.tree);
			this.Controls.Add(this.panButtons);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.MinimumSize = new System.Drawing.Size(176, 128);
			this.Name = "ConfigForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Config";
			((System.ComponentModel.ISupportInitialize)(this.tree)).EndInit();
			this.panButtons.ResumeLayout(false);
			this.gbEdit.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
		#endregion
	}
}
