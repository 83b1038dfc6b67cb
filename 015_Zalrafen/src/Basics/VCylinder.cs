/*
 * Defines a cylinder geometry node whose settings (size, hole, start angle and sweep, alignment,
 * visible parts, texture modes, tessellation) live in value objects created in the constructor.
 * Serialize and Deserialize write and read those objects in a fixed order. When geometry is
 * needed, GetGeometryUnchecked stamps the requested vertex type into the stored ParameterSet and
 * asks the renderer's resource manager for a resource built by the RG singleton. ParameterSet
 * normalizes the angles to radians and precomputes vertex and face counts and buffer offsets.
 * RG.GenerateResource uses those counts to create or reuse a Direct3D mesh, fill its buffers and
 * tag face ranges with subset attributes, and ShouldRenderSubset maps the Subset flags onto those
 * subset ids.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Math;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace Zalrafen.Basics
{
	[VToolBoxItem("Cylinder", "Cyl*", "Icons.Cylinder.png", "Zalrafen.Nodes.Design")]
	[ClassIcon("Icons.Cylinder.png","Zalrafen.Nodes.Design")]
	[Sort(50)]
	[Category("Geometry")]
	public partial class VCylinder : VMeshBase, IManagedCategories
	{
		#region Variables
		/// <summary>
		/// Each setting is held in a value object owned by this node; the public properties below
		/// only unwrap it and forward to it.
		/// </summary>
		protected VSingle _SizeX;
		protected VSingle _SizeY;
		protected VSingle _SizeZ;
		protected VSingle _Hole;
		protected VSingle _AngleStart;
		protected VSingle _Angle;
		protected VInt32 _AlignX;
		protected VInt32 _AlignY;
		protected VInt32 _AlignZ;
		protected VBoolean _SubsetTop;
		protected VBoolean _SubsetBottom;
		protected VBoolean _SubsetOuterHull;
		protected VBoolean _SubsetInnerHull;
		protected VBoolean _SubsetCover;
		protected VInt32 _TextureTopBottom;
		protected VInt32 _TextureCover;
		protected VInt32 _TesselationRing;
		protected VInt32 _TesselationSegment;
		protected VInt32 _TesselationDepth;
		/// <summary>
		/// Geometry key handed to the resource manager; GetGeometryUnchecked only overwrites its
		/// vertex type before each use.
		/// </summary>
		private ParameterSet ps;
		#endregion

		#region Properties

		[Sort(1)]
		[Category("Size")]
		[DefaultValue(1f)]
		public float SizeX
		{
			get { return _SizeX.Value; }
			set {_SizeX.SetValue( value); }
		}

		[Sort(2)]
		[Category("Size")]
		[DefaultValue(1f)]
		public float SizeY
		{
			get { return _SizeY.Value; }
			set {_SizeY.SetValue( value); }
		}

		[Sort(3)]
		[Category("Size")]
		[DefaultValue(1f)]
		public float SizeZ
		{
			get { return _SizeZ.Value; }
			set {_SizeZ.SetValue( value); }
		}

		/// <summary>
		/// The MinMax attribute limits editing to 0..1; the setter here does no range check of its
		/// own.
		/// </summary>
		[Sort(4)]
		[Category("Size")]
		[MinMax(0f,1f,0.01f)]
		[DefaultValue(0f)]
		public float Hole
		{
			get { return _Hole.Value; }
			set {_Hole.SetValue( value); }
		}

		/// <summary>
		/// Start of the swept range in degrees; ShouldRenderSubset reads the raw value modulo 360
		/// to pick its subset numbering.
		/// </summary>
		[Category("Angle")]
		[MinMax(0f,360f,1f)]
		[DefaultValue(0f)]
		public float AngleStart
		{
			get { return _AngleStart.Value; }
			set {_AngleStart.SetValue( value); }
		}
		
		/// <summary>
		/// Sweep in degrees measured from AngleStart; the default of 360 gives a closed cylinder,
		/// and 360 % 360 == 0 keeps ShouldRenderSubset in its contiguous branch.
		/// </summary>
		[Category("Angle")]
		[MinMax(0f,360f,1f)]
		[DefaultValue(360f)]
		public float Angle
		{
			get { return _Angle.Value; }
			set {_Angle.SetValue( value); }
		}

		[Category("Align")]
		[DefaultValue(VAlignmentX.Center)]
		public VAlignmentX AlignX
		{
			get { return (VAlignmentX)_AlignX.Value; }
			set {_AlignX.SetValue((int)value); }
		}

		[Category("Align")]
		[DefaultValue(VAlignmentY.Center)]
		public VAlignmentY AlignY
		{
			get { return (VAlignmentY)_AlignY.Value; }
			set {_AlignY.SetValue((int)value); }
		}

		[Category("Align")]
		[DefaultValue(VAlignmentZ.Center)]
		public VAlignmentZ AlignZ
		{
			get { return (VAlignmentZ)_AlignZ.Value; }
			set {_AlignZ.SetValue((int)value); }
		}

		[Sort(1)]
		[Category("Subset")]
		[DefaultValue(true)]
		public bool SubsetTop
		{
			get { return _SubsetTop.Value; }
			set {_SubsetTop.SetValue( value); }
		}

		[Sort(2)]
		[Category("Subset")]
		[DefaultValue(true)]
		public bool SubsetBottom
		{
			get { return _SubsetBottom.Value; }
			set {_SubsetBottom.SetValue( value); }
		}

		[Sort(3)]
		[Category("Subset")]
		[DefaultValue(true)]
		public bool SubsetOuterHull
		{
			get { return _SubsetOuterHull.Value; }
			set {_SubsetOuterHull.SetValue(value); }
		}
		
		[Sort(4)]
		[Category("Subset")]
		[DefaultValue(true)]
		public bool SubsetInnerHull
		{
			get { return _SubsetInnerHull.Value; }
			set {_SubsetInnerHull.SetValue( value); }
		}

		[Sort(5)]
		[Category("Subset")]
		[DefaultValue(true)]
		public bool SubsetCover
		{
			get { return _SubsetCover.Value; }
			set {_SubsetCover.SetValue( value); }
		}

		[Category("Texture")]
		[DefaultValue(TextureMode.Flat)]
		public TextureMode TextureTopBottom
		{
			get { return (TextureMode)_TextureTopBottom.Value; }
			set {_TextureTopBottom.SetValue( (int)value ); }
		}
		
		[Category("Texture")]
		[DefaultValue(ApertureCoverMode.Zero)]
		public ApertureCoverMode TextureCover
		{
			get { return (ApertureCoverMode)_TextureCover.Value; }
			set {_TextureCover.SetValue( (int)value ); }
		}

		[Category("Tesselation")]
		[MinMax(1,50)]
		[DefaultValue(1)]
		public int TesselationRing
		{
			get { return _TesselationRing.Value; }
			set {_TesselationRing.SetValue( value); }
		}

		[Category("Tesselation")]
		[MinMax(1,100)]
		[DefaultValue(18)]
		public int TesselationSegment
		{
			get { return _TesselationSegment.Value; }
			set {_TesselationSegment.SetValue( value); }
		}

		[Category("Tesselation")]
		[MinMax(1,100)]
		[DefaultValue(1)]
		public int TesselationDepth
		{
			get { return _TesselationDepth.Value; }
			set {_TesselationDepth.SetValue( value); }
		}
		#endregion
		
		#region Enumerations
		/// <summary>
		/// None (0) makes the shorter ParameterSet constructor pick the Normal vertex type without
		/// texture coordinates; every other value picks NormalTexture1d.
		/// </summary>
		public enum TextureMode
		{
			None = 0,
			Flat = 1,
			Wrap = 2
		}

		/// <summary>
		/// Numbering starts at 1, so an integer 0 stored in _TextureCover matches no named member.
		/// </summary>
		public enum ApertureCoverMode
		{
			Zero = 1,
			FromHull = 2,
			Flat = 3
		}
		#endregion
		
		#region Constructors
		
		/// <summary>
		/// Creates every setting with a default that matches the DefaultValue attribute above, then
		/// marks the size, angle and tessellation settings as favored.
		/// </summary>
		public VCylinder(VSite site, string name) : base(site, name)
		{
			_SizeX				= new VSingle  (BGroup.SET, this, 1f);
			_SizeY				= new VSingle  (BGroup.SET, this, 1f);
			_SizeZ				= new VSingle  (BGroup.SET, this, 1f);
			_Hole				= new VSingle  (BGroup.SET, this, 0f);
			_AngleStart			= new VSingle  (BGroup.SET, this, 0f);
			_Angle				= new VSingle  (BGroup.SET, this, 360f);
			_AlignX				= new VInt32   (BGroup.SET, this, (int)VAlignmentX.Center);
			_AlignY				= new VInt32   (BGroup.SET, this, (int)VAlignmentY.Center);
			_AlignZ				= new VInt32	(BGroup.SET, this, (int)VAlignmentZ.Center);
			_SubsetTop			= new VBoolean (BGroup.SET, this, true);
			_SubsetBottom		= new VBoolean (BGroup.SET, this, true);
			_SubsetOuterHull	= new VBoolean (BGroup.SET, this, true);
			_SubsetInnerHull	= new VBoolean (BGroup.SET, this, true);
			_SubsetCover		= new VBoolean (BGroup.SET, this, true);
			_TextureTopBottom	= new VInt32 (BGroup.SET, this, (int)TextureMode.Flat);
			_TextureCover		= new VInt32	(BGroup.SET, this, (int)ApertureCoverMode.Zero);
			_TesselationRing	= new VInt32	(BGroup.SET, this, 1);
			_TesselationSegment	= new VInt32	(BGroup.SET, this, 18);
			_TesselationDepth	= new VInt32	(BGroup.SET, this, 1);
			
			_SizeX.Favored = 
			_SizeY.Favored = 
			_SizeZ.Favored = 
			_Hole.Favored = 
			_AngleStart.Favored = 
			_Angle.Favored = 
			_TesselationRing.Favored = 
			_TesselationSegment.Favored = 
			_TesselationDepth.Favored = true;
		}

		/// <summary>
		/// Fills the category order and the initially collapsed categories, which all instances
		/// share through IManagedCategories.
		/// </summary>
		static VCylinder()
		{
			SORTED = new string[] {
										 "Size", "Angle", "Align", "Subset", "Tesselation", "Texture", "Tester", "State"};
			COLLAPSED = new string[] {"Subset", "Tesselation", "Texture", "Tester"};
		}

		#endregion

		#region Serialization

		/// <summary>
		/// Writes the base state first, then version tag 1, then each setting; the tessellation
		/// settings come before the texture settings, unlike the declaration order.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize (serializer, context);
			serializer.WriteVersion(1);

			serializer.Write(_SizeX);
			serializer.Write(_SizeY);
			serializer.Write(_SizeZ);
			serializer.Write(_Hole);
			serializer.Write(_AngleStart);
			serializer.Write(_Angle);
			serializer.Write(_AlignX);
			serializer.Write(_AlignY);
			serializer.Write(_AlignZ);
			serializer.Write(_SubsetTop);
			serializer.Write(_SubsetBottom);
			serializer.Write(_SubsetOuterHull);
			serializer.Write(_SubsetInnerHull);
			serializer.Write(_SubsetCover);
			serializer.Write(_TesselationRing);
			serializer.Write(_TesselationSegment);
			serializer.Write(_TesselationDepth);
			serializer.Write(_TextureTopBottom);
			serializer.Write(_TextureCover);
		}

		/// <summary>
		/// Reads back in exactly the order Serialize writes. Reordering either side, or adding a
		/// field to only one of them, shifts every following cast and yields an invalid cast or
		/// wrong values.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer,context);
			deserializer.ReadVersion(1);

			_SizeX = (VSingle)deserializer.ReadObject();
			_SizeY = (VSingle)deserializer.ReadObject();
			_SizeZ = (VSingle)deserializer.ReadObject();
			_Hole = (VSingle)deserializer.ReadObject();
			_AngleStart = (VSingle)deserializer.ReadObject();
			_Angle = (VSingle)deserializer.ReadObject();
			_AlignX = (VInt32)deserializer.ReadObject();
			_AlignY = (VInt32)deserializer.ReadObject();
			_AlignZ = (VInt32)deserializer.ReadObject();
			_SubsetTop = (VBoolean)deserializer.ReadObject();
			_SubsetBottom = (VBoolean)deserializer.ReadObject();
			_SubsetOuterHull = (VBoolean)deserializer.ReadObject();
			_SubsetInnerHull = (VBoolean)deserializer.ReadObject();
			_SubsetCover = (VBoolean)deserializer.ReadObject();
			_TesselationRing = (VInt32)deserializer.ReadObject();
			_TesselationSegment = (VInt32)deserializer.ReadObject();
			_TesselationDepth = (VInt32)deserializer.ReadObject();
			_TextureTopBottom = (VInt32)deserializer.ReadObject();
			_TextureCover = (VInt32)deserializer.ReadObject();
		}

		#endregion

		#region VResGeometry Handling

		/// <summary>
		/// Sets the vertex type on the field itself, then passes ps as a boxed ValueType copy,
		/// together with the RG generator and the previous geometry, to the resource manager.
		/// </summary>
		protected override VResGeometry GetGeometryUnchecked(VRenderer renderer, VDevice device, VResGeometry oldGeometry, VVertexType vertexType)
		{
			ps.Vertextype = vertexType;

			return (VResGeometry)renderer.ResourceManager.GetResource(
				this, oldGeometry, RG.SINGLETON, ps, device);
		}

		#region Parameter Set
		/// <summary>
		/// Value key describing one cylinder mesh. The constructors normalize the inputs and
		/// precompute the counts and offsets the generator relies on, and Equals compares those
		/// inputs so that equal settings give equal keys.
		/// </summary>
		public struct ParameterSet
		{
			/// <summary>
			/// Chooses the vertex type from the texture mode: None gives Normal, anything else
			/// gives NormalTexture1d.
			/// </summary>
			public ParameterSet(float width, float height, float length, float ringRadius,
				float angle1, float angle2,
				VAlignmentX alignX, VAlignmentY alignY, VAlignmentZ alignZ,
				ushort tessLevelSegm, ushort tessLevelRing, ushort tessLevelLength,
				TextureMode texturable, ApertureCoverMode apertureMode)
				: this(width, height, length, ringRadius, angle1, angle2, alignX, alignY, alignZ,
				tessLevelSegm, tessLevelRing, tessLevelLength, texturable, apertureMode,
				texturable == TextureMode.None ? VVertexType.Normal : (VVertexType)VVertexType.NormalTexture1d)
			{
			}

			/// <summary>
			/// Angles arrive in degrees and are stored in radians, with Angle2 turned from a sweep
			/// into an end angle. Counts reaching 65535 vertices or faces throw ArgumentException.
			/// </summary>
			public ParameterSet(float width, float height, float length, float ringRadius,
				float angle1, float angle2,
				VAlignmentX alignX, VAlignmentY alignY, VAlignmentZ alignZ,
				ushort tessLevelSegm, ushort tessLevelRing, ushort tessLevelLength,
				TextureMode texturable, ApertureCoverMode apertureMode, VVertexType vertextype)
			{
				// Clamps ringRadius into 0..1, so -0.2 becomes 0 and 1.5 becomes 1.
				if (ringRadius < 0)
					ringRadius = 0;
				if (ringRadius > 1)
					ringRadius = 1;

				Width = width;
				Height = height;
				Length = length;
				RingRadius = ringRadius;
				Angle1 = angle1;
				Angle2 = angle2;
				AlignX = alignX;
				AlignY = alignY;
				AlignZ = alignZ;
				TessLevelRing = tessLevelRing;
				TessLevelSegm = tessLevelSegm;
				TessLevelLength = tessLevelLength;
				Texturable = texturable;
				Vertextype = vertextype;
				ApertureMode = apertureMode;
				coverVertsOffset = 0;

				double fullAngle = 2.0 * Math.PI;
				// Angular step per segment in degrees: the circle is split into tessLevelSegm + 3
				// segments, so 18 gives 360 / 21, about 17.14.
				this.deltaPhiDegree = 360.0f / (tessLevelSegm + 3);

				// C# % keeps the sign, so -90 stays -90 and is shifted to 270 below; 270 degrees
				// then becomes 3π/2 radians.
				angle1 %= 360;
				if (angle1 < 0)
					Angle1 = 360.0 + angle1;
				else
					Angle1 = angle1;
				Angle1 = Angle1 / 360.0 * fullAngle;

				// A nonzero multiple of 360, such as 360 or 720, means a full turn; without this
				// test 360 % 360 would give a zero sweep.
				if (angle2 != 0 && angle2 % 360 == 0)
					Angle2 = fullAngle;
				else
				{
					angle2 %= 360;
					if (angle2 < 0)
						Angle2 = 360.0 + angle2;
					else
						Angle2 = angle2;
					Angle2 = Angle2 / 360.0 * fullAngle;
				}

				// A full sweep ignores the start angle. Otherwise the sweep becomes an end angle:
				// start 270 with sweep 180 gives 3π/2 + π = 5π/2, which wraps to π/2 and leaves
				// Angle1 > Angle2 for a range that crosses zero.
				if (Angle2 == fullAngle)
					Angle1 = 0;
				else
				{
					Angle2 = Angle1 + Angle2;
					// An end angle that lands just above 2π through rounding is snapped to exactly
					// 2π instead of wrapping to a tiny value.
					if ((Angle2 - fullAngle) < EPSILON && (Angle2 - fullAngle) > 0)
						Angle2 = fullAngle;
					if (Angle2 > fullAngle)
						Angle2 %= fullAngle;
				}

				// Calc. numbers of vertices and faces (solid cylinder).
				NumVerts = ((tessLevelSegm + 3) * 2 + 1 + (tessLevelRing * (tessLevelSegm + 4))) * 2 + ((tessLevelSegm + 4) * (tessLevelLength + 2));
				// With S segments, R rings and L depth steps, each of the two caps has (S+3)*2+1 +
				// R*(S+4) vertices and (S+3) + R*(S+3)*2 faces, and the hull has (S+4)*(L+2)
				// vertices and (S+3)*2*(L+1) faces. For S=18, R=1 and L=1 that gives 196 vertices
				// and 210 faces.
				NumFaces = ((tessLevelSegm + 3) + (tessLevelRing * (tessLevelSegm + 3) * 2)) * 2 + ((tessLevelSegm + 3) * 2 * (tessLevelLength + 1));

				//Calc. fields for angle option.
				erasedSegmUp = 0;
				// A struct constructor must assign every field before calling an instance method
				// such as GetNumOfErasedSegments, so these are set here first.
				erasedSegmDwn = 0;
				partialSegmUp = false;
				partialSegmDwn = false;
				vertsPassOffset = 0;
				facePassOffset = 0;
				subsetRanges = new int[6];

				/*
				 Angle portion is after upper angle bound!
				 */
				if (Angle1 > Angle2)
				{
					// A range that crosses zero gets twice as many subset range slots.
					subsetRanges = new int[12];
				}
				// Counts the segments before the start angle and after the end angle, which are
				// cut away. Readonly fields may be passed as out only inside the constructor.
				erasedSegmUp = GetNumOfErasedSegments(Angle1, out partialSegmUp);

				erasedSegmDwn = GetNumOfErasedSegments(fullAngle - Angle2, out partialSegmDwn);

				// A single contiguous piece. A nonzero ring radius adds an inner hull of 2 +
				// (S+4)*(L+2) vertices and (S+3)*2 + (S+3)*2*(L+1) faces, minus the inner-hull
				// share of each cut segment.
				if (Angle1 < Angle2)//cylinder whit angle
				{
					if (ringRadius <= 1 && ringRadius != 0)
					{
						NumVerts += (2 + ((tessLevelSegm + 4) * (tessLevelLength + 2)));
						NumFaces += ((tessLevelSegm + 3) * 2 + ((tessLevelSegm + 3) * 2 * (tessLevelLength + 1)));

						if (erasedSegmUp > 0)
						{
							NumVerts -= erasedSegmUp * (tessLevelLength + 2);
							NumFaces -= erasedSegmUp * ((tessLevelLength + 1) * 2 + 2);
						}

						if (erasedSegmDwn > 0)
						{
							NumVerts -= erasedSegmDwn * (tessLevelLength + 2);
							NumFaces -= erasedSegmDwn * ((tessLevelLength + 1) * 2 + 2);
						}
					}
				}
				else //cylinder with hole and angle
				{
					// For Angle1 >= Angle2 the counts are doubled, and the pass offsets mark where
					// the second half begins in the vertex and face buffers.
					vertsPassOffset = NumVerts;
					facePassOffset = NumFaces;
					NumVerts *= 2;
					NumFaces *= 2;
					if (ringRadius <= 1 && ringRadius != 0)
					{
						NumVerts += (2 * (2 + (tessLevelSegm + 4) * (tessLevelLength + 2)));
						NumFaces += (2 * ((tessLevelSegm + 3) * 2 + (tessLevelSegm + 3) * 2 * (tessLevelLength + 1)));
						vertsPassOffset += (2 + (tessLevelSegm + 4) * (tessLevelLength + 2));
						facePassOffset += ((tessLevelSegm + 3) * 2 + (tessLevelSegm + 3) * 2 * (tessLevelLength + 1));

						if (erasedSegmUp > 0)
						{
							NumVerts -= erasedSegmUp * (tessLevelLength + 2);
							NumFaces -= erasedSegmUp * ((tessLevelLength + 1) * 2 + 2);
						}

						if (erasedSegmDwn > 0)
						{
							NumVerts -= erasedSegmDwn * (tessLevelLength + 2);
							NumFaces -= erasedSegmDwn * ((tessLevelLength + 1) * 2 + 2);
							vertsPassOffset -= erasedSegmDwn * (tessLevelLength + 2);
							facePassOffset -= erasedSegmDwn * ((tessLevelLength + 1) * 2 + 2);
						}
					}
				}

				//Erase segment
				if (erasedSegmUp > 0)
				{
					// Each cut segment removes (R+2)*2 cap vertices and L+2 hull vertices, plus
					// (1+2R)*2 cap faces and (L+1)*2 hull faces.
					NumVerts -= erasedSegmUp * ((tessLevelRing + 2) * 2 + (tessLevelLength + 2));
					NumFaces -= erasedSegmUp * ((1 + tessLevelRing * 2) * 2 + (tessLevelLength + 1) * 2);
				}

				if (erasedSegmDwn > 0)
				{
					NumVerts -= erasedSegmDwn * ((tessLevelRing + 2) * 2 + (tessLevelLength + 2));
					NumFaces -= erasedSegmDwn * ((1 + tessLevelRing * 2) * 2 + (tessLevelLength + 1) * 2);
					// Cuts at the end angle also move the start of the second half down by the
					// same amount.
					vertsPassOffset -= erasedSegmDwn * ((tessLevelRing + 2) * 2 + (tessLevelLength + 2));
					facePassOffset -= erasedSegmDwn * ((1 + tessLevelRing * 2) * 2 + (tessLevelLength + 1) * 2);
				}

				//add cover mesh
				if (Angle1 != 0 || Angle2 != fullAngle)
				{
					// An open range gets two cut faces. Each is a grid of (L+2)*(R+2) vertices and
					// (L+1)*(R+1) quads of two triangles, and coverVertsOffset marks where their
					// vertices start.
					if (Angle1 != Angle2)
					{
						coverVertsOffset = NumVerts;
						NumVerts += (tessLevelLength + 2) * (tessLevelRing + 2) * 2;
						NumFaces += (tessLevelLength + 1) * (tessLevelRing + 1) * 4;
					}
				}

				if (ringRadius > 1 || Angle2 == 0) //something is wrong when this is true
				{
					// Zero counts make RG.GenerateResource skip building a mesh.
					NumFaces = 0;
					NumVerts = 0;
				}

				// Counts must stay below 65535, which matches the 2 bytes per index that
				// GenerateResource assumes when it checks the index buffer.
				if (NumFaces >= 65535 || NumVerts >= 65535)
					throw new ArgumentException("Number of vertices and faces for requested geometry exceeds limits! Try lower tesselation level.");

			}//ParameterSet.Ctor

			const double EPSILON = 0.00001;

			/// <summary>
			/// Returns how many whole segments lie before the given angle in radians, measured from
			/// the segment boundaries, and sets partSegm when the angle falls inside a segment.
			/// Zero yields 0 and false.
			/// </summary>
			private int GetNumOfErasedSegments(double angle, out bool partSegm)
			{
				//Calc. number of erased segments.
				int numOfErasedSegms = 0;
				partSegm = false;
				if (angle != 0)
				{
					double deltaPhi = (2 * Math.PI) / (TessLevelSegm + 3);
					// On an ellipse, equal parameter steps do not give equal polar angles, so each
					// boundary point (Width cos iΔ, Height sin iΔ) is converted to its polar angle
					// and compared in turn.
					if (Width != Height)
					{
						double xx, yy;
						double angleCoord = 0;
						int numSegm2 = (TessLevelSegm + 3) / 2;

						for (int i = 1; i < (TessLevelSegm + 4); i++)
						{
							xx = Width * Math.Cos(i * deltaPhi);
							yy = Height * Math.Sin(i * deltaPhi);
							// Acos only yields 0..π, so boundaries past the halfway index (10 for
							// 21 segments) are mirrored to 2π minus that angle.
							angleCoord = Math.Acos(xx / Math.Sqrt(xx * xx + yy * yy));
							if (i > numSegm2)
								angleCoord = 2 * Math.PI - angleCoord;
							// Stops at the first boundary at or beyond the angle: an exact hit
							// counts that segment as cut, while a boundary beyond the angle marks
							// the segment as partial.
							if (angleCoord >= angle)
							{
								if (angleCoord != angle)
								{
									partSegm = true;
									break;
								}
								else
								{
									numOfErasedSegms++;
									break;						
								}
							}																
							numOfErasedSegms++;
						}
					}
					else
					{
						double epsilon = 1.0e-5;
						// Circle case: with 21 segments Δ = 2π/21, and an angle of π/2 is 5.25
						// steps, so 5 segments are cut and the 0.25-step remainder sets partSegm.
						numOfErasedSegms = (int)(angle / deltaPhi);
						double rest = angle % deltaPhi;
						// A remainder within epsilon of a whole step counts one more segment, so
						// an angle rounded to just under a boundary still cuts that segment.
						if ((deltaPhi - ( angle - numOfErasedSegms * deltaPhi)) < epsilon)
							numOfErasedSegms++;
						if (rest != 0 && rest > epsilon && Math.Abs(rest - deltaPhi) > epsilon)
							partSegm = true;
					}
				}
				return numOfErasedSegms;
			}

			/// <summary>
			/// NumVerts and NumFaces are the exact sizes that GenerateResource checks and allocates
			/// buffers against.
			/// </summary>
			public readonly int NumVerts;
			public readonly int NumFaces;
			public TextureMode Texturable;
			/// <summary>
			/// Mutable after construction; GetGeometryUnchecked overwrites it before every request.
			/// </summary>
			public VVertexType Vertextype;
			public readonly float deltaPhiDegree;
			public ushort	TessLevelSegm;
			public ushort	TessLevelRing;
			public ushort	TessLevelLength;
			public double Angle1;
			public double Angle2;
			public float Width;
			public float Height;
			public float Length;
			public float RingRadius;
			public VAlignmentX AlignX;
			public VAlignmentY AlignY;
			public VAlignmentZ AlignZ;
			public ApertureCoverMode ApertureMode;
			public int erasedSegmUp;
			public int erasedSegmDwn;
			public readonly bool partialSegmUp;
			public readonly bool partialSegmDwn;
			public readonly int vertsPassOffset;
			public readonly int coverVertsOffset;
			public readonly int facePassOffset;
			public readonly int[] subsetRanges;

			/// <summary>
			/// Compares the normalized inputs rather than the derived counts, which follow from
			/// them; floats are compared exactly.
			/// </summary>
			public override bool Equals(object obj)
			{
				if(!(obj is ParameterSet))
					return false;

				ParameterSet b = (ParameterSet)obj;

				return (b.Width == Width) &&
					(b.Height == Height) &&
					(b.Length == Length) &&
					(b.RingRadius == RingRadius) && 
					(b.Angle1 == Angle1) && 
					(b.Angle2 == Angle2) && 
					(b.AlignX == AlignX) &&
					(b.AlignY == AlignY) &&
					(b.AlignZ == AlignZ) &&
					(b.TessLevelSegm == TessLevelSegm) &&
					(b.TessLevelRing == TessLevelRing) &&
					(b.TessLevelLength == TessLevelLength) &&
					(b.Texturable == Texturable) &&
					(b.ApertureMode == ApertureMode) &&
					(b.Vertextype == Vertextype);
			}

			public override int GetHashCode()
			{
				// Uses only Width, Height and the vertex type: Width 1.5 and Height 2 give 152,
				// plus 5000 per vertex type value. Sets that differ only in other fields collide,
				// but Equals still tells them apart.
				return (int)(Width * 100 + Height) + (int)Vertextype * 5000;
			}
		}
		#endregion

		#region RG
		public partial class RG : IResourceGenerator
		{
			/// <summary>
			/// Stateless generator shared by every cylinder; the private constructor keeps this the
			/// only instance.
			/// </summary>
			static public readonly RG SINGLETON = new RG();

			private RG()
			{ }

			/// <summary>
			/// Builds or refills a mesh from the ParameterSet and wraps it in a VResMesh, updating
			/// the reused resource in place when one is given.
			/// </summary>
			public VResource GenerateResource(IVComponent creator, VResourceManager manager,
				VResource reuse, ValueType parameterSet, VDevice device)
			{
				ParameterSet ps = (ParameterSet)parameterSet;

				Microsoft.DirectX.Direct3D.Mesh mesh = null;
				Vector3 bbmin = Vector3.Empty;
				Vector3 bbmax = Vector3.Empty;
				ExtendedMaterial[] materials = new ExtendedMaterial[1];

				// With zero counts no mesh is made, and a null mesh with a one-slot material array
				// is passed on.
				if (ps.NumVerts > 0 && ps.NumFaces > 0)
				{
					// Texture coordinates are included unless the texture mode is None, and the
					// stride must match the chosen format.
					VertexFormats vft = VertexFormats.PositionNormal | VertexFormats.Texture1;
					int vertexSize = CustomVertex.PositionNormalTextured.StrideSize;
					if (ps.Texturable == TextureMode.None)
					{
						vft = VertexFormats.PositionNormal;
						vertexSize = CustomVertex.PositionNormal.StrideSize;
					}
					VertexBuffer vb = null;
					IndexBuffer ib = null;

					// Vertex buffer creation may throw unexpectedly.
					try
					{

						// Reuse only works when the old resource wraps a Mesh; otherwise mesh
						// stays null and a new one is created below.
						if (reuse != null)
						{
							mesh = reuse.Value as Microsoft.DirectX.Direct3D.Mesh;
							if (mesh != null)
							{
								vb = mesh.VertexBuffer;
								ib = mesh.IndexBuffer;
							}
						}

						// A new mesh is made if the old one is disposed, on another device, in
						// another format or too small. The index buffer needs 2 bytes for each of
						// the three indices per face, so 210 faces need 1260 bytes.
						// Short-circuiting means vb and ib are read only when mesh is non-null.
						if (mesh == null || mesh.Disposed || mesh.Device != device.Device
							|| vb.Description.VertexFormat != vft
							|| (vb.Description.Size / vertexSize) < ps.NumVerts
							||  ib.Description.Size / 2 < ps.NumFaces * 3)
						{
							mesh = new Microsoft.DirectX.Direct3D.Mesh(ps.NumFaces, ps.NumVerts,						
								MeshFlags.Managed, vft, device.Device);
							vb = mesh.VertexBuffer;
							ib = mesh.IndexBuffer;
						}
					
						// The fill methods also report the bounding box and the start offsets of
						// the per-subset face ranges.
						FillVertexBuffer(vb, ps, out bbmin, out bbmax);	
										
						int[] offsets;
						FillIndexBuffer(ib, ps, out offsets);

						int offsetsCount = offsets.Length;
					
						//Fill attributes for subsets
						int k = 1;

						int rangeStart, rangeEnd;
						// Only the locked array's length is used; it is replaced by a zeroed array
						// of the same size, so faces outside all ranges keep attribute 0.
						int[] attrBuffer = mesh.LockAttributeBufferArray(LockFlags.None);
						attrBuffer = new int[attrBuffer.Length];

						// Faces in [offsets[i], offsets[i+1]) get attribute i + 1, so offsets {0,
						// 10, 30} tag faces 0–9 with 1 and faces 10–29 with 2.
						for (int i = 0; i < offsets.Length - 1; i++)
						{
							rangeStart = offsets[i];
							rangeEnd = offsets[i + 1];
							for (int j = rangeStart; j < rangeEnd; j++)
							{
								attrBuffer[j] = k;
							}
							k++;
						}
						//Fill the rest
						for (int i = ps.NumFaces; i < attrBuffer.Length; i++)
						{
							// A reused mesh may hold more faces than NumFaces; those extra faces
							// get attribute offsetsCount.
							attrBuffer[i] = offsetsCount;
						}
						mesh.UnlockAttributeBuffer(attrBuffer);
			
						// Vertex types other than the three built directly come from cloning into
						// the declaration from VVertexTypeElements; the two tangent types then
						// compute tangents with different arguments.
						if (ps.Vertextype != VVertexType.NodeDefined
							&& ps.Vertextype != VVertexType.Normal
							&& ps.Vertextype != VVertexType.NormalTexture1d)
						{
							VertexElement[] zalrafenVertexElements = VVertexTypeElements.Get(ps.Vertextype);
					
							mesh = mesh.Clone(MeshFlags.Managed, zalrafenVertexElements, device.Device);
							if(ps.Vertextype == VVertexType.NormalTangent256)
								mesh.ComputeTangent(0, 0, -1, 0);
							else if(ps.Vertextype == VVertexType.NormalTangent512)
								mesh.ComputeTangent(0, 0, 0, 0);
						}

						// Setup the materials
						materials = new ExtendedMaterial[offsets.Length];

					}
					catch (Exception ex)
					{
						// The error is logged and not rethrown; whatever mesh and materials were
						// assigned by then are still passed on.
						VLog.Error("Cylinder", "Error in Cylinder+RG", ex);
					}				
				}


				// Reuse if possible!
				if (reuse != null)
				{
					((VResMesh)reuse).SetMesh(mesh, materials, bbmin, bbmax);
					// Returns the same resource object, now holding the new mesh.
					return reuse;
				}

				return new VResMesh(manager, device, mesh, materials, bbmin, bbmax);
			}
		}
		#endregion
		#endregion

		#region Render

		/// <summary>
		/// When true, every subset is drawn regardless of the Subset flags.
		/// </summary>
		private bool allSubsets = false;

		protected override bool ShouldRenderSubset(int id)
		{
			if ( allSubsets )
				return true;
			
			// Works on the raw property values: after both are taken modulo 360, a sum above 360
			// means the range crosses zero, as 270 + 180 = 450 does. A full 360 sweep becomes 0
			// and stays in the contiguous branch.
			float angle1 = _AngleStart.Value % 360.0f;
			float angle2 = _Angle.Value % 360.0f;
			if ((angle1 + angle2) > 360.0f)
			{
				/*ID's of subsets for cylinder with Angle1 > Angle2     */
				if (_Hole.Value > 0)
				{	/*with hole		*/
					// A crossing range has two pieces, so each part has two ids: with a hole, top,
					// bottom, outer hull and inner hull take 0–3 and 4–7, and the covers take 8.
					if ( _SubsetTop.Value)
						if ((id == 0) || (id == 4))
							return true;
					if ( _SubsetBottom.Value)
						if ((id == 1) || (id == 5))
							return true;
					if ( _SubsetOuterHull.Value)
						if ((id == 2) || (id == 6))
							return true;
					if ( _SubsetInnerHull.Value)
						if ((id == 3) || (id == 7))
							return true;
					if ( _SubsetCover.Value)
						if (id == 8)
							return true;    
				}
				else
				{	/*without hole  */
					// Without a hole there is no inner hull, so the ids shrink to 0–2 and 3–5,
					// with 6 for the covers.
					if ( _SubsetTop.Value)
						if ((id == 0) || (id == 3))
							return true;
					if ( _SubsetBottom.Value)
						if ((id == 1) || (id == 4))
							return true;
					if ( _SubsetOuterHull.Value)
						if ((id == 2) || (id == 5))
							return true;
					if ( _SubsetCover.Value)
						if (id == 6)
							return true;
				}
			}
			else
			{
				/*ID's of subsets for cylinder with Angle1 < Angle2     */
				if (_Hole.Value > 0)
				{	/*with hole		*/
					// Contiguous range: one id per part, 0–4 with a hole; without a hole the cover
					// takes id 3.
					if ( _SubsetTop.Value && id == 0)
						return true;
					if ( _SubsetBottom.Value && id == 1)
						return true;
					if ( _SubsetOuterHull.Value && id == 2)
						return true;
					if ( _SubsetInnerHull.Value && id == 3)
						return true;
					if ( _SubsetCover.Value && id == 4)
						return true;
				}
				else
				{	/*without hole  */
					if ( _SubsetTop.Value && id == 0)
						return true;
					if ( _SubsetBottom.Value && id == 1)
						return true;
					if ( _SubsetOuterHull.Value && id == 2)
						return true;
					if ( _SubsetCover.Value && id == 3)
						return true;
				}
			}	
			
			// Any id not matched by an enabled flag is hidden.
			return false;
		}

		protected override bool IsSingleSubset()
		{
			// Always false, because the cylinder mesh is split into several attribute ranges.
			return false;
		}

		#endregion

		#region IManagedCategories Members

		/// <summary>
		/// Always true, so the category order from GetSortedCats applies.
		/// </summary>
		public bool CanSort
		{
			get
			{
				return true;
			}
		}
		/// <summary>
		/// Returns the shared static array itself, so a caller that changes it affects every
		/// instance.
		/// </summary>
		public string[] GetDefaultCollapsed()
		{
			return COLLAPSED;
		}
		/// <summary>
		/// Same shared array as set in the static constructor; the order there is the display
		/// order.
		/// </summary>
		public string[] GetSortedCats()
		{
			return SORTED;
		}
		private static readonly string[] SORTED;
		private static readonly string[] COLLAPSED;
		#endregion
	}

}//namespace
