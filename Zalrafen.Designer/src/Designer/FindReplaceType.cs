namespace Zalrafen.Designer
{
  public enum FindReplaceType
  {
    /// <summary>
    /// Use the search term unchanged 
    /// </summary>
    Normal,

    /// <summary>
    /// Numbering is implicit, so inserting a member shifts every value after it.
    /// </summary>
    RegEx,

    Wildcards,
  }
}
