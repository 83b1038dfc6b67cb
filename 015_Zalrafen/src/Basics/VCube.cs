/*
 * Defines a box-shaped mesh component whose sizes, alignment, texture mode and tessellation counts
 * live in framework value objects, are saved and restored in a fixed versioned order, and are
 * turned into a Direct3D mesh on demand. GetGeometryUnchecked writes the requested vertex type
 * into the cached ps struct and hands it, with the shared RG.SINGLETON generator, to the
 * renderer's resource manager. ParameterSet clamps the sizes against the bevel, derives the
 * flat-face lengths and precomputes the vertex and triangle counts of each part. RG sizes or
 * reuses the mesh buffers from those counts and fills them in three consecutive regions (flat
 * faces, edge bevels, corner bevels) whose start positions are running sums of the same counts, so
 * the counting and the filling code must stay in step.
 */
namespace Zalrafen.Basics
{

using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using System.ComponentModel;

[VToolBoxItem("Cube", "Cube*", "Icons.Cube.png", "Zalrafen.Nodes.Design")]
[ClassIcon("Icons.Cube.png", "Zalrafen.Nodes.Design")]
[Category("Geometry")]
[Sort(20)]
public partial class VCube : VMeshBase, IManagedCategories
{

	/// <summary>
	/// Backing object for SizeX; the public property only forwards to its Value and SetValue, so
	/// storage and persistence go through this object rather than through a plain float. Every
	/// property below follows the same forwarding pattern.
	/// </summary>
	protected VSingle _SizeX;
	/// <summary>
	/// DefaultValue is descriptive metadata from System.ComponentModel and sets nothing by itself;
	/// the starting value 1 comes from the constructor, so the attribute and the constructor
	/// argument have to be kept equal by hand.
	/// </summary>
	[Category("Size")]
	[DefaultValue(1F)]
	public float SizeX
	{
		get{return _SizeX.Value;}
		set{_SizeX.SetValue(value);}
	}

	protected VSingle _SizeY;
	[Category("Size")]
	[DefaultValue(1F)]
	public float SizeY
	{
		get{return _SizeY.Value;}
		set{_SizeY.SetValue(value);}
	}

	protected VSingle _SizeZ;
	[Category("Size")]
	[DefaultValue(1F)]
	public float SizeZ
	{
		get{return _SizeZ.Value;}
		set{_SizeZ.SetValue(value);}
	}

	/// <summary>
	/// Radius of the rounded edges and corners. At zero ParameterSet adds no bevel vertices or
	/// triangles and the box is built from flat faces only; a radius larger than half a side makes
	/// ParameterSet raise that side to twice the radius.
	/// </summary>
	protected VSingle _BevelRadius;
	[Category("Size")]
	[DefaultValue(0F)]
	public float BevelRadius
	{
		get{return _BevelRadius.Value;}
		set{_BevelRadius.SetValue(value);}
	}

	/// <summary>
	/// The alignment enums are kept as plain integers in a VInt32; the getter casts back, and a C#
	/// enum cast accepts any integer, so a stored value outside the defined members still comes
	/// back as an enum value.
	/// </summary>
	protected VInt32 _AlignX;
	[Category("Align")]
	[DefaultValue(Zalrafen.Kernel.Gfx.VAlignmentX.Center)]
	public Zalrafen.Kernel.Gfx.VAlignmentX AlignX
	{
		// Cast from the stored int; no range check is made here.
		get{return (Zalrafen.Kernel.Gfx.VAlignmentX)_AlignX.Value;}
		set{_AlignX.SetValue((int)value);}
	}

	protected VInt32 _AlignY;
	[Category("Align")]
	[DefaultValue(Zalrafen.Kernel.Gfx.VAlignmentY.Center)]
	public Zalrafen.Kernel.Gfx.VAlignmentY AlignY
	{
		get{return (Zalrafen.Kernel.Gfx.VAlignmentY)_AlignY.Value;}
		set{_AlignY.SetValue((int)value);}
	}

	protected VInt32 _AlignZ;
	[Category("Align")]
	[DefaultValue(Zalrafen.Kernel.Gfx.VAlignmentZ.Center)]
	public Zalrafen.Kernel.Gfx.VAlignmentZ AlignZ
	{
		get{return (Zalrafen.Kernel.Gfx.VAlignmentZ)_AlignZ.Value;}
		set{_AlignZ.SetValue((int)value);}
	}

	/// <summary>
	/// Stored as the integer of a TextureMode. The mode picks the vertex format (None drops texture
	/// coordinates) and decides whether ParameterSet counts the extra seam vertices that the edge
	/// and corner UV code writes.
	/// </summary>
	protected VInt32 _Texture;
	[Category("Texture")]
	[DefaultValue(TextureMode.Flat)]
	public TextureMode Texture
	{
		get{return (TextureMode)_Texture.Value;}
		set{_Texture.SetValue((int)value);}
	}

	/// <summary>
	/// Interior subdivisions along X. ParameterSet gives each X side TesselationX + 2 vertices and
	/// TesselationX + 1 cells, so 1 yields 3 vertices and 2 cells per row.
	/// </summary>
	protected VInt32 _TesselationX;
	[Category("Tesselation")]
	[DefaultValue(1)]
	[MinMax(1, 50)]
	public int TesselationX
	{
		get{return _TesselationX.Value;}
		set{_TesselationX.SetValue(value);}
	}

	protected VInt32 _TesselationY;
	[Category("Tesselation")]
	[DefaultValue(1)]
	[MinMax(1, 50)]
	public int TesselationY
	{
		get{return _TesselationY.Value;}
		set{_TesselationY.SetValue(value);}
	}

	protected VInt32 _TesselationZ;
	[Category("Tesselation")]
	[DefaultValue(1)]
	[MinMax(1, 50)]
	public int TesselationZ
	{
		get{return _TesselationZ.Value;}
		set{_TesselationZ.SetValue(value);}
	}

	/// <summary>
	/// ParameterSet doubles this value and adds one before using it, so the default 5 becomes 11
	/// subdivisions across a rounded edge and the listed range 1 to 10 becomes 3 to 21.
	/// </summary>
	protected VInt32 _TesselationBevel;
	[Category("Tesselation")]
	[DefaultValue(5)]
	[MinMax(1, 10)]
	public int TesselationBevel
	{
		get{return _TesselationBevel.Value;}
		set{_TesselationBevel.SetValue(value);}
	}

	/// <summary>
	/// Cached parameter struct handed to the resource manager. GetGeometryUnchecked overwrites only
	/// its Vertextype; all other fields, including the readonly counts, are used as they stand in
	/// this field.
	/// </summary>
	private VCube.ParameterSet ps;

	/// <summary>
	/// Creates every backing value in the State group with this component as owner, so the object
	/// exists before any property is read. The alignment values start at integer 0 and Texture at
	/// 1.
	/// </summary>
	public VCube(VSite site, string name) : base(site, name)
	{
		// BGroup.State places the value in the State group; the second argument makes this
		// component its owner.
		_SizeX = new VSingle(Zalrafen.Kernel.CModel.BGroup.State, this, 1F);
		_SizeY = new VSingle(Zalrafen.Kernel.CModel.BGroup.State, this, 1F);
		_SizeZ = new VSingle(Zalrafen.Kernel.CModel.BGroup.State, this, 1F);
		_BevelRadius = new VSingle(Zalrafen.Kernel.CModel.BGroup.State, this, 0F);
		_AlignX = new VInt32(Zalrafen.Kernel.CModel.BGroup.State, this, 0);
		_AlignY = new VInt32(Zalrafen.Kernel.CModel.BGroup.State, this, 0);
		_AlignZ = new VInt32(Zalrafen.Kernel.CModel.BGroup.State, this, 0);
		// 1 is TextureMode.Flat, the same mode the DefaultValue attribute on Texture names.
		_Texture = new VInt32(Zalrafen.Kernel.CModel.BGroup.State, this, 1);
		_TesselationX = new VInt32(Zalrafen.Kernel.CModel.BGroup.State, this, 1);
		_TesselationY = new VInt32(Zalrafen.Kernel.CModel.BGroup.State, this, 1);
		_TesselationZ = new VInt32(Zalrafen.Kernel.CModel.BGroup.State, this, 1);
		// 5 is the bevel tessellation before ParameterSet expands it; it becomes 11.
		_TesselationBevel = new VInt32(Zalrafen.Kernel.CModel.BGroup.State, this, 5);
		// Only the three sizes, the bevel radius and the bevel tessellation are marked Favored;
		// alignment, texture and the per-axis tessellation keep whatever the value objects start
		// with.
		_BevelRadius.Favored = true;
		_TesselationBevel.Favored = true;
		_SizeX.Favored = true;
		_SizeY.Favored = true;
		_SizeZ.Favored = true;
	}

	/// <summary>
	/// Writes the base state first, then version number 2 and the twelve value objects in a fixed
	/// order. Deserialize reads them back in exactly this order, so a new value has to go at the
	/// end and be guarded by a higher version number, the way the bevel pair is guarded by version
	/// 2.
	/// </summary>
	protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
	{
		base.Serialize(serializer, context);
		// Must stay equal to the number passed to ReadVersion in Deserialize, since the version
		// test there decides which fields are read.
		serializer.WriteVersion(2);
		serializer.Write(_SizeX);
		serializer.Write(_SizeY);
		serializer.Write(_SizeZ);
		serializer.Write(_AlignX);
		serializer.Write(_AlignY);
		serializer.Write(_AlignZ);
		serializer.Write(_TesselationX);
		serializer.Write(_TesselationY);
		serializer.Write(_TesselationZ);
		serializer.Write(_Texture);
		serializer.Write(_BevelRadius);
		serializer.Write(_TesselationBevel);
	}

	/// <summary>
	/// Restores the base state, then reads the values in the order Serialize wrote them; streams
	/// below version 2 end after Texture, so the bevel pair is created fresh for them.
	/// </summary>
	protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
	{
		base.Deserialize(deserializer, context);
		// The returned value selects, below, whether the two bevel values are read from the stream
		// or created with fixed starting values.
		var __Version = deserializer.ReadVersion(2);
		// Each read replaces the backing object built by the constructor, so the property
		// accessors afterwards see the restored object. A C# cast of an object of another type
		// throws InvalidCastException, so the read order must match Serialize exactly.
		_SizeX = (VSingle)deserializer.ReadObject();
		_SizeY = (VSingle)deserializer.ReadObject();
		_SizeZ = (VSingle)deserializer.ReadObject();
		_AlignX = (VInt32)deserializer.ReadObject();
		_AlignY = (VInt32)deserializer.ReadObject();
		_AlignZ = (VInt32)deserializer.ReadObject();
		_TesselationX = (VInt32)deserializer.ReadObject();
		_TesselationY = (VInt32)deserializer.ReadObject();
		_TesselationZ = (VInt32)deserializer.ReadObject();
		_Texture = (VInt32)deserializer.ReadObject();
		// Version 2 streams carry BevelRadius and TesselationBevel after Texture, which is where
		// Serialize writes them.
		if(__Version >= 2)
		{
			_BevelRadius = (VSingle)deserializer.ReadObject();
			_TesselationBevel = (VInt32)deserializer.ReadObject();
		}
		else
		{
			// For older streams the bevel pair starts at radius 0, which keeps the box without
			// bevels, and tessellation 1, which ParameterSet would turn into 3 bevel subdivisions
			// once a radius is set.
			_BevelRadius = new VSingle(Zalrafen.Kernel.CModel.BGroup.State, this, 0F);
			_TesselationBevel = new VInt32(Zalrafen.Kernel.CModel.BGroup.State, this, 1);
		}
	}

	/// <summary>
	/// Stores the requested vertex type in ps and asks the renderer's resource manager for the
	/// geometry built by RG.SINGLETON from ps on the given device, passing oldGeometry along. The
	/// vertex type enters no count in ParameterSet, so updating only that field leaves NumVerts and
	/// NumFaces valid.
	/// </summary>
	protected override Zalrafen.Kernel.Gfx.VResGeometry GetGeometryUnchecked(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.Gfx.VResGeometry oldGeometry, Zalrafen.Kernel.Gfx.VVertexType vertexType)
	{
		ps.Vertextype = vertexType;
		// The result is cast to VResGeometry; the cast throws if the manager returns another type.
		return (Zalrafen.Kernel.Gfx.VResGeometry)renderer.ResourceManager.GetResource(this, oldGeometry, VCube.RG.SINGLETON, ps, device);
	}

	/// <summary>
	/// Value-type description of one cube mesh: inputs copied from the properties plus counts
	/// derived from them once in the constructor. The counts are readonly, so changing an input
	/// field afterwards does not update them; Vertextype is the one input that no count depends on.
	/// </summary>
	public struct ParameterSet
	{
		public float Width;
		public float Height;
		public float Depth;
		/// <summary>
		/// Width_Flat and the two fields below hold the side lengths left for the flat faces after
		/// a bevel radius is taken off each end. A zero value removes the face pair that needs that
		/// length and the edge bevels running along that axis.
		/// </summary>
		public float Width_Flat;
		public float Height_Flat;
		public float Depth_Flat;
		/// <summary>
		/// True when both lengths spanning this pair of faces are non-zero; a false flag removes
		/// that pair's vertices, triangles and UVs altogether, and the UV code tests these same
		/// flags.
		/// </summary>
		public bool FrontBack;
		public bool RightLeft;
		public bool TopBottom;
		public bool _dummy;
		/// <summary>
		/// Holds the bevel radius as it was passed to the constructor, sign included.
		/// </summary>
		public float BevelRadiusAbs;
		public Zalrafen.Kernel.Gfx.VAlignmentX AlignX;
		public Zalrafen.Kernel.Gfx.VAlignmentY AlignY;
		public Zalrafen.Kernel.Gfx.VAlignmentZ AlignZ;
		/// <summary>
		/// Interior subdivision counts per axis; each axis gets TessLevel + 2 vertices and
		/// TessLevel + 1 cells.
		/// </summary>
		public ushort TessLevelX;
		public ushort TessLevelY;
		public ushort TessLevelZ;
		/// <summary>
		/// Already expanded to 2 × requested + 1, so it is odd even if the ushort arithmetic wraps;
		/// that makes (TessLevelBevel + 3) / 2, the half count used by the edge and corner UV code,
		/// divide without remainder.
		/// </summary>
		public ushort TessLevelBevel;
		public VCube.TextureMode Texturable;
		public Zalrafen.Kernel.Gfx.VVertexType Vertextype;
		/// <summary>
		/// Totals over faces, edges and corners; the Cube, Cyl and Sphr fields below hold the three
		/// parts separately, and GenerateGeometry uses their running sums as start offsets in the
		/// vertex buffer and, multiplied by three for triangles, in the index buffer.
		/// </summary>
		public readonly int NumVerts;
		public readonly int NumFaces;
		public readonly int NumVertsCube;
		public readonly int NumFaceCube;
		public readonly int NumVertsCyl;
		public readonly int NumFaceCyl;
		public readonly int NumVertsSphr;
		public readonly int NumFaceSphr;

