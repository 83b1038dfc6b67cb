using System;
using System.Collections.ObjectModel;

namespace Zalrafen.Designer.Shared
{
    /// <summary>
    /// Keeps the owning manager informed of every change: each insert, replace, remove and clear
    /// raises OnCommandAdded or OnCommandRemoved for the command involved.
    /// </summary>
    public class UnifiedCommandCollection : Collection<UnifiedCommand>
    {
        private UnifiedCommandManager m_parent;

        /// <summary>
        /// Initializes a new instance of the <see cref="UnifiedCommandCollection"/> class.
        /// </summary>
        /// <param name="parent">The parent.</param>
        public UnifiedCommandCollection(UnifiedCommandManager parent)
        {
            if (parent == null)
            {
                // A collection without a parent could not pass on changes, so construction fails
                // at once rather than at the first insert.
                throw new ArgumentNullException();
            }
            
            m_parent = parent;
        }

        /// <summary>
        /// Adds a range of commands to the collection.
        /// </summary>
        /// <param name="commands">A list of commands.</param>
        public void AddRange(UnifiedCommand[] commands)
        {
            if (commands == null)
            {
                // A null array adds nothing and raises no notifications.
                return;
            }

            foreach (UnifiedCommand command in commands)
            {
                // Each command goes through InsertItem, so the manager hears of them one at a
                // time, in array order.
                Add(command);
            }
        }

        protected override void ClearItems()
        {
            // Clearing one item at a time routes each command through RemoveItem, so the manager
            // is told of every removal; an empty list raises nothing.
            while (Items.Count > 0)
                RemoveItem(0);
        }

        /// <summary>
        /// Inserts an element into the <see cref="T:System.Collections.ObjectModel.Collection`1"></see> at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index at which <paramref name="item">item</paramref> should be inserted.</param><param name="item">The object to insert. The value can be null for reference types.</param><exception cref="T:System.ArgumentOutOfRangeException"><paramref name="index">index</paramref> is less than zero.-or-<paramref name="index">index</paramref> is greater than <see cref="P:System.Collections.ObjectModel.Collection`1.Count"></see>.</exception>
        protected override void InsertItem(int index, UnifiedCommand item)
        {
            base.InsertItem(index, item);

            m_parent.OnCommandAdded(item);
        }

        /// <summary>
        /// Replaces the element at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index of the element to replace.</param><param name="item">The new value for the element at the specified index. The value can be null for reference types.</param><exception cref="T:System.ArgumentOutOfRangeException"><paramref name="index">index</paramref> is less than zero.-or-<paramref name="index">index</paramref> is greater than <see cref="P:System.Collections.ObjectModel.Collection`1.Count"></see>.</exception>
        protected override void SetItem(int index, UnifiedCommand item)
        {
            // The outgoing command is reported before the slot is overwritten, since this[index]
            // already holds the new item afterwards.
            m_parent.OnCommandRemoved(this[index]);

            base.SetItem(index, item);

            m_parent.OnCommandAdded(item);
        }

        /// <summary>
        /// Removes the element at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index of the element to remove.</param><exception cref="T:System.ArgumentOutOfRangeException"><paramref name="index">index</paramref> is less than zero.-or-<paramref name="index">index</paramref> is greater than <see cref="P:System.Collections.ObjectModel.Collection`1.Count"></see>.</exception>
        protected override void RemoveItem(int index)
        {
            // The command is read while still at index, before base.RemoveItem shifts later items
            // down.
            m_parent.OnCommandRemoved(this[index]);

            base.RemoveItem(index);
        }
    }
}
