/*
 * Lists the video formats a pin advertises through IAMStreamConfig. Each entry holds the
 * capability index, its media type and the capability structure. The list is filled once at
 * construction by Pin.VideoConfigCaps and stays empty when the pin lacks the interface or reports
 * a structure size other than VideoStreamConfigCaps.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace Zalrafen.Video
{
    public sealed class VideoStreamConfigCapsCollection : ICollection, IEnumerable
    {
        private ArrayList list = new ArrayList();

        internal VideoStreamConfigCapsCollection(Pin pin)
        {
            DShowInternal.IAMStreamConfig streamConfig = pin.IPin as DShowInternal.IAMStreamConfig;
            if (streamConfig != null)
            {
                int count, size;
                streamConfig.GetNumberOfCapabilities(out count, out size);
                // The size must equal the managed VideoStreamConfigCaps layout. Otherwise the list
                // is left empty rather than reading caps of a different shape, such as audio
                // capability structures.
                if (count > 0 && size == Marshal.SizeOf(typeof(VideoStreamConfigCaps)))
                {
                    for (int i = 0; i < count; i++)
                    {
                        VideoStreamConfigCaps caps;
                        IntPtr mediaTypePtr;
                        streamConfig.GetStreamCaps(i, out mediaTypePtr, out caps);
                        // Copies the media type fields out of the returned pointer into a managed
                        // structure, and the entry keeps the index i that GetStreamCaps was called
                        // with.
                        DShowInternal.AM_MEDIA_TYPE mediaType = (DShowInternal.AM_MEDIA_TYPE)Marshal.PtrToStructure(mediaTypePtr, typeof(DShowInternal.AM_MEDIA_TYPE));
                        list.Add(new VideoStreamConfigCapsCollectionEntry(i, new MediaType(mediaType), caps));
                    }
                }
            }
        }

        /// <summary>
        /// An out-of-range index makes the underlying ArrayList throw.
        /// </summary>
        public VideoStreamConfigCapsCollectionEntry this[int index]
        {
            get { return (VideoStreamConfigCapsCollectionEntry)list[index]; }
        }

        public bool IsSynchronized
        {
            get { return false; }
        }

        public int Count
        {
            get { return list.Count; }
        }

        public void CopyTo(Array array, int index)
        {
            list.CopyTo(array, index);
        }

        public object SyncRoot
        {
            get { return this; }
        }

        public IEnumerator GetEnumerator()
        {
            return list.GetEnumerator();
        }
    }
}
