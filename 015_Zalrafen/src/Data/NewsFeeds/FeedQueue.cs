/*
 * Keeps a set of FeedReaders keyed by URI and flattens their latest documents into one rotating
 * list of feed objects. Poll starts a refresh of every reader at most once per Seconds interval.
 * Each reader's Updated event rebuilds the flattened list, and the rebuild tries to keep the
 * cursor on the same object. GetNextObject advances that cursor cyclically. Shared state is
 * guarded by locking the queue instance, and BuildList copies the reader list before it reads
 * documents outside the lock.
 */
namespace Zalrafen.Data.NewsFeeds
{
  using System;
  using System.ComponentModel;
  using System.Collections;
  using System.Xml.Serialization;

  using Zalrafen.Kernel.IO;

  public class FeedQueue : System.ComponentModel.Component
  {
    #region public class FeedQueue : System.ComponentModel.Component

    /// <summary>
    /// Maps each URI to its FeedReader so that a repeated Add is ignored. feedList holds the same
    /// readers in insertion order for iteration.
    /// </summary>
    private Hashtable feedHash = new Hashtable();
    private ArrayList feedList = new ArrayList();

    /// <summary>
    /// Flattened snapshot built by BuildList. It stays null until some reader raises Updated, and
    /// until then GetNextObject returns null.
    /// </summary>
    private ArrayList list;
    DateTime lastUpdate = DateTime.MinValue;

    int seconds = 1;
    public int Seconds
    {
      get { return seconds; }
      // Values below 1 are clamped to 1, so polling can happen at most about once a second.
      set { if (value < 1) value = 1; seconds = value; }
    }

    bool includeChannel =  true;
    public bool IncludeChannel
    {
      get { return includeChannel; }
      set { includeChannel = value; }
    }

    public FeedQueue( UriManager uriManager )
    {
      this.uriManager = uriManager;
    }

    protected override void Dispose( bool disposing )
    {
      Clear();
      base.Dispose( disposing );
    }

    int currentIndex;
    UriManager uriManager;

    public void Poll()
    {
      // Example: with Seconds at 30, every call within 30 seconds of the last poll returns without
      // touching any reader.
      if ((DateTime.Now - lastUpdate).TotalSeconds > seconds)
      {
        lock (this)
        {
          foreach (FeedReader fr in feedList)
          {
            fr.Poll(true);
          }          
          lastUpdate = DateTime.Now;
        }
      }
    }

    public FeedObject GetNextObject()
    {
      lock (this)
      {
        if (list == null) 
          return null;

        // Wraps around: at index Count-1 the cursor moves to 0. The second check handles an empty
        // list: index 0 is then not below Count 0, so the cursor becomes -1 and the next call
        // starts again at 0.
        currentIndex += 1;
        if (currentIndex >= list.Count)
          currentIndex = 0;

        if (currentIndex >= list.Count)
        {
          currentIndex = -1;
          return null;
        }
        return (FeedObject)list[currentIndex];
      }
    }

    #region Add/Remove

    public void Add(string url)
    {
      lock ( this)
      {
        ZalrafenUri uri = ValidateUrl(url);
        // Whether two URLs count as the same feed depends on Hashtable key equality of the parsed
        // URI.
        if (!feedHash.ContainsKey(uri))
        {
          FeedReader fr = new FeedReader(uri, uriManager);
          fr.Updated += new EventHandler(feed_Updated);
          feedHash.Add(uri, fr);
          feedList.Add(fr);
        }
      }
    }


    public void Remove(string url)
    {
      lock ( this)
      {
        ZalrafenUri uri = ValidateUrl(url);
        FeedReader feedReader = (FeedReader)feedHash[uri];
        if (feedReader != null)
        {
          // Unsubscribing with a new delegate instance works because delegates compare equal when
          // they have the same target and method.
          feedReader.Updated -= new EventHandler(feed_Updated);
          feedHash.Remove(uri);
          feedList.Remove(feedReader);
        }
      }
    }

    public void Clear()
    {
      lock ( this)
      {
        // Removes each reader through its URL string, which Remove parses again. Remove takes the
        // same lock again, which is allowed because Monitor locks are reentrant.
        if (feedList != null)
          while (feedList.Count > 0)
            Remove(((Uri) ((FeedReader) feedList[0]).URL).AbsoluteUri);
      }
    }
    #endregion // Add/Remove

    #region ValidateUrl
    private ZalrafenUri ValidateUrl(string url)
    {
      // A null URL throws, and a malformed one fails in FromString. NewsFeed catches these per
      // URL.
      if (url == null)
        throw new ArgumentNullException("url");
      return ZalrafenUri.FromString(url);
    }

    #endregion // ValidateUrl

    #region feed_Updated
    /// <summary>
    /// Raised from FeedReader.ReadFeed, which runs on a thread-pool thread when polled
    /// asynchronously, so BuildList runs off the caller's thread.
    /// </summary>
    private void feed_Updated(object sender, EventArgs e)
    {
      BuildList();
    }
    #endregion

    #region BuildList
    private void BuildList()
    {
      // flatten the documents...
      ArrayList list = new ArrayList();
      ArrayList readers;
      lock (this)
        readers = (ArrayList)feedList.Clone();
      foreach (FeedReader fr in readers)
      {
        FeedDocument doc = fr.Feed;
        if (doc != null)
        {
          // A document with no items adds nothing, not even its channel entry.
          if (doc.GetItems() != null && doc.GetItems().Length > 0)
          {
            // When enabled, the channel object is placed right before its own items.
            if (includeChannel)
              list.Add(doc.GetChannel());
            foreach (FeedObject item in doc.GetItems())
              list.Add(item);
          }
        }
      }

      // if we already have a list, find the old item and put the new list around it...
      lock (this)
      {
        // The old current object is looked up in the new list with Equals. If it is missing,
        // IndexOf gives -1, and the next GetNextObject returns the first entry.
        if (this.list != null && (currentIndex >= 0) && (currentIndex < this.list.Count))
        {
          FeedObject cur = (FeedObject)this.list[currentIndex];
          int newIndex = list.IndexOf(cur);
          currentIndex = newIndex;
        }

        this.list = list;
        // Covers the case where there was no prior list: currentIndex 0 against a new empty list
        // becomes -1.
        if (currentIndex >= this.list.Count)
          currentIndex = this.list.Count - 1;
      }
    }
    #endregion
    #endregion
  }
}
