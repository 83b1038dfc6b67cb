/*
 * Attribute that may appear several times on one property or field, each instance carrying a base
 * type, a label and its own list of types.
 */
using System;

namespace Zalrafen.Kernel.CModel
{
    /// <summary>
    /// Used to add more subtypes of a <see cref="PropertyGroupOptionAttribute"/> list
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public class PropertyGroupOptionChoiceAttribute : Attribute
    {
        public Type BaseType {get; private set; }

        public string Label { get; private set; }

        public Type[] Types { get; private set; }

        /// <summary>
        /// All three values are stored exactly as given, without checks; with no trailing types,
        /// Types is an empty array.
        /// </summary>
        public PropertyGroupOptionChoiceAttribute(Type baseType, string label, params Type[] types)
        {
            BaseType = baseType;
            Label = label;
            Types = types;
        }
    }
}
