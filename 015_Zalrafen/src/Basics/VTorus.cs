/*
 * Defines a torus geometry node whose ring and tube radii, alignment, texture mode and two
 * tessellation levels are network inputs persisted in a fixed order. GetGeometryUnchecked stores
 * the requested vertex type in the ps field and asks the resource manager for a mesh from the
 * shared RG generator. ParameterSet derives vertex and face counts from the tessellation levels
 * and rejects sizes that would overflow 16-bit indices. RG reuses or creates a Direct3D mesh,
 * fills its buffers, resets attribute ids and, for richer vertex types, clones the mesh and
 * computes tangents.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using System;
using Zalrafen.Kernel.IO;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel.Gfx;
using Microsoft.DirectX.Direct3D;

namespace Zalrafen.Basics
{
	/// <summary>
	/// 3D geometry donut shaped Torus mesh thingy.
	/// </summary>
	[Category("Geometry"), Sort(70)]
	[VToolBoxItem("Torus", "Torus*", "Icons.Torus.png", "Zalrafen.Nodes.Design"), ClassIcon("Icons.Torus.png", "Zalrafen.Nodes.Design")]
	public partial class VTorus : VMeshBase, IManagedCategories
	{
		public enum TextureMode
		{
			None			= 0,
			OuterSeam		= 1
		}

		protected VSingle _SizeTorus, _SizeTube;
		protected VInt32  _AlignX, _AlignY, _AlignZ;
		protected VInt32 _Texture;
		protected VInt32  _TesselationRing;
		protected VInt32  _TesselationSegment;
		private ParameterSet ps;

		#region Property Wrappers
		/// <summary>
		/// Gets/Sets the primary radius of the torus.
		/// </summary>
		[DefaultValue(1f), Category("Size")]
		public float SizeTorus
		{
			get { return _SizeTorus.Value; }
			set { _SizeTorus.SetValue(value); }
		}

		/// <summary>
		/// Gets/Sets the secondary radius (the radius of the torus tube).
		/// </summary>
		[DefaultValue(0.25f), Category("Size")]
		public float SizeTube
		{
			get { return _SizeTube.Value; }
			set { _SizeTube.SetValue(value); }
		}

		/// <summary>
		/// Get/Sets the horizontal aligment of the mesh relative to its ponit of origin.
		/// </summary>
		[DefaultValue(VAlignmentX.Left), Category("Align")]
		public VAlignmentX AlignX
		{
			get { return (VAlignmentX)_AlignX.Value; }
			set	{ _AlignX.SetValue((int)value); }
		}

		/// <summary>
		/// Get/Sets the vertical aligment of the mesh relative to its ponit of origin.
		/// </summary>
		[DefaultValue(VAlignmentY.Top), Category("Align")]
		public VAlignmentY AlignY
		{
			get { return (VAlignmentY)_AlignY.Value; }
			set	{ _AlignY.SetValue((int)value); }
		}

		/// <summary>
		/// Get/Sets the Z-axis aligment of the mesh relative to its ponit of origin.
		/// </summary>
		[DefaultValue(VAlignmentZ.Back), Category("Align")]
		public VAlignmentZ AlignZ
		{
			get { return (VAlignmentZ)_AlignZ.Value; }
			set	{ _AlignZ.SetValue((int)value); }
		}

		/// <summary>
		/// Gets/Sets the texture mode.
		/// </summary>
		[DefaultValue(TextureMode.OuterSeam), Category("Texture")]
		public TextureMode Texture
		{
			get { return (TextureMode)_Texture.Value; }
			set { _Texture.SetValue((int)value); }
		}

		/// <summary>
		/// Gets/Sets the tesselation level of the tube circle.
		/// </summary>
		[DefaultValue(18), Category("Tesselation"), MinMax(1, 150)]
		public int TesselationRing
		{
			get { return _TesselationRing.Value; }
			set { _TesselationRing.SetValue(value); }
		}

		/// <summary>
		/// Gets/Sets the tesselation level of the torus circle.
		/// </summary>
		[DefaultValue(18), Category("Tesselation"), MinMax(1, 150)]
		public int TesselationSegment
		{
			get { return _TesselationSegment.Value; }
			set { _TesselationSegment.SetValue(value); }
		}
		#endregion

		public VTorus(VSite site, string name)
			: base(site, name)
		{
			// Defaults match the DefaultValue attributes on the property wrappers, e.g. tube
			// radius 0.25 and 18 steps for both tessellations.
			_SizeTorus			= new VSingle(Groups.NETWORK_INPUT, this, 1f);
			_SizeTube			= new VSingle(Groups.NETWORK_INPUT, this, 0.25f);
			_AlignX				= new VInt32(Groups.NETWORK_INPUT, this, (int)VAlignmentX.Left);
			_AlignY				= new VInt32(Groups.NETWORK_INPUT, this, (int)VAlignmentY.Top);
			_AlignZ				= new VInt32(Groups.NETWORK_INPUT, this, (int)VAlignmentZ.Back);
			_Texture			= new VInt32(Groups.NETWORK_INPUT, this, (int)TextureMode.OuterSeam);
			_TesselationRing	= new VInt32(Groups.NETWORK_INPUT, this, 18);
			_TesselationSegment = new VInt32(Groups.NETWORK_INPUT, this, 18);

			_SizeTorus.Favored = true;
			_SizeTube.Favored = true;
			_TesselationRing.Favored = true;
			_TesselationSegment.Favored = true;
		}

		#region Serialize / Deserialize
		/// <summary>
		/// Serializes content.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			// Texture is written last although declared before the tessellation inputs;
			// Deserialize reads this same order, so reordering one method without the other
			// misaligns every later field.
			serializer.WriteVersion(1);
			serializer.Write(_SizeTorus);
			serializer.Write(_SizeTube);
			serializer.Write(_AlignX);
			serializer.Write(_AlignY);
			serializer.Write(_AlignZ);
			serializer.Write(_TesselationRing);
			serializer.Write(_TesselationSegment);
			serializer.Write(_Texture);
		}

		/// <summary>
		/// De-serializes content.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			// Reads the inputs back in exactly the order Serialize wrote them, including Texture
			// at the end.
			deserializer.ReadVersion(1);
			_SizeTorus			= (VSingle)deserializer.ReadObject();
			_SizeTube			= (VSingle)deserializer.ReadObject();
			_AlignX				= (VInt32)deserializer.ReadObject();
			_AlignY				= (VInt32)deserializer.ReadObject();
			_AlignZ				= (VInt32)deserializer.ReadObject();
			_TesselationRing	= (VInt32)deserializer.ReadObject();
			_TesselationSegment = (VInt32)deserializer.ReadObject();
			_Texture			= (VInt32)deserializer.ReadObject();
		}
		#endregion

		#region GetGeometry 
		protected override VResGeometry GetGeometryUnchecked(VRenderer renderer, VDevice device, VResGeometry oldGeometry, VVertexType vertexType)
		{
            // The requested vertex type is written into ps before it goes to the resource manager
            // with the shared generator and oldGeometry.
            ps.Vertextype = vertexType;

            return renderer.ResourceManager.GetResource(this, oldGeometry, RG.SINGLETON, ps, device);
		}
		#endregion

		#region ParameterSet
        /// <summary>
        /// Value-type parameter block for the generator; NumVerts and NumFaces are readonly and
        /// computed once in the constructor from the tessellation levels.
        /// </summary>
        public struct ParameterSet
        {
            public float TorusRadius;

            public float TubeRadius;

            /// <summary>
            /// Angle in degress of the torus if partial generation of mesh is wanted.
            /// </summary>
            public float Angle;

            public VAlignmentX AlignX;

            public VAlignmentY AlignY;

            public VAlignmentZ AlignZ;

            public ushort TessLevelRing;

            public ushort TessLevelSegm;

            /// <summary>
            /// Texture mode.
            /// </summary>
            public TextureMode Texturable;

            /// <summary>
            /// Vertex type.
            /// </summary>
            public VVertexType Vertextype;

            public readonly int NumVerts;

            public readonly int NumFaces;

            /// <summary>
            /// Construct a ready to use parameterset for VGeometry-resource generator.
            /// </summary>
            public ParameterSet(float torusRadius, float tubeRadius, float angle, VAlignmentX alignX, VAlignmentY alignY, VAlignmentZ alignZ, ushort tessLevelSegm, ushort tessLevelRing, TextureMode texturable)
                : this(torusRadius, tubeRadius, angle, alignX, alignY, alignZ, tessLevelSegm, tessLevelRing, texturable, texturable == TextureMode.None ? VVertexType.Normal : VVertexType.UVSingle)
            {
            }

            /// <summary>
            /// Construct a ready to use parameterset for VTorus-resource generator with a custom VertexType.
            /// </summary>
            public ParameterSet(float torusRadius, float tubeRadius, float angle, VAlignmentX alignX, VAlignmentY alignY, VAlignmentZ alignZ, ushort tessLevelSegm, ushort tessLevelRing, TextureMode texturable, VVertexType vertextype)
            {
                // The shorter constructor picks Normal vertices when texturing is off and UVSingle
                // otherwise, then delegates here.
                TorusRadius = torusRadius;
                TubeRadius = tubeRadius;
                Angle = angle;
                AlignX = alignX;
                AlignY = alignY;
                AlignZ = alignZ;
                TessLevelRing = tessLevelRing;
                TessLevelSegm = tessLevelSegm;
                Texturable = texturable;
                Vertextype = vertextype;

                // The grid has TessLevelSegm + 5 vertices per row and TessLevelRing + 5 rows, with
                // (segm + 4) * (ring + 4) quads of two triangles each; at the default 18/18 that
                // is 23 * 23 = 529 vertices and 22 * 22 * 2 = 968 faces.
                NumVerts = (tessLevelSegm + 5) * (tessLevelRing + 5);
                NumFaces = (tessLevelSegm + 4) * (tessLevelRing + 4) * 2;

                // Keeps every index within ushort range, which FillIndexBuffer writes; faces hit
                // the limit first, e.g. 177/177 gives 65522 faces and passes while 178/178 gives
                // 66248 and throws.
                if (NumFaces >= 65535 || NumVerts >= 65535)
                {
                    throw new ArgumentException("Number of vertices and faces for requested geometry exceeds limits! Try lower tesselation level.");
                }
            }
        }
		#endregion

		#region RG (Resource generator)
		/// <summary>
		/// Torus resource generator class.
		/// </summary>
		public partial class RG : IResourceGenerator
		{
			private RG()
			{
			}

			/// <summary>
			/// Generate or reuse a VResource for this torus mesh.
			/// </summary>
			public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
			{
                ParameterSet ps = (ParameterSet)parameterSet;

                Mesh mesh = null;
                Vector3 bMin = Vector3.Empty;
                Vector3 bMax = Vector3.Empty;
                VertexFormats fvf;
                int vertexSize;

                // Early reject if ps.NumVerts or ps.NumFaces < 1
                if (ps.NumVerts > 0 && ps.NumFaces > 0)
                {
                    #region Build mesh
                    // Textured meshes carry position, normal and one texture coordinate;
                    // TextureMode.None drops the coordinate, and the matching stride turns buffer
                    // sizes into vertex counts below.
                    fvf = VertexFormats.Texture1 | VertexFormats.PositionNormal;
                    vertexSize = CustomVertex.PositionNormalTextured.StrideSize;
                    if (ps.Texturable == TextureMode.None)
                    {
                        fvf = VertexFormats.PositionNormal;
                        vertexSize = CustomVertex.PositionNormal.StrideSize;
                    }

                    VertexBuffer vb = null;
                    IndexBuffer ib = null;

                    // Reuse check
                    if (reuse != null)
                    {
                        // Reusing our mesh
                        mesh = reuse.Value as Mesh;
                        // The old mesh is kept only if it is not disposed, belongs to the same
                        // device, has the same vertex format and its buffers hold at least
                        // NumVerts vertices and NumFaces * 3 ushort indices; otherwise a new
                        // managed mesh of exact size replaces it.
                        if (mesh != null)
                        {
                            vb = mesh.VertexBuffer;
                            ib = mesh.IndexBuffer;
                        }
                    }

                    // Check if reuse check was all failed
                    if (mesh == null ||
                        mesh.Disposed ||
                        mesh.Device != device.Device ||
                        vb.Description.VertexFormat != fvf ||
                        vb.Description.Size / vertexSize < ps.NumVerts ||
                        ib.Description.Size / sizeof(ushort) < (ps.NumFaces * 3))
                    {
                        // Create a new mesh
                        mesh = new Mesh(ps.NumFaces, ps.NumVerts, MeshFlags.Managed, fvf, device.Device);
                        // Update ref
                        vb = mesh.VertexBuffer;
                        // Created without the 32-bit flag, the new mesh has a 16-bit index buffer,
                        // matching the ushort indices written below.
                        ib = mesh.IndexBuffer;
                    }


                    // Both buffers are rewritten even on reuse; FillVertexBuffer also reports the
                    // bounding box.
                    FillVertexBuffer(vb, ps, out bMin, out bMax);
                    FillIndexBuffer(ib, ps);

                    // Set attributeIds to 0 for regular faces and 1 for the quads (if any)
                    int[] attributeIds = mesh.LockAttributeBufferArray(LockFlags.None);
                    // The locked contents are discarded for a zeroed array of the same length;
                    // faces beyond NumFaces, which exist only when a larger mesh is reused, get
                    // attribute 1 so the generated faces alone form subset 0.
                    attributeIds = new int[attributeIds.Length]; // Rebuild with zeroes
                    for (int i = ps.NumFaces; i < attributeIds.Length; ++i)
                    {
                        attributeIds[i] = 1; // Mark as quad
                    }
                    // Write back attributeIds
                    mesh.UnlockAttributeBuffer(attributeIds);

                    // Vertex types other than the three the FVF covers need a clone with that
                    // type's declaration; the source mesh is disposed and the clone is what gets
                    // stored or returned.
                    if (ps.Vertextype != VVertexType.None && ps.Vertextype != VVertexType.Normal && ps.Vertextype != VVertexType.UVSingle)
                    {
                        VertexElement[] elements = VVertexTypeElements.Get(ps.Vertextype);
                        Mesh source = mesh;
                        mesh = source.Clone(MeshFlags.Managed, elements, device.Device);
                        source.Dispose();
                        // Tangents go to element 0 for both types; the -1 binormal index skips
                        // binormals for UVTangentized, while All also writes binormals at index 0.
                        if (ps.Vertextype == VVertexType.UVTangentized)
                        {
                            mesh.ComputeTangent(0, 0, -1, 0);
                        }
                        else if (ps.Vertextype == VVertexType.All)
                        {
                            mesh.ComputeTangent(0, 0, 0, 0);
                        }
                    }
                    #endregion
                }

                // One default material accompanies the mesh; if the counts were rejected the mesh
                // stays null and both bounds stay Vector3.Empty, yet a resource is still returned.
                ExtendedMaterial[] materials = new ExtendedMaterial[1];

                // Make new/edit reuse
                if (reuse != null)
                {
                    ((VResMesh)reuse).SetMesh(mesh, materials, bMin, bMax);
                    // The reused resource is cast to VResMesh and updated in place, keeping its
                    // identity.
                    return reuse;
                }
                else
                {
                    return new VResMesh(manager, device, mesh, materials, bMin, bMax);
                }
			}

            /// <summary>
            /// Walks (TessLevelRing + 4) rows by (TessLevelSegm + 4) columns of quads, emitting two
            /// triangles per quad from offsets relative to its top-left vertex tt, which fills
            /// exactly NumFaces * 3 indices.
            /// </summary>
            private void FillIndexBuffer(IndexBuffer ib, ParameterSet paramSet)
            {
                int tt;
                int vertOffsetStride = paramSet.TessLevelSegm + 4;
                int faceOffsetStride = paramSet.TessLevelRing + 4;

                int numVertOffset = 0;
                int numFaceOffset = 0;

                // With row width w = TessLevelSegm + 5 the triangles are (tt, tt + w, tt + w + 1)
                // and (tt, tt + w + 1, tt + 1); at segm 18, w = 23 and the first quad gives 0, 23,
                // 24 and 0, 24, 1.
                ushort[] verts = new ushort[]
				{
					0,                                  (ushort)(vertOffsetStride+1), (ushort)(vertOffsetStride+2),
					0,                                  (ushort)(vertOffsetStride+2), 1,
				};

                ushort[] inds = new ushort[paramSet.NumFaces * 3];

                // Build index
                for (int ii = 0; ii < faceOffsetStride; ii++)
                {
                    for (int iii = 0; iii < vertOffsetStride; iii++)
                    {
                        tt = iii + numVertOffset;
                        inds[numFaceOffset++] = (ushort)(verts[0] + tt);
                        inds[numFaceOffset++] = (ushort)(verts[1] + tt);
                        inds[numFaceOffset++] = (ushort)(verts[2] + tt);
                        inds[numFaceOffset++] = (ushort)(verts[3] + tt);
                        inds[numFaceOffset++] = (ushort)(verts[4] + tt);
                        inds[numFaceOffset++] = (ushort)(verts[5] + tt);
                    }
                    // Advancing by w skips each row's last vertex, which only closes the row; the
                    // last quad reaches (ring + 5) * w - 1, so no index exceeds NumVerts - 1.
                    numVertOffset += vertOffsetStride + 1;
                }

                // Write indicies to buffer
                ib.SetData(inds, 0, LockFlags.None);
            }

			/// <summary>
			/// The private constructor and this static instance give one shared generator for all
			/// torus nodes.
			/// </summary>
			public static readonly RG SINGLETON = new RG();
		}
		#endregion

		#region IManagedCategories Members

		public bool CanSort
		{
			get
			{
				return true;
			}
		}

		static readonly string[] SORTED = new string[]
		{
			"Size",
			"Align",
			"Tesselation",
			"Texture",
			"Tester",
			"State"
		};
		/// <summary>
		/// Tesselation, Texture and Tester are returned by GetDefaultCollapsed; SORTED gives the
		/// category order.
		/// </summary>
		static readonly string[] COLLAPSED = new string[]
		{
			"Tesselation",
			"Texture",
			"Tester"
		};
		public string[] GetDefaultCollapsed()
		{
			return COLLAPSED;
		}

		public string[] GetSortedCats()
		{
			return SORTED;
		}
		#endregion
	}
}
