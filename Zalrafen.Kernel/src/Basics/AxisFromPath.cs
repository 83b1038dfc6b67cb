/*
 * Evaluates a spline path at a percentage position and turns the result into a position and an
 * orientation matrix. EvalPath only publishes the evaluated point and matrix as output properties.
 * AxisFromPath also keeps the matrix as a local transformation for its scene nodes. In both,
 * ValidateComponent2 reloads the cached path when the Setup group A is dirty, evaluates whenever A
 * or the Evaluation group B is dirty, and flags output group a only when an output actually
 * changed. AxisFromPath then invalidates its abs nodes, so that ABS.Validate2 combines the stored
 * matrix with the parent world.
 */
using System;
using System.Linq;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Engine.App;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Tools;
using SlimDX;
using Vector3 = SlimDX.Vector3;

namespace Zalrafen.Basics
{
    /// <summary>
    /// Output-only evaluator: it writes PositionX/Y/Z and World but does not take part in the
    /// scene-tree world chain.
    /// </summary>
    [MetaData]
    public class EvalPath : VComponent, IManagedCategories
    {
        /// <summary>
        /// The path source is a property group whose presets are the loader and the property
        /// variant; it belongs to group A, so changing it triggers a path reload.
        /// </summary>
        [OrdinaryProperty(Category = "Setup", BGroup = BGroup.A, Sort = 10)]
        [PropertyGroupOption(typeof(PgSplinePathLoader), typeof(PgSplinePathProperty))]
        internal VGroupProperty<PgSplinePathBase> Path;

        /// <summary>
        /// When true, the whole path is treated as one curve and the Segment property is hidden.
        /// </summary>
        [OrdinaryProperty(Category = "Evaluation",
            Default = false, BGroup = BGroup.B, Sort=0x12)]
        VBoolean JoinSegments;

        /// <summary>
        /// Only used when JoinSegments is off; any integer is wrapped into the segment range during
        /// evaluation.
        /// </summary>
        [OrdinaryProperty(Category = "Evaluation", Default = 0, Min = 0,
            BGroup = BGroup.B, Sort = 0x14)]
        VInt32 Segment;

        /// <summary>
        /// Entered as a percentage from 0 to 100 and divided by 100 before evaluation, so it
        /// becomes a parameter from 0 to 1.
        /// </summary>
        [OrdinaryProperty(Category = "Evaluation", Default = 0f,
            Min = 0, Max = 100, Step = 0.1f, 
            Percentage = true,
            DisplayMode = MinMaxDisplayMode.Bar,
            BGroup = BGroup.B, Sort = 0x15)]
        VSingle Position;

        [OrdinaryProperty(Category = "Evaluation", Default = true, InitialWhenDeserializing = true,
            BGroup = BGroup.B, Sort = 0x16)]
        VBoolean ConstantVelocity;

        [OrdinaryProperty(Category = "Position", BGroup = BGroup.a)]
        VSingle PositionX;

        [OrdinaryProperty(Category = "Position", BGroup = BGroup.a)]
        VSingle PositionY;

        [OrdinaryProperty(Category = "Position", BGroup = BGroup.a)]
        VSingle PositionZ;

        [OrdinaryProperty(Category = "Transform", BGroup = BGroup.a)]
        VMatrix World;
        /// <summary>
        /// Passed back into GetPath on each reload, so the previous path resource can be handed on
        /// instead of starting from nothing.
        /// </summary>
        VResSplinePath cachedPath;

        public EvalPath(VSite site, string name) : base(site, name)
        {
            // Picks the loader preset for a new component and shows it expanded in the editor.
            this.Path.SelectPreset<PgSplinePathLoader>(null).Collapsed = false;
            __RefreshProperties();
        }

        protected override BGroup InputGroups
        {
            get { return BGroup.A | BGroup.B | BGroup.PG; }
        }

        #region IManagedCategories Members

        bool IManagedCategories.CanSort
        {
            get { return true; }
        }

        string[] IManagedCategories.GetSortedCats()
        {
            return new string[]
                {
                    "Path",
                    "Evaluation"
                };
        }

        string[] IManagedCategories.GetDefaultCollapsed()
        {
            return new string[0];
        }

        #endregion

