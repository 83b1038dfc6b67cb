using System;
using System.Xml.Serialization;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Data.NewsFeeds
{
    /// <summary>
    /// Base for feed channels and items; equality and hash are keyed on owning document plus Title,
    /// so two entries with the same title in one feed compare equal.
    /// </summary>
    public class FeedObject 
    {
        [XmlElement("title")]
        public string Title = null;
        /// <summary>The link is a URL pointing to the HTML website associated with the channel.</summary>
        [XmlElement("link")]
        public string Link = null;
        /// <summary>The description is a sentence describing the channel.</summary>
        [XmlElement("description")]
        public string Description = null;
        /// <summary>image is an optional sub-element of channel, which contains three required and three optional sub-elements.</summary>
        [XmlElement("image")]
        public FeedObjectImage Image = new FeedObjectImage();    //(some feeds don't specify an image)
        [XmlElement("copyright")]
        public string Copyright = null;

        public FeedObject()
        {
        }

        #region --- DOC ---
        
        private string hashStr;
        
        private FeedDocument doc;
        [XmlIgnore()]
        public FeedDocument Document
        {
            get { return doc; }
            set 
            { 
                doc = value;
                // Hash key joins document URL and Title with "$"; with no document the URL part is
                // empty, e.g. "$News". Set Title before Document, since a later Title change
                // leaves the cached key stale.
                hashStr = string.Format("{0}${1}", doc != null ? doc.URL.AbsoluteUri : "", Title);
            }
        }

        #endregion

        #region Overrides

        public override int GetHashCode()
        {
            // Without a document the hash falls back to Title alone, and a null Title hashes to 0.
            if (hashStr == null)
            {
                //FB7050: This item is not part of a collection!
                if (Title == null) return 0;
                return Title.GetHashCode();
            }
            else
            {
                return hashStr.GetHashCode();
            }
        }

        public override bool Equals(object obj)
        {
            var other = obj as FeedObject ;
            // Document is compared by object.Equals, so items from different document instances
            // differ even with equal titles.
            return other != null && object.Equals(other.doc, doc) && string.Equals(other.Title, Title); 
        }

        #endregion

    }
}
