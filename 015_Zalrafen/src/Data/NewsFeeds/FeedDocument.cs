/*
 * Abstract base for parsed feed documents whose identity is their source URL.
 */
namespace Zalrafen.Data.NewsFeeds
{
  using System.Xml.Serialization;

  using Zalrafen.Kernel.IO;

  public abstract class FeedDocument
  {
    #region public class FeedDocument

    [XmlIgnore]
    public ZalrafenUri URL;

    public abstract void Fixup( ZalrafenUri url);
    public abstract FeedObject GetChannel();
    public abstract FeedObject[] GetItems();

    public override int GetHashCode()
    {
      if (URL == null)
        return 0;
      return URL.GetHashCode();
    }

    public override bool Equals(object obj)
    {
      FeedDocument fd = obj as FeedDocument;
      if ( fd == null)
        return false;

      // Equality compares URL references, not URL values. Two documents are equal only when they
      // share one ZalrafenUri instance or both have none.
      return (object)fd.URL == (object)this.URL;
    }
    #endregion
  }
}
