using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Zalrafen.Remoting4
{
    /// <summary>
    /// Instance id of the Remoting4 protocol. A pipe (render channel) is a number 0..65535 and is
    /// written as that number; a scene instance is its four-letter instance id (A-Z, without the
    /// leading '?'), kept as 0x10000 + the letters in base 26.
    /// </summary>
    [Serializable]
    public struct IID : IEquatable<IID>
    {
        /// <summary>
        /// Splits the single int into two ranges. 0..65535 are pipes; 65536 and above are scenes,
        /// up to 65536 + 26^4 - 1 = 522511 for "ZZZZ".
        /// </summary>
        const int SceneBase = 0x10000;
        readonly int value;

        IID(int value) { this.value = value; }

        /// <summary>
        /// Any negative value counts as invalid and prints as the empty string.
        /// </summary>
        public static readonly IID Invalid = new IID(-1);

        public bool IsPipe => value >= 0 && value < SceneBase;
        public bool IsInvalid => value < 0;

        public static explicit operator int(IID iid) => iid.value;
        /// <summary>
        /// Not validated: any int converts, so range checks belong to the caller.
        /// </summary>
        public static explicit operator IID(int value) => new IID(value);
        public static explicit operator string(IID iid) => iid.ToString();
        public static explicit operator IID(string s)
        {
            IID iid;
            if (!TryFromString(s, out iid)) throw new FormatException("Invalid IID: " + s);
            return iid;
        }

        public static bool TryFromString(string s, out IID iid)
        {
            iid = Invalid;
            if (string.IsNullOrEmpty(s)) return false;
            int n;
            // The first character picks the form. A leading digit means a pipe number, so "1ABC"
            // fails the numeric parse and never reaches the letter path.
            if (char.IsDigit(s[0]))
            {
                // NumberStyles.None rejects signs and surrounding whitespace, and overflow also
                // returns false. Values of 65536 or more are refused so a number can never alias a
                // scene id.
                if (!int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out n) || n >= SceneBase) return false;
                iid = new IID(n);
                return true;
            }
            // Exactly four letters, case-insensitive. For example "AAAB" gives 65536 + 1 = 65537
            // and "aaab" gives the same.
            if (s.Length != 4) return false;
            n = 0;
            foreach (var c in s.ToUpperInvariant())
            {
                if (c < 'A' || c > 'Z') return false;
                n = n * 26 + (c - 'A');
            }
            iid = new IID(SceneBase + n);
            return true;
        }

        public override string ToString()
        {
            if (value < 0) return "";
            if (IsPipe) return value.ToString(CultureInfo.InvariantCulture);
            var chars = new char[4];
            int n = value - SceneBase;
            // Inverse of the letter path, filled from the last letter. 65537 gives n = 1, which
            // becomes "AAAB".
            for (int i = 3; i >= 0; i--) { chars[i] = (char)('A' + n % 26); n /= 26; }
            return new string(chars);
        }

        public bool Equals(IID other) => value == other.value;
        public override bool Equals(object obj) => obj is IID && Equals((IID)obj);
        public override int GetHashCode() => value;
    }

    /// <summary>Frame rate as Numerator/Denominator frames per second (e.g. 25000/1000, 30000/1001); one tick is one frame.</summary>
    [Serializable]
    public class Timebase
    {
        public Timebase(long numerator, long denominator) { Numerator = numerator; Denominator = denominator; }

        public long Numerator { get; }
        public long Denominator { get; }

        /// <summary>
        /// The ticks are converted to double before multiplying, so the long values cannot
        /// overflow. At 25000/1000, 25 ticks take 1.0 s; at 30000/1001, 30 ticks take 1.001 s.
        /// </summary>
        public double ToSeconds(long ticks) => (double)ticks * Denominator / Numerator;
    }

    public enum MachineMode
    {
        /// <summary>
        /// Design is an alias with Designer's value. Editor and later members number on from it, so
        /// inserting a member here renumbers everything after it.
        /// </summary>
        Standalone, Designer, Design = Designer, Editor, Player, Project, Preview, Render, Master, Slave, Client, Adapter,
        BatchRenderer, Battle, DesktopVirtual, EngineClient, VPR
    }

    [Flags]
    public enum PortFlags
    {
        /// <summary>
        /// Each member is a distinct bit so values combine. A new member needs the next unused
        /// power of two.
        /// </summary>
        None = 0, ReadOnly = 1, Locked = 2, Embedded = 4, Private = 8, ForceStoreContent = 16, Templates = 32
    }

    [Flags]
    public enum TransitionOptions
    {
        None = 0, DisableAnimations = 1, RecallAttributesOnly = 2, ReleaseOnEmpty = 4, Release = 8, Deactivate = 16,
        WithDeactivation = 32, ForceModelReset = 64, IgnoreCurrentState = 128, JumpIn = 256, JumpOut = 512, Scrub = 1024,
        SingleTake = 2048
    }

    [Flags]
    public enum LoadFlags
    {
        None = 0, New = 1, Existing = 2, CreateInstance = 4, LoadFile = 8, LoadIfAvailable = 16, NotPersistent = 32,
        ExcludeBusy = 64, IfLoadedAsyncResult = 128, PreventPorts = 256, PreventSceneUsers = 512
    }

    /// <summary>
    /// Numbered implicitly from 0, so reordering or inserting changes the numeric value of every
    /// later code.
    /// </summary>
    public enum ServerErrorCode
    {
        Unexpected = 0, UnknownError, Internal, InternalServerError, InternalProtocolError, ProtocolVersionNotSupported,
        RequestError, InvalidAddress, InvalidIID, MissingIID, Unknown_IID, InvalidOperation, InvalidParameter,
        ArgumentInvalid, InvalidPath, FileDoesNotExist, NotReady, RendererNotReady, NotSupported, Busy, Cancelled,
        Template_Cancelled, Templates_Cancelled, CueFailed, TakeFailed, TakeIDInvalid, DataItemReadOnly, SceneModelNotFound,
        PortNotFound, Port_NotFound, InvalidPort, Port_WrongMethodParams, Port_WrongTypeP, PipelineError, PipelineInactive
    }

    public enum LogLevel { None, Error, Warning, Info, Debug }

    public enum PipeMode { NONE, DIRECT_X, DIRECT_X_SHARED, SHARED_SURFACE, RENDER_TO_DISK }

    /// <summary>An object that can describe itself as metadata (a scene: its scene model).</summary>
    public interface IMetadata
    {
        bool WriteMetaData(Stream strm);
    }

    /// <summary>
    /// Metadata appended to a file (a scene archive): the metadata bytes, their length as 8 bytes
    /// little-endian, then the 4 bytes "ZMD1".
    /// </summary>
    public static class Metadata
    {
        static readonly byte[] Magic = Encoding.ASCII.GetBytes("ZMD1");

        /// <summary>Appends obj's metadata at the stream's position; size gets the bytes written.</summary>
        public static void WriteMetadata(IMetadata obj, Stream strm, ref long size)
        {
            // The metadata is buffered first because its length must be known to write the
            // trailer.
            var ms = new MemoryStream();
            // On a null obj or a false return nothing reaches strm and size keeps its old value.
            if (obj == null || !obj.WriteMetaData(ms)) return;
            ms.WriteTo(strm);
            strm.Write(BitConverter.GetBytes(ms.Length), 0, 8);
            strm.Write(Magic, 0, Magic.Length);
            // Trailer is 8 length bytes plus 4 magic bytes. For example 100 metadata bytes give
            // size 112.
            size = ms.Length + 12;
        }

        /// <summary>The metadata at the end of a seekable stream, or null if it has none.</summary>
        public static Stream GetMetadataStream(Stream strm)
        {
            // The 12-byte trailer is the minimum. Shorter or non-seekable streams have no
            // metadata.
            if (strm == null || !strm.CanSeek || strm.Length < 12) return null;
            var tail = new byte[12];
            strm.Seek(-12, SeekOrigin.End);
            if (strm.Read(tail, 0, 12) != 12 || Encoding.ASCII.GetString(tail, 8, 4) != "ZMD1") return null;
            long len = BitConverter.ToInt64(tail, 0);
            // A stored length that is negative or larger than the bytes before the trailer is
            // treated as no metadata.
            if (len < 0 || len > strm.Length - 12) return null;
            var data = new byte[len];
            strm.Seek(-12 - len, SeekOrigin.End);
            int read = 0, n;
            while (read < len && (n = strm.Read(data, read, (int)len - read)) > 0) read += n;
            // A short read returns null instead of partial data. The result is a read-only
            // MemoryStream over the copied bytes.
            return read == len ? new MemoryStream(data, false) : null;
        }
    }

    /// <summary>Arrays as comma separated values in invariant culture; a value holding ',' or '"' is quoted, '"' doubled.</summary>
    public static class ArrayCsvTypeConverter<T>
    {
        public static string ToInvariantString(T[] values)
        {
            if (values == null) return null;
            var conv = TypeDescriptor.GetConverter(typeof(T));
            return string.Join(",", values.Select(v =>
            {
                // A null value or a null conversion result is written as an empty field.
                var s = conv.ConvertToInvariantString(v) ?? "";
                return s.IndexOfAny(new[] { ',', '"' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
            }));
        }

        public static T[] FromInvariantString(string csv)
        {
            if (csv == null) return null;
            var conv = TypeDescriptor.GetConverter(typeof(T));
            var items = new List<T>();
            var sb = new StringBuilder();
            // Empty input gives an empty array. Otherwise the last field is always added, so "a,"
            // yields two items, the second converted from "".
            bool quoted = false, any = csv.Length > 0;
            for (int i = 0; i < csv.Length; i++)
            {
                char c = csv[i];
                if (quoted)
                {
                    // Inside quotes a doubled quote is one literal '"'. A single quote ends
                    // quoting, and a quote outside quotes starts it, so a"b"c reads as abc.
                    if (c == '"' && i + 1 < csv.Length && csv[i + 1] == '"') { sb.Append('"'); i++; }
                    else if (c == '"') quoted = false;
                    else sb.Append(c);
                }
                else if (c == '"') quoted = true;
                else if (c == ',') { items.Add((T)conv.ConvertFromInvariantString(sb.ToString())); sb.Clear(); }
                else sb.Append(c);
            }
            if (any) items.Add((T)conv.ConvertFromInvariantString(sb.ToString()));
            return items.ToArray();
        }
    }

    public static class Cluster
    {
        public const int DEFAULT_PORT = 19210;
    }
}
