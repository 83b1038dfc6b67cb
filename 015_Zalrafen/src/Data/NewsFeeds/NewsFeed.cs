/*
 * Exposes RSS/RDF headlines as bindable node outputs. On Init, the FeedURLs text is split into one
 * URL per line and registered with a FeedQueue. On Validate, the interval and formatting settings
 * are pushed into the queue. Each Eval polls the queue. Next pulls the following feed object,
 * writes its title, description and channel fields into the query properties, strips markup unless
 * IncludeHTML is set, and then invalidates so that bound consumers requery. Deserialization also
 * accepts data stored before version 2, which lacks the last three fields.
 */
using System;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using System.Collections;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Web;

namespace Zalrafen.Data.NewsFeeds
{
  #region NewsFeed Component

  [Serializable]
  [Sort(50)]
  [ClassIcon("Icons.NewsFeed.png", "Zalrafen.Nodes.Design")]
  [Category("Data")]
  [VToolBoxItem("RSS/RDF News Feed",
    "RSS/RDF",
    "Icons.NewsFeed.png",
    "Zalrafen.Nodes.Design"
    )]
  public class NewsFeed : VComponent, IValueGenerator
  {
    #region private static regex = new Regex ( "<(.|\n)*?>" )

    /// <summary>
    /// Lazy match from each "&lt;" to the nearest "&gt;", and the alternation lets a tag span
    /// newlines. Example: "&lt;b&gt;Hi&lt;/b&gt; &amp;amp; bye" becomes "Hi &amp;amp; bye".
    /// </summary>
    private static Regex regex = new Regex("<(.|\n)*?>");
    #endregion

    #region public static string StripHTMLTags( string input )

    /// <summary>
    /// Tags are removed first and entities decoded afterwards. As a result, an encoded
    /// "&amp;lt;b&amp;gt;" survives as the literal text "&lt;b&gt;". Null input returns null.
    /// </summary>
    public static string StripHTMLTags(string input)
    {
      if ( input != null )
        return HttpUtility.HtmlDecode(regex.Replace(input, string.Empty));
      else
        return null;
    }
    #endregion

    #region SourceType Override
    public override VSourceType SourceType
    {
      get { return VSourceType.Service; }
    }
    #endregion

    #region InputGroups Override
    /// <summary>
    /// ValidateComponent2 has a separate branch for each of these four groups.
    /// </summary>
    protected override BGroup InputGroups
    {
      get
      {
        return BGroup.Init | BGroup.Invalidate |
            BGroup.Validate | BGroup.Eval;
      }
    }
    #endregion

