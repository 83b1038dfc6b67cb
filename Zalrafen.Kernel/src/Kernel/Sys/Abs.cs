/*
 * Maintains a tree of scene nodes whose parent link is Blocking and whose children sit in
 * dependent lists, one list per state group (world, view, projection, alpha and others) plus a
 * blocking list. Validate recomputes a node's block flags from its parent and its linkable and
 * notifies dependents when they change, then Render walks unblocked nodes, calling the linkable's
 * setup and restore around the children. Generations spread upward-only counters through the
 * dependent lists. The Retrieve methods walk the Blocking chain upward to the nearest active,
 * unblocked provider of a state, with fixed fallbacks at the top. Nodes also cache graphics states
 * and throttle a texture overflow error.
 */
using System;
using System.Collections.Generic;

using VLinkable = Zalrafen.Kernel.CModel.VLinkable;
using VRenderer = Zalrafen.Kernel.Gfx.VRenderer;
using VDevice = Zalrafen.Kernel.Gfx.VDevice;
using BoundingBox = SlimDX.BoundingBox;
using Matrix = SlimDX.Matrix;
using Vec3 = SlimDX.Vector3;
using VRenderContext = Zalrafen.Kernel.Gfx.VRenderContext;
using Zalrafen.Kernel.Gfx;
using SlimDX;

namespace Zalrafen.Kernel.Sys
{
    /// <summary>
    /// Base node tied to one linkable. It tracks which state groups it uses and which are still
    /// invalid, its generation, its parent (Blocking) and its blocking dependents.
    /// </summary>
    public class AbsNodeBase : IAbsBlocking, IAbsBase
    {
        /// <summary>
        /// Two booleans packed into the single bits field, read and written through the two private
        /// properties below.
        /// </summary>
        [Flags] private enum MiscBits
        {
            None = 0,
            TextureOverflowReported = 1,
            TextureOverflowDetected = 2
        }
        /// <summary>
        /// Backing store for the two texture overflow properties; both start cleared.
        /// </summary>
        MiscBits bits;

        private bool textureOverflowReported
        {
            get {
                return (bits & MiscBits.TextureOverflowReported) != 0;
            }
            set {
                if (value)
                {
                    bits |= MiscBits.TextureOverflowReported;
                }
                else
                {
                    bits &= ~MiscBits.TextureOverflowReported;
                }
            }
        }

        private bool textureOverflowDetected
        {
            get {
                return (bits & MiscBits.TextureOverflowDetected) != 0;
            }
            set {
                if (value)
                {
                    bits |= MiscBits.TextureOverflowDetected;
                }
                else
                {
                    bits &= ~MiscBits.TextureOverflowDetected;
                }

            }
        }

        /// <summary>
        /// Set once by DetermineAbsGroups: Blocking plus one bit per Abs interface this node
        /// implements.
        /// </summary>
        public AbsGroup AbsGroupsUsed;
        /// <summary>
        /// Raised by IncreaseGeneration, which only moves it upward, or set outright by
        /// ResetGeneration.
        /// </summary>
        public int Generation;
        /// <summary>
        /// Groups still to revalidate. The constructor starts it as AbsGroupsUsed, and Validate
        /// clears it only when the node is not manually blocked.
        /// </summary>
        public AbsGroup InvalidGroups;

        public VLinkable Linkable;

        /// <summary>
        /// Copied from the linkable at construction and refreshed in Validate when the Inactive
        /// group is invalid.
        /// </summary>
        public bool Inactive;


        RevNode revNode;
        public RevNode RevNode { get { return revNode; } set { revNode = value; } }

        public virtual bool Artificial { get { return false; } }

        /// <summary>
        /// Parent in the tree. Validate reads its BlockFlags, and the Retrieve, path and connection
        /// methods walk upward through it.
        /// </summary>
        public IAbsBlocking Blocking;

        /// <summary>
        /// Drops the blocking list; the next read of DepBlocking creates a new empty one.
        /// </summary>
        public virtual void ClearDepLists()
        {
            _DepBlocking = null;
        }

        public AbsNodeList _DepBlocking;
        /// <summary>
        /// Lazily creates the list, so reading this property on a leaf allocates an empty list.
        /// Code that must not allocate checks _DepBlocking instead.
        /// </summary>
        public AbsNodeList DepBlocking { get {
            if (_DepBlocking == null) _DepBlocking = new AbsNodeList(1);
            return _DepBlocking;
        } }

        /// <summary>
        /// The linkable may be null, in which case Inactive stays false.
        /// </summary>
        protected internal AbsNodeBase(VLinkable linkable)
        {
            Linkable = linkable;
            if (linkable != null) Inactive = linkable.__inactive;
            // Runs in the base constructor but tests the runtime type, so interfaces that derived
            // classes implement are counted too.
            DetermineAbsGroups();
            // A new node starts with every group it uses marked invalid, so its first Validate
            // does a full pass.
            InvalidGroups = AbsGroupsUsed;
        }

