/*
 * Attaches designer state to a VLink by caching one VLinkDT per link in its DesignTag, created on
 * demand in Get. Collapsed reads and writes the link directly, and serialization stores a version
 * marker and then the link.
 */
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;

namespace Zalrafen.Designer {
  internal sealed class VLinkDT : IVSerializable {
    VLink link;

    public bool Collapsed {
      get {
        return link.Collapsed;
      }
      set {
        link.Collapsed = value;
      }
    }

    /// <summary>
    /// Leaves link null, so Collapsed fails until Deserialize assigns it.
    /// </summary>
    VLinkDT() { }

    public VLinkDT(VLink link) { this.link = link; }

    public static VLinkDT Get(VLink link) {
      if (link == null) return null;
      // If DesignTag holds an object of another type, it is replaced below.
      VLinkDT vcdt = link.DesignTag as VLinkDT;
      if (vcdt == null) {
        vcdt = new VLinkDT(link);
        link.DesignTag = vcdt;
      }
      return vcdt;
    }

    #region IVSerializable Members

    void IVSerializable.Serialize(ISerializer serializer, StreamingContext context) {
      serializer.WriteVersion(1);
      serializer.Write(link);
    }

    void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context) {
      deserializer.ReadVersion(1);
      link = (VLink)deserializer.ReadObject();
    }

    #endregion
  }
}
