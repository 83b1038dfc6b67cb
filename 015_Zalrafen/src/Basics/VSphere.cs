/*
 * Describes a sphere or ellipsoid geometry node whose size, alignment, texture mode and
 * tessellation live in value objects exposed as designer properties. On each geometry request
 * GetGeometryUnchecked packs the current values into a ParameterSet, which also works out the
 * mesh's vertex and face counts, and passes it to the resource manager with the RG singleton as
 * generator. RG builds or refills a Direct3D mesh from that set, may clone it to a richer vertex
 * layout, and wraps it in a VResMesh. Serialize and Deserialize store the value objects after the
 * base data in one fixed order.
 */
using System;
using System.ComponentModel;
using System.Drawing;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Math;

namespace Zalrafen.Basics
{
	[VToolBoxItem("Sphere", "Sph*", "Icons.Sphere.png", "Zalrafen.Nodes.Design")]
	[ClassIcon("Icons.Sphere.png", "Zalrafen.Nodes.Design")]
	[System.ComponentModel.Category("Geometry")]
	[Sort(40)]
	public partial class VSphere : VMeshBase, IManagedCategories
	{
		/// <summary>
		/// Chooses the vertex layout: None drops texture coordinates and Wrap keeps one set; the
		/// numeric value is what _Texture stores as an int.
		/// </summary>
		public enum TextureMode
		{
			None,
			Wrap
		}


		/// <summary>
		/// Backing value objects, all created in the constructor in group GROUP_AI; the properties
		/// below only read Value and call SetValue on them.
		/// </summary>
		protected VSingle _SizeX, _SizeY, _SizeZ;
		protected VInt32 _AlignX, _AlignY, _AlignZ;
		protected VInt32 _Texture;
		protected VInt32 _TesselationRing, _TesselationSegment;
		

		[Category("Size")]
		[DefaultValue(1.0f)]
		public float SizeX { get { return _SizeX.Value; } set { _SizeX.SetValue (value); } }

		[Category("Size")]
		[DefaultValue(1.0f)]
		public float SizeY { get { return _SizeY.Value; } set { _SizeY.SetValue (value); } }

		[Category("Size")]
		[DefaultValue(1.0f)]
		public float SizeZ { get { return _SizeZ.Value; } set { _SizeZ.SetValue (value); } }

		[Category("Align")]
		[DefaultValue((VAlignmentX)0)]
		public VAlignmentX AlignX { get { return (VAlignmentX)_AlignX.Value; } set { _AlignX.SetValue ((int)value); } }

		[Category("Align")]
		[DefaultValue((VAlignmentY)0)]
		public VAlignmentY AlignY { get { return (VAlignmentY)_AlignY.Value; } set { _AlignY.SetValue ((int)value); } }

		[Category("Align")]
		[DefaultValue((VAlignmentZ)0)]
		public VAlignmentZ AlignZ { get { return (VAlignmentZ)_AlignZ.Value; } set { _AlignZ.SetValue ((int)value); } }
       
		[Category ("Texture")]
		[DefaultValue (TextureMode.Wrap)]
		public TextureMode Texture { get { return (TextureMode)_Texture.Value; } set { _Texture.SetValue ((int)value); } }

		
		/// <summary>
		/// MinMax keeps both tessellation counts within 1..150; at 150 each the set needs 23714
		/// vertices and 46512 faces, under the 16-bit limit checked in ParameterSet.
		/// </summary>
		[Category("Tesselation")]
		[DefaultValue(18)]
		[MinMax(1, 150)]
		public int TesselationRing { get { return _TesselationRing.Value; } set { _TesselationRing.SetValue (value); } }

		[Category ("Tesselation")]
		[DefaultValue (18)]
		[MinMax (1, 150)]
		public int TesselationSegment { get { return _TesselationSegment.Value; } set { _TesselationSegment.SetValue (value); } }




		public VSphere (VSite site, string name) : base(site, name)
		{
			_SizeX = new VSingle(GROUP_AI, this, 1.0f);
			_SizeY = new VSingle(GROUP_AI, this, 1.0f);
			_SizeZ = new VSingle(GROUP_AI, this, 1.0f);

			_AlignX = new VInt32(GROUP_AI, this, 0);
			_AlignY = new VInt32(GROUP_AI, this, 0);
			_AlignZ = new VInt32(GROUP_AI, this, 0);

			// 1 is TextureMode.Wrap, matching the DefaultValue on Texture.
			_Texture = new VInt32(GROUP_AI, this, 1);

			_TesselationRing = new VInt32(GROUP_AI, this, 18);
			_TesselationSegment = new VInt32(GROUP_AI, this, 18);
			
			// Size and tessellation values are flagged as favored; alignment and texture are not.
			_SizeX.Favored = true;
			_SizeY.Favored = true;
			_SizeZ.Favored = true;
			_TesselationRing.Favored = true;
			_TesselationSegment.Favored = true;
		}

