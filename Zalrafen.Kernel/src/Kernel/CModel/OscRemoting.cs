/*
 * Connects the scene model to OSC over UDP. Bundles read from a port, or from a multicast group,
 * arrive through the dispatcher's Bundle event. Their element addresses are matched against the
 * legacy-external paths of data items in the active scene and in each layout channel's current
 * scene, and a match sets a property or fires a trigger. Triggers reported through EventFired are
 * queued and sent together as one bundle when Purge runs with a new round-trip value; Purge then
 * lets the dispatcher process its input. Dispose unregisters and releases the reader.
 */
using System;
using System.Collections;
using System.Diagnostics;

using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.OSC;
using Zalrafen.Remoting4.SceneModel;
using String = System.String;
using Boolean = System.Boolean;
using System.Collections.Generic;
using System.Globalization;

namespace Zalrafen.Kernel.CModel
{
    /// <summary>
    /// Class needed to access remote controlling abilities.
    /// Wraps the OSC-Implementation
    /// </summary>
    public class OscRemoting : IDisposable
    {
        #region Vars

        // Fields
        private UdpReader netReader;
        private OscDispatcher dispatcher;
        /// <summary>
        /// Round-trip value of the last Purge; because it starts at 0, a first Purge called with 0
        /// is ignored.
        /// </summary>
        private uint lastRoundTrip;

        private UdpWriter netWriter;
        /// <summary>
        /// Created only when a send target is configured; each entry is an object[] of { trigger,
        /// event args } kept until the next Purge.
        /// </summary>
        private ArrayList eventList;

        /// <summary>
        /// Set by Dispose so that later Purge calls return at once.
        /// </summary>
        private Boolean disposed;

        /// <summary>
        /// Address of the perf-log control element and the three first-argument commands it
        /// accepts, compared by case-sensitive ordinal string equality.
        /// </summary>
        private const string PERFLOG_ADR   = "/_PERF_LOG_";
        private const string PERFLOG_START = "start";
        private const string PERFLOG_RESET = "reset";
        private const string PERFLOG_AUTO  = "auto";

        #endregion

        #region CTor

        /// <summary>
        /// CTor
        /// </summary>
        /// <param name="port">Port to bind to for receiving OSC commands</param>
        /// <param name="multicast">Multicast IP or empty string (none)</param>
        /// <param name="sendPort">Port for sending OSC events or 0 (none)</param>
        /// <param name="sendAddr">IP to send OSC events to or null (none)</param>
        public OscRemoting(Int32 port, String multicast, Int32 sendPort, String sendAddr)
        {
            // A null multicast is treated as empty so Trim cannot throw; a whitespace-only value
            // also ends up unicast.
            if (multicast == null) {
                multicast = "";
            }
            multicast = multicast.Trim();
            if (multicast == "") {
                netReader = new UdpReader(port);
                VLog.Info(SR.OscRemote_Module, String.Format(SR.OscRemote_listening_to_port, port));
            }
            else {
                netReader = new UdpReader(port, multicast);
                VLog.Info(SR.OscRemote_Module, String.Format(SR.OscRemote_listening_to_multicast, multicast, port));
            }

            // Sending needs both a positive port and an address; otherwise netWriter and eventList
            // stay null and EventFired drops every event.
            if (sendPort > 0 && sendAddr != null) {
                netWriter = new UdpWriter(sendAddr, sendPort);
                VLog.Info(SR.OscRemote_Module, String.Format(SR.OscRemote_sending_events_to, sendAddr, sendPort));
                eventList = new ArrayList();
            }

            // Dispatcher Funktionen erzeugen
            dispatcher = new OscDispatcher();
            // The reader must be registered for its packets to be dispatched; Dispose removes it
            // again.
            dispatcher.AddNetReader(netReader);

            // Register for receiving
            dispatcher.Bundle += new OscBundleHandler(dispatcher_Bundle);
        }

