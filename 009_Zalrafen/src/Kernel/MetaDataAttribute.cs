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
  }
}
