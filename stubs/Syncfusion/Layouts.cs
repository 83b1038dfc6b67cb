// Stand-in for Syncfusion's FlowLayout and GridLayout layout managers (Syncfusion.Tools.Windows),
// which no registry serves: components that arrange the children of their ContainerControl on
// each layout pass, in rows (flow) or in equal cells (grid).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Syncfusion.Windows.Forms.Tools
{
	/// <summary>A layout manager: lays out its container's children whenever the container lays out.</summary>
	public abstract class LayoutManager : Component
	{
		Control container;

		protected LayoutManager(IContainer components) { if (components != null) components.Add(this); }

		public Control ContainerControl
		{
			get { return container; }
			set
			{
				if (container != null)
					container.Layout -= container_Layout;
				container = value;
				if (container != null)
				{
					container.Layout += container_Layout;
					container.PerformLayout();
				}
			}
		}

		void container_Layout(object sender, LayoutEventArgs e) { LayoutContainer(); }

		public abstract void LayoutContainer();
	}

	public enum FlowAlignment { Near, Center, Far, ChildConstraints }

	/// <summary>Places the children in rows, left to right, wrapping at the container's width.</summary>
	public class FlowLayout : LayoutManager
	{
		public FlowLayout(IContainer components) : base(components) { }

		public FlowAlignment Alignment { get; set; }
		public int HGap { get; set; }
		public int VGap { get; set; }
		public int TopMargin { get; set; }
		public int BottomMargin { get; set; }
		public int HorzNearMargin { get; set; }
		public int HorzFarMargin { get; set; }

		public override void LayoutContainer()
		{
			Control c = ContainerControl;
			if (c == null)
				return;
			int width = c.ClientSize.Width - HorzNearMargin - HorzFarMargin;
			int y = TopMargin;
			var row = new List<Control>();
			int rowWidth = 0, rowHeight = 0;
			foreach (Control child in c.Controls)
			{
				if (!child.Visible)
					continue;
				if (row.Count > 0 && rowWidth + HGap + child.Width > width)
				{
					PlaceRow(row, rowWidth, width, y);
					y += rowHeight + VGap;
					row.Clear();
					rowWidth = rowHeight = 0;
				}
				rowWidth += (row.Count > 0 ? HGap : 0) + child.Width;
				rowHeight = Math.Max(rowHeight, child.Height);
				row.Add(child);
			}
			if (row.Count > 0)
				PlaceRow(row, rowWidth, width, y);
		}

		void PlaceRow(List<Control> row, int rowWidth, int width, int y)
		{
			int x = HorzNearMargin;
			if (Alignment == FlowAlignment.Center)
				x += Math.Max(0, (width - rowWidth) / 2);
			else if (Alignment == FlowAlignment.Far)
				x += Math.Max(0, width - rowWidth);
			foreach (Control child in row)
			{
				child.Location = new Point(x, y);
				x += child.Width + HGap;
			}
		}
	}

	/// <summary>Places the participating children in Rows by Columns equal cells, in child order.</summary>
	public class GridLayout : LayoutManager
	{
		readonly Dictionary<Control, bool> participates = new Dictionary<Control, bool>();
		readonly Dictionary<Control, Size> minimumSizes = new Dictionary<Control, Size>();
		readonly Dictionary<Control, Size> preferredSizes = new Dictionary<Control, Size>();

		public GridLayout(IContainer components) : base(components) { Rows = 1; Columns = 1; }

		public int Rows { get; set; }
		public int Columns { get; set; }
		public int HGap { get; set; }
		public int VGap { get; set; }

		public void SetParticipateInLayout(Control control, bool value) { participates[control] = value; }
		public bool GetParticipateInLayout(Control control) { bool v; return !participates.TryGetValue(control, out v) || v; }
		public void SetMinimumSize(Control control, Size size) { minimumSizes[control] = size; }
		public void SetPreferredSize(Control control, Size size) { preferredSizes[control] = size; }

		public override void LayoutContainer()
		{
			Control c = ContainerControl;
			if (c == null || Rows <= 0 || Columns <= 0)
				return;
			var children = new List<Control>();
			foreach (Control child in c.Controls)
				if (child.Visible && GetParticipateInLayout(child))
					children.Add(child);
			Rectangle area = c.DisplayRectangle;
			int cellW = (area.Width - HGap * (Columns - 1)) / Columns;
			int cellH = (area.Height - VGap * (Rows - 1)) / Rows;
			for (int i = 0; i < children.Count && i < Rows * Columns; i++)
			{
				int row = i / Columns, col = i % Columns;
				Size min;
				minimumSizes.TryGetValue(children[i], out min);
				children[i].Bounds = new Rectangle(area.X + col * (cellW + HGap), area.Y + row * (cellH + VGap), Math.Max(cellW, min.Width), Math.Max(cellH, min.Height));
			}
		}
	}
}
