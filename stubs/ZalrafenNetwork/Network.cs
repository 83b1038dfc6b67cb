// Stand-in for the machine service framework (Zalrafen.MachineService, Zalrafen.Network): the
// HTTP and websocket server through which the machine service hosts its services (the Remoting4
// HTTP API among them) and commands the machines of a site. That server is not rebuilt: services
// are created and register their paths and handlers, but nothing listens, so no request arrives.
// The request context, headers and responses are the plain HTTP text the handlers write.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Zalrafen.Network;
using Zalrafen.Network.HTTP;

namespace Zalrafen.Network
{
    /// <summary>A client connection: bytes out, and a callback for bytes in.</summary>
    public interface IConnection
    {
        void Send(ArraySegment<byte> data);
        void SendAndClose(ArraySegment<byte> data);
        void CloseAfterSend();
        Func<byte[], int, Task> OnReceiveAsync { get; set; }
    }

    /// <summary>The peer of a session.</summary>
    public class Client
    {
        public string Address { get; set; }
    }

    /// <summary>A conversation of a server with one client over one connection.</summary>
    public class Session
    {
        public Session(Server server, Client client, IConnection connection)
        {
            this.server = server;
            this.client = client;
            this.connection = connection;
        }

        public readonly Server server;
        public readonly Client client;
        public readonly IConnection connection;
        public string name;

        /// <summary>Closes the connection and leaves the server.</summary>
        public void Close() { connection?.CloseAfterSend(); server?.Remove(this); }
    }

    /// <summary>Makes sessions for the connections handed to it.</summary>
    public class Server
    {
        readonly List<Session> sessions = new List<Session>();

        public Func<Server, Client, IConnection, Session> OnCreateSession { get; set; }
        public bool Running { get; private set; }

        public void Start() { Running = true; }
        public void Stop() { Running = false; lock (sessions) sessions.Clear(); }

        internal void Remove(Session s) { lock (sessions) sessions.Remove(s); }

        public Session CreateSession(IConnection connection, Client client)
        {
            var s = OnCreateSession != null ? OnCreateSession(this, client, connection) : new Session(this, client, connection);
            lock (sessions) sessions.Add(s);
            return s;
        }
    }
}

namespace Zalrafen.Network.WebSockets
{
    /// <summary>The connection of an HTTP request, upgraded to a websocket.</summary>
    public class WebSocketAdapter : IConnection
    {
        readonly HTTPHandler.RequestContext rc;
        public WebSocketAdapter(HTTPHandler.RequestContext rc) { this.rc = rc; }
        public void Send(ArraySegment<byte> data) => rc.connection?.Send(data);
        public void SendAndClose(ArraySegment<byte> data) => rc.connection?.SendAndClose(data);
        public void CloseAfterSend() => rc.connection?.CloseAfterSend();
        public Func<byte[], int, Task> OnReceiveAsync { get; set; }
    }
}

namespace Zalrafen.Network.HTTP
{
    /// <summary>Handles the requests of the paths it is registered on.</summary>
    public abstract class HTTPHandler
    {
        public class RequestHeader
        {
            public Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public string Accept => fields.TryGetValue("accept", out var a) ? a : "";
        }

        /// <summary>Writes the status line and header fields of a response into the text.</summary>
        public class ResponseHeader
        {
            public Dictionary<string, string> Fields { get; } = new Dictionary<string, string>();

            StringBuilder Status(StringBuilder sb, string status, string contentType = null, long? length = null)
            {
                sb.Append("HTTP/1.1 ").Append(status).Append("\r\n");
                if (contentType != null) sb.Append("Content-Type: ").Append(contentType).Append("\r\n");
                if (length.HasValue) sb.Append("Content-Length: ").Append(length.Value).Append("\r\n");
                foreach (var f in Fields) sb.Append(f.Key).Append(": ").Append(f.Value).Append("\r\n");
                return sb.Append("\r\n");
            }

            public StringBuilder GetResponse_OK(StringBuilder sb) => Status(sb, "200 OK", "text/plain; charset=utf-8");
            public StringBuilder GetResponse_OK_HTML(StringBuilder sb) => Status(sb, "200 OK", "text/html; charset=utf-8");
            public StringBuilder GetResponse_OK_JSON(StringBuilder sb) => Status(sb, "200 OK", "application/json; charset=utf-8");
            public StringBuilder GetResponse_OK_Binary(long length, string fileName, string mimeType, StringBuilder sb)
            {
                if (fileName != null) Fields["Content-Disposition"] = "attachment; filename=\"" + fileName + "\"";
                return Status(sb, "200 OK", mimeType, length);
            }
            public StringBuilder GetResponse_SwitchingProtocols(StringBuilder sb) => Status(sb, "101 Switching Protocols");
            public StringBuilder GetResponse_BadRequest(StringBuilder sb) => Status(sb, "400 Bad Request", "text/plain; charset=utf-8");
            public StringBuilder GetResponse_ServerError(StringBuilder sb) => Status(sb, "500 Internal Server Error", "text/plain; charset=utf-8");
            public StringBuilder GetResponse_TemporaryRedirect(string location, StringBuilder sb)
            {
                Fields["Location"] = location;
                return Status(sb ?? new StringBuilder(), "307 Temporary Redirect");
            }
        }

        /// <summary>One request: method, full and service-relative uri, headers and connection.</summary>
        public class RequestContext
        {
            public string method;
            public Uri uri;
            public Uri subUri;
            public IConnection connection;
            public RequestHeader RequestHeader { get; } = new RequestHeader();
            public ResponseHeader ResponseHeader { get; } = new ResponseHeader();
        }

