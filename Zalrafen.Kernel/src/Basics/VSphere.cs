/*
 * Builds a sphere or ellipsoid mesh component whose size, alignment, texture mode and tessellation
 * are editable values. ValidateComponent2 clamps the tessellation and packs the current values
 * into the cached ParameterSet `ps`. GetGeometryUnchecked hands `ps` to the resource manager
 * together with the RG singleton, whose GenerateResource fills Direct3D9 vertex and index buffers
 * through FillVertexBuffer and FillIndexBuffer. The vertex order written by FillVertexBuffer, the
 * index arithmetic in FillIndexBuffer and the counts computed in ParameterSet must all agree.
 * Serialization writes and reads the values in one fixed order under version byte 1.
 */
namespace Zalrafen.Basics
{
    using System;
    using System.ComponentModel;
    using System.Runtime.Serialization;

    using Zalrafen.Kernel;
    using Zalrafen.Kernel.IO;
    using Zalrafen.Kernel.Gfx;
    using Zalrafen.Kernel.CModel;
    using CModel = Zalrafen.Kernel.CModel;

    using SDX = SlimDX;
    using SD9 = SlimDX.Direct3D9;

    ///
    /// a 3D sphere
    ///
    [CModel.ClassIcon("Icons.Sphere.png", "Zalrafen.Designer")]
    [CModel.VCategory("Geometry")]
    [CModel.VToolBoxItem("Sphere", "Sph*", "Icons.Sphere.png", "Zalrafen.Designer")]
    [CModel.Sort(40)]
    [VDynamicHelp("ced6544a-dd62-1279-5bac-2c509e51ee83")]

    public partial class VSphere: Basics.VMeshBase, CModel.IManagedCategories
    {
        public partial struct ParameterSet : IResourcePSName
        {
            /// <summary>
            /// Width, Height and Depth are full extents; FillVertexBuffer halves them to get the
            /// three semi-axes of the ellipsoid.
            /// </summary>
            public float Width;
            public float Height;
            public float Depth;
            /// <summary>
            /// ValidateComponent2 always passes 0 for Angle, and neither fill method reads it.
            /// </summary>
            public float Angle;
            public VAlignmentX AlignX;
            public VAlignmentY AlignY;
            public VAlignmentZ AlignZ;
            /// <summary>
            /// Both levels are the user tessellation minus one, 0..149 when built by
            /// ValidateComponent2; the fill methods add 3 or 4 to them to get sector, ring and
            /// stack counts.
            /// </summary>
            public UInt16 TessLevelRing;
            public UInt16 TessLevelSegm;
            public VSphere.TextureMode Texturable;
            public VVertexType Vertextype;
            /// <summary>
            /// Computed once in the constructor; they size both the vertex array and the index
            /// array, so they must match the fill loops exactly.
            /// </summary>
            public readonly int NumVerts;
            public readonly int NumFaces;

            public ParameterSet(float width, float height, float depth, float angle, VAlignmentX alignX, VAlignmentY alignY, VAlignmentZ alignZ, UInt16 tessLevelSegm, UInt16 tessLevelRing, VSphere.TextureMode texturable, VVertexType vertextype)
            {
                Width = width;
                Height = height;
                Depth = depth;
                Angle = angle;
                AlignX = alignX;
                AlignY = alignY;
                AlignZ = alignZ;
                this.TessLevelRing = tessLevelRing;
                TessLevelSegm = tessLevelSegm;
                Texturable = texturable;
                Vertextype = vertextype;

                // With S = tessLevelSegm and R = tessLevelRing there are two pole caps of S+3
                // vertices each and R+2 body rings of S+4 vertices, the last of each ring being a
                // seam copy. With the default property value 18, S = R = 17, giving 2*20 + 19*21 =
                // 439 vertices.
                NumVerts = 2 * (tessLevelSegm + 3) + (tessLevelRing + 2) * (tessLevelSegm + 4); // the +* correspond diretly to the number of vertices generated in FillVertexBuffer, must be < 65535
                // The top and bottom fans each have S+3 triangles, and each of the R+1 bands
                // between body rings has S+3 quads of two triangles. With S = R = 17 this gives 40
                // + 720 = 760 faces, or 2280 indices.
                NumFaces = (tessLevelSegm + 3) * 2 + (tessLevelRing + 1) * (tessLevelSegm + 3) * 2; // the +* correspond diretly to the number of vertices generated in FillIndexBuffer, must be < 65535

                // Indices are UInt16, so counts must stay below 65535. At the clamp limit of 149
                // the counts are 23407 vertices and 45904 faces, so only direct construction with
                // larger levels can throw here.
                if ((NumFaces >= UInt16.MaxValue) || (NumVerts >= UInt16.MaxValue))
                    throw new ArgumentException("Number of vertices and faces for requested geometry exceeds limits! Try lower tesselation level.");
            }

