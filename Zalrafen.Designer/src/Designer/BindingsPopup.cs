using System;
using System.Drawing;
using System.Windows.Forms;
using Syncfusion.Windows.Forms;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Designer
{
	/// <summary>
	/// List of bindings shown in a PopupControlContainer, one line each ("source mode to target",
	/// the binding's text), the full text also as tool tip. A click on a line puts that binding
	/// into Tag and closes the popup; the popup's owner reads Tag on CloseUp (null: nothing
	/// picked). A read-only list only shows the bindings.
	/// </summary>
	internal class BindingsPopup : UserControl
	{
		const int MaxVisibleLines = 12;

		readonly ListBox list = new ListBox();
		readonly ToolTip toolTip;
		readonly bool readOnly;
		int toolTipIndex = -1;

		public BindingsPopup(ToolTip toolTip, VBinding[] bindings, VBinding selected, bool readOnly)
		{
			this.toolTip = toolTip;
			this.readOnly = readOnly;

			list.BorderStyle = BorderStyle.None;
			list.IntegralHeight = false;
			list.Dock = DockStyle.Fill;
			list.Items.AddRange(bindings);
			if (selected != null) list.SelectedItem = selected;
			list.MouseClick += new MouseEventHandler(list_MouseClick);
			list.MouseMove += new MouseEventHandler(list_MouseMove);
			list.KeyDown += new KeyEventHandler(list_KeyDown);
			Controls.Add(list);

			int width = 100;
			using (Graphics g = CreateGraphics())
				foreach (VBinding b in bindings)
					width = Math.Max(width, (int)g.MeasureString(b.ToString(), list.Font).Width + 8);
			Size = new Size(Math.Min(width, 600), list.ItemHeight * Math.Min(Math.Max(bindings.Length, 1), MaxVisibleLines) + 4);
		}

		void Pick(int index)
		{
			if (readOnly || index < 0 || index >= list.Items.Count) return;
			Tag = list.Items[index];
			PopupControlContainer container = Parent as PopupControlContainer;
			if (container != null) container.HidePopup();
		}

		void list_MouseClick(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left) Pick(list.IndexFromPoint(e.Location));
		}

		void list_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Enter) Pick(list.SelectedIndex);
		}

		void list_MouseMove(object sender, MouseEventArgs e)
		{
			int index = list.IndexFromPoint(e.Location);
			if (index == toolTipIndex || toolTip == null) return;
			toolTipIndex = index;
			toolTip.SetToolTip(list, index >= 0 ? list.Items[index].ToString() : null);
		}
	}
}
