namespace Zalrafen.Kernel.CModel
{
    /// <summary>
    /// A component that gives some of its properties another list of group options than the
    /// <see cref="PropertyGroupOptionAttribute"/> they are declared with; null keeps the declared one.
    /// </summary>
    public interface IPropertyGroupOptionOverride
    {
        PropertyGroupOptionAttribute GetPropertyGroupOptionAttribute(VPropertyDescriptor vpd);
    }
}
