/*
 * Defines a scene node that draws a flat rectangle whose vertex colours blend between two
 * colour/alpha pairs, optionally subdivided into a grid. Its settings live in value objects
 * (VColor, VSingle, VInt32) that are exposed as designer properties and are written and read in
 * one fixed order. For rendering, GetGeometryUnchecked hands a ParameterSet to the resource
 * manager together with the singleton RG. RG builds or refills a Direct3D mesh: vertex data, a
 * grid index list and an attribute buffer that separates unused faces. PreviousRenderMesh and
 * AfterRenderMesh bracket each draw, first setting and then restoring material and texture-stage
 * state.
 */
using System;
using System.Drawing;
using System.Runtime.Serialization;

using System.Xml.Serialization;
using System.ComponentModel;
using System.Windows.Forms;

using Microsoft.DirectX;
using Direct3D = Microsoft.DirectX.Direct3D;

using Zalrafen.Kernel;
using Point = Zalrafen.Kernel.Freelists.Point;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel.Design;

using CDTypes = Zalrafen.Kernel.CModel.Design.Types;

namespace Zalrafen.Basics
{
    [ClassIcon("Icons.RectCol.png", "Zalrafen.Nodes.Design")]
    [VToolBoxItem("Gradient Rectangle", "RectGrad*", "Icons.RectCol.png", "Zalrafen.Nodes.Design")]
    [Category("Geometry")]
    [Sort(80)]
    public partial class VGradientRectangle : VMeshBase, IManagedCategories
    {
        #region GradientMode enum
        /// <summary>
        /// Values start at 1 and are stored as ints in _ColorGradient and serialized that way, so
        /// renumbering or reordering members changes how saved data is read back.
        /// </summary>
        public enum GradientMode
        {
            Horizontal = 1,
            Vertical,
            Diagonal,
            [DisplayName("Horizontal Centered (needs Tesselation>1)")]
            HorizontalCentered,
            [DisplayName("Vertical Centered (needs Tesselation>1)")]
            VerticalCentered,
            [DisplayName("Diagonal Centered (needs Tesselation>1)")]
            DiagonalCentered,
        }
        #endregion

        #region TextureInfo enum/field
        public enum TextureMode
        {
            None,
            Flat,
        }

        /// <summary>
        /// Texture-stage state shared by all instances and filled once in the static constructor;
        /// PreviousRenderMesh applies it to stage 0 with no texture bound.
        /// </summary>
        static VTextureState TS;
        #endregion

        /// <summary>
        /// Each setting is held in a value object bound to this node; the public properties below
        /// only read Value and call SetValue, while Serialize and Deserialize write and replace
        /// these objects directly.
        /// </summary>
        VColor _Color1;
        protected VSingle _Alpha1;
        VColor _Color2;
        protected VSingle _Alpha2;
        protected VInt32 _AlphaRelation;
        VInt32 _ColorGradient;

        #region SizeX,SizeY,AlignX,AlignY

        protected VSingle _SizeX;
        protected VSingle _SizeY;
        protected VInt32 _AlignX;
        protected VInt32 _AlignY;
        #endregion
        
        protected VInt32 _Texture;
        protected VInt32 _TesselationX;
        protected VInt32 _TesselationY;

        /// <summary>
        /// When true, PreviousRenderMesh scales the alpha by the material's current alpha instead
        /// of using full opacity.
        /// </summary>
        bool alphaRelative;

        /// <summary>
        /// Parameter set passed to the resource manager in GetGeometryUnchecked; a default-valued
        /// one has zero vertex and face counts, for which RG builds no mesh.
        /// </summary>
        ParameterSet ps;

        /// <summary>
        /// Category order returned by GetSortedCats; COLLAPSED is what GetDefaultCollapsed returns.
        /// </summary>
        static readonly string[] SORTED = new string[] { "Size", "Alpha", "Color", "Align", "Tesselation", "Texture", "Tester", "State" };
        static readonly string[] COLLAPSED = new string[] { "Tesselation", "Texture", "Tester", };

        /// <summary>
        /// Colour comes straight from the current stage input, while alpha is the current alpha
        /// multiplied by the texture factor, so one per-draw factor can fade the whole rectangle.
        /// </summary>
        static VGradientRectangle()
        {
            TS.ColorOp = Microsoft.DirectX.Direct3D.TextureOperation.SelectArg1;
            TS.ColorArg1 = Microsoft.DirectX.Direct3D.TextureArgument.Current;
            TS.AlphaOp = Microsoft.DirectX.Direct3D.TextureOperation.Modulate;
            TS.AlphaArg1 = Microsoft.DirectX.Direct3D.TextureArgument.Current;
            TS.AlphaArg2 = Microsoft.DirectX.Direct3D.TextureArgument.TFactor;
        }

