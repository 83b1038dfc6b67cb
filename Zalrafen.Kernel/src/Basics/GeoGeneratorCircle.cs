using System;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Tools;

using SlimDX;
using PS = Zalrafen.Basics.GeoGenerator.CirclePS;
using Vector2 = SlimDX.Vector2;
using Vector3 = SlimDX.Vector3;

namespace Zalrafen.Basics
{
	public static partial class GeoGenerator
	{
		#region CirclePS

		public struct CirclePS : IResourcePSName
		{
			#region Constructor & Parameters

			public float Width;
			public float Height;
			public float RingRadius;
			public double Angle1;
			public double Angle2;
			public VAlignmentX AlignX;
			public VAlignmentY AlignY;
			public ushort TessLevelRing;
			public ushort TessLevelSegm;
			public TextureMode Texturable;

			internal int NumVerts;
			internal int NumFaces;
			internal int erasedSegmUp;
			internal int erasedSegmDwn;
			internal bool partialSegmUp;
			internal bool partialSegmDwn;
			static double PI2 = 2 * Math.PI;
			internal float deltaPhiDegree;
			internal int vertsPassOffset;
			internal int facePassOffset;

			public CirclePS(
				float width,
				float height,
				float ringRadius,
				float angle1,
				float angle2,
				VAlignmentX alignX,
				VAlignmentY alignY,
				ushort tessLevelSegm,
				ushort tessLevelRing,
				TextureMode texturable)
			{
				Width = width;
				Height = height;
				RingRadius = ringRadius;
				AlignX = alignX;
				AlignY = alignY;
				TessLevelRing = tessLevelRing;
				TessLevelSegm = tessLevelSegm;
				Texturable = texturable;

				// One segment is 360 / (TessLevelSegm + 3) degrees; with TessLevelSegm = 9 that is
				// 30 degrees over 12 segments, so even a tessellation level of 0 gives a triangle.
				deltaPhiDegree = 360.0f / (tessLevelSegm + 3);

				// The C# remainder keeps the sign of the dividend, so -90 % 360 is -90; the branch
				// below turns it into 270 before the conversion to radians.
				angle1 %= 360.0f;
				if(angle1<0)
					Angle1 = 360.0d + angle1;
				else
					Angle1 = angle1;

				Angle1 = Angle1 / 360.0d * PI2;

				// A nonzero multiple of 360 means a full circle and is kept as exactly PI2; a
				// plain remainder would turn 720 into 0, which Update treats as an empty sector.
				if((angle2 != 0) && (angle2 % 360.0f == 0))
				{
					this.Angle2 = PI2;
				}
				else
				{
					angle2 %= 360.0f;
					if(angle2<0)
						Angle2 = 360.0d + angle2;
					else
						Angle2 = angle2;

					Angle2 = Angle2 / 360.0d * PI2;
				}

				NumVerts = 0;
				NumFaces = 0;
				erasedSegmUp = 0;
				erasedSegmDwn = 0;
				partialSegmUp = false;
				partialSegmDwn = false;
				vertsPassOffset = 0;
				facePassOffset = 0;
			}

