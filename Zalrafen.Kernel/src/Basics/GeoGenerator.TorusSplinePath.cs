/*
 * Generates torus and spline-path geometry for the resource system. For the torus,
 * FillVertexBuffer writes a grid of (rings + 1) × (segments + 1) vertices with a duplicated seam,
 * and FillIndexBuffer turns each grid cell into two triangles using the same row stride.
 * SplinePathRG.GenerateResource reuses or creates a VResMesh and calls CreateGeo. CreateGeo
 * subdivides the path, counts the usable segments in a first pass, and then, in a second pass,
 * writes a line list with one subset per segment and a bounding box.
 */
using System;
using SlimDX;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.CModel;
using Vector3 = SlimDX.Vector3;

namespace Zalrafen.Basics
{
	public static partial class GeoGenerator
	{
		#region ResourceGenerator

		public partial class TorusRG : IResourceGenerator
		{

			/// <summary>
			/// The buffer must hold (rings + 1) × (segments + 1) vertices. For example, tess levels
			/// of 0 give 4 × 4 cells and 25 vertices.
			/// </summary>
			static unsafe void FillVertexBuffer(VertexPNBT* verts, TorusPS paramSet, out Vector3 bbc1, out Vector3 bbc2)
			{
				float originOffsetX = 0;
				float originOffsetY = 0;
				float originOffsetZ = 0;

				double twoMathPi = 2 * Math.PI;
				float torusInnerRadius = paramSet.TorusRadius;
				float tubeInnerRadius = paramSet.TubeRadius;
				// Adding 4 keeps at least four steps around each circle when the tess level is 0,
				// which gives an angle of 2π / 4.
				float segmentAngle = (float)twoMathPi / (paramSet.TessLevelSegm + 4);
				float ringAngle = (float)twoMathPi / (paramSet.TessLevelRing + 4);
				int segments = paramSet.TessLevelSegm + 4;
				int rings = paramSet.TessLevelRing + 4;

				float x, y, z;
				float normX, normY, normZ;
				int count = 0;

				// The torus lies in the XY plane with thickness only along Z. Alignment therefore
				// shifts X and Y by the torus plus tube radius, and Z by the tube radius alone.
				switch (paramSet.AlignX)
				{
					case VAlignmentX.Center: break;
					case VAlignmentX.Left: originOffsetX = paramSet.TorusRadius + paramSet.TubeRadius; break;
					case VAlignmentX.Right: originOffsetX = -(paramSet.TorusRadius + paramSet.TubeRadius); break;
				}
				switch (paramSet.AlignY)
				{
					case VAlignmentY.Center: break;
					case VAlignmentY.Bottom: originOffsetY = paramSet.TorusRadius + paramSet.TubeRadius; break;
					case VAlignmentY.Top: originOffsetY = -(paramSet.TorusRadius + paramSet.TubeRadius); break;
				}
				switch (paramSet.AlignZ)
				{
					case VAlignmentZ.Center: break;
					case VAlignmentZ.Front: originOffsetZ = paramSet.TubeRadius; break;
					case VAlignmentZ.Rear: originOffsetZ = -paramSet.TubeRadius; break;
				}

				// These hold full absolute radii despite the names. With TorusRadius 2 and
				// TubeRadius 0.5, the box spans ±2.5 in X and Y and ±0.5 in Z. Left alignment
				// moves X to the range 0 to 5.
				float halfTubeRadius = Math.Abs(paramSet.TubeRadius);
				float halfTorusRadius = Math.Abs(paramSet.TorusRadius);
				float halfBoxDim = halfTubeRadius + halfTorusRadius;
				bbc1 = new Vector3(-halfBoxDim + originOffsetX, -halfBoxDim + originOffsetY, -halfTubeRadius + originOffsetZ);
				bbc2 = new Vector3(halfBoxDim + originOffsetX, halfBoxDim + originOffsetY, halfTubeRadius + originOffsetZ);

				for (int ring = 0; ring < rings + 1; ring++)
				{
					// The last ring reuses angle 0, so its positions match the first ring exactly,
					// while the texture v below uses the unwrapped index and reaches 1.0 there.
					int ringDummy = ring == rings ? 0 : ring;

					for (int segment = 0; segment < segments + 1; segment++)
					{
						int segmentDummy = segment == segments ? 0 : segment;

						// Subtracting from 2π walks both circles in the reverse angle direction.
						// The normal is the unit direction from the tube's centre circle, so it
						// carries no radius factor.
						x = ((torusInnerRadius + tubeInnerRadius * (float)Math.Cos(twoMathPi - segmentDummy * segmentAngle)) * (float)Math.Cos(twoMathPi - ringDummy * ringAngle));
						y = ((torusInnerRadius + tubeInnerRadius * (float)Math.Cos(twoMathPi - segmentDummy * segmentAngle)) * (float)Math.Sin(twoMathPi - ringDummy * ringAngle));
						z = tubeInnerRadius * (float)Math.Sin(twoMathPi - segmentDummy * segmentAngle);
						normX = (float)(Math.Cos(twoMathPi - segmentDummy * segmentAngle) * Math.Cos(twoMathPi - ringDummy * ringAngle));
						normY = (float)(Math.Cos(twoMathPi - segmentDummy * segmentAngle) * Math.Sin(twoMathPi - ringDummy * ringAngle));
						normZ = (float)Math.Sin(twoMathPi - segmentDummy * segmentAngle);

						// u runs from 0 to 1 around the tube (segment) and v from 0 to 1 around
						// the torus (ring).
						verts[count++].Set(x + originOffsetX, y + originOffsetY, z + originOffsetZ, normX, normY, normZ, (float)segment / (float)segments, (float)ring / (float)rings, 0.0f, 0.0f, 0.0f, 1.0f);

					}//segment

				}//ring
			}

