namespace Zalrafen.Kernel.Gfx
{
	/// <summary>Whether a resource holds what its generator was to make, and if not, why.</summary>
	public class VResourceError
	{
		public enum Errors
		{
			OK = 0,
			/// <summary>The generator made no device object (texture, buffer) or it was lost.</summary>
			NoDeviceObject,
		}

		public VResourceError(Errors error) { Error = error; }

		public Errors Error { get; private set; }

		public override string ToString() { return Error.ToString(); }
	}
}

namespace Zalrafen.Kernel
{
	/// <summary>The debugging aids switched on for this run (extra consistency checks of resources).</summary>
	public static class VDebugFlags
	{
		public static bool Enabled { get; set; }
	}
}
