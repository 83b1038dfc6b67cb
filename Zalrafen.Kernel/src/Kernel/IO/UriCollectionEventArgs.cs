/*
 * Event data that carries a UriCollection to handlers, together with a Cancel flag handlers may
 * set and an optional owner window. The one-argument constructor starts with Cancel false and
 * UseOwner null.
 */
using System;

using System.Windows.Forms;



namespace Zalrafen.Kernel.IO

{

	public class UriCollectionEventArgs : EventArgs

	{

		private UriCollection uriCollection;

		private IWin32Window useOwner = null;

		private bool cancel = false;



		public UriCollection UriCollection{ get{ return uriCollection; } }

		public IWin32Window UseOwner{ get{ return useOwner; } set{ useOwner = value; } }

		public bool Cancel{ get{ return cancel; } set{ cancel = value; } }



		public UriCollectionEventArgs(UriCollection uriCollection) : this(uriCollection, false)

		{

		}



		public UriCollectionEventArgs(UriCollection uriCollection, bool cancel)

		{

			this.uriCollection = uriCollection;

			this.cancel = cancel;

		}

	}

}
