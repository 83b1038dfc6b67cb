/*
 * Runs one remoting client session. On a raw socket, Run waits until data can be read or output is
 * pending. It reads the available bytes into a buffer, parses OSC messages and bundles, and hands
 * each one through DispatchOscMessage and DispatchOscElement to ProcessRequest. ProcessRequest
 * turns the address into a Request_* method name and calls it by reflection, or builds an HTML
 * index page for HTTP callers. Results pass through AddResponse, which sends each one to the
 * websocket session, to the queue that Run writes back as OSC packets, or to the HTTP completion
 * source. Shutdown stops the loop thread, and Run's finally block takes the session off the
 * server's list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Zalrafen.Kernel.Sys;
using Zalrafen.Network.HTTP;
using Zalrafen.Remoting4;
using Zalrafen.Remoting4.Internal;

namespace Zalrafen.Kernel.CModel
{
    public partial class Remoting4Server
    {
        #region Socket Session

        internal partial class Session
        {
            /// <summary>
            /// HTTP variant: keeps the request context, which ProcessRequest attaches to every
            /// Request. It also creates the completion source that AddResponse completes with the
            /// first response that carries a request ID; later TrySetResult calls on it have no
            /// effect.
            /// </summary>
            public Session(Remoting4Server server, string name, HTTPHandler.RequestContext rc)
            {
                this.server = server;
                reqContext = rc;
                tcsAsyncResponses_VMS = new TaskCompletionSource<Response>();
            }
            /// <summary>
            /// Websocket variant: keeps only the websocket session, which ProcessRequest passes
            /// into each Request and AddResponse uses in WebSocket_Mode. No completion source is
            /// created here, so the null-conditional calls on tcsAsyncResponses_VMS skip it.
            /// </summary>
            public Session(Remoting4Server server, WebsocketHandler.WebsocketSession wss)
            {
                this.server = server;
                wsSession = wss;
            }

            /// <summary>
            /// Socket loop for one session. It repeats until shutdown is set or a SocketException
            /// is stored in exc. Each pass waits up to 100 ms, so a shutdown flag set by Shutdown
            /// is seen within about that time. After the loop it closes the socket; the finally
            /// block always deregisters the session, even when an exception other than
            /// SocketException escapes.
            /// </summary>
            void Run()
            {
                try
                {

                    // A zero-length receive is used only as a readiness signal. The bytes
                    // themselves are read synchronously afterwards, sized by socket.Available.
                    var defaultArr = new byte[] { };
                    // A null value means no operation of that kind is outstanding. This keeps at
                    // most one pending receive and one pending send across loop passes.
                    IAsyncResult asyncReceive = null;
                    IAsyncResult asyncSend = null;
                    

                    // Set from the catch blocks when a socket call fails; a non-null value ends
                    // the while loop after the current pass.
                    var exc = (Exception)null;


                    while (!shutdown && exc == null)
                    {

                        try
                        {

                            // A new readiness receive is started only after the previous one was
                            // ended in case 0, which sets asyncReceive back to null.
                            if (asyncReceive == null)
                                asyncReceive = socket.BeginReceive(defaultArr, 0, 0, SocketFlags.None, null, null);


                            { // Receive/Send 

                                // Index 0 means data is readable. Index 1 means the outstanding
                                // send finished or, when no send is pending, that AddResponse set
                                // pendingResponsesTrigger. On timeout WaitAny returns
                                // WaitHandle.WaitTimeout, which falls to the default branch so the
                                // loop can re-check shutdown.
                                var waitIdx = WaitHandle.WaitAny(new[] { asyncReceive.AsyncWaitHandle, asyncSend != null ? asyncSend.AsyncWaitHandle : pendingResponsesTrigger }, 100);
                                switch (waitIdx)
                                {
                                    case 0: // Receive completed

                                        socket.EndReceive(asyncReceive);
                                        asyncReceive = null;

                                        // A completed zero-byte receive with nothing available is
                                        // treated as the peer closing the connection, and the
                                        // session ends.
                                        var avail = socket.Available;
                                        if (avail == 0)
                                        {
                                            // closed
                                            shutdown = true;
                                            continue;
                                        }
                                        else
                                        {
                                            // Grow is called with the byte count before reading,
                                            // because the loop below writes exactly avail bytes
                                            // starting at bufferFilled.
                                            Grow(avail);
                                            while (avail > 0)
                                            {
                                                // Receive can return fewer bytes than requested, so
                                                // the loop keeps reading and moves bufferFilled
                                                // forward until every announced byte has been
                                                // copied. When tracing is on, each chunk is also
                                                // written to traceIn.
                                                var rcvCnt = socket.Receive(buffer, bufferFilled, avail, SocketFlags.None);
                                                if (rcvCnt > 0 && traceOk)
                                                    traceIn.Write(buffer, bufferFilled, rcvCnt);
                                                avail -= rcvCnt;
                                                bufferFilled += rcvCnt;
                                            }

                                            // idx is the parse position in buffer. Only the bytes
                                            // before it are removed after the loop.
                                            int idx = 0;
                                            while (bufferFilled > 0 && !shutdown)
                                            {
                                                try
                                                {
                                                    // Each message is parsed from idx over the bytes not
                                                    // yet consumed. IncompleteData stops the loop so a
                                                    // partial message stays in the buffer until more
                                                    // bytes arrive.
                                                    var msg = new OscMessage(new OscDataSegment(buffer, idx, bufferFilled - idx));
                                                    if (msg.IncompleteData)
                                                        break;
                                                    // idx moves forward by the uint that
                                                    // DispatchOscMessage returns, which comes from the
                                                    // trailing uint element of the message or bundle.
                                                    idx += (int)DispatchOscMessage(msg);
                                                }
                                                catch (OscMalformedDataException ex)
                                                {
                                                    // Malformed input ends the whole session rather than
                                                    // trying to resynchronise on the stream.
                                                    shutdown = true;
                                                    break;
                                                }
                                            }
                                            // Moves the unconsumed tail to the start of the
                                            // buffer. Example: with bufferFilled 100 and idx 60,
                                            // 40 bytes move to offset 0 and bufferFilled becomes
                                            // 40.
                                            if (idx > 0)
                                            {
                                                Buffer.BlockCopy(buffer, idx, buffer, 0, bufferFilled - idx);
                                                bufferFilled -= idx;
                                            }
                                        }

                                        // continue to send responses...
                                        goto case (1);



                                    // Reached directly, or by falling through from a receive so
                                    // that responses produced by dispatch go out without waiting
                                    // for another wait cycle.
                                    case 1: // Send completed

                                        // If a send is still in flight, waits up to 100 ms for it.
                                        // A timeout or a receive signal goes back to the outer
                                        // loop, and the receive is handled on the next pass. After
                                        // case 0, asyncReceive is null, so only the send handle is
                                        // waited on.
                                        if (asyncSend != null)
                                        {
                                            waitIdx = WaitHandle.WaitAny(asyncReceive == null ? new[] { asyncSend.AsyncWaitHandle } : new[] { asyncSend.AsyncWaitHandle, asyncReceive.AsyncWaitHandle }, 100);
                                            switch (waitIdx)
                                            {

                                                case 0: // send complete

                                                    // The send is ended and cleared before a new
                                                    // BeginSend below, so two sends never overlap on the
                                                    // socket.
                                                    socket.EndSend(asyncSend);
                                                    asyncSend = null;

                                                    break;

                                                default:
                                                    continue;
                                            }
                                        }


                                        // Send pending data
                                        var sndSeg = new OscDataSegment();


                                        // completed async data

                                        if (asyncTasks.Count > 0)
                                        {
                                            // Walks backwards so that RemoveAt does not shift
                                            // entries not yet visited. The continuations stored by
                                            // DispatchOscElement already turn handler faults into
                                            // ErrorResponse, so a faulted entry here is dropped
                                            // without a response. A completed entry's result is
                                            // queued through AddResponse and drained by the loop
                                            // just below.
                                            for (int i = asyncTasks.Count - 1; i >= 0; i--)
                                            {
                                                var req = asyncTasks[i];
                                                if (req.IsFaulted)
                                                {
                                                    asyncTasks.RemoveAt(i);
                                                }
                                                else if (req.IsCompleted)
                                                {

                                                    asyncTasks.RemoveAt(i);
                                                    AddResponse(req.Result);
                                                }
                                            }

                                        }


                                        // Batches queued responses into one OscWriter buffer so
                                        // that a single BeginSend carries them all.
                                        if (pendingResponses.Count > 0)
                                        {

                                            OscWriter writer = new OscWriter(true);

                                            // Time tag of the bundle currently open in the writer;
                                            // null means no bundle is open.
                                            long? lastBundle = null;

                                            Response resp;
                                            while (pendingResponses.TryDequeue(out resp))
                                            {

                                                // True when the response's time differs from the
                                                // open bundle; two nulls count as equal. Example
                                                // with times 5, 5, null, 7: the first 5 opens a
                                                // bundle and the second joins it. The null closes
                                                // that bundle and is written as its own packet. The
                                                // 7 opens a new bundle, which is closed after the
                                                // loop.
                                                if (!(resp.Time?.Equals(lastBundle) ?? (lastBundle == null)))
                                                {
                                                    if (lastBundle != null)
                                                        writer.EndBundle().EndPacket();
                                                    lastBundle = resp.Time;
                                                    if (lastBundle != null)
                                                        writer.BeginPacket().BeginBundle(resp.Time.Value);
                                                }
                                                if (lastBundle != null)
                                                {
                                                    resp.Serialize(writer);
                                                }
                                                else
                                                {
                                                    writer.BeginPacket();
                                                    resp.Serialize(writer);
                                                    writer.EndPacket();
                                                }

                                                // Stops after more than 64 KiB has been written. The
                                                // remaining responses stay queued, and because the
                                                // trigger is reset only when the queue is empty, the
                                                // next pass sends them.
                                                if (writer.Filled > 64 * 1024)
                                                    break;

                                            }

                                            if (lastBundle != null)
                                                writer.EndBundle().EndPacket();

                                            // Produces the segment to send; if no responses were
                                            // queued, sndSeg stays the empty default and nothing
                                            // is sent.
                                            sndSeg = writer.Close();
                                        }


                                        // Uses the same lock as AddResponse, so the emptiness
                                        // check and Reset cannot slip between another thread's
                                        // Enqueue and Set and leave a queued response without a
                                        // signal.
                                        lock (pendingResponses)
                                        {
                                            if (pendingResponses.IsEmpty)
                                                pendingResponsesTrigger.Reset();
                                        }


                                        // A send is started only when there is data. A
                                        // SocketException from BeginSend is stored in exc, which
                                        // ends the loop after this pass.
                                        if (!sndSeg.IsEmpty)
                                        {
                                            try
                                            {
                                                asyncSend = socket.BeginSend(sndSeg.Data, sndSeg.Offset, sndSeg.Count, SocketFlags.None, null, null);

                                                if (traceOk)
                                                    traceOut.Write(sndSeg.Data, sndSeg.Offset, sndSeg.Count);
                                            }
                                            catch (SocketException ex)
                                            {
                                                exc = ex;
                                            }
                                        }

                                        break;



                                    // Wait timeout: nothing to do, so the loop goes round again
                                    // and re-checks shutdown and exc.
                                    default:



                                        break;

                                }
                            }
                        }
                        catch (SocketException ex)
                        {
                            // Socket failures end the loop through exc so that the closing code
                            // below still runs. Other exceptions leave Run and only the finally
                            // block runs.
                            exc = ex;
                        }
                        catch (ThreadAbortException)
                        {
                            // Raised when Shutdown aborts a thread that did not stop within one
                            // second. The runtime raises this exception again when the catch block
                            // is left, so the finally block is what reliably deregisters the
                            // session.
                            break;
                        }
                    }


                    try
                    {
                        // Shutdown and Close errors are ignored because the peer may already have
                        // closed the connection.
                        socket.Shutdown(SocketShutdown.Both);
                        socket.Close();
                    }
                    catch { }

                    socket = null;

                }
                finally
                {
                    // The sessions list belongs to the server and is locked while this session is
                    // removed. Sys.Transactions.CancelAll is then called for this session inside
                    // the same lock.
                    lock (server.sessions)
                    {
                        server.sessions.Remove(this);
                        Sys.Transactions.CancelAll(this);
                    }
                }
            }



            /// <summary>
            /// For a bundle, each nested message is dispatched with the bundle's time tag, and a
            /// nested bundle replaces it with its own tag. The first uint element found is returned
            /// at once, and elements after it are not dispatched. A bundle without one returns 0. A
            /// plain message is handed to DispatchOscElement with the time tag it was given.
            /// </summary>
            uint DispatchOscMessage(OscMessage oscMessage, long? timeTag = null)
            {
                if (oscMessage.MessageType == OscMessageType.Bundle)
                {

                    timeTag = oscMessage.TimeTag;
                    foreach (var el in oscMessage.Elements)
                    {

                        if (el is OscMessage)
                            DispatchOscMessage((OscMessage)el, timeTag);
                        else if (el is uint)
                            return (uint)el;

                    }
                    return 0;
                }
                else
                {

                    return DispatchOscElement(oscMessage, timeTag);
                }
            }



            /// <summary>
            /// Needs at least two elements, with a uint last; otherwise the session is shut down
            /// and 0 is returned. The trailing uint is removed from the arguments and returned.
            /// Example: elements 7, 3.5f, 42u give requestID 42 and arguments 7, 3.5f, and
            /// ProcessRequest then builds a Request with ID 7.
            /// </summary>
            uint DispatchOscElement(OscMessage oscMessage, long? timeTag = null)
            {

                var oscAddress = oscMessage.Address;
                var oscArgs = oscMessage.Elements.ToArray();
                if (oscArgs.Length < 2 || !(oscArgs[oscArgs.Length - 1] is uint))
                {
                    shutdown = true;
                    return 0;
                }
                var requestID = (uint)oscArgs[oscArgs.Length - 1];
                Array.Resize(ref oscArgs, oscArgs.Length - 1);

                if (!(oscArgs[0] is int))
                {
                    // Without an int first argument, no handler is called. Notify receives a
                    // Request made from the address and the trailing uint, and that uint is still
                    // returned as the dispatch result.
                    Notify(new Request(oscAddress, requestID), "Request ID missing!");
                    return requestID;
                }


                // Index 0 is the int request number, so conversion starts at 1. Nested OSC
                // messages that TryGetSimpleArray can flatten are replaced by the resulting array,
                // so handler parameters can bind to plain arrays.
                for (int idx = 1; idx < oscArgs.Length; idx++)
                {
                    var msg = oscArgs[idx] as OscMessage;
                    object item;
                    if (msg?.TryGetSimpleArray(out item) ?? false)
                        oscArgs[idx] = item;
                }




                // oscArgs is passed as the params array itself, so when ProcessRequest writes the
                // Request into args[0], oscArgs[0] changes too. Any later Array.Resize in
                // ProcessRequest affects only its own copy.
                var asyncTask = ProcessRequest(this, oscAddress, timeTag, oscArgs);
                if (asyncTask != null)
                {
                    // A result that is already complete is queued at once. A pending or faulted
                    // task gets a continuation that turns a fault into an InternalServerError
                    // response built from the base exception. The continuation is kept in
                    // asyncTasks until Run collects it.
                    if (asyncTask.IsCompleted && !asyncTask.IsFaulted)
                        AddResponse(asyncTask.Result);
                    else
                    {
                        var request = oscArgs[0] as Request;
                        asyncTasks.Add(asyncTask.ContinueWith(t => t.IsFaulted
                            ? new ErrorResponse(request.ID, ServerErrorCode.InternalServerError, "Internal server error", t.Exception.GetBaseException().Message, t.Exception.GetBaseException())
                            : t.Result));
                    }
                }


                return requestID;

            }



            /// <summary>
            /// Builds the Request and routes by address. args[0] must hold the int request number,
            /// and it is replaced by the Request so that every Request_* handler takes a Request as
            /// its first parameter. For HTTP sessions the addresses "/", "/Zalrafen/" and
            /// "/Zalrafen/Options/" return HTML pages directly. All other addresses become a method
            /// name that is invoked on the session.
            /// </summary>
            internal static Task<Response> ProcessRequest(Session session, string address, long? timeTag, params object[] args)
            {
                if (args == null || args.Length == 0) return null;

                var hrc = session.reqContext;
                var ws = session.wsSession;
                Request req = null;
                // The HTTP context takes precedence over the websocket session; without either, a
                // plain Request is created.
                if (hrc != null) req = new Request(address, (int)args[0], timeTag, hrc);
                else if (ws != null) req = new Request(address, (int)args[0], timeTag, ws);
                else req = new Request(address, (int)args[0], timeTag);
                args[0] = req;
                string methodName = null;

                if (hrc != null)
                {
                    // The HTML pages exist only for HTTP sessions. In other modes these addresses
                    // go on to the name mapping below; for example, "/" splits into two empty
                    // parts and gets an invalid-address error.
                    switch (address)
                    {
                        case "/":
                            var htmlres = new HtmlResponse(address, req.ID);
                            htmlres.AddHeader1("Zalrafen HTTP Remoting (beta)");
                            htmlres.AddHeader2("General");
                            htmlres.AddLink("Zalrafen/", "Zalrafen/");

                            // Pipe and scene links are added only when a renderer with a cluster
                            // clock exists.
                            if (RENDERER != null && RENDERER.ClusterClock != null)
                            {

                                htmlres.AddHeader2("Pipes");
                                // Pipe indices 0 to PipeCount-1 are cast to IID. Each link is the
                                // IID text followed by "/", which leads to the per-IID page below.
                                for (int i = 0, cnt = MachineManager.LocalInternal.PipeCount; i < cnt; i++)
                                {
                                    var iid = (IID)i;
                                    var ids = iid.ToString();
                                    htmlres.AddLink(ids + "/", ids + "/");
                                }

                                htmlres.AddHeader2("Scenes");

                                foreach (var scene in SceneUserBase.GetAllScenes(SceneUserType.Any))
                                {
                                    var iid = scene.IID;
                                    var ids = iid.ToString();
                                    htmlres.AddLink(ids + "/", ids + "/", scene.GetDisplayName(true, true));
                                }
                            }

                            return Task.FromResult<Response>(htmlres);

                        case "/Zalrafen/":

                            var htmlres_zalrafen = new HtmlResponse(address, req.ID);
                            htmlres_zalrafen.AddHeader1("Zalrafen System");
                            htmlres_zalrafen.AddHeader2("General");
                            // Lists each Request_Zalrafen_ method with the prefix removed, its
                            // parameters apart from the leading Request, and its Description.
                            // Overloads each get a link; for example, the setter below shows
                            // "Version" with "(Int32 setVersion) : Set protocol version". The four
                            // excluded names are reached through address prefixes rather than as
                            // named commands.
                            var t = typeof(Session);
                            foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.InvokeMethod))
                            {
                                var n = m.Name;
                                if (n.StartsWith("Request_Zalrafen_"))
                                {
                                    n = n.Substring("Request_Zalrafen_".Length);

                                    if (n == "DataItem"
                                        || n == "Options_DataItem"
                                        || n == "Options_DataModel"
                                        || n == "Raw")
                                        continue;

                                    var pms = m.GetParameters().Skip(1).Select(p => p.ParameterType.Name + " " + p.Name);
                                    var td = m.GetCustomAttributes(typeof(DescriptionAttribute), false).OfType<DescriptionAttribute>().FirstOrDefault();
                                    htmlres_zalrafen.AddLink(n, n, "(" + string.Join(", ", pms) + ") : " + td?.Description);
                                }
                            }
                            htmlres_zalrafen.AddLink("Options/", "Options/", "Live Options");

                            if (RENDERER != null && RENDERER.ClusterClock != null)
                            {
                                // Data model items become links of the form ".//." plus the key.
                                // Relative to "/Zalrafen/", a link resolves to "/Zalrafen//.key",
                                // which the prefix check below sends to Request_Zalrafen_DataItem.
                                // Group entries are skipped.
                                var projData = RENDERER.ProjectFile.ProjectData.DataModel;
                                if (projData != null)
                                {
                                    htmlres_zalrafen.AddHeader2("Project Data");
                                    var helper = new DataModelHelper(null, projData);

                                    if (helper.Items != null)
                                        foreach (var item in helper.Items)
                                            if (!(item.Value is Zalrafen.Remoting4.SceneModel.Group))
                                                htmlres_zalrafen.AddLink(".//." + item.Key, "." + item.Key, "(" + item.Value.GetType().Name + ") " + item.Value.Description);

                                }
                            }

                            return Task.FromResult<Response>(htmlres_zalrafen);

                        case "/Zalrafen/Options/":


                            // The "DataModel" link resolves to "/Zalrafen/Options/DataModel",
                            // which the general prefix rule turns into
                            // Request_Zalrafen_Options_DataModel. The option item links resolve to
                            // "/Zalrafen/Options//.key" and go to
                            // Request_Zalrafen_Options_DataItem.
                            var htmlres_option = new HtmlResponse(address, req.ID);
                            htmlres_option.AddHeader1("Live Options");

                            if (RENDERER != null && RENDERER.ClusterClock != null)
                            {

                                htmlres_option.AddHeader2("Data Model");
                                htmlres_option.AddLink("DataModel", "DataModel");

                                htmlres_option.AddHeader2("Options");

                                var optHelper = new DataModelHelper(null, MachineManager.LocalInternal.Options.GetRemoteDataModel());
                                foreach (var item in optHelper.Items)
                                    if (!(item.Value is Zalrafen.Remoting4.SceneModel.Group))
                                        htmlres_option.AddLink(".//." + item.Key, "." + item.Key, "(" + item.Value.GetType().Name + ") " + item.Value.Description);

                            }

                            return Task.FromResult<Response>(htmlres_option);
                    }
                }

                // Order matters: the double-slash and Raw prefixes must be tested before the
                // general "/Zalrafen/" rule, which would otherwise treat them as command names.
                // Under that rule the rest of the path has its slashes turned into underscores, so
                // "/Zalrafen/Options/DataModel" becomes Request_Zalrafen_Options_DataModel.
                if (address.StartsWith("/Zalrafen//")) methodName = "Request_Zalrafen_DataItem";
                else if (address.StartsWith("/Zalrafen/Options//")) methodName = "Request_Zalrafen_Options_DataItem";
                else if (address.StartsWith("/Zalrafen/Raw/")) methodName = "Request_Zalrafen_Raw";
                else if (address.StartsWith("/Zalrafen/")) methodName = "Request_Zalrafen_" + address.Substring("/Zalrafen/".Length).Replace('/', '_');
                else
                {
                    // IID addresses split as follows. "/id/cmd" gives three parts and calls
                    // Request_IID_cmd. "/id//path" has an empty third part and goes to DataItem.
                    // "/id/port/" goes to the port page or to Port_DataItem. "/id/port/cmd" goes
                    // to Request_IID_Port_cmd.
                    var arr = address.Split('/');
                    IID id;
                    if (arr.Length >= 3 && IID.TryFromString(arr[1], out id))
                    {

                        if (arr.Length == 3)
                        {
                            if (hrc != null && arr[2] == "")
                            {
                                var htmlres = new HtmlResponse(address, req.ID);

                                ISceneHandle scene = null;

                                // Pipes are resolved to the scene currently in their layout, by
                                // index. Other IIDs are looked up through FindScene with "?"
                                // prepended to the id text.
                                if (id.IsPipe)
                                {
                                    scene = RENDERER.RenderLayoutManager.GetCurrentLayoutScene((int)id);
                                    htmlres.AddHeader1($"Pipe {id} actual scene: {(scene == null ? "not found" : scene.IID.ToString())}");
                                }
                                else
                                {
                                    var scidx = 0;
                                    scene = SceneUserBase.FindScene($"?{id}", out scidx);
                                    htmlres.AddHeader1($"Scene {id} {(scene == null ? "not found" : "")}");
                                }

                                if (scene != null)
                                {
                                    htmlres.AddHeader2("General");
                                    foreach (var m in typeof(Session).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.InvokeMethod))
                                    {
                                        var n = m.Name;
                                        if (n.StartsWith("Request_IID_"))
                                        {
                                            n = n.Substring("Request_IID_".Length);
                                            // Port, DataItem and SceneModel commands have their
                                            // own address forms, so they are left off this page.
                                            // Info, Snapshot and Warmup are listed only for pipes.
                                            if (!n.StartsWith("Port_") && n != "DataItem" && !n.StartsWith("SceneModel_"))
                                            {
                                                if (!id.IsPipe && (n == "Info" || n == "Snapshot" || n == "Warmup"))
                                                    continue;
                                                var pms = m.GetParameters().Skip(1).Select(p => p.ParameterType.Name + " " + p.Name);
                                                var td = m.GetCustomAttributes(typeof(DescriptionAttribute), false).OfType<DescriptionAttribute>().FirstOrDefault();
                                                htmlres.AddLink(n, n, "(" + string.Join(", ", pms) + ") : " + td?.Description);
                                            }
                                        }
                                    }

                                    if (scene.SceneValid)
                                    {
                                        // Ports are listed by two-digit index; for example, the
                                        // third port links to "02/", which the int.TryParse in the
                                        // port branch reads back as 2.
                                        var ports = scene.Scene.ScenePorts.OfType<VComponent>().ToArray();

                                        htmlres.AddHeader2("Ports");

                                        if (ports.Length == 0) htmlres.AddLink("", "", "<none>");
                                        else
                                            for (int i = 0; i < ports.Length; i++)
                                            {
                                                var ids = $@"{i:00}/";
                                                htmlres.AddLink(ids, ids, ports[i].Name);
                                            }


                                    }
                                }

                                return Task.FromResult<Response>(htmlres);
                            }


                            // The third path part is used directly as the command suffix. req.IID
                            // tells the handler which pipe or scene is addressed; for example,
                            // "/id/Info" calls Request_IID_Info.
                            methodName = "Request_IID_" + arr[2];
                            req.IID = id;
                        }
                        else if (arr.Length >= 4)
                        {
                            if (arr[2] == "")
                            {
                                // Path parts after the empty segment are not added to args here.
                                methodName = "Request_IID_DataItem";
                                req.IID = id;
                            }
                            else
                            {
                                int port = -1;
                                if (int.TryParse(arr[2], out port))
                                {

                                    if (arr[3] == "")
                                    {

                                        // The port page appears only for the exact form
                                        // "/id/port/" from an HTTP caller. Methods marked
                                        // Browsable(false) are hidden, and Skip(2) drops the
                                        // Request and port parameters from the listed signature.
                                        if (hrc != null && arr.Length == 4)
                                        {

                                            var htmlres = new HtmlResponse(address, req.ID);
                                            htmlres.AddHeader1($"Port {port:00} of {id}");
                                            htmlres.AddHeader2("General");
                                            var t = typeof(Session);
                                            foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.InvokeMethod))
                                            {
                                                var n = m.Name;
                                                if (n.StartsWith("Request_IID_Port_"))
                                                {
                                                    n = n.Substring("Request_IID_Port_".Length);
                                                    if (n == "DataItem") continue;
                                                    var m_bb = m.GetCustomAttributes(typeof(BrowsableAttribute), false).OfType<BrowsableAttribute>().FirstOrDefault();
                                                    if (m_bb != null && m_bb.Browsable == false) continue;
                                                    var pms = m.GetParameters().Skip(2).Select(p => p.ParameterType.Name + " " + p.Name);
                                                    var td = m.GetCustomAttributes(typeof(DescriptionAttribute), false).OfType<DescriptionAttribute>().FirstOrDefault();
                                                    htmlres.AddLink(n, n, "(" + string.Join(", ", pms) + ") : " + td?.Description);
                                                }
                                            }

                                            return Task.FromResult<Response>(htmlres);
                                        }

                                        // Inserts the port and the remaining path after the
                                        // Request and moves the first caller value to index 3.
                                        // Example: "/S/03//a/b" with arguments req, v gives req,
                                        // 3, "a/b", v. For "/S/03/" the joined path is empty.
                                        methodName = "Request_IID_Port_DataItem";
                                        Array.Resize(ref args, args.Length + 2);
                                        if (args.Length > 3) args[3] = args[1];
                                        args[1] = port;
                                        args[2] = string.Join("/", arr, 4, arr.Length - 4);
                                        req.IID = id;
                                    }
                                    else
                                    {
                                        // Shifts all caller values right by one to make room for
                                        // the port at index 1; for example, req, x, y becomes req,
                                        // 3, x, y.
                                        methodName = "Request_IID_Port_" + arr[3];
                                        Array.Resize(ref args, args.Length + 1);
                                        Array.Copy(args, 1, args, 2, args.Length - 2);
                                        args[1] = port;
                                        req.IID = id;
                                    }




                                }
                                else return Task.FromResult<Response>(new Remoting4Server.ErrorResponse(req.ID, ServerErrorCode.InvalidAddress, $"Unknown or invalid address {address}", ""));
                            }
                        }
                    }
                    else return Task.FromResult<Response>(new Remoting4Server.ErrorResponse(req.ID, ServerErrorCode.InvalidAddress, $"Unknown or invalid address {address}", ""));
                }

                {


                    

                    try
                    {

                        // InvokeMember binds by name and by the runtime types of the arguments,
                        // which is how overloads such as the two Version handlers are told apart.
                        // A handler that returns a Response is wrapped in a completed task, and a
                        // Task<Response> is passed through unchanged. A handler exception is
                        // reported as RequestError, no matching method as InvalidAddress, and any
                        // other failure as InternalServerError.
                        var res = typeof(Session).InvokeMember(methodName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.InvokeMethod,
                                                    null, session, args);

                        if (res is Response)
                            return Task.FromResult((Response)res);
                        else if (res is Task<Response>)
                            return (Task<Response>)res;
                    }
                    catch (TargetInvocationException ex)
                    {
                        var exin = ex.InnerException;
                        return Task.FromResult<Response>(new ErrorResponse(req.ID, ServerErrorCode.RequestError, "Command failed", exin.Message, exin));
                    }
                    catch (MissingMethodException ex)
                    {
                        return Task.FromResult<Response>(new ErrorResponse(req.ID, ServerErrorCode.InvalidAddress, $"Unknown or invalid address {address}", ex.Message, ex));
                    }
                    catch (Exception ex)
                    {
                        return Task.FromResult<Response>(new ErrorResponse(req.ID, ServerErrorCode.InternalServerError, "Internal server error", ex.Message, ex));
                    }
                }

                // Reached when the invoked method returns neither a Response nor a Task<Response>;
                // DispatchOscElement then queues nothing for the request.
                return null;


            }


            /// <summary>
            /// Resolves a handler by name and argument types, with a per-session cache keyed by the
            /// name and type hashes. Exact matches found through GetMethod are cached. Otherwise,
            /// methods of the same name and arity are scanned. A System.Nullable type entry matches
            /// only by-ref or string parameters, and every other entry must equal the parameter
            /// type exactly. A method found by the scan is returned but not cached, so the scan is
            /// repeated on later calls.
            /// </summary>
            private static MethodInfo GetCachedMethod(Session session, string methodName, object[] arguments)
            {
                try
                {
                    var types = MethodID.GetTypes(arguments);
                    var hashes = MethodID.GetTypeHashes(types);

                    var key = new MethodID(methodName, hashes);

                    MethodInfo method = null;
                    if (!session.methodInfoDict.TryGetValue(key, out method))
                    {
                        method = typeof(Session).GetMethod(methodName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.InvokeMethod,
                            null, types, null);

                        if (method != null)
                        {
                            session.methodInfoDict.Add(key, method);
                        }
                        else
                        {

                            var possibleMethods = from MethodInfo x in typeof(Session).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.InvokeMethod) where methodName.Equals(x.Name) select x;

                            foreach (var possibleMethod in possibleMethods)
                            {
                                // Try again, but without type compatibility check on null's
                                ParameterInfo[] parameters = possibleMethod.GetParameters();

                                if (parameters.Length == arguments.Length)
                                {
                                    int idx = 0;
                                    bool matches = true;

                                    foreach (var param in parameters)
                                    {

                                        var t = types[idx++];
                                        if (t == typeof(System.Nullable))
                                        {
                                            if (!param.ParameterType.IsByRef && param.ParameterType != typeof(string))
                                            {
                                                matches = false;
                                                break;
                                            }
                                        }
                                        else if (t != param.ParameterType)
                                        {
                                            matches = false;
                                            break;
                                        }


                                    }

                                    if (matches)
                                        return possibleMethod;
                                }
                            }
                        }
                    }

                    return method;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }

            /// <summary>
            /// Shares its lock with the trigger reset in Run. Websocket sessions hand the response
            /// to wsSession. HTTP sessions do not queue it; the first response with a request ID
            /// completes their task source. Other socket sessions enqueue it and signal Run's wait.
            /// </summary>
            void AddResponse(Response response)
            {
                lock (pendingResponses)
                {

                    if (WebSocket_Mode)
                    {
                        wsSession.EnqueueResponse(response);
                    }
                    else
                    {
                        if (!HTTP_Mode)
                        {
                            pendingResponses.Enqueue(response);
                            pendingResponsesTrigger.Set();
                        }

                        if (response.RequestID != null)
                            tcsAsyncResponses_VMS?.TrySetResult(response);
                    }
                }
            }

            /// <summary>
            /// Sets the flag that Run polls and joins the thread for up to one second before
            /// aborting it. The socket itself is closed by Run on exit. HTTP sessions cancel their
            /// completion source, which has no effect if a result is already set. HTTP and
            /// websocket sessions are also removed from the server's VMS list.
            /// </summary>
            public void Shutdown()
            {
                StopTrace();

                shutdown = true;
                if (thread != null && thread.IsAlive)
                {
                    if (!thread.Join(1000))
                        thread.Abort();
                }

                thread = null;
                if (HTTP_Mode)
                {
                    tcsAsyncResponses_VMS?.TrySetCanceled();
                    server.RemoveVmsSession(this);
                }
                if (WebSocket_Mode)
                {
                    wsSession.Shutdown();
                    server.RemoveVmsSession(this);
                }
            }

            /// <summary>
            /// Returns early with the response from ValidateProtocolVersion when it is non-null;
            /// otherwise it reports the session's current version.
            /// </summary>
            [Description("Get protocol version")]
            Response Request_Zalrafen_Version(Request request)
            {
                var err = ValidateProtocolVersion(request.ID, 1);
                if (err != null) return err;

                return new SimpleResponse(request.Address, request.ID, version);
            }

            /// <summary>
            /// Values below MIN_VERSION are rejected, and values above MAX_VERSION are clamped and
            /// stored as MAX_VERSION. The reply carries the stored value, so a client that asks for
            /// MAX_VERSION+2 learns that MAX_VERSION was applied.
            /// </summary>
            [Description("Set protocol version")]
            Response Request_Zalrafen_Version(Request request, int setVersion)
            {
                var err = ValidateProtocolVersion(request.ID, 1);
                if (err != null) return err;

                if (setVersion < MIN_VERSION)
                    return new ErrorResponse(request.ID, ServerErrorCode.NotSupported, $"Protocol version {setVersion} not supported. Use version between {MIN_VERSION} and {MAX_VERSION}");

                if (setVersion > MAX_VERSION) setVersion = MAX_VERSION;

                this.version = setVersion;
                return new SimpleResponse(request.Address, request.ID, version);
            }

            /// <summary>
            /// After the same protocol check, the reply is built by CreateZalrafenInfoResponse for
            /// this request's ID.
            /// </summary>
            [Description("Get system information")]
            Response Request_Zalrafen_Info(Request request)
            {
                var err = ValidateProtocolVersion(request.ID, 1);
                if (err != null) return err;

                return this.CreateZalrafenInfoResponse(request.ID);
            }
        }
        #endregion

    }
}
