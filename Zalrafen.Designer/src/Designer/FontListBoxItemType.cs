namespace Zalrafen.Designer {
    /// <summary>
    /// Kind of a FontListBoxItem: an installed system family, a font of the project, or the
    /// separator line between the two groups.
    /// </summary>
    public enum FontListBoxItemType {
        None,
        System,
        Project
    }
}
