/*
 * Builds a ZalrafenUri from separately edited fragments and exposes it through the R8 group. Each
 * fragment lives in a VString or VInt32 on R0, and the computed result lives in _Uri on R8. When
 * R0 validates, ValidateComponent2 reads the fragments through the properties and chooses a
 * construction path by Scheme. It adds R8 to the returned groups when storing the new URI returns
 * true. Serialize and Deserialize persist the nine values in one fixed order under version 1, and
 * any exception during construction is logged and sets the URI to null.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

using DisplayNameAttribute = Zalrafen.Kernel.CModel.DisplayNameAttribute;

namespace Zalrafen.Text
{
  [VToolBoxItem(Name = "URL",
  Category = "Logic",
  VIcon = "Icons.MakeURL.png",
  VAssembly = "Zalrafen.Nodes.Design")]
  
  [ClassIcon("Icons.MakeURL.png", 
    Export=true, Assembly="Zalrafen.Nodes.Design")]
  
  [EditorBrowsable(EditorBrowsableState.Advanced)]
  
  [Sort(90)]
  
  [PropertyBindingTransformer("Value0", "Formatted")]
  public class MakeURL : VComponent
  {
    /// <summary>
    /// Each value is stored as its int position in _Scheme, so reordering the members changes what
    /// saved components decode to.
    /// </summary>
    public enum UriScheme
    {
      [DisplayName("Zalrafen: Zalrafen Project")]
      Zalrafen,
      [DisplayName("FILE: Absolute Filename")]
      FILE,
      [DisplayName("HTTP: Web Server")]
      HTTP,
      [DisplayName("FTP: FTP Server")]
      FTP,
    }

    /// <summary>
    /// This is the output slot on R8. Only ValidateComponent2 writes it, and the Uri property reads
    /// it back.
    /// </summary>
    VUri _Uri;
    protected VString _Path;
    protected VInt32 _Scheme;
    protected VInt32 _DataPool;
    protected VString _Host;
    protected VInt32 _Port;
    protected VString _User;
    protected VString _Password;
    protected VString _Query;

    /// <summary>
    /// ValidateComponent2 rebuilds the URI only when R0 is among the groups it receives, so every
    /// fragment is created on R0.
    /// </summary>
    protected override BGroup InputGroups { get { return BGroup.R0; } }

    public MakeURL(VSite site, string name) : base (site, name)
    {
      // The defaults give a Zalrafen-scheme URI over the SCENE pool with an empty path. Port
      // starts at 80, one of the two values the Scheme setter swaps.
      _Uri = new VUri(BGroup.R8, this);
      _Path = new VString(BGroup.R0, this, @"");
      _Path.Favored = true;
      _Scheme = new VInt32(BGroup.R0, this, 0);
      _DataPool = new VInt32(BGroup.R0, this, (int)DataPool.SCENE);
      _Host = new VString(BGroup.R0, this, @"");
      _Port = new VInt32(BGroup.R0, this, 80);
      _User = new VString(BGroup.R0, this, @"");
      _Password = new VString(BGroup.R0, this, @"");
      _Query = new VString(BGroup.R0, this, @"");
    }

    [VBindable(true)]
    public ZalrafenUri Uri { get { return _Uri.Value; } }
    
    [Category("Fragments"), DefaultValue("{1}"), Sort(0)]
    [TextEditor(VTextType.Value, false), 
    Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
    public string Path { get { return _Path.Value; } set { _Path.SetValue(value); } }

    [Category("Fragments"), DefaultValue(UriScheme.Zalrafen), Sort(1)]
    [Visual(VisualFlag.Update | VisualFlag.RedrawProp)]
    public UriScheme Scheme { get { return (UriScheme)_Scheme.Value; } set { _Scheme.SetValue((int)value); if (value == UriScheme.FTP && Port == 80) Port = 21; if (value == UriScheme.HTTP && Port == 21) Port = 80;; } }

    [Category("Fragments"), DefaultValue(DataPool.SCENE), Sort(2)]
    public DataPool DataPool { get { return (DataPool)_DataPool.Value; } set { _DataPool.SetValue((int)value); } }
    
    [Category("Fragments"), DefaultValue(""), Sort(3)]
    [TextEditor(VTextType.Value, false), 
    Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
    public string Host { get { return _Host.Value; } set { _Host.SetValue(value); } }

    [Category("Fragments"), DefaultValue(80), Sort(4)]
    public int Port { get { return _Port.Value; } set { _Port.SetValue(value); } }
    
    [Category("Fragments"), DefaultValue(""), Sort(5)]
    [TextEditor(VTextType.Value, false), 
    Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
    public string User { get { return _User.Value; } set { _User.SetValue(value); } }

    [Category("Fragments"), DefaultValue(""), Sort(6)]
    [TextEditor(VTextType.Value, false), 
    Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
    public string Password { get { return _Password.Value; } set { _Password.SetValue(value); } }

    [Category("Fragments"), DefaultValue(""), Sort(7)]
    [TextEditor(VTextType.Value, false), 
    Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
    public string Query { get { return _Query.Value; } set { _Query.SetValue(value); } }

    /// <summary>
    /// The write order must match the read order in Deserialize field for field, and both sides use
    /// the same version number.
    /// </summary>
    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      serializer.WriteVersion(1);
      serializer.Write(_Uri);
      serializer.Write(_Path);
      serializer.Write(_Scheme);
      serializer.Write(_DataPool);
      serializer.Write(_Host);
      serializer.Write(_Port);
      serializer.Write(_User);
      serializer.Write(_Password);
      serializer.Write(_Query);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion(1);
      // The instances created by the constructor are replaced by the deserialized objects, read in
      // the order Serialize wrote them.
      _Uri = (VUri)deserializer.ReadObject();
      _Path = (VString)deserializer.ReadObject();
      _Scheme = (VInt32)deserializer.ReadObject();
      _DataPool = (VInt32)deserializer.ReadObject();
      _Host = (VString)deserializer.ReadObject();
      _Port = (VInt32)deserializer.ReadObject();
      _User = (VString)deserializer.ReadObject();
      _Password = (VString)deserializer.ReadObject();
      _Query = (VString)deserializer.ReadObject();
    }

    protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
    {
      // When R0 is absent, groups is returned unchanged and the current URI stays as it was.
      if ((groups & BGroup.R0) != 0)
      {
        try
        {
          switch (Scheme)
          {
            case UriScheme.Zalrafen:
              string path = Path;
              DataPool dp = DataPool;
              // For the PROCESS pool, a non-empty path gets its extension replaced:
              // 'levels/intro.txt' becomes 'levels/intro.vzs' in design mode and
              // 'levels/intro.vrs' otherwise, and a bare 'intro' gains the extension. Other pools,
              // and an empty or null path, pass through as typed.
              if (dp == DataPool.PROCESS && path != null && path != "")
                path = renderer.DesignMode ? System.IO.Path.ChangeExtension(path, "vzs") : System.IO.Path.ChangeExtension(path, "vrs");

              if (_Uri.SetValue(ZalrafenUri.FromDataPool(dp, path)))
                groups |= BGroup.R8;
              break;

            case UriScheme.FILE:
              // FILE hands the raw Path to FromPath, and Host, Port, User, Password and Query are
              // ignored.
              if (_Uri.SetValue(ZalrafenUri.FromPath(Path)))
                groups |= BGroup.R8;
              break;

            case UriScheme.HTTP:
              {
                string q = Query;
                // UriBuilder requires this extra value to be empty or start with '?' or '#'. So
                // 'a=1' becomes '?a=1', while '#top' and '?a=1' pass through unchanged.
                if (!string.IsNullOrEmpty(q) && q[0] != '?' && q[0] != '#')
                  q = "?" + q;
                UriBuilder b = new UriBuilder(System.Uri.UriSchemeHttp, Host, Port, Path, q);
                // The credentials are applied after construction and end up in the user-info part
                // of the built URI.
                b.UserName = _User.Value;
                b.Password = _Password.Value;
                if (_Uri.SetValue(ZalrafenUri.FromString(b.Uri.ToString())))
                  groups |= BGroup.R8;
              }
              break;

            case UriScheme.FTP:
              {
                // FTP uses the same builder without the query argument, so Query has no effect for
                // this scheme.
                UriBuilder b = new UriBuilder(System.Uri.UriSchemeFtp, Host, Port, Path);
                b.UserName = _User.Value;
                b.Password = _Password.Value;
                if (_Uri.SetValue(ZalrafenUri.FromString(b.Uri.ToString())))
                  groups |= BGroup.R8;
              }
              break;
          }
        }
        catch (Exception ex)
        {
          // Any failure, such as a port outside the range UriBuilder accepts, leaves the output
          // null rather than the last built URI. R8 is raised when SetValue(null) returns true.
          VLog.Error("MakeURL", "Error constructing URL", ex);
          if (_Uri.SetValue(null))
            groups |= BGroup.R8;
        }
      }
      return groups;
    }
  }
}
