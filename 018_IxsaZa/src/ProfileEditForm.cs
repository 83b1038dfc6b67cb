/*
 * Edits a private clone of a profile as a tree: each hardware set is a top-level node and each of
 * its entries a child node. Every button, key or menu action changes the HardwareSet and the
 * matching tree node together, so a child's index stays equal to the entry's index in its set.
 * Setting Profile clones the input, fills the name box and rebuilds the tree through UpdateAll,
 * which ends with UpdateButtons. Default profiles are shown read-only: buttons are disabled and
 * the editing handlers return early. Callers read the edited copy back through Profile.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace IxsaZa
{
	/// <summary>
	/// DialogFor Editing Profiles
	/// </summary>
	public class ProfileEditForm : System.Windows.Forms.Form
	{
		#region TreeView Extend
		/// <summary>
		/// Adds nothing to TreeView; its constructor does no work.
		/// </summary>
		private class PfTreeView : TreeView
		{
			public PfTreeView()
			{
			}
		}
		#endregion TreeView Extend

		#region Private Data
		private System.Windows.Forms.Panel bPanel;
		private System.Windows.Forms.Button bCancel;
		private System.Windows.Forms.Button bOk;
		private System.Windows.Forms.Button bAdd;
		private System.Windows.Forms.Button bMoveUp;
		private System.Windows.Forms.Button bMoveDown;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.ContextMenu entryContextMenu;
		private PfTreeView tree;
		private System.Windows.Forms.Panel tPanel;
		private System.Windows.Forms.Button btDelete;
		#endregion Private Data

		#region Profile Property
		// Cloned !!
		private VProfile profile = null;

		public VProfile Profile
		{
			get
			{
				return this.profile;
			}
			// The value is cloned, so edits made in the dialog reach the caller only when it reads
			// Profile back. Any exception from Clone or UpdateAll is caught and discarded, so this
			// setter never throws.
			set
			{
				try
				{
					if ( value == null )
					{
						this.profile = null;
                        this.Text = "No Profile";
						this.tbName.Text = "";
						this.tbName.Enabled = false;
					}
					else
					{
						this.profile = value.Clone();
                        this.Text = this.profile.Name;
						this.tbName.Text = this.profile.Name;
						// The default profile's name cannot be edited.
						this.tbName.Enabled = !this.profile.IsDefault;
					}
					// Runs for null too, which empties the tree and disables every button.
					this.UpdateAll();
				}
				catch ( Exception )
				{
				}
			}
		}
		#endregion Profile Property

		#region Protected Data
		private System.Windows.Forms.GroupBox gbProfile;
		private System.Windows.Forms.Panel pTop;
		private System.Windows.Forms.Label lbName;
		private System.Windows.Forms.TextBox tbName;
		private System.Windows.Forms.Panel pBottom;
		private System.Windows.Forms.Panel pCenter;
		private System.Windows.Forms.Button btProperties;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		#endregion Protected Data

		#region Constructor & Dispose Stuff
		public ProfileEditForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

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
		#endregion Constructor & Dispose Stuff

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.tree = new PfTreeView();
            this.entryContextMenu = new System.Windows.Forms.ContextMenu();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.bPanel = new System.Windows.Forms.Panel();
            this.bOk = new System.Windows.Forms.Button();
            this.bCancel = new System.Windows.Forms.Button();
            this.btDelete = new System.Windows.Forms.Button();
            this.bMoveUp = new System.Windows.Forms.Button();
            this.bAdd = new System.Windows.Forms.Button();
            this.bMoveDown = new System.Windows.Forms.Button();
            this.tPanel = new System.Windows.Forms.Panel();
            this.gbProfile = new System.Windows.Forms.GroupBox();
            this.pCenter = new System.Windows.Forms.Panel();
            this.pBottom = new System.Windows.Forms.Panel();
            this.pTop = new System.Windows.Forms.Panel();
            this.tbName = new System.Windows.Forms.TextBox();
            this.lbName = new System.Windows.Forms.Label();
            this.btProperties = new System.Windows.Forms.Button();
            this.bPanel.SuspendLayout();
            this.tPanel.SuspendLayout();
            this.gbProfile.SuspendLayout();
            this.pCenter.SuspendLayout();
            this.pBottom.SuspendLayout();
            this.pTop.SuspendLayout();
            this.SuspendLayout();
            // 
            // tree
            // 
            this.tree.ContextMenu = this.entryContextMenu;
            this.tree.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tree.FullRowSelect = true;
            this.tree.HideSelection = false;
            this.tree.HotTracking = true;
            this.tree.ImageIndex = -1;
            this.tree.Location = new System.Drawing.Point(5, 5);
            this.tree.Name = "tree";
            this.tree.SelectedImageIndex = -1;
            this.tree.Size = new System.Drawing.Size(380, 233);
            this.tree.TabIndex = 0;
            this.tree.MouseDown += new System.Windows.Forms.MouseEventHandler(this.tree_MouseDown);
            this.tree.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.tree_AfterSelect);
            this.tree.DoubleClick += new System.EventHandler(this.tree_DoubleClick);
            // 
            // entryContextMenu
            // 
            this.entryContextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                                             this.menuItem1});
            this.entryContextMenu.Popup += new System.EventHandler(this.entryContextMenu_Popup);
            // 
            // menuItem1
            // 
            this.menuItem1.Index = 0;
            this.menuItem1.Text = "TEST";
            // 
            // bPanel
            // 
            this.bPanel.Controls.Add(this.bOk);
            this.bPanel.Controls.Add(this.bCancel);
            this.bPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.bPanel.Location = new System.Drawing.Point(0, 344);
            this.bPanel.Name = "bPanel";
            this.bPanel.Size = new System.Drawing.Size(416, 40);
            this.bPanel.TabIndex = 1;
            // 
            // bOk
            // 
            this.bOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.bOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.bOk.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.bOk.Location = new System.Drawing.Point(240, 8);
            this.bOk.Name = "bOk";
            this.bOk.TabIndex = 1;
            this.bOk.Text = "Ok";
            this.bOk.Click += new System.EventHandler(this.bOk_Click);
            // 
            // bCancel
            // 
            this.bCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.bCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.bCancel.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.bCancel.Location = new System.Drawing.Point(328, 8);
            this.bCancel.Name = "bCancel";
            this.bCancel.TabIndex = 0;
            this.bCancel.Text = "Cancel";
            // 
            // btDelete
            // 
            this.btDelete.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btDelete.Location = new System.Drawing.Point(80, 8);
            this.btDelete.Name = "btDelete";
            this.btDelete.Size = new System.Drawing.Size(64, 23);
            this.btDelete.TabIndex = 4;
            this.btDelete.Text = "Delete";
            this.btDelete.Click += new System.EventHandler(this.btDelete_Click);
            // 
            // bMoveUp
            // 
            this.bMoveUp.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.bMoveUp.Location = new System.Drawing.Point(232, 8);
            this.bMoveUp.Name = "bMoveUp";
            this.bMoveUp.Size = new System.Drawing.Size(72, 23);
            this.bMoveUp.TabIndex = 3;
            this.bMoveUp.Text = "Move Up";
            this.bMoveUp.Click += new System.EventHandler(this.bMoveUp_Click);
            // 
            // bAdd
            // 
            this.bAdd.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.bAdd.Location = new System.Drawing.Point(8, 8);
            this.bAdd.Name = "bAdd";
            this.bAdd.Size = new System.Drawing.Size(64, 23);
            this.bAdd.TabIndex = 2;
            this.bAdd.Text = "Add";
            this.bAdd.Click += new System.EventHandler(this.bAdd_Click);
            // 
            // bMoveDown
            // 
            this.bMoveDown.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.bMoveDown.Location = new System.Drawing.Point(312, 8);
            this.bMoveDown.Name = "bMoveDown";
            this.bMoveDown.Size = new System.Drawing.Size(72, 23);
            this.bMoveDown.TabIndex = 3;
            this.bMoveDown.Text = "Move Down";
            this.bMoveDown.Click += new System.EventHandler(this.bMoveDown_Click);
            // 
            // tPanel
            // 
            this.tPanel.Controls.Add(this.gbProfile);
            this.tPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tPanel.DockPadding.Left = 10;
            this.tPanel.DockPadding.Right = 10;
            this.tPanel.DockPadding.Top = 10;
            this.tPanel.Location = new System.Drawing.Point(0, 0);
            this.tPanel.Name = "tPanel";
            this.tPanel.Size = new System.Drawing.Size(416, 344);
            this.tPanel.TabIndex = 2;
            // 
            // gbProfile
            // 
            this.gbProfile.Controls.Add(this.pCenter);
            this.gbProfile.Controls.Add(this.pBottom);
            this.gbProfile.Controls.Add(this.pTop);
            this.gbProfile.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gbProfile.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.gbProfile.Location = new System.Drawing.Point(10, 10);
            this.gbProfile.Name = "gbProfile";
            this.gbProfile.Size = new System.Drawing.Size(396, 334);
            this.gbProfile.TabIndex = 1;
            this.gbProfile.TabStop = false;
            this.gbProfile.Text = "Profile";
            // 
            // pCenter
            // 
            this.pCenter.Controls.Add(this.tree);
            this.pCenter.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pCenter.DockPadding.All = 5;
            this.pCenter.Location = new System.Drawing.Point(3, 48);
            this.pCenter.Name = "pCenter";
            this.pCenter.Size = new System.Drawing.Size(390, 243);
            this.pCenter.TabIndex = 3;
            // 
            // pBottom
            // 
            this.pBottom.Controls.Add(this.btDelete);
            this.pBottom.Controls.Add(this.bMoveDown);
            this.pBottom.Controls.Add(this.bAdd);
            this.pBottom.Controls.Add(this.bMoveUp);
            this.pBottom.Controls.Add(this.btProperties);
            this.pBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pBottom.Location = new System.Drawing.Point(3, 291);
            this.pBottom.Name = "pBottom";
            this.pBottom.Size = new System.Drawing.Size(390, 40);
            this.pBottom.TabIndex = 2;
            // 
            // pTop
            // 
            this.pTop.Controls.Add(this.tbName);
            this.pTop.Controls.Add(this.lbName);
            this.pTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.pTop.Location = new System.Drawing.Point(3, 16);
            this.pTop.Name = "pTop";
            this.pTop.Size = new System.Drawing.Size(390, 32);
            this.pTop.TabIndex = 1;
            // 
            // tbName
            // 
            this.tbName.Location = new System.Drawing.Point(72, 8);
            this.tbName.Name = "tbName";
            this.tbName.Size = new System.Drawing.Size(280, 20);
            this.tbName.TabIndex = 1;
            this.tbName.Text = "";
            this.tbName.Leave += new System.EventHandler(this.tbName_Leave);
            // 
            // lbName
            // 
            this.lbName.Location = new System.Drawing.Point(16, 8);
            this.lbName.Name = "lbName";
            this.lbName.Size = new System.Drawing.Size(48, 23);
            this.lbName.TabIndex = 0;
            this.lbName.Text = "Name";
            this.lbName.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // btProperties
            // 
            this.btProperties.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btProperties.Location = new System.Drawing.Point(152, 8);
            this.btProperties.Name = "btProperties";
            this.btProperties.Size = new System.Drawing.Size(64, 23);
            this.btProperties.TabIndex = 2;
            this.btProperties.Text = "Properties";
            this.btProperties.Click += new System.EventHandler(this.btProperties_Click);
            // 
            // ProfileEditForm
            // 
            this.AcceptButton = this.bOk;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.bCancel;
            this.ClientSize = new System.Drawing.Size(416, 384);
            this.ControlBox = false;
            this.Controls.Add(this.tPanel);
            this.Controls.Add(this.bPanel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.KeyPreview = true;
            this.MinimumSize = new System.Drawing.Size(392, 392);
            this.Name = "ProfileEditForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "ProfileEditForm";
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.ProfileEditForm_KeyDown);
            this.bPanel.ResumeLayout(false);
            this.tPanel.ResumeLayout(false);
            this.gbProfile.ResumeLayout(false);
            this.pCenter.ResumeLayout(false);
            this.pBottom.ResumeLayout(false);
            this.pTop.ResumeLayout(false);
            this.ResumeLayout(false);

        }
		#endregion
		#region UpdateUI
		/// <summary>
		/// Rebuilds the tree in the profile's set order and each set's entry order, which the
		/// index-based edits below depend on. EndUpdate sits in finally so drawing resumes even if
		/// a node constructor throws. Clearing the nodes also drops the selection.
		/// </summary>
		private void UpdateAll()
		{
			this.tree.BeginUpdate();
			try
			{
				this.tree.Nodes.Clear();

				if ( this.profile != null )
				{
					foreach ( HardwareSet hwSet in this.profile.HardwareSets )
					{
						HWSetNode hwsn = new HWSetNode( this.profile, hwSet );
						this.tree.Nodes.Add( hwsn );

						foreach ( HardwareEntry hwEntry in hwSet )
						{
							HWEntryNode hwen = new HWEntryNode( this.profile, hwSet, hwEntry );
							hwsn.Nodes.Add( hwen );
						}
					}
				}
			}
			finally
			{
				this.tree.EndUpdate();
			}
			this.UpdateButtons();
		}

		private void UpdateButtons()
		{
			if ( this.profile != null )
			{
				// Add works with either a set node or an entry node selected.
				this.bAdd.Enabled = ( this.tree.SelectedNode != null && !this.profile.IsDefault );
				this.btDelete.Enabled = ( this.tree.SelectedNode is HWEntryNode && !this.profile.IsDefault );
				// Move buttons carry the bounds checks that the move handlers lack. With entries
				// at indexes 0, 1 and 2, selecting 2 enables Move Up but not Move Down, and
				// selecting 0 enables only Move Down.
				this.bMoveUp.Enabled = ( this.tree.SelectedNode is HWEntryNode && this.tree.SelectedNode.Index > 0 && !this.profile.IsDefault );
				this.bMoveDown.Enabled = ( this.tree.SelectedNode is HWEntryNode && this.tree.SelectedNode.Parent.LastNode != this.tree.SelectedNode && !this.profile.IsDefault );
				// The cast is reached only after the is-check, because && stops early.
				this.btProperties.Enabled = ( this.tree.SelectedNode is HWEntryNode && ((HWEntryNode)(this.tree.SelectedNode)).CanEdit && !this.profile.IsDefault );
			}
			else
			{
				this.bAdd.Enabled = false;
				this.btDelete.Enabled = false;
				this.btProperties.Enabled = false;
				this.bMoveUp.Enabled = false;
				this.bMoveDown.Enabled = false;
			}
		}
		#endregion Update UI

		#region Tree Events
		/// <summary>
		/// Keeps the button states in step with each selection change.
		/// </summary>
		private void tree_AfterSelect(object sender, TreeViewEventArgs e)
		{
			this.UpdateButtons();
			TreeNode tn = this.tree.SelectedNode;
		}

		/// <summary>
		/// Also reached from the Insert key, with a null event argument. The target set comes from
		/// the node itself or from its parent. The new entry is made with the set's current Count,
		/// which is the index it takes once appended: a set with 2 entries gets
		/// CreateDefaultEntry(2) and a third child node.
		/// </summary>
		private void bAdd_Click(object sender, System.EventArgs e)
		{
			TreeNode node = this.tree.SelectedNode;
			if ( node is IHWNode )
			{
				IHWNode ihwn = (IHWNode)node;
				HardwareSet hwSet = ihwn.HardwareSet;
				HWSetNode hwSetNode = node is HWSetNode ? (HWSetNode)node : (HWSetNode)node.Parent;

				HWEntryNode hwen = new HWEntryNode( this.profile, hwSet, hwSet.CreateDefaultEntry( hwSet.Count ) );
				hwSetNode.Nodes.Add( hwen );
				this.tree.SelectedNode = hwen;

				hwSet.Add( hwen.HardwareEntry );
			}
		}

		/// <summary>
		/// A right-click first selects the node under the cursor, so the context menu and Delete
		/// act on it. Only entry nodes get a context menu; clicking empty space clears both the
		/// selection and the menu.
		/// </summary>
		private void tree_MouseDown(object sender, MouseEventArgs e)
		{
			if ( e.Button == MouseButtons.Right )
			{
				TreeNode tn = this.tree.GetNodeAt( e.X, e.Y );

				if ( tn != null )
				{
					this.tree.SelectedNode = tn;

					if ( tn is HWSetNode )
					{
						this.tree.ContextMenu = null;
					}
					else if ( tn is HWEntryNode )
					{
						this.tree.ContextMenu = this.entryContextMenu;
					}
					else
					{
						this.tree.ContextMenu = null;
					}
				}
				else
				{
					this.tree.SelectedNode = null;
					this.tree.ContextMenu = null;
				}
			}
		}
		#endregion Tree Events

		#region Context Menu Stuff
		/// <summary>
		/// The menu is rebuilt on every popup from the selected entry's set. CreateMenu adds its
		/// items through CreateSubItem, and then a separator and a Delete item bound to
		/// btDelete_Click are appended. If no entry node is selected, the menu is left as it was.
		/// </summary>
		private void entryContextMenu_Popup(object sender, System.EventArgs e)
		{
			HWEntryNode hwen = this.tree.SelectedNode as HWEntryNode;
			if ( hwen != null )
			{
				this.entryContextMenu.MenuItems.Clear();
				hwen.HardwareSet.CreateMenu( this.entryContextMenu.MenuItems, new CreateSubMenuHandler( CreateSubItem ) );
				this.entryContextMenu.MenuItems.Add( "-" );
				MenuItem mi = this.entryContextMenu.MenuItems.Add( "Delete", new EventHandler( btDelete_Click ) );
				if ( this.profile.IsDefault )
					mi.Enabled = false;
			}
		}

		/// <summary>
		/// Removes the tree node and then the entry from its set. This method does not check
		/// IsDefault itself; the disabled button, the key handler and the disabled menu item guard
		/// it.
		/// </summary>
		private void btDelete_Click(object sender, System.EventArgs e)
		{
			HWEntryNode hwen = this.tree.SelectedNode as HWEntryNode;
			if ( hwen != null )
			{
				hwen.Remove();
				hwen.HardwareSet.Remove( hwen.HardwareEntry );
			}
		}

		/// <summary>
		/// Callback handed to CreateMenu. It adds an item to the given collection and returns that
		/// item's own MenuItems, so the caller can nest children under it. It returns null when
		/// parent is not a collection or text is null. Items that carry data are disabled for a
		/// default profile.
		/// </summary>
		private object CreateSubItem(object parent, string text, object data)
		{
			Menu.MenuItemCollection mic = parent as Menu.MenuItemCollection;
			if ( mic != null && text != null )
			{
				MyMenuItem mmi = new MyMenuItem( text, data );
				mic.Add( mmi );
				mmi.Click += new EventHandler(mmi_Click);
				if ( data != null && this.profile.IsDefault )
					mmi.Enabled = false;
				return mmi.MenuItems;
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Replaces the selected entry with a new instance of the chosen type, built from the
		/// item's Args, at the same index in both the set and the tree. For an entry at index 1,
		/// the set does RemoveAt(1) and Insert(1, hwe), then child node 1 is swapped and the new
		/// node is selected. Items whose Data is not HardwareSetCtrData do nothing.
		/// </summary>
		private void mmi_Click(object sender, EventArgs e)
		{
			// No edit when default selected
			if ( this.profile.IsDefault )
				return;

			MyMenuItem mmi = sender as MyMenuItem;
			HWEntryNode hwen = this.tree.SelectedNode as HWEntryNode;

			if ( mmi != null && hwen != null )
			{
				HardwareSetCtrData hscd = mmi.Data as HardwareSetCtrData;
				if ( hscd != null )
				{
					HardwareSet hwSet = hwen.HardwareSet;
					if ( hwSet != null )
					{
						int index = hwSet.IndexOf( hwen.HardwareEntry );
						if ( index >= 0 )
						{
							// If the created object is not a HardwareEntry, nothing changes.
							HardwareEntry hwe = Activator.CreateInstance( hscd.Type, hscd.Args ) as HardwareEntry;
							if ( hwe != null )
							{
								hwSet.RemoveAt( index );
								hwSet.Insert( index, hwe );

								// The set index is reused for the tree node, relying on both lists
								// keeping the same order.
								HWSetNode hwSetNode = (HWSetNode)hwen.Parent;
								hwSetNode.Nodes.RemoveAt( index );

								HWEntryNode newHwen = new HWEntryNode( this.profile, hwSet, hwe );

								hwSetNode.Nodes.Insert( index, newHwen );
								this.tree.SelectedNode = newHwen;
							}
						}
					}
				}
			}
		}
		#endregion Context Menu Stuff

		#region Edit
		/// <summary>
		/// Reuses the double-click path; its arguments are not read there.
		/// </summary>
		private void btProperties_Click(object sender, EventArgs ee)
		{
			this.tree_DoubleClick( this, null );
		}

		/// <summary>
		/// Chooses the editor by entry type: local video-in hardware opens the media type dialog,
		/// and tracking entries edit themselves. Other entry types are ignored.
		/// </summary>
		private void tree_DoubleClick(object sender, EventArgs ee)
		{
			// No Edit when default selected
			if ( this.profile == null || this.profile.IsDefault )
				return;

			HWEntryNode thwen = this.tree.SelectedNode as HWEntryNode;
			if ( thwen != null )
			{
				if ( thwen.HardwareEntry is VideoIn_EntryLocalHardware )
					this.EditVideoInConfig( (HWSetNode)this.tree.SelectedNode.Parent, ((HWSetNode)this.tree.SelectedNode.Parent).HardwareSet as VideoIn_Set, thwen.HardwareEntry as VideoIn_EntryLocalHardware );
				else if ( thwen.HardwareEntry is Tracking_Entry )
				{
					((Tracking_Entry)thwen.HardwareEntry).EditConfig( this );
					thwen.UpdateText();
				}
			}
		}

		/// <summary>
		/// Created on the first video edit and reused for later ones.
		/// </summary>
		private MediaTypeForm mediaTypeForm = null;
		/// <summary>
		/// Runs only for DirectShow devices that yield a filter. OK stores the chosen config,
		/// Ignore clears it to null, and any other result keeps the old one.
		/// </summary>
		private void EditVideoInConfig( HWSetNode hwSetNode, VideoIn_Set viSet, VideoIn_EntryLocalHardware viLocal )
		{
			Zalrafen.Video.VideoInputDevice inputDevice = viLocal.GetVideoInputDevice();
			if ( inputDevice != null && inputDevice.IsDirectShow )
			{
				Zalrafen.Video.BaseFilter filter = viLocal.CreateFilter();
				if ( filter != null )
				{
					if ( this.mediaTypeForm == null )
						this.mediaTypeForm = new MediaTypeForm();

					DialogResult dr = this.mediaTypeForm.ShowDialog( this, filter, viSet.GetConfig( viLocal ) as VideoConfig );

					switch ( dr )
					{
						case DialogResult.OK:
							viSet.SetConfig( viLocal, this.mediaTypeForm.VideoConfig );
							break;
						case DialogResult.Ignore:
							viSet.SetConfig( viLocal, null );
							break;
					}

					// Update all Descriptions
					foreach ( HWEntryNode hwen in hwSetNode.Nodes )
						hwen.UpdateText();
				}
			}
		}
		#endregion Edit

		#region Move
		/// <summary>
		/// The set is moved first, then the node is taken out and reinserted one place earlier.
		/// Removing the node drops the selection, so it is selected again. Index 2 becomes newIndex
		/// 1.
		/// </summary>
		private void bMoveUp_Click(object sender, System.EventArgs e)
		{
			// No edit when default selected
			if ( this.profile.IsDefault )
				return;

			HWEntryNode hwen = this.tree.SelectedNode as HWEntryNode;
			if ( hwen != null )
			{
				int newIndex = hwen.Index - 1;

				hwen.HardwareSet.Move( hwen.HardwareEntry, newIndex );

				HWSetNode hwSetNode = (HWSetNode)hwen.Parent;
				hwSetNode.Nodes.Remove( hwen );
				hwSetNode.Nodes.Insert( newIndex, hwen );

				this.tree.SelectedNode = hwen;
			}
		}

		/// <summary>
		/// Mirrors bMoveUp_Click with newIndex one higher; the button is enabled only when the node
		/// is not its parent's last child.
		/// </summary>
		private void bMoveDown_Click(object sender, System.EventArgs e)
		{
			// No edit when default selected
			if ( this.profile.IsDefault )
				return;

			HWEntryNode hwen = this.tree.SelectedNode as HWEntryNode;
			if ( hwen != null )
			{
				int newIndex = hwen.Index + 1;

				hwen.HardwareSet.Move( hwen.HardwareEntry, newIndex );

				HWSetNode hwSetNode = (HWSetNode)hwen.Parent;
				hwSetNode.Nodes.Remove( hwen );
				hwSetNode.Nodes.Insert( newIndex, hwen );

				this.tree.SelectedNode = hwen;
			}
		}
		#endregion Move

		#region Tree Node Stuff
		/// <summary>
		/// Lets bAdd_Click find the target set from either kind of node.
		/// </summary>
		private interface IHWNode
		{
			VProfile Profile
			{
				get;
			}

			HardwareSet HardwareSet
			{
				get;
			}
		}

		private class HWSetNode : TreeNode, IHWNode
		{
			private VProfile profile;
			private HardwareSet hwSet;

			public VProfile Profile
			{
				get
				{
					return this.profile;
				}
			}

			public HardwareSet HardwareSet
			{
				get
				{
					return this.hwSet;
				}
			}

			public HWSetNode(VProfile profile, HardwareSet hwSet) : base()
			{
				this.profile = profile;
				this.hwSet = hwSet;

				this.Text = hwSet.Name;
			}
		}

		/// <summary>
		/// Ties a child node to one entry and its owning set.
		/// </summary>
		private class HWEntryNode : TreeNode, IHWNode
		{
			private VProfile profile;
			private HardwareSet hwSet;
			private HardwareEntry hwEntry;

			public VProfile Profile
			{
				get
				{
					return this.profile;
				}
			}

			public HardwareSet HardwareSet
			{
				get
				{
					return this.hwSet;
				}
			}

			public HardwareEntry HardwareEntry
			{
				get
				{
					return this.hwEntry;
				}
			}
			
			public bool CanEdit
			{
				get
				{
					return this.hwEntry.CanEdit;
				}
			}

			public HWEntryNode(VProfile profile, HardwareSet hwSet, HardwareEntry hwEntry)
			{
				this.profile = profile;
				this.hwSet = hwSet;
				this.hwEntry = hwEntry;

				this.UpdateText();

				// Entries that depend on local hardware are drawn in red.
				if ( hwEntry.IsLocalHardwareDependent )
					this.ForeColor = Color.Red;
			}
			
			/// <summary>
			/// Uses the set-aware text and falls back to the entry's plain ToString when that
			/// returns null.
			/// </summary>
			public void UpdateText()
			{
				string str = this.hwEntry.ToString( this.hwSet );
				this.Text = str != null ? str : this.hwEntry.ToString();
			}
		}
		// Wird für context Menu Handling gebraucht
		private class MyMenuItem : MenuItem
		{
			/// <summary>
			/// Payload given by CreateMenu, read back in mmi_Click.
			/// </summary>
			private object data;

			public object Data
			{
				get
				{
					return this.data;
				}
			}

			public MyMenuItem( string text, object data ) : base( text )
			{
				this.data = data;
			}
		}
		#endregion Tree Node Stuff

		#region Key Down Stuff
		/// <summary>
		/// KeyPreview lets the form see keys first. Delete and Backspace are ignored while the name
		/// box has focus, so text editing still works. The event is marked handled only when an
		/// action ran.
		/// </summary>
		private void ProfileEditForm_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if ( e.KeyCode == Keys.Insert )
			{
				if ( this.profile != null && !this.profile.IsDefault )
				{
					this.bAdd_Click( this, null );
					e.Handled = true;
				}
			}
			else if ( ( e.KeyCode == Keys.Delete || e.KeyCode == Keys.Back ) && !this.tbName.Focused )
			{
				if ( this.profile != null && !this.profile.IsDefault )
				{
					this.btDelete_Click( this, null );
					e.Handled = true;
				}
			}
		}
		#endregion Key Down Stuff

		#region Profile Name Stuff
		/// <summary>
		/// Writes the typed name to the profile, then shows whatever Name holds afterwards. If the
		/// assignment throws, an error box appears and the old name is restored.
		/// </summary>
		private void tbName_Leave(object sender, System.EventArgs e)
		{
			if ( this.profile == null )
				return;

			try
			{
				this.profile.Name = this.tbName.Text;
				this.tbName.Text = this.profile.Name;
			}
			catch
			{
				MessageBox.Show( this, "Invalid Profile Name", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
				this.tbName.Text = this.profile.Name;
			}
		}
		#endregion Profile Name Stuff
		#region Ok Button
		/// <summary>
		/// Commits the name box even if it never lost focus. The OK result closes the dialog
		/// afterwards, even after an invalid-name message.
		/// </summary>
		private void bOk_Click(object sender, System.EventArgs e)
		{
			this.tbName_Leave( this, null );
		}
		#endregion
	}
}
