namespace Zalrafen.Designer.Shared
{
  /// <summary>
  /// Each Can property reports whether its matching command is available;
  /// IZalrafenDesigner.UpdateEditMenu takes this interface.
  /// </summary>
  public interface IEditMenuWindow
  {
    bool CanUndo
    {
      get;
    }

    bool CanRedo
    {
      get;
    }

    bool CanCut
    {
      get;
    }

    bool CanCopy
    {
      get;
    }

    bool CanPaste
    {
      get;
    }

    bool CanDelete
    {
      get;
    }

    void Undo();

    void Redo();

    void Cut();

    void Copy();

    void Paste();

    void Delete();
  }

  /// <summary>
  /// Adds find and replace commands for windows that support them.
  /// </summary>
  public interface IEditMenuWindowWithFind : IEditMenuWindow
  {
    void Find();

    void Replace();

    void FindNext();
  }
}
