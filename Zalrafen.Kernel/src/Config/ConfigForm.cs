/*
 * Shows a modal dialog that edits a clone of an IConfiguration, one page per child configuration
 * property. Initialize reflects over the clone's properties and builds a grouped, ordered list of
 * ConfigNode items. Selecting an item sets CurrentNode, which deactivates the previous page,
 * writing its editor's value back into the clone through the property descriptor, then activates
 * the new one. EditConfig reuses one static form instance under a lock and hands back the edited
 * clone only when the dialog ends with OK. Service requests go to the provider passed to
 * EditConfig, which is cleared once the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

using System.ComponentModel;
using Zalrafen.Kernel;

namespace Zalrafen.Config
{


	public class ConfigForm : System.Windows.Forms.Form, IAppReference, IServiceProvider, IHelpProvider
	{
		/// <summary>
		/// Created lazily by EditConfig and reused by every later call; Initialize rebuilds its
		/// list and clone each time.
		/// </summary>
		static ConfigForm CONFIGFORM = null;

		ConfigNode currentNode;
		/// <summary>
		/// Clone made by Initialize; pages edit this copy, so the caller's object stays untouched.
		/// </summary>
		IConfiguration currentConfig;

		private Panel panButtons;
		private Button btCancel;
		private Button btOk;
		private Panel panEdit;
		private GroupBox gbEdit;
		private IContainer components;
		private Button btReset;
		private Button btResetAll;
		private Label lPageDescription;
		private ListView listView1;
		private ColumnHeader col;
		private ColumnHeader colMain;
		private ImageList images;
		private Label label1;
		private Zalrafen.Designer.DynamicHelpText DH;
		
		public IConfiguration Config
		{
			get { return currentConfig; }
		}




		ConfigNode CurrentNode
		{
			get { return currentNode; }
			// Assigning the current value does nothing, so re-selecting the same item does not
			// re-activate its page. The old page is deactivated before the field changes, so its
			// edits are stored before the panel is cleared.
			set
			{
				if (currentNode == value) return;

				if (currentNode != null)
					currentNode.Deactivate(currentConfig);
				
				currentNode = value;
				
				panEdit.SuspendLayout();
				try
				{
					panEdit.Controls.Clear();
					lPageDescription.Text = "";

					if (currentNode != null)
					{
						// Doubling "&" makes the GroupBox show a literal ampersand instead of
						// treating it as a mnemonic prefix.
						gbEdit.Text = currentNode.GetTitle().Replace("&", "&&");
						Control p = currentNode.Page;
						if(p != null)
						{
							panEdit.Controls.Add(p);
							object[] attribs = p.GetType().GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);
							if (attribs.Length > 0)
								lPageDescription.Text = ((System.ComponentModel.DescriptionAttribute)attribs[0]).Description;
							// A DescriptionAttribute on the configuration object's type overrides
							// one found on the page class.
							object configuration = currentNode.GetConfiguration(currentConfig);
							if (configuration != null)
							{
								attribs = configuration.GetType().GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);
								if (attribs.Length > 0)
									lPageDescription.Text = ((System.ComponentModel.DescriptionAttribute)attribs[0]).Description;
							}
						}
						currentNode.Activate(currentConfig);

						btReset.Enabled = true;
					}
					else
					{
						gbEdit.Text = "";

						btReset.Enabled = false;
						// With no node, label1 fills the panel and shows the text set by
						// listView1_SelectedIndexChanged, such as a disabled page's tooltip.
						panEdit.Controls.Add(label1);
						label1.Dock = DockStyle.Fill;
						label1.TextAlign = ContentAlignment.TopCenter;
						label1.AutoSize = false;
					}

				}
				finally
				{
					panEdit.ResumeLayout();
				}
			}
		}

		public IConfiguration CurrentConfig
		{
			get { return currentConfig; }
		}

		#region Ctor etc.

		ConfigForm()
		{
			InitializeComponent();
		}

		object IServiceProvider.GetService(Type serviceType)
		{
			if (serviceProvider != null)
			{
				object o = serviceProvider.GetService(serviceType);
				if (o != null)
				{
					return o;
				}
			}

			return null;
		}
		/// <summary>
		/// Routes Component.GetService through the explicit implementation, so controls asking the
		/// form for services reach the same provider.
		/// </summary>
		protected override object GetService(Type service)
		{
			return ((IServiceProvider)this).GetService(service);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#endregion

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this.components = new Container();
			ComponentResourceManager resources = new Zalrafen.License.Names.NamesComponentResourceManager(typeof(ConfigForm));
			this.panButtons = new Panel();
			this.btResetAll = new Button();
			this.btOk = new Button();
			this.btCancel = new Button();
			this.gbEdit = new GroupBox();
			this.lPageDescription = new Label();
			this.btReset = new Button();
			this.panEdit = new Panel();
			this.label1 = new Label();
			this.listView1 = new ListView();
			this.col = new ColumnHeader();
			this.colMain = new ColumnHeader();
			this.images = new ImageList(this.components);
			this.DH = new Zalrafen.Designer.DynamicHelpText();
			this.panButtons.SuspendLayout();
			this.gbEdit.SuspendLayout();
			this.panEdit.SuspendLayout();
			this.SuspendLayout();
			// 
			// panButtons
			// 
			this.panButtons.Controls.Add(this.btResetAll);
			this.panButtons.Controls.Add(this.btOk);
			this.panButtons.Controls.Add(this.btCancel);
			resources.ApplyResources(this.panButtons, "panButtons");
			this.panButtons.Name = "panButtons";
			// 
			// btResetAll
			// 
			this.DH.SetHelpText(this.btResetAll, "Reset all configurations to default values.");
			resources.ApplyResources(this.btResetAll, "btResetAll");
			this.btResetAll.Name = "btResetAll";
			this.btResetAll.UseVisualStyleBackColor = true;
			this.btResetAll.Click += new EventHandler(this.btResetAll_Click);
			// 
			// btOk
			// 
			resources.ApplyResources(this.btOk, "btOk");
			this.btOk.DialogResult = DialogResult.OK;
			this.btOk.Name = "btOk";
			this.btOk.UseVisualStyleBackColor = true;
			this.btOk.Click += new EventHandler(this.btOk_Click);
			// 
			// btCancel
			// 
			resources.ApplyResources(this.btCancel, "btCancel");
			this.btCancel.DialogResult = DialogResult.Cancel;
			this.btCancel.Name = "btCancel";
			this.btCancel.UseVisualStyleBackColor = true;
			this.btCancel.Click += new EventHandler(this.btCancel_Click);
			// 
			// gbEdit
			// 
			this.gbEdit.Controls.Add(this.lPageDescription);
			this.gbEdit.Controls.Add(this.btReset);
			this.gbEdit.Controls.Add(this.panEdit);
			this.gbEdit.FlatStyle = FlatStyle.System;
			resources.ApplyResources(this.gbEdit, "gbEdit");
			this.gbEdit.Name = "gbEdit";
			this.gbEdit.TabStop = false;
			// 
			// lPageDescription
			// 
			this.lPageDescription.ForeColor = Color.Black;
			resources.ApplyResources(this.lPageDescription, "lPageDescription");
			this.lPageDescription.Name = "lPageDescription";
			// 
			// btReset
			// 
			this.DH.SetHelpText(this.btReset, "Reset the current configuration page to default values.");
			resources.ApplyResources(this.btReset, "btReset");
			this.btReset.Name = "btReset";
			this.btReset.UseVisualStyleBackColor = true;
			this.btReset.Click += new EventHandler(this.btReset_Click);
			// 
			// panEdit
			// 
			resources.ApplyResources(this.panEdit, "panEdit");
			this.panEdit.Controls.Add(this.label1);
			this.panEdit.Name = "panEdit";
			// 
			// label1
			// 
			resources.ApplyResources(this.label1, "label1");
			this.label1.Name = "label1";
			// 
			// listView1
			// 
			this.listView1.Activation = ItemActivation.OneClick;
			this.listView1.Columns.AddRange(new ColumnHeader[] { this.col, this.colMain });
			this.listView1.FullRowSelect = true;
			this.listView1.HeaderStyle = ColumnHeaderStyle.None;
			this.listView1.HideSelection = false;
			this.listView1.LargeImageList = this.images;
			resources.ApplyResources(this.listView1, "listView1");
			this.listView1.MultiSelect = false;
			this.listView1.Name = "listView1";
			this.listView1.ShowItemToolTips = true;
			this.listView1.SmallImageList = this.images;
			this.listView1.UseCompatibleStateImageBehavior = false;
			this.listView1.View = View.SmallIcon;
			this.listView1.SelectedIndexChanged += new EventHandler(this.listView1_SelectedIndexChanged);
			// 
			// col
			// 
			resources.ApplyResources(this.col, "col");
			// 
			// colMain
			// 
			resources.ApplyResources(this.colMain, "colMain");
			// 
			// images
			// 
			this.images.ColorDepth = ColorDepth.Depth8Bit;
			resources.ApplyResources(this.images, "images");
			this.images.TransparentColor = Color.Transparent;
			// 
			// ConfigForm
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = AutoScaleMode.Dpi;
			this.ControlBox = false;
			this.Controls.Add(this.listView1);
			this.Controls.Add(this.gbEdit);
			this.Controls.Add(this.panButtons);
			this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ConfigForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.Load += new EventHandler(this.ConfigForm_Load);
			this.panButtons.ResumeLayout(false);
			this.gbEdit.ResumeLayout(false);
			this.panEdit.ResumeLayout(false);
			this.panEdit.PerformLayout();
			this.ResumeLayout(false);
		}

		#endregion



		#region Static


		public static DialogResult EditConfig(IWin32Window owner, IConfiguration config, out IConfiguration modified, object appReference)
		{
			return EditConfig(owner, config, out modified, appReference, null);
		}

		object appReference;
		IServiceProvider serviceProvider;
		public object AppReference { get { return appReference; } set { appReference = value; } }
		
		public static DialogResult EditConfig(IWin32Window owner, IConfiguration config, out IConfiguration modified, object appReference, IServiceProvider serviceProvider)
		{
			// ShowDialog runs inside the lock, so a second caller waits until the first dialog
			// closes before reusing the shared instance.
			lock (typeof(ConfigForm))
			{
				if (CONFIGFORM == null)
					CONFIGFORM = new ConfigForm();

				CONFIGFORM.serviceProvider = serviceProvider;
				try
				{

					CONFIGFORM.AppReference = appReference;
					CONFIGFORM.Initialize(config);
					modified = null;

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

					// OK and Cancel carry DialogResult values, so they close the dialog after
					// their Click handlers clear CurrentNode, which writes the open page's values
					// into currentConfig before it is returned.
					DialogResult result = CONFIGFORM.ShowDialog(owner);
					if (result == DialogResult.OK)
						modified = CONFIGFORM.currentConfig;
					return result;
				}
				finally
				{
					CONFIGFORM.serviceProvider = null;
				}
			}
		}



		#endregion




		private void Initialize(IConfiguration config)
		{
			if (config == null)
				throw new ArgumentNullException("config");

			// Clearing the node first flushes any leftover page into the old clone before it is
			// replaced.
			CurrentNode = null;
			currentConfig = config.Clone();

			Dictionary<string, ListViewGroup> groups = new Dictionary<string, ListViewGroup>();

			List<ListViewGroup> gl = new List<ListViewGroup>();
			List<int> gl2 = new List<int>();

			listView1.BeginUpdate();
			try
			{
				listView1.Items.Clear();
				listView1.Groups.Clear();

				try
				{

					// The window title comes from DisplayNameAttribute, falling back to "Config".
					Zalrafen.Kernel.CModel.DisplayNameAttribute dn = (Zalrafen.Kernel.CModel.DisplayNameAttribute)TypeDescriptor.GetAttributes(currentConfig)[typeof(Zalrafen.Kernel.CModel.DisplayNameAttribute)];
					string name = dn != null ? dn.DisplayName : "Config";
					this.Text = string.Format("{0}", name);

					// A property becomes a page only if it is browsable, its type implements
					// IConfiguration and carries ConfigEntryAttribute, and neither the parent nor
					// the child (through IConfiguration2.ShowPage) hides it.
					PropertyDescriptorCollection props = TypeDescriptor.GetProperties(currentConfig, new Attribute[] { BrowsableAttribute.Yes });
					foreach (PropertyDescriptor property in props)
					{
						if (!typeof(IConfiguration).IsAssignableFrom(property.PropertyType))
							continue;

						object[] entries = property.PropertyType.GetCustomAttributes(typeof(ConfigEntryAttribute), true);
						if ((entries == null) || (entries.Length <= 0))
							continue;

						if((currentConfig is IConfiguration2) && !((IConfiguration2)currentConfig).ShowPage(property.Name))
							continue;

						IConfiguration2 child = property.GetValue(currentConfig) as IConfiguration2;
						if(child != null && !child.ShowPage(property.Name))
							continue;


						ConfigEntryAttribute entry = (ConfigEntryAttribute)entries[0];

						ListViewGroup lvgroup;
						// A group is created on first use, and the GroupOrder of the first
						// property seen in it orders the whole group.
						if (!groups.TryGetValue(entry.Group, out lvgroup))
						{
							lvgroup = new ListViewGroup(entry.Group, HorizontalAlignment.Left);
							groups.Add(entry.Group, lvgroup);
							
							gl.Add(lvgroup);
							gl2.Add(entry.GroupOrder);
						}

						ConfigNode n = new ConfigNode(this, lvgroup, property, entry, null);
						n.Tag = entry.SubOrder;

						listView1.Items.Add(n);
					}

					ListViewGroup[] arr = gl.ToArray();
					int[] nr = gl2.ToArray();
					// Sorts the groups by their GroupOrder keys: orders [2,0,1] place the groups
					// as 0,1,2.
					Array.Sort(nr, arr);

					listView1.Groups.AddRange(arr);
				}
				catch
				{
				}

			}
			finally
			{
				// Runs in finally so the list is sorted, redrawn and its first item selected even
				// if the loop stopped early; that selection fires SelectedIndexChanged and opens
				// the page.
				listView1.Sort();
				listView1.EndUpdate();
					
				if (listView1.Groups.Count > 0 && listView1.Groups[0].Items.Count > 0)
					listView1.Groups[0].Items[0].Selected = true;
			}
		}

		/// <summary>
		/// Orders ConfigNode items by their integer Tag (the entry's SubOrder) and throws for any
		/// other item type.
		/// </summary>
		class ListViewComparer : System.Collections.IComparer
		{
			private ListViewComparer() { }
			public static System.Collections.IComparer Singleton = new ListViewComparer();

			public int Compare(object x, object y)
			{
				ConfigNode a = x as ConfigNode;
				ConfigNode b = y as ConfigNode;

				if (a == null || b == null)
					throw new ArgumentException();

				return System.Collections.Comparer.Default.Compare((int)a.Tag, (int)b.Tag);
			}
		}

		/// <summary>
		/// A list item for one configuration page, holding the descriptor that reads and writes the
		/// child configuration and the lazily created editor control.
		/// </summary>
		class ConfigNode : ListViewItem
		{
			private ConfigForm configForm;
			private PropertyDescriptor pd;
			private ConfigEntryAttribute entry;
			private bool enabled;

			public string PropertyName
			{
				get { return pd.Name; }
			}

			public bool Enabled { get { return enabled; } }

			public object GetConfiguration(IConfiguration config)
			{
				return pd.GetValue(config);
			}

			public void Activate(IConfiguration config)
			{
				// IConfigEditor2 is checked first because it also receives the parent
				// configuration.
				if (Page is IConfigEditor2)
					((IConfigEditor2)Page).Activate(this.GetConfiguration(config), config);
				else if (Page is IConfigEditor)
					((IConfigEditor)Page).Activate(this.GetConfiguration(config));
			}

			public void Reset()
			{
				if (Page is IConfigEditor)
					((IConfigEditor)Page).Reset();
			}

			public void Deactivate(IConfiguration config)
			{
				if (Page is IConfigEditor)
				{
					// Edits reach currentConfig only through this write-back; a page that does not
					// implement IConfigEditor stores nothing.
					pd.SetValue(config, ((IConfigEditor)Page).Deactivate());
				}
			}

			Control page;
			public Control Page
			{
				get
				{
					// The page type is resolved from PageClass and built with its parameterless
					// constructor; any failure is swallowed, leaving page null, so creation is
					// tried again on the next access.
					if (page == null)
					{
						try
						{
							page = (Control)Activator.CreateInstance(Type.GetType(entry.PageClass));
							if (page is IAppReference)
							{
								((IAppReference)page).AppReference = configForm.AppReference;
							}
						}
						catch { }
					}
					return page;
				}
			}

			public string GetTitle()
			{
				string group = entry.Group;
				// A group name with a leading underscore loses its first two characters in the
				// title: "_1General" becomes "General / " plus the label.
				if (group.Length > 2 && group[0] == '_')
					group = group.Substring(2);
				return string.Format("{0} / {1}", group, entry.Label);
			}

			public ConfigNode(ConfigForm configForm, ListViewGroup group, PropertyDescriptor pd, ConfigEntryAttribute entry, string disabledText)
				: base(entry.Label)
			{
				// A null disabledText means enabled; otherwise the item is grayed and the text
				// becomes its tooltip, shown in label1 when the item is selected.
				enabled = (disabledText == null);
				if (!enabled)
					ForeColor = System.Drawing.SystemColors.GrayText;

				this.Group = group;
				
				SubItems.Add(entry.Label);
				this.configForm = configForm;

				this.pd = pd;
				this.entry = entry;
				this.Tag = entry.SubOrder;
				
				if (disabledText != null) ToolTipText = disabledText;
			}

			public void ResetPage()
			{
			}
		}






		private void btOk_Click(object sender, EventArgs e)
		{
			CurrentNode = null;
		}
		private void btCancel_Click(object sender, EventArgs e)
		{
			CurrentNode = null;

		}
		/// <summary>
		/// With IConfiguration2, the page is flushed and the configuration asked to reset that
		/// property; if it returns false, the editor resets its own controls after reactivation,
		/// otherwise reactivation loads the reset values.
		/// </summary>
		private void btReset_Click(object sender, EventArgs e)
		{
			if (this.CurrentNode == null) return;
			if(currentConfig == null) return;

			if (currentConfig is IConfiguration2)
			{
				CurrentNode.Deactivate(currentConfig);
				if (!((IConfiguration2)currentConfig).Reset(CurrentNode.PropertyName))
				{
					CurrentNode.Activate(currentConfig);
					CurrentNode.Reset();
				}
				else
				{
					CurrentNode.Activate(currentConfig);
				}
			}
			else
				CurrentNode.Reset();
		}
		/// <summary>
		/// Acts only while a page is shown, since the page must be flushed before and reloaded
		/// after the reset; IConfiguration2.Reset(null) is tried before IConfiguration.Reset.
		/// </summary>
		private void btResetAll_Click(object sender, EventArgs e)
		{
			if (currentConfig == null) return;

			if (this.CurrentNode != null)
			{
				CurrentNode.Deactivate(currentConfig);
				if (currentConfig is IConfiguration2)
				{
					if (!((IConfiguration2)currentConfig).Reset(null))
						currentConfig.Reset();
				}
				else
					currentConfig.Reset();
				CurrentNode.Activate(currentConfig);
			}
		}

		ConfigNode GetConfigNodeFromNode(ListViewItem node)
		{
			ConfigNode target = null;
			if (node is ConfigNode)
			{
				target = (ConfigNode)node;
			}
			return target;
		}

		private void ConfigForm_Load(object sender, EventArgs e)
		{
			// Needs the list's window handle, so it runs on Load.
			Zalrafen.Kernel.Tools.Native.Uxtheme.SetWindowTheme(listView1.Handle, "explorer", null);
		}

		private void listView1_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (listView1.SelectedItems.Count == 0)
			{
				CurrentNode = null;
				label1.Text = "";
				return;
			}

			// The cast relies on Initialize adding only ConfigNode items.
			ConfigNode node = (ConfigNode)listView1.SelectedItems[0];

			if (node.Enabled == false)
			{
				label1.Text = node.ToolTipText;
				CurrentNode = null;
				return;
			}

			label1.Text = "";
			CurrentNode = node;
		}

		#region IHelpProvider Members

		HelpInfo IHelpProvider.GetHelpInfo(Control child, int x, int y)
		{
			// Returns the same help for every child and position, derived from the edited
			// configuration.
			return HelpAttribute.GetHelpInfo(currentConfig);
		}

		#endregion
	}
}
