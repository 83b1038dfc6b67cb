/*
 * Turns a multi-line list of feed URLs into rotating item and channel output values.
 * ValidateComponent2 acts on dirty groups. A rebuilds the FeedQueue from the URL lines. B pushes
 * interval, channel and HTML settings. Z polls the feeds and fetches the first item. Next takes
 * the following FeedObject from the queue, writes title, description and channel fields (stripping
 * HTML unless IncludeHTML is set), and invalidates C when any value changed. Serialize and
 * Deserialize store every setting as version 2 in one shared order.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing.Design;
using System.IO;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Web;

using Zalrafen.Designer.Shared;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;


namespace Zalrafen.Data.NewsFeeds
{
  [MetaData]
  public class NewsFeed : VComponent, IValueGenerator
  {
    /// <summary>
    /// Each value is bound to the groups it dirties: the URL list to A and B, formatting and
    /// interval to B, the read-only item and channel outputs to b, and the Next method to Z;
    /// ValidateComponent2 branches on these groups.
    /// </summary>
    public NewsFeed(VSite site, string name) : base(site, name)
    {
      _FeedURLs = new VString(BGroup.A | BGroup.B, this, "http://rss.cnn.com/rss/cnn_topstories.rss");
      _Interval = new VInt32(BGroup.B, this, 30);
      _IncludeChannel = new VBoolean(BGroup.B, this, true);
      _IncludeHTML = new VBoolean(BGroup.B, this, false);
      _Delimitter = new VString(BGroup.B, this, " * ");
      _ItemTitle = new VString(BGroup.b, this, "");
      _ItemDescription = new VString(BGroup.b, this, "");
      _ChannelTitle = new VString(BGroup.b, this, "");
      _ChannelDescription = new VString(BGroup.b, this, "");
      _ChannelImage = new VUri(BGroup.b, this);
      _ChannelCopyright = new VString(BGroup.b, this, "");
      _Next = new VStaticMethod(BGroup.Z, this, "Next", "Next");
      _Next.Category = "Data";
      _Next.Description = SR.Node_RSS_next_desc;
    }

    public override VSourceType SourceType
    {
      get
      {
        return VSourceType.Data;
      }
    }

    protected override BGroup InputGroups
    {
      get
      {
        // b is not listed here; ValidateComponent2 adds it to its own result when B or C is
        // handled.
        return BGroup.A | BGroup.B | BGroup.C | BGroup.Z;
      }
    }

    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize (serializer, context);

      // After version 2 the fields follow a fixed order, with _Next between the channel
      // description and _IncludeHTML; Deserialize must read in exactly this order, so a new field
      // has to be appended to both.
      serializer.WriteVersion(2);

      serializer.Write(_FeedURLs);
      serializer.Write(_Interval);
      serializer.Write(_IncludeChannel);
      serializer.Write(_Delimitter);
      serializer.Write(_ItemTitle);
      serializer.Write(_ItemDescription);
      serializer.Write(_ChannelTitle);
      serializer.Write(_ChannelDescription);
      serializer.Write(_Next);
      serializer.Write(_IncludeHTML);
      serializer.Write(_ChannelImage);
      serializer.Write(_ChannelCopyright);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize (deserializer, context);
      
      // Reads mirror Serialize field for field; a mismatch either fails a cast or silently swaps
      // two values of the same type.
      deserializer.ReadVersion(2);
      
      _FeedURLs = ((VString)deserializer.ReadObject());
      _Interval = ((VInt32)deserializer.ReadObject());
      _IncludeChannel = ((VBoolean)deserializer.ReadObject());
      _Delimitter = ((VString)deserializer.ReadObject());
      _ItemTitle = ((VString)deserializer.ReadObject());
      _ItemDescription = ((VString)deserializer.ReadObject());
      _ChannelTitle = ((VString)deserializer.ReadObject());
      _ChannelDescription = ((VString)deserializer.ReadObject());
      _Next = ((VStaticMethod)deserializer.ReadObject());
      _IncludeHTML = ((VBoolean)deserializer.ReadObject());
      _ChannelImage = ((VUri)deserializer.ReadObject());
      _ChannelCopyright = ((VString)deserializer.ReadObject());
    }

    // =========================================================================
    // VALUE GENERATOR
    // =========================================================================

    #region VALUE GENERATOR

      private VStaticMethod _Next;
      private VString _FeedURLs;
      [VBindable]
      [VCategory("Feeds")]    
      [DefaultValue("")]
      [TextEditor(VTextType.PlainMultiLine)]
      [Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
      public string FeedURLs
      {
        get
        {
          return _FeedURLs.Value;
        }
        set
        {
          _FeedURLs.SetValue(value);
        }
      }

      private VInt32 _Interval;
      [VBindable]
      [VCategory("Feeds")]
      [DefaultValue(30)]
      [MinMax(1)]
      [Unit("s")]
      public int Interval
      {
        get
        {
          return _Interval.Value;
        }
        set
        {
          _Interval.SetValue(value);
        }
      }

      private VBoolean _IncludeChannel;
      [VBindable]
      [VCategory("Formatting")]
      [DefaultValue(true)]
      public bool IncludeChannel
      {
        get
        {
          return _IncludeChannel.Value;
        }
        set
        {
          _IncludeChannel.SetValue(value);
        }
      }

      private VBoolean _IncludeHTML;
      [VBindable]
      [VCategory("Formatting")]
      [DefaultValue(false)]
      public bool IncludeHTML
      {
        get
        {
          return _IncludeHTML.Value;
        }
        set
        {
          _IncludeHTML.SetValue(value);
        }
      }

      private VString _Delimitter;
      [VBindable]
      [VCategory("Formatting")]
      [DefaultValue(" * ")]
      [TextEditor(VTextType.PlainSingleLine)]
      [Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
      public string Delimitter
      {
        get
        {
          return _Delimitter.Value;
        }
        set
        {
          _Delimitter.SetValue(value);
        }
      }

      /// <summary>
      /// The item and channel properties are get-only sources; only Next writes their backing
      /// values.
      /// </summary>
      private VString _ItemTitle;
      [VBindable(VBindableSupport.Source)]
      [VCategory("Item")]
      [DefaultValue(null)]
      public string ItemTitle
      {
        get
        {
          return _ItemTitle.Value;
        }
      }

      private VString _ItemDescription;
      [VBindable(VBindableSupport.Source)]
      [VCategory("Item")]
      [DefaultValue(null)]
      public string ItemDescription
      {
        get
        {
          return _ItemDescription.Value;
        }
      }

      private VString _ChannelTitle;
      [VBindable(VBindableSupport.Source)]
      [VCategory("Channel")]
      [DefaultValue(null)]
      public string ChannelTitle
      {
        get
        {
          return _ChannelTitle.Value;
        }
      }

      private VString _ChannelDescription;
      [VBindable(VBindableSupport.Source)]
      [VCategory("Channel")]
      [DefaultValue(null)]
      public string ChannelDescription
      {
        get
        {
          return _ChannelDescription.Value;
        }
      }

      private VUri _ChannelImage;
      [VBindable(VBindableSupport.Source)]
      [VCategory("Channel")]
      [DefaultValue(null)]
      public Uri ChannelImage
      {
        get
        {
          return _ChannelImage.Value;
        }
      }

      private VString _ChannelCopyright;
      [VBindable(VBindableSupport.Source)]
      [VCategory("Channel")]
      [DefaultValue(null)]
      public string ChannelCopyright
      {
        get
        {
          return _ChannelCopyright.Value;
        }
      }

    #endregion
    // =========================================================================

    protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
    {
      
      // Group A: the queue is created once and reused, then cleared and refilled on every URL
      // change; a URL whose Add throws is skipped by the empty catch so the remaining ones still
      // load.
      if ((groups & BGroup.A) != 0)
      {
        if(queue == null)
          queue = new Zalrafen.Data.NewsFeeds.FeedQueue(renderer.UriManager);

        string[] urls = GetUrls(_FeedURLs.Value);
        queue.Clear();
        foreach(string s in urls)
        {
          try
          {
            queue.Add(s);
          }
          catch
          {
          }
        }
      }

      // Group B: interval, channel flag and includeHTML are copied only when a queue exists, while
      // the delimiter is always taken, with null turned into an empty string so Next can append it
      // safely.
      if ((groups & BGroup.B) != 0)
      {

        if (queue != null)
        {
          queue.Seconds = _Interval.Value;
          queue.IncludeChannel = _IncludeChannel.Value;
          includeHTML = _IncludeHTML.Value;
        }

        delimitter = _Delimitter.Value;
        if (delimitter == null)
          delimitter = "";

        groups |= BGroup.b;
      }

      // Next passes C through Invalidate when an output changed, and handling C also adds b.
      if ((groups & BGroup.C) != 0)
      {
        groups |= BGroup.b;
      }

      // Group Z: Poll only asks the readers to fetch once Seconds have passed since the last poll;
      // until the first titled item has arrived, Next is also called here so the outputs fill
      // without an explicit Next.
      if ((groups & BGroup.Z) != 0)
      {
        if (queue != null)
        {
          queue.Poll();
        }

        if (!gotData)
        {
          Next(this, EventArgs.Empty);
        }
      }

      return groups;
    }

    /// <summary>
    /// gotData becomes true on the first titled item and stays true; wasCleared blanks the outputs
    /// only once per run of empty results and is reset when an item arrives.
    /// </summary>
    bool gotData = false;
    bool wasCleared = false;
    FeedQueue queue = null;
    string delimitter = "";
    bool includeHTML = false;
 
    /// <summary>
    /// Splits on line breaks, trims each line and drops blank ones, so "a", a blank line and " b "
    /// give ["a", "b"]; null gives an empty array.
    /// </summary>
    private static string[] GetUrls(string s)
    {
      if(s == null)
        return new string[]{};

      StringReader reader = new StringReader(s);
      ArrayList al = new ArrayList();
      while((s = reader.ReadLine()) != null)
      {
        s = s.Trim();
        if(s != "")
          al.Add(s);
      }

      return (string[])al.ToArray(typeof(string));
    }

    /// <summary>
    /// Tags are removed before HtmlDecode so encoded brackets survive as text: "&amp;lt;b&amp;gt;x"
    /// becomes "&lt;b&gt;x", while "&lt;b&gt;A &amp;amp; B&lt;/b&gt;" becomes "A &amp; B".
    /// </summary>
    public static string StripHTMLTags(string input)
    {
      if (input == null)
        return null;
      else
        return HttpUtility.HtmlDecode(regex.Replace(input, "")); 
    }

    [ManagedIcon("AppIcons.Misc.Control_Next")]
    private void Next(object sender, EventArgs e)
    {
      if(queue != null)
      {
        try
        {
          // GetNextObject returns null while the queue has no list or an empty one; that case and
          // an item without a title both go to the clearing branch.
          FeedObject o = queue.GetNextObject();

          bool change = false;
        
          if(o != null && o.Title != null)
          {
            wasCleared = false;
            // An exception while reading item or channel data, such as a missing document or
            // channel, is swallowed; fields already set keep their new values and gotData is still
            // set.
            try
            {	        
              if (!includeHTML)
              {	
                // Only the title carries the delimiter; with the default " * " a title "Hi"
                // becomes "Hi * ".
                change |= _ItemTitle.SetValue(StripHTMLTags(o.Title)+delimitter);
                change |= _ItemDescription.SetValue(StripHTMLTags(o.Description));
                change |= _ChannelTitle.SetValue(StripHTMLTags(o.Document.GetChannel().Title));
                change |= _ChannelDescription.SetValue(StripHTMLTags(o.Document.GetChannel().Description));
                change |= _ChannelCopyright.SetValue(StripHTMLTags(o.Document.GetChannel().Copyright));
              }
              else
              {
                change |= _ItemTitle.SetValue(o.Title+delimitter);
                change |= _ItemDescription.SetValue(o.Description);
                change |= _ChannelTitle.SetValue(o.Document.GetChannel().Title);
                change |= _ChannelDescription.SetValue(o.Document.GetChannel().Description);
                change |= _ChannelCopyright.SetValue(o.Document.GetChannel().Copyright);
              }
              // Without an image URL the output is reset to null so a previous channel's image is
              // not kept.
              if(o.Document.GetChannel().Image != null && o.Document.GetChannel().Image.URL != null)
                change |= _ChannelImage.SetValue(UriEx.FromString(o.Document.GetChannel().Image.URL));
              else
                change |= _ChannelImage.SetValue((Uri)null);
            }
            catch
            {
            }
            gotData = true;
          }
          else
          {
            if(!wasCleared)
            {
              change |= _ItemTitle.SetValue("");
              change |= _ItemDescription.SetValue("");
              change |= _ChannelTitle.SetValue("");
              change |= _ChannelDescription.SetValue("");
              change |= _ChannelCopyright.SetValue("");
              change |= _ChannelImage.SetValue((Uri)null);
              wasCleared = true;
            }
          }

          // change is the OR of every SetValue result, so one changed field is enough to
          // invalidate C.
          if(change)
            Invalidate(BGroup.C);
        }
        catch
        {
        }
      }
    }

    public override string GetToolTip()
    {
      if (!string.IsNullOrEmpty(_FeedURLs.Value))
        return _FeedURLs.Value;
      return base.GetToolTip ();
    }

    /// <summary>
    /// Non-greedy match from "&lt;" to the nearest "&gt;", with line breaks allowed, so tags
    /// spanning lines are removed too; one static instance serves every call.
    /// </summary>
    private static readonly Regex regex = new Regex("<(.|\\n)*?>");

  }
}
