/*
 * Serves one accepted CLI socket. A dedicated thread polls the socket, decodes the bytes with the
 * configured encoding, splits the accumulated text on the command separator and hands each command
 * to the nested parser, whose reply text is sent back. Replies are a three-digit status code and a
 * message, optionally prefixed by a command id the client supplied. The parser routes commands to
 * machine-level, named-scene or active-scene handlers, which call into the owning server's
 * remoting object. Events pushed by the server reach the socket only after the client has switched
 * them on with an events command, and both paths send under a lock on the client instance.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Globalization;
using System.Text;
using System.Web;
using System.Diagnostics;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Remoting;

using CIndexing = Zalrafen.Config.MachineConfigFile.CRemoting.CCLI.CIndexing;

using LoadBehavior = Zalrafen.Kernel.Remoting.LoadBehavior;

namespace Zalrafen.Kernel.CModel
{
    public partial class CliServer : System.IDisposable
    {
        /// <summary>
        /// Handles a single CLI TCP connection
        /// </summary>
        class CliClient : IDisposable
        {
            /// <summary>
            /// Built with this client as its owner, so parser branches can set sendEvents and reach
            /// server.remoting and server.vprMode.
            /// </summary>
            CliParser parser;
            CliServer server;


            Socket socket;
            Thread thread;
            /// <summary>
            /// Receive buffer of 10240 bytes: one Receive delivers at most this many bytes, and
            /// anything beyond arrives on a later loop pass.
            /// </summary>
            byte[] buffer;
            Encoding enc;
            /// <summary>
            /// Off until the client sends an events command. The parser writes it on this client's
            /// thread, and SendEvents reads it on the server's thread.
            /// </summary>
            bool sendEvents;

            /// <summary>
            /// Encoding and separators come from the local machine config. Command indexing other
            /// than CN turns on command-id prefixes, and CNR also suppresses replies for negative
            /// ids. The reading thread starts at once, so the client is live as soon as it is
            /// constructed.
            /// </summary>
            public CliClient(CliServer server, Socket socket)
            {
                this.enc = Encoding.GetEncoding(MachineManager.Local.MachineConfig.Remoting.CLI.Encoding);
                this.parser = new CliParser(this, MachineManager.Local.MachineConfig.Remoting.CLI.LineSep, MachineManager.Local.MachineConfig.Remoting.CLI.CmdIndexing != CIndexing.CN, MachineManager.Local.MachineConfig.Remoting.CLI.CmdIndexing == CIndexing.CNR);
                this.server = server;
                this.socket = socket;
                this.socket.Blocking = true;

                buffer = new byte[1024 * 10];

                thread = new Thread(Run);
                thread.Start();
            }

            /// <summary>
            /// Called by the server for each registered client. While events are off the message is
            /// dropped, not queued.
            /// </summary>
            public void SendEvents(string sendMessage)
            {
                if (!sendEvents) return;

                this.Send(sendMessage);
            }

            /// <summary>
            /// Loops until the client is disposed or the socket disconnects. Each readable poll
            /// adds received text to the buffer and answers every complete command in it with one
            /// batched send.
            /// </summary>
            void Run()
            {
                // Holds received text that has no command separator yet, so a command split over
                // two receives is completed by the next one.
                string data = "";

                while (!isDisposed && socket.Connected)
                {
                    try
                    {
                        // Waits up to 100 ms (100000 microseconds) for readability, so the loop
                        // rechecks isDisposed and Connected regularly even when the peer is idle.
                        if (socket.Poll(100000, SelectMode.SelectRead))
                        {

                            // A socket that polls readable but has no bytes available means the
                            // peer closed the connection.
                            if (socket.Available == 0)
                            {
                                Dispose();
                                break;
                            }

                            int rec = socket.Receive(buffer, 0, buffer.Length, SocketFlags.None);
                            if (rec > 0)
                            {
                                data += enc.GetString(buffer, 0, rec);

                                string send = "";

                                bool quit = false;

                                // Handles every complete command in the buffer. For example, with
                                // separator "\r\n" and data "s.val\r\nv.id\r\npar", two commands
                                // run and "par" stays in data for the next receive.
                                while (!quit)
                                {
                                    int index = data.IndexOf(MachineManager.Local.MachineConfig.Remoting.CLI.CmdSep);
                                    if (index < 0)
                                        break;


                                    string cmd = data.Substring(0, index);
                                    if (VLog.MaxLevel >= VLevel.Debug)
                                        VLog.Debug("CLI", string.Format("> {0}", cmd));

                                    data = data.Substring(index + MachineManager.Local.MachineConfig.Remoting.CLI.CmdSep.Length);
                                    string res = this.parser.Parse(cmd);

                                    // A null reply means quit. The peer is sent "200 Quit", and
                                    // any commands after it in the same buffer are left
                                    // unprocessed.
                                    if (res == null)
                                    {
                                        res = "200 Quit";
                                        quit = true;
                                    }

                                    if (VLog.MaxLevel >= VLevel.Debug)
                                        VLog.Debug("CLI", string.Format("< {0}", res));

                                    // Replies are collected so that all commands from one receive
                                    // go out in a single Send, each followed by the command
                                    // separator.
                                    send += res + MachineManager.Local.MachineConfig.Remoting.CLI.CmdSep;
                                }

                                if (send != "")
                                    this.Send(send);
                                // Disposal happens after the send, so the quit reply still reaches
                                // the peer.
                                if (quit)
                                    Dispose();
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        // Exceptions that occur after disposal, for example from the closed
                        // socket, are not logged.
                        if (!isDisposed)
                        {
                            VLog.Error("CLI", "Network error", ex, VPopup.Never);
                        }

                        this.Dispose();
                    }
                }


            }

            /// <summary>
            /// Locks on the client so that a reply from the reading thread and an event message
            /// from the server thread cannot interleave their bytes.
            /// </summary>
            void Send(string message)
            {
                lock (this)
                {
                    byte[] buf = this.enc.GetBytes(message);
                    this.socket.Send(buf, 0, buf.Length, SocketFlags.None);
                }
            }

            bool isDisposed = false;
            /// <summary>
            /// Closes the socket and removes this client from the server's list under the server
            /// lock. The flag makes repeat calls do nothing. The server's Dispose depends on this
            /// removal to drain its list, and it can call this method while already holding that
            /// lock because Monitor locks are reentrant.
            /// </summary>
            public void Dispose()
            {
                if (!isDisposed)
                {
                    isDisposed = true;
                    socket.Close();
                    lock (this.server)
                    {
                        this.server.clis.Remove(this);
                    }
                }
            }

            /// <summary>
            /// Turns one command line into one reply string. Dispatch uses case-insensitive
            /// prefixes, and within each handler the first matching branch wins, so the order of
            /// the checks decides which alias applies.
            /// </summary>
            public sealed class CliParser
            {
                CliClient client;
                string NL;
                /// <summary>
                /// When set, a leading integer on the command is taken as an id and echoed before
                /// the reply.
                /// </summary>
                bool useCommandId;
                /// <summary>
                /// When set together with useCommandId, a negative id makes the command run without
                /// a visible reply.
                /// </summary>
                bool noReplyOnNegative;

                public CliParser(CliClient client, string NewLineCharacters, bool useCommandId, bool noReplyOnNegative)
                {
                    this.client = client;
                    this.NL = NewLineCharacters;
                    this.useCommandId = useCommandId;
                    this.noReplyOnNegative = noReplyOnNegative;
                }


                /// <summary>
                /// Parses a command for arguments and a return value. Protocol is like FTP. Return null if quiting
                /// </summary>
                public string Parse(string cmd)
                {
                    // With ids on, a leading integer and a space are split off. "7 v.ping" gives
                    // cmdid 7 and command "v.ping", answered as "7 200 Ok". If the prefix is not
                    // an integer, the whole line is parsed as the command and the id stays 0.
                    if (cmd == null) throw new ArgumentNullException("cmd");

                    int cmdid = 0;

                    if (this.useCommandId)
                    {
                        int i = cmd.IndexOf(' ');
                        if (i > 0)
                        {
                            try
                            {
                                cmdid = int.Parse(cmd.Substring(0, i), CultureInfo.InvariantCulture);
                                cmd = cmd.Substring(i).TrimStart(' ');
                            }
                            catch { } // Ignore...
                        }
                    }

                    string res = this.Parse2(cmd);

                    // A quit (null) passes through without a prefix. With suppression on, "-1
                    // s.val" still validates the scene but returns an empty string.
                    if (res != null && this.useCommandId)
                    {
                        if (this.noReplyOnNegative && cmdid < 0)
                        {
                            return "";
                        }
                        else
                        {
                            return string.Format(CultureInfo.InvariantCulture, "{0} {1}", cmdid, res);
                        }
                    }
                    else
                    {
                        return res;
                    }
                }

                /// <summary>
                /// Chooses between the machine handler, the named-scene form "s&lt;name&gt;.cmd"
                /// and the active-scene form "s.cmd". A handler exception becomes a 600 reply
                /// carrying its message, so it does not reach Run's catch, which would dispose the
                /// client.
                /// </summary>
                string Parse2(string cmd)
                {
                    try
                    {
                        cmd = cmd.Trim();

                        // A blank line is answered with a 100 noop instead of an error.
                        if (cmd == "")
                        {
                            return Result(100, "noop");
                        }

                        // Only the lowered copy is matched. The original text is passed on, so
                        // scene names and property values keep their case.
                        string scmd = cmd.ToLower(CultureInfo.InvariantCulture);

                        if (scmd.StartsWith("zalrafen."))
                        {
                            return this.ParseZalrafen(cmd.Substring(7));
                        }
                        else if (scmd.StartsWith("v."))
                        {
                            return this.ParseZalrafen(cmd.Substring(2));
                        }
                        else if (scmd.StartsWith("main "))
                        {
                            return this.ParseZalrafen(cmd.Substring(5));
                        }
                        else if (scmd.StartsWith("scene<"))
                        {
                            return this.ParseScene(cmd.Substring(6));
                        }
                        else if (scmd.StartsWith("s<"))
                        {
                            return this.ParseScene(cmd.Substring(2));
                        }
                        else if (scmd.StartsWith("scene."))
                        {
                            return this.ParseCurrentScene(cmd.Substring(6));
                        }
                        else if (scmd.StartsWith("s."))
                        {
                            return this.ParseCurrentScene(cmd.Substring(2));
                        }
                        else if (scmd.StartsWith("quit") || scmd.StartsWith("exit") || scmd.StartsWith("bye"))
                        {
                            return null;
                        }
                        else
                        {
                            return this.Error(500, "Unknown Command");
                        }
                    }
                    catch (Exception ex)
                    {
                        return this.Error(600, "Execution error: " + ex.Message);
                    }
                }

                /// <summary>
                /// Pads the code to three digits, so code 5 gives "005 msg".
                /// </summary>
                string Error(int code, string msg)
                {
                    return string.Format("{0:000} {1}", code, msg);
                }

                /// <summary>
                /// Same format as Error, but public and static, so the server can build event
                /// headers without a parser instance.
                /// </summary>
                public static string Result(int code, string msg)
                {
                    return string.Format("{0:000} {1}", code, msg);
                }

                /// <summary>
                /// Returns the HTML-decoded text before the first end character and puts the text
                /// after it into rest. For example, "Intro&amp;amp;Co&gt;.val" with '&gt;' returns
                /// "Intro&amp;Co" and rest ".val". If the end character is missing, it returns null
                /// and leaves rest as the whole input.
                /// </summary>
                string GetArgument(string cmd, char end, out string rest)
                {
                    rest = cmd;
                    int i = (end != '\0') ? cmd.IndexOf(end) : cmd.Length;

                    if (i < 0)
                        return null;

                    rest = cmd.Substring(i + 1);
                    return HttpUtility.HtmlDecode(cmd.Substring(0, i));
                }


                /// <summary>
                /// Machine-level commands. The command text is lowered for matching, and the
                /// original is kept for arguments such as scene names.
                /// </summary>
                string ParseZalrafen(string cmd)
                {
                    string scmd = cmd.ToLower(CultureInfo.InvariantCulture);

                    if (scmd.StartsWith("ping") || scmd.StartsWith("p"))
                    {
                        return Result(200, "Ok");
                    }
                    else if (scmd.StartsWith("kill"))
                    {
                        this.client.server.remoting.KillZalrafenProcess();
                        return Result(200, "Killed");
                    }
                    else if (scmd.StartsWith("version") || scmd.StartsWith("ver"))
                    {
                        // A multi-line reply: the status line, the four-part assembly version and
                        // the product string, joined by the configured line separator.
                        return Result(200, "Version") + this.NL + HttpUtility.HtmlEncode(typeof(CliClient).Assembly.GetName().Version.ToString(4))
                            + this.NL + License.LicInfo.GetProductString(this);
                    }
                    else if (scmd.StartsWith("machinename") || scmd.StartsWith("name"))
                    {
                        string str = MachineManager.Local.Name;
                        if (str == null) str = "";
                        return Result(200, "Name") + this.NL + HttpUtility.HtmlEncode(str);
                    }
                    else if (scmd.StartsWith("id"))
                    {
                        int id = MachineManager.Local.ID;
                        return Result(200, "ID") + this.NL + id.ToString(CultureInfo.InvariantCulture);
                    }
                    else if (scmd.StartsWith("ev") || scmd.StartsWith("events"))
                    {
                        // Only affects this client; other connections keep their own setting.
                        this.client.sendEvents = true;
                        return Result(200, "Events ON");
                    }
                    else if (scmd.StartsWith("noev") || scmd.StartsWith("noevents"))
                    {
                        this.client.sendEvents = false;
                        return Result(200, "Events OFF");
                    }
                    
                    else if (scmd.StartsWith("gid"))
                    {
                        int id = MachineManager.Local.GroupID;

                        return Result(200, "GID") + this.NL + id.ToString(CultureInfo.InvariantCulture);
                    }
                    else if (scmd.StartsWith("designmode") || scmd.StartsWith("design") || scmd.StartsWith("dm"))
                    {
                        int id = ((this.client.server.remoting.DesignMode) ? (1) : (0));

                        // The flag appears both in the status message and as a second line, as 1
                        // or 0.
                        return Result(200, "DesignMode " + id.ToString()) + this.NL + id.ToString(CultureInfo.InvariantCulture);
                    }
                    else if (scmd.StartsWith("getexistingscenes") || scmd.StartsWith("getscenes") || scmd.StartsWith("scenes"))
                    {
                        // Every scene-management branch is refused with 504 when the server runs
                        // in VPR mode.
                        if (this.client.server.vprMode)
                            return this.Error(504, "No scene management in VPR mode");

                        string[] args = this.client.server.remoting.GetExistingScenes();

                        // A 201 reply carries the item count as its message, followed by one
                        // HTML-encoded name per line, for example "201 2" then "Intro" then
                        // "Main".
                        string xres = Result(201, args.Length.ToString(CultureInfo.InvariantCulture));

                        for (int i = 0; i < args.Length; i++)
                        {
                            xres += this.NL + HttpUtility.HtmlEncode(args[i]);
                        }

                        return xres;
                    }
                    else if (scmd.StartsWith("clear") || scmd.StartsWith("clr"))
                    {
                        if (this.client.server.vprMode)
                            return this.Error(504, "No scene management in VPR mode");

                        this.client.server.remoting.Clear();
                        return Result(200, "Cleared");
                    }
                    if (scmd.StartsWith("load<") || scmd.StartsWith("l<") || scmd.StartsWith("ld<") || scmd.StartsWith("loadorreuse<"))
                    {
                        // The scene name is taken from between the first '<' and the next '>'.
                        // scmd is reused here only to receive the unused remainder.
                        string i = this.GetArgument(cmd.Substring(cmd.IndexOf('<') + 1), '>', out scmd);
                        if (i == null) return this.Error(501, "missing closing >");

                        if (this.client.server.vprMode)
                            return this.Error(504, "No scene management in VPR mode");
                        
                        // ReuseOrLoad is used here, while the named-scene form uses Reuse only. A
                        // null result is reported as 500.
                        IZalrafenScene sref = this.client.server.remoting.LoadScene(i, LoadBehavior.ReuseOrLoad);

                        if (sref != null)
                        {
                            return Result(200, "Loaded");
                        }
                        else
                        {
                            return this.Error(500, "Not loaded");
                        }
                    }
                    else if (scmd.StartsWith("unloadall") || scmd.StartsWith("unld") || scmd.StartsWith("unl"))
                    {
                        if (this.client.server.vprMode)
                            return this.Error(504, "No scene management in VPR mode");

                        this.client.server.remoting.UnloadAll();
                        return Result(100, "All unloaded");
                    }
                    else if (scmd.StartsWith("getloadedscenes") || scmd.StartsWith("getloaded") || scmd.StartsWith("gl"))
                    {
                        if (this.client.server.vprMode)
                            return this.Error(504, "No scene management in VPR mode");

                        string activeScene;
                        // Only the names are used here; the active scene output is ignored.
                        string[] scenes = this.client.server.remoting.GetLoadedScenes(out activeScene);

                        string xres = Result(201, scenes.Length.ToString(CultureInfo.InvariantCulture));
                        for (int i = 0; i < scenes.Length; i++)
                        {
                            xres += this.NL + HttpUtility.HtmlEncode(scenes[i]);
                        }
                        return xres;
                    }
                    else if (scmd.StartsWith("active") || scmd.StartsWith("act"))
                    {
                        if (this.client.server.vprMode)
                            return this.Error(504, "No scene management in VPR mode");

                        string activeScene;
                        string[] scenes = this.client.server.remoting.GetLoadedScenes(out activeScene);

                        if (activeScene != null)
                        {
                            return Result(200, "Active") + this.NL + HttpUtility.HtmlEncode(activeScene);
                        }
                        else
                        {
                            // A missing active scene is reported with status 400 and no second
                            // line.
                            return Result(400, "No active scene");
                        }
                    }

                    return this.Error(500, "Unknown Command");
                }

                /// <summary>
                /// Handles "name&gt;.cmd" after the "s&lt;" prefix. It resolves the named scene
                /// with Reuse behaviour, answers 404 if that yields nothing, and requires a '.'
                /// before the scene command; for example, "Intro&gt;.val" validates Intro.
                /// </summary>
                string ParseScene(string cmd)
                {
                    string scenename = this.GetArgument(cmd, '>', out cmd);

                    if (scenename == null)
                    {
                        return this.Error(501, "missing closing >");
                    }

                    if (this.client.server.vprMode)
                        return this.Error(504, "No scene management in VPR mode");

                    IZalrafenScene sref = this.client.server.remoting.LoadScene(scenename, LoadBehavior.Reuse);

                    if (sref == null)
                    {
                        return this.Error(404, "Scene not loaded");
                    }

                    if (cmd.Length < 1 || cmd[0] != '.')
                    {
                        return this.Error(500, "Unknown Command");
                    }

                    return this.ParseSceneInternal(sref, cmd.Substring(1));
                }

                /// <summary>
                /// Runs a scene command against the remoting object's active scene, with the same
                /// 404 answer when there is none.
                /// </summary>
                string ParseCurrentScene(string cmd)
                {
                    IZalrafenScene sref = this.client.server.remoting.ActiveScene;

                    if (sref == null)
                    {
                        return this.Error(404, "Scene not loaded");
                    }

                    return this.ParseSceneInternal(sref, cmd);
                }

                /// <summary>
                /// Scene commands: validate, activate, unload, list externals, or property and
                /// method access written as "&lt;name&gt;" followed by '=', '?' or nothing.
                /// </summary>
                string ParseSceneInternal(IZalrafenScene sceneRef, string cmd)
                {
                    string scmd = cmd.ToLower(CultureInfo.InvariantCulture);

                    if (scmd == "")
                        return this.Error(502, "Missing scene command");

                    if (scmd.StartsWith("validate") || scmd.StartsWith("val"))
                    {
                        sceneRef.Validate();
                        return Result(200, "Validated");
                    }
                    else if (scmd.StartsWith("activate") || scmd.StartsWith("act"))
                    {
                        sceneRef.Activate();
                        return Result(200, "Activated");
                    }
                    else if (scmd.StartsWith("unload") || scmd.StartsWith("unld") || scmd.StartsWith("unl"))
                    {
                        sceneRef.UnloadScene();
                        return Result(200, "Unloaded");
                    }
                    else if (scmd.StartsWith("getexternals") || scmd.StartsWith("externals") || scmd.StartsWith("ext"))
                    {
                        VExternalInfo[] ext = sceneRef.GetExternals();

                        // The header is 203 with the count, followed by one "name type" line per
                        // external.
                        string xres = Result(203, ext.Length.ToString(CultureInfo.InvariantCulture));
                        for (int i = 0; i < ext.Length; i++)
                        {
                            xres += string.Format("{2}{0} {1}", ext[i].Name, ext[i].Type, this.NL);
                        }
                        return xres;
                    }
                    else if (scmd.StartsWith("<"))
                    {
                        // Three forms follow from what comes after '>': "<Speed>=12" sets a
                        // property, "<Speed>?" reads it, and "<Start>" alone invokes a method.
                        string i = this.GetArgument(cmd.Substring(1), '>', out cmd);
                        if (i == null) return this.Error(501, "missing closing >");

                        if (cmd.Length > 0)
                        {
                            switch (cmd[0])
                            {
                                case '=':
                                    // The value is HTML-decoded, so "&gt;" stands for '>'.
                                    // "<Speed>=" sets an empty string.
                                    string str = cmd.Length > 1 ? HttpUtility.HtmlDecode(cmd.Substring(1)) : "";
                                    sceneRef.SetProperty(i, str);
                                    return Result(200, "Ok");
                                case '?':
                                    object o = (sceneRef.GetProperty(i));

                                    // The value is converted with the invariant culture and
                                    // HTML-encoded. A null value yields an empty second line.
                                    return Result(200, "Ok") + NL + (o == null ? ""
                                        : HttpUtility.HtmlEncode(Convert.ToString(o, CultureInfo.InvariantCulture)));
                                default:
                                    return this.Error(500, "Unknown Command");
                            }
                        }
                        else
                        {
                            sceneRef.InvokeMethod(i);
                            return Result(200, "Ok");
                        }
                    }
                    else
                    {
                        return this.Error(503, "Unknown scene command");
                    }
                }
            }
            
        }
    }
}
