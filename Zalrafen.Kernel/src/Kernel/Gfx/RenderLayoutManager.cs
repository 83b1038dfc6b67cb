/*
 * Keeps the layout scenes a renderer can show, with one scene handle per output channel in each.
 * Entry 0 of the layout list is kept as the default layout, and the public layout index is offset
 * by one so that -1 selects it. Initialize rebuilds the list from layout metadata and reuses
 * layouts by ID. SetCurrentLayout then moves the scenes of controllable ports onto the new layout,
 * hands each channel's scene to the renderer and picks a current port again. Each Layout watches
 * the ports of its channel 0 scene and reports changes through NotifyPortsChanged, which acts only
 * for the current layout. Layout, port and scene changes made from another thread are marshalled
 * to the constructing thread through a hidden Control, and Initialize refuses such calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

using Zalrafen.Remoting2;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.CModel;
using System.Drawing;
using Zalrafen.Kernel;

namespace Zalrafen.Kernel.Gfx
{
    public class RenderLayoutManager : IDisposable
    {
        private VRenderer renderer;
        /// <summary>
        /// Scene user through which every layout uses, loads, releases and unuses its scene
        /// handles; it also raises the LayoutSceneEvent that layouts subscribe to.
        /// </summary>
        private RendererSceneUser rendererSceneUser = null;
        public IRemoteScene RendererSceneUser { get { return rendererSceneUser; } }

        /// <summary>
        /// Public index, where -1 is the default layout; currentLayout is
        /// layouts[currentLayoutIndex + 1], so index 0 is layouts[1], the first configured layout.
        /// </summary>
        private int currentLayoutIndex;
        private Layout currentLayout;

        /// <summary>
        /// The setter goes through SetCurrentLayout without force, so an out-of-range value falls
        /// back to -1 and setting the same index again does nothing.
        /// </summary>
        public int CurrentLayoutIndex { get { return currentLayoutIndex; } set { SetCurrentLayout(value, false); } }
        /// <summary>
        /// Returns the channel 0 handle without checking SceneValid, unlike GetCurrentLayoutScene,
        /// which returns null for an invalid handle.
        /// </summary>
        public ISceneHandle CurrentLayoutScene { get { if (currentLayout == null) return null; return currentLayout.GetSceneHandle(0); } }

        public bool TryGetChannelIndex(string instanceID, out int pipeIndex)
        {
            // When there is no current layout or no match, pipeIndex stays 0 and the result is
            // false; otherwise the first channel whose handle has the given InstanceId wins.
            pipeIndex = 0;
            if (currentLayout == null) return false;
            for (int pi = 0; pi < this.ChannelCount; pi++)
            {
                ISceneHandle sh = currentLayout.GetSceneHandle(pi);
                if (((sh != null) && (sh.InstanceId == instanceID)))
                {
                    pipeIndex = pi;
                    return true;
                }
            }
            return false;
        }

        public bool TryGetChannelIndex(Zalrafen.Remoting4.IID iid, out int channelIndex)
        {
            // Same channel search as the instance-ID overload, but it compares each handle's IID
            // with Equals.
            channelIndex = 0;
            if (this.currentLayout == null)
                return false;
            for (int reference = 0; reference < this.ChannelCount; ++reference)
            {
                ISceneHandle sceneHandle = this.currentLayout.GetSceneHandle(reference);
                if (sceneHandle != null && sceneHandle.IID.Equals((object)iid))
                {
                    channelIndex = reference;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Read live from the local machine's pipe count; each Layout sizes its handle array from
        /// this value when it is constructed.
        /// </summary>
        public int ChannelCount { get { return MachineManager.LocalInternal.PipeCount; } }

        /// <summary>
        /// True only when at least one configured layout exists besides the default one at index 0.
        /// </summary>
        public bool GuiEnabled { get { return layouts.Count > 1; } }

        public int MaxPorts
        {
            get
            {
                // Takes the largest port count over all layouts, including ones that are not
                // current.
                int max = 0;
                foreach (RenderLayoutManager.Layout l in this.layouts)
                    max = Math.Max(max, l.ports.Count);
                return max;
            }
        }

        bool sceneEventsDisabled = false;
        public bool SceneEventsAllowed { get { return !sceneEventsDisabled; } }
        public void DisableSceneEvents() { sceneEventsDisabled = true; }
        public void EnableSceneEvents() { sceneEventsDisabled = false; }

        public VRenderer Renderer { get { return renderer; } }
        /// <summary>
        /// Must run on the thread that will own layout and port changes: that thread is marked as
        /// the main thread and gets the marshalling control.
        /// </summary>
        public RenderLayoutManager(VRenderer renderer)
        {
            this.renderer = renderer;
            this.rendererSceneUser = new RendererSceneUser();
            this.syncControl = new Control();
            // Forces the control's window handle to be created on this thread, which
            // Control.Invoke needs in order to run calls here from other threads.
            this.syncControl.CreateControl();

            // mainThread is thread-static, so it becomes true only for the constructing thread,
            // and other threads still read false.
            mainThread = true;


            currentLayoutIndex = -1;
            currentPortIndex = 0;
            currentPortScene = null;
            // A Layout built with null metadata is the default layout; while it is constructed,
            // currentLayout is still null, so its port notification is ignored.
            currentLayout = new Layout(this, null);
            layouts.Add(currentLayout);
        }



        public bool IsLayoutScene(string instanceId)
        {
            // Checks every channel of every layout, not only the current one;
            // SetCurrentPort(IScenePort) uses this to decide whether a port's index refers to the
            // layout.
            foreach (Layout l in layouts)
            {
                for (int pi = 0; pi < this.ChannelCount; pi++)
                {
                    if (l.GetSceneHandle(pi).InstanceId == instanceId)
                        return true;
                }
            }
            return false;
        }

        public Image GetPortImage(int index, int width, int height)
        {
            // Returns null for a missing layout, an out-of-range index or a port without an image.
            if (currentLayout == null || index < 0 || index >= currentLayout.ports.Count) return null;

            Image orgImage = currentLayout.ports[index].Image;
            if (orgImage == null) return null;


            // When the size already matches, or when the image is not a Bitmap, the port's own
            // image object is returned, so a non-bitmap image can come back at another size.
            if (orgImage.Width == width && orgImage.Height == height) return orgImage;


            if (orgImage is System.Drawing.Bitmap)
            {
                // The bitmap is wrapped as an AtalaImage and resampled to the requested size; the
                // result is converted back to a Bitmap.
                Atalasoft.Imaging.AtalaImage img = Atalasoft.Imaging.AtalaImage.FromBitmap((System.Drawing.Bitmap)orgImage, false);
                Atalasoft.Imaging.ImageProcessing.ImageResults newImg = new Atalasoft.Imaging.ImageProcessing.ResampleCommand(new Size(width, height), Atalasoft.Imaging.ImageProcessing.ResampleMethod.Default).Apply(img);
                // The intermediate AtalaImage is disposed only when the resample result is a
                // separate image, so the image being returned is never disposed here.
                if (!newImg.IsImageSourceImage)
                    img.Dispose();
                return newImg.Image.ToBitmap();
            }
            else
                return orgImage;
        }

        public ProjectConfig.CFG_Format GetCurrentLayoutFormat(ProjectConfig.CFG_Format original)
        {
            // Returns a clone, so the caller can change the result without touching the original;
            // the current layout does not alter the format.
            return (ProjectConfig.CFG_Format)original.Clone();
        }

        /// <summary>The device config the current layout renders with; layouts keep the project's own.</summary>
        public DevCfg GetCurrentLayoutDevCfg(DevCfg original)
        {
            return original;
        }


        /// <summary>
        /// Index 0 holds the default layout and later entries follow the metadata order of the last
        /// Initialize; the default may appear again in place of metadata that failed to load.
        /// </summary>
        List<Layout> layouts = new List<Layout>();
        /// <summary>
        /// Maps layout metadata IDs to layouts, so that Initialize can carry a layout over instead
        /// of building its scenes again.
        /// </summary>
        Dictionary<Guid, Layout> layoutByID = new Dictionary<Guid, Layout>();
        /// <summary>
        /// One layout: a scene handle per channel, plus the port list of the channel 0 scene, which
        /// is kept in sync through event subscriptions.
        /// </summary>
        class Layout : IDisposable
        {
            RenderLayoutManager layoutManager;
            LayoutSceneMetaData layoutData;
            /// <summary>
            /// Set when the layout was built without metadata; Name then reports "Default".
            /// </summary>
            bool isNone;
            ISceneHandle[] sceneHandles;

            /// <summary>
            /// The channel 0 scene whose port events are currently subscribed; it is kept so that
            /// those subscriptions can be removed before another scene is hooked.
            /// </summary>
            VScene layoutScene;
            public ISceneHandle GetSceneHandle(int channelIndex)
            {
                // Returns null for a channel outside 0 to ChannelCount - 1, so callers can probe
                // channels without an exception.
                if (channelIndex >= 0 && channelIndex < layoutManager.ChannelCount)
                    return this.sceneHandles[channelIndex];
                else
                    return null;
            }

            public string Name
            {
                get
                {
                    // Name fallback order: "Default" for the default layout, then the metadata's
                    // DisplayName, then its SceneIdentity, then "???".
                    if (isNone)
                        return "Default";
                    else if (layoutData.DisplayName != null)
                        return layoutData.DisplayName;
                    else if (layoutData.SceneIdentity != null)
                        return layoutData.SceneIdentity;
                    else
                        return "???";
                }
            }

            public void SetLayoutData(LayoutSceneMetaData layoutData)
            {
                // Replaces only the metadata, which affects Name; the scene handles already loaded
                // are kept as they are.
                this.layoutData = layoutData;
            }

            /// <summary>
            /// Ports of the channel 0 scene, in the scene's order; public indices into this list
            /// are the port indices used by the manager.
            /// </summary>
            public List<IScenePort> ports = new List<IScenePort>();

            public Layout(RenderLayoutManager layoutManager, LayoutSceneMetaData layoutData)
            {
                this.layoutManager = layoutManager;
                this.layoutData = layoutData;
                // The layout is built channel by channel; every channel gets its own handle.
                this.sceneHandles = new ISceneHandle[layoutManager.ChannelCount];
                for (int pi = 0; pi < layoutManager.ChannelCount; pi++)
                {
                    if (this.layoutData == null)
                    {
                        this.isNone = true;
                        // A separate generated default scene is ingested for each channel.
                        this.sceneHandles[pi] = VSceneGenerator.GetDefaultLayout(this.layoutManager.rendererSceneUser);
                        this.sceneHandles[pi].Scene.CreateLayoutSceneAbsTree();
                    }
                    else
                    {
                        bool found = false;
                        // An already open designer scene with the same identity is reused instead
                        // of being loaded again, if the test below allows it.
                        foreach (SceneHandle sh in SceneUserBase.GetAllScenes(SceneUserType.Designer, true))
                        {
                            if (sh.Identity == this.layoutData.SceneIdentity)
                            {

                                // Masking out the thumbnail renderer bit means a handle used only
                                // by the thumbnail renderer, or by no one, gives 0 and qualifies;
                                // any other user flag rejects it. A handle whose port is not
                                // controllable is also rejected.
                                if (((sh.UsedBy & ~SceneUserType.DesignerThumbnailRenderer) == 0 //we can also use users that have not even completed loading
                                     ) && (sh.Port == null || sh.Port.Controllable))
                                {
                                    // Detaches the scene from the port that currently shows it
                                    // before the layout takes the handle over.
                                    if (sh.Port != null) sh.Port.SetCurrentScene(layoutManager.renderer, null);
                                    this.sceneHandles[pi] = sh;
                                    this.layoutManager.rendererSceneUser.UseScene(this.sceneHandles[pi]);
                                    found = true;
                                    break;
                                }
                            }
                        }
                        if (!found)
                        {
                            // No reusable handle was found, so the scene is loaded from the URI
                            // derived from its identity.
                            Uri u = SceneUserBase.GetSceneUri(layoutData.SceneIdentity);
                            this.sceneHandles[pi] = this.layoutManager.rendererSceneUser.LoadScene(u, this.layoutManager.renderer.UriManager);
                        }
                        this.sceneHandles[pi].Scene.CreateLayoutSceneAbsTree();
                    }

                    // Records on the handle which channel of the layout it serves; Dispose and
                    // InjectSceneAsDefaultLayout reset this to null.
                    this.sceneHandles[pi].LayoutChannelIndex = pi;
                    // Only channel 0 is hooked, so the port list and port events always come from
                    // the channel 0 scene.
                    if (pi == 0) HookSceneHandle(this.sceneHandles[pi].Scene);
                }

                // Every layout subscribes to the shared scene user's event; the handler filters
                // down to this layout's channel 0 handle.
                this.layoutManager.rendererSceneUser.LayoutSceneEvent += new SceneEventHandler(rendererSceneUser_LayoutSceneEvent);
            }

            public void InjectSceneAsDefaultLayout(ISceneHandle customLayout, int channelIndex)
            {
                // An out-of-range channel is ignored; otherwise the previous handle is released
                // and unmarked before the new one takes its slot.
                if (channelIndex >= 0 && channelIndex < this.layoutManager.ChannelCount)
                {
                    if (this.sceneHandles[channelIndex] != null)
                    {
                        this.layoutManager.rendererSceneUser.ReleaseScene(this.sceneHandles[channelIndex]);
                        this.sceneHandles[channelIndex].LayoutChannelIndex = null;
                    }
                    this.sceneHandles[channelIndex] = customLayout;
                    customLayout.LayoutChannelIndex = channelIndex;
                    // Replacing channel 0 rehooks the ports, which also triggers a full
                    // port-change notification.
                    if (channelIndex == 0) HookSceneHandle(this.sceneHandles[channelIndex].Scene);
                }
            }

            void OnPortsChanged(bool namesOrBindingsOnly)
            {
                // The manager ignores this when the layout is not the current one.
                this.layoutManager.NotifyPortsChanged(this, namesOrBindingsOnly);
            }

            #region IDisposable Members

            public void Dispose()
            {
                // Unuses every channel handle and clears its channel index, unsubscribes from the
                // scene user, then unhooks the ports.
                if (this.sceneHandles != null)
                {
                    foreach (ISceneHandle sh in this.sceneHandles)
                    {
                        this.layoutManager.rendererSceneUser.UnuseScene(sh);
                        sh.LayoutChannelIndex = null;
                    }
                }
                this.layoutManager.rendererSceneUser.LayoutSceneEvent -= new SceneEventHandler(rendererSceneUser_LayoutSceneEvent);

                // Unhooking with null removes all port subscriptions and empties the port list,
                // then reports a full port change.
                HookSceneHandle(null);
            }

            void HookSceneHandle(VScene scene)
            {
                // The lock serializes rebuilding the port list with the manager's readers, which
                // lock the manager object; both use lock(this), each on its own object.
                lock (this)
                {
                    if (layoutScene != null)
                    {
                        layoutScene.ScenePorts.CollectionModified -= new EventHandler(ScenePorts_CollectionModified);
                        foreach (IScenePort p in ports)
                        {
                            if (p is IVComponent)
                            {
                                ((IVComponent)p).NameChanged -= new EventHandler(Layout_NameChanged);
                                ((IVComponent)p).Sources.Modified -= new EventHandler(PortBindingSources_Modified);
                            }
                        }
                        ports.Clear();
                    }

                    layoutScene = scene;

                    if (layoutScene != null)
                    {
                        // Counts controllable ports so that a layout with none can be reported.
                        int found = 0;
                        foreach (IScenePort p in layoutScene.ScenePorts)
                        {
                            if (p is IVComponent)
                            {
                                ((IVComponent)p).NameChanged += new EventHandler(Layout_NameChanged);
                                ((IVComponent)p).Sources.Modified += new EventHandler(PortBindingSources_Modified);
                            }

                            ports.Add(p);
                            if (p.Controllable)
                                found++;
                        }

                        // The warning is logged only for a valid scene that is not being disposed,
                        // so a scene that is being torn down does not produce a spurious warning.
                        if ((layoutScene.SceneHandle != null) && (found == 0) && layoutScene.SceneHandle.SceneValid && !layoutScene.SceneHandle.Scene.IsDisposing)
                            VLog.Warning(SR.LayoutScene_Module, String.Format(SR.E20033, Name, layoutScene.SceneHandle.Identity), VPopup.DesignOnly);

                        layoutScene.ScenePorts.CollectionModified += new EventHandler(ScenePorts_CollectionModified);
                    }
                }

                // Raised outside the lock as a full change, which makes the manager pick the
                // current port again from the rebuilt list.
                OnPortsChanged(false);
            }

            void ScenePorts_CollectionModified(object sender, EventArgs e)
            {
                // Any change to the port collection rebuilds the list from the channel 0 handle's
                // current scene, whichever scene raised the event.
                HookSceneHandle(sceneHandles[0].Scene);
            }

            void Layout_NameChanged(object sender, EventArgs e)
            {
                // A name change only changes port names, so the manager raises just
                // PortNamesChanged and keeps the current port.
                OnPortsChanged(true);
            }

            void PortBindingSources_Modified(object sender, EventArgs e)
            {
                OnPortsChanged(true);
            }

            void rendererSceneUser_LayoutSceneEvent(SceneEventType eventType,
                ISceneHandle scene, ISceneUser user, object data, object data2)
            {
                // Events for any handle other than this layout's channel 0 handle are ignored.
                if (scene != sceneHandles[0])
                    return;
                switch (eventType)
                {
                    case SceneEventType.SceneUnused:
                    case SceneEventType.SceneDisposing:
                        break;

                    case SceneEventType.SceneInstanceChanged:
                        {
                            // The handle now holds a new scene instance, so subscriptions move to
                            // that scene and the port list is rebuilt.
                            HookSceneHandle(sceneHandles[0].Scene);
                            break;
                        }
                }
            }
            #endregion
        }

        public event EventHandler LayoutNamesChanged;
        public string[] LayoutNames
        {
            // Names in list order, with the default layout first; after Dispose the list is null
            // and an empty array is returned.
            get
            {
                lock (this)
                {
                    List<string> names = new List<string>();
                    if (this.layouts != null)
                    {
                        foreach (Layout l in this.layouts)
                            names.Add(l.Name);
                    }
                    return names.ToArray();
                }
            }
        }
        void OnLayoutNamesChanged()
        {
            if (LayoutNamesChanged != null)
                LayoutNamesChanged(this, EventArgs.Empty);
        }

        public event EventHandler LayoutIndexChanged;
        void OnLayoutIndexChanged()
        {
            // SceneUserBase is notified before the LayoutIndexChanged subscribers run.
            SceneUserBase.NotifyUndefined(typeof(RenderLayoutManager));

            if (LayoutIndexChanged != null)
                LayoutIndexChanged(this, EventArgs.Empty);
        }

        public ISceneHandle GetCurrentLayoutScene() { return GetCurrentLayoutScene(0); }

        public ISceneHandle GetCurrentLayoutScene(int channelIndex)
        {
            // Returns null when there is no current layout, the channel is out of range or the
            // handle is not valid.
            lock (this)
            {
                if (currentLayout == null) return null;

                var lsh = currentLayout.GetSceneHandle(channelIndex);
                if (lsh == null || !lsh.SceneValid) return null;


                return lsh;
            }
        }

        public event EventHandler PortNamesChanged;
        public string[] PortNames
        {
            get
            {
                // Port names of the current layout, in port order, so that array index equals port
                // index.
                lock (this)
                {
                    List<string> names = new List<string>();
                    if (currentLayout != null && currentLayout.ports != null)
                    {
                        foreach (IScenePort p in currentLayout.ports)
                            names.Add(p.Name);
                    }
                    return names.ToArray();
                }
            }
        }
        void OnPortNamesChanged()
        {
            if (PortNamesChanged != null)
                PortNamesChanged(this, EventArgs.Empty);
        }

        public bool IsPortControllable(int index)
        {
            lock (this)
            {
                // True only for an existing port of the current layout that is controllable.
                if (
                    currentLayout == null ||
                    index < 0 || index >= currentLayout.ports.Count ||
                    !currentLayout.ports[index].Controllable) return false;
                return true;
            }
        }

        public event EventHandler PortIndexChanged;
        /// <summary>
        /// Current port selection; SetCurrentPort keeps these three fields consistent.
        /// </summary>
        IScenePort currentPort;
        int currentPortIndex;
        /// <summary>
        /// When null, currentPortIndex indexes the current layout's ports; otherwise it indexes the
        /// ports of the scene with this instance ID.
        /// </summary>
        string currentPortScene; //can be null

        public IScenePort Port { get { return currentPort; } }
        public int PortIndex { get { return currentPortIndex; } }
        public string PortScene { get { return currentPortScene; } }

        void OnPortIndexChanged()
        {
            if (PortIndexChanged != null)
                PortIndexChanged(this, EventArgs.Empty);
        }

        #region IDisposable Members

        public void Dispose()
        {
            // Disposes the scene user, drops the layout collections and clears every event field,
            // which detaches all subscribers.
            if (this.rendererSceneUser != null) this.rendererSceneUser.Dispose();
            this.rendererSceneUser = null;

            layouts = null;
            layoutByID = null;
            currentLayout = null;
            currentPort = null;
            LayoutIndexChanged = null;
            LayoutNamesChanged = null;
            PortIndexChanged = null;
            PortNamesChanged = null;
        }

        public void SetScene(ISceneHandle sceneHandle)
        {
            // Uses the current port selection as the target.
            SetScene(sceneHandle, currentPortIndex, currentPortScene);
        }

        delegate void SetScene_(ISceneHandle sceneHandle, int portIndex, string portScene);
        public void SetScene(ISceneHandle sceneHandle, int portIndex, string portScene)
        {
            // Calls from other threads are run on the constructing thread through Control.Invoke,
            // which blocks the caller until that run completes.
            if (!mainThread)
            {
                syncControl.Invoke(
                    new SetScene_(SetScene), new object[] { sceneHandle, portIndex, portScene });
                return;
            }
            IScenePort sp = null;
            if (portScene == null)
            {
                if (currentLayout == null) return;
                if (portIndex < 0 || portIndex >= currentLayout.ports.Count) return;
                sp = currentLayout.ports[portIndex];
            }
            else //portScene not null
            {
                int x;
                // A scene that is not found or not valid falls back to the current layout's
                // channel 0 scene.
                ISceneHandle newSceneHandle = SceneUserBase.FindScene(portScene, out x);
                if ((newSceneHandle == null) || !newSceneHandle.SceneValid)
                {
                    if (currentLayout == null) return;
                    newSceneHandle = currentLayout.GetSceneHandle(0);
                }

                // An out-of-range port index, or an entry that is not an IScenePort, leaves
                // everything unchanged.
                if (portIndex < 0 || portIndex >= newSceneHandle.Scene.ScenePorts.Count) return;
                sp = newSceneHandle.Scene.ScenePorts[portIndex] as IScenePort;
            }

            if (sp == null) return;

            // When the port already shows this scene, it is only activated again if it is
            // controllable.
            if (sceneHandle == sp.GetCurrentScene())
            {
                if (sp.Controllable)
                    sp.Activate(renderer);
                return;
            }

            // Ports that are not controllable are never given a new scene.
            if (sp.Controllable)
            {
                sp.SetCurrentScene(renderer, sceneHandle);
                sp.Activate(renderer);
            }
        }


        /// <summary>
        /// True only on the thread that constructed a manager; every other thread sees false.
        /// </summary>
        [ThreadStatic]
        private static bool mainThread = false;
        public void Initialize(LayoutSceneMetaData[] layoutData, bool designMode)
        {
            // Must run on the constructing thread; unlike the setters, it throws here instead of
            // marshalling.
            if (!mainThread)
            {
                throw new InvalidOperationException("invalid call to LayoutManager Initialize");
            }
            List<Layout> newLayouts = new List<Layout>();
            Dictionary<Guid, Layout> newLayoutByID = new Dictionary<Guid, Layout>();
            // The default layout is moved to the new list first, so it is never disposed by the
            // cleanup below.
            newLayouts.Add(layouts[0]); //keep default layout
            layouts.RemoveAt(0);
            if (layoutData != null && designMode)
            {
                for (int i = 0; i < layoutData.Length; i++)
                {
                    Layout l = null;
                    Guid defID = layoutData[i].ID;
                    // A layout whose metadata ID is already known is carried over with updated
                    // metadata; taking it out of the old collections keeps it from being disposed
                    // below.
                    if (layoutByID.TryGetValue(defID, out l))
                    {
                        layoutByID.Remove(defID);
                        layouts.Remove(l);
                        l.SetLayoutData(layoutData[i]);
                    }
                    else
                    {
                        // A layout that cannot be built is logged without a popup and replaced by
                        // the default layout.
                        try
                        {
                            l = new Layout(this, layoutData[i]);
                        }
                        catch (Exception ex)
                        {
                            l = null;
                            VLog.Error(SR.LayoutScene_Module, SR.E20031, ex, VPopup.Never);
                        }
                    }
                    if (l != null)
                    {
                        newLayouts.Add(l);
                        newLayoutByID[defID] = l;
                    }
                    else
                    {
                        // if layoutData[i] was an invalid layout scene, then put the None layout in its place.
                        // Don't bother to check if layouts[0] is OK here. It should be fine, since it was fine in the last iteration / before we entered the loop
                        newLayouts.Add(newLayouts[0]);
                        newLayoutByID[defID] = newLayouts[0];
                    }
                }
            }
            layoutByID.Clear();
            // Only layouts that were not carried over remain in the old list at this point, and
            // each is disposed.
            foreach (Layout l in layouts)
            {
                if (l == newLayouts[0])
                    continue;
                if (currentLayout == l)
                {
                    // Clearing currentLayout stops SetCurrentLayout from reading ports of a layout
                    // that has been disposed.
                    currentLayout = null;
                }
                l.Dispose();
            }

            layouts = newLayouts;
            layoutByID = newLayoutByID;

            // With the default plus three configured layouts, Count is 4 and the valid indices are
            // 0 to 2; a stored index of 3 resets to -1.
            if (currentLayoutIndex >= layouts.Count - 1)
                currentLayoutIndex = -1;

            OnLayoutNamesChanged();
            // Forced, so the current layout is applied again even when the index did not change.
            SetCurrentLayout(currentLayoutIndex, true);


        }

        Control syncControl = null;

        void NotifyPortsChanged(Layout layout, bool namesOrBindingsOnly)
        {
            // Port changes from layouts that are not current are ignored.
            if (currentLayout != layout)
            {
                return;
            }
            if (!namesOrBindingsOnly)
            {
                // A full change selects the same port index again with force; SetCurrentPort
                // clamps it if the list became shorter.
                SetCurrentPort(currentPortIndex, null, true);
            }
            else
            {
                OnPortNamesChanged();
            }
        }

        delegate void SetCurrentLayout_(int layoutIndex, bool force);
        void SetCurrentLayout(int layoutIndex, bool force)
        {
            // Calls from other threads are marshalled to the constructing thread, which blocks
            // until the switch is done.
            if (!mainThread)
            {
                syncControl.Invoke(
                    new SetCurrentLayout_(SetCurrentLayout), new object[] { layoutIndex, force });
                return;
            }

            // Any index outside 0 to layouts.Count - 2 maps to -1; for example, with two
            // configured layouts, an index of 5 selects the default.
            if (layoutIndex < 0 || layoutIndex >= layouts.Count - 1)
                layoutIndex = -1;

            // The object comparison also catches a layout that Initialize replaced while its index
            // stayed the same.
            if (force || currentLayoutIndex != layoutIndex || currentLayout != layouts[layoutIndex + 1])
            {
                // The scenes shown on controllable ports of the outgoing layout are collected so
                // that they can be put back on the new layout.
                List<ISceneHandle> reusePorts = new List<ISceneHandle>();
                if (currentLayout != null)
                {
                    foreach (IScenePort p in currentLayout.ports)
                    {
                        if (p.Controllable)
                        {
                            ISceneHandle sceneHandle = p.GetCurrentScene();
                            if (sceneHandle != null)
                            {
                                reusePorts.Add(sceneHandle);
                            }
                        }
                    }
                }

                currentLayout = layouts[layoutIndex + 1];
                currentLayoutIndex = layoutIndex;

                SceneUserBase.NotifyUndefined(typeof(RenderLayoutManager));


                List<int> setPorts = new List<int>();
                foreach (ISceneHandle sh in reusePorts)
                {
                    // A scene goes back to the port matching its PortOrdinal; for example, ordinal
                    // 2 lands on port 2 only if the new layout has at least three ports and port 2
                    // is controllable. A second scene with ordinal 2 is skipped.
                    int reusePortsIndex = sh.PortOrdinal;
                    if (reusePortsIndex >= 0 && reusePortsIndex < currentLayout.ports.Count
                        && currentLayout.ports[reusePortsIndex].Controllable && !setPorts.Contains(reusePortsIndex))
                    {
                        setPorts.Add(reusePortsIndex);
                        currentLayout.ports[reusePortsIndex].SetCurrentScene(renderer, sh);
                        currentLayout.ports[reusePortsIndex].Activate(renderer);
                    }
                }

                // The renderer gets one render item per channel, each taken from that channel's
                // layout scene.
                int channelCount = MachineManager.LocalInternal.PipeCount;
                IRenderItem[] currentRenderItems = new IRenderItem[channelCount];
                for (int i = 0; i < channelCount; ++i)
                {
                    currentRenderItems[i] = currentLayout.GetSceneHandle(i).Scene;
                }
                renderer.SetCurrentRenderItems(currentRenderItems);

                OnLayoutIndexChanged();
                OnPortNamesChanged();
                // Without a port scene, the same port index is selected again; a port selected in
                // another scene resets to port 0 of the new layout.
                if (currentPortScene == null)
                    SetCurrentPort(currentPortIndex, null, true);
                else
                    SetCurrentPort(0, null, true);

                // Warns once if any ScenePort with ordinal 0 is locked; the port name is quoted
                // when it has one.
                foreach (var port in currentLayout.ports)
                {
                    if (port.Ordinal != 0)
                        continue;
                    if (!(port is ScenePort))
                        continue;
                    if (((ScenePort)port).Lock)
                    {
                        string portname = string.IsNullOrEmpty(port.Name) ? "" : String.Format("'{0}' ", port.Name);
                        VLog.Warning(SR.LayoutScene_Module, String.Format(SR.E20032, portname)
                            , VPopup.DesignOnly);
                        break;
                    }
                }
            }

        }


        public void SetCurrentPort(IScenePort port)
        {
            // Only ports that are IVComponents sited on a VScene are handled; layout ports are
            // selected by index alone, other ports together with their scene's instance ID.
            if (!(port is IVComponent))
                return;
            VScene scene = ((IVComponent)port).Site as VScene;
            if (scene != null)
                if (IsLayoutScene(scene.SceneHandle.InstanceId))
                    SetCurrentPort(port.Ordinal, null, false);
                else
                    SetCurrentPort(port.Ordinal, scene.SceneHandle.InstanceId, false);
        }

        delegate void SetCurrentPort_(int portIndex, string sceneID, bool force);
        public void SetCurrentPort(int portIndex, string sceneID, bool force)
        {
            // Calls from other threads are marshalled to the constructing thread.
            if (!mainThread)
            {
                syncControl.Invoke(
                    new SetCurrentPort_(SetCurrentPort), new object[] { portIndex, sceneID, force });
                return;
            }
            IScenePort p = null;

            if (sceneID == null)
            {
                if (currentLayout == null) return;
                // The index is clamped to the last port, so 5 with three ports becomes 2; with no
                // ports it becomes -1 and the call returns.
                if (portIndex >= currentLayout.ports.Count) portIndex = currentLayout.ports.Count - 1;
                if (portIndex < 0) return;

                p = currentLayout.ports[portIndex];
            }
            else
            {
                int x;
                ISceneHandle sceneHandle = SceneUserBase.FindScene(sceneID, out x);
                if ((sceneHandle == null) || !sceneHandle.SceneValid) return;

                // An ID of a layout scene resolves to the current layout's channel 0 scene, but
                // sceneID itself is stored as given.
                if (sceneHandle.IsLayoutScene)
                {
                    if (currentLayout == null) return;
                    sceneHandle = currentLayout.GetSceneHandle(0);
                }

                if (portIndex < 0 || portIndex >= sceneHandle.Scene.ScenePorts.Count)
                    return;

                p = sceneHandle.Scene.ScenePorts[portIndex] as IScenePort;
            }

            if (p == null) return;

            // Without force, nothing is raised when the same port is already selected at the same
            // index.
            if (force || currentPortIndex != portIndex || currentPort != p)
            {
                currentPort = p;

                currentPortIndex = portIndex;
                currentPortScene = sceneID;
                OnPortIndexChanged();
            }
        }

        #endregion

        public void InjectSceneAsDefaultLayout(ISceneHandle customLayout, int channelIndex)
        {
            // The manager's scene user takes its own use of the handle before it is placed into
            // the default layout.
            this.rendererSceneUser.UseScene(customLayout);
            this.layouts[0].InjectSceneAsDefaultLayout(customLayout, channelIndex);
            if (customLayout.IsLayoutScene)
                customLayout.Scene.TransfereAbsTreeFromManager(false);
            customLayout.Scene.CreateLayoutSceneAbsTree();

            // Switches to the default layout with force, so the injected scene reaches the
            // renderer at once.
            this.SetCurrentLayout(-1, true);
        }

        // Better name would be "Run CUE Template On Port"
        internal IActionProcessor FIT_CueTemplate(int portIndex, object data, bool jump, bool release, double timeoutSecs)
        {
            // Starts the template cue on a controllable port of the current layout and blocks
            // until the action processor reports a take, throwing on every failure.
            IScenePort p = null;

            if (currentLayout == null)
                throw new Exception("no current layout scene");

            if (portIndex < 0 || portIndex >= currentLayout.ports.Count)
                throw new Exception("invalid port index");

            p = currentLayout.ports[portIndex];

            if (p == null)
                throw new Exception("invalid port");

            if (!p.Controllable)
                throw new Exception("port not controllable");

            Zalrafen.Remoting4.TransitionOptions opt = Zalrafen.Remoting4.TransitionOptions.None;
            // jump disables animations and recalls attributes only; release adds ReleaseOnEmpty.
            if (jump) opt |= Zalrafen.Remoting4.TransitionOptions.DisableAnimations | Zalrafen.Remoting4.TransitionOptions.RecallAttributesOnly;
            if (release) opt |= Zalrafen.Remoting4.TransitionOptions.ReleaseOnEmpty;

            Guid guid = Guid.NewGuid();
            IActionProcessor actionProcessor = p.Template(opt, data, guid);
            if (actionProcessor == null)
                throw new Exception("cue failed");

            p.ActivateActionProcessor(actionProcessor);

            // block until the CUE to the template scene is okay
            SpinWait spinWait = new SpinWait();
            Stopwatch sw = Stopwatch.StartNew();

            // With timeoutSecs of 2.5, the loop throws at the first check made after more than 2.5
            // seconds while CurrentTakeIndex is still negative; SpinWait spins first and later
            // yields the thread.
            while (actionProcessor.CurrentTakeIndex < 0)
            {
                if (sw.Elapsed.TotalSeconds > timeoutSecs)
                {
                    throw new Exception(string.Format("CUE timed out after {0} seconds.", timeoutSecs));
                }
                spinWait.SpinOnce();
            }

            return actionProcessor;
        }
    }
}
