namespace Zalrafen.Designer
{
  /// <summary>
  /// Sequential values rather than flags, so one value names exactly one item kind.
  /// </summary>
  public enum FindReplaceItems
  {
    /// <summary>
    /// Search for node names
    /// </summary>
    Nodes = 0,

    /// <summary>
    /// Search for strings
    /// </summary>
    Strings = 1,

    /// <summary>
    /// Search for resources
    /// </summary>
    Resources = 2,

    /// <summary>
    /// Search for values
    /// </summary>
    Values = 3,
  }
}
