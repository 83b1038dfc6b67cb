/*
 * Downloads one feed URL through a UriManager and deserializes it as RDF 0.9, RDF 1.0 or RSS. It
 * probes the format on the first read and remembers whichever one worked. Poll either reads
 * synchronously or starts ReadFeed through a delegate's asynchronous invocation, and currentAR
 * allows only one such read per reader at a time. A successful read stores the document and bumps
 * Generation under the instance lock, then raises Updated. Failures are logged and leave the
 * previous document in place. The three XmlSerializers are static, created once under a type-wide
 * lock and shared by all readers.
 */
namespace Zalrafen.Data.NewsFeeds
{
  using System;
  using System.IO;
  using System.Xml.Serialization;
  using System.Xml;
  using System.Runtime.CompilerServices;

  using Zalrafen.Kernel;
  using Zalrafen.Kernel.IO;

  public class FeedReader
  {
    #region public class FeedReader

    public event EventHandler Updated;

    /// <summary>
    /// Any value the switch below has no case for, such as None after a failed probe, makes the
    /// next read probe all three formats again.
    /// </summary>
    FeedType feedType;

    ZalrafenUri url;
    UriManager uriManager;

    /// <summary>
    /// Incremented once per successful read, together with lastDoc under the instance lock.
    /// </summary>
    uint generation = 0;
    FeedDocument lastDoc = null;

    IAsyncResult currentAR = null;

    /* XmlSerializers for RSS and RDF feeds */
    static XmlSerializer rdf09XmlSer = null;
    static XmlSerializer rdf10XmlSer = null;
    static XmlSerializer rssXmlSer = null;

    #region Properties

    public FeedType FeedType
    {
      get { return feedType; }
    }

    public ZalrafenUri URL
    {
      get { return url; }
    }

    public UriManager UriManager
    {
      get { return uriManager; }
    }


    public uint Generation
    {
      get
      {
        uint r;
        lock (this)
        {
          r = generation;
        }
        return r;
      }
    }

    public FeedDocument Feed
    {
      get
      {
        FeedDocument r;
        lock (this)
        {
          r = lastDoc;
        }
        return r;
      }
    }
    #endregion

    #region constructor

    public FeedReader(ZalrafenUri url, UriManager uriManager)
    {
      this.uriManager = uriManager;

      if (url == null)
        throw new ArgumentException("invalid RDF/RSS url", "url");
      this.url = url;
    }
    #endregion

    #region ReadFeed

    public void Poll(bool async)
    {
      if (async)
      {
        ReadFeedASync();
      }
      else
        ReadFeed(this, EventArgs.Empty);
    }

    private void ReadFeedASync()
    {
      lock (this)
      {
      // If a read is already in flight, this poll is dropped rather than queued.
      if (currentAR != null)
      {
        return;
      }
      EventHandler eh = new EventHandler(ReadFeed);
      // The delegate is passed as the async state so that ReadFeedcb can call EndInvoke on it.
      currentAR = eh.BeginInvoke(this, EventArgs.Empty, new AsyncCallback(ReadFeedcb), eh);
      }
    }

    private static XmlTextReader CreateXmlReader(Stream stream)
    {
      XmlTextReader reader = new XmlTextReader(stream);
      // With no resolver, the reader fetches no external DTDs or entities named in the feed.
      reader.XmlResolver = null;
      return reader;
    }

    private FeedDocument ReadFeedInternal()
    {
      FeedDocument doc = null;

      // Reading after the UriManager is disposed throws; ReadFeed catches and logs the exception.
      if (uriManager.IsDisposed)
      {
        throw new ObjectDisposedException("Feedreader: UriManager" );
      }
      using (Stream stream = uriManager.GetReadStream(url))
      {
        switch (feedType)
        {
          case FeedType.RDF_0_9:
            RDFDocument d1 = ((RDFDocument)rdf09XmlSer.Deserialize(CreateXmlReader(stream)));
            // An RDF 0.9 parse without a channel is rejected, so probing moves on to the next
            // format.
            if (d1.Channel == null)
              throw new System.Exception("no data");

            doc = d1;
            break;

          case FeedType.RDF_1_0:
            doc = ((RDFDocument10)rdf10XmlSer.Deserialize(CreateXmlReader(stream)));
            break;

          case FeedType.RSS:
            doc = ((RSSDocument)rssXmlSer.Deserialize(CreateXmlReader(stream)));
            break;

          // Probing order is RDF 0.9, then RDF 1.0, then RSS. Each attempt sets feedType and
          // recurses into a concrete case, which opens its own stream. The first attempt that
          // succeeds leaves feedType set for later reads. If all three fail, feedType becomes None
          // and the read throws.
          default:
            try
            {
              feedType = FeedType.RDF_0_9;
              return ReadFeedInternal();
            }
            catch
            {
            }

            try
            {
              feedType = FeedType.RDF_1_0;
              return ReadFeedInternal();
            }
            catch
            {
            }

            try
            {
              feedType = FeedType.RSS;
              return ReadFeedInternal();
            }
            catch
            {
            }

            feedType = FeedType.None;
            throw new System.Exception("unrecognized feed format");
        }
      }
      return doc;
    }

    private void ReadFeed(object sender, EventArgs e)
    {
      try
      {
        // The type-wide lock ensures that readers running on pool threads at the same time create
        // each serializer only once.
        lock (typeof(FeedReader))
        {
          if (null == rdf09XmlSer)
            rdf09XmlSer = new XmlSerializer(typeof(RDFDocument));
          if (null == rdf10XmlSer)
            rdf10XmlSer = new XmlSerializer(typeof(RDFDocument10));
          if (null == rssXmlSer)
            rssXmlSer = new XmlSerializer(typeof(RSSDocument));
        }

        FeedDocument doc = ReadFeedInternal();
        // The document is fixed up with its source URL before it is published to Feed.
        doc.Fixup(url);

        lock (this)
        {
          lastDoc = doc;
          generation++;
        }

        // Raised outside the instance lock, on whichever thread ran ReadFeed.
        if (null != Updated)
          Updated(this, EventArgs.Empty);
      }
      catch (Exception x)
      {
        VLog.Error("NewsFeeds", "Reading Feed failed.", x);
      }
    }

    private void ReadFeedcb(IAsyncResult ar)
    {
      try
      {
        EventHandler eh = (EventHandler)ar.AsyncState;
        // EndInvoke rethrows anything the read threw, and that is swallowed here.
        eh.EndInvoke(ar);
      }
      catch
      {
      }
      lock (this)
      {
        // Clearing this lets the next asynchronous Poll start a new read.
        currentAR = null;
      }
    }
    #endregion // ReadFeed

    #endregion
  }
}