        /// <summary>True when the request was handled.</summary>
        public virtual Task<bool> Handle(RequestContext rc) => Task.FromResult(false);
    }

    /// <summary>Answers with a temporary redirect to a path relative to the request.</summary>
    public class HTTPHandler_Redirection_Moved_Temporary : HTTPHandler
    {
        public string newURLRelative;

        public override Task<bool> Handle(RequestContext rc)
        {
            var sb = rc.ResponseHeader.GetResponse_TemporaryRedirect(new Uri(rc.uri, newURLRelative).ToString(), new StringBuilder());
            rc.connection?.SendAndClose(new ArraySegment<byte>(Encoding.UTF8.GetBytes(sb.ToString())));
            return Task.FromResult(true);
        }
    }

    /// <summary>A node of the server's path tree.</summary>
    public class PathNode
    {
        public string name;
        public HTTPHandler httpHandler;
        /// <summary>The node also handles every path below it.</summary>
        public bool subtreeFallback;
        public Dictionary<string, PathNode> children = new Dictionary<string, PathNode>(StringComparer.OrdinalIgnoreCase);
    }

    public class PathTree
    {
        public PathNode root = new PathNode { name = "/" };

        /// <summary>The node of the uri segments from index start on, made where missing.</summary>
        public PathNode AddNode(string[] segments, int start)
        {
            var node = root;
            foreach (var seg in segments.Skip(start).Where(s => s != "/"))
            {
                if (!node.children.TryGetValue(seg, out var child))
                    node.children[seg] = child = new PathNode { name = seg.TrimEnd('/') };
                node = child;
            }
            return node;
        }
    }

    /// <summary>Lists the paths of a tree.</summary>
    public class HandlerTree : HTTPHandler
    {
        public PathTree rootPathNode;
    }

    /// <summary>Runs the actions of a path: a fallback action and a custom-method action.</summary>
    public class ActionHandler : HTTPHandler
    {
        public Func<RequestContext, StringBuilder, Task<bool>> OnFallbackActionAsync;
        public Func<string, RequestContext, StringBuilder, Task<bool>> OnCustomMethodAsync;

        public override async Task<bool> Handle(RequestContext rc)
        {
            var sb = new StringBuilder();
            var done = OnCustomMethodAsync != null ? await OnCustomMethodAsync(rc.method, rc, sb)
                : OnFallbackActionAsync != null && await OnFallbackActionAsync(rc, sb);
            if (done && sb.Length > 0) rc.connection?.SendAndClose(new ArraySegment<byte>(Encoding.UTF8.GetBytes(sb.ToString())));
            return done;
        }
    }

    /// <summary>The paths and sessions of a service's HTTP server.</summary>
    public class HttpServer
    {
        public PathTree pathTree = new PathTree();


        public Session CreateSession(Server server, Client client, IConnection connection) => new Session(server, client, connection);
    }
}

namespace Zalrafen.Network.HTTP.Handler
{
    /// <summary>Reads a multipart/form-data body part by part.</summary>
    public class MultipartStorage
    {
        /// <summary>
        /// Hands each part (header, bytes, final=false) to onPart, then calls final with the request.
        /// Without a listening server no body arrives: only the final step runs.
        /// </summary>
        public async Task ReceiveAsync(HTTPHandler.RequestContext rc, StringBuilder sb,
            Func<Dictionary<string, string>, ArraySegment<byte>, bool, bool> onPart,
            Func<HTTPHandler.RequestContext, StringBuilder, Task<StringBuilder>> final)
        {
            onPart(new Dictionary<string, string>(), new ArraySegment<byte>(new byte[0]), true);
            await final(rc, sb);
        }
    }
}

namespace Zalrafen.Web
{
    /// <summary>Header fields of the Zalrafen HTTP services.</summary>
    public static class ZalrafenHTTPHeaderFields
    {
        public const string Remoting4_Timetag = "x-zalrafen-remoting4-timetag";
    }
}

namespace Zalrafen.MachineService
{
    public enum ServiceRunlevel { Stopped, Configuration, Running, Stopping }

    /// <summary>
    /// A service of the machine service: a subtree of its HTTP server. The machine service itself
    /// is not here, so a started service stays local and unreachable.
    /// </summary>
    public abstract class HTTP_Service
    {
        protected HTTP_Service() { }

        public ServiceRunlevel ServiceRunlevel { get; protected set; }
        public event Action OnStopped;
        public Func<Server, Client, IConnection, Session> OnCreateSession { get; set; }
        protected HttpServer httpServer = new HttpServer();
        protected PathNode serviceNode;

        /// <summary>Answers a request of the service (GET, POST, ...); true when it was answered.</summary>
        public virtual Task<bool> PreProcessGet(HTTPHandler.RequestContext rc, StringBuilder sb) => Task.FromResult(false);

        /// <summary>The action of a custom method, answered as the service answers a GET.</summary>
        protected Task<bool> CustomMethodHandlerAsync(string method, HTTPHandler.RequestContext rc, StringBuilder sb) => PreProcessGet(rc, sb);

        public void Stop() => OnStopped?.Invoke();

        /// <summary>Creates the service; register would announce it to the machine service.</summary>
        public static T StartService<T>(object parameter, bool register) where T : HTTP_Service, new() => new T();
    }

    /// <summary>The JSON API (2.0) nodes of a service.</summary>
    public static class API20Extensions
    {
        public static void AddAPI20Base(HTTP_Service service, bool withInfo) { }
        public static void AddAPI20Node(HTTP_Service service, string name, Func<object, object> handler, bool isPublic) { }
    }
}
