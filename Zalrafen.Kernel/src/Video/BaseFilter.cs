/*
 * Wraps one DirectShow filter's COM interface together with a display name and a snapshot of the
 * filter's pins. Init stores the interface and then builds a PinCollection by enumerating that
 * interface's pins, and RescanPins replaces the snapshot with a fresh enumeration. Property-page
 * GUIDs come from ISpecifyPropertyPages and feed a PropertyDialog. Save writes the filter's
 * persisted state through IPersistStream into a .NET stream wrapped as a ComStream.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Zalrafen.Video
{
    public class BaseFilter
    {
        private DShowInternal.IBaseFilter baseFilter;
        private string friendlyName;
        private PinCollection pins;

        internal DShowInternal.IBaseFilter IBaseFilter
        {
            get { return baseFilter; }
        }

        public string FriendlyName
        {
            get { return friendlyName; }
        }

        public PinCollection Pins
        {
            get { return pins; }
        }

        /// <summary>
        /// Leaves baseFilter and pins null, so Pins and IBaseFilter return null until Init runs.
        /// </summary>
        internal BaseFilter()
        {
        }

        public bool HasVideoControl
        {
            get { return baseFilter is DShowInternal.IAMVideoControl; }
        }

        internal BaseFilter(DShowInternal.IBaseFilter baseFilter, string friendlyName)
        {
            Init(baseFilter);
            this.friendlyName = friendlyName;
        }

        /// <summary>
        /// baseFilter must be assigned before the PinCollection is built, because the collection's
        /// constructor calls EnumPins on this filter's IBaseFilter.
        /// </summary>
        internal void Init(DShowInternal.IBaseFilter baseFilter)
        {
            this.baseFilter = baseFilter;
            pins = new PinCollection(this);
        }

        /// <summary>
        /// Builds a new snapshot; Pin objects taken from the previous collection stay tied to the
        /// old enumeration.
        /// </summary>
        public void RescanPins()
        {
            pins = new PinCollection(this);
        }

        public void ShowPropertyDialog(System.Windows.Forms.Form parent)
        {
            PropertyDialog dialog = new PropertyDialog(this);
            dialog.AddPages(baseFilter, GetPropertyPages(baseFilter));
            dialog.ShowPages(parent);
        }

        public Guid[] GetPropertyPages()
        {
            return GetPropertyPages(baseFilter);
        }

        /// <summary>
        /// Returns an empty array when the filter does not implement ISpecifyPropertyPages, so
        /// callers need no null check.
        /// </summary>
        private static Guid[] GetPropertyPages(object filter)
        {
            DShowInternal.ISpecifyPropertyPages pages = filter as DShowInternal.ISpecifyPropertyPages;

            if (pages == null)
                return new Guid[0];

            DShowInternal.CAUUID caGuid;
            pages.GetPages(out caGuid);

            Guid[] guids = new Guid[caGuid.Count];
            // The pointer is held as 64 bits, so this holds in both 32-bit and 64-bit processes.
            long caGuidPtr = ((IntPtr)caGuid.ElementsPtr).ToInt64();
            for (int i = 0; i < caGuid.Count; i++)
            {
                // Each GUID takes 16 bytes, so element i is read at ElementsPtr + 16 × i; for
                // example, i = 2 reads at offset 32.
                guids[i] = (Guid)Marshal.PtrToStructure(new IntPtr(caGuidPtr + i * 16L), typeof(Guid));
            }
            return guids;
        }

        public override string ToString()
        {
            return friendlyName;
        }

        /// <summary>
        /// Does nothing when the filter lacks IPersistStream; the true argument is the
        /// IPersistStream clear-dirty flag.
        /// </summary>
        public void Save(Stream stream)
        {
            DShowInternal.IPersistStream persist = IBaseFilter as DShowInternal.IPersistStream;
            if (persist != null)
            {
                using (ComStream comStream = new ComStream(stream))
                {
                    persist.Save(comStream, true);
                }
            }
        }
    }
}