		protected override void Serialize ( Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize (serializer, context);

			// Version 1 precedes the fields, and this write order, with texture last, must match
			// the read order in Deserialize.
			serializer.WriteVersion (1);

			serializer.Write (_SizeX);
			serializer.Write (_SizeY);
			serializer.Write (_SizeZ);
			
			serializer.Write (_AlignX);
			serializer.Write (_AlignY);
			serializer.Write (_AlignZ);
			
			serializer.Write (_TesselationRing);
			serializer.Write (_TesselationSegment);

			serializer.Write (_Texture);
		}

		protected override void Deserialize ( Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize (deserializer, context);
			
			deserializer.ReadVersion (1);

			// The read objects replace the instances built in the constructor rather than having
			// their values copied into them.
			_SizeX = (VSingle)deserializer.ReadObject();
			_SizeY = (VSingle)deserializer.ReadObject();
			_SizeZ = (VSingle)deserializer.ReadObject();

			_AlignX = (VInt32)deserializer.ReadObject();
			_AlignY = (VInt32)deserializer.ReadObject();
			_AlignZ = (VInt32)deserializer.ReadObject();

			_TesselationRing = (VInt32)deserializer.ReadObject();
			_TesselationSegment = (VInt32)deserializer.ReadObject();

			_Texture = (VInt32)deserializer.ReadObject();
		}

		#region Structure and Class definition of Resourcegenerator singleton

		public struct ParameterSet
		{
			/// <summary>
			/// Picks the vertex type from the texture mode: None gives Simple, any other mode gives
			/// SimpleTex1.
			/// </summary>
			public ParameterSet (
				float width, float height, float depth, float angle,
				VAlignmentX alignX, VAlignmentY alignY, VAlignmentZ alignZ,
				ushort tessLevelSegm, ushort tessLevelRing, TextureMode texturable 
				) : this ( width, height, depth, angle, 
				alignX, alignY, alignZ, 
				tessLevelSegm, tessLevelRing, texturable, 
				texturable == TextureMode.None ? VVertexType.Simple : VVertexType.SimpleTex1 )
			{
			}

				
			public ParameterSet (
				float width, float height, float depth, float angle,
				VAlignmentX alignX, VAlignmentY alignY, VAlignmentZ alignZ,
				ushort tessLevelSegm, ushort tessLevelRing, 
				TextureMode texturable, VVertexType vertextype )
			{
				Width = width;
				Height = height;
				Depth = depth;
				Angle = angle;

				AlignX = alignX;
				AlignY = alignY;
				AlignZ = alignZ;

				TessLevelRing = tessLevelRing;
				TessLevelSegm = tessLevelSegm;

				Texturable = texturable;

				Vertextype = vertextype;

				// Two caps use tessSegm+3 vertices each and tessRing+2 rows hold tessSegm+4
				// vertices each. With the default 18/18: 21*2 + 20*22 = 482 vertices and 21*2 +
				// 19*21*2 = 840 faces.
				NumVerts = ( (int)tessLevelSegm + 3 ) * 2 + ( (int)tessLevelRing + 2 ) * ( (int)tessLevelSegm + 4 );
				NumFaces = ( (int)tessLevelSegm + 3 ) * 2 + ( (int)tessLevelRing + 1 ) * ( (int)tessLevelSegm + 3 ) * 2;
				// Indices are written as ushort, so both counts must stay below 65535; the
				// constructor throws ArgumentException otherwise.
				if ( NumFaces >= 65535 || NumVerts >= 65535 ) 
					throw new ArgumentException("Number of vertices and faces for requested geometry exceeds limits! Try lower tesselation level.");
			}

			public float		Width;
			public float		Height;
			public float		Depth;
			public float		Angle;

			public VAlignmentX	AlignX;
			public VAlignmentY	AlignY;
			public VAlignmentZ	AlignZ;

			public ushort		TessLevelRing;
			public ushort		TessLevelSegm;

			public TextureMode	Texturable;

			public VVertexType	Vertextype;

			public readonly int	NumVerts;
			public readonly int	NumFaces;
		}


		public partial class RG : IResourceGenerator
		{
			RG () {}