			#endregion Constructor & Parameters
			/// <summary>
			/// Must run once before the buffers are filled: it turns Angle2 from a sweep into an
			/// absolute end angle and fills the counts and offsets both fill methods read. It is
			/// not idempotent, because a second call would add Angle1 to Angle2 again.
			/// </summary>
			internal void Update()
			{
				// A full circle ignores the start angle, so the erased-segment count at the top is
				// always 0.
				if(Angle2 == PI2)
				{
					Angle1 = 0;
				}
				else
				{
					// Angle2 arrives as a sweep measured from Angle1; after this it is the end
					// angle. Start 300 degrees plus sweep 120 degrees gives 420, wrapped to 60
					// degrees, so Angle1 > Angle2 and the sector crosses 0.
					Angle2 = Angle1 + Angle2;
					if(Angle2 > PI2) Angle2 = Angle2 % PI2;
				}

				// Counts for the full circle before anything is erased. With TessLevelSegm = 1 and
				// TessLevelRing = 1 this gives 4 * 2 + 1 + 1 * 5 = 14 vertices and 4 + 1 * 4 * 2 =
				// 12 faces.
				NumVerts = ((TessLevelSegm + 3) * 2) + 1 + TessLevelRing * (TessLevelSegm + 4);
				NumFaces = (TessLevelSegm + 3) + TessLevelRing * (TessLevelSegm + 3) * 2;

				// 1) get number of erased faces. Because of alignment things are needed to be recalculated
				//		new erased faces are at the end of segment circle (when angles are > 0)
				//		new faces are at the top of circle (when angles are < 0)
				erasedSegmUp = 0;
				erasedSegmDwn = 0;
				partialSegmUp = false;
				partialSegmDwn = false;
				vertsPassOffset = 0;
				facePassOffset = 0;

				// A zero end angle or a zero-width sector yields no geometry; GenerateResource
				// then skips buffer creation entirely.
				if(Angle2 == 0 || (Angle1 == Angle2))
				{
					NumVerts = 0;
					NumFaces = 0;
					return;
				}

				erasedSegmUp = GetNumOfErasedSegments(Angle1, out partialSegmUp);
				// Segments are counted from 0 up to Angle1 at the top and from Angle2 up to PI2 at
				// the bottom; both results are removed from the full-circle counts below.
				erasedSegmDwn = GetNumOfErasedSegments((PI2 - Angle2), out partialSegmDwn);

				// Angle1 < Angle2 means one contiguous sector built in a single pass.
				if(Angle1 < Angle2)
				{
					// OK, NumVerts and NumFaces are already calculated above.
					// Numbers we have here represent nums or vertices and faces for full sector.
					// we just have to calculate nums of new vertices and remove erased faces

					// if inner ring has radius <= 1
					if((RingRadius <= 1) && (RingRadius != 0))
					{
						NumVerts += 1;
						NumFaces += TessLevelSegm + 3;
						NumFaces -= erasedSegmUp;
						NumFaces -= erasedSegmDwn;
					}
				}
				else
				{
					// This branch is a sector crossing 0 degrees, built in two passes, so the
					// full-circle counts are doubled. The first pass covers 0 up to Angle2 and the
					// second covers Angle1 up to PI2.
					int tmpNumFaces = 0;

					tmpNumFaces = erasedSegmUp + erasedSegmDwn;
					tmpNumFaces = 2 * (TessLevelSegm + 3) - tmpNumFaces;

					// The first pass ends where the second begins; FillVertexBuffer and
					// FillIndexBuffer start their second pass at these offsets.
					vertsPassOffset = NumVerts;
					facePassOffset = NumFaces;

					NumVerts *= 2;
					NumFaces *= 2;

					// if inner ring has radius <= 1
					if((RingRadius <= 1) && (RingRadius != 0))
					{
						NumVerts += 2;
						NumFaces += 2 * (TessLevelSegm + 3);
						vertsPassOffset += 1;
						facePassOffset += TessLevelSegm + 3;

						// Top segments are erased only from the second pass, so facePassOffset,
						// which sizes the first pass, is not changed here.
						if(erasedSegmUp > 0)
						{
							NumFaces -= erasedSegmUp;
						}

						// Bottom segments are erased only from the first pass, so facePassOffset
						// shrinks together with NumFaces.
						if(erasedSegmDwn > 0)
						{
							NumFaces -= erasedSegmDwn;
							facePassOffset -= erasedSegmDwn;
						}
					}
				}

				// remove erased vertices
				if(erasedSegmUp > 0)
				{
					// Each erased segment removes one vertex per ring plus two, and one inner
					// triangle plus two triangles for every extra ring.
					NumVerts -= erasedSegmUp * (TessLevelRing + 2);
					NumFaces -= erasedSegmUp *(TessLevelRing * 2 + 1);
				}
				if(erasedSegmDwn > 0)
				{
					NumVerts -= erasedSegmDwn * (TessLevelRing + 2);
					NumFaces -= erasedSegmDwn *(TessLevelRing * 2 + 1);

					vertsPassOffset -= erasedSegmDwn *(TessLevelRing + 2);
					facePassOffset -= erasedSegmDwn *(TessLevelRing * 2 + 1);
				}

				// if inner ring has radius more than 1
				if((RingRadius > 1) || (Angle2 == 0))
				{
					NumFaces = 0;
					NumVerts = 0;
				}

				// check for resource limits
				if((NumFaces >= ushort.MaxValue) || (NumVerts >= ushort.MaxValue))
				{
					throw new ArgumentException("Number of vertices and faces for requested geometry exceeds limits! Try lower tesselation level.");
				}
			}

