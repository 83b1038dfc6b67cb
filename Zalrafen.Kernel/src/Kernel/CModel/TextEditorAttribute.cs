using System;

namespace Zalrafen.Kernel.CModel
{
    /// <summary>
    /// Attribute for installing the text editor in the property grid
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class TextEditorAttribute:Attribute
    {
        private VTextType textType;
        private bool liveUpdate;

        /// <summary>
        /// Gets the type of the text.
        /// </summary>
        /// <value>The type of the text.</value>
        public VTextType TextType { get { return textType; } }

        /// <summary>
        /// Gets a value indicating whether [live update].
        /// </summary>
        /// <value><c>true</c> if [live update]; otherwise, <c>false</c>.</value>
        public bool LiveUpdate { get { return liveUpdate; } }

        /// <summary>
        /// Initializes a new instance of the <see cref="TextEditorAttribute"/> class.
        /// </summary>
        /// <param name="textType">Type of the text.</param>
        /// <param name="liveUpdate">if set to <c>true</c> [live update].</param>
        /// <summary>A text editor without live update.</summary>
        public TextEditorAttribute(VTextType textType) : this(textType, false)
        {
        }

        public TextEditorAttribute(VTextType textType, bool liveUpdate)
        {
            this.textType = textType;
            this.liveUpdate = liveUpdate;
        }

	  public override bool Equals (object obj)
	  {
	    if (obj == this) return true;
	    TextEditorAttribute other = obj as TextEditorAttribute;
	    if (other == null) return false;
	    return other.textType == textType && other.liveUpdate == liveUpdate;
	  }

	  public override int GetHashCode ()
	  {
	    // Both fields take part in equality and hash so attributes with the same text type but
	    // different live update stay distinct.
	    return textType.GetHashCode () ^ liveUpdate.GetHashCode ();
	  }
    }
}
