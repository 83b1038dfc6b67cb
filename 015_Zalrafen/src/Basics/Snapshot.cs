/*
 * Captures the currently rendered back buffer into a texture on request. ReleaseShutter
 * invalidates Inputs2, and ValidateComponent2 then records the renderer and device and, from the
 * second such validation on, subscribes to the device's before-present event.
 * OnBeforeDevicePresent asks the resource manager for a texture keyed by the instance guid and an
 * incremented counter, unsubscribes, and invalidates Inputs1. The next validation turns that into
 * InputsEx1. RG copies render target 0 into a texture matching the back buffer's size and format,
 * and refills it after a device reset.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

using Microsoft.DirectX.Direct3D;

using Zalrafen.ImageProc;


namespace Zalrafen.Basics
{
  [VToolBoxItem("Snapshot", "Snapshot", "Icons.Snapshot.png", "Zalrafen.Nodes.Design", BaseItem=typeof(TextureBase), ParentItem=typeof(SetTexture))]
  [ClassIcon("Icons.Snapshot.png", "Zalrafen.Nodes.Design")]
  [Category("Texture")]
  [Browsable(true)]
  public class Snapshot : TextureBase, IDynamicIcon
  {
    /// <summary>
    /// Exposes the shutter as an invokable method bound to ReleaseShutter; apart from the base
    /// data, it is the only value this node serializes.
    /// </summary>
    private Zalrafen.Kernel.CModel.VStaticMethod _Shutter;

    /// <summary>
    /// Set by OnBeforeDevicePresent and consumed by the next validation of Inputs1.
    /// </summary>
    private bool tookNewSnapshot = false;
    /// <summary>
    /// False until the first Inputs2 validation, which only records the renderer and device without
    /// subscribing.
    /// </summary>
    private bool initialized = false;

    /// <summary>
    /// Captured during validation for use in OnBeforeDevicePresent, which is called by the device
    /// event rather than by validation.
    /// </summary>
    private Zalrafen.Kernel.Gfx.VRenderer renderer = null;
    private Zalrafen.Kernel.Gfx.VDevice device = null;

    // Specifiies the current image.
    // Combination of a per-instance unique guid and a running counter. Those two
    // allow Snapshot detecting the frame when Snapshot gets re-rendered.
    private System.Guid guid;
    private long counter;

    #region Structs

    /// <summary>
    /// Parameter set passed to the resource manager; each capture carries a new Counter value, so
    /// no two requests share one.
    /// </summary>
    private struct PS
    {
      public System.Guid Guid;
      public long Counter;

      public PS(System.Guid Guid, long Counter)
      {
        this.Guid = Guid;
        this.Counter = Counter;
      }
    }

    /// <summary>
    /// Stateless generator shared through SINGLETON; it creates or refills a texture from the
    /// device's current render target.
    /// </summary>
    private class RG : IResourceGeneratorEx
    {
      public static RG SINGLETON = new RG();

      private RG() { }

      public void DeviceReset(VResourceManager manager, VDevice vDevice, VResource res)
      {
        // After a reset the texture is regenerated with a null creator, so its name lacks the node
        // name, and it copies whatever render target 0 holds at that moment.
        GenerateResource(null, manager, res, res.ParameterSet, vDevice);
      }

      /// <summary>
      /// The texture is released on device loss because it is created in the default pool.
      /// </summary>
      public void DeviceLost(VResourceManager manager, VDevice vDevice, VResource res)
      {
        ((VResTexture)res).SetTexture(null, null);
      }


      public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
      {
        PS ps = (PS)parameterSet;

        Surface backBuffer = null;
        Surface backBufferCopy = null;
        Microsoft.DirectX.Direct3D.Device d3dDevice = device.Device;
        Microsoft.DirectX.Direct3D.Texture texture = null;
        string resName = "Snapshot " + (creator != null ? creator.Name : "");

        if (reuse != null && reuse is VResTexture)
        {
          texture = (Microsoft.DirectX.Direct3D.Texture)((VResTexture)reuse).Texture;
        }
      
        try
        {
          backBuffer = d3dDevice.GetRenderTarget(0);
 
          int bbWidth = backBuffer.Description.Width;
          int bbHeight = backBuffer.Description.Height;
          Microsoft.DirectX.Direct3D.Format bbFormat = backBuffer.Description.Format;

          int tWidth = 0;
          int tHeight = 0;
          Microsoft.DirectX.Direct3D.Format tFormat = Microsoft.DirectX.Direct3D.Format.Unknown;
          
          if (texture != null)
          {
            backBufferCopy = texture.GetSurfaceLevel(0);

            tWidth = backBufferCopy.Description.Width;
            tHeight = backBufferCopy.Description.Height;
            tFormat = backBufferCopy.Description.Format;
          }

          // A reused texture is kept only when width, height and format all match the back buffer.
          // For example, a 1024x768 texture is recreated when the back buffer becomes 1280x720.
          if (texture == null || (tWidth != bbWidth) || (tHeight != bbHeight) || (tFormat != bbFormat))
          {
            if (backBufferCopy != null) backBufferCopy.Dispose();
            if (texture != null) texture.Dispose();

            // Created as a single-level render target so that StretchRectangle can write to it.
            texture = new Microsoft.DirectX.Direct3D.Texture(d3dDevice, bbWidth, bbHeight, 1, Microsoft.DirectX.Direct3D.Usage.RenderTarget, bbFormat, Microsoft.DirectX.Direct3D.Pool.Default);
            backBufferCopy = texture.GetSurfaceLevel(0);
          }          

          System.Drawing.Rectangle r = new System.Drawing.Rectangle(0, 0, bbWidth, bbHeight);
          // The same rectangle on both sides with no filter gives a one-to-one copy.
          d3dDevice.StretchRectangle(backBuffer, r, backBufferCopy, r, Microsoft.DirectX.Direct3D.TextureFilter.None);
          backBufferCopy.Dispose();
					backBuffer.Dispose();
         }
         catch(Exception ex)
         {
           // On failure the error is logged and the texture, which may be null, is still returned
           // below.
           Zalrafen.Kernel.VLog.Error("Snapshot Node", "Snapshot failed.", ex);
         }

         // A reused resource is refilled in place and returned, so holders of it see the new
         // image.
         if (reuse != null && reuse is VResTexture)
         {
           VResTexture txtr2 = (VResTexture)reuse;
           txtr2.SetTexture(texture, resName);
           return txtr2;
         }
         else
         {
          return new VResTexture(manager, device, texture, resName);
         }

      }
    }
    #endregion



    #region InputGroups
    protected override BGroup InputGroups
    {
      get
      {
        return BGroup.Inputs0_1;
      }
    }
    #endregion

    #region CTor

    public Snapshot(VSite site, string name)
      : base(site, name)
    {
      _Shutter = new Zalrafen.Kernel.CModel.VStaticMethod(BGroup.Inputs1, this, "Shutter", "ReleaseShutter");
      _Shutter.Category = "Shutter";
      _Shutter.Description = "Takes a Snapshot of rendered Scene";
   
      // Initialize image.
      guid = System.Guid.NewGuid();
			counter = 0;
    }

    #endregion

		#region Serialization
    protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
    
      serializer.WriteVersion((Byte)1);   
      
      serializer.Write(_Shutter);
    }
    protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion((Byte)1);

      _Shutter = (Zalrafen.Kernel.CModel.VStaticMethod)deserializer.ReadObject();
      
      // Initialize image.
      guid = System.Guid.NewGuid();
			counter = 0;
    }
    #endregion

    #region public Methods

    [Zalrafen.Kernel.CModel.Icon("Icons.Shutter.png", "Zalrafen.Nodes.Design")]
    [Category("Shutter")]
    void ReleaseShutter(Object sender, EventArgs e)
    {
      // Inputs2 is handled in ValidateComponent2, which arms the capture for the next present.
      Invalidate(Zalrafen.Kernel.CModel.BGroup.Inputs2);
    }
    #endregion

    #region Internal Methods

    protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
    {
      // Create new Snapshot.
      if (((groups & BGroup.Inputs1) != 0) && tookNewSnapshot)
      {
        // Snapshot taken, revalidate.
        tookNewSnapshot = false;
        groups |= BGroup.InputsEx1;
      }

      if (((groups & BGroup.Inputs2) != 0))
      {
        this.renderer = renderer;
        this.device = device;

        // Only register for events after initialized.
        if (initialized)
        {
          device.BeforeDevicePresent += new EventHandler(OnBeforeDevicePresent);
        }
        // Because the flag is set after the check, the first Inputs2 validation subscribes
        // nothing, and each later one adds a handler.
        initialized = true;


      }

      return groups;
    }


    private void OnBeforeDevicePresent(object sender, EventArgs e)
    {
      // Incremented first, so the first capture uses counter 1 and every later one a higher value.
      counter++;

      // The current texture is passed as the resource to reuse, so RG can refill it instead of
      // allocating a new one.
      _Texture.Value = renderer.ResourceManager.GetResource(this, _Texture.Value, RG.SINGLETON, new PS(guid, counter), device);

      // Update has happened -> switch off event handler
      device.BeforeDevicePresent -= new EventHandler(OnBeforeDevicePresent);

      // Need to re-animate if Snapshot changes.
      tookNewSnapshot = true;
      Invalidate(Zalrafen.Kernel.CModel.BGroup.Inputs1);
    }
    #endregion

		#region IDynamicIcon Members

		public System.Drawing.Image GetImage(Zalrafen.Kernel.CModel.IClassIconProvider classIconProvider, Zalrafen.Kernel.Gfx.VRenderer renderer)
		{
			// Falls back to the class icon when there is no texture or the texture yields no
			// image.
			VResTexture res = Texture;
			if (res != null)
			{
				System.Drawing.Image img = res.GetIcon(renderer);
				if (img != null) return img;
			}

			return classIconProvider.GetClassIcon(this.GetType());
		}

		#endregion

	}
}
