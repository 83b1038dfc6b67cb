/*
 * Maps an RDF feed shaped like the other RDF mapping but bound to a different element namespace.
 * XmlSerializer skips channel and item elements in any other namespace, leaving Channel and Items
 * null, and Fixup then only sets the URL.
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
    [XmlRoot("RDF", Namespace = "http://www.w3.org/1999/02/22-rdf-syntax-ns#")]
    public class RDFDocument10 : FeedDocument
    {
        [XmlElement("channel", Namespace = "http://purl.org/rss/1.0/")]
        public RDFChannel Channel = null;
        [XmlElement("item", Namespace = "http://purl.org/rss/1.0/")]
        public RDFItem[] Items = null;

        #region --- Abstract Availability ---

        public override FeedObject GetChannel()
        {
            return this.Channel;
        }

        public override FeedObject[] GetItems()
        {
            return this.Items;
        }

        public override void Fixup(ZalrafenUri url)
        {
            this.URL = url;
            if (Channel != null)
            {
                Channel.Document = this;
            }
            if (Items != null)
            {
                for (int i = 0; i < Items.Length; i++)
                {
                    // Items that share a Title in this document become equal under
                    // FeedObject.Equals, since equality compares only the document and the title.
                    Items[i].Document = this;
                }
            }
        }

        #endregion
    }
}
