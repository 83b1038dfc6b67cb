using System;

namespace Zalrafen.Kernel.Gfx
{
	/// <summary>
	/// The components of a vertex; the combined values name the vertex layouts that
	/// VVertexTypeElements declares.
	/// </summary>
	[Flags]
	public enum VVertexType
	{
		None = 0,
		Pos = 1 << 0,
		Norm = 1 << 1,
		Tex = 1 << 2,
		Tan = 1 << 3,
		Binorm = 1 << 4,

		PosNorm = Pos | Norm,
		PosNormTex = PosNorm | Tex,
		PosNormTexTan = PosNormTex | Tan,
		PosNormTexTanBinorm = PosNormTexTan | Binorm,
	}
}
