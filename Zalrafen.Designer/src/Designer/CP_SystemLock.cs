/*
 * Edits the system lock section as one settings page. A list view holds one row per serial with
 * the access it has, a number box and an access list add new rows, and two SignSceneList controls
 * hold when scenes are locked and when the Designer asks first. The rows are the working copy:
 * each row's text is the serial, its Tag is the SysLockAccess value, and its second column only
 * shows that value's name. Deactivate rebuilds the section's parallel Serials and Access arrays
 * from the rows, in order, and returns the section. Activate and Reset rebuild the rows from those
 * arrays.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Zalrafen.Kernel;
using static Zalrafen.Kernel.Sys.ProjectConfig;

namespace Zalrafen.Designer
{
    /// <summary>
    /// Config page for the system lock (CFG_SystemLock): the serials of the systems that the project's published
    /// scenes are locked to, each with where it may run them, when scenes are locked, and in which exports the
    /// Designer asks first.
    /// </summary>
    [Description("The serials of the systems that the project's published scenes are locked to")]
    public class CP_SystemLock : UserControl, IConfigEditor
    {
        // In the order of SysLockAccess's values: DesOnly, DesRT, RT.
        static readonly string[] AccessNames = { "Designer only", "Designer and runtime", "Runtime" };

        private ListView lvSerials;
        private NumericUpDown nudSerial;
        private ComboBox cbAccess;
        private Button btAdd;
        private Button btRemove;
        private SignSceneList lWhen;
        private SignSceneList lAsk;
        private CFG_SystemLock systemLock;

        public CP_SystemLock()
        {
            this.Controls.Add(new Label { Location = new Point(8, 8), Size = new Size(256, 16), Text = "Serials" });
            this.lvSerials = new ListView { Location = new Point(8, 26), Size = new Size(256, 80), Name = "lvSerials", View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
            this.lvSerials.Columns.Add("Serial", 120);
            this.lvSerials.Columns.Add("Runs in", 130);
            // The box allows 0 up to long.MaxValue with no decimals, so its value always converts
            // to long.
            this.nudSerial = new NumericUpDown { Location = new Point(8, 112), Size = new Size(100, 20), Name = "nudSerial", Maximum = long.MaxValue };
            this.cbAccess = new ComboBox { Location = new Point(112, 112), Size = new Size(152, 21), Name = "cbAccess", DropDownStyle = ComboBoxStyle.DropDownList };
            this.cbAccess.Items.AddRange(AccessNames);
            // New rows default to runtime access.
            this.cbAccess.SelectedIndex = (int)SysLockAccess.RT;
            this.btAdd = new Button { Location = new Point(108, 138), Size = new Size(75, 23), Name = "btAdd", Text = "Add", UseVisualStyleBackColor = true };
            this.btAdd.Click += new EventHandler(this.btAdd_Click);
            this.btRemove = new Button { Location = new Point(189, 138), Size = new Size(75, 23), Name = "btRemove", Text = "Remove", UseVisualStyleBackColor = true };
            this.btRemove.Click += new EventHandler(this.btRemove_Click);
            this.Controls.Add(new Label { Location = new Point(8, 168), Size = new Size(256, 16), Text = "Lock scenes when" });
            this.lWhen = new SignSceneList(false) { Location = new Point(8, 186), Size = new Size(256, 68), Name = "lWhen" };
            this.Controls.Add(new Label { Location = new Point(8, 258), Size = new Size(256, 16), Text = "Ask before locking when" });
            this.lAsk = new SignSceneList(true) { Location = new Point(8, 276), Size = new Size(256, 36), Name = "lAsk" };
            this.Controls.AddRange(new Control[] { this.lvSerials, this.nudSerial, this.cbAccess, this.btAdd, this.btRemove, this.lWhen, this.lAsk });
            this.Name = "CP_SystemLock";
            this.Size = new Size(272, 316);
        }

        private void AddSerial(long serial, SysLockAccess access)
        {
            // The access value travels in Tag, so Deactivate never has to map the shown name back.
            // The name comes from AccessNames, indexed by the enum's number.
            var item = new ListViewItem(serial.ToString()) { Tag = access };
            item.SubItems.Add(AccessNames[(int)access]);
            lvSerials.Items.Add(item);
        }

        private void btAdd_Click(object sender, EventArgs e)
        {
            // Duplicates are not checked, so adding the same serial twice gives two rows.
            AddSerial((long)nudSerial.Value, (SysLockAccess)cbAccess.SelectedIndex);
        }

        private void btRemove_Click(object sender, EventArgs e)
        {
            // MultiSelect is off, so this removes at most the one selected row. With no row
            // selected, nothing changes.
            foreach (ListViewItem item in lvSerials.SelectedItems)
                lvSerials.Items.Remove(item);
        }

        public void Activate(object data)
        {
            if (!(data is CFG_SystemLock))
                throw new ArgumentException("No Config Data");
            systemLock = (CFG_SystemLock)data;
            UpdateAll();
        }

        public void Reset()
        {
            // Before any Activate there is no section to reset.
            if (systemLock != null)
            {
                systemLock.Reset();
                UpdateAll();
            }
        }

        public object Deactivate()
        {
            // Both arrays are built from this one row order, so Serials[i] and Access[i] stay
            // paired. For example, a row with text 12345 and Tag RT gives Serials[k] = 12345 and
            // Access[k] = RT.
            var items = lvSerials.Items.Cast<ListViewItem>().ToArray();
            // The row text was written by long.ToString, so parsing it gives the serial back.
            systemLock.Serials = items.Select(i => long.Parse(i.Text)).ToArray();
            systemLock.Access = items.Select(i => (SysLockAccess)i.Tag).ToArray();
            systemLock.When = lWhen.Value;
            systemLock.Ask = lAsk.Value;
            return systemLock;
        }

        private void UpdateAll()
        {
            // Clearing first keeps Reset or a second Activate from adding the rows twice.
            lvSerials.Items.Clear();
            long[] serials = systemLock.Serials;
            SysLockAccess[] access = systemLock.Access;
            // The two arrays are read pairwise by index, giving one row per serial.
            for (int i = 0; i < serials.Length; i++)
                AddSerial(serials[i], access[i]);
            lWhen.Value = systemLock.When;
            lAsk.Value = systemLock.Ask;
        }
    }
}
