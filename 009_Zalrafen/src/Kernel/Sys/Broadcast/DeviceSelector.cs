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
	}
}
