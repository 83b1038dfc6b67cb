/*
 * Writes the texture from the connected resource to the URI in File when the Save method is
 * invoked. SaveTexture calls SaveTextureData, which lowercases the file extension and picks a
 * writer. ".hdr" goes to a raw RGBE writer; any other extension is converted to an AtalaImage and
 * encoded by the format that extension selects. Success queues the Succeeded event; a thrown error
 * is logged and queues Failed. Without a live texture or a file URI, nothing is written and no
 * event fires.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Text;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.MetaData;
using Zalrafen.Kernel.Nodes;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel;
using Zalrafen.Designer.Shared;


using System.IO;
using Atalasoft.Imaging;
using Zalrafen.Kernel.Nodes.Material;
using Atalasoft.Imaging.Codec;
using System.Drawing.Imaging;

namespace Zalrafen.Basics
{
  /// <summary>
  /// The SaveTexture component can save any Zalrafen Texture into an image file.
  /// The image file is defined by File and the type is determined by the file
  /// extension.
  /// 
  /// To save a texture, connect it with the Source pin and call SaveTexture.
  /// After that the texture will be saved to the Filepath.
  /// </summary>
  [MetaData]
  public class TextureSaver : VComponent, IDoNotOptimize
  {
    #region Methods, Events...
    /// <summary>
    /// The "SaveTexture" string names the handler method below, which the Save method runs.
    /// </summary>
    VStaticMethod _Save;
    /// <summary>
    /// Both status events are created in group a, and the writers queue them with EnqueueFire.
    /// </summary>
    VStaticEvent _Succeeded;
    VStaticEvent _Failed;

    protected VUri _File;
    protected VResourceProperty _Source;

    #endregion

    #region Input Related

    /// <summary>
    /// Groups A and B are both inputs; all properties in this class are created in group A.
    /// </summary>
    protected override BGroup InputGroups
    {
      get
      {
        return BGroup.A | BGroup.B;
      }
    }


    #endregion

    #region ctor, Serialization

    /// <summary>
    /// DESCR: Default Constructor.
    /// ASSUMPT: None.
    /// SIDEFX: None.
    /// </summary>
    /// <param name="site">The backend site (container) that this object
    /// is hosted by.</param>
    /// <param name="name">The name of the object.</param>
    public TextureSaver(VSite site, string name)
      : base(site, name)
    {
      _Save = new VStaticMethod(BGroup.A, this, "Save", "SaveTexture");
      _Save.Category = "Texture";
      _Save.Description = Zalrafen.Kernel.MetaData.Nodes.TextureSaver_Save_Tooltip;

      _File = new VUri(BGroup.A, this);
      // The default target is Snapshot.jpg in the Snapshot data pool, so the default format is
      // JPEG.
      _File.SetValue(UriEx.FromDataPool(DataPoolEx.Snapshot, "Snapshot.jpg"));

      // The source property accepts VResTexture resources only.
      _Source = new VResourceProperty(BGroup.A, this,
        typeof(VResTexture));

      _Succeeded = new VStaticEvent(BGroup.a, this,
       "Succeeded", "Save Status", Zalrafen.Kernel.MetaData.Nodes.TextureSaver_Event_Succeeded_Tooltip, "*");

      _Failed = new VStaticEvent(BGroup.a, this,
       "Failed", "Save Status", Zalrafen.Kernel.MetaData.Nodes.TextureSaver_Event_Failed_Tooltip, "*");
    }

    /// <summary>
    /// Version 1, then the five members; Deserialize reads them back in exactly this order.
    /// </summary>
    protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      serializer.WriteVersion(1);
      serializer.Write(_Save);
      serializer.Write(_File);
      serializer.Write(_Source);
      serializer.Write(_Succeeded);
      serializer.Write(_Failed);
    }

    protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion(1);
      _Save       = (Zalrafen.Kernel.CModel.VStaticMethod)deserializer.ReadObject();
      _File       = (Zalrafen.Kernel.CModel.VUri)deserializer.ReadObject();
      _Source     = (Zalrafen.Kernel.CModel.VResourceProperty)deserializer.ReadObject();
      _Succeeded  = (Zalrafen.Kernel.CModel.VStaticEvent)deserializer.ReadObject();
      _Failed     = (Zalrafen.Kernel.CModel.VStaticEvent)deserializer.ReadObject();
    }

    #endregion

    #region Save...

    /// <summary>
    /// DESCR: Save the connected texture to the file as defined by Filepath.
    /// The fileextension determines the type of the Output (e.g. jpg or png).
    /// SIDEFX: None.
    /// ASSUMPT: None.
    /// </summary>
    [VCategory("Texture")]
    [ManagedIconAttribute("AppIcons.ToolBar.Save")]
    [Sort(0, 0)]
    void SaveTexture(object sender, EventArgs e)
    {
      SaveTextureData();


    }


    #endregion

    #region Properties...

    [VCategory("Texture")]
    [DataPool(DataPoolEx.Snapshot)]
    [DefaultValue(null)]
    [Editor("Zalrafen.Designer.UriSaveUITypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
    [Sort(1, 0)]
    public Uri File
    {
      get { return _File.Value; }
      set { _File.SetValue(value); }
    }

    [VCategory("Texture")]
    [VBindable(Substitutable = false)]
    [Sort(2, 0)]
    public VResTexture Source
    {
      get
      {
        return (VResTexture)(_Source.Value);
      }

      set
      {
        _Source.SetValue(value);
      }
    }
    #endregion


    #region Texture Stuff...

    /// <summary>
    /// Nothing happens if the source is empty, its texture is null or disposed, or File is null.
    /// </summary>
    void SaveTextureData()
    {
      VTexture texture = null;
      VResTexture output = null;

      if (_Source.Value != null)
      {
        output = (VResTexture)_Source.Value;
        texture = output.Texture;
      }

      if (texture != null && !texture.Disposed && _File.Value != null)
      {
        string fileExt = null;
        // AbsolutePath throws InvalidOperationException for a relative URI, so the extension is
        // then taken from the original string. For example, "shot.PNG" gives ".png", which the
        // invariant lowercase makes match the cases in the switch.
        try
        {
          fileExt = Path.GetExtension(_File.Value.AbsolutePath).ToLower(System.Globalization.CultureInfo.InvariantCulture);
        }
        catch(InvalidOperationException)
        {
          fileExt = Path.GetExtension(_File.Value.OriginalString).ToLower(System.Globalization.CultureInfo.InvariantCulture);
        }

        // Succeeded is queued only after the writer returns; any exception, including an unknown
        // extension, ends in the error log and Failed.
        try
        {
          if (fileExt.Equals(".hdr"))
          {
            SaveDataAsHdr(texture);
            _Succeeded.EnqueueFire(EventArgs.Empty);
          }
          else
          {
            AtalaImage img = SnapshotContext.SurfaceToAtalaImage(texture);

            SaveDataAsAtalaImage(img, fileExt);
            _Succeeded.EnqueueFire(EventArgs.Empty);
          }
        }
        catch (Exception err)
        {
          String s = String.Format(SR.E20864,err.Message);
          VLog.Error(this, s, VPopup.Never);
          _Failed.EnqueueFire(EventArgs.Empty);
        }
      }
    }

    /// <summary>
    /// An extension with no matching case, including an empty one, throws. Every error is rewrapped
    /// in a plain Exception with the SR.E20866 message, so the original exception type is lost.
    /// </summary>
    void SaveDataAsAtalaImage(AtalaImage img, string ext)
    {
      if (img == null)
      {
        throw new ArgumentNullException("img", "Image is null!");
      }

      try
      {
        // select encoder
        ImageEncoder encoder = null;
        switch (ext)
        {
          case ".png":
            encoder = new PngEncoder();
            break;
          case ".jpg":
          case ".jpeg":
            encoder = new JpegEncoder();
            break;
          case ".bmp":
            encoder = new BmpEncoder();
            break;
          case ".tga":
            encoder = new TgaEncoder();
            break;
          case ".tif":
          case ".tiff":
            encoder = new TiffEncoder();
            break;
        }

        if (encoder != null)
        {
          // The image is encoded fully into memory first; Position is reset to 0 so the copy
          // starts at the first encoded byte.
          using (var stream = VCommonRemoting2.UriManager.GetWriteStream(_File.Value))
          {
            using (MemoryStream encodeStream = new MemoryStream())
            {
              img.Save(encodeStream, encoder, null);
              encodeStream.Position = 0;
              IOUtils.CopyStream(encodeStream, stream);
            }
          }
        }
        else
        {
          throw new Exception(SR.E20865);
        }
      }
      catch (Exception err)
      {
        String s = String.Format(SR.E20866, err.Message);
        throw new Exception(s);
      }
    }

    /// <summary>
    /// Writes a Radiance header followed by the RGBE pixels as flat scanlines of 4 bytes each.
    /// </summary>
    unsafe void SaveDataAsHdr(VTexture tex)
    {
      // Returns without writing anything when the license lock object is missing.
      if (Zalrafen.License.LicInfo.LockObject == null) return;

      var cubeMap = (((int)tex.Info.Flags & (int)CreateTextureFlag.Cubemap) != 0);

      int sx = tex.SizeX;
      int sy = tex.SizeY;

      // For a cubemap the image is 3 faces wide and 4 high; a 256-pixel face gives 768 x 1024.
      if (cubeMap)
      {
        sx *= 3;
        sy *= 4;
      }

      int pixels = sx * sy;

      // Four bytes per pixel; the row pitch passed is sx * 4, so 768 x 1024 needs 3,145,728 bytes.
      byte[] pixelData = new byte[pixels * 4];
      fixed (byte* ptr = pixelData)
        EngineApi.ReadTextureRgbe8(tex.Handle, new IntPtr(ptr), sx * 4, sx, sy);


      using (var stream = VCommonRemoting2.UriManager.GetWriteStream(_File.Value))
      {
        // "-Y sy +X sx" declares sy rows from top to bottom, each row holding sx pixels.
        string header = string.Format("#?RADIANCE\nFORMAT=32-bit_rle_rgbe\n\n-Y {0} +X {1}\n", sy, sx);
        byte[] headerData = Encoding.ASCII.GetBytes(header);

        stream.Write(headerData, 0, headerData.Length);
        stream.Write(pixelData, 0, pixels * 4);
      }
    }



    #endregion
    #region IDoNotOptimize Member

    /// <summary>
    /// Sender is reported as the reason this component may not be optimized away.
    /// </summary>
    public OptimzationBanReason GetReason()
    {
      return OptimzationBanReason.Sender;
    }

    #endregion
  }
}