		/// <summary>
		/// Derives the vertex type from the texture mode: None gets position and normal only, Flat
		/// and Dice also carry texture coordinates, which matches the vertex format
		/// GenerateResource chooses from Texturable.
		/// </summary>
		public ParameterSet(float width, float height, float depth,float bevelRadius, Zalrafen.Kernel.Gfx.VAlignmentX alignX, Zalrafen.Kernel.Gfx.VAlignmentY alignY, Zalrafen.Kernel.Gfx.VAlignmentZ alignZ, ushort tessLevelX, ushort tessLevelY, ushort tessLevelZ, ushort tessLevelBevel, VCube.TextureMode texMode)
			: this(width, height, depth, bevelRadius, alignX, alignY, alignZ, tessLevelX, tessLevelY, tessLevelZ, tessLevelBevel, texMode, (texMode == VCube.TextureMode.None) ? VVertexType.PositionNormal : VVertexType.PositionNormalTextured)
		{
		}

		/// <summary>
		/// Validates nothing but the index range: it clamps sides to the bevel, derives the flat
		/// lengths and face flags, counts vertices and triangles per part, and throws when the
		/// totals exceed what 16-bit indices can address.
		/// </summary>
		public ParameterSet(float width, float height, float depth, float bevelRadius, Zalrafen.Kernel.Gfx.VAlignmentX alignX, Zalrafen.Kernel.Gfx.VAlignmentY alignY, Zalrafen.Kernel.Gfx.VAlignmentZ alignZ, ushort tessLevelX, ushort tessLevelY, ushort tessLevelZ, ushort tessLevelBevel, VCube.TextureMode texMode, Zalrafen.Kernel.Gfx.VVertexType vertextype)
		{
			_dummy = false;
			TessLevelX = tessLevelX;
			TessLevelY = tessLevelY;
			TessLevelZ = tessLevelZ;
			// The bevel tessellation becomes 2 × n + 1 and the parameter itself is overwritten, so
			// every count below uses the expanded value. Example: n = 5 gives 11, n = 1 gives 3.
			tessLevelBevel = (ushort)(tessLevelBevel*2 + 1);
			TessLevelBevel = tessLevelBevel;
			AlignX = alignX;
			AlignY = alignY;
			AlignZ = alignZ;
			Texturable = texMode;
			Vertextype = vertextype;

			// A side shorter than two bevels would give a negative flat length, so it is raised to
			// exactly 2 × bevelRadius and its flat length becomes zero. Example: width 1 with
			// bevelRadius 0.75 becomes 1.5 and Width_Flat 0. The comparison uses absolute values
			// while the replacement takes the sign of bevelRadius.
			if (System.Math.Abs(width) - System.Math.Abs(2 * bevelRadius) < 0)
			{
				width = 2 * bevelRadius;
			}
			if (System.Math.Abs(height) - System.Math.Abs(2 * bevelRadius) < 0)
			{
				height = 2 * bevelRadius;
			}
			if (System.Math.Abs(depth) - System.Math.Abs(2 * bevelRadius) < 0)
			{
				depth = 2 * bevelRadius;
			}

			Width = width;
			Height = height;
			Depth = depth;

			// Stored as given, sign included.
			BevelRadiusAbs = bevelRadius;

			//Dimensions of the flat cube
			Width_Flat = width - 2 * bevelRadius;
			// Example: height 2 and bevelRadius 0.5 give Height_Flat 1; with no bevel the flat
			// length equals the full side.
			Height_Flat = height - 2 * bevelRadius;
			Depth_Flat = depth - 2 * bevelRadius;

			//Indicates whether one pair of side of cube is flat
			FrontBack = false;
			RightLeft = false;
			TopBottom = false;
			// Each pair needs both of its spanning flat lengths. The test is exact, so any
			// non-zero difference keeps the face; a box whose sides all equal 2 × bevelRadius has
			// no flat faces and no edges and consists of the corner pieces alone.
			if (Width_Flat != 0 && Height_Flat != 0)
				FrontBack = true;
			if (Height_Flat != 0 && Depth_Flat != 0)
				RightLeft = true;
			if (Width_Flat != 0 && Depth_Flat != 0)
				TopBottom = true;

			var numVertsCube_FrontBack = 0;
			var numVertsCube_RightLeft = 0;
			var numVertsCube_TopBottom = 0;
			if(FrontBack)
				numVertsCube_FrontBack = (tessLevelX + 2)*(tessLevelY + 2)*2;
			if(RightLeft)
				numVertsCube_RightLeft = (tessLevelY + 2)*(tessLevelZ + 2)*2;
			if(TopBottom)
				numVertsCube_TopBottom = (tessLevelX + 2)*(tessLevelZ + 2)*2;

			// NumVerts starts as the flat-face total and grows in the bevel branch; NumVertsCube
			// keeps only this part. With all tessellations 1 and all flat lengths non-zero it is
			// 54.
			NumVerts = numVertsCube_FrontBack + numVertsCube_RightLeft + numVertsCube_TopBottom;
			NumVertsCube = numVertsCube_FrontBack + numVertsCube_RightLeft + numVertsCube_TopBottom;

			var numFaceCube_FrontBack = 0;
			var numFaceCube_RightLeft = 0;
			var numFaceCube_TopBottom = 0;

			if (FrontBack)
				numFaceCube_FrontBack = (tessLevelX + 1)*(tessLevelY + 1)*4;
			if(RightLeft)
				numFaceCube_RightLeft = (tessLevelY + 1)*(tessLevelZ + 1)*4;
			if(TopBottom)
				numFaceCube_TopBottom = (tessLevelX + 1)*(tessLevelZ + 1)*4;

			NumFaces = numFaceCube_FrontBack + numFaceCube_RightLeft + numFaceCube_TopBottom;
			NumFaceCube = numFaceCube_FrontBack + numFaceCube_RightLeft + numFaceCube_TopBottom;

			// A C# struct constructor must assign every field, so the bevel parts are set to zero
			// here and replaced in the branch below only when a bevel is present.
			NumVertsCyl = 0;
			NumFaceCyl = 0;
			NumVertsSphr = 0;
			NumFaceSphr = 0;

			//Beveling is required
			if (bevelRadius != 0)
			{
				// Edges are keyed on a single flat length: the four edges running along X exist
				// whenever Width_Flat is non-zero, regardless of the other two lengths, and
				// likewise for Y and Z.
				var numVertsCyl_FrontBack = 0;
				var numVertsCyl_RightLeft = 0;
				var numVertsCyl_TopBottom = 0;

				if(Width_Flat != 0)
				{
					// Four edges per axis, each a grid of (tessLevelX + 2) × (tessLevelBevel + 2)
					// vertices. Textured modes add one extra row of tessLevelX + 2 per edge, the
					// duplicated middle row where the UV code splits each edge into two halves.
					// Example: tessLevelX 1 and expanded bevel 11 give 3 × 13 × 4 = 156, plus 12
					// when textured.
					numVertsCyl_FrontBack = (tessLevelX + 2)*(tessLevelBevel + 2)*4;
					if (Texturable != VCube.TextureMode.None)
						numVertsCyl_FrontBack += (tessLevelX + 2)*4;
				}
				if(Height_Flat != 0)
				{
					numVertsCyl_RightLeft = (tessLevelY + 2)*(tessLevelBevel + 2)*4;
					if (Texturable != VCube.TextureMode.None)
						numVertsCyl_RightLeft += (tessLevelY + 2)*4;
				}
				if(Depth_Flat != 0)
				{
					numVertsCyl_TopBottom = (tessLevelZ + 2)*(tessLevelBevel + 2)*4;
					if (Texturable != VCube.TextureMode.None)
						numVertsCyl_TopBottom += (tessLevelZ + 2)*4;
				}

				// NumVerts accumulates while NumVertsCyl keeps the edge part alone, which
				// GenerateGeometry needs to place the corner region after it. With the default
				// properties and Flat texture this is 168 per axis and 504 in all.
				NumVerts += numVertsCyl_FrontBack + numVertsCyl_RightLeft + numVertsCyl_TopBottom;
				NumVertsCyl = numVertsCyl_FrontBack + numVertsCyl_RightLeft + numVertsCyl_TopBottom;

				var numFaceCyl_FrontBack = 0;
				var numFaceCyl_RightLeft = 0;
				var numFaceCyl_TopBottom = 0;

				if(Width_Flat != 0)
				{
					// Two triangles per cell over four edges gives the factor 8. Example:
					// tessLevelX 1 and bevel 11 give 2 × 12 × 8 = 192 triangles along X, 576 for
					// all three axes.
					numFaceCyl_FrontBack = (tessLevelX + 1)*(tessLevelBevel + 1)*8;
				}
				if(Height_Flat != 0)
				{
					numFaceCyl_RightLeft = (tessLevelY + 1)*(tessLevelBevel + 1)*8;
				}
				if(Depth_Flat != 0)
				{
					numFaceCyl_TopBottom = (tessLevelZ + 1)*(tessLevelBevel + 1)*8;
				}

				// NumFaceCyl keeps the edge triangles alone so the corner index region can start
				// at (NumFaceCube + NumFaceCyl) × 3.
				NumFaces += numFaceCyl_FrontBack + numFaceCyl_RightLeft + numFaceCyl_TopBottom;
				NumFaceCyl = numFaceCyl_FrontBack + numFaceCyl_RightLeft + numFaceCyl_TopBottom;

				//Number of faces and vertices for the corners
				var numVertsSphr_Corners = ((tessLevelBevel + 1)*(tessLevelBevel + 2) + (tessLevelBevel + 1))*8;
				// Per corner (tessLevelBevel + 1) × (tessLevelBevel + 2) + (tessLevelBevel + 1)
				// vertices, which is what CreateSphereFacesUpHemi and CreateSphereFacesLowHemi
				// return for rings = tessLevelBevel + 1. Textured modes add two seam rows of
				// tessLevelBevel + 2 per corner. Example with bevel 11: (12 × 13 + 12) × 8 = 1344,
				// plus 13 × 2 × 8 = 208.
				if (Texturable != VCube.TextureMode.None)
					numVertsSphr_Corners += (tessLevelBevel + 2)*2*8;

				NumVerts += numVertsSphr_Corners;
				NumVertsSphr = numVertsSphr_Corners;

				// Per corner tessLevelBevel × (tessLevelBevel + 1) × 2 + (tessLevelBevel + 1)
				// triangles, the number the hemisphere index builders allocate for rings =
				// tessLevelBevel + 1. Bevel 11 gives (264 + 12) × 8 = 2208.
				var numFaceSphr_Corners = (tessLevelBevel*(tessLevelBevel + 1)*2 + (tessLevelBevel + 1))*8;

				NumFaces += numFaceSphr_Corners;
				NumFaceSphr = numFaceSphr_Corners;
			}

			// Indices are 16-bit, so at most 65535 triangles and no vertex number of 65535 or more
			// are allowed. Defaults (tessellations 1, bevel 5, non-zero radius and flat lengths,
			// Flat texture) give 2110 vertices and 2832 triangles; tessellations 50 with bevel 10
			// give 65708 triangles and throw.
			if (NumFaces > 65535 || NumVerts >= 65535)
			{
				throw new System.ArgumentException("Number of vertex indices for requested geometry exceeds ushort range! Try lower tesselation level.");
			}
		}
	}
	public partial class RG : IResourceGenerator
	{
		/// <summary>
		/// Private so that SINGLETON stays the only instance, the one GetGeometryUnchecked hands to
		/// the resource manager.
		/// </summary>
		private RG()
		{
		}

		public static readonly VCube.RG SINGLETON = new RG();
	
