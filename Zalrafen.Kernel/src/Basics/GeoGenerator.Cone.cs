/*
 * Builds a cone-shaped triangle mesh resource from a parameter struct. ConePS holds the sizes,
 * alignment, tessellation levels and texture mode, and its Update derives vertex and face counts
 * from the tessellation levels. ConeRG.GenerateResource unboxes a ConePS and calls Update. It then
 * opens a load on the mesh geometry sized by those counts and fills it through FillVertexBuffer
 * and FillIndexBuffer. Finally it hands the geometry and its bounds to the mesh.
 */
using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using SlimDX;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Tools;
using static Zalrafen.Kernel.Tools.PerfMon;

namespace Zalrafen.Basics
{
public static partial class GeoGenerator
{
    #region Cone

    /// <summary>
    /// Parameter set that reaches ConeRG boxed as a ValueType; Equals, GetHashCode and
    /// GetResourcePSName let it identify a resource.
    /// </summary>
    public struct ConePS : IResourcePSName
    {
        public ConePS(float bottomX, float bottomY,
                      float topX, float topY,
                      float length, VAlignmentX alignX, VAlignmentY alignY, VAlignmentZ alignZ,
                      ushort tessLevelSegm, ushort tessLevelRing, ushort tessLevelLength,
                      TextureMode texturable)
        {
            this.BottomX = bottomX;
            this.BottomY = bottomY;
            this.TopX = topX;
            this.TopY = topY;
            this.Length = length;
            this.AlignX = alignX;
            this.AlignY = alignY;
            this.AlignZ = alignZ;
            this.TessLevelRing = tessLevelRing;
            this.TessLevelSegm = tessLevelSegm;
            this.TessLevelLength = tessLevelLength;
            this.Texturable = texturable;

            // A struct constructor must assign every field; the derived counts stay zero until
            // Update computes them.
            this.NumVerts = this.NumFaces = 0;
        }

        public float BottomX, BottomY;
        public float TopX, TopY;
        public float Length;
        public VAlignmentX AlignX;
        public VAlignmentY AlignY;
        public VAlignmentZ AlignZ;
        public UInt16 TessLevelRing;
        public UInt16 TessLevelSegm;
        public UInt16 TessLevelLength;
        public TextureMode Texturable;

        internal Int32 NumVerts;
        internal Int32 NumFaces;

        internal void Update()
        {
            // Example: with all three tessellation levels at zero this gives ((3*2+1)+0)*2 + 4*2 =
            // 22 vertices, and the next line gives 3*2 + 3*2*1 = 12 faces.
            NumVerts = (((((TessLevelSegm + 3) * 2) + 1) + (TessLevelRing * (TessLevelSegm + 4))) * 2) + ((TessLevelSegm + 4) * (TessLevelLength + 2));
            NumFaces = (((TessLevelSegm + 3) + (TessLevelRing * (TessLevelSegm + 3) * 2)) * 2) + ((TessLevelSegm + 3) * 2 * (TessLevelLength + 1));

            // GenerateResource calls Update before its try block, so this exception reaches its
            // caller rather than being logged.
            if (NumFaces >= 65535 || NumVerts >= 65535)
                throw new ArgumentException("Number of vertices and faces for requested geometry exceeds limits! Try lower tesselation level.");
        }

        public override bool Equals(object obj)
        {
            // Compares every public field but not NumVerts or NumFaces, so a set before and after
            // Update compares equal.
            if (!(obj is ConePS))
                return false;
            var ps = (ConePS)obj;
            return ps.BottomX == BottomX && ps.BottomY == BottomY && ps.TopX == TopX && ps.TopY == TopY
                && ps.Length == Length && ps.AlignX == AlignX && ps.AlignY == AlignY && ps.AlignZ == AlignZ
                && ps.TessLevelRing == TessLevelRing && ps.TessLevelSegm == TessLevelSegm
                && ps.TessLevelLength == TessLevelLength && ps.Texturable == Texturable
                ;
        }
        public override int GetHashCode()
        {
            // Uses only TopX, TopY and BottomX, which sets equal under Equals share. Example: TopX
            // 1, TopY 2, BottomX 0.5 give 102 + 2500 = 2602.
            return (int)(TopX * 100 + TopY) + (int)(BottomX * 5000);
        }
        public string GetResourcePSName()
        {
            // Length, alignment, tessellation and texture mode are not part of the name.
            return string.Format("Cone {0} x {1} x {2} x {3}", BottomX, BottomY, TopX, TopY);
        }
    }

    public partial class ConeRG : IResourceGenerator
    {
        private ConeRG() { }

        public unsafe VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
        {

            // Unboxing yields a local copy, so the counts Update writes stay in this method.
            var para = (ConePS)parameterSet;
            para.Update();

            var box = Vector3Ex.Empty;
            var sphere = Vector3Ex.Empty;

            // A VResMesh passed as reuse is refilled; anything else, including null, leads to a
            // new mesh.
            VResMesh mesh = ((reuse is VResMesh) ? (VResMesh)reuse : new VResMesh(manager, device));

            try
            {
                var geo = mesh.GetGeo();

                if (para.NumVerts > 0 && para.NumFaces > 0)
                {

                    var vertexFormat = VertexFormat.VertexPNBT;

                    GeometryPara geoPara = new GeometryPara();
                    geoPara.UpdatePattern = BufferUpdatePattern.Once;
                    geoPara.Flags = GeometryParaFlags.Readable | GeometryParaFlags.Vertices1 | GeometryParaFlags.Subsets1;
                    geoPara.Topology = Topology.TriangleList;
                    geoPara.VertexFormat = vertexFormat;
                    geoPara.IndexFormat = IndexFormat.I32Bit;
                    geoPara.VertexCount = para.NumVerts;
                    // A triangle list takes three indices per face.
                    geoPara.IndexCount = para.NumFaces * 3;
                    geoPara.SubsetCount = 1;

                    VertexPNBT* v; UInt32* i; GeometrySubset* s;
                    geo.BeginLoad(ref geoPara, out v, out i, out s);
                    try
                    {
                        FillVertexBuffer(v, para, out box, out sphere);
                        FillIndexBuffer(i, para);

                        s->IndexFirst = 0;
                        s->IndexCount = geoPara.IndexCount;
                        s->VertexFirst = 0;
                        s->VertexCount = geoPara.VertexCount;
                    }
                    catch
                    {
                        // The load is cancelled before rethrowing, so the outer catch logs the
                        // failure.
                        geo.CancelLoad();
                        throw;
                    }

                    geo.EndLoad();

                }
                mesh.SetGeo(geo, box, sphere);
            }
            catch
            {
                // The mesh is returned even when SetGeo was not reached.
                VLog.Error(SR.Mesh_Module, SR.E20076, VPopup.Never);
            }
            return mesh;
        }

        public MemoryPools ResourceMemoryPool { get { return MemoryPools.Managed; } }
        public Token PerformanceToken { get { return VResourceManager.VResGeometryToken; } }
    }
    #endregion
}
}
