namespace Zalrafen.Kernel.CModel
{
    /// <summary>
    /// Marks a property group whose node keeps its class icon: the group's dynamic icon is not taken
    /// for the node.
    /// </summary>
    public interface IIgnoreDynamicIcon
    {
    }
}
