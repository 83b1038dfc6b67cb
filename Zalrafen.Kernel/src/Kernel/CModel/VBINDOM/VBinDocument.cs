/*
 * Reads and writes a tagged binary document format as a tree of items: a header, then a body of
 * nested tables, assembly, type and string entries. BinReader and BinWriter add tag, item-list and
 * Uri helpers on top of the standard binary reader and writer. Decoding is driven by a table built
 * once by reflection that maps each tag byte to the static Read method of the VBinItem subclass
 * whose Tag attribute lists it. Every item joins its parent's child list when it is constructed,
 * so reading a stream builds the tree. Writing walks the same tree, and each item picks its tag
 * from which of its values are set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;

using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.CModel.VBINDOM
{
#pragma warning disable 0169

  class BinReader : BinaryReader
  {
    /// <summary>
    /// Reads a tag byte unless one is supplied, so a caller that has already consumed the tag can
    /// pass it in. Throws if no class handles the tag or if the created item is not of type T.
    /// </summary>
    public T ReadVBinItem<T>(VBinItem parent, VBinaryFormatter.Tags? tag = null) where T : VBinItem
    {
      if (tag == null)
        tag = this.ReadTag();

      T ret = VBinItem.CreateItem(parent, tag.Value, this) as T;
      if (ret == null) throw new Exception(string.Format("unhandled tag {0}", tag));
      return ret;
    }

    /// <summary>
    /// Reads items until endTag appears. If endTag2 is given, it must come right after endTag or
    /// ExpectTag throws. Items tagged skipTag are dropped without reading any payload. Items are
    /// added both to the returned list and, through their constructors, to parent's children.
    /// </summary>
    public List<VBinItem> ReadItems(VBinItem parent, VBinaryFormatter.Tags endTag, VBinaryFormatter.Tags? endTag2 = null, VBinaryFormatter.Tags? skipTag = null)
    {
      List<VBinItem> arr = new List<VBinItem>();

      while (true)
      {
        VBinaryFormatter.Tags tag = this.ReadTag();
        if (tag == endTag)
        {
          if (endTag2 != null)
            this.ExpectTag(endTag2.Value);
          break;
        }

        if (skipTag != null && tag == skipTag.Value)
          continue;

        arr.Add(ReadVBinItem<VBinItem>(parent, tag));
      }

      return arr;
    }

    /// <summary>
    /// Reads items until exactly length bytes have been consumed from the position at entry. For
    /// example, with length 10 and items of 4 and 6 bytes it stops after two items. If the second
    /// item were 7 bytes, the position would pass 10 and it would throw.
    /// </summary>
    public List<VBinItem> ReadItems(VBinObject ret, int length)
    {
      long start = BaseStream.Position;
      List<VBinItem> arr = new List<VBinItem>();

      while (true)
      {
        var l = (int)(BaseStream.Position - start);
        if (l == length) break;
        if (l > length) throw new Exception("read beyond end of ObjectFlat");

        arr.Add(ReadVBinItem<VBinItem>(ret));
      }

      return arr;
    }

    public BinReader(Stream strm) : base(strm) { }

    public VBinaryFormatter.Tags ReadTag()
    {
      return (VBinaryFormatter.Tags)ReadByte();
    }

    public void ExpectTag(VBinaryFormatter.Tags tag)
    {
      if (ReadTag() != tag) throw new Exception(string.Format("missing {0} tag", tag));
    }

    /// <summary>
    /// The first character is a kind flag written by BinWriter.Write(Uri): 'A' means absolute, and
    /// any other character means relative. The rest of the string is the Uri text.
    /// </summary>
    public Uri ReadUri()
    {
      var str = ReadString();
      return new Uri(str.Substring(1), str[0] == 'A' ? UriKind.Absolute : UriKind.Relative);
    }
  }

  class BinWriter : BinaryWriter
  {
    public BinWriter(Stream strm) : base(strm) { }

    public void Write(VBinaryFormatter.Tags tag)
    {
      Write((byte)tag);
    }

    public void Write(Uri uri)
    {
      // Prefixes the escaped serialization form with "A" or "R" so that BinReader.ReadUri can
      // restore the UriKind.
      Write((uri.IsAbsoluteUri ? "A" : "R") + uri.GetComponents(UriComponents.SerializationInfoString, UriFormat.UriEscaped));
    }
  }

  struct Matrix
  {
    float[] float16;
    
    public Matrix(float[] v) { float16 = v; }

    public float[] ToFloatArray() { return float16; }
  }

  /// <summary>
  /// Lists the tags a VBinItem subclass decodes. The static constructor of VBinItem reads it to
  /// build the tag-to-Read-method table.
  /// </summary>
  class TagAttribute : Attribute
  {
    public VBinaryFormatter.Tags[] Tags { get; set; }

    public TagAttribute(params VBinaryFormatter.Tags[] tags) { Tags = tags; }
  }

  abstract class VBinItem
  {
    /// <summary>
    /// Maps each tag to the static Read(parent, tag, bin) method of the class that decodes it. It
    /// is filled once, in the static constructor.
    /// </summary>
    static Dictionary<VBinaryFormatter.Tags, MethodInfo> classes;

    protected List<VBinItem> children;

    public VBinItem Parent { get; private set; }
    public IEnumerable<VBinItem> Children { get { return children; } }
    public bool HasChildren { get { return children != null && children.Count > 0; } }

    /// <summary>
    /// Scans the assembly for VBinItem classes that have a static non-public Read method returning
    /// a VBinItem and carry a Tag attribute. A class missing either one is not registered. Two
    /// classes listing the same tag make Dictionary.Add throw during type initialization.
    /// </summary>
    static VBinItem()
    {
      classes = new Dictionary<VBinaryFormatter.Tags, MethodInfo>();

      foreach (var i in typeof(VBinBody).Assembly.GetTypes())
      {
        if (i.IsClass && typeof(VBinItem).IsAssignableFrom(i))
        {
          var mh = i.GetMethod("Read", BindingFlags.Static | BindingFlags.NonPublic);

          if (mh != null && typeof(VBinItem).IsAssignableFrom(mh.ReturnType))
          {
            var a = i.GetCustomAttributes(typeof(TagAttribute), false);

            if (a.Length == 0) continue;

            foreach (VBinaryFormatter.Tags j in ((TagAttribute)a[0]).Tags)
            {
              classes.Add(j, mh);
            }
          }
        }
      }
    }

    /// <summary>
    /// Returns null for an unregistered tag, and ReadVBinItem turns that into an exception.
    /// </summary>
    public static VBinItem CreateItem(VBinItem parent, VBinaryFormatter.Tags tag, BinReader bin)
    {
      MethodInfo mh;

      if (classes.TryGetValue(tag, out mh))
        return (VBinItem)mh.Invoke(null, new object[] { parent, tag, bin });

      return null;
    }

    /// <summary>
    /// Attaching to the parent here is what builds the tree while reading, because the Read methods
    /// only construct items with their parent.
    /// </summary>
    protected VBinItem(VBinItem parent)
    {
      this.Parent = parent;

      if (parent != null)
        parent.AddChild(this);
    }

    protected void AddChild(VBinItem child)
    {
      if (child != null)
      {
        if (children == null) children = new List<VBinItem>();
        this.children.Add(child);
      }
    }

    /// <summary>
    /// Adds this item to parent's children without changing its Parent. VBinString uses this to
    /// attach its one shared instance under many parents.
    /// </summary>
    internal void AddParent(VBinItem parent)
    {
      if (parent != null)
        parent.AddChild(this);
    }

    public abstract void Write(BinWriter bin);

    /// <summary>
    /// Writes children after skipping the first skip entries. End tags are written only when the
    /// child list exists, and endTag2 only when endTag1 is also given.
    /// </summary>
    protected void WriteChildren(BinWriter bin,
      VBinaryFormatter.Tags? endTag1 = null,
      VBinaryFormatter.Tags? endTag2 = null,
      int skip = 0)
    {
      if (children != null)
      {
        int i = 0;
        foreach (var c in children)
          if (i++ >= skip)
            c.Write(bin);

        if (endTag1 != null)
        {
          bin.Write(endTag1.Value);
          if (endTag2 != null)
            bin.Write(endTag2.Value);
        }
      }
    }
  }

  class VBinDocument : VBinItem
  {
    public Version WriterVersion { get; set; }
    /// <summary>
    /// These header values are read only when the header is present and are written back unchanged.
    /// </summary>
    int writerEdition, featureEdition;

    /// <summary>
    /// Three license bytes stored in the header, in the order licEdition, licApp, licMode.
    /// </summary>
    byte licEdition, licApp, licMode;

    VBinBody body;

    public const int MAGIC = 0x4E494256; // 'VBIN'
    const ushort VERSION_1 = 0x0001;
    const ushort VERSION_2 = 0x0002;
    const ushort VERSION_3 = 0x0003;
    const ushort VERSION_4 = 0x0004;
    const ushort VERSION_5 = 0x0005; // edition, version, license
    const int END = 0x444E4556; // 'VEND'

    VBinDocument() : base(null) { }

    /// <summary>
    /// With skipHeader, the stream must be positioned just after the Body tag byte, because Read
    /// passes Tags.Body in and no tag byte is read.
    /// </summary>
    public static VBinDocument FromStream(Stream strm, bool skipHeader = false)
    {
      if (strm == null) throw new ArgumentNullException("strm");
      if (!strm.CanRead) throw new ArgumentException("can't read from stream", "strm");

      BinReader br = new BinReader(strm);

      return Read(null, 0, br, skipHeader);
    }

    public void ToStream(Stream strm)
    {
      if (strm == null) throw new ArgumentNullException("strm");
      if (!strm.CanWrite) throw new ArgumentException("can't write to stream", "strm");
      // Seekable streams are the only ones accepted.
      if (!strm.CanSeek) throw new ArgumentException("can't seek stream", "strm");

      BinWriter bw = new BinWriter(strm);

      Write(bw);
    }

    static VBinDocument Read(VBinItem parent, VBinaryFormatter.Tags tag, BinReader bin, bool skipHeader)
    {
      VBinDocument ret = new VBinDocument();

      // Header layout is: int32 magic, uint16 format version (only 5 is accepted), int32 writer
      // edition, int32 feature edition, four int32 version parts, then three license bytes.
      if (!skipHeader)
      {
        if (bin.ReadInt32() != MAGIC) throw new Exception("invalid header (no VBIN)");
        if (bin.ReadUInt16() != VERSION_5) throw new Exception("not VBIN version 5");

        ret.writerEdition = bin.ReadInt32();
        ret.featureEdition = bin.ReadInt32();
        int major = bin.ReadInt32(), minor = bin.ReadInt32(), build = bin.ReadInt32(), revision = bin.ReadInt32();
        // A negative part means that part was absent. For example, build -1 gives a two-part
        // Version, and build 3 with revision -1 gives 3 as the third part. This matches Write,
        // since Version reports -1 for components it does not have.
        ret.WriterVersion = build < 0 ? new Version(major, minor) :
          revision < 0 ? new Version(major, minor, build) : new Version(major, minor, build, revision);

        ret.licEdition = bin.ReadByte();
        ret.licApp = bin.ReadByte();
        ret.licMode = bin.ReadByte();
      }

      if (skipHeader)
        ret.body = bin.ReadVBinItem<VBinBody>(ret, VBinaryFormatter.Tags.Body);
      else
        ret.body = bin.ReadVBinItem<VBinBody>(ret);

      return ret;
    }

    /// <summary>
    /// Fields are written in the same order Read expects. The document always writes its header,
    /// even when it was read with skipHeader.
    /// </summary>
    public override void Write(BinWriter bin)
    {
      bin.Write(MAGIC);
      bin.Write(VERSION_5);

      bin.Write(this.writerEdition);
      bin.Write(this.featureEdition);

      bin.Write(this.WriterVersion.Major);
      bin.Write(this.WriterVersion.Minor);
      bin.Write(this.WriterVersion.Build);
      bin.Write(this.WriterVersion.Revision);

      bin.Write(this.licEdition);
      bin.Write(this.licApp);
      bin.Write(this.licMode);

      body.Write(bin);

      bin.Write(END);
    }
  }

  [Tag(VBinaryFormatter.Tags.Body)]
  class VBinBody : VBinItem
  {
    VBinBody(VBinItem parent) : base(parent) { }

    public override string ToString()
    {
      return string.Format("Body ({0} Children)", children != null ? children.Count : 0);
    }

    /// <summary>
    /// Items up to EndBody become this body's children through their constructors.
    /// </summary>
    static VBinBody Read(VBinItem parent, VBinaryFormatter.Tags tag, BinReader bin)
    {
      VBinBody ret = new VBinBody(parent);

      // The list this returns is not needed, because the children are already attached to ret.
      bin.ReadItems(ret, VBinaryFormatter.Tags.EndBody);

      return ret;
    }

    public override void Write(BinWriter bin)
    {
      bin.Write(VBinaryFormatter.Tags.Body);

      this.WriteChildren(bin);

      bin.Write(VBinaryFormatter.Tags.EndBody);
    }
  }

  [Tag(VBinaryFormatter.Tags.Table)]
  class VBinTable : VBinItem
  {
    public VBinTable(VBinItem parent) : base(parent) { }

    public override string ToString()
    {
      return string.Format("Table ({0} Children)", children != null ? children.Count : 0);
    }

    static VBinTable Read(VBinItem parent, VBinaryFormatter.Tags tag, BinReader bin)
    {
      VBinTable ret = new VBinTable(parent);

      bin.ReadItems(ret, VBinaryFormatter.Tags.EndTable);

      return ret;
    }

    public override void Write(BinWriter bin)
    {
      bin.Write(VBinaryFormatter.Tags.Table);

      this.WriteChildren(bin);

      bin.Write(VBinaryFormatter.Tags.EndTable);
    }
  }

  /// <summary>
  /// A null ID marks the flat (inline) form. A set ID marks a reference form.
  /// </summary>
  abstract class VBinIdItem : VBinItem
  {
    public uint? ID { get; set; }

    protected VBinIdItem(VBinItem parent) : base(parent) { }
  }

  [Tag(VBinaryFormatter.Tags.AssemblyRef, VBinaryFormatter.Tags.AssemblyRefV2, VBinaryFormatter.Tags.AssemblyFlat)]
  class VBinAssembly : VBinIdItem
  {
    public string Assembly { get; set; }

    public VBinAssembly(VBinItem parent) : base(parent) { }

    public override string ToString()
    {
      if (ID != null) return Assembly != null ?
        string.Format("Assembly ({0}) {1}", ID, Assembly) : string.Format("AssemblyRef ({0})", ID);

      return string.Format("AssemblyFlat ({0})", Assembly);
    }

    /// <summary>
    /// AssemblyRef carries a uint16 ID and a name, AssemblyRefV2 only the ID, and AssemblyFlat only
    /// the name.
    /// </summary>
    static VBinAssembly Read(VBinItem parent, VBinaryFormatter.Tags tag, BinReader bin)
    {
      switch (tag)
      {
        case VBinaryFormatter.Tags.AssemblyRef:
          return new VBinAssembly(parent) { ID = bin.ReadUInt16(), Assembly = bin.ReadString() };
        case VBinaryFormatter.Tags.AssemblyRefV2:
          return new VBinAssembly(parent) { ID = bin.ReadUInt16() };
        case VBinaryFormatter.Tags.AssemblyFlat:
          return new VBinAssembly(parent) { Assembly = bin.ReadString() };
      }

      throw new Exception(string.Format("unknown tag {0}", tag));
    }

    /// <summary>
    /// The tag is chosen from which values are set, which mirrors Read: no ID gives Flat, an ID
    /// without a name gives RefV2, and both give Ref. The ID is written as uint16 to match Read.
    /// </summary>
    public override void Write(BinWriter bin)
    {
      if (ID == null)
      {
        bin.Write(VBinaryFormatter.Tags.AssemblyFlat);
        bin.Write(Assembly);
      }
      else if (Assembly == null)
      {
        bin.Write(VBinaryFormatter.Tags.AssemblyRefV2);
        bin.Write((ushort)ID);
      }
      else
      {
        bin.Write(VBinaryFormatter.Tags.AssemblyRef);
        bin.Write((ushort)ID);
        bin.Write(Assembly);
      }
    }
  }

  [Tag(VBinaryFormatter.Tags.TypeRef, VBinaryFormatter.Tags.TypeRefV2, VBinaryFormatter.Tags.TypeFlat)]
  class VBinType : VBinIdItem
  {
    public string Type { get; set; }
    public VBinAssembly Assembly { get; set; }

    public VBinType(VBinItem parent) : base(parent) { }

    public override string ToString()
    {
      if (ID != null) return Assembly != null ?
         string.Format("Type ({0}) {1} of {2}", ID, Type, Assembly) : string.Format("TypeRef ({0})", ID);

      return string.Format("TypeFlat {0} of {1}", Type, Assembly);
    }

    /// <summary>
    /// TypeRef and TypeFlat contain a nested assembly item that follows its own tag. That item is
    /// created with the type as its parent, so it also appears among the type's children.
    /// </summary>
    static VBinType Read(VBinItem parent, VBinaryFormatter.Tags tag, BinReader bin)
    {
      switch (tag)
      {
        case VBinaryFormatter.Tags.TypeRef:
          VBinType ret1 = new VBinType(parent);

          ret1.ID = bin.ReadUInt16();
          ret1.Assembly = bin.ReadVBinItem<VBinAssembly>(ret1);
          ret1.Type = bin.ReadString();

          return ret1;
        case VBinaryFormatter.Tags.TypeRefV2:
          VBinType ret2 = new VBinType(parent);

          ret2.ID = bin.ReadUInt16();

          return ret2;
        case VBinaryFormatter.Tags.TypeFlat:
          VBinType ret3 = new VBinType(parent);

          ret3.Assembly = bin.ReadVBinItem<VBinAssembly>(ret3);
          ret3.Type = bin.ReadString();

          return ret3;
      }

      throw new Exception(string.Format("unknown tag {0}", tag));
    }

    /// <summary>
    /// TypeRefV2 is chosen when Type is null. The Flat and Ref forms dereference Assembly, so it
    /// must be set for them.
    /// </summary>
    public override void Write(BinWriter bin)
    {
      if (ID == null)
      {
        bin.Write(VBinaryFormatter.Tags.TypeFlat);
        this.Assembly.Write(bin);
        bin.Write(Type);
      }
      else if (Type == null)
      {
        bin.Write(VBinaryFormatter.Tags.TypeRefV2);
        bin.Write((ushort)ID);
      }
      else
      {
        bin.Write(VBinaryFormatter.Tags.TypeRef);
        bin.Write((ushort)ID);
        this.Assembly.Write(bin);
        bin.Write(Type);
      }
    }
  }

  /// <summary>
  /// String IDs are read and written as uint32, unlike the uint16 IDs of assemblies and types.
  /// </summary>
  [Tag(VBinaryFormatter.Tags.StringRef, VBinaryFormatter.Tags.StringRefV2, VBinaryFormatter.Tags.StringNext, VBinaryFormatter.Tags.String)]
  class VBinString : VBinIdItem
  {
    public string String { get; set; }

    public VBinString(VBinItem parent) : base(parent) { }

    /// <summary>
    /// One shared instance stands for every StringNext entry. It has no ID and no String, so
    /// writing it emits StringNext again.
    /// </summary>
    static VBinString NULL = new VBinString(null);

    public override string ToString()
    {
      return ID != null ?
        (String != null ? string.Format("String ({0}) \"{1}\"", ID, String) : string.Format("StringRef ({0})", ID)) :
        (String != null ? string.Format("StringFlat \"{0}\"", String) : "String NULL");
    }

    static VBinString Read(VBinItem parent, VBinaryFormatter.Tags tag, BinReader bin)
    {
      switch (tag)
      {
        case VBinaryFormatter.Tags.StringNext:
          // The shared instance's Parent stays null. It is only appended to this parent's child
          // list.
          NULL.AddParent(parent);
          return NULL;
        case VBinaryFormatter.Tags.StringRef:
          return new VBinString(parent) { ID = bin.ReadUInt32(), String = bin.ReadString() };
        case VBinaryFormatter.Tags.StringRefV2:
          return new VBinString(parent) { ID = bin.ReadUInt32() };
        case VBinaryFormatter.Tags.String:
          return new VBinString(parent) { String = bin.ReadString() };
      }

      throw new Exception(string.Format("unknown tag {0}", tag));
    }

    public override void Write(BinWriter bin)
    {
      if (ID == null)
      {
        if (String == null)
          bin.Write(VBinaryFormatter.Tags.StringNext);
        else
        {
          bin.Write(VBinaryFormatter.Tags.String);
          bin.Write(String);
        }
      }
      else
      {
        if (String == null)
        {
          bin.Write(VBinaryFormatter.Tags.StringRefV2);
          bin.Write(ID.Value);
        }
        else
        {
          bin.Write(VBinaryFormatter.Tags.StringRef);
          bin.Write(ID.Value);
          bin.Write(String);
        }
      }
    }
  }
#pragma warning restore 0169
}