		/// <summary>
		/// Builds or refills a mesh from a boxed ParameterSet. When the set has no vertices or no
		/// triangles nothing is built and a null mesh is passed on. Otherwise a reuse mesh is kept
		/// if it is alive, on the same device, in the same vertex format and at least large enough,
		/// with surplus triangles marked by attribute 1. The result is stored into reuse when
		/// given, else wrapped in a new VResMesh.
		/// </summary>
		public Zalrafen.Kernel.Gfx.VResource GenerateResource(Zalrafen.Kernel.CModel.IVComponent creator, Zalrafen.Kernel.Gfx.VResourceManager manager, Zalrafen.Kernel.Gfx.VResource reuse, System.ValueType parameterSet, Zalrafen.Kernel.Gfx.VDevice device)
		{
			// Grab the paramerset
			var set = (VCube.ParameterSet)parameterSet;

			// Create mesh
			Microsoft.DirectX.Direct3D.Mesh mesh = null;
			// bbc1 and bbc2 stay Vector3.Empty when nothing is generated; otherwise
			// GenerateGeometry assigns them through its out parameters.
			Microsoft.DirectX.Vector3 bbc1 = Microsoft.DirectX.Vector3.Empty;
			Microsoft.DirectX.Vector3 bbc2 = Microsoft.DirectX.Vector3.Empty;

			// An empty set skips the whole build, and mesh stays null.
			if (set.NumVerts > 0 && set.NumFaces > 0)
			{
				// The buffer format follows Texturable, not Vertextype: textured modes use
				// position, normal and one texture coordinate set, None drops the coordinates and
				// uses the smaller stride. Vertextype matters only later, for the optional
				// conversion.
				Microsoft.DirectX.Direct3D.VertexFormats vertexBufferFormat = Microsoft.DirectX.Direct3D.VertexFormats.Normal | Microsoft.DirectX.Direct3D.VertexFormats.Position | Microsoft.DirectX.Direct3D.VertexFormats.Texture1;
				// Stride in bytes of one vertex, used below to turn the vertex buffer's byte size
				// into a vertex capacity.
				int sizeOfSingleVertex = Microsoft.DirectX.Direct3D.CustomVertex.PositionNormalTextured.StrideSize;
				if (set.Texturable == VCube.TextureMode.None)
				{
					vertexBufferFormat = Microsoft.DirectX.Direct3D.VertexFormats.Normal | Microsoft.DirectX.Direct3D.VertexFormats.Position;
					sizeOfSingleVertex = Microsoft.DirectX.Direct3D.CustomVertex.PositionNormal.StrideSize;
				}

				Microsoft.DirectX.Direct3D.VertexBuffer vb = null;
				Microsoft.DirectX.Direct3D.IndexBuffer ib = null;
				// Taking the buffers from an existing mesh lets the checks below decide whether it
				// can be refilled instead of reallocated.
				if (reuse != null)
				{
					// A reuse resource whose Value is not a Mesh leaves mesh null, which forces a
					// new mesh below.
					mesh = reuse.Value as Microsoft.DirectX.Direct3D.Mesh;
					if (mesh != null)
					{
						vb = mesh.VertexBuffer;
						ib = mesh.IndexBuffer;
					}
				}

				// C# evaluates these conditions left to right and stops at the first true one, so
				// vb and ib are only read when mesh is non-null. Capacity is compared in elements:
				// vertex buffer bytes over the stride, index buffer bytes over 2 per index.
				// Example: a buffer of 9000 indices serves any set with up to 3000 triangles.
				if (
					mesh == null || 
					mesh.Disposed || 
					mesh.Device != device.Device || 
					vb.Description.VertexFormat != vertexBufferFormat ||
					(vb.Description.Size / sizeOfSingleVertex < set.NumVerts) ||
					(ib.Description.Size / 2 < set.NumFaces * 3)
					)
				{
					// A new mesh is sized exactly to the set, in managed memory, on the device's
					// underlying Direct3D device.
					mesh = new Microsoft.DirectX.Direct3D.Mesh(
						set.NumFaces,
						set.NumVerts,
						Microsoft.DirectX.Direct3D.MeshFlags.Managed,
						vertexBufferFormat,
						device.Device);

					// The new mesh's own buffers replace any taken from the reuse mesh.
					vb = mesh.VertexBuffer;
					ib = mesh.IndexBuffer;
				}

				// Writes flat, edge and corner geometry into the chosen buffers and sets bbc1 and
				// bbc2.
				GenerateGeometry(vb, ib, set, out bbc1, out bbc2);

				//apply the attribute table for any additional faces
				var attTable = mesh.LockAttributeBufferArray(Microsoft.DirectX.Direct3D.LockFlags.None);
				// The locked array only provides the length: a fresh zeroed array replaces it, so
				// every triangle up to NumFaces gets attribute 0 and any surplus triangles of a
				// larger reused mesh get 1, whatever they held before. Example: a reused mesh with
				// 3000 triangles and a set of 2832 marks triangles 2832 to 2999 with 1.
				attTable = new int[attTable.Length];
				for (var i = set.NumFaces; i < attTable.Length; ++i)
				{
					attTable[i] = 1;
				}
				// Passing the array to UnlockAttributeBuffer writes it back into the mesh.
				mesh.UnlockAttributeBuffer(attTable);

				// Convert to requested format if neccessary
				if (set.Vertextype != VVertexType.None && 
					set.Vertextype != VVertexType.PositionNormal && 
					set.Vertextype != VVertexType.PositionNormalTextured
					)
				{
					// Vertex types other than None, PositionNormal and PositionNormalTextured need
					// another vertex layout, so the mesh is cloned into the element list looked up
					// for that type.
					var els = Zalrafen.Kernel.Gfx.VVertexTypeElements.Get(set.Vertextype);
					// Clone returns a new mesh; from here mesh refers to the converted copy, and
					// that copy is what gets stored.
					mesh = mesh.Clone(Microsoft.DirectX.Direct3D.MeshFlags.Managed, els, device.Device);
					// Only the two tangent types compute tangents, and they pass different third
					// arguments to ComputeTangent.
					if (set.Vertextype == VVertexType.PositionNormalTexturedTangent)
						mesh.ComputeTangent(0, 0, -1, 0);
					else
					if (set.Vertextype == VVertexType.PositionNormalTexturedTangentWithBone)
						mesh.ComputeTangent(0, 0, 0, 0);
				}
			}

			// One default material, handed to the result together with the mesh.
			Microsoft.DirectX.Direct3D.ExtendedMaterial[] materials = new Microsoft.DirectX.Direct3D.ExtendedMaterial[1];

			// A given reuse resource is refilled in place and returned, so holders of it see the
			// new mesh; it must be a VResMesh or the cast throws.
			if (reuse != null)
			{
				((Zalrafen.Kernel.Gfx.VResMesh)reuse).SetMesh(mesh, materials, bbc1, bbc2);
				return reuse;
			}
			else
			{
				// Without a reuse resource a new VResMesh is created for this manager and device.
				return new Zalrafen.Kernel.Gfx.VResMesh(manager, device, mesh, materials, bbc1, bbc2);
			}
		}

		/// <summary>
		/// Writes the three parts in buffer order: flat faces from vertex 0 and index 0, edge
		/// bevels after them, corner bevels after those. Start positions come from the ParameterSet
		/// part counts, triangles times three for indices, and faceOffset is passed by reference so
		/// each call sees the value the previous one left. Bevel parts are written only for a
		/// positive BevelRadiusAbs.
		/// </summary>
		public void GenerateGeometry(Microsoft.DirectX.Direct3D.VertexBuffer vb, Microsoft.DirectX.Direct3D.IndexBuffer ib, System.ValueType parameterSet, out Microsoft.DirectX.Vector3 bbc1, out Microsoft.DirectX.Vector3 bbc2)
		{
			var set = (VCube.ParameterSet)parameterSet;

			ushort faceOffset = 0;

			// Only the flat-face call produces bbc1 and bbc2.
			CreateCubeVertices(vb, ib, set, 0, 0, ref faceOffset, out bbc1, out bbc2);

			//Beveling is required
			if (set.BevelRadiusAbs > 0)
			{
				// Edge region after the flat faces; with the default properties it starts at
				// vertex 54 and index 48 × 3 = 144.
				CreateCylinderVertices(vb, ib, set, set.NumVertsCube, set.NumFaceCube * 3, ref faceOffset);
				// Corner region after both; with the default properties and Flat texture it starts
				// at vertex 54 + 504 = 558 and index (48 + 576) × 3 = 1872.
				CreateSphereVertices(vb, ib, set,(set.NumVertsCube + set.NumVertsCyl), (set.NumFaceCube + set.NumFaceCyl) * 3, ref faceOffset);
			}
		}

		/// <summary>
		/// Appends the triangle indices for one grid of (tessU + 2) rows of (tessV + 2) vertices,
		/// numbered row by row from faceOffset. Each cell starting at vertex k gets two triangles
		/// from k, k + 1 and the two vertices one row later, k + tessV + 2 and k + tessV + 3;
		/// counterClockWise reorders the corners to flip the winding. Indices go into ibTemp at
		/// bufOffset, which is advanced, and the return value is the number of grid vertices.
		/// </summary>
		private ushort CreateFaces(ushort[] ibTemp, VCube.ParameterSet paramSet, ushort faceOffset, ref int bufOffset, int tessU, int tessV, bool counterClockWise)
		{
			//Start
			ushort offset1 = (ushort)(2 + tessV);
			// Default winding: triangles (k, k + tessV + 2, k + 1) and (k + 1, k + tessV + 2, k +
			// tessV + 3). Example with tessV 1: (0, 3, 1) and (1, 3, 4).
			ushort offset2 = 1;
			ushort offset3 = (ushort)(2 + tessV);
			ushort offset4 = (ushort)(3 + tessV);

			//switch order for direction of counterClockWise
			if (counterClockWise)
			{
				// Reversed winding: (k, k + 1, k + tessV + 2) and (k + 1, k + tessV + 3, k + tessV
				// + 2), the same triangles traversed the other way.
				offset1 = 1;
				offset2 = (ushort)(2 + tessV);
				offset3 = (ushort)(3 + tessV);
				offset4 = (ushort)(2 + tessV);
			}

			ushort j = 0;
			int iRow;
			int iCol;
			int bOffset = 0;
			ushort k = 0;

			// Cells per direction; tessellation 1 on both gives 2 × 2 cells and 2 × 2 × 2 × 3 = 24
			// indices.
			int uSegments = tessU + 1;
			int vSegments = tessV + 1;
			int numIndices = (tessU + 1) * (tessV + 1) * 2 * 3; //number of indices used
			// The indices are collected here and copied into ibTemp in one step, so ibTemp must
			// have room for numIndices from bufOffset on.
			ushort[] tempBuffer = new ushort[numIndices];

			for (iRow = 0; iRow < uSegments; ++iRow)
			{
				for (iCol = 0; iCol < vSegments; ++iCol)
				{
					// Adding faceOffset makes the indices absolute within the whole vertex buffer;
					// the ushort cast would wrap past 65535, which ParameterSet rules out by
					// rejecting sets with 65535 or more vertices.
					k = (ushort)(j + faceOffset);
					tempBuffer[bOffset++] = k;
					tempBuffer[bOffset++] = (ushort)(offset1 + k);
					tempBuffer[bOffset++] = (ushort)(offset2 + k);
					tempBuffer[bOffset++] = (ushort)(1 + k);
					tempBuffer[bOffset++] = (ushort)(offset3 + k);
					tempBuffer[bOffset++] = (ushort)(offset4 + k);

					++j;
				}
				// Skips the last vertex of each row, which only closes cells and starts none. With
				// tessV 1 the row 0, 1, 2 starts cells at 0 and 1, then j moves on to 3.
				++j;
			}

			// bufOffset is advanced by the indices written so the next builder appends after them.
			System.Array.Copy(tempBuffer, 0, ibTemp, bufOffset, tempBuffer.Length);
			bufOffset += tempBuffer.Length;

			// After the loops j is (tessU + 1) × (tessV + 2); adding tessV + 2 for the final
			// vertex row gives (tessU + 2) × (tessV + 2), the full grid. Example tessU = tessV =
			// 1: j is 6 and 9 is returned.
			return (ushort)(j + vSegments + 1);
		}

		/// <summary>
		/// Produces one U and one V per flat-face vertex in the order NumVertsCube counts them:
		/// front and back, right and left, top and bottom, each pair only when its flag is set,
		/// each grid row by row with the second axis varying fastest. Each face leaves a border for
		/// the neighbouring bevels. Flat maps every face onto the whole texture; any other mode
		/// places each face in its own cell of a 3 × 2 grid.
		/// </summary>
		private void CalculateCubeUVs(VCube.ParameterSet paramSet, out float[] uCoord, out float[] vCoord)
		{
			int iRow;
			int iCol;

			var numVertTesX = paramSet.TessLevelX + 2;
			var numVertTesY = paramSet.TessLevelY + 2;
			var numVertTesZ = paramSet.TessLevelZ + 2;
			float uOffset1 = 0;
			float uOffset2 = 0;
			float uOffset3 = 0;
			float vOffset1 = 0;
			float vOffset2 = 0;
			float vOffset3 = 0;
			// radAbs is BevelRadiusAbs × π / 4, half the arc length of a quarter circle of that
			// radius; a face's border is radAbs relative to the flat length plus two borders.
			// Example: radius 0.5 gives about 0.393, and with Width_Flat 1 the U border is 0.393 /
			// 1.785 ≈ 0.22, so tessellation 1 yields U values 0.22, 0.5 and 0.78. With no bevel
			// the face spans 0 to 1.
			var radAbs = paramSet.BevelRadiusAbs * System.Math.PI / 4;

			// Sized to NumVertsCube; each enabled pair writes two grids of (tess + 2) × (tess + 2)
			// entries, which fills the array exactly.
			uCoord = new float[paramSet.NumVertsCube];
			vCoord = new float[paramSet.NumVertsCube];

			var uCount = 0;
			var vCount = 0;

			if (paramSet.FrontBack) 
			{
				uOffset3 = (float)(radAbs / (paramSet.Width_Flat + radAbs * 2));
				vOffset3 = (float)(radAbs / (paramSet.Height_Flat + radAbs * 2));
				if (paramSet.Texturable == VCube.TextureMode.Flat)
				{
					// Flat mode: U and V step evenly from the border to one minus the border, and
					// both faces of the pair get identical coordinates, so each shows the whole
					// texture.
					uOffset1 = (1 - uOffset3 * 2) / (numVertTesX - 1);
					vOffset1 = (1 - vOffset3 * 2) / (numVertTesY - 1);

					//Front
					for (iRow = 0; iRow < numVertTesX; ++iRow)
					{
						for (iCol = 0; iCol < numVertTesY; ++iCol)
						{
							uCoord[uCount++] = uOffset3 + iRow * uOffset1;
							vCoord[vCount++] = vOffset3 + iCol * vOffset1;
						}
					}

					//Back
					for (iRow = 0; iRow < numVertTesX; ++iRow)
					{
						for (iCol = 0; iCol < numVertTesY; ++iCol)
						{
							uCoord[uCount++] = uOffset3 + iRow * uOffset1;
							vCoord[vCount++] = vOffset3 + iCol * vOffset1;
						}
					}
				}
				else
				{
					// The borders shrink to fit a cell 1/3 wide and 1/2 high; front uses column 0,
					// row 0 (U 0 to 1/3, V 0 to 0.5). Example: a border of 0.22 becomes about
					// 0.073 in U and 0.11 in V.
					uOffset3 = uOffset3/3;
					vOffset3 = vOffset3/2;
					uOffset1 = (0.33333334f - uOffset3 * 2) / (numVertTesX - 1);
					vOffset1 = (0.5f - vOffset3 * 2) / (numVertTesY - 1);

					//Front
					for (iRow = 0; iRow < numVertTesX; ++iRow)
					{
						for (iCol = 0; iCol < numVertTesY; ++iCol)
						{
							uCoord[uCount++] = uOffset3 + iRow * uOffset1;
							vCoord[vCount++] = vOffset3 + iCol * vOffset1;
						}
					}

					//Back
					vOffset2 = 0.5f;
					// Back reuses the front's U values and is shifted by 0.5 into row 1 of the
					// same column.
					for (iRow = 0; iRow < numVertTesX; ++iRow)
					{
						for (iCol = 0; iCol < numVertTesY; ++iCol)
						{
							uCoord[uCount++] = uOffset3 + iRow * uOffset1;
							vCoord[vCount++] = vOffset3 + iCol * vOffset1 + vOffset2;
						}
					}
				}
			}


			if (paramSet.RightLeft) 
			{
				// Right and left span depth and height, so the U border comes from Depth_Flat and
				// the U step from TessLevelZ.
				uOffset3 = (float)(radAbs / (paramSet.Depth_Flat + radAbs * 2));
				vOffset3 = (float)(radAbs / (paramSet.Height_Flat + radAbs * 2));
				if (paramSet.Texturable == VCube.TextureMode.Flat)
				{
					// Flat mode again gives both faces of the pair the same full-texture
					// coordinates.
					uOffset1 = (1 - uOffset3 * 2) / (numVertTesZ - 1);
					vOffset1 = (1 - vOffset3 * 2) / (numVertTesY - 1);

					//Right
					for (iRow = 0; iRow < numVertTesZ; ++iRow)
					{
						for (iCol = 0; iCol < numVertTesY; ++iCol)
						{
							uCoord[uCount++] = uOffset3 + iRow * uOffset1;
							vCoord[vCount++] = vOffset3 + iCol * vOffset1;
						}
					}

					//Left
					for (iRow = 0; iRow < numVertTesZ; ++iRow)
					{
						for (iCol = 0; iCol < numVertTesY; ++iCol)
						{
							uCoord[uCount++] = uOffset3 + iRow * uOffset1;
							vCoord[vCount++] = vOffset3 + iCol * vOffset1;
						}
					}
				}
				else
				{
					// Right and left use column 1 through the 1/3 U offset below, right in row 0
					// and left in row 1.
					uOffset3 = uOffset3/3;
					vOffset3 = vOffset3/2;
					uOffset1 = (0.33333334f - uOffset3 * 2) / (numVertTesZ - 1);
					vOffset1 = (0.5f - vOffset3 * 2) / (numVertTesY - 1);
					uOffset2 = 0.33333334f;

					//Right
					for (iRow = 0; iRow < numVertTesZ; ++iRow)
					{
						for (iCol = 0; iCol < numVertTesY; ++iCol)
						{
							uCoord[uCount++] = uOffset3 + iRow * uOffset1 + uOffset2;
							vCoord[vCount++] = vOffset3 + iCol * vOffset1;
						}
					}

					//Left
					vOffset2 = 0.5f;
					// Left is moved into row 1 by the 0.5 V offset.
					for (iRow = 0; iRow < numVertTesZ; ++iRow)
					{
						for (iCol = 0; iCol < numVertTesY; ++iCol)
						{
							uCoord[uCount++] = uOffset3 + iRow * uOffset1 + uOffset2;
							vCoord[vCount++] = vOffset3 + iCol * vOffset1 + vOffset2;
						}
					}
				}
			}

			if (paramSet.TopBottom)
			{
				// Top and bottom span width and depth, so the U border comes from Width_Flat and
				// the V border from Depth_Flat.
				uOffset3 = (float)(radAbs / (paramSet.Width_Flat + radAbs * 2));
				vOffset3 = (float)(radAbs / (paramSet.Depth_Flat + radAbs * 2));
				if (paramSet.Texturable == VCube.TextureMode.Flat)
				{
					uOffset1 = (1 - uOffset3 * 2) / (numVertTesX - 1);
					vOffset1 = (1 - vOffset3 * 2) / (numVertTesZ - 1);

					//Top
					for (iRow = 0; iRow < numVertTesX; ++iRow)
					{
						for (iCol = 0; iCol < numVertTesZ; ++iCol)
						{
							uCoord[uCount++] = uOffset3 + iRow * uOffset1;
							vCoord[vCount++] = vOffset3 + iCol * vOffset1;
						}
					}

					//Bottom
					for (iRow = 0; iRow < numVertTesX; ++iRow)
					{
						for (iCol = 0; iCol < numVertTesZ; ++iCol)
						{
							uCoord[uCount++] = uOffset3 + iRow * uOffset1;
							vCoord[vCount++] = vOffset3 + iCol * vOffset1;
						}
					}
				}
				else
				{
					uOffset3 = uOffset3/3;
					vOffset3 = vOffset3/2;
					uOffset1 = (0.33333334f - uOffset3 * 2) / (numVertTesX - 1);
					vOffset1 = (0.5f - vOffset3 * 2) / (numVertTesZ - 1);
					// Top and bottom use column 2 through the 2/3 U offset, top in row 0 and
					// bottom in row 1.
					uOffset2 = 0.6666667f;

					//Top
					for (iRow = 0; iRow < numVertTesX; ++iRow)
					{
						for (iCol = 0; iCol < numVertTesZ; ++iCol)
						{
							uCoord[uCount++] = uOffset3 + iRow * uOffset1 + uOffset2;
							vCoord[vCount++] = vOffset3 + iCol * vOffset1;
						}
					}

					//Bottom
					vOffset2 = 0.5f;
					for (iRow = 0; iRow < numVertTesX; ++iRow)
					{
						for (iCol = 0; iCol < numVertTesZ; ++iCol)
						{
							uCoord[uCount++] = uOffset3 + iRow * uOffset1 + uOffset2;
							vCoord[vCount++] = vOffset3 + iCol * vOffset1 + vOffset2;
						}
					}
				}
			}
		}

