/*
 * Keeps a named camera reference up to date for the owner of a VString: the name either names a
 * Camera node in the owner's layer or, when it starts with '@', an on-screen 3D layer. Validate
 * runs the lookup again when the name's bind group is flagged; Reference and Release move event
 * subscriptions between targets, and every change is reported through the update callback with
 * CameraResolverFlags. While a target is held, renames are written back into the VString, and
 * scene, parent and dispose events invalidate it. The path, camera-info and root queries then read
 * whichever target is held, following layer references into the referenced root.
 */
using System;
using System.Collections.Generic;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Basics;

namespace Zalrafen.Kernel.Layers
{
    class CameraResolver : IDisposable
    {
        /// <summary>
        /// Called with this resolver and the kind of change after the reference or the camera
        /// parameters change.
        /// </summary>
        Action<CameraResolver, CameraResolverFlags> updateAction;

        /// <summary>
        /// The bind group of the name value; Validate re-resolves only when this group is among the
        /// flagged groups.
        /// </summary>
        BGroup CameraNameBGroup;
        VString _CameraName;
        string CameraName { get { return _CameraName.Value; } set { _CameraName.SetValue(value); } }
        /// <summary>
        /// The owner of the name value; all log messages are raised against it and it is added as a
        /// slave node to a referenced layer.
        /// </summary>
        VLinkable owner;
        /// <summary>
        /// Only a container-root owner builds the full camera path and invalidates its camera abs
        /// group.
        /// </summary>
        bool isRoot;

        Camera camera;
        /// <summary>
        /// Nodes validated on every ValidatePathToCamera call; null until it is rebuilt after
        /// newCam is set, empty when building it failed.
        /// </summary>
        List<AbsNodeBase> _absPathToCamera;

        Layer3D layer3d;
        Layer3DRoot root3d; // layer3d.RootNode as a shortcut

        /// <summary>
        /// Is the reference resolved to an <see cref="Camera"/>? 
        /// If <c>false</c>, the reference may be resolved to a <see cref="Layer3DRoot"/>, though<br/>
        /// or may be unresolved entirely.
        /// </summary>
        public bool IsResolved { get { return this.camera != null; } }

        /// <summary>
        /// Is the reference resolved either to an <see cref="Camera"/> or to a <see cref="Layer3DRoot"/>?
        /// </summary>
        public bool IsAnyResolved { get { return this.camera != null || this.layer3d != null; } }

        /// <summary>
        /// Is the reference resolved to the specified <see cref="Camera"/>?
        /// </summary>
        public bool IsResolvedCamera(Camera camera) { return camera != null && System.Object.ReferenceEquals(camera, this.camera); }

        /// <summary>
        /// Subscribes to the static scene event, so the instance stays reachable from that event
        /// until Dispose is called.
        /// </summary>
        public CameraResolver(VString _CameraName, Action<CameraResolver, CameraResolverFlags> updateAction)
        {
            this.updateAction = updateAction;

            this._CameraName = _CameraName;
            this.CameraNameBGroup = this._CameraName.BGroup;
            this.owner = (VLinkable)this._CameraName.Owner;
            this.isRoot = this.owner is IVContainerRoot;

            SceneUserBase.SceneEvent += OnSceneEvent;
        }


        public void Dispose()
        {
            SceneUserBase.SceneEvent -= OnSceneEvent;
            Release();
        }

        /// <summary>
        /// Re-resolves when the name's group is flagged and the owner is enabled with abs nodes,
        /// otherwise drops the reference; a successful resolve also requests a fresh camera path.
        /// </summary>
        public void Validate(bool isEnabled, ref BGroup groups)
        {
            var absNodes = owner.AbsNodes;

            if ((groups & CameraNameBGroup) != 0)
            {
                if (isEnabled && absNodes != null)
                {
                    Resolve();
                    newCam = true;
                    _absPathToCamera = null;
                }
                else
                {
                    Release();
                }
            }

            // For a root owner holding a camera, a Z group change invalidates the camera group of
            // its abs nodes.
            if (groups.HasFlag(BGroup.Z) && isRoot)
            {
                if (this.camera != null && absNodes != null)
                {
                    absNodes.Invalidate(AbsGroup.Camera);
                }
            }
        }

