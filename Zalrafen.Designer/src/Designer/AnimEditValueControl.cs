using System;
using System.Drawing;
using System.Windows.Forms;

namespace Zalrafen.Designer
{
	/// <summary>
	/// Tool strip field of the animation editor showing a caption (Text) and a value
	/// (TextValue). Dragging it sideways reports the distance from the press point through
	/// Moving, ten units a pixel (a hundred units make one step of the edited value), between
	/// StartMoving and EndMoving; a click without drag opens a text box over it, announced by
	/// Editing and ended by Edit.
	/// </summary>
	public class AnimEditValueControl : ToolStripItem
	{
		const int DragThreshold = 2;
		const int UnitsPerPixel = 10;

		string textValue = "";
		bool hot;
		bool pressed;
		bool moving;
		int startX;
		LabelEdit labelEdit;

		public event EventHandler StartMoving;
		public event MovingEventHandler Moving;
		public event EventHandler EndMoving;
		public event EventHandler HotChanged;
		internal event LabelEditHandler Edit;
		public event EventHandler Editing;

		public string TextValue
		{
			get { return textValue; }
			set { textValue = value ?? ""; Invalidate(); }
		}

		/// <summary>Whether the mouse is over the field.</summary>
		public bool Hot { get { return hot; } }

		void SetHot(bool value)
		{
			if (hot == value) return;
			hot = value;
			Invalidate();
			if (HotChanged != null) HotChanged(this, EventArgs.Empty);
		}

		protected override void OnMouseEnter(EventArgs e)
		{
			SetHot(true);
			base.OnMouseEnter(e);
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			SetHot(false);
			base.OnMouseLeave(e);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
			{
				pressed = true;
				moving = false;
				startX = e.X;
			}
			base.OnMouseDown(e);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			if (pressed)
			{
				int dx = e.X - startX;
				if (!moving && Math.Abs(dx) > DragThreshold)
				{
					moving = true;
					if (StartMoving != null) StartMoving(this, EventArgs.Empty);
				}
				if (moving && Moving != null) Moving(this, dx * UnitsPerPixel);
			}
			base.OnMouseMove(e);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			if (pressed && e.Button == MouseButtons.Left)
			{
				pressed = false;
				if (moving)
				{
					moving = false;
					if (EndMoving != null) EndMoving(this, EventArgs.Empty);
				}
				else
				{
					BeginEdit();
				}
			}
			base.OnMouseUp(e);
		}

		void BeginEdit()
		{
			if (Owner == null || labelEdit != null) return;
			if (Editing != null) Editing(this, EventArgs.Empty);
			labelEdit = new LabelEdit(Owner, ForeColor, BackColor, ValueRect(Bounds), textValue,
				new LabelEditHandler(labelEdit_Done), null, HorizontalAlignment.Right, false);
		}

		void labelEdit_Done(object sender, LabelEditEventArgs e)
		{
			labelEdit = null;
			if (Edit != null) Edit(this, e);
		}

		/// <summary>The value takes the field's right part, left of it stands the caption.</summary>
		Rectangle ValueRect(Rectangle r)
		{
			int captionWidth = string.IsNullOrEmpty(Text) ? 0 : TextRenderer.MeasureText(Text, Font).Width;
			return new Rectangle(r.X + captionWidth, r.Y + 1, Math.Max(1, r.Width - captionWidth - 2), r.Height - 2);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			Rectangle r = new Rectangle(Point.Empty, Size);
			Rectangle v = ValueRect(r);
			using (Brush back = new SolidBrush(BackColor))
				g.FillRectangle(back, v);
			if (!string.IsNullOrEmpty(Text))
				TextRenderer.DrawText(g, Text, Font, new Rectangle(r.X, r.Y, v.X - r.X, r.Height), SystemColors.GrayText,
					TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
			TextRenderer.DrawText(g, textValue, Font, v, Enabled ? ForeColor : SystemColors.GrayText,
				TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
			if (hot && Enabled)
				ControlPaint.DrawBorder(g, v, SystemColors.Highlight, ButtonBorderStyle.Solid);
		}
	}
}
