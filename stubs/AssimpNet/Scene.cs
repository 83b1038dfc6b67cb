// Stand-in for AssimpNet's scene model (Assimp): the imported scene's nodes, meshes, materials,
// embedded textures, animations, cameras and lights, and the vector, colour and matrix types they use,
// with the members the kernel's geometry import reads.
using System;
using System.Collections.Generic;

namespace Assimp
{
    public struct Vector3D
    {
        public float X, Y, Z;
        public Vector3D(float value) { X = Y = Z = value; }
        public Vector3D(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float Length() => (float)Math.Sqrt(X * X + Y * Y + Z * Z);
    }

    public struct Color3D
    {
        public float R, G, B;
    }

    public struct Color4D
    {
        public float R, G, B, A;
        public Color4D(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }
    }

    public struct Quaternion
    {
        public float W, X, Y, Z;
    }

    /// <summary>A row-major 4x4 matrix (A1..A4 the first row); translation in A4, B4, C4.</summary>
    public struct Matrix4x4
    {
        public float A1, A2, A3, A4, B1, B2, B3, B4, C1, C2, C3, C4, D1, D2, D3, D4;

        public Matrix4x4(float a1, float a2, float a3, float a4, float b1, float b2, float b3, float b4,
                         float c1, float c2, float c3, float c4, float d1, float d2, float d3, float d4)
        {
            A1 = a1; A2 = a2; A3 = a3; A4 = a4; B1 = b1; B2 = b2; B3 = b3; B4 = b4;
            C1 = c1; C2 = c2; C3 = c3; C4 = c4; D1 = d1; D2 = d2; D3 = d3; D4 = d4;
        }

        public bool IsIdentity => this.Equals(Identity);

        public static Matrix4x4 Identity => new Matrix4x4(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);

        public static Matrix4x4 FromScaling(Vector3D s) => new Matrix4x4(s.X, 0, 0, 0, 0, s.Y, 0, 0, 0, 0, s.Z, 0, 0, 0, 0, 1);

        public float Determinant()
        {
            return A1 * B2 * C3 * D4 - A1 * B2 * C4 * D3 + A1 * B3 * C4 * D2 - A1 * B3 * C2 * D4
                 + A1 * B4 * C2 * D3 - A1 * B4 * C3 * D2 - A2 * B3 * C4 * D1 + A2 * B3 * C1 * D4
                 - A2 * B4 * C1 * D3 + A2 * B4 * C3 * D1 - A2 * B1 * C3 * D4 + A2 * B1 * C4 * D3
                 + A3 * B4 * C1 * D2 - A3 * B4 * C2 * D1 + A3 * B1 * C2 * D4 - A3 * B1 * C4 * D2
                 + A3 * B2 * C4 * D1 - A3 * B2 * C1 * D4 - A4 * B1 * C2 * D3 + A4 * B1 * C3 * D2
                 - A4 * B2 * C3 * D1 + A4 * B2 * C1 * D3 - A4 * B3 * C1 * D2 + A4 * B3 * C2 * D1;
        }

        /// <summary>The product a * b (b applied first to a column vector).</summary>
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            return new Matrix4x4(
                a.A1 * b.A1 + a.A2 * b.B1 + a.A3 * b.C1 + a.A4 * b.D1, a.A1 * b.A2 + a.A2 * b.B2 + a.A3 * b.C2 + a.A4 * b.D2,
                a.A1 * b.A3 + a.A2 * b.B3 + a.A3 * b.C3 + a.A4 * b.D3, a.A1 * b.A4 + a.A2 * b.B4 + a.A3 * b.C4 + a.A4 * b.D4,
                a.B1 * b.A1 + a.B2 * b.B1 + a.B3 * b.C1 + a.B4 * b.D1, a.B1 * b.A2 + a.B2 * b.B2 + a.B3 * b.C2 + a.B4 * b.D2,
                a.B1 * b.A3 + a.B2 * b.B3 + a.B3 * b.C3 + a.B4 * b.D3, a.B1 * b.A4 + a.B2 * b.B4 + a.B3 * b.C4 + a.B4 * b.D4,
                a.C1 * b.A1 + a.C2 * b.B1 + a.C3 * b.C1 + a.C4 * b.D1, a.C1 * b.A2 + a.C2 * b.B2 + a.C3 * b.C2 + a.C4 * b.D2,
                a.C1 * b.A3 + a.C2 * b.B3 + a.C3 * b.C3 + a.C4 * b.D3, a.C1 * b.A4 + a.C2 * b.B4 + a.C3 * b.C4 + a.C4 * b.D4,
                a.D1 * b.A1 + a.D2 * b.B1 + a.D3 * b.C1 + a.D4 * b.D1, a.D1 * b.A2 + a.D2 * b.B2 + a.D3 * b.C2 + a.D4 * b.D2,
                a.D1 * b.A3 + a.D2 * b.B3 + a.D3 * b.C3 + a.D4 * b.D3, a.D1 * b.A4 + a.D2 * b.B4 + a.D3 * b.C4 + a.D4 * b.D4);
        }
    }

