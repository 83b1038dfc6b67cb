/*
 * A modal dialog built entirely in code. Both ShowDialog overloads set the caption, fill the
 * checkable tree from the given UriCollection and UriManager, run the form modally, and call the
 * tree's Done only when the result is OK. The constructor places every control at fixed pixel
 * positions, and the anchors keep the tree stretching and the buttons pinned to the bottom corners
 * when the form is resized.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Designer.Shared
{
    /// <summary>
    /// Dialog listing a UriCollection in a UriCollectionTree with check boxes; OK writes the
    /// checked entries back into the collection (UriCollectionEntry.Selected).
    /// </summary>
    public class UriCollectionForm : Form
    {
        private readonly UriCollectionTree tree = new UriCollectionTree();
        private readonly Button btOK = new Button();
        private readonly Button btCancel = new Button();
        private readonly Button btAll = new Button();
        private readonly Button btNone = new Button();

        public UriCollectionForm()
        {
            this.ClientSize = new Size(480, 420);
            this.StartPosition = FormStartPosition.CenterParent;
            this.ShowInTaskbar = false;
            this.MinimizeBox = false;
            // The tree's bounds fit the 480-wide client area with 8 px margins (8 + 464 + 8 =
            // 480). Its bottom edge at 378 leaves 10 px above the button row at y 388.
            this.tree.SetBounds(8, 8, 464, 370);
            this.tree.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // Buttons are 75 wide, so Select all covers 8–83 and Select none starts at 88. OK
            // covers 316–391 and Cancel covers 397–472, which leaves Cancel 8 px from the right
            // edge.
            SetButton(this.btAll, "Select all", 8, AnchorStyles.Bottom | AnchorStyles.Left);
            SetButton(this.btNone, "Select none", 88, AnchorStyles.Bottom | AnchorStyles.Left);
            SetButton(this.btOK, "OK", 316, AnchorStyles.Bottom | AnchorStyles.Right);
            SetButton(this.btCancel, "Cancel", 397, AnchorStyles.Bottom | AnchorStyles.Right);
            // With these DialogResult values, a click ends the modal loop without any click
            // handler. AcceptButton and CancelButton map Enter and Esc to the same results.
            this.btOK.DialogResult = DialogResult.OK;
            this.btCancel.DialogResult = DialogResult.Cancel;
            this.AcceptButton = this.btOK;
            this.CancelButton = this.btCancel;
            this.btAll.Click += delegate { this.tree.SelectAll(); };
            this.btNone.Click += delegate { this.tree.SelectNone(); };
            this.Controls.Add(this.tree);
        }

        private void SetButton(Button b, string text, int x, AnchorStyles anchor)
        {
            b.Text = text;
            // Every button sits on one row, 75×23 at y 388, so its bottom at 411 is 9 px above the
            // 420-high client area.
            b.SetBounds(x, 388, 75, 23);
            b.Anchor = anchor;
            this.Controls.Add(b);
        }

        public DialogResult ShowDialog(IWin32Window owner, string title, UriCollection uriColl, UriManager uriManager, UriCollectionFormSizes showSizes, bool zalrafenOnly, bool exporting)
        {
            this.Text = title;
            this.tree.InitializeTree(uriColl, uriManager, showSizes, zalrafenOnly, exporting, true);
            DialogResult r = this.ShowDialog(owner);
            // Done is called only for OK, so Cancel, Esc and the close box all skip it.
            if (r == DialogResult.OK) this.tree.Done();
            return r;
        }

        /// <summary>
        /// Shows all resources of the project; the checked ones are added to uriColl (created when
        /// null) and marked selected.
        /// </summary>
        public DialogResult ShowDialog(IWin32Window owner, string title, ref UriCollection uriColl, UriManager uriManager, UriCollectionFormSizes showSizes)
        {
            // Because uriColl is passed by ref, the caller keeps the new collection even if the
            // dialog is cancelled.
            if (uriColl == null) uriColl = new UriCollection();
            this.Text = title;
            this.tree.InitializeTreeFull(uriColl, uriManager, showSizes, true);
            DialogResult r = this.ShowDialog(owner);
            if (r == DialogResult.OK) this.tree.Done();
            return r;
        }
    }
}
