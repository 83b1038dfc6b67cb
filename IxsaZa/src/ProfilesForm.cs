/*
 * Lists hardware profiles in a dialog and edits them on a cloned collection. The ref overload of
 * ShowDialog clones the caller's collection, and each button changes that clone and then calls
 * Select, which rebuilds the list and reselects a profile. UpdateButtons then enables buttons from
 * the selected profile's index. Only an OK result hands the clone back.
 */
using System;
using System.Windows.Forms;

namespace IxsaZa
{
	/// <summary>
	/// The list of hardware profiles (VProfileCollection.Edit): add, copy, edit (ProfileEditForm),
	/// delete and reorder. Works on a clone; on OK the clone replaces the caller's collection.
	/// </summary>
	public class ProfilesForm : Form
	{
		VProfileCollection profiles;
		ListBox lbProfiles = new ListBox();
		Button bAdd = new Button(), bCopy = new Button(), bEdit = new Button(), bDelete = new Button();
		Button bUp = new Button(), bDown = new Button(), bOk = new Button(), bCancel = new Button();

		public ProfilesForm()
		{
			Text = "Hardware Profiles";
			ClientSize = new System.Drawing.Size(400, 300);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			lbProfiles.SetBounds(8, 8, 290, 284);
			lbProfiles.SelectedIndexChanged += delegate { UpdateButtons(); };
			lbProfiles.DoubleClick += delegate { EditSelected(); };
			Controls.Add(lbProfiles);
			int y = 8;
			// The six action buttons stack down the right side every 29 pixels, from 8 to 153,
			// while OK and Cancel sit apart at the bottom.
			foreach (Button b in new Button[] { bAdd, bCopy, bEdit, bDelete, bUp, bDown })
			{
				b.SetBounds(306, y, 86, 23);
				Controls.Add(b);
				y += 29;
			}
			bAdd.Text = "New"; bCopy.Text = "Copy"; bEdit.Text = "Edit..."; bDelete.Text = "Delete"; bUp.Text = "Move Up"; bDown.Text = "Move Down";
			bOk.Text = "OK"; bOk.DialogResult = DialogResult.OK; bOk.SetBounds(306, 240, 86, 23);
			bCancel.Text = "Cancel"; bCancel.DialogResult = DialogResult.Cancel; bCancel.SetBounds(306, 269, 86, 23);
			Controls.Add(bOk); Controls.Add(bCancel);
			AcceptButton = bOk; CancelButton = bCancel;
			bAdd.Click += delegate { Select(profiles.Add()); };
			bCopy.Click += delegate { Select(profiles.Add(Selected)); };
			bEdit.Click += delegate { EditSelected(); };
			bDelete.Click += delegate { profiles.Remove(Selected); Select(null); };
			bUp.Click += delegate { VProfile p = Selected; profiles.Move(p, profiles.IndexOf(p) - 1); Select(p); };
			// Move Up passes the index before the profile and Move Down the index two after it,
			// each to VProfileCollection.Move. For a profile at index 2, these are 1 and 4.
			bDown.Click += delegate { VProfile p = Selected; profiles.Move(p, profiles.IndexOf(p) + 2); Select(p); };
		}

		VProfile Selected { get { return lbProfiles.SelectedItem as VProfile; } }

		/// <summary>
		/// Edits a clone of profiles; on OK the clone is handed back through the ref.
		/// </summary>
		public DialogResult ShowDialog(IWin32Window owner, ref VProfileCollection profiles)
		{
			this.profiles = profiles.Clone();
			Select(null);
			DialogResult res = ShowDialog(owner);
			if (res == DialogResult.OK)
				profiles = this.profiles;
			this.profiles = null;
			return res;
		}

		void EditSelected()
		{
			VProfile p = Selected;
			if (p == null) return;
			using (ProfileEditForm f = new ProfileEditForm())
			{
				f.Profile = p;
				if (f.ShowDialog(this) == DialogResult.OK)
				{
					profiles.Change(p, f.Profile);
					Select(f.Profile);
				}
			}
		}

		void Select(VProfile p)
		{
			lbProfiles.BeginUpdate();
			// The list is refilled from the collection on every change rather than patched. After
			// Delete, nothing is selected, so UpdateButtons disables every button that needs a
			// selection.
			lbProfiles.Items.Clear();
			foreach (VProfile q in profiles)
				lbProfiles.Items.Add(q);
			lbProfiles.EndUpdate();
			lbProfiles.SelectedItem = p;
			UpdateButtons();
		}

		void UpdateButtons()
		{
			VProfile p = Selected;
			int i = p == null ? -1 : profiles.IndexOf(p);
			// The first profile is the default: it can be copied and viewed, not deleted or moved.
			bCopy.Enabled = bEdit.Enabled = p != null;
			// With three profiles, index 0 allows only Copy and Edit. Index 1 adds Delete and Move
			// Down but not Move Up, so nothing moves above the first profile. Index 2 allows
			// Delete and Move Up.
			bDelete.Enabled = i > 0;
			bUp.Enabled = i > 1;
			bDown.Enabled = i > 0 && i < profiles.Count - 1;
		}
	}
}
