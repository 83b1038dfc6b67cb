/*
 * Hosts a scene inside a port: the scene's URI sits in the bindable Scene property, and the port
 * loads it either synchronously or asynchronously and then activates the resulting module.
 * ValidateComponent2 is driven by invalidation groups. Group A compares Scene with the loaded
 * sceneUri and reloads when they differ. Group Z polls asynchronous progress and status and, on
 * Ready, sets, prepares and activates the module. Group C fires Loaded or Failed after a
 * synchronous load. A binding on Scene, or Lock, makes the port non-controllable, so
 * UpdateSceneUri leaves Scene alone. Serialize and Deserialize must keep the same field order, and
 * the AnimationControl interface property is created both in the constructor and after final
 * deserialization.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Design;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.MetaData;
using Zalrafen.Remoting2;
using Zalrafen.Remoting4;
using Zalrafen.Kernel.Animation;


namespace Zalrafen.Kernel.Sys {
  // Nodes: the kernel's node resource strings, not the namespace Zalrafen.Kernel.Nodes.
  using Nodes = Zalrafen.Kernel.MetaData.Nodes;
  using RenderToDiskState = Zalrafen.Kernel.Gfx.VRender2DiskState;
    [CustomVerbs("Zalrafen.Designer.Wizards.ScenePortCV, Zalrafen.Designer", typeof(ICustomVerbs))]
    [Zalrafen.Kernel.MetaDataAttribute]
    public class ScenePort : ScenePortBase, IUriLoader, IManagedCategories {

        [VBindable, Category("Scene"), DefaultValue(null), Sort(0, 0), Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor)),
        Zalrafen.Kernel.IO.DataPool(DataPoolEx.Local) ]
        public Uri Scene {
            get { return _Scene.Value; }
            set { _Scene.SetValue(value); }
        }
        /// <summary>
        /// Given groups A and Z in the constructor and again in OnDeserialization;
        /// ValidateComponent2 treats group A as the cue to compare this value with sceneUri.
        /// </summary>
        protected VUri _Scene;

        /// <summary>
        /// Exposes the VUri wrapper itself, with its binding and group, rather than just its value.
        /// </summary>
        internal VUri SceneProperty { get { return _Scene; } }

        // Switch between Async and Sync
        [VBindable, Category("Scene"), DefaultValue(false), Sort(3, 0)]
        public bool LoadAsync {
            get {
                return _LoadAsync.Value;
            }
            set {
                // The value is stored in loadAsync as well, and the constructor uses that field as
                // the initial value of _LoadAsync.
                loadAsync = value;
                _LoadAsync.SetValue(loadAsync);
            }
        }
        protected VBoolean _LoadAsync;


        [VBindable(VBindableSupport.None), Category("Scene"), DefaultValue(false), Sort(2, 0)]
        public bool Lock { 
            // A bound Scene reports as locked even when _Lock is false, and a missing _Lock reads
            // as false.
            get {
                if (_Scene != null && _Scene.Binding != null)
                    return true;
                if (_Lock == null)
                    return false;
                return _Lock.Value;
            } 
            set {
                _Lock.SetValue(value);
                SceneUserBase.NotifyUndefined(this);
            }
        }
        protected VBoolean _Lock;

        /// <summary>
        /// Adds Locked whenever Lock is true, so a port whose Scene is bound is flagged Locked too.
        /// </summary>
        public override PortFlags PortFlags {
            get {
                PortFlags flags = base.PortFlags;
                if (Lock)
                    flags |= PortFlags.Locked;
                return flags;
            }
        }

        [VCategory("Scene")]
        public override bool Blocked {
            get { return base.Blocked; }
            set {
                base.Blocked = value;
                SceneUserBase.NotifyUndefined(this);
            }
        }

        /// <summary>
        /// The handler name "ValidateIfBlocked_Invoked" is passed as a string here and in
        /// OnDeserialization, so the method must keep that name.
        /// </summary>
        private VStaticMethod _ValidateIfBlocked = null;
        private VStaticEvent _ValidatedWhileBlocked;

        [Sort(4, 0), Category("Scene"),
        Description("If the port is blocked (zero alpha or manually blocked) the loaded scene is forced to validate its property changes.")]
        protected void ValidateIfBlocked_Invoked(object sender, EventArgs e) {
            // Sets only the inherited forceSceneValidation flag; nothing is validated here.
            forceSceneValidation = true;
        }

        protected override void OnValidatedWhileBlocked() {
	        // The event is queued before the base handling runs.
	        _ValidatedWhileBlocked.EnqueueFire(EventArgs.Empty);
            base.OnValidatedWhileBlocked();
        }


        [VBindable, Browsable(false)]
        public override bool Inactive {
            get { return base.Inactive; }
            set { base.Inactive = value; }
        }

        #region Load/Validate Status

        [VBindable(VBindableSupport.Source), Category("Scene Status")]
        public float Progress {
            get { return _Progress.Value; }
        }
        /// <summary>
        /// Holds a percentage: the raw progress from GetLoadValidateProgress is multiplied by 100
        /// before it is stored here, and the value is reset to 0 on a new URI and after
        /// deserialization.
        /// </summary>
        protected VSingle _Progress;

        private VStaticEvent _Loaded;
        private VStaticEvent _Failed;

        #endregion

        #region CTor

        /// <summary>
        /// Creates every V-property with its binding groups and marks the scene-related ones as
        /// favored. The exact type check means every type except VSlideScenePort gets the
        /// AnimationControl interface here, including subclasses of ScenePort.
        /// </summary>
        public ScenePort(VSite site, string name)
            : base (site, name) {
            _Scene = new VUri(Zalrafen.Kernel.CModel.BGroup.A | Zalrafen.Kernel.CModel.BGroup.Z, this);
            _Lock = new VBoolean(Zalrafen.Kernel.CModel.BGroup.None, this, false);
            _LoadAsync = new VBoolean(Zalrafen.Kernel.CModel.BGroup.A, this, loadAsync);
            _ValidateIfBlocked = new VStaticMethod(Zalrafen.Kernel.CModel.BGroup.A, this, "ValidateIfBlocked", "ValidateIfBlocked_Invoked");
            _Progress = new VSingle(Zalrafen.Kernel.CModel.BGroup.z, this, 0);
            _Loaded = new VStaticEvent(Zalrafen.Kernel.CModel.BGroup.d, this, "Loaded", "Scene Status");
            _Failed = new VStaticEvent(Zalrafen.Kernel.CModel.BGroup.d, this, "Failed", "Scene Status");
            _ValidatedWhileBlocked = new VStaticEvent(Zalrafen.Kernel.CModel.BGroup.a, this, "ValidatedWhileBlocked", "Scene Status");
            _Scene.Favored = true;
            _Lock.Favored = true;
            _LoadAsync.Favored = true;
            _Blocked.Favored = true;
            if (GetType() != typeof(VSlideScenePort)) CreateAnimationControlInterface();
        }

        /// <summary>
        /// Returns early when an AnimationControl descriptor already wraps a
        /// VController&lt;IAnimationController&gt;, so calling it from both the constructor and
        /// OnFinalDeserialization adds the property at most once. The controller starts
        /// disconnected as a fixed input interface.
        /// </summary>
        protected void CreateAnimationControlInterface() {
            PropertyDescriptor pd = Properties["AnimationControl"];
            if (pd is VPortInterfacePropertyDescriptor && ((VPortInterfacePropertyDescriptor)pd).VProperty is VController<IAnimationController>) return;
            var acontroller = new VController<IAnimationController>(Zalrafen.Kernel.CModel.BGroup.Z | Zalrafen.Kernel.CModel.BGroup.IFC, this, null);
            var prop = new VPortInterfacePropertyDescriptor("AnimationControl", this, acontroller);
            prop.ExposeAttributes = new ExposeAttributes { Name = "AnimationControl", Use_Name = true,
                Category = "Animation", Use_Category = true,
                Description = Nodes.ScenePort_Exposed_Animation_Tooltip, Use_Description = true,
                TabName = "*", Use_TabName = true,
            };
            acontroller.SetInterfaceMemberData(VInterfaceMemberStatus.Disconnected, VInterfaceMemberType.PropertyInput, typeof(IAnimationController));
            acontroller.SetDisconnectStatus();
            acontroller.IsFixedInterface = true;
            Properties.Add(prop);
        }

        #endregion

        #region IDisposable Pattern

        protected override void Dispose(bool disposing) {
            // The module is released only on an explicit Dispose, not on a finalizer pass.
            if (disposing) UnsetModule();
            base.Dispose(disposing);
        }

        #endregion

        #region Serialization
        protected override void Serialize(ISerializer serializer, StreamingContext context) {
            base.Serialize(serializer, context);
            // The field order written below must match the reads in Deserialize exactly, and the
            // version number gates which fields a reader expects.
            serializer.WriteVersion(3);
            // Do not write scene URI for locked ports if we are building a lockedportsonly package
            if (context.Context is PublishContext && ((PublishContext)context.Context).Options == PublishOptions.LockedPortsOnly && !Lock) { 
               rememberValue = _Scene.Value;
               _Scene.Value = null;
               serializer.Finished += new EventHandler(serializer_Finished);
            }
            serializer.Write(_Scene);
            serializer.Write(_Lock);
            serializer.Write(_LoadAsync);
            serializer.Write(_Progress);
            serializer.Write(_Loaded);
            serializer.Write(_Failed);
            // Read back into the unused local obsolete in Deserialize; dropping it would shift
            // every later field.
            serializer.Write(false); // backwards compatibility ... do not delete
            serializer.Write(_ValidateIfBlocked);
            serializer.Write(_ValidatedWhileBlocked);
        }

	    /// <summary>
	    /// Holds the scene URI only between Serialize and the serializer's Finished event.
	    /// </summary>
	    private Uri rememberValue;
    	                                                    
        private void serializer_Finished(object sender, EventArgs e) {
            _Scene.Value = rememberValue;
            rememberValue = null;
            ((ISerializer)sender).Finished -= new EventHandler(serializer_Finished);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context) {
            base.Deserialize(deserializer, context);
            byte version = deserializer.ReadVersion(3);
            // The stream version is stored as late data under "ScenePortVersion" for processing
            // after the object graph is read.
            deserializer.AddLateData(this, "ScenePortVersion", version);
            _Scene = (VUri)deserializer.ReadObject();
            _Lock = (VBoolean)deserializer.ReadObject();
            _LoadAsync = (VBoolean)deserializer.ReadObject();
            _Progress = (VSingle)deserializer.ReadObject();
            _Loaded = (VStaticEvent)deserializer.ReadObject();
            _Failed = (VStaticEvent)deserializer.ReadObject();
            bool obsolete = deserializer.ReadBoolean();
            // Version 1 streams lack these two fields, which then stay null until
            // OnDeserialization creates them.
            if(version >= 2) {
                _ValidateIfBlocked = (VStaticMethod)deserializer.ReadObject();
                _ValidatedWhileBlocked = (VStaticEvent)deserializer.ReadObject();
            }
        }

        protected override void OnDeserialization(object sender) {
            base.OnDeserialization(sender);
            // Progress never survives a load, and the binding groups are reapplied regardless of
            // the values that were stored.
            _Progress.SetValue(0);
            _Scene.SetBGroup(Zalrafen.Kernel.CModel.BGroup.A | Zalrafen.Kernel.CModel.BGroup.Z);
            _LoadAsync.SetBGroup(Zalrafen.Kernel.CModel.BGroup.A);
            if(_ValidateIfBlocked == null) {
                _ValidateIfBlocked  = new VStaticMethod(Zalrafen.Kernel.CModel.BGroup.A, this, "ValidateIfBlocked", "ValidateIfBlocked_Invoked");
                _ValidatedWhileBlocked = new VStaticEvent(Zalrafen.Kernel.CModel.BGroup.a, this, "ValidatedWhileBlocked", "Scene Status");
            }
        }

        protected override void OnFinalDeserialization(object sender, StreamingContext context) {
            base.OnFinalDeserialization(sender, context);
            // Unlike the constructor, this runs for VSlideScenePort too, and the early return in
            // CreateAnimationControlInterface avoids a duplicate.
            CreateAnimationControlInterface();
        }
        #endregion

        #region Component Members

        /// <summary>
        /// Set by LoadModule and read by the group C branch to choose between Loaded and Failed.
        /// </summary>
        private bool loadSucceeded;
        /// <summary>
        /// lastProgress and lastStatus hold the previous poll, so events and progress updates
        /// happen only on a change.
        /// </summary>
        private float lastProgress;
        private SceneStatus lastStatus;
        private Stopwatch stopWatch;

        protected override Zalrafen.Kernel.CModel.BGroup InputGroups {
            get {
                // Adds A, B, C and Z to the inherited input groups; ValidateComponent2 acts
                // directly on A, Z and C.
                return base.InputGroups | (BGroup.A | BGroup.B | BGroup.C) | BGroup.Z;
            }
        }

        protected override Zalrafen.Kernel.CModel.BGroup ValidateComponent2(VRenderer renderer, VDevice device, Zalrafen.Kernel.CModel.BGroup groups) {
            // Load Scene
            if ((groups & Zalrafen.Kernel.CModel.BGroup.A) != 0) {
                Uri newSceneUri = _Scene.Value;
                if (this.sceneUri == null && newSceneUri == null) {
                    // Do nothing ...
                } else if (this.sceneUri == null && newSceneUri != null || !this.sceneUri.Equals(newSceneUri)) {
                    _Progress.SetValue(0);
                    groups |= Zalrafen.Kernel.CModel.BGroup.z;
                    this.sceneUri = newSceneUri;
                    // Loads asynchronously only when LoadAsync is set and the renderer is not
                    // forcing synchronous validation.
                    bool isAsyncLoad = _LoadAsync.Value && !renderer.ForceSyncValidation;
                    // Timing happens only on the main thread, and the same stopwatch is reused
                    // across loads.
                    if (VRenderer.IsMainThread) {
                        if (stopWatch == null)
                            stopWatch = Stopwatch.StartNew();
                        else
                            stopWatch.Restart();
                    }

                    if (isAsyncLoad) {
                        LoadModuleAsync(this.sceneUri, renderer);
                    }
                    else if (LoadModule(this.sceneUri, renderer) && PrepareModule() && PrepareAbsTrees() && !__blocked) {
                        ActivateModule(renderer);
                    }
                    if (VRenderer.IsMainThread && !VRenderer.NoStallWarnings) {                        
                        var ms = stopWatch.Elapsed.TotalMilliseconds;
                        // Warns above 15 ms, for example at 40 ms. The warning is skipped in
                        // Battle mode, during render-to-disk or when NoStallWarnings is set.
                        if (ms > 15 && MachineManager.Local.Mode != MachineMode.Battle && MachineManager.LocalInternal.Renderer.RenderToDiskState == RenderToDiskState.Off)
                            VLog.Warning(this, String.Format("Scene {0} took {1:0}ms to load and may caused rendering stalls", this.sceneUri?.ToString() ?? "NULL", ms), VPopup.Never);
                    }       
                }
            }
            // Validate Async Scene Progress and Status
            if ((groups & Zalrafen.Kernel.CModel.BGroup.Z) != 0) {
                SceneStatus status;
                // lastProgress keeps the unscaled value for comparison, and only a change updates
                // Progress and adds group z.
                float progress = GetLoadValidateProgress(out status);
                if (progress != lastProgress) {
                    lastProgress = progress;
                    _Progress.SetValue(progress * 100f);
                    groups |= Zalrafen.Kernel.CModel.BGroup.z;
                }
                if (status != lastStatus) {
                    // lastStatus is updated before the asynchronous check, so a change seen off
                    // the main thread or during forced synchronous validation is recorded without
                    // firing events.
                    lastStatus = status;
                    if (_LoadAsync.Value && !renderer.ForceSyncValidation && VRenderer.IsMainThread) {
                        // Ready requires all Ready bits, while Error matches any Error bit.
                        if ((status & SceneStatus.Ready) == SceneStatus.Ready) {
                            _Loaded.EnqueueFire(EventArgs.Empty);
                            if (VRenderer.IsMainThread) {
                                if (stopWatch == null)
                                    stopWatch = Stopwatch.StartNew();
                                else
                                    stopWatch.Restart();
                            }

                            // SetModule first refreshes Scene from the scene handle through
                            // UpdateSceneUri, then the same prepare-and-activate chain as the
                            // synchronous path runs.
                            if (SetModule() && PrepareModule() && PrepareAbsTrees() && !__blocked) {
                                ActivateModule(renderer);
                            }
                            if (VRenderer.IsMainThread && !VRenderer.NoStallWarnings) {
                                var ms = stopWatch.Elapsed.TotalMilliseconds;
                                if (ms > 15 && MachineManager.Local.Mode != MachineMode.Battle && MachineManager.LocalInternal.Renderer.RenderToDiskState == RenderToDiskState.Off)
                                    VLog.Warning(this, String.Format("Scene {0} took {1:0}ms to activate and may caused rendering stalls", this.sceneUri?.ToString() ?? "NULL", ms), VPopup.Never);
                            }
                        } else if ((status & SceneStatus.Error) != 0) {
                            _Failed.EnqueueFire(EventArgs.Empty);
                            // A failed asynchronous load clears readyForConnection and drops the
                            // module.
                            readyForConnection = false;
                            UnsetModule();
                        }
                        groups |= Zalrafen.Kernel.CModel.BGroup.d;
                    }
                }
            }
            // Loaded/Failed Events
            if ((groups & Zalrafen.Kernel.CModel.BGroup.C) != 0) {
                // Runs after LoadModule has invalidated group C; Failed is fired only when a URI
                // was actually requested.
                if (loadSucceeded) {
                    lastProgress = 0;
                    _Loaded.EnqueueFire(EventArgs.Empty);
                } else {
                    // Set in unscaled units, so the next Z poll sees a different value and
                    // rewrites Progress.
                    lastProgress = 100; // Force Progress to 100 %
                    if(this.sceneUri != null)
                        _Failed.EnqueueFire(EventArgs.Empty);
                }
                groups |= Zalrafen.Kernel.CModel.BGroup.d;
            }
            return base.ValidateComponent2(renderer, device, groups);
        }

        /// <summary>
        /// Invalidates group C before loading, so each synchronous attempt reports its outcome
        /// through Loaded or Failed.
        /// </summary>
        protected override bool LoadModule(System.Uri uri, VRenderer renderer) {
            Invalidate(Zalrafen.Kernel.CModel.BGroup.C);
            if (base.LoadModule(uri, renderer)) {
                loadSucceeded = true;
            }
            else
                loadSucceeded = false;
            return loadSucceeded;
        }

        protected override bool UnsetModule(VRenderer renderer) {
            base.UnsetModule(renderer);
            module = null;
            moduleRI = null;
            // Raises the externals-modified handler after clearing module and moduleRI, so
            // dependents see the empty state.
            Module_ExternalsModified(this, EventArgs.Empty);
            return true;
        }

        protected override bool SetModule() {
            UpdateSceneUri();
            return base.SetModule();
        }

        public override void NotifySceneRenamed(ISceneHandle renamedSceneHandle) {
            if (renamedSceneHandle == this.sceneHandle) {
                UpdateSceneUri();
            }
            base.NotifySceneRenamed(sceneHandle);
        }

        /// <summary>
        /// Does nothing while the port is not Controllable. Otherwise it copies the handle's URI,
        /// or null, into both Scene and sceneUri. Keeping the two equal means the next group A pass
        /// sees no change and does not reload.
        /// </summary>
        private void UpdateSceneUri() {
            if (Controllable) {
                if (this.sceneHandle != null) {
                    if (this.sceneHandle.Uri != null) {
                        _Scene.SetValue(this.sceneHandle.Uri);
                        this.sceneUri = _Scene.Value;
                    }
                    else {
                        _Scene.SetValue(null);
                        this.sceneUri = null;
                    }
                }
                else {
                    _Scene.SetValue(null);
                    this.sceneUri = null;

                }
            }
        }

        public override bool Controllable {
            get {
                // A bound Scene or a set Lock makes the port non-controllable, and null wrappers
                // count as neither.
                if ((_Scene != null && _Scene.Binding != null) || ((_Lock != null) && (_Lock.Value)))
                    return false;
                return true;
            }
        }

        #region IAbsUser Members

        public bool BBDependantExists {
            get {
                return module != null && module.BBDependantExists;
            }
        }

        public AbsBBValidationType BBDependantType {
            get {
                if (module != null)
                    return module.BBDependantType;
                return AbsBBValidationType.None;
            }
        }

        #endregion

        #region IUriLoader

        /// <summary>
        /// Returns null when there is no URI, and also for an unlocked port in a locked-ports-only
        /// publish, matching Serialize. With a loaded module, it collects the URIs of the module's
        /// components and adds the scene URI.
        /// </summary>
        protected virtual Uri[] GetURIsInternal(UriManager uriManager, object context)
        {
            if (_Scene == null)
            {
                return null;
            }
            Uri uri = _Scene.Value;
            if (uri == null)
            {
                return null;
            }
            if (context is PublishContext && ((PublishContext)context).Options == PublishOptions.LockedPortsOnly && !Lock) {
                return null;
            }
            if (module != null)
            {
                UriCollection uris = uriManager.CreateUriCollection(module.Components, context);
                uris.Add(uri);
                return uris.ToArray();
            }
            return new Uri[] { uri };
        }

        Uri[] IUriLoader.GetURIs(UriManager uriManager, object context)
        {
            return GetURIsInternal(uriManager, context);
        }

        /// <summary>
        /// With test set, it only reports whether the URI can be replaced, which is false when
        /// Scene is bound. Otherwise it sets Scene and invalidates its groups (A and Z), so the
        /// next validation reloads.
        /// </summary>
        public bool SetNewUri(Uri newUri, Uri oldUri, bool test)
        {
            if (!test)
            {
                _Scene.SetValue(newUri);
                Invalidate(_Scene.BGroup);
            }
            else
            {
                if (_Scene.IsBound)
                    return false;
            }
            return true;
        }

        #endregion
        #endregion

        #region IManagedCategories

        [Localizable(false)]
        private static string[] SORTED = new string[] { "Scene" };

        public bool CanSort { get { return true; } }

        public virtual string[] GetSortedCats() { return SORTED; }

        public string[] GetDefaultCollapsed() { return null; }
        #endregion

        public override string GetToolTip() {
            // Shows the local path of the scene URI when one is set.
            if (_Scene.Value != null) return _Scene.Value.LocalPath;
            else return base.GetToolTip();
        }

        public override string HeDisplayName {
            // Appends the ordinal, while BaseHeDisplayName gives the unextended name.
            get { return ExtendWithOrdinal(base.HeDisplayName, Ordinal); }
        }

        public VModule InnerModule {
            // Null before a module is loaded and after UnsetModule.
            get { return module; }
        }

        public virtual string BaseHeDisplayName {
            get { return base.HeDisplayName; }
        }
    }
}