            public string GetResourcePSName()
            {
                // The name uses only the three sizes; tessellation, alignment and texture mode do
                // not appear in it.
                return String.Format("Sphere {0} x {1} x {2}", this.Width, this.Height, this.Depth);
            }
        }

        //============================================================

        // default values

        [VCategory("Size")]
        [DefaultValue(1f)]
        public float SizeX
        {
            get { return _SizeX.Value; }
            set { _SizeX.SetValue(value); }
        }

        [VCategory("Size")]
        [DefaultValue(1f)]
        public float SizeY
        {
            get { return _SizeY.Value; }
            set { _SizeY.SetValue(value); }
        }

        [VCategory("Size")]
        [DefaultValue(1f)]
        public float SizeZ
        {
            get { return _SizeZ.Value; }
            set { _SizeZ.SetValue(value); }
        }

        [VCategory("Align")]
        [DefaultValue(VAlignmentX.Center)]
        public VAlignmentX AlignX
        {
            // Alignment and texture values are stored as plain ints and cast to and from their
            // enums on each access.
            get { return (VAlignmentX)_AlignX.Value; }
            set { _AlignX.SetValue((int)value); }
        }

        [VCategory("Align")]
        [DefaultValue(VAlignmentY.Center)]
        public VAlignmentY AlignY
        {
            get { return (VAlignmentY)_AlignY.Value; }
            set { _AlignY.SetValue((int)value); }
        }

        [VCategory("Align")]
        [DefaultValue(VAlignmentZ.Center)]
        public VAlignmentZ AlignZ
        {
            get { return (VAlignmentZ)_AlignZ.Value; }
            set { _AlignZ.SetValue((int)value); }
        }

        /// <summary>
        /// None makes the mesh use PositionNormal vertices; any other value selects
        /// PositionNormalTextured vertices with UVs.
        /// </summary>
        public enum TextureMode
        {
            None = 0,
            Wrap = 1,
        }

        [VCategory("Texture")]
        [DefaultValue(TextureMode.Wrap)]
        public TextureMode Texture
        {
            get { return (TextureMode)_Texture.Value; }
            set { _Texture.SetValue((int)value); }
        }

        /// <summary>
        /// The 1..150 range matches the clamp in ValidateComponent2, which subtracts one to get
        /// levels 0..149.
        /// </summary>
        [VCategory("Tesselation")]
        [MinMax(1, 150)]
        [DefaultValue(18)]
        public int TesselationRing
        {
            get { return _TesselationRing.Value; }
            set { _TesselationRing.SetValue(value); }
        }

        [VCategory("Tesselation")]
        [MinMax(1, 150)]
        [DefaultValue(18)]
        public int TesselationSegment
        {
            get { return _TesselationSegment.Value; }
            set { _TesselationSegment.SetValue(value); }
        }

        //============================================================

        protected CModel.VSingle _SizeX;
        protected CModel.VSingle _SizeY;
        protected CModel.VSingle _SizeZ;

        protected CModel.VInt32 _AlignX;
        protected CModel.VInt32 _AlignY;
        protected CModel.VInt32 _AlignZ;

        protected CModel.VInt32 _Texture;

        /// <summary>
        /// These hold the user-facing counts; the levels stored in ParameterSet are these minus
        /// one.
        /// </summary>
        protected CModel.VInt32 _TesselationRing;
        protected CModel.VInt32 _TesselationSegment;


