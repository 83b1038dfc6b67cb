using System.Collections.Generic;
using SlimDX;

namespace Zalrafen.Kernel.Gfx.Tesselation
{
	/// <summary>One of the source vertices a combined vertex of the tesselator is made of, and its weight.</summary>
	public struct VertexWeight
	{
		public uint VertexID;
		public float Weight;

		public VertexWeight(uint vertexID, float weight)
		{
			VertexID = vertexID;
			Weight = weight;
		}
	}

	/// <summary>
	/// Mends the triangles the GLU tesselator gives (three indices each, in place): GLU does not keep one
	/// winding, so the triangles turning against the most of them are turned round. Indices of vertices
	/// the tesselator combined (not in the vertex list) are left as they are.
	/// </summary>
	class gluTessFixer
	{
		public gluTessFixer(uint[] indices, List<Vector2> vertices)
		{
			if (indices == null || vertices == null) return;
			int n = indices.Length / 3, ccw = 0, cw = 0;
			float[] area = new float[n];
			for (int t = 0; t < n; t++)
			{
				area[t] = SignedArea(indices, t * 3, vertices);
				if (area[t] > 0) ccw++;
				else if (area[t] < 0) cw++;
			}
			bool wantCcw = ccw >= cw;
			for (int t = 0; t < n; t++)
			{
				if ((wantCcw && area[t] < 0) || (!wantCcw && area[t] > 0))
				{
					uint i = indices[t * 3 + 1];
					indices[t * 3 + 1] = indices[t * 3 + 2];
					indices[t * 3 + 2] = i;
				}
			}
		}

		static float SignedArea(uint[] idx, int o, List<Vector2> v)
		{
			if (idx[o] >= v.Count || idx[o + 1] >= v.Count || idx[o + 2] >= v.Count) return 0;
			Vector2 a = v[(int)idx[o]], b = v[(int)idx[o + 1]], c = v[(int)idx[o + 2]];
			return (b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y);
		}
	}
}
