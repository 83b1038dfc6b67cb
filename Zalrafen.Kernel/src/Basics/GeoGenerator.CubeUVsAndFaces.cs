/*
 * Computes texture coordinates and triangle indices for the rounded bevel patches of a generated
 * cube. CalculateSphereUVs fills two parallel float arrays with one UV pair per bevel vertex. It
 * walks eight groups in a fixed order, each a ring patch around a pole plus two square grids, and
 * scales every block by the bevel's share of the face size. That span is either the whole texture
 * or one cell of a three-by-two layout. CreateSphereFacesUpHemi and CreateSphereFacesLowHemi write
 * triangle indices for upper and lower patches into an unmanaged index buffer, advance a
 * caller-held offset by ref, and return how many vertices the patch spans. Both sides treat the
 * pole as TessLevelBevel + 1 copies, one per fan triangle.
 */
using System;

using Zalrafen.Kernel.Gfx;
using SM = SlimDX;

namespace Zalrafen.Basics
{
	public static partial class GeoGenerator
	{
		public partial class CubeRG : IResourceGenerator
		{
			/// <summary>
			/// One shared instance; the helpers below are static and read only their parameters, so
			/// they keep no state between calls.
			/// </summary>
			public static readonly CubeRG SINGLETON = new CubeRG();

			#region UV Helpers
			/// <summary>
			/// Fills uCoord and vCoord, parallel arrays of NumVertsSphr entries, with one UV pair
			/// per bevel vertex in a fixed order of eight groups. Each of the first four is a ring
			/// patch (pole first, rings outward) followed by two longBands×longBands grids. Each of
			/// the last four is two grids followed by the ring patch in reverse (outer ring first,
			/// pole last). Both texture modes write this same sequence of shapes, so the count does
			/// not depend on Texturable, and it must not exceed NumVertsSphr or the writes throw
			/// IndexOutOfRangeException.
			/// </summary>
			private static void CalculateSphereUVs(CubePS paramSet, out float[] uCoord, out float[] vCoord)
			{
				int i, j;
				// Example: TessLevelBevel 3 gives latBands 5 and longBands (5 + 1) / 2 = 3, while
				// TessLevelBevel 2 gives latBands 4 and longBands 5 / 2 = 2. The steps below
				// divide by longBands - 1, so they are finite only when longBands is at least 2,
				// that is TessLevelBevel at least 1.
				int latBands = paramSet.TessLevelBevel + 2;
				int longBands = (latBands + 1) / 2; // WICHTIG: Decimals abschneiden
				float stepU = 0, stepV = 0, actU = 0, actV = 0;
				float pUScale = 0, pVScale = 0;
				// Each scale below is radBevel divided by the face extent plus twice radBevel, the
				// share of the texture the bevel takes along that axis. Example: BevelRadiusAbs 2
				// and Width_Flat 10 give radBevel ≈ 1.5708 and pUScale ≈ 1.5708 / 13.1416 ≈
				// 0.1195.
				double radBevel = paramSet.BevelRadiusAbs * Math.PI / 4;
				uCoord = new float[paramSet.NumVertsSphr];
				vCoord = new float[paramSet.NumVertsSphr];

				// The two write positions always advance together, so uCoord[k] and vCoord[k]
				// always belong to the same vertex.
				int vertIndexU = 0;
				int vertIndexV = 0;

				#region Flat
				// Wenn nicht Texture Splitter, UV Map als Flat generieren
				if (paramSet.Texturable == TextureMode3D.Flat)
				{
					// Positive x                
					pUScale = (float)(radBevel / (paramSet.Width_Flat + 2 * radBevel));
					pVScale = (float)(radBevel / (paramSet.Depth_Flat + 2 * radBevel));

					// The four upper ring patches put their poles near the texture corners in
					// turn: (pUScale, pVScale), (1 - pUScale, pVScale), (1 - pUScale, 1 -
					// pVScale), (pUScale, 1 - pVScale). Each patch's rings grow toward its corner;
					// this first one is scaled by Width_Flat along u and Depth_Flat along v.
					actU = pUScale;
					actV = pVScale;

					// The pole UV is written latBands - 1 times, which equals TessLevelBevel + 1,
					// the sectors count the face helpers use when they give each fan triangle its
					// own pole copy.
					for (i = 0; i < latBands - 1; i++)
					{
						uCoord[vertIndexU++] = actU;
						vCoord[vertIndexV++] = actV;
					}

					// Each ring i writes an L of 2 * longBands - 1 points: a column at actU
					// running down in v, then a row at v = actV running up in u. With longBands 3
					// and i = 1, the column is u = pUScale/2 at v = pVScale, 3pVScale/4,
					// pVScale/2, and the row is v = pVScale/2 at u = 3pUScale/4, pUScale. The
					// outer ring i = 2 reaches u = 0 and v = 0.
					for (i = 1; i < longBands; i++)
					{
						stepU = pUScale / (longBands - 1);
						// stepV grows with i so the column spans i/(longBands - 1) of pVScale,
						// which keeps inner rings shorter than outer ones.
						stepV = pVScale / (longBands - 1) * i / (longBands - 1);

						actU = pUScale - i * stepU;
						actV = pVScale;

						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU;
							vCoord[vertIndexV++] = actV - j * stepV;
						}

						// After the loop j equals longBands, so this moves actV to the last v
						// written and the row starts at the column's end. The row loop starts at j
						// = 1 so that shared corner point is not written twice.
						actV -= (j - 1) * stepV;

						// stepU is rescaled only after actU used the unscaled step, making the row
						// span i/(longBands - 1) of pUScale just as the column did of pVScale.
						stepU = stepU * i / (longBands - 1);

						for (j = 1; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU + j * stepU;
							vCoord[vertIndexV++] = actV;
						}
					}

					// Positive y                
					pUScale = (float)(radBevel / (paramSet.Depth_Flat + 2 * radBevel));
					pVScale = (float)(radBevel / (paramSet.Height_Flat + 2 * radBevel));

					// A longBands×longBands grid: u falls from pUScale to 0 across j and v rises
					// from 0 to pVScale across i, with pVScale now taken from Height_Flat.
					stepU = pUScale / (longBands - 1);
					stepV = pVScale / (longBands - 1);

					for (i = 0; i < longBands; i++)
					{
						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = pUScale - j * stepU;
							vCoord[vertIndexV++] = i * stepV;
						}
					}

