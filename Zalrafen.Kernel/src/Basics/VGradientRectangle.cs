/*
 * Builds a flat rectangle mesh whose vertex colours blend between two colours, each with its own
 * alpha percentage, along one of several gradient directions. The editable values live in holders
 * created under BGroup.A. When that group is flagged, ValidateComponent2 clamps them into a
 * ParameterSet, and GetGeometryUnchecked hands that set to the RG generator, which fills a grid of
 * vertices and triangle indices. Around drawing, PreviousRenderMesh switches lighting off and sets
 * vertex colours to modulate, and AfterRenderMesh resets those states, so the two calls stay
 * paired. Serialize writes the holders in a fixed order that Deserialize reads back, with one
 * extra slot for older streams.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.Serialization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Tools;
using Vector3 = SlimDX.Vector3;

namespace Zalrafen.Basics
{
    [MetaData(
        /* The first commit's texts, English and German; an attribute takes constants only (an indexer is none), so the English ones stand below.
        LString  .F[Capabilities.UILanguage, "Gradient Rectangle", "Rechteck (Farbverlauf)"],
        LString  .F[Capabilities.UILanguage, "Geometries", "Geometrien"],
        */
        "Gradient Rectangle",
        "Geometries",
        new string[]{"Size", "Alpha", "Color", "Align", "Tessellation", "Texture", "Tester", "State" },
        new string[]{"Tessellation", "Texture", "Tester" }
    )]
    public class VGradientRectangle : VMeshBase, IManagedCategories
    {

        #region Model 

        // Each property below reads and writes one of these holders; enum-typed properties keep
        // their int value in a VInt32 and cast it back on read.
        VColor      _Color1;
        protected VSingle     _Alpha1;
        VColor      _Color2;
        protected VSingle     _Alpha2;
        protected VInt32      _AlphaRelation;
        VInt32      _ColorGradient;
        protected VSingle     _SizeX;
        protected VSingle     _SizeY;
        protected VInt32      _AlignX;
        protected VInt32      _AlignY;
        protected VInt32      _TessellationX;
        protected VInt32      _TessellationY;

        // Matches the first string array in the MetaData attribute word for word. GetSortedCats
        // returns this one array instance, so a caller that changes an element changes it for
        // every later call as well.
        [Localizable(false)]
        private static readonly string[] SORTED    = new string[] { "Size", "Alpha", "Color", "Align", "Tessellation", "Texture", "Tester", "State" };
        [Localizable(false)]
        private static readonly string[] COLLAPSED = new string[] { "Tessellation", "Texture", "Tester" };

        // IManagedCategories support: sorting is always allowed, and COLLAPSED matches the second
        // MetaData array.
        public bool CanSort { get { return true; } }
        public string[] GetDefaultCollapsed() { return COLLAPSED; }
        public string[] GetSortedCats() { return SORTED; }

        [
        VCategory("Color"),
        WithAlpha(false),
        DefaultValue(typeof(Color), "White")
        ]
        public Color Color1
        {
            get { return _Color1.Value; }
            set { _Color1.SetValue(value); }
        }

        // A percentage. ParameterSet turns it into an 8-bit alpha, so 100 gives 255, and
        // ValidateComponent2 clamps it to 0..100 again before that conversion.
        [
        VCategory("Alpha"),
        DefaultValue(100.0f),
        Percentage,
        MinMax(0.0f, 100.0f, 1.0f)
        ]
        public float Alpha1
        {
            get { return _Alpha1.Value; }
            set { _Alpha1.SetValue(value); }
        }

        [
        VCategory("Color"),
        WithAlpha(false),
        DefaultValue(typeof(Color), "White")
        ]
        public Color Color2
        {
            get { return _Color2.Value; }
            set { _Color2.SetValue(value); }
        }

        [
        VCategory("Alpha"),
        DefaultValue(0.0f),
        Percentage,
        MinMax(0.0f, 100.0f, 1.0f)
        ]
        public float Alpha2
        {
            get { return _Alpha2.Value; }
            set { _Alpha2.SetValue(value); }
        }

        // ValidateComponent2 reads a stored 0 as relative; PreviousRenderMesh passes any other
        // stored value to the material through this property.
        [
        VCategory("Alpha"),
        DefaultValue(VRelation.Relative)
        ]
        public VRelation AlphaRelation
        {
            get { return (VRelation)_AlphaRelation.Value; }
            set { _AlphaRelation.SetValue((int)value); }
        }
        
        [
        VCategory("Color"),
        DefaultValue(GradientMode.Horizontal)
        ]
        public GradientMode ColorGradient
        {
            get { return (GradientMode)_ColorGradient.Value; }
            set { _ColorGradient.SetValue((int)value); }
        }

        [
        VCategory("Size"),
        DefaultValue(1.0f)
        ]
        public float SizeX
        {
            get { return _SizeX.Value; }
            set { _SizeX.SetValue(value); }
        }

        [
        VCategory("Size"),
        DefaultValue(1.0f)
        ]
        public float SizeY
        {
            get { return _SizeY.Value; }
            set { _SizeY.SetValue(value); }
        }

        [
        VCategory("Align"),
        DefaultValue(VAlignmentX.Center)
        ]
        public VAlignmentX AlignX
        {
            get { return (VAlignmentX)_AlignX.Value; }
            set { _AlignX.SetValue((int)value); }
        }

        [
        VCategory("Align"),
        DefaultValue(VAlignmentY.Center)
        ]
        public VAlignmentY AlignY
        {
            get { return (VAlignmentY)_AlignY.Value; }
            set { _AlignY.SetValue((int)value); }
        }

        // Counts cells along X. ValidateComponent2 stores TessellationX - 1 as TessLevelX, and the
        // generator adds two to get grid points, so 1 gives 2 points and one cell, and 150 gives
        // 151 points and 150 cells.
        [
        VCategory("Tessellation"),
        DefaultValue(1),
        MinMax(1, 150)
        ]
        public int TessellationX
        {
            get { return _TessellationX.Value; }
            set { _TessellationX.SetValue(value); }
        }

        [
        VCategory("Tessellation"),
        DefaultValue(1),
        MinMax(1, 150)
        ]
        public int TessellationY
        {
            get { return _TessellationY.Value; }
            set { _TessellationY.SetValue(value); }
        }

        #endregion

        #region Construction and Serialization

        // All holders are created in BGroup.A, the group whose flag ValidateComponent2 checks
        // before rebuilding the parameter set. _AlphaRelation starts at 0, which
        // ValidateComponent2 reads as relative alpha.
        public VGradientRectangle(VSite site, string name) : base(site, name)
        {
            _Color1          = new VColor(BGroup.A, this, Color.White);
            _Alpha1          = new VSingle(BGroup.A, this, 100.0f);
            _Color2          = new VColor(BGroup.A, this, Color.White);
            _Alpha2          = new VSingle(BGroup.A, this, 0.0f);
            _ColorGradient   = new VInt32(BGroup.A, this, 1);
            _SizeX           = new VSingle(BGroup.A, this, 1.0f);
            _SizeY           = new VSingle(BGroup.A, this, 1.0f);
            _AlignX          = new VInt32(BGroup.A, this, 0);
            _AlignY          = new VInt32(BGroup.A, this, 0);
            _TessellationX   = new VInt32(BGroup.A, this, 1);
            _TessellationY   = new VInt32(BGroup.A, this, 1);
            _AlphaRelation   = new VInt32(BGroup.A, this, 0);
            _SizeX.Favored          = true;
            _SizeY.Favored          = true;
            _ColorGradient.Favored  = true;
            _Color1.Favored         = true;
            _Alpha1.Favored         = true;
            _Color2.Favored         = true;
            _Alpha2.Favored         = true;

        }

        // Writes the base state, then version 2, then the holders in the order Deserialize reads
        // them; adding or moving a Write without the matching read shifts every later field in the
        // stream.
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(2);
            serializer.Write(_Color1);
            serializer.Write(_Alpha1);
            serializer.Write(_Color2);
            serializer.Write(_Alpha2);
            serializer.Write(_ColorGradient);
            serializer.Write(_SizeX);
            serializer.Write(_SizeY);
            serializer.Write(_AlignX);
            serializer.Write(_AlignY);
            serializer.Write(_TessellationX);
            serializer.Write(_TessellationY);

            // _AlphaRelation comes last, after the position where streams below version 2 carry an
            // extra VInt32.
            serializer.Write(_AlphaRelation);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            byte version;
            // The version read here is compared against 2 below to tell older streams apart.
            version = deserializer.ReadVersion(2);
            _Color1       = (VColor)  deserializer.ReadObject();
            _Alpha1       = (VSingle) deserializer.ReadObject();
            _Color2       = (VColor)  deserializer.ReadObject();
            _Alpha2       = (VSingle) deserializer.ReadObject();
            _ColorGradient= (VInt32)  deserializer.ReadObject();
            _SizeX        = (VSingle) deserializer.ReadObject();
            _SizeY        = (VSingle) deserializer.ReadObject();
            _AlignX       = (VInt32)  deserializer.ReadObject();
            _AlignY       = (VInt32)  deserializer.ReadObject();
            _TessellationX= (VInt32)  deserializer.ReadObject();
            _TessellationY= (VInt32)  deserializer.ReadObject();

            // Streams below version 2 hold one more VInt32 before _AlphaRelation. It is read so
            // the later field lines up, and it is parked as late data under "_Texture" instead of
            // being assigned.
            if (version < 2)
                deserializer.AddLateData(this, "_Texture", (VInt32)deserializer.ReadObject());

            _AlphaRelation= (VInt32)  deserializer.ReadObject();
        }

        // After deserialization completes, any value parked under "_Texture" by Deserialize is
        // taken back and disposed.
        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            var d = sender as IDeserializer;
            VInt32 t;
            if (d.TryGetLateData(this, "_Texture", out t))
                t.Dispose();
        }

        #endregion


        #region RenderCallbacks

        // Snapshot of clamped inputs that RG builds the mesh from. TessLevelX and TessLevelY count
        // the interior points per axis (Tessellation minus one). NumVerts and NumFaces stay 0
        // until Update fills them.
        internal struct ParameterSet : IResourcePSName
        {
            public Color Color1;
            public float Alpha1;
            public Color Color2;
            public float Alpha2;
            public GradientMode gradient;
            public float Width;
            public float Height;
            public VAlignmentX hAlign;
            public VAlignmentY vAlign;
            public ushort TessLevelX;
            public ushort TessLevelY;
            
            internal int NumVerts;
            internal int NumFaces;

            public ParameterSet(Color color1, float alpha1, Color color2, float alpha2, GradientMode gradient, float width, float height, VAlignmentX hAlign, VAlignmentY vAlign, ushort tessLevelX, ushort tessLevelY)
            {
                this.gradient  = gradient;
                Width = width;
                Height = height;
                this.hAlign = hAlign;
                this.vAlign = vAlign;
                TessLevelX = tessLevelX;
                TessLevelY = tessLevelY;
                
                Alpha1 = alpha1;
                Alpha2 = alpha2;

                // Percent becomes 8-bit alpha with rounding: 100 gives 255.5 and then 255, and 50
                // gives 127.5 + 0.5 = 128. The 0..100 clamp in ValidateComponent2 keeps the result
                // in the 0..255 range Color.FromArgb accepts.
                Color1 = Color.FromArgb((int)(Alpha1 * 2.55 + 0.5), color1);
                Color2 = Color.FromArgb((int)(Alpha2 * 2.55 + 0.5), color2);

                NumVerts = 0;
                NumFaces = 0;

            }

            /// <summary>
            /// Derives the buffer sizes. With both levels 0 the grid is 2x2 points, giving 4
            /// vertices and 2 triangles. At the 149 cap it is 151x151 = 22801 vertices and
            /// 150*150*2 = 45000 triangles, both below the limit checked here.
            /// </summary>
            internal void Update()
            {
                //Border-Line-Mode
                NumVerts = (TessLevelX + 2) * (TessLevelY + 2);
                NumFaces = ((TessLevelX + 1) * (TessLevelY + 1)) * 2;                
                if(NumFaces >= 65535 || NumVerts >= 65535)
                    throw new ArgumentException(SR.E20272);
            }

            /// <summary>
            /// Compares every input field, including the colours that already carry their alpha,
            /// but not the derived NumVerts and NumFaces.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is ParameterSet)) return false;
                ParameterSet o = (ParameterSet)obj;
                return (
                    o.Width == Width &&
                    o.Height == Height &&
                    o.hAlign == hAlign &&
                    o.vAlign == vAlign &&
                    o.TessLevelX == TessLevelX && 
                    o.TessLevelY == TessLevelY &&
                    o.gradient == gradient && 
                    o.Alpha1 == Alpha1 &&
                    o.Alpha2 == Alpha2 &&
                    o.Color1 == Color1 &&
                    o.Color2 == Color2
                    );
            }

            /// <summary>
            /// Uses only Width, Height and TessLevelX, all of which Equals compares, so equal sets
            /// hash alike; a 1x1 set with TessLevelX 0 gives (int)(100 + 1) = 101.
            /// </summary>
            public override int GetHashCode() { return (int)((Width * 100) + Height) + (TessLevelX * 5000); }

            [Localizable(false)]
            public override string ToString()
            {
                return string.Format("PS Rectangle: Size {0}x{1} Align {2}x{3} Tess {4}x{5}", Width,
                    Height, hAlign, vAlign, TessLevelX, TessLevelY);
            }

            /// <summary>
            /// Names the resource by size alone, so sets that differ only in colour or tessellation
            /// get the same name.
            /// </summary>
            [Localizable(false)]
            public string GetResourcePSName()
            {
                return string.Format("Gradient Rect.: {0} x {1}", Width, Height);
            }
        }

        // Stateless generator reached through SINGLETON; the private constructor keeps that the
        // only instance.
        public class RG : IResourceGenerator
        {
            public static readonly RG SINGLETON = new RG();
            private RG() { }

            /// <summary>
            /// Recomputes the counts, reuses the given resource when it is a VResMesh or creates
            /// one, and fills its geometry between BeginLoad and EndLoad. Update runs before the
            /// try, so a grid over the limit throws to the caller. Failures inside the try are
            /// logged, and the mesh is still returned.
            /// </summary>
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                ParameterSet paramSet = (ParameterSet)parameterSet;
                paramSet.Update();
                Vector3 bbc1 = Vector3Ex.Empty;
                Vector3 bbc2 = Vector3Ex.Empty;


                var res = (reuse is VResMesh ? reuse as VResMesh : new VResMesh(manager, device));
                try
                {
                    GeometryHandle geoHandle = res.GetGeo();

                    // Update yields at least 4 vertices and 2 faces for any set, so this branch
                    // runs for every set that passes Update.
                    if (paramSet.NumVerts > 0 && paramSet.NumFaces > 0)
                    {
                        VertexFormat fmt = VertexFormat.Position | VertexFormat.Normal | VertexFormat.Diffuse | VertexFormat.TexCoord1 | VertexFormat.UVTangent;
                        // PNDT2
                        unsafe
                        {
                            // One subset spans the whole triangle list, and IndexCount is three
                            // per triangle, so 2 triangles need 6 indices.
                            GeometryPara geoPara = new GeometryPara
                            {
                                UpdatePattern = BufferUpdatePattern.WriteDirectOccasionally,
                                Flags = GeometryParaFlags.UseNormals | GeometryParaFlags.UseVertexColor | GeometryParaFlags.UseTexture0 | GeometryParaFlags.CalculateBoundingBox,
                                Topology = Topology.TriangleList,
                                VertexFormat = fmt,
                                IndexFormat = IndexFormat._32Bit,
                                VertexCount = paramSet.NumVerts,
                                IndexCount = paramSet.NumFaces * 3,
                                SubsetCount = 1,
                            };
                            VertexPNBCT* verts; uint* idx; GeometrySubset* subs;

                            // BeginLoad hands back pointers to vertex, index and subset memory
                            // sized from geoPara. The fill routines write NumVerts vertices and
                            // NumFaces * 3 indices, matching those counts.
                            geoHandle.BeginLoad(ref geoPara, (void**)&verts, (void**)&idx, &subs);
                            try
                            {
                                FillVertexBuffer(verts, paramSet, out bbc1, out bbc2);
                                FillIndexBuffer(idx, paramSet);
                                subs->IndexFirst = 0;
                                subs->IndexCount = geoPara.IndexCount;
                                subs->VertexFirst = 0;
                                subs->VertexCount = geoPara.VertexCount;
                            }
                            catch
                            {
                                // ABORT LOAD ON ERROR
                                geoHandle.CancelLoad();
                                // Rethrown so the outer catch logs it; SetGeo is then skipped for
                                // this resource.
                                throw;
                            }
                            geoHandle.EndLoad(-1);
                        }
                    }
                    // Passes the box corners that FillVertexBuffer computed; they keep
                    // Vector3Ex.Empty only if no geometry was filled.
                    res.SetGeo(geoHandle, bbc1, bbc2);
                }
                catch { VLog.Error(creator, SR.E20273, VPopup.Never); }
                return res;
            }

            public MemoryPools ResourceMemoryPool { get { return MemoryPools.Managed; } }

            public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken { get { return VResourceManager.VResGeometryToken; } }

            /// <summary>
            /// Writes a column-major grid: the outer loop walks X and the inner loop walks Y, so
            /// point (i, j) lands at index i * numPointsY + j, the layout FillIndexBuffer relies
            /// on. Each vertex has z 0, normal (0, 0, -1) and texture coordinates i/(numPointsX-1)
            /// and j/(numPointsY-1); only the colour parameter differs between the gradient
            /// branches.
            /// </summary>
            unsafe static void FillVertexBuffer(VertexPNBCT* verts, ParameterSet paramSet, out Vector3 bbc1, out Vector3 bbc2)
            {
                int i, j;
                int n		   = 0;
                float startX   = 0;
                float startY   = 0;
				int numPointsX = paramSet.TessLevelX + 2;
				int numPointsY = paramSet.TessLevelY + 2;
                float stepX	   = paramSet.Width / (numPointsX - 1);
				// stepY is negative, so rows run downward from startY and j = 0 is the top edge.
				float stepY	   = -paramSet.Height / (numPointsY - 1);

                ColorInterpolator colIp = new ColorInterpolator(paramSet.Color1, paramSet.Color2);
                float step1 = 0;

                // Alignment places the local origin. Center puts it in the middle and Right or
                // Bottom at that edge, while any other value leaves 0, so the rectangle starts at
                // the origin on the left or top. For example, width 2 centred spans x from -1 to
                // 1.
                switch (paramSet.hAlign)
                {
                    case VAlignmentX.Center:
                        startX = -paramSet.Width / 2;
                        break;
                    case VAlignmentX.Right:
                        startX = -paramSet.Width;
                        break;
                }

                switch (paramSet.vAlign)
                {
                    case VAlignmentY.Center:
                        startY = (paramSet.Height / 2);
                        break;
                    case VAlignmentY.Bottom:
                        startY = paramSet.Height;
                        break;
                }

                // bbc1 is the bottom-left corner (startX, startY - Height) and bbc2 the top-right
                // corner (startX + Width, startY).
                bbc1 = new Vector3(startX, -paramSet.Height + startY, 0);
                bbc2 = new Vector3(paramSet.Width + startX, startY, 0);

                // Horizontal: the colour parameter is i/(numPointsX-1), 0 on the left column and 1
                // on the right.
                if (paramSet.gradient == GradientMode.Horizontal)
                {
                    step1 = 1.0f / (numPointsX - 1);
                    for (i = 0; i < numPointsX; i++)
					{
						for(j = 0; j < numPointsY; j++)
						{
							verts[n++].Set(
								(i * stepX) + startX, 
								(j * stepY) + startY, 
								0, 
								0, 
								0, 
								-1,
								(uint)(colIp.GetInterpolatedColor(step1 * i)).ToArgb(), 
								(i * stepX / paramSet.Width),
								(j * -stepY / paramSet.Height),
								0, 0, 0, 1);
						}
					}
                }
				else if (paramSet.gradient == GradientMode.Vertical)
				{
					// Vertical: the parameter is j/(numPointsY-1), 0 on the top row and 1 on the
					// bottom.
					step1 = 1.0f / (numPointsY - 1);
					for (i = 0; i < numPointsX; i++)
					{
						for(j = 0; j < numPointsY; j++)
						{
							verts[n++].Set(
								(i * stepX) + startX, 
								(j * stepY) + startY, 
								0, 
								0, 
								0, 
								-1,
								(uint)(colIp.GetInterpolatedColor(step1 * j)).ToArgb(), 
								(i * stepX / paramSet.Width),
								(j * -stepY / paramSet.Height),
								0, 0, 0, 1);
						}
					}
				}
				else if(paramSet.gradient == GradientMode.Diagonal)
				{
					// Diagonal: each axis contributes half, so the parameter runs from 0 at the
					// top-left corner to 1 at the bottom-right; the centre of a 3x3 grid gets 1/4
					// + 1/4 = 0.5.
					float divX = 2 * (numPointsX - 1);
					float divY = 2 * (numPointsY - 1);
					for (i = 0; i < numPointsX; i++)
					{
						for(j = 0; j < numPointsY; j++)
						{
							verts[n++].Set(
								(i * stepX) + startX, 
								(j * stepY) + startY, 
								0, 
								0, 
								0, 
								-1,
								(uint)(colIp.GetInterpolatedColor((float)i / divX + (float)j / divY)).ToArgb(), 
								(i * stepX / paramSet.Width),
								(j * -stepY / paramSet.Height),
								0, 0, 0, 1);
						}
					}
				}
                else if(paramSet.gradient == GradientMode.HorizontalCentered)
                {
                    // i * divX - 1 runs from -1 to 1 across a row, so 1 - |...| is 0 at both side
                    // edges and 1 midway; with 3 columns the values are 0, 1, 0.
                    float divX = (float)2 / (numPointsX - 1);
					for (i = 0; i < numPointsX; i++)
					{
						for(j = 0; j < numPointsY; j++)
						{
							verts[n++].Set(
								(i * stepX) + startX, 
								(j * stepY) + startY, 
								0, 
								0, 
								0, 
								-1,
								(uint)(colIp.GetInterpolatedColor(1 - (float)Math.Abs(i * divX - 1))).ToArgb(), 
								(i * stepX / paramSet.Width),
								(j * -stepY / paramSet.Height),
								0, 0, 0, 1);
						}
					}
                }
                else if(paramSet.gradient == GradientMode.VerticalCentered)
                {
                    // Same shape along Y: 0 on the top and bottom rows, rising to 1 in the middle
                    // row.
                    float divY = (float)2 / (numPointsY - 1);
					for (i = 0; i < numPointsX; i++)
					{
						for(j = 0; j < numPointsY; j++)
						{
							verts[n++].Set(
								(i * stepX) + startX, 
								(j * stepY) + startY, 
								0, 
								0, 
								0, 
								-1,
								(uint)(colIp.GetInterpolatedColor(1 - (float)Math.Abs(j * divY - 1))).ToArgb(), 
								(i * stepX / paramSet.Width),
								(j * -stepY / paramSet.Height),
								0, 0, 0, 1);
						}
					}
                }
                else if (paramSet.gradient == GradientMode.DiagonalCentered)
                {
                    // i/(numPointsX-1) + j/(numPointsY-1) - 1 is -1 at the top-left and 1 at the
                    // bottom-right, so the parameter is 0 at those corners and 1 along the line
                    // from bottom-left to top-right.
                    float divX = (float)1 / (numPointsX - 1);
                    float divY = (float)1 / (numPointsY - 1);
					for (i = 0; i < numPointsX; i++)
					{
						for(j = 0; j < numPointsY; j++)
						{
							verts[n++].Set(
								(i * stepX) + startX, 
								(j * stepY) + startY, 
								0, 
								0, 
								0, 
								-1,
								(uint)(colIp.GetInterpolatedColor(1 - (float)Math.Abs(j * divY + i * divX - 1))).ToArgb(), 
								(i * stepX / paramSet.Width),
								(j * -stepY / paramSet.Height),
								0, 0, 0, 1);
						}
					}
                }
            }

            /// <summary>
            /// Emits two triangles per grid cell from a six-index template. With TessLevelY + 2
            /// points per column, base + 1 is the point below and base + TessLevelY + 2 the point
            /// to the right, so each cell uses (base, right, below) and (below, right,
            /// right-below).
            /// </summary>
            unsafe static void FillIndexBuffer(uint* indices, ParameterSet paramSet)
            {
                uint[] template = new uint[] { 0, (ushort)(2 + paramSet.TessLevelY), 1, 1, (ushort)(2 + paramSet.TessLevelY), (ushort)(3 + paramSet.TessLevelY) };
                int i, j;
                int n = 0;
                // A ushort holds the base index because the capped grid has at most 22801
                // vertices.
                ushort templateBaseVert = 0;

                int numQuadsX = paramSet.TessLevelX + 1;
                int numQuadsY = paramSet.TessLevelY + 1;

                for (i = 0; i < numQuadsX; i++)
                {
                    for (j = 0; j < numQuadsY; j++)
                    {
                        indices[n++] = (template[0] + templateBaseVert);
                        indices[n++] = (template[1] + templateBaseVert);
                        indices[n++] = (template[2] + templateBaseVert);
                        indices[n++] = (template[3] + templateBaseVert);
                        indices[n++] = (template[4] + templateBaseVert);
                        indices[n++] = (template[5] + templateBaseVert);
                        // Moves to the next cell down the same column.
                        templateBaseVert++;
                    }
                    // This extra step skips the column's bottom point, which starts no cell. With
                    // TessLevelY 0, column 0 uses base 0 and column 1 uses base 2.
                    templateBaseVert++;
                }
            }
        }

        // Asks the resource manager for geometry built by RG.SINGLETON from ps, the set made in
        // the last group-A pass of ValidateComponent2, and passes the previous geometry along with
        // it.
        protected override VResGeometry GetGeometryUnchecked(VRenderer renderer, VDevice device, VResGeometry oldGeometry)
        {
            base.GetGeometryUnchecked(renderer, device, oldGeometry);
            return (VResGeometry)renderer.ResourceManager.GetResource(this, oldGeometry, RG.SINGLETON, ps, device);
        }

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // The parameter set is rebuilt only when group A is flagged; otherwise ps keeps its
            // last value.
            if ((groups & BGroup.A) != 0)
            {
                // revert value according to tesselation: 
                int newTessX = _TessellationX.Value-1, newTessY = _TessellationY.Value-1;

                // Clamping to 0..149 maps the stored 1..150 range onto TessLevel 0..149, which
                // keeps Update's counts under its limit.
                if (newTessX < 0)
                    newTessX = 0;
                else if (newTessX > 149)
                    newTessX = 149;

                if (newTessY < 0)
                    newTessY = 0;
                else if (newTessY > 149)
                    newTessY = 149;

                // The alphas are clamped here because the ParameterSet constructor feeds them to
                // Color.FromArgb, which rejects results outside 0..255.
                float alpha1 = _Alpha1.Value;
                if (alpha1 < 0.0f)
                    alpha1 = 0.0f;
                else if (alpha1 > 100.0f)
                    alpha1 = 100.0f;

                float alpha2 = _Alpha2.Value;
                if (alpha2 < 0.0f)
                    alpha2 = 0.0f;
                else if (alpha2 > 100.0f)
                    alpha2 = 100.0f;

                // A stored 0 means relative; PreviousRenderMesh reads this flag.
                alphaRelative = (_AlphaRelation.Value == 0);

                ps = new ParameterSet(
                        _Color1.Value, alpha1,
                        _Color2.Value, alpha2,
                        (GradientMode)_ColorGradient.Value,
                        _SizeX.Value, _SizeY.Value,
                        (VAlignmentX)_AlignX.Value, (VAlignmentY)_AlignY.Value,
                        (ushort)newTessX, (ushort)newTessY);

                haveBB = false;

                groups |= BGroup.a;
            }
            return base.ValidateComponent2(renderer, device, groups);
        }

        // Written by ValidateComponent2 and read by GetGeometryUnchecked; until the first group-A
        // pass it is the default struct with zero size.
        ParameterSet ps;
        bool alphaRelative;

        #region RenderMesh

        // Before drawing, lighting is switched off and vertex colours are modulated. The material
        // gets VRelation.Relative when the stored relation is 0, otherwise the AlphaRelation
        // property value.
        protected override void PreviousRenderMesh(VDevice device, VRenderContext context)
        {
            device.VRS.RenderOptions.SetupLight(false);
            device.GfxState.VertexColorMode = VertexColorMode.Modulate;
            device.VRS.Material.Setup(1.0f, alphaRelative ? VRelation.Relative : AlphaRelation, new SlimDX.Color4(), new SlimDX.Color4(1, 1, 1, 1), new SlimDX.Color4());
        }

        // Pairs with PreviousRenderMesh: it restores the render options and material and sets the
        // colour mode to VertexColor.
        protected override void AfterRenderMesh(VDevice device, VRenderContext context)
        {
            device.VRS.RenderOptions.Restore();
            device.GfxState.VertexColorMode = VertexColorMode.VertexColor;
            device.VRS.Material.Restore();
        }


        #endregion

        #endregion


    }

}