        public VSphere(VSite site, string name)
            : base(site, name)
        {
            // All nine values are created in BGroup.A, the group that ValidateComponent2 tests
            // before rebuilding `ps`. The initial values are sizes 1, alignment 0, texture 1
            // (Wrap) and tessellation 18.
            _SizeX = new CModel.VSingle(CModel.BGroup.A, this, 1);
            _SizeY = new CModel.VSingle(CModel.BGroup.A, this, 1);
            _SizeZ = new CModel.VSingle(CModel.BGroup.A, this, 1);
            _AlignX = new CModel.VInt32(CModel.BGroup.A, this, 0);
            _AlignY = new CModel.VInt32(CModel.BGroup.A, this, 0);
            _AlignZ = new CModel.VInt32(CModel.BGroup.A, this, 0);
            _Texture = new CModel.VInt32(CModel.BGroup.A, this,1);
            _TesselationRing = new CModel.VInt32(CModel.BGroup.A, this, 18);
            _TesselationSegment = new CModel.VInt32(CModel.BGroup.A, this, 18);

            // Only the sizes and tessellation counts are marked Favored; alignment and texture are
            // not.
            _SizeX.Favored = true;
            _SizeY.Favored = true;
            _SizeZ.Favored = true;
            _TesselationRing.Favored = true;
            _TesselationSegment.Favored = true;
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // The version byte follows the base data. The write order here, with tessellation
            // before texture, must match Deserialize exactly, or values land in the wrong fields.
            serializer.WriteVersion((byte)1);
            serializer.Write(_SizeX);
            serializer.Write(_SizeY);
            serializer.Write(_SizeZ);
            serializer.Write(_AlignX);
            serializer.Write(_AlignY);
            serializer.Write(_AlignZ);
            serializer.Write(_TesselationRing);
            serializer.Write(_TesselationSegment);
            serializer.Write(_Texture);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            // Reads the same version and order as Serialize, replacing the instances the
            // constructor created.
            deserializer.ReadVersion((byte)1);
            _SizeX = (CModel.VSingle)deserializer.ReadObject();
            _SizeY = (CModel.VSingle)deserializer.ReadObject();
            _SizeZ = (CModel.VSingle)deserializer.ReadObject();
            _AlignX = (CModel.VInt32)deserializer.ReadObject();
            _AlignY = (CModel.VInt32)deserializer.ReadObject();
            _AlignZ = (CModel.VInt32)deserializer.ReadObject();
            _TesselationRing = (CModel.VInt32)deserializer.ReadObject();
            _TesselationSegment = (CModel.VInt32)deserializer.ReadObject();
            _Texture = (CModel.VInt32)deserializer.ReadObject();
        }

        /// <summary>
        /// Cached parameters for geometry generation. Until the first ValidateComponent2 with group
        /// A, this is the default struct, with zero sizes and zero counts.
        /// </summary>
        ParameterSet ps;

        protected override VResGeometry GetGeometryUnchecked(VRenderer renderer, VDevice device, VResGeometry oldGeometry, VVertexType vertexType)
        {
            // The vertex type is written into the cached struct itself so that the next
            // ValidateComponent2 carries it forward; `ps` is then boxed as the parameter set for
            // the resource manager.
            this.ps.Vertextype = vertexType;
           return (VResGeometry)renderer.ResourceManager.GetResource(this, oldGeometry, RG.SINGLETON, this.ps, device);
        }

        protected override CModel.BGroup ValidateComponent2(VRenderer renderer, VDevice device, CModel.BGroup groups)
        {
            if ((groups & Zalrafen.Kernel.CModel.BGroup.A) != 0)
            {
                // Property counts 1..150 become levels 0..149 (0x95 is 149). For example,
                // TesselationRing 18 gives level 17, so FillVertexBuffer uses 17+4 = 21 stacks.
                int numTCLevels = this._TesselationRing.Value - 1;
                int numTSLevels = this._TesselationSegment.Value - 1;

                // set in bounds
                if (numTCLevels >= 0 && numTCLevels <= 0x95)
                {
                    // already in bounds
                }
                else if (numTCLevels < 0)
                {
                    // A property value of 0 or below would give a negative level, which is raised
                    // to 0.
                    numTCLevels = 0;
                }
                else
                {
                    // Anything above 149 is capped, which keeps ParameterSet's UInt16 limit check
                    // from ever failing.
                    numTCLevels = 149;
                }

                if (numTSLevels >= 0 && numTSLevels <= 0x95)
                {
                    // already in bounds
                }
                else if (numTSLevels < 0)
                {
                    numTSLevels = 0;
                }
                else
                {
                    numTSLevels = 149;
                }

                // The constructor takes the segment level before the ring level, so numTSLevels
                // and numTCLevels appear in that order. Angle is 0, and the previous vertex type
                // is kept.
                this.ps = new ParameterSet(
                        _SizeX.Value,
                        _SizeY.Value,
                        _SizeZ.Value,
                        0,
                        (VAlignmentX)this._AlignX.Value,
                        (VAlignmentY)this._AlignY.Value,
                        (VAlignmentZ)this._AlignZ.Value,
                        (ushort)numTSLevels,
                        (ushort)numTCLevels,
                        (VSphere.TextureMode)this._Texture.Value,
                        this.ps.Vertextype
                    );

                // The inherited haveBB flag is cleared whenever the geometry parameters are
                // rebuilt.
                haveBB = false;
            }

            // The base validation runs for every call, whether or not group A was set.
            return base.ValidateComponent2(renderer, device, groups);
        }

