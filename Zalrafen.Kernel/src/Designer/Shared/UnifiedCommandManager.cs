/*
 * Keeps a two-way link between tool strip items and commands. SetCommand records each binding both
 * in a dictionary and in the command's own Items list, and hooks the item's Click so that clicks
 * reach item_Click. item_Click executes the bound command only while that command is enabled. When
 * a command is removed from the collection, all of its items are unbound through SetCommand.
 * AdjustToolTips copies a menu item's shortcut onto the other items of the same command.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace Zalrafen.Designer.Shared
{
    /// <summary>
    /// Binds tool strip items to the <see cref="UnifiedCommand"/>s of its <see cref="Commands"/>.
    /// </summary>
    public class UnifiedCommandManager : Component
    {
        private readonly UnifiedCommandCollection commands;
        private readonly Dictionary<ToolStripItem, UnifiedCommand> bindings = new Dictionary<ToolStripItem, UnifiedCommand>();

        public UnifiedCommandManager()
        {
            commands = new UnifiedCommandCollection(this);
        }

        public UnifiedCommandManager(IContainer container) : this()
        {
            if (container != null)
                container.Add(this);
        }

        public UnifiedCommandCollection Commands
        {
            get { return commands; }
        }

        /// <summary>Binds the item to the command; null unbinds it.</summary>
        public void SetCommand(ToolStripItem item, UnifiedCommand command)
        {
            UnifiedCommand old = GetCommand(item);
            // Returning early when an item is rebound to its own command keeps its Click handler
            // from being attached a second time.
            if (old == command)
                return;
            if (old != null)
            {
                old.Items.Remove(item);
                bindings.Remove(item);
                // Without unhooking here, an item moved from one command to another would carry
                // two Click handlers and execute twice.
                item.Click -= item_Click;
            }
            if (command != null)
            {
                command.Items.Add(item);
                bindings[item] = command;
                item.Click += item_Click;
                command.Update(item);
            }
        }

        public UnifiedCommand GetCommand(ToolStripItem item)
        {
            UnifiedCommand command;
            // The null check avoids the dictionary throwing on a null key, for example when
            // item_Click gets a sender that is not a ToolStripItem.
            return item != null && bindings.TryGetValue(item, out command) ? command : null;
        }

        /// <summary>
        /// Gives every bound item the shortcut of a menu item bound to the same command in its
        /// tool tip.
        /// </summary>
        public void AdjustToolTips()
        {
            foreach (UnifiedCommand command in commands)
            {
                Keys keys = Keys.None;
                // If several menu items of one command have shortcuts, the last one in Items wins.
                foreach (ToolStripItem item in command.Items)
                    if (item is ToolStripMenuItem && ((ToolStripMenuItem)item).ShortcutKeys != Keys.None)
                        keys = ((ToolStripMenuItem)item).ShortcutKeys;
                if (keys == Keys.None)
                    continue;
                foreach (ToolStripItem item in command.Items)
                    if (!(item is ToolStripMenuItem))
                        UnifiedCommand.AdjustToolTip(item, keys);
            }
        }

        internal void OnCommandAdded(UnifiedCommand command)
        {
            if (command != null)
                command.Update();
        }

        internal void OnCommandRemoved(UnifiedCommand command)
        {
            if (command == null)
                return;
            // The copy is needed because SetCommand removes each item from command.Items during
            // the loop.
            foreach (ToolStripItem item in command.Items.ToArray())
                SetCommand(item, null);
        }

        private void item_Click(object sender, EventArgs e)
        {
            UnifiedCommand command = GetCommand(sender as ToolStripItem);
            if (command != null && command.Enabled)
                command.PerformExecute(sender);
        }
    }
}
