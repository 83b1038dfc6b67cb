namespace Zalrafen.Kernel.CModel
{
    /// <summary>
    /// Marks an arrange controller that lays its items out itself (Layout): Arrange then leaves the
    /// positions to it and renders through the controller.
    /// </summary>
    public interface IArrangeLayout
    {
    }
}