        public partial class RG: IResourceGenerator
        {
            /// <summary>
            /// The private constructor makes this the only instance; GetGeometryUnchecked passes it
            /// to the resource manager.
            /// </summary>
            public static readonly RG SINGLETON = new RG();

            /// <summary>
            /// Builds the mesh through the Direct3D9 buffers this generator fills; a VResMesh passed in as reuse is refilled.
            /// </summary>
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                // The unboxed copy is captured by the fill lambda. The index count NumFaces*3
                // equals the array length in FillIndexBuffer, and the textured flag comes from the
                // same Texturable value that FillVertexBuffer uses to pick its vertex struct.
                ParameterSet paramSet = (ParameterSet)parameterSet;
                return GenerateMesh(manager, device, reuse, paramSet.Texturable != TextureMode.None, paramSet.NumVerts, paramSet.NumFaces * 3,
                    (SlimDX.Direct3D9.VertexBuffer vb, SlimDX.Direct3D9.IndexBuffer ib, out SlimDX.Vector3 bbc1, out SlimDX.Vector3 bbc2) =>
                    {
                        // FillVertexBuffer also produces the bounding-box corners, which are
                        // returned through the lambda's out parameters.
                        FillVertexBuffer(vb, paramSet, out bbc1, out bbc2);
                        FillIndexBuffer(ib, paramSet);
                    });
            }

            public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken
            {
                // Returns the resource manager's shared geometry performance token.
                get { return VResourceManager.VResGeometryToken; }
            }


            private RG()
            {
            }

            public MemoryPools ResourceMemoryPool
            {
                get
                {
                    // Geometry buffers are requested from the Managed pool.
                    return MemoryPools.Managed;
                }
            }