        /// <summary>
        /// Defaults give a white, centered 1 by 1 rectangle fading horizontally from fully opaque
        /// (Alpha1 100) to fully transparent (Alpha2 0), with one subdivision each way and flat
        /// texturing.
        /// </summary>
        public VGradientRectangle(VSite site, string name)
            : base(site, name)
        {
            _Color1 = new VColor(BGroup.Static, this, Color.White);
            _Alpha1 = new VSingle(BGroup.Static, this, 100);
            _Color2 = new VColor(BGroup.Static, this, Color.White);
            _Alpha2 = new VSingle(BGroup.Static, this, 0);
            _ColorGradient = new VInt32(BGroup.Static, this, (int)GradientMode.Horizontal);

            //Sizing
            _SizeX = new VSingle(BGroup.Static, this, 1f);
            _SizeY = new VSingle(BGroup.Static, this, 1f);
            _AlignX = new VInt32(BGroup.Static, this, (int)VAlignmentX.Center);
            _AlignY = new VInt32(BGroup.Static, this, (int)VAlignmentY.Center);

            //Tessellation
            _Texture = new VInt32(BGroup.Static, this, (int)TextureMode.Flat);
            _TesselationX = new VInt32(BGroup.Static, this, 1);
            _TesselationY = new VInt32(BGroup.Static, this, 1);

            _AlphaRelation = new VInt32(BGroup.Static, this, (int)VRelation.Absolute);

            // Favored is set on the size, gradient and colour/alpha settings; alignment,
            // tessellation, texture and alpha relation stay unmarked.
            _SizeX.Favored = true;
            _SizeY.Favored = true;
            _ColorGradient.Favored = true;
            _Color1.Favored = true;
            _Alpha1.Favored = true;
            _Color2.Favored = true;
            _Alpha2.Favored = true;
        }


        #region Serialization & Property handling

        [Category("Color"), DefaultValue(typeof(Color), "White"), WithAlpha(false)]
        public Color Color1 { get { return _Color1.Value; } set { _Color1.SetValue(value); } }

        /// <summary>
        /// Alphas are percentages from 0 to 100; ParameterSet clamps them again and scales them to
        /// a 0..255 byte.
        /// </summary>
        [Category("Alpha"), DefaultValue(100f), MinMax(0f, 100f, 1f), Percentage]
        public float Alpha1 { get { return _Alpha1.Value; } set { _Alpha1.SetValue(value); } }

        [Category("Color"), DefaultValue(typeof(Color), "White"), WithAlpha(false)]
        public Color Color2 { get { return _Color2.Value; } set { _Color2.SetValue(value); } }

        [Category("Alpha"), DefaultValue(0f), MinMax(0f, 100f, 1f), Percentage]
        public float Alpha2 { get { return _Alpha2.Value; } set { _Alpha2.SetValue(value); } }

        [Category("Alpha"), DefaultValue(VRelation.Absolute)]
        public VRelation AlphaRelation { get { return (VRelation)_AlphaRelation.Value; } set { _AlphaRelation.SetValue((int)value); } }

        [Category("Color"), DefaultValue(GradientMode.Horizontal)]
        public GradientMode ColorGradient { get { return (GradientMode)_ColorGradient.Value; } set { _ColorGradient.SetValue((int)value); } }

        [Category("Size"), DefaultValue(1.0f)]
        public float SizeX { get { return _SizeX.Value; } set { _SizeX.SetValue(value); } }

        [Category("Size"), DefaultValue(1.0f)]
        public float SizeY { get { return _SizeY.Value; } set { _SizeY.SetValue(value); } }

        [Category("Align"), DefaultValue(VAlignmentX.Center)]
        public VAlignmentX AlignX { get { return (VAlignmentX)_AlignX.Value; } set { _AlignX.SetValue((int)value); } }

        [Category("Align"), DefaultValue(VAlignmentY.Center)]
        public VAlignmentY AlignY { get { return (VAlignmentY)_AlignY.Value; } set { _AlignY.SetValue((int)value); } }

        [Category("Texture"), DefaultValue(TextureMode.Flat)]
        public TextureMode Texture { get { return (TextureMode)_Texture.Value; } set { _Texture.SetValue((int)value); } }