        /// <summary>
        /// Each path ends in either Reference or Release, and the update callback only fires when
        /// the held target actually changed.
        /// </summary>
        private void Resolve()
        {
            var cam = this.CameraName;
            // An empty name or "(default)" means no explicit camera, so any held target is
            // released.
            if (string.IsNullOrWhiteSpace(cam) || cam == "(default)")
            {
                if (Release()) OnUpdateAction(CameraResolverFlags.RefChanged);
                return;
            }

            if (cam.StartsWith("@"))
            {
                string layerName = cam.Substring(1);

                Layer3D match = null;
                // Only 3D layers currently on screen for the owner are searched, which is why
                // layer show and hide events invalidate the name.
                var layers3d = LayerManager.GetOnScreen3DLayers(this.owner);
                if (layers3d != null)
                {
                    foreach (var layer in layers3d)
                    {
                        if (layer.Name == layerName)
                        {
                            // A duplicate layer name is only warned about; the first match is
                            // kept.
                            if (match != null) VLog.Warning(owner, string.Format(global::SR.E21005, cam), VPopup.Never);
                            else match = layer;
                        }
                    }
                }

                if (match != null)
                {
                    if (Reference(match)) OnUpdateAction(CameraResolverFlags.RefChanged);
                    return;
                }
                else VLog.Error(owner, string.Format(global::SR.E21006, cam), VPopup.Never);
            }
            else
            {
                Camera match = null;
                // Cameras are looked up in the owner's own layer, or, when the owner is a
                // Layer3DRef, in the layer it points to.
                var currentLayer3d = LayerManager.GetLayerForComponent(this.owner) as IVContainer;
                var ref3d = this.owner as Layer3DRef;
                if (ref3d != null) currentLayer3d = ref3d.GetResolvedLayer3D();
                if (currentLayer3d != null)
                {
                    var lroot = ((currentLayer3d as IVLinkableContainer)?.Root as VLinkable);
                    var cameras = LayerCameraDefault.GetAllCameraNodes(lroot);
                    foreach (var item in cameras)
                    {
                        if (item.Key != null && item.Key == cam)
                        {
                            // A duplicate camera name is only warned about; the first match is
                            // kept.
                            if (match != null) VLog.Warning(owner, string.Format(global::SR.E21007, cam), VPopup.Never);
                            else match = item.Value.Linkable as Camera;
                        }
                    }
                }
                if (match != null)
                {
                    if (Reference(match))
                        OnUpdateAction(CameraResolverFlags.RefChanged);
                    return;
                }
                else VLog.Error(owner, string.Format(global::SR.E21008, cam), VPopup.Never);
            }

            // A name that matched nothing is logged and ends with no reference held.
            if (Release()) OnUpdateAction(CameraResolverFlags.RefChanged);
        }

