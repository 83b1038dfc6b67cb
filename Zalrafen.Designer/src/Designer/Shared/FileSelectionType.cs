namespace Zalrafen.Designer.Shared
{
  /// <summary>
  /// Type of File Selection
  /// </summary>
  public enum FileSelectionType
  {
    /// <summary>
    /// Normal Uri selection
    /// </summary>
    Normal,

    /// <summary>
    /// Implicitly 1; Normal, as zero, is the default.
    /// </summary>
    Reference,

    /// <summary>
    /// The dialog was cancelled; no Uri is returned.
    /// </summary>
    CANCEL
  }
}
