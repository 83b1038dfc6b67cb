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
        public override string SelectionHint { get { return global::SR.HelpWiki_Local_Help; } }

        public string Wiki { get; private set; }
        public string Description { get; private set; }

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
}