        /// <summary>
        /// Limited to 1..150 in the designer; at 150 by 150 the mesh has 152*152 = 23104 vertices
        /// and 151*151*2 = 45602 faces, below the 16-bit limit checked in ParameterSet.
        /// </summary>
        [Category("Tesselation"), DefaultValue(1), MinMax(1, 150)]
        public int TesselationX { get { return _TesselationX.Value; } set { _TesselationX.SetValue(value); } }

        [Category("Tesselation"), DefaultValue(1), MinMax(1, 150)]
        public int TesselationY { get { return _TesselationY.Value; } set { _TesselationY.SetValue(value); } }

        /// <summary>
        /// Writes the base data, then version 1 and the value objects in a fixed order that
        /// Deserialize must mirror exactly; AlphaRelation comes last, after Texture.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_Color1);
            serializer.Write(_Alpha1);
            serializer.Write(_Color2);
            serializer.Write(_Alpha2);
            serializer.Write(_ColorGradient);
            serializer.Write(_SizeX);
            serializer.Write(_SizeY);
            serializer.Write(_AlignX);
            serializer.Write(_AlignY);
            serializer.Write(_TesselationX);
            serializer.Write(_TesselationY);
            serializer.Write(_Texture);

            serializer.Write(_AlphaRelation);
        }

        /// <summary>
        /// Replaces each value object with the one read from the stream, in the same order
        /// Serialize wrote them, after checking for version 1.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _Color1 = (VColor)deserializer.ReadObject();
            _Alpha1 = (VSingle)deserializer.ReadObject();
            _Color2 = (VColor)deserializer.ReadObject();
            _Alpha2 = (VSingle)deserializer.ReadObject();
            _ColorGradient = (VInt32)deserializer.ReadObject();
            _SizeX = (VSingle)deserializer.ReadObject();
            _SizeY = (VSingle)deserializer.ReadObject();
            _AlignX = (VInt32)deserializer.ReadObject();
            _AlignY = (VInt32)deserializer.ReadObject();
            _TesselationX = (VInt32)deserializer.ReadObject();
            _TesselationY = (VInt32)deserializer.ReadObject();
            _Texture = (VInt32)deserializer.ReadObject();