					// Positive x                
					pUScale = (float)(radBevel / (paramSet.Width_Flat + 2 * radBevel));

					// Only the u scale changes; stepV is kept from the grid above, so both grids
					// share the same v rows while u here runs from 1 down to 1 - pUScale. This
					// block depends on coming after that one.
					stepU = pUScale / (longBands - 1);

					for (i = 0; i < longBands; i++)
					{
						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = 1 - j * stepU;
							vCoord[vertIndexV++] = i * stepV;
						}
					}

					// Negative x                
					pUScale = (float)(radBevel / (paramSet.Width_Flat + 2 * radBevel));
					pVScale = (float)(radBevel / (paramSet.Depth_Flat + 2 * radBevel));

					// Same L-ring construction mirrored toward the u = 1 side: the row along u is
					// written first and the column second, and the row's step is the one scaled by
					// i.
					actU = 1 - pUScale;
					actV = pVScale;

					for (i = 0; i < latBands - 1; i++)
					{
						uCoord[vertIndexU++] = actU;
						vCoord[vertIndexV++] = actV;
					}

					for (i = 1; i < longBands; i++)
					{
						stepU = pUScale / (longBands - 1) * i / (longBands - 1);
						stepV = pVScale / (longBands - 1);

						actU = 1 - pUScale;
						actV = pVScale - i * stepV;

						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU + j * stepU;
							vCoord[vertIndexV++] = actV;
						}

						actU += (j - 1) * stepU;

						stepV = stepV * i / (longBands - 1);

						for (j = 1; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU;
							vCoord[vertIndexV++] = actV + j * stepV;
						}
					}

					// Positive y
					pUScale = (float)(radBevel / (paramSet.Width_Flat + 2 * radBevel));
					pVScale = (float)(radBevel / (paramSet.Height_Flat + 2 * radBevel));

					stepU = pUScale / (longBands - 1);
					stepV = pVScale / (longBands - 1);