            /// <summary>
            /// The vertex order is: sector_count copies of the north pole, then R+2 rings of
            /// sector_count+1 vertices each, then sector_count copies of the south pole.
            /// FillIndexBuffer addresses vertices purely by this order.
            /// </summary>
            private void FillVertexBuffer(SD9.VertexBuffer vb, ParameterSet paramSet, out SDX.Vector3 bbc1, out SDX.Vector3 bbc2)
            {
                float xlate_x = 0;
                float xlate_y = 0;
                float xlate_z = 0;
                
                // delta_theta = 2π/(S+3) splits the full circle into sector_count steps. delta_phi
                // = π/(R+3) splits pole to pole into R+3 steps, so the body rings i = 1..R+2 never
                // lie on a pole.
                double PI2 =  2 * Math.PI;
                float width_2 = paramSet.Width / 2;
                float depth_2 = paramSet.Depth / 2;
                float height_2 = paramSet.Height / 2;
                // determine delta values
                // Horizontal tesselation is the number of vertical slices + 3 double edges
                // Vertical tesselation is number of horizontal slices + 4 double edges

                //vertical angle between tesselation steps / ring angles
                float delta_theta = (float)PI2 / (paramSet.TessLevelSegm + 3);

                //horizontal angle between tesselation steps / segment angles
                float delta_phi = (float)Math.PI / (paramSet.TessLevelRing + 3);

                // The X shift moves the whole mesh. Left adds W/2, so x spans 0..W; Right spans
                // -W..0; Center and unlisted values leave the offset at 0.
                switch (paramSet.AlignX)
                {
                    case VAlignmentX.Left:
                        xlate_x = paramSet.Width / 2;
                        break;

                    case VAlignmentX.Center:
                        break;

                    case VAlignmentX.Right:
                        xlate_x = -paramSet.Width / 2;
                        break;
                }

                // Top shifts y so the mesh spans 0..H; Bottom gives -H..0.
                switch (paramSet.AlignY)
                {
                    case VAlignmentY.Top:
                        xlate_y = paramSet.Height / 2;
                        break;

                    case VAlignmentY.Center:
                        break;

                    case VAlignmentY.Bottom:
                        xlate_y = -paramSet.Height / 2;
                        break;
                }

                // Rear shifts z so the mesh spans 0..D; Front gives -D..0.
                switch (paramSet.AlignZ)
                {
                    case VAlignmentZ.Rear:
                        xlate_z = paramSet.Depth / 2;
                        break;

                    case VAlignmentZ.Center:
                        break;

                    case VAlignmentZ.Front:
                        xlate_z = -paramSet.Depth / 2;
                        break;
                }

                // The min and max corners of the full-extent box after the shift. For example,
                // Width 2 with Left alignment gives x from 0 to 2.
                bbc1 = new SDX.Vector3(-paramSet.Width / 2 + xlate_x, -paramSet.Height / 2 + xlate_y, -paramSet.Depth / 2 + xlate_z);
                bbc2 = new SDX.Vector3(paramSet.Width / 2 + xlate_x, paramSet.Height / 2 + xlate_y, paramSet.Depth / 2 + xlate_z);

                int vertex_count;
                int sector_count; 
                int stack_count;
                // Both branches write the same number of vertices in the same order and differ
                // only in the vertex struct and UVs.
                if (paramSet.Texturable != VSphere.TextureMode.None)
                {
                    var vertexArray    = new CustomVertex.PositionNormalTextured[paramSet.NumVerts];

                    vertex_count = 0;
                    // sector_count = S+3 and stack_count = R+4; the body loop runs i =
                    // 1..stack_count-2, which gives R+2 rings.
                    sector_count = paramSet.TessLevelSegm + 3;
                    stack_count = paramSet.TessLevelRing + 4;
                    double horzAngle, vertAngle;
                    float xCoord, yCoord, zCoord;
                    float xNorm, yNorm, zNorm;
                    float scale;

                    // vertices for the top caps
                    for (int y = 0; y < sector_count; y++)
                    {
                        // Each top fan triangle gets its own pole vertex, with u spread from 0 to
                        // 1 across the caps and v = 0. For example, with sector_count 20, u =
                        // y/19.
                        vertexArray[vertex_count++] = new CustomVertex.PositionNormalTextured(0+xlate_x, height_2+xlate_y, 0+xlate_z,
                                                                                        0, 1 ,0,
                                                                                        (float)y/(sector_count-1), 0);
                    }

                    // vertices for the sphere body
                    for (int i = 1; i < stack_count - 1; i++)
                    {
                        // j runs up to sector_count inclusive. The vertex at j = sector_count has
                        // the same position as j = 0 (angle 0 versus 2π) but u = 1, so the texture
                        // wraps without jumping back to 0.
                        for (int j = 0; j < sector_count+1; j++)
                        {
                            horzAngle = PI2 - (j * delta_theta);	// starting from 2PI to 0
                            // sin(2π - iΔφ) equals -sin(iΔφ), so each ring has height
                            // height_2*cos(iΔφ) and a horizontal radius scaled by sin(iΔφ).
                            vertAngle = PI2 - i * delta_phi;  	// from 2PI to PI

                            xCoord = width_2 * (float)(Math.Cos(horzAngle) * Math.Sin(vertAngle));
                            zCoord = depth_2 * (float)(Math.Sin(horzAngle) * Math.Sin(vertAngle));
                            yCoord = height_2 * (float)(Math.Cos(i * delta_phi));

                            // The normal is the gradient (2x/a², 2y/b², 2z/c²) of the ellipsoid
                            // equation divided by its length; when all sizes are equal it points
                            // radially.
                            xNorm = 2*xCoord/(width_2*width_2);
                            yNorm = 2*yCoord/(height_2*height_2);
                            zNorm = 2*zCoord/(depth_2*depth_2);
                            scale = (float)Math.Sqrt(xNorm*xNorm+yNorm*yNorm+zNorm*zNorm);

                            // u = j/sector_count and v = i/(stack_count-1) = i/(R+3), so body v
                            // values lie strictly between the cap values 0 and 1.
                            vertexArray[vertex_count++] = new CustomVertex.PositionNormalTextured(xCoord+xlate_x, yCoord+xlate_y, zCoord+xlate_z, 
                                                                                                    xNorm/scale, yNorm/scale, zNorm/scale,
                                                                                                    (float)j/sector_count, (float)i/(stack_count-1));
                        }
                    }

                    // vertices for the bottom caps
                    for (int y = 0; y < sector_count; y++)
                    {
                        // South pole copies use a downward normal and v = 1, with u spread like
                        // the top caps.
                        vertexArray[vertex_count++] = new CustomVertex.PositionNormalTextured(0+xlate_x,-height_2+xlate_y,0+xlate_z,
                                                                                                0, -1,0,
                                                                                            (float)y/(sector_count-1), 1);
                    }
                    // The whole array is written to the buffer; the return skips the untextured
                    // branch.
                    CustomVertex.SetData<CustomVertex.PositionNormalTextured>(vb, vertexArray, SD9.LockFlags.None);
                    return;
                    
                }
                else
                {
                    var vertexArray    = new CustomVertex.PositionNormal[paramSet.NumVerts];
                    

                    vertex_count = 0;
                    sector_count = paramSet.TessLevelSegm + 3;
                    stack_count = paramSet.TessLevelRing + 4;
                    double horzAngle, vertAngle;
                    float xCoord, yCoord, zCoord;
                    float xNorm, yNorm, zNorm;
                    float scale;

                    // vertices for the top caps
                    for (int y = 0; y < sector_count; y++)
                    {
                        vertexArray[vertex_count++] = new CustomVertex.PositionNormal(0 + xlate_x, height_2 + xlate_y, 0 + xlate_z,
                                                                                         0, 1, 0);
                    }

                    // vertices for the sphere body
                    for (int i = 1; i < stack_count - 1; i++)
                    {
                        // Only sector_count distinct vertices are generated here; the seam vertex
                        // is appended after the loop.
                        for (int j = 0; j < sector_count; j++)
                        {
                            horzAngle = PI2 - (j * delta_theta);	// starting from 2PI to 0
                            vertAngle = PI2 - i * delta_phi;  	// from 2PI to PI

                            xCoord = width_2 * (float)(Math.Cos(horzAngle) * Math.Sin(vertAngle));
                            zCoord = depth_2 * (float)(Math.Sin(horzAngle) * Math.Sin(vertAngle));
                            yCoord = height_2 * (float)(Math.Cos(i * delta_phi));

                            // calculate the normal
                            xNorm = 2 * xCoord / (width_2 * width_2);
                            yNorm = 2 * yCoord / (height_2 * height_2);
                            zNorm = 2 * zCoord / (depth_2 * depth_2);
                            scale = (float)Math.Sqrt(xNorm * xNorm + yNorm * yNorm + zNorm * zNorm);

                            vertexArray[vertex_count++] = new CustomVertex.PositionNormal(xCoord + xlate_x, yCoord + xlate_y, zCoord + xlate_z,
                                                                                            xNorm / scale, yNorm / scale, zNorm / scale);
                        }
                        // extra vertex to finish the triangles
                        vertexArray[vertex_count++] = vertexArray[vertex_count - (1 + sector_count)];
                    }

                    // vertices for the bottom caps
                    for (int y = 0; y < sector_count; y++)
                    {
                        // South pole copies, one per bottom fan triangle.
                        vertexArray[vertex_count++] = new CustomVertex.PositionNormal(0 + xlate_x, -height_2 + xlate_y, 0 + xlate_z,
                                                                                        0, -1, 0);
                    }

                    CustomVertex.SetData<CustomVertex.PositionNormal>(vb, vertexArray, SD9.LockFlags.None);
                    
                }
            }