        /// <summary>
        /// Returns true when the target changed; the old target, camera or layer, is released
        /// first, so at most one of camera and layer3d is held at a time.
        /// </summary>
        private bool Reference(Camera cam)
        {
            if (!System.Object.ReferenceEquals(this.camera, cam))
            {
                this.Release();

                this.camera = cam;
                if (this.camera != null)
                {
                    this.camera.NameChanged += this.OnResolvedCameraNameChanged;
                    this.camera.ParentChanged += this.OnResolvedCameraParentChanged;
                    this.camera.CameraParamsChanged += this.OnResolvedCameraParamsChanged;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true when the target changed. A layer root that may not reference the layer is
        /// left with nothing held but still returns true, so the caller reports the dropped
        /// reference.
        /// </summary>
        private bool Reference(Layer3D layer)
        {
            if (!System.Object.ReferenceEquals(this.layer3d, layer))
            {
                this.Release();

                if (this.owner is Layer3DRoot && !((Layer3DRoot)this.owner).CanReferenceLayer(layer))
                {
                    VLog.Error(owner, global::SR.E21009, VPopup.Never);
                    return true;
                }

                this.layer3d = layer;
                this.root3d = this.layer3d == null ? null : this.layer3d.RootNode;
                if (this.layer3d != null)
                {
                    this.layer3d.NameChanged += this.Layer3d_NameChanged;
                    this.layer3d.Disposed += this.Layer3d_Disposed;
                    // Registers the owner with the referenced layer; Release removes it again.
                    this.layer3d.AddSlaveNode(this.owner);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Unsubscribes from and clears both possible targets; returns true if anything was held,
        /// which callers use to decide whether to report a change.
        /// </summary>
        private bool Release()
        {
            bool something = false;

            if (this.camera != null)
            {
                this.camera.NameChanged -= this.OnResolvedCameraNameChanged;
                this.camera.ParentChanged -= this.OnResolvedCameraParentChanged;
                this.camera.CameraParamsChanged -= this.OnResolvedCameraParamsChanged;

                this.camera = null;
                something = true;
            }

            if (this.layer3d != null)
            {
                this.layer3d.RemoveSlaveNode(this.owner);

                this.layer3d.NameChanged -= this.Layer3d_NameChanged;
                this.layer3d.Disposed -= this.Layer3d_Disposed;

                this.layer3d = null;
                this.root3d = null;
                something = true;
            }

            return something;
        }

        /// <summary>
        /// Layer visibility and scene instance changes invalidate the name value so the lookup,
        /// which depends on on-screen layers, can run again.
        /// </summary>
        private void OnSceneEvent(SceneEventType eventType, ISceneHandle scene, ISceneUser user, object data, object data2)
        {
            switch (eventType)
            {
                case SceneEventType.LayerHidden:
                case SceneEventType.LayerHiding:
                case SceneEventType.LayerShown:
                case SceneEventType.LayerShowing:
                case SceneEventType.SceneInstanceChanged:
                    this._CameraName.Invalidate();
                    break;

                default:
                    break;
            }
        }

        private void Layer3d_NameChanged(object sender, EventArgs e)
        {
            if (this.layer3d != null)
            {
                // Writing the new name back keeps the reference pointing at the same layer after a
                // rename.
                this.CameraName = "@" + this.layer3d.Name;
            }
        }

        /// <summary>
        /// The layer is gone, so the reference is dropped at once and the name invalidated for a
        /// new lookup.
        /// </summary>
        private void Layer3d_Disposed(object sender, EventArgs e)
        {
            this.Release();
            this._CameraName.Invalidate();
        }

        private void OnResolvedCameraNameChanged(object sender, EventArgs e)
        {
            if (this.camera != null)
            {
                // Writing the new name back keeps the reference pointing at the same camera after
                // a rename.
                this.CameraName = this.camera.Name;
            }
        }

        /// <summary>
        /// A camera moved elsewhere may now fall outside the searched layer, so the name is looked
        /// up again.
        /// </summary>
        private void OnResolvedCameraParentChanged(object sender, EventArgs e)
        {
            this._CameraName.Invalidate();
        }

        private void OnResolvedCameraParamsChanged(object sender, EventArgs e)
        {
            OnUpdateAction(CameraResolverFlags.ViewChanged | CameraResolverFlags.ProjChanged);
        }

        private void OnUpdateAction(CameraResolverFlags flags)
        {
            if (this.updateAction != null)
            {
                this.updateAction(this, flags);
            }
        }

        /// <summary>
        /// Set by Validate and NotifyAbsTreeChanged; ValidatePathToCamera clears it once it has
        /// built the path.
        /// </summary>
        bool newCam = false;
        /// <summary>
        /// With a camera, validates the cached nodes from the camera to target, building the list
        /// first when needed; with a layer reference, passes the call on to the referenced root's
        /// camera with its first abs node as target.
        /// </summary>
        public void ValidatePathToCamera(VRenderer renderer, VDevice device, AbsNodeBase target)
        {
            // Construct only fully if I am a root AND we are rendering a camera (target != null)
            if (newCam && this.isRoot && this.camera != null && target != null)
            {
                newCam = false;
                if (this._absPathToCamera == null)
                {
                    this._absPathToCamera = new List<AbsNodeBase>();
                    try
                    {
                        // Takes the camera's first abs node; a missing node or a failing path
                        // search lands in the catch below.
                        var node = camera.AbsNodes.Nodes[0];
                        node.GetPathTo(target, this._absPathToCamera);
                    }
                    catch
                    {
                        VLog.Error(this.owner, string.Format(global::SR.E21010, this.camera.Name), VPopup.Never);
                        // An empty list is kept, so the path is not tried again until newCam is
                        // set anew.
                        this._absPathToCamera.Clear();
                    }
                }
            }

            if (this.camera != null)
            {
                // Construct only the direct camera path if there is a camera

                if (this._absPathToCamera != null)
                {
                    foreach (var node in this._absPathToCamera)
                    {
                        node.Validate(renderer, device);
                    }
                }
            }
            else if (this.root3d != null)
            {
                // Construct only the path to the camera if there is no camera yet

                var node = this.root3d.AbsNodeCount == 0 ? null : this.root3d.AbsNodes.Nodes[0];
                // A root with no abs nodes passes a null target, which skips the path build there.
                this.root3d.Camera.ValidatePathToCamera(renderer, device, node);
            }
        }

        /// <summary>
        /// Forces the path to be rebuilt on the next ValidatePathToCamera call.
        /// </summary>
        public void NotifyAbsTreeChanged()
        {
            this._absPathToCamera = null;
            newCam = true;
        }

        /// <summary>
        /// A referenced layer takes precedence over a camera; returns null when nothing is
        /// resolved.
        /// </summary>
        internal CameraInfo GetCameraInfo()
        {
            if (this.root3d != null)
            {
                return this.root3d.GetCameraInfo(null, false, null);
            }
            else if (this.camera != null)
            {
                return this.camera.GetCameraInfo();
            }
            else return null;
        }

        internal void CollectReferencedLayers(HashSet<Layer3DRoot> collected)
        {
            // HashSet.Add returns false for a root already collected, which stops the walk when
            // layers reference each other in a cycle.
            if (this.root3d != null && collected.Add(this.root3d))
            {
                this.root3d.Camera.CollectReferencedLayers(collected);
            }
        }

        /// <summary>
        /// Follows layer references to the root whose camera finally applies; without a layer
        /// reference it is the owner itself, or null if the owner is not a Layer3DRoot.
        /// </summary>
        internal Layer3DRoot GetEffectiveCameraRoot()
        {
            if (this.root3d != null)
            {
                return this.root3d.Camera.GetEffectiveCameraRoot();
            }
            else
            {
                return this.owner as Layer3DRoot;
            }
        }
    }
}
