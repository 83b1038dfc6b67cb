/*
 * Defines the reply types the remoting server hands back, each able to render itself as an OSC
 * element, an HTTP reply or a JSON text, plus a small record that carries the address, ID, time
 * tag and transport of one incoming request. Callers pick a concrete response and then call the
 * writer that fits the channel the request came in on: Serialize for OSC, CreateHttpResponse for
 * HTTP, CreateJsonResponse for JSON or websocket. ErrorResponse also logs a flattened exception
 * chain when it is created. HtmlResponse builds a page step by step and can only be rendered to
 * HTTP. SimpleResponse turns a list of values into OSC arguments, a raw binary body or JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Zalrafen.Network.HTTP;

namespace Zalrafen.Kernel.CModel
{
    public partial class Remoting4Server
    {
        #region class Request
        /// <summary>
        /// Holds the routing data of one request; at most one of RC and WSS is set, depending on
        /// which constructor was used.
        /// </summary>
        class Request
        {
            public string Address;
            public int ID;
            public Zalrafen.Remoting4.IID IID;
            public long? TimeTag;
            public Zalrafen.Network.HTTP.HTTPHandler.RequestContext RC;
            public Zalrafen.Kernel.CModel.WebsocketHandler.WebsocketSession WSS;
            /// <summary>
            /// A request counts as websocket traffic only when a session was supplied; HTTP
            /// requests and requests built without a transport give false.
            /// </summary>
            public bool ForWebSocket { get { return WSS != null; } }

            /// <summary>
            /// The unsigned ID is cast to int, so values above int.MaxValue wrap to negative
            /// numbers.
            /// </summary>
            public Request(string address, uint id) : this(address, (int)id, null) { }
            public Request(string address, int id, long? timeTag)
            {
                this.Address = address;
                this.ID = id;
                this.TimeTag = timeTag;
            }
            public Request(string address, int id, long? timeTag, Zalrafen.Network.HTTP.HTTPHandler.RequestContext rc)
            {
                this.Address = address;
                this.ID = id;
                this.TimeTag = timeTag;
                this.RC = rc;
            }
            public Request(string address, int id, long? timeTag, Zalrafen.Kernel.CModel.WebsocketHandler.WebsocketSession wss)
            {
                this.Address = address;
                this.ID = id;
                this.TimeTag = timeTag;
                this.WSS = wss;
            }
        }
        #endregion class Request 

        #region class Response
        /// <summary>
        /// Base of all replies; RequestID is fixed at construction, and Time may be set later by
        /// the caller.
        /// </summary>
        internal abstract class Response
        {
            protected Response(int? requestID) { this.RequestID = requestID; }
            public abstract void Serialize(Zalrafen.Remoting4.Internal.OscWriter osc);

            public abstract void CreateHttpResponse(Zalrafen.Network.HTTP.HTTPHandler.RequestContext rc, StringBuilder sb);
            public abstract string CreateJsonResponse(bool forWebSocket);

            public int? RequestID { get; private set; }
            public long? Time { get; set; }
        }
        #endregion

        #region class ErrorResponse
        /// <summary>
        /// Reports a failed request with a numeric code, an optional message and optional details.
        /// Its constructor takes a plain int, so RequestID always has a value here.
        /// </summary>
        internal class ErrorResponse : Response
        {
            public ErrorResponse(int requestID, Zalrafen.Remoting4.ServerErrorCode errorCode, string message = null, string details = null, Exception ex = null)
                : base(requestID)
            {
                this.errorCode = errorCode;
                this.message = message;
                this.details = details;
                // Logging happens only when an exception is given, and any failure while logging
                // is swallowed so that building the error reply itself never throws.
                if (ex != null)
                {
                    try
                    {
                        var sbMsg = new StringBuilder();
                        var sbStack = new StringBuilder();
                        this.UnwrapException(ex, ref sbMsg, ref sbStack);
                        VLog.Error("Zalrafen #", string.Format("ErrorResponse: request={0}, code={1}, msg={2}, details={3}", requestID, errorCode, message ?? "-", details ?? "-"), ex, VPopup.Never);
                        VLog.Info("Zalrafen #", sbMsg?.ToString() ?? "");
                        // Environment.StackTrace is the stack of the code creating this response,
                        // which differs from the exception's own stack logged on the next line.
                        VLog.Info("Zalrafen #", "StackTrace: " + Environment.StackTrace);
                        VLog.Info("Zalrafen #", "StackTraces: " + sbStack?.ToString());
                    }
                    catch { }
                }
            }

            public override void Serialize(Zalrafen.Remoting4.Internal.OscWriter osc)
            {
                // Writes an "/Error" element carrying request ID, code, message and details; a
                // null message or null details become empty strings so the argument count stays
                // the same.
                osc.BeginElement("/Error")
                    .WriteInt32(RequestID.Value)
                    .WriteInt32((int)errorCode)
                    .WriteString(message ?? "")
                    .WriteString(details ?? "")
                    .EndElement();
            }

            public override void CreateHttpResponse(Zalrafen.Network.HTTP.HTTPHandler.RequestContext rc, StringBuilder sb)
            {
                // Uses a server-error status, with a JSON body that carries request ID 0 because
                // forWebSocket is passed as false.
                rc.ResponseHeader.GetResponse_ServerError(sb).Append(CreateJsonResponse(false));
            }

            public override string CreateJsonResponse(bool forWebSocket)
            {
                return Zalrafen.Remoting4.Internal.JSON.Serialize(this.CreateJsonError(forWebSocket), true);
            }

            /// <summary>
            /// The request ID is written only for websocket replies, and 0 is used otherwise. The
            /// code appears twice, once as an int and once as the enum value.
            /// </summary>
            private JsonError CreateJsonError(bool withRequestID)
            {
                return new JsonError()
                {
                    RequestID = RequestID.HasValue && withRequestID ? RequestID.Value : 0,
                    ErrorCode = (int)errorCode,
                    Error = errorCode,
                    Message = message,
                    Details = details,
                };
            }

            /// <summary>
            /// Flattens an exception tree into two parallel texts, one of type and message and one
            /// of type and stack trace, with each nested level introduced by a new line and " -&gt;
            /// ". Reflection wrappers are skipped, so a TargetInvocationException around an
            /// InvalidOperationException around an IOException gives
            /// "[System.InvalidOperationException] msg", then a new line, then " -&gt;
            /// [System.IO.IOException] msg".
            /// </summary>
            private void UnwrapException(Exception e, ref StringBuilder sbMsg, ref StringBuilder sbStack)
            {
                if (e is System.Reflection.TargetException || e is System.Reflection.TargetInvocationException)
                {
                    // The wrapper itself is not printed; a null inner exception falls into the
                    // null check below and adds nothing.
                    this.UnwrapException(e.InnerException, ref sbMsg, ref sbStack);
                    return;
                }

                if (e != null)
                {
                    sbMsg.Append("[" + e.GetType().FullName + "] " + e.Message);
                    sbStack.Append("[" + e.GetType().FullName + "] " + e.StackTrace);

                    // Loader exceptions may be null, hence the empty fallback. Because this type
                    // is not an AggregateException, the else branch below also follows its
                    // InnerException.
                    if (e is System.Reflection.ReflectionTypeLoadException tle)
                    {
                        foreach (var err in tle.LoaderExceptions ?? new Exception[0])
                        {
                            sbMsg.Append(Environment.NewLine + " -> ");
                            sbStack.Append(Environment.NewLine + " -> ");
                            this.UnwrapException(err, ref sbMsg, ref sbStack);
                        }
                    }
                    if (e is System.AggregateException ae)
                    {
                        foreach (var err in ae.InnerExceptions)
                        {
                            sbMsg.Append(Environment.NewLine + " -> ");
                            sbStack.Append(Environment.NewLine + " -> ");
                            this.UnwrapException(err, ref sbMsg, ref sbStack);
                        }
                    }
                    else
                    {
                        var inner = e.InnerException;
                        if (inner != null)
                        {
                            sbMsg.Append(Environment.NewLine + " -> ");
                            sbStack.Append(Environment.NewLine + " -> ");
                            this.UnwrapException(inner, ref sbMsg, ref sbStack);
                        }
                    }
                }
            }

            private Zalrafen.Remoting4.ServerErrorCode errorCode;
            private string message;
            private string details;
        }
        #endregion

        #region class HtmlResponse
        /// <summary>
        /// Builds a simple UTF-8 page in a fixed-width font for browsing over HTTP. The head and
        /// body fields point into the html tree, so the Add methods change what CreateHttpResponse
        /// renders.
        /// </summary>
        private class HtmlResponse : Response
        {
            private string address;
            private System.Xml.Linq.XElement html;
            private System.Xml.Linq.XElement head;
            private System.Xml.Linq.XElement body;

            public HtmlResponse(string address, int? requestID)
                : base(requestID)
            {
                this.address = address;
                this.html = new System.Xml.Linq.XElement("html",
                    this.head = new System.Xml.Linq.XElement("head"),
                    this.body = new System.Xml.Linq.XElement("body"));

                this.head.Add(new System.Xml.Linq.XElement("meta", new System.Xml.Linq.XAttribute("charset", "utf-8")));
                this.body.Add(new System.Xml.Linq.XAttribute("style", "font-family: consolas;"));
                var txt = new System.Xml.Linq.XElement("style");
                this.head.Add(txt);
                txt.Add("h1 { font-size: 1.25em; } ");
                txt.Add("h2 { font-size: 1em; } ");
            }

            public void AddHeader1(string text)
            {
                this.body.Add(new System.Xml.Linq.XElement("h1", text));
            }

            public void AddHeader2(string text)
            {
                this.body.Add(new System.Xml.Linq.XElement("h2", text));
            }

            /// <summary>
            /// Adds an anchor, an optional plain-text label after a space, and a line break, so
            /// each link takes one line of the page.
            /// </summary>
            public void AddLink(string href, string text, string label = null)
            {
                var xe = new System.Xml.Linq.XElement("a", text);
                this.body.Add(xe);
                xe.Add(new System.Xml.Linq.XAttribute("href", href));
                if (label != null)
                {
                    this.body.Add(" ");
                    this.body.Add(label);
                }
                this.body.Add(new System.Xml.Linq.XElement("br"));
            }

            public override void CreateHttpResponse(HTTPHandler.RequestContext rc, StringBuilder sb)
            {
                rc.ResponseHeader.GetResponse_OK_HTML(sb).Append(this.html.ToString());
            }

            public override void Serialize(Zalrafen.Remoting4.Internal.OscWriter osc)
            {
                // Only HTTP output exists for this type, so it must not be routed to an OSC
                // channel.
                throw new NotImplementedException("Can not serialize HtmlResponse to OSC");
            }

            public override string CreateJsonResponse(bool forWebSocket)
            {
                // It must not be routed to a JSON or websocket channel either.
                throw new NotImplementedException("Can not serialize HtmlResponse to JSON");
            }
        }
        #endregion

        #region class SimpleResponse
        internal partial class SimpleResponse : Response
        {
            public string MimeType { get; set; }

            /// <summary>
            /// Each argument becomes one reply value; a null array is handled the same as an empty
            /// one when writing.
            /// </summary>
            public SimpleResponse(string address, int? requestID, params object[] args)
                : base(requestID)
            {
                this.address = address;
                this.args = args;
            }
            /// <summary>
            /// When there are two or more arguments, getJsonDict is called with jsonStateObject and
            /// the arguments to give names, so the HTTP body is a JSON object rather than an array.
            /// </summary>
            public SimpleResponse(Func<object, object[], IEnumerable<KeyValuePair<string, object>>> getJsonDict, object jsonStateObject, string address, int? requestID, params object[] args)
                : base(requestID)
            {
                this.address = address;
                this.args = args;
                this.getJsonDict = getJsonDict;
                this.jsonStateObject = jsonStateObject;
            }

            /// <summary>
            /// Stores the writer as the only argument, so Serialize calls it to write custom OSC
            /// content.
            /// </summary>
            public SimpleResponse(string address, int? requestID, Action<Zalrafen.Remoting4.Internal.IArrayWriter> writer)
                : base(requestID)
            {
                this.address = address;
                this.args = new object[] { writer };
            }

            public override void Serialize(Zalrafen.Remoting4.Internal.OscWriter osc)
            {
                // The element is named after the reply address, and its first value is the request
                // ID, or 0 when there is none.
                osc.BeginElement(this.address).WriteInt32(this.RequestID ?? 0);

                if (args != null)
                    foreach (var arg in args)
                    {
                        // A writer callback writes its values straight into the element; any other
                        // argument is written as one value.
                        if (arg is Action<Zalrafen.Remoting4.Internal.IArrayWriter>)
                            ((Action<Zalrafen.Remoting4.Internal.IArrayWriter>)arg).Invoke(osc);

                        else
                            osc.WriteValue(arg);
                    }

                osc.EndElement();
            }

            public override void CreateHttpResponse(HTTPHandler.RequestContext rc, StringBuilder sb)
            {
                // The argument count picks the body: none gives an empty OK reply, one gives that
                // value alone, and more give a JSON object or array.
                switch (this.args?.Length)
                {
                    case null:
                    case 0:
                        rc.ResponseHeader.GetResponse_OK(sb);
                        break;

                    case 1:
                        // A byte array with a MIME type set is sent as a raw binary body. The
                        // header and the content go straight onto the connection, which is then
                        // closed, and the method returns early, leaving sb holding only the
                        // header.
                        if (this.MimeType != null && (this.args[0] is byte[] content))
                        {
                            var conn = rc.connection;
                            conn.Send(new ArraySegment<byte>(Encoding.UTF8.GetBytes(rc.ResponseHeader.GetResponse_OK_Binary(content.Length, null, this.MimeType, sb).ToString())));
                            conn.SendAndClose(new ArraySegment<byte>(content));
                            return;
                        }
                        else
                        {
                            // A single non-binary value is sent as indented JSON; if it converts
                            // to null, the body is empty.
                            var j = this.GetJToken(this.args[0]);
                            rc.ResponseHeader.GetResponse_OK_JSON(sb).Append(j == null ? "" : j.ToString(Newtonsoft.Json.Formatting.Indented, JsonConverters));
                        }
                        break;

                    default:
                        JToken output;
                        if (this.getJsonDict != null)
                        {
                            var jdict = new JObject();
                            foreach (var kvp in this.getJsonDict(this.jsonStateObject, this.args))
                            {
                                jdict.Add(kvp.Key, this.GetJToken(kvp.Value));
                            }
                            output = jdict;
                        }
                        else
                        {
                            // With no naming function, the values keep their order, so for example
                            // ("a", 2) gives the array ["a", 2].
                            var items = this.args.Select(obj => this.GetJToken(obj)).ToArray();
                            output = new JArray(items);
                        }
                        rc.ResponseHeader.GetResponse_OK_JSON(sb).Append(output == null ? "" : output.ToString(Newtonsoft.Json.Formatting.Indented, JsonConverters));

                        break;
                }
            }

            private string address;
            private object[] args;

            private Func<object, object[], IEnumerable<KeyValuePair<string, object>>> getJsonDict;
            private object jsonStateObject;
        }
        #endregion
    }
}
