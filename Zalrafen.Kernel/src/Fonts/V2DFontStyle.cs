/*
 * Holds the ordered layers of a 2D texture font style and converts them to and from a binary
 * serializer stream, an XML element and a comma-separated string. Layer writes through the indexer
 * or StyleLayers compare first and bracket only a real change with BeginUpdate and EndUpdate.
 * Deserialize, FromXML and ParseInternal replace the whole array from their input. Equality and
 * hashing walk the layers in order, so the same layers in another order make a different style.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using VAdv2DTextureFont = Zalrafen.Fonts.VAdv2DTextureFont;
using Zalrafen.Kernel.IO;
using System.Xml;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Zalrafen.Fonts
{
  [Editor("Zalrafen.Designer.Fonts.VAdv2DFontControl, Zalrafen.Designer", "Zalrafen.Designer.Fonts.IFontStyleEditor, Zalrafen.Designer")]
  [Localizable(false)]
  public class V2DFontStyle : VFontStyle
  {
    #region -- styleLayers --

    private VAdv2DTextureFont.DFLayer[] styleLayers;

    public VAdv2DTextureFont.DFLayer this[int index]
    {
      get { return styleLayers[index]; }
      // An equal layer skips the BeginUpdate/EndUpdate pair entirely.
      set
      {
        if (!styleLayers[index].Equals(value))
        {
          BeginUpdate();
          styleLayers[index] = value;
          EndUpdate();
        }
      }
    }

    public VAdv2DTextureFont.DFLayer[] StyleLayers
    {
      get { return styleLayers; }
      // Compares layer by layer with the static Equals below, not by reference, so an array with
      // equal contents is ignored and the old array stays in place.
      set
      {
        if (!Equals(styleLayers, value))
        {
          BeginUpdate();
          styleLayers = value;
          EndUpdate();
        }
      }
    }

    public int LayerCount
    {
      get
      {
        // A null array reports 0, which lets the loops below run zero times instead of throwing.
        if (styleLayers == null) return 0;
        return styleLayers.Length;
      }
    }
    /// <summary>
    /// Returns a copy with the plain layer moved to the front and the others kept in order;
    /// [Outline, FirstPlain, None, None] gives [FirstPlain, Outline, None, None]. With the plain
    /// layer already first, or none marked FirstPlain, the copy is unchanged.
    /// </summary>
    public VAdv2DTextureFont.DFLayer[] GetStyleLayersUnsorted()
    {
      List<VAdv2DTextureFont.DFLayer> lst = new List<VAdv2DTextureFont.DFLayer>(styleLayers);

      int ix = this.GetPlainLayerIndex();
      if (ix == 0) return lst.ToArray();

      VAdv2DTextureFont.DFLayer lr = lst[ix];
      lst.RemoveAt(ix);
      lst.Insert(0, lr);

      return lst.ToArray();
    }
    /// <summary>
    /// Gives the index of the first FirstPlain layer, 0 when no layer has that style, and -1 only
    /// for a null array.
    /// </summary>
    internal int GetPlainLayerIndex()
    {
      if (styleLayers == null) return -1;

      int ix = 0;
      for (int iLoop = 0; iLoop < this.LayerCount; iLoop++)
      {
        if (styleLayers[iLoop].Style == VAdv2DTextureFont.DFLayerStyle.FirstPlain)
        {
          ix = iLoop;
          break;
        }
      }

      return ix;
    }


    #endregion

    #region -- Constructors --

    public V2DFontStyle()
      : this(4)
    {
    }

    /// <summary>
    /// Only slot 0 is filled, with the master plain layer; the rest keep their default value, and
    /// unlike the array constructor there is no upper bound.
    /// </summary>
    public V2DFontStyle(int layerCount)
    {
      if (layerCount < 1) throw new ArgumentException("At least one layer must be created", "layerCount");
      styleLayers = new VAdv2DTextureFont.DFLayer[layerCount];
      styleLayers[0] = VAdv2DTextureFont.DFLayer.MasterPlain;
    }
    /// <summary>
    /// Always four layers, with slot 1 switched to Outline on request; CloneInternal uses it with
    /// false before replacing the array.
    /// </summary>
    public V2DFontStyle(bool withEffectLayer)
    {
      styleLayers = new VAdv2DTextureFont.DFLayer[4];
      styleLayers[0] = VAdv2DTextureFont.DFLayer.MasterPlain;
      styleLayers[1] = VAdv2DTextureFont.DFLayer.None;
      styleLayers[2] = VAdv2DTextureFont.DFLayer.None;
      styleLayers[3] = VAdv2DTextureFont.DFLayer.None;

      if (withEffectLayer)
      {
        styleLayers[1] = VAdv2DTextureFont.DFLayer.Outline;
      }
    }

    /// <summary>
    /// Creates a new instance of the V2DFontStyle class.
    /// </summary>
    /// <param name="layers">Specifies the layers, including all effect layers and the master layer.</param>
    public V2DFontStyle(VAdv2DTextureFont.DFLayer[] layers)
    {
      if (layers == null) throw new NullReferenceException("Layers are null");
      if (layers.Length == 0 || layers.Length > 4)
      {
        throw new ArgumentException(String.Format("Invalid number of layers! Must be between 1 and {0}.", 4), "layers");
      }

      // The caller's array is kept, not copied, so later changes to its elements show up here
      // without passing through the indexer.
      this.styleLayers = layers;
    }
    #endregion

    #region >> serialization / parsing

    #region -- Serialize --

    /// <summary>
    /// After the base data comes version 2, the layer count, then seven fields per layer; a null
    /// array writes count 0, which Deserialize reads back as an empty array rather than null.
    /// </summary>
    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);

      serializer.WriteVersion(2);

      if (styleLayers != null)
      {
        serializer.Write(styleLayers.Length);

        // write each style layer separately
        // IMPORTANT: Keep the member order, it's compatible with the 
        // old binary serialization of DFLayer
        foreach (var l in styleLayers)
        {
          serializer.Write((int)l.Style);
          serializer.Write(l.Color.ToArgb());
          serializer.Write(l.StartOffset);
          serializer.Write(l.Strength);
          serializer.Write(l.Blur);
          serializer.WriteStruct(l.Position);
          serializer.Write((int)l.TextureMode);
        }
      }
      else
      {
        serializer.Write(0);
      }
    }
    #endregion

    #region -- Deserialize --
    /// <summary>
    /// Must read in exactly the order Serialize writes; the array is rebuilt with the stored count,
    /// whatever it held before.
    /// </summary>
    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);

      deserializer.ReadVersion(2);

      int count = deserializer.ReadInt32();
      styleLayers = new VAdv2DTextureFont.DFLayer[count];

      for (int i = 0; i < count; i++)
      {
        styleLayers[i] = new VAdv2DTextureFont.DFLayer();
        styleLayers[i].Style = (VAdv2DTextureFont.DFLayerStyle)deserializer.ReadInt32();
        styleLayers[i].Color = new SlimDX.Color4(deserializer.ReadInt32());
        styleLayers[i].StartOffset = deserializer.ReadSingle();
        styleLayers[i].Strength = deserializer.ReadSingle();
        styleLayers[i].Blur = deserializer.ReadSingle();
        styleLayers[i].Position = deserializer.ReadStruct<SlimDX.Vector3>();
        styleLayers[i].TextureMode = (VAdv2DTextureFont.Texturing)deserializer.ReadInt32();
      }
    }
    #endregion

    #region -- XML --

    /// <summary>
    /// Writes Quality as an invariant-culture string and one Effect child per layer under
    /// EffectLayers, in array order; FromXML reads the same names.
    /// </summary>
    internal override XmlNode ToXML(XmlDocument doc)
    {
      XmlNode ret = doc.CreateElement("Font2DStyle");

      XmlNode quality = ret.AppendChild(doc.CreateElement("Quality"));
      quality.InnerText = TypeDescriptor.GetConverter(this.Quality).ConvertToInvariantString(this.Quality);

      XmlNode l = doc.CreateElement("EffectLayers");
      int cnt = this.LayerCount;
      for (int ix = 0; ix < cnt; ix++)
      {
        XmlNode e = doc.CreateElement("Effect");
        this.styleLayers[ix].ToXML(doc, e);
        l.AppendChild(e);
      }
      ret.AppendChild(l);


      return ret;
    }
    /// <summary>
    /// Starts from the default four-layer style, so input without EffectLayers still has master
    /// plain in slot 0. Non-element nodes and unknown names are skipped.
    /// </summary>
    internal static V2DFontStyle FromXML(XmlNodeList nodes)
    {
      V2DFontStyle ret = new V2DFontStyle();

      if (nodes != null)
      {
        foreach (XmlNode n in nodes)
        {
          if (n.NodeType != XmlNodeType.Element) continue;

          switch (n.Name)
          {
            case "Quality":
              ret.Quality = (VFontQuality)TypeDescriptor.GetConverter(typeof(VFontQuality)).ConvertFromInvariantString(n.InnerText);
              break;

            case "EffectLayers":
              {
                var lst = new List<VAdv2DTextureFont.DFLayer>();
                foreach (XmlNode el in n.ChildNodes)
                {
                  // Each child node becomes one layer in document order; no limit of four applies
                  // here.
                  lst.Add(VAdv2DTextureFont.DFLayer.FromXML(el));
                }
                ret.styleLayers = lst.ToArray();
                break;
              }
          }
        }
      }
      return ret;
    }
    #endregion

    #endregion

    #region -- Overwrites --
    /// <summary>
    /// The target is reused only if it has the same layer count. Otherwise a new style with this
    /// style's layer count is created.
    /// </summary>
    protected override VFontProperties CloneInternal(VFontProperties props)
    {
      V2DFontStyle clone = props as V2DFontStyle;

      // A target of another type or with a different layer count is replaced by a fresh style
      // whose array is sized to this one, or null when this array is null.
      if (clone == null || this.LayerCount != clone.LayerCount)
      {
        clone = new V2DFontStyle(false);
        clone.styleLayers = this.styleLayers == null ? null : new VAdv2DTextureFont.DFLayer[this.LayerCount];
      }

      int cnt = this.LayerCount;
      for (int ix = 0; ix < cnt; ix++)
      {
        // Copying through the indexer means a reused target only runs BeginUpdate/EndUpdate for
        // layers that differ.
        clone[ix] = this[ix];
      }

      return base.CloneInternal(clone);
    }
    /// <summary>
    /// Seeds with the layer count and folds each layer as hash*31+layerHash, wrapping on overflow;
    /// two layers with hashes a and b give (2*31+a)*31+b. Base properties are not included.
    /// </summary>
    public override int GetHashCode()
    {
      if (styleLayers != null)
      {
        int hash = styleLayers.Length;
        foreach (var l in styleLayers)
        {
          hash = unchecked(hash * 31 + l.GetHashCode());
        }
        return hash;
      }

      return 0;
    }
    public override bool Equals(object obj)
    {
      V2DFontStyle clone = obj as V2DFontStyle;
      if (clone == null) return false;
      if (!base.Equals(obj))
        return false;
      return Equals(this.styleLayers, clone.styleLayers);
    }
    /// <summary>
    /// Two nulls are equal, one null is not; otherwise lengths must match and each pair at the same
    /// index must compare equal.
    /// </summary>
    public static bool Equals(VAdv2DTextureFont.DFLayer[] layers1, VAdv2DTextureFont.DFLayer[] layers2)
    {
      if (layers1 == null && layers2 == null) return true;
      if (layers1 == null || layers2 == null) return false;

      if (layers1.Length != layers2.Length) return false;

      int cnt = layers1.Length;
      for (int ix = 0; ix < cnt; ix++)
      {
        if (!layers1[ix].Equals(layers2[ix])) return false;
      }
      return true;
    }

    #region ToString / Parse
    /// <summary>
    /// Reads the shape ToString writes. "2D Font, A, B" splits and trims to ["2D Font","A","B"],
    /// loses the prefix, and yields two layers. Tokens past the fourth are ignored; the prefix
    /// alone gives an empty array.
    /// </summary>
    protected override void ParseInternal(string str)
    {
      if (str == null) throw new ArgumentNullException("str");

      // Here we use a string split and parse the resulting array
      // to distinguish the layers from each other
      List<string> samples = new List<string>();
      foreach (string s in str.Split(','))
      {
        samples.Add(s.Trim());
      }

      // remove first entry, its not part of the string ("2D Font")
      if (samples.Count > 0) samples.RemoveAt(0);

      // load all layers
      List<VAdv2DTextureFont.DFLayer> layers = new List<VAdv2DTextureFont.DFLayer>();
      int ix = 0;
      while (ix < samples.Count && ix < 4)
      {
        VAdv2DTextureFont.DFLayer layer = new VAdv2DTextureFont.DFLayer();
        layer.ParseString(samples[ix++]);
        layers.Add(layer);
      }

      this.styleLayers = layers.ToArray();
    }
    /// <summary>
    /// "2D Font" then ", " and each layer's own string; format and formatProvider are not used.
    /// </summary>
    public override string ToString(string format, IFormatProvider formatProvider)
    {
      System.Text.StringBuilder sb = new StringBuilder();
      sb.Append("2D Font");
      int cnt = LayerCount;
      for (int ix = 0; ix < cnt; ix++)
      {
        sb.AppendFormat(", {0}", styleLayers[ix].ToString());
      }

      return sb.ToString(); ;
    }

    #endregion
    #endregion
  }
}
