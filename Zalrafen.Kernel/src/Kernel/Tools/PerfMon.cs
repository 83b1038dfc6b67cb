using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Kernel.Tools
{
	/// <summary>
	/// The engine's performance monitor. Tokens measure the time of named sections (CPU; the GPU
	/// part is timed on the CPU side as well, the renderer being native), the sums of a frame are
	/// handed to the remoting clients that asked for perf output, and the system, console and frame
	/// logs collect the text that the statistics overlay shows.
	/// </summary>
	public static class PerfMon
	{
		/// <summary>
		/// A named, coloured section of the frame. Each Measure... property starts a measurement
		/// that ends when it is disposed (use it in a using block).
		/// </summary>
		public sealed class Token
		{
			public string Name { get; }
			public uint Color { get; }
			internal long ticks;
			internal int count;

			public Token(string name) : this(name, 0xFFFFFFFF) { }

			public Token(string name, uint color)
			{
				Name = name;
				Color = color;
				lock (tokens)
					tokens.Add(this);
			}

			public IDisposable MeasureCpu => new Measurement(this);
			public IDisposable MeasureGpu => new Measurement(this);
			public IDisposable MeasureCpuAndGpu => new Measurement(this);
			public IDisposable MeasureCpuAndGpuImportant => new Measurement(this);

			[ThreadStatic] static long enteredAt;

			/// <summary>
			/// Starts a measurement on this thread that LeaveCpu ends (for sections that do not
			/// fit a using block).
			/// </summary>
			public void EnterCpu()
			{
				enteredAt = Stopwatch.GetTimestamp();
			}

			public void LeaveCpu()
			{
				if (enteredAt == 0) return;
				System.Threading.Interlocked.Add(ref ticks, Stopwatch.GetTimestamp() - enteredAt);
				System.Threading.Interlocked.Increment(ref count);
				enteredAt = 0;
			}

			/// <summary>Time measured in the current frame, in milliseconds.</summary>
			public double Milliseconds => ticks * 1000.0 / Stopwatch.Frequency;
		}

		sealed class Measurement : IDisposable
		{
			readonly Token token;
			readonly long start;
			bool done;

			public Measurement(Token token)
			{
				this.token = token;
				start = Stopwatch.GetTimestamp();
			}

			public void Dispose()
			{
				if (done) return;
				done = true;
				long elapsed = Stopwatch.GetTimestamp() - start;
				System.Threading.Interlocked.Add(ref token.ticks, elapsed);
				System.Threading.Interlocked.Increment(ref token.count);
			}
		}

		/// <summary>
		/// The figures sent with the machine's multicast identification.
		/// </summary>
		public struct OscPerfStats
		{
			public int generation;
			public long availableSysMem;
			public long sysMemGPUAllocated;
			public long sysMemCPUAllocated;
			public long availableGPUMem;
			public long gpuMemSwappable;
			public long gpuMemFixed;
			public float availableTimePerFrame;
			public float contentTime;
			public float hierarchyTime;
			public float renderTime;
			public float videoTime;
			public float fps;
		}

		sealed class PerfOutput
		{
			public object Owner;
			public int Frames;
			public Action<object[]> Output;
		}

		static readonly List<Token> tokens = new List<Token>();
		static readonly List<PerfOutput> outputs = new List<PerfOutput>();
		static readonly StringBuilder systemLog = new StringBuilder();
		static readonly StringBuilder consoleLog = new StringBuilder();
		static readonly StringBuilder frameLog = new StringBuilder();
		static readonly Stopwatch frameClock = new Stopwatch();
		static VRenderFlags viewOptions;

		public static OscPerfStats oscPerfStats;

		/// <summary>True while any statistics page is shown or a client asked for perf output.</summary>
		public static bool NeedStats
		{
			get
			{
				lock (outputs)
					if (outputs.Count > 0) return true;
				return (viewOptions & VRenderFlags.ShowStats) != VRenderFlags.None;
			}
		}

		static bool ShowsPage(VRenderFlags page) =>
			(viewOptions & VRenderFlags.ShowStats) != VRenderFlags.None && (viewOptions & page) != VRenderFlags.None;

		/// <summary>The watches page is shown.</summary>
		public static bool ShowWatches => ShowsPage(VRenderFlags.StatsWatches);
		/// <summary>The user page (console and frame log of the log nodes) is shown.</summary>
		public static bool ShowConsoleLog => ShowsPage(VRenderFlags.StatsUser);
		public static bool ShowFrameLog => ShowsPage(VRenderFlags.StatsUser);

		public static void Init()
		{
			frameClock.Restart();
		}

		public static void Exit()
		{
			frameClock.Stop();
			lock (outputs)
				outputs.Clear();
		}

		public static void SetViewOptions(VRenderFlags flags)
		{
			viewOptions = flags;
		}

		/// <summary>The text of the system page (cleared after each rendered frame).</summary>
		public static string SystemText { get { lock (systemLog) return systemLog.ToString(); } }
		public static string ConsoleText { get { lock (consoleLog) return consoleLog.ToString(); } }

		public static void PrintSystem(string text)
		{
			lock (systemLog)
				systemLog.Append(text);
		}

		public static void PrintConsole(string text)
		{
			lock (consoleLog)
				consoleLog.AppendLine(text);
		}

		public static void PrintFrame(string text)
		{
			lock (frameLog)
				frameLog.AppendLine(text);
		}

		/// <summary>A line of a script's PRINT and PRINTFRAME (the generated script base class).</summary>
		public static void PrintConsoleLF(string text) => PrintConsole(text);
		public static void PrintFrameLF(string text) => PrintFrame(text);

		public static void ClearConsole()
		{
			lock (consoleLog)
				consoleLog.Clear();
		}

		/// <summary>
		/// Sends the token times of the next frames to output, one call per frame. A frame count
		/// below 1 stops the owner's output. Returns the number of frames that will be sent.
		/// </summary>
		public static int AddPerfOutput(object owner, int frames, Action<object[]> output)
		{
			lock (outputs)
			{
				outputs.RemoveAll(o => o.Owner == owner);
				if (frames < 1 || output == null)
					return 0;
				outputs.Add(new PerfOutput { Owner = owner, Frames = frames, Output = output });
				return frames;
			}
		}

		/// <summary>
		/// Ends a frame of statistics: the token times go to the perf outputs and the OSC figures,
		/// then the per-frame sums and logs start anew. The overlay itself is drawn by the engine.
		/// </summary>
		public static void Render(TextureHandle target, int sizeX, int sizeY, int frameCount, bool showPointers, bool showExtendedDiag, int eye, int eyeCount, float uiScale)
		{
			if (eye != eyeCount - 1)
				return;

			Token[] all;
			lock (tokens)
				all = tokens.ToArray();

			var data = new List<object> { frameCount };
			foreach (var t in all)
			{
				if (t.count == 0) continue;
				data.Add(t.Name);
				data.Add((float)t.Milliseconds);
			}

			PerfOutput[] due;
			lock (outputs)
			{
				due = outputs.ToArray();
				foreach (var o in due)
					if (--o.Frames <= 0)
						outputs.Remove(o);
			}
			foreach (var o in due)
				o.Output(data.ToArray());

			double ms = frameClock.Elapsed.TotalMilliseconds;
			frameClock.Restart();
			oscPerfStats.generation++;
			oscPerfStats.fps = ms > 0 ? (float)(1000.0 / ms) : 0;

			foreach (var t in all)
			{
				t.ticks = 0;
				t.count = 0;
			}
			lock (systemLog)
				systemLog.Clear();
			lock (frameLog)
				frameLog.Clear();
		}

		/// <summary>
		/// The hover information of the edit mode is drawn by the engine; nothing is kept here.
		/// </summary>
		public static void RenderMouseHover(TextureHandle target, int sizeX, int sizeY, float uiScale)
		{
		}
	}
}