    public struct Texel
    {
        public byte B, G, R, A;
    }

    public struct Face
    {
        List<int> indices;
        public List<int> Indices => indices ?? (indices = new List<int>());
        public int IndexCount => indices?.Count ?? 0;
    }

    public struct VectorKey
    {
        public double Time;
        public Vector3D Value;
    }

    public struct QuaternionKey
    {
        public double Time;
        public Quaternion Value;
    }

    public struct TextureSlot
    {
        public string FilePath;
        public TextureType TextureType;
        public TextureMapping Mapping;
        public int UVIndex;
        public float BlendFactor;
    }

    public class Node
    {
        public Node() { }
        string friendlyName;
        public string Name { get; set; } = "";
        /// <summary>The name the import gives the node's object; the node's own name until set.</summary>
        public string FriendlyName { get => friendlyName ?? Name; set => friendlyName = value; }
        public Matrix4x4 Transform { get; set; } = Matrix4x4.Identity;
        /// <summary>
        /// Adding a node to Children leaves Parent null in this stub, because Children is a plain
        /// list and nothing here sets Parent. In AssimpNet, the child collection sets the child's
        /// parent when the child is added.
        /// </summary>
        public Node Parent { get; internal set; }
        public List<Node> Children { get; } = new List<Node>();
        public int ChildCount => Children.Count;
        public bool HasChildren => Children.Count > 0;
        public List<int> MeshIndices { get; } = new List<int>();
        public bool HasMeshes => MeshIndices.Count > 0;
    }

    public class Mesh
    {
        public string Name { get; set; } = "";
        public PrimitiveType PrimitiveType { get; set; }
        public int MaterialIndex { get; set; }
        public List<Vector3D> Vertices { get; } = new List<Vector3D>();
        public List<Vector3D> Normals { get; } = new List<Vector3D>();
        public List<Vector3D> Tangents { get; } = new List<Vector3D>();
        public List<Vector3D> BiTangents { get; } = new List<Vector3D>();
        public List<Face> Faces { get; } = new List<Face>();
        public List<Vector3D>[] TextureCoordinateChannels { get; } = NewChannels<Vector3D>(8);
        public List<Color4D>[] VertexColorChannels { get; } = NewChannels<Color4D>(8);
        public int VertexCount => Vertices.Count;
        public int FaceCount => Faces.Count;
        public bool HasVertices => Vertices.Count > 0;
        public bool HasFaces => Faces.Count > 0;
        public bool HasNormals => Normals.Count > 0;
        public bool HasTangentBasis => Tangents.Count > 0 && BiTangents.Count > 0;
        public bool HasTextureCoords(int channel) => channel >= 0 && channel < 8 && TextureCoordinateChannels[channel].Count > 0;
        public bool HasVertexColors(int channel) => channel >= 0 && channel < 8 && VertexColorChannels[channel].Count > 0;

        static List<T>[] NewChannels<T>(int n)
        {
            var a = new List<T>[n];
            for (int i = 0; i < n; i++) a[i] = new List<T>();
            return a;
        }
    }

    public class Material
    {
        readonly Dictionary<TextureType, TextureSlot> textures = new Dictionary<TextureType, TextureSlot>();

        public string Name { get; set; } = "";
        public Color4D ColorDiffuse { get; set; } = new Color4D(1, 1, 1, 1);
        public Color4D ColorAmbient { get; set; } = new Color4D(0, 0, 0, 1);
        public Color4D ColorSpecular { get; set; } = new Color4D(0, 0, 0, 1);
        public Color4D ColorEmissive { get; set; } = new Color4D(0, 0, 0, 1);
        public float Opacity { get; set; } = 1;

        /// <summary>
        /// Each of these flags is fixed to true in this stub, whatever the material holds, so a
        /// caller that checks one will then read the default colour or value set above. AssimpNet
        /// instead reports whether the material actually carries that property.
        /// </summary>
        public bool HasColorDiffuse => true;
        public bool HasColorAmbient => true;
        public bool HasColorSpecular => true;
        public bool HasColorEmissive => true;
        public bool HasOpacity => true;
        public bool HasShininess => true;
        public bool HasName => !string.IsNullOrEmpty(Name);
        public bool HasColorReflective => true;
        public bool HasColorTransparent => true;
        public bool HasReflectivity => true;
        public bool HasShininessStrength => true;
        public bool HasTwoSided => true;
        public bool HasWireFrame => true;
        public bool HasBumpScaling => true;
        /// <summary>
        /// Shading mode and blend mode always report false in this stub, so code that checks these
        /// flags never reads them. AssimpNet answers from the material's stored properties.
        /// </summary>
        public bool HasShadingMode => false;
        public bool HasBlendMode => false;

