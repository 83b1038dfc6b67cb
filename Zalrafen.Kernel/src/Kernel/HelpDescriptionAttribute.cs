/*
 * Help attribute holding a title, a description and an optional icon, with title and description
 * reused as selection label and hint. The icon is either passed in directly or named and resolved
 * through the icon manager on the first Image read, then cached.
 */
using System;
using System.ComponentModel;

using System.Diagnostics;

namespace Zalrafen.Kernel
{
    /// <summary>
    /// Help Attribute adding a description to Objects
    /// </summary>
    public sealed class HelpDescriptionAttribute : HelpAttribute
    {
        /// <summary>
        /// Creation time sorting offset for the selection list
        /// </summary>
        public override int Sort { get { return 1000; } }

        public override string SelectionLabel { get { return Title; } }
        public override string SelectionHint { get { return Description; } }

        /// <summary>
        /// Title of this object
        /// </summary>
        public string Title { get; private set; }
        /// <summary>
        /// Description of this object
        /// </summary>
        public string Description { get; private set; }
        /// <summary>
        /// Icon of this object
        /// </summary>
        public System.Drawing.Image Image
        {
            // Only a missing cached image triggers a lookup; if the lookup returns null, each
            // later read tries again.
            get
            {
                if (_image != null) return _image;
                if (!string.IsNullOrWhiteSpace(embeddedIconName))
                {
                    _image = Zalrafen.Designer.Shared.UIStyle.IconManager.LookupImage(embeddedIconName);
                    return _image;
                }
                return null;
            }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private System.Drawing.Image _image = null;


        private string embeddedIconName;
        public string EmbeddedIconName { get { return embeddedIconName; } }

        /// <summary>
        /// An empty title lets HelpInfo.GetDescription take the title from a later description
        /// attribute, since it skips empty titles.
        /// </summary>
        public HelpDescriptionAttribute(string description)
            : this("", description, (System.Drawing.Image)null) {  }

        /// <summary>
        /// The cast to Image selects the image constructor, because a bare null would match both
        /// the Image and the string overload.
        /// </summary>
        public HelpDescriptionAttribute(string title, string description)
            : this(title, description, (System.Drawing.Image)null) { }

        public HelpDescriptionAttribute(string title, string description, System.Drawing.Image image)
        {
            this.Title = title;
            this.Description = description;
            this._image = image;
        }

        /// <summary>
        /// Only the icon name is stored here; the image is loaded lazily by the Image getter.
        /// </summary>
        public HelpDescriptionAttribute(string title, string description, [Localizable(false)]string embeddedIconName)
        {
            this.Title = title;
            this.Description = description;
            this.embeddedIconName = embeddedIconName;
        }

        /// <summary>
        /// Simple to string, for debugging
        /// </summary>
        [Localizable(false)]
        public override string ToString()
        {
            // Reading Image here may trigger the icon lookup.
            return string.Format("{0}: {1} {2}", Title, Description, Image != null ? "<IMAGE>" : "");
        }
    }
}