			/// <summary>
			/// Shared generator instance; the private constructor above keeps it the only one.
			/// </summary>
			public static readonly RG SINGLETON = new RG ();

			public VResource GenerateResource ( 
				IVComponent creator, VResourceManager manager, 
				VResource reuse, ValueType parameterSet, VDevice device
				)
			{
				ParameterSet paramSet = (ParameterSet)parameterSet;

				Mesh mesh = null;
                Vector3 min = Vector3.Empty;
                Vector3 max = Vector3.Empty;

				// A default-constructed ParameterSet has zero counts, so mesh stays null and only
				// the material array is passed on.
				if ( paramSet.NumVerts > 0 && paramSet.NumFaces > 0 )
				{
					const MeshFlags		flags			= MeshFlags.Managed;

					VertexFormats		vertexFormats	= VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture1;
					int					density			= CustomVertex.PositionNormalTextured.StrideSize;

					if ( paramSet.Texturable == TextureMode.None )
					{
						vertexFormats = VertexFormats.Position | VertexFormats.Normal;
						density = CustomVertex.PositionNormal.StrideSize;
					}

					VertexBuffer	vb = null;
					IndexBuffer		ib = null;

					if ( reuse != null )
					{
						mesh = reuse.Value as Mesh;
						if ( mesh != null )
						{
							vb = mesh.VertexBuffer;
							ib = mesh.IndexBuffer;
						}
					}

					// An existing mesh is refilled in place only if it is live, on the same
					// device, with the same vertex format and buffers large enough: vertex bytes
					// divided by stride must cover NumVerts, and index bytes divided by 2 (16-bit
					// indices) must cover three per face. Testing mesh == null first keeps vb and
					// ib from being read when there is no mesh.
					if ( mesh == null || 
						 mesh.Disposed || 
						 mesh.Device != device.Device ||
						 vb.Description.VertexFormat != vertexFormats || 
						 ( vb.Description.Size / density < paramSet.NumVerts ) ||
						 ( ib.Description.Size / 2 < paramSet.NumFaces * 3 ) )
					{
						mesh = new Mesh ( paramSet.NumFaces, paramSet.NumVerts, flags, vertexFormats, device.Device );
						vb = mesh.VertexBuffer;
						ib = mesh.IndexBuffer;
					}
						
					FillVertexBuffer ( vb, paramSet, out min, out max );
					FillIndexBuffer ( ib, paramSet );

					// The attribute buffer is replaced by a fresh zeroed array of the same length,
					// so faces 0..NumFaces-1 get attribute 0 and any extra faces of a larger
					// reused mesh get 1.
					int[] adjacency = mesh.LockAttributeBufferArray ( LockFlags.None );

					adjacency = new int[adjacency.Length];

					for ( int i = paramSet.NumFaces; i < adjacency.Length; ++i )
						adjacency[i] = 1;

					mesh.UnlockAttributeBuffer ( adjacency );


					// Simple and SimpleTex1 already match the buffer layout; other types are
					// cloned to the elements from VVertexTypeElements, and the clone is what gets
					// stored.
					if ( paramSet.Vertextype != VVertexType.Unspecified && 
						 paramSet.Vertextype != VVertexType.Simple && 
						 paramSet.Vertextype != VVertexType.SimpleTex1 )
					{
						VertexElement[] elems = VVertexTypeElements.Get ( paramSet.Vertextype );
					
						mesh = mesh.Clone ( flags, elems, device.Device );

						// Mesh and MeshTan differ only in the third ComputeTangent argument.
						if ( paramSet.Vertextype == VVertexType.Mesh )
							mesh.ComputeTangent ( 0, 0, -1, 0 );
						else if ( paramSet.Vertextype == VVertexType.MeshTan )
							mesh.ComputeTangent ( 0, 0, 0, 0 ); 
					}
				}

				// One default material entry is passed whatever the texture mode.
				Microsoft.DirectX.Direct3D.ExtendedMaterial[] mats = new Microsoft.DirectX.Direct3D.ExtendedMaterial[1];


				// A reused resource is updated and returned itself, so callers keep the same
				// object.
				if ( reuse != null )
				{
					( (VResMesh)reuse ).SetMesh ( mesh, mats, min, max );
					return reuse;
				}


				return new VResMesh ( manager, device, mesh, mats, min, max );
			}
			

