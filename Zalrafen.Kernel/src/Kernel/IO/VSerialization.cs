/*
 * Keeps a de-duplicated list of addresses, each with a reference count and Selected/Available
 * flags, that can be filtered, marked and serialized. UriCollection holds UriCollectionEntry
 * objects in an ArrayList and finds duplicates by a linear IndexOf; adding an address that is
 * already present only increments the existing entry's RefCount. One constructor fills the list
 * from components implementing IUriLoader and records which loaders reported each address.
 * Serialization writes a version, the ResourceHasID flag and the entries as an array. On reading,
 * the array is parked in a field, and OnDeserialization must run before the list is usable.
 */
using System;

using System.Collections;

using System.Collections.Generic;

using System.IO;


using System.Runtime.Serialization;


using System.Security.Permissions;



namespace Zalrafen.Kernel.IO

{
	public sealed class UriCollectionEntry : IVSerializable

	{

		/// <summary>
		/// Non-null after construction; Deserialize replaces it with whatever ReadObject returns.
		/// </summary>
		private ZalrafenUri uri;

		/// <summary>

		/// Current RefCount - how many components refer to this Resource?

		/// </summary>

		private int refCount;

		private bool selected = false;

		private bool available = false;



		public ZalrafenUri ZalrafenUri{get{return uri;}}

		public ZalrafenUri Uri{get{return uri;}}

		/// <summary>
		/// The collection increments this when the same address is added again, but Remove drops
		/// the whole entry whatever the count.
		/// </summary>
		public int RefCount{get{return refCount;} set { refCount = value; }}

		public bool Selected{get{return selected;} set { selected = value; }}

		public bool Available{get{return available;} set { available = value; }}





		public UriCollectionEntry(ZalrafenUri uri)

		{

			if(uri == null) throw new ArgumentNullException("uri", "Invalid UriCollectionEntry");



			this.uri = uri;

			refCount = 1;

		}



		/// <summary>
		/// The write order must match Deserialize exactly: version, uri, refCount, selected,
		/// available.
		/// </summary>
		public void Serialize(ISerializer serializer, StreamingContext context)

		{

			serializer.WriteVersion(1);

			serializer.Write(uri);

			serializer.Write(refCount);

			serializer.Write(selected);

			serializer.Write(available);

		}

		public void Deserialize(IDeserializer deserializer, StreamingContext context)

		{

			deserializer.ReadVersion(1);

			uri = (ZalrafenUri) deserializer.ReadObject();

			refCount = deserializer.ReadInt32();

			selected = deserializer.ReadBoolean();

			available = deserializer.ReadBoolean();

		}



		public override string ToString()

		{

			// Example: count 2, selected, not available gives "2 x <uri>, Selected".
			return string.Format("{0} x {1}{2}{3}", refCount, uri, selected ? ", Selected" : "", available ? ", Available" : "");

		}



	}

	public sealed class UriCollection : IVSerializable, IDeserializationCallback

	{

		/// <summary>
		/// Holds only UriCollectionEntry objects. It stays null between Deserialize and
		/// OnDeserialization, and only the members that check for null tolerate that.
		/// </summary>
		ArrayList uriList;

		bool resourceHasID = false;

		/// <summary>
		/// Only the component-based constructor fills this; the other ways of building a collection
		/// leave it null.
		/// </summary>
		Dictionary<ZalrafenUri, List<Zalrafen.Kernel.CModel.IUriLoader>> uriLoadersForUri;



		public Dictionary<ZalrafenUri, List<Zalrafen.Kernel.CModel.IUriLoader>> UriLoadersForUri

		{

			get { return uriLoadersForUri; }

		}



		public UriCollection()

		{

			uriList = new ArrayList();

		}



		public UriCollection(UriManager uriManager, Zalrafen.Kernel.CModel.VComponentList uriLoader, object context)

		{

			CreateUriCollection(uriManager, uriLoader, context);

		}



		public static UriCollection Load(Stream strm)

		{

			VBinaryFormatter bf = new VBinaryFormatter();

			// Throws InvalidCastException if the stream's root object is not a UriCollection.
			return (UriCollection) bf.Deserialize(strm);

		}





