/*
 * Defines a vertex layout holding position, normal, one texture coordinate, tangent and binormal,
 * and a base node for mesh components. VMeshBase serializes a mesh tester with version handling.
 * On validation it caches the tester and tells its render node that geometry changed. Subclasses
 * supply geometry by overriding GetGeometryUnchecked, and GetGeometry wraps that call so any
 * failure yields an empty mesh. The nested ABS render node draws through overridable hooks that
 * choose subsets and run code before and after drawing, while GetBoundingBoxData lazily caches the
 * box of the chosen subset.
 */
namespace Zalrafen.Basics {
	using System;
	using System.Runtime.Serialization;
	using System.ComponentModel;	// to enable runtime property changes

	using Zalrafen.Kernel;
	using Zalrafen.Kernel.Sys;
	using Zalrafen.Kernel.CModel;
	using Zalrafen.Kernel.IO;
	using Zalrafen.Kernel.Remoting;
	using Zalrafen.Kernel.Gfx;
	using Zalrafen.Kernel.Native;
	using Sys = System;

	using Microsoft.DirectX;
	using Microsoft.DirectX.Direct3D;

    // VERTEX DEFINITION
    public struct PositionNormalTexturedTanBinormal 
    {
        // convenience-functions to access the Vector elements
        public Vector3 Position	{ 
			// Each getter builds a new Vector3, so changing a member of the returned vector leaves
			// the vertex untouched; assign the whole property instead.
			get { return new Vector3(X, Y, Z); }
			set { X = value.X; Y = value.Y; Z = value.Z; }
		}
        public Vector3 Normal	{ 
			get { return new Vector3(Nx, Ny, Nz); }
			set { Nx = value.X; Ny = value.Y; Nz = value.Z; }
		}
        public Vector3 Tangent	{ 
			get { return new Vector3(TanX, TanY, TanZ); }
			set { TanX = value.X; TanY = value.Y; TanZ = value.Z; }
		}
        public Vector3 Binormal	
        { 
			get { return new Vector3(BiX, BiY, BiZ); }
			set { BiX = value.X; BiY = value.Y; BiZ = value.Z; }
		}

        /// <summary>
        /// Field declaration order is the layout StrideSize measures: position, normal, the two
        /// texture coordinates, tangent, then binormal, 14 floats in all.
        /// </summary>
        public float X;				// Vertex position
        public float Y;				// Vertex position
        public float Z;				// Vertex position

        public float Nx;			// Vertex normal
        public float Ny;			// Vertex normal
        public float Nz;			// Vertex normal

        public float Tu;			// Texture co-ordinates
        public float Tv;			// Texture co-ordinates

        public float TanX;			// Vertex tangent vector
        public float TanY;			// Vertex tangent vector
        public float TanZ;			// Vertex tangent vector

        public float BiX;			// Vertex binormal
        public float BiY;			// Vertex binormal
        public float BiZ;			// Vertex binormal

        /// <summary>
        /// Copies each vector component by component into the same fields the convenience
        /// properties read, so both constructors give identical vertices for equal inputs.
        /// </summary>
        public PositionNormalTexturedTanBinormal(
					Vector3 pos, Vector3 norm, float u, float v, 
					Vector3 tan, Vector3 binorm)
        {
            X = pos.X;
            Y = pos.Y;
            Z = pos.Z;
            Nx = norm.X;
            Ny = norm.Y;
            Nz = norm.Z;
            Tu = u;
            Tv = v;
            TanX = tan.X;
            TanY = tan.Y;
            TanZ = tan.Z;
            BiX = binorm.X;
            BiY = binorm.Y;
            BiZ = binorm.Z;
        }

        public PositionNormalTexturedTanBinormal(
					float x, float y, float z,
					float nx, float ny, float nz, 
					float u, float v, 
					float tanX, float tanY, float tanZ, 
					float binormX, float binormY, float binormZ)
        {
            X = x;
            Y = y;
            Z = z;
            Nx = nx;
            Ny = ny;
            Nz = nz;
            Tu = u;
            Tv = v;
            TanX = tanX;
            TanY = tanY;
            TanZ = tanZ;
            BiX = binormX;
            BiY = binormY;
            BiZ = binormZ;
        }

		
        public static VertexFormats Format { get { return VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture1; } }
        /// <summary>
        /// Marshal.SizeOf returns the unmanaged size of the struct; with 14 four-byte floats that
        /// is 56 bytes per vertex.
        /// </summary>
        public static int StrideSize	{ get { return (int)System.Runtime.InteropServices.Marshal.SizeOf(typeof(PositionNormalTexturedTanBinormal)); } }
    }

