using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Tools;
using Zalrafen.Kernel.Engine;
using SlimDX;
using PS = Zalrafen.Basics.GeoGenerator.CylinderPS;

namespace Zalrafen.Basics
{
	partial class GeoGenerator
	{
		#region Cylinder
		#region CylinderPS

		public partial struct CylinderPS : IResourcePSName
		{
			#region Constructor & Parameters
			public float Width;
			public float Height;
			public float Length;
			public float InnerRingRadius;
			public float BevelRadius;
			public Bevels BeveledEdges;
			public double Angle1;
			public double Angle2;
			public VAlignmentX AlignX;
			public VAlignmentY AlignY;
			public VAlignmentZ AlignZ;
			public ushort TessLevelRing;
			public ushort TessLevelSegm;
			public ushort TessLevelLength;
			public ushort TessLevelBevel;
			public bool FlatBevel;
			public CylinderSubsets Subsets;
			public TextureMode Texturable;
			public ApertureCoverMode ApertureMode;

			internal int NumVerts;
			internal int NumFaces;
			internal int erasedSegmUp;
			internal int erasedSegmDwn;
			internal bool partialSegmUp;
			internal bool partialSegmDwn;
			internal float deltaPhiDegree;
			internal int coverBevelVertexCount;

			public override bool Equals(object obj)
			{
				if(!(obj is CylinderPS)) return false;

				CylinderPS Obj = (CylinderPS)obj;

				return ((Obj.Width == Width) && (Obj.Height == Height)
					&& (Obj.Length == Length) && (Obj.InnerRingRadius == InnerRingRadius)
					&& (Obj.BevelRadius == BevelRadius) && (Obj.BeveledEdges == BeveledEdges)
					&& (Obj.Angle1 == Angle1) && (Obj.Angle2 == Angle2)
					&& (Obj.AlignX == AlignX) && (Obj.AlignY == AlignY) && (Obj.AlignZ == AlignZ)
					&& (Obj.TessLevelSegm == TessLevelSegm) && (Obj.TessLevelRing == TessLevelRing)
					&& (Obj.TessLevelLength == TessLevelLength) && (Obj.TessLevelBevel == TessLevelBevel)
					&& (Obj.FlatBevel == FlatBevel) && (Obj.Texturable == Texturable) 
					&& (Obj.ApertureMode == ApertureMode) && (Obj.Subsets == Subsets));
			}

			public override int GetHashCode()
			{
				// Only size and Angle2 feed the hash; equal sets still hash equally, and Equals
				// decides the rest.
				return (int)(Width * 100f + Height) + (int)(Length * 1000f) + (int)(Angle2 * 10000d);
			}

			public CylinderPS(
				float width,
				float height,
				float length,
				float ringRadius,
				float bevelRadius,
				Bevels bevels,
				float angle1,
				float angle2,
				VAlignmentX alignX,
				VAlignmentY alignY,
				VAlignmentZ alignZ,
				ushort tessLevelSegm,
				ushort tessLevelRing,
				ushort tessLevelLength,
				ushort tessLevelBevel,
				CylinderSubsets subsets,
				TextureMode texturable,
				ApertureCoverMode apertureMode)
				: this()
			{
				Width = width;
				Height = height;
				Length = length;
				InnerRingRadius = ringRadius;
				BevelRadius = bevelRadius;
				BeveledEdges = bevels;
				Angle1 = angle1;
				Angle2 = angle2;
				AlignX = alignX;
				AlignY = alignY;
				AlignZ = alignZ;
				TessLevelRing = tessLevelRing;
				TessLevelSegm = tessLevelSegm;
				TessLevelLength = tessLevelLength;

				deltaPhiDegree = 360.0f / (tessLevelSegm + 3);

				Subsets = subsets;

				//if "beveled" is needed then 'TessLevelBevel' shouldn't be equal to 0
				if(tessLevelBevel == 0)
				{
					FlatBevel = true;
					tessLevelBevel = 1;
				}
				else
					FlatBevel = false;

				// The stored level is always even and at least 2; a requested level of 3 is stored
				// as 6.
				tessLevelBevel *= 2;
				TessLevelBevel = tessLevelBevel;
				Texturable = texturable;
				ApertureMode = apertureMode;

				// move initial angle1 position (values are from 0.0f to 360.0f) to [0...PI2] values range
				angle1 %= 360.0f;					// check first input param (degrees). If the user set value more than 360, 
													// get the rest of the division by 360.

				if(angle1<0)							// if the value is negative add 
					Angle1 = 360.0d + angle1;			// 360 degree = 2 * Pi
				else
					Angle1 = angle1;

				Angle1 = Angle1 / 360.0d * PI2;			// [degree] to [Radian]

				// the same for angle 2
				if((angle2 != 0) && (angle2 % 360.0f == 0))
				{
					// if the angle 2 > 0 and angle2 = full circle, don't work with angles.
					// Full circle is easier so forget anout the rest of them.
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

				// initialize vertex and face levels
				NumVerts = 0;
				NumFaces = 0;
				coverBevelVertexCount = 0;
				erasedSegmUp = 0;
				erasedSegmDwn = 0;
				partialSegmUp = false;
				partialSegmDwn = false;
			}
			#endregion Constructor & Parameters
		}
		#endregion CylinderPS
		#endregion Cylinder
	}
}
