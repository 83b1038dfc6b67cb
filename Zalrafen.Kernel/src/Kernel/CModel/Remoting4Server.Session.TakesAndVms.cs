/*
 * Turns port scheduler callbacks and template take notifications into responses queued on a
 * Remoting4 session, and hosts an HTTP service that runs the same request processing over plain
 * HTTP and WebSocket. The port data-item get and set handlers resolve the port and give the port's
 * scheduler an AsyncResponseTag. They then return null, and the reply arrives later through
 * AddResponse. AsynResponse_TakeInfo chooses what to do from the runtime type of a take's Tag.
 * RemotingVMS builds its URL tree in its constructor. Its ProcessRequest creates a short-lived
 * session for each HTTP request, awaits that session's response, and removes the session
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.MachineService;
using Zalrafen.Network;
using Zalrafen.Network.HTTP;
using Zalrafen.Remoting2;
using Zalrafen.Network.HTTP.Handler;
using Zalrafen.Remoting4.Internal;

using Zalrafen.Remoting4;
using Zalrafen.Remoting4.Templates;

namespace Zalrafen.Kernel.CModel
{
    public partial class Remoting4Server
    {
        internal partial class Session
        {
            /// <summary>
            /// Identifies a method by its name plus the hash codes of its argument types, so two
            /// calls with the same name and the same argument types compare equal.
            /// </summary>
            internal class MethodID
            {
                internal string MethodName { get; private set; }
                internal Int32[] TypeHashes { get; private set; }


                /// <summary>
                /// For internal use
                /// </summary>
                /// <remarks>
                /// To get the hashes for a sequence of method arguments, use GetTypes and GetTypeHashes
                /// </remarks>
                internal MethodID(string name, Int32[] hashes)
                {
                    if (string.IsNullOrWhiteSpace(name))
                        throw new ArgumentOutOfRangeException("Invalid value for parameter 'name'");

                    // An empty array is rejected because GetHashCode reads TypeHashes[0], so the
                    // hashes from an empty argument list cannot be wrapped here.
                    if (hashes == null || hashes.Length == 0)
                        throw new ArgumentException("Invalid value for parameter 'hashes'");

                    MethodName = name;
                    TypeHashes = hashes;
                }

                /// <summary>
                /// Returns null for null input and an empty array for empty input. Null entries are
                /// skipped, so the result can be shorter than the input and later positions shift:
                /// [int, null, string] yields two hashes.
                /// </summary>
                internal static Int32[] GetTypeHashes(Type[] types)
                {
                    if (types == null)
                        return null;
                    if (types.Length == 0)
                        return new Int32[0];

                    int len = types.Length;
                    List<Int32> res = new List<Int32>(len);

                    for (int i = 0; i < len; ++i)
                        if (types[i] != null)
                            res.Add(types[i].GetHashCode());

                    return res.ToArray();
                }

                /// <summary>
                /// Unlike GetTypeHashes, this keeps one entry per argument, so its output has no
                /// null entries when passed on.
                /// </summary>
                internal static Type[] GetTypes(object[] args)
                {
                    if (args == null)
                        return null;
                    if (args.Length == 0)
                        return new Type[0];

                    int len = args.Length;
                    Type[] res = new Type[len];

                    for (int i = 0; i < len; ++i)
                    {
                        object arg = args[i];
                        // A null argument has no runtime type, so typeof(System.Nullable) stands
                        // in for it. Every null therefore hashes the same and matches any other
                        // null in the same position.
                        if (arg == null)
                            res[i] = typeof(System.Nullable);
                        else
                            res[i] = arg.GetType();
                    }

                    return res;
                }

                /// <summary>
                /// Cheap length checks on the name and the hash array reject most mismatches before
                /// the string comparison and the per-position hash loop run.
                /// </summary>
                public override bool Equals(object obj)
                {
                    MethodID other = obj as MethodID;
                    if (other is MethodID)
                    {
                        if (other.MethodName.Length != MethodName.Length)
                            return false;
                        if (other.TypeHashes.Length != TypeHashes.Length)
                            return false;

                        if (!other.MethodName.Equals(MethodName))
                            return false;

                        // i holds the shared array length and j walks the positions. The lengths
                        // are already known to be equal at this point.
                        for (int i = other.TypeHashes.Length, j = 0; j < i; ++j)
                        {
                            if (other.TypeHashes[j] != TypeHashes[j])
                                return false;
                        }

                        return true;
                    }

                    return false;
                }

                /// <summary>
                /// Combines the name hash with only the first type hash. Equal MethodIDs share
                /// both, so this agrees with Equals, and the constructor guarantees index 0 exists.
                /// </summary>
                public override int GetHashCode()
                {
                    return
                        this.MethodName.GetHashCode() +
                        TypeHashes[0];
                }
            }





            /// <summary>
            /// Adapts the scheduler's callback interfaces to one delegate. Finished, ASyncError and
            /// Cancelled all funnel into func, and any non-null Response it builds is queued on the
            /// owning session.
            /// </summary>
            private class AsyncResponseTag : IAsyncHandler4, IAsyncHandler
            {
                private Session session;
                private Func<ulong, SolbeDoremotingException, object, Response> func;

                public AsyncResponseTag(Session session, Func<ulong, SolbeDoremotingException, object, Response> func)
                {
                    this.session = session;
                    this.func = func;
                }

                /// <summary>
                /// Exceptions from the delegate or from AddResponse are swallowed. A failing
                /// translation therefore produces no response at all, and the scheduler's thread is
                /// not disturbed.
                /// </summary>
                private void CallFunc(ulong when, SolbeDoremotingException error, object result)
                {
                    try
                    {
                        var res = func(when, error, result);
                        if (res != null)
                            session.AddResponse(res);
                    }
                    catch (Exception)
                    { }
                }

                public void Finished(uint cmdID, ulong when, object result)
                {
                    CallFunc(when, null, result);
                }

                public void ASyncError(uint cmdID, ulong when, SolbeDoremotingException ex)
                {
                    CallFunc(when, ex, null);
                }

                /// <summary>
                /// Cancellation passes the shared CANCEL_RESULT sentinel as the result, and the
                /// request lambdas recognise it by reference comparison.
                /// </summary>
                public void Cancelled(ulong when)
                {
                    CallFunc(when, null, CANCEL_RESULT);
                }
                /// <summary>
                /// Sync points need no response, so they are ignored.
                /// </summary>
                public void SyncPoint(uint cmdID, ulong when, int tag)
                {
                }
            }

            /// <summary>
            /// Delivers a finished or cancelled take to whoever registered it through the Tag. A
            /// string and request-ID tuple builds a take-info list response, a prebuilt Response
            /// tuple is sent as is, and a TaskCompletionSource is completed. Nothing happens after
            /// shutdown or for a null take.
            /// </summary>
            public void AsynResponse_TakeInfo(TakeInfo takeInfo, int takeInfoIndex, long? time)
            {
                if (shutdown || takeInfo == null)
                    return;

                if (takeInfo.Tag is Tuple<string, int, WeakReference<Session>> tSTR)
                {
                    Session session;
                    // The weak reference lets the owning session be collected. The response is
                    // queued only if that session is still alive and is this one, so takes from
                    // other sessions are ignored here.
                    if (tSTR.Item3.TryGetTarget(out session) && session == this)
                    {
                        // A negative index marks the take as cancelled, and the client gets a
                        // Templates_Cancelled error instead of data.
                        if (takeInfoIndex < 0)
                        {
                            AddResponse(new ErrorResponse(tSTR.Item2, ServerErrorCode.Templates_Cancelled,
                                "Template has been cancelled"));
                        }
                        else
                        {
                            // The write delegate emits an array named "sf" with one entry per take
                            // item: its message (an empty string when null) and its duration. JSON
                            // output gets an object per item, other encodings get a positional
                            // array element.
                            Response r = new SimpleResponse(tSTR.Item1, tSTR.Item2,
                                osc =>
                                {
                                    osc.BeginArray("sf");
                                    for (int i = 0; i < takeInfo.Count; ++i)
                                    {
                                        if (osc.IsJson())
                                        {
                                            Newtonsoft.Json.Linq.JObject jo = new Newtonsoft.Json.Linq.JObject();
                                            jo.Add("Message", takeInfo[i].Message ?? "");
                                            jo.Add("Duration", takeInfo[i].Duration);
                                            osc.WriteJsonObject(jo);
                                        }
                                        else
                                        {
                                            osc.BeginArrayElement();
                                            osc.WriteString(takeInfo[i].Message ?? "");
                                            osc.WriteSingle(takeInfo[i].Duration);
                                            osc.EndArrayElement();
                                        }
                                    }
                                    osc.EndArray();
                                });

                            // The take's time is attached so the client can line the response up
                            // with the clock.
                            r.Time = time;

                            AddResponse(r);
                        }
                    }
                }
                else if (takeInfo.Tag is Tuple<Response, WeakReference<Session>> tRS)
                {
                    Session session;
                    if (tRS.Item2.TryGetTarget(out session) && session == this)
                    {
                        var r = tRS.Item1;

                        // -1 signals that it's cancelled
                        if (takeInfoIndex < 0)
                        {
                            // A prebuilt response without a request ID cannot be matched to a
                            // request, so its cancellation is dropped without an error.
                            if (r.RequestID.HasValue)
                            {
                                AddResponse(new ErrorResponse(r.RequestID.Value, ServerErrorCode.Templates_Cancelled,
                                    "Template has been cancelled"));
                            }
                        }
                        else
                        {
                            r.Time = time;
                            AddResponse(r);
                        }
                    }
                }
                else if (takeInfo.Tag != null)
                {
                    // Any other non-null Tag is only acted on if it is this exact
                    // completion-source type. The awaiting code then receives the take, the index
                    // (negative when cancelled) and the time together.
                    TaskCompletionSource<ValueTuple<TakeInfo, Int32, long?>> cs;
                    if ((cs = takeInfo.Tag as TaskCompletionSource<ValueTuple<TakeInfo, Int32, long?>>) != null)
                    {
                        cs.SetResult((takeInfo, takeInfoIndex, time));
                    }
                }
            }

            /// <summary>
            /// Reads one named data item from a port. The return value is either an immediate error
            /// Response or null, in which case the value arrives later through the
            /// AsyncResponseTag.
            /// </summary>
            private object Request_IID_Port_DataItem(
                Request request,
                int portIndex, string dataItem)
            {

                // A non-null result from ValidateProtocolVersion is an error response and is
                // returned unchanged.
                Response rBadProtocol = ValidateProtocolVersion(request.ID, 1);
                if (rBadProtocol != null)
                    return rBadProtocol;

                // Scheduling needs both the renderer and its cluster clock, and the detail text
                // tells which one is missing.
                if (RENDERER == null || RENDERER.ClusterClock == null)
                {
                    return new ErrorResponse(request.ID, ServerErrorCode.NotReady, "Request IID Port DataItem found renderer not ready",
                        RENDERER == null ? "Renderer not ready" : "Cluster Clock not ready");
                }

                RemoteSceneUser remote;
                IScenePort port;
                string instanceID;
                var errorResult = ResolvePort(request, portIndex, out remote, out port, out instanceID);
                if (errorResult != null)
                    return errorResult;

                // The lambda runs when the scheduler reports back. Errors go through
                // TranslateError, the cancel sentinel becomes Template_Cancelled, and anything
                // else is wrapped as a data-item response carrying the value read.
                Session.AsyncResponseTag tSRI = new Session.AsyncResponseTag(this, (when, error, result) =>
                {
                    if (error != null)
                        return TranslateError(request.ID, "Get Port DataItem failed", error);

                    if (result == CANCEL_RESULT)
                        return new ErrorResponse(request.ID, ServerErrorCode.Template_Cancelled, "Batch cancelled");

                    return CreatePortDataItemResponse(null, request.ID, request.IID, portIndex, dataItem, result);
                });

                // The request's TimeTag is handed on so the scheduler can perform the read at the
                // requested time.
                port.Scheduler.GetDataItem(tSRI, dataItem, request.TimeTag);

                // Result will come later
                return null;
            }


            /// <summary>
            /// Writes a named data item on a port, with the same immediate-error or
            /// deferred-response contract as the read overload.
            /// </summary>
            private object Request_IID_Port_DataItem(
                Request request,
                int portIndex, string dataItem, object value)
            {

                Response rBadProtocol = ValidateProtocolVersion(request.ID, 1);
                if (rBadProtocol != null)
                    return rBadProtocol;

                if (RENDERER == null || RENDERER.ClusterClock == null)
                {
                    return new ErrorResponse(request.ID, ServerErrorCode.NotReady, "Request IID Port DataItem found renderer not ready",
                        RENDERER == null ? "Renderer not ready" : "Cluster Clock not ready");
                }

                RemoteSceneUser remote;
                IScenePort port;
                string instanceID;
                var errorResult = ResolvePort(request, portIndex, out remote, out port, out instanceID);
                if (errorResult != null)
                    return errorResult;

                Session.AsyncResponseTag tSRV = new Session.AsyncResponseTag(this, (when, error, result) =>
                {
                    if (error != null)
                    {
                        // A Value error is reported as Port_WrongTypeP rather than through
                        // TranslateError, since for a set it means the supplied value did not fit
                        // the item.
                        if (error.Error == SolbeDoremotingError.Value)
                            return new ErrorResponse(request.ID, ServerErrorCode.Port_WrongTypeP, "Set DataItem failed", error.Message, error);

                        return TranslateError(request.ID, "Set DataItem failed", error);
                    }

                    if (result == CANCEL_RESULT)
                        return new ErrorResponse(request.ID, ServerErrorCode.Template_Cancelled, "Batch cancelled");

                    // The reply echoes the value the client sent, not the scheduler's result
                    // object.
                    return CreatePortDataItemResponse(null, request.ID, request.IID, portIndex, dataItem, value);
                });

                port.Scheduler.SetDataItem(tSRV, dataItem, value, request.TimeTag);


                // Result will come later
                return null;
            }

            /// <summary>
            /// Builds the data-item address from the IID, a port index padded to at least two
            /// digits, and the item name after a double slash. Port 7 and item "Speed" give
            /// "/&lt;iid&gt;/07//Speed", while port 123 stays "123".
            /// </summary>
            Response CreatePortDataItemResponse(long? time, int? id, IID iid, int portIndex, string dataItem, object value)
            {
                var res = new SimpleResponse(string.Format("/{0}/{1:00}//{2}", iid, portIndex, dataItem), id, value);
                res.Time = time;
                return res;
            }

            /// <summary>
            /// Returns the port's last take ID as raw bytes. Unlike the data-item handlers it does
            /// no protocol version check and answers at once.
            /// </summary>
            private object Request_IID_Port_LastTakeID(Request request, int portIndex)
            {
                if (RENDERER == null || RENDERER.ClusterClock == null)
                {
                    return new ErrorResponse(request.ID, ServerErrorCode.NotReady, "Request IID Port LastTakeID found renderer not ready",
                        RENDERER == null ? "Renderer not ready" : "Cluster Clock not ready");
                }

                RemoteSceneUser remote;
                IScenePort port;
                string instanceID;
                var errorResult = ResolvePort(request, portIndex, out remote, out port, out instanceID);
                if (errorResult != null)
                    return errorResult;

                var cp = port.CurrentActionProcessor;

                var guid = port != null ? port.LastTakeID : Guid.Empty;

                // Guid.ToByteArray yields 16 bytes, which are sent as the response value under the
                // request's own address.
                return new SimpleResponse(request.Address, request.ID, guid.ToByteArray());
            }

            /// <summary>
            /// Pipe IIDs are converted directly to a connection ID and carry no instance ID. Any
            /// other IID becomes the instance ID "?" plus its text, with connection ID 0. The
            /// result is false when VCommonRemoting2 has no scene user for that connection.
            /// </summary>
            bool GetRemoteSceneUser(IID iid, out RemoteSceneUser remote, out string instanceID)
            {
                remote = null;
                instanceID = null;

                Int32 connectionID;
                if (iid.IsPipe)
                {
                    instanceID = null;
                    connectionID = (Int32)iid;
                }
                else
                {
                    instanceID = "?" + iid.ToString();
                    connectionID = 0;
                }

                if (!VCommonRemoting2.GetRemoteSceneUser(connectionID, out remote))
                    return false;

                return true;
            }




            /// <summary>
            /// Maps scheduler error kinds to server error codes, keeping the exception's message
            /// and the exception itself on the response. Kinds not listed become Unexpected.
            /// </summary>
            ErrorResponse TranslateError(int requestID, string message, SolbeDoremotingException error)
            {
                switch (error.Error)
                {
                    case SolbeDoremotingError.Argument:
                        return new ErrorResponse(requestID, ServerErrorCode.Port_WrongMethodParams, message, error.Message, error);
                    case SolbeDoremotingError.NotOpen:
                        return new ErrorResponse(requestID, ServerErrorCode.NotReady, message, error.Message, error);
                    case SolbeDoremotingError.NotConnected:
                        return new ErrorResponse(requestID, ServerErrorCode.Port_NotFound, message, error.Message, error);
                    // An unknown ID and a failed port verification are both reported to the client
                    // as an unknown IID.
                    case SolbeDoremotingError.UnknownID:
                    case SolbeDoremotingError.PortVerify:
                        return new ErrorResponse(requestID, ServerErrorCode.Unknown_IID, message, error.Message, error);
                    default:
                        return new ErrorResponse(requestID, ServerErrorCode.Unexpected, message, error.Message, error);
                }
            }

            /// <summary>
            /// A reference-identity sentinel marking a cancelled asynchronous call. Being static,
            /// one instance is shared by every session.
            /// </summary>
            static object CANCEL_RESULT = new object();

            public partial class RemotingVMS : HTTP_Service
            {
                /// <summary>
                /// Concurrent maps so lookups from network sessions and connections to Remoting4
                /// sessions can run from several request threads at once.
                /// </summary>
                ConcurrentDictionary<Zalrafen.Network.Session, Session> sessionDict = new ConcurrentDictionary<Zalrafen.Network.Session, Session>();
                ConcurrentDictionary<IConnection, Session> connectionDict = new ConcurrentDictionary<IConnection, Session>();

                /// <summary>
                /// Completed by OnStopped. ServiceMainLoopAsync waits on it to move the service to
                /// Stopping.
                /// </summary>
                System.Threading.Tasks.TaskCompletionSource<Boolean> stoppingService = new TaskCompletionSource<bool>();

                public RemotingVMS() : base()
                {
                    // The service stays at Configuration until ServiceMainLoopAsync starts and
                    // raises it to Running.
                    ServiceRunlevel = ServiceRunlevel.Configuration;
                    OnStopped += () => stoppingService.SetResult(true);


                    {
                        // Requests to the bare service path are redirected to the versioned
                        // "./1.0" path.
                        var node = httpServer.pathTree.AddNode(new Uri("http://localhost/servicename/").Segments, 0);
                        node.httpHandler = new HTTPHandler_Redirection_Moved_Temporary { newURLRelative = @"./1.0" };
                        serviceNode = node;
                    }
                    {
                        var node = httpServer.pathTree.AddNode(new Uri("http://localhost/servicename/1.0/").Segments, 0);
                        // The version root is served by a HandlerTree over the whole server path
                        // tree.
                        node.httpHandler = new HandlerTree() { rootPathNode = httpServer.pathTree };

                    }
                    {
                        // The Remoting4 path without a trailing slash is redirected to the slash
                        // form, which the action handler below serves.
                        var node = httpServer.pathTree.AddNode(new Uri("http://localhost/servicename/1.0/Remoting4").Segments, 0);
                        node.httpHandler = new HTTPHandler_Redirection_Moved_Temporary { newURLRelative = @"./" };
                    }
                    {
                        var node = httpServer.pathTree.AddNode(new Uri("http://localhost/servicename/1.0/Remoting4/").Segments, 0);
                        // Plain HTTP requests go to the action handler. Unmatched actions also end
                        // up in CustomMethodHandlerAsync, with a null method.
                        node.httpHandler = new ActionHandler()
                        {
                            OnFallbackActionAsync = FallbackActionAsync,
                            OnCustomMethodAsync = CustomMethodHandlerAsync
                        };

                        // subtreeFallback lets this node serve every deeper path, so arbitrary
                        // remoting addresses after the slash reach the handler.
                        node.subtreeFallback = true;
                    }

                    {
                        var node = httpServer.pathTree.AddNode(new Uri("http://localhost/servicename/1.0/Remoting4/WS").Segments, 0);

                        // The WebSocket server is started here in the constructor, and each
                        // connection gets its own WebsocketSession.
                        Server wsServer = new Server { OnCreateSession = (s, c, con) => new WebsocketHandler.WebsocketSession(s, c, con) };
                        wsServer.Start();

                        node.httpHandler = new WebsocketHandler { server = wsServer };
                        node.subtreeFallback = true;
                    }

                    API20Extensions.AddAPI20Base(this, true);

                    // Reports the license details whose limits are exceeded, each with its
                    // message, plus a link for solving them. The link is null when
                    // GetSolveLicenseIssuesUri returns none.
                    API20Extensions.AddAPI20Node(this, "licenseissues", jscon =>
                    {
                        var infos = License.Flow.DetailsCopy.Create(false).GetDetailValues();

                        var issues = new
                        {
                            items = from dv in infos
                                    where dv.Values.IsExceeded
                                    select new { detail = dv.Detail.ToString(), message = dv.GetExceededMessage() },
                            uri_issuesBar = License.Flow.IInfoExtensions.GetSolveLicenseIssuesUri(infos, "issuesbar")?.ToString()
                        };

                        return issues;
                    }, false);


                    //construct per-service session factory (adding our own name and URL, etc..)
                    serviceNode.name = "remoting";
                    // Sessions are created by the HTTP server but renamed "http_R4_" plus the
                    // service node name, so they can be told apart from other services' sessions.
                    OnCreateSession = (svr, clt, con) =>
                    {
                        var resultSession = httpServer.CreateSession(svr, clt, con);

                        resultSession.name = "http_R4_" + serviceNode.name;
                        return resultSession;
                    };

                    // Starts the runlevel loop in the background. The constructor does not wait
                    // for it.
                    Task.Factory.StartNew(ServiceMainLoopAsync, TaskCreationOptions.DenyChildAttach);
                }

                /// <summary>
                /// Holds the service at Running until stoppingService completes, then marks it
                /// Stopping.
                /// </summary>
                async Task ServiceMainLoopAsync()
                {
                    ServiceRunlevel = ServiceRunlevel.Running;

                    await stoppingService.Task;

                    ServiceRunlevel = ServiceRunlevel.Stopping;
                }


                /// <summary>
                /// Turns an HTTP request into Remoting4 arguments, runs it on a temporary VMS
                /// session and writes that session's response into sb.
                /// </summary>
                static async Task<StringBuilder> ProcessRequest(HTTPHandler.RequestContext rc, StringBuilder sb, string[] toks, string address, long? timeTag)
                {
                    Object[] args = null;
                    // For normal addresses each token is parsed as a JSON scalar, falling back to
                    // the raw string. No tokens means a single argument 1L. The tokens 5, "abc"
                    // and x become 5, abc and x.
                    if (!CMD.Equals(address, StringComparison.InvariantCultureIgnoreCase))
                    {
                        args = toks == null || toks.Length == 0 ? new object[] { 1L } : toks.Select(t =>
                        {
                            try
                            {
                                // JSON objects and arrays are not JValues, so they fall through
                                // and are passed on as the unparsed token text.
                                var j = Newtonsoft.Json.Linq.JToken.Parse(t);
                                if (j is Newtonsoft.Json.Linq.JValue jv)
                                    return jv.Value;
                            } catch
                            {
                                return t;
                            }

                            return t;
                        }).ToArray();

                        // Json.NET reads integers as long, so values whose magnitude is below
                        // Int32.MaxValue are narrowed to int: 42 becomes int, 3000000000 stays
                        // long.
                        args = args.Select(a => a is long && Math.Abs((long)a) < Int32.MaxValue ? (int)(long)a : a).ToArray();
                    }
                    else
                    {
                        // For /cmd, the second token carries the address and arguments in the
                        // WebSocket encoding, so at least two tokens are needed. Its request ID is
                        // discarded and its time tag replaces the one passed in.
                        address = WebsocketHandler.GetAddressAndArguments(toks[1], out int? id, out timeTag, out args);
                    }

                    // Each HTTP request gets its own VMS session. It is null when there is no
                    // server singleton or it is shutting down.
                    var r4session = Remoting4Server.Singleton?.CreateVmsSession(nameof(RemotingVMS), rc);
                    if (r4session == null)
                        return rc.ResponseHeader.GetResponse_ServerError(sb).Append("Remoting4 is shutting down");
                    try
                    {
                        // A null from Session.ProcessRequest means the answer is deferred, so the
                        // session's asynchronous response task is awaited instead.
                        var ayncResponseTask = Session.ProcessRequest(r4session, address, timeTag, args) ?? r4session.AsyncResponseTask();

                        Response r = await ayncResponseTask;
                        if (r == null)
                            return rc.ResponseHeader.GetResponse_ServerError(sb).Append("unexpected error processing request");

                        r.CreateHttpResponse(rc, sb);
                        return sb;
                    }
                    finally
                    {
                        // The temporary session is removed even when processing throws, so each
                        // HTTP request leaves no session behind.
                        Remoting4Server.Singleton?.RemoveVmsSession(r4session);
                    }
                }


                Task<bool> FallbackActionAsync(HTTPHandler.RequestContext rc, StringBuilder sb)
                {
                    return CustomMethodHandlerAsync(null, rc, sb);
                }

                /// <summary>
                /// Match addresses of the form /xxxx/yy/Cue and /xxxx/yy/Play, with a
                /// four-character and a two-character segment.
                /// </summary>
                readonly static Regex CUE = new Regex(@"^\/[0-9a-zA-z]{4}\/[0-9a-zA-z]{2}\/Cue$");
                readonly static Regex PLAY = new Regex(@"^\/[0-9a-zA-z]{4}\/[0-9a-zA-z]{2}\/Play$");
                /// <summary>
                /// Compared case-insensitively in ProcessRequest to select WebSocket-style command
                /// parsing.
                /// </summary>
                static string CMD = @"/cmd";
            }
        }
    }
}
