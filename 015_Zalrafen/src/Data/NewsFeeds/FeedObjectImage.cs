/*
 * Holds a channel's image block as XML-mapped strings, with width and height kept as unparsed
 * text; NewsFeed turns URL into its ChannelImage output.
 */
namespace Zalrafen.Data.NewsFeeds
{
  using System.Xml;
  using System.Xml.Serialization;

  public class FeedObjectImage
  {
    #region class FeedObjectImage

    [XmlElement("title")]
    public string Title = null;

    [XmlElement("link")]
    public string Link = null;

    [XmlElement("url")]
    public string URL = null;

    [XmlElement("description")]
    public string Description = null;

    [XmlElement("width")]
    public string Width = null;

    [XmlElement("height")]
    public string Height = null;

    #endregion
  }
}