			/// <summary>
			/// Method GetNumOfErasedSegments calculates how many full sementss are
			/// in full circle from 0 to argument<c>angle</c> and says if there is partial
			/// segment somewhere between.
			/// </summary>
			/// <param name="angle"> the input angle.</param>
			/// <param name="partSegm">return true if there is a part of segment, but not full segment at the end of returned angle</param>
			/// <returns>numbers of segments between 0 and <c>angle</c></returns>
			int GetNumOfErasedSegments(double angle, out bool partSegm)
			{
				double x, y;
				double angleUp = 0;
				int numSegmUp = 0;
				partSegm = false;
				

				// if there are erased segments...
				if(angle != 0)
				{
					// full sector angle devided to 'TessLevelSegm + 2 [2 additional faces are added for other calculations]'... 
					double deltaPhi = 2 * Math.PI / ((double)(TessLevelSegm + 3));

					// is the view ellipse? then we have to find out how much
					// segments are hidden in full sector
					if(Width != Height)
					{
						// delta phy devided by two for centering the look to every segment.
						int halfSegNum = (TessLevelSegm + 3) / 2;									

						// search hidden segments from 0° to upper angle
						for(int i = 1; i < TessLevelSegm + 4; i++)
						{
							// first calc X and Y of each segment on rings outer circle. The inner ring should not interest
							x = Width * Math.Cos(i * deltaPhi); 
							y = Height * Math.Sin(i * deltaPhi); 

							// calculate angle of circle. Further than 180° the angles should be calculate with 2 * PI
							angleUp = Math.Acos(x/Math.Sqrt(x*x + y*y));
							if(i > halfSegNum) angleUp = 2 * Math.PI - angleUp;

							// if the upper angle is less than the searching angle, increment number of segments and keep checking
							if(angleUp < angle)
							{
								numSegmUp++;
							}
							else
							{
								// if there is an equal in angles then break the iteration. A full segment.
								if(angleUp == angle)
								{
									numSegmUp++;
								}
								else
								{
									// the number of hidden segments have been counted (full ones).
									// if we are here then we have to check if we hide full or partial segment
									partSegm = true;		// The last erased segment is partial segment.
								}
								break;
							}
						}
					}
					else
					{
						// simple circle... simple math...
						double EPSILON = 0.00001d;						// epsilon for floating point comparing

						// if we have less radians than full segment, then angleUp is 0
						numSegmUp = (int)((angle) / deltaPhi);

						if(deltaPhi - (angle - numSegmUp * deltaPhi) < EPSILON) numSegmUp++;

						// determine if we should draw partial segment
						double tmpRad = angle % deltaPhi;
						if((tmpRad != 0) && (tmpRad > EPSILON) && (Math.Abs(tmpRad - deltaPhi) > EPSILON))
						{
							partSegm = true;
						}

					}
				}
				// return number of segments
				return numSegmUp;
			}

			public override bool Equals(object obj)
			{
				if(!(obj is CirclePS)) return false;

				CirclePS other = (CirclePS)obj;

				return ((other.Width == Width) && (other.Height == Height)
					&& (other.RingRadius == RingRadius)
					&& (other.Angle1 == Angle1) && (other.Angle2 == Angle2)
					&& (other.AlignX == AlignX) && (other.AlignY == AlignY)
					&& (other.TessLevelRing == TessLevelRing) && (other.TessLevelSegm == TessLevelSegm)
					&& (other.Texturable == Texturable));
			}

			public override int GetHashCode()
			{
				// Only a few fields feed the hash. That is consistent with Equals, because equal
				// values give equal hashes, though sets with different angles will collide.
				return (int)(Width * 100f + Height) + TessLevelRing * 5000;
			}

			public string GetResourcePSName()
			{
				return string.Format("Circle {0} x {1}", Width, Height);
			}
		}

		#endregion CirclePS
		#region Resource Generation

			#region Generator

			public class CircleRG : IResourceGenerator
			{
				public static readonly CircleRG SINGLETON = new CircleRG();
				private CircleRG() { }

				public unsafe VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
				{
					PS paramSet = (PS)parameterSet;
					// paramSet is a boxed copy, so Update only affects this local copy; the stored
					// parameter set keeps its sweep-form Angle2.
					paramSet.Update();

					// We use the "empty" bounding box as default, since we cannot be sure that we can fill
					// in a valid one with our approach for constructing the circle or sector. 
					Vector3 bbc1 = Vector3Ex.Empty;
					Vector3 bbc2 = Vector3Ex.Empty;

					VResMesh resGeo = reuse is VResMesh ? ((VResMesh)reuse) : new VResMesh(manager, device);

					try
					{
						GeometryHandle geoDst = resGeo.GetGeo();

						// Zero counts skip buffer creation, and SetGeo still receives the empty
						// bounding box.
						if((paramSet.NumVerts > 0) && (paramSet.NumFaces > 0))
						{

							VertexFormat format = VertexFormat.PNTB | VertexFormat.PrimaryUV;                        
            
							GeometryPara para = new GeometryPara();
							para.UpdatePattern = BufferUpdatePattern.Static;
							para.Flags = GeometryParaFlags.GenerateBoundingBox | GeometryParaFlags.UVFromPosXY;
							para.Topology = Topology.TriangleList;
							para.VertexFormat = format;
							// Index16 matches the ushort limit checked in Update and the ushort
							// casts in FillIndexBuffer.
							para.IndexFormat = IndexFormat.Index16;
							para.VertexCount = paramSet.NumVerts;
							para.IndexCount = paramSet.NumFaces * 3;
							para.SubsetCount = 1;

							unsafe
							{
								VertexPNBT* verts;
								ushort* indices;
								GeometrySubset* subs;

								geoDst.BeginLoad(ref para, (void**)&verts, (void**)&indices, &subs);
								try
								{
									FillVertexBuffer(verts, paramSet, out bbc1, out bbc2);
									FillIndexBuffer(indices, paramSet);

									subs->IndexFirst = 0;
									subs->IndexCount = para.IndexCount;
									subs->VertexFirst = 0;
									subs->VertexCount = para.VertexCount;
								}
								catch
								{
									// After CancelLoad, control still reaches EndLoad, and any
									// exception is swallowed without being rethrown.
									geoDst.CancelLoad();
								}
								geoDst.EndLoad(-1, -1, -1);
							}
						}

						resGeo.SetGeo(geoDst, bbc1, bbc2, false);
					}
					catch
					{
						VLog.Error(SR.Mesh_Module, SR.E20076, VPopup.Never);
					}

					return resGeo;
				}

