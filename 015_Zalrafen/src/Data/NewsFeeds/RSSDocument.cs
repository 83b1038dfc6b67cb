/*
 * Maps an RSS document, where the items are nested inside the channel element instead of beside
 * it. GetItems reaches through the channel and returns null when no channel was read. Fixup sets
 * the URL first and then points the channel and each nested item at this document, so their hash
 * strings combine the URL and the title.
 */
using System.Xml.Serialization;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Data.NewsFeeds
{
    /// <summary>
    /// Daten aus einem RSS Document
    /// Nach: http://my.netscape.com/publish/formats/rss-spec-0.91.html
    /// Nach: http://backend.userland.com/storyServer
    /// </summary>
    [XmlRoot("rss")]
    public class RSSDocument : FeedDocument
    {
        [XmlElement("channel")]
        public RSSChannel Channel = null;

        #region --- Abstract Availability ---

        public override FeedObject GetChannel()
        {
            return this.Channel;
        }

        public override FeedObject[] GetItems()
        {
            if (this.Channel == null)		return null;
            return this.Channel.Items;
        }

        public override void Fixup(ZalrafenUri url)
        {
            // Set before the Document assignments below, because their setter reads this URL.
            this.URL = url;
            if (Channel != null)
            {
                Channel.Document = this;
                if (Channel.Items != null)
                {
                    for (int i = 0; i < Channel.Items.Length; i++)
                    {
                        Channel.Items[i].Document = this;
                    }
                }
            }
        }

        #endregion
    }

    public class RSSChannel : FeedObject
    {
        [XmlElement("item")]
        public RSSItem[] Items = null;
    }

    public class RSSItem : FeedObject
    {

    }
}
