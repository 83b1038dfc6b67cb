using System;

namespace Zalrafen.Kernel.Sys
{
  /// <summary>
  /// Holds information about a board input.
  /// </summary>
  [Serializable]
  public class BoardInputDescriptor
  {
    /// <summary>
    /// The user friendly name of the input.
    /// </summary>
    private string name;
    /// <summary>
    /// Gets the user friendly name of the input.
    /// </summary>
    /// <value>The name.</value>
    public string Name
    {
      get
      {
        return name;
      }
    }

    /// <summary>
    /// The unique ID of the input.
    /// </summary>
    private string uniqueID;
    /// <summary>
    /// Gets the unique ID of the input.
    /// </summary>
    /// <value>The unique ID.</value>
    public string UniqueID
    {
      get
      {
        return uniqueID;
      }
    }

    /// <summary>
    /// The tag object.
    /// </summary>
    private object tag;
    /// <summary>
    /// Gets the tag object.
    /// </summary>
    /// <value>The tag.</value>
    public object Tag
    {
      get
      {
        return tag;
      }
    }

    /// <summary>
    /// Initializes a new instance of <see cref="BoardInputDescriptor"/>.
    /// </summary>
    /// <param name="name">The user friendly name of the input.</param>
    /// <param name="uniqueID">The unique ID of the input.</param>
    /// <param name="tag">The tag object.</param>
    public BoardInputDescriptor(string name, string uniqueID, object tag)
    {
      // Stores the values unchecked; any of them may be null.
      this.name = name;
      this.uniqueID = uniqueID;
      this.tag = tag;
    }
  }
}
