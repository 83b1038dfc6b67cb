/*
 * Shows a searchable popup of every browsable toolbox item plus the toolbox items of all open
 * repositories, and lets the user drag one out. Each time the popup opens, AddRepositoryItems
 * rebuilds a sorted item array and a word index. The index holds each item's full lowercase name
 * and the lowercase tails that start at its capitals and spaces. Typing in the text box filters
 * the list by prefix against that index, pins a fixed set of preferred types to the top and
 * resizes the popup to fit. Dragging an item closes the popup and starts a copy drag-drop with a
 * faded cursor built from the item's image.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Collections.Generic;

using Syncfusion.Windows.Forms;
using Syncfusion.Windows.Forms.Tools;

using Zalrafen.Basics;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Repository;
using Zalrafen.Designer.Shared;

namespace Zalrafen.Designer
{
  /// <summary>
  /// Implements IComparer so AddRepositoryItems can pass this instance to ArrayList.Sort and order
  /// the items by their display text.
  /// </summary>
  public class TBPopup : System.Collections.IComparer
  {
    /// <summary>
    /// List entry for a repository item: its name is the text, its documentation is the tooltip,
    /// and its border follows the item's repository style.
    /// </summary>
    internal class VListViewRepItem : VListViewItem
    {
      private RepItem repItem;

      public override string Text
      {
        get { return repItem.Name; }
        // Writes are ignored, so the text always follows repItem.Name.
        set { }
      }

      public override string GetItemToolTip(VListViewMode viewMode)
      {
        return repItem.Docu;
      }

      public RepItem RepItem
      {
        get { return repItem; }
      }

      public VListViewRepItem(RepItem repItem)
      {
        this.repItem = repItem;
        this.Image = this.repItem.Image;
        // A tag without a style, or with a style not listed below, leaves the default border.
        if(this.repItem.Tag is IRepositoryStyle)
        {
          RepositoryStyle	style = (this.repItem.Tag as IRepositoryStyle).Style;
          switch(style)
          {
            case RepositoryStyle.Base:
              this.Border = VListViewBorder.HBraces; break;
            case RepositoryStyle.Simulation:
              this.Border = VListViewBorder.VBraces; break;
            case RepositoryStyle.Surface:
              this.Border = VListViewBorder.Solid; break;
            case RepositoryStyle.System:
              this.Border = VListViewBorder.Corners; break;
          }
        }
      }
    }


    //---------------------------------------------------------------------
    PopupControlContainer popupCC;
    VListView list;
    Syncfusion.Windows.Forms.Tools.TextBoxExt enterTB;
    VToolBox toolBox;

    /// <summary>
    /// Every searchable item, sorted by text; replaced on each AddRepositoryItems call.
    /// </summary>
    VListViewItem[] allItems;

    /// <summary>
    /// Toolbox items of these types that match the search are moved to the top of the results, in
    /// this array's order.
    /// </summary>
    static Type[] preferedItems = new Type[] {
                                               typeof(ImageProc.SetTexture),
                                               typeof(Zalrafen.Fonts.RenderMeshText),
                                               typeof(Zalrafen.Fonts.RenderTextureText),
                                               typeof(VRectangle),
                                               typeof(SetMaterial),
                                               typeof(SetColor),
                                               typeof(SetAlpha),
                                               typeof(Text.StringFormat),
                                               typeof(ExprFloatDynamic),
                                               typeof(ExprIntDynamic)
                                             };

    /// <summary>
    /// One index entry: Text is a lowercase search key, and main marks the key built from the whole
    /// name rather than from a tail of it.
    /// </summary>
    struct SearchWord
    {
      public string Text;
      public VListViewItem Item;
      public bool main;
      public SearchWord(string text, VListViewItem item, bool main) { this.Text = text; this.Item = item; this.main = main; }
    };

    List<SearchWord> words;

    /// <summary>
    /// Constructor.
    /// </summary>
    public TBPopup()
    {
      // Must be set before AddRepositoryItems runs, because that method reads the toolbox's
      // browsable items.
      toolBox = VDesigner.ToolBox as VToolBox;
      AddRepositoryItems();

      this.InitializeComponent();

      popupCC.BackColor = ZalrafenStyle.ToolboxBackground;

      list.BackColor = ZalrafenStyle.ToolboxBackground;
      list.ForeColor = ZalrafenStyle.DefaultForeColor;
      list.HighlightColor = ZalrafenStyle.DefaultSelectedForeColor;

      enterTB.BackColor = ZalrafenStyle.ToolboxBackground;
      enterTB.ForeColor = ZalrafenStyle.DefaultForeColor;

      panel1.BackColor = ZalrafenStyle.ToolboxBackground;
      panel1.ForeColor = ZalrafenStyle.DefaultForeColor;

      list.OverIndexChanged += new System.EventHandler(this.list_OverIndexChanged);
    }
    /// <summary>
    /// Guards against OverIndex being -1 when nothing is hovered, or past the end after the list
    /// was refilled.
    /// </summary>
    private void list_OverIndexChanged(object sender, System.EventArgs e)
    {
      if(list.OverIndex >= 0 && list.OverIndex < list.Items.Count)
      {
        VDynamicHelp.SetHelpObject(list.Items[list.OverIndex]);
      }
    }

    public void AddRepositoryItems()
    {
      // Rebuilt on every call, so repositories opened since the last popup also appear.
      ArrayList	all	= new ArrayList(toolBox.GetAllBrowsableItems());
      foreach(Zalrafen.Repository.Repository r in VDesigner.RepositoryManager.GetOpenRepositories())
      {
        foreach(Zalrafen.Repository.RepItem item in r.CollectAllToolboxItems())
        { all.Add(new VListViewRepItem(item)); }
      }
      all.Sort(this);
      allItems = (VListViewItem[]) all.ToArray(typeof(VListViewItem));

      words = new List<SearchWord>();
      // Example: "SetTextureMap" is indexed as "settexturemap" (main), "texturemap" and "map", so
      // typing "map" finds it.
      for(int i = 0 ; i < allItems.Length ; ++i)
      {
        string	text = allItems[i].Text.Trim();
        int len = text.Length;
        if(len > 0)
        {
          words.Add(new SearchWord(text.ToLower(), allItems[i], true));
          // last stays true across a run of capitals, so "RGBColor" adds only "gbcolor" after its
          // full name. A space resets it, so "Set Color" adds "color" once at the space and not
          // again at the capital.
          bool last = false;
          for(int j = 1 ; j < len ; ++j)
          {
            if(Char.IsWhiteSpace(text[j])) { last = false; }
            if(Char.IsUpper(text[j]) || char.IsWhiteSpace(text[j]))
            {
              if(!last)
              {
                string postText = text.Substring(j).Trim().ToLower();
                if (postText != "")
                {
                  words.Add(new SearchWord(postText, allItems[i], false));
                }
              }
              last = true;
            }
            else { last = false; }
          }
        }
      }
      // Full-name keys sort before every tail and then alphabetically, so Update lists items
      // matched on their whole name ahead of items matched only on a later word.
      words.Sort(delegate(SearchWord a, SearchWord b) { if(a.main && !b.main) { return -1; } else if(!a.main && b.main) { return 1; } return a.Text.CompareTo(b.Text); });
    }

    /// <summary>
    /// Refreshes the index first and then opens at the cursor; popupCC_BeforePopup sizes the popup
    /// and popupCC_Popup focuses the search box.
    /// </summary>
    public void DoPopup()
    {
      AddRepositoryItems();
      popupCC.ShowPopup(Control.MousePosition);
    }

    #region Component Designer generated code

    private void InitializeComponent()
    {
      this.popupCC = new Syncfusion.Windows.Forms.PopupControlContainer();
      this.list = new Zalrafen.Repository.VListView();
      this.enterTB = new Syncfusion.Windows.Forms.Tools.TextBoxExt();
      this.panel1 = new System.Windows.Forms.Panel();
      this.popupCC.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.list)).BeginInit();
      this.panel1.SuspendLayout();
      //
      // popupCC
      //
      this.popupCC.BackColor = System.Drawing.Color.White;
      this.popupCC.Controls.Add(this.panel1);
      this.popupCC.Controls.Add(this.enterTB);
      this.popupCC.Location = new System.Drawing.Point(40, 16);
      this.popupCC.Name = "popupCC";
      this.popupCC.Size = new System.Drawing.Size(232, 224);
      this.popupCC.TabIndex = 0;
      this.popupCC.Visible = false;
      this.popupCC.GiveFeedback += new System.Windows.Forms.GiveFeedbackEventHandler(this.popupCC_GiveFeedback);
      this.popupCC.BeforePopup += new System.ComponentModel.CancelEventHandler(this.popupCC_BeforePopup);
      this.popupCC.Popup += new System.EventHandler(this.popupCC_Popup);
      //
      // list
      //
      this.list.Dock = System.Windows.Forms.DockStyle.Fill;
      this.list.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(122)), ((System.Byte)(122)), ((System.Byte)(122)));
      this.list.HighlightColor = System.Drawing.Color.Black;
      this.list.ItemBgdAlphaHL = 48;
      this.list.LargeImageSize = new System.Drawing.Size(32, 32);
      this.list.Location = new System.Drawing.Point(1, 0);
      this.list.Name = "list";
      this.list.Selectable = false;
      this.list.SelectionColor = System.Drawing.Color.Black;
      this.list.Size = new System.Drawing.Size(230, 203);
      this.list.SmallImageSize = new System.Drawing.Size(16, 16);
      this.list.TabIndex = 1;
      this.list.ViewMode = Zalrafen.Repository.VListViewMode.LargeIconList;
      this.list.ItemDrag += new VItemDragEventHandler(this.list_ItemDrag);
      this.list.MouseDown += new System.Windows.Forms.MouseEventHandler(this.list_MouseDown);
      //
      // enterTB
      //
      this.enterTB.BorderColor = System.Drawing.Color.FromArgb(((System.Byte)(122)), ((System.Byte)(122)), ((System.Byte)(122)));
      this.enterTB.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      this.enterTB.Dock = System.Windows.Forms.DockStyle.Top;
      this.enterTB.Location = new System.Drawing.Point(0, 0);
      this.enterTB.Name = "enterTB";
      this.enterTB.Size = new System.Drawing.Size(232, 20);
      this.enterTB.TabIndex = 0;
      this.enterTB.Text = "";
      this.enterTB.TextAlign = HorizontalAlignment.Center;
      this.enterTB.TextChanged += new System.EventHandler(this.enterTB_TextChanged);
      //
      // panel1
      //
      this.panel1.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(122)), ((System.Byte)(122)), ((System.Byte)(122)));
      this.panel1.Controls.Add(this.list);
      this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
      this.panel1.DockPadding.Bottom = 1;
      this.panel1.DockPadding.Left = 1;
      this.panel1.DockPadding.Right = 1;
      this.panel1.Location = new System.Drawing.Point(0, 20);
      this.panel1.Name = "panel1";
      this.panel1.Size = new System.Drawing.Size(232, 204);
      this.panel1.TabIndex = 2;
      //
      // TBPopup
      //
      this.popupCC.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.list)).EndInit();
      this.panel1.ResumeLayout(false);
    }
    #endregion

    private void enterTB_TextChanged(object sender, EventArgs e)
    {
      Update(this.enterTB.Text);
    }
    private void Update(string pattern)
    {
      // A null or blank pattern matches every key, so the full list appears.
      pattern = pattern == null ? "" : pattern.Trim().ToLower();

      this.list.Items.BeginUpdate();
      this.list.Items.Clear();

      List<VToolBox.TBItem> preferedItemsFound = new List<VToolBox.TBItem>();
      List<int> preferedItemsFoundOrd = new List<int>();

      foreach(SearchWord item in words)
      {
        if(pattern == "" || item.Text.StartsWith(pattern))
        {
          // An item can match through its full name and through several tails; this keeps only its
          // first, best-ranked entry.
          if(!this.list.Items.Contains(item.Item))
          {
            this.list.Items.Add(item.Item);
            VToolBox.TBItem	tbitem = item.Item as VToolBox.TBItem;
            if(tbitem != null)
            {
              int ind = Array.IndexOf(preferedItems, tbitem.ItemType);
              if(ind >= 0)
              {
                preferedItemsFound.Add(tbitem);
                preferedItemsFoundOrd.Add(ind);
              }
            }
          }
        }
      }
      VToolBox.TBItem[] tmpItems = preferedItemsFound.ToArray();
      int[] tmpOrd = preferedItemsFoundOrd.ToArray();

      // Sorts the found items by their position in preferedItems. Inserting them at 0 from last to
      // first leaves them at the top in that order. E.g. positions [5, 0] sort to [0, 5]; item 5
      // goes to the top first, then item 0 goes above it.
      Array.Sort(tmpOrd, tmpItems);
      for(int i = tmpItems.Length - 1 ; i >= 0 ; --i)
      {
        this.list.Items.Remove(tmpItems[i]);
        this.list.Items.Insert(0, tmpItems[i]);
      }

      this.list.Items.EndUpdate();
      AdjustSize();
      // Refreshes the help target, since a different item may sit under the mouse after the
      // refill.
      list_OverIndexChanged(this, null);
    }
    private void AdjustSize()
    {
      // Sizing is skipped while there is no popup host.
      if(this.popupCC.PopupHost != null)
      {
        int	shown = this.list.Items.Count;
        // Caps the height at 8 rows.
        if(shown > Math.Min(8, 8)) { shown = Math.Min(8, 8); }
        int h = this.enterTB.Height;
        if(shown > 0)
        {
          // Each row is the large image height plus 4 plus VGap; one trailing gap is removed, and
          // padding plus 5 pixels of border are added. With 32-pixel images, VGap 2, VPadding 3
          // and a 20-pixel text box, 8 rows give 20 + 6 + 8 × 38 - 2 + 5 = 333.
          h += 2 * this.list.VPadding + shown * (this.list.LargeImageSize.Height + 4 + this.list.VGap) - this.list.VGap + 4 + 1;
        }
        // The width stays at the designer width of 232.
        this.popupCC.PopupHost.Size = new Size(232, h);
      }
    }


    #region Popup related Events

    private void popupCC_BeforePopup(object sender, System.ComponentModel.CancelEventArgs e)
    {
      // Makes the host borderless and untitled with a shadow, and sizes it before it appears so
      // that it opens at the right height.
      this.popupCC.PopupHost.Text = "";
      this.popupCC.PopupHost.FormBorderStyle = FormBorderStyle.None;
      this.popupCC.PopupHost.NeedShadow = true;

      AdjustSize();

      this.popupCC.Dock = DockStyle.Fill;
    }

    private void popupCC_Popup(object sender, System.EventArgs e)
    {
      // Selecting all lets new typing replace the previous search.
      this.enterTB.Focus();
      this.enterTB.SelectAll();
    }
    #endregion

    private void list_ItemDrag(VListView listView, VItemDragEventArgs e)
    {
      VListViewItem selectedItem = listView.OverItem;
      if(selectedItem != null)
      {
        Bitmap bmp = selectedItem.Image as Bitmap;

        if(bmp != null)
        {
          try
          {
            ImageAttributes imgAttr = new ImageAttributes();
            ColorMatrix cm = new ColorMatrix();
            // Scales the alpha channel by 0.5, so the drag cursor is a half-transparent copy of
            // the item image.
            cm.Matrix33 = 0.5f;
            imgAttr.SetColorMatrix(cm);

            // The bitmap is 5 pixels larger in width and height than the image, and the same
            // bitmap is used for both cursors.
            Bitmap bmpCurAlpha = new Bitmap(bmp.Width + 5, bmp.Height + 5, PixelFormat.Format32bppArgb);
            Graphics bmpCurAlphaGr = Graphics.FromImage(bmpCurAlpha);
            bmpCurAlphaGr.DrawImage(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height), 0, 0, bmp.Width, bmp.Height, GraphicsUnit.Pixel, imgAttr);

            // The no-drop cursor is taken before the plus overlay is drawn; the copy cursor below
            // adds the overlay at the image's bottom-right corner.
            this.ddCursorNo = GraphicsTools.GetTransparentCursor(bmpCurAlpha, new Point(16, 16));

            bmpCurAlphaGr.DrawImage(toolBox.plusImage, bmp.Width - toolBox.plusImage.Width, bmp.Height - toolBox.plusImage.Height);

            this.ddCursorYes = GraphicsTools.GetTransparentCursor(bmpCurAlpha, new Point(16, 16));
          }
          catch
          {
            // If building the cursors fails, popupCC_GiveFeedback falls back to the default
            // cursors.
            this.ddCursorYes = null;
            this.ddCursorNo = null;
          }
        }
        else
        {
          this.ddCursorYes = null;
          this.ddCursorNo = null;
        }

        this.popupCC.HidePopup(PopupCloseType.Done);	// Hide the popup before starting DnD

        // Toolbox entries are wrapped in VToolBoxDragDropItem as drag data, while repository
        // entries pass their RepItem directly.
        if(selectedItem is VToolBox.TBItem)
        {
          this.popupCC.DoDragDrop(new VToolBoxDragDropItem((selectedItem as VToolBox.TBItem)), DragDropEffects.Copy | DragDropEffects.Scroll);
        }
        else if(selectedItem is TBPopup.VListViewRepItem)
        {
          this.popupCC.DoDragDrop((selectedItem as VListViewRepItem).RepItem, DragDropEffects.Copy | DragDropEffects.Scroll);
        }
      }
    }
    private void list_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
    {
      VToolBox.TBItem item = this.list.OverItem as VToolBox.TBItem;
      // A right-click on a toolbox item that has children, while the popup is open, hands off to
      // the toolbox to show those children.
      if(this.popupCC.IsShowing() && e.Button == MouseButtons.Right && item != null && item.HasChildren)
      {
        this.toolBox.DisplayChildren(item, this.popupCC);
      }
    }

    #region DragDrop related Events

    private void popupCC_GiveFeedback(object sender, System.Windows.Forms.GiveFeedbackEventArgs e)
    {
      // The custom cursor is used only while the effect is exactly Copy; any other effect, or a
      // missing cursor, reverts to the system cursors.
      if(ddCursorYes != null)
      {
        e.UseDefaultCursors = false;
        if(e.Effect == DragDropEffects.Copy)
        { Cursor.Current = ddCursorYes; }
        else
        { e.UseDefaultCursors = true; }
      }
      else
      { e.UseDefaultCursors = true; }
    }
    #endregion

    private Cursor ddCursorYes = null;
    private Cursor ddCursorNo = null;

    private System.Windows.Forms.Panel panel1;

    /// <summary>
    /// Items that are not VListViewItem compare as null, which string.Compare places before any
    /// text; the comparison is culture-sensitive and case-sensitive.
    /// </summary>
    public int Compare(object x, object y)
    {
      string a	= (x is VListViewItem) ? ((VListViewItem) x).Text : null;
      string b	= (y is VListViewItem) ? ((VListViewItem) y).Text : null;

      return string.Compare(a, b);
    }
  }
}
