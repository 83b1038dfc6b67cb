using System;
using System.Drawing;

namespace Zalrafen.Kernel.Gfx
{
	/// <summary>
	/// The render context of a frame: the Direct3D device, the render state stacks
	/// (<see cref="VRS"/>) and the engine's graphics state, the viewports of the render setup.
	/// </summary>
	public class VDevice : IDisposableEx
	{
		private readonly VRenderer renderer;
		private VRS vrs;
		private bool isDisposed;

		public VDevice(VRenderer renderer, SlimDX.Direct3D9.Device device)
		{
			this.renderer = renderer;
			Device = device;
			vrs = new VRS(this);
		}

		public VRenderer VRenderer { get { return renderer; } }

		/// <summary>The Direct3D device everything is drawn with.</summary>
		public SlimDX.Direct3D9.Device Device { get; private set; }

		/// <summary>The render state stacks (material, textures, transforms, ...).</summary>
		public VRS VRS { get { return vrs; } }

		/// <summary>The engine's state of the draw calls of the current node.</summary>
		public Zalrafen.Kernel.Engine.GfxState GfxState { get; set; }

		/// <summary>Size of the window rendered into.</summary>
		public Size RenderWindowSize { get; set; }

		/// <summary>True while a render target other than the back buffer is set.</summary>
		public bool InRenderTarget { get; set; }

		/// <summary>True while the render passes through filters (post processing).</summary>
		public bool IsFiltered { get; set; }

		public event EventHandler DeviceLost;
		public event EventHandler DeviceReset;
		public event EventHandler DeviceDestroyed;

		public void OnDeviceLost() { DeviceLost?.Invoke(this, EventArgs.Empty); }
		public void OnDeviceReset() { vrs.Reset(true); DeviceReset?.Invoke(this, EventArgs.Empty); }

		public bool IsDisposed { get { return isDisposed; } }
		public event EventHandler Disposed;

		public void Dispose()
		{
			if (isDisposed) return;
			isDisposed = true;
			DeviceDestroyed?.Invoke(this, EventArgs.Empty);
			Disposed?.Invoke(this, EventArgs.Empty);
		}
	}
}
