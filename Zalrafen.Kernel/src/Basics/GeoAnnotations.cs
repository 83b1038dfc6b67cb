// Annotations on the geometry parameter sets and generators (GeoGenerator): which kind of value a type
// describes and the enumeration group it belongs to. Read by reflection only.
using System;

namespace Zalrafen.Kernel.Annotations
{
    /// <summary>The kind of component a value type describes.</summary>
    public enum ComponentType
    {
        Geometry,
    }

    /// <summary>Names the value a type describes and its kind.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
    public sealed class ValueTypeAttribute : Attribute
    {
        public ValueTypeAttribute(string name, ComponentType type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; private set; }
        public ComponentType Type { get; private set; }
    }

    /// <summary>Puts a type into a named enumeration group.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
    public sealed class VDNEnumAttribute : Attribute
    {
        public VDNEnumAttribute(string group)
        {
            Group = group;
        }

        public string Group { get; private set; }
    }
}