				#region Properties

				public MemoryPools ResourceMemoryPool
				{
					get { return MemoryPools.Managed; }
				}

				public PerfMon.Token PerformanceToken
				{
					get { return VResourceManager.VResGeometryToken; }
				}

				#endregion Properties

			#region Filling buffers

			static unsafe void FillVertexBuffer(VertexPNBT* vertsTx, PS paramSet, out Vector3 bbc1, out Vector3 bbc2)
			{
				bbc1 = Vector3Ex.Empty;
				bbc2 = Vector3Ex.Empty;
				if(paramSet.NumVerts <= 0) return;

				// Angles within 0.00001 of 0 or of 2 * PI snap to 0, so the first and last segment
				// points at the seam land on the same position.
				double FixAngle(double dm)
				{
					if(dm < 0.00001) return 0;
					if(dm > (2 * Math.PI) - 0.00001) return 0;
					return dm;
				}

				float xAlign = 0;
				float yAlign = 0;
				double PI2 = (2 * Math.PI);						// constant 2 * PI

				// Per-ring step for each half-axis. Width 4 with TessLevelRing 1 gives 4 / 2 / 2 =
				// 1 per ring unit, so the outer ring sits at radius rings * 1 = 2, which is Width
				// / 2.
				float deltaXdeltaR = paramSet.Width / 2.0f / (paramSet.TessLevelRing + 1);
				float deltaYdeltaR = paramSet.Height / 2.0f / (paramSet.TessLevelRing + 1);
				float deltaPhi = (float)(2 * Math.PI) / (paramSet.TessLevelSegm + 3);

				int bufPos = 0;
				int i, j;
				int linePoints = paramSet.TessLevelSegm + 3;
				int rings = paramSet.TessLevelRing + 1;
				// A RingRadius of 0.25 gives a step of 0.75 per ring, starting from a radius of
				// 0.25 * rings ring units.
				float ringStep = 1.0f - paramSet.RingRadius;
				float currRingRadius = paramSet.RingRadius * rings;

				int numSegUp = paramSet.erasedSegmUp;
				int numSegDw = paramSet.erasedSegmDwn;
				int numSegOver = numSegUp + numSegDw;
				bool partSegmUp = paramSet.partialSegmUp;
				bool partSegmDw = paramSet.partialSegmDwn;

				int numStyles = 1;
				int vertPassOffset = 0;
				double prevAngle1 = 0.0d;

				// Left and Bottom shift the centre by a positive half size and Right and Top by a
				// negative one; any other value leaves the shape centred on the origin.
				switch(paramSet.AlignX)
				{
					case VAlignmentX.Left:	xAlign = paramSet.Width / 2; break;
					case VAlignmentX.Right:   xAlign = -paramSet.Width / 2; break;
				}

				switch(paramSet.AlignY)
				{
					case VAlignmentY.Bottom:  yAlign = paramSet.Height / 2; break;
					case VAlignmentY.Top: yAlign = -paramSet.Height / 2; break;
				}


				//if 1st angle is bigger than second, create view mesh in two passes
				if(paramSet.Angle1 > paramSet.Angle2)
				{
					numStyles = 2;
					prevAngle1 = paramSet.Angle1;
					partSegmUp = false;
					numSegOver = numSegDw;
					numSegUp = 0;
					// paramSet is a by-value copy, so changing Angle1 here does not affect the
					// index pass.
					paramSet.Angle1 = 0.0d;
				}

				// BoundingBox
				bbc1 = new Vector3(-paramSet.Width / 2 + xAlign, -paramSet.Height / 2 + yAlign, 0.0f);
				bbc2 = new Vector3( paramSet.Width / 2 + xAlign,  paramSet.Height / 2 + yAlign, 0.0f);

				// for all views (can be twoth cycles)
				for(int k = 1; k <= numStyles; k++)
				{
					if(paramSet.Texturable == TextureMode.Wrap)
					{
						// ##################################### if ring is 'dot' ################################################
						// ###############################################################################################################
						if(paramSet.RingRadius == 0)
						{
							// FIRST ring is so small that all vertices are placed in ONE POINT
							// All faces are waiting on indices buffer done with the supervizor method.

							for(i = numSegDw; i < linePoints - numSegUp; i++)
							{
								vertsTx[i - numSegDw + vertPassOffset].Set((float)xAlign, (float)yAlign, 0.0f,
									0.0f, 0.0f, -1.0f, // normal	
									(float)i / (float)(linePoints-1), 1.0f, // textures
									0.0f, 0.0f, 0.0f, 1.0f);
							}

							bufPos = linePoints - numSegOver;
							// minus 1 'cos there is no "first ring" (let say closest to midl)
							rings--;
							// minus 1 to draw big circle (if radius <= 1)
							currRingRadius = 1;
						}

						// check if we have to generate inner(closest) ring
						rings++;

						// for every next segment subtract erased segments (erased are on startpoint of segments enumaration)
						// change paremeters for draw whole circle. We are going on
						int endPoint = linePoints;
						int restRings = paramSet.TessLevelRing + 1;
						int startRing = 1;

						if(paramSet.RingRadius != 0) startRing = 0;

						linePoints -= numSegUp;

						// A full top segment needs one more closing vertex on the row; a partial
						// one gets its clipped vertex added after the loop instead.
						if(!partSegmUp)	
						{
							linePoints++;
						}

						if(paramSet.Angle2 != PI2)
						{
							// Raising numSegDw moves the row start one segment on, because a
							// clipped vertex on Angle2 is written in place of that first point.
							if(partSegmDw)	
							{
								numSegDw++;
							}
						}

						// GENERATION
						// generate rings
						for(i = 0; i < rings; i++)
						{
						
							// calculate texture coords of the ring
							float texRingV = 1.0f - (float)(i + startRing) / restRings;

							// radius
							float radius = currRingRadius + ringStep * i;

							if(paramSet.Angle2 != PI2)
							{
								if(partSegmDw)	
								{
									// rest segment in the left side of the lense

									// rad
									double radL = FixAngle(PI2 - (float)(numSegDw - 1) * deltaPhi);
									double radR = FixAngle(PI2 - (float)numSegDw * deltaPhi);

									// calc. vertices
									Vector2 point0 = new Vector2(radius * deltaXdeltaR * (float)Math.Cos(radL),
										radius * deltaYdeltaR * (float)Math.Sin(radL));
									Vector2 point1 = new Vector2(radius * deltaXdeltaR * (float)Math.Cos(radR),
										radius * deltaYdeltaR * (float)Math.Sin(radR));

									// create vertex
									Vector2 clipP;
									// The end vertex is placed where the ray at Angle2 crosses the
									// chord of the partial segment, so the edge stays on the chord
									// rather than on the ellipse.
									Zalrafen.Kernel.Tools.LineIntersect.GetIntersection2D(Vector2.Zero, paramSet.Angle2, point0, point1, out clipP);
									
									vertsTx[bufPos + vertPassOffset].Set(
										clipP.X + xAlign,
										clipP.Y + yAlign, 
										0.0f, 
										0.0f, 0.0f, -1.0f, // normal
										(float)(1.0d - paramSet.Angle2 / PI2), // Textures
										texRingV,
										0.0f, 0.0f, 0.0f, 1.0f);

									bufPos++;
								}
							}

							// 'Wrap' mode UV-mapping
							//for every segment
							for(j = numSegDw; j < linePoints; j++)
							{
								// angle
								double rad = FixAngle(PI2 - (float)j * deltaPhi);

								// create vertex in 'i' row
								vertsTx[j + bufPos + vertPassOffset - numSegDw].Set(
									radius * deltaXdeltaR * (float)(Math.Cos(rad)) + xAlign, // position 3.0
									radius * deltaYdeltaR * (float)(Math.Sin(rad)) + yAlign, 
									0.0f,
									0.0f, 0.0f, -1.0f, // normal
									(float)j / endPoint, // Textures
									texRingV,
									0.0f, 0.0f, 0.0f, 1.0f);
							}

							// This test reads Angle1 and not Angle2, so in the first of two
							// passes, where Angle1 has been set to 0, no start clip is added.
							if((paramSet.Angle1 != 0) && (partSegmUp != false))
							{				
								// rest segment in the right side of the lense
								double radL = FixAngle(PI2 - (float)(j - 1) * deltaPhi);
								double radR = FixAngle(PI2 - (float)j * deltaPhi);

								// calc. vertices
								Vector2 point0 = new Vector2(radius * deltaXdeltaR * (float)Math.Cos(radL),
									radius * deltaYdeltaR * (float)Math.Sin(radL));
								Vector2 point1 = new Vector2(radius * deltaXdeltaR * (float)Math.Cos(radR),
									radius * deltaYdeltaR * (float)Math.Sin(radR));

								// create vertex
								Vector2 clipP;
								bool isIntersect = Zalrafen.Kernel.Tools.LineIntersect.GetIntersection2D(Vector2.Zero, paramSet.Angle1, point0, point1, out clipP);
							
								// inverse angle because we have to count from up anticlockwise
								vertsTx[j + bufPos + vertPassOffset - numSegDw].Set(
									clipP.X + xAlign,
									clipP.Y + yAlign, 
									0.0f, 
									0.0f, 0.0f, -1.0f, // normal
									(float)(1.0d - paramSet.Angle1 / PI2), // Textures
									texRingV,
									0.0f, 0.0f, 0.0f, 1.0f);
					
								bufPos += (linePoints - numSegDw) + 1;
							}
							else
							{
								bufPos += (linePoints - numSegDw);
							}
						}
					}
					else
					{
					// ##################################### Simple UV-mapping (texture is projected) ################################
						float vertPosX = 0;
						float vertPosY = 0;
						// ##################################### if ring is 'dot' ################################################
						// Much more easier!
						if(paramSet.RingRadius == 0)
						{
							// FIRST ring is so small that we place all vertices into ONE POINT
							// All faces are waiting on indices buffer done with the supervizor method.

							for(i = 0; i < linePoints - numSegOver; i++)
							{
								vertsTx[i + vertPassOffset].Set((float)xAlign, (float)yAlign, 0.0f, 	// position 3
									0.0f, 0.0f, -1.0f, // normal
									0.5f, 0.5f, // textures
									0.0f, 0.0f, 0.0f, 1.0f);
							}

							bufPos = linePoints - numSegOver;
							// minus 1 'cos there is no "first ring" (let say closest to midl)
							rings--;
							// minus 1 to draw big circle
							currRingRadius = 1;
						}

						// check if we have to generate inner(closest) ring
						rings++;

						// for every next segment subtract erased segments (erased are on startpoint of segments enumaration)
						// change paremeters for draw whole circle. We are going on
						linePoints -= numSegUp;
						// This mode adds the extra closing vertex only when Angle1 is nonzero,
						// while Wrap mode does so whenever the top segment is not partial.
						if((paramSet.Angle1 != 0) && (!partSegmUp)) linePoints++;

						if(paramSet.Angle2 != PI2)
							if(partSegmDw)
								numSegDw++;

						// GENERATION
						// generate rings
						for(i = 0; i < rings; i++)
						{

							// radius from center to 'i' row
							float radius = currRingRadius + ringStep * i;

							if(paramSet.Angle2 != PI2)
							{
								if(partSegmDw)
								{
									// rest segment in the left side of the lense

									// rad
									double radL = FixAngle(PI2 - (float)(numSegDw - 1) * deltaPhi);
									double radR = FixAngle(PI2 - (float)numSegDw * deltaPhi);

									// calc. vertices
									Vector2 point0 = new Vector2(radius * deltaXdeltaR * (float)Math.Cos(radL),
										radius * deltaYdeltaR * (float)Math.Sin(radL));
									Vector2 point1 = new Vector2(radius * deltaXdeltaR * (float)Math.Cos(radR),
										radius * deltaYdeltaR * (float)Math.Sin(radR));

									// create vertex
									Vector2 clipP;
									bool isIntersect = Zalrafen.Kernel.Tools.LineIntersect.GetIntersection2D(Vector2.Zero, paramSet.Angle2, point0, point1, out clipP);
								
									vertsTx[bufPos + vertPassOffset].Set(
										clipP.X + xAlign,
										clipP.Y + yAlign, 
										0.0f, 
										0.0f, 0.0f, -1.0f, // normal
										clipP.X / paramSet.Width + 0.5f, 0.5f - clipP.Y / paramSet.Height, // Textures
										0.0f, 0.0f, 0.0f, 1.0f);
									bufPos++;
								}
							}
							// 'Simple' mode UV-mapping
							//for every line point (segment)
							for(j = numSegDw; j < linePoints; j++)
							{
								// angle of 'j' segment
								// inverse angle because we have to count from up to down anticlockwise
								double rad = FixAngle(PI2 - (float)j * deltaPhi);

								vertPosX = radius * deltaXdeltaR * (float)Math.Cos(rad);
								vertPosY = radius * deltaYdeltaR * (float)Math.Sin(rad);

								vertsTx[j + bufPos + vertPassOffset - numSegDw].Set(vertPosX + xAlign,
									vertPosY + yAlign,
									0.0f,
									0.0f, 0.0f, -1.0f, // normal
									vertPosX / paramSet.Width + 0.5f, 0.5f - vertPosY / paramSet.Height, // Textures
									0.0f, 0.0f, 0.0f, 1.0f);
							}
							//last segment
							if((paramSet.Angle1 != 0) && (partSegmUp != false))
							{
								// If we are going closer to the midile and angle of sector is not full circle
								// ... or the last vertex checked in the loop above wasn't in 0° - means there are some missing
								// then create (or reuse the last vertex) a new one. Else the vertex has already been created.
								double radL = FixAngle(PI2 - (float)(linePoints - 1) * deltaPhi);
								double radR = FixAngle(PI2 - (float)linePoints * deltaPhi);

								// calc. vertices
								Vector2 point0 = new Vector2(radius * deltaXdeltaR * (float)Math.Cos(radL),
									radius * deltaYdeltaR * (float)Math.Sin(radL));
								Vector2 point1 = new Vector2(radius * deltaXdeltaR * (float)Math.Cos(radR),
									radius * deltaYdeltaR * (float)Math.Sin(radR));

								// create vertex
								Vector2 clipP;
								bool isIntersect = Zalrafen.Kernel.Tools.LineIntersect.GetIntersection2D(Vector2.Zero, paramSet.Angle1, point0, point1, out clipP);
							
								vertsTx[j + bufPos + vertPassOffset - numSegDw].Set(
									clipP.X + xAlign,
									clipP.Y + yAlign, 
									0.0f, 
									0.0f, 0.0f, -1.0f, // normal
									clipP.X / paramSet.Width + 0.5f, 0.5f - clipP.Y / paramSet.Height, // Textures
									0.0f, 0.0f, 0.0f, 1.0f);

								bufPos += linePoints + 1 - numSegDw;
							}
							else if((paramSet.Angle2 != PI2) && (paramSet.Angle1 == 0))
							{
								// Create one more vertex. It is supposed that there
								// was an erased segment on the end of enumeration

								double rad = FixAngle(PI2 - (float)linePoints * deltaPhi);
								vertPosX = radius * deltaXdeltaR * (float)Math.Cos(rad);
								vertPosY = radius * deltaYdeltaR * (float)Math.Sin(rad);

								vertsTx[j + bufPos + vertPassOffset - numSegDw].Set(vertPosX + xAlign,
									vertPosY + yAlign, 
									0.0f,
									0.0f, 0.0f, -1.0f, // normal
									vertPosX / paramSet.Width + 0.5f, 0.5f - vertPosY / paramSet.Height, // textures 			
									0.0f, 0.0f, 0.0f, 1.0f);

								bufPos += linePoints + 1 - numSegDw;
							}
							else if(paramSet.Angle1 == 0)
							{
								// Means there is not one segment parted on midle from the left and right sides.
								// Just copy the first segment to the ending point of enumaration.
								// Textures and positions ware already counted.
								vertsTx[linePoints + bufPos + vertPassOffset - numSegDw]  = vertsTx[bufPos];
								bufPos += linePoints + 1 - numSegDw;
							}
							else
							{
								// There is not segment at the end of enumeration
								bufPos += linePoints - numSegDw;
							}
						}

					}

					// TWO STEP RENDERING
					vertPassOffset = paramSet.vertsPassOffset;
					bufPos = 0;
					paramSet.Angle1 = prevAngle1;
					paramSet.Angle2 = PI2;
					numSegUp = paramSet.erasedSegmUp;
					numSegDw = 0;
					numSegOver = numSegUp;
					partSegmUp = paramSet.partialSegmUp;
					partSegmDw = false;
					linePoints = paramSet.TessLevelSegm + 3;
					rings = paramSet.TessLevelRing + 1;
					// END
				}
			}

