/*
 * Wraps an IRemoteScene, either a local object or a .NET Remoting transparent proxy, in a
 * client-side object and keeps at most one live wrapper per underlying reference. Connect builds a
 * tcp URI, makes sure the process-wide callback server channel is registered, gets a proxy with
 * Activator.GetObject and passes it to Create. Scene and application info are cached in nullable
 * fields until Refresh clears them. The Ports and Externals collections are created on first
 * access and reload their contents from the remote scene when asked. Subscribing to Callback
 * passes this object to the remote side, which calls back into ISceneEventHandler.Callback; that
 * method fans events out to subscribers and to external event objects, through ISynchronizeInvoke
 * when one is set.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;

namespace Zalrafen.Remoting2.Helpers
{
    /// <summary>
    /// Deriving from MarshalByRefObject means that when this object is passed to EnableEvents it
    /// crosses the remoting boundary by reference, so the remote side calls back into this instance
    /// over the callback channel.
    /// </summary>
    public sealed class RemoteScene : MarshalByRefObject, ISceneEventHandler
    {   
        #region Static Environment Helpers

        /// <summary>
        /// Weak references let a wrapper be collected once no client holds it, and dead entries are
        /// pruned while Create scans the list. The list is static and shared by all callers, so
        /// every access is made under a lock on it.
        /// </summary>
        private static List<WeakReference> wrappers = new List<WeakReference>(16);
        /// <summary>
        /// A null scene gives null. A proxy first triggers callback channel setup. Then the list is
        /// scanned for a live wrapper whose iRemoteScene is the same reference; if none matches, a
        /// new one is created and recorded.
        /// </summary>
        public static RemoteScene Create(IRemoteScene iRemoteScene)
        {
            if (iRemoteScene == null)
                return null;

            // If a client has a remote scene, register a channel to support callbacks.
            if (RemotingServices.IsTransparentProxy(iRemoteScene))
                InitCallbackServer(DEFAULT_CALLBACK_PORT);

            // Check for wrapper
            lock(wrappers)
            {
                // count is cached, so after a dead entry is removed both count and x step back and
                // the same index is checked again. For example, with [dead, live], x=0 removes the
                // dead entry, count becomes 1 and x becomes -1, so the next pass checks the live
                // entry at index 0.
                for (int count= wrappers.Count, x = 0; x < count; x++)
                {
                    WeakReference w = wrappers[x];
                    if (w.IsAlive)
                    {
                        RemoteScene r = (RemoteScene) w.Target;
                        if (!ReferenceEquals(r.iRemoteScene, iRemoteScene))
                            continue;
                        return r;
                    }
                    else
                    {
                        wrappers.RemoveAt(x);
                        count--;
                        x--;
                    }
                }

                // Creating and adding inside the same lock keeps two concurrent Create calls for
                // one scene from both building a wrapper.
                RemoteScene r2 = new RemoteScene(iRemoteScene);
                wrappers.Add(new WeakReference(r2));
                return r2;
            }
        }

        /// <summary>
        /// The constructor is private, so wrappers are only made through Create and always end up
        /// in the wrapper list.
        /// </summary>
        private RemoteScene(IRemoteScene iRemoteScene)
        {
            this.iRemoteScene = iRemoteScene;           
        }

        private IRemoteScene iRemoteScene;
        /// <summary>
        /// The one callback server channel for the process. Once it is set it is never replaced or
        /// unregistered.
        /// </summary>
        private static TcpServerChannel TCP;

        /// <summary>
        /// Uses double-checked locking: a cheap unlocked test, then a second test under a lock on
        /// the type object. Only the first successful call's port is used; later calls with another
        /// port return without doing anything.
        /// </summary>
        public static void InitCallbackServer(int port)
        {
            if (TCP != null)
                return;

            lock (typeof(RemoteScene))
            {
                if (TCP == null)
                {
                    // Create a new TCP server channel on a servers port

                    Hashtable Props = new Hashtable();
                    // Passed to the binary formatter sink provider so that serialized type
                    // information leaves out assembly versions.
                    Props["includeVersions"] = "false";

                    BinaryServerFormatterSinkProvider serverProvider =
                        new BinaryServerFormatterSinkProvider(Props, null);

                    // The channel is assigned inside the call and registered with ensureSecurity
                    // false under the name "tcpsvr". Registering a second channel with that name
                    // would throw, which the null checks prevent.
                    ChannelServices.RegisterChannel(TCP = new TcpServerChannel("tcpsvr", port, serverProvider), false);
                }
            }
        }

        #endregion

        #region Connect functions

        public const string DEFAULT_SCHEME = "tcp";
        public const int DEFAULT_PORT = 19200;
        public const string DEFAULT_SERVICE = "ZALRAFEN/REMOTE/2.0";
        public const int DEFAULT_CALLBACK_PORT = 19199;

        public static RemoteScene Connect(string host)
        {
            return Connect(new UriBuilder(DEFAULT_SCHEME, host, DEFAULT_PORT, DEFAULT_SERVICE).Uri);
        }

        public static RemoteScene Connect(string host, int port)
        {
            return Connect(new UriBuilder(DEFAULT_SCHEME, host, port, DEFAULT_SERVICE).Uri);
        }

        public static RemoteScene Connect(Uri uri)
        {
            // The callback channel is set up before the proxy exists; the same call inside Create
            // is then a no-op. Activator.GetObject only builds a proxy without contacting the
            // server, so connection failures show up on the first remote call.
            InitCallbackServer(DEFAULT_CALLBACK_PORT);
            return Create((IRemoteScene)Activator.GetObject(typeof(IRemoteScene), uri.ToString()));
        }

        #endregion
        #region SynchronizeInvoke - Invoke to WinForms

        /// <summary>
        /// When set, scene callbacks are marshalled through its Invoke, for example onto a WinForms
        /// UI thread. Invoke blocks the remote callback until the handler returns.
        /// </summary>
        private ISynchronizeInvoke iSynchronizeInvoke;

        public ISynchronizeInvoke SynchronizeInvoke
        {
            get { return iSynchronizeInvoke; }
            set { iSynchronizeInvoke = value; }
        }

        #endregion
        #region ToString

        /// <summary>
        /// SceneInfo may come from the cache, but SceneStatus makes a remote call every time.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}: {1}", this.SceneInfo, this.SceneStatus);
        }

        #endregion
        #region IZalrafenServices

        /// <summary>
        /// Null means not fetched yet. The first read of ZalrafenInfo fills it and Refresh resets
        /// it.
        /// </summary>
        private ZalrafenInfo? zalrafenInfo;

        public ZalrafenInfo ZalrafenInfo
        {
            get
            {
                if (!zalrafenInfo.HasValue)
                    zalrafenInfo = iRemoteScene.ZalrafenInfo;
                return zalrafenInfo.Value;
            }
        }

        #endregion        
        #region File Enumeration

        public string[] GetFiles(DataPool dataPool)
        {
            return iRemoteScene.GetFiles(dataPool);
        }

        public string[] GetAvailableScenes()
        {
            return GetFiles(DataPool.Scenes);
        }

        #endregion
        #region Snapshot
        /// <summary>
        /// Not cached, so every read is a round trip to the remote scene.
        /// </summary>
        public ulong Now
        {
            get
            {
                return iRemoteScene.Now;
            }
        }

        /// <summary>
        /// Take a snapshot of the scene and return it as acquired
        /// </summary>
        public Image Snapshot()
        {
            return Snapshot(0, 0, Filter.Best);
        }

        /// <summary>
        /// Take a snapshot of the scene and resize the image to the 
        /// given size using one of the supported texture filtering algorithms.
        /// </summary>
        public Image Snapshot(int width, int height, Filter filter)
        {
            // The MemoryStream is left open because Image.FromStream needs its stream for the
            // whole lifetime of the image.
            return Image.FromStream(new MemoryStream(SnapshotData(width, height, filter)));
        }

        /// <summary>
        /// Take a snapshot of the scene and return it as a binary stream
        /// </summary>
        public byte[] SnapshotData()
        {
            return SnapshotData(0, 0, Filter.Best);
        }

        /// <summary>
        /// Take a snapshot of the scene and resize the image to the 
        /// given size using one of the supported texture filtering algorithms.
        /// </summary>
        public byte[] SnapshotData(int width, int height, Filter filter)
        {
            return iRemoteScene.Snapshot(width, height, filter);
        }
        #endregion
        #region LoadScene

        public RemoteScene LoadScene(string identity)
        {
            return LoadScene(identity, false);
        }

        public RemoteScene LoadScene(string identity, bool useAvailableInMemory)
        {
            IRemoteScene newScene;
            // The scene comes back through the out parameter and goes through Create, so loading
            // an already wrapped reference returns the existing wrapper, and a null result gives
            // null.
            iRemoteScene.LoadScene(null, identity, useAvailableInMemory, out newScene, null);
            return Create(newScene);
        }

        public uint LoadScene(string identity, bool useAvailableInMemory, IAsyncHandler asyncHandler, out RemoteScene remoteScene)
        {
            IRemoteScene newScene;
            // The uint returned by the remote call is passed back to the caller unchanged, and
            // asyncHandler is forwarded as given.
            uint ticket = iRemoteScene.LoadScene(null, identity, useAvailableInMemory, out newScene, asyncHandler);
            remoteScene = Create(newScene);
            return ticket;
        }

        public RemoteScene[] GetLoadedScenes()
        {
            // A null array from the remote side gives null, not an empty array. Each element goes
            // through Create, so wrappers that already exist are reused.
            IRemoteScene[] loadedScenes = iRemoteScene.GetLoadedScenes(null);
            if (loadedScenes == null)
                return null;

            RemoteScene[] r = new RemoteScene[loadedScenes.Length];
            for (int i = 0; i < loadedScenes.Length; i++)
                r[i] = Create(loadedScenes[i]);

            return r;
        }

        #endregion
        #region scene information

        /// <summary>
        /// Clears both cached structs so that the next read fetches them again. Port and external
        /// collections that already exist reload at once; collections not yet created are left
        /// alone, since they load on first access anyway.
        /// </summary>
        public void Refresh()
        {
            zalrafenInfo = null;
            sceneInfo = null;
            if (ports != null)
                ports.Refresh();
            if (externals != null)
                externals.Refresh();
        }

        private SceneInfo? sceneInfo;

        public SceneInfo SceneInfo
        {
            get
            {
                if (!sceneInfo.HasValue)
                    sceneInfo = iRemoteScene.GetSceneInfo(null);
                return sceneInfo.Value;
            }
        }
         
        /// <summary>
        /// Returns the current status of the scene. Very useful to check if the
        /// scene is currently loaded, loading, or animating.        
        /// </summary>        
        public StatusHelper SceneStatus
        {
            // A new StatusHelper is built from a fresh remote call on every read.
            get { return new StatusHelper(iRemoteScene.GetSceneStatus(null)); }
        }

        #endregion
        #region Callback

        /// <summary>
        /// The first non-null handler turns remote events on by passing this as the handler;
        /// removing a handler that leaves the list empty turns them off. Null handlers are ignored.
        /// The lock on this is the same one the Ports and Externals getters use.
        /// </summary>
        public event SceneCallbackHandler Callback
        {
            add
            {
                lock (this)
                {
                    if (callback == null && value != null)
                        iRemoteScene.EnableEvents(null, this, true);

                    if (value != null)
                        callback += value;
                }
            }

            remove
            {
                lock (this)
                {
                    if (value != null)
                        callback -= value;

                    if (callback == null && value != null)
                        iRemoteScene.EnableEvents(null, this, false);
                }
            }
        }

        /// <summary>
        /// Called by the remote side once events are enabled. Subscribers run first, then external
        /// event dispatch. Both use the same time, events and args, and both go through
        /// iSynchronizeInvoke when it is set.
        /// </summary>
        void ISceneEventHandler.Callback(ulong time, string[] events, int[] args)
        {
            if (callback != null)
            {
                if (iSynchronizeInvoke != null)
                    iSynchronizeInvoke.Invoke(callback, new object[] {this, time, events, args});
                else
                    callback(this, time, events, args);
            }

            if (externals != null)
            {                
                if (iSynchronizeInvoke != null)
                    iSynchronizeInvoke.Invoke(new SceneCallbackHandler(externals.DispatchCallbacks), new object[] {this, time, events, args});                    
                else
                    externals.DispatchCallbacks(this, time, events, args);
            }
        }
        
        /// <summary>
        /// Multicast delegate behind the Callback event. It is changed only under lock(this);
        /// Callback reads it without taking the lock.
        /// </summary>
        private SceneCallbackHandler callback;
        #endregion
        #region Port

        /// <summary>
        /// Keeps RemotePort objects in a list indexed by position. A refresh updates existing
        /// entries in place rather than replacing them, so IRemotePort references held by callers
        /// stay valid and see the new PortInfo.
        /// </summary>
        private class PortCollection : IPortCollection
        {
            private class RemotePort : IRemotePort
            {
                private RemoteScene owner;
                private PortInfo portInfo;

                public RemotePort(RemoteScene owner, PortInfo portInfo)
                {
                    this.owner = owner;
                    Refresh(portInfo);
                }

                public void Refresh(PortInfo portInfo)
                {
                    this.portInfo = portInfo;
                }

                public RemoteScene Owner
                {
                    get { return owner; }
                }

                public int Ordinal
                {
                    get { return portInfo.Ordinal; }
                }

                string IRemotePort.Name
                {
                    get { return portInfo.Name; }
                }

                /// <summary>
                /// The getter asks the remote scene which scene sits at this port's ordinal and
                /// wraps it through Create. The setter routes through SetScene with
                /// IMMEDIATE_BLOCKING and no async handler.
                /// </summary>
                public RemoteScene Scene
                {
                    get { return Create(owner.iRemoteScene.GetScene(null, this.Ordinal)); }
                    set { this.SetScene(value, RemoteScene.IMMEDIATE_BLOCKING, null); }
                }

                public uint SetScene(RemoteScene scene, ulong when, IAsyncHandler asyncHandler)
                {
                    // A null scene is sent as a null remote reference. The nested class can read
                    // the private iRemoteScene of the scene passed in.
                    return owner.iRemoteScene.SetScene(null, this.Ordinal, (scene != null) ? scene.iRemoteScene : null, when, asyncHandler);
                }

                /// <summary>
                /// Each read is a remote call. The setter forwards to SetActive with
                /// IMMEDIATE_BLOCKING.
                /// </summary>
                public bool Active
                {
                    get { return owner.iRemoteScene.GetPortActive(null, this.Ordinal); }
                    set { this.SetActive(value, RemoteScene.IMMEDIATE_BLOCKING, null); }
                }

                public uint SetActive(bool active, ulong when, IAsyncHandler asyncHandler)
                {
                    return owner.iRemoteScene.SetPortActive(null, this.Ordinal, active, when, asyncHandler);
                }
            }

            private RemoteScene owner;
	        private List<RemotePort> ports = new List<RemotePort>();
            /// <summary>
            /// Starts true so that the first access loads the list, and becomes false only after a
            /// load finishes. If GetPorts throws, it stays true and the next access tries again.
            /// </summary>
            private bool needRefresh;

            public PortCollection(RemoteScene owner)
            {
                this.owner = owner;
                needRefresh = true;
            }

            private void RefreshInternal()
            {
                if (!needRefresh)
                    return;

                PortInfo[] p = owner.iRemoteScene.GetPorts(null);
                if (p == null || p.Length == 0)
                    ports.Clear();
                else
                {
                    // Extra entries are trimmed from the end and the rest are refreshed or added.
                    // For example, 5 cached ports and 3 reported removes indices 4 and 3 and
                    // refreshes 0 to 2; 2 cached and 4 reported refreshes 0 and 1 and adds 2 and
                    // 3.
                    while (ports.Count > p.Length)
                        ports.RemoveAt(ports.Count - 1);
                    for (int i = 0; i < p.Length; i++)
                        if (i >= ports.Count)
                            ports.Add(new RemotePort(owner, p[i]));
                        else
                            ports[i].Refresh(p[i]);
                }
                
                needRefresh = false;
            }

            public RemoteScene Owner
            {
                get { return owner; }
            }

            public void Refresh()
            {
                needRefresh = true;
                RefreshInternal();
            }

            /// <summary>
            /// An index outside the loaded list throws from List's own indexer.
            /// </summary>
            public IRemotePort this[int index]
            {
                get 
                { 
                    RefreshInternal();
                    return ports[index];
                }
            }

            /// <summary>
            /// Names are matched with an invariant-culture, case-insensitive compare and the first
            /// match wins. A missing name throws IndexOutOfRangeException, whereas TryGetValue
            /// returns false.
            /// </summary>
            public IRemotePort this[string name]
            {
                get 
                {
                    RefreshInternal();
                    foreach (IRemotePort p in ports)
                        if (string.Compare(p.Name, name, StringComparison.InvariantCultureIgnoreCase) == 0)
                            return p;
                    throw new IndexOutOfRangeException("port not found");
                }
            }

            public bool TryGetValue(string name, out IRemotePort port)
            {                
                RefreshInternal();
                port = null;
                foreach (IRemotePort p in ports)
                    if (string.Compare(p.Name, name, StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        port = p;
                        return true;                        
                    }
                return false;                
            }

            /// <summary>
            /// Because this is an iterator, the refresh runs on the first MoveNext and not when
            /// GetEnumerator is called.
            /// </summary>
            IEnumerator<IRemotePort> IEnumerable<IRemotePort>.GetEnumerator()
            {
                RefreshInternal();
                foreach (IRemotePort p in ports)
                    yield return p;
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                RefreshInternal();
                foreach (IRemotePort p in ports)
                    yield return p;
            }
        }

        private PortCollection ports;

        /// <summary>
        /// Created lazily under lock(this) so that concurrent first reads share one collection.
        /// </summary>
        public IPortCollection Ports
        {
            get
            {
                lock (this)
                {
                    if (ports == null)
                        ports = new PortCollection(this);
                    return ports;
                }
            }
        }

        /// <summary>
        /// shortcut to the active port
        /// </summary>
        public IRemotePort Port
        {
            // Asks the remote scene which port shows it. The port is then looked up by ordinal in
            // the owning scene's wrapper, which loads that scene's port list if needed.
            get
            {
                IRemoteScene iRemoteScene;
                int ordinal;
                if (this.iRemoteScene.GetPort(null, out iRemoteScene, out ordinal))
                    return RemoteScene.Create(iRemoteScene).Ports[ordinal];
                return null;
            }
            // A non-null port gets this scene assigned to it. Null finds the port currently
            // showing this scene, if there is one, and clears its scene.
            set
            {
                if (value != null)
                {
                    value.Scene = this;
                    return;
                }
                IRemotePort port = Port;
                if (port != null)
                    port.Scene = null;               
            }
        }

        #endregion
        #region External

        /// <summary>
        /// Keeps externals in a dictionary keyed by name. Each refresh builds a new dictionary that
        /// reuses an entry only when its name and full type are unchanged, so handlers attached to
        /// an ExternalEvent survive a refresh only in that case.
        /// </summary>
        private class ExternalCollection : IExternalCollection
        {
            private class External : IExternal
            {
                protected RemoteScene owner;
                protected string name;
                /// <summary>
                /// Public so that RefreshInternal can compare the full type against a newly
                /// reported one.
                /// </summary>
                public ExternalType externalType;
                protected ExternalType majorType;

                public External(RemoteScene owner, string name, ExternalType externalType)
                {
                    this.owner = owner;
                    this.name = name;
                    this.externalType = externalType;
                    // Only the TypeMask bits are kept; ExternalProperty reads the MinorMask bits
                    // from externalType.
                    this.majorType = externalType & ExternalType.TypeMask;
                }

                /// <summary>
                /// The masked major type picks the subclass. Any other value falls back to a plain
                /// External with no property, event or method behaviour.
                /// </summary>
                public static External Create(RemoteScene owner, string name, ExternalType externalType)
                {
                    switch (externalType & ExternalType.TypeMask)
                    {
                        case ExternalType.PropertyRead:
                        case ExternalType.PropertyWrite:
                            return new ExternalProperty(owner, name, externalType);
                        case ExternalType.Callback:
                            return new ExternalEvent(owner, name, externalType);
                        case ExternalType.Method:
                            return new ExternalMethod(owner, name, externalType);
                        default:
                            return new External(owner, name, externalType);
                    }
                }

                public RemoteScene Owner
                {
                    get { return owner; }
                }

                public string Name
                {
                    get { return name; }
                }

                public ExternalType MajorType
                {
                    get { return majorType; }
                }
            }

            private class ExternalProperty : External, IExternalProperty
            {
                public ExternalProperty(RemoteScene owner, string name, ExternalType externalType)
                    : base(owner, name, externalType)
                {
                }

                public bool IsReadOnly
                {
                    // Only a major type equal to PropertyRead counts as read-only, so
                    // PropertyWrite properties accept sets.
                    get { return (externalType & ExternalType.TypeMask) == ExternalType.PropertyRead; }
                }

                public ExternalType MinorType
                {
                    get { return externalType & ExternalType.MinorMask; }
                }

                public object Value
                {
                    get
                    {
                        object[] values;
                        // Fetches this single name and returns the first element of the result
                        // array.
                        owner.iRemoteScene.Get(null, new string[] { this.name }, out values);
                        return values[0];
                    }
                    set
                    {
                        // A read-only property throws before any remote call is made. Otherwise
                        // one name and value are sent with no methods, using IMMEDIATE_BLOCKING.
                        if (this.IsReadOnly)
                            throw new InvalidOperationException("property is read only");
                        owner.iRemoteScene.Set(null, new string[] { this.name }, new object[] { value }, null, null, RemoteScene.IMMEDIATE_BLOCKING, null);
                    }
                }
            }

            private class ExternalEvent : External, IExternalEvent
            {
                public ExternalEvent(RemoteScene owner, string name, ExternalType externalType)
                    : base(owner, name, externalType)
                {
                }                
                
                /// <summary>
                /// Called from DispatchCallbacks while the collection lock is held, so handlers run
                /// under that lock.
                /// </summary>
                public void OnDispatch(ulong time, int arg)
                {
                    if (callback != null)
                        callback(this, time, arg);
                }

                private ExternalEventHandler callback;
                public event ExternalEventHandler Callback
                {
                    // Synchronized locks on this instance, so add and remove are serialized per
                    // external event.
                    [MethodImpl(MethodImplOptions.Synchronized)]
                    add { callback += value; }
                    [MethodImpl(MethodImplOptions.Synchronized)]
                    remove { callback -= value; }
                }
            }

            private class ExternalMethod : External, IExternalMethod
            {
                public ExternalMethod(RemoteScene owner, string name, ExternalType externalType)
                    : base(owner, name, externalType)
                {
                }

                public void Invoke()
                {
                    // With no argument the args array is null; the int overload sends a
                    // one-element array.
                    owner.iRemoteScene.Set(null, null, null, new string[] { this.name }, null, RemoteScene.IMMEDIATE_BLOCKING, null);
                }

                public void Invoke(int arg)
                {
                    owner.iRemoteScene.Set(null, null, null, new string[] { this.name }, new int[] { arg }, RemoteScene.IMMEDIATE_BLOCKING, null);                    
                }
            }

            private RemoteScene owner;
            private Dictionary<string, External> externals = new Dictionary<string, External>();
            private bool needRefresh;

            public ExternalCollection(RemoteScene owner)
            {
                this.owner = owner;
                needRefresh = true;
            }

            private void RefreshInternal()
            {
                lock (this)
                {
                    if (!needRefresh)
                        return;

                    string[] extNames;
                    ExternalType[] extTypes;
                    string[][] extParams;
                    object[][] extResults;

                    // Only the first count entries of the name and type arrays are read. The
                    // parameter and result arrays are fetched but not used here.
                    int count = owner.iRemoteScene.GetExternals(null, out extNames, out extTypes, true, out extParams, out extResults);

                    // If the remote side reports the same name twice, Add throws, the old
                    // dictionary stays in place and needRefresh stays true.
                    Dictionary<string, External> externals = new Dictionary<string, External>();
                    for (int i = 0; i < count; i++)
                    {
                        External ext;
                        if (!this.externals.TryGetValue(extNames[i], out ext))
                            ext = External.Create(owner, extNames[i], extTypes[i]);
                        else if (ext.externalType != extTypes[i])
                            ext = External.Create(owner, extNames[i], extTypes[i]);
                        externals.Add(extNames[i], ext);
                    }
                    this.externals = externals;
                    needRefresh = false;
                }
            }
         
            public void DispatchCallbacks(RemoteScene scene, ulong time, string[] events, int[] args)
            {
                // Skipped while the collection is unloaded, whether that is before the first load
                // or after a failed one. Event names are matched to args by index, and only
                // ExternalEvent entries receive them.
                if (needRefresh)
                    return;

                lock (this)
                    if (events != null && events.Length>0)
                        for (int i = 0; i < events.Length; i++)
                        {
                            External ext;
                            if (externals.TryGetValue(events[i], out ext))
                                if (ext is ExternalEvent)
                                    ((ExternalEvent)ext).OnDispatch(time, args[i]);
                        }
            }


            public RemoteScene Owner
            {
                get { return owner; }
            }

            public void Refresh()
            {
                needRefresh = true;
                RefreshInternal();
            }              

            /// <summary>
            /// A missing name throws KeyNotFoundException. Lookups use the dictionary's default
            /// comparer, which is case-sensitive, unlike the port lookups.
            /// </summary>
            public IExternal this[string name]
            {
                get 
                { 
                    RefreshInternal();
                    return externals[name];
                }
            }

            public bool TryGetValue(string name, out IExternal external)
            {
                RefreshInternal();
                External e;
                bool b = externals.TryGetValue(name, out e);
                external = e;
                return b;
            }

            IEnumerator<IExternal> IEnumerable<IExternal>.GetEnumerator()
            {
                RefreshInternal();
                foreach (IExternal ext in externals.Values)
                    yield return ext;
            }
            
            IEnumerator IEnumerable.GetEnumerator()
            {
                RefreshInternal();
                foreach (IExternal ext in externals.Values)
                    yield return ext;
            }
        }

        private ExternalCollection externals;

        /// <summary>
        /// Created lazily under lock(this), like Ports.
        /// </summary>
        public IExternalCollection Externals
        {
            get
            {
                lock (this)
                {
                    if (externals == null)
                        externals = new ExternalCollection(this);
                    return externals;
                }
            }
        }
        #endregion
        #region Set / Get

        public object[] GetProperties(string[] properties)
        {
            object[] values;
            iRemoteScene.Get(null, properties, out values);
            return values;
        }

        public void SetPropertiesInvokeMethods(string[] properties, object[] values, string[] methods, int[] args)
        {
            // This overload passes IMMEDIATE, not IMMEDIATE_BLOCKING, and throws away the uint
            // result.
            iRemoteScene.Set(null, properties, values, methods, args, IMMEDIATE, null);
        }

        public uint SetPropertiesInvokeMethods(string[] properties, object[] values, string[] methods, int[] args, ulong when, IAsyncHandler asyncHandler)
        {
            return iRemoteScene.Set(null, properties, values, methods, args , when, asyncHandler);
        }
        #endregion
        #region Validate
        public void Validate()
        {
            // The no-argument overload passes IMMEDIATE_BLOCKING with no async handler, like the
            // other simple helpers.
            iRemoteScene.Validate(null, IMMEDIATE_BLOCKING, null);
        }
        public void Validate(ulong when, IAsyncHandler asyncHandler)
        {
            iRemoteScene.Validate(null, when, asyncHandler);
        }
        #endregion
        #region ReleaseScene
        public const ulong IMMEDIATE = 0;
        /// <summary>
        /// All 64 bits set, which is ulong.MaxValue. The helpers choose between this and IMMEDIATE
        /// as the when argument.
        /// </summary>
        public const ulong IMMEDIATE_BLOCKING = 0xffffffffffffffff;

        public void ReleaseScene()
        {
            iRemoteScene.ReleaseScene(null, IMMEDIATE_BLOCKING, null);
        }
        #endregion
        #region SyncPoint

        /// <summary>
        /// The remote call's uint result is returned as is, like the other overloads that take when
        /// and asyncHandler.
        /// </summary>
        public uint SyncPoint(int tag, ulong when, IAsyncHandler asyncHandler)
        {
            return iRemoteScene.SyncPoint(null, tag, when, asyncHandler);
        }

        #endregion
    }
}