            /// <summary>
            /// With S' = segmentCount, the top cap occupies vertices 0..S'-1, ring k starts at
            /// S'+k(S'+1), and the bottom cap follows the last ring. Example with both levels 0: S'
            /// = 3 and 14 vertices; the top fan is (0,3,4),(1,4,5),(2,5,6), the band starts with
            /// (3,7,8),(3,8,4), and the bottom fan starts with (7,11,8).
            /// </summary>
            private void FillIndexBuffer(SD9.IndexBuffer ib, ParameterSet paramSet)
            {
                int ndx;

                int segmentCount = paramSet.TessLevelSegm + 3;
                // ringCount = R+3, so the body loop ndx = 1..ringCount-2 makes R+1 bands between
                // the R+2 rings.
                int ringCount = paramSet.TessLevelRing + 3;
                int lastVertexNo = 0;
                int counter = 0;

                // S' is the first vertex of ring 0, 2(S'+1)-1 = 2S'+1 is the first vertex of ring
                // 1, and 2(S'+1) is the second vertex of ring 1. index0B, index1A and index2D all
                // equal S'+1, the step from a vertex to the one below it.
                UInt16 index0A = (UInt16)(segmentCount);
                UInt16 index0B = (UInt16)(segmentCount + 1);
                UInt16 index1A = (UInt16)(segmentCount + 1);
                UInt16 index1B = (UInt16)(segmentCount);
                UInt16 index1C = (UInt16)((segmentCount + 1) * 2 - 1);
                UInt16 index2A = (UInt16)((segmentCount + 1) * 2);
                UInt16 index2B = (UInt16)(segmentCount);
                UInt16 index2C = (UInt16)((segmentCount + 1) * 2);
                UInt16 index2D = (UInt16)(segmentCount + 1);

                UInt16[] indexArray = new UInt16[paramSet.NumFaces * 3];

                // Each top triangle is (cap[ndx], ring0[ndx], ring0[ndx+1]). Ring 0 has S'+1
                // vertices, so ndx+1 stays inside it.
                for (ndx = 0; ndx < segmentCount; ndx++)	// prepare index array for first slice of triangles
                {
                    indexArray[counter++] = ((UInt16)ndx);
                    indexArray[counter++] = (UInt16)(index0A + ndx);
                    indexArray[counter++] = (UInt16)(index0B + ndx);
                }

                for (ndx = 1; ndx < ringCount - 1; ndx++)	//  prepare index array for body slices
                {
                    // Each quad at column i, offset by lastVertexNo, becomes the triangles
                    // (upper[i], lower[i], lower[i+1]) and (upper[i], lower[i+1], upper[i+1]).
                    for (int i = 0; i < segmentCount; i++)
                    {
                        int vert = i + lastVertexNo;
                        indexArray[counter++] = (UInt16)(index1B + vert);
                        indexArray[counter++] = (UInt16)(index1C + vert);
                        indexArray[counter++] = (UInt16)(index2A + vert);

                        indexArray[counter++] = (UInt16)(index2B + vert);
                        indexArray[counter++] = (UInt16)(index2C + vert);
                        indexArray[counter++] = (UInt16)(index2D + vert);
                    }

                    // Steps to the next ring by its full length, including the seam vertex.
                    lastVertexNo += (segmentCount + 1);
                }
                // After the loop lastVertexNo is (R+1)(S'+1); adding S' gives the start of the
                // last ring.
                lastVertexNo += segmentCount;

                for (ndx = 0; ndx < segmentCount; ndx++)	// prepare index array for last slice of triangles
                {
                    // Each bottom triangle is (last[ndx], bottom[ndx], last[ndx+1]), with index1A
                    // = S'+1 reaching from the last ring into the bottom cap.
                    int vert = ndx + lastVertexNo;
                    indexArray[counter++] = (UInt16)(vert);
                    indexArray[counter++] = (UInt16)(index1A + vert);
                    indexArray[counter++] = (UInt16)(1 + vert);
                }
                // Writes all NumFaces*3 indices to the buffer.
                CustomVertex.SetData(ib, indexArray, SD9.LockFlags.None);
            }
        }
        #region IManagedCategories Members

        /// <summary>
        /// Signals that this component supplies its own category order.
        /// </summary>
        public bool CanSort { get { return true; } }
        
        /// <summary>
        /// Category order for the property grid; every call returns this same static array.
        /// </summary>
        static readonly string[] SORTED = new string[] { "Size", "Align", "Tesselation", "Texture", "Tester", "State" };
        
        public string[] GetSortedCats() {
            return SORTED;
        }
        /// <summary>
        /// Categories that start collapsed; every call returns this same static array.
        /// </summary>
        static readonly string[] COLLAPSED = new string[]{ "Tesselation", "Texture", "Tester" };
        public string[] GetDefaultCollapsed() {
            return COLLAPSED;
        }
        #endregion
    }
}
