using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using SlimDX;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Basics
{
	/// <summary>
	/// Interface that testing guis have to implement.
	/// </summary>
	public interface IMeshTester : IControllerInterface
	{
		/// <summary>
		/// Called whenever a mesh is rendered, so the tester can sample the mesh data
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="geom"></param>
		/// <param name="device"></param>
		/// <param name="renderer"></param>
		void RenderMeshNotify(VMeshBase sender, VResGeometry geom, VDevice device, VRenderer renderer);
	}
}
