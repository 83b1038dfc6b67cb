/*
 * Receives an image over OSC and publishes it as a bindable source, together with its width,
 * height and pixel format. GetValues keeps the first Bitmap argument of a message as an AtalaImage
 * in imageValue. ValidateValues then obtains this component's image resource from the renderer's
 * resource manager, puts the stored image into it and copies the image's size and format into the
 * stored properties. The nested RG generator only creates or empties the VResImage, and PS is the
 * key that ties the resource to this instance. GetImage shows the received image as the
 * component's icon when one is there.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.Serialization;
using System.Timers;

using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using Svg;

using Zalrafen.ImageProc;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Tools;


namespace Zalrafen.DeviceIO
{
  [MetaData]
  public class OSCImage : OSCBase, IDynamicIcon
  {
    #region Avaliable Properties

    // Store Values
    VResourceProperty _Image;
    /// <summary>
    /// The width, height and format stores are written only by ValidateValues. They are 0 until an
    /// image has been validated.
    /// </summary>
    VInt32 _Width;
    VInt32 _Height;
    VInt32 _Format;

    [VBindable(VBindableSupport.Source)]
    [VCategory("Image")]
    public VResImage Image
    {
      get
      {
        return (VResImage)_Image.Value;
      }
    }

    [VBindable(VBindableSupport.Source)]
    [VCategory("Size")]
    [DefaultValue(null)]
    public int Width
    {
      get
      {
        return _Width.Value;
      }
    }

    [VBindable(VBindableSupport.Source)]
    [VCategory("Size")]
    [DefaultValue(null)]
    public int Height
    {
      get
      {
        return _Height.Value;
      }
    }

    [VBindable(VBindableSupport.Source)]
    [VCategory("Image")]
    public System.Drawing.Imaging.PixelFormat Format
    {
      get
      {
        // A width of 0 means there is no image, and Undefined is returned. Otherwise the stored
        // Atalasoft pixel format number is converted back to the matching GDI pixel format.
        return _Width.Value > 0 ? ImageLoader.ToGdiPixelFormat((Atalasoft.Imaging.PixelFormat)_Format.Value) : System.Drawing.Imaging.PixelFormat.Undefined;
      }
    }

    #endregion

    /// <summary>
    /// Basic Class Function.
    /// </summary>
    /// <param name="site"></param>
    /// <param name="name"></param>
    public OSCImage(VSite site, string name) : base(site, name)
    {
      // Create Store Properties.
      _Image = new VResourceProperty(BGroup.z, this, typeof(VResImage));
      _Width = new VInt32(BGroup.z, this, 0);
      _Height = new VInt32(BGroup.z, this, 0);
      _Format = new VInt32(BGroup.z, this, 0);
    }

    #region Serialization

    protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Serialize(serializer, context);
      serializer.WriteVersion(1);
      serializer.Write(_Image);
      serializer.Write(_Width);
      serializer.Write(_Height);
      serializer.Write(_Format);
    }

    protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion(1);
      _Image = (VResourceProperty)deserializer.ReadObject();
      _Width = (VInt32)deserializer.ReadObject();
      _Height = (VInt32)deserializer.ReadObject();
      _Format = (VInt32)deserializer.ReadObject();
    }

    #endregion

    /// <summary>
    /// Gets the image for the Coin itsself
    /// </summary>
    /// <param name="classIconProvider"></param>
    /// <param name="renderer"></param>
    /// <returns></returns>
    public System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
    {
      // Falls back to the class icon when no resource has been created yet or when the resource
      // gives no icon.
      VResImage res = _Image.Value as VResImage;
      if (res != null)
      {
        System.Drawing.Image ret = res.GetIcon(renderer);
        if (ret != null) return ret;
      }

      return classIconProvider.GetClassIcon(GetType());
    }

    #region Image Properties

    /// <summary>
    /// Resource key built from the owning component's hash code. ToString includes that hash, while
    /// GetResourcePSName returns the same text for every instance.
    /// </summary>
    private struct PS : IResourcePSName
    {
      public int hash;
      public PS(int hash)
      {
        this.hash = hash;
      }

      public override string ToString()
      {
        return String.Format("PS OSCImage #{0}", hash);
      }

      public string GetResourcePSName()
      {
        return String.Format("OSC Image");
      }
    }
    #endregion
    // Last Image
    AtalaImage imageValue;

    /// <summary>
    /// Function special to this class: Validate Values before rendering time.
    /// </summary>
    /// <param name="renderer"></param>
    /// <param name="device"></param>
    /// <param name="groups"></param>
    /// <returns></returns>
    protected override BGroup ValidateValues(VRenderer renderer, VDevice device, BGroup groups)
    {
      #region get Resourcemanager  image
      // The resource is looked up or generated on each validation through RG.Singleton. Because RG
      // hands back a VResImage without an image, the image set on the next line is what the
      // resource carries. That image is the one most recently stored by GetValues.
      _Image.SetValue(renderer.ResourceManager.GetResource(this, null,
          RG.Singleton, new PS(GetHashCode())));
      ((VResImage)_Image.Value).SetImage(imageValue, "OSC");

      // With no image, all three stores drop to 0, which the Format getter turns into Undefined.
      _Width.SetValue(imageValue != null ? imageValue.Width : 0);
      _Height.SetValue(imageValue != null ? imageValue.Height : 0);
      _Format.SetValue(imageValue != null ? (int)imageValue.PixelFormat : 0);

      // Adds BGroup.z, the group in which all four stores were created, to the groups returned to
      // the caller.
      groups |= BGroup.z;

      #endregion

      return groups;
    }

    class RG : IResourceGenerator
    {
      #region IResourceGenerator Members
      static public RG Singleton = new RG();

      public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
      {
        AtalaImage imgLock = null;
        VResImage vImage = null;

        #region recreate VResImage
          // imgLock stays null, so a new VResImage starts without an image and a reused one is
          // given a null image. ValidateValues supplies the real image afterwards.
          if (reuse == null)
            vImage = new VResImage(manager, imgLock, "OSC");
          else
          {
            vImage = (VResImage)reuse;
            vImage.SetImage(imgLock, "OSC");
          }
        #endregion
        return vImage;
      }

      public Zalrafen.Kernel.Gfx.MemoryPools ResourceMemoryPool
      {
        get { return Zalrafen.Kernel.Gfx.MemoryPools.System; }
      }

      public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken
      {
        get { return VResourceManager.VResMiscToken; }
      }
      #endregion
    }

    /// <summary>
    /// imageValue is reset first, so a message without a Bitmap leaves no image and ValidateValues
    /// then reports a size of 0. Only the first Bitmap that converts successfully is kept, and
    /// later ones are ignored.
    /// </summary>
    protected override void GetValues(Zalrafen.OSC.OscElement element)
    {
      // Set to Null before set.
      imageValue = null;

      // Loop through Args
      foreach (object o in element.Args)
      {
        // A failed conversion is logged and the loop moves on, so a later Bitmap in the same
        // message can still be used.
        try
        {
          if (o != null && o is System.Drawing.Bitmap)
          {
            imageValue = AtalaImage.FromBitmap((Bitmap)o);
            break; // Only use first Bitmap and then Break.
          }
        }
        catch (Exception ex)
        {
          VLog.Error(this, SR.E20834, ex, VPopup.Never);
        }
      }
    }

  }
}
