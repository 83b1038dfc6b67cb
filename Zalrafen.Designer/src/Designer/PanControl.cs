using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Zalrafen.Designer
{
	/// <summary>
	/// Base of the editors whose content is larger than the window (property editor, content
	/// editor, stage editor). Content is drawn shifted by PanPosition; EditArea is the content's
	/// extent in screen pixels relative to that origin. The middle button drags the content, the
	/// wheel scrolls it (Shift: sideways), PageUp/PageDown scroll by ScrollPage. The pan is kept
	/// so that EditArea, with ScrollPadding round it, covers the window or lies fully inside it.
	/// The ViewStyle comes from the nearest parent that is an IStyleProvider, else the default.
	/// </summary>
	internal class PanControl : Control, ISupportInitialize
	{
		Point panPosition;
		Rectangle editArea;
		int scrollArrow = 10;
		int scrollPadding = 10;
		int scrollPage = 40;
		ViewStyle viewStyle;
		bool panning;
		Point panStart;
		Point panStartPosition;

		public PanControl()
		{
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
		}

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Point PanPosition
		{
			get { return panPosition; }
			set
			{
				Point p = Clamp(value);
				if (p == panPosition) return;
				panPosition = p;
				Invalidate();
				OnScrolled();
			}
		}

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Rectangle EditArea
		{
			get { return editArea; }
			set
			{
				editArea = value;
				PanPosition = panPosition;
			}
		}

		[DefaultValue(10)]
		public int ScrollArrow { get { return scrollArrow; } set { scrollArrow = value; } }

		[DefaultValue(10)]
		public int ScrollPadding { get { return scrollPadding; } set { scrollPadding = value; PanPosition = panPosition; } }

		[DefaultValue(40)]
		public int ScrollPage { get { return scrollPage; } set { scrollPage = value; } }

		private Point Clamp(Point p)
		{
			return new Point(
				Clamp(p.X, ClientSize.Width - scrollPadding - editArea.Right, scrollPadding - editArea.Left),
				Clamp(p.Y, ClientSize.Height - scrollPadding - editArea.Bottom, scrollPadding - editArea.Top));
		}

		private static int Clamp(int v, int a, int b)
		{
			return Math.Max(Math.Min(a, b), Math.Min(Math.Max(a, b), v));
		}

		/// <summary>Called after PanPosition changed.</summary>
		protected virtual void OnScrolled()
		{
		}

		/// <summary>Called when the style is first known and on each change of its colours.</summary>
		protected virtual void OnViewStyleChanged(ViewStyle viewStyle)
		{
			Invalidate();
		}

		private void ApplyStyle()
		{
			ViewStyle style = null;
			for (Control c = Parent; c != null && style == null; c = c.Parent)
			{
				IStyleProvider sp = c as IStyleProvider;
				if (sp != null) style = sp.Style;
			}
			if (style == null) style = viewStyle ?? new ViewStyle();
			if (style == viewStyle) return;
			if (viewStyle != null) viewStyle.StyleChanged -= new EventHandler(viewStyle_StyleChanged);
			viewStyle = style;
			viewStyle.StyleChanged += new EventHandler(viewStyle_StyleChanged);
			OnViewStyleChanged(viewStyle);
		}

		private void viewStyle_StyleChanged(object sender, EventArgs e)
		{
			OnViewStyleChanged(viewStyle);
		}

		public virtual void BeginInit()
		{
		}

		public virtual void EndInit()
		{
			ApplyStyle();
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			ApplyStyle();
			base.OnHandleCreated(e);
		}

		protected override void OnParentChanged(EventArgs e)
		{
			if (IsHandleCreated) ApplyStyle();
			base.OnParentChanged(e);
		}

		protected override void OnResize(EventArgs e)
		{
			PanPosition = panPosition;
			base.OnResize(e);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Middle)
			{
				panning = true;
				panStart = e.Location;
				panStartPosition = panPosition;
				Cursor = Cursors.SizeAll;
			}
			base.OnMouseDown(e);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			if (panning)
				PanPosition = new Point(panStartPosition.X + e.X - panStart.X, panStartPosition.Y + e.Y - panStart.Y);
			base.OnMouseMove(e);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			if (panning && e.Button == MouseButtons.Middle)
			{
				panning = false;
				Cursor = Cursors.Default;
			}
			base.OnMouseUp(e);
		}

		protected override void OnMouseWheel(MouseEventArgs e)
		{
			int step = e.Delta / 120 * scrollArrow * SystemInformation.MouseWheelScrollLines;
			if ((ModifierKeys & Keys.Shift) != 0)
				PanPosition = new Point(panPosition.X + step, panPosition.Y);
			else
				PanPosition = new Point(panPosition.X, panPosition.Y + step);
			base.OnMouseWheel(e);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (e.KeyCode == Keys.PageUp)
				PanPosition = new Point(panPosition.X, panPosition.Y + scrollPage);
			else if (e.KeyCode == Keys.PageDown)
				PanPosition = new Point(panPosition.X, panPosition.Y - scrollPage);
			base.OnKeyDown(e);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && viewStyle != null)
				viewStyle.StyleChanged -= new EventHandler(viewStyle_StyleChanged);
			base.Dispose(disposing);
		}
	}
}