        /// <summary>
        /// Purges the in and output-queue.
        /// </summary>
        /// <param name="roundTrip"></param>
        public void Purge(uint roundTrip)
        {
            if (disposed) return;
            // double-purge with the same roundtrip -> ignore
            if (lastRoundTrip == roundTrip)
            {
                return;
            }
            lastRoundTrip = roundTrip;
            // Outgoing events are flushed before incoming input is processed; a send failure is
            // logged without a popup and does not stop the dispatcher purge below.
            if (eventList != null && eventList.Count > 0)
            {
                try
                {
                    SendEvents();
                }
                catch (Exception ex) {
                    VLog.Error(SR.OscRemote_Module, SR.E22201, ex, VPopup.Never);
                }
            }
            try {
                dispatcher.Purge();
            }
            catch (Exception ex) {
                VLog.Error(SR.OscRemote_Module, SR.E22202, ex, VPopup.Never);
            }
        }

        /// <summary>
        /// Adds an event to the sending queue.
        /// </summary>
        /// <param name="trigger"></param>
        /// <param name="e"></param>
        public void EventFired(Trigger trigger, EventArgs e)
        {
            if (netWriter == null) {
                return;
            }
            // Only queued here; nothing is sent until the next Purge with a different round-trip
            // value.
            eventList.Add(new object[] { trigger, e });
        }

        private void SendEvents()
        {
            try
            {
                try
                {
                    // Collects one argument-less OSC element per qualifying trigger, keeping the
                    // queue order.
                    ArrayList elements = new ArrayList();

                    for (Int32 i = 0; i < eventList.Count; i++)
                    {
                        object[] entry = (object[])eventList[i];
                        Trigger evt = (Trigger)entry[0];
                        // Entries whose trigger is null, lacks the LegacyExternal mode flag or has
                        // no legacy path are skipped and produce no element.
                        if (evt != null && (evt.Mode & DataItemMode.LegacyExternal) != 0) {
                            String mPath = DataItemHelper.GetDataItemTag(evt).LegacyExternalPath;
                            if (mPath != null) {
                                elements.Add(new OscElement(mPath, new object[0]));
                                if (VLog.IsDebugLevel) {
                                    VLog.Debug(SR.OscRemote_sending_osc_event + mPath);
                                }
                            }
                        }
                    }

                    // Time tag 0 is passed for the bundle; if every queued entry was skipped, a
                    // bundle with no elements is still sent.
                    OscBundle ev = new OscBundle(0, (OscElement[])elements.ToArray(typeof(OscElement)));
                    netWriter.Send(ev);
                }
                finally
                {
                    // Clear List
                    eventList.Clear();
                }
            }
            catch (Exception ex) {
                VLog.Error(SR.OscRemote_Module, SR.E22203, ex, VPopup.Never);
            }
        }

        #endregion

        #region Destruct