			private	void FillIndexBuffer ( IndexBuffer ib, ParameterSet paramSet )
			{
				int		i, j;
				// segment is the triangle count per band; each vertex row holds segment+1
				// vertices, so the next row starts segment+1 further on, which the jmp offsets
				// encode. With defaults segment is 21 and rows are 22 apart.
				int		segment = paramSet.TessLevelSegm + 3;
				int		ring = paramSet.TessLevelRing + 3;
				int		offsSegm = 0;
				int		offsRing = 0;
				ushort	jmpb	= (ushort)(segment);
				ushort	jmpf	= (ushort)(segment + 1);
				ushort	jmpn	= (ushort)(segment + 1);
				ushort	jmpap	= (ushort)(segment);
				ushort	jmpe	= (ushort)((segment + 1) * 2 - 1);
				ushort	jmpan	= (ushort)((segment + 1) * 2);
				ushort	jmpw	= (ushort)(segment);
				ushort	jmpdn	= (ushort)((segment + 1) * 2);
				ushort	jmpdp	= (ushort)(segment + 1);

				ushort [] faces = new ushort [paramSet.NumFaces * 3];

				// Top cap: triangle i joins cap vertex i to vertices i and i+1 of the first row,
				// which starts at index segment.
				for ( i = 0; i < segment; i++ )
				{
					faces[offsRing++] = (ushort)i;
					faces[offsRing++] = (ushort)(jmpb + i);
					faces[offsRing++] = (ushort)(jmpf + i);
				}

				// Each band between two adjacent rows yields two triangles per column, with the
				// upper row starting at segment + offsSegm. With defaults the 19 bands give 798
				// triangles.
				for ( i = 1; i < ring - 1; i++ )
				{
					for ( j = 0; j < segment; j++ )
					{
						int		offs = j + offsSegm;

						faces[offsRing++] = ( ushort ) ( jmpap + offs );
						faces[offsRing++] = ( ushort ) ( jmpe  + offs ); 
						faces[offsRing++] = ( ushort ) ( jmpan + offs );

						faces[offsRing++] = ( ushort ) ( jmpw  + offs ); 
						faces[offsRing++] = ( ushort ) ( jmpdn + offs );
						faces[offsRing++] = ( ushort ) ( jmpdp + offs );
					}
					offsSegm += segment + 1;
				}

				// offsSegm now equals (ring-2)*(segment+1); adding segment puts offs on the last
				// row, and offs+segment+1 reaches the bottom cap vertices.
				offsSegm += segment;
				for ( i = 0; i < segment; i++ )
				{
					int		offs = i + offsSegm;

					faces[offsRing++] = ( ushort ) offs;
					faces[offsRing++] = ( ushort ) ( jmpn + offs );
					faces[offsRing++] = ( ushort ) ( 1 + offs );
				}

				// Writes the whole array from offset 0; for the defaults 21+798+21 = 840 faces,
				// matching NumFaces.
				ib.SetData ( faces, 0, LockFlags.None );

			}
		}
		#endregion

		#region IManagedCategories Members

		public bool CanSort
		{
			get { return true; }
		}

		/// <summary>
		/// Order in which property categories are listed.
		/// </summary>
		static readonly string [] SORTED = new string [] { 
				"Size", 
				"Align", 
				"Tesselation", 
				"Texture", 
				"Tester",
				"State" 
			};

		/// <summary>
		/// Categories shown collapsed by default.
		/// </summary>
		static readonly string [] COLLAPSED = new string [] { 
				"Tesselation",
				"Texture",
				"Tester"
		};

		/// <summary>
		/// Returns the shared static array itself, not a copy.
		/// </summary>
		public string[] GetDefaultCollapsed ()
		{
			return COLLAPSED;
		}

		public string[] GetSortedCats ()
		{
			return SORTED;
		}

		#endregion

		protected override VResGeometry GetGeometryUnchecked ( VRenderer renderer, VDevice device, VResGeometry oldGeometry, VVertexType vertexType )
		{
			// ps is rebuilt from the current properties and the requested vertex type before the
			// resource lookup, which passes it by value.
			ps = new ParameterSet ( SizeX, SizeY, SizeZ, ps.Angle,
				AlignX, AlignY, AlignZ,
				(ushort)TesselationSegment, (ushort)TesselationRing, Texture, vertexType );

			// The ParameterSet constructor above throws ArgumentException for over-limit
			// tessellation before any lookup happens.
			return (VResGeometry)renderer.ResourceManager.GetResource ( this, oldGeometry, RG.SINGLETON, ps, device );
		}

		/// <summary>
		/// This is the cached parameter set passed to the resource manager. It is rebuilt from the
		/// properties on each geometry request.
		/// </summary>
		ParameterSet ps;
	}
}