            _AlphaRelation = (VInt32)deserializer.ReadObject();
        }

        #endregion

        /// <summary>
        /// Snapshot of everything that shapes the mesh; RG receives it boxed as a ValueType and
        /// unboxes it, and it also carries the vertex and face counts derived from the tessellation
        /// levels.
        /// </summary>
        private struct ParameterSet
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
            public bool Texturable;
            public readonly int NumVerts;
            public readonly int NumFaces;

            bool dummy1;
            ushort dummy2;

            public ParameterSet(Color color1, float alpha1, Color color2, float alpha2, GradientMode gradient,
                float width, float height,
                VAlignmentX hAlign, VAlignmentY vAlign,
                ushort tessLevelX, ushort tessLevelY, bool texturable)
            {
                this.gradient = gradient;
                Width = width;
                Height = height;
                this.hAlign = hAlign;
                this.vAlign = vAlign;
                TessLevelX = tessLevelX;
                TessLevelY = tessLevelY;
                Texturable = texturable;

                // Assigned because C# requires a struct constructor to set every field.
                this.dummy1 = dummy1 = false;
                this.dummy2 = dummy2 = 0;

                // Clamping to 0..100 first keeps the later byte conversion in range even for
                // out-of-range properties.
                if (alpha1 < 0) Alpha1 = 0; else if (alpha1 > 100) Alpha1 = 100; else Alpha1 = alpha1;
                if (alpha2 < 0) Alpha2 = 0; else if (alpha2 > 100) Alpha2 = 100; else Alpha2 = alpha2;
                // Percent to byte with rounding: 50 gives (int)(127.5 + 0.5) = 128, 100 gives
                // (int)255.5 = 255, 0 gives 0. The colour's RGB is kept and only its alpha
                // replaced.
                Color1 = Color.FromArgb((int)(Alpha1 * 2.55 + 0.5), color1);
                Color2 = Color.FromArgb((int)(Alpha2 * 2.55 + 0.5), color2);

                // Each axis has TessLevel+2 vertices and TessLevel+1 cells of two triangles; with
                // levels 1 by 1 that is 3*3 = 9 vertices and 2*2*2 = 8 faces.
                NumVerts = (tessLevelX + 2) * (tessLevelY + 2);
                NumFaces = (tessLevelX + 1) * (tessLevelY + 1) * 2;
                // Indices are 16-bit, so counts at or above 0xFFFF are rejected before any buffer
                // is touched.
                if (NumFaces >= 0xFFFF || NumVerts >= 0xFFFF)
                    throw new ArgumentException("Number of vertices and faces for requested geometry exceeds limits! Try lower tesselation level.");
            }

            /// <summary>
            /// Lists size, alignment, tessellation and texturing, but not the colours, alphas or
            /// gradient.
            /// </summary>
            public override string ToString()
            {
                return string.Format("PS Rectangle: Size {0}x{1} Align {2}x{3} Tess {4}x{5} Tex {6}",
                    Width, Height, hAlign, vAlign, TessLevelX, TessLevelY, Texturable);
            }
        }


        public partial class RG : IResourceGenerator
        {
            /// <summary>
            /// Single shared generator; the private constructor keeps other code from making more,
            /// and GetGeometryUnchecked passes this one.
            /// </summary>
            public static readonly RG SINGLETON = new RG();
            private RG() { }

            /// <summary>
            /// Builds the mesh for a ParameterSet, reusing the mesh inside reuse when it still
            /// fits, and returns either reuse updated in place or a new VResMesh.
            /// </summary>
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                ParameterSet paramSet = (ParameterSet) parameterSet;

                Direct3D.Mesh result = null;

                Vector3 smin = new Vector3();
                Vector3 smax = new Vector3();

                // When either count is zero, as with a default ParameterSet, no mesh is built:
                // result stays null and the bounds stay at zero.
                if (paramSet.NumVerts > 0 && paramSet.NumFaces > 0)
                {
                    #region prepare corner coordinates / something

                    // Textured sets use the engine's position/normal/colour/texture vertex;
                    // otherwise a position, normal and diffuse layout without texture coordinates
                    // is used, with its own stride.
                    Direct3D.VertexFormats vertexFormat = PositionNormalColorTextured.Format;
                    int strideSize = PositionNormalColorTextured.StrideSize;
                    if (!paramSet.Texturable)
                    {
                        vertexFormat = Direct3D.VertexFormats.PositionNormal | Direct3D.VertexFormats.Diffuse;
                        strideSize = Direct3D.CustomVertex.PositionNormalColored.StrideSize;
                    }

                    Direct3D.VertexBuffer vb = null;
                    Direct3D.IndexBuffer ib = null;

                    // Reuse before device
                    if (reuse != null)
                    {
                        // If the reused resource's Value is not a mesh, result stays null and a
                        // new mesh is created below.
                        result = reuse.Value as Direct3D.Mesh;
                        if (result != null)
                        {
                            vb = result.VertexBuffer;
                            ib = result.IndexBuffer;
                        }
                    }

                    // The old mesh is kept only if it is alive, on the same device, of the same
                    // vertex format and has room for at least the needed vertices and 16-bit
                    // indices; for 8 faces that is 24 indices, 48 bytes. A larger old mesh is
                    // refilled, not shrunk. The short-circuit order matters, since vb and ib are
                    // read only after result is known to be non-null.
                    if (result == null || result.Disposed ||
                        result.Device != device.Device ||
                        vb.Description.VertexFormat != vertexFormat ||
                        vb.Description.Size / strideSize < paramSet.NumVerts ||
                        ib.Description.Size / 2 < paramSet.NumFaces * 3) // Size is in bytes
                    {
                        // Sized exactly to the counts; without a 32-bit flag the mesh uses 16-bit
                        // indices, which the 0xFFFF check in ParameterSet allows for.
                        result = new Direct3D.Mesh(
                            paramSet.NumFaces, paramSet.NumVerts,
                                Direct3D.MeshFlags.Managed,
                                vertexFormat, device.Device
                        );

                        vb = result.VertexBuffer;
                        ib = result.IndexBuffer;
                    }

                    // FillVertexBuffer also yields the bounding box stored with the resource; the
                    // index fill writes from the start of its buffer, so a larger reused mesh
                    // keeps old indices past the current count.
                    FillVertexBuffer(vb, paramSet, out smin, out smax);
                    FillIndexBuffer(ib, paramSet);

                    // The locked array is used only for its length; a fresh zeroed array gives
                    // attribute 0 to the current faces and 1 to any faces beyond NumFaces left
                    // over in a larger reused mesh, so subset 0 holds exactly the current
                    // rectangle.
                    int[] data = result.LockAttributeBufferArray(Direct3D.LockFlags.None);
                    data = new int[data.Length];
                    for (int i = paramSet.NumFaces; i < data.Length; i++)
                        data[i] = 1;
                    result.UnlockAttributeBuffer(data);

                    #endregion

                }

                // One default extended material is handed over with the mesh.
                Direct3D.ExtendedMaterial[] mtrl = new Direct3D.ExtendedMaterial[1];

                // A reused resource is updated in place and returned, so the caller keeps the same
                // object; otherwise a new VResMesh is created for this manager and device.
                if (reuse != null)
                {
                    ((VResMesh)reuse).SetMesh(result, mtrl, smin, smax);
                    return reuse;
                }

                return new VResMesh(manager, device, result, mtrl, smin, smax);
            }


            /// <summary>
            /// Writes two triangles per grid cell, treating the vertices as TessLevelX+2
            /// consecutive runs of TessLevelY+2 each.
            /// </summary>
            void FillIndexBuffer(Direct3D.IndexBuffer ib, ParameterSet paramSet)
            {
                // Template for the cell whose first corner is vertex o: with run length h =
                // TessLevelY+2 the triangles are (o, o+h, o+1) and (o+1, o+h, o+h+1).
                ushort[] a = { 0, (ushort)(paramSet.TessLevelY + 2), 1, 1, (ushort)(paramSet.TessLevelY + 2), (ushort)(paramSet.TessLevelY + 3) };

                int l = 0;
                ushort o = 0;
                int tribLevelX = paramSet.TessLevelX + 1;
                int tribLevelY = paramSet.TessLevelY + 1;

                #region setup indices

                ushort[] i = new ushort[paramSet.NumFaces * 3];

                // For levels 1 by 1 (h = 3) the offsets visited are 0, 1, then 3, 4: the first
                // cell gives 0,3,1 and 1,3,4, the last 4,7,5 and 5,7,8, reaching vertex 8 =
                // NumVerts-1 with 8 triangles in total.
                for (int j = 0; j < tribLevelX; j++)
                {
                    for (int k = 0; k < tribLevelY; k++)
                    {
                        i[l++] = (ushort)(a[0] + o);
                        i[l++] = (ushort)(a[1] + o);
                        i[l++] = (ushort)(a[2] + o);
                        i[l++] = (ushort)(a[3] + o);
                        i[l++] = (ushort)(a[4] + o);
                        i[l++] = (ushort)(a[5] + o);

                        o++;
                    }
                    // Skips the last vertex of each run, which starts no cell, so o lands on the
                    // start of the next run.
                    o++;
                }

                #endregion

                // Written from offset 0; any indices past NumFaces*3 in a larger reused buffer are
                // left as they were.
                ib.SetData(i, 0, Direct3D.LockFlags.None);
            }
        }



        /// <summary>
        /// Serves the NoIndex vertex type only and returns null for any other. The manager gets
        /// this node, the previous geometry for reuse, the RG singleton and the current parameter
        /// set.
        /// </summary>
        protected override VResGeometry GetGeometryUnchecked(VRenderer renderer, VDevice device, VResGeometry oldGeometry, VVertexType vertexType)
        {
            if (vertexType != VVertexType.NoIndex) return null;

            return (VResGeometry)renderer.ResourceManager.GetResource(this, oldGeometry, RG.SINGLETON, ps, device);
        }

        protected override void PreviousRenderMesh(VDevice device, VRenderContext context)
        {
            // Packs white with an alpha byte: 255 when not relative, otherwise CurrentAlpha*255
            // truncated, so a current alpha of 0.5 gives 127 and c = 0x7FFFFFFF.
            int c = (alphaRelative ? (int)(device.VRS.Material.CurrentAlpha * 255) : 255) << 24 | 0xFFFFFF;
            // Diffuse and emissive both come from the vertex colour, with c passed along; stage 0
            // then runs with no texture under TS.
            device.VRS.MaterialOptions.SetupDiffuseEmissiveSrc(Direct3D.ColorSource.Color1, Direct3D.ColorSource.Color1, c);
            device.VRS.Texture.Setup(VTextureStage.Stage0, null, TS);
        }

        /// <summary>
        /// Restores the material options and texture state changed in PreviousRenderMesh, so the
        /// two must stay paired around each draw.
        /// </summary>
        protected override void AfterRenderMesh(VDevice device, VRenderContext context)
        {
            device.VRS.MaterialOptions.Restore();
            device.VRS.Texture.Restore();
        }


        /// <summary>
        /// Sorting of categories is always enabled for the designer.
        /// </summary>
        public bool CanSort { get { return true; } }
        public string[] GetDefaultCollapsed() { return COLLAPSED; }
        public string[] GetSortedCats() { return SORTED; }
    }
}