			/// <summary>
			/// Writes rings × segments × 6 indices. The row stride is segments + 1 because of the
			/// seam vertex. With segments = 4, the first cell yields 0,5,6 and 0,6,1.
			/// </summary>
			static unsafe void FillIndexBuffer(uint* indices, TorusPS paramSet)
			{
				int i, j;
				int segments = paramSet.TessLevelSegm + 4;
				int rings = paramSet.TessLevelRing + 4;

				int offset = 0;
				int count = 0;

				uint[] quadIndices = new uint[] {
					0,
					(ushort)(segments + 1),
					(ushort)(segments + 2),
					0,
					(ushort)(segments + 2),
					1
				};

				for (i = 0; i < rings; i++)
				{
					for (j = 0; j < segments; j++)
					{
						int dummy = j + offset;
						indices[count++] = (uint)(quadIndices[0] + dummy);
						indices[count++] = (uint)(quadIndices[1] + dummy);
						indices[count++] = (uint)(quadIndices[2] + dummy);
						indices[count++] = (uint)(quadIndices[3] + dummy);
						indices[count++] = (uint)(quadIndices[4] + dummy);
						indices[count++] = (uint)(quadIndices[5] + dummy);
					}
					// This skips the seam vertex that ends each row.
					offset += segments + 1;
				}
			}
		} // TorusRG
		#endregion

		/// <summary>
		/// VResGenSplinePath
		///
		/// Creates Spline Geometry from 3d spline path resource
		/// </summary>
		public struct SplinePathPS : IResourcePSName
		{
			/// <summary>
			/// The Path to build the geometry from
			/// </summary>
			public VResourceRef<VResSplinePath> Path;
			///<summary>Maximum error in pixel for the path tesselation </summary>
			public float TessMaxError;

			public SplinePathPS(VResSplinePath pathres, float maxError)
			{
				this.Path = new VResourceRef<VResSplinePath>(pathres);
				this.TessMaxError = maxError;
			}

			public string GetResourcePSName()
			{
				return string.Format("Path: {0}", Path.Resource);
			}
		}

		/// <summary>
		/// VResGenSplinePath
		///
		/// Creates line Geometry from a 3d spline path resource
		/// </summary>
		public class SplinePathRG : IResourceGenerator
		{
			/// <summary>
			/// The generator is reached only through SINGLETON.
			/// </summary>
			private SplinePathRG()
			{
			}

			/// <summary>
			/// If the build throws, the error is logged and the mesh is still returned.
			/// </summary>
			public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
			{
				SplinePathPS paramSet = (SplinePathPS)parameterSet;
				Vector3 bbc1 = Vector3Ex.Empty;
				Vector3 bbc2 = Vector3Ex.Empty;

				VResMesh result = reuse as VResMesh ?? new VResMesh(manager, device);
				try
				{
					GeometryHandle geo = result.GetGeo();
					CreateGeo(paramSet, geo, out bbc1, out bbc2);
					result.SetGeo(geo, bbc1, bbc2);
				}
				catch
				{
					VLog.Error(SR.Mesh_Module, SR.E20076, VPopup.Never);
				}

				return result;
			}

