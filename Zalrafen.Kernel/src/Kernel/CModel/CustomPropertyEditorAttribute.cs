/*
 * Marks a class with the name of a custom property editor type, kept as a settable string.
 */
using System;

namespace Zalrafen.Kernel.CModel
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CustomPropertyEditorAttribute : Attribute
    {
        public string TypeName { get; set; }

        public CustomPropertyEditorAttribute(string typeName)
        {
            TypeName = typeName;
        }
    }
}
