using SlimDX.Direct3D9;
using Zalrafen.Kernel.Engine;

namespace Zalrafen.Kernel.Gfx
{
	/// <summary>
	/// Picks the multisampling of a render target. multisampling is the level of the configuration:
	/// 0 none, -3 low, -1 medium, -2 best (the engine's levels), a positive value that many samples.
	/// </summary>
	public static class DeviceSelector
	{
		public static void GetMultisampleTypeAndQuality(int adapter, bool fullscreen, Format format, int multisampling,
			DevCfgConstraints constraints, out MultisampleType type, out int quality, out MultisamplingMode usedMode)
		{
			int samples = multisampling > 0 ? multisampling : 1;
			quality = 0;
			if (multisampling < 0)
				EngineApi.GetMultisampling(multisampling == -3 ? IppGBufferSpec.Low : multisampling == -1 ? IppGBufferSpec.Medium : IppGBufferSpec.Best,
					PixelFormat.A8R8G8B8, out samples, out quality);
			type = samples > 1 ? (MultisampleType)System.Math.Min(samples, 16) : MultisampleType.None;
			usedMode = new MultisamplingMode(type == MultisampleType.None ? "None" : samples + "x", samples, type, quality);
		}

		/// <summary>The sample counts (2 to 16) that the adapter offers for <paramref name="format"/>, windowed and/or fullscreen.</summary>
		public static MultisamplingMode[] GetMultisamplingModes(int adapter, bool windowed, bool fullscreen, Format format)
		{
			var modes = new System.Collections.Generic.List<MultisamplingMode>();
			Direct3D d3d = Manager.Direct3D;
			for (int samples = 2; samples <= 16; samples++)
			{
				var type = (MultisampleType)samples;
				int levels = int.MaxValue, q = 0;
				if (windowed && !d3d.CheckDeviceMultisampleType(adapter, DeviceType.Hardware, format, true, type, out q)) continue;
				if (windowed) levels = q;
				if (fullscreen && !d3d.CheckDeviceMultisampleType(adapter, DeviceType.Hardware, format, false, type, out q)) continue;
				if (fullscreen) levels = System.Math.Min(levels, q);
				// The highest quality level that every asked mode offers.
				modes.Add(new MultisamplingMode(samples + "x", samples, type, levels == int.MaxValue ? 0 : System.Math.Max(0, levels - 1)));
			}
			return modes.ToArray();
		}

		/// <summary>The adapter's display mode sizes (X8R8G8B8), each once, smallest first.</summary>
		public static System.Drawing.Size[] GetResolutions(int adapter)
		{
			var sizes = new System.Collections.Generic.SortedSet<System.Drawing.Size>(System.Collections.Generic.Comparer<System.Drawing.Size>.Create(
				(a, b) => a.Width != b.Width ? a.Width.CompareTo(b.Width) : a.Height.CompareTo(b.Height)));
			foreach (DisplayMode m in Modes(adapter))
				sizes.Add(new System.Drawing.Size(m.Width, m.Height));
			return System.Linq.Enumerable.ToArray(sizes);
		}

		/// <summary>The adapter's refresh rates (X8R8G8B8), each once, lowest first.</summary>
		public static int[] GetRates(int adapter)
		{
			var rates = new System.Collections.Generic.SortedSet<int>();
			foreach (DisplayMode m in Modes(adapter))
				rates.Add(m.RefreshRate);
			return System.Linq.Enumerable.ToArray(rates);
		}

		static System.Collections.Generic.IEnumerable<DisplayMode> Modes(int adapter)
		{
			Direct3D d3d = Manager.Direct3D;
			if (adapter < 0 || adapter >= d3d.AdapterCount) yield break;
			int n = d3d.GetAdapterModeCount(adapter, Format.X8R8G8B8);
			for (int i = 0; i < n; i++)
				yield return d3d.EnumerateAdapterModes(adapter, Format.X8R8G8B8, i);
		}
	}
}
