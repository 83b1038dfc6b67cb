// Stand-in for the engine's native document library (Zalrafen.FileFormat's Document: the packed texture
// and mesh files the engine reads and writes). The native library and its format are not to be had; this
// stand-in keeps textures, meshes and animation rigs handed to it as root objects, writes them to a file in
// a container of its own (compressed data deflated) and reads such files back into engine textures,
// geometry and rigs. Files of the native format are not understood (Read returns false for them), and it
// holds no info records.
using System;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using System.Runtime.InteropServices;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Native;

namespace Zalrafen.FileFormat
{
    /// <summary>The kinds of root object a document holds, under the names the callers use.</summary>
    public enum sObjectType
    {
        None = 0,
        Texture = 1,
        Geometry = 2,
        TYPE_Info = 3,
        TYPE_Font = 4,
        EmbeddedTextureFunction = 5,
        AnimationRig = 6,

        TYPE_Texture = Texture,
        eTexture = Texture,
        TextureData = Texture,
        UnclassifiedGeometry = Geometry,
    }

    /// <summary>How the pixel data of a texture is packed in the file.</summary>
    public enum sPixelCompression
    {
        None = 0,
        LZ4 = 1,

        eNone = None,
    }

    /// <summary>The metadata record of a document: named values and a thumbnail.</summary>
    public class Info
    {
        public Dictionary<string, string> Strings = new Dictionary<string, string>();
        public Dictionary<string, int> Ints = new Dictionary<string, int>();
        public byte[] ThumbnailData;
        public int ThumbnailSizeX, ThumbnailSizeY;
    }

    /// <summary>
    /// A file of root objects: textures and meshes are added and written, or read and turned into engine
    /// objects. Root objects are addressed by the handle FindRootObject gives.
    /// </summary>
    public sealed class Document : IDisposable
    {
        const uint Magic = 0x44464652; // "RFFD"
        const int Version = 1;

        enum Kind { Texture = 0, TextureEx = 1, Geometry = 2, AnimationRig = 3 }

        sealed class RootObject
        {
            public sObjectType Type;
            public Kind Kind;
            public CreateTexturePara Texture;
            public CreateTextureExPara TextureEx;
            public int VertexCount, VertexStride, IndexCount, IndexStride, SubsetCount;
            public sPixelCompression Compression;
            public byte[] Data;
        }

        readonly List<RootObject> objects = new List<RootObject>();

        public void Dispose()
        {
            objects.Clear();
        }

        #region Adding

        /// <summary>Adds a texture whose pixels (size bytes at data) are in para's format.</summary>
        public void AddTexture(ref CreateTexturePara para, IntPtr data, long size, bool copyData = true, sPixelCompression compression = sPixelCompression.None)
        {
            objects.Add(new RootObject { Type = sObjectType.Texture, Kind = Kind.Texture, Texture = para, Compression = compression, Data = Copy(data, size) });
        }

        /// <summary>Adds a texture whose pixels (size bytes at data, rows SourcePitch apart) are converted when it is created.</summary>
        public void AddTextureEx(ref CreateTextureExPara para, IntPtr data, long size, bool copyData = true, sPixelCompression compression = sPixelCompression.None)
        {
            objects.Add(new RootObject { Type = sObjectType.Texture, Kind = Kind.TextureEx, TextureEx = para, Compression = compression, Data = Copy(data, size) });
        }

        /// <summary>Adds the buffers of an engine geometry: vertices, indices and subsets.</summary>
        public void AddMesh(GeometryHandle geometry, bool copyData)
        {
            int vertexCount, indexCount, subsetCount;
            IntPtr vertices, indices, subsets;
            if (!NativeRenderer.GetGeometry(geometry.Handle, out vertexCount, out indexCount, out subsetCount, out vertices, out indices, out subsets))
                throw new ArgumentException("No geometry: " + geometry.Handle);

            int vertexStride = NativeRenderer.GetGeometryStride(geometry.Handle);
            int subsetStride = Marshal.SizeOf(typeof(GeometrySubset));
            // The renderer reports all its bytes; what the vertices and subsets do not take is the index buffer.
            long indexBytes = NativeRenderer.MemoryUsed(geometry.Handle) - (long)vertexCount * vertexStride - (long)subsetCount * subsetStride;
            int indexStride = indexCount > 0 ? (int)(indexBytes / indexCount) : 4;

            byte[] data = new byte[(long)vertexCount * vertexStride + (long)indexCount * indexStride + (long)subsetCount * subsetStride];
            int offset = 0;
            offset = CopyInto(vertices, data, offset, vertexCount * vertexStride);
            offset = CopyInto(indices, data, offset, indexCount * indexStride);
            CopyInto(subsets, data, offset, subsetCount * subsetStride);

            objects.Add(new RootObject
            {
                Type = sObjectType.Geometry, Kind = Kind.Geometry, Data = data,
                VertexCount = vertexCount, VertexStride = vertexStride, IndexCount = indexCount, IndexStride = indexStride, SubsetCount = subsetCount,
            });
        }

