/*
 * Reads the structure of a Photoshop PSD or PSB file, then decodes layer pixels on demand into
 * RGBA byte arrays that can be uploaded as textures or written as texture files. ScanFile opens
 * the file once. It checks the signature and version, reads the header, and steps over the
 * length-prefixed sections. For every layer it keeps the rectangle, flags, name, id, section
 * divider type, user mask and the byte offset of each channel's data. It also records where the
 * merged image starts. Each Layer keeps a reference back to its PSDImport, which supplies the
 * header, the PSB flag and the composite offset. ScanFile must therefore run before GetPixels,
 * GetMaskPixels, GetVZT or the save methods. Those methods seek a caller-supplied stream of the
 * same file to the stored offsets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Kernel.Layers
{
    /// <summary>
    /// Reads a Photoshop document (PSD, and PSB for large documents): the file header, the layer
    /// records with their masks, names, ids and group dividers, and where the pixel data of each
    /// channel lies. Pixels are decoded on demand from a stream of the same file into RGBA
    /// textures (8 and 16 bits per channel, RGB and grayscale).
    /// </summary>
    public class PSDImport
    {
        #region File structure

        /// <summary>
        /// Filled by ScanFile. A version of 2 marks PSB and switches several length fields to 8
        /// bytes. Depth (bits per sample) sets the sample size in ReadPlane, and a colorMode of 1
        /// is handled as grayscale.
        /// </summary>
        public class FileHeaderSection
        {
            public short version;
            public short channels;
            public int height;
            public int width;
            public short depth;
            public short colorMode;
        }

        /// <summary>The user mask of a layer: its rectangle, the colour outside it and its flags.</summary>
        public class LayerMaskData
        {
            /// <summary>
            /// These are document coordinates. They stay at zero when the record carries fewer than
            /// 18 bytes of mask data, so Width and Height are 0 and HasMask is false.
            /// </summary>
            public int top, left, bottom, right;
            public byte defaultColor;
            public byte flags;
            /// <summary>0..255; 255 when the file gives none.</summary>
            public byte userMaskDensity = 255;

            public int Width { get { return right - left; } }
            public int Height { get { return bottom - top; } }
            public bool IsLayerMaskDisabled { get { return (flags & 0x02) != 0; } }
        }

        public class LayerRecord
        {
            /// <summary>
            /// Document coordinates. Width and Height give the size of every channel plane that
            /// GetPixels reads for this layer.
            /// </summary>
            public int top, left, bottom, right;
            public byte[] blendModeKey = Encoding.ASCII.GetBytes("norm");
            public byte opacity = 255;
            public byte clipping;
            public byte flags;
            public string name = "";
            public int lyID;
            /// <summary>-1 for a pixel layer; 1 or 2 for an open or closed group, 3 for the hidden divider that ends a group.</summary>
            public int sectionDividerType = -1;
            public LayerMaskData adjustmentLayerData = new LayerMaskData();

            public int Width { get { return right - left; } }
            public int Height { get { return bottom - top; } }
            /// <summary>
            /// A set bit 0x02 in the flags byte means the layer is hidden.
            /// </summary>
            public bool IsVisible { get { return (flags & 0x02) == 0; } }
        }

        /// <summary>
        /// Id -1 is transparency, -2 is the user mask and 0..2 are colour, as GetPixels and
        /// GetMaskPixels use them. Length comes from the layer record, and offset is computed after
        /// all records; it points at the channel's 2-byte compression word.
        /// </summary>
        internal class ChannelInfo
        {
            public short id;
            public long length;
            public long offset;
        }

        /// <summary>A layer of the document, or the composite image of the whole document.</summary>
        public class Layer
        {
            /// <summary>
            /// Set by ScanFile. It supplies the header, the PSB flag and the offsets that the pixel
            /// reads need.
            /// </summary>
            internal PSDImport owner;
            internal ChannelInfo[] channels = new ChannelInfo[0];

            public LayerRecord layerRecord = new LayerRecord();
            public bool IsCompositionLayer { get; internal set; }
            /// <summary>
            /// Both gamma fields are passed unchanged into the texture parameters built by
            /// TexturePara.
            /// </summary>
            public GammaEnum gammaOverride = GammaEnum.Auto;
            public float gammaHeightmapAmount;

            public bool HasMask
            {
                get
                {
                    var m = layerRecord.adjustmentLayerData;
                    // Both checks are needed: GetMaskPixels looks up channel -2 and reads it with
                    // the mask rectangle's size.
                    return m.Width > 0 && m.Height > 0 && Find(-2) != null;
                }
            }

            internal ChannelInfo Find(short id)
            {
                foreach (var c in channels)
                    if (c.id == id) return c;
                return null;
            }

            /// <summary>The layer's pixels as RGBA, 4 bytes a pixel, row by row.</summary>
            public byte[] GetPixels(Stream stream, out int width, out int height)
            {
                // The composite has no channel list of its own; the whole merged image is read
                // from compositeOffset.
                if (IsCompositionLayer)
                    return owner.ReadComposite(stream, out width, out height);

                width = layerRecord.Width;
                height = layerRecord.Height;
                var rgba = NewRGBA(width, height);
                bool gray = owner.fileHeaderSection.colorMode == 1;
                // Ids run from -1 to 2. Id -1 goes to alpha (component 3); in grayscale only id 0
                // is used and copied into R, G and B. Otherwise the id is the component index, so
                // an RGB layer with channels -1, 0, 1, 2 fills A, R, G, B. A missing channel
                // leaves 0 in colour and 255 in alpha.
                for (short id = -1; id < 3; id++)
                {
                    var c = Find(id);
                    if (c == null) continue;
                    var plane = owner.ReadChannel(stream, c, width, height);
                    if (id == -1) SetPlane(rgba, plane, 3);
                    else if (gray) { if (id == 0) { SetPlane(rgba, plane, 0); SetPlane(rgba, plane, 1); SetPlane(rgba, plane, 2); } }
                    else SetPlane(rgba, plane, id);
                }
                return rgba;
            }

            /// <summary>The user mask as RGBA (grey values, opaque), in the mask's own rectangle.</summary>
            public byte[] GetMaskPixels(Stream stream, out int width, out int height)
            {
                var m = layerRecord.adjustmentLayerData;
                // The mask rectangle can differ from the layer rectangle, so the plane is read at
                // the mask's own size.
                width = m.Width;
                height = m.Height;
                var rgba = NewRGBA(width, height);
                // Find(-2) returns null when the layer has no user mask channel; HasMask checks
                // for it.
                var plane = owner.ReadChannel(stream, Find(-2), width, height);
                SetPlane(rgba, plane, 0); SetPlane(rgba, plane, 1); SetPlane(rgba, plane, 2);
                return rgba;
            }

            /// <summary>Uploads the layer's pixels as a texture.</summary>
            public TextureHandle GetVZT(Stream stream, Uri uri)
            {
                int w, h;
                var rgba = GetPixels(stream, out w, out h);
                var para = TexturePara(w, h);
                // Pinning gives the native call a fixed address. The finally block frees the pin
                // even when CreateTextureEx throws.
                var pin = GCHandle.Alloc(rgba, GCHandleType.Pinned);
                try { return EngineApi.CreateTextureEx(ref para, pin.AddrOfPinnedObject(), rgba.Length); }
                finally { pin.Free(); }
            }

            /// <summary>Writes the layer's pixels as a texture file at <paramref name="uri"/>.</summary>
            public void SaveVZT(Stream stream, Uri uri)
            {
                int w, h;
                Save(GetPixels(stream, out w, out h), w, h, uri);
            }

            /// <summary>Writes the layer's user mask as a texture file at <paramref name="uri"/>.</summary>
            public void SaveMaskVZT(Stream stream, Uri uri)
            {
                int w, h;
                Save(GetMaskPixels(stream, out w, out h), w, h, uri);
            }

            private void Save(byte[] rgba, int w, int h, Uri uri)
            {
                var para = TexturePara(w, h);
                // The folder is created first so that writing to a path whose directories do not
                // exist yet can succeed.
                string path = MachineManager.LocalInternal.Renderer.UriManager.GetLocalFSPathUnchecked(uri);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var pin = GCHandle.Alloc(rgba, GCHandleType.Pinned);
                try
                {
                    using (var doc = new Zalrafen.FileFormat.Document())
                    {
                        doc.AddTextureEx(ref para, pin.AddrOfPinnedObject(), rgba.Length);
                        doc.Write(path);
                    }
                }
                finally { pin.Free(); }
            }

            private CreateTextureExPara TexturePara(int w, int h)
            {
                // Rows are packed with 4 bytes a pixel, so a width of 100 gives a pitch of 400.
                // CHECK_DATA_SIZE checks the buffer length against this size.
                return new CreateTextureExPara()
                {
                    SizeX = (uint)w,
                    SizeY = (uint)h,
                    SourcePitch = (uint)(4 * w),
                    Format = PixelFormat.R8G8B8A8,
                    DestFormat = PixelFormat.R8G8B8A8,
                    DestMipmaps = 0,
                    Flags = CreateTextureExFlags.FORCE_SIZE | CreateTextureExFlags.CHECK_DATA_SIZE | CreateTextureExFlags.CHECK_SIZE,
                    Gamma = gammaOverride,
                    HeightmapAmount = gammaHeightmapAmount,
                };
            }
        }

        #endregion

        public FileHeaderSection fileHeaderSection;

        /// <summary>
        /// Layers in file order; ScanFile inserts the composite at index 0 when asked.
        /// </summary>
        private readonly List<Layer> layers = new List<Layer>();
        /// <summary>
        /// Start of the image data section, right after the layer and mask section.
        /// </summary>
        private long compositeOffset;
        private bool IsPSB { get { return fileHeaderSection.version == 2; } }

        /// <summary>
        /// Reads the structure of the file. With <paramref name="loadCompositionLayer"/> the
        /// composite image is listed as the first (lowest) layer. False when the file is no
        /// Photoshop document.
        /// </summary>
        public bool ScanFile(string path, bool loadCompositionLayer)
        {
            // Clearing lets ScanFile run again on the same instance; fileHeaderSection is replaced
            // by the new header.
            layers.Clear();
            using (var r = new BigEndianReader(File.OpenRead(path)))
            {
                if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "8BPS")
                    return false;
                var h = new FileHeaderSection { version = r.ReadInt16() };
                if (h.version != 1 && h.version != 2)
                    return false;
                // Reserved bytes of the header.
                r.Skip(6);
                h.channels = r.ReadInt16();
                h.height = r.ReadInt32();
                h.width = r.ReadInt32();
                h.depth = r.ReadInt16();
                h.colorMode = r.ReadInt16();
                fileHeaderSection = h;

                // Both sections are a 4-byte length followed by that many bytes, so each is
                // skipped whole.
                r.Skip(r.ReadUInt32()); // colour mode data
                r.Skip(r.ReadUInt32()); // image resources

                // PSB stores this section length in 8 bytes, PSD in 4.
                long layerAndMaskLength = IsPSB ? r.ReadInt64() : r.ReadUInt32();
                long layerAndMaskEnd = r.Position + layerAndMaskLength;
                if (layerAndMaskLength > 0)
                    ReadLayerInfo(r);
                // Seeking to the section's end skips whatever ReadLayerInfo left unread, such as
                // global mask data, so compositeOffset is always correct.
                r.Position = layerAndMaskEnd;
                compositeOffset = r.Position;
            }

            if (loadCompositionLayer)
            {
                var composite = new Layer { owner = this, IsCompositionLayer = true };
                composite.layerRecord.name = "Composite";
                // The composite covers the whole document, from (0, 0) to width by height.
                composite.layerRecord.bottom = fileHeaderSection.height;
                composite.layerRecord.right = fileHeaderSection.width;
                layers.Insert(0, composite);
            }
            return true;
        }

        /// <summary>The layers from the lowest up, as they are stored.</summary>
        public IEnumerable<Layer> GetLayers()
        {
            return layers;
        }

        private void ReadLayerInfo(BigEndianReader r)
        {
            // A length of 0 means the document has no layer records.
            long length = IsPSB ? r.ReadInt64() : r.ReadUInt32();
            if (length == 0) return;
            // A negative count says that the first alpha channel holds the merged transparency.
            int count = Math.Abs((int)r.ReadInt16());

            for (int i = 0; i < count; i++)
            {
                var layer = new Layer { owner = this };
                var rec = layer.layerRecord;
                rec.top = r.ReadInt32(); rec.left = r.ReadInt32(); rec.bottom = r.ReadInt32(); rec.right = r.ReadInt32();
                // Each channel entry is a 2-byte id and a length of 4 bytes (8 in PSB).
                int nch = r.ReadUInt16();
                layer.channels = new ChannelInfo[nch];
                for (int c = 0; c < nch; c++)
                    layer.channels[c] = new ChannelInfo { id = r.ReadInt16(), length = IsPSB ? r.ReadInt64() : r.ReadUInt32() };
                // Blend mode signature; the key follows.
                r.Skip(4); // '8BIM'
                rec.blendModeKey = r.ReadBytes(4);
                rec.opacity = r.ReadByte();
                rec.clipping = r.ReadByte();
                rec.flags = r.ReadByte();
                // Filler byte.
                r.Skip(1);

                // Length of the extra data: mask, blending ranges, name and additional info.
                // Seeking to extraEnd after parsing keeps the next record aligned, whatever the
                // entries hold.
                long extraEnd = r.ReadUInt32();
                extraEnd += r.Position;

                long maskLength = r.ReadUInt32();
                long maskEnd = r.Position + maskLength;
                // Eighteen bytes are the minimum for the rectangle (16) plus default colour and
                // flags (2). Shorter mask data leaves the defaults, and with them HasMask false.
                if (maskLength >= 18)
                {
                    var m = rec.adjustmentLayerData;
                    m.top = r.ReadInt32(); m.left = r.ReadInt32(); m.bottom = r.ReadInt32(); m.right = r.ReadInt32();
                    m.defaultColor = r.ReadByte();
                    m.flags = r.ReadByte();
                    // Bit 4: mask parameters follow; their bit 0 announces the user mask density.
                    if ((m.flags & 0x10) != 0 && r.Position < maskEnd)
                    {
                        byte parameters = r.ReadByte();
                        if ((parameters & 0x01) != 0 && r.Position < maskEnd)
                            m.userMaskDensity = r.ReadByte();
                    }
                }
                // Any further mask fields, such as a second mask rectangle, are skipped by seeking
                // to the end of the mask data.
                r.Position = maskEnd;
                r.Skip(r.ReadUInt32()); // blending ranges

                // A Pascal string: the length byte plus the text is padded to a multiple of 4. A
                // name of 5 bytes gives (5 + 1) % 4 = 2, so 2 padding bytes follow; a name of 3
                // bytes gives 0.
                int nameLength = r.ReadByte();
                rec.name = Encoding.Default.GetString(r.ReadBytes(nameLength));
                r.Skip((4 - (nameLength + 1) % 4) % 4);

                ReadAdditionalInfo(r, rec, extraEnd);
                r.Position = extraEnd;
                layers.Add(layer);
            }

            // The channel image data follows the records, layer by layer, channel by channel.
            foreach (var layer in layers)
                foreach (var c in layer.channels)
                {
                    // Offsets are assigned as a running position. Each length includes the
                    // compression word that ReadChannel reads first.
                    c.offset = r.Position;
                    r.Position += c.length;
                }
        }

        private void ReadAdditionalInfo(BigEndianReader r, LayerRecord rec, long end)
        {
            // An entry needs at least 12 bytes: signature, key and 4-byte length.
            while (r.Position + 12 <= end)
            {
                var sig = Encoding.ASCII.GetString(r.ReadBytes(4));
                if (sig != "8BIM" && sig != "8B64")
                {
                    // Writers pad the entries; step over padding until the next signature.
                    r.Position -= 3;
                    continue;
                }
                var key = Encoding.ASCII.GetString(r.ReadBytes(4));
                long length = r.ReadUInt32();
                // Jumping to next skips unknown keys, and any part of a known entry that was not
                // read.
                long next = r.Position + length;
                switch (key)
                {
                    case "luni":
                        int chars = r.ReadInt32();
                        // The count is in UTF-16 code units. This name replaces the Pascal name
                        // read from the record, and trailing NULs are trimmed.
                        rec.name = Encoding.BigEndianUnicode.GetString(r.ReadBytes(2 * chars)).TrimEnd('\0');
                        break;
                    case "lyid":
                        rec.lyID = r.ReadInt32();
                        break;
                    case "lsct":
                    case "lsdk":
                        rec.sectionDividerType = r.ReadInt32();
                        break;
                }
                r.Position = next;
            }
        }

        #region Pixel data

        /// <summary>
        /// Alpha starts at 255, so a layer without channel -1 comes out opaque. Math.Max turns a
        /// negative size, from an inverted rectangle, into an empty array.
        /// </summary>
        private static byte[] NewRGBA(int w, int h)
        {
            var rgba = new byte[Math.Max(0, w * h * 4)];
            for (int i = 3; i < rgba.Length; i += 4) rgba[i] = 255;
            return rgba;
        }

        private static void SetPlane(byte[] rgba, byte[] plane, int component)
        {
            // The loop is bounded by both arrays; a short plane leaves the remaining components
            // untouched.
            for (int i = 0; i < plane.Length && i * 4 + component < rgba.Length; i++)
                rgba[i * 4 + component] = plane[i];
        }

        /// <summary>One channel of a layer as 8-bit values.</summary>
        internal byte[] ReadChannel(Stream stream, ChannelInfo c, int w, int h)
        {
            // The reader leaves the caller's stream open when it is dropped.
            var r = new BigEndianReader(stream, true);
            r.Position = c.offset;
            short compression = r.ReadInt16();
            // The compression word is read even for an empty layer, which then yields an empty
            // plane.
            if (w <= 0 || h <= 0) return new byte[0];
            int[] rowCounts = null;
            // PackBits data starts with a byte count for each row: 2 bytes each in PSD, 4 in PSB.
            // A PSD plane of 3 rows has a 6-byte table.
            if (compression == 1)
            {
                rowCounts = new int[h];
                for (int y = 0; y < h; y++) rowCounts[y] = IsPSB ? r.ReadInt32() : r.ReadUInt16();
            }
            return ReadPlane(r, compression, w, h, rowCounts, 0);
        }

        /// <summary>The merged image of the document as RGBA.</summary>
        internal byte[] ReadComposite(Stream stream, out int w, out int h)
        {
            w = fileHeaderSection.width;
            h = fileHeaderSection.height;
            var rgba = NewRGBA(w, h);
            var r = new BigEndianReader(stream, true);
            // The merged image has one compression word for all channels, then the row counts of
            // every channel's rows together, then the planes one after another.
            r.Position = compositeOffset;
            short compression = r.ReadInt16();
            int channels = fileHeaderSection.channels;
            int[] rowCounts = null;
            if (compression == 1)
            {
                // Channel c's row counts start at index c * h. With h = 100, channel 2 uses
                // entries 200 to 299.
                rowCounts = new int[h * channels];
                for (int i = 0; i < rowCounts.Length; i++) rowCounts[i] = IsPSB ? r.ReadInt32() : r.ReadUInt16();
            }
            bool gray = fileHeaderSection.colorMode == 1;
            // At most 4 channels are used. In grayscale, channel 0 fills R, G and B and channel 1
            // fills alpha; otherwise channels 0..3 go to R, G, B and A.
            for (int c = 0; c < channels && c < 4; c++)
            {
                var plane = ReadPlane(r, compression, w, h, rowCounts, c * h);
                if (gray && c == 0) { SetPlane(rgba, plane, 0); SetPlane(rgba, plane, 1); SetPlane(rgba, plane, 2); }
                else if (gray && c == 1) SetPlane(rgba, plane, 3);
                else if (!gray) SetPlane(rgba, plane, c);
            }
            return rgba;
        }

        /// <summary>
        /// Reads one plane, raw or PackBits compressed, and brings it to 8 bits (the high byte of
        /// 16-bit samples, 32-bit samples as floats 0..1).
        /// </summary>
        private byte[] ReadPlane(BigEndianReader r, short compression, int w, int h, int[] rowCounts, int firstRow)
        {
            // Depth 8 gives 1 byte a sample, 16 gives 2 and 32 gives 4. Depths under 8 give 0,
            // which Math.Max lifts to 1.
            int bytesPerSample = Math.Max(1, fileHeaderSection.depth / 8);
            int rowBytes = w * bytesPerSample;
            var data = new byte[rowBytes * h];
            if (compression == 0)
            {
                r.ReadBytes(data.Length).CopyTo(data, 0);
            }
            else if (compression == 1)
            {
                for (int y = 0; y < h; y++)
                    UnpackBits(r.ReadBytes(rowCounts[firstRow + y]), data, y * rowBytes, rowBytes);
            }
            else
            {
                throw new NotSupportedException("PSD: compressed channel data (ZIP) is not supported.");
            }

            // Wider samples are reduced to one byte each.
            if (bytesPerSample == 1) return data;
            var plane = new byte[w * h];
            for (int i = 0; i < plane.Length; i++)
            {
                int o = i * bytesPerSample;
                // The high byte comes first in big-endian order, so 0x8000 becomes 128.
                if (bytesPerSample == 2) plane[i] = data[o];
                else
                {
                    // Reversing the bytes lets BitConverter read the big-endian float on a
                    // little-endian machine. The value is clamped to 0..1 and rounded, so 0.5
                    // gives 127.5 + 0.5 = 128.
                    float f = BitConverter.ToSingle(new[] { data[o + 3], data[o + 2], data[o + 1], data[o] }, 0);
                    plane[i] = (byte)(Math.Max(0f, Math.Min(1f, f)) * 255f + 0.5f);
                }
            }
            return plane;
        }

        /// <summary>
        /// Each header byte n means: 0..127 copies the next n + 1 bytes, -1..-127 repeats the next
        /// byte 1 - n times, and -128 does nothing. For example FE 07 gives 07 07 07. Writing stops
        /// at count bytes or when the source runs out.
        /// </summary>
        private static void UnpackBits(byte[] src, byte[] dst, int offset, int count)
        {
            int i = 0, o = offset, end = offset + count;
            while (i < src.Length && o < end)
            {
                int n = (sbyte)src[i++];
                if (n >= 0)
                {
                    for (int k = 0; k <= n && i < src.Length && o < end; k++) dst[o++] = src[i++];
                }
                else if (n != -128)
                {
                    byte v = i < src.Length ? src[i++] : (byte)0;
                    for (int k = 0; k < 1 - n && o < end; k++) dst[o++] = v;
                }
            }
        }

        #endregion

        /// <summary>Reads the big-endian numbers of the format.</summary>
        private sealed class BigEndianReader : IDisposable
        {
            private readonly Stream s;
            private readonly bool leaveOpen;

            public BigEndianReader(Stream s, bool leaveOpen = false) { this.s = s; this.leaveOpen = leaveOpen; }

            public long Position { get { return s.Position; } set { s.Position = value; } }

            /// <summary>
            /// Loops until n bytes arrive, since Stream.Read may return fewer. A stream that ends
            /// early raises EndOfStreamException.
            /// </summary>
            public byte[] ReadBytes(int n)
            {
                var b = new byte[n];
                int read = 0;
                while (read < n)
                {
                    int k = s.Read(b, read, n - read);
                    if (k <= 0) throw new EndOfStreamException();
                    read += k;
                }
                return b;
            }

            public byte ReadByte() { return ReadBytes(1)[0]; }
            /// <summary>
            /// The most significant byte comes first.
            /// </summary>
            public short ReadInt16() { var b = ReadBytes(2); return (short)(b[0] << 8 | b[1]); }
            /// <summary>
            /// Reinterprets the 16 bits, so FF FF gives 65535 rather than -1.
            /// </summary>
            public ushort ReadUInt16() { return (ushort)ReadInt16(); }
            public int ReadInt32() { var b = ReadBytes(4); return b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]; }
            public uint ReadUInt32() { return (uint)ReadInt32(); }
            /// <summary>
            /// The high 32 bits come first. Both halves are read unsigned, so the low half is not
            /// sign-extended.
            /// </summary>
            public long ReadInt64() { return (long)ReadUInt32() << 32 | ReadUInt32(); }
            /// <summary>
            /// A relative seek, which needs a seekable stream.
            /// </summary>
            public void Skip(long n) { s.Position += n; }

            /// <summary>
            /// The stream is closed only when the reader owns it.
            /// </summary>
            public void Dispose() { if (!leaveOpen) s.Dispose(); }
        }
    }
}
