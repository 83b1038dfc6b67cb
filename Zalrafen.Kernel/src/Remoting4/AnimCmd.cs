using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Zalrafen.Remoting4
{
    /// <summary>One step of an animation command batch.</summary>
    public abstract class AnimCmdBase
    {
        internal abstract string Format();
    }

    /// <summary>Jump to a state.</summary>
    public class AnimCmdState : AnimCmdBase
    {
        public AnimCmdState(int state) { State = state; }
        public int State { get; }
        internal override string Format() => "S" + State.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Play a connection (negative: backward). SpeedPosition &gt; 0 is a speed; 0 or less is a relative
    /// position, negated, that the connection is scrubbed to, then played on with Speed (null: snap).
    /// </summary>
    public class AnimCmdConnection : AnimCmdBase
    {
        public AnimCmdConnection(int connection, double speedPosition, double? speed = null)
        {
            Connection = connection; SpeedPosition = speedPosition; Speed = speed;
        }
        public int Connection { get; }
        public double SpeedPosition { get; }
        public double? Speed { get; }
        internal override string Format() => "C" + Connection.ToString(CultureInfo.InvariantCulture) + ":" + SpeedPosition.ToString("R", CultureInfo.InvariantCulture)
            + (Speed.HasValue ? ":" + Speed.Value.ToString("R", CultureInfo.InvariantCulture) : "");
    }

    /// <summary>Wait Timeout seconds; a timeout of 0 waits for a PROCEED.</summary>
    public class AnimCmdWait : AnimCmdBase
    {
        public AnimCmdWait(double timeout) { Timeout = timeout; }
        public double Timeout { get; }
        internal override string Format() => "W" + Timeout.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>Route to a state along the shortest way, waiting Timeout seconds between the legs.</summary>
    public class AnimCmdRoute : AnimCmdBase
    {
        public AnimCmdRoute(int state, double? timeout = null) { State = state; Timeout = timeout; }
        public int State { get; }
        public double? Timeout { get; }
        internal override string Format() => "R" + State.ToString(CultureInfo.InvariantCulture)
            + (Timeout.HasValue ? ":" + Timeout.Value.ToString("R", CultureInfo.InvariantCulture) : "");
    }

    /// <summary>
    /// A list of animation commands run one after another. Text form: commands separated by ';':
    /// S&lt;state&gt;, C&lt;connection&gt;:&lt;speedPosition&gt;[:&lt;speed&gt;], W&lt;seconds&gt;, R&lt;state&gt;[:&lt;timeout&gt;].
    /// </summary>
    [TypeConverter(typeof(AnimCmdBatchConverter))]
    public class AnimCmdBatch
    {
        /// <summary>The value that lets a batch waiting in an AnimCmdWait with timeout 0 go on.</summary>
        public const string PROCEED = "PROCEED";

        readonly AnimCmdBase[] cmds;

        public AnimCmdBatch(AnimCmdBase[] cmds) { this.cmds = cmds ?? new AnimCmdBase[0]; }

        public int Count => cmds.Length;
        public AnimCmdBase this[int index] => cmds[index];
        public AnimCmdBase[] ToArray() => (AnimCmdBase[])cmds.Clone();

        public override string ToString() => string.Join(";", cmds.Select(c => c.Format()));

        public static AnimCmdBatch Parse(string s)
        {
            var list = new List<AnimCmdBase>();
            foreach (var part in s.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var p = part.Trim();
                if (p.Length < 2) throw new FormatException("Invalid animation command: " + p);
                var a = p.Substring(1).Split(':').Select(x => double.Parse(x, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
                switch (char.ToUpperInvariant(p[0]))
                {
                    case 'S': list.Add(new AnimCmdState((int)a[0])); break;
                    case 'C': list.Add(new AnimCmdConnection((int)a[0], a.Length > 1 ? a[1] : 1, a.Length > 2 ? a[2] : (double?)null)); break;
                    case 'W': list.Add(new AnimCmdWait(a[0])); break;
                    case 'R': list.Add(new AnimCmdRoute((int)a[0], a.Length > 1 ? a[1] : (double?)null)); break;
                    default: throw new FormatException("Invalid animation command: " + p);
                }
            }
            return new AnimCmdBatch(list.ToArray());
        }
    }

    public class AnimCmdBatchConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) => sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
            => value is string ? AnimCmdBatch.Parse((string)value) : base.ConvertFrom(context, culture, value);
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
            => destinationType == typeof(string) && value is AnimCmdBatch ? value.ToString() : base.ConvertTo(context, culture, value, destinationType);
    }

    /// <summary>Escaping of strings in JSON style (backslash escapes).</summary>
    public static class StringEncoding
    {
        /// <summary>
        /// Escapes '\\', the quote character, control characters and, when escapeSeparator, the separator
        /// ('\0': none); asciiOnly escapes all above 127 as \uXXXX; addQuotes puts the quote around the result.
        /// </summary>
        public static string Encode(string value, char quote, char separator, bool addQuotes, bool asciiOnly, bool escapeSeparator)
        {
            var sb = new StringBuilder();
            if (addQuotes) sb.Append(quote);
            foreach (var c in value ?? "")
            {
                switch (c)
                {
                    case '\\': sb.Append(@"\\"); continue;
                    case '\n': sb.Append(@"\n"); continue;
                    case '\r': sb.Append(@"\r"); continue;
                    case '\t': sb.Append(@"\t"); continue;
                    case '\b': sb.Append(@"\b"); continue;
                    case '\f': sb.Append(@"\f"); continue;
                }
                if (c == quote && c != '\0') sb.Append('\\').Append(c);
                else if (c < ' ' || (asciiOnly && c > 127) || (escapeSeparator && separator != '\0' && c == separator)) sb.AppendFormat(CultureInfo.InvariantCulture, "\\u{0:x4}", (int)c);
                else sb.Append(c);
            }
            if (addQuotes) sb.Append(quote);
            return sb.ToString();
        }

        /// <summary>Reverses Encode: takes off the surrounding quote characters, if there, and resolves the escapes.</summary>
        public static string Decode(string value, char quote)
        {
            if (value == null) return null;
            if (value.Length >= 2 && value[0] == quote && value[value.Length - 1] == quote) value = value.Substring(1, value.Length - 2);
            var sb = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                var c = value[i];
                if (c != '\\' || i + 1 >= value.Length) { sb.Append(c); continue; }
                c = value[++i];
                switch (c)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 < value.Length) { sb.Append((char)int.Parse(value.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture)); i += 4; }
                        else sb.Append('u');
                        break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }
    }
}
