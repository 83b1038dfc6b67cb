/*
 * A dialog that edits the result of Clone() on a given VProfile, shown as a two-level tree of
 * hardware sets and their entries. The Add, Delete, Move and Properties buttons, the Insert/Delete
 * keys and an entry context menu each change a HardwareSet and its tree nodes together, so a
 * node's index matches its entry's position in the set. UpdateButtons runs after each selection
 * change to enable or disable actions, and a default profile is treated as read-only. The name box
 * writes back to the profile when it loses focus and again when Ok is clicked.
 */
namespace IxsaZa
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;

	using Zalrafen.Video;

	public class ProfileEditForm : System.Windows.Forms.Form
	{
		private VProfile profile = null;
		private System.Windows.Forms.TreeView tree;
		private System.Windows.Forms.Panel bPanel;
		private System.Windows.Forms.Button bCancel;
		private System.Windows.Forms.Button bOk;
		private System.Windows.Forms.Button bAdd;
		private System.Windows.Forms.Button bMoveUp;
		private System.Windows.Forms.Button bMoveDown;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.ContextMenu entryContextMenu;
		private System.Windows.Forms.Panel tPanel;
		private System.Windows.Forms.Button btDelete;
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
		/// <summary>
		/// Created on first DirectShow edit and reused for later ones.
		/// </summary>
		private MediaTypeForm mediaTypeForm = null;

		/// <summary>
		/// The setter stores value.Clone(), not value, and rebuilds the tree; any exception while
		/// doing so is swallowed, which can leave the form partly updated.
		/// </summary>
		public VProfile Profile
		{
			get
			{
				return profile;
			}
			set
			{
				try
				{
					if(value == null)
					{
						profile = null;
						this.Text = "No Profile";
						tbName.Text = "";
						tbName.Enabled = false;
					}
					else
					{
						profile = value.Clone();
						this.Text = profile.Name;
						tbName.Text = profile.Name;
						// A default profile's name cannot be edited.
						tbName.Enabled = !profile.IsDefault;
					}
					UpdateAll();
				} catch
				{
				}
			}
		}


		public ProfileEditForm()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.tree = new ProfileEditForm.PfTreeView();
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
			this.btProperties = new System.Windows.Forms.Button();
			this.pTop = new System.Windows.Forms.Panel();
			this.tbName = new System.Windows.Forms.TextBox();
			this.lbName = new System.Windows.Forms.Label();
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
			this.tree.Location = new System.Drawing.Point(5, 5);
			this.tree.Name = "tree";
			this.tree.Size = new System.Drawing.Size(380, 233);
			this.tree.TabIndex = 0;
			this.tree.DoubleClick += new System.EventHandler(this.tree_DoubleClick);
			this.tree.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.tree_AfterSelect);
			this.tree.MouseDown += new System.Windows.Forms.MouseEventHandler(this.tree_MouseDown);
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
			this.bOk.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
			this.bOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.bOk.Location = new System.Drawing.Point(240, 8);
			this.bOk.Name = "bOk";
			this.bOk.Size = new System.Drawing.Size(75, 23);
			this.bOk.TabIndex = 1;
			this.bOk.Text = "Ok";
			this.bOk.Click += new System.EventHandler(this.bOk_Click);
			// 
			// bCancel
			// 
			this.bCancel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
			this.bCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.bCancel.Location = new System.Drawing.Point(328, 8);
			this.bCancel.Name = "bCancel";
			this.bCancel.Size = new System.Drawing.Size(75, 23);
			this.bCancel.TabIndex = 0;
			this.bCancel.Text = "Cancel";
			// 
			// btDelete
			// 
			this.btDelete.Location = new System.Drawing.Point(80, 8);
			this.btDelete.Name = "btDelete";
			this.btDelete.Size = new System.Drawing.Size(64, 23);
			this.btDelete.TabIndex = 4;
			this.btDelete.Text = "Delete";
			this.btDelete.Click += new System.EventHandler(this.btDelete_Click);
			// 
			// bMoveUp
			// 
			this.bMoveUp.Location = new System.Drawing.Point(232, 8);
			this.bMoveUp.Name = "bMoveUp";
			this.bMoveUp.Size = new System.Drawing.Size(72, 23);
			this.bMoveUp.TabIndex = 3;
			this.bMoveUp.Text = "Move Up";
			this.bMoveUp.Click += new System.EventHandler(this.bMoveUp_Click);
			// 
			// bAdd
			// 
			this.bAdd.Location = new System.Drawing.Point(8, 8);
			this.bAdd.Name = "bAdd";
			this.bAdd.Size = new System.Drawing.Size(64, 23);
			this.bAdd.TabIndex = 2;
			this.bAdd.Text = "Add";
			this.bAdd.Click += new System.EventHandler(this.bAdd_Click);
			// 
			// bMoveDown
			// 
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
			this.tPanel.Location = new System.Drawing.Point(0, 0);
			this.tPanel.Name = "tPanel";
			this.tPanel.Padding = new System.Windows.Forms.Padding(10, 10, 10, 0);
			this.tPanel.Size = new System.Drawing.Size(416, 344);
			this.tPanel.TabIndex = 2;
			// 
			// gbProfile
			// 
			this.gbProfile.Controls.Add(this.pCenter);
			this.gbProfile.Controls.Add(this.pBottom);
			this.gbProfile.Controls.Add(this.pTop);
			this.gbProfile.Dock = System.Windows.Forms.DockStyle.Fill;
			this.gbProfile.FlatStyle = System.Windows.Forms.FlatStyle.System;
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
			this.pCenter.Location = new System.Drawing.Point(3, 48);
			this.pCenter.Name = "pCenter";
			this.pCenter.Padding = new System.Windows.Forms.Padding(5);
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
			// btProperties
			// 
			this.btProperties.Location = new System.Drawing.Point(152, 8);
			this.btProperties.Name = "btProperties";
			this.btProperties.Size = new System.Drawing.Size(64, 23);
			this.btProperties.TabIndex = 2;
			this.btProperties.Text = "Properties";
			this.btProperties.Click += new System.EventHandler(this.btProperties_Click);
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
			this.tbName.Leave += new System.EventHandler(this.tbName_Leave);
			// 
			// lbName
			// 
			this.lbName.Location = new System.Drawing.Point(16, 8);
			this.lbName.Name = "lbName";
			this.lbName.Size = new System.Drawing.Size(48, 23);
			this.lbName.TabIndex = 0;
			this.lbName.Text = "Name";
			this.lbName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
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
			this.pTop.PerformLayout();
			this.ResumeLayout(false);

		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Rebuilds every node in set order, which later handlers rely on when they use a node
		/// index as a set index. EndUpdate sits in finally so drawing resumes even if enumeration
		/// throws; buttons are refreshed because clearing the nodes drops the selection.
		/// </summary>
		private void UpdateAll()
		{
			tree.BeginUpdate();
			try
			{
				tree.Nodes.Clear();
				if (profile != null)
				{
					foreach (HardwareSet hs in profile.HardwareSets)
					{
						HWSetNode hsn = new HWSetNode(profile,hs);
						tree.Nodes.Add(hsn);
						foreach (HardwareEntry he in hs)
						{
							HWEntryNode hen = new HWEntryNode(profile,hs,he);
							hsn.Nodes.Add(hen);
						}
					}
				}
			}
			finally
			{
				tree.EndUpdate();
			}
			UpdateButtons();
		}

		private void UpdateButtons()
		{
			if(profile != null)
			{
				bAdd. Enabled = tree.SelectedNode != null && !profile.IsDefault; 
				btDelete.Enabled = (tree.SelectedNode is HWEntryNode) && !profile.IsDefault;
				bMoveUp  .Enabled = (tree.SelectedNode is HWEntryNode) && (tree.SelectedNode.Index != 0) && !profile.IsDefault;
				// Move Up is off at index 0 and Move Down on the last sibling, so the move
				// handlers never step outside the set.
				bMoveDown.Enabled = (tree.SelectedNode is HWEntryNode) && (tree.SelectedNode.Parent.LastNode != tree.SelectedNode) && !profile.IsDefault;
				btProperties.Enabled = (tree.SelectedNode is HWEntryNode) && ((HWEntryNode)tree.SelectedNode).CanEdit && !profile.IsDefault;
			}
			else
			{
				bAdd.Enabled = false;
				btDelete.Enabled = false;
				btProperties.Enabled = false;
				bMoveUp  .Enabled = false;
				bMoveDown.Enabled = false;
			}
		}

		private void tree_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			UpdateButtons();
		}

		/// <summary>
		/// Works from a set node or an entry node; for an entry, the entry's parent set receives
		/// the new item. CreateDefaultEntry gets hs.Count, e.g. 3 for a set holding three entries,
		/// and the result is appended as the fourth node and the fourth set member.
		/// </summary>
		private void bAdd_Click(object sender, System.EventArgs e)
		{
			TreeNode tn = tree.SelectedNode;
			if(tn is IHWNode)
			{
				HardwareSet hs = ((IHWNode)tn).HardwareSet;
				HWSetNode hsn = tn is HWSetNode ? (HWSetNode)tn : (HWSetNode)tn.Parent;
				HWEntryNode hen = new HWEntryNode(profile,hs,hs.CreateDefaultEntry(hs.Count));
				hsn.Nodes.Add(hen);
				tree.SelectedNode = hen;
				hs.Add(hen.HardwareEntry);
			}
		}

		/// <summary>
		/// A right-click first selects the node under the cursor, so the popup and the Delete
		/// handler act on it. Only entry nodes get the context menu; clicking empty space clears
		/// the selection.
		/// </summary>
		private void tree_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if(e.Button == MouseButtons.Right)
			{
				TreeNode tn = tree.GetNodeAt(e.X,e.Y);
				if(tn != null)
				{
					tree.SelectedNode = tn;
					if(tn is HWSetNode)
					{
						tree.ContextMenu = null;
					}
					else if(tn is HWEntryNode)
					{
						tree.ContextMenu = entryContextMenu;
					}
					else
					{
						tree.ContextMenu = null;
					}
				}
				else
				{
					tree.SelectedNode = null;
					tree.ContextMenu = null;
				}
			}
		}

		/// <summary>
		/// The menu is rebuilt on each popup from the selected entry's set: CreateMenu adds items
		/// through CreateSubItem, then a separator and a Delete item share the Delete button's
		/// handler.
		/// </summary>
		private void entryContextMenu_Popup(object sender, System.EventArgs e)
		{
			HWEntryNode hen = tree.SelectedNode as HWEntryNode;
			if(hen != null)
			{
				entryContextMenu.MenuItems.Clear();
				hen.HardwareSet.CreateMenu(entryContextMenu.MenuItems,new CreateSubMenuHandler(CreateSubItem));
				entryContextMenu.MenuItems.Add("-");
				MenuItem del = entryContextMenu.MenuItems.Add("Delete",new EventHandler(btDelete_Click));
				if(profile.IsDefault)
				{
					del.Enabled = false;
				}
			}
		}

		/// <summary>
		/// Removes the node, then the entry from its set; does nothing unless an entry is selected.
		/// </summary>
		private void btDelete_Click(object sender, System.EventArgs e)
		{
			HWEntryNode hen = tree.SelectedNode as HWEntryNode;
			if(hen != null)
			{
				hen.Remove();
				hen.HardwareSet.Remove(hen.HardwareEntry);
			}
		}

		/// <summary>
		/// CreateSubMenuHandler
		/// </summary>
		private object CreateSubItem(object parent, string text, object data)
		{
			// Callback for CreateMenu. It returns the new item's MenuItems, so the caller can nest
			// further levels under it; a wrong parent type or null text yields null. In a default
			// profile, items carrying data are disabled, and items without data stay enabled.
			if(!(parent is Menu.MenuItemCollection) || text == null)
			{
				return null;
			}
			MyMenuItem mmi = new MyMenuItem(text, data);
			((Menu.MenuItemCollection)parent).Add(mmi);
			mmi.Click += new EventHandler(mmi_Click);
			if(data != null && profile.IsDefault)
			{
				mmi.Enabled = false;
			}
			return mmi.MenuItems;
		}

		/// <summary>
		/// Replaces the selected entry with an instance of hsctr.Type built from hsctr.Args,
		/// keeping its position. For an entry at index 2, the set does RemoveAt(2) then Insert(2,
		/// he), and the node list does the same. The handler does nothing if the data is not
		/// HardwareSetCtrData, the entry is not in the set or the new object is not a
		/// HardwareEntry.
		/// </summary>
		private void mmi_Click(object sender, System.EventArgs e)
		{
			if(profile.IsDefault)
				return;
			MyMenuItem mmi = sender as MyMenuItem;
			HWEntryNode hen = tree.SelectedNode as HWEntryNode;
			if(mmi != null && hen != null)
			{
				HardwareSetCtrData hsctr = mmi.Data as HardwareSetCtrData;
				if(hsctr != null)
				{
					HardwareSet hs = hen.HardwareSet;
					if(hs != null)
					{
						int index = hs.IndexOf(hen.HardwareEntry);
						if(index >= 0)
						{
							HardwareEntry he = Activator.CreateInstance(hsctr.Type,hsctr.Args) as HardwareEntry;
							if(he != null)
							{
								hs.RemoveAt(index);
								hs.Insert(index,he);
								HWSetNode hsn = (HWSetNode)hen.Parent;
								// The set index is used for the node list, which holds only while
								// node order mirrors set order.
								hsn.Nodes.RemoveAt(index);
								HWEntryNode henNew = new HWEntryNode(profile,hs,he);
								hsn.Nodes.Insert(index,henNew);
								tree.SelectedNode = henNew;
							}
						}
					}
				}
			}
		}

		private void btProperties_Click(object sender, EventArgs ee)
		{
			// Null event arguments are passed, and tree_DoubleClick does not read them.
			tree_DoubleClick(this, null);
		}

		/// <summary>
		/// Local video-input entries open the video configuration editor with the parent set as
		/// VideoIn_Set; tracking entries edit their own configuration and then refresh their label;
		/// other entry types are ignored.
		/// </summary>
		private void tree_DoubleClick(object sender, EventArgs ee)
		{
			if(profile.IsDefault)
				return;
			HWEntryNode hen = tree.SelectedNode as HWEntryNode;
			if(hen != null)
			{
				if(hen.HardwareEntry is VideoIn_EntryLocalHardware)
				{
					EditVideoInConfig((HWSetNode)tree.SelectedNode.Parent, ((HWSetNode)tree.SelectedNode.Parent).HardwareSet as VideoIn_Set, hen.HardwareEntry as VideoIn_EntryLocalHardware);
				}
				else if(hen.HardwareEntry is Tracking_Entry)
				{
					((Tracking_Entry)hen.HardwareEntry).EditConfig(this);
					hen.UpdateText();
				}
			}
		}

        /// <summary>
        /// DirectShow devices use the shared MediaTypeForm on a filter created for the entry; other
        /// devices use their own editor, whose exceptions are logged with a popup. In both paths OK
        /// stores the new configuration, Ignore clears it to null, and any other result leaves it
        /// unchanged.
        /// </summary>
        private void EditVideoInConfig(HWSetNode hwSetNode,VideoIn_Set viSet, VideoIn_EntryLocalHardware viLocal)
		{
			VideoInputDevice vid = viLocal.GetVideoInputDevice();
			if(vid != null)
			{
				if(vid.IsDirectShow)
				{
					BaseFilter flt = viLocal.CreateFilter();
					if(flt != null)
					{
						if(mediaTypeForm == null)
						{
							mediaTypeForm = new MediaTypeForm();
						}

						
						switch(mediaTypeForm.ShowDialog(this, flt, viSet.GetConfig(viLocal) as VideoConfig))
						{
							case DialogResult.OK:
								viSet.SetConfig(viLocal,mediaTypeForm.VideoConfig);
								break;
							case DialogResult.Ignore:
								viSet.SetConfig(viLocal,null);
								break;
						}
						// Labels come from ToString(hwSet), so every sibling is refreshed in case
						// a change to the set's configuration affects it.
						foreach(HWEntryNode hen in hwSetNode.Nodes)
						{
							hen.UpdateText();
						}
					}
				}
				else
				{
					DialogResult res;
					object config;
					
					try
					{
						res = vid.EditNoneDirectShowConfig(this, viSet.GetConfig(viLocal), out config);

						switch(res)
						{
							case System.Windows.Forms.DialogResult.OK:
								viSet.SetConfig(viLocal, config);
								break;
							case System.Windows.Forms.DialogResult.Ignore:
								viSet.SetConfig(viLocal, null);
								break;
						}
					}
					catch(Exception ex)
					{
						Zalrafen.Kernel.VLog.Error("Hardware","Edit configuration failed",ex,Zalrafen.Kernel.VPopup.Always);
					}

					foreach(HWEntryNode hen in hwSetNode.Nodes)
					{
						hen.UpdateText();
					}

				}
			}
		}

		/// <summary>
		/// Moves in the set first, then removes the node and inserts it at the same index. For an
		/// entry at index 2, both move to index 1 and the node is selected again.
		/// </summary>
		private void bMoveUp_Click(object sender, System.EventArgs e)
		{
			if(profile.IsDefault)
				return;
			HWEntryNode hen = tree.SelectedNode as HWEntryNode;
			if(hen != null)
			{
				int index = hen.Index-1;
				hen.HardwareSet.Move(hen.HardwareEntry,index);
				HWSetNode hsn = (HWSetNode)hen.Parent;
				hsn.Nodes.Remove(hen);
				hsn.Nodes.Insert(index,hen);
				tree.SelectedNode = hen;
			}
		}

		private void bMoveDown_Click(object sender, System.EventArgs e)
		{
			if(profile.IsDefault)
				return;
			HWEntryNode hen = tree.SelectedNode as HWEntryNode;
			if(hen != null)
			{
				// For nodes A, B, C with B selected, index is 2; removing B leaves A, C, and
				// inserting at 2 gives A, C, B.
				int index = hen.Index+1;
				hen.HardwareSet.Move(hen.HardwareEntry,index);
				HWSetNode hsn = (HWSetNode)hen.Parent;
				hsn.Nodes.Remove(hen);
				hsn.Nodes.Insert(index,hen);
				tree.SelectedNode = hen;
			}
		}

		/// <summary>
		/// KeyPreview lets the form see keys before its controls. Delete and Backspace are ignored
		/// while the name box has focus, so typing there is not taken as an entry deletion.
		/// </summary>
		private void ProfileEditForm_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if(e.KeyCode == Keys.Insert)
			{
				if(profile != null && !profile.IsDefault)
				{
					bAdd_Click(this,null);
					e.Handled = true;
				}
			}
			else if((e.KeyCode == Keys.Delete || e.KeyCode == Keys.Back) && !tbName.Focused)
			{
				if(profile != null && !profile.IsDefault)
				{
					btDelete_Click(this,null);
					e.Handled = true;
				}
			}
		}

		/// <summary>
		/// Reading the name back shows what the profile accepted. If the setter throws, an error
		/// box is shown and the stored name is restored.
		/// </summary>
		private void tbName_Leave(object sender, System.EventArgs e)
		{
			try 
			{ 
				profile.Name = tbName.Text; 
				tbName.Text = profile.Name; 
			}
			catch
			{
				MessageBox.Show(this, "Invalid Profile Name", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				tbName.Text = profile.Name; 
			}
		}

		private void bOk_Click(object sender, System.EventArgs e)
		{
			// Runs the same name commit as leaving the name box, so a name typed and confirmed
			// through Ok or the Enter key is applied before the dialog returns OK.
			tbName_Leave(this,null);
		}

		#region TreeView Element Classes
		/// <summary>
		/// Lets bAdd_Click get the set from either node kind.
		/// </summary>
		private interface IHWNode
		{
			VProfile Profile { get; }
			HardwareSet HardwareSet { get; }
		}

		private class PfTreeView : TreeView
		{
			public PfTreeView()
			{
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
					return profile;
				}
			}
			public HardwareSet HardwareSet
			{
				get
				{
					return hwSet;
				}
			}

			public HWSetNode(VProfile profile, HardwareSet hwSet)
			{
				this.profile = profile;
				this.hwSet = hwSet;
				Text = hwSet.Name;
			}
		}

		/// <summary>
		/// Entries flagged IsLocalHardwareDependent are drawn in red.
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
					return profile;
				}
			}
			public HardwareSet HardwareSet
			{
				get
				{
					return hwSet;
				}
			}
			public HardwareEntry HardwareEntry
			{
				get
				{
					return hwEntry;
				}
			}
			public bool CanEdit
			{
				get
				{
					return hwEntry.CanEdit;
				}
			}

			public HWEntryNode(VProfile profile, HardwareSet hwSet, HardwareEntry hwEntry)
			{
				this.profile = profile;
				this.hwSet = hwSet;
				this.hwEntry = hwEntry;
				UpdateText();
				if(hwEntry.IsLocalHardwareDependent)
				{
					ForeColor = System.Drawing.Color.Red;
				}
			}

			public void UpdateText()
			{
				string s = hwEntry.ToString(hwSet);
				// Falls back to the plain ToString() when the set-aware form returns null.
				Text = s != null ? s : hwEntry.ToString();
			}
		}

		/// <summary>
		/// Carries the data object given to CreateSubItem, so mmi_Click can find the entry type to
		/// create.
		/// </summary>
		private class MyMenuItem : MenuItem
		{
			private object data;

			public object Data
			{
				get
				{
					return data;
				}
			}

			public MyMenuItem(string text, object data)
				: base(text)
			{
				this.data = data;
			}
		}
		#endregion
	}
}
