/*
 * Encodes and decodes OSC-style packets for the remoting protocol. OscWriter builds messages and
 * bundles in one growing memory stream: it buffers each element's type tags and arguments apart
 * until EndElement writes address, tags and arguments in wire order, and it back-fills int32 size
 * fields from a stack of saved positions. OscMessage goes the other way: it checks a segment's
 * length prefix, then recursively parses bundles, messages and '['…']' arrays into nested element
 * lists. Writer calls must follow the Begin/End order its summary describes, since the size stack
 * and open-element state depend on it. A JSON serialization helper and two folder paths complete
 * the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

// The OSC-like wire format of the Remoting4 protocol (OSC 1.0 style: big-endian, strings and blobs
// padded to 4 bytes, bundles "#bundle" + 8-byte time tag, arrays as '[' … ']' type tags). On a stream
// every packet is preceded by its length as a big-endian int32.
namespace Zalrafen.Remoting4.Internal
{
    public enum OscMessageType { Message, Bundle, Array }

    public class OscMalformedDataException : Exception
    {
        public OscMalformedDataException(string message) : base(message) { }
    }

    /// <summary>A piece of a byte array.</summary>
    public struct OscDataSegment
    {
        public OscDataSegment(byte[] data, int offset, int count) { Data = data; Offset = offset; Count = count; }
        public byte[] Data { get; }
        public int Offset { get; }
        public int Count { get; }
        /// <summary>
        /// A default OscDataSegment has null Data and so counts as empty.
        /// </summary>
        public bool IsEmpty => Data == null || Count == 0;
    }

    /// <summary>What both the OSC writer and the JSON writer of a response offer to a value writer callback.</summary>
    public interface IArrayWriter
    {
        bool IsJson();
        void WriteJsonObject(object jToken);
        /// <summary>elementTypeTags: the type tags of one array element, e.g. "si".</summary>
        void BeginArray(string oscElementTypeTags);
        void BeginArrayElement();
        void EndArrayElement();
        void EndArray();
        void WriteInt32(int value);
        void WriteSingle(float value);
        void WriteString(string str);
        void WriteNull();
    }

    /// <summary>
    /// Writes packets: BeginPacket, then either one element (BeginElement … EndElement) or a bundle
    /// (BeginBundle, elements, EndBundle), then EndPacket. With framed, each packet gets its length in front.
    /// </summary>
    public class OscWriter : IArrayWriter
    {
        /// <summary>
        /// When true, BeginPacket and EndPacket wrap each packet in a big-endian int32 length.
        /// </summary>
        readonly bool framed;
        readonly MemoryStream output = new MemoryStream();
        readonly Stack<long> sizeMarks = new Stack<long>();   // positions of int32 size fields to fill in
        /// <summary>
        /// Above zero, every element and nested bundle written gets its own size field, as bundle
        /// content requires.
        /// </summary>
        int bundleDepth;
        /// <summary>
        /// A non-null address marks an open element; tags starts with ',' and args holds encoded
        /// arguments until EndElement, because the tag string must precede the arguments on the
        /// wire.
        /// </summary>
        string address;
        StringBuilder tags;
        MemoryStream args;

        public OscWriter(bool framed) { this.framed = framed; }

        /// <summary>Bytes written so far.</summary>
        public int Filled => (int)output.Length;

        public OscWriter BeginPacket()
        {
            if (framed) BeginSized();
            return this;
        }

        public OscWriter EndPacket()
        {
            if (framed) EndSized();
            return this;
        }

        public OscWriter BeginBundle(long timeTag)
        {
            // A nested bundle is itself a bundle element and needs a size field; the outermost
            // bundle relies on the packet frame, if any.
            if (bundleDepth > 0) BeginSized();
            WritePadded(output, Encoding.ASCII.GetBytes("#bundle"), true);
            // The time tag goes out as 8 big-endian bytes.
            WriteBE(output, BitConverter.GetBytes(timeTag));
            bundleDepth++;
            return this;
        }

        public OscWriter EndBundle()
        {
            if (bundleDepth == 0) throw new InvalidOperationException("No bundle begun");
            bundleDepth--;
            // Closes only the size field that a nested BeginBundle opened; the outermost bundle
            // opened none.
            if (bundleDepth > 0) EndSized();
            return this;
        }

        public OscWriter BeginElement(string address)
        {
            if (this.address != null) throw new InvalidOperationException("Element not ended");
            // A null address becomes "", so a null address keeps meaning "no element open".
            this.address = address ?? "";
            tags = new StringBuilder(",");
            args = new MemoryStream();
            return this;
        }

        public OscWriter EndElement()
        {
            if (address == null) throw new InvalidOperationException("No element begun");
            // Inside a bundle the size field must come before the address, and EndSized must run
            // after the arguments so the size covers all three parts.
            if (bundleDepth > 0) BeginSized();
            WriteString(output, address);
            WriteString(output, tags.ToString());
            args.WriteTo(output);
            if (bundleDepth > 0) EndSized();
            address = null; tags = null; args = null;
            return this;
        }

        /// <summary>
        /// GetBuffer returns the stream's underlying array, which can be longer than what was
        /// written; Count limits the segment to the written bytes.
        /// </summary>
        public OscDataSegment Close() => new OscDataSegment(output.GetBuffer(), 0, (int)output.Length);

        public OscWriter WriteInt32(int value) { Tag('i'); WriteBE(args, BitConverter.GetBytes(value)); return this; }
        public OscWriter WriteInt64(long value) { Tag('h'); WriteBE(args, BitConverter.GetBytes(value)); return this; }
        public OscWriter WriteSingle(float value) { Tag('f'); WriteBE(args, BitConverter.GetBytes(value)); return this; }
        public OscWriter WriteDouble(double value) { Tag('d'); WriteBE(args, BitConverter.GetBytes(value)); return this; }
        /// <summary>
        /// A null string is written as tag 'N' with no argument bytes, so the reader gets null
        /// back.
        /// </summary>
        public OscWriter WriteString(string value) { if (value == null) return WriteNull(); Tag('s'); WriteString(args, value); return this; }
        public OscWriter WriteBoolean(bool value) { Tag(value ? 'T' : 'F'); return this; }
        public OscWriter WriteNull() { Tag('N'); return this; }
        public OscWriter WriteBlob(byte[] value)
        {
            if (value == null) return WriteNull();
            Tag('b');
            // A blob is an int32 length, then unterminated bytes padded to 4: for example, 5 bytes
            // take 4 + 8 = 12 bytes in args.
            WriteBE(args, BitConverter.GetBytes(value.Length));
            WritePadded(args, value, false);
            return this;
        }

        /// <summary>Writes a value by its type: numbers, strings, bools, null, byte[] as blob, enums as int32,
        /// other arrays as OSC arrays; anything else as its string.</summary>
        public OscWriter WriteValue(object value)
        {
            switch (value)
            {
                case null: return WriteNull();
                case int i: return WriteInt32(i);
                // unchecked keeps the bits: 4294967295 becomes -1, and the reader returns an int,
                // not a uint.
                case uint u: return WriteInt32(unchecked((int)u));
                case short s: return WriteInt32(s);
                case ushort us: return WriteInt32(us);
                case byte b: return WriteInt32(b);
                case long l: return WriteInt64(l);
                case float f: return WriteSingle(f);
                case double d: return WriteDouble(d);
                case bool bo: return WriteBoolean(bo);
                case string str: return WriteString(str);
                // byte[] and enums are matched before the general Array case, so they become a
                // blob and an int32 rather than OSC arrays.
                case byte[] blob: return WriteBlob(blob);
                case System.Enum e: return WriteInt32(Convert.ToInt32(e));
                // Brackets carry no argument bytes; recursion nests brackets for nested arrays,
                // and each item is tagged by its own runtime type.
                case Array arr:
                    Tag('[');
                    foreach (var o in arr) WriteValue(o);
                    Tag(']');
                    return this;
                // The invariant culture keeps the text independent of the locale, so 1.5m becomes
                // "1.5".
                default: return WriteString(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        bool IArrayWriter.IsJson() => false;
        /// <summary>
        /// A JSON token is written as its string form; a null token becomes 'N'.
        /// </summary>
        void IArrayWriter.WriteJsonObject(object jToken) => WriteString(jToken?.ToString());
        /// <summary>
        /// BeginArray and BeginArrayElement both open '[', so each element becomes an inner array
        /// inside the outer one.
        /// </summary>
        void IArrayWriter.BeginArray(string oscElementTypeTags) => Tag('[');
        void IArrayWriter.BeginArrayElement() => Tag('[');
        void IArrayWriter.EndArrayElement() => Tag(']');
        void IArrayWriter.EndArray() => Tag(']');
        void IArrayWriter.WriteInt32(int value) => WriteInt32(value);
        void IArrayWriter.WriteSingle(float value) => WriteSingle(value);
        void IArrayWriter.WriteString(string str) => WriteString(str);
        void IArrayWriter.WriteNull() => WriteNull();

        void Tag(char c)
        {
            // Every argument and bracket write needs an open element; outside
            // BeginElement…EndElement this throws.
            if (tags == null) throw new InvalidOperationException("No element begun");
            tags.Append(c);
        }

        void BeginSized()
        {
            // Writes a 4-byte zero placeholder; the stack lets nested sizes close in last-in,
            // first-out order.
            sizeMarks.Push(output.Position);
            output.Write(new byte[4], 0, 4);
        }

        void EndSized()
        {
            long mark = sizeMarks.Pop(), end = output.Position;
            output.Position = mark;
            // The size excludes the field itself: mark 0 and end 20 give 16.
            WriteBE(output, BitConverter.GetBytes((int)(end - mark - 4)));
            output.Position = end;
        }

        internal static void WriteBE(Stream s, byte[] bytes)
        {
            // BitConverter yields platform byte order, so reversal on little-endian machines gives
            // big-endian; the array is reversed in place, and every caller passes a fresh array
            // from GetBytes.
            if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
            s.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Padding counts UTF-8 bytes, so a non-ASCII character can take more than one byte.
        /// </summary>
        static void WriteString(Stream s, string str) => WritePadded(s, Encoding.UTF8.GetBytes(str), true);

        /// <summary>Writes bytes (and a terminating 0 for strings), then 0s up to a multiple of 4.</summary>
        static void WritePadded(Stream s, byte[] bytes, bool terminate)
        {
            s.Write(bytes, 0, bytes.Length);
            int len = bytes.Length + (terminate ? 1 : 0);
            // "abc": len is 4 and pad is 0 + 1, giving 4 bytes; "abcd": len is 5 and pad is 3 + 1,
            // giving 8; a 5-byte blob gets a pad of 3.
            int pad = (4 - len % 4) % 4 + (terminate ? 1 : 0);
            s.Write(new byte[pad], 0, pad);
        }
    }

    /// <summary>
    /// A message, bundle or array read from a framed packet. A message's Elements are its arguments;
    /// a bundle's are its messages (and nested bundles). Read from a segment, the top-level message or
    /// bundle, and each message in a bundle, gets one more element: its length in bytes with the size
    /// field, as uint, so the reader knows how far to go on.
    /// </summary>
    public class OscMessage
    {
        /// <summary>
        /// Holds arguments, nested arrays or bundle members, plus the trailing uint length where
        /// the summary says so.
        /// </summary>
        readonly List<object> elements = new List<object>();

        OscMessage(OscMessageType type) { MessageType = type; }

        /// <summary>Reads the framed packet at the start of segment; IncompleteData if it isn't all there yet.</summary>
        public OscMessage(OscDataSegment segment)
        {
            // With fewer than 4 bytes the size is unknown, so the caller has to wait for more
            // data.
            if (segment.Count < 4) { IncompleteData = true; return; }
            int size = ReadInt32(segment.Data, segment.Offset);
            if (size < 0) throw new OscMalformedDataException("Negative packet size");
            // The packet is incomplete when fewer than size bytes follow the prefix; nothing is
            // parsed then.
            if (segment.Count - 4 < size) { IncompleteData = true; return; }
            var p = Parse(segment.Data, segment.Offset + 4, size);
            MessageType = p.MessageType; Address = p.Address; TimeTag = p.TimeTag;
            elements.AddRange(p.elements);
            // The length includes the 4-byte prefix so the caller can advance by it: size 12 gives
            // 16. It is added after the parsed elements, for bundles as well.
            elements.Add((uint)(size + 4));
        }

        public OscMessageType MessageType { get; private set; }
        public string Address { get; private set; }
        public long TimeTag { get; private set; }
        public bool IncompleteData { get; }
        public IList<object> Elements => elements;

        /// <summary>An array whose items all have one simple type becomes a typed array (int[], string[] …).</summary>
        public bool TryGetSimpleArray(out object array)
        {
            array = null;
            if (MessageType != OscMessageType.Array) return false;
            var types = elements.Select(e => e?.GetType()).Distinct().ToList();
            // Null items or nested OscMessage items make it fail; an empty array gives an
            // object[0] and returns true.
            if (types.Count > 1 || types.Count == 1 && (types[0] == null || types[0] == typeof(OscMessage))) return false;
            var t = types.Count == 1 ? types[0] : typeof(object);
            var a = Array.CreateInstance(t, elements.Count);
            for (int i = 0; i < a.Length; i++) a.SetValue(elements[i], i);
            array = a;
            return true;
        }

        static OscMessage Parse(byte[] d, int pos, int count)
        {
            int end = pos + count;
            // 16 bytes are needed: 8 for "#bundle\0" and 8 for the time tag.
            if (count >= 16 && Encoding.ASCII.GetString(d, pos, 8) == "#bundle\0")
            {
                var b = new OscMessage(OscMessageType.Bundle) { TimeTag = ReadInt64(d, pos + 8) };
                pos += 16;
                while (pos < end)
                {
                    if (end - pos < 4) throw new OscMalformedDataException("Truncated bundle element");
                    int size = ReadInt32(d, pos);
                    // A member may not claim more bytes than remain after its size field.
                    if (size < 0 || size > end - pos - 4) throw new OscMalformedDataException("Bad bundle element size");
                    var el = Parse(d, pos + 4, size);
                    // Only messages get the trailing length; nested bundles do not.
                    if (el.MessageType == OscMessageType.Message) el.elements.Add((uint)(size + 4));
                    b.elements.Add(el);
                    pos += 4 + size;
                }
                return b;
            }
            var m = new OscMessage(OscMessageType.Message) { Address = ReadString(d, ref pos, end) };
            // A message with only an address and no tag string is accepted with no elements.
            if (pos >= end) return m;
            var tags = ReadString(d, ref pos, end);
            if (tags.Length == 0 || tags[0] != ',') throw new OscMalformedDataException("Type tags missing");
            var stack = new Stack<OscMessage>();
            var cur = m;
            foreach (var t in tags.Substring(1))
            {
                switch (t)
                {
                    case 'i': Need(pos, 4, end); cur.elements.Add(ReadInt32(d, pos)); pos += 4; break;
                    case 'h': Need(pos, 8, end); cur.elements.Add(ReadInt64(d, pos)); pos += 8; break;
                    // The bits are read big-endian into an int, then reinterpreted through
                    // platform-order bytes both ways, so the float does not depend on machine
                    // endianness.
                    case 'f': Need(pos, 4, end); cur.elements.Add(BitConverter.ToSingle(BitConverter.GetBytes(ReadInt32(d, pos)), 0)); pos += 4; break;
                    case 'd': Need(pos, 8, end); cur.elements.Add(BitConverter.Int64BitsToDouble(ReadInt64(d, pos))); pos += 8; break;
                    case 's': cur.elements.Add(ReadString(d, ref pos, end)); break;
                    case 'b':
                        Need(pos, 4, end);
                        int n = ReadInt32(d, pos); pos += 4;
                        if (n < 0) throw new OscMalformedDataException("Negative blob size");
                        Need(pos, n, end);
                        var blob = new byte[n]; Buffer.BlockCopy(d, pos, blob, 0, n);
                        // Blob data is padded to 4 bytes: n = 5 advances pos by 8.
                        cur.elements.Add(blob); pos += (n + 3) & ~3;
                        break;
                    case 'T': cur.elements.Add(true); break;
                    case 'F': cur.elements.Add(false); break;
                    case 'N': cur.elements.Add(null); break;
                    case '[':
                        var arr = new OscMessage(OscMessageType.Array);
                        // Tags after '[' fill arr until the matching ']'; arr itself is one
                        // element of its parent.
                        cur.elements.Add(arr); stack.Push(cur); cur = arr;
                        break;
                    case ']':
                        if (stack.Count == 0) throw new OscMalformedDataException("Unbalanced ']'");
                        cur = stack.Pop();
                        break;
                    default: throw new OscMalformedDataException("Unknown type tag '" + t + "'");
                }
            }
            // Every '[' has to be closed before the tag string ends.
            if (stack.Count != 0) throw new OscMalformedDataException("Unbalanced '['");
            return m;
        }

        static void Need(int pos, int n, int end)
        {
            if (end - pos < n) throw new OscMalformedDataException("Truncated argument");
        }

        /// <summary>
        /// A first byte of 128 or more gives a negative int, which is why the size checks reject
        /// negative values.
        /// </summary>
        static int ReadInt32(byte[] d, int pos) => (d[pos] << 24) | (d[pos + 1] << 16) | (d[pos + 2] << 8) | d[pos + 3];
        /// <summary>
        /// The cast to uint stops the low word from sign-extending over the high word.
        /// </summary>
        static long ReadInt64(byte[] d, int pos) => ((long)ReadInt32(d, pos) << 32) | (uint)ReadInt32(d, pos + 4);

        static string ReadString(byte[] d, ref int pos, int end)
        {
            // The terminator is searched for only up to end, so a zero beyond the packet does not
            // count.
            int z = Array.IndexOf(d, (byte)0, pos, end - pos);
            if (z < 0) throw new OscMalformedDataException("Unterminated string");
            var s = Encoding.UTF8.GetString(d, pos, z - pos);
            // The text plus its terminator is rounded up to 4: "abc" advances 4 and "abcd"
            // advances 8.
            pos += (z - pos + 1 + 3) & ~3;
            if (pos > end) throw new OscMalformedDataException("Truncated string");
            return s;
        }
    }

    public static class JSON
    {
        /// <summary>
        /// Uses Newtonsoft's JsonConvert with default settings; indented only chooses the
        /// Formatting.
        /// </summary>
        public static string Serialize(object value, bool indented)
            => Newtonsoft.Json.JsonConvert.SerializeObject(value, indented ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None);
    }

    public static class IOConstants
    {
        /// <summary>
        /// Both folders sit under the path constant of Kernel.IO.IOConstants and are computed once,
        /// when this type is first used.
        /// </summary>
        public static readonly string LOGS = Path.Combine(Kernel.IO.IOConstants.ZALRAFEN_APP_DATA_PATH, "Logs");
        public static readonly string RIME = Path.Combine(Kernel.IO.IOConstants.ZALRAFEN_APP_DATA_PATH, "Rime");
    }
}
