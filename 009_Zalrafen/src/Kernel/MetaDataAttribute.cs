using System;

namespace Zalrafen.Kernel
{
  public class MetaDataAttribute : Attribute
  {
    public string Key { get; private set; }
    public MetaDataAttribute()
    {
    }

    public MetaDataAttribute(string key)
    {
      this.Key = key;
    }

    /// <summary>
    /// The class that holds the texts of the entry (its resources).
    /// </summary>
    public Type ResourceType { get; private set; }

    /// <summary>
    /// The type whose toolbox icon the entry shows; <see cref="Icons"/> when it shows several.
    /// </summary>
    public Type Icon { get; set; }

    public Type[] Icons { get; set; }

    public MetaDataAttribute(Type resourceType)
    {
      this.ResourceType = resourceType;
    }

    public MetaDataAttribute(Type resourceType, string key) : this(key)
    {
      this.ResourceType = resourceType;
    }
  }
}
