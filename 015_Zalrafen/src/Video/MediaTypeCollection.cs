/*
 * Takes a fixed snapshot of the media types a pin reports at construction time and serves it as a
 * read-only collection. Each enumerated AM_MEDIA_TYPE is copied into a MediaType, and the
 * unmanaged block it came from is then released. Later changes on the pin are not reflected.
 */
namespace Zalrafen.Video
{
	#region Using

	using System;
	using System.Collections;
	using System.Runtime.InteropServices;

	#endregion

	public sealed class MediaTypeCollection : ICollection
	{
		private Pin pin;
		private MediaType[] mediaTypes;

		#region Properties

		public Pin Pin { get { return (this.pin); } }
		
		#endregion

		#region Internal
		
		internal MediaTypeCollection (Pin pin) 
		{
			this.pin = pin;
			ArrayList list = new ArrayList ();

			try 
			{
				DShowInternal.IEnumMediaTypes e;
				int fetched;
				IntPtr ptr;

				this.pin.IPin.EnumMediaTypes (out e);

				// The enumerator is asked for one type at a time, and a fetch count of zero ends
				// the loop.
				while (true)
				{
					e.Next (1, out ptr, out fetched);

					if (fetched == 0)
						break;

					// PtrToStructure copies the struct and MediaType reads its format block before
					// the block at ptr is freed on the next line.
					list.Add (new MediaType ((DShowInternal.AM_MEDIA_TYPE) Marshal.PtrToStructure (ptr, typeof (DShowInternal.AM_MEDIA_TYPE))));
					Marshal.FreeCoTaskMem (ptr);
				} 
			}
			catch
			{ }

			this.mediaTypes = (MediaType[]) list.ToArray (typeof (MediaType));
		}
		
		#endregion

		#region ICollecion Members
		
		public bool IsSynchronized
		{
			get { return (false); }
		}
		
		public int Count
		{
			get { return (this.mediaTypes.Length); }
		}
		
		public void CopyTo (Array array, int index)
		{
			this.mediaTypes.CopyTo (array, index);
		}
		
		public object SyncRoot
		{
			get { return (this); }
		}
		
		#endregion

		#region IEnumerable Members
		
		public IEnumerator GetEnumerator ()
		{
			return (this.mediaTypes.GetEnumerator ());
		}
		
		#endregion

		public override string ToString ()
		{
			return (string.Format ("{0} Media Types", this.Count));
		}
	}

}
