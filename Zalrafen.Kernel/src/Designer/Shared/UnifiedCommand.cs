using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace Zalrafen.Designer.Shared
{
    /// <summary>
    /// One command shared by several tool strip items (menu entry, toolbar button, ...). Its
    /// Enabled, Visible and Checked state is shown on every bound item, and a click on any of them
    /// raises Execute with the command as sender and a <see cref="SenderEventArgs"/> naming the item.
    /// </summary>
    public class UnifiedCommand : Component
    {
        private bool enabled = true;
        private bool visible = true;
        private CheckState checkState = CheckState.Unchecked;
        internal readonly List<ToolStripItem> Items = new List<ToolStripItem>();

        public UnifiedCommand() { }

        public UnifiedCommand(IContainer container)
        {
            if (container != null)
                container.Add(this);
        }

        public string CommandName { get; set; }
        public string CommandDescription { get; set; }

        public event EventHandler Execute;

        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; Update(); }
        }

        public bool Visible
        {
            get { return visible; }
            set { visible = value; Update(); }
        }

        public bool Checked
        {
            get { return checkState != CheckState.Unchecked; }
            set { CheckState = value ? CheckState.Checked : CheckState.Unchecked; }
        }

        public CheckState CheckState
        {
            get { return checkState; }
            set { checkState = value; Update(); }
        }

        /// <summary>Raises Execute as if <paramref name="item"/> had been clicked.</summary>
        internal void PerformExecute(object item)
        {
            if (Execute != null)
                Execute(this, new SenderEventArgs(item));
        }

        internal void Update()
        {
            foreach (ToolStripItem item in Items)
                Update(item);
        }

        internal void Update(ToolStripItem item)
        {
            item.Enabled = enabled;
            item.Visible = visible;
            if (item is ToolStripButton)
                ((ToolStripButton)item).CheckState = checkState;
            else if (item is ToolStripMenuItem)
                ((ToolStripMenuItem)item).CheckState = checkState;
        }

        /// <summary>The display text of a shortcut, e.g. "Ctrl+Shift+S".</summary>
        public static string GetShortCutText(Keys keys)
        {
            return TypeDescriptor.GetConverter(typeof(Keys)).ConvertToString(keys);
        }

        /// <summary>The text followed by its shortcut, e.g. "Undo (Ctrl+Z)".</summary>
        public static string GetShortCutText(string text, Keys keys)
        {
            if (keys == Keys.None)
                return text;
            return string.Format("{0} ({1})", text, GetShortCutText(keys));
        }

        /// <summary>Shows the shortcut in the item's tool tip.</summary>
        public static void AdjustToolTip(ToolStripItem item, Keys keys)
        {
            item.AutoToolTip = false;
            item.ToolTipText = GetShortCutText(item.Text, keys);
        }
    }
}
