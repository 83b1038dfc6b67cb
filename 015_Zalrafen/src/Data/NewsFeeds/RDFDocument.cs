/*
 * Maps an RDF feed in which the channel and item elements carry their own namespace, and the items
 * sit beside the channel rather than inside it. GetChannel and GetItems return the deserialized
 * fields unchanged, and Fixup ties the channel and every item back to this document.
 */
using System.Xml.Serialization;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Data.NewsFeeds
{
    /// <summary>
    /// Daten aus einem RSS Document
    /// Nach: http://my.netscape.com/publish/formats/rss-spec-0.91.html
    /// Nach: http://blogs.law.harvard.edu/tech/rss
    /// </summary>
    [XmlRoot("RDF", Namespace = "http://www.w3.org/1999/02/22-rdf-syntax-ns#")]
    public class RDFDocument : FeedDocument
    {
        [XmlElement("channel", Namespace = "http://my.netscape.com/rdf/simple/0.9/")]
        public RDFChannel Channel = null;
        [XmlElement("item", Namespace = "http://my.netscape.com/rdf/simple/0.9/")]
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
            // URL is set before any Document assignment because the FeedObject.Document setter
            // reads doc.URL.AbsoluteUri into the hash string. In the reverse order the hash would
            // take the previous URL.
            this.URL = url;
            if (Channel != null)
            {
                Channel.Document = this;
            }
            if (Items != null)
            {
                for(int i = 0; i < Items.Length; i++)
                {
                    Items[i].Document = this;
                }
            }
        }

        #endregion
    }

    public class RDFChannel : FeedObject
    {
    }

    public class RDFItem : FeedObject
    {
    }
}
