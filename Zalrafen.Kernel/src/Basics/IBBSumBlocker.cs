namespace Zalrafen.Kernel.Sys
{
    /// <summary>
    /// Marks a node whose children's bounding boxes are not added to its parents' (render targets,
    /// layers, text): RevNode stops the summing at such a node.
    /// </summary>
    public interface IBBSumBlocker
    {
    }
}