	/// <summary>
	/// Summary description for VMeshBase.
	/// </summary>
	public class VMeshBase : VSingleLinkable, IDynamicIcon, IAbsBoundingBox {
		#region Properties

        /// <summary>
        /// Change groups this node reacts to; ValidateComponent2 handles each of the two
        /// separately.
        /// </summary>
        protected override BGroup InputGroups 
        {
		    get { return BGroup.Obj | BGroup.Trigger; }
        }

        [System.ComponentModel.Category("Tester")]
        [VBindable]
        public IMeshTester MeshTester
        {
            get { return _MeshTester.Value; }
            set { _MeshTester.SetValue(value); }
        }
        /// <summary>
        /// Created in the constructor with group Trigger, so a new tester reaches
        /// ValidateComponent2 as a Trigger change.
        /// </summary>
        protected VMeshTesterProperty _MeshTester;

        private VResourceProperty __Geometry;    // cannot remove because array indices of props must be maintained for old module loading!

        #endregion
	  
		/// <summary>
		/// Copy of the tester taken in ValidateComponent2; the render node notifies this copy, not
		/// the property value.
		/// </summary>
		private IMeshTester tester;
		protected VResGeometry geometry;

        /// <summary>
        /// True once GetBoundingBoxData has read a valid box into bbMin and bbMax; while it stays
        /// true, later calls reuse those values without asking the geometry again.
        /// </summary>
        protected bool haveBB;
        protected AbsBoundingBoxType bbType;
        Vector3 bbMin = Vector3.Empty, bbMax = Vector3.Empty;

        #region Constructor, Serialization

		public VMeshBase(VSite site, string name) : base(site, name) {
            _MeshTester = new VMeshTesterProperty(BGroup.Trigger, this, null);

            bbType = AbsBoundingBoxType.GeometryData;

		}

        protected override void Serialize(ISerializer serializer, StreamingContext context) {
            base.Serialize(serializer, context);

            // Version 3 writes only the tester after the base data, and Deserialize reads the old
            // geometry property only from streams older than 3.
            serializer.WriteVersion(3);
            serializer.Write(_MeshTester);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context) {
            base.Deserialize(deserializer, context);

            // Reads must follow each version's write order: version 1 holds only the geometry
            // property, version 2 holds geometry then tester, and version 3 holds only the tester.
            short version = deserializer.ReadVersion(3);
            if (version < 3)
            {
                __Geometry = (VResourceProperty)deserializer.ReadObject();
            }

            if (version >= 2)
            {
                _MeshTester = (VMeshTesterProperty)deserializer.ReadObject();
            }
            else
            {
                // Version 1 streams carry no tester; OnDeserialization replaces this null with a
                // fresh property.
                _MeshTester = null;
            }

            // The box type is not stored, so every loaded node starts with boxes taken from
            // geometry data, as in the constructor.
            bbType = AbsBoundingBoxType.GeometryData;
        }

        protected override void OnDeserialization(object sender) {
            base.OnDeserialization(sender);

            if (_MeshTester == null)
                _MeshTester = new VMeshTesterProperty(BGroup.Trigger, this, null);

            // The geometry property from pre-3 streams is read only to keep later reads aligned,
            // so its resource is released here.
            if (__Geometry != null)
            {
                __Geometry.Dispose();
            }
        }

        #endregion

        #region Geometry

