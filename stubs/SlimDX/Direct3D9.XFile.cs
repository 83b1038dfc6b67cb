// Stand-in for D3DX's .x file reader behind SlimDX's Mesh.FromFile and Frame.LoadHierarchyFromX: text .x files
// ("xof 0303txt") read for real: frames with their transforms, meshes with positions, polygon faces (turned into
// fans of triangles), normals, texture coordinates and materials with their texture file names. Templates, animation
// sets, skinning and vertex colours are skipped; binary and compressed .x files are refused.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SlimDX.Direct3D9
{
    /// <summary>A text .x file as a tree of data objects: type, name, values and child objects.</summary>
    class XFile
    {
        /// <summary>One data object; a reference (<c>{ Name }</c>) has only a name.</summary>
        public class XObject
        {
            public string Type, Name;
            public bool IsReference;
            public readonly List<string> Values = new List<string>();
            public readonly List<XObject> Children = new List<XObject>();
            int next;

            /// <summary>Reads the values from the first again (an object may be read more than once).</summary>
            public XObject Start() { next = 0; return this; }
            public string NextValue() { return Values[next++]; }
            public int NextInt() { return int.Parse(NextValue(), CultureInfo.InvariantCulture); }
            public float NextFloat() { return float.Parse(NextValue(), NumberStyles.Float, CultureInfo.InvariantCulture); }
            public XObject Child(string type) { return Children.FirstOrDefault(c => string.Equals(c.Type, type, StringComparison.OrdinalIgnoreCase))?.Start(); }
        }

        public readonly List<XObject> TopLevel = new List<XObject>();
        readonly Dictionary<string, XObject> named = new Dictionary<string, XObject>(StringComparer.Ordinal);

        public static XFile Read(string fileName)
        {
            if (!File.Exists(fileName)) throw new FileNotFoundException("Mesh file not found.", fileName);
            string text = File.ReadAllText(fileName, Encoding.ASCII);
            if (text.Length < 16 || !text.StartsWith("xof ")) throw new SlimDXException("Not a .x file: " + fileName);
            if (text.Substring(8, 4) != "txt ") throw new SlimDXException("Only text .x files are read by the SlimDX stand-in: " + fileName);
            var file = new XFile();
            var tokens = Tokenize(text.Substring(16));
            int pos = 0;
            while (pos < tokens.Count)
            {
                XObject o = file.ParseObject(tokens, ref pos);
                if (o != null) file.TopLevel.Add(o);
            }
            return file;
        }

        /// <summary>Words, quoted strings, braces; commas, semicolons and comments only separate.</summary>
        static List<string> Tokenize(string text)
        {
            var tokens = new List<string>();
            for (int i = 0; i < text.Length;)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c) || c == ',' || c == ';') { i++; continue; }
                if (c == '#' || (c == '/' && i + 1 < text.Length && text[i + 1] == '/'))
                {
                    while (i < text.Length && text[i] != '\n') i++;
                    continue;
                }
                if (c == '{' || c == '}') { tokens.Add(c.ToString()); i++; continue; }
                if (c == '"')
                {
                    int end = text.IndexOf('"', i + 1);
                    if (end < 0) end = text.Length;
                    tokens.Add(text.Substring(i, end - i));
                    i = end + 1;
                    continue;
                }
                int start = i;
                while (i < text.Length && !char.IsWhiteSpace(text[i]) && ",;{}\"".IndexOf(text[i]) < 0) i++;
                tokens.Add(text.Substring(start, i - start));
            }
            return tokens;
        }

        static bool IsIdentifier(string token)
        {
            return token.Length > 0 && (char.IsLetter(token[0]) || token[0] == '_');
        }

        /// <summary>Reads "Type [Name] { ... }" or "{ Name }" at pos; templates are skipped (null).</summary>
        XObject ParseObject(List<string> tokens, ref int pos)
        {
            var o = new XObject();
            if (tokens[pos] != "{")
            {
                o.Type = tokens[pos++];
                if (pos < tokens.Count && tokens[pos] != "{") o.Name = tokens[pos++];
            }
            if (pos >= tokens.Count || tokens[pos] != "{") throw new SlimDXException("Bad .x file: '{' expected after " + o.Type);
            pos++;
            bool template = o.Type == "template";
            while (pos < tokens.Count && tokens[pos] != "}")
            {
                string t = tokens[pos];
                bool child = t == "{" || (IsIdentifier(t) && pos + 1 < tokens.Count && (tokens[pos + 1] == "{" || (IsIdentifier(tokens[pos + 1]) && pos + 2 < tokens.Count && tokens[pos + 2] == "{")));
                if (child && !template)
                {
                    XObject c = ParseObject(tokens, ref pos);
                    if (c != null) o.Children.Add(c);
                }
                else if (child) ParseObject(tokens, ref pos);
                else
                {
                    if (!t.StartsWith("<")) o.Values.Add(t.StartsWith("\"") ? t.Substring(1) : t);
                    pos++;
                }
            }
            pos++;
            if (template) return null;
            if (o.Type == null)
            {
                o.IsReference = true;
                o.Name = o.Values.FirstOrDefault();
            }
            else if (o.Name != null) named[o.Name] = o;
            return o;
        }

        XObject Resolve(XObject o)
        {
            XObject target;
            return o.IsReference && o.Name != null && named.TryGetValue(o.Name, out target) ? target : o;
        }

        static Matrix ReadMatrix(XObject frame)
        {
            XObject m = frame.Child("FrameTransformMatrix");
            if (m == null) return Matrix.Identity;
            var a = new float[16];
            for (int i = 0; i < 16; i++) a[i] = m.NextFloat();
            return Matrix.FromArray(a);
        }

        ExtendedMaterial ReadMaterial(XObject m)
        {
            m = Resolve(m).Start();
            var mat = new Material();
            float r = m.NextFloat(), g = m.NextFloat(), b = m.NextFloat(), a = m.NextFloat();
            mat.Diffuse = new Color4(a, r, g, b);
            mat.Power = m.NextFloat();
            mat.Specular = new Color4(1, m.NextFloat(), m.NextFloat(), m.NextFloat());
            mat.Emissive = new Color4(1, m.NextFloat(), m.NextFloat(), m.NextFloat());
            XObject tex = m.Child("TextureFilename") ?? m.Child("TextureFileName");
            return new ExtendedMaterial { MaterialD3D = mat, TextureFileName = tex == null || tex.Values.Count == 0 ? null : tex.Values[0].Replace("\\\\", "\\") };
        }

        /// <summary>A mesh with no material list gets one grey material, so each subset has one.</summary>
        static ExtendedMaterial DefaultMaterial()
        {
            return new ExtendedMaterial { MaterialD3D = new Material { Diffuse = new Color4(1, 0.5f, 0.5f, 0.5f), Specular = new Color4(1, 0, 0, 0), Emissive = new Color4(1, 0, 0, 0) } };
        }

        /// <summary>
        /// The mesh as Direct3D triangles: a vertex for each different pair of position and normal index, polygons
        /// as fans, each triangle with its polygon's material; positions and normals through transform.
        /// </summary>
        public Mesh BuildMesh(Device device, XObject x, MeshFlags options, Matrix transform, out ExtendedMaterial[] materials)
        {
            x.Start();
            int nPos = x.NextInt();
            var positions = new Vector3[nPos];
            for (int i = 0; i < nPos; i++) positions[i] = Vector3.TransformCoordinate(new Vector3(x.NextFloat(), x.NextFloat(), x.NextFloat()), transform);
            int nFaces = x.NextInt();
            var faces = new int[nFaces][];
            for (int f = 0; f < nFaces; f++)
            {
                faces[f] = new int[x.NextInt()];
                for (int k = 0; k < faces[f].Length; k++) faces[f][k] = x.NextInt();
            }

            Vector3[] normals = null;
            int[][] normalFaces = null;
            XObject xn = x.Child("MeshNormals");
            if (xn != null)
            {
                normals = new Vector3[xn.NextInt()];
                for (int i = 0; i < normals.Length; i++) normals[i] = Vector3.Normalize(Vector3.TransformNormal(new Vector3(xn.NextFloat(), xn.NextFloat(), xn.NextFloat()), transform));
                normalFaces = new int[xn.NextInt()][];
                for (int f = 0; f < normalFaces.Length; f++)
                {
                    normalFaces[f] = new int[xn.NextInt()];
                    for (int k = 0; k < normalFaces[f].Length; k++) normalFaces[f][k] = xn.NextInt();
                }
            }

            Vector2[] uv = null;
            XObject xt = x.Child("MeshTextureCoords");
            if (xt != null)
            {
                uv = new Vector2[xt.NextInt()];
                for (int i = 0; i < uv.Length; i++) uv[i] = new Vector2(xt.NextFloat(), xt.NextFloat());
            }

            var faceMaterial = new int[nFaces];
            XObject xm = x.Child("MeshMaterialList");
            if (xm != null)
            {
                int nMaterials = xm.NextInt(), nIndexes = xm.NextInt();
                // Faces past the list keep the last material listed.
                for (int f = 0; f < nFaces; f++) faceMaterial[f] = f < nIndexes ? xm.NextInt() : nIndexes > 0 ? faceMaterial[nIndexes - 1] : 0;
                materials = xm.Children.Where(c => c.IsReference || string.Equals(c.Type, "Material", StringComparison.OrdinalIgnoreCase)).Take(nMaterials).Select(ReadMaterial).ToArray();
            }
            else materials = new[] { DefaultMaterial() };

            // Vertices: one per (position, normal) pair that a face corner uses.
            var vertexOf = new Dictionary<(int, int), int>();
            var corners = new List<(int pos, int nrm)>();
            var triangles = new List<int>();
            var attributes = new List<int>();
            for (int f = 0; f < nFaces; f++)
            {
                int[] face = faces[f];
                int[] vertex = new int[face.Length];
                for (int k = 0; k < face.Length; k++)
                {
                    int n = normalFaces != null && f < normalFaces.Length && k < normalFaces[f].Length ? normalFaces[f][k] : -1;
                    var key = (face[k], n);
                    if (!vertexOf.TryGetValue(key, out vertex[k]))
                    {
                        vertex[k] = vertexOf[key] = corners.Count;
                        corners.Add(key);
                    }
                }
                for (int k = 1; k + 1 < face.Length; k++)
                {
                    triangles.Add(vertex[0]); triangles.Add(vertex[k]); triangles.Add(vertex[k + 1]);
                    attributes.Add(faceMaterial[f]);
                }
            }

            VertexFormat fvf = VertexFormat.Position | (normals != null ? VertexFormat.Normal : 0) | (uv != null ? VertexFormat.Texture1 : 0);
            if (corners.Count > 0xFFFF) options |= MeshFlags.Use32Bit;
            var mesh = new Mesh(device, attributes.Count, corners.Count, options, fvf);
            var layout = FvfLayout.Of(fvf);
            byte[] vb = mesh.VertexBuffer.Bytes;
            void Put(int v, DeclarationUsage usage, params float[] values)
            {
                int o = v * mesh.BytesPerVertex + layout.First(c => c.Usage == usage).Offset;
                for (int i = 0; i < values.Length; i++) Buffer.BlockCopy(BitConverter.GetBytes(values[i]), 0, vb, o + i * 4, 4);
            }
            for (int v = 0; v < corners.Count; v++)
            {
                Vector3 p = positions[corners[v].pos];
                Put(v, DeclarationUsage.Position, p.X, p.Y, p.Z);
                if (normals != null && corners[v].nrm >= 0) { Vector3 n = normals[corners[v].nrm]; Put(v, DeclarationUsage.Normal, n.X, n.Y, n.Z); }
                if (uv != null && corners[v].pos < uv.Length) Put(v, DeclarationUsage.TextureCoordinate, uv[corners[v].pos].X, uv[corners[v].pos].Y);
            }
            for (int i = 0; i < triangles.Count; i++) mesh.SetIndex(i, triangles[i]);
            attributes.CopyTo(mesh.Attributes);
            mesh.SetMaterials(materials);
            return mesh;
        }

        /// <summary>Every mesh of the file in the order of the frame tree, with the combined transform of its frames.</summary>
        public IEnumerable<(XObject mesh, Matrix transform)> AllMeshes()
        {
            return Walk(TopLevel, Matrix.Identity);
        }

        IEnumerable<(XObject, Matrix)> Walk(IEnumerable<XObject> objects, Matrix parent)
        {
            foreach (XObject o in objects.Select(Resolve))
            {
                if (string.Equals(o.Type, "Mesh", StringComparison.OrdinalIgnoreCase)) yield return (o, parent);
                else if (string.Equals(o.Type, "Frame", StringComparison.OrdinalIgnoreCase))
                    foreach (var m in Walk(o.Children, ReadMatrix(o) * parent)) yield return m;
            }
        }

        /// <summary>The frame tree as the allocator makes it; a file with other than one top frame gets an unnamed root.</summary>
        public Frame BuildHierarchy(Device device, MeshFlags options, IAllocateHierarchy allocator)
        {
            var frames = TopLevel.Where(o => string.Equals(o.Type, "Frame", StringComparison.OrdinalIgnoreCase)).ToList();
            if (frames.Count == 1 && !TopLevel.Any(o => string.Equals(o.Type, "Mesh", StringComparison.OrdinalIgnoreCase)))
                return BuildFrame(device, options, allocator, frames[0].Name ?? "", frames[0].Children, ReadMatrix(frames[0]));
            return BuildFrame(device, options, allocator, "", TopLevel, Matrix.Identity);
        }

        Frame BuildFrame(Device device, MeshFlags options, IAllocateHierarchy allocator, string name, List<XObject> children, Matrix transform)
        {
            Frame frame = allocator.CreateFrame(name);
            frame.TransformationMatrix = transform;
            MeshContainer last = null;
            foreach (XObject o in children.Select(Resolve))
            {
                if (string.Equals(o.Type, "Frame", StringComparison.OrdinalIgnoreCase))
                    frame.AppendChild(BuildFrame(device, options, allocator, o.Name ?? "", o.Children, ReadMatrix(o)));
                else if (string.Equals(o.Type, "Mesh", StringComparison.OrdinalIgnoreCase))
                {
                    ExtendedMaterial[] materials;
                    Mesh mesh = BuildMesh(device, o, options, Matrix.Identity, out materials);
                    // Effect instances are always empty and skin information is always null here.
                    // D3DX passes the effect instances and skinning data it reads from the file.
                    MeshContainer container = allocator.CreateMeshContainer(o.Name ?? "", new MeshData(mesh), materials, new EffectInstance[0], mesh.GenerateAdjacency(0), null);
                    if (last == null) frame.MeshContainer = container; else last.NextMeshContainer = container;
                    last = container;
                }
            }
            return frame;
        }
    }
}