        /// <summary>
        /// A texture type with no slot in the map gives a default slot in this stub: null FilePath,
        /// UV index 0 and blend factor 0, with only TextureType filled in.
        /// </summary>
        TextureSlot Slot(TextureType t) => textures.TryGetValue(t, out var s) ? s : new TextureSlot { TextureType = t };
        bool Has(TextureType t) => textures.ContainsKey(t);

        public bool HasTextureDiffuse => Has(TextureType.Diffuse);
        public bool HasTextureSpecular => Has(TextureType.Specular);
        public bool HasTextureAmbient => Has(TextureType.Ambient);
        public bool HasTextureEmissive => Has(TextureType.Emissive);
        public bool HasTextureHeight => Has(TextureType.Height);
        public bool HasTextureNormal => Has(TextureType.Normals);
        public bool HasTextureOpacity => Has(TextureType.Opacity);
        public bool HasTextureDisplacement => Has(TextureType.Displacement);
        public bool HasTextureLightMap => Has(TextureType.Lightmap);
        public bool HasTextureReflection => Has(TextureType.Reflection);
        public TextureSlot TextureDiffuse => Slot(TextureType.Diffuse);
        public TextureSlot TextureSpecular => Slot(TextureType.Specular);
        public TextureSlot TextureAmbient => Slot(TextureType.Ambient);
        public TextureSlot TextureEmissive => Slot(TextureType.Emissive);
        public TextureSlot TextureHeight => Slot(TextureType.Height);
        public TextureSlot TextureNormal => Slot(TextureType.Normals);
        public TextureSlot TextureOpacity => Slot(TextureType.Opacity);
        public TextureSlot TextureDisplacement => Slot(TextureType.Displacement);
        public TextureSlot TextureLightMap => Slot(TextureType.Lightmap);
        public TextureSlot TextureReflection => Slot(TextureType.Reflection);
    }

    public class EmbeddedTexture
    {
        public bool IsCompressed => CompressedData != null;
        public byte[] CompressedData { get; set; }
        public int CompressedDataSize => CompressedData?.Length ?? 0;
        public string CompressedFormatHint { get; set; }
        public Texel[] NonCompressedData { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class NodeAnimationChannel
    {
        public string NodeName { get; set; }
        public List<VectorKey> PositionKeys { get; } = new List<VectorKey>();
        public List<QuaternionKey> RotationKeys { get; } = new List<QuaternionKey>();
        public List<VectorKey> ScalingKeys { get; } = new List<VectorKey>();
        public bool HasPositionKeys => PositionKeys.Count > 0;
        public bool HasRotationKeys => RotationKeys.Count > 0;
        public bool HasScalingKeys => ScalingKeys.Count > 0;
    }

    public class Animation
    {
        public string Name { get; set; } = "";
        public double TicksPerSecond { get; set; }
        public List<NodeAnimationChannel> NodeAnimationChannels { get; } = new List<NodeAnimationChannel>();
    }

    public class Camera
    {
        public string Name { get; set; } = "";
        public Vector3D Position { get; set; }
        public Vector3D Up { get; set; } = new Vector3D(0, 1, 0);
        public Vector3D Direction { get; set; } = new Vector3D(0, 0, 1);
        public float FieldOfview { get; set; } = (float)(Math.PI / 4);
        public float ClipPlaneNear { get; set; } = 0.1f;
        public float ClipPlaneFar { get; set; } = 1000;
    }

    public class Light
    {
        public string Name { get; set; } = "";
        public LightSourceType LightType { get; set; }
        public Vector3D Position { get; set; }
        public Vector3D Direction { get; set; }
        public Vector3D Up { get; set; } = new Vector3D(0, 1, 0);
        public Color3D ColorDiffuse { get; set; }
        public Color3D ColorSpecular { get; set; }
        public Color3D ColorAmbient { get; set; }
        public float AngleInnerCone { get; set; }
        public float AngleOuterCone { get; set; }
    }

    public class Scene
    {
        public Node RootNode { get; set; }
        public List<Mesh> Meshes { get; } = new List<Mesh>();
        public List<Material> Materials { get; } = new List<Material>();
        public List<EmbeddedTexture> Textures { get; } = new List<EmbeddedTexture>();
        public List<Animation> Animations { get; } = new List<Animation>();
        public List<Camera> Cameras { get; } = new List<Camera>();
        public List<Light> Lights { get; } = new List<Light>();
        public int MaterialCount => Materials.Count;
        public int TextureCount => Textures.Count;
    }
}
