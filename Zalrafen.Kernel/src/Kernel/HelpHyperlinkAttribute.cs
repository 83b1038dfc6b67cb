using System.ComponentModel;

namespace Zalrafen.Kernel
{
    /// <summary>
    /// Help Attribute adding a simple URL textlink that will be automatically linked in web browser mode
    /// </summary>
    public class HelpHyperlinkAttribute : HelpAttribute
    {
        /// <summary>
        /// In the selection dialog the description is the label and the raw URL is the hint.
        /// </summary>
        public override string SelectionLabel { get { return Description; } }
        public override string SelectionHint { get { return URL; } }

        /// <summary>
        /// Creation time sorting offset for the selection list
        /// </summary>
        public override int Sort { get { return 40; } }

        public string Description { get; private set; }
        public string URL { get; private set; }

        /// <summary>
        /// Neither argument is checked; null or malformed URLs are stored as given.
        /// </summary>
        public HelpHyperlinkAttribute(string description, string url)
        {
            Description = description;
            URL = url;
        }

        /// <summary>
        /// Simple to string, for debugging
        /// </summary>
        [Localizable(false)]
        public override string ToString()
        {
            return string.Format("URL: {0}", URL);
        }
    }
}
