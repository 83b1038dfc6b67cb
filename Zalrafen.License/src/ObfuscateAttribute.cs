using System;

namespace Zalrafen.License
{
    /// <summary>
    /// Marks a class whose members the obfuscator renames. The kernel has its own public copy;
    /// this library can't reference the kernel, so it keeps an internal one.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field | AttributeTargets.Method, AllowMultiple = false)]
    internal class ObfuscateAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks a member that the obfuscator leaves alone.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field | AttributeTargets.Method | AttributeTargets.Parameter, AllowMultiple = false)]
    internal class DoNotObfuscateAttribute : Attribute
    {
    }
}
