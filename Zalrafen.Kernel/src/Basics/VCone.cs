/*
 * Builds a designer component for a cone or frustum with elliptical caps, and the mesh generator
 * that turns its settings into Direct3D9 vertex and index buffers. VCone keeps its sizes,
 * alignment, tessellation levels and texture mode as properties created in group BGroup.A. When
 * that group is validated, ValidateComponent2 packs them into the ParameterSet field ps and clamps
 * the tessellation levels. GetGeometryUnchecked then stamps the vertex type into ps and asks the
 * renderer's resource manager for geometry through the RG singleton. RG fills a vertex array and
 * an index array whose layouts must match: bottom cap, then top cap, then side wall.
 */
using System;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using System.Windows.Forms;
using System.Runtime.Serialization;
using System.ComponentModel;
using Zalrafen.Kernel.Gfx;
using _SVector3 = SlimDX.Vector3;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Basics
{
	/// <summary>
	/// A cone/cylinder like geometry
	/// </summary>
	[VCategory("Geometry")]
	[VDynamicHelp("e7cfb537-2987-7c79-1d21-fd91b799521c")]
	[VToolBoxItem("Cone", "Cone*", "Icons.Cone.png", "Zalrafen.Designer")]
	[ClassIcon("Icons.Cone.png", "Zalrafen.Designer")]
	[Sort(60)]
	public partial class VCone : VMeshBase, IManagedCategories
	{
		#region Resource-Generator

		/// <summary>
		/// None selects PositionNormal vertices with no texture coordinates. Flat projects each
		/// cap's texture straight onto its ellipse. Wrap maps u around the circumference and v
		/// outward across the rings. The value is stored as an int in _Texture and cast back.
		/// </summary>
		public enum TextureMode
		{
			None = 0,
			Flat = 1,
			Wrap = 2,
		}

		public partial struct ParameterSet : IResourcePSName
		{
			/// <summary>
			/// These are full widths along x and y, not radii, so every use in the fill code halves
			/// them. A width of 0 collapses that cap to its center point, as with the top's default
			/// of 0.
			/// </summary>
			public float BottomX;
			public float BottomY;
			public float TopX;
			public float TopY;

			/// <summary>
			/// Length is the extent along z. The side rings are spaced Length/(TessLevelLength+1)
			/// apart.
			/// </summary>
			public float Length;
			public float Angle;
			public VAlignmentX AlignX;
			public VAlignmentY AlignY;
			public VAlignmentZ AlignZ;

			/// <summary>
			/// With S = TessLevelSegm, each ring has S+3 distinct positions, so 0 still gives a
			/// triangular cross-section. With R = TessLevelRing, each cap has R+1 rings. With L =
			/// TessLevelLength, the side has L+2 rings.
			/// </summary>
			public ushort TessLevelRing;
			public ushort TessLevelSegm;
			public ushort TessLevelLength;
			public ushort dummy;

			public TextureMode Texturable;

			public VVertexType Vertextype;

			/// <summary>
			/// These counts are computed only by the constructor, so a default ParameterSet reports
			/// 0 vertices and 0 faces.
			/// </summary>
			public readonly int NumVerts;
			public readonly int NumFaces;

			//konstruktor der normalen geometrie
			public ParameterSet(float bottomX, float bottomY, 
				float topX, float topY, float length, float angle, 
				VAlignmentX alignX, VAlignmentY alignY, VAlignmentZ alignZ,
				ushort tessLevelSegm, ushort tessLevelRing, ushort tessLevelLength, TextureMode texturable,
				VVertexType vertextype)
			{
				BottomX = bottomX;
				BottomY = bottomY;
				TopX = topX;
				TopY = topY;
				Length = length;
				Angle = angle;
				AlignX = alignX;
				AlignY = alignY;
				AlignZ = alignZ;
				TessLevelRing = tessLevelRing;
				TessLevelSegm = tessLevelSegm;
				TessLevelLength = tessLevelLength;
				dummy = 0;
				Texturable = texturable;
				Vertextype = vertextype;
				
				// Each cap has C = S+3 center copies, one per fan triangle, plus R+1 rings of C+1
				// vertices, the last one being a seam duplicate. The side has L+2 rings of C+1.
				// For the component defaults S=17, R=4, L=4: (40+1+4*21)*2 + 21*6 = 376.
				NumVerts = ((tessLevelSegm + 3) * 2 + 1 + tessLevelRing * (tessLevelSegm + 4)) * 2 +
					(tessLevelSegm + 4) * (tessLevelLength + 2);
				// Each cap has C fan triangles plus R bands of C quads, two triangles each. The
				// side has L+1 bands of C quads. For S=17, R=4, L=4 this gives (20+160)*2 + 200 =
				// 560 faces.
				NumFaces = (tessLevelSegm + 3 + tessLevelRing * (tessLevelSegm + 3) * 2) * 2 +
					(tessLevelSegm + 3) * 2 * (tessLevelLength + 1);
				
				// Indices are written as ushort, so both counts must stay below 0xffff. At the
				// clamped maximum S=R=L=99, the counts are 31207 vertices and 60996 faces, so
				// values from ValidateComponent2 pass.
				if (NumFaces >= 0xffff || NumVerts >= 0xffff) throw new ArgumentException("Number of vertices and faces for requested geometry exceeds limits! Try lower tesselation level.");
			}

#region IResourcePSName Members

			/// <summary>
			/// Only the four cap widths appear in the name. Length, alignment, tessellation and
			/// texture mode are left out.
			/// </summary>
			public String GetResourcePSName()
			{
				return String.Format("Cone {0} x {1} x {2} x {3}", BottomX, BottomY, TopX, TopY);
			}

#endregion
		}

		/// <summary>
		/// This stateless generator works only from the ParameterSet it is handed, so the one
		/// shared instance serves every cone.
		/// </summary>
		public class RG : IResourceGenerator
		{
			public static readonly RG SINGLETON = new RG();

			/// <summary>
			/// Builds the mesh through the Direct3D9 buffers this generator fills; a VResMesh passed in as reuse is refilled.
			/// </summary>
			public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
			{
			    // The boxed value must be a VCone.ParameterSet, or the unboxing cast throws
			    // InvalidCastException.
			    ParameterSet paramSet = (ParameterSet)parameterSet;
			    // The index count is three per face. The textured flag passed here must agree with
			    // the vertex format that FillVertexBuffer chooses from the same Texturable value.
			    return GenerateMesh(manager, device, reuse, paramSet.Texturable != TextureMode.None, paramSet.NumVerts, paramSet.NumFaces * 3,
			        (SlimDX.Direct3D9.VertexBuffer vb, SlimDX.Direct3D9.IndexBuffer ib, out SlimDX.Vector3 bbc1, out SlimDX.Vector3 bbc2) =>
			        {
			            // FillVertexBuffer also reports the bounding-box corners through bbc1 and
			            // bbc2. FillIndexBuffer relies on the same vertex ordering.
			            FillVertexBuffer(vb, paramSet, out bbc1, out bbc2);
			            FillIndexBuffer(ib, paramSet);
			        });
			}

			public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken
			{
			    get { return VResourceManager.VResGeometryToken; }
			}


			private RG() { }

			public MemoryPools ResourceMemoryPool
			{
				get { return MemoryPools.Managed; }
			}

			/// <summary>
			/// Writes the vertices in this fixed order: bottom center copies, bottom rings, top
			/// center copies, top rings, then side rings from bottom to top. FillIndexBuffer
			/// computes its offsets from the same order.
			/// </summary>
			private void FillVertexBuffer(SlimDX.Direct3D9.VertexBuffer vb, ParameterSet paramSet, out SlimDX.Vector3 bbc1, out SlimDX.Vector3 bbc2)
			{
				float offsetX = 0f;
				float offsetY = 0f;
				// By default the mesh is centered on z. Front puts the bottom cap at z=0, and Rear
				// puts it at -Length.
				float offsetZ = -paramSet.Length / 2;

				// The bottom cap's angles run as angle - s*step, falling from 2π, while the top
				// cap's run as s*step, rising. Because both caps use the identical index pattern,
				// this gives them opposite winding, matching their opposite normals.
				double angle = Math.PI * 2;
				float angleSegment = 0f;

				// Ring z+1 lies at (z+1) times this step, so the outermost ring (z = R) reaches
				// exactly half the width. For example, BottomX=1 and R=4 give a step of 0.1 and
				// rings at 0.1 through 0.5.
				float radiusIncSegment = paramSet.BottomX / 2 / (paramSet.TessLevelRing + 1);
				float radiusIncStep = paramSet.BottomY / 2 / (paramSet.TessLevelRing + 1);

				float radiusDecSegment = paramSet.TopX / 2 / (paramSet.TessLevelRing + 1);
				float radiusDecStep = paramSet.TopY / 2 / (paramSet.TessLevelRing + 1);

				float lengthStep = paramSet.Length / (paramSet.TessLevelLength + 1);
				// Each ring has C = S+3 equal angular steps. A ring's vertex C lands back on its
				// start position and acts as the seam vertex.
				float segmentStep = (float)System.Math.PI * 2 / (paramSet.TessLevelSegm + 3);
				int vertIndex = 0;

				int z, s, l;
				// LengthVerts here counts side rings (L+2). In FillIndexBuffer the same name
				// counts bands (L+1).
				int CircleVerts = paramSet.TessLevelSegm + 3;
				int RadiusVerts = paramSet.TessLevelRing + 1;
				int LengthVerts = paramSet.TessLevelLength + 2;

				float loop;

				float maxDiameter, minDiameter;
				float maxBottomRadius, diffBottom;
				float maxTopRadius, diffTop;
				double cosRadius, sinRadius, minBottomRadius, minTopRadius;

				float staticX = 0f;
				float staticY = 0f;
				float normalAbs;

				float _x, _y, _z;
				float minX, minY;

				// The x and y offsets are taken from the bottom widths only, so a narrower top is
				// aligned by the bottom's extent. Center and any other value leave the offset at
				// 0.
				switch (paramSet.AlignX)
				{
					case VAlignmentX.Left:
						offsetX =  paramSet.BottomX / 2;
						break;
					case VAlignmentX.Right:
						offsetX = -paramSet.BottomX / 2;
						break;
				}

				switch (paramSet.AlignY)
				{
					case VAlignmentY.Top:
						offsetY = paramSet.BottomY / 2;
						break;
					case VAlignmentY.Bottom:
						offsetY = -paramSet.BottomY / 2;
						break;
				}

				switch (paramSet.AlignZ)
				{
					case VAlignmentZ.Front:
						offsetZ = 0;
						break;
					case VAlignmentZ.Rear:
						offsetZ = -paramSet.Length;
						break;
				}


				// The box is half the larger x width and half the larger y width around the
				// aligned center, spanning the full length in z.
				maxDiameter =  Math.Max(Math.Abs(paramSet.BottomX), Math.Abs(paramSet.TopX)) / 2;
				minDiameter = Math.Max(Math.Abs(paramSet.BottomY), Math.Abs(paramSet.TopY)) / 2;

				bbc1 = new SlimDX.Vector3(-maxDiameter + offsetX, -minDiameter + offsetY, offsetZ);
				bbc2 = new SlimDX.Vector3(maxDiameter + offsetX, minDiameter + offsetY, paramSet.Length + offsetZ);

				if (paramSet.Texturable != TextureMode.None)
				{
					CustomVertex.PositionNormalTextured[] vertices = new CustomVertex.PositionNormalTextured[paramSet.NumVerts];

					if (paramSet.Texturable == TextureMode.Wrap)
					{
						// Each fan triangle gets its own center copy with its own u = z/(C-1). In
						// Wrap mode the texture's top edge is therefore spread across the center
						// instead of pinched to one coordinate.
						for (z = 0; z < CircleVerts; z++)
						{
							vertices[z] = new CustomVertex.PositionNormalTextured(offsetX, offsetY, offsetZ, 0f, 0f, -1f, (float)z / (float)(CircleVerts - 1), 1f);
						}
						vertIndex = CircleVerts;
						//calculate radius vertices (bottom)
						for (z = 0; z < RadiusVerts; z++)
						{
							// The loop writes all C+1 vertices, so the seam vertex gets u = 1
							// while the first gets u = 0. Along the way, v falls from near 1 at
							// the inner ring to 0 at the outer ring.
							for (s = 0; s < CircleVerts + 1; s++)
							{
								vertices[s + vertIndex] = new CustomVertex.PositionNormalTextured(
									(z + 1) * radiusIncSegment * (float)System.Math.Cos(angle - s * segmentStep) + offsetX,
									(z + 1) * radiusIncStep * (float)System.Math.Sin(angle - s * segmentStep) + offsetY,
									offsetZ, 0f, 0f, -1f,
									(float)s / (float)(CircleVerts), 1f - ((float)(z + 1) / (float)RadiusVerts));
							}
							vertIndex += CircleVerts + 1;
						}
						//calculate circle  vertices (top)
						for (z = 0; z < CircleVerts; z++)
						{
							// On the top cap, u runs from 1 down to 0, mirroring the bottom,
							// because its angles run the other way.
							vertices[z + vertIndex] = new CustomVertex.PositionNormalTextured(offsetX, offsetY, paramSet.Length + offsetZ, 0f, 0f, 1f, 1f - ((float)z / (float)(CircleVerts - 1)), 1f);
						}
						vertIndex += CircleVerts;
						//calculate radius vertices (top)
						for (z = 0; z < RadiusVerts; z++)
						{
							for (s = 0; s < CircleVerts + 1; s++)
							{
								vertices[s + vertIndex] = new CustomVertex.PositionNormalTextured(
									(z + 1) * radiusDecSegment * (float)System.Math.Cos(s * segmentStep) + offsetX,
									(z + 1) * radiusDecStep * (float)System.Math.Sin(s * segmentStep) + offsetY,
									paramSet.Length + offsetZ, 0f, 0f, 1f,
									1f - ((float)s / (float)(CircleVerts)), 1f - ((float)(z + 1) / (float)(RadiusVerts)));
							}
							vertIndex += CircleVerts + 1;
						}
					}

					else
					{
						// Flat mapping depends only on position, so the seam vertex can be an
						// exact copy of the ring's first vertex.
						staticX = 0f;
						staticY = 0f;
						//calculate circle  vertices (bottom)
						for (z = 0; z < CircleVerts; z++)
						{
							vertices[z] = new CustomVertex.PositionNormalTextured(offsetX, offsetY, offsetZ, 0f, 0f, -1f, 0.5f, 0.5f);
						}
						vertIndex = CircleVerts;
						
						//calculate radius vertices (bottom)
						for (z = 0; z < RadiusVerts; z++)
						{
							for (s = 0; s < CircleVerts; s++)
							{

								staticX = (z + 1) * radiusIncSegment * (float)System.Math.Cos(angle - s * segmentStep);
								staticY = (z + 1) * radiusIncStep * (float)System.Math.Sin(angle - s * segmentStep);

								// At the outer ring, staticX ranges over ±BottomX/2, so u =
								// staticX/BottomX + 0.5 spans 0 to 1. v is flipped so that +y maps
								// to the top of the texture.
								vertices[s + vertIndex] = new CustomVertex.PositionNormalTextured(
									staticX + offsetX,
									staticY + offsetY,
									offsetZ, 0f, 0f, -1f,
									staticX / paramSet.BottomX + 0.5f, 0.5f-(staticY / paramSet.BottomY));
							}
							// This copies the ring's first vertex into slot C, making every ring
							// C+1 long, which the fixed stride in FillIndexBuffer requires.
							vertices[vertIndex + CircleVerts] = vertices[vertIndex];
							vertIndex += CircleVerts + 1;
						}
						//calculate circle  vertices (top)
						for (z = 0; z < CircleVerts; z++)
						{
							vertices[z + vertIndex] = new CustomVertex.PositionNormalTextured(offsetX, offsetY, paramSet.Length + offsetZ, 0f, 0f, 1f, 0.5f, 0.5f);
						}
						vertIndex += CircleVerts;
						//calculate radius vertices (top)
						for (z = 0; z < RadiusVerts; z++)
						{
							for (s = 0; s < CircleVerts; s++)
							{
								staticX = (z + 1)  * radiusDecSegment * (float)System.Math.Cos(s * segmentStep);
								staticY = (z + 1) * radiusDecStep * (float)System.Math.Sin(s * segmentStep);
								
								vertices[s + vertIndex] = new CustomVertex.PositionNormalTextured(
									staticX + offsetX,
									staticY + offsetY,
									paramSet.Length + offsetZ, 0f, 0f, 1f,
									staticX / paramSet.TopX+0.5f, 0.5f-(staticY / paramSet.TopY));
							}
							vertices[vertIndex + CircleVerts] = vertices[vertIndex];
							vertIndex += CircleVerts + 1;
						}
					}

					// These are the semi-axes of the bottom and top ellipses, used for both the
					// side positions and the side normals.
					diffBottom = paramSet.BottomY / 2;
					diffTop = paramSet.TopY / 2;
					maxBottomRadius = paramSet.BottomX / 2;
					maxTopRadius = paramSet.TopX / 2;
					loop = paramSet.Length * paramSet.Length;

					// Rings go from l=0 at the bottom cap's z to l=L+1 at the top cap's z. Each
					// ring gets C+1 vertices, the last being the seam at u=0.
					for (l = 0; l < LengthVerts; l++)
					{
						// The semi-axes are interpolated linearly along the length. For example,
						// BottomX=1, TopX=0 and 6 rings give x semi-axes of 0.5, 0.4, 0.3, 0.2,
						// 0.1 and 0.
						minX = maxBottomRadius - (maxBottomRadius - maxTopRadius) * ((float)l / (float)(LengthVerts - 1));	//get minimum radius at current height
						minY = diffBottom - (diffBottom - diffTop) * ((float)l / (float)(LengthVerts - 1));

						for (s = 0; s < CircleVerts + 1; s++)
						{
							angleSegment = (float)angle - s * segmentStep; 

							// At an apex ring, where both semi-axes are 0, the ellipse formula
							// would give a zero vector. The plain radial direction is used there
							// instead.
							if (minX == 0 && minY == 0)
							{
								_x = (float)System.Math.Cos(angleSegment);
								_y = (float)System.Math.Sin(angleSegment);
							}
							else
							{
								// For x = a·cos t and y = b·sin t, the outward normal direction in
								// the xy-plane is (b·cos t, a·sin t). That is why the y semi-axis
								// scales x here and the x semi-axis scales y.
								_x = minY * (float)System.Math.Cos(angleSegment);
								_y = minX * (float)System.Math.Sin(angleSegment);
							}
							normalAbs = (float)System.Math.Sqrt((_x * _x) + (_y * _y));
							_x = _x / normalAbs;
							_y = _y / normalAbs;

							// These are the distances from the axis of the top and bottom ellipse
							// points at this angle. Their difference is how far the wall leans
							// inward over the full length.
							cosRadius = maxTopRadius * Math.Cos(angleSegment);
							sinRadius = diffTop * Math.Sin(angleSegment);
							minTopRadius = Math.Sqrt(cosRadius * cosRadius + sinRadius * sinRadius);
							
							cosRadius = maxBottomRadius * Math.Cos(angleSegment);
							sinRadius = diffBottom * Math.Sin(angleSegment);
							minBottomRadius = Math.Sqrt(cosRadius * cosRadius + sinRadius * sinRadius);

							// The z component is that inward lean over the hypotenuse of the wall.
							// For bottom radius 0.5, top 0 and Length 1, it is 0.5/sqrt(1.25) ≈
							// 0.447, tilting the normal toward +z before the vector is
							// renormalized.
							_z = (float)((minBottomRadius - minTopRadius) / (Math.Sqrt(loop + ((minBottomRadius - minTopRadius) * (minBottomRadius - minTopRadius)))));
							normalAbs = (float)System.Math.Sqrt((_x * _x) + (_y * _y) + (_z * _z));
							// v runs from 0 at the bottom ring to 1 at the top ring.
							vertices[s + vertIndex] = new CustomVertex.PositionNormalTextured(minX * (float)System.Math.Cos(angleSegment) + offsetX,
								minY * (float)System.Math.Sin(angleSegment) + offsetY, l * lengthStep + offsetZ, _x / normalAbs, _y / normalAbs, _z / normalAbs, 1f - ((float)s / (float)CircleVerts), (float)l / (float)(LengthVerts - 1));
						}
						vertIndex += CircleVerts + 1;

					}
					// The whole array is copied into the buffer in one call. The array was sized
					// from NumVerts, so its length matches the count passed to GenerateMesh.
					CustomVertex.SetData(vb, vertices, SlimDX.Direct3D9.LockFlags.None);
				}
				else
				{
					// This branch uses the same vertex layout without texture coordinates, so the
					// index buffer is identical for every texture mode.
					CustomVertex.PositionNormal[] vertices = new CustomVertex.PositionNormal[paramSet.NumVerts];

					for (z = 0; z < CircleVerts; z++)
					{
						vertices[z] = new CustomVertex.PositionNormal(offsetX, offsetY, offsetZ, 0f, 0f, -1f);
					}
					vertIndex = CircleVerts;

					//calculate radius vertices (bottom)
					for (z = 0; z < RadiusVerts; z++)
					{
						for (s = 0; s < CircleVerts; s++)
						{

							staticX = (z + 1) * radiusIncSegment * (float)System.Math.Cos(angle - s * segmentStep);
							staticY = (z + 1) * radiusIncStep * (float)System.Math.Sin(angle - s * segmentStep);

							vertices[s + vertIndex] = new CustomVertex.PositionNormal(
								staticX + offsetX, staticY + offsetY, offsetZ, 0f, 0f, -1f);
						}
						vertices[vertIndex + CircleVerts] = vertices[vertIndex];

						vertIndex += CircleVerts + 1;
					}
					//calculate circle  vertices (top)
					for (z = 0; z < CircleVerts; z++)
					{
						vertices[z + vertIndex] = new CustomVertex.PositionNormal(offsetX, offsetY, paramSet.Length + offsetZ, 0f, 0f, 1f);
					}
					vertIndex += CircleVerts;
					//calculate radius vertices (top)
					for (z = 0; z < RadiusVerts; z++)
					{
						for (s = 0; s < CircleVerts; s++)
						{
							staticX = (z + 1) * radiusDecSegment * (float)System.Math.Cos(s * segmentStep);
							staticY = (z + 1) * radiusDecStep * (float)System.Math.Sin(s * segmentStep);
							
							vertices[s + vertIndex] = new CustomVertex.PositionNormal(
								staticX + offsetX,
								staticY + offsetY,
								paramSet.Length + offsetZ, 0f, 0f, 1f);
						}
						vertices[vertIndex + CircleVerts] = vertices[vertIndex];
						vertIndex += CircleVerts + 1;
					}

					diffBottom = paramSet.BottomY / 2;
					diffTop = paramSet.TopY / 2;
					maxBottomRadius = paramSet.BottomX / 2;
					maxTopRadius = paramSet.TopX / 2;
					loop = paramSet.Length * paramSet.Length;

					for (l = 0; l < LengthVerts; l++)
					{
						minX = maxBottomRadius - (maxBottomRadius - maxTopRadius) * ((float)l / (float)(LengthVerts - 1));	//get minimum radius at current height
						minY = diffBottom - (diffBottom - diffTop) * ((float)l / (float)(LengthVerts - 1));

						for (s = 0; s < CircleVerts; s++)
						{
							angleSegment = (float)angle - s * segmentStep;

							if (minX == 0 && minY == 0)
							{
								_x = (float)System.Math.Cos(angleSegment);
								_y = (float)System.Math.Sin(angleSegment);
							}
							else
							{
								_x = minY * (float)System.Math.Cos(angleSegment);
								_y = minX * (float)System.Math.Sin(angleSegment);
							}
							normalAbs = (float)System.Math.Sqrt((_x * _x) + (_y * _y));
							_x = _x / normalAbs;
							_y = _y / normalAbs;

							cosRadius = maxTopRadius * Math.Cos(angleSegment);
							sinRadius = diffTop * Math.Sin(angleSegment);
							minTopRadius = Math.Sqrt(cosRadius * cosRadius + sinRadius * sinRadius);

							cosRadius = maxBottomRadius * Math.Cos(angleSegment);
							sinRadius = diffBottom * Math.Sin(angleSegment);
							minBottomRadius = Math.Sqrt(cosRadius * cosRadius + sinRadius * sinRadius);

							_z = (float)((minBottomRadius - minTopRadius) / (Math.Sqrt(loop + ((minBottomRadius - minTopRadius) * (minBottomRadius - minTopRadius)))));
							normalAbs = (float)System.Math.Sqrt((_x * _x) + (_y * _y) + (_z * _z));
							vertices[s + vertIndex] = new CustomVertex.PositionNormal(minX * (float)System.Math.Cos(angleSegment) + offsetX,
								minY * (float)System.Math.Sin(angleSegment) + offsetY, l * lengthStep + offsetZ, _x / normalAbs, _y / normalAbs, _z / normalAbs);
						}
						// This branch writes only C side vertices per ring and copies the first
						// into the seam slot, keeping the C+1 stride.
						vertices[vertIndex + CircleVerts] = vertices[vertIndex];
						vertIndex += CircleVerts + 1;
					}
					CustomVertex.SetData(vb, vertices, SlimDX.Direct3D9.LockFlags.None);
				}
			}

			/// <summary>
			/// Emits triangles in the same order as the vertices: bottom fan, bottom ring bands,
			/// top fan, top ring bands, then side bands. The index array is sized NumFaces*3 and
			/// every slot is written.
			/// </summary>
			private void FillIndexBuffer(SlimDX.Direct3D9.IndexBuffer ib, ParameterSet paramSet)
			{
				int z, s;
				int CircleVerts = paramSet.TessLevelSegm + 3;
				int RadiusVerts = paramSet.TessLevelRing + 1;
				int LengthVerts = paramSet.TessLevelLength + 1;
				int idx = 0;
				int startVertex = 0;
				int temp;
				// Fan triangle z joins center copy z to ring vertices C+z and C+z+1. With C=20,
				// triangle 0 is (0, 20, 21).
				ushort[] triangleFaceBottom = new ushort[3] {0, (ushort)(CircleVerts), (ushort)(CircleVerts+1) };
				// This pattern forms a quad between a ring that starts at C and the next ring,
				// which starts C+1 later. With C=20 and s=0, the triangles are (20, 41, 42) and
				// (20, 42, 21). Because the base already includes +C, callers add an offset that
				// is C less than the inner ring's actual start.
				ushort[] qualFace = new ushort[6] { (ushort)CircleVerts, (ushort)((CircleVerts + 1) * 2 - 1), (ushort)((CircleVerts + 1) * 2), (ushort)
					CircleVerts, (ushort)((CircleVerts + 1) * 2), (ushort)(CircleVerts + 1) };
				ushort[] indices;
				indices = new ushort[paramSet.NumFaces * 3];

				for (z = 0; z < CircleVerts; z++)
				{
					indices[z * 3] = (ushort)(triangleFaceBottom[0] + z);
					indices[z * 3 + 1] = (ushort)(triangleFaceBottom[1] + z);
					indices[z * 3 + 2] = (ushort)(triangleFaceBottom[2] + z);
				}
				// The bottom cap uses C·(2R+1) triangles, so the top cap's indices start 3C(2R+1)
				// slots in. The top cap's vertices start one full cap's vertex count in.
				idx = (2 * paramSet.TessLevelRing + 1) * (paramSet.TessLevelSegm + 3) * 3;
				startVertex = (paramSet.TessLevelSegm + 3) * 2 + 1 + paramSet.TessLevelRing * (paramSet.TessLevelSegm + 4);
				for (z = 0; z < CircleVerts; z++)
				{
					indices[z * 3 + idx] = (ushort)(triangleFaceBottom[0] + z + startVertex);
					indices[z * 3 + idx + 1] = (ushort)(triangleFaceBottom[1] + z + startVertex);
					indices[z * 3 + idx + 2] = (ushort)(triangleFaceBottom[2] + z + startVertex);
				}
				//calculate radius vertices (bottom)
				idx = CircleVerts * 3;
				startVertex = 0;
				// Starting at z=1 gives R bands between R+1 rings. Each band advances both the
				// index slot by 6C and the ring base by C+1.
				for (z = 1; z < RadiusVerts; z++)
				{
					for (s = 0; s < CircleVerts; s++)
					{
						indices[idx] = (ushort)(qualFace[0] + s + startVertex);
						indices[idx + 1] = (ushort)(qualFace[1] + s + startVertex);
						indices[idx + 2] = (ushort)(qualFace[2] + s + startVertex);
						indices[idx + 3] = (ushort)(qualFace[3] + s + startVertex);
						indices[idx + 4] = (ushort)(qualFace[4] + s + startVertex);
						indices[idx + 5] = (ushort)(qualFace[5] + s + startVertex);
						idx += 6;
					}
					startVertex += CircleVerts + 1;
				}
				// Top ring bands follow the C top fan triangles. temp starts at the top cap's
				// first vertex, since qualFace supplies the +C for the center copies.
				idx = (2 * paramSet.TessLevelRing + 1) * (paramSet.TessLevelSegm + 3) * 3 + CircleVerts * 3;
				temp = (paramSet.TessLevelSegm + 3) * 2 + 1 + paramSet.TessLevelRing * (paramSet.TessLevelSegm + 4);
				for (z = 1; z < RadiusVerts; z++)
				{
					for (s = 0; s < CircleVerts; s++)
					{
						indices[idx] = (ushort)(qualFace[0] + s + temp);
						indices[idx + 1] = (ushort)(qualFace[1] + s + temp);
						indices[idx + 2] = (ushort)(qualFace[2] + s + temp);
						indices[idx + 3] = (ushort)(qualFace[3] + s + temp);
						indices[idx + 4] = (ushort)(qualFace[4] + s + temp);
						indices[idx + 5] = (ushort)(qualFace[5] + s + temp);
						idx += 6;
					}
					temp += CircleVerts + 1;
				}

				//calculate cylinder 
				temp += CircleVerts + 1;
				
				// After the top bands, temp is moved one more ring ahead, so temp + C lands on the
				// first side ring. Each of the L+1 bands then joins side ring l to ring l+1.
				for (int l = 0; l < LengthVerts; l++)
				{
					for (s = 0; s < CircleVerts; s++)
					{
						z = s + temp;
						indices[idx] = (ushort)(qualFace[0] + z);
						indices[idx + 1] = (ushort)(qualFace[1] + z);
						indices[idx + 2] = (ushort)(qualFace[2] + z);
						indices[idx + 3] = (ushort)(qualFace[3] + z);
						indices[idx + 4] = (ushort)(qualFace[4] + z);
						indices[idx + 5] = (ushort)(qualFace[5] + z);
						idx += 6;
					}
					temp += CircleVerts + 1;
				}
				// Written as 16-bit indices, which is why the ParameterSet constructor rejects
				// counts of 0xffff or more.
				CustomVertex.SetData(ib, indices, SlimDX.Direct3D9.LockFlags.None);
			}
		}
		#endregion
		
		#region Properties

		/// <summary>
		/// Every geometry property is created in BGroup.A, the group ValidateComponent2 checks
		/// before rebuilding ps. Each DefaultValue attribute must match the value passed to its
		/// constructor below.
		/// </summary>
		protected VSingle _SizeBottomX;
		[DefaultValue(1f)]
		[VCategory("Size")]
		public float SizeBottomX { get { return _SizeBottomX.Value; } set { _SizeBottomX.SetValue(value); } }

		protected VSingle _SizeBottomY;
		[DefaultValue(1f)]
		[VCategory("Size")]
		public float SizeBottomY { get { return _SizeBottomY.Value; } set { _SizeBottomY.SetValue(value); } }

		protected VSingle _SizeTopX;
		[DefaultValue(0f)]
		[VCategory("Size")]
		public float SizeTopX { get { return _SizeTopX.Value; } set { _SizeTopX.SetValue(value); } }

		protected VSingle _SizeTopY;
		[DefaultValue(0f)]
		[VCategory("Size")]
		public float SizeTopY { get { return _SizeTopY.Value; } set { _SizeTopY.SetValue(value); } }

		protected VSingle _SizeZ;
		[DefaultValue(1f)]
		[VCategory("Size")]
		public float SizeZ { get { return _SizeZ.Value; } set { _SizeZ.SetValue(value); } }

		/// <summary>
		/// Alignment values are stored as ints and cast to their enum types when read, both here
		/// and when ps is built.
		/// </summary>
		protected VInt32 _AlignX;
		[VCategory("Align")]
		[DefaultValue(VAlignmentX.Center)]
		public VAlignmentX AlignX { get { return (VAlignmentX)_AlignX.Value; } set { _AlignX.SetValue((int)value); } }

		protected VInt32 _AlignY;
		[VCategory("Align")]
		[DefaultValue(VAlignmentY.Center)]
		public VAlignmentY AlignY { get { return (VAlignmentY)_AlignY.Value; } set { _AlignY.SetValue((int)value); } }

		protected VInt32 _AlignZ;
		[DefaultValue(VAlignmentZ.Center)]
		[VCategory("Align")]
		public VAlignmentZ AlignZ { get { return (VAlignmentZ)_AlignZ.Value; } set { _AlignZ.SetValue((int)value); } }

		/// <summary>
		/// The texture mode is stored the same way, as the int value of TextureMode.
		/// </summary>
		protected VInt32 _Texture;
		[VCategory("Texture")]
		[DefaultValue(TextureMode.Flat)]
		public TextureMode Texture { get { return (TextureMode)_Texture.Value; } set { _Texture.SetValue((int)value); } }

		/// <summary>
		/// The designer range of 1 to 100 maps to tessellation levels 0 to 99 through the
		/// subtract-and-clamp step in ValidateComponent2.
		/// </summary>
		protected VInt32 _TesselationRing;
		[DefaultValue(5)]
		[MinMax(1, 100)]
		[VCategory("Tesselation")]
		public int TesselationRing { get { return _TesselationRing.Value; } set { _TesselationRing.SetValue(value); } }

		protected VInt32 _TesselationSegment;
		[MinMax(1, 100)]
		[VCategory("Tesselation")]
		[DefaultValue(18)]
		public int TesselationSegment { get { return _TesselationSegment.Value; } set { _TesselationSegment.SetValue(value); } }

		protected VInt32 _TesselationDepth;
		[DefaultValue(5)]
		[VCategory("Tesselation")]
		[MinMax(1, 100)]
		public int TesselationDepth { get { return _TesselationDepth.Value; } set { _TesselationDepth.SetValue(value); } }

		/// <summary>
		/// The defaults give a cone with a unit-wide base, a point at the top and unit length,
		/// centered, flat-textured, with 5 rings, 18 segments and 5 depth steps.
		/// </summary>
		public VCone(VSite site, string name)
			: base(site, name)
		{
			_SizeBottomX = new VSingle(BGroup.A, this, 1f);
			_SizeBottomY = new VSingle(BGroup.A, this, 1f);
			_SizeTopX = new VSingle(BGroup.A, this, 0f);
			_SizeTopY = new VSingle(BGroup.A, this, 0f);
			_SizeZ = new VSingle(BGroup.A, this, 1f);
			_AlignX = new VInt32(BGroup.A, this, (int)VAlignmentX.Center);
			_AlignY = new VInt32(BGroup.A, this, (int)VAlignmentY.Center);
			_AlignZ = new VInt32(BGroup.A, this, (int)VAlignmentZ.Center);
			_Texture = new VInt32(BGroup.A, this, (int)TextureMode.Flat);

			_TesselationRing = new VInt32(BGroup.A, this, 5);
			_TesselationSegment = new VInt32(BGroup.A, this, 18);
			_TesselationDepth = new VInt32(BGroup.A, this, 5);

			_SizeBottomX.Favored = true;
			_SizeBottomY.Favored = true;
			_SizeTopX.Favored = true;
			_SizeTopY.Favored = true;
			_SizeZ.Favored = true;
			_TesselationRing.Favored = true;
			_TesselationSegment.Favored = true;
			_TesselationDepth.Favored = true;

		}
		#endregion

		#region Serialization

		/// <summary>
		/// Fields are written after a version byte of 1 in a fixed order, with Texture last.
		/// Deserialize must read them in exactly this order.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			serializer.WriteVersion((byte)1);
			serializer.Write(_SizeBottomX);
			serializer.Write(_SizeBottomY);
			serializer.Write(_SizeTopX);
			serializer.Write(_SizeTopY);
			serializer.Write(_SizeZ);
			serializer.Write(_AlignX);
			serializer.Write(_AlignY);
			serializer.Write(_AlignZ);
			serializer.Write(_TesselationRing);
			serializer.Write(_TesselationSegment);
			serializer.Write(_TesselationDepth);
			serializer.Write(_Texture);			
		}

		/// <summary>
		/// Objects are read back in the order Serialize wrote them, replacing the instances the
		/// constructor created.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion((byte)1);

			_SizeBottomX = (VSingle)deserializer.ReadObject();
            _SizeBottomY = (VSingle)deserializer.ReadObject();
            _SizeTopX = (VSingle)deserializer.ReadObject();
			_SizeTopY = (VSingle)deserializer.ReadObject();
			_SizeZ = (VSingle)deserializer.ReadObject();
			_AlignX = (VInt32)deserializer.ReadObject();
			_AlignY = (VInt32)deserializer.ReadObject();
			_AlignZ = (VInt32)deserializer.ReadObject();
			_TesselationRing = (VInt32)deserializer.ReadObject();
			_TesselationSegment = (VInt32)deserializer.ReadObject();
			_TesselationDepth = (VInt32)deserializer.ReadObject();
			_Texture = (VInt32)deserializer.ReadObject();
		}
		#endregion

		/// <summary>
		/// Only the vertex type changes here. Every other field of ps comes from the last
		/// validation of BGroup.A. ps is passed boxed to GetResource along with oldGeometry for
		/// reuse.
		/// </summary>
		protected override VResGeometry GetGeometryUnchecked(VRenderer renderer, VDevice device, VResGeometry oldGeometry, VVertexType vertexType)
		{
			ps.Vertextype = vertexType;
			return (VResGeometry)renderer.ResourceManager.GetResource(this, oldGeometry, RG.SINGLETON, ps, device);
		}
		
		/// <summary>
		/// This field is default-initialized, with zero counts, until the first validation of
		/// BGroup.A builds it.
		/// </summary>
		ParameterSet ps;

		/// <summary>
		/// ps and haveBB are reset only when the groups include BGroup.A. Every call is still
		/// passed on to the base class.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				// Property values from 1 to 100 become levels 0 to 99. For example, the default of
				// 18 segments becomes S=17, giving 20 positions around each ring. Values outside
				// the range are clamped.
				int ringTess = _TesselationRing.Value - 1;
				int segmTess = _TesselationSegment.Value - 1;
				int depthTess = _TesselationDepth.Value - 1;

				if (ringTess < 0) ringTess = 0; else if (ringTess > 99) ringTess = 99;
				if (segmTess < 0) segmTess = 0; else if (segmTess > 99) segmTess = 99;
				if (depthTess < 0) depthTess = 0; else if (depthTess > 99) depthTess = 99;

				// Carrying over ps.Vertextype keeps the type set by the last GetGeometryUnchecked,
				// because the rebuild would otherwise reset it.
				ps = new ParameterSet(_SizeBottomX.Value, _SizeBottomY.Value, _SizeTopX.Value, _SizeTopY.Value,
					_SizeZ.Value, 0f, (VAlignmentX)_AlignX.Value, (VAlignmentY)_AlignY.Value, (VAlignmentZ)_AlignZ.Value, 
					(ushort)segmTess, (ushort)ringTess, (ushort)depthTess, (TextureMode)_Texture.Value, ps.Vertextype);				
				haveBB = false;
			}

			return base.ValidateComponent2(renderer, device, groups);
		}

		#region IManagedCategories Members

		/// <summary>
		/// Categories shown by the property grid may be reordered, using the order from
		/// GetSortedCats.
		/// </summary>
		public bool CanSort
		{
			get { return true; }
		}

		/// <summary>
		/// This returns the shared static array itself, so callers must not modify it.
		/// </summary>
		public string[] GetDefaultCollapsed()
		{
			return COLLAPSED;
		}

		/// <summary>
		/// This is the display order of the property categories. Size and Align come before the
		/// tessellation and texture settings.
		/// </summary>
		private static readonly string[] SORTED = 
		{
			 "Size",
			 "Align",
			 "Tesselation",
			 "Texture",
			 "Tester",
			 "State"
		};

		/// <summary>
		/// These categories start collapsed in the designer. Size and Align stay expanded.
		/// </summary>
		private static readonly string[] COLLAPSED = { "Tesselation", "Texture", "Tester"};

		/// <summary>
		/// Like GetDefaultCollapsed, this returns the shared static array rather than a copy.
		/// </summary>
		public string[] GetSortedCats()
		{
			return SORTED;
		}
		#endregion
	}
}