		/// <summary>

		/// All .ven URIs get a .vrs variant (if this variant is not already present in the collection).<br/>

		/// All .ven URIs are removed.

		/// </summary>

		public void MakeRuntimeScenesOnly()

		{

			// First get all entry refereing to scenes

			List<UriCollectionEntry> forChange = new List<UriCollectionEntry>();

			

			// Removing in place while counting up: decrementing n and i makes the element that
			// shifted into slot i get checked next. Example: [scene A, B] removes A at i=0, then
			// n=1 and i=-1, so the next pass checks B at i=0.
			for (int i = 0, n = uriList == null ? 0 : uriList.Count; i < n; i++)

			{

				UriCollectionEntry entry = (UriCollectionEntry) uriList[i];

				DataPool pool;

				if (entry.ZalrafenUri.TryGetDataPool(out pool) && pool == DataPool.Scenes)

				{

					forChange.Add(entry);

					uriList.RemoveAt(i);

					--n; --i;

				}

			}



			// Now add the runtime variants

			foreach (UriCollectionEntry entry in forChange)

			{

				// The scene address with its extension replaced by .vrs. A new entry copies
				// Available and Selected but starts at RefCount 1 and does not take over the
				// removed entry's count.
				ZalrafenUri target = ZalrafenUri.FromAbsoluteUri(Path.ChangeExtension(entry.ZalrafenUri.AbsoluteUri, "vrs"));

				int index = IndexOf(target);

				if (index < 0)

				{

					UriCollectionEntry ae = new UriCollectionEntry(target);

					ae.Available = entry.Available;

					ae.Selected = entry.Selected;

					uriList.Add(ae);

				}

				else

				{

					UriCollectionEntry ae = (UriCollectionEntry) uriList[index];

					// An existing variant gains exactly one reference per removed scene entry.
					++ae.RefCount;

				}

			}



		}



		public ZalrafenUri[] ToArray()

		{

			int n = uriList == null ? 0 : uriList.Count;

			ZalrafenUri[] tmp = new ZalrafenUri[n];

			for (int i = 0; i < n; i++)

				tmp[i] = ((UriCollectionEntry) uriList[i]).ZalrafenUri;



			return tmp;

		}

				

		/// <summary>
		/// Same in-place removal pattern as MakeRuntimeScenesOnly, keyed on Available.
		/// </summary>
		public void RemoveUnavailable()

		{

			int n = uriList == null ? 0 : uriList.Count;

			for (int i = 0; i < n; i++) 

				if (!this[i].Available)

				{

					uriList.RemoveAt(i);

					--n; --i;

				}

		}



		/// <summary>
		/// Removes only the first match, ignoring the fragment, regardless of RefCount.
		/// </summary>
		public void Remove(Uri uri)

		{

			int n = IndexOf(uri);

			if (n >= 0)

				uriList.RemoveAt(n);

		}



		public void SelectZalrafenOnly()

		{

			// Overwrites the flag on every entry, so non-Zalrafen entries become unselected.
			foreach (UriCollectionEntry entry in uriList)

				entry.Selected = entry.ZalrafenUri.IsZalrafen;

		}

		

		public void MakeHttpFtpAvailable()

		{

			foreach (UriCollectionEntry entry in uriList)

			{

				// An entry whose Scheme throws InvalidOperationException is skipped and left
				// unchanged.
				try

				{

					string scheme = entry.ZalrafenUri.Scheme.ToLower();



					// This only ever sets Available; entries with other schemes keep their current
					// value.
					if (scheme == "http" || scheme == "https" || scheme == "ftp")

						entry.Available = true;

				}

				catch (InvalidOperationException)

				{

				}



			}

		}



		public void UnselectAll()

		{

			foreach (UriCollectionEntry entry in uriList)

				entry.Selected = false;

		}



		public void MakeSelectedAvailable()

		{

			// Makes Available an exact copy of Selected, clearing it on every unselected entry.
			foreach (UriCollectionEntry entry in uriList)

				entry.Available = entry.Selected;

		}



