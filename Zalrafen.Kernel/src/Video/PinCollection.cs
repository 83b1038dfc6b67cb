/*
 * Takes a fixed array snapshot of a filter's pins by pulling them one at a time from IEnumPins
 * until none is fetched. Indexers search the array by position, name, category or direction; apart
 * from the position indexer, each returns the first match or null. ICollection is implemented over
 * the array and reports that it is not synchronized.
 */
using System;
using System.Collections;

namespace Zalrafen.Video
{
    public sealed class PinCollection : ICollection, IEnumerable
    {
        private Pin[] pins;
        private BaseFilter baseFilter;

        public BaseFilter Filter
        {
            get { return baseFilter; }
        }

        internal PinCollection(BaseFilter baseFilter)
        {
            ArrayList list = new ArrayList();
            DShowInternal.IEnumPins enumPins;
            // Requires the filter's IBaseFilter to be set, which BaseFilter.Init does before it
            // creates this collection.
            baseFilter.IBaseFilter.EnumPins(out enumPins);
            while (true)
            {
                DShowInternal.IPin pin;
                int fetched;
                // Fetches one pin per call; a fetched count of 0 means the enumeration is
                // exhausted and ends the loop.
                enumPins.Next(1, out pin, out fetched);
                if (fetched == 0)
                    break;

                // A pin whose construction throws is left out, so one bad pin does not abort the
                // whole collection. The indices of the remaining pins shift down as a result.
                try
                {
                    list.Add(new Pin(baseFilter, pin));
                }
                catch
                {
                    //pins that cannot be queried are skipped
                }
            }
            pins = (Pin[])list.ToArray(typeof(Pin));
            this.baseFilter = baseFilter;
        }

        /// <summary>
        /// Throws for an out-of-range index, whereas the other indexers return null when nothing
        /// matches.
        /// </summary>
        public Pin this[int index]
        {
            get { return pins[index]; }
        }

        /// <summary>
        /// Compares names with ordinal, case-sensitive string equality and returns the first match.
        /// </summary>
        public Pin this[string name]
        {
            get
            {
                for (int i = 0; i < pins.Length; i++)
                {
                    if (pins[i].Name == name)
                        return pins[i];
                }
                return null;
            }
        }

        /// <summary>
        /// Unknown matches every pin whose category GUID was not recognized, and the first such pin
        /// is returned.
        /// </summary>
        public Pin this[PinCategory category]
        {
            get
            {
                for (int i = 0; i < pins.Length; i++)
                {
                    if (pins[i].Category == category)
                        return pins[i];
                }
                return null;
            }
        }

        public Pin this[PinDirection direction]
        {
            get { return this[direction, 0]; }
        }

        /// <summary>
        /// index counts only pins of the given direction. With pins [In, Out, In] and index 1, the
        /// first In leaves index at 0, Out is skipped, and the second In drives it to -1, so
        /// pins[2] is returned. Null is returned when there are too few matches.
        /// </summary>
        public Pin this[PinDirection direction, int index]
        {
            get
            {
                for (int i = 0; i < pins.Length; i++)
                {
                    if (pins[i].Direction == direction)
                    {
                        if (--index < 0)
                            return pins[i];
                    }
                }
                return null;
            }
        }

        public Pin Capture
        {
            get { return this[PinCategory.Capture]; }
        }

        public bool HasCapture
        {
            get { return this[PinCategory.Capture] != null; }
        }

        public bool IsSynchronized
        {
            get { return false; }
        }

        public int Count
        {
            get { return pins.Length; }
        }

        public void CopyTo(Array array, int index)
        {
            pins.CopyTo(array, index);
        }

        public object SyncRoot
        {
            // The collection itself serves as the lock object.
            get { return this; }
        }

        public IEnumerator GetEnumerator()
        {
            return pins.GetEnumerator();
        }

        public override string ToString()
        {
            return string.Format("{0} Pins", Count);
        }
    }
}
