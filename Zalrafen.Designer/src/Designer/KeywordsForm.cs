/*
 * Shows a modal dialog where the user checks keywords in a list that joins the keywords offered by
 * a selectable source with those already assigned. The static ShowDialog reuses one shared form.
 * _ShowDialog copies the caller's data, and FillRepCombo picks a source. UpdateList then rebuilds
 * the rows from that source's keywords plus the working set. GetChecked writes the checked row
 * texts back into the working collection on a source switch, on Uncheck All and on OK. allCats
 * maps each keyword text to its single row, and the label-edit handlers rename, merge or delete
 * rows using the text that BeforeLabelEdit records.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Specialized;

namespace Zalrafen.Designer
{
	public class KeywordsForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Pairs a display name with a data reference for the source picker; FillRepCombo finds the
		/// last source again through Array.IndexOf, which relies on this Equals.
		/// </summary>
		class ComboItem
		{
			string	name;
			object	data;

			public ComboItem(string name, object data)
			{
				this.name = name;
				this.data = data;
			}

			public override string ToString()
			{
				return string.Format("{0}", name);
			}

			public override int GetHashCode()
			{
				if (name == null) return 0;
				return name.GetHashCode();
			}

			public override bool Equals(object obj)
			{
				ComboItem item = obj as ComboItem;
				// Both data fields are typed object, so == compares references: two items named
				// "A" match only when they carry the very same data object, or both carry null.
				if ((item != null) && (item.name == name)) return (item.data == data);
				return false;
			}
		}

		/// <summary>
		/// One list row per keyword; IsRep is true for rows created from the selected source's
		/// keywords and false for rows from the working set or the Add button.
		/// </summary>
		class CatNode : ListViewItem
		{
			KeywordsForm form;

			public bool IsRep;

			public CatNode(KeywordsForm form, string cat, bool check, bool isRep)
			{
				this.form = form;
				this.Text = cat;
				this.Checked = check;
				this.IsRep = isRep;
			}
		}

		private System.Windows.Forms.Button btCancel;
		private System.Windows.Forms.Button btOk;
		private System.Windows.Forms.Panel panBottom;
		private System.Windows.Forms.ImageList images;
		private System.Windows.Forms.ToolStrip toolStrip1;
		private System.Windows.Forms.ToolStripButton tiAdd;
		private System.Windows.Forms.ToolStripButton tiEdit;
		private System.Windows.Forms.ToolStripButton tiClear;
		private System.Windows.Forms.ToolStripComboBox cbRep;
		private System.Windows.Forms.ListView lvCat;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Working copy of the assigned keywords; GetChecked replaces its contents with the checked
		/// rows, and it is the collection returned on OK.
		/// </summary>
		private System.Collections.Specialized.StringCollection strings;
		/// <summary>
		/// Keyword text to CatNode row. It is rebuilt by UpdateList and kept in step by biAdd and
		/// lvCat_AfterLabelEdit, and GetChecked reads it rather than the ListView.
		/// </summary>
		private Hashtable allCats = new Hashtable();
		/// <summary>
		/// Index into both repItems and repStrings, or -1 when no source is selected.
		/// </summary>
		private int selectedRep;

		private ComboItem[] repItems;
		private System.Collections.Specialized.StringCollection[] repStrings;


		private static KeywordsForm form;
		/// <summary>
		/// Kept across calls of the shared form so that the same source is preselected next time,
		/// if it is passed again.
		/// </summary>
		private static ComboItem lastRepItem;

		public KeywordsForm()
		{
			InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(KeywordsForm));
			this.btCancel = new System.Windows.Forms.Button();
			this.btOk = new System.Windows.Forms.Button();
			this.images = new System.Windows.Forms.ImageList(this.components);
			this.panBottom = new System.Windows.Forms.Panel();
			this.toolStrip1 = new System.Windows.Forms.ToolStrip();
			this.tiAdd = new System.Windows.Forms.ToolStripButton();
			this.tiEdit = new System.Windows.Forms.ToolStripButton();
			this.tiClear = new System.Windows.Forms.ToolStripButton();
			this.cbRep = new System.Windows.Forms.ToolStripComboBox();
			this.lvCat = new System.Windows.Forms.ListView();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.panBottom.SuspendLayout();
			this.toolStrip1.SuspendLayout();
			this.SuspendLayout();
			// 
			// btCancel
			// 
			this.btCancel.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
			this.btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btCancel.Location = new System.Drawing.Point(144, 8);
			this.btCancel.Name = "btCancel";
			this.btCancel.Size = new System.Drawing.Size(72, 23);
			this.btCancel.TabIndex = 2;
			this.btCancel.Text = "Cancel";
			// 
			// btOk
			// 
			this.btOk.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
			this.btOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btOk.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btOk.Location = new System.Drawing.Point(64, 8);
			this.btOk.Name = "btOk";
			this.btOk.Size = new System.Drawing.Size(72, 23);
			this.btOk.TabIndex = 2;
			this.btOk.Text = "Ok";
			this.btOk.Click += new System.EventHandler(this.btOk_Click);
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
			// panBottom
			// 
			this.panBottom.Controls.Add(this.btOk);
			this.panBottom.Controls.Add(this.btCancel);
			this.panBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panBottom.Location = new System.Drawing.Point(0, 248);
			this.panBottom.Name = "panBottom";
			this.panBottom.Size = new System.Drawing.Size(226, 40);
			this.panBottom.TabIndex = 5;
			// 
			// toolStrip1
			// 
			this.toolStrip1.GripStyle = ToolStripGripStyle.Hidden;
			this.toolStrip1.Items.AddRange(new ToolStripItem[] {
            this.tiAdd,
            this.tiEdit,
            this.tiClear,
            this.cbRep});
			this.toolStrip1.Location = new System.Drawing.Point(0, 0);
			this.toolStrip1.Name = "toolStrip1";
			this.toolStrip1.Size = new System.Drawing.Size(226, 25);
			this.toolStrip1.TabIndex = 7;
			this.toolStrip1.Text = "toolStrip1";
			// 
			// tiAdd
			// 
			this.tiAdd.DisplayStyle = ToolStripItemDisplayStyle.Image;
			this.tiAdd.Image = Properties.Resources._02;
			this.tiAdd.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tiAdd.Name = "tiAdd";
			this.tiAdd.Size = new System.Drawing.Size(23, 22);
			this.tiAdd.Text = "Add Keyword";
			this.tiAdd.Click += new System.EventHandler(this.biAdd_Click);
			// 
			// tiEdit
			// 
			this.tiEdit.DisplayStyle = ToolStripItemDisplayStyle.Image;
			this.tiEdit.Image = Properties.Resources._15;
			this.tiEdit.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tiEdit.Name = "tiEdit";
			this.tiEdit.Size = new System.Drawing.Size(23, 22);
			this.tiEdit.Text = "Edit";
			this.tiEdit.Click += new System.EventHandler(this.biEdit_Click);
			// 
			// tiClear
			// 
			this.tiClear.DisplayStyle = ToolStripItemDisplayStyle.Image;
			this.tiClear.Image = Properties.Resources._09;
			this.tiClear.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tiClear.Name = "tiClear";
			this.tiClear.Size = new System.Drawing.Size(23, 22);
			this.tiClear.Text = "Uncheck All";
			this.tiClear.Click += new System.EventHandler(this.biClear_Click);
			// 
			// cbRep
			// 
			this.cbRep.Alignment = ToolStripItemAlignment.Right;
			this.cbRep.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbRep.Name = "cbRep";
			this.cbRep.Size = new System.Drawing.Size(121, 25);
			this.cbRep.SelectedIndexChanged += new System.EventHandler(this.cbiRep_SelectedIndexChanged);
			// 
			// lvCat
			// 
			this.lvCat.CheckBoxes = true;
			this.lvCat.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1});
			this.lvCat.Dock = System.Windows.Forms.DockStyle.Fill;
			this.lvCat.FullRowSelect = true;
			this.lvCat.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
			this.lvCat.Location = new System.Drawing.Point(0, 25);
			this.lvCat.MultiSelect = false;
			this.lvCat.Name = "lvCat";
			this.lvCat.Size = new System.Drawing.Size(226, 223);
			this.lvCat.TabIndex = 8;
			this.lvCat.UseCompatibleStateImageBehavior = false;
			this.lvCat.View = System.Windows.Forms.View.Details;
			this.lvCat.AfterLabelEdit += new System.Windows.Forms.LabelEditEventHandler(this.lvCat_AfterLabelEdit);
			this.lvCat.DoubleClick += new System.EventHandler(this.lvCat_DoubleClick);
			this.lvCat.BeforeLabelEdit += new System.Windows.Forms.LabelEditEventHandler(this.lvCat_BeforeLabelEdit);
			this.lvCat.Click += new System.EventHandler(this.lvCat_Click);
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "";
			this.columnHeader1.Width = 204;
			// 
			// FrmKeywords
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(226, 288);
			this.Controls.Add(this.lvCat);
			this.Controls.Add(this.toolStrip1);
			this.Controls.Add(this.panBottom);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Name = "FrmKeywords";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Keywords";
			this.panBottom.ResumeLayout(false);
			this.toolStrip1.ResumeLayout(false);
			this.toolStrip1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		/// <summary>
		/// One form instance is reused for every call, so the selected source (lastRepItem) carries
		/// over between calls. Cancel returns null.
		/// </summary>
		static public System.Collections.Specialized.StringCollection ShowDialog(System.Windows.Forms.IWin32Window owner, System.Collections.Specialized.StringCollection strings, string[] repNames, object[] repRef, System.Collections.Specialized.StringCollection[] repStrings)
		{
			if (form == null)
			{
				form = new KeywordsForm();
			}

			return form._ShowDialog(owner, strings, repNames, repRef, repStrings);
		}

		private System.Collections.Specialized.StringCollection _ShowDialog(System.Windows.Forms.IWin32Window owner, System.Collections.Specialized.StringCollection strings, string[] repNames, object[] repRef, System.Collections.Specialized.StringCollection[] repStrings)
		{
			if (repNames == null)
			{
				// With no sources, a single unnamed source with no keywords is used and the source
				// picker is hidden.
				repItems = new ComboItem[] { new ComboItem("", null) };
				this.repStrings = new System.Collections.Specialized.StringCollection[] { new System.Collections.Specialized.StringCollection() };
				this.cbRep.Visible = false;
			}
			else
			{
				// repRef is indexed alongside repNames, so it must hold at least repNames.Length
				// entries.
				if ((repStrings == null) || (repNames.Length != repStrings.Length)) throw new ArgumentException("rep param error");

				this.repItems = new ComboItem[repNames.Length];
				for (int i = 0; i < repNames.Length; ++i)
				{
					this.repItems[i] = new ComboItem(repNames[i], repRef[i]);
				}
				this.repStrings = repStrings;
				this.cbRep.Visible = true;
			}

			// The caller's collection is copied, so it stays unchanged until the returned set is
			// used.
			this.strings = new System.Collections.Specialized.StringCollection();
			if ((strings != null) && (strings.Count > 0))
			{
				foreach (string str in strings)
				{
					this.strings.Add(str);
				}
			}

			this.FillRepCombo();
			// The OK button's DialogResult closes the dialog, and its Click handler has already
			// copied the checks into strings, so the returned collection reflects the final list.
			if (this.ShowDialog(owner) != DialogResult.OK) return null;
			return this.strings;
		}

		private void FillRepCombo()
		{
			// Blocks GetChecked while the list still holds rows from the previous call, which
			// would otherwise overwrite the keywords just passed in.
			blockGetChecked = true;
			cbRep.Items.Clear();
			cbRep.Items.AddRange(repItems);

			// Stays -1 when lastRepItem is null, so the else branches decide the selection.
			int p = -1;
			// A source is restored only when both its name and its data reference match an item
			// from this call.
			if (lastRepItem != null && (p = Array.IndexOf(repItems, lastRepItem)) >= 0)
			{
				cbRep.SelectedIndex = p;
				// Called directly so the list is rebuilt for this call's data whether or not
				// setting the index raised the event.
				cbiRep_SelectedIndexChanged(this, null);
			}
			else if (cbRep.Items != null && cbRep.Items.Count > 0)
			{
				cbRep.SelectedIndex = 0;
				cbiRep_SelectedIndexChanged(this, null);
			}
			else
			{
				this.selectedRep = -1;
				UpdateList();
			}
			blockGetChecked = false;
		}  

		private void cbiRep_SelectedIndexChanged(object sender, EventArgs e)
		{
			this.selectedRep = cbRep.SelectedIndex;
			// Recorded here, not on OK, so even a cancelled dialog remembers the last source
			// shown.
			lastRepItem = (this.selectedRep < 0 ? null : this.repItems[this.selectedRep]);
			// Must run before UpdateList, which clears allCats; checks made under the old source
			// would be lost otherwise.
			GetChecked();
			UpdateList();
		}

		private void GetChecked()
		{
			// While blocked, strings keeps the caller's keywords so that UpdateList can check them
			// against the new source.
			if (blockGetChecked) return;
			strings.Clear();
			foreach (CatNode cat in allCats.Values)
			{
				if (cat.Checked) strings.Add(cat.Text);
			}
		}
		private bool blockGetChecked;

		private void UpdateList()
		{
			this.lvCat.BeginUpdate();
			this.lvCat.Items.Clear();
			this.allCats.Clear();

			// Source keywords are added unchecked first; assigned keywords then check a matching
			// row or add a new one. Blank entries are skipped, and entries equal after trimming
			// share one row.
			StringCollection reps = this.selectedRep < 0 ? new StringCollection() : this.repStrings[this.selectedRep];

			foreach (string str in reps)
			{
				if (str == null) continue;
				string s = str.Trim();
				if (s == "") continue;

				CatNode cat = (CatNode)this.allCats[s];
				if (cat == null)
				{
					cat = new CatNode(this, s, false, true);
					this.allCats.Add(s, cat);
					this.lvCat.Items.Add(cat);
				}
			}

			// Example: with source keywords "a" and "b" and assigned " b" and "c", the rows are a
			// (unchecked), b (checked) and c (checked, not from the source).
			foreach (string str in this.strings)
			{
				if (str == null) continue;
				string s = str.Trim();
				if (s == "") continue;

				CatNode cat = (CatNode)this.allCats[s];
				if (cat == null)
				{
					cat = new CatNode(this, s, true, false);
					this.allCats.Add(s, cat);
					this.lvCat.Items.Add(cat);
				}
				else
				{
					cat.Checked = true;
				}
			}
			lvCat.Sort();
			this.lvCat.EndUpdate();
		}

		private void biAdd_Click(object sender, EventArgs e)
		{
			int i = 0;
			string s = "New";
			while (true)
			{
				if (!allCats.ContainsKey(s))
				{
					CatNode cat = new CatNode(this, s, true, false);
					this.allCats.Add(s, cat);
					this.lvCat.Items.Add(cat);
					// LabelEdit is on only for an edit that code starts, and lvCat_AfterLabelEdit
					// turns it off again.
					this.lvCat.LabelEdit = true;
					cat.BeginEdit();
					return;
				}

				// Picks the first free name: New, New1, New2, and so on.
				s = string.Format("New{0}", ++i);
			}

		}

		private void biClear_Click(object sender, EventArgs e)
		{
			lvCat.BeginUpdate();
			foreach (CatNode cat in this.allCats.Values)
			{
				// Only the check boxes change here; the following GetChecked then empties strings,
				// because no row is checked.
				cat.Checked = false;
			}
			lvCat.EndUpdate();
			GetChecked();
		}

		private void biEdit_Click(object sender, EventArgs e)
		{
			if (lvCat.SelectedItems.Count == 1)
			{
				lvCat.LabelEdit = true;
				lvCat.SelectedItems[0].BeginEdit();
			}
		}

		private void lvCat_Click(object sender, EventArgs e)
		{
		}

		private void lvCat_DoubleClick(object sender, EventArgs e)
		{
			if (lvCat.SelectedItems.Count == 1)
			{
				lvCat.LabelEdit = true;
				lvCat.SelectedItems[0].BeginEdit();
			}
		}

		private void btOk_Click(object sender, EventArgs e)
		{
			// Reads the checks before the dialog closes with OK.
			GetChecked();
		}
		private string OLD;

		private void lvCat_AfterLabelEdit(object sender, System.Windows.Forms.LabelEditEventArgs e)
		{
			// The row's key in allCats is OLD, the text captured by lvCat_BeforeLabelEdit, because
			// the row's own Text still holds the pre-edit value until this handler finishes.
			this.lvCat.LabelEdit = false;
			CatNode cat = (CatNode)this.lvCat.Items[e.Item];

			string s = e.Label;
			// Example: with OLD "Foo", a typed "Foo  " trims to "Foo", equals OLD and is
			// cancelled, so the row keeps "Foo".
			if (s != null) s = s.Trim();
			// A cancelled edit or an unchanged name leaves everything as it was.
			if (s == null) return;
			if (s == OLD)
			{
				e.CancelEdit = true;
				return;
			}

			// Clearing the name deletes the row and its allCats entry, so the keyword is left out
			// the next time GetChecked runs.
			if (s == "")
			{
				if (OLD != null) allCats.Remove(OLD);
				this.lvCat.Items.RemoveAt(e.Item);
				e.CancelEdit = true;
				return;
			}

			// Renaming to an existing keyword drops this row and keeps the existing row with its
			// own check state.
			if (this.allCats.ContainsKey(s))
			{
				this.lvCat.Items.RemoveAt(e.Item);
				e.CancelEdit = true;
				if (OLD != null) this.allCats.Remove(OLD);
				return;
			}

			// Re-keys the row under its new trimmed name so that later lookups and GetChecked see
			// the rename.
			if (OLD != null) this.allCats.Remove(OLD);
			this.allCats.Add(s, cat);
			// When trimming changed the text, the raw label is rejected and the trimmed text is
			// set directly, so the row and its allCats key match.
			if (s != e.Label)
			{
				e.CancelEdit = true;
				cat.Text = s;
			}
			lvCat.Sort();
		}

		private void lvCat_BeforeLabelEdit(object sender, System.Windows.Forms.LabelEditEventArgs e)
		{
			// Recorded before the edit starts so that lvCat_AfterLabelEdit can find and replace
			// the row's allCats key.
			OLD = this.lvCat.Items[e.Item].Text;
		}
	}
}
