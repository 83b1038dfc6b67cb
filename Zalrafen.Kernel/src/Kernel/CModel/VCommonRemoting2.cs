/*
 * Holds the current renderer and publishes this machine's .NET Remoting services. Initialize sets
 * the renderer and builds one RemoteSceneUser per pipe channel, with channel 0 doubling as the
 * main remote object. If NetRemoting is enabled in the machine config, it registers a TCP channel
 * and marshals the scene, shaping and render-to-disk services under fixed URIs. Internal callers
 * reach the per-channel objects through GetRemoteSceneUser, and the Exception overloads all funnel
 * into one that builds a message, logs it and throws SolbeDoremotingException.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Remoting4;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Remoting2;
using Zalrafen.Utilities;

namespace Zalrafen.Kernel.CModel
{
    public static class VCommonRemoting2
    {
        /// <summary>
        /// URI of the channel 0 scene service; every other channel is published at this URI plus
        /// "/n".
        /// </summary>
        private const string SERVICE = "ZALRAFEN/REMOTE/2.0";

        private const string SERVICER2D = "ZALRAFEN/REMOTE/RENDERTODISK";

        private const string SERVICESHAPING = "ZALRAFEN/SHAPING/1.0";

        static RemoteSceneUser remoteZalrafen;
        /// <summary>
        /// Stays null until Initialize runs with a non-null renderer, then holds PipeCount entries.
        /// </summary>
        static RemoteSceneUser[] remoteZalrafenPerChannel;

        static ObjRef remoteZalrafenObjRef;
        /// <summary>
        /// Entry 0 is the same ObjRef as remoteZalrafenObjRef; the entries are filled only when
        /// NetRemoting is enabled.
        /// </summary>
        static ObjRef[] remoteZalrafenObjRefPerChannel;

        static ObjRef remoteR2DObjRef;

        static VRenderer renderer;

        /// <summary>
        /// Fails when Initialize has not built the channels yet or the index is out of range. For
        /// example, with PipeCount 2, channel 2 returns false and leaves remote null.
        /// </summary>
        internal static bool GetRemoteSceneUser(int channel, out RemoteSceneUser remote)
        {
            remote = null;
            if (remoteZalrafenPerChannel == null || channel < 0 || channel >= remoteZalrafenPerChannel.Length ||  remoteZalrafenPerChannel[channel] == null)
                return false;
            remote = remoteZalrafenPerChannel[channel];
            return true;
        }

        public static UriManager UriManager
        {
            get
            {
                if (renderer == null)
                    return null;
                return renderer.UriManager;
            }
        }

        public static VRenderer Renderer
        {
            get
            {
                return renderer;
            }
            set
            {
                // Assigning the renderer that is already set does nothing, so ReleaseAll is not
                // called.
                if (renderer != value)
                {
                    // ReleaseAll runs only when switching away from an existing renderer after the
                    // channel 0 object exists. Any failure is swallowed so that the new renderer
                    // is still assigned.
                    if (renderer != null && remoteZalrafen != null)
                    {
                        try
                        {
                            remoteZalrafen.ReleaseAll();
                        }
                        catch
                        {
                        }
                    }
                    renderer = value;
                }
            }
        }

        public static bool ProjectLoaded
        {
            get
            {
                return renderer != null;
            }
        }

        public static bool DesignMode
        {
            get
            {
                // True only when MachineManager is initialized and the local machine is the
                // Master.
                return MachineManager.IsInitialized && MachineManager.Local.Mode == MachineMode.Master;
            }
        }

        public static RemoteSceneUser RemoteZalrafen
        {
            get
            {
                return remoteZalrafen;
            }
        }

        public static ZalrafenMode Mode
        {
            get
            {
                // Any mode other than Master, Slave or Client, such as Designer, maps to
                // Standalone.
                switch (MachineManager.Local.Mode)
                {
                    case Zalrafen.Remoting4.MachineMode.Master:
                        return ZalrafenMode.Master;
                    case Zalrafen.Remoting4.MachineMode.Slave:
                        return ZalrafenMode.Slave;
                    case Zalrafen.Remoting4.MachineMode.Client:
                        return ZalrafenMode.Client;
                    default:
                        return ZalrafenMode.Standalone;
                }
            }
        }

        public static IRemoteScene IRemoteScene
        {
            get
            {
                return remoteZalrafen;
            }
        }


        public static bool IsRenderToDiskModeButTimelineR2D
        {
            get
            {
                if (renderer == null)
                    return false;
                // True for every render-to-disk state except Off and states carrying the
                // TimelineR2D flag.
                return renderer.RenderToDiskState != VRender2DiskState.Off && !renderer.RenderToDiskState.HasFlag(VRender2DiskState.TimelineR2D);
            }
        }

        public static bool IsRenderToDiskMode
        {
            get
            {
                if (renderer == null)
                    return false;
                return renderer.RenderToDiskState != VRender2DiskState.Off;
            }
        }


        public static void Exception(SolbeDoremotingError error)
        {
            Exception(null, error, null);
        }

        public static void Exception(SolbeDoremotingError error, string format, params object[] args)
        {
            Exception(null, error, format, args);
        }

        public static void Exception(Exception ex, [Localizable(false)]string format, params object[] args)
        {
            Exception(ex, SolbeDoremotingError.Unknown, format, args);
        }

        /// <summary>
        /// If format is given, the message is "Remoting2: " plus the formatted text, plus ": " and
        /// the user text of ex when ex is present. With no format, only ex is used. For example,
        /// format "Port {0}" with args {9000} and no ex gives "Remoting2: Port 9000".
        /// </summary>
        public static void Exception(Exception ex, SolbeDoremotingError error, string format, params object[] args)
        {
            string message = null;

            // If formatting throws, message stays null and the exception is built from the error
            // code and ex alone.
            try
            {
                if (format != null)
                {
                    message = "Remoting2: " + string.Format(format, args);
                    if (ex != null)
                        message += ": " + ex.PresentForUser(null);
                }
                else
                    if (ex != null)
                        message = "Remoting2: " + ex.PresentForUser(null);
            }
            catch { }

            SolbeDoremotingException rex;

            if (message == null)
                rex = new SolbeDoremotingException(error, ex);
            else
                rex = new SolbeDoremotingException(error, message);

            // Logs without a popup and then always throws, so no call to this method returns
            // normally.
            VLog.Error("Remoting", rex.Message, VPopup.Never);
            throw rex;
        }

        public static void Initialize(VRenderer renderer)
        {
            // Goes through the Renderer setter, so an existing renderer is swapped under the
            // ReleaseAll rule even on later calls.
            Renderer = renderer;

            if (renderer != null)
            {
                // Channels and services are created once. Later calls with a renderer only replace
                // the renderer.
                if (remoteZalrafen != null)
                    return;

                int channelCount = MachineManager.LocalInternal.PipeCount;

                remoteZalrafenPerChannel = new RemoteSceneUser[channelCount];
                remoteZalrafenObjRefPerChannel = new ObjRef[channelCount];

                for (int ch = 0; ch < channelCount; ch++)
                {
                    // Each user gets its channel index; the one at index 0 also becomes the object
                    // behind RemoteZalrafen and IRemoteScene.
                    remoteZalrafenPerChannel[ch] = new RemoteSceneUser(ch);
                    if (ch == 0)
                        remoteZalrafen = remoteZalrafenPerChannel[ch];
                }

                try
                {
                    BinaryServerFormatterSinkProvider provider = new BinaryServerFormatterSinkProvider();
                    // Full filtering lets the server deserialize every type, including object
                    // references passed as call arguments.
                    provider.TypeFilterLevel = TypeFilterLevel.Full;

                    Hashtable props = new Hashtable();
                    // Makes the client formatter leave assembly versions out of the type names it
                    // sends.
                    props["includeVersions"] = "false";

                    BinaryClientFormatterSinkProvider clientProvider = new BinaryClientFormatterSinkProvider(props, null);

                    Hashtable channelData = new Hashtable();


                    // When disabled, no TCP channel is registered and nothing is marshaled, though
                    // the per-channel objects still exist for GetRemoteSceneUser.
                    if (MachineManager.Local.MachineConfig.Remoting.NetRemoting.Enabled)
                    {
                        provider = new BinaryServerFormatterSinkProvider();
                        provider.TypeFilterLevel = TypeFilterLevel.Full;

                        clientProvider = new BinaryClientFormatterSinkProvider(props, null);

                        channelData.Clear();

                        channelData["port"] = MachineManager.Local.MachineConfig.Remoting.NetRemoting.Port;
                        // Channel names must be unique in ChannelServices, so registering a second
                        // "tcp2" channel throws into the outer catch.
                        channelData["name"] = "tcp2";
                        TcpChannel channel = new TcpChannel(channelData, clientProvider, provider);

                        ChannelServices.RegisterChannel(channel, false);
                        remoteZalrafenObjRef = RemotingServices.Marshal(remoteZalrafen, SERVICE, typeof(IRemoteScene));

                        remoteZalrafenObjRefPerChannel[0] = remoteZalrafenObjRef;
                        for (int ch = 1; ch < channelCount; ch++)
                        {
                            // For example, channel 1 is published at ZALRAFEN/REMOTE/2.0/1, and
                            // all channels share the one TCP port.
                            remoteZalrafenObjRefPerChannel[ch] = RemotingServices.Marshal(remoteZalrafenPerChannel[ch], SERVICE + string.Format("/{0}", ch), typeof(IRemoteScene));
                        }

                        VLog.Info("Remote", string.Format("Remoting2 listening to Port {0}", channelData["port"]));

                        // Remote Shape edits this machine's shapes through this service.
                        RemotingServices.Marshal(new VRemoteShaping { Renderer = renderer }, SERVICESHAPING, typeof(Remoting.ISolbeDoremoteShaping));

                        // A render-to-disk failure is caught here, so the scene and shaping
                        // services stay published.
                        try
                        {
                            // RenderToDisk.Open takes the renderer given to Initialize, not a
                            // later value of the Renderer property.
                            RenderToDisk r2d = RenderToDisk.Open(renderer);
                            remoteR2DObjRef = RemotingServices.Marshal(r2d, SERVICER2D, typeof(IRenderToDisk));
                            VLog.Info("Remote", string.Format("Remote Render-To-Disk listening to Port {0}", channelData["port"]));
                        }
                        catch (Exception ex)
                        {
                            // Unlike the outer failure, this one may show a popup in design mode.
                            VLog.Error("Remoting", "Couldn't initialized Remote Render-To-Disk", ex, VPopup.DesignOnly);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // After any failure here the per-channel objects remain, and the multicast
                    // announcement below still runs.
                    VLog.Error("Remoting", "Couldn't initialized .Net remoting", ex, VPopup.Never);
                }

                // The machine announces itself (Remote Shape's server list finds it) while its application form lives.
                if (Sys.MachineConfig.CONFIG.General.SendOSC)
                    MachineManager.LocalInternal.machineID = new MulticastMachineID(renderer.AppForm, MachineManager.Local.Mode == MachineMode.Designer,
                        MachineManager.Local.MachineConfig.Remoting.AnnounceIP, MachineManagerInternal.OscMulticastPort);
            }
        }
    }
}