			/// <summary>
			/// The triangle order must match the vertex layout from FillVertexBuffer: one row of
			/// linePoints + 1 vertices per ring, with an optional single-vertex centre row first.
			/// </summary>
			static unsafe void FillIndexBuffer(ushort* indices, PS paramSet)
			{
				if(paramSet.NumFaces == 0) return;

				int i, j;
				int linePoints = paramSet.TessLevelSegm + 3 - (paramSet.erasedSegmUp + paramSet.erasedSegmDwn);
				int rings = paramSet.TessLevelRing + 1;
				int bufPos = 0;		// position in buffer
				int ringPassOffset = 0;		// step between rings one by one
				int ivStepNum = 1;		// there are two styles, maybe just one).
				int facePassOffset = 0;
				int ivVertPassOffset = 0;

				//Suppose not have erased faces. create standart structures
				ushort[] idx3    = { 0, (ushort)(linePoints), (ushort)(linePoints + 1) };

				// create standart structure for indices vertices
				ushort[] idxFace = {(ushort)linePoints , (ushort)((linePoints + 1) * 2 - 1), (ushort)((linePoints + 1) * 2),
													 (ushort)linePoints , (ushort)((linePoints + 1) * 2), (ushort)(linePoints + 1)};

				//if angle1 is bigger than second, create view mesh in two passes
				if(paramSet.Angle1 > paramSet.Angle2)
				{
					ivStepNum = 2;
					// The first of two passes covers 0 to Angle2, so only the bottom segments are
					// erased from it.
					linePoints = paramSet.TessLevelSegm + 3 - paramSet.erasedSegmDwn;

					// set parameters for 2 step rendering
					idx3[1] = (ushort)(linePoints);
					idx3[2] = (ushort)(linePoints + 1);
						
					// create standart structure for indices vertices
					idxFace[0] = (ushort)linePoints;
					idxFace[1] = (ushort)((linePoints + 1) * 2 - 1);
					idxFace[2] = (ushort)((linePoints + 1) * 2);

					idxFace[3] = (ushort)linePoints;
					idxFace[4] = (ushort)((linePoints + 1) * 2);
					idxFace[5] = (ushort)(linePoints + 1);
				}

				// for every step
				for(int k = 1; k <= ivStepNum; k++)
				{
					// accumulate ring offset values
					int rpOs = ringPassOffset;
					if(paramSet.RingRadius == 0)
					{
						// draw first ring. Number of faces in first ring is same as number of segments
						// in sector

						for(i = 0; i < linePoints; i++)
						{
							indices[i * 3 + facePassOffset] = (ushort)(idx3[0] + i + ivVertPassOffset);
							indices[i * 3 + 1 + facePassOffset] = (ushort)(idx3[1] + i + ivVertPassOffset);
							indices[i * 3 + 2 + facePassOffset] = (ushort)(idx3[2] + i + ivVertPassOffset);
						}

						// set the new faces offset
						bufPos = linePoints * 3;
					}
					else
					{
						// we have to count first ring as not drawed, because algorithm go to 'i = 1'
						// so add to number of rings
						rings++;

						// shift face indices by one ring
						for(int g = 0; g < 6; g++)
							idxFace[g] -= (ushort)linePoints;
					}

					// index buffer is drawed by one ring offset from top to bottom
					for(i = 1; i < rings; i++)
					{
						for(j = 0; j < linePoints; j++)
						{
							int highIndLVrt = j + rpOs + ivVertPassOffset;							// line index 'j' in 'i' ring
							int indLV = bufPos + facePassOffset;		

							indices[indLV] = (ushort)(idxFace[0] + highIndLVrt);			// up-left
							indices[indLV + 1] = (ushort)(idxFace[1] + highIndLVrt);		// down-right
							indices[indLV + 2] = (ushort)(idxFace[2] + highIndLVrt);		// down-mid
							indices[indLV + 3] = (ushort)(idxFace[3] + highIndLVrt);		// up - left
							indices[indLV + 4] = (ushort)(idxFace[4] + highIndLVrt);		// up - right
							indices[indLV + 5] = (ushort)(idxFace[5] + highIndLVrt);		// down - mid

							bufPos += 3 * 2;
						}
						// Rows are linePoints + 1 vertices apart because every row carries one
						// closing vertex after its last segment.
						rpOs += linePoints + 1;
					}

					// The second pass writes after the first pass's indices and refers to vertices
					// after vertsPassOffset, with only the top segments erased.
					facePassOffset = paramSet.facePassOffset * 3;
					bufPos = 0;
					ringPassOffset = 0;
					ivVertPassOffset = paramSet.vertsPassOffset;
					linePoints = paramSet.TessLevelSegm + 3 - paramSet.erasedSegmUp;
					rings = paramSet.TessLevelRing + 1;

					idx3    = new ushort[]   { 0, (ushort)(linePoints), (ushort)(linePoints + 1) };
					idxFace = new ushort[]{(ushort)linePoints , (ushort)((linePoints + 1) * 2 - 1), (ushort)((linePoints + 1) * 2),
												  (ushort)linePoints , (ushort)((linePoints + 1) * 2), (ushort)(linePoints + 1)};
				}
			}

			#endregion Filling buffers
			}

			#endregion Generator

		#endregion Resource Generation
    }
}
