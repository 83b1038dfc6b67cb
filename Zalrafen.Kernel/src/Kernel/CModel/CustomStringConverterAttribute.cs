using System;

namespace Zalrafen.Kernel.CModel
{
  /// <summary>
  /// Attribute for installing custom string converters
  /// </summary>
  [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
  public class CustomStringConverterAttribute : Attribute
  {
    /// <summary>
    /// Gets the converter to display.
    /// </summary>
    /// <value>The converter to display.</value>
    public string ForDisplay { get; private set; }

    /// <summary>
    /// Gets the converter to edit().
    /// </summary>
    /// <value>The converter to edit().</value>
    public string ForEdit { get; private set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="CustomStringConverterAttribute"/> class.
    /// </summary>
    /// <param name="forDisplay">The converter to display.</param>
    /// <param name="forEdit">The converter to edit.</param>
    public CustomStringConverterAttribute(string forDisplay, string forEdit = null)
    {
      ForDisplay = forDisplay;
      ForEdit = forEdit;
    }

	  public override bool Equals (object obj)
	  {
	    if (obj == this) return true;
	    CustomStringConverterAttribute other = obj as CustomStringConverterAttribute;
	    if (other == null) return false;
	    // ForEdit defaults to null, so an attribute given only a display converter equals another
	    // given the same display converter and no edit converter.
	    return other.ForDisplay == ForDisplay && other.ForEdit == ForEdit;
	  }

	  public override int GetHashCode ()
	  {
	    return (ForDisplay != null ? ForDisplay.GetHashCode () : 0) ^ (ForEdit != null ? ForEdit.GetHashCode () : 0);
	  }
  }
}
