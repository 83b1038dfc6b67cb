/*
 * Reads a news feed from a URI through a UriManager, either on the caller's thread or through a
 * delegate's BeginInvoke, and maps it with XmlSerializer onto one of three document classes. When
 * the format is not yet known, the reader tries RDF 0.9, then RDF 1.0, then RSS 2.0, and remembers
 * the first that succeeds. A successful read calls Fixup, stores the document, bumps Generation
 * under the instance lock and raises Updated; any failure is logged rather than thrown. Fixup
 * links each channel and item back to its document, whose URL then drives FeedObject equality and
 * hashing.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Data.NewsFeeds
{
	public class FeedReader
	{
		/// <summary>
		/// Shared by every FeedReader and created lazily in ReadFeed under a lock on the type, so
		/// each serializer is built once.
		/// </summary>
		private static XmlSerializer rdf09XmlSer;	// 0.9
		private static XmlSerializer rdf10XmlSer;	// 1.0
		private static XmlSerializer rssXmlSer;		// RSS 2.0

		/// <summary>
		/// Any value other than RDF_0_9, RDF_1_0 or RSS makes ReadFeedInternal detect the format;
		/// once detection succeeds, that format is reused on every later poll.
		/// </summary>
		private FeedType feedType;
		private Uri url;
		private UriManager uriManager;
		/// <summary>
		/// Incremented on each successful read, so a caller can compare it with an earlier value to
		/// tell whether Feed changed.
		/// </summary>
		private uint generation;
		private FeedDocument lastDoc;
		private System.IAsyncResult currentAR;

		public event EventHandler Updated;

		public FeedType FeedType
		{
			get
			{
				return feedType;
			}
		}

		public Uri URL
		{
			get
			{
				return url;
			}
		}
		public UriManager UriManager
		{
			get
			{
				return uriManager;
			}
		}

		public uint Generation
		{
			get
			{
				lock(this) return generation;
			}
		}

		public FeedDocument Feed
		{
			get
			{
				lock(this) return lastDoc;
			}
		}

		public FeedReader(Uri url, UriManager uriManager)
		{
			this.uriManager = uriManager;
			if (url != null)
			{			
				this.url = url;
			}
			else
			{
				throw new ArgumentException(SR.E20001, "url");
			}	
		}		

		//reads the feed specified by the given url
		public void Poll(bool isAsync)
		{			
		
			// The synchronous path raises Updated on the caller's thread before Poll returns; the
			// asynchronous path returns at once and raises Updated on a worker thread.
			if(isAsync)
			{
				ReadFeedASync();
			}
			else
			{
				this.ReadFeed(this, EventArgs.Empty);
			}			
						
		}

		private void ReadFeedASync()
		{
			// Only one asynchronous read runs at a time; a poll made while one is pending is
			// dropped, not queued. The lock keeps a read that ends at once from being cleared in
			// ReadFeedcb before currentAR is set.
			lock(this)
			{
			if(currentAR != null)
				return;

			EventHandler a = new EventHandler(this.ReadFeed);
			currentAR = a.BeginInvoke(this, EventArgs.Empty, new AsyncCallback(this.ReadFeedcb), a);
			}
			return;

		}	

		/// <summary>
		/// With XmlResolver set to null, outside resources that the XML refers to, such as a DTD,
		/// are not fetched.
		/// </summary>
		private static XmlTextReader CreateXmlReader(Stream st)
		{
			XmlTextReader reader = new XmlTextReader(st);
			reader.XmlResolver = null;
			return reader;
		}
	
		private FeedDocument ReadFeedInternal()
		{
			FeedDocument retDoc = null;

			if (uriManager.IsDisposed)
				throw new System.ObjectDisposedException("Feedreader: UriManager");

			// Each call opens its own stream, which is why detection below retries by recursion
			// instead of rereading st.
			using(Stream st = uriManager.GetReadStream(url))
			{
				switch (feedType)
				{
					case FeedType.RDF_0_9:
						{
							RDFDocument doc = (RDFDocument)FeedReader.rdf09XmlSer.Deserialize(CreateXmlReader(st)); 
							// An RDF 1.0 file has the same root element but its channel is in
							// another namespace, so the 0.9 serializer leaves Channel null.
							// Throwing here moves detection on to RDF 1.0.
							if(doc.Channel == null) throw new Exception(SR.E20221);
							retDoc = doc;
						}
						break;

					case FeedType.RDF_1_0:
						{
							RDFDocument10 doc = (RDFDocument10)FeedReader.rdf10XmlSer.Deserialize(CreateXmlReader(st)); 
							retDoc = doc;
						}
						break;

					case FeedType.RSS:
						{
							RSSDocument doc = (RSSDocument)FeedReader.rssXmlSer.Deserialize(CreateXmlReader(st));
							retDoc = doc;
						}
						break;

					// Each attempt sets feedType first so the recursive call takes that format's
					// case, and a failure falls through to the next format. If all three fail,
					// feedType becomes None and the next poll detects again. A known format that
					// later fails is not re-detected.
					default:
						try	// Try each type
						{
							feedType = FeedType.RDF_0_9;
							return ReadFeedInternal();
						}
						catch {}
					
						try
						{
							feedType = FeedType.RDF_1_0;
							return ReadFeedInternal();
						}
						catch {}

						try
						{
							feedType = FeedType.RSS;
							return ReadFeedInternal();
						}
						catch {}
				
						// Nothing worked :(
						feedType = FeedType.None;
						throw new Exception(SR.E20222);
				}
			}
			return retDoc;
		}

		void ReadFeed(object sender, EventArgs e)
		{			
			try
			{
				lock(typeof(FeedReader))
				{
					if(FeedReader.rdf09XmlSer == null)
						FeedReader.rdf09XmlSer = new XmlSerializer(typeof(RDFDocument));

					if(FeedReader.rdf10XmlSer == null)
						FeedReader.rdf10XmlSer = new XmlSerializer(typeof(RDFDocument10));
					
					if(FeedReader.rssXmlSer == null)
						FeedReader.rssXmlSer = new XmlSerializer(typeof(RSSDocument));
				}

				FeedDocument doc = this.ReadFeedInternal();
				// Fixup runs before the document is published, so every channel and item already
				// carries its Document when Updated fires.
				doc.Fixup(url);

				// This is the same lock that the Feed and Generation getters take, so neither sees
				// a half-finished update.
				lock(this)
				{
					this.lastDoc = doc;
					this.generation++;
				}
				
				if(Updated != null)
					Updated(this, EventArgs.Empty);
			}
			catch(Exception ex)
			{
				// Every failure, such as a disposed UriManager or an unrecognised format, ends
				// here and is logged without a popup; Feed and Generation keep their previous
				// values.
				string msg = string.Format(SR.E20223,
											url.ToString());
				
				VLog.Error(SR.NewsFeed_Module, msg, ex, VPopup.Never);

			}
		}
		/// <summary>
		/// EndInvoke errors are ignored because ReadFeed logs its own. Clearing currentAR lets the
		/// next asynchronous Poll start.
		/// </summary>
		private void ReadFeedcb(IAsyncResult ar)
		{
			try
			{
				EventHandler a = (EventHandler)ar.AsyncState;
				a.EndInvoke(ar);
			}
			catch {}
   			
			lock(this) currentAR = null;

		}
	}
	
	
	//represents a news feed document of a specific version 
	//and provides access to the document's metadata as a feed
	//	object (FeedObject instance) for convenience
	public abstract class FeedDocument 
	{
		 [XmlIgnore]
		public Uri URL;
	
		
		public abstract void Fixup(Uri url);
		public abstract FeedObject GetChannel();
		public abstract FeedObject[] GetItems();

		public FeedDocument() : base()
		{
		}

		/// <summary>
		/// Documents compare and hash by URL only, so two reads of the same feed are equal even
		/// when their contents differ; the hash is 0 while URL is null.
		/// </summary>
		public override int GetHashCode()
		{
			return URL == null ? 0 : URL.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			FeedDocument fd = obj as FeedDocument;

			return fd != null && fd.URL == this.URL;
		}
	}

	public class FeedObjectImage
	{
		[System.Xml.Serialization.XmlElement("title")]
		public string Title;
		[System.Xml.Serialization.XmlElement("link")]
		public string Link;
		[System.Xml.Serialization.XmlElement("url")]
		public string URL;
		[System.Xml.Serialization.XmlElement("description")]
		public string Description;
		[System.Xml.Serialization.XmlElement("width")]
		public string Width;
		[System.Xml.Serialization.XmlElement("height")]
		public string Height;
	}


	public class FeedObject
	{
		[System.Xml.Serialization.XmlElement("title")]
		public string Title;
		[System.Xml.Serialization.XmlElement("link")]
		public string Link;
		[System.Xml.Serialization.XmlElement("description")]
		public string Description;
		[System.Xml.Serialization.XmlElement("copyright")]
		public string Copyright;
		[System.Xml.Serialization.XmlElement("image")]
		public FeedObjectImage Image = new FeedObjectImage();

		private string hashStr;

		private FeedDocument doc;
		[XmlIgnore]
		public FeedDocument Document
		{
			get { return doc; }
			set 
			{ 
				doc = value;
				// The key is fixed at assignment: a document with absolute URL u and Title T gives
				// "u$T", and later changes to Title do not update it. doc.URL must be set before
				// Document is assigned, as every Fixup does.
				hashStr = string.Format("{0}${1}", 
										doc != null ? doc.URL.AbsoluteUri : "", 
										this.Title); 
							
			}
		} 
		
		public override int GetHashCode()
		{
			return hashStr == null ? (Title == null ? 0 : Title.GetHashCode()) : hashStr.GetHashCode();
		}
		/// <summary>
		/// Equal when the documents share a URL and the titles match, so two items with the same
		/// title in one feed count as equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			FeedObject fo = obj as FeedObject;

			if(fo == null) return false;
		
			// Only meant for objects that already went through Fixup: doc is
			// dereferenced without a null check.
			return fo.doc.Equals(doc) && string.Equals(fo.Title, Title);
		
		}
	}
	
	//RSS 0.9

	[XmlRoot("RDF", Namespace="http://www.w3.org/1999/02/22-rdf-syntax-ns#")]
	public class RDFDocument : FeedDocument
	{
		/// <summary>
		/// Channel and items sit directly under the RDF root in the 0.9 namespace. RDF 1.0 has the
		/// same shape in another namespace, while RSS 2.0 nests items inside channel.
		/// </summary>
		[System.Xml.Serialization.XmlElement("channel", Namespace="http://my.netscape.com/rdf/simple/0.9/")]
		public RDFChannel Channel;	
		[System.Xml.Serialization.XmlElement("item", Namespace="http://my.netscape.com/rdf/simple/0.9/")]
		public RDFItem[]  Items;
		
		public RDFDocument() : base()
		{						
		}	

		public override FeedObject GetChannel()
		{
			return this.Channel;
		}

		public override FeedObject[] GetItems()
		{			
			return this.Items;
		}
		public override void Fixup(Uri url)
		{
			this.URL = url;
			if (this.Channel != null) this.Channel.Document = this;

			if (this.Items != null)
				for (int i=0; i<this.Items.Length; i++) this.Items[i].Document = this;
		}
	}

	public class RDFChannel : FeedObject
	{
		public RDFChannel() : base()
		{
		}

	}

	public class RDFItem : FeedObject
	{
		public RDFItem() : base()
		{
		}
	}



	//RSS 1.0
	[XmlRoot("RDF", Namespace="http://www.w3.org/1999/02/22-rdf-syntax-ns#")]
	public class RDFDocument10 : FeedDocument
	{
		[System.Xml.Serialization.XmlElement("channel", Namespace="http://purl.org/rss/1.0/")]
		public RDFChannel Channel;	
		[System.Xml.Serialization.XmlElement("item", Namespace="http://purl.org/rss/1.0/")]
		public RDFItem[]  Items;
		
		public RDFDocument10() : base()
		{						
		}	

		public override FeedObject GetChannel()
		{
			return this.Channel;
		}

		public override FeedObject[] GetItems()
		{			
			return this.Items;
		}
		public override void Fixup(Uri url)
		{
			this.URL = url;		
			if (this.Channel != null) this.Channel.Document = this;

			if (this.Items != null)
				for (int i=0; i<this.Items.Length; i++) this.Items[i].Document = this;
		}

	}


	//RSS 2.0
	[XmlRoot("rss")]
	public class RSSDocument : FeedDocument
	{
		[System.Xml.Serialization.XmlElement("channel")]
		public RSSChannel Channel;
		
		public RSSDocument() : base()
		{						
		}	

		/// <summary>
		/// Items live under the channel here, so without a channel no item is linked and GetItems
		/// returns null.
		/// </summary>
		public override void Fixup(Uri url)
		{
			this.URL = url;
			if(this.Channel != null)
			{
				this.Channel.Document = this; 
				if(this.Channel.Items  != null)
				{
					for (int i=0; i<this.Channel.Items.Length; i++) this.Channel.Items[i].Document = this;

				}
			}
		
		}
	

		public override FeedObject GetChannel()
		{
			return this.Channel;
		}

		public override FeedObject[] GetItems()
		{			
			return this.Channel != null ? this.Channel.Items : null;
		}
	}

	public class RSSChannel : FeedObject
	{
		[System.Xml.Serialization.XmlElement("item")]
		public RSSItem[] Items;

		public RSSChannel() : base()
		{
		}


	}

	public class RSSItem : FeedObject
	{
		public RSSItem() : base()
		{
		}
	}


}
