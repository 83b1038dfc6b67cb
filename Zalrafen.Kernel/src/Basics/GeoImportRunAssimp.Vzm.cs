using System;
using System.Collections.Generic;
using System.Linq;

using Assimp;

using Zalrafen.FileFormat;
using Zalrafen.Kernel.Engine;

namespace Zalrafen.Basics
{
	internal partial class GeoImportRunAssimp
	{
		#region Mesh files

		/// <summary>
		/// Writes one mesh file per mesh URI and points the renderers at their subsets. Every merge group
		/// of a file becomes one subset: a default group (negative) holds its mesh once, as the renderers
		/// place it with their own transformation; a merged group (positive) holds all its instances with
		/// their import transformation baked in, the winding flipped for inverted ones.
		/// </summary>
		private void CreateVZM(IEnumerable<MeshDesc> meshes)
		{
			foreach (var file in meshes.GroupBy(m => m.Uri))
			{
				var subsets = new List<List<MeshDesc.InstanceDesc>>();
				var keys = new List<Tuple<int, bool, int>>();
				foreach (var md in file)
				{
					foreach (var inst in md.Instances)
					{
						if (inst.UsedByGeos == null || inst.UsedByGeos.Count == 0)
							continue;
						// Default groups are per mesh and inversion; merged groups take every mesh of the group.
						var key = Tuple.Create(inst.MergeGroup, inst.IsInverted, inst.MergeGroup < 0 ? md.MeshIndex : -1);
						int index = keys.IndexOf(key);
						if (index < 0)
						{
							keys.Add(key);
							subsets.Add(new List<MeshDesc.InstanceDesc>());
							index = subsets.Count - 1;
						}
						subsets[index].Add(inst);
					}
				}

				if (subsets.Count == 0)
					continue;

				WriteMeshFile(file.Key, file.First().MeshType, subsets);

				for (int s = 0; s < subsets.Count; s++)
					foreach (var inst in subsets[s])
						foreach (var geo in inst.UsedByGeos)
							geo.Subset.SetValue(s);
			}
		}

		private unsafe void WriteMeshFile(Uri uri, MeshType meshType, List<List<MeshDesc.InstanceDesc>> subsets)
		{
			// The parts of each subset: a default group draws its mesh once, untransformed.
			var parts = subsets.Select(ss => ss[0].MergeGroup < 0 ? new List<MeshDesc.InstanceDesc> { ss[0] } : ss).ToList();

			int vertexCount = 0, indexCount = 0;
			foreach (var part in parts)
				foreach (var inst in part)
				{
					var m = scene.Meshes[inst.MeshDesc.MeshIndex];
					vertexCount += m.VertexCount;
					indexCount += m.Faces.Sum(f => f.IndexCount);
				}

			GeometryPara para = new GeometryPara();
			para.UpdatePattern = BufferUpdatePattern.Static;
			MeshType primitives = meshType & MeshType.PT_Mask;
			para.Topology = primitives == MeshType.PT_Line ? Topology.LineList : primitives == MeshType.PT_Point ? Topology.PointList : Topology.TriangleList;
			para.VertexFormat = VertexFormat.UVW_PosNor | VertexFormat.Tangent;
			para.IndexFormat = IndexFormat.UInt32;
			para.VertexCount = vertexCount;
			para.IndexCount = indexCount;
			para.SubsetCount = parts.Count;

			GeometryHandle gh = EngineApi.CreateGeometry();
			try
			{
				VertexPNBT* vb;
				uint* ib;
				GeometrySubset* sb;
				gh.BeginLoad(ref para, (void**)&vb, (void**)&ib, &sb);

				int vertexBase = 0, indexBase = 0;
				for (int s = 0; s < parts.Count; s++)
				{
					sb[s].VertexFirst = vertexBase;
					sb[s].IndexFirst = indexBase;
					foreach (var inst in parts[s])
					{
						var m = scene.Meshes[inst.MeshDesc.MeshIndex];
						Matrix44? t = inst.MergeGroup < 0 ? null : inst.ImportTransformation;
						FillVertices(vb + vertexBase, m, t);
						indexBase += FillIndices(ib + indexBase, m, vertexBase - sb[s].VertexFirst, inst.MergeGroup >= 0 && inst.IsInverted);
						vertexBase += m.VertexCount;
					}
					sb[s].VertexCount = vertexBase - sb[s].VertexFirst;
					sb[s].IndexCount = indexBase - sb[s].IndexFirst;
				}
				gh.EndLoad();

				using (var doc = new Document())
				{
					doc.AddMesh(gh, true);
					string path = renderer.UriManager.GetLocalFSPathUnchecked(uri);
					if (!doc.Write(path))
						throw new System.IO.IOException("Mesh file not written: " + path);
				}
			}
			finally
			{
				EngineApi.DestroyGeometry(gh);
			}
		}

