/*
 * Turns a response's argument list into JSON text for HTTP and web socket replies.
 * CreateJsonResponse picks the shape from the argument count and converts each value through
 * GetJToken. For web sockets it then wraps the result with the request ID and address. GetJToken
 * handles special value kinds first, including writer callbacks that fill a JsonArrayWriter, and
 * falls back to Json.NET's own conversion; enums are written by name through the shared converter
 * list.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Zalrafen.Remoting4.Internal;

namespace Zalrafen.Kernel.CModel
{
    public partial class Remoting4Server
    {
        internal partial class SimpleResponse : Response
        {
            public override string CreateJsonResponse(bool forWebSocket)
            {
                JToken jValue = null;

                // With no arguments jValue stays null, and a single argument is sent bare. Two or
                // more become a named object when getJsonDict is set, otherwise an array in
                // argument order.
                switch (this.args?.Length)
                {
                    case null:
                    case 0:
                        break;
                    case 1:
                        // A byte array is sent as base64 text only when it is the single argument
                        // and the response has a MIME type; otherwise it takes the general array
                        // path in GetJToken.
                        jValue = this.GetJToken(this.args[0], !string.IsNullOrEmpty(this.MimeType));
                        break;
                    default:
                        if (this.getJsonDict != null)
                        {
                            var jObj = new JObject();
                            foreach (var kv in this.getJsonDict(this.jsonStateObject, this.args))
                            {
                                jObj.Add(kv.Key, this.GetJToken(kv.Value));
                            }
                            jValue = jObj;
                        }
                        else
                        {
                            object[] tokens = args.Select(item => GetJToken(item)).ToArray();
                            jValue = new JArray(tokens);
                        }
                        break;
                }

                // Web socket replies are always wrapped, so even a response without arguments
                // yields an object with a null Value rather than an empty string; RequestID and
                // Address are left out when unset.
                if (forWebSocket)
                {
                    var tmpobj = new JObject();
                    if (RequestID != null) tmpobj.Add("RequestID", RequestID);
                    if (!string.IsNullOrEmpty(this.address)) tmpobj.Add("Address", this.address);
                    tmpobj.Add("Value", jValue);
                    jValue = tmpobj; //tags address and value on web socket responses
                }

                // Only non-web-socket responses without arguments reach the empty result, since
                // every other branch produces a token.
                if (jValue == null)
                {
                    return "";
                }
                else
                {
                    return jValue.ToString(Newtonsoft.Json.Formatting.Indented, JsonConverters);
                }
            }

            /// <summary>
            /// The checks run in order: ready tokens and writer callbacks, then colors, optional
            /// base64 bytes, arrays, null, primitives and strings, and finally JToken.FromObject
            /// for anything else.
            /// </summary>
            private JToken GetJToken(object obj, bool canBase64 = false)
            {
                if (obj is JToken jt) return jt;
                if (obj is Action<IArrayWriter> writerroutine)
                {
                    var writer = new JsonArrayWriter();
                    writerroutine(writer);
                    return writer.JToken;
                }

                if (obj is System.Drawing.Color color)
                {
                    string hexCode;
                    // Alpha is written first only for non-opaque colors: A=128, R=255, G=0, B=0
                    // gives "128, 255, 0, 0", while an opaque red gives "255, 0, 0".
                    if(color.A < 255)
                    {
                        hexCode = string.Format("{0}, {1}, {2}, {3}", color.A, color.R, color.G, color.B); 
                    }
                    else
                    {
                        hexCode = string.Format("{0}, {1}, {2}", color.R, color.G, color.B);
                    }

                    return new JValue(hexCode);                       
                }


                if (canBase64 && obj is byte[] bytes)
                    return new JValue(Convert.ToBase64String(bytes));
                if (obj is Array)
                    return new JArray(obj);
                if (obj == null)
                    return new JValue((string)null);
                if (obj.GetType().IsPrimitive || obj is string)
                    return new JValue(obj);
                else
                    return JToken.FromObject(obj);
            }


            static Newtonsoft.Json.JsonConverter[] JsonConverters = new Newtonsoft.Json.JsonConverter[] { new Newtonsoft.Json.Converters.StringEnumConverter() };

            /// <summary>
            /// Collects the values that a writer callback produces into one JArray. BeginArray
            /// creates the array, so it has to run before any Write call, and calling it again
            /// starts over. The element and end markers do nothing, and the type tag string is
            /// ignored.
            /// </summary>
            private class JsonArrayWriter : IArrayWriter
            {
                JArray array;
                public JToken JToken => array;

                /// <summary>
                /// Values that are not JTokens are dropped without notice.
                /// </summary>
                public void WriteJsonObject(object jToken)
                {
                    if (jToken is JToken jt)
                    {
                        this.array.Add(jt);
                    }
                }

                public bool IsJson() => true;

                public void BeginArray(string oscElementTypeTags) => array = new JArray();
                public void BeginArrayElement()
                {
                }

                public void EndArrayElement()
                {
                }

                public void EndArray()
                {
                }

                public void WriteInt32(int value)
                    => array.Add(new JValue(value));

                public void WriteNull()
                    => array.Add(new JValue((object)null));

                public void WriteSingle(float value)
                    => array.Add(new JValue(value));

                public void WriteString(string str)
                    => array.Add(new JValue(str));
            }
        }
    }
}