        /// <summary>
        /// Never returns null. Exceptions from the subclass generator are logged under MESH and,
        /// like a null result, replaced by an empty mesh with a zero box. An old VResMesh is
        /// emptied and returned in place, so the caller keeps the same resource object; other old
        /// geometry is left as is and a new empty VResMesh is built.
        /// </summary>
        protected VResGeometry GetGeometry(VRenderer renderer, VDevice device, VResGeometry oldGeometry,VVertexType vertexType)
        {
            VResGeometry newGeometry = null;

            // Generate new geometry
            try
            {
                newGeometry = GetGeometryUnchecked(renderer, device, oldGeometry, vertexType);
            }
            catch (Exception exc)
            {
                VLog.Error("MESH", "Error in resource generation", exc);
            }

            if (newGeometry == null)
            {
                ExtendedMaterial[] mats = new ExtendedMaterial[1];
                if (oldGeometry is VResMesh)
                {
                    ((VResMesh)oldGeometry).SetMesh(null, mats, Vector3.Empty, Vector3.Empty);
                    return oldGeometry;
                }
                else
                    return new VResMesh(renderer.ResourceManager, device, null, 
                        mats, Vector3.Empty, Vector3.Empty);
            }

            return newGeometry;
        }

        /// <summary>
        /// Default keeps the old geometry; if that is null, GetGeometry turns it into an empty
        /// mesh.
        /// </summary>
        protected virtual VResGeometry GetGeometryUnchecked(VRenderer renderer, VDevice device, VResGeometry oldGeometry, VVertexType vertexType)
        {
            return oldGeometry;
        }

        #endregion


        /// <summary>
        /// Returns the groups unchanged after acting on them, so the base validation still sees
        /// every group it was given.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups) {

            if ((groups & BGroup.Trigger) != BGroup.None)
            {
                tester = _MeshTester.Value;
            }

            // If our stuff has changed, tell the AbsNode about it!
            if ((groups & BGroup.Obj) != BGroup.None)
            {
                // With no render nodes there is nothing to invalidate; otherwise both the geometry
                // group and the reverse nodes are flagged so they re-read mesh data.
                if (absNodes != null)
                {
                    absNodes.Invalidate(AbsGroup.Geometry);
                    absNodes.InvalidateRevNodes();
                }
            }

            return groups;
        }

        protected override Zalrafen.Kernel.Sys.AbsNodeBase CreateAbsNode() {
            return new ABS(this);
        }

        protected class ABS : AbsNode, IAbsShader, IAbsGeometry {
            VMeshBase vMeshBase;
            VResGeometry geometry;
            VVertexType lastVertexType = VVertexType.Undefined;

            bool valid = false;
            /// <summary>
            /// Draw state: either a mesh with its subset count, or a vertex buffer with a primitive
            /// type and count for the point-list path.
            /// </summary>
            Mesh useMesh;
            int useMaxSubSets;
            VertexBuffer useVB;
            IndexBuffer useIB;
            PrimitiveType prmtvType;
            int numPrimitives = 0;

            public ABS(VMeshBase vMeshBase) : base(vMeshBase) {
                this.vMeshBase = vMeshBase;
            }

            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                // Skips the node with false when the device is neither filtered nor set to render
                // unfiltered content.
                if (!device.IsFiltered && !device.RenderUnfiltered)
                    return false;

                if (valid)
                {
                    if(useMesh != null && !useMesh.Disposed)
                    {
                        // The before-hook runs ahead of device.VRS.Apply and the tester
                        // notification, and the after-hook runs only once all chosen subsets are
                        // drawn.
                        vMeshBase.PreviousRenderMesh(device, context);

                        device.VRS.Apply();
                        if (vMeshBase.tester != null) 
                            vMeshBase.tester.RenderMeshNotify(
                            vMeshBase, geometry, device, renderer);

                        // A single-subset mesh draws only the subset GetSubsetToRender picks (0 by
                        // default); otherwise each subset below useMaxSubSets is drawn if
                        // ShouldRenderSubset accepts its index.
                        if (vMeshBase.IsSingleSubset())
                            useMesh.DrawSubset(vMeshBase.GetSubsetToRender());
                        else
                            for (int i = 0; i < useMaxSubSets; ++i)
                                if (vMeshBase.ShouldRenderSubset(i))
                                    useMesh.DrawSubset(i);

                        vMeshBase.AfterRenderMesh(device, context);
                    }
                    else
                    {
                        // Without a live mesh, a vertex buffer is drawn only as a point list with
                        // a positive count, using the buffer's own vertex format bound to stream
                        // 0.
                        if (useVB != null && numPrimitives > 0 && prmtvType == PrimitiveType.PointList)
                        {
                            device.VRS.Apply();
                            device.Device.VertexFormat = useVB.Description.VertexFormat;
                            device.Device.SetStreamSource(0, useVB, 0);
                            device.Device.DrawPrimitives(PrimitiveType.PointList, 0, numPrimitives);
                        }
                    }
                }
                // True whenever the filter check passes, whether or not anything was drawn.
                return true;
            }

            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {}

