/*
 * A WinForms user control that edits the ordered list of layout scene entries held by a
 * CFG_AdvLayout. Activate binds the config and an optional owner, then UpdateAll rebuilds the
 * ListView with one LayoutItem per entry. The New, Delete, Clone and move handlers change
 * listView.Items and layout.List in the same order, so item indices stay aligned with list
 * indices, which delete and move depend on. Editing runs a modal CP_AdvLayout_Edit dialog that is
 * kept and reused. The itsMe flag mutes selection handling while items are rebuilt or moved, and
 * button states are recomputed once afterwards.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using static Zalrafen.Kernel.Sys.ProjectConfig;
using static Zalrafen.Designer.Shared.VDesigner;

namespace Zalrafen.Designer
{
    [System.ComponentModel.Description(
        "Create and edit custom render Layouts. " +
        "Layouts can be used to handle special setups like Videowalls, Layering, Stereoscopic renderings, ...")]
    public class CP_AdvLayout : UserControl, IConfigEditor2, IConfigEditor
    {

        #region CTOR - Init
        public CP_AdvLayout()
        {
            InitializeComponent();
        }
        #endregion


        #region Controls

        private ListView listView;
        private ColumnHeader column;
        private Button btEdit;
        private Button btNew;
        private Button btDelete;
        private Button btMoveUp;
        private Button btMoveDown;
        private Button btClone;

        private void InitializeComponent()
        {
            this.listView = new ListView();
            this.column = new ColumnHeader();
            this.btEdit = new Button();
            this.btNew = new Button();
            this.btDelete = new Button();
            this.btMoveUp = new Button();
            this.btMoveDown = new Button();
            this.btClone = new Button();
            this.SuspendLayout();
            // 
            // listView
            // 
            this.listView.Columns.AddRange(new ColumnHeader[] { this.column });
            this.listView.FullRowSelect = true;
            this.listView.GridLines = true;
            this.listView.HeaderStyle = ColumnHeaderStyle.None;
            this.listView.HideSelection = false;
            this.listView.Location = new System.Drawing.Point(4, 3);
            this.listView.MultiSelect = false;
            this.listView.Name = "listView";
            this.listView.Size = new System.Drawing.Size(234, 207);
            this.listView.TabIndex = 1;
            this.listView.UseCompatibleStateImageBehavior = false;
            this.listView.View = View.Details;
            this.listView.ItemChecked += new ItemCheckedEventHandler(this.listView_ItemChecked);
            this.listView.SelectedIndexChanged += new EventHandler(this.listView_SelectedIndexChanged);
            this.listView.DoubleClick += new EventHandler(this.listView_DoubleClick);
            // 
            // column
            // 
            this.column.Text = "";
            this.column.Width = 230;
            // 
            // btEdit
            // 
            this.btEdit.Enabled = false;
            this.btEdit.Location = new System.Drawing.Point(63, 221);
            this.btEdit.Name = "btEdit";
            this.btEdit.Size = new System.Drawing.Size(56, 22);
            this.btEdit.TabIndex = 3;
            this.btEdit.Text = "Edit";
            this.btEdit.UseVisualStyleBackColor = true;
            this.btEdit.Click += new EventHandler(this.btEdit_Click);
            // 
            // btNew
            // 
            this.btNew.Location = new System.Drawing.Point(3, 220);
            this.btNew.Name = "btNew";
            this.btNew.Size = new System.Drawing.Size(56, 23);
            this.btNew.TabIndex = 2;
            this.btNew.Text = "New";
            this.btNew.UseVisualStyleBackColor = true;
            this.btNew.Click += new EventHandler(this.btNew_Click);
            // 
            // btDelete
            // 
            this.btDelete.Location = new System.Drawing.Point(123, 220);
            this.btDelete.Name = "btDelete";
            this.btDelete.Size = new System.Drawing.Size(56, 23);
            this.btDelete.TabIndex = 4;
            this.btDelete.Text = "Delete";
            this.btDelete.UseVisualStyleBackColor = true;
            this.btDelete.Click += new EventHandler(this.btDelete_Click);
            // 
            // btMoveUp
            // 
            this.btMoveUp.Enabled = false;
            this.btMoveUp.Image = Properties.Resources.Nodes17;
            this.btMoveUp.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btMoveUp.Location = new System.Drawing.Point(245, 3);
            this.btMoveUp.Name = "btMoveUp";
            this.btMoveUp.Size = new System.Drawing.Size(24, 48);
            this.btMoveUp.TabIndex = 6;
            this.btMoveUp.UseVisualStyleBackColor = true;
            this.btMoveUp.Click += new EventHandler(this.btMoveUp_Click);
            // 
            // btMoveDown
            // 
            this.btMoveDown.Enabled = false;
            this.btMoveDown.Image = Properties.Resources.Nodes18;
            this.btMoveDown.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btMoveDown.Location = new System.Drawing.Point(245, 162);
            this.btMoveDown.Name = "btMoveDown";
            this.btMoveDown.Size = new System.Drawing.Size(24, 48);
            this.btMoveDown.TabIndex = 7;
            this.btMoveDown.UseVisualStyleBackColor = true;
            this.btMoveDown.Click += new EventHandler(this.btMoveDown_Click);
            // 
            // btClone
            // 
            this.btClone.Enabled = false;
            this.btClone.Location = new System.Drawing.Point(183, 221);
            this.btClone.Name = "btClone";
            this.btClone.Size = new System.Drawing.Size(56, 22);
            this.btClone.TabIndex = 5;
            this.btClone.Text = "Clone";
            this.btClone.UseVisualStyleBackColor = true;
            this.btClone.Click += new EventHandler(this.btClone_Click);
            // 
            // CP_AdvLayout
            // 
            this.Controls.Add(this.btNew);
            this.Controls.Add(this.btDelete);
            this.Controls.Add(this.btMoveDown);
            this.Controls.Add(this.btMoveUp);
            this.Controls.Add(this.btClone);
            this.Controls.Add(this.btEdit);
            this.Controls.Add(this.listView);
            this.Name = "CP_AdvLayout";
            this.Size = new System.Drawing.Size(272, 248);
            this.ResumeLayout(false);
        }

        #endregion


        #region IConfigEditor - Members

        #region Activate - Deactivate - Reset

        public void Activate(object data)
        {
            Activate(data, null);
        }

        public void Activate(object data, object owner)
        {
            // Any object that is not a CFG_AdvLayout, null included, is rejected before any field
            // changes.
            if (!(data is CFG_AdvLayout))
                throw new ArgumentException("No Config Data");

            // The old selection is dropped because UpdateAll discards every existing item.
            currentItem = null;
            layout = (CFG_AdvLayout)data;
            this.owner = owner;

            UpdateAll();
        }

        public void Reset()
        {
            if (layout != null)
            {
                // The config is reset in place, then the view is rebuilt because its entries may
                // have changed.
                layout.Reset();
                UpdateAll();
            }
        }

        public object Deactivate()
        {
            // Button states are recomputed before the items are cleared, and currentItem is then
            // nulled so no handler acts on a removed item.
            listView_SelectedIndexChanged(this, null);
            listView.Items.Clear();
            currentItem = null;
            return layout;
        }

        #endregion




        #endregion


        #region Privates (UpdateAll, Selected++)

        private object owner = null;
        /// <summary>
        /// While true, listView_SelectedIndexChanged returns at once, so changes this control makes
        /// to the items do not touch currentItem or the buttons.
        /// </summary>
        private bool itsMe = false;
        private LayoutItem currentItem = null;
        CFG_AdvLayout layout = null;

        void UpdateAll()
        {
            itsMe = true;

            listView.BeginUpdate();
            listView.Items.Clear();

            foreach (LayoutSceneMetaData l in layout.List)
                listView.Items.Add(new LayoutItem(l));

            listView.EndUpdate();
            itsMe = false;

            // The rebuilt list has no selection, so this call disables Edit, Delete, Clone and
            // both move buttons.
            listView_SelectedIndexChanged(this, null);
        }

        void listView_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (itsMe)
                return;

            // Only a single selected item counts; with MultiSelect off, any other count means
            // nothing is selected.
            currentItem = (listView.SelectedItems.Count == 1) ? (LayoutItem)(listView.SelectedItems[0]) : null;
            btNew.Enabled = true;
            btEdit.Enabled = currentItem != null;
            btDelete.Enabled = currentItem != null;
            btClone.Enabled = currentItem != null;

            // With three items, the item at index 0 enables only Move Down and the item at index 2
            // enables only Move Up.
            btMoveUp.Enabled = (currentItem != null) ? (currentItem.Index > 0) : false;
            btMoveDown.Enabled = (currentItem != null) ? (currentItem.Index < listView.Items.Count - 1) : false;
        }
        private void listView_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
        }

        #endregion


        #region Item

        class LayoutItem : ListViewItem
        {
            public LayoutSceneMetaData layoutData;

            public LayoutItem(LayoutSceneMetaData layoutData)
            {
                this.layoutData = layoutData;
                UpdateText();
                UpdateCheck();
            }

            public void UpdateText()
            {
                // SceneIdentity is used only when DisplayName is null; an empty DisplayName still
                // shows as empty text.
                string s = layoutData?.DisplayName ?? layoutData?.SceneIdentity ?? "<empty>";
                Text = s;
            }

            public void UpdateCheck()
            {
                // Not Currently used
            }
        }

        #endregion


        #region Layout Edit

        CP_AdvLayout_Edit edit = null;

        bool Edit(LayoutSceneMetaData layout)
        {
            if (layout == null)
                return false;

            // The dialog is created on first use and reused for later edits.
            if (edit == null)
                edit = new CP_AdvLayout_Edit();

            // Without a ProjectConfig owner, as after Activate(data), the overrides are shown
            // against the default device settings.
            return edit.ShowDialog(ZalrafenDesigner.MainForm, layout, (owner as ProjectConfig)?.DeviceConfig ?? new DevCfg());
        }

        void btNew_Click(object sender, EventArgs e)
        {
            // The new entry is added only if Edit returns true; a cancelled dialog leaves both
            // collections unchanged.
            LayoutSceneMetaData nf = new LayoutSceneMetaData("", "New Layout", "",
                                                             null, LayoutSceneFlags.None, null, ProjectConfig.FormatFields.None);

            if (Edit(nf))
            {
                LayoutItem lli = new LayoutItem(nf);
                listView.Items.Add(lli);
                layout.List.Add(nf);
                // Selecting the new item raises SelectedIndexChanged, which makes it currentItem
                // and updates the buttons.
                lli.Selected = true;
            }
        }

        void btEdit_Click(object sender, EventArgs e)
        {
            // A double-click also lands here, so the Enabled check stops an edit when no single
            // item is selected.
            if (currentItem == null || !btEdit.Enabled)
                return;

            // The return value is ignored, and the row text is refreshed whether or not the dialog
            // reports success.
            Edit(currentItem.layoutData);

            currentItem.UpdateText();
            currentItem.UpdateCheck();
        }

        void btDelete_Click(object sender, EventArgs e)
        {
            if (currentItem == null)
                return;

            int index = currentItem.Index;
            // Removing the same index from both collections keeps them aligned only because every
            // handler changes them in the same order.
            layout.List.RemoveAt(index);
            listView.Items.RemoveAt(index);
        }

        void btClone_Click(object sender, EventArgs e)
        {
            if (currentItem == null)
                return;

            // The copy gets a new ID and a "Copy of" prefix, and it is discarded unless the dialog
            // returns true.
            LayoutSceneMetaData nf = currentItem.layoutData.CloneWithNewID();
            nf.DisplayName = string.Format("Copy of {0}", currentItem.layoutData.DisplayName);

            if (Edit(nf))
            {
                LayoutItem lli = new LayoutItem(nf);
                listView.Items.Add(lli);
                layout.List.Add(nf);
                lli.Selected = true;
            }
        }


        void btMoveUp_Click(object sender, EventArgs e)
        {
            if (currentItem == null || currentItem.Index == 0)
                return;

            itsMe = true;

            try
            {
                // Example: the item at index 2 is removed from both collections and reinserted at
                // index 1, while itsMe keeps the removal from clearing currentItem.
                int index = currentItem.Index;

                listView.Items.RemoveAt(index);
                listView.Items.Insert(index - 1, currentItem);

                layout.List.RemoveAt(index);
                layout.List.Insert(index - 1, currentItem.layoutData);
            }
            catch
            {
            }

            itsMe = false;

            // The buttons are recomputed for the item's new position.
            listView_SelectedIndexChanged(this, null);
        }

        void btMoveDown_Click(object sender, EventArgs e)
        {
            if (currentItem == null || currentItem.Index == listView.Items.Count - 1)
                return;

            itsMe = true;

            try
            {
                // Example: the item at index 1 moves to index 2, and the last-item check above
                // keeps index + 1 within range.
                int index = currentItem.Index;

                listView.Items.RemoveAt(index);
                listView.Items.Insert(index + 1, currentItem);

                layout.List.RemoveAt(index);
                layout.List.Insert(index + 1, currentItem.layoutData);
            }
            catch
            {
            }

            itsMe = false;

            listView_SelectedIndexChanged(this, null);
        }

        void listView_DoubleClick(object sender, EventArgs e)
        {
            // A double-click takes the same path as the Edit button.
            btEdit_Click(this, e);
        }

        #endregion
    }
}
