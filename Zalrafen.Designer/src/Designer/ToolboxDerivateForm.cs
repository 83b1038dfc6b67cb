/*
 * Shows toolbox items in a popup at the mouse position and blocks until the popup closes, then
 * returns the item the user picked or began to drag, or null. ShowDialog fills and sizes the list,
 * opens the popup and pumps messages while it is showing. The click and drag handlers set
 * resultItem and hide the popup, which ends that loop. Hovering over items feeds the designer hint
 * and help panels.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Zalrafen.Repository;

namespace Zalrafen.Designer
{
	internal class ToolBoxDerivateForm : System.Windows.Forms.Form
	{
		private Zalrafen.Repository.VListView listView;
		private Syncfusion.Windows.Forms.PopupControlContainer popupControlContainer1;
		private System.ComponentModel.IContainer components;

		VToolBox.TBItem resultItem;
		bool allowDragDrop;
		Control dragDropControl;


		public ToolBoxDerivateForm(VToolBox tool)
		{
			InitializeComponent();

			this.BackColor = Zalrafen.Kernel.ZalrafenStyle.ToolboxBackground;
			listView.BackColor = Zalrafen.Kernel.ZalrafenStyle.ToolboxBackground;
			listView.ForeColor = Zalrafen.Kernel.ZalrafenStyle.DefaultForeColor;
			listView.HighlightColor = Zalrafen.Kernel.ZalrafenStyle.DefaultSelectedForeColor;
			this.popupControlContainer1.BackColor = Zalrafen.Kernel.ZalrafenStyle.ToolboxBackground;
		}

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

		public VToolBox.TBItem ShowDialog(VToolBox.TBItem[] items, bool allowDragDrop, System.Windows.Forms.Control dragDropControl)
		{
			this.allowDragDrop = allowDragDrop;
			this.dragDropControl = dragDropControl;

			// Items can be selected only when dragging is allowed.
			this.listView.Selectable = allowDragDrop;
			this.listView.Items.Clear();
			listView.Items.AddRange(items);

			// Cleared so that closing the popup without a pick returns null.
			this.resultItem = null;

			Size imageSize = this.listView.SizePerItem;
			// The height fits every item stacked with a gap between them and none after the last.
			// For example, 3 items 32 high with VGap 4 take 3*36-4 = 104, plus both VPadding and
			// 4.
			Size size = new Size(listView.HPadding * 2 + imageSize.Width + 20, listView.VPadding * 2 + (listView.Items.Count * (imageSize.Height + this.listView.VGap) - this.listView.VGap) + 4);

			// resize popup-control, create hostform (if this wasn't called before)
			// and resize it, then show it
			this.popupControlContainer1.Size = size;
			this.popupControlContainer1.EnsurePopupHost();
			this.popupControlContainer1.PopupHost.Size = size;
			this.popupControlContainer1.ShowPopup(Control.MousePosition);

			// Blocks the caller; the list handlers run inside DoEvents and end the loop by hiding
			// the popup.
			while (this.popupControlContainer1.IsShowing())
				Application.DoEvents();

			return resultItem;
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.listView = new Zalrafen.Repository.VListView();
			this.popupControlContainer1 = new Syncfusion.Windows.Forms.PopupControlContainer();
			((System.ComponentModel.ISupportInitialize)(this.listView)).BeginInit();
			this.popupControlContainer1.SuspendLayout();
			this.SuspendLayout();
			// 
			// listView
			// 
			this.listView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.listView.HighlightColor = System.Drawing.Color.Black;
			this.listView.ItemBgdAlphaHL = 48;
			this.listView.LargeImageSize = new System.Drawing.Size(32, 32);
			this.listView.Location = new System.Drawing.Point(0, 0);
			this.listView.Name = "listView";
			this.listView.Selectable = false;
			this.listView.SelectionColor = System.Drawing.Color.FromArgb(255, 128, 0);
			this.listView.Size = new System.Drawing.Size(182, 198);
			this.listView.SmallImageSize = new System.Drawing.Size(16, 16);
			this.listView.TabIndex = 0;
			this.listView.VGap = 4;
			this.listView.ViewMode = Zalrafen.Repository.VListViewMode.LargeIconList;
			this.listView.ItemDrag += new Zalrafen.Repository.VItemDragEventHandler(this.listView_ItemDrag);
			this.listView.DoubleClick += new System.EventHandler(this.listView_DoubleClick);
			this.listView.Click += new System.EventHandler(this.listView_Click);
			this.listView.OverIndexChanged += new System.EventHandler(this.listView_OverIndexChanged);
			// 
			// popupControlContainer1
			// 
			this.popupControlContainer1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.popupControlContainer1.Controls.Add(this.listView);
			this.popupControlContainer1.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(122)))), ((int)(((byte)(122)))), ((int)(((byte)(122)))));
			this.popupControlContainer1.Location = new System.Drawing.Point(56, 40);
			this.popupControlContainer1.Name = "popupControlContainer1";
			this.popupControlContainer1.Size = new System.Drawing.Size(184, 200);
			this.popupControlContainer1.TabIndex = 1;
			// 
			// ToolBoxDerivateForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(288, 272);
			this.ControlBox = false;
			this.Controls.Add(this.popupControlContainer1);
			this.Name = "ToolBoxDerivateForm";
			this.ShowInTaskbar = false;
			((System.ComponentModel.ISupportInitialize)(this.listView)).EndInit();
			this.popupControlContainer1.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		#region Callbacks
		private void listView_DoubleClick(object sender, System.EventArgs e)
		{
			VToolBox.TBItem sel = (VToolBox.TBItem)listView.OverItem;
			// Clicks on empty space or on a disabled item leave the popup open.
			if (sel != null && sel.Enabled)
			{
				resultItem = sel;
				popupControlContainer1.HidePopup(Syncfusion.Windows.Forms.PopupCloseType.Done);
			}
		}

		private void listView_Click(object sender, System.EventArgs e)
		{
			// A single click picks an item the same way a double click does.
			this.listView_DoubleClick(this, e);
		}

		private void listView_ItemDrag(Zalrafen.Repository.VListView listView, Zalrafen.Repository.VItemDragEventArgs e)
		{
			if (this.allowDragDrop && this.dragDropControl != null)
			{
				// Set before hiding, so ShowDialog also returns the dragged item.
				this.resultItem = (VToolBox.TBItem)e.Item;

				if (this.dragDropControl is VToolBox.TBListView)
					((VToolBox.TBListView)this.dragDropControl).MakeDDCursors(this.resultItem);

				popupControlContainer1.HidePopup(Syncfusion.Windows.Forms.PopupCloseType.Done);
				this.dragDropControl.DoDragDrop(new VToolBoxDragDropItem(this.resultItem), DragDropEffects.Copy | DragDropEffects.Scroll);
			}
		}

		private void listView_OverIndexChanged(object sender, System.EventArgs e)
		{
			// A negative OverIndex means the pointer is over no item, so the hint and help are
			// cleared.
			if (this.listView.OverIndex >= 0)
			{
				Zalrafen.Designer.Shared.VDesigner.DynamicHint.SetHintObject(this.listView.Items[this.listView.OverIndex]);
				VDynamicHelp.SetHelpObject(this.listView.Items[this.listView.OverIndex]);
			}
			else
			{
				Zalrafen.Designer.Shared.VDesigner.DynamicHint.Clear();
				VDynamicHelp.SetHelpObject(null);
			}
		}
		#endregion

	}
}
