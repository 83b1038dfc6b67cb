/*
 * Shows a small square swatch of one color and lets the user drag that color from one swatch to
 * another. A left press arms a drag, and moving the mouse far enough starts it. Starting a drag
 * builds two custom cursors from an offscreen bitmap. Dropping a Color on a swatch goes through
 * the Color setter, which repaints, saves the palette when the parent is a Palette, and raises
 * ColorChanged. The control is also its own IWindowsFormsEditorService, so a type editor can show
 * a drop-down in a popup, and DropDownControl blocks until that popup closes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;

using SD = System.Drawing;
using System.ComponentModel.Design;

namespace Zalrafen.Designer
{
	internal class ColorItem : System.Windows.Forms.Control, IServiceProvider, IWindowsFormsEditorService
	{
		public ColorItem() : this(SD.Color.White)
		{
		}

		private SD.Color color = SD.Color.White;

		/// <summary>
		/// Shared by every swatch. It stays null if loading the checker image fails, and then
		/// translucent colors are painted without a checker behind them.
		/// </summary>
		static internal TextureBrush textureBrush = null;
		
		static ColorItem()
		{
			// Any failure while loading the images is swallowed, which can leave textureBrush or
			// plus null. Both are checked for null before use.
			try
			{
				Image bg = ResourceHelper.GetImage(
					typeof(ColorItem), 
					"Images.Checker.bmp");

				textureBrush = new TextureBrush(bg);

				plus = (Bitmap)ResourceHelper.GetImage(
					typeof(ColorItem),
					"Images.Plus.bmp");

			}
			catch
			{ }
		}


		public ColorItem(SD.Color c)
		{
			SetStyle(ControlStyles.DoubleBuffer, true);

			this.color = c;

			this.Size = new SD.Size(16,16);

			this.AllowDrop = true;

			// The 24x24 ARGB buffer holds the 16x16 swatch at the top left plus the 11x11 plus
			// badge drawn at (12,12), which reaches pixel 22.
			this.feedbackBM = new Bitmap(24,24, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
			this.feedbackG	= Graphics.FromImage(this.feedbackBM);
		}

		public SD.Color Color
		{
			get { return this.color; }
			set
			{
				// Assigning the same color does nothing, so it causes no repaint, no palette save
				// and no event, for example when a swatch is dropped on itself.
				if (this.color != value)
				{
					this.color = value;
					this.Invalidate();

					if (this.Parent is Palette)
					{
						((Palette)this.Parent).SavePersistentPalette();
					}
					if (ColorChanged != null)
						ColorChanged(this, EventArgs.Empty);
				}
			}
		}

		public event EventHandler ColorChanged;
		
		#region event handlers

		protected override void OnResize(EventArgs e)
		{
			this.Invalidate();
			
			base.OnResize (e);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			this.MakeImage(e.Graphics, this.ClientRectangle);
		}


		private void MakeImage(SD.Graphics g, SD.Rectangle r)
		{
			// When alpha is below 255, the checker is painted first so it shows through the
			// translucent fill drawn next.
			if (this.color.A != 255 && textureBrush != null)
			{
				g.FillRectangle(textureBrush, r);
			}

			g.FillRectangle(
				new SolidBrush(this.color), 
				r);

			// Shrinking the rectangle by one keeps the outline inside the control. For a 16x16
			// rectangle, DrawRectangle would otherwise draw its right edge at x=16, one pixel
			// outside.
			r.Width  -= 1;
			r.Height -= 1;

			g.DrawRectangle(
				new Pen(this.ForeColor), 
				r);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left )
			{
				this.startClick = new Point(e.X, e.Y);
				this.mayStartDrag = true;
			}
			base.OnMouseDown (e);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			if (this.mayStartDrag)
			{
				int xDiff = Math.Abs(e.X - this.startClick.X);
				int yDiff = Math.Abs(e.Y - this.startClick.Y);

				// A move of two pixels on either axis starts the drag. For example, a press at
				// (5,5) followed by a move to (7,5) starts it, while smaller jitter does not.
				if (xDiff >= 2 || yDiff >= 2)
				{	// Start Drag
					this.mayStartDrag = false;

					this.feedbackG.Clear(SD.Color.Empty);

					// Order matters here. The plain cursor is made first, then the plus badge is
					// drawn onto the same bitmap, so only the copy cursor carries the badge.
					this.MakeImage(this.feedbackG, new SD.Rectangle(0,0,16,16));

					this.feedbackCursor = GraphicsTools.CreateFromBitmap(
						this.feedbackBM,
						new Point(8,8));

					if (plus != null)
						this.feedbackG.DrawImage(
							plus, 
							new SD.Rectangle(12,12,11,11), 
							new SD.Rectangle(0,0,plus.Width,plus.Height),
							GraphicsUnit.Pixel);

					this.feedbackCursorCopy = GraphicsTools.CreateFromBitmap(
						this.feedbackBM,
						new Point(8,8));

					System.Windows.Forms.DataObject data = 
						new System.Windows.Forms.DataObject();

					// The data object holds both the Color and the control itself. The drop
					// handlers below read only the Color.
					data.SetData(this.Color);
					data.SetData(this);

					this.DoDragDrop(
						data, 
						DragDropEffects.All);
				}
			}
			base.OnMouseMove(e);
		}

		protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs e)
		{
			// Clearing the flag means a later mouse move with no new press cannot start a drag.
			if (e.Button == System.Windows.Forms.MouseButtons.Left &&
				this.mayStartDrag)
			{
				this.mayStartDrag = false;
			}
			base.OnMouseUp (e);
		}

		private bool mayStartDrag;
		private Point startClick;

		private Bitmap feedbackBM;
		private System.Drawing.Graphics	feedbackG;
		private System.Windows.Forms.Cursor feedbackCursor;
		private System.Windows.Forms.Cursor feedbackCursorCopy;
		private static Bitmap plus;

		/// <summary>
		/// A Copy effect shows the cursor with the plus badge, Move or Link shows the plain swatch
		/// cursor, and any other effect uses the system cursors.
		/// </summary>
		protected override void OnGiveFeedback(System.Windows.Forms.GiveFeedbackEventArgs e)
		{
			// Set our own cursor.
			if (e.Effect == System.Windows.Forms.DragDropEffects.Copy)
			{
				e.UseDefaultCursors = false;
				System.Windows.Forms.Cursor.Current = this.feedbackCursorCopy;
			}
			else if	(	e.Effect == System.Windows.Forms.DragDropEffects.Move || 
						e.Effect == System.Windows.Forms.DragDropEffects.Link )
			{
				e.UseDefaultCursors = false;
				System.Windows.Forms.Cursor.Current = this.feedbackCursor;
			}
			else
				e.UseDefaultCursors = true;
		}

		protected override void OnDragOver(System.Windows.Forms.DragEventArgs drgevent)
		{
			if (drgevent.Data.GetDataPresent(typeof(SD.Color)))
			{
				// Any drag that carries a Color is accepted, and the effect is always Move.
				drgevent.Effect = System.Windows.Forms.DragDropEffects.Move;
			}
			else
				drgevent.Effect = System.Windows.Forms.DragDropEffects.None;
		}
			
		protected override void OnDragDrop(System.Windows.Forms.DragEventArgs drgevent)
		{
			if (drgevent.Data.GetDataPresent(typeof(SD.Color)))
			{
				this.Color = (SD.Color)drgevent.Data.GetData(typeof(SD.Color));
			}
		}

		private void colorTypeEditor_ColorChanged(object sender, SD.Color color)
		{
			this.Color = color;
		}


		#endregion

		protected override object GetService(Type serviceType)
		{
			// Returning this lets a UITypeEditor that is handed this control as its provider show
			// drop-downs and dialogs through the methods below.
			if (serviceType == typeof(IWindowsFormsEditorService))
				return this;

			return base.GetService (serviceType);
		}

		#region IServiceProvider Members

		object IServiceProvider.GetService(Type serviceType)
		{
			return this.GetService(serviceType);
		}

		#endregion


		#region IWindowsFormsEditorService Members

		Syncfusion.Windows.Forms.PopupControlContainer popupDropDown = null;

		public void DropDownControl(System.Windows.Forms.Control control)
		{
			popupDropDown = new Syncfusion.Windows.Forms.PopupControlContainer();
			popupDropDown.Size = control.Size;
			popupDropDown.Controls.Add(control);
			control.Dock = DockStyle.Fill;
			popupDropDown.Parent = this;

			popupDropDown.FakeFocus = true;
			popupDropDown.CloseUp += new Syncfusion.Windows.Forms.PopupClosedEventHandler(popupDropDown_CloseUp);
			// The popup's right edge lines up with the control's right edge, and the popup sits
			// just below the control.
			popupDropDown.ShowPopup(PointToScreen(
				new Point(ClientRectangle.Right - control.Width, ClientRectangle.Bottom)));

			// Pumping messages here keeps the call blocking until CloseDropDown sets the field to
			// null or the popup's handle is gone.
			while (popupDropDown != null && popupDropDown.Created)
				Application.DoEvents();
		}

		void popupDropDown_CloseUp(object sender, Syncfusion.Windows.Forms.PopupClosedEventArgs e)
		{
			((IWindowsFormsEditorService)this).CloseDropDown();
		}

		void System.Windows.Forms.Design.IWindowsFormsEditorService.CloseDropDown()
		{
			if (popupDropDown != null)
			{
				popupDropDown.HidePopup(Syncfusion.Windows.Forms.PopupCloseType.Done);
				
				// The editor's control is taken out before Dispose, because disposing a container
				// also disposes its child controls.
				while (popupDropDown.Controls.Count > 0)
					popupDropDown.Controls.RemoveAt(0);
				popupDropDown.Dispose();
				popupDropDown = null;
			}
		}
		public DialogResult ShowDialog(System.Windows.Forms.Form dialog)
		{
			// The control is passed as the dialog's owner.
			return dialog.ShowDialog(this);
		}

		#endregion
	}
}
