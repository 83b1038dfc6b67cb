using System;
using System.Collections.Generic;
using System.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Designer
{
    /// <summary>
    /// Undo history of a scene document: each entry is a serialized snapshot of the site taken
    /// before an action ran, named after that action. Holds at most the given number of entries;
    /// the oldest falls off.
    /// </summary>
    public class UndoBuffer
    {
        private readonly int capacity;
        private readonly LinkedList<KeyValuePair<string, byte[]>> entries = new LinkedList<KeyValuePair<string, byte[]>>();

        public UndoBuffer(int capacity)
        {
            this.capacity = Math.Max(1, capacity);
        }

        /// <summary>
        /// Name of the action the next Pop undoes; null when there is nothing to undo.
        /// </summary>
        public string UndoAction
        {
            get { return entries.Count == 0 ? null : entries.Last.Value.Key; }
        }

        public void Push(string action, VSite site)
        {
            if (site == null) return;
            using (MemoryStream ms = new MemoryStream())
            {
                new VBinaryFormatter().Serialize(ms, site);
                entries.AddLast(new KeyValuePair<string, byte[]>(action, ms.ToArray()));
            }
            while (entries.Count > capacity) entries.RemoveFirst();
        }

        /// <summary>
        /// Takes the newest snapshot off the history and returns it as a new instance.
        /// </summary>
        public object Pop()
        {
            if (entries.Count == 0) return null;
            byte[] data = entries.Last.Value.Value;
            entries.RemoveLast();
            using (MemoryStream ms = new MemoryStream(data))
            {
                return new VBinaryFormatter().Deserialize(ms);
            }
        }

        public void Clear()
        {
            entries.Clear();
        }
    }
}
