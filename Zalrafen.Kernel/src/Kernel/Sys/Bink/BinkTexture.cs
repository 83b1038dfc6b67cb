/*
 * Plays a Bink movie into a Direct3D texture. A worker thread decodes each frame, copies it into a
 * system-memory surface and records its frame number, then waits for the frame time and advances,
 * jumping back to frame 0 after the last frame. On the rendering side, UpdateFrame, or
 * UpdateAllFrames for every live instance, uploads the newest copied frame into the texture.
 * Surfaces and the last frame number are shared under a lock on the instance, and the static
 * instance list is guarded by a lock on the type. DeviceLost and DeviceReset release and rebuild
 * the surfaces around a device reset.
 */
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Threading;

using Zalrafen.Kernel.Gfx;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace Zalrafen.Kernel.Sys.Bink
{
	public class BinkTexture : BinkFile
	{
		VDevice vDevice;

		Microsoft.DirectX.Direct3D.Texture		renderTexture;
		Microsoft.DirectX.Direct3D.Surface		renderSurface;
		Microsoft.DirectX.Direct3D.Surface		sysmemSurface;

		Thread			thread;
		int				lastUpdatedFrame;

		bool			disposed;

		public static void UpdateAllFrames()
		{
			lock(typeof(BinkTexture))
				if (allBinkTextures.Count > 0)
					foreach(BinkTexture bt in allBinkTextures)
						bt.UpdateFrame();
		}

		/// <summary>
		/// Resources are created and the instance is listed before the worker starts, so its first
		/// copy already finds a surface.
		/// </summary>
		public BinkTexture(VDevice vDevice, string filename, BinkFlags binkFlags, int[] soundTracks, BinkFrameRate frameRate, Guid directSoundDevice) : base(filename, binkFlags, soundTracks, frameRate, directSoundDevice)
		{
			lock(typeof(BinkTexture))
			{
				this.vDevice = vDevice;
				CreateResources();
				allBinkTextures.Add(this);
			}

			thread = new Thread(new ThreadStart(Run));
			thread.Start();
		}

		int lastFrame = -1;
		/// <summary>
		/// Exceptions are printed and the loop carries on; it ends only once disposed is set.
		/// </summary>
		void Run()
		{
			while(!disposed)
			{
				try
				{
					if (DoFrame())
						Console.WriteLine("DoFrame skipped a frame");

					if (disposed)
						break;

					lock(this)
					{
						lastFrame = FrameLast;
						if (sysmemSurface != null)
						{
							try
							{
								int pitch;
								GraphicsStream gs = sysmemSurface.LockRectangle(LockFlags.None, out pitch);
								// Decodes into the locked rectangle from its origin, with the
								// surface pitch as the row stride.
								if (CopyToBuffer(gs.InternalData, pitch, Height, 0, 0, BinkFormat.Fmt_32, BinkCopyFlags.None))
									Console.WriteLine("CopyToBuffer skipped a frame");
								sysmemSurface.UnlockRectangle();
							}
							catch(Exception ex)
							{
								Console.WriteLine(ex.Message);
							}
						}
					}

					// Yields the time slice until Wait reports the next frame is due, checking
					// disposed so Dispose is not held up.
					while(!disposed && Wait())
						Thread.Sleep(0);

					if (!disposed)
					{
						if (FrameNext == this.FrameCount)
							this.Goto(0);
						else
							NextFrame();
					}
				}
				catch(Exception ex)
				{
					Console.WriteLine(ex.Message);
				}
			}
		}

		public BaseTexture Texture
		{
			get
			{
				return renderTexture;
			}
		}
		public void UpdateFrame()
		{
			lock(this)
			{
				// Returns early when nothing has been decoded yet (lastFrame is -1) or the newest
				// frame has already been uploaded.
				if (lastFrame < 0 || lastFrame == this.lastUpdatedFrame)
					return;

				// Prints how many frames the decoder advanced since the last upload.
				Console.WriteLine(lastFrame - this.lastUpdatedFrame);

				this.lastUpdatedFrame = lastFrame;
				try
				{
					// Runs under the same lock as the worker's copy, so the upload never reads a
					// surface while it is half written.
					vDevice.Device.UpdateSurface(sysmemSurface, renderSurface);
				}
				catch(Exception ex)
				{
					Console.WriteLine(ex.Message);
				}
			}
		}

		public void DeviceReset(Device device)
		{
			lock(this)
				CreateResources();
		}

		public void DeviceLost(Device device)
		{
			lock(this)
				DestroyResources();
		}

		protected override void Dispose(bool disposing)
		{
			this.disposed = true;

			lock(typeof(BinkTexture))
				allBinkTextures.Remove(this);

			// Joining is skipped when Dispose runs on the worker thread itself, since a thread
			// that joins itself blocks forever. The instance leaves the list first, so
			// UpdateAllFrames no longer reaches it.
			if (thread != null && thread != Thread.CurrentThread)
				thread.Join();

			lock(this)
				DestroyResources();
            base.Dispose(disposing);
		}

		void DestroyResources()
		{
			if (this.renderTexture != null)
				this.renderTexture.Dispose();

			this.renderTexture = null;
			
			if (this.renderSurface != null)
				this.renderSurface.Dispose();

			this.renderSurface = null;
			
			if (this.sysmemSurface != null)
				this.sysmemSurface.Dispose();

			this.sysmemSurface = null;
		}

		void CreateResources()
		{
			// Releases any earlier surfaces first, so calling this again, as DeviceReset does,
			// does not keep two sets.
			DestroyResources();

			if (this.Width <= 0 || this.Height <= 0)
				throw new BinkException("Illegal Size for Bink Movie");

			// The texture lives in the default pool and is filled only by UpdateSurface from the
			// system-memory surface, which has the same size and 32-bit format.
			this.renderTexture = new Texture(vDevice.Device, this.Width, this.Height, 1, Usage.Dynamic, Format.X8R8G8B8, Pool.Default);
			this.renderSurface = this.renderTexture.GetSurfaceLevel(0);
			this.sysmemSurface = vDevice.Device.CreateOffscreenPlainSurface(this.Width, this.Height, Format.X8R8G8B8, Pool.SystemMemory);
		}

		static ArrayList allBinkTextures = new ArrayList();
	}
}
