/*
 * Declares a transform base that holds no state of its own; its serialized form is the inherited
 * data followed by a version marker, read back in the same order.
 */
using System.Runtime.Serialization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;



namespace Zalrafen.ImageProc
{
  [MetaData]
  public class TransformCropBase : TransformBase
  {
    #region Ctor

    public TransformCropBase(VSite site, string name) : base(site, name)
    {
    }

    #endregion

    #region Serialization

    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      // Written after the base data, so Deserialize must read the base first and then
      // ReadVersion(1) to stay aligned.
      serializer.WriteVersion(1);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion(1);
    }

    #endregion

  }
}
