using System;
using System.Collections;
using System.ComponentModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Data.NewsFeeds
{
	/// <summary>
	/// FeedQueue cycles through the items of a set of FeedReaders.  Feeds without
  /// items are skipped.
	/// </summary>
	public class FeedQueue : System.ComponentModel.Component
	{   
		Hashtable feedHash = new Hashtable();
		ArrayList feedList = new ArrayList();
		DateTime lastUpdate = DateTime.MinValue;
		
    int seconds = 1;
    /// <summary>
    /// Gets or Sets how long the FeedQueue should wait before asking
    /// its FeedReaders to poll.  Default is 1 second.
    /// </summary>
    public  int Seconds
    {
      get{ return seconds; }
      set
      {
        // Intervals below one second are raised to one, so polling never runs on every frame.
        if(value < 1)
          value = 1;

        seconds = value; 
      }
    }

    private bool includeChannel = true;
    /// <summary>
    /// Gets or Sets whether to include a "channel" item in the enumeration.
    /// This is a special item that contains channel information.  Default is true.
    /// </summary>
    public  bool IncludeChannel
    {
      get{ return includeChannel; }
      set{ includeChannel = value;}
    }

    UriManager uriManager;
    public FeedQueue(UriManager uriManager)
    {
      this.uriManager = uriManager;
    }

		// Remove all of the FeedReaders because we are done with them.
		protected override void Dispose( bool disposing )
		{
      Clear();
			base.Dispose( disposing );
		}

		// Poll asks all FeedReaders to poll, but only if the time given by the
    // "Seconds" property has passed since the last poll.
		public void Poll()
		{
			// Strictly greater: with Seconds = 30, a poll happens at the first call more than 30 s
			// after the previous one. lastUpdate starts at MinValue, so the first call always
			// polls.
			if( (DateTime.Now-lastUpdate).TotalSeconds > seconds)
			{
				lock(this)
				{
					foreach(FeedReader ff in feedList)
						ff.Poll(true);
					lastUpdate = DateTime.Now;
				}
			}
		}

    private ArrayList list = null;
    private int currentIndex = 0;

		// Returns the next item of the list, starting over at the end.
    public FeedObject GetNextObject()
		{
			lock(this)
			{
        if(list == null)
          return null;

        // The index is advanced before it is read, so the first call after a fresh list returns
        // entry 1, not entry 0.
        currentIndex++;
        if(currentIndex >= list.Count)
          currentIndex = 0;

        // Reached only for an empty list; -1 makes the next call start at entry 0.
        if (currentIndex >= list.Count)
        {
          currentIndex = -1;
          return null;
        }
        else
        {
          return (FeedObject)list[currentIndex];
        }
      }
		}

    // Add an Url
    public void Add(string url)
    {
      lock (this)
      {
        Uri uri = ValidateUrl(url);

        // Duplicate urls, after parsing, are ignored so a feed is only read once.
        if (!feedHash.ContainsKey(uri))
        {

          FeedReader ff = new FeedReader(uri, uriManager);
          ff.Updated += new EventHandler(feed_Updated);
          feedHash.Add(uri, ff);
          feedList.Add(ff);
        }
      }
    }

    // Remove an Url
    public void Remove(string url)
    {
      lock (this)
      {
        Uri uri = ValidateUrl(url);
        FeedReader ff = (FeedReader)feedHash[uri];

        if(ff != null)
        {
          ff.Updated -= new EventHandler(feed_Updated);
          feedHash.Remove(uri);
          feedList.Remove(ff);
        }
      }
    }

    public void Clear()
		{
			lock(this)
			{
				if(feedList != null)
					while(feedList.Count > 0)
						Remove(((FeedReader)feedList[0]).URL.AbsoluteUri);
			}
		}

    private Uri ValidateUrl(string url)
		{
			if(url == null)
				throw new ArgumentNullException("url");

	    return UriEx.FromString(url);
		}

    private void feed_Updated(object sender, EventArgs e)
		{
			BuildList();
		}

    private void BuildList()
    {
      // Built outside the lock from a copy of the feed list; only the copy and the swap of the list below are locked.
      ArrayList localList = new ArrayList();
      ArrayList feeds;
      lock(this)
        feeds = new ArrayList(feedList);
      
      foreach(FeedReader ff in feeds)
      {
        FeedDocument doc = ff.Feed;
        if(doc != null)
        {
          if(doc.GetItems() != null && doc.GetItems().Length != 0)
          {
            if(includeChannel)
              localList.Add(doc.GetChannel());

            foreach(FeedObject item in doc.GetItems())
              localList.Add(item);
          }
        }
      }

      lock(this)
      {
        // keep the position of the current item in the new list
        if (list != null)
        {
          // If the current item no longer exists, IndexOf gives -1 and the next call starts at the
          // beginning.
          if (currentIndex >= 0 && currentIndex < list.Count)
          {
            FeedObject current = (FeedObject) list[currentIndex];
            int index = localList.IndexOf(current);
            currentIndex = index;
          }
          
        }

        list = localList;
        // Keeps the index inside a shorter list; an empty list gives -1.
        if (currentIndex >= list.Count)
        {
          currentIndex = list.Count -1;
        }
      }
    }
	}
}
