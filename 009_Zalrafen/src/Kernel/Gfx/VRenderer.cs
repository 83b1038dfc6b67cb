using System;
using System.Diagnostics;
using System.Threading;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Gfx
{
	/// <summary>
	/// The clock all machines of a cluster share: frame number and time, at a rate of
	/// <see cref="FPS"/> (given as a fraction by <see cref="GetRate"/>).
	/// </summary>
	public sealed class ClusterClock
	{
		private int rateNum = 50, rateDen = 1;
		private ulong frame;
		private bool paused;
		private double pausedAt;
		private double offset;

		public ulong Frame { get { return frame; } }

		/// <summary>Frames per second.</summary>
		public float FPS { get { return (float)rateNum / rateDen; } }

		/// <summary>Seconds per frame.</summary>
		public double TimePerFrame { get { return (double)rateDen / rateNum; } }

		/// <summary>Cluster time in seconds: the frame number times the frame duration.</summary>
		public double Time { get { return paused ? pausedAt : frame * TimePerFrame - offset; } }

		public bool Interlaced { get; set; }
		public bool PlayoutMode { get; private set; }
		public int GroupID { get; set; }
		public int SystemID { get; set; }
		public bool IsClusterClockNetwork { get; set; }

		public void GetRate(out int num, out int den)
		{
			num = rateNum;
			den = rateDen;
		}

		public void SetRate(int num, int den)
		{
			if (num <= 0 || den <= 0) throw new ArgumentOutOfRangeException("num");
			rateNum = num;
			rateDen = den;
		}

		/// <summary>Counts one frame.</summary>
		public void Advance()
		{
			frame++;
		}

		public bool TimerIsPaused { get { return paused; } }

		public void TimerPause()
		{
			if (paused) return;
			pausedAt = Time;
			paused = true;
		}

		public void TimerContinue()
		{
			if (!paused) return;
			paused = false;
			offset = frame * TimePerFrame - pausedAt;
		}

		public void DeactivatePlayoutMode() { PlayoutMode = false; }
		public void ClearMsgTables() { }
		public string GetCurrentClockMessage() { return string.Format("frame {0} at {1}/{2} fps", frame, rateNum, rateDen); }
	}

	/// <summary>
	/// The run time's renderer: one instance (<see cref="INSTANCE"/>) that owns the resource
	/// manager, the URI manager, the device and the clocks, and renders the frames of the render
	/// items attached to it. What it hands to Direct3D goes to the device.
	/// </summary>
	public class VRenderer : IDisposableEx
	{
		private static VRenderer instance;
		private static int mainThreadId = Thread.CurrentThread.ManagedThreadId;
		private static readonly Stopwatch upTime = Stopwatch.StartNew();

		/// <summary>The renderer of this process (the first one created).</summary>
		public static VRenderer INSTANCE { get { return instance; } }

		/// <summary>True in the designer, false in the player.</summary>
		public static bool DesignMode { get; set; }

		public static VSpecialFlags SpecialFlags { get; set; }

		/// <summary>Whether the caller runs on the thread that created the renderer.</summary>
		public static bool IsMainThread { get { return Thread.CurrentThread.ManagedThreadId == mainThreadId; } }

		/// <summary>Seconds since the process started the renderer.</summary>
		public static double RendererUpTime { get { return upTime.Elapsed.TotalSeconds; } }

		public static long LiveTimeInMS { get { return upTime.ElapsedMilliseconds; } }

		private readonly ClusterClock clusterClock = new ClusterClock();
		private VDevice device;
		private bool isDisposed;

		public VRenderer()
		{
			if (instance == null)
			{
				instance = this;
				mainThreadId = Thread.CurrentThread.ManagedThreadId;
			}
		}

		public VResourceManager ResourceManager { get; set; }
		public UriManager UriManager { get; set; }
		public ProjectFile ProjectFile { get; set; }

		/// <summary>The render context of the current frame.</summary>
		public VDevice Device
		{
			get { return device; }
			set { device = value; }
		}

		/// <summary>The layouts (render setups) the frames are rendered into.</summary>
		public RenderLayoutManager RenderLayoutManager { get; set; }

		/// <summary>The render item (scene) shown now.</summary>
		public IRenderItem CurrentRenderItem { get; private set; }

		/// <summary>Shows the alpha channel instead of the colours.</summary>
		public bool ShowAlpha { get; set; }

		/// <summary>The progress of the current load or validation, if any.</summary>
		public ProgressItem Progress { get; set; }

		public ClusterClock ClusterClock { get { return clusterClock; } }

		/// <summary>Frames rendered since the start.</summary>
		public ulong ClusterFrameCounter { get { return clusterClock.Frame; } }

		/// <summary>Counts the frames the renderer went round; nodes compare it to run once a frame.</summary>
		public uint RoundTrip { get; private set; }

		public VRenderFlags RenderFlags { get; set; }
		public VRendererEditModeFlags InRendererEditModeFlags { get; set; }

		/// <summary>Loads run synchronously (rendering to disk, tests).</summary>
		public bool ForceSyncValidation { get; set; }

		public bool Initialized { get; private set; }
		public bool FrameValid { get; private set; }

		public event EventHandler DeviceLost;
		public event EventHandler DeviceReset;

		public void Initialize(VDevice device)
		{
			this.device = device;
			Initialized = true;
		}

		/// <summary>
		/// Renders one frame of <paramref name="item"/>: reset, generate values, validate, render;
		/// then the clocks advance.
		/// </summary>
		public void Render(IRenderItem item, VRenderContext context)
		{
			if (item != CurrentRenderItem)
			{
				CurrentRenderItem?.Deactivated(this);
				CurrentRenderItem = item;
				item?.Activated(this);
			}
			FrameValid = false;
			if (item != null)
			{
				item.Phase_Reset(this, device);
				item.Phase_GenerateValues(this, device);
				item.Phase_Validate(this, device);
				item.Phase_Render(this, device, context);
			}
			RoundTrip++;
			clusterClock.Advance();
			FrameValid = true;
		}

		protected void OnDeviceLost() { DeviceLost?.Invoke(this, EventArgs.Empty); }
		protected void OnDeviceReset() { DeviceReset?.Invoke(this, EventArgs.Empty); }

		public bool IsDisposed { get { return isDisposed; } }
		public event EventHandler Disposed;

		public void Dispose()
		{
			if (isDisposed) return;
			isDisposed = true;
			device?.Dispose();
			if (instance == this) instance = null;
			Disposed?.Invoke(this, EventArgs.Empty);
		}
	}
}
