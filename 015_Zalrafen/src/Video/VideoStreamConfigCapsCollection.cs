/*
 * Lists a pin's stream capabilities, pairing each capability index with its media type and its
 * capability structure. An empty collection results when the pin's interface does not support
 * IAMStreamConfig, when there are no capabilities, or when the reported capability size differs
 * from the marshaled size of VideoStreamConfigCaps. Unlike MediaTypeCollection, errors from these
 * calls are not caught here.
 */
namespace Zalrafen.Video
{
	#region Using

	using System;
	using System.Collections;
	using System.Runtime.InteropServices;

	#endregion

	public sealed class VideoStreamConfigCapsCollection : ICollection
	{
		private ArrayList list = new ArrayList ();

		#region Internal
		
		internal VideoStreamConfigCapsCollection (Pin pin)
		{
			DShowInternal.IAMStreamConfig sc = pin.IPin as DShowInternal.IAMStreamConfig;
			if (sc != null)
			{
				int count, size;

				sc.GetNumberOfCapabilities (out count, out size);
				// The size check makes sure the caps struct filled by GetStreamCaps has the layout
				// the interface expects.
				if ((count > 0) && (size == Marshal.SizeOf (typeof (VideoStreamConfigCaps))))
				{
					for (int i = 0; i < count; ++i)
					{
						VideoStreamConfigCaps caps;
						IntPtr ptrMediaType;

						sc.GetStreamCaps (i, out ptrMediaType, out caps);
                        DShowInternal.AM_MEDIA_TYPE mt = 
                            (DShowInternal.AM_MEDIA_TYPE) Marshal.PtrToStructure (ptrMediaType, typeof (DShowInternal.AM_MEDIA_TYPE));
						// add new type to the list
						this.list.Add (new VideoStreamConfigCapsCollectionEntry (i, new MediaType (mt), caps));
					}
				}
			}
		}
		
		#endregion

		#region Properties

		/// <summary>
		/// The value is cast back from the ArrayList, and an index out of range makes ArrayList
		/// throw ArgumentOutOfRangeException.
		/// </summary>
		public VideoStreamConfigCapsCollectionEntry this [int index]
		{
			get { return (VideoStreamConfigCapsCollectionEntry) this.list [index]; }
		}
		
		#endregion

		#region ICollecion Members

			public bool IsSynchronized
			{
				get { return (false); }
			}

			public int Count
			{
				get { return (this.list.Count); }
			}

			public void CopyTo (Array array, int index)
			{
				this.list.CopyTo (array, index);
			}

			public object SyncRoot
			{
				get { return (this); }
			}

		#endregion

		#region IEnumerable Members

			public IEnumerator GetEnumerator ()
			{
				return (this.list.GetEnumerator ());
			}

		#endregion
	}
}