        /// <summary>
        /// Returns the incoming groups, widened by BGroup.a when any output value changed.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if (groups.HasFlag(BGroup.A))
            {
                // Validate may add groups through the ref argument before the path is fetched.
                // With no preset selected, cachedPath becomes null and evaluation is skipped.
                Path.Value?.Validate(renderer, device, ref groups);
                cachedPath = Path.Value?.GetPath(renderer, device, cachedPath);
            }

            if (groups.HasFlag(BGroup.A) || groups.HasFlag(BGroup.B))
            {
                bool useSegments = JoinSegments.Value;
                // Keeps Segment hidden exactly while segments are joined, and refreshes the
                // editors only when that visibility flips.
                if (useSegments != Segment.Hidden)
                {
                    Segment.Hidden = useSegments;
                    Global.GLOBALBRIDGE?.RefreshEditors(this, false);
                }

                var spath = cachedPath?.Path;
                if (spath != null && !spath.IsEmpty)
                {
                    bool constVelocity = ConstantVelocity.Value;

                    int segCount = spath.SegmentCount;
                    // Example: Position 37.5 gives pos 0.375.
                    float pos = ((float)Misc.Clamp(Position.Value, 0, 100) / 100);
                    int segment;
                    SplinePath.EvalResult ev;

                    if (useSegments)
                    {
                        if (constVelocity)
                            ev = spath.EvalWithConstVelocity(pos);
                        else
                        {
                            // Maps the global parameter onto a segment index plus a local
                            // parameter. With 4 segments, pos 0.375 becomes 1.5, so segment 1 and
                            // local 0.5. Position 100 gives 4.0, which is clamped to segment 3
                            // with local 1.0, the end of the last segment.
                            pos *= segCount;
                            segment = Math.Min((int)pos, segCount - 1);

                            pos -= segment;
                            ev = spath.Eval(segment, pos);
                        }
                    }
                    else
                    {
                        // Wraps negative indices as well as large ones. With 4 segments, Segment
                        // -1 gives ((-1 % 4) + 4) % 4 = 3 and Segment 5 gives 1.
                        segment = ((Segment.Value % segCount) + segCount) % segCount;
                        if (constVelocity)
                            ev = spath.EvalWithConstVelocity(segment, pos);
                        else
                            ev = spath.Eval(segment, pos);
                    }

                    if (PositionX.SetValue(ev.position.x))
                        groups |= BGroup.a;

                    if (PositionY.SetValue(ev.position.y))
                        groups |= BGroup.a;

                    if (PositionZ.SetValue(ev.position.z))
                        groups |= BGroup.a;
                    {
                        // The orientation block below runs on every evaluation, whether or not a
                        // position component changed.
                        Vector3 forwardVector = Vector3.Normalize(new Vector3(ev.forward.x, ev.forward.y, ev.forward.z));
                        Vector3 upVector = new Vector3(ev.up.x, ev.up.y, ev.up.z);
                        // Side is up × forward. Up is then recomputed as forward × side, so the
                        // three axes are mutually perpendicular even when the path's up is not
                        // exactly perpendicular to its forward.
                        Vector3 sideVector = Vector3.Cross(upVector, forwardVector);
                        sideVector.Normalize();

                        upVector = Vector3.Cross(forwardVector, sideVector);
                        upVector.Normalize();

                        // Rows 1 to 3 hold the side, up and forward axes and row 4 holds the
                        // translation, which is SlimDX's row-vector layout.
                        Matrix m = Matrix.Identity;
                        m.M11 = sideVector.X;
                        m.M12 = sideVector.Y;
                        m.M13 = sideVector.Z;

                        m.M21 = upVector.X;
                        m.M22 = upVector.Y;
                        m.M23 = upVector.Z;

                        m.M31 = forwardVector.X;
                        m.M32 = forwardVector.Y;
                        m.M33 = forwardVector.Z;

                        m.M41 = ev.position.x;
                        m.M42 = ev.position.y;
                        m.M43 = ev.position.z;

                        if (World.SetValue(m))
                            groups |= BGroup.a;
                    }
                }
            }
            return groups;
        }
    }

    /// <summary>
    /// Scene-tree transform node: it evaluates the path like EvalPath and feeds the resulting
    /// matrix into the world of everything linked below it.
    /// </summary>
    [MetaData]
    [CustomVerbs("Zalrafen.Designer.Wizards.SplinePathCV, Zalrafen.Designer", typeof(ICustomVerbs))]
    public class AxisFromPath : VSingleLinkable, ILocalTransformation, IManagedCategories, ILiveEvents
    {
        #region Properties
        [OrdinaryProperty(Category = "Setup", BGroup = BGroup.A)]
        [PropertyGroupOption(typeof(PgSplinePathLoader), typeof(PgSplinePathProperty))]
        internal VGroupProperty<PgSplinePathBase> Path;

        [OrdinaryProperty(Category = "Evaluation",
            Default = false, BGroup = BGroup.B, Sort = 0x12)]
        VBoolean JoinSegments;

        [OrdinaryProperty(Category = "Evaluation", Default = 0,
            Min= 0,
            BGroup = BGroup.B, Sort = 0x14)]
        VInt32 Segment;

        [OrdinaryProperty(Category = "Evaluation", Default = 0f,
            Min = 0, Max = 100, Step = 0.1f,
            Percentage = true,
            DisplayMode = MinMaxDisplayMode.Bar,
            BGroup = BGroup.B, Sort = 0x15)]
        VSingle Position;

        /// <summary>
        /// When false, only the translation is applied and the orientation stays identity.
        /// </summary>
        [OrdinaryProperty(Category = "Evaluation", Default = true,
            BGroup = BGroup.B, Sort = 0x16)]
        VBoolean WithDirection;

        [OrdinaryProperty(Category = "Evaluation", Default = true, InitialWhenDeserializing = false,
            BGroup = BGroup.B, Sort = 0x17)]
        VBoolean ConstantVelocity;

        [OrdinaryProperty(Category = "Transform", BGroup = BGroup.a)]
        VMatrix World;
        #endregion

        VResSplinePath cachedPath;
        /// <summary>
        /// Local matrix shared between ValidateComponent2, which writes it, and GetLocalMatrix and
        /// ABS.Validate2, which read it.
        /// </summary>
        protected Matrix useMatrix = MatrixEx.Identity;

        [MetaData]
        public class AliasFromPathTB : VComponentAlias<AxisFromPath> { }

        public AxisFromPath(VSite site, string name) : base(site, name)
        {
            this.Path.SelectPreset<PgSplinePathLoader>(null).Collapsed = false;
            __RefreshProperties();
        }

        /// <summary>
        /// Properties are refreshed after loading as well as after construction.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            __RefreshProperties();
        }

        #region IManagedCategories Members

        bool IManagedCategories.CanSort
        {
            get { return true; }
        }

        string[] IManagedCategories.GetSortedCats()
        {
            return new string[]
                {
                    "Setup",
                    "Evaluation"
                };
        }

        string[] IManagedCategories.GetDefaultCollapsed()
        {
            return new string[0];
        }

        #endregion

        protected override BGroup InputGroups
        {
            get { return BGroup.A | BGroup.B | BGroup.PG; }
        }

        /// <summary>
        /// Same evaluation as EvalPath. In addition, the result is stored in useMatrix, and the abs
        /// nodes are invalidated when the matrix changes.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if (groups.HasFlag(BGroup.A))
            {
                Path.Value?.Validate(renderer, device, ref groups);
                cachedPath = Path.Value?.GetPath(renderer, device, cachedPath);
            }

            if (groups.HasFlag(BGroup.A) || groups.HasFlag(BGroup.B))
            {
                bool useSegments = JoinSegments.Value;
                if (useSegments != Segment.Hidden)
                {
                    Segment.Hidden = useSegments;
                    Global.GLOBALBRIDGE?.RefreshEditors(this, false);
                }

                var spath = cachedPath?.Path;
                if (spath != null && !spath.IsEmpty)
                {
                    bool constVelocity = ConstantVelocity.Value;

                    int segCount = spath.SegmentCount;
                    float pos = ((float)Misc.Clamp(Position.Value, 0, 100) / 100);
                    int segment;
                    SplinePath.EvalResult ev;

                    if (useSegments)
                    {
                        if (constVelocity)
                            ev = spath.EvalWithConstVelocity(pos);
                        else
                        {
                            pos *= segCount;
                            segment = Math.Min((int)pos, segCount - 1);

                            pos -= segment;
                            ev = spath.Eval(segment, pos);
                        }
                    }
                    else
                    {
                        segment = ((Segment.Value % segCount) + segCount) % segCount;
                        if (constVelocity)
                            ev = spath.EvalWithConstVelocity(segment, pos);
                        else
                            ev = spath.Eval(segment, pos);
                    }

                    // Reset first, so that switching WithDirection off leaves a pure translation
                    // rather than the last orientation.
                    useMatrix = Matrix.Identity;
                    if (WithDirection.Value)
                    {
                        Vector3 forwardVector = Vector3.Normalize(new Vector3(ev.forward.x, ev.forward.y, ev.forward.z));
                        Vector3 upVector = new Vector3(ev.up.x, ev.up.y, ev.up.z);
                        Vector3 sideVector = Vector3.Cross(upVector, forwardVector);
                        sideVector.Normalize();

                        upVector = Vector3.Cross(forwardVector, sideVector);
                        upVector.Normalize();

                        useMatrix.M11 = sideVector.X;
                        useMatrix.M12 = sideVector.Y;
                        useMatrix.M13 = sideVector.Z;

                        useMatrix.M21 = upVector.X;
                        useMatrix.M22 = upVector.Y;
                        useMatrix.M23 = upVector.Z;

                        useMatrix.M31 = forwardVector.X;
                        useMatrix.M32 = forwardVector.Y;
                        useMatrix.M33 = forwardVector.Z;
                    }

                    useMatrix.M41 = ev.position.x;
                    useMatrix.M42 = ev.position.y;
                    useMatrix.M43 = ev.position.z;

                    if (World.SetValue(useMatrix))
                    {
                        // Marks the world of the abs nodes and of their reverse nodes dirty, so
                        // ABS.Validate2 recomputes the combined matrix.
                        if (this.absNodes != null)
                        {
                            absNodes.Invalidate(AbsGroup.World);
                            absNodes.InvalidateRevNodes();
                        }

                        groups |= BGroup.a;
                    }
                }
            }

            return groups;
        }

        #region Scene Tree Mechanism
        protected override AbsNodeBase CreateAbsNode()
        {
            return new ABS(this);
        }

        /// <summary>
        /// An inactive axis reports identity, so it behaves as a pass-through transform.
        /// </summary>
        public Matrix GetLocalMatrix(out bool isIdentity)
        {
            if (__inactive)
            {
                isIdentity = true;
                return Matrix.Identity;
            }
            
            isIdentity = useMatrix.IsIdentity;
            return useMatrix;
        }

        /// <summary>
        /// When a new tag id arrives and the path comes from the loader preset, the loader is
        /// registered under that id and its group A is invalidated, which forces a path reload.
        /// </summary>
        public void OnCinema4DTagChanged(Guid newTag)
        {
            if (Path.Value is PgSplinePathLoader pgSpline)
            {
                Cinema4dManager.RegisterObject(newTag, pgSpline);
                pgSpline.Invalidate(BGroup.A);
            }
        }

        /// <summary>
        /// Per-instance scene node that stores the combined world matrix and installs it while its
        /// subtree renders.
        /// </summary>
        class ABS : AbsNode, IAbsWorld
        {
            AxisFromPath axis;
            /// <summary>
            /// Cached result of ABS.Validate2, which WorldMatrix and ApplyWorld return.
            /// </summary>
            Matrix world;

            public ABS(AxisFromPath axis) : base(axis)
            {
                this.axis = axis;
            }

            #region IAbsWorld Members

            Matrix IAbsWorld.WorldMatrix
            {
                get { return world; }
            }

            GeoSystem IAbsWorld.GetGeoSystem
            {
                get { return null; }
            }

            void IAbsWorld.ApplyWorld(VDevice device)
            {
                device.GfxState.SetMs2Ws(ref world);
            }

            #endregion

            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
            {
                // Recomputes only when the world is dirty and the node is not manually blocked.
                if (!manualBlocked && (this.InvalidGroups & AbsGroup.InactiveWorld) != 0)
                {
                    if(axis.__inactive)
                    {
                        world = this.World.WorldMatrix;
                    }
                    else
                    {
                        Matrix myWorld = this.World.WorldMatrix;
                        // With row vectors, useMatrix × parent world applies the path transform in
                        // the parent's space. For example, a path point (1,0,0) under a parent
                        // translated by (0,5,0) ends up at (1,5,0).
                        Matrix.Multiply(ref axis.useMatrix, ref myWorld, out world);
                    }

                    // Passes the change on down the tree after the new matrix has been stored.
                    this.InvalidateWorld();
                }
            }

            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                // Setup pushes this node's world for the subtree, and Restore pops it afterwards.
                device.VRS.World.Setup(this);
                return true;
            }

            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {
                device.VRS.World.Restore();
            }
        }
        #endregion
    }
}
