/*
 * Wraps a stream as a zip-based archive that is opened either for writing or for reading. The
 * constructor chosen decides the mode: only the single-argument one reads. Write mode needs a
 * writable stream and sets up ZStreamOut with an optional level, method and comment. Read mode
 * needs a readable, seekable stream and opens ZFileRead, from which GetReadStream returns entries
 * by path. Dispose closes whichever zip object exists and raises Disposed.
 */
namespace Zalrafen.Kernel.IO
{
	using System;
	using System.IO;

	#region ZalrafenBulk

	public class ZalrafenBulk : System.IDisposable
	{
		private const int DEFAULT_METHOD	= 8;
		private const int DEFAULT_LEVEL		= 6;

		#region Variables

		private bool					forWrite;
		private System.IO.Stream		bulkStream;

		// Write
		private ZipCompression.ZStreamOut	zipWrite;
		
		// Read
		private ZipCompression.ZFileRead	zipRead;
		private string						comment;

		// Disposed
		bool							disposed = false;
		event EventHandler				ey;

		#endregion

		#region Properties

		public bool ForWriting
		{
			get { return forWrite; }
		}

		public string Comment
		{
			get
			{
				if(disposed) throw new ObjectDisposedException("bulk");

				// In write mode this is the comment passed to the constructor, possibly null. In
				// read mode it is the comment stored in the archive.
				return forWrite ? comment : zipRead.ZipFileComment;
			}
		}

		#endregion

		#region Constructors

		public ZalrafenBulk(System.IO.Stream bulkStream)
			: this(bulkStream, false, null, -1, -1)
		{}

		public ZalrafenBulk(System.IO.Stream bulkStream, string comment)
			: this(bulkStream, true, comment, -1, -1)
		{}

		public ZalrafenBulk(System.IO.Stream bulkStream, string comment, int level)
			: this(bulkStream, true, comment, level, -1)
		{}

		public ZalrafenBulk(System.IO.Stream bulkStream, string comment, int level, int method)
			: this(bulkStream, true, comment, level, method)
		{}


		/// <summary>
		/// A negative level or method, such as the -1 passed by the shorter constructors, leaves
		/// the ZStreamOut setting untouched. A null comment sets none.
		/// </summary>
		private ZalrafenBulk(System.IO.Stream bulkStream, bool forWrite, string comment, int level, int method)
		{
			if(bulkStream == null) 
				throw new ArgumentNullException("bulkStream");

			this.comment		= comment;
			this.bulkStream		= bulkStream;
			this.forWrite		= forWrite;

			if(this.forWrite) 
			{
				if(!this.bulkStream.CanWrite)
					throw new ArgumentException("need a writeable stream for writing a bulk", "bulkStream");
				
				this.zipWrite	= new ZipCompression.ZStreamOut(this.bulkStream);
				if(level >= 0)	this.zipWrite.SetLevel	(level);
				if(method >= 0)	this.zipWrite.SetMethod	(method);
				if(comment != null)	this.zipWrite.SetComment(comment);
				
			}
			else
			{
				if(!this.bulkStream.CanRead || !this.bulkStream.CanSeek)
					throw new ArgumentException("need a readable and seekable stream for reading a bulk", "bulkStream");

				this.zipRead	= new ZipCompression.ZFileRead(this.bulkStream);
			}
		}

		#endregion

		#region GetReadStream

		public System.IO.Stream GetReadStream(string path)
		{
			if(disposed) 
				throw new ObjectDisposedException("bulk");

			if(forWrite)
				throw new InvalidOperationException("can't read from a wrting bulk");

			if(path == null || path == string.Empty)
				throw new ArgumentNullException("path");

			// The path is lowercased before lookup, so "Data/A.TXT" and "data/a.txt" both look up
			// "data/a.txt".
			path			= path.ToLower();
			ZipCompression.ZEntry	zipEntry	= zipRead.GetEntry(path);

			// A missing entry raises an exception instead of returning null.
			if(zipEntry == null)
				throw new FileNotFoundException("Bulk file", path);

			return zipRead.GetInputStream(zipEntry);
		}

		#endregion

		#region IsDisposed

		public bool IsDisposed
		{
			get { return disposed; }
		}
		#endregion

		#region Destruct / Dispose

		~ZalrafenBulk()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			// Any later call returns at once, so Close and the Disposed event run at most once.
			if(disposed) 	return;

			try
			{
				// The flag is set before Close, so the object counts as disposed even if Close
				// throws, and the finally block still raises the event.
				disposed = true;
				// From the finalizer (disposing false), nothing is closed and no event is raised.
				if(disposing && forWrite)
					this.zipWrite.Close();
				else if(disposing)
					this.zipRead.Close();

			}
			finally
			{
				if(disposing && ey != null)
					ey(this, EventArgs.Empty);
			}

		}

		#endregion
		#region Event Disposed

		public event EventHandler Disposed
		{
			// Synchronized locks on the instance, so concurrent add and remove calls cannot lose a
			// handler.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add { ey += value;	}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove { ey -= value; }
		}

		#endregion

	}

	#endregion
}
