/*
 * Upgrades HTTP GET requests to web socket connections and turns each incoming JSON text message
 * into a remoting request. Handle answers the RFC 6455 handshake and asks the server for a
 * session. WebsocketSession then parses every message with GetAddressAndArguments, passes address,
 * time and arguments to Remoting4Server.Session.ProcessRequest, and sends the resulting response
 * back as JSON through a send queue. Argument values are typed either by an ArgumentTypes tag list
 * or, without one, by the JSON token kinds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Zalrafen.Kernel.CModel
{
    using Zalrafen.Network;
    using static Zalrafen.Network.HTTP.HTTPHandler;
    using Zalrafen.Network.HTTP;
    using System.Text;
    using System.Security.Cryptography;
    using Zalrafen.Network.WebSockets;
    using Zalrafen.Utilities;
    
    internal class WebsocketHandler : HTTPHandler
    {
        /// <summary>
        /// With no server set, the handshake is still sent but no session is created.
        /// </summary>
        internal Server server;
        private string[] supportedMethods = { "GET" };
        public override async Task<bool> Handle(RequestContext rc)
        {
            // The method comparison is exact and case-sensitive, so only "GET" is accepted; for
            // any other method nothing is sent and false is returned.
            var supported = Array.FindIndex(supportedMethods, s => s == rc.method) != -1;
            if (supported)
            {
                var sb = new StringBuilder();

                var resp = rc.ResponseHeader;
                var req = rc.RequestHeader;

                // The request counts as a web socket handshake only when the lowercase key field
                // is present.
                var supportsWebSockets = req.fields.ContainsKey("sec-websocket-key");
                if (supportsWebSockets)
                {
                    // https://www.rfc-editor.org/rfc/rfc6455#section-4.2.2
                    var valueToHash = new SHA1CryptoServiceProvider();
                    // The accept value is the base64 SHA-1 hash of the client key joined with the
                    // fixed GUID that RFC 6455 defines.
                    var valueToHashInStream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(req.fields["sec-websocket-key"] + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"));
                    string sha1 = Convert.ToBase64String(valueToHash.ComputeHash(valueToHashInStream));

                    resp.Fields["Upgrade"] = "websocket";
                    resp.Fields["Connection"] = "Upgrade";
                    resp.Fields["Sec-WebSocket-Accept"] = sha1;
                    resp.GetResponse_SwitchingProtocols(sb);
                }
                else
                {
                    resp.GetResponse_OK(sb)
                        .Append($"Please connect to this URL via websocket to receive websocket echoes.");
                }

                // The reply goes out before the session is created, so the client receives the
                // handshake before any message handling starts.
                rc.connection.Send(new ArraySegment<byte>(Encoding.UTF8.GetBytes(sb.ToString())));

                if (supportsWebSockets)
                {
                    server?.CreateSession(new WebSocketAdapter(rc), null);
                }
                else
                {
                    rc.connection.CloseAfterSend();
                }
            }
            
            // Returns true for every GET, including plain requests answered with the text reply.
            return supported;
        }

        /// <summary>
        /// Returns null when the JSON has no "Address" field; in that case every out value stays
        /// null. Text that is not a JSON object fails to parse and becomes an ArgumentException.
        /// When a RequestID is given, it is placed first in args, ahead of the arguments:
        /// {"Address":"/x","RequestID":7,"Arguments":[1,2]} yields args [7, 1, 2].
        /// </summary>
        internal static string? GetAddressAndArguments(string jsonMessage, out int? requestID, out long? time, out object[]? args)
        {
            requestID = null;
            args = null;
            time = null;

            JObject? jObject = null;
            try
            {
                jObject = JObject.Parse(jsonMessage);
            }
            catch (Exception exception)
            {
                throw new ArgumentException("Error while parsing Json", exception);
            }

            string? address = null;
            if (jObject != null && jObject.TryGetValue("Address", out var addressVal))
            {
                address = addressVal.ToString();
                var argValues = new List<object?>();
                List<Type?>? argTypes = null;

                if (jObject.TryGetValue("Time", out var timeVal))
                {
                    time = timeVal.ToObject<long>();
                }

                if (jObject.TryGetValue("RequestID", out var reqIDVal))
                {
                    requestID = reqIDVal.ToObject<int>();
                    argValues.Add(requestID);
                }

                if (jObject.TryGetValue("ArgumentTypes", out var argTypesVal))
                {
                    var argTypesString = argTypesVal.ToObject<string>();
                    // Tags are comma-separated with empty entries dropped, so "i,,f" gives int and
                    // float. Spaces are not trimmed, so "i, f" fails on " f".
                    var typecodes = argTypesString.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                    if (typecodes.Length > 0)
                    {
                        argTypes = new List<Type?>();
                        foreach (var typecode in typecodes)
                        {
                            // Tags follow OSC type tags. T and F both map to bool, because the
                            // value itself comes from the JSON. N maps to null, which makes that
                            // argument null whatever its JSON value.
                            switch (typecode)
                            {
                                case "i": argTypes.Add(typeof(int)); break;          //int 32-bit 
                                case "[i]": argTypes.Add(typeof(int[])); break;      //an array of int 32-bit 
                                case "h": argTypes.Add(typeof(long)); break;         //int 64-bit 
                                case "[h]": argTypes.Add(typeof(long[])); break;     //an array of int 64-bit 
                                case "f": argTypes.Add(typeof(float)); break;        //float 32-bit IEEE 754 
                                case "[f]": argTypes.Add(typeof(float[])); break;    //an array of float 32-bit IEEE 754 
                                case "d": argTypes.Add(typeof(double)); break;       //float 64-bit IEEE 754 
                                case "[d]": argTypes.Add(typeof(double[])); break;   //an array of float 64-bit IEEE 754 
                                case "s": argTypes.Add(typeof(string)); break;       //OSC-string sequence of non-null ASCII chars followed by a null, padded with nulls to 32bit boundary 
                                case "[s]": argTypes.Add(typeof(string[])); break;   //an array of OSC-strings 
                                case "T": argTypes.Add(typeof(bool)); break;         //True constant value 
                                case "F": argTypes.Add(typeof(bool)); break;         //False constant value 
                                case "B": argTypes.Add(typeof(bool[])); break;       //an array of True/False values 
                                case "b": argTypes.Add(typeof(byte[])); break;       //an arbitrary binary buffer as int32 length, followed by the bytes, 0-filled up to next int32 boundary 
                                case "N": argTypes.Add(null); break;                 //Nil 
                                default:
                                    // This throw happens before the argument try block, so it
                                    // reaches the caller unwrapped.
                                    throw new ArgumentException("Invalid Argument Type");
                            }
                        }
                    }
                }

                if (jObject.TryGetValue("Arguments", out var argsVal))
                {
                    try
                    {
                        if (argsVal.Type == JTokenType.Array)
                        {
                            // When tags are given, an argument array must have exactly one tag per
                            // element.
                            if (argTypes != null && argTypes.Count != argsVal.Count())
                            {
                                throw new ArgumentException("Number of Arguments and ArgumentTypes does not match in JSON message!");
                            }
                            int counter = 0;
                            foreach (var v in argsVal.Children())
                            {
                                if (argTypes == null)
                                {
                                    argValues.Add(GetDotNetTypedObject(v));
                                }
                                else
                                {
                                    argValues.Add(GetDotNetTypedObject(v, true, argTypes[counter++]));
                                }
                            }

                        }
                        else
                        {
                            // A single non-array value uses only the first tag; any further tags
                            // are ignored.
                            if (argTypes == null)
                            {
                                argValues.Add(GetDotNetTypedObject(argsVal));
                            }
                            else
                            {
                                argValues.Add(GetDotNetTypedObject(argsVal, true, argTypes[0]));
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // Every argument failure is wrapped here, including the count mismatch
                        // thrown above.
                        throw new ArgumentException("Error while parsing Request arguments", exception);
                    }
                }

                args = argValues.ToArray();
            }

            return address;
        }

        /// <summary>
        /// Returns null for a missing token, and also whenever a hint is requested but is null (the
        /// N tag). Otherwise the token kind selects the conversion, and the hint is used where one
        /// applies.
        /// </summary>
        private static object? GetDotNetTypedObject(JToken? jToken, bool useTypeHint = false, Type? typeHint = null)
        {
            if (jToken == null || (useTypeHint && typeHint == null))
            {
                return null;
            }
            switch (jToken.Type)
            {
                case JTokenType.Object:
                    {
                        if (useTypeHint)
                        {
                            return jToken.ToObject(typeHint);
                        }
                        return jToken.ToObject<object>();
                    }
                case JTokenType.Array:
                    {
                        // Without a hint, uniform arrays are narrowed: all integers give int[],
                        // all floats float[], all strings string[], all booleans bool[]. Mixed
                        // kinds stay object[], so [1, 2.5] yields object[] holding a long and a
                        // double.
                        var typedArray = GetDotNetTypedArray(jToken, typeHint, out var jType);
                        if (typeHint == null)
                        {
                            if (typedArray is object?[] o)
                            {
                                switch (jType)
                                {
                                    case JTokenType.Integer:
                                        // Json.NET holds integer array elements as long, and the
                                        // cast to int is unchecked by default, so values outside
                                        // the int range wrap.
                                        return Array.ConvertAll(o, x => (int)(long)x);
                                    case JTokenType.Float:
                                        return Array.ConvertAll(o, x => (float)(double)x);
                                    case JTokenType.String:
                                        return Array.ConvertAll(o, x => (string)x);
                                    case JTokenType.Boolean:
                                        return Array.ConvertAll(o, x => (bool)x);
                                    default:
                                        return typedArray;
                                }
                            }
                            return null;
                        }
                        else
                        {
                            // With a hint, the hinted array is returned, or null when the hint is
                            // not one of the supported array types.
                            return typedArray;
                        }
                    }
                case JTokenType.Integer:
                    {
                        object ilValue;
                        try
                        {
                            // A hint is applied directly. Without one, an int is tried first; if
                            // that overflows, the value is read as long and truncated, so
                            // 3000000000 becomes -1294967296.
                            ilValue = useTypeHint ? jToken.ToObject(typeHint) : jToken.ToObject<int>();
                        }
                        catch (OverflowException e) // give long a try if parsing into an int fails 
                        {
                            long bigValue = jToken.ToObject<long>();
                            ilValue = (int)bigValue;
                        }
                        return ilValue;
                    }
                case JTokenType.Float:
                    {
                        if (useTypeHint)
                            return jToken.ToObject(typeHint);

                        // Without a hint, a float token is returned as float, or as double if the
                        // float conversion throws OverflowException.
                        var jFloat = jToken.ToObject<object>();
                        var dFloatType = jFloat.GetType();
                        if (dFloatType == typeof(double))
                        {
                            try
                            {
                                return jToken.ToObject<float>();
                            }
                            catch (OverflowException e) // give double a try if parsing into a float fails 
                            {
                                return jToken.ToObject<double>();
                            }
                        }
                        else
                        {
                            return jToken.ToObject<float>();
                        }
                    }
                case JTokenType.Boolean:
                    {
                        if (useTypeHint)
                            return jToken.ToObject(typeHint);

                        return jToken.ToObject(typeof(bool));
                    }
                case JTokenType.None: return null;
                // String tokens and every other remaining kind, such as a JSON null, are converted
                // to string. A string sent with the "b" tag therefore arrives as a string, not as
                // byte[].
                case JTokenType.String:
                default:
                    {
                        return jToken.ToObject(typeof(string));
                    }
            }
        }

        /// <summary>
        /// Returns null for a missing or non-array token. Without a hint it returns object[] and
        /// reports the common element kind in jType; with a hint it fills a typed array of the same
        /// length.
        /// </summary>
        private static object? GetDotNetTypedArray(JToken? jToken, Type? typeHint, out JTokenType jType)
        {
            jType = JTokenType.None;
            if (jToken == null)
            {
                return null;
            }

            if (jToken.Type != JTokenType.Array)
            {
                return null;
            }

            if (typeHint == null)
            {
                // The kind is seeded from the first element, so an empty array with no hint throws
                // here. Inside GetAddressAndArguments this surfaces as the argument parsing error.
                jType = jToken.First!.Type;
                var list = new List<object?>();
                var children = jToken.Children();
                foreach (var child in children)
                {
                    // One differing element switches the kind to Object, and it stays Object for
                    // the rest of the array.
                    if (child.Type != jType) jType = JTokenType.Object;
                    list.Add(child.ToObject(typeof(object)));
                }

                // Null, nested and other kinds are folded into Object, so the caller keeps the
                // plain object[].
                switch (jType)
                {
                    case JTokenType.Integer:
                    case JTokenType.Float:
                    case JTokenType.String:
                    case JTokenType.Boolean:
                        break;
                    default:
                        jType = JTokenType.Object;
                        break;
                }

                return list.ToArray();
            }

            // Each element is converted to the hinted element type; an element that cannot convert
            // throws.
            var size = jToken.Count();
            var counter = 0;
            if (typeHint == typeof(int[]))
            {
                var retInts = new int[size];
                var children = jToken.Children();
                foreach (var child in children)
                {
                    retInts[counter++] = child.ToObject<int>();
                }

                return retInts;
            }
            else if (typeHint == typeof(long[]))
            {
                // Arrays typed "[h]" are returned as long[], keeping the full 64-bit values.
                var retInts = new long[size];
                var children = jToken.Children();
                foreach (var child in children)
                {
                    retInts[counter++] = child.ToObject<long>();
                }

                return retInts;
            }
            else if (typeHint == typeof(float[]))
            {
                var retFloats = new float[size];
                var children = jToken.Children();
                foreach (var child in children)
                {
                    retFloats[counter++] = child.ToObject<float>();
                }

                return retFloats;
            }
            else if (typeHint == typeof(double[]))
            {
                var retDoubles = new double[size];
                var children = jToken.Children();
                foreach (var child in children)
                {
                    retDoubles[counter++] = child.ToObject<double>();
                }

                return retDoubles;
            }
            else if (typeHint == typeof(string[]))
            {
                var retStrings = new string[size];
                var children = jToken.Children();
                foreach (var child in children)
                {
                    retStrings[counter++] = child.ToObject<string>();
                }

                return retStrings;
            }
            else if (typeHint == typeof(bool[]))
            {
                var retBools = new bool[size];
                var children = jToken.Children();
                foreach (var child in children)
                {
                    retBools[counter++] = child.ToObject<bool>();
                }

                return retBools;
            }
            else if (typeHint == typeof(byte[]))
            {
                var retBytes = new byte[size];
                var children = jToken.Children();
                foreach (var child in children)
                {
                    retBytes[counter++] = child.ToObject<byte>();
                }

                return retBytes;
            }
            // Any other hint, such as a scalar type given for an array token, yields null.
            return null;
        }

        /// <summary>
        /// One session per web socket connection. It lazily creates the remoting session on the
        /// first message and sends replies through sendQueue, one at a time in the order they are
        /// queued.
        /// </summary>
        internal class WebsocketSession : Session
        {
            private Remoting4Server.Session rSession;
            private TaskQueue sendQueue = new TaskQueue();

            internal WebsocketSession(Server server, Client client, IConnection connection) : base(server, client, connection)
            {
                connection.OnReceiveAsync = OnReceiveAsync;
            }

            private Task OnReceiveAsync(byte[] bytes, int count)
            {
                // If no Remoting4Server singleton exists yet, rSession stays null and creation is
                // tried again on the next message.
                this.rSession = this.rSession ?? Remoting4Server.Singleton?.CreateWebSocketSession(this);

                try
                {
                    // Only messages whose first byte is '{' are treated as JSON, and only the
                    // first count bytes are decoded.
                    if (bytes != null && bytes.Length > 0 && bytes[0] == '{')
                    {
                        string jsonMessage = Encoding.UTF8.GetString(new ArraySegment<byte>(bytes, 0, count).ToArray());
                        string address = GetAddressAndArguments(jsonMessage, out var requestID, out var time, out var verifiedArgs);
                        if (address != null)
                        {
                            // A null task from ProcessRequest produces no reply. A faulted task is
                            // answered with an InternalServerError carrying the request ID, or 0
                            // when the message had none.
                            Zalrafen.Kernel.CModel.Remoting4Server.Session
                                .ProcessRequest(rSession, address, time, verifiedArgs)
                                ?.ContinueWith(task => {
                                    // Faulted requests are answered with an error response.
                                    this.EnqueueResponse(task.IsFaulted
                                        ? new Remoting4Server.ErrorResponse(requestID ?? 0, Zalrafen.Remoting4.ServerErrorCode.InternalServerError, "Internal server error", task.Exception.GetBaseException().Message, task.Exception.GetBaseException())
                                        : task.Result);
                                });
                        }
                        else
                        {
                            // Protocol problems are answered with plain text rather than a
                            // JsonError object.
                            connection.Send(new ArraySegment<byte>(Encoding.UTF8.GetBytes("Could not find 'Address' field in Json message.")));
                        }
                    }
                    else
                    {
                        connection.Send(new ArraySegment<byte>(Encoding.UTF8.GetBytes("Message data must use JSON format!")));
                    }
                }
                catch (Exception e)
                {
                    connection.Send(new ArraySegment<byte>(Encoding.UTF8.GetBytes($"Error while processing request: {e.Message}")));
                }

                // Completes at once; the reply is sent later from the continuation.
                return Task.FromResult(true);
            }

            internal void EnqueueResponse(Zalrafen.Kernel.CModel.Remoting4Server.Response response)
            {
                var session = this;
                // On the main render thread, building the JSON is moved to the thread pool; on any
                // other thread it runs inline.
                if (Zalrafen.Kernel.Gfx.VRenderer.IsMainThread)
                {
                    Task.Run(task);
                }
                else
                {
                    task();
                }

                void task()
                {
                    try
                    {
                        var responseMsg = response.CreateJsonResponse(true);
                        // SimpleResponse always yields text here, because it wraps its value in an
                        // object for web sockets.
                        if (!string.IsNullOrWhiteSpace(responseMsg))
                        {
                            this.sendQueue.Enqueue(_ => session.connection.Send(new ArraySegment<byte>(Encoding.UTF8.GetBytes(responseMsg))));
                        }
                    }
                    catch { }
                }
            }

            /// <summary>
            /// Exceptions thrown while closing are ignored.
            /// </summary>
            internal void Shutdown()
            {
                try
                {
                    Close();
                }
                catch (Exception) { }
            }
        }
    }
}
