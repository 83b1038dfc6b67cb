using System;

namespace Zalrafen.Kernel
{
    /// <summary>
    /// Marks the enum member that means "take the value from the parent" (YesNo.Inherit, for one);
    /// InheritValueManager looks it up per enum type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class InheritValueAttribute : Attribute
    {
    }
}