    #region DNP FeedURLs
    /* DESIGNER NODE PROPERTY: FeedURLs */
    private VString _FeedURLs;
    [VBindable]
    [DefaultValue("")]
    [Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
    [TextEditor(VTextType.Multiline)]
    [Category("Feeds")]
    public string FeedURLs
    {
      get { return _FeedURLs.Value; }
      set { _FeedURLs.SetValue(value); }
    }

    #endregion

    #region DNP Interval
    /* DESIGNER NODE PROPERTY: Interval */
    private VInt32 _Interval;
    /// <summary>
    /// Seconds between polls; it is passed to FeedQueue.Seconds, which also clamps it to at least
    /// 1.
    /// </summary>
    [VBindable]
    [DefaultValue(30)]
    [Category("Feeds")]
    [Zalrafen.Kernel.CModel.MinMax(1)]
    public int Interval
    {
      get { return _Interval.Value; }
      set { _Interval.SetValue(value); }
    }

    #endregion

    #region DNP IncludeChannel
    /* DESIGNER NODE PROPERTY: IncludeChannel */
    private VBoolean _IncludeChannel;
    [VBindable]
    [DefaultValue(true)]
    [Category("Formatting")]
    public bool IncludeChannel
    {
      get { return _IncludeChannel.Value; }
      set { _IncludeChannel.SetValue(value); }
    }
    #endregion

    #region DNP IncludeHTML
    /* DESIGNER NODE PROPERTY: IncludeHTML */
    private VBoolean _IncludeHTML;
    [VBindable]
    [DefaultValue(false)]
    [Category("Formatting")]
    public bool IncludeHTML
    {
      get { return _IncludeHTML.Value; }
      set { _IncludeHTML.SetValue(value); }
    }
    #endregion

    #region DNP Delimitter
    /* DESIGNER NODE PROPERTY: Delimitter */
    private VString _Delimitter;
    [VBindable]
    [DefaultValue(" * ")]
    [Category("Formatting")]
    [TextEditor(VTextType.SingleLine)]
    [Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
    public string Delimitter
    {
      get { return _Delimitter.Value; }
      set { _Delimitter.SetValue(value); }
    }
    #endregion

    #region DNP ItemTitle
    /* DESIGNER NODE PROPERTY: ItemTitle */
    private VString _ItemTitle;
    /// <summary>
    /// Read-only output that only Next writes; it includes the delimiter appended after the title.
    /// </summary>
    [VBindable(VBindableSupport.Query)]
    [DefaultValue(null)]
    [Category("Item")]
    public string ItemTitle
    {
      get { return _ItemTitle.Value; }
    }

    #endregion

    #region DNP ItemDescription
    /* DESIGNER NODE PROPERTY: ItemDescription */
    private VString _ItemDescription;
    [VBindable(VBindableSupport.Query)]
    [DefaultValue(null)]
    [Category("Item")]
    public string ItemDescription
    {
      get { return _ItemDescription.Value; }
    }

    #endregion

    #region DNP ChannelTitle
    /* DESIGNER NODE PROPERTY: ChannelTitle */
    private VString _ChannelTitle;
    [VBindable(VBindableSupport.Query)]
    [DefaultValue(null)]
    [Category("Channel")]
    public string ChannelTitle
    {
      get { return _ChannelTitle.Value; }
    }

    #endregion

    #region DNP ChannelDescription
    /* DESIGNER NODE PROPERTY: ChannelDescription */
    private VString _ChannelDescription;
    [VBindable(VBindableSupport.Query)]
    [DefaultValue(null)]
    [Category("Channel")]
    public string ChannelDescription
    {
      get { return _ChannelDescription.Value; }
    }

    #endregion

    #region DNP ChannelImage
    /// <summary>
    /// Null whenever the current channel has no image or no image URL.
    /// </summary>
    private VUri _ChannelImage;
    [VBindable(VBindableSupport.Query)]
    [DefaultValue(null)]
    [Category("Channel")]
    public ZalrafenUri ChannelImage
    {
      get { return _ChannelImage.Value; }
    }
    #endregion

    #region DNP ChannelCopyright
    private VString _ChannelCopyright;
    [VBindable(VBindableSupport.Query)]
    [DefaultValue(null)]
    [Category("Channel")]
    public string ChannelCopyright
    {
      get { return _ChannelCopyright.Value; }
    }
    #endregion

    #region SDNM
    /* STATIC DESIGNER NODE METHOD: Next */
    private VStaticMethod _Next;
    #endregion


    #region Constructor - public NewsFeed( VSite site, string name)
    /// <summary>
    /// Output properties start as empty strings in the Query group. FeedURLs alone also belongs to
    /// Init, the group whose branch in ValidateComponent2 rebuilds the queue from this text.
    /// </summary>
    public NewsFeed(VSite site, string name)
      : base(site, name)
    {
      /* DESIGNER NODE PROPERTY CONSTRUCTION: FeedURLs */
      _FeedURLs = new VString(BGroup.Init | BGroup.Validate, this, "http://rss.cnn.com/rss/cnn_topstories.rss");

      /* DESIGNER NODE PROPERTY CONSTRUCTION: Interval */
      _Interval = new VInt32(BGroup.Validate, this, 30);

      /* DESIGNER NODE PROPERTY CONSTRUCTION: IncludeChannel */
      _IncludeChannel = new VBoolean(BGroup.Validate, this, true);

      _IncludeHTML = new VBoolean(BGroup.Validate, this, false);

      /* DESIGNER NODE PROPERTY CONSTRUCTION: Delimitter */
      _Delimitter = new VString(BGroup.Validate, this, " * ");

      /* DESIGNER NODE PROPERTY CONSTRUCTION: ItemTitle */
      _ItemTitle = new VString(BGroup.Query, this, "");

      /* DESIGNER NODE PROPERTY CONSTRUCTION: ItemDescription */
      _ItemDescription = new VString(BGroup.Query, this, "");

      /* DESIGNER NODE PROPERTY CONSTRUCTION: ChannelTitle */
      _ChannelTitle = new VString(BGroup.Query, this, "");

      /* DESIGNER NODE PROPERTY CONSTRUCTION: ChannelDescription */
      _ChannelDescription = new VString(BGroup.Query, this, "");

      _ChannelImage = new VUri(BGroup.Query, this);
      _ChannelCopyright = new VString(BGroup.Query, this, "");

      /* STATIC DESIGNER NODE METHOD CONSTRUCTION: Next */
      _Next = new VStaticMethod(BGroup.Eval,
        this,
        "Next",
        "Next"
        );

      _Next.Category = "Data";
      _Next.Description = "Get the next Item from feeds";
    }
    #endregion

    #region Serialize - protected override void Serialize( Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context )
    protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer,
      System.Runtime.Serialization.StreamingContext context)
    {
      base.Serialize(serializer, context);

      // The write order is the stored format. The three fields added in version 2 come last, so
      // version 1 data simply ends after _Next.
      serializer.WriteVersion((byte)2);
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

    #endregion

    #region Deserialize - protected override void Deserialize( Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context )
    protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer,
      System.Runtime.Serialization.StreamingContext context)
    {
      base.Deserialize(deserializer, context);

      short version = deserializer.ReadVersion( 2);
      _FeedURLs = (VString)deserializer.ReadObject();
      _Interval = (VInt32)deserializer.ReadObject();
      _IncludeChannel = (VBoolean)deserializer.ReadObject();
      _Delimitter = (VString)deserializer.ReadObject();
      _ItemTitle = (VString)deserializer.ReadObject();
      _ItemDescription = (VString)deserializer.ReadObject();
      _ChannelTitle = (VString)deserializer.ReadObject();
      _ChannelDescription = (VString)deserializer.ReadObject();
      _Next = (VStaticMethod)deserializer.ReadObject();
      // Data older than version 2 lacks these three fields, so they get the same defaults the
      // constructor uses.
      _IncludeHTML = (version >= 2) ? (VBoolean)deserializer.ReadObject() : new VBoolean(BGroup.Validate, this, false);
      _ChannelImage = (version >= 2) ? (VUri)deserializer.ReadObject() : new VUri(BGroup.Query, this);
      _ChannelCopyright = (version >= 2) ? (VString)deserializer.ReadObject() : new VString(BGroup.Query, this, "");
    }
    #endregion


    #region ValidateComponent2 - protected override BGroup ValidateComponent2 ( Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, BGroup groups )
    protected override BGroup ValidateComponent2(Zalrafen.Kernel.Gfx.VRenderer renderer,
      Zalrafen.Kernel.Gfx.VDevice device, BGroup groups)
    {
      // Creates the queue lazily with the renderer's UriManager. It then clears the queue and
      // re-adds every URL, so lines deleted from FeedURLs stop being read. A URL that throws is
      // skipped by the empty catch, so one bad line does not stop the rest.
      if ((groups & BGroup.Init) != 0)
      {
        if (null == queue)
          queue = new FeedQueue(renderer.UriManager);

        string[] urls = GetUrls(_FeedURLs.Value);
        queue.Clear();
        for (int i = 0; i < urls.Length; i++)
        {
          try
          {
            queue.Add(urls[i]);
          }
          catch
          {
          }
        }
        groups |= BGroup.InitOutput;
      }

      if ((groups & BGroup.Validate) != 0)
      {
        // Settings reach the queue only once it exists. Because Init is handled before Validate in
        // the same call, a pass that carries both groups configures a freshly created queue.
        // includeHTML is also updated only when a queue exists.
        if (queue != null)
        {
          queue.Seconds = _Interval.Value;
          queue.IncludeChannel = _IncludeChannel.Value;
          this.includeHTML = _IncludeHTML.Value;
        }
        delimitter = _Delimitter.Value;
        // Keeps the field non-null for concatenation in Next.
        if (delimitter == null)
          delimitter = "";

        groups |= BGroup.ValidateOutput;
      }
      // An Invalidate pass, which Next requests after changing outputs, is widened to Query.
      if ((groups & BGroup.Invalidate) != 0)
      {
        groups |= BGroup.Query;
      }

      // Poll is throttled by the queue's Seconds. gotData stays false until the first item is
      // published, so until then every Eval calls Next itself. After that, items advance only when
      // Next is invoked.
      if ((groups & BGroup.Eval) != 0)
      {
        if (null != queue)
          queue.Poll();

        if (!gotData)
          Next(this, EventArgs.Empty);

        groups |= BGroup.UpdateTransform;
      }
      return groups;
    }
    #endregion


    #region private string[] GetUrls( string s )
    /// <summary>
    /// Splits on line breaks, trims each line and drops blank ones. Example: "a\n\n  b  " gives
    /// {"a", "b"}. Null gives an empty array.
    /// </summary>
    private string[] GetUrls(string s)
    {
      if (null == s)
        return new string[0];

      StringReader sr = new StringReader(s);
      ArrayList urls = new ArrayList();
      while (null != (s = sr.ReadLine()))
      {
        s = s.Trim();
        if (s != "")
          urls.Add(s);
      }
      return (string[])urls.ToArray(typeof(string));
    }
    #endregion

    #region SMNH Next( object sender, EventArgs e )

    DateTime last = DateTime.MinValue;
    /// <summary>
    /// Set once the first titled item is written; nothing in this class resets it.
    /// </summary>
    bool gotData = false;

    /// <summary>
    /// Makes the blanking branch run once per empty stretch, so repeated empty results do not
    /// invalidate on every call.
    /// </summary>
    bool wasCleared = false;
    string delimitter = "";

    [Icon("Next.png", "Zalrafen.Nodes.Design")]
    private void Next(object sender, EventArgs e)
    {
      if (queue != null)
      {
        TimeSpan ts = DateTime.Now - last;
        last = DateTime.Now;


        try
        {
          FeedObject fo = queue.GetNextObject();
          // An object without a title is treated the same as no object.
          if (fo != null && fo.Title != null)
          {
            wasCleared = false;
            // A failure while copying fields is swallowed. Fields written before the failure keep
            // their new values, and gotData is still set and the invalidate still happens.
            try
            {
              if (!includeHTML)
              {
                // The delimiter goes only after the title. Example: "Headline" with " * " gives
                // "Headline * ".
                _ItemTitle.Value = StripHTMLTags(fo.Title) + delimitter;
                _ItemDescription.Value = StripHTMLTags(fo.Description);
                _ChannelTitle.Value = StripHTMLTags(fo.Document.GetChannel().Title);
                _ChannelDescription.Value = StripHTMLTags(fo.Document.GetChannel().Description);
                _ChannelCopyright.Value = StripHTMLTags(fo.Document.GetChannel().Copyright);

              }
              else
              {
                _ItemTitle.Value = fo.Title + delimitter;
                _ItemDescription.Value = fo.Description;
                _ChannelTitle.Value = fo.Document.GetChannel().Title;
                _ChannelDescription.Value = fo.Document.GetChannel().Description;
                _ChannelCopyright.Value = fo.Document.GetChannel().Copyright;
              }
              // The image output is derived the same way in both modes and is never stripped.
              if ( fo.Document.GetChannel().Image != null && fo.Document.GetChannel().Image.URL != null)
                _ChannelImage.Value = ZalrafenUri.FromString( fo.Document.GetChannel().Image.URL);
              else
                _ChannelImage.Value = null;
            }
            catch
            {
            }
            gotData = true;

            Invalidate(BGroup.Invalidate);
          }
          else if (!wasCleared)
          {
            // Reached when the queue yields nothing usable. All outputs are blanked once, and
            // wasCleared blocks repeats until a real item arrives.
            _ItemTitle.Value = "";
            _ItemDescription.Value = "";
            _ChannelTitle.Value = "";
            _ChannelDescription.Value = "";
            _ChannelCopyright.Value = "";
            _ChannelImage.Value =null;

            Invalidate(BGroup.Invalidate);
            wasCleared = true;
          }
        }
        catch
        {
        }

      }
    }
    #endregion

    /// <summary>
    /// Created in the first Init pass. Until then, Next does nothing and Validate skips the queue
    /// settings.
    /// </summary>
    FeedQueue queue;
    bool includeHTML = false;
  }

  #endregion

}