			internal unsafe void CreateGeo(SplinePathPS paramSet, GeometryHandle geo, out Vector3 bbc1, out Vector3 bbc2)
			{
				// The box starts inverted so that the first point sets both corners. With a null
				// path or no usable segment, it stays inverted and no geometry is loaded.
				bbc1 = new Vector3(float.MaxValue);
				bbc2 = new Vector3(float.MinValue);

				var path = paramSet.Path.Resource?.Path;
				if (path == null) return;

				path = path.SubdivideAdaptive(paramSet.TessMaxError);

				int numSegments = 0;
				int numVerts = 0;
				int numIndices = 0;
				// Segments that are empty or have fewer than two points are skipped, both here and
				// in the write pass. A closed segment repeats its first point, so four points give
				// 5 vertices, 4 lines and 8 indices.
				foreach (var segment in path.segments)
				{
					if (segment.IsEmpty || segment.points.Length < 2) continue;
					int segVerts = segment.points.Length + (segment.isClosed ? 1 : 0);
					numVerts += segVerts;
					numIndices += segVerts - 1;
					numSegments++;
				}

				if (numIndices > 0 )
				{
					VertexFormat vertexFormat = VertexFormat.PositionNormalColorTextured;
					GeometryPara geoPara = new GeometryPara
					{
						UpdatePattern = BufferUpdatePattern.WriteNoOverwrite,
						Flags = GeometryParaFlags.CalculateBoundingBox | GeometryParaFlags.CalculateBoundingSphere | GeometryParaFlags.InlineData,
						Topology = Topology.LineList,
						VertexFormat = vertexFormat,
						IndexFormat = IndexFormat.UInt32,
						VertexCount = numVerts,
						IndexCount = numIndices * 2,
						SubsetCount = numSegments,
					};

					VertexPNBCT* vertBuffer;
					uint* indexBuffer;
					GeometrySubset* subset;

					// BeginLoad hands out the buffer and subset pointers. Every path must end in
					// EndLoad or, on an exception, CancelLoad before the rethrow.
					geo.BeginLoad(ref geoPara, (void**)&vertBuffer, (void**)&indexBuffer, &subset);
					try
					{
						int curSegmentBase = 0;
						int curIndexBase = 0;
						foreach (var segment in path.segments)
						{
							if (segment.IsEmpty || segment.points.Length < 2) continue;
							int curSegmentVerts = segment.points.Length + (segment.isClosed ? 1 : 0);

							float totalDist = 0;
							// Keeps the segment's first vertex for the normalization pass below.
							var curVBase = vertBuffer;
							for (int j = 0; j < curSegmentVerts; j++)
							{
								// The modulo maps a closed segment's extra vertex back to point 0.
								var P = segment.points[j % segment.points.Length];
								float x = (float)P.pos.x.value;
								float y = (float)P.pos.y.value;
								float z = (float)P.pos.z.value;

								vertBuffer->px = x;
								vertBuffer->py = y;
								vertBuffer->pz = z;

								bbc1.X = Math.Min(x, bbc1.X);
								bbc2.X = Math.Max(x, bbc2.X);
								bbc1.Y = Math.Min(y, bbc1.Y);
								bbc2.Y = Math.Max(y, bbc2.Y);
								bbc1.Z = Math.Min(z, bbc1.Z);
								bbc2.Z = Math.Max(z, bbc2.Z);

								if (j > 0)
								{
									// vertBuffer[-1] is the previous vertex of this same segment,
									// because j > 0.
									float dx = x - vertBuffer[-1].px;
									float dy = y - vertBuffer[-1].py;
									float dz = z - vertBuffer[-1].pz;
									totalDist += Misc.Sqrt(dx * dx + dy * dy + dz * dz);
								}

								vertBuffer->nx = (float)P.up.x.value;
								vertBuffer->ny = (float)P.up.y.value;
								vertBuffer->nz = (float)P.up.z.value;
								// Each channel is clamped to 0..1, scaled and truncated into an
								// 8-bit ARGB value. For example, color (1, 0.5, 0, 1) packs to
								// 0xFF7F0000.
								float r = 255 * Misc.Clamp((float)P.color.x.value, 0, 1);
								float g = 255 * Misc.Clamp((float)P.color.y.value, 0, 1);
								float b = 255 * Misc.Clamp((float)P.color.z.value, 0, 1);
								float a = 255 * Misc.Clamp((float)P.color.w.value, 0, 1);
								vertBuffer->c0 = (uint)a << 24 | (uint)r << 16 | (uint)g << 8 | (uint)b;
								// u0 first holds the running arc length from the segment start.
								vertBuffer->u0 = totalDist;
								vertBuffer->v0 = (float)P.size.value;

								vertBuffer->tx = vertBuffer->ty = vertBuffer->tz = 0;
								vertBuffer->bs = 1;
								vertBuffer++;
							}

							// Normalizes u0 to the range 0..1. Segments shorter than 1e-5 keep
							// their raw distances.
							if (totalDist > 1e-5)
							{
								for (int j = 0; j < curSegmentVerts; j++)
								{
									curVBase->u0 /= totalDist;
									curVBase++;
								}
							}

							// The indices are absolute pairs (base + k, base + k + 1). Five
							// vertices at base 10 give 10-11, 11-12, 12-13 and 13-14.
							int count = curSegmentVerts - 1;
							int k = 0;
							for (int j = 0; j < count; j++)
							{
								*indexBuffer++ = (uint)(curSegmentBase + k);
								k++;
								*indexBuffer++ = (uint)(curSegmentBase + k);
							}

							count *= 2;
							subset->IndexFirst = curIndexBase;
							subset->IndexCount = count;
							subset->VertexFirst = curSegmentBase;
							subset->VertexCount = curSegmentVerts;

							// The bases advance so that the next segment's indices and subset
							// start after this one.
							curIndexBase += count;
							curSegmentBase += curSegmentVerts;
							subset++;
						}
					}
					catch
					{
						geo.CancelLoad();
						throw;
					}
					geo.EndLoad();
				}
			}

			public MemoryPools ResourceMemoryPool { get { return MemoryPools.Managed; } }
			public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken { get { return VResourceManager.VResGeometryToken; } }

			public static readonly SplinePathRG SINGLETON = new SplinePathRG();
		} // SplinePathRG

	}//GeoGenerator
}//Zalrafen.Basics
