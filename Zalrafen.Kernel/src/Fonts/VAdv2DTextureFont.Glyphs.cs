using System;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Fonts
{
	public partial class VAdv2DTextureFont
	{
		/// <summary>
		/// The quad order of one glyph: two triangles over its four corners.
		/// </summary>
		private static readonly int[] Face = new[] { 0, 2, 1, 1, 2, 3 };

		/// <summary>
		/// Builds the shared geometry that DrawCharacters instances: one subset per glyph info, subset n being glyph
		/// info n, a quad of 4 vertices and 6 indices. Glyph sizes and offsets are fractions of the 2048 texel page,
		/// scaled to reference size by ScaleToRef; the top edge sits at the glyph's offset and the quad extends
		/// downward. It runs once; if the geometry cannot be locked it runs again on the next draw.
		/// </summary>
		private unsafe void InitializeTextAll()
		{
			if (initialized) return;
			int count = glyphInfos.Length;

			if (allcharsGeo.IsNull)
				allcharsGeo = EngineApi.CreateGeometry();

			var para = new GeometryPara();
			para.UpdatePattern = BufferUpdatePattern.Dynamic;
			para.Flags = GeometryParaFlags.None;
			para.VertexFormat = VertexFormat.PositionNormalTexture0;
			bool index16 = count * 4 < 65535;
			para.IndexFormat = index16 ? IndexFormat.Index16Bit : IndexFormat.Index32Bit;
			para.VertexCount = count * 4;
			para.IndexCount = count * 6;
			para.SubsetCount = count;
			para.SubsetIndexCount = 6;
			para.SubsetVertexCount = 4;
			para.Topology = Topology.TriangleList;

			void* vertexData, indexData;
			GeometrySubset* subsets;
			if (!allcharsGeo.TryBeginLoad(ref para, out vertexData, out indexData, out subsets)) return;

			try
			{
				var vertices = (CustomVertex.PositionNormalTextured*)vertexData;
				float scale = 2048f * ScaleToRef;
				for (int i = 0; i < count; i++)
				{
					VTextureGlyphInfo g = glyphInfos[i];
					float x = g.XOff * scale;
					float y = -g.YOff * scale;
					float w = (g.U2 - g.U1) * scale;
					float h = (g.V2 - g.V1) * scale;
					int v = i << 2;
					vertices[v + 0] = new CustomVertex.PositionNormalTextured(x, y, 0, 0, 0, -1, g.U1, g.V1);
					vertices[v + 1] = new CustomVertex.PositionNormalTextured(x, y - h, 0, 0, 0, -1, g.U1, g.V2);
					vertices[v + 2] = new CustomVertex.PositionNormalTextured(x + w, y, 0, 0, 0, -1, g.U2, g.V1);
					vertices[v + 3] = new CustomVertex.PositionNormalTextured(x + w, y - h, 0, 0, 0, -1, g.U2, g.V2);

					for (int j = 0; j < Face.Length; j++)
					{
						if (index16) ((ushort*)indexData)[i * 6 + j] = (ushort)(Face[j] + v);
						else ((uint*)indexData)[i * 6 + j] = (uint)(Face[j] + v);
					}

					if (subsets != null)
					{
						subsets[i].IndexFirst = i * 6;
						subsets[i].IndexCount = 6;
						subsets[i].VertexFirst = v;
						subsets[i].VertexCount = 4;
					}
				}
			}
			catch
			{
				allcharsGeo.CancelLoad();
				return;
			}

			allcharsGeo.EndLoad();
			initialized = true;
		}
	}
}
