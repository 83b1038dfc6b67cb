using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Gfx.DX;

namespace Zalrafen.Basics
{
	/// <summary>
	/// The available bounding test modes for a model. Intersect and contains tests are affected by the mode.
	/// </summary>
	public enum BoundingTest
	{
		/// <summary>
		/// Bounding box based test.
		/// </summary>
		Box=1,
		/// <summary>
		/// Bounding sphere based test.
		/// </summary>
		Sphere=2,
		/// <summary>
		/// Mesh based test. Not available on all models.
		/// </summary>
		Mesh=3,
	}
}
