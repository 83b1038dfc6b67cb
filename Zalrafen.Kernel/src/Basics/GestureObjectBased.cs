/*
 * Base for gestures that choose an intersection test type, bounding volume by default, stored on
 * top of GestureBase's state. Its version-2 block is written after all base data and read back in
 * the same order. The nested ABS fixes the mapping type to ObjectSpace and leaves touch binding,
 * type filtering and the touch hooks to concrete subclasses.
 */
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing.Design;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using SlimDX;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;


namespace Zalrafen.Basics
{
  [MetaData]
  public abstract class GestureObjectBased : GestureBase
  {
    #region VObj<...> and VProps<...> declarations
    
    public enum IntersectionTestType
    {
      BoundingVolume,
      Mesh,
    }

    protected VInt32 _IntersectionType;

    #endregion
    
    #region Properties to the exterior

    [VCategory("Control")]
    [DefaultValue(IntersectionTestType.BoundingVolume)]
    [Sort(2, 0)]
    public IntersectionTestType IntersectionType
    {
      get { return (IntersectionTestType)_IntersectionType.Value; }
      set { _IntersectionType.SetValue((int) value); }
    }

    #endregion
    

    #region NodeBase implementation

    public GestureObjectBased(VSite site, string name) : base(site, name)
    {
      _IntersectionType = new VInt32(BGroup.A, this, (int) IntersectionTestType.BoundingVolume);

      _IntersectionType.Favored = true;
    }

    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);

      serializer.WriteVersion(2);

      serializer.Write(_IntersectionType);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);

      deserializer.ReadVersion(2);

      // The stored version is read but not branched on; the single field follows the base block.
      _IntersectionType = (VInt32)deserializer.ReadObject();
    }
    #endregion

    #region Absnode

    protected abstract class ABS : GestureBase.ABS
    {
      public ABS(GestureObjectBased gestureObjectBased) : base(gestureObjectBased)
      {
      }

      public override GestureMappingType GetGestureMappingType()
      {
        return GestureMappingType.ObjectSpace;
      }
    }
      #endregion
    }
  }