            #region IAbsShader Members

            VVertexType IAbsShader.VertexType {
                get { return Shader.VertexType; }
            }

            /// <summary>
            /// Reports that no shader is applied, and TextureCoordinateCount below reports zero
            /// coordinates.
            /// </summary>
            ShaderType IAbsShader.ApplyShader(VDevice device) // For now no shaders
            { return ShaderType.None; }

			#region IAbsShader Members

			int IAbsShader.TextureCoordinateCount() {
				return 0;
			}

			#endregion
			#endregion
		}




        #region IDynamicIcon Members

        /// <summary>
        /// Uses the runtime type, so each subclass shows its own class icon without overriding
        /// this.
        /// </summary>
        public virtual System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            return classIconProvider.GetClassIcon(GetType());
        }

        #endregion


        /// <summary>
        /// Empty by default; Setup calls it just before render states are applied, and
        /// AfterRenderMesh just after drawing.
        /// </summary>
        virtual protected void PreviousRenderMesh(VDevice device, VRenderContext context)
		{
		}

		virtual protected void AfterRenderMesh(VDevice device, VRenderContext context)
		{
		}

		/// <summary>
		/// Consulted only when IsSingleSubset returns false; by default every subset index is
		/// accepted.
		/// </summary>
		virtual protected bool ShouldRenderSubset(int id)
		{
			return true;
		}

		virtual protected bool IsSingleSubset()
		{
			return true;
		}		

		/// <summary>
		/// Default subset 0. A negative value makes GetBoundingBoxData use the box of the whole
		/// geometry instead of one subset.
		/// </summary>
		virtual protected int GetSubsetToRender()
		{
			return 0;
		}

		/// <summary>
		/// Default reports a triangle list with zero primitives through the out parameter.
		/// </summary>
		virtual protected PrimitiveType GetPrimitiveType(out int numPrimitives)
		{
			numPrimitives = 0;
			return PrimitiveType.TriangleList;
		}

        #region Bounding Box

        public override bool CanCollapseContent {
            get {
                return true;
            }
        }

        /// <summary>
        /// Public access to the protected subset choice, so outside code sees the same subset as
        /// drawing and box queries.
        /// </summary>
        public int GetActiveSubset()
        {
            return GetSubsetToRender();
        }

        public bool GetBoundingBoxData(ref BBData bbData)
        {
            // While blocked, the cache is dropped and an empty BBData is returned, so the box is
            // read again once unblocked.
            if (__blocked)
            {
                haveBB = false;
                bbData = new BBData();
                return false;
            }

            bool isValid = false;
            bbData.V3 = Vector3.Empty;
            if (!haveBB)
            {
                if (geometry != null)
                {
                    // Example: with the default subset 0, only the box of subset 0 is read; a
                    // subclass returning -1 gets the whole mesh's box.
                    int sub = GetSubsetToRender();
                    if (sub < 0)
                        isValid = geometry.GetBoundingBox(out bbMin, out bbMax);
                    else
                        isValid = geometry.GetBoundingBox(sub, out bbMin, out bbMax);
                }

                // A failed read leaves haveBB false, so the next call asks the geometry again.
                haveBB = isValid;
            }
            else isValid = true;

            bbData.V1 = bbMin;
            bbData.V2 = bbMax;
            // An invalid result reports type Nothing, while V1 and V2 still carry whatever bbMin
            // and bbMax last held.
            if (isValid) bbData.Type = bbType;
            else bbData.Type = AbsBoundingBoxType.Nothing;
            return isValid;
        }

        #endregion

    }
}