        /// <summary>
        /// Adds an animation rig: its slices (name and time range), the keys and tangents its
        /// channels point into, its nodes and its skin's joints.
        /// </summary>
        public void AddAnimationRig(sAnimRigSlice[] slices, sAnimRigKeyframe[] keys, sAnimRigTangents[] tangents, sAnimRigChannel[] channels,
            sAnimRigNode[] nodes, sAnimRigJoint[] joints, bool copyData)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                w.Write(slices.Length);
                foreach (var s in slices) { w.Write(s.Name ?? ""); w.Write(s.minT); w.Write(s.maxT); }
                WriteArray(w, keys);
                WriteArray(w, tangents);
                WriteArray(w, channels);
                WriteArray(w, nodes);
                WriteArray(w, joints);
            }
            objects.Add(new RootObject { Type = sObjectType.AnimationRig, Kind = Kind.AnimationRig, Data = ms.ToArray() });
        }

        static void WriteArray<T>(BinaryWriter w, T[] items) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));
            w.Write(items.Length);
            w.Write(size);
            IntPtr p = Marshal.AllocHGlobal(size);
            try
            {
                var b = new byte[size];
                foreach (var item in items)
                {
                    Marshal.StructureToPtr(item, p, false);
                    Marshal.Copy(p, b, 0, size);
                    w.Write(b);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(p);
            }
        }

        #endregion

        #region Writing and reading

        /// <summary>Writes every root object to the file; false when it cannot be written.</summary>
        public bool Write(string path)
        {
            try
            {
                using (var w = new BinaryWriter(File.Create(path)))
                {
                    w.Write(Magic);
                    w.Write(Version);
                    w.Write(objects.Count);
                    foreach (var o in objects) WriteObject(w, o);
                }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>Reads a file; true when it holds a root object of the type. forInfo reads no more than the rest does here.</summary>
        public bool Read(string path, sObjectType type, bool forInfo = false)
        {
            if (!File.Exists(path)) return false;
            return Read(File.ReadAllBytes(path), type);
        }

        /// <summary>Reads a file's content from memory (size bytes at data); true when it holds a root object of the type.</summary>
        public bool Read(IntPtr data, long size, sObjectType type)
        {
            return Read(Copy(data, size), type);
        }

        bool Read(byte[] content, sObjectType type)
        {
            objects.Clear();
            try
            {
                using (var r = new BinaryReader(new MemoryStream(content)))
                {
                    if (content.Length < 12 || r.ReadUInt32() != Magic || r.ReadInt32() != Version) return false;
                    int count = r.ReadInt32();
                    for (int n = 0; n < count; n++) objects.Add(ReadObject(r));
                }
            }
            catch (EndOfStreamException)
            {
                objects.Clear();
                return false;
            }
            catch (ICSharpCode.SharpZipLib.SharpZipBaseException)
            {
                objects.Clear();
                return false;
            }
            return FindRootObject(type) != IntPtr.Zero;
        }

        static void WriteObject(BinaryWriter w, RootObject o)
        {
            w.Write((int)o.Type);
            w.Write((int)o.Kind);
            switch (o.Kind)
            {
                case Kind.Texture:
                    w.Write(o.Texture.SizeX); w.Write(o.Texture.SizeY); w.Write((int)o.Texture.Format); w.Write(o.Texture.Mipmaps);
                    w.Write((long)o.Texture.Flags); w.Write((int)o.Texture.Gamma);
                    break;
                case Kind.TextureEx:
                    w.Write((long)o.TextureEx.Flags); w.Write(o.TextureEx.SizeX); w.Write(o.TextureEx.SizeY); w.Write(o.TextureEx.SourcePitch);
                    w.Write((int)o.TextureEx.Format); w.Write((int)o.TextureEx.DestFormat); w.Write(o.TextureEx.Mipmaps); w.Write(o.TextureEx.DestMipmaps);
                    w.Write((int)o.TextureEx.Gamma); w.Write(o.TextureEx.HeightmapAmount);
                    break;
                default:
                    w.Write(o.VertexCount); w.Write(o.VertexStride); w.Write(o.IndexCount); w.Write(o.IndexStride); w.Write(o.SubsetCount);
                    break;
            }

            w.Write((int)o.Compression);
            w.Write(o.Data.Length);
            byte[] stored = o.Compression == sPixelCompression.None ? o.Data : Deflate(o.Data);
            w.Write(stored.Length);
            w.Write(stored);
        }

        static RootObject ReadObject(BinaryReader r)
        {
            var o = new RootObject { Type = (sObjectType)r.ReadInt32(), Kind = (Kind)r.ReadInt32() };
            switch (o.Kind)
            {
                case Kind.Texture:
                    o.Texture.SizeX = r.ReadInt32(); o.Texture.SizeY = r.ReadInt32(); o.Texture.Format = (PixelFormat)r.ReadInt32(); o.Texture.Mipmaps = r.ReadInt32();
                    o.Texture.Flags = (CreateTextureFlag)r.ReadInt64(); o.Texture.Gamma = (GammaEnum)r.ReadInt32();
                    break;
                case Kind.TextureEx:
                    o.TextureEx.Flags = (CreateTextureExFlags)r.ReadInt64(); o.TextureEx.SizeX = r.ReadUInt32(); o.TextureEx.SizeY = r.ReadUInt32(); o.TextureEx.SourcePitch = r.ReadUInt32();
                    o.TextureEx.Format = (PixelFormat)r.ReadInt32(); o.TextureEx.DestFormat = (PixelFormat)r.ReadInt32(); o.TextureEx.Mipmaps = r.ReadInt32(); o.TextureEx.DestMipmaps = r.ReadInt32();
                    o.TextureEx.Gamma = (GammaEnum)r.ReadInt32(); o.TextureEx.HeightmapAmount = r.ReadSingle();
                    break;
                default:
                    o.VertexCount = r.ReadInt32(); o.VertexStride = r.ReadInt32(); o.IndexCount = r.ReadInt32(); o.IndexStride = r.ReadInt32(); o.SubsetCount = r.ReadInt32();
                    break;
            }

            o.Compression = (sPixelCompression)r.ReadInt32();
            int length = r.ReadInt32();
            byte[] stored = r.ReadBytes(r.ReadInt32());
            o.Data = o.Compression == sPixelCompression.None ? stored : Inflate(stored, length);
            if (o.Data.Length != length) throw new EndOfStreamException();
            return o;
        }

        #endregion

        #region Root objects

        /// <summary>The index-th root object of the type (counted from 0), or IntPtr.Zero when there is none.</summary>
        public IntPtr FindRootObject(sObjectType type, int index = 0)
        {
            for (int n = 0; n < objects.Count; n++)
                if (objects[n].Type == type && index-- == 0)
                    return new IntPtr(n + 1);
            return IntPtr.Zero;
        }

        /// <summary>The info record of a root object; this stand-in's documents hold none, so null.</summary>
        public Info CreateInfo(IntPtr rootObject)
        {
            return null;
        }

        /// <summary>
        /// The texture font of an embedded texture function root object; this stand-in's documents hold none
        /// (their files are the stand-in's own container), so null.
        /// </summary>
        public TextureFont CreateTextureFont(IntPtr rootObject, bool createTextures)
        {
            return null;
        }

        /// <summary>An engine texture made from a texture root object; TextureHandle.Null when the object is none.</summary>
        public TextureHandle CreateTexture(IntPtr rootObject)
        {
            RootObject o = Get(rootObject, sObjectType.Texture);
            if (o == null) return TextureHandle.Null;

            GCHandle pin = GCHandle.Alloc(o.Data, GCHandleType.Pinned);
            try
            {
                IntPtr data = pin.AddrOfPinnedObject();
                if (o.Kind == Kind.TextureEx)
                {
                    CreateTextureExPara para = o.TextureEx;
                    return EngineApi.CreateTextureEx(ref para, data, o.Data.Length);
                }
                CreateTexturePara plain = o.Texture;
                return EngineApi.CreateTexture(ref plain, data, o.Data.Length);
            }
            finally
            {
                pin.Free();
            }
        }

        /// <summary>
        /// Loads a geometry root object's buffers into an engine geometry; false when the object is none.
        /// The engine keeps its buffers itself, whatever update pattern or copy is asked for.
        /// </summary>
        public bool CreateGeometry(GeometryHandle geometry, IntPtr rootObject, bool withSubsets, BufferUpdatePattern pattern, bool keepCpuCopy, bool readable = false)
        {
            RootObject o = Get(rootObject, sObjectType.Geometry);
            if (o == null || !geometry.IsValid) return false;

            int subsetStride = Marshal.SizeOf(typeof(GeometrySubset));
            IntPtr vertices, indices, subsets;
            NativeRenderer.LoadGeometry(geometry.Handle, o.VertexCount, o.VertexStride, o.IndexCount, o.IndexStride, o.SubsetCount, subsetStride,
                out vertices, out indices, out subsets);

            int offset = 0;
            offset = CopyOut(o.Data, offset, vertices, o.VertexCount * o.VertexStride);
            offset = CopyOut(o.Data, offset, indices, o.IndexCount * o.IndexStride);
            CopyOut(o.Data, offset, subsets, o.SubsetCount * subsetStride);
            return true;
        }

        /// <summary>
        /// Gives the engine's animation rig (the handle rig) the rig of a root object: the rig's bytes
        /// (blobLen of them) stay with the handle, and data points at what the rig tells of itself
        /// (dataLen bytes, kept as long as the handle): its joint count, its slice count, then each
        /// slice's start and end time and its name (a count of UTF-16 characters, then those).
        /// </summary>
        public bool CreateAnimationRig(IntPtr rig, IntPtr rootObject, out uint blobLen, out uint dataLen, out IntPtr data)
        {
            blobLen = dataLen = 0;
            data = IntPtr.Zero;
            RootObject o = Get(rootObject, sObjectType.AnimationRig);
            if (o == null || !NativeRenderer.IsAlive((uint)rig)) return false;

            var description = new MemoryStream();
            using (var r = new BinaryReader(new MemoryStream(o.Data)))
            using (var w = new BinaryWriter(description))
            {
                int sliceCount = r.ReadInt32();
                var slices = new List<Tuple<string, float, float>>();
                for (int n = 0; n < sliceCount; n++) slices.Add(Tuple.Create(r.ReadString(), r.ReadSingle(), r.ReadSingle()));
                int joints = 0;
                for (int array = 0; array < 5; array++)
                {
                    // keys, tangents, channels, nodes, joints: a count and an item size each
                    joints = r.ReadInt32();
                    r.ReadBytes(joints * r.ReadInt32());
                }
                w.Write(joints);
                w.Write(sliceCount);
                foreach (var s in slices)
                {
                    w.Write(s.Item2);
                    w.Write(s.Item3);
                    w.Write(s.Item1.Length);
                    foreach (char c in s.Item1) w.Write((short)c);
                }
            }
            byte[] bytes = description.ToArray();
            IntPtr blob;
            NativeRenderer.LoadRig((uint)rig, o.Data, bytes, out blob, out data);
            blobLen = (uint)o.Data.Length;
            dataLen = (uint)bytes.Length;
            return true;
        }

        RootObject Get(IntPtr rootObject, sObjectType type)
        {
            long n = rootObject.ToInt64() - 1;
            if (n < 0 || n >= objects.Count) return null;
            RootObject o = objects[(int)n];
            return o.Type == type ? o : null;
        }

        #endregion

        #region Bytes

        static byte[] Copy(IntPtr data, long size)
        {
            byte[] bytes = new byte[Math.Max(0, size)];
            if (size > 0) Marshal.Copy(data, bytes, 0, bytes.Length);
            return bytes;
        }

        static int CopyInto(IntPtr source, byte[] target, int offset, int bytes)
        {
            if (bytes > 0) Marshal.Copy(source, target, offset, bytes);
            return offset + Math.Max(0, bytes);
        }

        static int CopyOut(byte[] source, int offset, IntPtr target, int bytes)
        {
            if (bytes > 0) Marshal.Copy(source, offset, target, bytes);
            return offset + Math.Max(0, bytes);
        }

        static byte[] Deflate(byte[] data)
        {
            using (var ms = new MemoryStream())
            {
                using (var z = new DeflaterOutputStream(ms, new Deflater(Deflater.BEST_SPEED, true)) { IsStreamOwner = false })
                    z.Write(data, 0, data.Length);
                return ms.ToArray();
            }
        }

        static byte[] Inflate(byte[] data, int length)
        {
            byte[] result = new byte[length];
            using (var z = new InflaterInputStream(new MemoryStream(data), new Inflater(true)))
            {
                int read = 0, n;
                while (read < length && (n = z.Read(result, read, length - read)) > 0) read += n;
                if (read != length) throw new EndOfStreamException();
            }
            return result;
        }

        #endregion
    }
}
