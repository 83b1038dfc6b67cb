/*
 * Keeps RepItem objects in an ArrayList. Items can be found by position or by name, and only code
 * in the same assembly can add or remove them. Serialize writes version 1 and then the items as
 * one array. Deserialize reads that array into a holding field, and OnDeserialization must run
 * afterwards to turn it back into the list.
 */
using System;
using System.Collections;
using System.Runtime.Serialization;

using Zalrafen.Kernel.IO;

namespace Zalrafen.Repository
{
    public sealed class RepItemCollection : ICollection, IVSerializable, IDeserializationCallback
    {
        ArrayList items;
        object[] _items;

        internal RepItemCollection()
        {
            items = new ArrayList();
        }

        public RepItem this[string name]
        {
            get
            {
                // A null name returns null without searching.
                if (name == null)
                    return null;
                else
                {
                    // Checks items in list order, ignoring case, so the first match wins when
                    // names repeat; no match returns null.
                    foreach (RepItem i in items)
                        if (String.Compare(i.name, name, true) == 0)
                            return i;
                    return null;
                }
            }
        }
        public RepItem this[int index]
        {
            get
            {
                // An index outside 0 to Count - 1 throws from the ArrayList.
                return (RepItem)items[index];
            }
        }

        #region Implementation specific code

        internal void Add(RepItem repItem)
        {
            items.Add(repItem);
        }
        internal void Remove(RepItem repItem)
        {
            items.Remove(repItem);
        }

        #endregion

        #region ICollection Members

        public bool IsSynchronized
        {
            get { return false; }
        }

        public int Count
        {
            get { return items.Count; }
        }

        public void CopyTo(Array array, int index)
        {
            items.CopyTo(array, index);
        }

        public object SyncRoot
        {
            // IsSynchronized is false, so callers that share the collection lock this object
            // themselves.
            get { return this; }
        }

        #endregion

        #region IEnumerable Members

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        #endregion

        #region IVSerializable Members

        public void Serialize(ISerializer serializer, StreamingContext context)
        {
            serializer.WriteVersion(1);

            serializer.Write(items.ToArray());
        }

        public void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            deserializer.ReadVersion(1);

            // The list is not rebuilt here; the array waits in _items until OnDeserialization.
            _items = (object[])deserializer.ReadObject();
        }

        #endregion

        #region IDeserializationCallback Members

        public void OnDeserialization(object sender)
        {
            items = new ArrayList(_items);

            // Drops the holding array once its items are copied into the new list.
            _items = null;
        }

        #endregion
    }
}
