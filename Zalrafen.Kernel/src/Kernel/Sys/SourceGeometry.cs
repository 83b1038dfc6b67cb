using System;
using System.Collections.Generic;
using Zalrafen.Kernel.Engine;

namespace Zalrafen.Kernel.Sys
{
	/// <summary>
	/// A triangle mesh received from a live link (Cinema 4D): positions, normals and texture
	/// coordinates per vertex, three indices per triangle, and vertex positions per animation frame.
	/// </summary>
	public class SourceGeometry
	{
		public Guid ID;
		public Vector3[] Positions = new Vector3[0];
		public Vector3[] Normals = new Vector3[0];
		public Vector2[] UVs = new Vector2[0];
		public int[] Indices = new int[0];
		/// <summary>Vertex positions per animation frame.</summary>
		public List<Vector3[]> Animation = new List<Vector3[]>();

		/// <summary>
		/// Loads the mesh into the engine geometry as one subset of a triangle list with position,
		/// normal and texture coordinate per vertex. With animcpu the first animation frame's
		/// positions are loaded in place of the rest positions.
		/// </summary>
		public unsafe void UpdateEngineGeometry(GeometryHandle geo, ref GeometryPara para, bool animcpu)
		{
			var positions = animcpu && Animation != null && Animation.Count > 0 && Animation[0].Length == Positions.Length ? Animation[0] : Positions;

			para.Topology = Topology.TriangleList;
			para.VertexFormat = VertexFormat.Position | VertexFormat.Normal | VertexFormat.TexCoord0;
			para.IndexFormat = IndexFormat.Index32Bit;
			para.VertexCount = positions.Length;
			para.IndexCount = Indices.Length;
			para.SubsetCount = 1;

			void* vb, ib;
			GeometrySubset* sb;
			if (!geo.TryBeginLoad(ref para, out vb, out ib, out sb)) return;

			var v = (float*)vb;
			if (v != null)
			{
				for (int i = 0; i < positions.Length; i++)
				{
					var n = i < Normals.Length ? Normals[i] : default(Vector3);
					var t = i < UVs.Length ? UVs[i] : default(Vector2);
					*v++ = positions[i].x; *v++ = positions[i].y; *v++ = positions[i].z;
					*v++ = n.x; *v++ = n.y; *v++ = n.z;
					*v++ = t.x; *v++ = t.y;
				}
			}
			var ix = (int*)ib;
			if (ix != null)
				for (int i = 0; i < Indices.Length; i++) *ix++ = Indices[i];
			if (sb != null)
				*sb = new GeometrySubset { IndexFirst = 0, IndexCount = Indices.Length, VertexFirst = 0, VertexCount = positions.Length };

			geo.EndLoad(positions.Length, Indices.Length, 1);
		}
	}
}