		public bool ResourceHasID

		{

			get { return resourceHasID; }

		}



		public int Count

		{

			get { return uriList.Count; }

		}



		public int CountSelected()

		{

			int o = 0;

			for (int i = 0; i < uriList.Count; i++)

			{

				if (this[i].Selected) o++;

			}

			return o;

		}



		/// <summary>
		/// Out-of-range indices throw IndexOutOfRangeException before the list is touched.
		/// </summary>
		public UriCollectionEntry this[int index]

		{

			get

			{

				if (index < 0 || index >= uriList.Count) 

					throw new IndexOutOfRangeException();



				return (UriCollectionEntry) uriList[index];

			}

		}



		/// <summary>
		/// A new entry is stored as the same instance, so the caller shares its flags. For a
		/// duplicate, the existing count goes up by one, and the incoming entry's count and flags
		/// are ignored.
		/// </summary>
		public void Add(UriCollectionEntry entry)

		{

			if (entry == null) return;



			int index = IndexOf(entry.ZalrafenUri);

			if (index < 0)

				uriList.Add(entry);

			else

			{

				UriCollectionEntry ae = (UriCollectionEntry) uriList[index];

				++ae.RefCount;

			}

		}



		public void Add(Uri address)

		{

			// Addresses that do not convert to a ZalrafenUri are silently skipped.
			ZalrafenUri uri = UriEx.AsZalrafen(address);

			if (uri == null)

				return;



			int index = IndexOf(uri);

			if (index < 0)

				uriList.Add(new UriCollectionEntry(uri));

			else

			{

				UriCollectionEntry ae = (UriCollectionEntry) uriList[index];

				++ae.RefCount;

			}

		}



		public void Add(UriCollection uriColl)

		{

			// Null or self is ignored. Other entries are re-added by address only, so new ones
			// start at RefCount 1 with cleared flags.
			if (uriColl == null || this == uriColl)

				return;



			int n = uriColl.Count;

			for (int i = 0; i < n; i++)

			{

				UriCollectionEntry space = uriColl[i];



				Add(space.ZalrafenUri);

			}

		}



		public void AddRange(Uri[] uris)

		{

			if (uris == null || uris.Length == 0)

				return;



			int n = uris.Length;

			for (int i = 0; i < n; i++)

			{

				Add(uris[i]);

			}

		}



		/// <summary>
		/// Unlike the component constructor, this does not record loaders in UriLoadersForUri.
		/// AddRange also tolerates a loader returning null.
		/// </summary>
		public void AddUrisFromComponents(UriManager uriManager, Zalrafen.Kernel.CModel.VComponentList uriLoader, object context)

		{

			if (uriLoader == null || uriLoader.Count == 0)

				return;



			int n = uriLoader.Count;

			for (int i = 0; i < n; i++)

			{

				Zalrafen.Kernel.CModel.VComponent comp = uriLoader[i];



				if (comp is Zalrafen.Kernel.CModel.IUriLoader)

				{

					AddRange(((Zalrafen.Kernel.CModel.IUriLoader) comp).GetURIs(uriManager, context));

				}

			}

		}



		public bool Contains(Uri uri)

		{

			return IndexOf(uri) >= 0;

		}



		public int IndexOf(Uri uri)

		{

			// The default comparison ignores the fragment.
			return IndexOf(uri, true);

		}

		/// <summary>
		/// With ignoreFragment the addresses compare as Uri.Equals does (without the fragment);
		/// without it the fragment must match too (UriEx.RealEquals).
		/// </summary>
		public int IndexOf(Uri uri, bool ignoreFragment)

		{

			if (uri == null)

				return -1;



			int n = uriList.Count;

			for (int i = 0; i < n; i++)

			{

				UriCollectionEntry space = (UriCollectionEntry) uriList[i];

				// Linear scan returning the first match, so each Add costs time proportional to
				// Count.
				if (ignoreFragment ? space.ZalrafenUri.Equals(uri) : UriEx.RealEquals(space.ZalrafenUri, uri))

					return i;

			}



			return -1;

		}



		public UriCollection GetSelectedOnly()

