/*
 * Answers the "/Zalrafen/..." and per-pipe "/<IID>/Info" requests of one remoting session, and
 * pushes matching unsolicited messages. Most handlers first call ValidateProtocolVersion and
 * return its error response as soon as it is non-null. The handlers then either build a Response
 * at once, or return a Task whose result is collected later, or return null and answer from a
 * scheduled-command callback. The scene-model and clock paths set pendingResponsesTrigger under
 * the pendingResponses lock, and the pushing methods use AddResponse with a null id and skip it
 * once shutdown is set. Two info responses are positional value lists, and their JSON views
 * (JsonZalrafenInfo, JsonPortInfo) read those positions, so both sides must change together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Zalrafen;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Tools;
using Zalrafen.Remoting2;
using Zalrafen.Remoting2.Scheduling;
using Zalrafen.Remoting4;
using Zalrafen.Utilities;

using Timer = System.Timers.Timer;

using ValueType = System.Int32; // Using 32 bit as default value type

using System.ComponentModel;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using IID = Zalrafen.Remoting4.IID;

namespace Zalrafen.Kernel.CModel
{
    public partial class Remoting4Server
    {
        internal partial class Session
        {
            /// <summary>
            /// Pushes the machine info unprompted; the null id marks it as not answering any
            /// request.
            /// </summary>
            public void AsyncResponse_Zalrafen_Info()
            {
                if (!shutdown)
                    AddResponse(this.CreateZalrafenInfoResponse(null));
            }

            /// <summary>
            /// Builds the info response for a request id, or for a push when id is null; every
            /// value is read fresh on each call.
            /// </summary>
            Response CreateZalrafenInfoResponse(int? id)
            {
                var version = Zalrafen.License.LicInfo.GetVersion(this);
                var ogid = Guid.Empty;
                string cluster = null;

                // The project ID and cluster name are filled only when a renderer with a cluster
                // clock exists; otherwise they stay Guid.Empty and null.
                if (RENDERER != null && RENDERER.ClusterClock != null)
                {
                    var pf = RENDERER.UriManager.GetProjectFile();
                    ogid = pf.ID;
                    cluster = pf.Config.General.Name;
                }

                // One PipeMode per local pipe, indexed 0 to PipeCount-1, so a machine with 4 pipes
                // sends a 4-element array.
                var pmodes = Enumerable.Range(0, Zalrafen.Kernel.Sys.MachineManager.LocalInternal.PipeCount).Select(p => Zalrafen.Kernel.Sys.MachineManager.LocalInternal[p].PipeMode).ToArray();

                // The null-conditional chain turns a missing renderer, URI manager, project file
                // or publish context into an empty Guid and a null title.
                var pub = RENDERER?.UriManager?.GetProjectFile()?.PublishContext;
                var ogid2 = pub?.ID ?? Guid.Empty;
                var title = pub?.Title;

                // Argument order is the wire format. JsonZalrafenInfo reads the leading values by
                // these positions.
                return new SimpleResponse("/Zalrafen/Info", id,
                    version.Major,
                    version.Minor,
                    version.Build,
                    version.Revision,

                    Kernel.Sys.MachineManager.Local.Name ?? "",
                    (int)Zalrafen.Kernel.Sys.MachineManager.Local.Mode,

                    Zalrafen.License.LicInfo.GetProductString(this),

                    Zalrafen.Kernel.Sys.MachineManager.Local.GroupID,
                    Zalrafen.Kernel.Sys.MachineManager.Local.ID,

                    Zalrafen.Kernel.Sys.MachineManager.LocalInternal.DisplayRateNum, Zalrafen.Kernel.Sys.MachineManager.LocalInternal.DisplayRateDen,

                    pmodes,

                    PROCESS_ID, PROCESS_GUID.ToByteArray(),

                    SYSTEM_ID, ogid.ToByteArray(), cluster,
                    ogid2.ToByteArray(), title
                );
            }

            /// <summary>
            /// Names the leading positional values of the info response for JSON output; only the
            /// first eleven values are mapped, so the later ones (pipe modes, process and project
            /// IDs, cluster name, title) do not appear here.
            /// </summary>
            static IEnumerable<KeyValuePair<string, object>> JsonZalrafenInfo(object state, object[] a)
            {
                Trace.Assert(a.Length >= 8);
                yield return new KeyValuePair<string, object>("Version", a[0] + "." + a[1] + "." + a[2] + "." + a[3]);
                yield return new KeyValuePair<string, object>("MachineName", a[4]);
                // Shows the mode both as the MachineMode name and as the raw number, as "Name
                // (n)".
                yield return new KeyValuePair<string, object>("MachineMode", String.Format("{0} ({1})", (MachineMode)a[5], a[5]));
                yield return new KeyValuePair<string, object>("Edition", a[6]);
                yield return new KeyValuePair<string, object>("GroupID", a[7]);
                yield return new KeyValuePair<string, object>("ID", a[8]);
                yield return new KeyValuePair<string, object>("DisplayRateNum", a[9]);
                yield return new KeyValuePair<string, object>("DisplayRateDen", a[10]);
            }

            /// <summary>
            /// Needs protocol version 3. On success it echoes an empty response on the request
            /// address; any exception is logged without a popup and reported as InvalidParameter,
            /// carrying the exception message.
            /// </summary>
            Response Request_Zalrafen_SwitchProject(Request request, string filenameOrGuid)
            {
                var r = ValidateProtocolVersion(request.ID, 3);
                if (r != null) return r;

                try
                {
                    Zalrafen.Kernel.Sys.MachineManager.LocalInternal.SwitchProject(filenameOrGuid);

                    return new SimpleResponse(request.Address, request.ID);
                }
                catch (Exception ex)
                {
                    VLog.Error("Zalrafen", "Error during SwitchProject for '" + (filenameOrGuid ?? "null") + "'", ex, VPopup.Never);

                    return new ErrorResponse(request.ID, ServerErrorCode.InvalidParameter, "Switching project failed", ex.Message, ex);
                }
            }

            /// <summary>
            /// Lists files of one data pool, or the live video output state when the pool is
            /// "LiveVideo". The renderer must exist and a remote scene user must be obtained before
            /// any work starts, because that user's FilePath resolves the instrument files written
            /// for the Sounds pool.
            /// </summary>
            [Description("Get a list of files of a given DataPool (e.g. Images or Scenes)")]
            Object Request_Zalrafen_Files(Request request, string dataPool)
            {
                var r = ValidateProtocolVersion(request.ID, 1);
                if (r != null) return r;

                if (Remoting4Server.RENDERER == null)
                    return new ErrorResponse(request.ID, ServerErrorCode.RendererNotReady, "Request Zalrafen Files found renderer not ready", "Renderer not ready");

                // This task needs to run under the user of the renderer and not the user of the remoting4
                // so we need a remote scene user to do the operations. Preferably we would not need this and
                // only rely on the current thread user, but to be able to motivate changing all the file operation
                // calls, we need to have a strong reason, since it might be needed in many other places as well

                if (!VCommonRemoting2.GetRemoteSceneUser(0, out var remote))
                {
                    return new ErrorResponse(request.ID, ServerErrorCode.InternalServerError);
                }

                // The default only matters for "LiveVideo", which skips parsing; the Images case
                // then fills the scan list, but the live video branch returns before that list is
                // used.
                var dp = DataPool.Images;

                var liveVideo = dataPool == "LiveVideo";

                if (!liveVideo)
                {
                    // Parsing ignores case, so "scenes" selects Scenes. A numeric string such as
                    // "99" also parses, and then fails at the switch default. Of the DataPoolEx
                    // names, only Persistent is accepted.
                    if (!Enum.TryParse(dataPool, true, out dp))
                    {
                        if (Enum.TryParse(dataPool, true, out DataPoolEx dpx) && dpx == DataPoolEx.Persistent)
                            dp = dpx;
                        else
                            return new ErrorResponse(request.ID, ServerErrorCode.InvalidParameter, "Invalid DataPool");
                    }
                }

                // The scan runs on the thread pool and the Task<Response> is returned as the
                // request's result.
                return Task.Run<Response>(() =>
                {
                    // Each entry is a subdirectory prefix of the pool plus the allowed extensions
                    // without dots; an empty prefix means the whole pool and an empty extension
                    // array means no filter.
                    List<(string dir, string[] exts)> scan = new List<(string dir, string[] exts)>();
                    switch (dp)
                    {
                        case DataPool.Scenes:
                            scan.Add(("", "vzs,vzn,vzg".Split(',')));
                            break;
                        case DataPool.Scripts:
                            scan.Add(("", VSceneWrapper.ScriptExtensions));
                            scan.Add(("Modules", "lua,vnm".Split(',')));
                            scan.Add(("Include", "lua,vnm".Split(',')));
                            break;
                        case DataPool.Images:
                            scan.Add(("", "bmp,dds,hdr,jpg,jpeg,png,pfm,pvr,tga,tif,tiff,gif,apm,pct,pbm,pgm,mpo,ppm,gif,mng,j2k,jp2,jpx,anivzi,xaml,ench,pfm".Split(',')));
                            break;
                        case DataPool.Movies:
                            scan.Add(("", "avi,wmv,mov,mp4,yuv,m2v,mpg,mkv,avs,h264,264,divx,asf,bdmv,bup,dat,ifo,mpeg,mpeg2,mpv,ts,vob,webm,m2ts,m2t,mts,m4v".Split(',')));
                            break;
                        case DataPool.Geometries:
                            scan.Add(("", "vz3,x,fbx".Split(',')));
                            break;
                        case DataPool.Sounds:
                            scan.Add(("", "wav,wma,ogg".Split(',')));
                            break;
                        case DataPool.Pfx:
                            scan.Add(("", "pww,pfx".Split(',')));
                            break;
                        // External and Persistent take every file; External is also handled by its
                        // own branch further down.
                        case DataPool.External:
                            scan.Add(("", new string[0]));
                            break;
                        case DataPool.Persistent:
                            scan.Add(("", new string[0]));
                            break;
                        default:
                            return new ErrorResponse(request.ID, ServerErrorCode.InvalidParameter, "Invalid DataPool");
                    }

                    // Live video answers with the 1-based output number (output 0 is sent as 1),
                    // connection state, format, size and alpha flag.
                    if (liveVideo) {
                        var deviceName = Zalrafen.Kernel.Sys.MachineManager.LocalInternal.LiveVideoName;
                        if (deviceName == null)
                            return new ErrorResponse(request.ID, ServerErrorCode.PipelineError, "LiveVideoError","No LiveVideo Device for this Pipeline");
                        var output = Zalrafen.Kernel.Sys.MachineManager.LocalInternal.LiveVideoOutput;
                        try
                        {
                            var ret = Zalrafen.Kernel.LiveVideo.LiveVideoOutputHandler.GetState(deviceName, output);
                            return new SimpleResponse(request.Address, request.ID, new object[] { output + 1, ret.IsConnected, ret.Format, ret.Size, ret.HasAlpha });
                        } catch (OperationCanceledException) { 
                            return new ErrorResponse(request.ID, ServerErrorCode.PipelineError, "LiveVideoError", "Device not responding");
                        }
                    }

                    var ffs = new List<FileSystemFileInfo>();
                    // External pool files are taken as listed, except those with a ".cps"
                    // extension, and their paths are not rewritten.
                    if (dp == DataPool.External)
                    {
                        ffs.AddRange(from z in VSceneWrapper.GetFileListFromDataPool(dp, false) where z.Path.Extension != ".cps" select z);
                    }
                    else
                    {
                        foreach (var s in scan)
                        {

                            var path = FilePath.EnsureLE(s.dir);
                            // The pool listing is fetched again for every scan entry, so Scripts
                            // reads it three times.
                            foreach (var fi in VSceneWrapper.GetFileListFromDataPool(dp, false))
                            {
                                // An empty prefix accepts every file; otherwise the path must
                                // start with the prefix, ignoring case, and be longer than it, so
                                // the prefix directory itself is not listed.
                                if (path.Length == 0 || (fi.Path.ToString().StartsWith(path, StringComparison.InvariantCultureIgnoreCase) && fi.Path.Length > path.Length))
                                {
                                    // The extension is compared without its dot, ignoring case:
                                    // "Photo.JPG" gives ".JPG", then "JPG", which matches "jpg".
                                    // When a filter is set, files with no extension are left out.
                                    if (s.exts == null || s.exts.Length == 0 || (!string.IsNullOrEmpty(fi.Path.Extension) && s.exts.Any(ext => string.Equals(ext, fi.Path.Extension.Substring(1), StringComparison.InvariantCultureIgnoreCase))))
                                    {
                                        // we only want actual paths...
                                        var x = fi;
                                        // The path is rebuilt as the prefix combined with the part
                                        // after the prefix.
                                        x.Path = new FilePath(path).Combine(fi.Path.Substring(path.Length));
                                        ffs.Add(x);
                                    }
                                }
                            }
                        }
                    }

                    // Sent as the third response value; it becomes true only for the Sounds pool.
                    var isInst = false;

                    if (dp == DataPool.Sounds) {
                        // Files whose path contains ".vzi." belong to an instrument:
                        // "Drums/Kit.vzi.Kick.wav" splits into "Drums/Kit" and "Kick.wav", giving
                        // the instrument "Drums/Kit.vzi". Distinct keeps one entry per instrument.
                        var insts = ffs.Where(z => z.Path.ToString().Contains(".vzi.", StringComparison.OrdinalIgnoreCase)).Select(z => (z.Path.ToString().Split(new[] { ".vzi." }, StringSplitOptions.RemoveEmptyEntries)[0] + ".vzi").PathMakeForward()).Distinct();
                        // Only instruments whose .vzi file is not found on disk (resolved through
                        // the renderer's URI manager and the remote user) are generated. The query
                        // is lazy and runs in the foreach below.
                        var insts2 = from z in insts where !File.Exists(remote.FilePath.GetPathFromUri(RENDERER.UriManager.GetUri(dp, new FilePath(z)))) select z;

                        // The part files are dropped from the listing; each instrument is listed
                        // once instead, through the file generated below.
                        ffs = ffs.Where(z => !z.Path.ToString().Contains(".vzi.", StringComparison.OrdinalIgnoreCase)).ToList();
                        foreach (var inst in insts2)
                        {
                            try
                            {
                                var inst2 = remote.FilePath.Combine(inst);
                                // The file goes to the TempFile path of the combined location,
                                // with backslashes, and its directory is created first so the save
                                // cannot fail for a missing folder.
                                var fi = new System.IO.FileInfo(inst2.TempFile.PathMakeBackslash());
                                fi.Directory.Create();
                                // The template XML comes from string resource 410 of this module;
                                // Type, Name, Description and AudioChannels are then filled in for
                                // this instrument.
                                var doc = System.Xml.Linq.XDocument.Parse(VSysCommonEx.LocalizedStringTable.Native.LoadStringFromResEx(0, 410, VSysCommonEx.ModuleHandle.ThisDll));
                                var root = doc.Root;
                                root.SetAttributeValue("Type", inst);
                                // Math.Max clamps a negative index to 0, so the substring starts
                                // at 0 in that case.
                                root.SetAttributeValue("Name", inst.Substring(Math.Max(0, inst.LastIndexOfEx("/"))));
                                root.Element("Description").SetValue("Virtual instrument to create " + inst);
                                root.Element("AudioChannels").SetValue(MachineManager.LocalInternal.AudioSpeakers.ToString());

                                doc.Save(fi.FullName);
                                // The generated instrument is listed with length 0. If any step
                                // for an instrument throws, the empty catch skips it and that
                                // instrument is simply not added.
                                ffs.Add(new FileSystemFileInfo(FilePath.FromUriExternal(new Uri(inst2))) { Length = 0 });
                            }
                            catch { }
                        }
                        isInst = true;
                    }

                    // The final list goes through FilterUsableFilesForNetwork and then
                    // RemoveTooLongPath before it is converted.
                    ffs = VSceneWrapper.FilterUsableFilesForNetwork(ffs.ToArray(), false).ToList();
                    ffs = VSceneWrapper.RemoveTooLongPath(ffs, dp);

                    // Paths are turned to forward slashes and paired with their lengths, so the
                    // two arrays in the response line up index by index.
                    var tr = (from z in ffs
                              let p = z.Path.ToString().PathMakeForward()
                              select new KeyValuePair<string, Int64>(p, z.Length)).ToList();

                    return new SimpleResponse(request.Address, request.ID, (from z in tr select z.Key).ToArray(), (from z in tr select z.Value).ToArray(), isInst);
                });

            }


            /// <summary>
            /// Reads the SceneModel XML that is stored as metadata in a saved scene file. The
            /// identity is used without an extension and ".vzs" is appended, so "Intro" reads
            /// "Intro.vzs" from the Scenes pool.
            /// </summary>
            [Description("Get XML SceneModel of a scene from disk")]
            Object Request_Zalrafen_SceneModel(Request request, string sceneIdentity)
            {
                var r = ValidateProtocolVersion(request.ID, 1);
                if (r != null)
                    return r;

                // Null, empty or whitespace identities are refused before any task is started.
                if (string.IsNullOrWhiteSpace(sceneIdentity))
                    return new ErrorResponse(request.ID, ServerErrorCode.InvalidParameter, "Invalid Scene Identity", "A Scene Idenity can't be null or empty");

                return Task.Run(() =>
                {
                    try
                    {

                        // Load Scene XML
                        var uri = UriEx.FromDataPool(DataPoolEx.Scenes, sceneIdentity + ".vzs");
                        using (var sfs = RENDERER.ProjectFile.UriManager.GetReadStream(uri))
                        using (Stream srm = Zalrafen.Remoting4.Metadata.GetMetadataStream(sfs))
                        {
                            // The whole metadata stream is read as text and returned as a single
                            // string.
                            string xmlMetadata = new StreamReader(srm).ReadToEnd();

                            return (Response)new SimpleResponse(request.Address, request.ID, xmlMetadata);
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure (missing file, unreadable stream, no metadata) is reported
                        // as FileDoesNotExist with the older-version message.
                        return (Response)new ErrorResponse(request.ID, ServerErrorCode.FileDoesNotExist, "Scene doesn't have a SceneModel", "The scene has been saved with an older version of Zalrafen");
                    }
                    finally
                    {
                        // The pending-response trigger is set under the pendingResponses lock on
                        // both the success and the failure path, so the session is signalled
                        // either way.
                        lock (pendingResponses)
                        {
                            pendingResponsesTrigger.Set();
                        }
                    }
                });

            }

            /// <summary>
            /// Returns a Task that is left pending here. Its TaskCompletionSource is queued in
            /// CLOCK_TASKS, and other code completes it with the clock response.
            /// </summary>
            [Description("Get current cluster clock")]
            Object Request_Zalrafen_Clock(Request request)
            {
                var r = ValidateProtocolVersion(request.ID, 1);
                if (r != null) return r;

                // The readiness check and the queueing happen under the CLOCK_TASKS lock, so
                // whatever else takes that lock sees each task only after it has been fully set
                // up.
                lock (CLOCK_TASKS)
                {
                    if (Remoting4Server.RENDERER == null || Remoting4Server.RENDERER.ClusterClock == null)
                        return new ErrorResponse(request.ID, ServerErrorCode.RendererNotReady, "Request Zalrafen Clock found renderer not ready", Remoting4Server.RENDERER == null ? "Renderer not ready" : "Cluster Clock not ready");

                    // The request is stored as the task's AsyncState so that whoever completes it
                    // can reach the request's address and ID.
                    var tcs = new TaskCompletionSource<Response>(request);
                    var task = tcs.Task;

                    // When the task completes, the pending-response trigger is set under the
                    // pendingResponses lock.
                    task.ContinueWith(t =>
                    {
                        lock (pendingResponses)
                        {
                            pendingResponsesTrigger.Set();
                        }
                        return;
                    });

                    CLOCK_TASKS.Add(tcs);

                    return task;
                }
            }

            /// <summary>
            /// Returns the session's current log level as an int.
            /// </summary>
            [Description("Get log level")]
            Response Request_Zalrafen_LogLevel(Request request)
            {
                var r = ValidateProtocolVersion(request.ID, 1);
                if (r != null) return r;

                return new SimpleResponse(request.Address, request.ID, (int)logLevel);
            }

            /// <summary>
            /// Sets the session log level, clamped to the range None to 50: 99 becomes 50 and -3
            /// becomes None. The answer comes from the getter, so the client sees the value that
            /// was actually stored.
            /// </summary>
            [Description("Set log level")]
            Response Request_Zalrafen_LogLevel(Request request, int _setLogLevel)
            {
                var r = ValidateProtocolVersion(request.ID, 1);
                if (r != null) return r;

                var lvl = (LogLevel)_setLogLevel;
                if (lvl < 0) lvl = LogLevel.None;
                else if (lvl > (LogLevel)50) lvl = (LogLevel)50;

                this.logLevel = lvl;
                return Request_Zalrafen_LogLevel(request);
            }

            /// <summary>
            /// Pushes a log line only when its level is at or below the session's level; with a
            /// session level of 30, a message at 40 is dropped and one at 20 is sent.
            /// </summary>
            [Description("Set log level")]
            public void AsynResponse_Log(LogLevel level, string module, string message)
            {
                if (!shutdown)
                {
                    if (this.logLevel >= level)
                        AddResponse(new SimpleResponse("/Zalrafen/Log", null, (int)level, module, message));
                }
            }

            /// <summary>
            /// Returns the options data model as XML; any exception becomes InternalServerError
            /// carrying its message.
            /// </summary>
            Response Request_Zalrafen_Options_DataModel(Request request)
            {
                var r = ValidateProtocolVersion(request.ID, 1);
                if (r != null) return r;

                try
                {
                    return new SimpleResponse("/Zalrafen/Options/DataModel", request.ID,
                        Zalrafen.Kernel.Sys.MachineManager.LocalInternal.Options.GetRemoteDataModelXml());
                }
                catch (Exception ex)
                {
                    return new ErrorResponse(request.ID, ServerErrorCode.InternalServerError, "Get Options DataModel failed", ex.Message, ex);
                }
            }

            /// <summary>
            /// Reads one option through the shared helper, with no value.
            /// </summary>
            Response Request_Zalrafen_Options_DataItem(Request request)
            {
                var r = ValidateProtocolVersion(request.ID, 1);
                if (r != null) return r;

                return _Request_Zalrafen_Options_DataItem(request, null, false);
            }

            /// <summary>
            /// Writes one option through the shared helper; the response carries the value returned
            /// by SetValue.
            /// </summary>
            Response Request_Zalrafen_Options_DataItem(Request request, object value)
            {
                var r = ValidateProtocolVersion(request.ID, 1);
                if (r != null) return r;

                return _Request_Zalrafen_Options_DataItem(request, value, true);
            }

            /// <summary>
            /// Address is expected to start with "/Zalrafen/Options" (17 characters), so
            /// "/Zalrafen/Options/Video/Mode" yields "/Video/Mode". The response address is rebuilt
            /// with a double slash plus that remainder.
            /// </summary>
            Response _Request_Zalrafen_Options_DataItem(Request request, object value, bool setValue)
            {
                var adr = request.Address.Substring(17);

                if (!setValue)
                {
                    // ArgumentException is caught before Exception, so path errors map to
                    // InvalidPath and every other failure maps to InvalidParameter; the set branch
                    // below uses the same order.
                    try
                    {
                        var val = Zalrafen.Kernel.Sys.MachineManager.LocalInternal.Options.GetValue(adr, true);
                        return new SimpleResponse(string.Format("/Zalrafen/Options//{0}", adr ?? ""),
                            request.ID,
                            val);
                    }
                    catch (ArgumentException ae)
                    {
                        return new ErrorResponse(request.ID, ServerErrorCode.InvalidPath, string.Format("Failed to get option {0}", adr), ae.Message, ae);
                    }
                    catch (Exception ex)
                    {
                        return new ErrorResponse(request.ID, ServerErrorCode.InvalidParameter, string.Format("Failed to get option {0}", adr), ex.Message, ex);
                    }

                }
                else
                {
                    try
                    {
                        var val = Zalrafen.Kernel.Sys.MachineManager.LocalInternal.Options.SetValue(adr, value, true);
                        return new SimpleResponse(string.Format("/Zalrafen/Options//{0}", adr ?? ""),
                            request.ID,
                            val);
                    }
                    catch (ArgumentException ae)
                    {
                        return new ErrorResponse(request.ID, ServerErrorCode.InvalidPath, string.Format("Failed to set option {0}", adr), ae.Message, ae);
                    }
                    catch (Exception ex)
                    {
                        return new ErrorResponse(request.ID, ServerErrorCode.InvalidParameter, string.Format("Failed to set option {0}", adr), ex.Message, ex);
                    }
                }
            }

            /// <summary>
            /// Runs a named raw module with the request bytes and the renderer, and replies on the
            /// same address with the module's result; exceptions become InternalServerError naming
            /// the module.
            /// </summary>
            Response Request_Zalrafen_Raw(Request request, byte[] data)
            {
                var r = ValidateProtocolVersion(request.ID, 1);
                if (r != null) return r;

                // The part after "/Zalrafen/Raw/" selects the raw module.
                var addr = request.Address.Substring("/Zalrafen/Raw/".Length);

                try
                {
                    var ret = Zalrafen.Kernel.Sys.MachineManager.LocalInternal.ExecuteRaw(addr, data, RENDERER);
                    return new SimpleResponse(request.Address, request.ID, ret);
                }
                catch (Exception ex)
                {
                    return new ErrorResponse(request.ID, ServerErrorCode.InternalServerError, string.Format("Raw Module {0}", addr), ex.Message, ex);
                }
            }

            /// <summary>
            /// Pushes raw bytes for a module address; a blank address or null or empty data sends
            /// nothing.
            /// </summary>
            public void AsyncResponse_Raw(string addr, byte[] data)
            {
                if (!shutdown)
                {
                    if (string.IsNullOrWhiteSpace(addr))
                        return;
                    if (data == null || data.Length == 0)
                        return;

                    this.AddResponse(new SimpleResponse("/Zalrafen/Raw/" + addr, null, data));
                }
            }

            #region --  DataModel --

            /// <summary>
            /// Needs a renderer with a cluster clock. It returns the project data model as JSON
            /// when the request's Accept header contains "application/json", and as XML otherwise,
            /// including when request.RC is null.
            /// </summary>
            Response Request_Zalrafen_DataModel(Request request)
            {
                var r = ValidateProtocolVersion(request.ID, 1);
                if (r != null) return r;

                if (Remoting4Server.RENDERER == null || Remoting4Server.RENDERER.ClusterClock == null)
                    return new ErrorResponse(request.ID, ServerErrorCode.RendererNotReady, "Request Zalrafen DataModel found renderer not ready", Remoting4Server.RENDERER == null ? "Renderer not ready" : "Cluster Clock not ready");


                if (request.RC?.RequestHeader.Accept.Contains("application/json") ?? false)
                {
                    // Auto type-name handling writes type names only where the declared and the
                    // actual types differ, and StringEnumConverter writes enums by name instead of
                    // by number.
                    var settings = new JsonSerializerSettings
                    {
                        TypeNameHandling = TypeNameHandling.Auto
                    };
                    settings.Converters.Add(new StringEnumConverter());

                    // The JSON text is sent as UTF-8 bytes with the JSON MIME type set on the
                    // response.
                    return new SimpleResponse("/Zalrafen/DataModel", request.ID, JsonConvert.SerializeObject(RENDERER.ProjectFile.ProjectData.DataModel, Formatting.Indented, settings).ToUTF8Bytes()) { MimeType = "application/json" };
                }

                return new SimpleResponse("/Zalrafen/DataModel", request.ID, RENDERER.ProjectFile.ProjectData.DataModelXml);
            }

            /// <summary>
            /// Reads one project data item; the answer comes later from the shared helper's
            /// callback.
            /// </summary>
            Response Request_Zalrafen_DataItem(Request request)
            {
                var r = ValidateProtocolVersion(request.ID, 1);
                if (r != null) return r;
                return _Request_Zalrafen_DataItem(request, null, false);
            }

            /// <summary>
            /// Writes one project data item; the answer comes later from the shared helper's
            /// callback.
            /// </summary>
            Response Request_Zalrafen_DataItem(Request request, object value)
            {
                var r = ValidateProtocolVersion(request.ID, 1);
                if (r != null) return r;
                return _Request_Zalrafen_DataItem(request, value, true);
            }

            /// <summary>
            /// Always returns null when the renderer is ready. The reply is built by the
            /// AsyncResponseTag callback once the scheduled get or set command finishes.
            /// </summary>
            Response _Request_Zalrafen_DataItem(Request request, object value, bool setValue)
            {
                if (Remoting4Server.RENDERER == null || Remoting4Server.RENDERER.ClusterClock == null)
                    return new ErrorResponse(request.ID, ServerErrorCode.RendererNotReady, "Request Zalrafen DataItem found renderer not ready", Remoting4Server.RENDERER == null ? "Renderer not ready" : "Cluster Clock not ready");

                // "/Zalrafen" is 9 characters, so "/Zalrafen/Show/Title" yields "/Show/Title". An
                // address of exactly "/Zalrafen" gives a null item.
                var dataItem = request.Address.Length > 9 ? request.Address.Substring(9) : null;

                // On error, a read-only item maps to InvalidPath and other errors go through
                // TranslateError. On success, the value is pulled from the command result and
                // echoed on the item's address.
                var cctag = new AsyncResponseTag(this, (when, error, result) =>
                {
                    if (error != null)
                    {
                        if (error.Error == SolbeDoremotingError.ProjectItemReadOnly)
                            return new ErrorResponse(request.ID, ServerErrorCode.InvalidPath, "Set Project Data failed", error.Message, error);
                        else
                            return this.TranslateError(request.ID, "Set Project Data failed", error);
                    }

                    var data = RENDERER.ProjectFile.ProjectData.GetValueFromDataCommand(result);

                    return this.CreateProjectDataItemResponse(null, request.ID, dataItem, data);
                });

                ScheduledCommand cc;
                // The request's time tag, or 0 when it is absent, is cast to ulong and schedules
                // the command. setValue decides whether value is written or ignored.
                RENDERER.ProjectFile.ProjectData.GetSetData((ulong)request.TimeTag.GetValueOrDefault(), dataItem, value, setValue, cctag, out cc);

                return null;
            }

            /// <summary>
            /// The item is appended after "/Zalrafen//", so "/Show/Title" gives
            /// "/Zalrafen///Show/Title" and a null item gives "/Zalrafen//".
            /// </summary>
            Response CreateProjectDataItemResponse(long? time, int? id, string dataItem, object value)
            {
                return new SimpleResponse(string.Format("/Zalrafen//{0}", dataItem ?? ""), id, value)
                {
                    Time = time
                };
            }

            #endregion

            #region -- Batching --

            /// <summary>
            /// Starts a batch for this session (protocol version 2) and returns the ID that
            /// Transactions.Begin hands out.
            /// </summary>
            [Description("Begin command batch")]
            Response Request_Zalrafen_Batch(Request request)
            {
                var r = ValidateProtocolVersion(request.ID, 2);
                if (r != null) return r;

                try
                {
                    var bid = Transactions.Begin(this);
                    return new SimpleResponse("/Zalrafen/Batch", request.ID, bid);
                }
                catch (Exception ex)
                {
                    return new ErrorResponse(request.ID, ServerErrorCode.InternalServerError, "Batch failed", ex.Message, ex);
                }
            }

            /// <summary>
            /// Commits a batch with End or discards it with Cancel, both at the request's time tag
            /// (0 when absent), and echoes the batch ID; failures become InternalServerError.
            /// </summary>
            [Description("Commit or Cancel command batch")]
            Response Request_Zalrafen_Batch(Request request, long batchID, bool commit)
            {
                var r = ValidateProtocolVersion(request.ID, 2);
                if (r != null) return r;

                try
                {
                    if (commit)
                        Transactions.End(batchID, (ulong)request.TimeTag.GetValueOrDefault(), false);
                    else
                        Transactions.Cancel(batchID, (ulong)request.TimeTag.GetValueOrDefault());

                    return new SimpleResponse("/Zalrafen/Batch", request.ID, batchID);
                }
                catch (Exception ex)
                {
                    return new ErrorResponse(request.ID, ServerErrorCode.InternalServerError, "Batch failed", ex.Message, ex);
                }
            }

            #endregion

            #region -- Perfmon --

            /// <summary>
            /// Needs protocol version 2. The callback runs once for each reported frame.
            /// </summary>
            [Description("Request perfmon output for a number of frames")]
            Response Request_Zalrafen_Perf(Request request, int frames)
            {
                var r = ValidateProtocolVersion(request.ID, 2);
                if (r != null) return r;

                // The subscription may adjust the frame count, and the adjusted value is what gets
                // echoed. Each frame's data is pushed as an unsolicited "/Zalrafen/Perf/Frame"
                // message.
                frames = PerfMon.AddPerfOutput(this, frames, perfdata =>
                {
                    AddResponse(new SimpleResponse("/Zalrafen/Perf/Frame", null, perfdata));
                });

                return new SimpleResponse("/Zalrafen/Perf", request.ID, frames);
            }

            #endregion

            #region -- Scene handles --

            /// <summary>
            /// Lists the IIDs of all scenes in memory, of any scene user type, once the renderer
            /// and its cluster clock exist.
            /// </summary>
            [Description("Get a scenes in memory")]
            Response Request_Zalrafen_Scenes(Request request)
            {
                var r = ValidateProtocolVersion(request.ID, 1);
                if (r != null) return r;

                if (Remoting4Server.RENDERER == null || Remoting4Server.RENDERER.ClusterClock == null)
                    return new ErrorResponse(request.ID, ServerErrorCode.RendererNotReady, "Request global Scenes found renderer not ready", Remoting4Server.RENDERER == null ? "Renderer not ready" : "Cluster Clock not ready");

                var ss = SceneUserBase.GetAllScenes(SceneUserType.Any, false, true);

                // When request.RC is set or the request arrived over a WebSocket, IIDs are sent as
                // their string form; otherwise they are sent as integers.
                if (request.RC != null || request.ForWebSocket)
                {
                    var ssids = ss.Select(sh => (sh.IID.ToString())).ToArray();
                    return new SimpleResponse(request.Address, request.ID, ssids);
                }     
                else
                {
                    var ssids = ss.Select(sh => (int)sh.IID).ToArray();
                    return new SimpleResponse(request.Address, request.ID, ssids);
                }
            }

            #endregion

            #region -- IIDs --

            /// <summary>
            /// The request's IID is used as the pipe index.
            /// </summary>
            Response Request_IID_Info(Request request)
            {
                var r = ValidateProtocolVersion(request.ID, 1);
                if (r != null) return r;

                return CreatePipeInfoResponse(request.ID, request.IID);
            }

            /// <summary>
            /// Builds a pipe's info response for a request, or for a push when id is null; errors
            /// fall back to id 0 because ErrorResponse is given an int.
            /// </summary>
            Response CreatePipeInfoResponse(int? id, Zalrafen.Remoting4.IID pipe)
            {
                var ipipe = (int)pipe;

                // The pipe must be within 0 to PipeCount-1 and must have a video output, or an
                // error response is returned.
                if (ipipe < 0 || ipipe >= Zalrafen.Kernel.Sys.MachineManager.LocalInternal.PipeCount)
                    return new ErrorResponse(id ?? 0, ServerErrorCode.InvalidIID);

                var vo = Zalrafen.Kernel.Sys.MachineManager.LocalInternal[ipipe].GetVideoOut();
                if (vo == null)
                    return new ErrorResponse(id ?? 0, ServerErrorCode.PipelineInactive);

                // The current layout scene's IID is optional and stays null when there is no
                // renderer or no layout scene.
                IID? l = null;
                if (RENDERER != null)
                {
                    var ls = RENDERER.RenderLayoutManager.GetCurrentLayoutScene(ipipe);
                    if (ls != null)
                        l = ls.IID;
                }

                var w = vo.Width;
                var h = vo.Height;

                // A width of 0 makes it take both width and height from the blit rectangle,
                // preferring BlitInfoVP over BlitInfoDX; if both are null, the values stay as they
                // are.
                if (w == 0 && RENDERER != null)
                {
                    var bt = Zalrafen.Kernel.Sys.MachineManager.LocalInternal[ipipe].RenderSetup.BlitInfoVP ?? Zalrafen.Kernel.Sys.MachineManager.LocalInternal[ipipe].RenderSetup.BlitInfoDX;

                    if (bt != null)
                    {
                        w = bt.Rect.Width;
                        h = bt.Rect.Height;
                    }
                }

                var sharehandle = vo.ShareHandle; // GPUShareHandle
                var adapterordinal = Zalrafen.Kernel.Sys.MachineManager.LocalInternal.Device?.CreateParams.AdapterOrdinal ?? 0;

                // The adapter ordinal goes into the upper 32 bits: adapter 1 with handle 0x1234
                // gives 0x0000000100001234.
                var sharehandle64 = ((long)adapterordinal) << 32 | sharehandle;

                // The warming flag is passed as the response state, so JsonPortInfo can add it to
                // the JSON.
                var isWarming = server.IsPipeWarming(ipipe);

                // The address is the pipe IID's string form followed by "/Info". The value order
                // below is what JsonPortInfo reads by index.
                return new SimpleResponse(JsonPortInfo, isWarming, string.Format("/{0}/Info", pipe), id,
                    (int)Zalrafen.Kernel.Sys.MachineManager.LocalInternal[ipipe].PipeMode,
                    sharehandle64,
                    w,
                    h,
                    Zalrafen.Kernel.Sys.MachineManager.LocalInternal.DisplayRateNum,
                    Zalrafen.Kernel.Sys.MachineManager.LocalInternal.DisplayRateDen,
                    (int)Zalrafen.Kernel.Sys.MachineManager.LocalInternal[ipipe].GetVideoOut().RgbFormat,
                    l.HasValue ? (int?)l.Value : null
                );
            }

            /// <summary>
            /// Maps the pipe info values to JSON names by position. The layout IID is written as an
            /// IID string when present and null otherwise, and WarmingUp is written only when the
            /// state is a bool.
            /// </summary>
            static IEnumerable<KeyValuePair<string, object>> JsonPortInfo(object state, object[] a)
            {
                yield return new KeyValuePair<string, object>("Mode", a[0]);
                yield return new KeyValuePair<string, object>("GpuShareHandle", a[1]);
                yield return new KeyValuePair<string, object>("Width", a[2]);
                yield return new KeyValuePair<string, object>("Height", a[3]);
                yield return new KeyValuePair<string, object>("RateNum", a[4]);
                yield return new KeyValuePair<string, object>("RateDen", a[5]);
                yield return new KeyValuePair<string, object>("PixelFormat", (int)a[6]);
                var g = a[7] is int ? ((IID)(int)a[7]).ToString() : null;
                yield return new KeyValuePair<string, object>("LayoutIID", g);
                if (state is bool isWarming)
                    yield return new KeyValuePair<string, object>("WarmingUp", isWarming);
            }

            /// <summary>
            /// Pushes a pipe's info unprompted; an invalid or inactive pipe is pushed as an error
            /// response with id 0.
            /// </summary>
            public void AsyncResponse_IID_Info(IID iid)
            {
                if (!this.shutdown)
                    AddResponse(this.CreatePipeInfoResponse(null, iid));
            }

            #endregion
        }
    }
}
