/*
 * A node of the repository tree (root, folder or data) carrying metadata, optional icon and
 * snapshot images, and a disk path built from the encoded names of itself and its ancestors. It
 * serializes through the versioned serializer, keeping images as PNG bytes that OnDeserialization
 * decodes once the whole graph is read, when paths are also recomputed. Ingest, Change and Delete
 * alter the tree inside the owning repository's BeginUpdate/EndUpdate bracket and report to it. A
 * static table of weak references maps ids back to live items.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.Serialization;
using System.Collections;

using Zalrafen.Kernel.IO;

namespace Zalrafen.Repository
{
	public sealed class RepItem : IVSerializable, IDeserializationCallback
	{
		internal Repository 		repository;
		internal Guid				id;
		internal RepItem			parent;
		internal RepItemType		itemType;
		internal string				name;
		internal string				hint;
		internal string				docu;
		internal RepItemCollection	items;
		internal Image				image;
		internal Image				snapshot;
		internal int				sort;
		internal string				tagFormat;
		internal object				tag;
		internal string[]			keyWords;
		internal RepToolboxCategory category;

		/// <summary>
		/// validName is the name encoded by MakeFilename. fullPath joins the validNames from the
		/// root down to this item, relative to the repository directory. prevFullPath is fullPath
		/// as it was before the last UpdateFullPath.
		/// </summary>
		internal string				validName;
		internal string				fullPath;
		internal string				prevFullPath;

		public RepToolboxCategory	Category		{ get { return category; } }
		public Repository		Repository		{ get { return repository; } }
		public Guid				ID				{ get { return id; } }
		public RepItem			Parent			{ get { return parent; } }
		public RepItemType		ItemType		{ get { return itemType; } }
		public string			Name			{ get { return name; } }
		public string			Hint			{ get { return hint == null ? "" : hint; } }
		public string			Docu			{ get { return docu == null ? "" : docu; } }
		public RepItemCollection Items			{ get { return items; } }
		public Image			Image			{ get { return image; } }
		public Image			Snapshot		{ get { return snapshot; } }
		public int				Sort			{ get { return sort; } }
		public bool				IsRoot			{ get { return (parent == null); } }
		public string			TagFormat		{ get { return tagFormat; } }
		public object			Tag				{ get { return tag; } }
		public string[]			KeyWords		{ get { return keyWords; } }

		/// <summary>
		/// Maps id to a WeakReference of the item. Entries are added in the constructor and in
		/// OnDeserialization, and none are removed here.
		/// </summary>
		static internal Hashtable ALLRI = new Hashtable();

		internal RepItem(Repository repository, RepItem parent, RepItemType itemType, string name, string hint, string docu, Image image, Image snapshot, int sort, RepToolboxCategory category, string[] keyWords, string tagFormat, object tag)
		{
			this.repository = repository;
			this.id = Guid.NewGuid();
			this.parent = parent;
			this.itemType = itemType;
			this.name = name;
			this.hint = hint;
			this.docu = docu;
			this.items = new RepItemCollection();
			this.image = image;
			this.snapshot = snapshot;
			this.sort = sort;
			this.keyWords = keyWords;
			this.tagFormat = tagFormat;
			this.tag = tag;
			// Items other than data items always get NotAvailable, whatever category was passed.
			this.category = (itemType == RepItemType.Data) ? category : RepToolboxCategory.NotAvailable;

			this.validName = MakeFilename(this.name);
			this.UpdateFullPath();

			ALLRI[this.id] = new WeakReference(this);
		}

		#region Serializing

		/// <summary>
		/// Writes version 6, and the field order must match Deserialize exactly. An empty keyword
		/// array is written as null.
		/// </summary>
		public void Serialize(ISerializer serializer, StreamingContext context)
		{
			serializer.WriteVersion( 6 );
			serializer.Write( repository );
			serializer.Write( id );
			serializer.Write( parent );
			serializer.Write( (int)itemType );
			serializer.Write( name );
			serializer.Write( hint );
			serializer.Write( docu );
			serializer.Write( items );
			serializer.Write( ImageToBytes(image));
			serializer.Write( tag );
			serializer.Write( tagFormat );
			serializer.Write( sort );
			serializer.Write( keyWords != null && keyWords.Length > 0 ? keyWords : null );
			serializer.Write( ImageToBytes(snapshot));
			serializer.Write( (short)category );
		}

		public void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			// ReadVersion returns the stored version, and fields are read only for versions that
			// contain them. A version 4 stream, for example, has sort and keywords but no
			// snapshot, and its category is derived from the item type.
			byte ver = deserializer.ReadVersion( 6 );
			repository = (Repository)deserializer.ReadObject();
			id = deserializer.ReadGuid();
			parent = (RepItem)deserializer.ReadObject();
			itemType = (RepItemType)deserializer.ReadInt32();
			name = deserializer.ReadString();
			hint = deserializer.ReadString();
			docu = deserializer.ReadString();
			items = (RepItemCollection)deserializer.ReadObject();
			// The bytes wait in _image because the image is only built in OnDeserialization.
			_image = (byte[])deserializer.ReadObject();
			tag = deserializer.ReadObject();
			tagFormat = deserializer.ReadString();
			// validName is not stored in the stream; it is always recomputed from the name.
			validName = MakeFilename(name);

			if (ver >= 3)
				sort = deserializer.ReadInt32();

			if (ver >= 4)
				keyWords = (string[])deserializer.ReadObject();

			if (ver >= 5)
				_snapshot = (byte[])deserializer.ReadObject();

			if (ver >= 6)
				category = (RepToolboxCategory)deserializer.ReadInt16();
			else
				if (itemType == RepItemType.Data)
					category = RepToolboxCategory.None;
				else
					category = RepToolboxCategory.NotAvailable;
		}

		private byte[] _image;
		private byte[] _snapshot;

		private static byte[] ImageToBytes(Image image)
		{
			if (null == image)
				return null;

			using (MemoryStream ms = new MemoryStream())
			{
				image.Save(ms, ImageFormat.Png);
				return ms.GetBuffer();
			}
		}

		/// <summary>
		/// Decodes the bytes, then test-locks the bitmap's pixels in its own format. If that
		/// throws, the bitmap is redrawn into a new Bitmap copy and the decoded original is
		/// disposed. Null bytes give a null image.
		/// </summary>
		private static Image BytesToImage(byte[] imageBytes)
		{
			if (null == imageBytes)
				return null;

			Image image = null;

			using (MemoryStream ms = new MemoryStream(imageBytes))
			{
				image = Image.FromStream(ms);
			}

			if (image is Bitmap)
			{
				try
				{
					Bitmap bmp = (Bitmap)image;
                    BitmapData data = bmp.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadWrite, bmp.PixelFormat);
					bmp.UnlockBits(data);
				}
				catch (Exception )
				{
					// Clone to 32 bit version
					Bitmap bmp2 = new Bitmap((Bitmap)image);
					Graphics g = Graphics.FromImage(bmp2);
					Rectangle r = new Rectangle(0, 0, image.Width, image.Height);
					g.DrawImage(image, r);
					g.Dispose();
					image.Dispose();
					image = bmp2;
				}
			}

			return image;
		}

		/// <summary>
		/// Update all references after deserialization finished
		/// </summary>
		public void OnDeserialization(object sender)
		{
			// Runs after the whole graph is read, so parent links are set and the path walk can
			// follow them. The finally drops the byte buffers even when decoding throws.
			UpdateFullPath();

			try
			{
				image = BytesToImage(_image);
				snapshot = BytesToImage(_snapshot);
			}
			finally
			{
				this._image = null;
				this._snapshot = null;
			}

			ALLRI[this.id] = new WeakReference(this);
		}

		/// <summary>
		/// Example: root R, folder B and item C give fullPath R\B\C. Only this item's prevFullPath
		/// is updated, and its descendants' paths are rebuilt from the new fullPath.
		/// </summary>
		public void UpdateFullPath()
		{
			prevFullPath = fullPath;

			fullPath = validName;
			for (RepItem ri = parent; ri != null; ri = ri.parent)
				fullPath = Path.Combine(ri.validName, fullPath);

			UpdateFullPathOfChilds();
		}

		private void UpdateFullPathOfChilds()
		{
			if (items != null)
			{
				int count = items.Count;
				for (int i = 0; i < count; i++)
				{
					RepItem ri = items[i];
					ri.fullPath = Path.Combine(fullPath, ri.validName);
					ri.UpdateFullPathOfChilds();
				}
			}
		}

		#endregion

		#region Filename Helpers & Data R/W

		/// <summary>
		/// Letters and digits are kept, and every other character becomes its code in lowercase hex
		/// without padding. "My Shape-1" becomes "My20Shape2d1". Different names can collide: "a b"
		/// and "a20b" both encode to "a20b".
		/// </summary>
		public static string MakeFilename(string name)
		{
			int len = name.Length;
			System.Text.StringBuilder sb = new System.Text.StringBuilder(len);

			for(int i = 0; i < len; i++)
			{
				char c = name[i];
				if (!char.IsLetterOrDigit(c))
					sb.AppendFormat("{0:x}", (int)c);
				else
					sb.Append(c);
			}
			return sb.ToString();
		}

		/// <summary>
		/// The comparison ignores case to match the file system.
		/// </summary>
		private bool HasChildWithValidName(string validName)
		{
			for (int i = 0; i < items.Count; i++)
				if (string.Compare(items[i].validName, validName, true) == 0)
					return true;
			return false;
		}

		#endregion

		#region Binary Data

		/// <summary>
		/// Null data writes nothing and leaves any existing file as it is. Otherwise the data file
		/// is replaced whole.
		/// </summary>
		internal void SetData(Byte[] data)
		{
			if (data != null)
				using (Stream stream = GetDataWriter())
					if (data != null)
						stream.Write(data, 0, data.Length);
		}

		/// <summary>
		/// Returns null when the repository gives no stream. Otherwise the buffer is sized from the
		/// stream's length.
		/// </summary>
		internal Byte[] GetData()
		{
			using (Stream stream = GetDataReader())
			{
				if (stream == null)
					return null;

				Byte[] data = new Byte[stream.Length];
				stream.Read(data, 0, data.Length);
				return data;
			}
		}

		internal Stream GetDataReader()
		{
			return repository.GetDataReader(this);
		}

		internal Stream GetDataWriter()
		{
			return repository.GetDataWriter(this);
		}

		#endregion

		#region Ingest, Change, Delete

		/// <summary>
		/// The image is scaled to 32×32 before any check. The name is trimmed, and a blank hint or
		/// docu is stored as null, which the properties report as "". Duplicates are rejected both
		/// by name and by encoded name, so "a b" and "a20b" cannot be siblings.
		/// </summary>
		internal RepItem Ingest(RepItemType itemType, string name, string hint, string docu, Image image, Image snapshot, int sort, RepToolboxCategory category, string[] keyWords, string tagFormat, object tag)
		{
			image = Resize( image, 32, 32 );

			if (itemType == RepItemType.Root)
				throw new RepositoryException("Invalid Item Type");

			if (name == null || (name = name.Trim()) == "")
				throw new RepositoryException("Invalid Name");

			if (hint != null)
				if ((hint = hint.Trim()) == "")
					hint = null;

			if (docu != null)
				if ((docu = docu.Trim()) == "")
					docu = null;

			if (items[name] != null || HasChildWithValidName(MakeFilename(name)))
				throw new RepositoryException(string.Format("Item '{0}' already exists", name));


			RepItem item = new RepItem(repository, this, itemType, name, hint, docu, image, snapshot, sort, category, keyWords, tagFormat, tag);

			repository.BeginUpdate();
			try
			{
				items.Add(item);
				repository.ItemAdded(item);
				return item;
			}
			finally
			{
				repository.EndUpdate();
			}
		}

		/// <summary>
		/// Images that are not Bitmaps, or are already w×h, are returned unchanged. Otherwise the
		/// whole source is drawn scaled into a new w×h bitmap.
		/// </summary>
		public static Image Resize(Image img, int w, int h)
		{
			if (!(img is Bitmap))
				return img;

			if (img.Width == w && img.Height == h)
				return img;

			Bitmap bmp = new Bitmap(img, w, h);
			Graphics g = Graphics.FromImage(bmp);
			g.DrawImage(img, new Rectangle(0, 0, w, h),
				 0, 0, img.Width, img.Height,
				 GraphicsUnit.Pixel);
			g.Dispose();
			return bmp;
		}

		/// <summary>
		/// The name check runs only when the name changes other than by letter case, so renaming
		/// circle to Circle is allowed. The encoded-name check follows. The root has no parent and
		/// skips both. After UpdateFullPath, prevFullPath holds the old path when ItemChanged is
		/// called.
		/// </summary>
		internal void Change(string name, string hint, string docu, Image image, Image snapshot, int sort, RepToolboxCategory category, string[] keyWords)
		{
			if (name == null || (name = name.Trim()) == "")
				throw new RepositoryException("Invalid Name");

			if (hint != null)
				if ((hint = hint.Trim()) == "")
					hint = null;

			if (docu != null)
				if ((docu = docu.Trim()) == "")
					docu = null;

			if (string.Compare(name, this.name, true) != 0)
				if (parent != null && parent.items[name] != null)
					throw new RepositoryException(string.Format("Item '{0}' already exists", name));

			string newValidName = MakeFilename(name);
			if (parent != null && string.Compare(newValidName, validName, true) != 0 && parent.HasChildWithValidName(newValidName))
				throw new RepositoryException(string.Format("Item '{0}' already exists", name));

			repository.BeginUpdate();
			try
			{
				this.name = name;
				this.hint = hint;
				this.docu = docu;
				this.image = image;
				this.sort = sort;
				this.keyWords = keyWords;
				this.snapshot = snapshot;
				this.category = category;

				this.validName = MakeFilename(this.name);
				this.UpdateFullPath();

				repository.ItemChanged(this);
			}
			finally
			{
				repository.EndUpdate();
			}
		}

		internal void Change(string tagFormat, object tag)
		{
			repository.BeginUpdate();
			try
			{
				this.tagFormat = tagFormat;
				this.tag = tag;

				// The name does not change here, so validName stays the same and UpdateFullPath
				// leaves prevFullPath equal to fullPath.
				this.validName = MakeFilename(this.name);
				this.UpdateFullPath();

				repository.ItemChanged(this);
			}
			finally
			{
				repository.EndUpdate();
			}
		}

		internal void Delete()
		{
			repository.BeginUpdate();
			try
			{
				// Children are copied first because each child's Delete removes it from items,
				// which would disturb the loop. Deletion is depth-first, so descendants are
				// reported to the repository before this item.
				RepItem[] ris = new RepItem[items.Count];
				items.CopyTo(ris, 0);

				for (int i = 0; i < ris.Length; i++)
					ris[i].Delete();

				if (parent != null)
					parent.items.Remove(this);

				repository.ItemDeleted(this);
			}
			finally
			{
				repository.EndUpdate();
			}

		}

		#endregion

		#region GetIDS

		/// <summary>
		/// Returns the ids of the given items that are registered in ALLRI with a live reference,
		/// in input order. Null entries and a null array give fewer or no ids.
		/// </summary>
		static public Guid[] GetIDS(RepItem[] items)
		{
			ArrayList al = new ArrayList();
			if (null != items)
			{
				for (int i = 0; i < items.Length; i++)
				{
					if (null != items[i])
					{
						WeakReference wr = (WeakReference)ALLRI[items[i].id];
						if (wr != null)
							if (wr.IsAlive)
								al.Add(items[i].id);
					}
				}
			}
			return (Guid[])al.ToArray(typeof(Guid));
		}

		/// <summary>
		/// Skips empty Guids and ids that are unknown or already collected, so the result can be
		/// shorter than the input.
		/// </summary>
		static public RepItem[] GetRepItems(Guid[] ids)
		{
			ArrayList al = new ArrayList();
			if (null != ids)
			{
				for (int i = 0; i < ids.Length; i++)
				{
					if (ids[i] != Guid.Empty)
					{
						WeakReference wr = (WeakReference)ALLRI[ids[i]];
						if (null != wr)
							if (wr.IsAlive)
								al.Add((RepItem)wr.Target);
					}
				}
			}

			return (RepItem[])al.ToArray(typeof(RepItem));
		}

		#endregion
	}
}