					for (i = 0; i < longBands; i++)
					{
						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = pUScale - j * stepU;
							vCoord[vertIndexV++] = i * stepV;
						}
					}

					// Positive z
					pUScale = (float)(radBevel / (paramSet.Depth_Flat + 2 * radBevel));

					stepU = pUScale / (longBands - 1);

					for (i = 0; i < longBands; i++)
					{
						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = 1 - j * stepU;
							vCoord[vertIndexV++] = i * stepV;
						}
					}

					// Negative x                
					pUScale = (float)(radBevel / (paramSet.Width_Flat + 2 * radBevel));
					pVScale = (float)(radBevel / (paramSet.Depth_Flat + 2 * radBevel));

					// Rings here grow toward the texture corner (1, 1), so both legs add their
					// steps instead of subtracting them.
					actU = 1 - pUScale;
					actV = 1 - pVScale;

					for (i = 0; i < latBands - 1; i++)
					{
						uCoord[vertIndexU++] = actU;
						vCoord[vertIndexV++] = actV;
					}

					for (i = 1; i < longBands; i++)
					{
						stepU = pUScale / (longBands - 1);
						stepV = pVScale / (longBands - 1) * i / (longBands - 1);

						actU = 1 - pUScale + i * stepU;
						actV = 1 - pVScale;

						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU;
							vCoord[vertIndexV++] = actV + j * stepV;
						}

						actV += (j - 1) * stepV;

						stepU = stepU * i / (longBands - 1);

						for (j = 1; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU - j * stepU;
							vCoord[vertIndexV++] = actV;
						}
					}

					// Positive y
					pUScale = (float)(radBevel / (paramSet.Depth_Flat + 2 * radBevel));
					pVScale = (float)(radBevel / (paramSet.Height_Flat + 2 * radBevel));

					stepU = pUScale / (longBands - 1);
					stepV = pVScale / (longBands - 1);

					for (i = 0; i < longBands; i++)
					{
						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = pUScale - j * stepU;
							vCoord[vertIndexV++] = i * stepV;
						}
					}

					// Positive z
					pUScale = (float)(radBevel / (paramSet.Width_Flat + 2 * radBevel));

					stepU = pUScale / (longBands - 1);

					for (i = 0; i < longBands; i++)
					{
						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = 1 - j * stepU;
							vCoord[vertIndexV++] = i * stepV;
						}
					}

					// Positive x                
					pUScale = (float)(radBevel / (paramSet.Width_Flat + 2 * radBevel));
					pVScale = (float)(radBevel / (paramSet.Depth_Flat + 2 * radBevel));

					// The last upper ring patch grows toward (0, 1); its row runs toward smaller u
					// and its column toward smaller v.
					actU = pUScale;
					actV = 1 - pVScale;

					for (i = 0; i < latBands - 1; i++)
					{
						uCoord[vertIndexU++] = actU;
						vCoord[vertIndexV++] = actV;
					}

					for (i = 1; i < longBands; i++)
					{
						stepU = pUScale / (longBands - 1) * i / (longBands - 1);
						stepV = pVScale / (longBands - 1);

						actU = pUScale;
						actV = 1 - pVScale + i * stepV;

						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU - j * stepU;
							vCoord[vertIndexV++] = actV;
						}

						actU -= (j - 1) * stepU;

						stepV = stepV * i / (longBands - 1);

						for (j = 1; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU;
							vCoord[vertIndexV++] = actV - j * stepV;
						}
					}

					// Positive y
					pUScale = (float)(radBevel / (paramSet.Width_Flat + 2 * radBevel));
					pVScale = (float)(radBevel / (paramSet.Height_Flat + 2 * radBevel));

					stepU = pUScale / (longBands - 1);
					stepV = pVScale / (longBands - 1);

					for (i = 0; i < longBands; i++)
					{
						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = pUScale - j * stepU;
							vCoord[vertIndexV++] = i * stepV;
						}
					}

					pUScale = (float)(radBevel / (paramSet.Depth_Flat + 2 * radBevel));

					stepU = pUScale / (longBands - 1);

					for (i = 0; i < longBands; i++)
					{
						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = 1 - j * stepU;
							vCoord[vertIndexV++] = i * stepV;
						}
					}

					// The four remaining groups put their two grids first and the ring patch last,
					// with v offset by 1 - pVScale so the grids run from 1 - pVScale up to 1.
					pUScale = (float)(radBevel / (paramSet.Depth_Flat + 2 * radBevel));
					pVScale = (float)(radBevel / (paramSet.Height_Flat + 2 * radBevel));

					stepU = pUScale / (longBands - 1);
					stepV = pVScale / (longBands - 1);

					actV = 1 - pVScale;

					for (i = 0; i < longBands; i++)
					{
						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = pUScale - j * stepU;
							vCoord[vertIndexV++] = actV + i * stepV;
						}
					}

					pUScale = (float)(radBevel / (paramSet.Width_Flat + 2 * radBevel));
					stepU = pUScale / (longBands - 1);

					for (i = 0; i < longBands; i++)
					{
						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = 1 - j * stepU;
							vCoord[vertIndexV++] = actV + i * stepV;
						}
					}

					pUScale = (float)(radBevel / (paramSet.Width_Flat + 2 * radBevel));
					pVScale = (float)(radBevel / (paramSet.Depth_Flat + 2 * radBevel));

					// Rings are written from the outer one (i = longBands - 1) inward, the reverse
					// of the upper patches, and the pole copies follow them. This is the
					// rings-then-pole order CreateSphereFacesLowHemi indexes.
					for (i = longBands - 1; i > 0; i--)
					{
						stepU = pUScale / (longBands - 1);
						stepV = pVScale / (longBands - 1) * i / (longBands - 1);

						actU = pUScale - i * stepU;
						actV = 1 - pVScale;

						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU;
							vCoord[vertIndexV++] = actV + j * stepV;
						}

						actV += (j - 1) * stepV;

						stepU = stepU * i / (longBands - 1);

						for (j = 1; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU + j * stepU;
							vCoord[vertIndexV++] = actV;
						}
					}

					// actU and actV are reset because the ring loop left them at its innermost
					// row; the pole uses the Width/Depth scales set before that loop.
					actU = pUScale;
					actV = 1 - pVScale;

					for (i = 0; i < latBands - 1; i++)
					{
						uCoord[vertIndexU++] = actU;
						vCoord[vertIndexV++] = actV;
					}

					pUScale = (float)(radBevel / (paramSet.Width_Flat + 2 * radBevel));
					pVScale = (float)(radBevel / (paramSet.Height_Flat + 2 * radBevel));

					stepU = pUScale / (longBands - 1);
					stepV = pVScale / (longBands - 1);

					actV = 1 - pVScale;

					for (i = 0; i < longBands; i++)
					{
						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = pUScale - j * stepU;
							vCoord[vertIndexV++] = actV + i * stepV;
						}
					}

					pUScale = (float)(radBevel / (paramSet.Depth_Flat + 2 * radBevel));
					stepU = pUScale / (longBands - 1);

					for (i = 0; i < longBands; i++)
					{
						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = 1 - j * stepU;
							vCoord[vertIndexV++] = actV + i * stepV;
						}
					}

					pUScale = (float)(radBevel / (paramSet.Width_Flat + 2 * radBevel));
					pVScale = (float)(radBevel / (paramSet.Depth_Flat + 2 * radBevel));

					for (i = longBands - 1; i > 0; i--)
					{
						stepU = pUScale / (longBands - 1) * i / (longBands - 1);
						stepV = pVScale / (longBands - 1);

						actU = 1 - pUScale;
						actV = 1 - pVScale + i * stepV;

						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU + j * stepU;
							vCoord[vertIndexV++] = actV;
						}

						actU += (j - 1) * stepU;

						stepV = stepV * i / (longBands - 1);

						for (j = 1; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU;
							vCoord[vertIndexV++] = actV - j * stepV;
						}
					}

					// Pole at (1 - pUScale, 1 - pVScale), the point this patch's rings shrank
					// toward.
					actU = 1 - pUScale;
					actV = 1 - pVScale;

					for (i = 0; i < latBands - 1; i++)
					{
						uCoord[vertIndexU++] = actU;
						vCoord[vertIndexV++] = actV;
					}

					pUScale = (float)(radBevel / (paramSet.Depth_Flat + 2 * radBevel));
					pVScale = (float)(radBevel / (paramSet.Height_Flat + 2 * radBevel));

					stepU = pUScale / (longBands - 1);
					stepV = pVScale / (longBands - 1);

					actV = 1 - pVScale;

					for (i = 0; i < longBands; i++)
					{
						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = pUScale - j * stepU;
							vCoord[vertIndexV++] = actV + i * stepV;
						}
					}

					pUScale = (float)(radBevel / (paramSet.Width_Flat + 2 * radBevel));
					stepU = pUScale / (longBands - 1);

					for (i = 0; i < longBands; i++)
					{
						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = 1 - j * stepU;
							vCoord[vertIndexV++] = actV + i * stepV;
						}
					}

					pUScale = (float)(radBevel / (paramSet.Width_Flat + 2 * radBevel));
					pVScale = (float)(radBevel / (paramSet.Depth_Flat + 2 * radBevel));

					for (i = longBands - 1; i > 0; i--)
					{
						stepU = pUScale / (longBands - 1);
						stepV = pVScale / (longBands - 1) * i / (longBands - 1);

						actU = 1 - pUScale + i * stepU;
						actV = pVScale;

						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU;
							vCoord[vertIndexV++] = actV - j * stepV;
						}

						actV -= (j - 1) * stepV;

						stepU = stepU * i / (longBands - 1);

						for (j = 1; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU - j * stepU;
							vCoord[vertIndexV++] = actV;
						}
					}

					actU = 1 - pUScale;
					actV = pVScale;

					for (i = 0; i < latBands - 1; i++)
					{
						uCoord[vertIndexU++] = actU;
						vCoord[vertIndexV++] = actV;
					}

					pUScale = (float)(radBevel / (paramSet.Width_Flat + 2 * radBevel));
					pVScale = (float)(radBevel / (paramSet.Height_Flat + 2 * radBevel));

					stepU = pUScale / (longBands - 1);
					stepV = pVScale / (longBands - 1);

					actV = 1 - pVScale;

					for (i = 0; i < longBands; i++)
					{
						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = pUScale - j * stepU;
							vCoord[vertIndexV++] = actV + i * stepV;
						}
					}

					pUScale = (float)(radBevel / (paramSet.Depth_Flat + 2 * radBevel));
					stepU = pUScale / (longBands - 1);

					for (i = 0; i < longBands; i++)
					{
						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = 1 - j * stepU;
							vCoord[vertIndexV++] = actV + i * stepV;
						}
					}

					pUScale = (float)(radBevel / (paramSet.Width_Flat + 2 * radBevel));
					pVScale = (float)(radBevel / (paramSet.Depth_Flat + 2 * radBevel));

					for (i = longBands - 1; i > 0; i--)
					{
						stepU = pUScale / (longBands - 1) * i / (longBands - 1);
						stepV = pVScale / (longBands - 1);

						actU = pUScale;
						actV = pVScale - i * stepV;

						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU - j * stepU;
							vCoord[vertIndexV++] = actV;
						}

						actU -= (j - 1) * stepU;

						stepV = stepV * i / (longBands - 1);

						for (j = 1; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU;
							vCoord[vertIndexV++] = actV + j * stepV;
						}
					}

					actU = pUScale;
					actV = pVScale;

					for (i = 0; i < latBands - 1; i++)
					{
						uCoord[vertIndexU++] = actU;
						vCoord[vertIndexV++] = actV;
					}
				}
				#endregion
				else
				{
					#region Split Tex
					// Positive x                
					pUScale = (float)(radBevel / (paramSet.Width_Flat + 2 * radBevel) / 3.0);
					pVScale = (float)(radBevel / (paramSet.Depth_Flat + 2 * radBevel) / 2.0);

					// Split mode divides u scales by 3 and v scales by 2 and adds offsets of 1/3,
					// 2/3 and 0.5, so each block lands inside one cell of a three-column, two-row
					// layout. With the Flat pUScale of 0.1195 above, this patch uses about 0.0398,
					// and its pole sits at u ≈ 0.6667 + 0.0398 = 0.7065.
					actU = 0.6666667f + pUScale;
					actV = pVScale;

					for (i = 0; i < latBands - 1; i++)
					{
						uCoord[vertIndexU++] = actU;
						vCoord[vertIndexV++] = actV;
					}

					for (i = 1; i < longBands; i++)
					{
						stepU = pUScale / (longBands - 1);
						stepV = pVScale / (longBands - 1) * i / (longBands - 1);

						actU = 0.6666667f + pUScale - i * stepU;
						actV = pVScale;

						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU;
							vCoord[vertIndexV++] = actV - j * stepV;
						}

						actV -= (j - 1) * stepV;

						stepU = stepU * i / (longBands - 1);

						for (j = 1; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU + j * stepU;
							vCoord[vertIndexV++] = actV;
						}
					}

					// Positive y                
					pUScale = (float)(radBevel / (paramSet.Depth_Flat + 2 * radBevel) / 3.0);
					pVScale = (float)(radBevel / (paramSet.Height_Flat + 2 * radBevel) / 2.0);

					stepU = pUScale / (longBands - 1);
					stepV = pVScale / (longBands - 1);

					// actV 0.5 moves this grid into the second row, v from 0.5 to 0.5 + pVScale;
					// the next grid reuses actV and stepV.
					actU = 0.33333334f + pUScale;
					actV = 0.5f;

					for (i = 0; i < longBands; i++)
					{
						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU - j * stepU;
							vCoord[vertIndexV++] = i * stepV + actV;
						}
					}

					pUScale = (float)(radBevel / (paramSet.Width_Flat + 2 * radBevel) / 3.0);
					stepU = pUScale / (longBands - 1);

					// Only actU is reset, to 1/3; actV and stepV carry over from the grid above.
					actU = 0.33333334f;

					for (i = 0; i < longBands; i++)
					{
						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU - j * stepU;
							vCoord[vertIndexV++] = i * stepV + actV;
						}
					}

					// Positive x                
					pUScale = (float)(radBevel / (paramSet.Width_Flat + 2 * radBevel) / 3.0);
					pVScale = (float)(radBevel / (paramSet.Depth_Flat + 2 * radBevel) / 2.0);

					actU = 1 - pUScale;
					actV = pVScale;

					for (i = 0; i < latBands - 1; i++)
					{
						uCoord[vertIndexU++] = actU;
						vCoord[vertIndexV++] = actV;
					}

					for (i = 1; i < longBands; i++)
					{
						stepU = pUScale / (longBands - 1) * i / (longBands - 1);
						stepV = pVScale / (longBands - 1);

						actU = 1 - pUScale;
						actV = pVScale - i * stepV;

						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU + j * stepU;
							vCoord[vertIndexV++] = actV;
						}

						actU += (j - 1) * stepU;

						stepV = stepV * i / (longBands - 1);

						for (j = 1; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU;
							vCoord[vertIndexV++] = actV + j * stepV;
						}
					}

					// Positive y
					pUScale = (float)(radBevel / (paramSet.Width_Flat + 2 * radBevel) / 3.0);
					pVScale = (float)(radBevel / (paramSet.Height_Flat + 2 * radBevel) / 2.0);

					stepU = pUScale / (longBands - 1);
					stepV = pVScale / (longBands - 1);

					actV = 0.5f;

					for (i = 0; i < longBands; i++)
					{
						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = pUScale - j * stepU;
							vCoord[vertIndexV++] = i * stepV + actV;
						}
					}

					// Positive z
					pUScale = (float)(radBevel / (paramSet.Depth_Flat + 2 * radBevel) / 3.0);

					stepU = pUScale / (longBands - 1);
					// This grid keeps stepV from the one above but writes v = i * stepV without
					// actV, so it sits in the first row starting at v = 0.
					actU = 0.6666667f;

					for (i = 0; i < longBands; i++)
					{
						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU - j * stepU;
							vCoord[vertIndexV++] = i * stepV;
						}
					}

					// Negative x                
					pUScale = (float)(radBevel / (paramSet.Width_Flat + 2 * radBevel) / 3.0);
					pVScale = (float)(radBevel / (paramSet.Depth_Flat + 2 * radBevel) / 2.0);

					actU = 1 - pUScale;
					// Pole at (1 - pUScale, 0.5 - pVScale); rings grow toward (1, 0.5), the corner
					// of the cell u from 2/3 to 1, v from 0 to 0.5.
					actV = 0.5f - pVScale;

					for (i = 0; i < latBands - 1; i++)
					{
						uCoord[vertIndexU++] = actU;
						vCoord[vertIndexV++] = actV;
					}

					for (i = 1; i < longBands; i++)
					{
						stepU = pUScale / (longBands - 1);
						stepV = pVScale / (longBands - 1) * i / (longBands - 1);

						actU = 1 - pUScale + i * stepU;
						actV = 0.5f - pVScale;

						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU;
							vCoord[vertIndexV++] = actV + j * stepV;
						}

						actV += (j - 1) * stepV;

						stepU = stepU * i / (longBands - 1);

						for (j = 1; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU - j * stepU;
							vCoord[vertIndexV++] = actV;
						}
					}

					// Positive y
					pUScale = (float)(radBevel / (paramSet.Depth_Flat + 2 * radBevel) / 3.0);
					pVScale = (float)(radBevel / (paramSet.Height_Flat + 2 * radBevel) / 2.0);

					stepU = pUScale / (longBands - 1);
					stepV = pVScale / (longBands - 1);

					actU = 0.33333334f + pUScale;

					for (i = 0; i < longBands; i++)
					{
						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU - j * stepU;
							vCoord[vertIndexV++] = i * stepV;
						}
					}

					// Positive z
					pUScale = (float)(radBevel / (paramSet.Width_Flat + 2 * radBevel) / 3.0);

					stepU = pUScale / (longBands - 1);

					actU = 0.33333334f;

					for (i = 0; i < longBands; i++)
					{
						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU - j * stepU;
							vCoord[vertIndexV++] = i * stepV;
						}
					}

					// Negative x                
					pUScale = (float)(radBevel / (paramSet.Width_Flat + 2 * radBevel) / 3.0);
					pVScale = (float)(radBevel / (paramSet.Depth_Flat + 2 * radBevel) / 2.0);

					actU = 0.6666667f + pUScale;
					actV = 0.5f - pVScale;

					for (i = 0; i < latBands - 1; i++)
					{
						uCoord[vertIndexU++] = actU;
						vCoord[vertIndexV++] = actV;
					}

					for (i = 1; i < longBands; i++)
					{
						stepU = pUScale / (longBands - 1) * i / (longBands - 1);
						stepV = pVScale / (longBands - 1);

						actU = 0.6666667f + pUScale;
						actV = 0.5f - pVScale + i * stepV;

						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU - j * stepU;
							vCoord[vertIndexV++] = actV;
						}

						actU -= (j - 1) * stepU;

						stepV = stepV * i / (longBands - 1);

						for (j = 1; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU;
							vCoord[vertIndexV++] = actV - j * stepV;
						}
					}

					// Positive y
					pUScale = (float)(radBevel / (paramSet.Width_Flat + 2 * radBevel) / 3.0);
					pVScale = (float)(radBevel / (paramSet.Height_Flat + 2 * radBevel) / 2.0);

					stepU = pUScale / (longBands - 1);
					stepV = pVScale / (longBands - 1);

					for (i = 0; i < longBands; i++)
					{
						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = pUScale - j * stepU;
							vCoord[vertIndexV++] = i * stepV;
						}
					}

					// Positive z
					pUScale = (float)(radBevel / (paramSet.Depth_Flat + 2 * radBevel) / 3.0);

					stepU = pUScale / (longBands - 1);

					// This grid covers u from 2/3 - pUScale up to 2/3, with v rising from 0.5.
					actU = 0.6666667f;
					actV = 0.5f;

					for (i = 0; i < longBands; i++)
					{
						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU - j * stepU;
							vCoord[vertIndexV++] = i * stepV + actV;
						}
					}

					// Positive y
					pUScale = (float)(radBevel / (paramSet.Depth_Flat + 2 * radBevel) / 3.0);
					pVScale = (float)(radBevel / (paramSet.Height_Flat + 2 * radBevel) / 2.0);

					stepU = pUScale / (longBands - 1);
					stepV = pVScale / (longBands - 1);

					actU = 0.33333334f + pUScale;
					// The lower groups start here in split mode; their grids begin at v = 1 -
					// pVScale and rise to 1.
					actV = 1 - pVScale;

					for (i = 0; i < longBands; i++)
					{
						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU - j * stepU;
							vCoord[vertIndexV++] = i * stepV + actV;
						}
					}

					// Positive z
					pUScale = (float)(radBevel / (paramSet.Width_Flat + 2 * radBevel) / 3.0);

					stepU = pUScale / (longBands - 1);

					actU = 0.33333334f;

					for (i = 0; i < longBands; i++)
					{
						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU - j * stepU;
							vCoord[vertIndexV++] = i * stepV + actV;
						}
					}

					// Negative y
					pUScale = (float)(radBevel / (paramSet.Width_Flat + 2 * radBevel) / 3.0);
					pVScale = (float)(radBevel / (paramSet.Depth_Flat + 2 * radBevel) / 2.0);

					// As in the Flat branch, rings are written outer-first and the pole copies
					// follow.
					for (i = longBands - 1; i > 0; i--)
					{
						stepU = pUScale / (longBands - 1);
						stepV = pVScale / (longBands - 1) * i / (longBands - 1);

						actU = 0.6666667f + pUScale - i * stepU;
						actV = 1 - pVScale;

						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU;
							vCoord[vertIndexV++] = actV + j * stepV;
						}

						actV += (j - 1) * stepV;

						stepU = stepU * i / (longBands - 1);

						for (j = 1; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU + j * stepU;
							vCoord[vertIndexV++] = actV;
						}
					}

					actU = 0.6666667f + pUScale;
					actV = 1 - pVScale;

					for (i = 0; i < latBands - 1; i++)
					{
						uCoord[vertIndexU++] = actU;
						vCoord[vertIndexV++] = actV;
					}

					pUScale = (float)(radBevel / (paramSet.Width_Flat + 2 * radBevel) / 3.0);
					pVScale = (float)(radBevel / (paramSet.Height_Flat + 2 * radBevel) / 2.0);

					stepU = pUScale / (longBands - 1);
					stepV = pVScale / (longBands - 1);

					actU = pUScale;
					actV = 1 - pVScale;

					for (i = 0; i < longBands; i++)
					{
						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU - j * stepU;
							vCoord[vertIndexV++] = actV + i * stepV;
						}
					}

					pUScale = (float)(radBevel / (paramSet.Depth_Flat + 2 * radBevel) / 3.0);
					stepU = pUScale / (longBands - 1);

					actU = 0.6666667f;
					// With actV = 0.5 - pVScale and stepV from the grid above, this grid ends
					// exactly at v = 0.5.
					actV = 0.5f - pVScale;

					for (i = 0; i < longBands; i++)
					{
						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU - j * stepU;
							vCoord[vertIndexV++] = actV + i * stepV;
						}
					}

					// Negative x                
					pUScale = (float)(radBevel / (paramSet.Width_Flat + 2 * radBevel) / 3.0);
					pVScale = (float)(radBevel / (paramSet.Depth_Flat + 2 * radBevel) / 2.0);

					for (i = longBands - 1; i > 0; i--)
					{
						stepU = pUScale / (longBands - 1) * i / (longBands - 1);
						stepV = pVScale / (longBands - 1);

						actU = 1 - pUScale;
						actV = 1 - pVScale + i * stepV;

						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU + j * stepU;
							vCoord[vertIndexV++] = actV;
						}

						actU += (j - 1) * stepU;

						stepV = stepV * i / (longBands - 1);

						for (j = 1; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU;
							vCoord[vertIndexV++] = actV - j * stepV;
						}
					}

					actU = 1 - pUScale;
					actV = 1 - pVScale;

					for (i = 0; i < latBands - 1; i++)
					{
						uCoord[vertIndexU++] = actU;
						vCoord[vertIndexV++] = actV;
					}

					pUScale = (float)(radBevel / (paramSet.Depth_Flat + 2 * radBevel) / 3.0);
					pVScale = (float)(radBevel / (paramSet.Height_Flat + 2 * radBevel) / 2.0);

					stepU = pUScale / (longBands - 1);
					stepV = pVScale / (longBands - 1);

					actU = 0.33333334f + pUScale;
					actV = 0.5f - pVScale;

					for (i = 0; i < longBands; i++)
					{
						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU - j * stepU;
							vCoord[vertIndexV++] = actV + i * stepV;
						}
					}

					pUScale = (float)(radBevel / (paramSet.Width_Flat + 2 * radBevel) / 3.0);
					stepU = pUScale / (longBands - 1);

					actU = 0.33333334f;

					for (i = 0; i < longBands; i++)
					{
						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU - j * stepU;
							vCoord[vertIndexV++] = actV + i * stepV;
						}
					}

					// Positive x                
					pUScale = (float)(radBevel / (paramSet.Width_Flat + 2 * radBevel) / 3.0);
					pVScale = (float)(radBevel / (paramSet.Depth_Flat + 2 * radBevel) / 2.0);

					for (i = longBands - 1; i > 0; i--)
					{
						stepU = pUScale / (longBands - 1);
						stepV = pVScale / (longBands - 1) * i / (longBands - 1);

						actU = 1 - pUScale + i * stepU;
						// Pole at (1 - pUScale, 0.5 + pVScale) in the second row; the column runs
						// down in v and the outer ring reaches (1, 0.5).
						actV = 0.5f + pVScale;

						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU;
							vCoord[vertIndexV++] = actV - j * stepV;
						}

						actV -= (j - 1) * stepV;

						stepU = stepU * i / (longBands - 1);

						for (j = 1; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU - j * stepU;
							vCoord[vertIndexV++] = actV;
						}
					}

					actU = 1 - pUScale;
					actV = 0.5f + pVScale;

					for (i = 0; i < latBands - 1; i++)
					{
						uCoord[vertIndexU++] = actU;
						vCoord[vertIndexV++] = actV;
					}

					pUScale = (float)(radBevel / (paramSet.Width_Flat + 2 * radBevel) / 3.0);
					pVScale = (float)(radBevel / (paramSet.Height_Flat + 2 * radBevel) / 2.0);

					stepU = pUScale / (longBands - 1);
					stepV = pVScale / (longBands - 1);

					actU = pUScale;
					actV = 0.5f - pVScale;

					for (i = 0; i < longBands; i++)
					{
						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU - j * stepU;
							vCoord[vertIndexV++] = actV + i * stepV;
						}
					}

					pUScale = (float)(radBevel / (paramSet.Depth_Flat + 2 * radBevel) / 3.0);
					stepU = pUScale / (longBands - 1);

					actU = 0.6666667f;
					actV = 1 - pVScale;

					for (i = 0; i < longBands; i++)
					{
						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU - j * stepU;
							vCoord[vertIndexV++] = actV + i * stepV;
						}
					}

					// Negative x                
					pUScale = (float)(radBevel / (paramSet.Width_Flat + 2 * radBevel) / 3.0);
					pVScale = (float)(radBevel / (paramSet.Depth_Flat + 2 * radBevel) / 2.0);

					for (i = longBands - 1; i > 0; i--)
					{
						stepU = pUScale / (longBands - 1) * i / (longBands - 1);
						stepV = pVScale / (longBands - 1);

						actU = 0.6666667f + pUScale;
						actV = 0.5f + pVScale - i * stepV;

						for (j = 0; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU - j * stepU;
							vCoord[vertIndexV++] = actV;
						}

						actU -= (j - 1) * stepU;

						stepV = stepV * i / (longBands - 1);

						for (j = 1; j < longBands; j++)
						{
							uCoord[vertIndexU++] = actU;
							vCoord[vertIndexV++] = actV + j * stepV;
						}
					}

					// Final pole of the split branch. After it vertIndexU holds the total written,
					// the same as in the Flat branch because the block shapes match.
					actU = 0.6666667f + pUScale;
					actV = 0.5f + pVScale;

					for (i = 0; i < latBands - 1; i++)
					{
						uCoord[vertIndexU++] = actU;
						vCoord[vertIndexV++] = actV;
					}
					#endregion
				}
			}
			#endregion

			#region Face Helpers
			/// <summary>
			/// Writes triangle indices for one upper patch into the unmanaged buffer from
			/// indices[bufOffset]. It first writes a fan of sectors triangles from the pole copies
			/// to the first ring, then rings - 1 bands of two triangles per sector between
			/// neighbouring rings. The vertices from faceOffset are expected to be sectors pole
			/// copies followed by rings rows of sectors + 1 each. The pointer is not
			/// bounds-checked, so the buffer must hold numFaces * 3 entries from bufOffset. rings
			/// must be at least 1, since numFaces turns negative at 0 while the fan is still
			/// written.
			/// </summary>
			private unsafe static ushort CreateSphereFacesUpHemi(uint* indices, CubePS paramSet, int rings, ushort faceOffset, ref int bufOffset)
			{
				int i, j;
				int sectors = paramSet.TessLevelBevel + 1;
				// Example: sectors 4 and rings 2 give 1 * 4 * 2 + 4 = 12 triangles, 36 indices,
				// which is exactly what the loops write (four fan triangles of 3 plus four quads
				// of 6).
				int numFaces = ((rings - 1) * sectors * 2) + sectors;
				int stackInt = 0;
				int ti = 0;

				// Offsets are relative to ti. The first ring starts sectors entries after pole
				// copy 0, and each later ring lies sectors + 1 entries after the previous one,
				// which gives the (sectors + 1) * 2 - 1 and (sectors + 1) * 2 values.
				ushort faceIndexOffTriang1 = (ushort)(sectors);
				ushort faceIndexOffTriang2 = (ushort)(sectors + 1);
				ushort faceIndexOffQuad1 = (ushort)(sectors);
				ushort faceIndexOffQuad2 = (ushort)((sectors + 1) * 2 - 1);
				ushort faceIndexOffQuad3 = (ushort)((sectors + 1) * 2);
				ushort faceIndexOffQuad4 = (ushort)(sectors);
				ushort faceIndexOffQuad5 = (ushort)((sectors + 1) * 2);
				ushort faceIndexOffQuad6 = (ushort)(sectors + 1);

				// Writes go through this local cursor; bufOffset is advanced only once at the end,
				// by the count held in numFaces.
				int actOffset = bufOffset;

				// Top faces
				for (i = 0; i < sectors; ++i)
				{
					// Example with sectors 4 and faceOffset 0: (0, 4, 5), (1, 5, 6), (2, 6, 7),
					// (3, 7, 8), so each pole copy joins two neighbouring vertices of the first
					// ring, 4..8.
					ti = i + faceOffset;
					// Values pass through a ushort cast before being stored as uint, so any index
					// of 65536 or more wraps; faceOffset plus the returned span must stay below
					// that.
					indices[actOffset++] = (ushort)ti;
					indices[actOffset++] = (ushort)(faceIndexOffTriang1 + ti);
					indices[actOffset++] = (ushort)(faceIndexOffTriang2 + ti);
				}

				// middle Rings
				for (i = 1; i < rings; i++)
				{
					for (j = 0; j < sectors; ++j)
					{
						// Each sector adds two triangles sharing ring vertex ti + sectors. With
						// sectors 4 and stackInt 0, j = 0 gives (4, 9, 10) and (4, 10, 5), joining
						// vertices 4 and 5 of the first ring to 9 and 10 of the second.
						ti = j + stackInt + faceOffset;

						// Quad
						indices[actOffset++] = (ushort)(faceIndexOffQuad1 + ti);
						indices[actOffset++] = (ushort)(faceIndexOffQuad2 + ti);
						indices[actOffset++] = (ushort)(faceIndexOffQuad3 + ti);
						indices[actOffset++] = (ushort)(faceIndexOffQuad4 + ti);
						indices[actOffset++] = (ushort)(faceIndexOffQuad5 + ti);
						indices[actOffset++] = (ushort)(faceIndexOffQuad6 + ti);
					}
					// Each ring holds sectors + 1 vertices, one more than its sector count,
					// because the last sector uses the ring's final vertex rather than wrapping to
					// its first.
					stackInt += sectors + 1;
				}

				bufOffset += numFaces * 3;
				// The span is sectors pole copies plus rings rows of sectors + 1; with sectors 4
				// and rings 2 that is 14, covering faceOffset through faceOffset + 13.
				return (ushort)(rings * (sectors + 1) + sectors);
			}

			/// <summary>
			/// Mirror of CreateSphereFacesUpHemi for a lower patch: the vertices from faceOffset
			/// are rings rows of sectors + 1 followed by sectors pole copies, so the bands come
			/// first and the fan closes on the pole last. For equal arguments it writes the same
			/// triangle count and returns the same span, with the same buffer and rings
			/// preconditions.
			/// </summary>
			private unsafe static ushort CreateSphereFacesLowHemi(uint* indices, CubePS paramSet, int rings, ushort faceOffset, ref int bufOffset)
			{
				int i, j;
				int sectors = paramSet.TessLevelBevel + 1;
				int numFaces = ((rings - 1) * sectors * 2) + sectors;

				int stackInt = 0;
				int ti = 0;

				// Here ti points into the current ring itself. sectors + 1 reaches the same column
				// of the next ring, sectors + 2 the column after it, and 1 the next vertex in the
				// same ring.
				ushort faceIndexOffQuad1 = (ushort)(sectors + 1);
				ushort faceIndexOffQuad2 = (ushort)(sectors + 2);
				ushort faceIndexOffQuad3 = (ushort)(sectors + 2);
				ushort faceIndexOffQuad4 = (ushort)(sectors + 1);
				ushort faceIndexOffQuad5 = 1;

				int actOffset = bufOffset;

				// middle Rings
				for (i = 1; i < rings; i++)
				{
					for (j = 0; j < sectors; ++j)
					{
						// Example with sectors 4 and stackInt 0: j = 0 gives (0, 5, 6) and (0, 6,
						// 1), joining vertices 0 and 1 of the first ring to 5 and 6 of the next.
						ti = j + stackInt + faceOffset;

						// Quad
						indices[actOffset++] = (ushort)ti;
						indices[actOffset++] = (ushort)(faceIndexOffQuad1 + ti);
						indices[actOffset++] = (ushort)(faceIndexOffQuad2 + ti);
						indices[actOffset++] = (ushort)ti;
						indices[actOffset++] = (ushort)(faceIndexOffQuad3 + ti);
						indices[actOffset++] = (ushort)(faceIndexOffQuad5 + ti);
					}
					stackInt += sectors + 1;
				}

				// Bottom faces
				for (i = 0; i < sectors; ++i)
				{
					// stackInt now points at the last ring, (rings - 1) * (sectors + 1) entries
					// in, and ti + sectors + 1 lands on pole copy i after it. With sectors 4 and
					// rings 2, stackInt is 5, i = 0 gives (5, 10, 6), and the pole copies are
					// 10..13.
					ti = i + stackInt + faceOffset;
					indices[actOffset++] = (ushort)ti;
					indices[actOffset++] = (ushort)(faceIndexOffQuad4 + ti);
					indices[actOffset++] = (ushort)(faceIndexOffQuad5 + ti);
				}

				// Same total as the upper helper: 3 indices per fan triangle plus 6 per sector for
				// each band.
				bufOffset += numFaces * 3;
				return (ushort)(rings * (sectors + 1) + sectors);
			}
			#endregion

			private partial struct CreateContext
			{
				/// <summary>
				/// All fields are readonly, so they can only be assigned in a constructor or
				/// initializer of this struct and a context stays fixed once built.
				/// </summary>
				public readonly float innerX0;
				public readonly float innerY0;
				public readonly float innerZ0;
				public readonly float innerW;
				public readonly float innerH;
				public readonly float innerD;
				public readonly float innerX1;
				public readonly float innerY1;
				public readonly float innerZ1;
				public readonly float radius;
				public readonly int xSubDiv;
				public readonly int ySubDiv;
				public readonly int zSubDiv;
			}
		}
	}
}
