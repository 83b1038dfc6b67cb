using System;
using System.Drawing;
using System.Windows.Forms;

using Zalrafen.Kernel;

namespace IxsaZa.Edit
{
    /// <summary>
    /// Base of the machine config pages of plain values (MC_MachineId, MC_Timing, MC_Remoting*): group
    /// boxes as wide as MC_VideoOut's, one row per value. A page fills its controls from its section in
    /// UpdateAll and writes them back in Store, which runs when ConfigForm deactivates the page.
    /// </summary>
    public abstract class MC_Page<T> : UserControl, IConfigEditor where T : CFG_Base
    {
        protected T cfg = null;
        readonly ToolTip toolTip1 = new ToolTip();
        GroupBox group = null;
        int top = 0;

        protected MC_Page()
        {
            this.Size = new Size(272, 268);
        }

        protected abstract void UpdateAll();
        protected abstract void Store();

        #region Layout

        /// <summary>Starts a group box below the previous one; the rows that follow go into it.</summary>
        protected void AddGroup(string text)
        {
            if (group != null) top = group.Bottom + 2;
            group = new GroupBox { Text = text, Location = new Point(0, top), Size = new Size(269, 20) };
            this.Controls.Add(group);
        }

        T2 AddRow<T2>(T2 control, string label, string tip) where T2 : Control
        {
            int y = group.Height - 3;
            if (label != null)
            {
                group.Controls.Add(new Label { Text = label, AutoSize = true, Location = new Point(6, y + 3) });
                control.Location = new Point(126, y);
                control.Width = 137;
            }
            else
            {
                control.Location = new Point(11, y);
            }
            toolTip1.SetToolTip(control, tip);
            group.Controls.Add(control);
            group.Height = y + 29;
            return control;
        }

        protected CheckBox AddCheck(string text, string tip)
        {
            return AddRow(new CheckBox { Text = text, AutoSize = true, UseVisualStyleBackColor = true }, null, tip);
        }

        protected NumericUpDown AddNumber(string label, int min, int max, string tip)
        {
            return AddRow(new NumericUpDown { Minimum = min, Maximum = max, TextAlign = HorizontalAlignment.Center }, label, tip);
        }

        protected TextBox AddText(string label, string tip)
        {
            return AddRow(new TextBox(), label, tip);
        }

        protected ComboBox AddChoice(string label, string[] items, string tip)
        {
            ComboBox box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            box.Items.AddRange(items);
            return AddRow(box, label, tip);
        }

        #endregion

        #region IConfigEditor Members

        public void Activate(object data)
        {
            if (!(data is T)) throw new ArgumentException("No Config Data");
            cfg = (T)data;
            UpdateAll();
        }

        public void Reset()
        {
            if (cfg != null)
            {
                cfg.Reset();
                UpdateAll();
            }
        }

        public object Deactivate()
        {
            Store();
            return cfg;
        }

        #endregion
    }
}