		/// <summary>Position, normal, first texture coordinates and tangent (w the bitangent's side) of each vertex.</summary>
		private static unsafe void FillVertices(VertexPNBT* v, Mesh m, Matrix44? t)
		{
			var uv = m.TextureCoordinateChannels[0];
			for (int n = 0; n < m.VertexCount; n++, v++)
			{
				Vector3D p = m.Vertices[n];
				Vector3D nor = m.HasNormals ? m.Normals[n] : new Vector3D(0, 0, 1);
				Vector3D tan = m.HasTangentBasis ? m.Tangents[n] : new Vector3D(1, 0, 0);
				float side = 1;
				if (m.HasTangentBasis)
				{
					Vector3D b = m.BiTangents[n];
					// The bitangent lies on the side of normal x tangent, or on the other.
					float cx = nor.Y * tan.Z - nor.Z * tan.Y, cy = nor.Z * tan.X - nor.X * tan.Z, cz = nor.X * tan.Y - nor.Y * tan.X;
					side = cx * b.X + cy * b.Y + cz * b.Z < 0 ? -1 : 1;
				}

				if (t.HasValue)
				{
					p = Transform(t.Value, p, 1);
					nor = Normalized(Transform(t.Value, nor, 0));
					tan = Normalized(Transform(t.Value, tan, 0));
				}

				v->x = p.X; v->y = p.Y; v->z = p.Z;
				v->nx = nor.X; v->ny = nor.Y; v->nz = nor.Z;
				v->u = uv.Count > n ? uv[n].X : 0;
				v->v = uv.Count > n ? uv[n].Y : 0;
				v->bx = tan.X; v->by = tan.Y; v->bz = tan.Z; v->bw = side;
			}
		}

		/// <summary>The faces' indices, offset by the mesh's first vertex in its subset; returns how many were written.</summary>
		private static unsafe int FillIndices(uint* i, Mesh m, int vertexOffset, bool invert)
		{
			int count = 0;
			foreach (var f in m.Faces)
			{
				var idx = f.Indices;
				for (int n = 0; n < idx.Count; n++)
				{
					// An inverted triangle is written as 0, 2, 1, so it keeps facing outwards.
					int k = invert && idx.Count == 3 && n > 0 ? 3 - n : n;
					i[count++] = (uint)(idx[k] + vertexOffset);
				}
			}
			return count;
		}

		private static Vector3D Transform(Matrix44 t, Vector3D p, float w)
		{
			return new Vector3D(
				p.X * t.i.x + p.Y * t.j.x + p.Z * t.k.x + w * t.l.x,
				p.X * t.i.y + p.Y * t.j.y + p.Z * t.k.y + w * t.l.y,
				p.X * t.i.z + p.Y * t.j.z + p.Z * t.k.z + w * t.l.z);
		}

		private static Vector3D Normalized(Vector3D v)
		{
			float l = v.Length();
			return l > 0 ? new Vector3D(v.X / l, v.Y / l, v.Z / l) : v;
		}

		#endregion
	}
}
