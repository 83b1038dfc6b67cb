/*
 * Identifies a genlock source by a display name and an integer value. Two sources compare equal
 * only when both fields match, and the struct writes itself to the engine's serializer as version
 * 1 followed by name and value.
 */
using System;

using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Sys.Broadcast
{
  public struct GenlockSource : IVSerializable
  {
    public static readonly GenlockSource NONE  = new GenlockSource("None",0);

    private string name;

    public string Name
    {
      get { return name; }
    }
    private int value;

    public int Value
    {
      get { return value;}
    }

    public GenlockSource(string name, int value)
    {
      this.name=name;
      this.value=value;
    }

    public override string ToString()
    {
      return name;
    }

    /// <summary>
    /// Equal sources share a name, so hashing the name alone stays consistent with Equals; only a
    /// null name falls back to hashing the value.
    /// </summary>
    public override int GetHashCode()
    {
      if(name==null)
        return value.GetHashCode();
      else
        return name.GetHashCode();
    }

    public override bool Equals(object obj)
    {
      if(!(obj is GenlockSource))
        return false;
      GenlockSource other=(GenlockSource)obj;
      // default(GenlockSource) has a null name and value 0, so it is not equal to NONE, whose name
      // is "None" even though its value is also 0.
      return name==other.name && value==other.value;
    }

    public static bool operator == (GenlockSource left, GenlockSource right)
    {
      return left.Equals(right);
    }

    public static bool operator != (GenlockSource left, GenlockSource right)
    {
      return !left.Equals(right);
    }

    #region IVSerializable Members

    void IVSerializable.Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
    {
      serializer.WriteVersion(1);
      serializer.Write(name);
      serializer.Write(value);
    }

    void IVSerializable.Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
    {
      deserializer.ReadVersion(1);
      // Reads the fields back in the same order Serialize wrote them.
      name=deserializer.ReadString();
      value=deserializer.ReadInt32();
    }

    #endregion
  }
}