		/// <summary>
		/// Produces the UVs for the edge bevels in the order NumVertsCyl counts them: the four
		/// edges along X when Width_Flat is non-zero, then Y, then Z. Each edge is written as two
		/// strips of singleSideNumVertTesDepth rows, and each strip runs along a face's flat range
		/// in one direction and across that face's border band in the other, so the texture carries
		/// on into the bevel. Eight strips of (tess + 2) × singleSideNumVertTesDepth per axis fill
		/// exactly the (tess + 2) × (TessLevelBevel + 3) × 4 entries counted.
		/// </summary>
		private void CalculateCylinderUVs(VCube.ParameterSet paramSet, out float[] uCoord, out float[] vCoord)
		{
			int iRow;
			int iCol;
			int iDepth;
			var numVertTesX = paramSet.TessLevelX + 2;
			var numVertTesY = paramSet.TessLevelY + 2;
			var numVertTesZ = paramSet.TessLevelZ + 2;
			var numVertTesDepth = paramSet.TessLevelBevel + 2;
			// Half the bevel's vertex rows rounded up: TessLevelBevel is odd, so numVertTesDepth
			// is odd and both halves include the middle row. Example: TessLevelBevel 11 gives 13
			// rows and 7 per half, 14 in all, the one extra being the seam row the textured vertex
			// count adds.
			var singleSideNumVertTesDepth = (numVertTesDepth + 1) / 2;
			float uOffset1 = 0;
			float uOffset2 = 0;
			float uOffset3 = 0;
			float vOffset1 = 0;
			float vOffset2 = 0;
			float vOffset3 = 0;
			// Same border length as the flat faces use, so each strip's border band meets the
			// matching face's border.
			var radAbs = paramSet.BevelRadiusAbs * System.Math.PI / 4;

			uCoord = new float[paramSet.NumVertsCyl];
			vCoord = new float[paramSet.NumVertsCyl];

			var uCount = 0;
			var vCount = 0;

			if (paramSet.Width_Flat != 0)
			{
				if (paramSet.Texturable == VCube.TextureMode.Flat)
				{
					uOffset3 = (float)(radAbs / (paramSet.Width_Flat + radAbs * 2));
					vOffset3 = (float)(radAbs / (paramSet.Height_Flat + radAbs * 2));

					uOffset1 = (1 - uOffset3 * 2) / (numVertTesX - 1);
					// Along the bevel the V step divides the border into singleSideNumVertTesDepth
					// - 1 intervals, so this strip runs from the face edge at 1 - vOffset3 out to
					// 1. Example: border 0.22 with 7 rows gives steps of about 0.037.
					vOffset1 = vOffset3 / (singleSideNumVertTesDepth - 1);
					vOffset2 = 1 - vOffset3;

					for (iRow = 0; iRow < numVertTesX; ++iRow)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							// U runs mirrored here, from 1 - uOffset3 down to uOffset3.
							uCoord[uCount++] = 1 - (iRow * uOffset1 + uOffset3);
							vCoord[vCount++] = iCol * vOffset1 + vOffset2;
						}
					}

					// The next two strips take their V border from Depth_Flat: one from 1 down to
					// 1 - vOffset3, the other from vOffset3 down to 0.
					vOffset3 = (float)(radAbs / (paramSet.Depth_Flat + radAbs * 2));
					vOffset1 = vOffset3 / (singleSideNumVertTesDepth - 1);

					for (iRow = 0; iRow < numVertTesX; ++iRow)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = iRow * uOffset1 + uOffset3;
							vCoord[vCount++] = 1 - iCol * vOffset1;
						}
					}

