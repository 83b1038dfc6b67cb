using System;
using System.ComponentModel;

namespace Zalrafen.Kernel
{
    /// <summary>
    /// Help Attribute adding wiki links to divers Objects
    /// </summary>
    public class HelpWikiAttribute : HelpAttribute
    {
        /// <summary>
        /// Creation time sorting offset for the selection list
        /// </summary>
        public override int Sort { get { return 20; } }

        public override string SelectionLabel { get { return Description; } }
        /// <summary>
        /// The hint is a fixed localized text, independent of the wiki value.
        /// </summary>
        public override string SelectionHint { get { return global::SR.HelpWiki_Local_Help; } }

        public string Wiki { get; private set; }
        public string Description { get; private set; }

        /// <summary>
        /// wiki is kept unlocalized; UserManual.GetUri takes such a value as the URI fragment.
        /// </summary>
        public HelpWikiAttribute([Localizable(false)]string wiki, string description)
        {
            Wiki = wiki;
            Description = description;
        }

        /// <summary>
        /// Simple to string, for debugging
        /// </summary>
        [Localizable(false)]
        public override string ToString()
        {
            return string.Format("Wiki {0}: {1}", Wiki, Description);
        }
    }

    /// <summary>
    /// The user manual installed beside the program (ZalrafenHelp.chm, which the Designer's help
    /// menu opens); a wiki page is the fragment of its address.
    /// </summary>
    public class UserManual
    {
        public static readonly UserManual Instance = new UserManual();

        [Localizable(false)]
        public Uri GetUri(string wiki)
        {
            // Resolved against the application base directory rather than the current directory,
            // so the result does not depend on where the process was started.
            string file = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZalrafenHelp.chm");
            // UriBuilder supplies the '#' separator in front of the fragment.
            return new UriBuilder(new Uri(file)) { Fragment = wiki }.Uri;
        }
    }
}