		{

			UriCollection tmp = new UriCollection();

			foreach (UriCollectionEntry entry in uriList)

			{

				// Matching entries are shared with this collection, so flag changes show in both.
				if (entry.Available && entry.Selected)

					tmp.Add(entry);

			}

			return tmp;

		}



		public UriCollection GetSceneUris()

		{

			UriCollection tmp = new UriCollection();

			foreach (UriCollectionEntry entry in uriList)

			{

				ZalrafenUri uri = entry.ZalrafenUri;

				DataPool pool;

				if (uri != null && uri.TryGetDataPool(out pool) && pool == DataPool.Scenes)

				{

					// Added by address, so each copy starts at RefCount 1 with both flags cleared.
					tmp.Add(uri);

				}

			}

			return tmp;

		}



		private void CreateUriCollection(UriManager uriManager, Zalrafen.Kernel.CModel.VComponentList uriLoader, object context)

		{

			//Empty the lists...

			uriList = new ArrayList();

			uriLoadersForUri = new Dictionary<ZalrafenUri, List<Zalrafen.Kernel.CModel.IUriLoader>>();

			//When null we're done

			if (uriLoader == null || uriLoader.Count == 0)

				return;



			//Run over the components and add their URIs to the collection

			int count = uriLoader.Count;

			// A second list used only for the duplicate test, compared with Equals. Unlike Add, a
			// repeated address keeps RefCount 1 here.
			ArrayList uriChecker = new ArrayList(count);

			for (int i = 0; i < count; i++)

			{

				Zalrafen.Kernel.CModel.VComponent component = uriLoader[i];



				if (component is Zalrafen.Kernel.CModel.IUriLoader)

				{

					Uri[] uris = ((Zalrafen.Kernel.CModel.IUriLoader) component).GetURIs(uriManager, context);

					if (uris != null)

					{

						int u_count = uris.Length;

						for (int u_i = 0; u_i < u_count; u_i++)

						{

							ZalrafenUri uri = UriEx.AsZalrafen(uris[u_i]);

							if (uri != null)

							{

								// Add uri to the collection if needed

								if (!uriChecker.Contains(uri))

								{

									uriChecker.Add(uri);

									uriList.Add(new UriCollectionEntry(uri));

								}



								// Check if we have any loader for the uri, add appropriately

								List<Zalrafen.Kernel.CModel.IUriLoader> loaders;

								// A component is appended once per occurrence of the address, so
								// an address it reports twice lists it twice.
								if (!uriLoadersForUri.TryGetValue(uri, out loaders))

								{

									loaders = new List<Zalrafen.Kernel.CModel.IUriLoader>();

									uriLoadersForUri[uri] = loaders;

								}

								loaders.Add((Zalrafen.Kernel.CModel.IUriLoader)component);

							}

						}

					}

				}

			}

		}



		#region ISerializable Members



		private object GetResourceID()

		{

			resourceHasID = false;



			return uriList.Count;

		}



		public void Serialize(ISerializer serializer, StreamingContext context)

		{

			serializer.WriteVersion(1);

			serializer.Write(resourceHasID);

			// The typed conversion throws InvalidCastException if anything other than an entry is
			// in the list. UriLoadersForUri is not written.
			serializer.Write(uriList.ToArray(typeof(UriCollectionEntry)));

		}

		/// <summary>
		/// Holds the entries read by Deserialize until OnDeserialization rebuilds uriList from
		/// them.
		/// </summary>
		UriCollectionEntry[] _deser_list;

		public void Deserialize(IDeserializer deserializer, StreamingContext context)

		{

			deserializer.ReadVersion(1);

			resourceHasID = deserializer.ReadBoolean();

			_deser_list = (UriCollectionEntry[]) deserializer.ReadObject();

		}

		#endregion



		#region IDeserializationCallback Members



		public void OnDeserialization(object sender)

		{

			// Deserialize must have run first, because the ArrayList constructor throws
			// ArgumentNullException on a null array.
			uriList = new ArrayList(_deser_list);

			// Reset the deserialization cache

			_deser_list = null;

		}



		#endregion

	}

}