        /// <summary>
        /// Dtor.
        /// </summary>
        ~OscRemoting()
        {
            // The finalizer path passes false, so only the shared cleanup in Dispose(Boolean)
            // runs.
            Dispose(false);
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// Explicit interface implementation, so callers reach it only through an IDisposable
        /// reference.
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Dispose Membervars
        /// </summary>
        private void Dispose(Boolean disposing)
        {
            disposed = true;
            // Nulling dispatcher below makes a repeated Dispose skip this block; exceptions from
            // releasing the reader are swallowed.
            if (dispatcher != null) {
                dispatcher.RemoveNetReader(netReader);
                
                try {
                    netReader.Dispose();
                }
                catch {
                }

                netReader = null;
                dispatcher = null;
            }
        }
        #endregion

        #region Receiving

        /// <summary>
        /// Runs for each received bundle and applies it first to the active scene and then to the
        /// current scene of every layout channel.
        /// </summary>
        private void dispatcher_Bundle(OscDispatcher dispatcher, OscBundle bundle)
        {
            if (bundle == null) return;

            VCommonRemoting.SceneWrapper sw = VCommonRemoting.Remoting.ActiveScene as VCommonRemoting.SceneWrapper;
            if (sw != null && sw.SceneHandle is SceneHandle) {
                Dispatch(dispatcher, bundle, (SceneHandle)sw.SceneHandle);
            }
            var n = CModel.VCommonRemoting2.Renderer.RenderLayoutManager.ChannelCount;
            for (int i = 0; i < n; i++)
            {
                var scene = CModel.VCommonRemoting2.Renderer.RenderLayoutManager.GetCurrentLayoutScene(i);
                if (scene != null && scene is SceneHandle) {
                    Dispatch(dispatcher, bundle, (SceneHandle)scene);
                }
            }

            // Evaluate /_PERF_LOG_ -command
            if ((VRenderer.SpecialFlags & VSpecialFlags.AllowPerfLog) != 0) {
                EvaluatePerfLogCommand(bundle);
            }
        }

        /// <summary>
        /// For each element, its first argument (or null when it has none) is the value that is set
        /// on each data item whose legacy path the element's address matches.
        /// </summary>
        private void Dispatch(OscDispatcher dispatcher, OscBundle bundle, SceneHandle sceneHandle)
        {
            foreach (OscElement e in bundle.Elements) {

                // Take first argument as value
                object value =
                    e.Args != null && e.Args.Length > 0 ?
                    e.Args[0] : null;

                // The legacy externals are fetched again for every element; a null result ends the
                // whole dispatch for this scene, not just this element.
                IDictionary<String, DataItem> legacyExternals = sceneHandle.Scene.SceneModelHelper.GetLegacyExternals();
                if (legacyExternals == null) return;

                foreach (var de_ in legacyExternals)
                {
                    var de = DataItemHelper.GetDataItemTag(de_.Value);
                    if (de == null) continue;

                    IDataChannel chn = de.Channel;

                    string mPath = de.LegacyExternalPath;
                    if (mPath != null && e.Match(mPath)) {

                        // Properties are set only when bound to a PropertyChannel or an external;
                        // for example, an element with argument 0.5 matching a property's path
                        // sets that property to 0.5.
                        if (de_.Value is Property && (chn is PropertyChannel || de.External != null))
                        {
                            try {
                                DataItemHelper.SetValueRemoting((Property)de_.Value, value);
                                if ((VLog.MaxLevel >= VLevel.DebugFFmpeg))
                                {
                                    VLog.Debug(SR.OscRemote_Module, String.Format(SR.OscRemote_set_property, mPath, value));
                                }
                            }
                            catch (Exception ex) {
                                // A failure on one item is logged with its path and value, and the
                                // remaining items and elements are still processed.
                                VLog.Error(SR.OscRemote_Module, String.Format(SR.E22204, mPath, value), ex, VPopup.Never);
                            }
                        }
                        else if (de_.Value is Trigger && (chn is EventChannel || de.External is VExternalMethod))
                        {
                            try {
                                if (chn is EventChannel) ((EventChannel)chn).Invoke(this, EventArgs.Empty, null, null);
                                else DataItemHelper.InvokeRemoting((Trigger)de_.Value, null);
                                if (VLog.IsDebugLevel) {
                                    VLog.Debug(SR.OscRemote_Module, String.Format(SR.OscRemote_invoke_method, mPath));
                                }
                            }
                            catch (Exception ex) {
                                VLog.Error(SR.OscRemote_Module, String.Format(SR.E22205, mPath), ex, VPopup.Never);
                            }
                        }
                    }
                }
            }
        }

        ///<summary>
        ///Evaluate incoming PerfLogging-Commands
        ///</summary>
        private void EvaluatePerfLogCommand(OscBundle bundle)
        {
            // Acts on the first element at the perf-log address whose first argument is a
            // recognized command, then stops; non-string or unknown arguments are skipped and
            // later elements are checked.
            if (bundle == null) return;
            try {
                foreach (OscElement e in bundle.Elements)
                {
                    if (e.Address.Equals(PERFLOG_ADR))
                    {
                        // Find Command
                        object command = 
                            e.Args != null && e.Args.Length > 0 ?
                            e.Args[0] : null;
                        string commandStr = command as string;
                        if (!String.IsNullOrEmpty(commandStr))
                        {
                            if (commandStr.Equals(PERFLOG_START)) {
                                SceneUserBase.StartPerformanceLogging();
                                break;
                            }
                            else if (commandStr.Equals(PERFLOG_RESET)) {
                                SceneUserBase.ResetPerformanceLogging();
                                break;
                            }
                            else if (commandStr.Equals(PERFLOG_AUTO)) {
                                SceneUserBase.EnableAutoPerformanceLogging();
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex) {
                // Any failure here is logged only at debug level with its message and is not
                // rethrown to the dispatcher.
                VLog.Debug(SR.OscRemote_Module, String.Format(SR.E22206, ex.Message));
            }
        }

        #endregion
    }
}
