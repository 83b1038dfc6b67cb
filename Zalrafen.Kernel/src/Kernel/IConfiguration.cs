using Zalrafen.Kernel.IO;
using System;
using System.Runtime.Serialization;

namespace Zalrafen.Kernel
{
  /// <summary>
  /// Implemented by all CFG_ classes that are used to access the
  /// global configuration.
  /// </summary>
  public interface IConfiguration : IVSerializable
  {
    /// <summary>
    /// Copies all values from the given instance into this one
    /// </summary>
    /// <param name="config"></param>
    void CopyFrom(IConfiguration config);
    /// <summary>
    /// Resets all values to their defaults
    /// </summary>
    void Reset();
    /// <summary>
    /// Creates a clone of this one, containing copies of all values
    /// </summary>
    IConfiguration Clone();
  }

  /// <summary>
  /// Base class for the CFG classes.
  /// </summary>
  public abstract class CFG_Base : IConfiguration
  {
    protected abstract void CopyValues(IConfiguration config);
    protected abstract IConfiguration GetDefault();
    #region IConfiguration Member

    /// <summary>
    /// A null argument copies the defaults. The type must match exactly; a subclass or base
    /// instance throws.
    /// </summary>
    public void CopyFrom(IConfiguration config)
    {
      if (config == null) config = this.GetDefault();
      if (config.GetType() != this.GetType())
      {
        throw new ArgumentException("invalid type of config to copy from");
      }
      this.CopyValues(config);
    }

    public void Reset()
    {
      this.CopyFrom(this.GetDefault());
    }

    /// <summary>
    /// Needs a public parameterless constructor on the concrete type, or Activator throws.
    /// </summary>
    public IConfiguration Clone()
    {
      var ret = (IConfiguration)Activator.CreateInstance(this.GetType());
      ret.CopyFrom(this);
      return ret;
    }

    #endregion

    #region IVSerializable Member

    void IVSerializable.Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
    {
      this.Serialize(serializer, context);
    }

    void IVSerializable.Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
    {
      this.Deserialize(deserializer, context);
    }

    protected virtual void Serialize(ISerializer serializer, StreamingContext context)
    {

    }

    protected virtual void Deserialize(IDeserializer deserializer, StreamingContext context)
    {

    }
    #endregion
  }
}
