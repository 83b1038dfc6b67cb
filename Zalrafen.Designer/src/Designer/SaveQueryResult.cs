namespace Zalrafen.Designer
{
  /// <summary>
  /// Return values for the SaveQuery dialog.
  /// </summary>
  internal enum SaveQueryResult
  {
    /// <summary>
    /// No selection
    /// </summary>
    None,

    /// <summary>
    /// Discard changes
    /// </summary>
    Discard,

    /// <summary>
    /// Discard changes for all scenes
    /// </summary>
    DiscardAll,

    /// <summary>
    /// Save current scene
    /// </summary>
    Save,

    /// <summary>
    /// Save current scene with a different name
    /// </summary>
    SaveAs,

    /// <summary>
    /// Save all changed scenes
    /// </summary>
    SaveAll,

    /// <summary>
    /// Cancel dialog, do not save any changes
    /// </summary>
    Cancel
  }
}
