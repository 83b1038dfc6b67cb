using Zalrafen.Kernel.Engine;

namespace Zalrafen.Kernel.Gfx
{
	public partial class CameraGrid
	{
		/// <summary>Lines of the grid on each side of the centre, one unit apart (the grid is scaled to the spacing).</summary>
		const int HalfLines = 50;

		/// <summary>
		/// Makes the grid geometry once: lines in the y = 0 plane from -50 to 50 along x and z, one unit apart,
		/// every tenth line brighter; the centre lines (the axes) brightest.
		/// </summary>
		unsafe void CreateResources(VDevice device)
		{
			if (geo.IsValid) return;

			int lines = 2 * HalfLines + 1;
			GeometryPara para = new GeometryPara();
			para.UpdatePattern = BufferUpdatePattern.Static;
			para.Topology = Topology.LineList;
			para.VertexFormat = VertexFormat.XYZ_Diffuse;
			para.IndexFormat = IndexFormat.Short;
			para.VertexCount = lines * 4;
			para.IndexCount = lines * 4;

			geo = EngineApi.CreateGeometry();
			VertexPC* v;
			ushort* idx;
			geo.BeginLoad(ref para, (void**)&v, (void**)&idx);
			for (int i = 0; i < lines; i++)
			{
				int p = i - HalfLines;
				uint c = p == 0 ? 0xFFE0E0E0u : (p % 10 == 0 ? 0xC0A0A0A0u : 0x60808080u);
				v[i * 4 + 0].Set(p, 0, -HalfLines, c);
				v[i * 4 + 1].Set(p, 0, HalfLines, c);
				v[i * 4 + 2].Set(-HalfLines, 0, p, c);
				v[i * 4 + 3].Set(HalfLines, 0, p, c);
			}
			for (int i = 0; i < para.IndexCount; i++) idx[i] = (ushort)i;
			geo.EndLoad();
		}
	}
}
