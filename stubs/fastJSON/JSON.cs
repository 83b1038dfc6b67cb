// Stand-in for the fastJSON library (namespace fastJSON) whose source the kernel carried in part
// (Zalrafen.Kernel/src/fastJSON/JSON.cs): only the members the kernel calls. The work is handed on to
// Newtonsoft.Json; parsed text comes back as fastJSON gives it: Dictionary<string, object>,
// List<object>, string, long, double, bool or null.
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace fastJSON
{
    /// <summary>Options of the JSON writer.</summary>
    public sealed class JSONParameters
    {
        /// <summary>
        /// This stub's writer reads only SerializeNullValues and UseEscapedUnicode and ignores
        /// every other option here, unlike fastJSON, whose writer acts on them (UseExtensions, for
        /// one, adds type information to its output).
        /// </summary>
        public bool EnableAnonymousTypes { get; set; }
        public bool IgnoreCaseOnDeserialize { get; set; }
        public bool SerializeNullValues { get; set; } = true;
        public bool ShowReadOnlyProperties { get; set; }
        public bool UseEscapedUnicode { get; set; } = true;
        public bool UseExtensions { get; set; }
        public bool UseFastGuid { get; set; }
        public bool UseOptimizedDatasetSchema { get; set; }
        public bool UsingGlobalTypes { get; set; }
    }

    public sealed class JSON
    {
        public static readonly JSON Instance = new JSON();

        JSON() { }

        /// <summary>Parses <paramref name="json"/> into dictionaries, lists and plain values.</summary>
        public object Parse(string json)
        {
            var settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double };
            return ToPlain(JsonConvert.DeserializeObject<JToken>(json, settings));
        }

        public string ToJSON(object obj)
        {
            return ToJSON(obj, new JSONParameters());
        }

        public string ToJSON(object obj, JSONParameters param)
        {
            return Write(obj, param, Formatting.None);
        }

        public string ToNiceJSON(object obj, JSONParameters param)
        {
            return Write(obj, param, Formatting.Indented);
        }

        /// <summary>
        /// The output comes from Newtonsoft.Json's serializer, not fastJSON's writer, so member
        /// naming and layout follow Newtonsoft's rules.
        /// </summary>
        static string Write(object obj, JSONParameters param, Formatting formatting)
        {
            var settings = new JsonSerializerSettings
            {
                Formatting = formatting,
                NullValueHandling = param.SerializeNullValues ? NullValueHandling.Include : NullValueHandling.Ignore,
                StringEscapeHandling = param.UseEscapedUnicode ? StringEscapeHandling.EscapeNonAscii : StringEscapeHandling.Default,
                Culture = CultureInfo.InvariantCulture,
            };
            return JsonConvert.SerializeObject(obj, settings);
        }

        static object ToPlain(JToken token)
        {
            if (token == null) return null;
            switch (token.Type)
            {
                case JTokenType.Object:
                    var d = new Dictionary<string, object>();
                    foreach (var p in (JObject)token) d[p.Key] = ToPlain(p.Value);
                    return d;
                case JTokenType.Array:
                    var l = new List<object>();
                    foreach (var t in (JArray)token) l.Add(ToPlain(t));
                    return l;
                case JTokenType.Integer:
                    return Convert.ToInt64(((JValue)token).Value, CultureInfo.InvariantCulture);
                case JTokenType.Float:
                    return Convert.ToDouble(((JValue)token).Value, CultureInfo.InvariantCulture);
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                default:
                    return ((JValue)token).Value;
            }
        }
    }

    /// <summary>Member getters of the serializer (src/fastJSON/JSON.cs keeps one per member).</summary>
    internal sealed class Reflection
    {
        public delegate object GenericGetter(object obj);
    }
}