					for (iRow = 0; iRow < numVertTesX; ++iRow)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = iRow * uOffset1 + uOffset3;
							vCoord[vCount++] = vOffset3 - iCol * vOffset1;
						}
					}

					// Each strip recomputes its border and step before use, because the previous
					// strip may have left values from another axis.
					vOffset3 = (float)(radAbs / (paramSet.Height_Flat + radAbs * 2));
					vOffset1 = vOffset3 / (singleSideNumVertTesDepth - 1);

					for (iRow = 0; iRow < numVertTesX; ++iRow)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = iRow * uOffset1 + uOffset3;
							vCoord[vCount++] = 1 - iCol * vOffset1;
						}
					}

					vOffset3 = (float)(radAbs / (paramSet.Height_Flat + radAbs * 2));
					vOffset1 = vOffset3 / (singleSideNumVertTesDepth - 1);
					// This strip runs from the lower border edge vOffset3 down to 0.
					vOffset2 = vOffset3;

					for (iRow = 0; iRow < numVertTesX; ++iRow)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = iRow * uOffset1 + uOffset3;
							vCoord[vCount++] = vOffset2 - iCol * vOffset1;
						}
					}

					vOffset3 = (float)(radAbs / (paramSet.Depth_Flat + radAbs * 2));
					vOffset1 = vOffset3 / (singleSideNumVertTesDepth - 1);

					for (iRow = 0; iRow < numVertTesX; ++iRow)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = iRow * uOffset1 + uOffset3;
							vCoord[vCount++] = 1 - iCol * vOffset1;
						}
					}

					for (iRow = 0; iRow < numVertTesX; ++iRow)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = iRow * uOffset1 + uOffset3;
							vCoord[vCount++] = vOffset3 - iCol * vOffset1;
						}
					}

					vOffset3 = (float)(radAbs / (paramSet.Height_Flat + radAbs * 2));
					vOffset1 = vOffset3 / (singleSideNumVertTesDepth - 1);

					for (iRow = 0; iRow < numVertTesX; ++iRow)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = 1 - (iRow * uOffset1 + uOffset3);
							vCoord[vCount++] = iCol * vOffset1;
						}
					}
				}
				else
				{
					// Borders are divided by 3 in U and 2 in V to fit one cell, and U offsets of
					// 0, 1/3 and 2/3 with V offsets of 0 or 0.5 put each strip inside the border
					// band of one cell.
					uOffset3 = (float)(radAbs / (paramSet.Width_Flat + radAbs * 2) / 3.0f);
					vOffset3 = (float)(radAbs / (paramSet.Height_Flat + radAbs * 2) / 2.0f);

					uOffset1 = (0.33333334f - uOffset3 * 2) / (numVertTesX - 1);
					// The first strip starts at 1/3 - uOffset3 and steps down, covering column 0's
					// flat U range in reverse along the top V border from 1 - vOffset3 to 1.
					uOffset2 = 0.33333334f - uOffset3;
					vOffset1 = vOffset3 / (singleSideNumVertTesDepth - 1);
					vOffset2 = 1 - vOffset3;

					for (iRow = 0; iRow < numVertTesX; ++iRow)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = uOffset2 - iRow * uOffset1;
							vCoord[vCount++] = iCol * vOffset1 + vOffset2;
						}
					}

					vOffset3 = (float)(radAbs / (paramSet.Depth_Flat + radAbs * 2) / 2.0f);
					vOffset1 = vOffset3 / (singleSideNumVertTesDepth - 1);
					// Column 2 from 2/3 + uOffset3, V from 1 down into the depth-derived border.
					uOffset2 = 0.6666667f + uOffset3;

					for (iRow = 0; iRow < numVertTesX; ++iRow)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = iRow * uOffset1 + uOffset2;
							vCoord[vCount++] = 1 - iCol * vOffset1;
						}
					}

					// Same column, now just above the middle line: V from 0.5 + vOffset3 down to
					// 0.5.
					vOffset2 = 0.5f + vOffset3;

					for (iRow = 0; iRow < numVertTesX; ++iRow)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = iRow * uOffset1 + uOffset2;
							vCoord[vCount++] = vOffset2 - iCol * vOffset1;
						}
					}

					vOffset3 = (float)(radAbs / (paramSet.Height_Flat + radAbs * 2) / 2.0f);
					vOffset1 = vOffset3 / (singleSideNumVertTesDepth - 1);
					// Column 0 again, V from 0.5 down into the height-derived border.
					uOffset2 = uOffset3;

					for (iRow = 0; iRow < numVertTesX; ++iRow)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = iRow * uOffset1 + uOffset2;
							vCoord[vCount++] = 0.5f - iCol * vOffset1;
						}
					}

					vOffset3 = (float)(radAbs / (paramSet.Height_Flat + radAbs * 2) / 2.0f);
					vOffset1 = vOffset3 / (singleSideNumVertTesDepth - 1);
					vOffset2 = vOffset3;

					for (iRow = 0; iRow < numVertTesX; ++iRow)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = iRow * uOffset1 + uOffset2;
							vCoord[vCount++] = vOffset2 - iCol * vOffset1;
						}
					}

					vOffset3 = (float)(radAbs / (paramSet.Depth_Flat + radAbs * 2) / 2.0f);
					vOffset1 = vOffset3 / (singleSideNumVertTesDepth - 1);
					// Column 2, V from 0.5 downward; the following strip then runs from vOffset3
					// down to 0.
					uOffset2 = 0.6666667f + uOffset3;

					for (iRow = 0; iRow < numVertTesX; ++iRow)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = iRow * uOffset1 + uOffset2;
							vCoord[vCount++] = 0.5f - iCol * vOffset1;
						}
					}

					vOffset2 = vOffset3;

					for (iRow = 0; iRow < numVertTesX; ++iRow)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = iRow * uOffset1 + uOffset2;
							vCoord[vCount++] = vOffset2 - iCol * vOffset1;
						}
					}

					vOffset3 = (float)(radAbs / (paramSet.Height_Flat + radAbs * 2) / 2.0f);
					vOffset1 = vOffset3 / (singleSideNumVertTesDepth - 1);
					// Column 0 mirrored, V from 0.5 upward into the border.
					uOffset2 = 0.33333334f - uOffset3;

					for (iRow = 0; iRow < numVertTesX; ++iRow)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = uOffset2 - iRow * uOffset1;
							vCoord[vCount++] = 0.5f + iCol * vOffset1;
						}
					}
				}
			}

			// Edges along Y: strips run along the height with TessLevelY + 2 rows, and the bevel
			// direction lies in U, taking its border from width or depth in turn.
			if (paramSet.Height_Flat != 0)
			{
				if(paramSet.Texturable == VCube.TextureMode.Flat)
				{
					uOffset3 = (float)(radAbs / (paramSet.Width_Flat + radAbs * 2));
					vOffset3 = (float)(radAbs / (paramSet.Height_Flat + radAbs * 2));

					// Here the bevel runs in U: the step divides the width border into
					// singleSideNumVertTesDepth - 1 intervals, from 1 - uOffset3 out to 1.
					uOffset1 = uOffset3 / (singleSideNumVertTesDepth - 1);
					// V steps down the flat height range from 1 - vOffset3, so rows go from top to
					// bottom.
					vOffset1 = (1 - vOffset3 * 2) / (numVertTesY - 1);
					uOffset2 = 1 - uOffset3;
					vOffset2 = 1 - vOffset3;

					for (iRow = 0; iRow < numVertTesY; ++iRow)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = uOffset2 + iCol * uOffset1;
							vCoord[vCount++] = vOffset2 - iRow * vOffset1;
						}
					}

					// Depth border, from U 0 up to uOffset3.
					uOffset3 = (float)(radAbs / (paramSet.Depth_Flat + radAbs * 2));
					uOffset1 = uOffset3 / (singleSideNumVertTesDepth - 1);

					for (iRow = 0; iRow < numVertTesY; ++iRow)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = iCol * uOffset1;
							vCoord[vCount++] = vOffset2 - iRow * vOffset1;
						}
					}

					uOffset2 = 1 - uOffset3;

					for (iRow = 0; iRow < numVertTesY; ++iRow)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = iCol * uOffset1 + uOffset2;
							vCoord[vCount++] = vOffset2 - iRow * vOffset1;
						}
					}

					uOffset3 = (float)(radAbs / (paramSet.Width_Flat + radAbs * 2));
					uOffset1 = uOffset3 / (singleSideNumVertTesDepth - 1);

					for (iRow = 0; iRow < numVertTesY; ++iRow)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = iCol * uOffset1;
							vCoord[vCount++] = vOffset2 - iRow * vOffset1;
						}
					}

					uOffset2 = 1 - uOffset3;

					for (iRow = 0; iRow < numVertTesY; ++iRow)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = iCol * uOffset1 + uOffset2;
							vCoord[vCount++] = vOffset2 - iRow * vOffset1;
						}
					}

					uOffset3 = (float)(radAbs / (paramSet.Depth_Flat + radAbs * 2));
					uOffset1 = uOffset3 / (singleSideNumVertTesDepth - 1);

					for (iRow = 0; iRow < numVertTesY; ++iRow)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = iCol * uOffset1;
							vCoord[vCount++] = vOffset2 - iRow * vOffset1;
						}
					}

					uOffset2 = 1 - uOffset3;

					for (iRow = 0; iRow < numVertTesY; ++iRow)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = iCol * uOffset1 + uOffset2;
							vCoord[vCount++] = vOffset2 - iRow * vOffset1;
						}
					}

					uOffset3 = (float)(radAbs / (paramSet.Width_Flat + radAbs * 2));
					uOffset1 = uOffset3 / (singleSideNumVertTesDepth - 1);

					for (iRow = 0; iRow < numVertTesY; ++iRow)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = iCol * uOffset1;
							vCoord[vCount++] = vOffset2 - iRow * vOffset1;
						}
					}
				}
				else
				{
					uOffset3 = (float)(radAbs / (paramSet.Width_Flat + radAbs * 2) / 3.0f);
					vOffset3 = (float)(radAbs / (paramSet.Height_Flat + radAbs * 2) / 2.0f);

					uOffset1 = uOffset3 / (singleSideNumVertTesDepth - 1);
					// V steps over a cell half the texture high, minus its two borders.
					vOffset1 = (0.5f- vOffset3 * 2) / (numVertTesY - 1);
					uOffset2 = 0.33333334f - uOffset3;
					vOffset2 = 1 - vOffset3;

					for (iRow = 0; iRow < numVertTesY; ++iRow)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = uOffset2 + iCol * uOffset1;
							vCoord[vCount++] = vOffset2 - iRow * vOffset1;
						}
					}

					uOffset3 = (float)(radAbs / (paramSet.Depth_Flat + radAbs * 2) / 3.0f);
					uOffset1 = uOffset3 / (singleSideNumVertTesDepth - 1);
					// Column 1 starts at U 1/3.
					uOffset2 = 0.33333334f;

					for (iRow = 0; iRow < numVertTesY; ++iRow)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = iCol * uOffset1 + uOffset2;
							vCoord[vCount++] = vOffset2 - iRow * vOffset1;
						}
					}

					uOffset2 = 0.6666667f - uOffset3;

					for (iRow = 0; iRow < numVertTesY; ++iRow)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = iCol * uOffset1 + uOffset2;
							vCoord[vCount++] = vOffset2 - iRow * vOffset1;
						}
					}

					uOffset3 = (float)(radAbs / (paramSet.Width_Flat + radAbs * 2) / 3.0f);
					uOffset1 = uOffset3 / (singleSideNumVertTesDepth - 1);
					// Row 0 of the cell grid: V now starts at 0.5 - vOffset3.
					vOffset2 = 0.5f - vOffset3;

					for (iRow = 0; iRow < numVertTesY; ++iRow)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = iCol * uOffset1;
							vCoord[vCount++] = vOffset2 - iRow * vOffset1;
						}
					}

					uOffset2 = 0.33333334f - uOffset3;

					for (iRow = 0; iRow < numVertTesY; ++iRow)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = iCol * uOffset1 + uOffset2;
							vCoord[vCount++] = vOffset2 - iRow * vOffset1;
						}
					}

					uOffset3 = (float)(radAbs / (paramSet.Depth_Flat + radAbs * 2) / 3.0f);
					uOffset1 = uOffset3 / (singleSideNumVertTesDepth - 1);
					uOffset2 = 0.33333334f;
					vOffset2 = 0.5f - vOffset3;

					for (iRow = 0; iRow < numVertTesY; ++iRow)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = iCol * uOffset1 + uOffset2;
							vCoord[vCount++] = vOffset2 - iRow * vOffset1;
						}
					}

					uOffset2 = 0.6666667f - uOffset3;

					for (iRow = 0; iRow < numVertTesY; ++iRow)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = iCol * uOffset1 + uOffset2;
							vCoord[vCount++] = vOffset2 - iRow * vOffset1;
						}
					}

					uOffset3 = (float)(radAbs / (paramSet.Width_Flat + radAbs * 2) / 3.0f);
					uOffset1 = uOffset3 / (singleSideNumVertTesDepth - 1);
					vOffset2 = 1 - vOffset3;

					for (iRow = 0; iRow < numVertTesY; ++iRow)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = iCol * uOffset1;
							vCoord[vCount++] = vOffset2 - iRow * vOffset1;
						}
					}
				}
			}

			// Edges along Z: rows run along depth with TessLevelZ + 2 entries, and the bevel
			// direction alternates between U with a width border and V with a height border.
			if (paramSet.Depth_Flat != 0) 
			{
				if (paramSet.Texturable == VCube.TextureMode.Flat)
				{
					uOffset3 = (float)(radAbs / (paramSet.Width_Flat + radAbs * 2));
					vOffset3 = (float)(radAbs / (paramSet.Depth_Flat + radAbs * 2));

					uOffset1 = uOffset3 / (singleSideNumVertTesDepth - 1);
					vOffset1 = (1 - vOffset3 * 2) / (numVertTesZ - 1);
					uOffset2 = uOffset3;
					vOffset2 = 1 - vOffset3;

					for (iDepth = 0; iDepth < numVertTesZ; ++iDepth)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = uOffset2 - iCol * uOffset1;
							vCoord[vCount++] = vOffset2 - iDepth * vOffset1;
						}
					}

					uOffset3 = (float)(radAbs / (paramSet.Depth_Flat + radAbs * 2));
					vOffset3 = (float)(radAbs / (paramSet.Height_Flat + radAbs * 2));
					// For these strips depth runs in U and the bevel in V, so the roles of the two
					// step sizes swap.
					uOffset1 = (1 - uOffset3 * 2) / (numVertTesZ - 1);
					vOffset1 = vOffset3 / (singleSideNumVertTesDepth - 1);
					uOffset2 = 1 - uOffset3;

					for (iDepth = 0; iDepth < numVertTesZ; ++iDepth)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = uOffset2 - iDepth * uOffset1;
							vCoord[vCount++] = iCol * vOffset1;
						}
					}

					vOffset2 = 1 - vOffset3;

					for (iDepth = 0; iDepth < numVertTesZ; ++iDepth)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = uOffset2 - iDepth * uOffset1;
							vCoord[vCount++] = vOffset2 + iCol * vOffset1;
						}
					}

					uOffset3 = (float)(radAbs / (paramSet.Width_Flat + radAbs * 2));
					vOffset3 = (float)(radAbs / (paramSet.Depth_Flat + radAbs * 2));
					uOffset1 = uOffset3 / (singleSideNumVertTesDepth - 1);
					vOffset1 = (1 - vOffset3 * 2) / (numVertTesZ - 1);
					uOffset2 = uOffset3;
					vOffset2 = vOffset3;

					for (iDepth = 0; iDepth < numVertTesZ; ++iDepth)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = iCol * uOffset1;
							vCoord[vCount++] = vOffset2 + iDepth * vOffset1;
						}
					}

					uOffset2 = 1 - uOffset3;

					for (iDepth = 0; iDepth < numVertTesZ; ++iDepth)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = uOffset2 + iCol * uOffset1;
							vCoord[vCount++] = vOffset2 + iDepth * vOffset1;
						}
					}

					uOffset3 = (float)(radAbs / (paramSet.Depth_Flat + radAbs * 2));
					vOffset3 = (float)(radAbs / (paramSet.Height_Flat + radAbs * 2));
					uOffset1 = (1 - uOffset3 * 2) / (numVertTesZ - 1);
					vOffset1 = vOffset3 / (singleSideNumVertTesDepth - 1);
					uOffset2 = uOffset3;

					for (iDepth = 0; iDepth < numVertTesZ; ++iDepth)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = uOffset2 + iDepth * uOffset1;
							vCoord[vCount++] = 1 - iCol * vOffset1;
						}
					}

					vOffset2 = vOffset3;

					for (iDepth = 0; iDepth < numVertTesZ; ++iDepth)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = uOffset2 + iDepth * uOffset1;
							vCoord[vCount++] = vOffset2 - iCol * vOffset1;
						}
					}

					uOffset3 = (float)(radAbs / (paramSet.Width_Flat + radAbs * 2));
					vOffset3 = (float)(radAbs / (paramSet.Depth_Flat + radAbs * 2));
					uOffset1 = uOffset3 / (singleSideNumVertTesDepth - 1);
					vOffset1 = (1 - vOffset3 * 2) / (numVertTesZ - 1);
					vOffset2 = 1 - vOffset3;

					for (iDepth = 0; iDepth < numVertTesZ; ++iDepth)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = 1 - iCol * uOffset1;
							vCoord[vCount++] = vOffset2 - iDepth * vOffset1;
						}
					}
				}
				else
				{
					// Cell-sized borders, with the first strip in column 2 running down from 0.5 -
					// vOffset3.
					uOffset3 = (float)(radAbs / (paramSet.Width_Flat + radAbs * 2) / 3.0f);
					vOffset3 = (float)(radAbs / (paramSet.Depth_Flat + radAbs * 2) / 2.0f);
					uOffset1 = uOffset3 / (singleSideNumVertTesDepth - 1);
					vOffset1 = (0.5f - vOffset3 * 2) / (numVertTesZ - 1);
					uOffset2 = 0.6666667f + uOffset3;
					vOffset2 = 0.5f - vOffset3;

					for (iDepth = 0; iDepth < numVertTesZ; ++iDepth)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = uOffset2 - iCol * uOffset1;
							vCoord[vCount++] = vOffset2 - iDepth * vOffset1;
						}
					}

					uOffset3 = (float)(radAbs / (paramSet.Depth_Flat + radAbs * 2) / 3.0f);
					vOffset3 = (float)(radAbs / (paramSet.Height_Flat + radAbs * 2) / 2.0f);
					// Depth now runs in U across a 1/3-wide cell, the bevel in V from 0.5 upward.
					uOffset1 = (0.33333334f - uOffset3 * 2) / (numVertTesZ - 1);
					vOffset1 = vOffset3 / (singleSideNumVertTesDepth - 1);
					uOffset2 = 0.6666667f - uOffset3;
					vOffset2 = 0.5f;

					for (iDepth = 0; iDepth < numVertTesZ; ++iDepth)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = uOffset2 - iDepth * uOffset1;
							vCoord[vCount++] = iCol * vOffset1 + vOffset2;
						}
					}

					vOffset2 = 1 - vOffset3;

					for (iDepth = 0; iDepth < numVertTesZ; ++iDepth)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = uOffset2 - iDepth * uOffset1;
							vCoord[vCount++] = vOffset2 + iCol * vOffset1;
						}
					}

					uOffset3 = (float)(radAbs / (paramSet.Width_Flat + radAbs * 2) / 3.0f);
					vOffset3 = (float)(radAbs / (paramSet.Depth_Flat + radAbs * 2) / 2.0f);
					uOffset1 = uOffset3 / (singleSideNumVertTesDepth - 1);
					vOffset1 = (0.5f - vOffset3 * 2) / (numVertTesZ - 1);
					uOffset2 = 0.6666667f;
					vOffset2 = 0.5f + vOffset3;

					for (iDepth = 0; iDepth < numVertTesZ; ++iDepth)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = iCol * uOffset1 + uOffset2;
							vCoord[vCount++] = iDepth * vOffset1 + vOffset2;
						}
					}

					uOffset2 = 1 - uOffset3;

					for (iDepth = 0; iDepth < numVertTesZ; ++iDepth)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = uOffset2 + iCol * uOffset1;
							vCoord[vCount++] = vOffset2 + iDepth * vOffset1;
						}
					}

					uOffset3 = (float)(radAbs / (paramSet.Depth_Flat + radAbs * 2) / 3.0f);
					vOffset3 = (float)(radAbs / (paramSet.Height_Flat + radAbs * 2) / 2.0f);
					uOffset1 = (0.33333334f - uOffset3 * 2) / (numVertTesZ - 1);
					vOffset1 = vOffset3 / (singleSideNumVertTesDepth - 1);
					uOffset2 = 0.33333334f + uOffset3;

					for (iDepth = 0; iDepth < numVertTesZ; ++iDepth)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = uOffset2 + iDepth * uOffset1;
							vCoord[vCount++] = 0.5f - iCol * vOffset1;
						}
					}

					vOffset2 = vOffset3;

					for (iDepth = 0; iDepth < numVertTesZ; ++iDepth)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = uOffset2 + iDepth * uOffset1;
							vCoord[vCount++] = vOffset2 - iCol * vOffset1;
						}
					}

					uOffset3 = (float)(radAbs / (paramSet.Width_Flat + radAbs * 2) / 3.0f);
					vOffset3 = (float)(radAbs / (paramSet.Depth_Flat + radAbs * 2) / 2.0f);
					uOffset1 = uOffset3 / (singleSideNumVertTesDepth - 1);
					vOffset1 = (0.5f - vOffset3 * 2) / (numVertTesZ - 1);
					vOffset2 = 0.5f - vOffset3;

					for (iDepth = 0; iDepth < numVertTesZ; ++iDepth)
					{
						for (iCol = 0; iCol < singleSideNumVertTesDepth; ++iCol)
						{
							uCoord[uCount++] = 1 - iCol * uOffset1;
							vCoord[vCount++] = vOffset2 - iDepth * vOffset1;
						}
					}
				}
			}
		}

		/// <summary>
		/// Produces the UVs for the eight corner pieces into an array sized NumVertsSphr. Each
		/// corner is a repeated first row at one corner point of a face's flat area, fan rows
		/// spreading from that point, and two square blocks in the border corners of the texture
		/// taken for the other two faces. Corners one to four put the repeated row first, as the
		/// UpHemi index layout has it; five to eight put it last after reversed fan rows, as in the
		/// LowHemi layout.
		/// </summary>
		private void CalculateSphereUVs(VCube.ParameterSet paramSet, out float[] uCoord, out float[] vCoord)
		{
			// The repeated row has numVertTes - 1 = TessLevelBevel + 1 entries and each fan row 2
			// × singleSideNumVertTes - 1 = TessLevelBevel + 2, the two row lengths the hemisphere
			// index builders use.
			var numVertTes = paramSet.TessLevelBevel + 2;
			var singleSideNumVertTes = (numVertTes + 1) / 2;
			int iRow;
			int iCol;
			float uOffset1 = 0.0f;
			float uOffset2 = 0.0f;
			float uOffset3 = 0.0f;
			float vOffset1 = 0.0f;
			float vOffset2 = 0.0f;
			float vOffset3 = 0.0f;
			// Same π / 4 arc scaling as the face and edge UVs, so corner borders line up with
			// theirs.
			var rad = paramSet.BevelRadiusAbs * System.Math.PI / 4;

			uCoord = new float[paramSet.NumVertsSphr];
			vCoord = new float[paramSet.NumVertsSphr];

			var uCount = 0;
			var vCount = 0;

			//Texure mode Flat
			if (paramSet.Texturable == VCube.TextureMode.Flat)
			{
				uOffset3 = (float)(rad / (paramSet.Width_Flat + rad * 2));
				vOffset3 = (float)(rad / (paramSet.Depth_Flat + rad * 2));
				uOffset2 = uOffset3;
				vOffset2 = vOffset3;

				// The repeated first row: every entry is the corner point (uOffset3, vOffset3) of
				// the flat area.
				for (iCol = 0; iCol < numVertTes - 1; ++iCol)
				{
					uCoord[uCount++] = uOffset2;
					vCoord[vCount++] = vOffset2;
				}

				for (iRow = 1; iRow < singleSideNumVertTes; ++iRow)
				{
					// Row iRow steps U back by iRow border fractions and scales the V step by iRow
					// / (singleSideNumVertTes - 1), so the rows form nested L shapes around
					// (uOffset3, vOffset3) and the last reaches the texture border. Example with 7
					// per side: row 3 reaches half way out in both directions.
					uOffset1 = uOffset3 / (singleSideNumVertTes - 1);
					vOffset1 = vOffset3 / (singleSideNumVertTes - 1) * iRow / (singleSideNumVertTes - 1);
					uOffset2 = uOffset3 - iRow * uOffset1;
					vOffset2 = vOffset3;

					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2;
						vCoord[vCount++] = vOffset2 - iCol * vOffset1;
					}

					// After the loop iCol equals singleSideNumVertTes, so this moves vOffset2 to
					// the last V written, where the horizontal leg begins; that leg starts at iCol
					// 1 so the shared vertex is not written twice.
					vOffset2 -= (iCol - 1) * vOffset1;
					uOffset1 = uOffset1 * iRow / (singleSideNumVertTes - 1);

					for (iCol = 1; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2 + iCol * uOffset1;
						vCoord[vCount++] = vOffset2;
					}
				}

				// First square, using depth and height borders: U from uOffset3 down to 0, V from
				// 0 up to vOffset3.
				uOffset3 = (float)(rad / (paramSet.Depth_Flat + rad * 2));
				vOffset3 = (float)(rad / (paramSet.Height_Flat + rad * 2));
				uOffset1 = uOffset3 / (singleSideNumVertTes - 1);
				vOffset1 = vOffset3 / (singleSideNumVertTes - 1);

				for (iRow = 0; iRow < singleSideNumVertTes; ++iRow)
				{
					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset3 - iCol * uOffset1;
						vCoord[vCount++] = iRow * vOffset1;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Width_Flat + rad * 2));
				uOffset1 = uOffset3 / (singleSideNumVertTes - 1);

				// Second square at the opposite border, U from 1 down to 1 - uOffset3.
				for (iRow = 0; iRow < singleSideNumVertTes; ++iRow)
				{
					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = 1 - iCol * uOffset1;
						vCoord[vCount++] = iRow * vOffset1;
					}
				}

				// Second corner: the same pattern at U 1 - uOffset3, with each fan row going along
				// U first and then V.
				uOffset3 = (float)(rad / (paramSet.Width_Flat + rad * 2));
				vOffset3 = (float)(rad / (paramSet.Depth_Flat + rad * 2));
				uOffset2 = 1 - uOffset3;
				vOffset2 = vOffset3;

				for (iCol = 0; iCol < numVertTes - 1; ++iCol)
				{
					uCoord[uCount++] = uOffset2;
					vCoord[vCount++] = vOffset2;
				}

				for (iRow = 1; iRow < singleSideNumVertTes; ++iRow)
				{
					uOffset1 = uOffset3 / (singleSideNumVertTes - 1) * iRow / (singleSideNumVertTes - 1);
					vOffset1 = vOffset3 / (singleSideNumVertTes - 1);
					uOffset2 = 1 - uOffset3;
					vOffset2 = vOffset3 - iRow * vOffset1;

					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2 + iCol * uOffset1;
						vCoord[vCount++] = vOffset2;
					}

					uOffset2 += (iCol - 1) * uOffset1;
					vOffset1 = vOffset1 * iRow / (singleSideNumVertTes - 1);

					for (iCol = 1; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2;
						vCoord[vCount++] = vOffset2 + iCol * vOffset1;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Width_Flat + rad * 2));
				vOffset3 = (float)(rad / (paramSet.Height_Flat + rad * 2));
				uOffset1 = uOffset3 / (singleSideNumVertTes - 1);
				vOffset1 = vOffset3 / (singleSideNumVertTes - 1);

				for (iRow = 0; iRow < singleSideNumVertTes; ++iRow)
				{
					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset3 - iCol * uOffset1;
						vCoord[vCount++] = iRow * vOffset1;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Depth_Flat + rad * 2));
				uOffset1 = uOffset3 / (singleSideNumVertTes - 1);

				for (iRow = 0; iRow < singleSideNumVertTes; ++iRow)
				{
					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = 1 - iCol * uOffset1;
						vCoord[vCount++] = iRow * vOffset1;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Width_Flat + rad * 2));
				vOffset3 = (float)(rad / (paramSet.Depth_Flat + rad * 2));
				uOffset2 = 1 - uOffset3;
				vOffset2 = 1 - vOffset3;

				// Third corner at the point (1 - uOffset3, 1 - vOffset3).
				for (iCol = 0; iCol < numVertTes - 1; ++iCol)
				{
					uCoord[uCount++] = uOffset2;
					vCoord[vCount++] = vOffset2;
				}

				for (iRow = 1; iRow < singleSideNumVertTes; ++iRow)
				{
					uOffset1 = uOffset3 / (singleSideNumVertTes - 1);
					vOffset1 = vOffset3 / (singleSideNumVertTes - 1) * iRow / (singleSideNumVertTes - 1);
					uOffset2 = 1 - uOffset3 + iRow * uOffset1;
					vOffset2 = 1 - vOffset3;

					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2;
						vCoord[vCount++] = vOffset2 + iCol * vOffset1;
					}

					vOffset2 += (iCol - 1) * vOffset1;
					uOffset1 = uOffset1 * iRow / (singleSideNumVertTes - 1);

					for (iCol = 1; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2 - iCol * uOffset1;
						vCoord[vCount++] = vOffset2;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Depth_Flat + rad * 2));
				vOffset3 = (float)(rad / (paramSet.Height_Flat + rad * 2));
				uOffset1 = uOffset3 / (singleSideNumVertTes - 1);
				vOffset1 = vOffset3 / (singleSideNumVertTes - 1);

				for (iRow = 0; iRow < singleSideNumVertTes; ++iRow)
				{
					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset3 - iCol * uOffset1;
						vCoord[vCount++] = iRow * vOffset1;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Width_Flat + rad * 2));
				uOffset1 = uOffset3 / (singleSideNumVertTes - 1);

				for (iRow = 0; iRow < singleSideNumVertTes; ++iRow)
				{
					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = 1 - iCol * uOffset1;
						vCoord[vCount++] = iRow * vOffset1;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Width_Flat + rad * 2));
				vOffset3 = (float)(rad / (paramSet.Depth_Flat + rad * 2));
				uOffset2 = uOffset3;
				vOffset2 = 1 - vOffset3;

				// Fourth corner at the point (uOffset3, 1 - vOffset3).
				for (iCol = 0; iCol < numVertTes - 1; ++iCol)
				{
					uCoord[uCount++] = uOffset2;
					vCoord[vCount++] = vOffset2;
				}

				for (iRow = 1; iRow < singleSideNumVertTes; ++iRow)
				{
					uOffset1 = uOffset3 / (singleSideNumVertTes - 1) * iRow / (singleSideNumVertTes - 1);
					vOffset1 = vOffset3 / (singleSideNumVertTes - 1);
					uOffset2 = uOffset3;
					vOffset2 = 1 - vOffset3 + iRow * vOffset1;

					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2 - iCol * uOffset1;
						vCoord[vCount++] = vOffset2;
					}

					uOffset2 -= (iCol - 1) * uOffset1;
					vOffset1 = vOffset1 * iRow / (singleSideNumVertTes - 1);

					for (iCol = 1; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2;
						vCoord[vCount++] = vOffset2 - iCol * vOffset1;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Width_Flat + rad * 2));
				vOffset3 = (float)(rad / (paramSet.Height_Flat + rad * 2));
				uOffset1 = uOffset3 / (singleSideNumVertTes - 1);
				vOffset1 = vOffset3 / (singleSideNumVertTes - 1);

				for (iRow = 0; iRow < singleSideNumVertTes; ++iRow)
				{
					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset3 - iCol * uOffset1;
						vCoord[vCount++] = iRow * vOffset1;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Depth_Flat + rad * 2));
				uOffset1 = uOffset3 / (singleSideNumVertTes - 1);

				for (iRow = 0; iRow < singleSideNumVertTes; ++iRow)
				{
					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = 1 - iCol * uOffset1;
						vCoord[vCount++] = iRow * vOffset1;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Depth_Flat + rad * 2));
				vOffset3 = (float)(rad / (paramSet.Height_Flat + rad * 2));
				uOffset1 = uOffset3 / (singleSideNumVertTes - 1);
				vOffset1 = vOffset3 / (singleSideNumVertTes - 1);
				vOffset2 = 1 - vOffset3;

				// Corners five to eight start with their two squares, now at the V = 1 border,
				// then the fan rows from the widest down, and end with the repeated row.
				for (iRow = 0; iRow < singleSideNumVertTes; ++iRow)
				{
					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset3 - iCol * uOffset1;
						vCoord[vCount++] = vOffset2 + iRow * vOffset1;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Width_Flat + rad * 2));
				uOffset1 = uOffset3 / (singleSideNumVertTes - 1);

				for (iRow = 0; iRow < singleSideNumVertTes; ++iRow)
				{
					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = 1 - iCol * uOffset1;
						vCoord[vCount++] = vOffset2 + iRow * vOffset1;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Width_Flat + rad * 2));
				vOffset3 = (float)(rad / (paramSet.Depth_Flat + rad * 2));

				// Rows in reverse, so the widest L comes first and the one next to the repeated
				// row comes last.
				for (iRow = singleSideNumVertTes - 1; iRow > 0; --iRow)
				{
					uOffset1 = uOffset3 / (singleSideNumVertTes - 1);
					vOffset1 = vOffset3 / (singleSideNumVertTes - 1) * iRow / (singleSideNumVertTes - 1);
					uOffset2 = uOffset3 - iRow * uOffset1;
					vOffset2 = 1 - vOffset3;

					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2;
						vCoord[vCount++] = vOffset2 + iCol * vOffset1;
					}

					vOffset2 += (iCol - 1) * vOffset1;
					uOffset1 = uOffset1 * iRow / (singleSideNumVertTes - 1);

					for (iCol = 1; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2 + iCol * uOffset1;
						vCoord[vCount++] = vOffset2;
					}
				}

				uOffset2 = uOffset3;
				vOffset2 = 1 - vOffset3;

				// The repeated row comes last for these corners.
				for (iCol = 0; iCol < numVertTes - 1; ++iCol)
				{
					uCoord[uCount++] = uOffset2;
					vCoord[vCount++] = vOffset2;
				}

				uOffset3 = (float)(rad / (paramSet.Width_Flat + rad * 2));
				vOffset3 = (float)(rad / (paramSet.Height_Flat + rad * 2));
				uOffset1 = uOffset3 / (singleSideNumVertTes - 1);
				vOffset1 = vOffset3 / (singleSideNumVertTes - 1);
				vOffset2 = 1 - vOffset3;

				for (iRow = 0; iRow < singleSideNumVertTes; ++iRow)
				{
					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset3 - iCol * uOffset1;
						vCoord[vCount++] = vOffset2 + iRow * vOffset1;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Depth_Flat + rad * 2));
				uOffset1 = uOffset3 / (singleSideNumVertTes - 1);

				for (iRow = 0; iRow < singleSideNumVertTes; ++iRow)
				{
					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = 1 - iCol * uOffset1;
						vCoord[vCount++] = vOffset2 + iRow * vOffset1;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Width_Flat + rad * 2));
				vOffset3 = (float)(rad / (paramSet.Depth_Flat + rad * 2));

				for (iRow = singleSideNumVertTes - 1; iRow > 0; --iRow)
				{
					uOffset1 = uOffset3 / (singleSideNumVertTes - 1) * iRow / (singleSideNumVertTes - 1);
					vOffset1 = vOffset3 / (singleSideNumVertTes - 1);
					uOffset2 = 1 - uOffset3;
					vOffset2 = 1 - vOffset3 + iRow * vOffset1;

					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2 + iCol * uOffset1;
						vCoord[vCount++] = vOffset2;
					}

					uOffset2 += (iCol - 1) * uOffset1;
					vOffset1 = vOffset1 * iRow / (singleSideNumVertTes - 1);

					for (iCol = 1; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2;
						vCoord[vCount++] = vOffset2 - iCol * vOffset1;
					}
				}

				uOffset2 = 1 - uOffset3;
				vOffset2 = 1 - vOffset3;

				for (iCol = 0; iCol < numVertTes - 1; ++iCol)
				{
					uCoord[uCount++] = uOffset2;
					vCoord[vCount++] = vOffset2;
				}

				uOffset3 = (float)(rad / (paramSet.Depth_Flat + rad * 2));
				vOffset3 = (float)(rad / (paramSet.Height_Flat + rad * 2));
				uOffset1 = uOffset3 / (singleSideNumVertTes - 1);
				vOffset1 = vOffset3 / (singleSideNumVertTes - 1);
				vOffset2 = 1 - vOffset3;

				for (iRow = 0; iRow < singleSideNumVertTes; ++iRow)
				{
					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset3 - iCol * uOffset1;
						vCoord[vCount++] = vOffset2 + iRow * vOffset1;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Width_Flat + rad * 2));
				uOffset1 = uOffset3 / (singleSideNumVertTes - 1);

				for (iRow = 0; iRow < singleSideNumVertTes; ++iRow)
				{
					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = 1 - iCol * uOffset1;
						vCoord[vCount++] = vOffset2 + iRow * vOffset1;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Width_Flat + rad * 2));
				vOffset3 = (float)(rad / (paramSet.Depth_Flat + rad * 2));

				for (iRow = singleSideNumVertTes - 1; iRow > 0; --iRow)
				{
					uOffset1 = uOffset3 / (singleSideNumVertTes - 1);
					vOffset1 = vOffset3 / (singleSideNumVertTes - 1) * iRow / (singleSideNumVertTes - 1);
					uOffset2 = 1 - uOffset3 + iRow * uOffset1;
					vOffset2 = vOffset3;

					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2;
						vCoord[vCount++] = vOffset2 - iCol * vOffset1;
					}

					vOffset2 -= (iCol - 1) * vOffset1;
					uOffset1 = uOffset1 * iRow / (singleSideNumVertTes - 1);

					for (iCol = 1; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2 - iCol * uOffset1;
						vCoord[vCount++] = vOffset2;
					}
				}

				uOffset2 = 1 - uOffset3;
				vOffset2 = vOffset3;

				for (iCol = 0; iCol < numVertTes - 1; ++iCol)
				{
					uCoord[uCount++] = uOffset2;
					vCoord[vCount++] = vOffset2;
				}

				uOffset3 = (float)(rad / (paramSet.Width_Flat + rad * 2));
				vOffset3 = (float)(rad / (paramSet.Height_Flat + rad * 2));
				uOffset1 = uOffset3 / (singleSideNumVertTes - 1);
				vOffset1 = vOffset3 / (singleSideNumVertTes - 1);
				vOffset2 = 1 - vOffset3;

				for (iRow = 0; iRow < singleSideNumVertTes; ++iRow)
				{
					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset3 - iCol * uOffset1;
						vCoord[vCount++] = vOffset2 + iRow * vOffset1;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Depth_Flat + rad * 2));
				uOffset1 = uOffset3 / (singleSideNumVertTes - 1);

				for (iRow = 0; iRow < singleSideNumVertTes; ++iRow)
				{
					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = 1 - iCol * uOffset1;
						vCoord[vCount++] = vOffset2 + iRow * vOffset1;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Width_Flat + rad * 2));
				vOffset3 = (float)(rad / (paramSet.Depth_Flat + rad * 2));

				for (iRow = singleSideNumVertTes - 1; iRow > 0; --iRow)
				{
					uOffset1 = uOffset3 / (singleSideNumVertTes - 1) * iRow / (singleSideNumVertTes - 1);
					vOffset1 = vOffset3 / (singleSideNumVertTes - 1);
					uOffset2 = uOffset3;
					vOffset2 = vOffset3 - iRow * vOffset1;

					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2 - iCol * uOffset1;
						vCoord[vCount++] = vOffset2;
					}

					uOffset2 -= (iCol - 1) * uOffset1;
					vOffset1 = vOffset1 * iRow / (singleSideNumVertTes - 1);

					for (iCol = 1; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2;
						vCoord[vCount++] = vOffset2 + iCol * vOffset1;
					}
				}

				uOffset2 = uOffset3;
				vOffset2 = vOffset3;

				for (iCol = 0; iCol < numVertTes - 1; ++iCol)
				{
					uCoord[uCount++] = uOffset2;
					vCoord[vCount++] = vOffset2;
				}
			}
			else
			{
				// Dice variant: the same eight-corner sequence with borders scaled to one cell (÷3
				// in U, ÷2 in V) and each point and square shifted by 1/3 or 2/3 in U and 0.5 in V
				// into a cell.
				uOffset3 = (float)(rad / (paramSet.Width_Flat + rad * 2) / 3);
				vOffset3 = (float)(rad / (paramSet.Depth_Flat + rad * 2) / 2);
				// First corner point at column 2 plus its border, row 0 border.
				uOffset2 = 0.6666667f + uOffset3;
				vOffset2 = vOffset3;

				for (iCol = 0; iCol < numVertTes - 1; ++iCol)
				{
					uCoord[uCount++] = uOffset2;
					vCoord[vCount++] = vOffset2;
				}

				for (iRow = 1; iRow < singleSideNumVertTes; ++iRow)
				{
					uOffset1 = uOffset3 / (singleSideNumVertTes - 1);
					vOffset1 = vOffset3 / (singleSideNumVertTes - 1) * iRow / (singleSideNumVertTes - 1);
					uOffset2 = 0.6666667f + uOffset3 - iRow * uOffset1;
					vOffset2 = vOffset3;

					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2;
						vCoord[vCount++] = vOffset2 - iCol * vOffset1;
					}

					vOffset2 -= (iCol - 1) * vOffset1;
					uOffset1 = uOffset1 * iRow / (singleSideNumVertTes - 1);

					for (iCol = 1; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2 + iCol * uOffset1;
						vCoord[vCount++] = vOffset2;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Depth_Flat + rad * 2) / 3);
				vOffset3 = (float)(rad / (paramSet.Height_Flat + rad * 2) / 2);
				uOffset1 = uOffset3 / (singleSideNumVertTes - 1);
				vOffset1 = vOffset3 / (singleSideNumVertTes - 1);
				// Squares placed at the cell borders U = 1/3 and V = 0.5.
				uOffset2 = 0.33333334f + uOffset3;
				vOffset2 = 0.5f;

				for (iRow = 0; iRow < singleSideNumVertTes; ++iRow)
				{
					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2 - iCol * uOffset1;
						vCoord[vCount++] = iRow * vOffset1 + vOffset2;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Width_Flat + rad * 2) / 3);
				uOffset1 = uOffset3 / (singleSideNumVertTes - 1);
				uOffset2 = 0.33333334f;

				for (iRow = 0; iRow < singleSideNumVertTes; ++iRow)
				{
					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2 - iCol * uOffset1;
						vCoord[vCount++] = iRow * vOffset1 + vOffset2;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Width_Flat + rad * 2) / 3);
				vOffset3 = (float)(rad / (paramSet.Depth_Flat + rad * 2) / 2);
				// Second corner at the right texture border, 1 - uOffset3.
				uOffset2 = 1 - uOffset3;
				vOffset2 = vOffset3;

				for (iCol = 0; iCol < numVertTes - 1; ++iCol)
				{
					uCoord[uCount++] = uOffset2;
					vCoord[vCount++] = vOffset2;
				}

				for (iRow = 1; iRow < singleSideNumVertTes; ++iRow)
				{
					uOffset1 = uOffset3 / (singleSideNumVertTes - 1) * iRow / (singleSideNumVertTes - 1);
					vOffset1 = vOffset3 / (singleSideNumVertTes - 1);
					uOffset2 = 1 - uOffset3;
					vOffset2 = vOffset3 - iRow * vOffset1;

					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2 + iCol * uOffset1;
						vCoord[vCount++] = vOffset2;
					}

					uOffset2 += (iCol - 1) * uOffset1;
					vOffset1 = vOffset1 * iRow / (singleSideNumVertTes - 1);

					for (iCol = 1; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2;
						vCoord[vCount++] = vOffset2 + iCol * vOffset1;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Width_Flat + rad * 2) / 3);
				vOffset3 = (float)(rad / (paramSet.Height_Flat + rad * 2) / 2);
				uOffset1 = uOffset3 / (singleSideNumVertTes - 1);
				vOffset1 = vOffset3 / (singleSideNumVertTes - 1);
				vOffset2 = 0.5f;

				for (iRow = 0; iRow < singleSideNumVertTes; ++iRow)
				{
					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset3 - iCol * uOffset1;
						vCoord[vCount++] = iRow * vOffset1 + vOffset2;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Depth_Flat + rad * 2) / 3);
				uOffset1 = uOffset3 / (singleSideNumVertTes - 1);
				uOffset2 = 0.6666667f;

				for (iRow = 0; iRow < singleSideNumVertTes; ++iRow)
				{
					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2 - iCol * uOffset1;
						vCoord[vCount++] = iRow * vOffset1;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Width_Flat + rad * 2) / 3);
				vOffset3 = (float)(rad / (paramSet.Depth_Flat + rad * 2) / 2);
				uOffset2 = 1 - uOffset3;
				// Third corner just below the middle line, at V 0.5 - vOffset3.
				vOffset2 = 0.5f - vOffset3;

				for (iCol = 0; iCol < numVertTes - 1; ++iCol)
				{
					uCoord[uCount++] = uOffset2;
					vCoord[vCount++] = vOffset2;
				}

				for (iRow = 1; iRow < singleSideNumVertTes; ++iRow)
				{
					uOffset1 = uOffset3 / (singleSideNumVertTes - 1);
					vOffset1 = vOffset3 / (singleSideNumVertTes - 1) * iRow / (singleSideNumVertTes - 1);
					uOffset2 = 1 - uOffset3 + iRow * uOffset1;
					vOffset2 = 0.5f - vOffset3;

					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2;
						vCoord[vCount++] = vOffset2 + iCol * vOffset1;
					}

					vOffset2 += (iCol - 1) * vOffset1;
					uOffset1 = uOffset1 * iRow / (singleSideNumVertTes - 1);

					for (iCol = 1; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2 - iCol * uOffset1;
						vCoord[vCount++] = vOffset2;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Depth_Flat + rad * 2) / 3);
				vOffset3 = (float)(rad / (paramSet.Height_Flat + rad * 2) / 2);
				uOffset1 = uOffset3 / (singleSideNumVertTes - 1);
				vOffset1 = vOffset3 / (singleSideNumVertTes - 1);
				uOffset2 = 0.33333334f + uOffset3;

				for (iRow = 0; iRow < singleSideNumVertTes; ++iRow)
				{
					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2 - iCol * uOffset1;
						vCoord[vCount++] = iRow * vOffset1;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Width_Flat + rad * 2) / 3);
				uOffset1 = uOffset3 / (singleSideNumVertTes - 1);
				uOffset2 = 0.33333334f;

				for (iRow = 0; iRow < singleSideNumVertTes; ++iRow)
				{
					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2 - iCol * uOffset1;
						vCoord[vCount++] = iRow * vOffset1;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Width_Flat + rad * 2) / 3);
				vOffset3 = (float)(rad / (paramSet.Depth_Flat + rad * 2) / 2);
				uOffset2 = 0.6666667f + uOffset3;
				// Fourth corner at column 2 plus border, just below the middle line.
				vOffset2 = 0.5f - vOffset3;

				for (iCol = 0; iCol < numVertTes - 1; ++iCol)
				{
					uCoord[uCount++] = uOffset2;
					vCoord[vCount++] = vOffset2;
				}

				for (iRow = 1; iRow < singleSideNumVertTes; ++iRow)
				{
					uOffset1 = uOffset3 / (singleSideNumVertTes - 1) * iRow / (singleSideNumVertTes - 1);
					vOffset1 = vOffset3 / (singleSideNumVertTes - 1);
					uOffset2 = 0.6666667f + uOffset3;
					vOffset2 = 0.5f - vOffset3 + iRow * vOffset1;

					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2 - iCol * uOffset1;
						vCoord[vCount++] = vOffset2;
					}

					uOffset2 -= (iCol - 1) * uOffset1;
					vOffset1 = vOffset1 * iRow / (singleSideNumVertTes - 1);

					for (iCol = 1; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2;
						vCoord[vCount++] = vOffset2 - iCol * vOffset1;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Width_Flat + rad * 2) / 3);
				vOffset3 = (float)(rad / (paramSet.Height_Flat + rad * 2) / 2);
				uOffset1 = uOffset3 / (singleSideNumVertTes - 1);
				vOffset1 = vOffset3 / (singleSideNumVertTes - 1);

				for (iRow = 0; iRow < singleSideNumVertTes; ++iRow)
				{
					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset3 - iCol * uOffset1;
						vCoord[vCount++] = iRow * vOffset1;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Depth_Flat + rad * 2) / 3);
				uOffset1 = uOffset3 / (singleSideNumVertTes - 1);
				uOffset2 = 0.6666667f;
				vOffset2 = 0.5f;

				for (iRow = 0; iRow < singleSideNumVertTes; ++iRow)
				{
					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2 - iCol * uOffset1;
						vCoord[vCount++] = vOffset2 + iRow * vOffset1;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Depth_Flat + rad * 2) / 3);
				vOffset3 = (float)(rad / (paramSet.Height_Flat + rad * 2) / 2);
				uOffset1 = uOffset3 / (singleSideNumVertTes - 1);
				vOffset1 = vOffset3 / (singleSideNumVertTes - 1);
				uOffset2 = 0.33333334f + uOffset3;
				vOffset2 = 1 - vOffset3;

				for (iRow = 0; iRow < singleSideNumVertTes; ++iRow)
				{
					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2 - iCol * uOffset1;
						vCoord[vCount++] = vOffset2 + iRow * vOffset1;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Width_Flat + rad * 2) / 3);
				uOffset1 = uOffset3 / (singleSideNumVertTes - 1);
				uOffset2 = 0.33333334f;

				for (iRow = 0; iRow < singleSideNumVertTes; ++iRow)
				{
					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2 - iCol * uOffset1;
						vCoord[vCount++] = vOffset2 + iRow * vOffset1;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Width_Flat + rad * 2) / 3);
				vOffset3 = (float)(rad / (paramSet.Depth_Flat + rad * 2) / 2);

				// Corners five to eight repeat the reversed order of the Flat branch, shifted into
				// the cells.
				for (iRow = singleSideNumVertTes - 1; iRow > 0; --iRow)
				{
					uOffset1 = uOffset3 / (singleSideNumVertTes - 1);
					vOffset1 = vOffset3 / (singleSideNumVertTes - 1) * iRow / (singleSideNumVertTes - 1);
					uOffset2 = 0.6666667f + uOffset3 - iRow * uOffset1;
					vOffset2 = 1 - vOffset3;

					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2;
						vCoord[vCount++] = vOffset2 + iCol * vOffset1;
					}

					vOffset2 += (iCol - 1) * vOffset1;
					uOffset1 = uOffset1 * iRow / (singleSideNumVertTes - 1);

					for (iCol = 1; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2 + iCol * uOffset1;
						vCoord[vCount++] = vOffset2;
					}
				}

				uOffset2 = 0.6666667f + uOffset3;
				vOffset2 = 1 - vOffset3;

				for (iCol = 0; iCol < numVertTes - 1; ++iCol)
				{
					uCoord[uCount++] = uOffset2;
					vCoord[vCount++] = vOffset2;
				}

				uOffset3 = (float)(rad / (paramSet.Width_Flat + rad * 2) / 3);
				vOffset3 = (float)(rad / (paramSet.Height_Flat + rad * 2) / 2);
				uOffset1 = uOffset3 / (singleSideNumVertTes - 1);
				vOffset1 = vOffset3 / (singleSideNumVertTes - 1);
				uOffset2 = uOffset3;
				vOffset2 = 1 - vOffset3;

				for (iRow = 0; iRow < singleSideNumVertTes; ++iRow)
				{
					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2 - iCol * uOffset1;
						vCoord[vCount++] = vOffset2 + iRow * vOffset1;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Depth_Flat + rad * 2) / 3);
				uOffset1 = uOffset3 / (singleSideNumVertTes - 1);
				uOffset2 = 0.6666667f;
				vOffset2 = 0.5f - vOffset3;

				for (iRow = 0; iRow < singleSideNumVertTes; ++iRow)
				{
					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2 - iCol * uOffset1;
						vCoord[vCount++] = vOffset2 + iRow * vOffset1;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Width_Flat + rad * 2) / 3);
				vOffset3 = (float)(rad / (paramSet.Depth_Flat + rad * 2) / 2);

				for (iRow = singleSideNumVertTes - 1; iRow > 0; --iRow)
				{
					uOffset1 = uOffset3 / (singleSideNumVertTes - 1) * iRow / (singleSideNumVertTes - 1);
					vOffset1 = vOffset3 / (singleSideNumVertTes - 1);
					uOffset2 = 1 - uOffset3;
					vOffset2 = 1 - vOffset3 + iRow * vOffset1;

					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2 + iCol * uOffset1;
						vCoord[vCount++] = vOffset2;
					}

					uOffset2 += (iCol - 1) * uOffset1;
					vOffset1 = vOffset1 * iRow / (singleSideNumVertTes - 1);

					for (iCol = 1; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2;
						vCoord[vCount++] = vOffset2 - iCol * vOffset1;
					}
				}

				uOffset2 = 1 - uOffset3;
				vOffset2 = 1 - vOffset3;

				for (iCol = 0; iCol < numVertTes - 1; ++iCol)
				{
					uCoord[uCount++] = uOffset2;
					vCoord[vCount++] = vOffset2;
				}

				uOffset3 = (float)(rad / (paramSet.Depth_Flat + rad * 2) / 3);
				vOffset3 = (float)(rad / (paramSet.Height_Flat + rad * 2) / 2);
				uOffset1 = uOffset3 / (singleSideNumVertTes - 1);
				vOffset1 = vOffset3 / (singleSideNumVertTes - 1);
				uOffset2 = 0.33333334f + uOffset3;
				vOffset2 = 0.5f - vOffset3;

				for (iRow = 0; iRow < singleSideNumVertTes; ++iRow)
				{
					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2 - iCol * uOffset1;
						vCoord[vCount++] = vOffset2 + iRow * vOffset1;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Width_Flat + rad * 2) / 3);
				uOffset1 = uOffset3 / (singleSideNumVertTes - 1);
				uOffset2 = 0.33333334f;

				for (iRow = 0; iRow < singleSideNumVertTes; ++iRow)
				{
					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2 - iCol * uOffset1;
						vCoord[vCount++] = vOffset2 + iRow * vOffset1;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Width_Flat + rad * 2) / 3);
				vOffset3 = (float)(rad / (paramSet.Depth_Flat + rad * 2) / 2);

				for (iRow = singleSideNumVertTes - 1; iRow > 0; --iRow)
				{
					uOffset1 = uOffset3 / (singleSideNumVertTes - 1);
					vOffset1 = vOffset3 / (singleSideNumVertTes - 1) * iRow / (singleSideNumVertTes - 1);
					uOffset2 = 1 - uOffset3 + iRow * uOffset1;
					vOffset2 = 0.5f + vOffset3;

					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2;
						vCoord[vCount++] = vOffset2 - iCol * vOffset1;
					}

					vOffset2 -= (iCol - 1) * vOffset1;
					uOffset1 = uOffset1 * iRow / (singleSideNumVertTes - 1);

					for (iCol = 1; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2 - iCol * uOffset1;
						vCoord[vCount++] = vOffset2;
					}
				}

				uOffset2 = 1 - uOffset3;
				vOffset2 = 0.5f + vOffset3;

				for (iCol = 0; iCol < numVertTes - 1; ++iCol)
				{
					uCoord[uCount++] = uOffset2;
					vCoord[vCount++] = vOffset2;
				}

				uOffset3 = (float)(rad / (paramSet.Width_Flat + rad * 2) / 3);
				vOffset3 = (float)(rad / (paramSet.Height_Flat + rad * 2) / 2);
				uOffset1 = uOffset3 / (singleSideNumVertTes - 1);
				vOffset1 = vOffset3 / (singleSideNumVertTes - 1);
				uOffset2 = uOffset3;
				vOffset2 = 0.5f - vOffset3;

				for (iRow = 0; iRow < singleSideNumVertTes; ++iRow)
				{
					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2 - iCol * uOffset1;
						vCoord[vCount++] = vOffset2 + iRow * vOffset1;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Depth_Flat + rad * 2) / 3);
				uOffset1 = uOffset3 / (singleSideNumVertTes - 1);
				uOffset2 = 0.6666667f;
				vOffset2 = 1 - vOffset3;

				for (iRow = 0; iRow < singleSideNumVertTes; ++iRow)
				{
					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2 - iCol * uOffset1;
						vCoord[vCount++] = vOffset2 + iRow * vOffset1;
					}
				}

				uOffset3 = (float)(rad / (paramSet.Width_Flat + rad * 2) / 3);
				vOffset3 = (float)(rad / (paramSet.Depth_Flat + rad * 2) / 2);

				for (iRow = singleSideNumVertTes - 1; iRow > 0; --iRow)
				{
					uOffset1 = uOffset3 / (singleSideNumVertTes - 1) * iRow / (singleSideNumVertTes - 1);
					vOffset1 = vOffset3 / (singleSideNumVertTes - 1);
					uOffset2 = 0.6666667f + uOffset3;
					vOffset2 = 0.5f + vOffset3 - iRow * vOffset1;

					for (iCol = 0; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2 - iCol * uOffset1;
						vCoord[vCount++] = vOffset2;
					}

					uOffset2 -= (iCol - 1) * uOffset1;
					vOffset1 = vOffset1 * iRow / (singleSideNumVertTes - 1);

					for (iCol = 1; iCol < singleSideNumVertTes; ++iCol)
					{
						uCoord[uCount++] = uOffset2;
						vCoord[vCount++] = vOffset2 + iCol * vOffset1;
					}
				}

				uOffset2 = 0.6666667f + uOffset3;
				vOffset2 = 0.5f + vOffset3;

				for (iCol = 0; iCol < numVertTes - 1; ++iCol)
				{
					uCoord[uCount++] = uOffset2;
					vCoord[vCount++] = vOffset2;
				}
			}
		}

		/// <summary>
		/// Appends the triangles of a corner piece whose vertices are a first row of TessLevelBevel
		/// + 1 entries followed by rings rows of TessLevelBevel + 2, numbered from faceOffset. The
		/// first row is joined to row 1 by one triangle per entry, and each later pair of rows by
		/// two triangles per cell. Returns the number of vertices used, not an index.
		/// </summary>
		private ushort CreateSphereFacesUpHemi(ushort[] ibTemp, VCube.ParameterSet paramSet, int rings, ushort faceOffset, ref int bufOffset)
		{
			int iTri;
			int iRow;

			var numVertTes = paramSet.TessLevelBevel + 1;
			// Triangle count: numVertTes for the first row plus 2 × numVertTes per joined row
			// pair. Example: TessLevelBevel 11 and rings 2 give 12 + 24 = 36 triangles and 108
			// indices.
			var pointsInHemi = (rings - 1) * numVertTes * 2 + numVertTes;
			var curOffset = 0;
			var offset = 0;
			ushort topOffset1 = (ushort)numVertTes;
			ushort topOffset2 = (ushort)(numVertTes + 1);

			ushort bottomOffset1 = (ushort)numVertTes;
			ushort bottomOffset2 = (ushort)((numVertTes + 1) * 2 - 1);
			ushort bottomOffset3 = (ushort)((numVertTes + 1) * 2);

			ushort mainOffset1 = (ushort)numVertTes;
			ushort mainOffset2 = (ushort)((numVertTes + 1) * 2);
			ushort mainOffset3 = (ushort)(numVertTes + 1);

			var byteOffset = 0;
			var tempBuffer = new ushort[pointsInHemi * 3];
			//Bevel tritop
			for (iTri = 0; iTri < numVertTes; ++iTri)
			{
				// Triangle iTri joins entry iTri of the first row with entries iTri and iTri + 1
				// of row 1, which begins numVertTes later. Example with numVertTes 12: (0, 12,
				// 13), (1, 13, 14) and so on.
				offset = iTri + faceOffset;
				tempBuffer[byteOffset++] = (ushort)offset;
				tempBuffer[byteOffset++] = (ushort)(topOffset1 + offset);
				tempBuffer[byteOffset++] = (ushort)(topOffset2 + offset);
			}

			//Bevel one
			for (iRow = 1; iRow < rings; ++iRow)
			{
				for (iTri = 0; iTri < numVertTes; ++iTri)
				{
					// For row r, curOffset is (r - 1) × (numVertTes + 1), so offset + numVertTes
					// is entry iTri of row r (a) and offset + 2 × numVertTes + 1 is entry iTri of
					// row r + 1 (b). The triangles are (a, b + 1, a + 1) and (a, b, b + 1).
					offset = iTri + curOffset + faceOffset;
					tempBuffer[byteOffset++] = (ushort)(mainOffset1 + offset);
					tempBuffer[byteOffset++] = (ushort)(mainOffset2 + offset);
					tempBuffer[byteOffset++] = (ushort)(mainOffset3 + offset);
					tempBuffer[byteOffset++] = (ushort)(bottomOffset1 + offset);
					tempBuffer[byteOffset++] = (ushort)(bottomOffset2 + offset);
					tempBuffer[byteOffset++] = (ushort)(bottomOffset3 + offset);
				}
				// Every row after the first has numVertTes + 1 entries, hence this stride.
				curOffset += numVertTes + 1;
			}

			//copy the buffer into the actual buffer
			System.Array.Copy(tempBuffer, 0, ibTemp, bufOffset, tempBuffer.Length);
			// bufOffset moves past the indices written, three per triangle, so the next builder
			// appends after them.
			bufOffset += tempBuffer.Length;

			// Vertices used: the first row plus rings full rows. Example: numVertTes 12 and rings
			// 2 give 2 × 13 + 12 = 38.
			return (ushort)(rings * (numVertTes + 1) + numVertTes);
		}

		/// <summary>
		/// Mirror of the upper layout: rings rows of TessLevelBevel + 2 entries come first, then a
		/// final row of TessLevelBevel + 1, joined by two triangles per cell and closed by one
		/// triangle per entry of the final row. It writes as many indices and uses as many vertices
		/// as CreateSphereFacesUpHemi for the same rings.
		/// </summary>
		private ushort CreateSphereFacesLowHemi(ushort[] ibTemp, VCube.ParameterSet paramSet, int rings, ushort faceOffset, ref int bufOffset)
		{
			int iTri;
			int iRow;

			var numVertTes = paramSet.TessLevelBevel + 1;
			var pointsInHemi = (rings - 1) * numVertTes * 2 + numVertTes;
			var curOffset = 0;
			var offset = 0;
			// For a at entry iTri of row r and b at the same entry of row r + 1, the triangles are
			// (a, b, b + 1) and (a, b + 1, a + 1), the same pair the upper hemisphere writes.
			ushort middleOffset1 = (ushort)(numVertTes + 1);
			ushort middleOffset2 = (ushort)(numVertTes + 2);

			ushort middleOffset3 = (ushort)(numVertTes + 2);
			ushort middleOffset4 = (ushort)(numVertTes + 1);

			ushort topOffset = 1;

			var byteOffset = 0;
			var tempBuffer = new ushort[pointsInHemi * 3];

			//Bevel one
			for (iRow = 1; iRow < rings; ++iRow)
			{
				for (iTri = 0; iTri < numVertTes; ++iTri)
				{
					offset = iTri + curOffset + faceOffset;
					tempBuffer[byteOffset++] = (ushort)(offset);
					tempBuffer[byteOffset++] = (ushort)(middleOffset1 + offset);
					tempBuffer[byteOffset++] = (ushort)(middleOffset2 + offset);
					tempBuffer[byteOffset++] = (ushort)(offset);
					tempBuffer[byteOffset++] = (ushort)(middleOffset3 + offset);
					tempBuffer[byteOffset++] = (ushort)(1 + offset);
				}
				curOffset += numVertTes + 1;
			}

			//Bevel tri, bottom
			for (iTri = 0; iTri < numVertTes; ++iTri)
			{
				// After the loop curOffset points at the last full row; each closing triangle
				// joins entries iTri and iTri + 1 of that row with entry iTri of the final shorter
				// row, numVertTes + 1 further on.
				offset = iTri + curOffset + faceOffset;
				tempBuffer[byteOffset++] = (ushort)(offset);
				tempBuffer[byteOffset++] = (ushort)(middleOffset4 + offset);
				tempBuffer[byteOffset++] = (ushort)(topOffset + offset);
			}

			//copy the buffer into the actual buffer
			System.Array.Copy(tempBuffer, 0, ibTemp, bufOffset, tempBuffer.Length);
			bufOffset += tempBuffer.Length;

			// Same vertex count as the upper hemisphere: rings full rows plus the final row of
			// numVertTes.
			return (ushort)(rings * (numVertTes + 1) + numVertTes);
		}
	}

	/// <summary>
	/// These integers are what the Texture backing value holds and what Serialize stores with it,
	/// so they must not change. None also selects the vertex format without texture coordinates; in
	/// the UV code every value other than Flat takes the cell-grid branch.
	/// </summary>
	public enum TextureMode
	{
		None = 0,
		Flat = 1,
		Dice = 2
	}

	/// <summary>
	/// Always true, so the category order from GetSortedCats applies.
	/// </summary>
	public bool CanSort { get {return true;} }
	/// <summary>
	/// Returns the shared static array itself, not a copy, so a caller that changes it changes it
	/// for every VCube.
	/// </summary>
	public string[] GetDefaultCollapsed()
	{
		return COLLAPSED;
	}
	/// <summary>
	/// Returns the shared static array itself as well.
	/// </summary>
	public string[] GetSortedCats()
	{
		return SORTED;
	}
		
	/// <summary>
	/// Order of the category names; they are plain strings, so they must match the Category
	/// attribute strings exactly to line up.
	/// </summary>
	private static readonly string[] SORTED = new string[]
	{
		"Size",
		"Align",
		"Tesselation",
		"Texture",
		"Tester",
		"State"
	};
	/// <summary>
	/// Categories listed here are the ones returned by GetDefaultCollapsed.
	/// </summary>
	private static readonly string[] COLLAPSED = new string[]
	{
		"Tesselation",
		"Texture",
		"Tester"
	};
}
}
