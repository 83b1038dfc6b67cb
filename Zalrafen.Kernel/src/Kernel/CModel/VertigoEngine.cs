/*
 * Runs a TCP server that takes each client connection on its own Worker thread and turns the
 * client's XML command messages into calls on scene helpers. A listener thread accepts sockets and
 * registers a Worker for each one in a list guarded by lock(engine). Each Worker decodes incoming
 * UTF-16 bytes, splits the text at '\0', parses a Command and dispatches it by name. Where the
 * handler returns one, it writes a null-terminated Reply back on the same socket. All workers
 * share one scene host helper and one outputs array, where slot 0 is shown as PRV and slot 1 as
 * PGM, and TAKE moves the scene in slot 0 to slot 1. Scene events subscribed by LOADSCENE come
 * back through Worker.Callback as Callback messages.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections;
using System.Collections.Specialized;
using Zalrafen.Kernel.Remoting;
using Zalrafen.Remoting4;
using Zalrafen.Remoting4.SceneModel;
using static Zalrafen.Kernel.CModel.VCommonRemoting;
using Zalrafen.Kernel;
using System.Xml;
using System.Text;
using Zalrafen.Kernel.IO;
using System.Diagnostics;
using System.Web;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Kernel.CModel
{
    internal class VertigoEngine : IDisposable
    {
        /// <summary>
        /// Incoming object paths use '#' where scene paths use '/': Command.ImportPath maps
        /// "Group#Text" to "/Group/Text", and ResponseSceneXml.ExportPath maps back the other way.
        /// </summary>
        private const char VERTIGO_SEPARATOR = '#';


        #region Data

        /// <summary>
        /// Stays null unless the UriManager setter finds a ZalrafenProjectSchemeManager under the
        /// "zalrafen" scheme; it then holds ProjectRootPath combined with "XMS".
        /// </summary>
        private string xmsPath;
        private UriManager uriManager; 
        public string XmsPath
        {
            // Reading this while no project is set throws IOException, so an "XMS:" location in
            // SETIMAGE or SETCLIP fails, and the handler's catch records it with SetLastError.
            get
            {
                if (xmsPath==null)
                    throw new IOException("no XMS path");
                return xmsPath;
            }
        }
        public UriManager UriManager
        {
            get { return this.uriManager; }
            // The path is recomputed only when a different manager is assigned; assigning the same
            // instance again does not create the directory a second time.
            set
            {
                if (this.uriManager!=value)
                {
                    this.uriManager=value;
                    ZalrafenProjectSchemeManager proj=this.uriManager!=null?this.uriManager.SchemeManagers["zalrafen"] as ZalrafenProjectSchemeManager:null;
                    if (proj!=null)
                    {
                        this.xmsPath=System.IO.Path.Combine(proj.ProjectRootPath,"XMS");
                        // A failed CreateDirectory is swallowed and xmsPath stays set, so a later
                        // FindAny under it throws from Directory.GetFiles and that command records
                        // the error.
                        if (!System.IO.Directory.Exists(xmsPath))
                        {
                            try
                            {
                                // try to create the directory on the fly
                                // this is okay, because XMS needs to get created anyway, and it needs to follow the zalrafen scheme
                                System.IO.Directory.CreateDirectory(xmsPath);
                            }
                            catch (Exception)
                            {
                                
                            }
                        }
                    }
                    else
                    {
                        this.xmsPath=null;
                    }
                }
            }
        }

        /// <summary>
        /// Highest valid output index. Handlers accept 0 through numOutputs inclusive, which is why
        /// outputs is allocated with numOutputs+1 entries.
        /// </summary>
        private int numOutputs;

        private int port;
        private TcpListener tcp;
        private Thread thread;
        /// <summary>
        /// Shared between the listener thread, which adds workers, and the workers, which remove
        /// themselves in Dispose; every access holds lock(this) on the engine.
        /// </summary>
        private ArrayList workers;
        /// <summary>
        /// Pre-incremented before each new Worker, so the first connection gets ordinal 1; the
        /// value appears only in log lines.
        /// </summary>
        private int workerOridnal;

        /// <summary>
        /// The single host wrapper shared by all workers for LoadScene, Clear and ActiveScene
        /// calls.
        /// </summary>
        private SolbeDoremoteHelper zalrafen;
        /// <summary>
        /// Scene currently assigned to each output index. Workers read and replace entries under
        /// lock(engine), so a TAKE from one client moves scenes that another client loaded.
        /// </summary>
        private ZalrafenSceneHelper[] outputs;

        #endregion
        #region Init and Begin


        /// <summary>
        /// Validates the arguments, binds the listener on every local address and starts the accept
        /// thread before returning. If the port is taken, TcpListener.Start throws here and no
        /// thread is started.
        /// </summary>
        public VertigoEngine(int port, Zalrafen.Kernel.Remoting.ISolbeDoremote zalrafen, int numOutputs)
        {
            if (zalrafen==null)
                throw new ArgumentNullException("zalrafen");
            if (numOutputs<1)
                throw new ArgumentException("need at least one output");
            this.numOutputs = numOutputs;

            // One extra slot, so index numOutputs is valid. For example, numOutputs=1 gives a
            // two-element array covering outputs 0 and 1.
            this.outputs = new ZalrafenSceneHelper[numOutputs+1];
            this.workers = new ArrayList();
            this.zalrafen = new SolbeDoremoteHelper(zalrafen);

            this.port = port;
            this.tcp = new TcpListener(IPAddress.Any,port);

            this.tcp.Start();

            this.thread = new Thread(RunListener);
            this.thread.Start();            
        }

        /// <summary>
        /// Dispose(bool) does not consult its flag, so the finalizer runs the same teardown as an
        /// explicit Dispose.
        /// </summary>
        ~VertigoEngine()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        private bool isDisposed;

        private void Dispose(bool disposing)
        {
            // The flag is set before the lock, so RunListener sees it when AcceptSocket throws
            // after Stop and does not log that exception as an error.
            if (!this.isDisposed)
            {
                this.isDisposed = true;

                lock (this)
                {
                    // Each worker is removed from the list before it is disposed. Worker.Dispose
                    // then calls workers.Remove again inside lock(engine); this thread already
                    // holds that monitor, and removing an absent item does nothing.
                    while (workers.Count > 0)
                    {
                        Worker worker = workers[0] as Worker;
                        workers.RemoveAt(0);
                        if (worker != null)
                        {
                            worker.Dispose();
                        } 
                    }
                    
                    // Stopping the listener makes the blocked AcceptSocket throw, which ends the
                    // RunListener loop because isDisposed is already true.
                    this.tcp.Stop();
                }
            }
        }

        /// <summary>
        /// Accept loop on its own thread; it ends only once isDisposed is set, and any accept error
        /// before that is logged and the loop continues.
        /// </summary>
        private void RunListener()
        {
            VLog.Info("VertigoXMedia",string.Format("listening to Port {0}",port));

            while (!this.isDisposed)
            {
                try
                {
                    // Blocks until a client connects or the listener is stopped.
                    Socket socket = this.tcp.AcceptSocket();
                    if (socket != null)
                    {
                        lock (this)
                        {
                            // The Worker constructor starts its own receive thread, so the
                            // listener returns at once to accept the next client.
                            workers.Add(new Worker(this, socket, ++workerOridnal));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // After Dispose the exception comes from the stopped listener and is not
                    // logged.
                    if (!isDisposed)
                        VLog.Error("VertigoXMedia","Network error",ex,VPopup.Never);
                }
            }
        }

        #endregion

        #region Classes

        /// <summary>
        /// One parsed request: the command name, the numeric ID echoed back in the Reply, and the
        /// Arg values keyed by their first attribute.
        /// </summary>
        public class Command
        {
            private string name;
            private int id;
            private NameValueCollection args;

            public string Name
            {
                get { return name; }
            }
            public int ID
            {
                get { return id; }
            }
            public NameValueCollection Args
            {
                get { return args; }
            }

            /// <summary>
            /// These typed accessors parse on each read. A missing key gives null, and
            /// int.Parse(null) throws ArgumentNullException; for example, LOADSCENE without OUTPUT
            /// lands in that handler's catch and SetLastError.
            /// </summary>
            public int IPRIORITYID
            {
                get { return int.Parse(args["IPRIORITYID"]); }
            }
            public int KEYER
            {
                get { return int.Parse(args["KEYER"]); }
            }
            public int OUTPUT
            {
                get { return int.Parse(args["OUTPUT"]); }
            }
            public string NAME
            {
                get { return args["NAME"]; }
            }
            public string CATEGORY
            {
                get { return args["CATEGORY"]; }
            }
            public string LOCATION
            {
                get { return args["LOCATION"]; }
            }

            /// <summary>
            /// Writable so TakeClip and CueClip can rewrite the command before forwarding it to
            /// PlayAnimation or SetClip.
            /// </summary>
            public string ANIMATION
            {
                get { return args["ANIMATION"]; }
                set { args["ANIMATION"] = value; }
            }
            public string OBJECT
            {
                get { return args["OBJECT"]; }
                set { args["OBJECT"] = value; }
            }

            public string VALUE
            {
                get { return args["VALUE"]; }
            }

            public Command(string name, int id, NameValueCollection args)
            {
                this.name = name;
                this.id = id;
                this.args = args;
            }

            /// <summary>
            /// Converts a '#' path to a rooted scene path: "Scene#Text1" becomes "/Scene/Text1",
            /// and a path that already starts with '/' gets no second slash.
            /// </summary>
            public static string ImportPath(string path)
            {
                if (path == null)
                    return null;
                path = path.Replace(VERTIGO_SEPARATOR, '/');
                if (!path.StartsWith("/"))
                    path = "/" + path;
                return path;
            }

            /// <summary>
            /// Renders for logs as ID then name, for example "0042:SETTEXT(OUTPUT=1, OBJECT=a#b)";
            /// the ID is padded to four digits.
            /// </summary>
            public override string ToString()
            {
                StringBuilder str = new StringBuilder();
                str.AppendFormat("{1:0000}:{0}(", this.name, this.id);
                for (int i = 0; i < args.Count; i++)
                {
                    str.AppendFormat("{0}{1}={2}",
                                     i > 0 ? ", " : "",
                                     this.args.GetKey(i),
                                     this.args[i]);
                }
                str.Append(")");

                return str.ToString();
            }

            /// <summary>
            /// Walks the reader down the nested elements vxxml, Frag, length, and then the first
            /// Cmd element, taking its name and ID attributes and collecting its Args/Arg children.
            /// Returns null if no Cmd appears or it lacks name or ID; a non-numeric ID makes
            /// int.Parse throw, which Worker.Run catches by closing the connection.
            /// </summary>
            public static Command FromString(string xml)
            {
                XmlTextReader reader = new XmlTextReader(new StringReader(xml));
                reader.WhitespaceHandling = WhitespaceHandling.None;
                // With no resolver, external resources referenced by the document are not fetched
                // during parsing.
                reader.XmlResolver = null;

                while (reader.Read())
                {
                    if ((reader.NodeType == XmlNodeType.Element)
                        && (reader.Name == "vxxml"))
                    {
                        while (reader.Read())
                        {
                            if ((reader.NodeType == XmlNodeType.Element)
                                && (reader.Name == "Frag"))
                            {
                                while (reader.Read())
                                {
                                    if ((reader.NodeType == XmlNodeType.Element)
                                        && (reader.Name == "length"))
                                    {
                                        string lenght = reader.ReadString();

                                        while (reader.Read())
                                        {
                                            // After the length element, each following element is
                                            // tested; elements not named Cmd are read past until a
                                            // Cmd element or the end of input.
                                            if (reader.NodeType == XmlNodeType.Element)
                                            {
                                                string name = null;
                                                string id = null;
                                                NameValueCollection args = new NameValueCollection();


                                                if (reader.Name == "Cmd")
                                                {
                                                    // Attributes are scanned in any order. As soon as
                                                    // both name and ID have been read, the reader moves
                                                    // on into the element content to look for Args.
                                                    if (reader.MoveToFirstAttribute())
                                                    {
                                                        do
                                                        {
                                                            if ((reader.Name == "name") && (reader.ReadAttributeValue()))
                                                                name = reader.Value;

                                                            if ((reader.Name == "ID") && (reader.ReadAttributeValue()))
                                                                id = reader.Value;

                                                            if ((name != null) && (id != null))
                                                            {
                                                                while (reader.Read())
                                                                {
                                                                    if (reader.NodeType == XmlNodeType.Element)
                                                                    {
                                                                        if (reader.Name == "Args")
                                                                        {
                                                                            args = new NameValueCollection();

                                                                            while (reader.Read())
                                                                            {
                                                                                // For each Arg, the first attribute's value becomes
                                                                                // the key and the element text becomes the value. A
                                                                                // repeated key overwrites the earlier value because
                                                                                // the indexer replaces it.
                                                                                if ((reader.NodeType == XmlNodeType.Element)
                                                                                    && (reader.Name == "Arg")
                                                                                    && (reader.MoveToFirstAttribute())
                                                                                    && (reader.ReadAttributeValue()))
                                                                                {
                                                                                    string key = reader.Value;
                                                                                    string value = reader.ReadString();

                                                                                    args[key] = value;
                                                                                }
                                                                            }


                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        while (reader.MoveToNextAttribute());
                                                    }

                                                    while (reader.Read()) ;

                                                    // Reaching here means the rest of the input has been
                                                    // consumed. A Cmd without both attributes yields
                                                    // null, and no reply is sent.
                                                    if ((name != null) && (id != null))
                                                        return new Command(name, int.Parse(id), args);
                                                    return null;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                return null;
            }
        }

        public class Response
        {
            /// <summary>
            /// Invariant culture keeps the bool overload's data text as "True" or "False" whatever
            /// the machine's culture.
            /// </summary>
            private static IFormatProvider FORMAT = System.Globalization.CultureInfo.InvariantCulture;
            /// <summary>
            /// Little-endian UTF-16 with no byte order mark. Worker.Run takes its decoder from this
            /// same instance, so incoming and outgoing text use one byte layout.
            /// </summary>
            public class ISO_10646_UCS_2_Enconding : UnicodeEncoding
            {
                // We have to declare the same properties that use in all documents:
                // BigEndian = false, & byteOrderMark = false
                private ISO_10646_UCS_2_Enconding()
                    : base(false, false)
                {
                }

                public override string WebName
                {
                    get
                    {
                        // IE's xml doc recognizes the iso-10646-ucs-2 value for encoding
                        return "ISO-10646-UCS-2";
                    }
                }

                /// <summary>
                /// One shared instance used by both the reply writer and the worker's decoder.
                /// </summary>
                public static readonly ISO_10646_UCS_2_Enconding ISO_10646_UCS_2 = new ISO_10646_UCS_2_Enconding();
            };


            private int id;
            private string cmd;
            private string status;
            private string appStat;
            private string data;

            /// <summary>
            /// Convenience overload; true is sent in the Data element as "True".
            /// </summary>
            public Response(int id, string cmd, string status, string appStat, bool data)
                : this(id, cmd, status, appStat, data.ToString(FORMAT))
            {
            }

            public Response(int id, string cmd, string status, string appStat, string data)
            {
                this.id = id;
                this.cmd = cmd;
                this.status = status;
                this.appStat = appStat;
                this.data = data;
            }

            public override string ToString()
            {
                return string.Format("Status={0} AppStat={1} Data={2}", this.status, this.appStat, this.data);
            }

            /// <summary>
            /// Serializes a Reply element with cmd, status and ID attributes and AppStat and Data
            /// children, then appends two zero bytes. Those bytes form one UTF-16 '\0' character,
            /// the same terminator Run uses to split incoming messages.
            /// </summary>
            public virtual void ToSocket(Socket socket)
            {
                MemoryStream stream = new MemoryStream();
                XmlTextWriter writer = new XmlTextWriter(stream, ISO_10646_UCS_2_Enconding.ISO_10646_UCS_2);
                writer.Formatting = Formatting.Indented;

                writer.WriteStartElement("Reply");
                writer.WriteStartAttribute("cmd", "");
                writer.WriteString(cmd);
                writer.WriteEndAttribute();
                writer.WriteStartAttribute("status", "");
                writer.WriteString(status);
                writer.WriteEndAttribute();
                writer.WriteStartAttribute("ID", "");
                writer.WriteString(this.id.ToString());
                writer.WriteEndAttribute();
                writer.WriteStartElement("AppStat");
                writer.WriteString(this.appStat);
                writer.WriteEndElement();
                writer.WriteStartElement("Data");

                InsertData(writer);
                
                writer.WriteEndElement();
                writer.WriteEndElement();

                writer.Flush();
                stream.WriteByte(0);
                stream.WriteByte(0);

                // GetBuffer returns the whole backing array, which can be longer than the data
                // written, so stream.Length bounds what is sent.
                socket.Send(stream.GetBuffer(),0,(int)stream.Length,SocketFlags.None);
            }

            /// <summary>
            /// Hook for the Data element's content; ResponseSceneXml overrides it to write mixed
            /// text and elements.
            /// </summary>
            protected virtual void InsertData(XmlWriter writer)
			{
                writer.WriteString(data);
			}
        }

        public class ResponseSceneXml : Response
        {
            /// <summary>
            /// Strips every leading '/' and then maps '/' to '#': "/Scene/Title" becomes
            /// "Scene#Title". A null path stays null.
            /// </summary>
            public static string ExportPath(string path)
            {
                while ((path != null) && (path.StartsWith("/")))
                    path = path.Substring(1);

                if (path == null)
                    return null;

                return path.Replace('/', VERTIGO_SEPARATOR);
            }

            /// <summary>
            /// May be null; InsertData then writes the wrapper text and empty Layer and Animations
            /// elements.
            /// </summary>
            ZalrafenSceneHelper scene;

            /// <summary>
            /// Counters for the id attributes; InsertData resets both to 0, so ids start at 1 in
            /// every reply.
            /// </summary>
            int groupID;
            int uid;

            public ResponseSceneXml(int id, ZalrafenSceneHelper scene)
                : base(id,
                       "SCREATEGALLERYOBJECTXML",
                       "SUCCEEDED",
                       "SCREATEGALLERYOBJECTXML",
                       "")
            {
                this.scene = scene;
            }

            /// <summary>
            /// Recursive walk over a data item collection. Only the root call writes the
            /// Group/Children wrapper, so properties of nested groups are emitted directly into the
            /// root's Children. Triggers and animations are skipped here; InsertData lists triggers
            /// separately.
            /// </summary>
            private void WriteGroup(Zalrafen.Remoting4.SceneModel.DataItemCollection group, bool isRoot,
                                    XmlWriter writer)
            {
                if (isRoot)
                {
                    writer.WriteStartElement("Group");
                    writer.WriteStartAttribute("id", "");
                    writer.WriteString((++groupID).ToString());
                    writer.WriteEndAttribute();
                    writer.WriteStartAttribute("name", "");
                    writer.WriteString("Scene");
                    writer.WriteEndAttribute();
                    writer.WriteStartAttribute("visible", "");
                    writer.WriteString("True");
                    writer.WriteEndAttribute();
                    writer.WriteStartElement("Children");
                }


                foreach (var item in group)
                {
                    if ((item is Trigger) || (item is Zalrafen.Remoting4.SceneModel.Animation))
                        continue;

                    if (item is Zalrafen.Remoting4.SceneModel.Group)
                    {
                        WriteGroup(((Zalrafen.Remoting4.SceneModel.Group)item).Items, false, writer);
                    }
                    else if (item is Zalrafen.Remoting4.SceneModel.Property)
                    {
                        // Only properties whose Mode includes the Scriptable flag are exposed as
                        // Text2D entries.
                        if (((item.Mode & ZalrafenDataModelItemMode.Scriptable)!=0))
                        {
                            writer.WriteStartElement("Text2D");
                            // The item's legacy external path is converted to '#' form, matching
                            // what clients later send back as OBJECT.
                            string name = ExportPath(Zalrafen.Kernel.Sys.DataItemHelper.GetDataItemTag(item).LegacyExternalPath);
                            writer.WriteStartAttribute("Name", "");
                            writer.WriteString(name);
                            writer.WriteEndAttribute();
                            writer.WriteStartAttribute("id", "");
                            writer.WriteString((++uid).ToString());
                            writer.WriteEndAttribute();

                            writer.WriteEndElement();
                        }
                    }
                }

                if (isRoot)
                {
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
            }


            /// <summary>
            /// The Data content mixes text and elements: "TRUE,TCPParameter1:", then a Scene
            /// element holding SceneGraph and Animations, then the remaining TCPParameter text.
            /// </summary>
            protected override void InsertData(XmlWriter writer)
            {
                writer.WriteString("TRUE,TCPParameter1:");

                writer.WriteStartElement("Scene");
                writer.WriteStartAttribute("Name", "");
                writer.WriteString("no_name");
                writer.WriteEndAttribute();
                writer.WriteStartAttribute("assetID", "");
                writer.WriteString("-1");
                writer.WriteEndAttribute();
                writer.WriteStartElement("SceneGraph");
                writer.WriteStartElement("Layer");
                writer.WriteStartAttribute("Name", "");
                writer.WriteString("Default");
                writer.WriteEndAttribute();

                // The scene model is reachable only through a SceneWrapper; any other scene type
                // leaves the Layer empty.
                if ((this.scene!=null) && (this.scene.Scene is SceneWrapper))
                {
                    Zalrafen.Remoting4.SceneModel.DataItemCollection data = ((SceneWrapper)this.scene.Scene).SceneHandle.Scene.SceneModel.DataModel.Items;
                    this.groupID = 0;
                    this.uid = 0;
                    this.WriteGroup(data, true, writer);
                }

                // These calls close Layer and SceneGraph, so Animations opens as a sibling of
                // SceneGraph inside Scene.
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteStartElement("Animations");

                if ((this.scene != null) && (this.scene.Scene is SceneWrapper))
                {
                    // Triggers are read from the host's default data model, not from the scene's
                    // own item tree walked above.
                    DataModelHelper helper = ((SceneWrapper)this.scene.Scene).SceneHandle.Scene.SceneModelHelper.SceneHostHelper.DefaultDataModel;
                    
                    if (helper != null)
                    {
						foreach (var item in helper.Items.Values)
                        {
                            if (item is Trigger)
                            {
                                if ((item.Mode & ZalrafenDataModelItemMode.Scriptable) != 0)
                                {
                                    // don't expose methods that aren't set visible


                                    writer.WriteStartElement("Animation");
                                    writer.WriteStartElement("Name");
                                    string name = ExportPath(Zalrafen.Kernel.Sys.DataItemHelper.GetDataItemTag(item).LegacyExternalPath);
                                    writer.WriteString(name);
                                    writer.WriteEndElement();
                                    writer.WriteEndElement();
                                }
                            }
                        }
                    }
                }

                // Closes Animations and then Scene before the trailing parameter text is appended.
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteString(",TCPParameter2:,TCPParameter3:,TCPParameter4:");
            }

        }

        /// <summary>
        /// Event notification pushed to the client outside the request/reply flow; it uses the same
        /// UTF-16 encoding and '\0' framing as Response.
        /// </summary>
        public class Callback
        {
			/// <summary>
			/// Formats the keyer and output attributes independently of the machine's culture.
			/// </summary>
			private static IFormatProvider FORMAT=System.Globalization.CultureInfo.InvariantCulture;

            /// <summary>
            /// Same encoding settings as Response's nested class: little-endian UTF-16, no byte
            /// order mark.
            /// </summary>
            public class ISO_10646_UCS_2_Enconding : UnicodeEncoding
            {
                // We have to declare the same properties that use in all documents:
                // BigEndian = false, & byteOrderMark = false
                private ISO_10646_UCS_2_Enconding()
                    : base(false, false) {}

                public override string WebName
                {
                    get
                    {
                        // IE's xml doc recognizes the iso-10646-ucs-2 value for encoding
                        return "ISO-10646-UCS-2";
                    }
                }

                public static readonly ISO_10646_UCS_2_Enconding ISO_10646_UCS_2 = new ISO_10646_UCS_2_Enconding();
            };

            private string name;
            private int keyer;
            private int output;

            public Callback(string name,int keyer,int output)
            {
                this.name = name;
                this.keyer = keyer;
                this.output= output;
                
            }

            /// <summary>
            /// Writes a Callback element with keyer and output attributes and the '#'-form sender
            /// name as text, then the two-byte terminator.
            /// </summary>
            public virtual void ToSocket(Socket socket)
            {
                MemoryStream stream = new MemoryStream();
                XmlTextWriter writer = new XmlTextWriter(stream, ISO_10646_UCS_2_Enconding.ISO_10646_UCS_2);
                writer.Formatting = Formatting.Indented;

                writer.WriteStartElement("Callback");
                writer.WriteStartAttribute("keyer", "");
                writer.WriteString(this.keyer.ToString(FORMAT));
                writer.WriteEndAttribute();
                writer.WriteStartAttribute("output", "");
                writer.WriteString(this.output.ToString(FORMAT));
                writer.WriteEndAttribute();
                writer.WriteString(ResponseSceneXml.ExportPath(this.name));
                writer.WriteEndElement();

                writer.Flush();
                stream.WriteByte(0);
                stream.WriteByte(0);

                if (VLog.IsDebugLevel)
                {
                    // Decodes the exact bytes about to go out, terminator included, only when
                    // debug logging is on.
                    string str = ISO_10646_UCS_2_Enconding.ISO_10646_UCS_2.GetString(stream.GetBuffer(), 0, (int) stream.Length);
                    VLog.Debug("VertigoXMedia",string.Format("Sending : {0}",str));
                }

                // No lock is taken here; Worker.Callback holds lock(worker) around this call, and
                // Run holds the same lock while sending replies.
                socket.Send(stream.GetBuffer(), 0, (int) stream.Length, SocketFlags.None);
            }
        }

        #endregion


        /// <summary>
        /// Serves one client connection on its own thread and receives scene event callbacks for
        /// the scenes it loaded. Its batch state and BeginBatchOnLoad belong to this connection
        /// only, while the outputs array belongs to the engine.
        /// </summary>
        class Worker:IDisposable,IZalrafenEventHandler
        {
            #region data
            private int ordinal;
            private VertigoEngine engine;
            private Socket socket;
            private Thread thread;
            /// <summary>
            /// Text of the most recent handler failure, or "Unknown Error" after a success resets
            /// it.
            /// </summary>
            private string lastError;

            /// <summary>
            /// Fixed receive buffer; one Receive reads at most this many bytes, and any longer
            /// message is completed across later reads through the text kept in Run.
            /// </summary>
            private byte[] buffer;

            private bool isDisposed;
            #endregion
            #region Init

            /// <summary>
            /// Maps a null exception, or one with a null Message, to "Unknown Error".
            /// </summary>
            private void SetLastError(Exception ex)
            {
                
                lastError = ex==null?"Unknown Error":ex.Message;
                if (lastError==null) lastError="Unknown Error";
            }

            /// <summary>
            /// The receive thread is started before the log line and SetLastError run, so Run can
            /// already be processing input while the constructor finishes.
            /// </summary>
            public Worker(VertigoEngine engine,Socket socket,int ordinal)
            {
                this.ordinal = ordinal;

                this.engine = engine;
                this.socket = socket;
                // Blocking mode is safe for Receive here because Run calls it only after Poll
                // reports readable data.
                socket.Blocking = true;

                this.buffer = new byte[102400];

                this.thread = new Thread(Run);
                this.thread.Start();
                VLog.Info("VertigoXMedia", string.Format("{0:0000}: connection form {1} accepted ({2})", this.ordinal,
                                                         socket.RemoteEndPoint, DateTime.Now));
                this.SetLastError(null);
            }

            /// <summary>
            /// Idempotent through isDisposed. It is reached from Run on disconnect or error and
            /// from the engine's Dispose; closing the socket ends Run's loop.
            /// </summary>
            public void Dispose()
            {
                if (!this.isDisposed)
                {
                    this.isDisposed = true;
                    this.socket.Close();

                    lock (engine)
                    {
                        engine.workers.Remove(this);
                    }
                }
            }

            /// <summary>
            /// Receive loop: it decodes bytes into the pending text, cuts off complete
            /// '\0'-terminated messages, parses and dispatches each one, and sends any reply. It
            /// exits on disposal, on disconnect, or after the first exception, which also disposes
            /// the worker.
            /// </summary>
            private void Run()
            {
                // Holds decoded text across receives, since one message can span several reads and
                // one read can hold several messages.
                string last = "";
                // A Decoder keeps state, so a UTF-16 code unit split across two reads (an odd byte
                // count) is completed on the next GetChars call.
                Decoder decoder = VertigoEngine.Response.ISO_10646_UCS_2_Enconding.ISO_10646_UCS_2.GetDecoder();


                while (!this.isDisposed && socket.Connected)
                {
                    try
                    {
                        // Waits at most 100000 microseconds (100 ms), so isDisposed and Connected
                        // are rechecked several times a second.
                        if (this.socket.Poll(100000, SelectMode.SelectRead))
                        {
                            // Readable with nothing available is how Poll reports that the peer
                            // closed the connection.
                            if (this.socket.Available == 0)
                            {
                                this.Dispose();
                                break;
                            }

                            int len = this.socket.Receive(buffer, 0, buffer.Length, SocketFlags.None);
                            if (len > 0)
                            {
                                // For example, 10 received bytes decode to 5 characters; an odd
                                // trailing byte stays inside the decoder.
                                char[] chars = new char[decoder.GetCharCount(buffer, 0, len)];
                                int count = decoder.GetChars(buffer, 0, len, chars, 0);
                                last += new string(chars, 0, count);

                                for (;;)
                                {
                                    // With last = "A\0B", the text "A" is processed and "B" waits
                                    // for more input; the loop repeats until no terminator
                                    // remains.
                                    int s = last.IndexOf('\0');
                                    if (s < 0)
                                        break;

                                    // Taking the worker lock keeps a reply from interleaving on
                                    // the socket with a Callback sent from an event thread.
                                    lock (this)
                                    {
										string xml = last.Substring(0, s);
                                        last = last.Substring(s + 1);

										// hack for broken XML from VertigoDesigner
										const string START = "<Arg name=\"VALUE\">";
										const string END = "</Arg>";
										int si, ei;
										// Only the first VALUE Arg is affected. Its text is
										// HTML-encoded so that characters such as '&' or '<' in
										// the value parse as text; "A&B" becomes "A&amp;B" and
										// reads back as "A&B".
										si = xml.IndexOf(START);
										if (si >= 0)
										{
											ei = xml.IndexOf(END, si);
											if (ei >= 0)
											{
												xml = xml.Substring(0, si + START.Length) + System.Web.HttpUtility.HtmlEncode(xml.Substring(si + START.Length, ei - si - START.Length)) + xml.Substring(ei);												
											}
										}

										// A null command produces no reply and the message is
										// dropped.
										Command cmd = Command.FromString(xml);
                                        if (cmd != null)
                                        {
                                            if (VLog.MaxLevel >= VLevel.Debug)
                                                VLog.Debug("VertigoXMedia",string.Format("> {0}", cmd));
                                            // Handlers that return null, such as SETTEXT or
                                            // BEGINBATCH, send nothing back to the client.
                                            VertigoEngine.Response reply = this.ProcessCommand(cmd);
                                            if (reply != null)
                                            {
                                                if (VLog.MaxLevel >= VLevel.Debug)
                                                    VLog.Debug("VertigoXMedia",string.Format("< {0}", reply));
                                                reply.ToSocket(this.socket);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // After an explicit Dispose the socket error is expected and not logged;
                        // in every case the worker is disposed, which ends the loop.
                        if (!this.isDisposed)
                            VLog.Error("VertigoXMedia",string.Format("#{0:0000}:", ordinal), ex,VPopup.Never);
                        this.Dispose();
                    }
                }
                VLog.Info("VertigoXMedia",string.Format("#{0:0000}: connection closed", this.ordinal));
            }

            #endregion

            /// <summary>
            /// Holds the scene that LoadScene put into a batch because it was loaded into slot 0
            /// while the same scene sat in slot 1. Take ends that batch when this scene moves to
            /// slot 1.
            /// </summary>
            ZalrafenSceneHelper BeginBatchOnLoad;

            /// <summary>
            /// Case-sensitive exact match on the command name. An unknown name returns null, so the
            /// client gets no reply.
            /// </summary>
            private VertigoEngine.Response ProcessCommand(Command cmd)
            {
                switch (cmd.Name)
                {
                    case "GETDEVICECONTROLBYPRIORITY":
                        return this.GetDeviceCcontrolByPriority(cmd);
                    case "GETLASTERROR":    
                        return this.GetLastError(cmd);
                    case "INITIALIZE":
                        return this.Initialize(cmd);
                    case "GETDEVICESETTINGS":
                        return this.GetDeviceSettings(cmd);
                    case "GETDEVICETYPE":
                        return this.GetDeviceType(cmd);
                    case "LOADSCENE":
                        return this.LoadScene(cmd);
                    case "UNLOADSCENE":
                        return this.UnloadScene(cmd);
                    case "RAWDEVICECOMMAND":
                        return this.RawDeviceCommand(cmd);
                    case "TAKE":
                        return this.Take(cmd);
                    case "BEGINBATCH":
                        return this.BeginBatch(cmd);
                    case "SETTEXT":
                        return this.SetText(cmd);
                    case "SETPROPERTY":
                        return this.SetProperty(cmd);
                    case "SETIMAGE":
                        return this.SetImage(cmd);
                    case "SETCLIP":
                        return this.SetClip(cmd);
                    case "CUECLIP":
                        return this.CueClip(cmd);
                    case "TAKECLIP":
                        return this.TakeClip(cmd);
                    case "FLUSHBATCH":
                        return this.FlushBatch(cmd);
                    case "ENDBATCH":
                        return this.EndBatch(cmd);
                    case "CLEAR":
                        return Clear(cmd);
                    case "CLEARALL":
                        return ClearAll(cmd);
                    case "PLAYANIMATION":
                        return this.PlayAnimation(cmd);
                    case "GETSCENEXML":
                        return this.GetSceneXml(cmd);
                }

                return null;
            }

            #region cmd processor
            /// <summary>
            /// These informational handlers answer SUCCEEDED at once and touch no engine state.
            /// </summary>
            private Response GetDeviceCcontrolByPriority(Command cmd)
            {
                return new Response(cmd.ID, cmd.Name, "SUCCEEDED", cmd.Name, true);
            }

            private Response GetLastError(Command cmd)
            {
                return new Response(cmd.ID, cmd.Name, "SUCCEEDED", cmd.Name, "Unknown Error");
            }

            private Response Initialize(Command cmd)
            {
                return new Response(cmd.ID, cmd.Name, "SUCCEEDED", cmd.Name, true);
            }

            private Response GetDeviceSettings(Command cmd)
            {
                return new Response(cmd.ID, cmd.Name, "SUCCEEDED", cmd.Name, true);
            }

            private Response GetDeviceType(Command cmd)
            {
                return new Response(cmd.ID, cmd.Name, "SUCCEEDED", cmd.Name, "Zalrafen");
            }

            /// <summary>
            /// Normalizes NAME to exactly one leading '/' ("//News" gives "/News", and a null name
            /// gives "/"), looks the scene up with UnloadOrLoad, drops this worker's event
            /// subscriptions, unloads it, and clears slots 0 and 1 if they hold the same underlying
            /// Scene.
            /// </summary>
            private Response UnloadScene(Command cmd)
            {
                lock (engine)
                {
                    try
                    {
                        this.SetLastError(null);

                        string name = cmd.NAME;
                        while (name == null)
                            name = "";
                        while (name.StartsWith("/"))
                            name = name.Substring(1);
                        name = "/" + name;

                        ZalrafenSceneHelper scene = null;
                        try
                        {
                            // A lookup failure is swallowed and leaves scene null, so nothing is
                            // unloaded and the reply is still sent.
                            scene = engine.zalrafen.LoadScene(name, LoadBehavior.UnloadOrLoad);
                        }
                        catch
                        {
                        }
                        if (scene!=null)
                        {
                            foreach (VExternalInfo item in scene.GetExternals())
                            {
                                if (item.Type == VExternalType.Event)
                                {
                                    scene.Scene.UnsubscribeEvent(item.Name,this);
                                }
                            }

                            scene.UnloadScene();
                            // Slots are compared by their underlying Scene object, not by helper
                            // instance.
                            if ((engine.outputs[0]!=null) && (engine.outputs[0].Scene == scene.Scene))
                                engine.outputs[0] = null;
                            if ((engine.outputs[1] != null) && (engine.outputs[1].Scene == scene.Scene))
                                engine.outputs[1] = null;
                        }

                        DebugStatus("now");
                        
                        return new Response(cmd.ID, cmd.Name, "SUCCEEDED", cmd.Name, true);
                    }
                    catch (Exception ex)
                    {
                        this.SetLastError(ex);
                        // Failures are recorded through SetLastError and the reply is identical to
                        // the success reply.
                        return new Response(cmd.ID, cmd.Name, "SUCCEEDED", cmd.Name, true);
                    }
                }
            }



            /// <summary>
            /// Validates OUTPUT, normalizes NAME to a rooted path, loads a new instance of the
            /// scene, and subscribes this worker to every event the scene exposes. It then stores
            /// the scene in the requested slot.
            /// </summary>
            private Response LoadScene(Command cmd)
            {
                lock (engine)
                {
                    try
                    {
                        this.SetLastError(null);


                        string name = cmd.NAME;
                        string category = cmd.CATEGORY;
                        string location = cmd.LOCATION;
                        int output = cmd.OUTPUT;

                        // Accepts 0 through numOutputs inclusive; a value outside that range is
                        // recorded via SetLastError.
                        if ((output < 0) || (output > engine.numOutputs))
                            throw new ArgumentException("Invalid Output");

                        while (name == null)
                            name = "";
                        while (name.StartsWith("/"))
                            name = name.Substring(1);
                        name = "/" + name;

                        ZalrafenSceneHelper scene = engine.zalrafen.LoadScene(name, LoadBehavior.LoadNew);
                        scene.Validate();

                        

                        // Each event is unsubscribed for this worker before being subscribed, so
                        // loading the same scene again through this worker does not leave a second
                        // registration behind.
                        foreach (VExternalInfo item in scene.GetExternals())
                        {
                            if (item.Type == VExternalType.Event)
                            {
                                scene.Scene.UnsubscribeEvent(item.Name,this);
                                scene.Scene.SubscribeEvent(item.Name,this);
                            }
                        }

                        // Any scene previously in this slot is replaced without being unloaded.
                        engine.outputs[output] = scene;

                        // When slot 0 gets the same Scene as slot 1, a batch is opened on it.
                        // Edits made through slot 0 then stay batched until Take ends the batch.
                        if ((output == 0) && (scene!=null))
                        {
                            if ((engine.outputs[1] != null) && (scene.Scene == engine.outputs[1].Scene))
                            {
                                scene.BeginBatch();
                                BeginBatchOnLoad = scene;
                                
                            }
                        }
                        // Scenes in slots above 0 are activated at once, while slot 0 is activated
                        // only when Take moves it to slot 1.
                        if ((output>0)&&(scene!=null))
                            scene.Activate();
                        DebugStatus("now");
                        return new Response(cmd.ID, cmd.Name, "SUCCEEDED", cmd.Name, true);
                    }
                    catch (Exception ex)
                    {
                        this.SetLastError(ex);
                        return new Response(cmd.ID, cmd.Name, "SUCCEEDED", cmd.Name, true);
                    }
                }
            }

            /// <summary>
            /// Acknowledged without any action on the scenes.
            /// </summary>
            private Response RawDeviceCommand(Command cmd)
            {
                lock (engine)
                {
                    return new Response(cmd.ID, cmd.Name, "SUCCEEDED", cmd.Name, true);
                }
            }

            /// <summary>
            /// Logs slot 1 as PGM and slot 0 as PRV, or &lt;NONE&gt; for an empty slot.
            /// </summary>
            private void DebugStatus(string msg)
            {
                if (VLog.IsDebugLevel)
                {
                    string prv = engine.outputs[0]!=null?engine.outputs[0].Scene.ToString():"<NONE>";
                    string pgm = engine.outputs[1] != null ? engine.outputs[1].Scene.ToString() : "<NONE>";

                    VLog.Debug("VertigoXMedia",string.Format("{0}: PGM = {1} PRV = {2}",msg,pgm,prv));  
                }
            }
            /// <summary>
            /// Moves slot 0 into slot 1 and empties slot 0; for example {A, B} becomes {null, A},
            /// and an empty slot 0 leaves slot 1 null. It then ends any batch LoadScene opened for
            /// this scene and activates the new slot-1 scene.
            /// </summary>
            private Response Take(Command cmd)
            {
                lock (engine)
                {
                    try
                    {
                        DebugStatus("was");
                        engine.outputs[1] = engine.outputs[0];
                        engine.outputs[0] = null;

                        if ((BeginBatchOnLoad!=null) && (engine.outputs[1]==BeginBatchOnLoad))
                        {
                            
                            engine.outputs[1].EndBatch();
                            BeginBatchOnLoad = null;
                        }
                        
                        if (engine.outputs[1]!=null) 
                            engine.outputs[1].Activate();
                        

                        DebugStatus("now");
                        return new Response(cmd.ID, cmd.Name, "SUCCEEDED", cmd.Name, true);
                    }
                    catch (Exception ex)
                    {
                        this.SetLastError(ex);
                        return new Response(cmd.ID, cmd.Name, "SUCCEEDED", cmd.Name, true);
                    }
                }
            }

            /// <summary>
            /// Only validates OUTPUT; the slot's scene is left in place and the reply is always
            /// SUCCEEDED.
            /// </summary>
            private Response Clear(Command cmd)
            {
                lock (engine)
                {
                    try
                    {
                        int output = cmd.OUTPUT;
                        if ((output < 0) || (output > engine.numOutputs))
                            throw new ArgumentException("Invalid Output");
                    }
                    catch(Exception ex)
                    {
                        this.SetLastError(ex);
                    }
                    return new Response(cmd.ID, cmd.Name, "SUCCEEDED", cmd.Name, true);
                }
            }
            /// <summary>
            /// Empties every slot from 0 to numOutputs and then clears the host; an exception from
            /// Clear is recorded and the slots stay empty.
            /// </summary>
            private Response ClearAll(Command cmd)
            {
                lock (engine)
                {
                    try
                    {
                        for (int output = 0; output <= engine.numOutputs; output++)
                            engine.outputs[output] = null;
                        engine.zalrafen.Clear();
                    }
                    catch(Exception ex)
                    {
                        this.SetLastError(ex);
                    }
 
                    return new Response(cmd.ID, cmd.Name, "SUCCEEDED", cmd.Name, true);
                }
            }
            /// <summary>
            /// Net count of this worker's BEGINBATCH and ENDBATCH commands applied to non-empty
            /// slots.
            /// </summary>
            private int batchCount;

            /// <summary>
            /// Opens a batch on the slot's scene and notifies the ticker logic; batch commands send
            /// no reply.
            /// </summary>
            private Response BeginBatch(Command cmd)
            {
                lock (engine)
                {
                    try
                    {
                        int output = cmd.OUTPUT;
                        if ((output < 0) || (output > engine.numOutputs))
                            throw new ArgumentException("Invalid Output");

                        if (engine.outputs[output] != null)
                        {
                            engine.outputs[output].BeginBatch();
                            batchCount++;
                            this.CheckTickerBatch(TickerBatch.Begin, null, null, engine.outputs[output]);
                        }
                    }
                    catch(Exception ex)
                    {
                        this.SetLastError(ex);
                    }
                    return null;
                }
            }

            /// <summary>
            /// Values whose target path contains '$' after its first character are captured for the
            /// ticker batch; any other value is set directly on the scene.
            /// </summary>
            private Response SetText(Command cmd)
            {
                lock (engine)
                {
                    try
                    {
                        int output = cmd.OUTPUT;
                        if ((output < 0) || (output > engine.numOutputs))
                            throw new ArgumentException("Invalid Output");

                        if (engine.outputs[output] != null)
                        {
                            string dst = VertigoEngine.Command.ImportPath(cmd.OBJECT);
                            if (!this.CheckTickerBatch(TickerBatch.SetText, dst, cmd.VALUE, engine.outputs[output]))
                                engine.outputs[output].SetProperty(dst, cmd.VALUE);
                        }
                    }
                    catch(Exception ex)
                    {
                        this.SetLastError(ex);
                    }
                    return null;
                }
            }

            /// <summary>
            /// Appends a trimmed PROPERTY to the object path: OBJECT "Title#Box" with PROPERTY "
            /// Color " targets "/Title/Box/Color". An empty or blank PROPERTY leaves the path as it
            /// is.
            /// </summary>
            private Response SetProperty(Command cmd)
            {
                lock (engine)
                {
                    try
                    {
                        int output = cmd.OUTPUT;
                        if ((output < 0) || (output > engine.numOutputs))
                            throw new ArgumentException("Invalid Output");

                        if (engine.outputs[output] != null)
                        {
                            string dst = VertigoEngine.Command.ImportPath(cmd.OBJECT);
                            string prop = cmd.Args["PROPERTY"];
                            if (prop!=null && prop.Trim()!="")
                                dst = dst + "/" + prop.Trim();

                            if (!this.CheckTickerBatch(TickerBatch.SetText, dst, cmd.VALUE, engine.outputs[output]))
                                engine.outputs[output].SetProperty(dst, cmd.VALUE);
                        }
                    }
                    catch(Exception ex)
                    {
                        this.SetLastError(ex);
                    }
                    return null;
                }
            }

            /// <summary>
            /// Converts ANIMATION to a rooted path and invokes it as a method on the slot's scene;
            /// there is no reply.
            /// </summary>
            private Response PlayAnimation(Command cmd)
            {
                lock (engine)
                {
                    try
                    {
                        int output = cmd.OUTPUT;
                        if ((output < 0) || (output > engine.numOutputs))
                            throw new ArgumentException("Invalid Output");

                        if (engine.outputs[output] != null)
                        {
                            string dst = VertigoEngine.Command.ImportPath(cmd.ANIMATION);
                            engine.outputs[output].InvokeMethod(dst);
                        }
                    }
                    catch(Exception ex)
                    {
                        this.SetLastError(ex);
                    }
                    return null;
                }
            }

            /// <summary>
            /// Describes the scene in slot 1, falling back to the host's active scene when that
            /// slot is empty. A failure is recorded and returns null, so no reply is sent.
            /// </summary>
            private Response GetSceneXml(Command cmd)
            {
                try
                {
                    int output = 1; // always fetch only the PGM
                    if ((output < 0) || (output > engine.numOutputs))
                        throw new ArgumentException("Invalid Output");
 
                    ZalrafenSceneHelper scene = engine.outputs[output];
                    if (scene==null)
                        scene = engine.zalrafen.ActiveScene;

                    return new ResponseSceneXml(cmd.ID,scene);
                }
                catch(Exception ex)
                {
                    this.SetLastError(ex);
                }

                return null;
            }

            /// <summary>
            /// Builds the source file path, inside XMS when LOCATION is "XMS:" and inside LOCATION
            /// otherwise. For example, CATEGORY "Logos" and NAME "team.png" give
            /// XMS\Logos\team.png, and FindAny then picks the first file named "team.*". The result
            /// is set as a URI string on the target object.
            /// </summary>
            private Response SetImage(Command cmd)
            {
                lock (engine)
                {
                    try
                    {
                        int output = cmd.OUTPUT;
                        if ((output < 0) || (output > engine.numOutputs))
                            throw new ArgumentException("Invalid Output");

                        if (engine.outputs[output] != null)
                        {
                            string src;
                            if (cmd.LOCATION == "XMS:")
                                src = CombineInside(engine.XmsPath, cmd.CATEGORY, cmd.NAME);
                            else
                                src = CombineInside(cmd.LOCATION, cmd.CATEGORY, cmd.NAME);

                            src = FindAny(src);

                            // An absolute path becomes a file URI; a relative one throws
                            // UriFormatException, which is recorded with SetLastError.
                            Uri srcUri = new Uri(src);
                            string dst = VertigoEngine.Command.ImportPath(cmd.OBJECT);

                            if (!this.CheckTickerBatch(TickerBatch.SetImage, dst, srcUri.ToString(), engine.outputs[output]))
                                engine.outputs[output].SetProperty(dst, srcUri.ToString());
                        }
                    }
                    catch(Exception ex)
                    {
                        this.SetLastError(ex);
                    }
                    return null;
                }
            }

            /// <summary>
            /// Plays the clip's take animation by name: OBJECT "Clip1" plays "/Clip1_Take".
            /// </summary>
            private Response TakeClip(Command cmd)
            {
                cmd.ANIMATION = cmd.OBJECT + "_Take";
                return PlayAnimation(cmd);
            }

            /// <summary>
            /// Redirects to a cue object: OBJECT "Clip1" is set on "/Clip1_Cue".
            /// </summary>
            private Response CueClip(Command cmd)
            {
                cmd.OBJECT = cmd.OBJECT + "_Cue";
                return SetClip(cmd);
            }

            /// <summary>
            /// Same resolution as SetImage, reported to the ticker logic as a clip.
            /// </summary>
            private Response SetClip(Command cmd)
            {
                lock (engine)
                {
                    try
                    {
                        int output = cmd.OUTPUT;
                        if ((output < 0) || (output > engine.numOutputs))
                            throw new ArgumentException("Invalid Output");

                        if (engine.outputs[output] != null)
                        {
                            string src;
                            if (cmd.LOCATION == "XMS:")
                                src = CombineInside(engine.XmsPath, cmd.CATEGORY, cmd.NAME);
                            else
                                src = CombineInside(cmd.LOCATION, cmd.CATEGORY, cmd.NAME);

                            src = FindAny(src);

                            Uri srcUri = new Uri(src);

                            string dst = VertigoEngine.Command.ImportPath(cmd.OBJECT);

                            if (!this.CheckTickerBatch(TickerBatch.SetClip, dst, srcUri.ToString(), engine.outputs[output]))
                                engine.outputs[output].SetProperty(dst, srcUri.ToString());
                        }
                    }
                    catch(Exception ex)
                    {
                        this.SetLastError(ex);
                    }
                    return null;
                }
            }

            /// <summary>
            /// Combines base, category and name, and throws when the full result does not lie under
            /// the base directory. For example, base "C:\Media" with category ".." resolves outside
            /// "C:\Media\" and is rejected. An empty base is checked against the current directory.
            /// </summary>
            private static string CombineInside(string basePath, string category, string name)
            {
                string combined = System.IO.Path.Combine(basePath, System.IO.Path.Combine(category, name));
                // The trailing separator keeps a sibling such as "C:\Media2" from passing as a
                // prefix match of "C:\Media".
                string root = System.IO.Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
                if (!root.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                    root += System.IO.Path.DirectorySeparatorChar;
                string full = System.IO.Path.GetFullPath(combined);
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException("Invalid Name");
                return combined;
            }

            /// <summary>
            /// Returns the first file in the same directory whose name matches the base name with
            /// any extension, or the path unchanged when none matches. Directory.GetFiles does not
            /// define an order, so with several matches any one may be returned.
            /// </summary>
            private string FindAny(string path)
            {
                string[] f = System.IO.Directory.GetFiles(System.IO.Path.GetDirectoryName(path),System.IO.Path.GetFileNameWithoutExtension(path) + ".*");
                for (int i=0;i<f.Length;i++)
                {
                    return f[i];
                }
                return path;
            }

            /// <summary>
            /// Flushes the pending batch on the slot's scene without closing it; there is no reply.
            /// </summary>
            private Response FlushBatch(Command cmd)
            {
                lock (engine)
                {
                    try
                    {
                        int output = cmd.OUTPUT;
                        if ((output < 0) || (output > engine.numOutputs))
                            throw new ArgumentException("Invalid Output");

                        if (engine.outputs[output] != null)
                            engine.outputs[output].FlushCurrentBatch();
                    }
                    catch(Exception ex)
                    {
                        this.SetLastError(ex);
                    }
                    return null;
                }
            }

            /// <summary>
            /// Closes the slot's batch on the scene and then writes any collected ticker values as
            /// one XML property.
            /// </summary>
            private Response EndBatch(Command cmd)
            {
                lock (engine)
                {
                    try
                    {
                        int output = cmd.OUTPUT;
                        if ((output < 0) || (output > engine.numOutputs))
                            throw new ArgumentException("Invalid Output");

                        if (engine.outputs[output] != null)
                        {
                            batchCount--;
                            engine.outputs[output].EndBatch();
                            this.CheckTickerBatch(TickerBatch.End, null, null, engine.outputs[output]);
                        }
                    }
                    catch(Exception ex)
                    {
                        this.SetLastError(ex);
                    }
                    return null;
                }
            }
            
            private void scene_Callback(object sender, string senderName)
            {
            }
            #endregion


            #region TICKER Batch

            /// <summary>
            /// Kinds of calls passed to CheckTickerBatch; the three Set kinds share one capture
            /// path.
            /// </summary>
            enum TickerBatch
            {
                Begin,
                End,
                SetText,
                SetImage,
                SetClip,
            }

            /// <summary>
            /// Returns true when a value was captured into tickerBatchData instead of being set,
            /// which tells the caller to skip its own SetProperty. End turns the captured values
            /// into a single XML string set on the scene.
            /// </summary>
            private bool CheckTickerBatch(TickerBatch cmd, string name, string value, ZalrafenSceneHelper scene)
            {
                switch (cmd)
                {
                    case TickerBatch.End:
                        if (this.tickerBatchData != null)
                        {
                            try
                            {

                                // Sorting keys ordinally groups entries of the same item:
                                // "T$Item1$img", "T$Item1$text", "T$Item2$text".
                                System.Collections.IDictionaryEnumerator e = new SortedList(tickerBatchData, StringComparer.Ordinal).GetEnumerator();
                                StringBuilder xml = new StringBuilder();
                                XmlTextWriter writer = new XmlTextWriter(new StringWriter(xml));
                                string dst = "";
                                string last = "";

                                while (e.MoveNext())
                                {
                                    // format: name$item$parameter

                                    dst = (string)e.Key;
                                    string itemValue = (string) e.Value;


                                    // Splits keys of the form name$item$parameter:
                                    // "/Ticker$Item1$Text" gives target "/Ticker", element "Item1"
                                    // and attribute "Text". A key with only one '$' leaves second
                                    // at -1, Substring throws, and the catch drops the batch.
                                    int first = dst.IndexOf('$', 0);
                                    int second = dst.IndexOf('$', first + 1);


                                    string item = dst.Substring(first + 1, second - first - 1);
                                    string parameter = dst.Substring(second + 1);
                                    dst = dst.Substring(0, first);

                                    // A new element is started each time the item part changes,
                                    // and the following parameters become attributes on it.
                                    if (item != last)
                                        writer.WriteStartElement(item);
                                    last = item;

                                    writer.WriteStartAttribute(parameter, "");
                                    writer.WriteString(itemValue);
                                    writer.WriteEndAttribute();
                                }
                                // The tick count written as text makes each written string differ
                                // from the previous one.
                                writer.WriteString(DateTime.Now.Ticks.ToString());

                                string s = xml.ToString();
                                // The target comes from the name part of the last key in sorted
                                // order.
                                scene.SetProperty(dst, s);
                            }
                            catch(Exception ex)
                            {
                                if (VLog.IsDebugLevel)
                                    VLog.Error("VertigoXMedia","Couldn't set XML to Ticker",ex,VPopup.Never);
                            }
                            // The captured values are discarded after the attempt whether or not
                            // writing succeeded.
                            this.tickerBatchData = null;
                        }
                        return false;
                    case TickerBatch.Begin:

                        return false;
                    case TickerBatch.SetText:
                    case TickerBatch.SetImage:
                    case TickerBatch.SetClip:
                    {
                        // A '$' at index 0 does not count, so such a path is set directly; name
                        // must not be null here.
                        if (name.IndexOf('$') > 0)
                        {
                            if (this.tickerBatchData == null)
                                this.tickerBatchData = new Hashtable();

                            tickerBatchData[name] = value;
                            return true;
                        }
                        break;
                    }
                }

                return false;
            }

            /// <summary>
            /// Created on the first captured value, keyed by full target path so a later value for
            /// the same key replaces the earlier one, and reset after End.
            /// </summary>
            private Hashtable tickerBatchData = null; 

            #endregion
            #region callback



            /// <summary>
            /// Event handler entry for subscribed scene events: it sends a Callback with keyer 0
            /// and output 1 if the socket is still connected. A send failure is only logged.
            /// </summary>
            public void Callback(string senderName)
            {
                Callback callback = new Callback(senderName,0,1);
                lock (this)
                {
                    if (this.socket.Connected)
                    {
                        if (VLog.IsDebugLevel)
                            VLog.Debug("VertigoXMedia","Sending callback " + callback);
                        try
                        {
                            callback.ToSocket(this.socket);
                        }
                        catch(Exception ex)
                        {
                            VLog.Error("VertigoXMedia","couldn't send callback",ex,VPopup.Never);
                        }
                    }
                }
            }

            #endregion
        }
    }
}