        /// <summary>
        /// Recursive test over the blocking subtree: true if this node or any blocking dependent
        /// must be kept.
        /// </summary>
        internal bool IsPartOfRelevantTreePath()
        {
            // Linkables other than these five kinds count as relevant at once; a null linkable
            // also passes every test here and returns true.
            if (!(Linkable is Kernel.CModel.VSingleLinkable)
                    && !(Linkable is Kernel.CModel.VOutputProxy)
                    && !(Linkable is Zalrafen.Basics.ZSort)
                    && !(Linkable is Zalrafen.Basics.SwitcherBase)
                    && !(Linkable is Kernel.CModel.VLinkableContainer)) return true;

            // From here on, the linkable is one of the five kinds above and is relevant only for
            // the listed reasons.
            if (Linkable is Zalrafen.Kernel.Layers.Layer3DRoot && ((Zalrafen.Kernel.Layers.Layer3DRoot)Linkable).Parent.Components.Count > 1) return true;

            if (Linkable is Zalrafen.Basics.MirrorNode) return true;

            if (Linkable is Kernel.CModel.IDoNotOptimize) return true;

            if (Linkable.HasAnyTargetBindings || Linkable.HasAnyOutputsExposedToSceneLevel) return true;

            // With no own reason to stay, the node is relevant if any blocking dependent is,
            // checked depth-first and stopping at the first true.
            if (_DepBlocking != null && _DepBlocking.Count > 0)
            {
                for (int i = 0; i < _DepBlocking.Count; i++)
                {
                    if (_DepBlocking.Nodes[i].IsPartOfRelevantTreePath()) return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Stricter than IsPartOfRelevantTreePath: only multi-component containers, a Layer3DRoot
        /// with siblings, bindings or exposed outputs, or such a node below make it true.
        /// </summary>
        internal bool IsPartOfFunctionalTree()
        {
            if (Linkable is Kernel.CModel.IVLinkableContainer && ((Kernel.CModel.IVLinkableContainer)Linkable).Components.Count > 1) return true;
            if (Linkable is Zalrafen.Kernel.Layers.Layer3DRoot && ((Zalrafen.Kernel.Layers.Layer3DRoot)Linkable).Parent.Components.Count > 1) return true;

            // Unlike the container checks above, this line dereferences Linkable without a type
            // test, so it needs a non-null linkable.
            if (Linkable.HasAnyTargetBindings || Linkable.HasAnyOutputsExposedToSceneLevel) return true;

            if (_DepBlocking != null && _DepBlocking.Count > 0)
            {
                for (int i = 0; i < _DepBlocking.Count; i++)
                {
                    if (_DepBlocking.Nodes[i].IsPartOfFunctionalTree()) return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Raises Generation to the given value only if it is lower, then pushes value + 1 to the
        /// dependents. Example: a node at 3 called with 5 becomes 5 and its dependents are offered
        /// 6; a node already at 7 stops there, so its subtree is skipped.
        /// </summary>
        internal void IncreaseGeneration(int generation)
        {
            if (Generation < generation)
            {
                Generation = generation;
                // Dependents get one more than this node, so generation grows with depth along
                // each path.
                IncreaseGeneration2(generation + 1);
            }
        }
        /// <summary>
        /// Base version follows only the blocking list; AbsNode overrides it to follow every group
        /// list.
        /// </summary>
        protected virtual void IncreaseGeneration2(int generation)
        {
            IncreaseGenerationForDependents(generation, _DepBlocking);
        }

        /// <summary>
        /// Shared helper for every dependent list; a null or empty list is a no-op.
        /// </summary>
        protected static void IncreaseGenerationForDependents(int generation, AbsNodeList dependents)
        {
            if (dependents != null && dependents.Count > 0)
            {
                // Both branches call IncreaseGeneration on each dependent in order.
                if (dependents.Count == 1)
                {
                    dependents.Nodes[0].IncreaseGeneration(generation);
                }
                else
                {
                    int c = dependents.Count;
                    for (int i = 0; i < c; i++)
                    {
                        dependents.Nodes[i].IncreaseGeneration(generation);
                    }
                }
            }
        }


        /// <summary>
        /// This sets Generation to newGeneration and recurses into the blocking dependents, so
        /// every node in the subtree takes the new value.
        /// </summary>
        internal void ResetGeneration(int newGeneration)
        {
            // Unlike IncreaseGeneration, this assigns unconditionally, gives children the same
            // value rather than +1, and follows only the blocking list.
            Generation = newGeneration;
            if (_DepBlocking != null && _DepBlocking.Count > 0)
            {
                if (_DepBlocking.Count == 1)
                {
                    _DepBlocking.Nodes[0].ResetGeneration(newGeneration);
                }
                else
                {
                    int c = _DepBlocking.Count;
                    for (int i = 0; i < c; i++)
                    {
                        _DepBlocking.Nodes[i].ResetGeneration(newGeneration);
                    }
                }
            }
        }

        /// <summary>
        /// Block state inherited from Blocking plus Manual when this node is blocked itself; Render
        /// draws only when it is None.
        /// </summary>
        protected AbsBlocked blockFlags;
        public AbsBlocked BlockFlags { get { return blockFlags; } set { blockFlags = value; } }

        /// <summary>
        /// Returns a world-space axis-aligned box enclosing this node's own box and those of all
        /// unblocked descendants, or null when none of them supplies one.
        /// </summary>
        public static System.Nullable<BoundingBox> CalculateAABBBoundingBox(AbsNodeBase absNode, bool includeNonRenderable = false)
        {
            // Any block flag removes the node and its entire subtree from the bounds.
            if (absNode.BlockFlags != AbsBlocked.None)
            {
                return null;
            }

            // Render targets, relative viewports and layers end the search, so content below them
            // does not add to the bounds.
            if ((absNode.Linkable is Zalrafen.Basics.RenderTarget) || (absNode.Linkable is Zalrafen.Basics.RelativeViewPort) || (absNode.Linkable is Zalrafen.Kernel.Layers.BaseLayer))
            {
                return null;
            }

            System.Nullable<BoundingBox> aabb = null;

            // Only linkables that implement IAbsBoundingBox and return true from
            // GetBoundingBoxData contribute a box of their own.
            if (absNode.Linkable is IAbsBoundingBox)
            {
                var bbInterface = absNode.Linkable as IAbsBoundingBox;
                BBData bbData = new BBData();

                if (bbInterface.GetBoundingBoxData(ref bbData))
                {
                    // Passing false includes this node's own world matrix when it is an active,
                    // unblocked world provider.
                    Matrix worldMatrix = absNode.RetrieveAbsoluteWorldMatrix(false);

                    // Rect and Box give two corner points that are transformed to world space;
                    // Sphere and any other type add nothing of their own here.
                    switch (bbData.Type)
                    {
                        case AbsBoundingBoxType.Rect:
                        case AbsBoundingBoxType.Box:
                            aabb = TransformBoundingBox(new BoundingBox(bbData.V1, bbData.V2), worldMatrix);
                            break;
                        case AbsBoundingBoxType.Sphere:
                        default:
                            break;
                    }
                }
            }

            // Child boxes are merged into the running box; the first non-null child becomes the
            // box when this node has none of its own.
            if (absNode.DepBlocking.Count > 0)
            {
                for (int i = 0; i < absNode.DepBlocking.Count; i++)
                {
                    AbsNodeBase dep = absNode.DepBlocking.Nodes[i];
                    System.Nullable<BoundingBox> childAABB = CalculateAABBBoundingBox(dep, includeNonRenderable);

                    if (childAABB.HasValue)
                    {
                        if (!aabb.HasValue)
                        {
                            aabb = new System.Nullable<BoundingBox>(childAABB.Value);
                        }
                        else
                        {
                            aabb = new System.Nullable<BoundingBox>(BoundingBox.Merge(childAABB.Value, aabb.Value));
                        }
                    }
                }
            }

            return aabb;
        }

        /// <summary>
        /// Builds the axis-aligned box around the eight transformed corners. Example: the box from
        /// (-1,-1,-1) to (1,1,1) rotated 45° about Y grows to about ±1.414 in X and Z and stays ±1
        /// in Y.
        /// </summary>
        private static BoundingBox TransformBoundingBox(BoundingBox bb, Matrix matrix)
        {
            // All eight corners must be transformed, not just Minimum and Maximum, because
            // rotation can turn any corner into an extreme.
            Vec3[] corners = bb.GetCorners();

            var tfCorner0 = Vec3.TransformCoordinate(corners[0], matrix);
            BoundingBox bbTF = new BoundingBox(tfCorner0, tfCorner0);

            // Seeded from corner 0, so the loop starts at 1 and only widens the box.
            for (int i = 1; i < corners.Length; i++)
            {
                Vec3 tfCorner = Vec3.TransformCoordinate(corners[i], matrix);
                bbTF.Minimum = Vec3.Minimize(tfCorner, bbTF.Minimum);
                bbTF.Maximum = Vec3.Maximize(tfCorner, bbTF.Maximum);
            }

            return bbTF;
        }

        /// <summary>
        /// Optional predicate that Validate consults; when it returns true the node gets the Manual
        /// flag.
        /// </summary>
        protected System.Func<VRenderer, bool> IsBlockedDueOtherReasonsFunc;
        /// <summary>
        /// Nonzero means manually blocked. Validate raises a negative value by one per call until
        /// it reaches zero, and leaves a positive value as it is.
        /// </summary>
        internal int BlockedInternal;

        /// <summary>
        /// Slot used by UpdateCachedGfxState when the resolved index is -1; the dictionary holds
        /// all other indices.
        /// </summary>
        public Kernel.Engine.GfxState cachedGfxState;
        public Dictionary<int, Kernel.Engine.GfxState> cachedGfxStateDict;

        protected virtual void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
        {
        }

        /// <summary>
        /// Fills path with the nodes from just below target down to this node, excluding target.
        /// Example: with C → B → A along Blocking, C.GetPathTo(A, path) yields [B, C].
        /// </summary>
        internal void GetPathTo(AbsNodeBase target, List<AbsNodeBase> path)
        {
            if (target == this) return;

            // Inserting at the front while walking upward leaves the list ordered from the top
            // down.
            path.Insert(0, this);

            if (Blocking is AbsNodeBase)
            {
                (Blocking as AbsNodeBase).GetPathTo(target, path);
            }
            else
            {
                // Reached when the chain ends (null or a non-AbsNodeBase parent) before target;
                // the nodes inserted so far stay in the list.
                throw new Exception("Path to target not found");
            }
        }
        /// <summary>
        /// Logs the overflow error once for each unbroken run of calls that find the detected flag
        /// set, and re-arms the log after the first call that finds it clear.
        /// </summary>
        public void HandleTextureOverflow()
        {
            if (textureOverflowDetected)
            {
                if (!textureOverflowReported)
                {
                    if (Linkable != null)
                    {
                        Zalrafen.Kernel.VLog.Error(Linkable.ID, "Shader", "too many textures used", Zalrafen.Kernel.VPopup.Never);
                    }
                    textureOverflowReported = true;
                }
                // Cleared on every call, so a caller must report again through ReportOverflowError
                // for the next call to see an overflow.
                textureOverflowDetected = false;
            }
            else
            {
                // A call without an overflow re-arms logging, so a later overflow is logged again.
                textureOverflowReported = false;
            }
        }
        /// <summary>
        /// Records an overflow only when restoreTex is false; HandleTextureOverflow acts on it
        /// later.
        /// </summary>
        public void ReportOverflowError(bool restoreTex)
        {
            if (!restoreTex)
            {
                textureOverflowDetected = true;
            }
        }

        /// <summary>
        /// Picks or creates the cached state for a slot, copies from into it and returns it. Index
        /// -1 with no IsCachedParent bit in the mask uses the single field; other indices use the
        /// dictionary.
        /// </summary>
        public Zalrafen.Kernel.Engine.GfxState UpdateCachedGfxState(Zalrafen.Kernel.Engine.GfxState from, int index = -1)
        {
            Zalrafen.Kernel.Engine.GfxState retVal = null;

            // When the mask contains IsCachedParent, each caller index maps to two slots chosen by
            // the filter value: -1 becomes 0 or 1, 0 becomes 2 or 3, 1 becomes 4 or 5.
            if ((from.ReplayFilterMask & Zalrafen.Kernel.Engine.ReplayFilter.IsCachedParent) != 0)
            {
                index = (index + 1) * 2;

                if ((from.ReplayFilterValue & Zalrafen.Kernel.Engine.ReplayFilter.IsCachedParent) != 0)
                {
                    index += 1;
                }
            }

            // Reached with -1 only when the mask lacks IsCachedParent, since the remapping above
            // never yields -1.
            if (index == -1)
            {
                if (cachedGfxState == null)
                {
                    cachedGfxState = new Zalrafen.Kernel.Engine.GfxState();
                }
                retVal = cachedGfxState;
            }
            else
            {
                // The dictionary is created on first use and keeps its entries until
                // DestroyCachedGfxState.
                if (cachedGfxStateDict == null)
                {
                    cachedGfxStateDict = new Dictionary<int, Kernel.Engine.GfxState>();
                }
                if (!cachedGfxStateDict.TryGetValue(index, out retVal))
                {
                    retVal = new Zalrafen.Kernel.Engine.GfxState();
                    cachedGfxStateDict.Add(index, retVal);
                }
            }
            // Both paths refresh the chosen state from the source, so a reused entry ends up with
            // the latest values.
            retVal.UpdateFrom(from);

            return retVal;
        }

        /// <summary>
        /// Same slot selection and refresh as UpdateCachedGfxState, followed by applying the result
        /// through Set.
        /// </summary>
        public Zalrafen.Kernel.Engine.GfxState SetCached(Zalrafen.Kernel.Engine.GfxState from, int index = -1)
        {
            Zalrafen.Kernel.Engine.GfxState retVal = UpdateCachedGfxState(from, index);
            retVal.Set();
            return retVal;
        }

        /// <summary>
        /// Destroys every cached state. The single slot is reset to null, and the dictionary is
        /// emptied but kept for reuse.
        /// </summary>
        public void DestroyCachedGfxState()
        {
            if (cachedGfxState != null)
            {
                cachedGfxState.Destroy();
                cachedGfxState = null;
            }
            if (cachedGfxStateDict != null)
            {
                foreach (var i in cachedGfxStateDict.Values)
                {
                    i.Destroy();
                }
                cachedGfxStateDict.Clear();
            }
        }

        /// <summary>
        /// Blocking is always included; every other bit comes from an interface this node's own
        /// runtime type implements, not from the linkable.
        /// </summary>
        void DetermineAbsGroups()
        {
            AbsGroup flags = AbsGroup.Blocking;

            if (this is IAbsWorld) flags |= AbsGroup.World;
            if (this is IAbsView) flags |= AbsGroup.View;
            if (this is IAbsProjection) flags |= AbsGroup.Projection;
            if (this is IAbsViewport) flags |= AbsGroup.Viewport;
            if (this is IAbsRenderPass) flags |= AbsGroup.RenderPass;
            if (this is IAbsShader) flags |= AbsGroup.Shader;
            if (this is IAbsGeometry) flags |= AbsGroup.Geometry;
            if (this is IAbsAlpha) flags |= AbsGroup.Alpha;
            if (this is IAbsGesture) flags |= AbsGroup.Gesture;
            if (this is IAbsRenderSetup) flags |= AbsGroup.RenderSetup;
            if (this is IAbsCamera) flags |= AbsGroup.Camera;

            AbsGroupsUsed = flags;
        }

        /// <summary>
        /// Marks the Blocking group invalid on direct blocking dependents so their next Validate
        /// recomputes their flags.
        /// </summary>
        protected void InvalidateBlocking()
        {
            if (_DepBlocking != null) _DepBlocking.Invalidate(AbsGroup.Blocking);
        }


        /// <summary>
        /// Recomputes block state when a blocking, alpha or inactive change is pending, then,
        /// unless the node is manually blocked, runs Validate2 and clears all invalid groups.
        /// </summary>
        public virtual void Validate(VRenderer renderer, VDevice device)
        {
            if ((InvalidGroups & AbsGroup.InactiveBlockingAndAlpha) != 0)
            {
                // Starts from the parent's flags, so a blocked parent blocks this whole subtree.
                // Blocking must be set before Validate runs.
                AbsBlocked newBlockFlags = Blocking.BlockFlags;

                bool isBlockedDueOtherReasons = IsBlockedDueOtherReasonsFunc != null && IsBlockedDueOtherReasonsFunc(renderer);

                // Any of these local reasons adds Manual: the linkable is blocked, an alpha node
                // is auto-blocked, BlockedInternal is nonzero, or the extra predicate reports
                // true.
                if (Linkable.__blocked || ((this is IAbsAlpha) && ((IAbsAlpha)this).AutoBlocked) || BlockedInternal != 0 || isBlockedDueOtherReasons)
                {
                    newBlockFlags |= AbsBlocked.Manual;
                }

                // A negative counter is raised by one per call. Example: -2 gives Manual on two
                // calls (-1, then 0); the third call drops Manual and finally clears the groups.
                bool didInc = false;
                if (BlockedInternal < 0)
                {
                    BlockedInternal++;
                    didInc = true;
                }

                // Dependents and the render node are notified only on an actual change, which
                // avoids invalidation cascades when nothing moved.
                if (blockFlags != newBlockFlags)
                {
                    blockFlags = newBlockFlags;

                    // Notify dependents
                    InvalidateBlocking();

                    // Notify renderer
                    if (revNode != null)
                    {
                        // Tells the associated render node that this node's blocking changed.
                        revNode.InvalidateDueBlocking();
                    }
                }

                // While the counter was just stepped, the Blocking and Alpha bits stay invalid so
                // the next Validate runs this block again.
                if (!didInc)
                {
                    InvalidGroups &= ~(AbsGroup.Blocking | AbsGroup.Alpha);
                }

                // Inactive
                if ((InvalidGroups & AbsGroup.Inactive) != 0)
                {
                    // Refreshed only inside the outer test, so it needs those outer groups to be
                    // invalid as well.
                    Inactive = Linkable.__inactive;
                }
            }

            // A manually blocked node, whether the Manual flag is its own or inherited, keeps its
            // invalid groups and skips Validate2 until it is unblocked.
            if ((blockFlags & AbsBlocked.Manual) == 0)
            {
                Validate2(renderer, device, false);
                InvalidGroups = AbsGroup.None;
            }
        }

        /// <summary>
        /// Draws nothing for any nonzero block flag. An inactive linkable skips its own setup and
        /// restore but still renders its children.
        /// </summary>
        public virtual void Render(VRenderer renderer, VDevice device, VRenderContext context)
        {
            if (blockFlags == 0)
            {
                Zalrafen.Kernel.Engine.ReplayFilter olfMask = 0;
                Zalrafen.Kernel.Engine.ReplayFilter olfValue = 0;

                // Filter mask and value are saved here and restored after rendering so the cache
                // bypass applies only while this node is the render point.
                if (renderer.CurrentRenderPoint == this)
                {
                    olfMask = device.GfxState.ReplayFilterMask;
                    olfValue = device.GfxState.ReplayFilterValue;

                    // Disable cache lookup for current node, it must be executed (otherwise -> infinite loop, escpecially for layers)
                    device.GfxState.ChangeReplayFilter(Zalrafen.Kernel.Engine.ReplayFilter.UseCache, 0);
                }

                if (!Linkable.__inactive)
                {
                    // Children render only when Setup returns true.
                    if (Setup(renderer, device, context))
                    {
                        RenderChildren(renderer, device, context);
                    }

                    // Runs even when Setup returned false, so each setup is paired with a restore.
                    Restore(renderer, device, context);
                }
                else
                    RenderChildren(renderer, device, context);

                if (renderer.CurrentRenderPoint == this)
                {
                    device.GfxState.ReplayFilterMask = olfMask;
                    device.GfxState.ReplayFilterValue = olfValue;
                }
            }
        }

        /// <summary>
        /// Renders blocking dependents in list order. Group-specific lists are not rendered here.
        /// </summary>
        protected virtual void RenderChildren(VRenderer renderer, VDevice device, VRenderContext context)
        {
            // Render dependent nodes
            if (_DepBlocking != null && _DepBlocking.Count > 0)
            {
                int c = _DepBlocking.Count;
                AbsNodeBase[] depNodes = _DepBlocking.Nodes;

                for (int i = 0; i < c; i++)
                {
                    depNodes[i].Render(renderer, device, context);
                }
            }
        }

        /// <summary>
        /// Delegates to the linkable; its result decides whether Render descends into the children.
        /// </summary>
        protected virtual bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
        {
            return Linkable.SetupAbs(this, renderer, device, context);            
        }

        protected virtual void Restore(VRenderer renderer, VDevice device, VRenderContext context)
        {
            Linkable.RestoreAbs(this, renderer, device, context);
        }


        /// <summary>
        /// Walks up the Blocking chain: a disconnected AbsRootEmpty gives false, a connected one is
        /// passed through, the first AbsRootNode gives true, and a chain that ends gives false.
        /// </summary>
        public bool IsConnected()
        {
            for (IAbsBlocking blocking = this; blocking != null; blocking = ((AbsNodeBase)blocking).Blocking)
            {
                if (blocking is AbsRootEmpty)
                {
                    if (!((AbsRootEmpty)blocking).Connected) return false;
                    continue;
                }

                if (blocking is AbsRootNode)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same walk as IsConnected, but returns the AbsRootNode that was found, or null.
        /// </summary>
        internal AbsRootNode GetConnectedRootNode()
        {
            for (IAbsBlocking blocking = this; blocking != null; blocking = ((AbsNodeBase)blocking).Blocking)
            {
                if (blocking is AbsRootEmpty)
                {
                    if (!((AbsRootEmpty)blocking).Connected) return null;
                    continue;
                }

                if (blocking is AbsRootNode)
                {
                    return (AbsRootNode)blocking;
                }
            }
            return null;
        }


        /// <summary>
        /// Returns the world matrix of the nearest active, unblocked world provider, starting at
        /// this node unless excludeSelf, else identity. excludeSelf applies only to the first step,
        /// because the recursion passes false.
        /// </summary>
        public Matrix RetrieveAbsoluteWorldMatrix(bool excludeSelf)
        {
            if (this is IAbsWorld && !excludeSelf && !Inactive && BlockFlags == AbsBlocked.None)
            {
                return ((IAbsWorld)this).WorldMatrix;
            }

            if (Blocking is AbsNodeBase)
            {
                return ((AbsNodeBase)Blocking).RetrieveAbsoluteWorldMatrix(false);
            }
            // Identity when no ancestor provides a world matrix.
            return Matrix.Identity;
        }

        /// <summary>
        /// Always asks the provider with CommitOnlySetup and no viewport; the overload below lets
        /// the caller choose both.
        /// </summary>
        public Matrix RetrieveAbsoluteProjectionMatrix(bool excludeSelf, VDevice device)
        {
            if (this is IAbsProjection && !excludeSelf && !Inactive && BlockFlags == AbsBlocked.None)
            {
                return ((IAbsProjection)this).GetProjectionMatrix(device, RenderSetupManipulator.CommitOnlySetup, null);
            }

            if (Blocking is AbsNodeBase)
            {
                return ((AbsNodeBase)Blocking).RetrieveAbsoluteProjectionMatrix(false, device);
            }
            // Fallback with a 45° vertical field of view, 4:3 aspect, near plane 1 and far plane
            // 10000.
            return Matrix.PerspectiveFovLH(MathValue.PI / 4, 4f / 3f, 1f, 10000f);
        }

        public Matrix RetrieveAbsoluteProjectionMatrix(bool excludeSelf, VDevice device, bool RSManipulated, System.Nullable<Zalrafen.Kernel.Engine.Viewport> viewport = null)
        {
            if (this is IAbsProjection && !excludeSelf && !Inactive && BlockFlags == AbsBlocked.None)
            {
                // RSManipulated chooses CommitOnlySetup; otherwise DoNotCommit. The viewport is
                // passed along unchanged.
                if (RSManipulated)
                    return ((IAbsProjection)this).GetProjectionMatrix(device, RenderSetupManipulator.CommitOnlySetup, viewport);
                else
                    return ((IAbsProjection)this).GetProjectionMatrix(device, RenderSetupManipulator.DoNotCommit, viewport);
            }

            if (Blocking is AbsNodeBase)
            {
                return ((AbsNodeBase)Blocking).RetrieveAbsoluteProjectionMatrix(false, device, RSManipulated, viewport);
            }
            return Matrix.PerspectiveFovLH(MathValue.PI / 4, 4f / 3f, 1f, 10000f);
        }


        /// <summary>
        /// Nearest active, unblocked view provider, with the same excludeSelf rule as
        /// RetrieveAbsoluteWorldMatrix.
        /// </summary>
        public Matrix RetrieveAbsoluteViewMatrix(bool excludeSelf)
        {
            if (this is IAbsView && !excludeSelf && !Inactive && BlockFlags == AbsBlocked.None)
            {
                return ((IAbsView)this).ViewMatrix;
            }

            if (Blocking is AbsNodeBase)
            {
                return ((AbsNodeBase)Blocking).RetrieveAbsoluteViewMatrix(false);
            }
            // Fallback is identity with a Z translation of 30 in the fourth row, which places the
            // world origin 30 units along the view Z axis.
            Matrix r = Matrix.Identity; r.M43 = 30;
            return r;
        }

        /// <summary>
        /// Nearest active, unblocked viewport provider, passing inClusterSpace through to it.
        /// </summary>
        internal Zalrafen.Kernel.Engine.Viewport RetrieveAbsoluteViewport(bool excludeSelf, VDevice device, bool inClusterSpace = false)
        {
            if (this is IAbsViewport && !excludeSelf && !Inactive && BlockFlags == AbsBlocked.None)
            {
                return ((IAbsViewport)this).GetViewport(device, inClusterSpace);
            }

            if (Blocking is AbsNodeBase)
            {
                return ((AbsNodeBase)Blocking).RetrieveAbsoluteViewport(false, device, inClusterSpace);
            }
            // Default (all-zero) viewport when no ancestor provides one.
            return default(Kernel.Engine.Viewport);
        }

        /// <summary>
        /// Returns the alpha of the nearest active, unblocked alpha provider alone; alphas of
        /// several ancestors are not multiplied together.
        /// </summary>
        public float RetrieveAbsoluteAlpha(bool excludeSelf)
        {
            if (this is IAbsAlpha && !excludeSelf && !Inactive && BlockFlags == AbsBlocked.None)
            {
                return ((IAbsAlpha)this).AlphaValue;
            }

            if (Blocking is AbsNodeBase)
            {
                return ((AbsNodeBase)Blocking).RetrieveAbsoluteAlpha(false);
            }
            // Fully opaque when no ancestor provides alpha.
            return 1;
        }
    }

    /// <summary>
    /// Adds a provider reference and a dependent list for each state group, so invalidation and
    /// generations can follow each group separately.
    /// </summary>
    public class AbsNode : AbsNodeBase, IAbsBaseExt
    {
        /// <summary>
        /// Provider references per group; the properties below use them only when this node does
        /// not implement the group's interface itself.
        /// </summary>
        public IAbsWorld World;
        public IAbsView View;
        public IAbsProjection Projection;
        public IAbsViewport Viewport;
        public IAbsRenderPass RenderPass;
        public IAbsShader Shader;
        public IAbsGeometry Geometry;
        public IAbsAlpha Alpha;
        public IAbsGesture Gesture;
        public IAbsRenderSetup RenderSetup;
        public IAbsCamera Camera;

        /// <summary>
        /// The world matrix of this node if it provides the world, else that of the node that
        /// provides it (the node a scan peeks from its world stack is the provider itself).
        /// </summary>
        public SlimDX.Matrix WorldMatrix
        {
            get { IAbsWorld w = this as IAbsWorld; return (w ?? World).WorldMatrix; }
        }

        /// <summary>The view matrix this node provides, or that of its view provider.</summary>
        public SlimDX.Matrix ViewMatrix
        {
            get { IAbsView v = this as IAbsView; return (v ?? View).ViewMatrix; }
        }

        /// <summary>The viewport this node provides, or that of its viewport provider.</summary>
        public Zalrafen.Kernel.Engine.Viewport ViewportD3D
        {
            get { IAbsViewport v = this as IAbsViewport; return (v ?? Viewport).ViewportD3D; }
        }

        /// <summary>The projection this node (or its projection provider) sets, without a device.</summary>
        public SlimDX.Matrix GetProjectionMatrix()
        {
            IAbsProjection p = this as IAbsProjection;
            // No device and RenderSetupManipulator.None are passed, so nothing is committed.
            return (p ?? Projection).GetProjectionMatrix(null, RenderSetupManipulator.None, null);
        }



        /// <summary>
        /// One lazily created list per group; null until first read through the matching Dep
        /// property.
        /// </summary>
        AbsNodeList _DepWorld;
        AbsNodeList _DepView;
        AbsNodeList _DepProjection;
        AbsNodeList _DepViewport;
        AbsNodeList _DepRenderPass;
        AbsNodeList _DepShader;
        AbsNodeList _DepGeometry;
        AbsNodeList _DepAlpha;
        AbsNodeList _DepGesture;
        AbsNodeList _DepRenderSetup;
        AbsNodeList _DepCamera;

        /// <summary>
        /// Drops every group list and then, through the base, the blocking list.
        /// </summary>
        public override void ClearDepLists()
        {
            _DepWorld = null;
            _DepView = null;
            _DepProjection = null;
            _DepViewport = null;
            _DepRenderPass = null;
            _DepShader = null;
            _DepGeometry = null;
            _DepAlpha = null;
            _DepGesture = null;
            _DepRenderSetup = null;
            _DepCamera = null;

            base.ClearDepLists();
        }

        /// <summary>
        /// Pushes the new generation through every group list and then the blocking list. A node
        /// found in several lists is offered the same value again, and the Generation &lt; check
        /// makes repeats no-ops.
        /// </summary>
        protected override void IncreaseGeneration2(int generation)
        {
            if (_DepWorld != null) IncreaseGenerationForDependents(generation, _DepWorld);
            if (_DepView != null) IncreaseGenerationForDependents(generation, _DepView);
            if (_DepProjection != null) IncreaseGenerationForDependents(generation, _DepProjection);
            if (_DepViewport != null) IncreaseGenerationForDependents(generation, _DepViewport);
            if (_DepRenderPass != null) IncreaseGenerationForDependents(generation, _DepRenderPass);
            if (_DepShader != null) IncreaseGenerationForDependents(generation, _DepShader);
            if (_DepGeometry != null) IncreaseGenerationForDependents(generation, _DepGeometry);
            if (_DepAlpha != null) IncreaseGenerationForDependents(generation, _DepAlpha);
            if (_DepGesture != null) IncreaseGenerationForDependents(generation, _DepGesture);
            if (_DepRenderSetup != null) IncreaseGenerationForDependents(generation, _DepRenderSetup);
            if (_DepCamera != null) IncreaseGenerationForDependents(generation, _DepCamera);
            

            base.IncreaseGeneration2(generation);
        }


        /// <summary>
        /// Each property creates its list on first read, built with the argument 1 as in
        /// DepBlocking.
        /// </summary>
        public AbsNodeList DepWorld { get {
            if (_DepWorld == null) _DepWorld = new AbsNodeList(1);
            return _DepWorld;
        }}
        public AbsNodeList DepView { get {
            if (_DepView == null) _DepView = new AbsNodeList(1);
            return _DepView;
        }}
        public AbsNodeList DepProjection { get {
            if (_DepProjection == null) _DepProjection = new AbsNodeList(1);
            return _DepProjection;
        }}
        public AbsNodeList DepViewport { get {
            if (_DepViewport == null) _DepViewport = new AbsNodeList(1);
            return _DepViewport;
        }}
        public AbsNodeList DepRenderPass { get {
            if (_DepRenderPass == null) _DepRenderPass = new AbsNodeList(1);
            return _DepRenderPass;
        }}
        public AbsNodeList DepShader { get {
            if (_DepShader == null) _DepShader = new AbsNodeList(1);
            return _DepShader;
        }}
        public AbsNodeList DepGeometry { get {
            if (_DepGeometry == null) _DepGeometry = new AbsNodeList(1);
            return _DepGeometry;
        }}
        public AbsNodeList DepAlpha { get {
            if (_DepAlpha == null) _DepAlpha = new AbsNodeList(1);
            return _DepAlpha;
        }}
        public AbsNodeList DepGesture { get {
            if (_DepGesture == null) _DepGesture = new AbsNodeList(1);
            return _DepGesture;
        }}
        public AbsNodeList DepRenderSetup { get {
            if (_DepRenderSetup == null) _DepRenderSetup = new AbsNodeList(1);
            return _DepRenderSetup;
        }}
        public AbsNodeList DepCamera { get {
            if (_DepCamera == null) _DepCamera = new AbsNodeList(1);
            return _DepCamera;
        }}


        /// <summary>
        /// Group bits come from DetermineAbsGroups in the base constructor, so a subclass only
        /// needs to implement the Abs interfaces.
        /// </summary>
        public AbsNode(VLinkable linkable): base(linkable)
        {
        }

        /// <summary>
        /// Each Invalidate method passes its group bit to the existing list and does nothing when
        /// that list was never created.
        /// </summary>
        protected void InvalidateWorld()
        {
            if (_DepWorld != null) _DepWorld.Invalidate(AbsGroup.World);
        }
        protected void InvalidateView()
        {
            if (_DepView != null) _DepView.Invalidate(AbsGroup.View);
        }
        protected void InvalidateProjection()
        {
            if (_DepProjection != null) _DepProjection.Invalidate(AbsGroup.Projection);
        }
        protected void InvalidateViewport()
        {
            if (_DepViewport != null) _DepViewport.Invalidate(AbsGroup.Viewport);
        }
        protected void InvalidateRenderPass()
        {
            if (_DepRenderPass != null) _DepRenderPass.Invalidate(AbsGroup.RenderPass);
        }
        protected void InvalidateShader()
        {
            if (_DepShader != null) _DepShader.Invalidate(AbsGroup.Shader);
        }
        protected void InvalidateGeometry()
        {
            if (_DepGeometry != null) _DepGeometry.Invalidate(AbsGroup.Geometry);
        }
        protected void InvalidateAlpha()
        {
            if (_DepAlpha != null) _DepAlpha.Invalidate(AbsGroup.Alpha);
        }
        protected void InvalidateGesture()
        {
            if (_DepGesture != null) _DepGesture.Invalidate(AbsGroup.Gesture);
        }
        protected void InvalidateRenderSetup()
        {
            if (_DepRenderSetup != null) _DepRenderSetup.Invalidate(AbsGroup.RenderSetup);
        }
        protected void InvalidateCamera()
        {
            if (_DepCamera != null) _DepCamera.Invalidate(AbsGroup.Camera);
        }


        /// <summary>
        /// Follows Camera links from cam to the first AbsNode whose linkable is a Layer3DRoot. With
        /// getActualRoot it steps through an AbsRootEmpty to that root's camera.
        /// </summary>
        public static Zalrafen.Kernel.Layers.Layer3DRoot GetLayer3DRoot(IAbsCamera cam, bool getActualRoot = true)
        {
            // The loop ends at the first link that is not an AbsNode, including null.
            while (cam is AbsNode)
            {
                var a = ((AbsNode)cam).Linkable as Zalrafen.Kernel.Layers.Layer3DRoot;
                if (a != null) return a;
                cam = ((AbsNode)cam).Camera;
                // Without getActualRoot an AbsRootEmpty is not stepped through here, so the walk
                // can end on it.
                if (getActualRoot && cam is AbsRootEmpty) cam = ((AbsRootEmpty)cam).Camera;
            }

            // Null when the camera chain has no Layer3DRoot.
            return null;
        }
    }
}
