/*
 * Supplies one shared render item whose only visible effect is clearing the colour target during
 * the render phase, while every other renderer, device, selection and scheduling callback is
 * accepted and ignored. Since the constructor is private, the single instance is reached through
 * the static field. It keeps only two pieces of state: an activation flag set by the activation
 * callbacks and a disposal flag set by Dispose. A separate plain class groups a window handle,
 * back-buffer size, pixel format and windowed flag.
 */
using System;
using Zalrafen.Kernel.CModel;
using SharpDX.Mathematics.Interop;
using SD = System.Drawing;
using Zalrafen.Kernel.Engine;
using Gfx = Zalrafen.Kernel.Gfx;
using SIS = SharpDX;

namespace Zalrafen.Kernel.Gfx
{
  public class DefaultRenderItem : IRenderItem, IDisposableEx
  {
    /// <summary>
    /// All callers share this one instance, so its activation and disposal state are shared by
    /// every renderer it is attached to.
    /// </summary>
    public static readonly DefaultRenderItem Singleton = new DefaultRenderItem();
    private DefaultRenderItem()
    {

    }

    public event MethodCalledEventHandler MethodCalled;
    public event EventFiredEventHandler EventFired;
    
    public void EnqueueCall(VMethod method, object sender, System.EventArgs e, int delay)
    {
    }
    public void EnqueueFire(VEvent vEvent, System.EventArgs e, int delay)
    {
    }

    public void SetSelectedComponents(Zalrafen.Kernel.CModel.IVComponent[] components)
    {
    }
    public Zalrafen.Kernel.CModel.VLink[] DirectSelectedLinks { set { } }
    public void RendererAttached(VRenderer renderer)
    {
    }

    public void RendererDetached(VRenderer renderer)
    {
    }
    private bool activated = false;

    public void Activated(VRenderer renderer)
    {
      this.activated = true;
    }

    /// <summary>
    /// The delay is ignored, so activation takes effect at once, the same as the one-argument
    /// overload.
    /// </summary>
    public void Activated(VRenderer renderer, int delay)
    {
      this.activated = true;
    }

    public void Deactivated(VRenderer renderer)
    {
      this.activated = false;
    }

    public bool IsActivated { get { return this.activated; } }

    public void DeviceCreated(VRenderer renderer, VDevice device)
    {
    }

    public void DeviceDestroying(VRenderer renderer, VDevice device)
    {
    }

    public void DeviceLost(VRenderer renderer, VDevice device)
    {
    }

    public void DeviceReset(VRenderer renderer, VDevice device)
    {
    }

    public void Phase_Reset(VRenderer renderer, VDevice device)
    {
    }

    public void Phase_GenerateValues(VRenderer renderer, VDevice device)
    {
    }
    public void Phase_Validate(VRenderer renderer, VDevice device)
    {
    }

    public void Phase_Render(VRenderer renderer, VDevice device, VRenderContext context)
    {
      Zalrafen.Kernel.Engine.EngineApi.ClearViewport(TargetFlag.Color, 0, 0, 0);
    }
    public void PipeIndexChanged(int? newPipeIndex) { }
    public void Connected() { }
    public void Disconnected() { }
    private bool isDisposed;
    public bool IsDisposed { get { return this.isDisposed; } }
    public event EventHandler Disposed;
    public void Dispose()
    {
      // Nothing is released here. Each call sets the flag and raises Disposed again with null
      // event args, so handlers run once per call.
      this.isDisposed = true;
      if (this.Disposed != null)
        this.Disposed(this, null);
    }
  }

  public class MyPresentParameters
  {
    public System.IntPtr DeviceWindowHandle;
    public int BackBufferWidth;
    public int BackBufferHeight;
    public PixelFormat BackBufferFormat;
    public bool Windowed;
  }

}
