/*
 * Turns an object's world transform so that it faces the viewer, either freely, with some axes
 * held to the object's own rotation, or fully aligned to the screen, and exposes the result as a
 * local transform. The BillboardAxis properties feed ValidateComponent2, which packs them into an
 * AxisLock mask and invalidates the render-tree nodes. The nested ABS node then recomputes its
 * world matrix in Validate2 whenever the incoming world or view changes. It writes baseWorld and
 * billboardMatrix back onto its owner, and GetLocalMatrix reads those two matrices.
 * PgTransformationBase is an abstract property group that hands out a stored local matrix together
 * with its identity flag.
 */
using System;
using SlimDX;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

using G = Zalrafen.Kernel.Gfx;
using System.Xml.XPath;
using System.Runtime.Serialization;
using Zalrafen.Kernel.Input;
using System.ComponentModel;
using System.Windows.Forms;



namespace Zalrafen.Basics
{
    [MetaDataAttribute()]
    public class BillboardAxis : VSingleLinkable, IManagedCategories, ILocalTransformation, IDoNotCount
    {
        /// <summary>
        /// Returned by GetDefaultCollapsed; null means no category is reported as collapsed by
        /// default.
        /// </summary>
        private static readonly string[] COLLAPSED = null;
        [Localizable(false)]
        private static readonly string[] SORTED = new string[] { "Camera" , "Billboard" };

        /// <summary>
        /// The billboard properties are all created in group A, so a change to any of them reaches
        /// ValidateComponent2 with the A bit set.
        /// </summary>
        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.A;
            }
        }


        #region class ABS
        /// <summary>
        /// Render-tree node that stands between the incoming world and view and the children. It
        /// replaces the world matrix with the billboarded one and passes every view query straight
        /// through to the upstream view.
        /// </summary>
        private class ABS : AbsNode, IAbsWorld, IAbsBaseExt, IAbsView
        {
            private BillboardAxis axis;

            /// <summary>
            /// World matrix handed to the device and to downstream nodes; it is recomputed only in
            /// Validate2.
            /// </summary>
            private Matrix world;

            public ABS(BillboardAxis axis)
                : base(axis)
            {
                this.axis = axis;
            }

            #region IAbsWorld Member
            Matrix IAbsWorld.WorldMatrix
            {
                get { return world; }
            }

            #endregion


            #region IAbsBaseExt Members

            public GeoSystem GetGeoSystem
            {
                get { return World.GetGeoSystem; }
            }

            #endregion

            #region IAbsWorld Members

            void IAbsWorld.ApplyWorld(VDevice device)
            {
                device.GfxState.SetMs2Ws(world);
            }

            #endregion


            #region IAbsView Member

            public Matrix ViewMatrix
            {
                get { return View.ViewMatrix; }
            }

            public Vector3 ViewDirection
            {
                get { return View.ViewDirection; }
            }

            public Vector3 ViewPosition
            {
                get { return View.ViewPosition; }
            }

            public Matrix ViewOrigin
            {
                get { return View.ViewOrigin; }
            }


            /// <summary>
            /// Delegates to the upstream view unchanged; billboarding alters the world transform
            /// only, never the camera.
            /// </summary>
            public void ApplyView(VDevice device, RenderSetupManipulator allowedSetup)
            {
                View.ApplyView(device, allowedSetup);
            }

            #endregion

            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
            {
                if (!manualBlocked)
                {

                    // Recomputes only when the incoming world or view was invalidated, because the
                    // camera and the parent transform are the only inputs that move the result.
                    if (((InvalidGroups & AbsGroup.InactiveWorld) != 0) ||
                        ((InvalidGroups & AbsGroup.InactiveView) != 0))
                    {
                        // The exact value XYZ means all three axis toggles are off, so nothing
                        // turns. Screen mode is 8 alone and therefore still takes the billboard
                        // path. The owner's matrices are reset to identity so that GetLocalMatrix
                        // yields no extra rotation.
                        if (axis.__inactive || axis.axisLocks == AxisLock.XYZ)
                        {
                            world = World.WorldMatrix;
                            axis.baseWorld = MatrixEx.Identity;
                            axis.billboardMatrix = MatrixEx.Identity;
                        }
                        else
                        {
                            axis.baseWorld = World.WorldMatrix;
                            world = Billboard();
                            axis.billboardMatrix = world;
                        }
                        // Children must see the new world matrix, so they are invalidated after
                        // every recomputation, including the pass-through case.
                        InvalidateWorld();

                        if (RevNode != null)
                        {
                            RevNode.Invalidate(axis.absNodes.BBValidationLayer, false);
                        }
                    }
                }
            }

            /// <summary>
            /// Setup pushes this node as the current world and Restore pops it, so the two calls
            /// must stay paired around the children.
            /// </summary>
            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                device.VRS.World.Setup(this);
                return true;
            }

            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {
                device.VRS.World.Restore();
            }

            /// <summary>
            /// Row-vector convention: the rows of the upper 3x3 are the basis axes and M41..M43 is
            /// the translation. The result keeps the object's position and scale but swaps its
            /// orientation for one that faces the camera.
            /// </summary>
            private Matrix Billboard()
            {
                Matrix local = World.WorldMatrix;
                Matrix viewM = View.ViewMatrix;

                Vector3 scale;
                // With UseMatrix set, the fixed ViewMatrix property stands in for the live camera,
                // so the billboard faces that matrix instead.
                if (axis._UseMatrix.Value)
                {
                    viewM = axis._ViewMatrix.Value;
                }

                Matrix inv = Matrix.Invert(viewM);

                // Screen mode copies the inverse view rotation, which lines the object up with the
                // screen plane rather than pointing it at the camera position. Example: a uniform
                // local scale of 2 gives row lengths of 2, so each row of the inverse view is
                // doubled and the object keeps its size.
                if ((axis.axisLocks & AxisLock.Screen) != 0)
                {
                    scale.X = new Vector3(local.M11, local.M12, local.M13).Length();
                    scale.Y = new Vector3(local.M21, local.M22, local.M23).Length();
                    scale.Z = new Vector3(local.M31, local.M32, local.M33).Length();
                    Matrix n = inv;

                    n.M11 *= scale.X;
                    n.M12 *= scale.X;
                    n.M13 *= scale.X;

                    n.M21 *= scale.Y;
                    n.M22 *= scale.Y;
                    n.M23 *= scale.Y;

                    n.M31 *= scale.Z;
                    n.M32 *= scale.Z;
                    n.M33 *= scale.Z;

                    // Translation comes from the object, not from the camera, so the billboard
                    // stays where it was placed.
                    n.M41 = local.M41;
                    n.M42 = local.M42;
                    n.M43 = local.M43;
                    return n;
                }
                // pos is the camera position, taken from the translation row of the inverse view.
                // up and eye are the second and third columns of the view matrix, which are the
                // camera's up and forward axes in world space.
                Vector3 pos = new Vector3(inv.M41, inv.M42, inv.M43);
                Vector3 up = new Vector3(viewM.M12, viewM.M22, viewM.M32);
                Vector3 eye = new Vector3(viewM.M13, viewM.M23, viewM.M33);
                Vector3 center = new Vector3(local.M41, local.M42, local.M43);
                Vector3 dir = center - pos;

                // A Z lock forces world up, which stops the billboard from rolling with the
                // camera. A Y lock removes the X component and an X lock removes the Y component
                // of the direction.
                if ((axis.axisLocks & AxisLock.Z) != 0)
                {
                    up = new Vector3(0, 1, 0);
                }
                if ((axis.axisLocks & AxisLock.Y) != 0)
                {
                    dir.X = 0;
                }
                if ((axis.axisLocks & AxisLock.X) != 0)
                {
                    dir.Y = 0;
                }

                if ((axis.axisLocks & AxisLock.Screen) == 0)
                {
                    // A squared distance below 0.0001, meaning the camera is within 0.01 of the
                    // object, would give an unstable normalisation, so the reversed camera forward
                    // is used instead. Example: dir (3,0,4) has a squared length of 25 and becomes
                    // (0.6,0,0.8).
                    float length = dir.LengthSquared();
                    if (length < 0.0001f)
                    {
                        dir = -eye;
                    }
                    else
                    {
                        dir *= (float)(1.0f / Math.Sqrt(length));
                    }
                }
                else
                {
                    dir = eye;
                }

                // Builds an orthonormal basis: n2 is the right axis, perpendicular to up and dir,
                // and o is the corrected up, perpendicular to both.
                Vector3 n2 = Vector3.Cross(up, dir);
                n2.Normalize();
                Vector3 o = Vector3.Cross(dir, n2);
            
                // Starting from a copy of local keeps its translation row and fourth column; only
                // the 3x3 rotation is replaced.
                Matrix lookAt = local;
            
                lookAt.M11 = n2.X; lookAt.M21 = o.X; lookAt.M31 = dir.X;
                lookAt.M12 = n2.Y; lookAt.M22 = o.Y; lookAt.M32 = dir.Y;
                lookAt.M13 = n2.Z; lookAt.M23 = o.Z; lookAt.M33 = dir.Z;

                // Translation is cleared so that the decomposition returns only the scale and
                // rotation angles.
                local.M41 = local.M42 = local.M43 = 0;
                Vector3 angle;
                MatrixDecomposition.Decompose(local, out scale, out angle);
            
                Matrix scale2 = Matrix.Scaling(scale);
            
                // Locked axes keep the object's own rotation angle about that axis, applied before
                // scaling and before the facing basis. With no locks, or with no original
                // rotation, only scale and facing are used.
                if (axis.axisLocks != AxisLock.None && !axis.axisLocks.HasFlag(AxisLock.Screen) && angle != Vector3Ex.Empty)
                {
                    float y = 0;
                    float x = 0;
                    float z = 0;
                    if ((axis.axisLocks & AxisLock.X) != 0)
                    {
                        x = angle.X;
                    }
                    if ((axis.axisLocks & AxisLock.Y) != 0)
                    {
                        y = angle.Y;
                    }
                    if ((axis.axisLocks & AxisLock.Z) != 0)
                    {
                        z = angle.Z;
                    }

                    // RotationYawPitchRoll takes yaw about Y, pitch about X and roll about Z, so
                    // the angles are passed in the order y, x, z.
                    Matrix rotate = Matrix.RotationYawPitchRoll(y, x, z);
                    return rotate * scale2 * lookAt;
                }
                else
                {
                    return scale2 * lookAt;
                }
            }
        }
        #endregion

        #region VResource Member

        protected override AbsNodeBase CreateAbsNode()
        {
            return new ABS(this);
        }

        #endregion

        /// <summary>
        /// Bit flags in which a set bit means that axis is held to the object's own rotation. XYZ
        /// is X|Y|Z, and Screen stands alone as a separate mode.
        /// </summary>
        [Flags]
        protected enum AxisLock : int
        {
            None = 0,
            X = 1,
            Y = 2,
            Z = 4,
            Screen = 8,
            XYZ = 7
        }

        protected VMatrix _ViewMatrix;
        protected VBoolean _UseMatrix;
        protected VBoolean _ScreenOrientated;

        protected VBoolean _BillboardX;
        protected VBoolean _BillboardY;
        protected VBoolean _BillboardZ;

        public BillboardAxis(VSite site, string name)
            : base(site, name)
        {
            // The default view matrix is a translation of 30 along Z, which is the same value
            // ResetViewMatrix restores.
            _ViewMatrix = new VMatrix(BGroup.A, this, Matrix.Translation(0.0f, 0.0f, 30.0f));
            _UseMatrix = new VBoolean(BGroup.A, this, false);

            // All three axes default to billboarded, which gives an empty lock mask and full
            // camera facing.
            _BillboardX = new VBoolean(BGroup.A, this, true);
            _BillboardY = new VBoolean(BGroup.A, this, true);
            _BillboardZ = new VBoolean(BGroup.A, this, true);

            _ScreenOrientated = new VBoolean(BGroup.A, this, false);

            _BillboardX.Favored = true;
            _BillboardY.Favored = true;
            _BillboardZ.Favored = true;
            _ScreenOrientated.Favored = true;

        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Deserialize must read the same version and the same six values in the same order.
            serializer.WriteVersion(2);
            serializer.Write(_ViewMatrix);
            serializer.Write(_UseMatrix);
            serializer.Write(_BillboardX); 
            serializer.Write(_BillboardY); 
            serializer.Write(_BillboardZ); 
            serializer.Write(_ScreenOrientated);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(2);
            _ViewMatrix = (VMatrix)deserializer.ReadObject();
            _UseMatrix = (VBoolean)deserializer.ReadObject();
            _BillboardX = (VBoolean)deserializer.ReadObject();
            _BillboardY = (VBoolean)deserializer.ReadObject();
            _BillboardZ = (VBoolean)deserializer.ReadObject();
            _ScreenOrientated = (VBoolean)deserializer.ReadObject();

            // The cached matrices are not serialized, so they start at identity until the next
            // validation recomputes them.
            billboardMatrix = MatrixEx.Identity;
            baseWorld = MatrixEx.Identity;
        }

        [VCategory("Camera")]
        [VBindable(Substitutable = true)]
        [Sort(1)]
        public Matrix ViewMatrix
        {
            get { return _ViewMatrix.Value; }
            set { _ViewMatrix.SetValue (value); }
        }

        private void ResetViewMatrix()
        {
            ViewMatrix = Matrix.Translation(0.0f, 0.0f, 30.0f);
        }

        [VCategory("Camera")]
        [DefaultValue(false)]
        [Sort(2)]
        public bool UseMatrix
        {
            get { return _UseMatrix.Value; }
            set { _UseMatrix.SetValue(value); }
        }

        [Category("Billboard")]
        [DefaultValue(false)]
        [Sort(1)]
        public bool ScreenOrientated
        {
            get { return _ScreenOrientated.Value; }
            set { _ScreenOrientated.SetValue(value); }
        }

        [VCategory("Billboard")]
        [DefaultValue(true)]
        [Sort(2)]
        public bool BillboardX
        {
            get { return _BillboardX.Value; }
            set { _BillboardX.SetValue(value); }
        }

        [VCategory("Billboard")]
        [DefaultValue(true)]
        [Sort(3)]
        public bool BillboardY
        {
            get { return _BillboardY.Value; }
            set { _BillboardY.SetValue(value); }
        }

        [VCategory("Billboard")]
        [DefaultValue(true)]
        [Sort(4)]
        public bool BillboardZ
        {
            get { return _BillboardZ.Value; }
            set { _BillboardZ.SetValue(value); }
        }
        /// <summary>
        /// Null until the first call, so the first comparison with a bool always differs and the
        /// visibility is set once.
        /// </summary>
        bool? lastSOValue;

        private void UpdatePropertyVisibility()
        {
            // Runs only in design mode. The editor refresh happens only when ScreenOrientated
            // actually changed since the last call.
            if(VRenderer.DesignMode)
            if (!lastSOValue.Equals(_ScreenOrientated.Value))
            {
                // In screen mode the per-axis toggles have no effect, so they are hidden from the
                // editor.
                if (_ScreenOrientated.Value) // lock completely
                {
                    _BillboardX.Hidden = true;
                    _BillboardY.Hidden = true;
                    _BillboardZ.Hidden = true;
                }
                else
                {
                    _BillboardX.Hidden = false;
                    _BillboardY.Hidden = false;
                    _BillboardZ.Hidden = false;
                }
                lastSOValue = _ScreenOrientated.Value;
                Global.GLOBALBRIDGE?.RefreshEditors(this, false);
            }
        }

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                // Each axis whose Billboard toggle is off adds its lock bit. Example: only
                // BillboardY off gives Y, which is 2.
                axisLocks = AxisLock.None;
                if (!_BillboardX.Value)
                {
                    axisLocks |= AxisLock.X;
                }
                if (!_BillboardY.Value)
                {
                    axisLocks |= AxisLock.Y;
                }
                if (!_BillboardZ.Value)
                {
                    axisLocks |= AxisLock.Z;
                }
                // Screen mode replaces the whole mask, discarding any axis bits set above.
                if(_ScreenOrientated.Value)  // lock completely
                {
                    axisLocks = AxisLock.Screen;
                }
                UpdatePropertyVisibility();

                // Invalidating the world group is what makes ABS.Validate2 recompute with the new
                // mask. absNodes can still be null when no node has been created yet.
                if (absNodes != null)
                {
                    absNodes.Invalidate(AbsGroup.World);
                    absNodes.InvalidateRevNodes();
                }
            }
            // The groups are returned unchanged.
            return groups;
        }

        protected AxisLock axisLocks;
        protected Matrix billboardMatrix = MatrixEx.Identity;
        protected Matrix baseWorld = MatrixEx.Identity;

        #region IManagedCategories Member

        public bool CanSort
        {
            get { return true; }
        }

        public string[] GetDefaultCollapsed()
        {
            return COLLAPSED;
        }

        public virtual string[] GetSortedCats()
        {
            return SORTED;
        }

        #endregion

        /// <summary>
        /// Gives the transform that carries the incoming world to the billboarded one: the result
        /// times baseWorld equals billboardMatrix. When the node is inactive this is identity.
        /// </summary>
        public Matrix GetLocalMatrix(out bool isIdentity)
        {
            if (__inactive)
            {
                isIdentity = true;
                return Matrix.Identity;
            }
            else
            {
                isIdentity = false;
                Matrix inv;
                Matrix.Invert(ref baseWorld, out inv);
                // An inverse whose four diagonal entries are all zero is treated as unusable, and
                // identity is reported instead.
                if (inv.M11 == 0 && inv.M22 == 0 && inv.M33 == 0 && inv.M44 == 0)
                {
                    isIdentity = true;
                    return Matrix.Identity;
                }
                else
                {
                    return Matrix.Multiply(billboardMatrix, inv);
                }
            }
        }
    }


    [MetaData()]
    public abstract class PgTransformationBase : DeferrablePropertyGroup, ILocalTransformation
    {
        protected PgTransformationBase(IGroupProperty groupProperty, PropertyGroupPreset preset) :
            base(groupProperty, preset) { }
        protected override void CreateMembers()
        {
            base.CreateMembers();
        }


        #region ILocalTransformation Member

        internal bool useMatrixIsIdentity;
        /// <summary>
        /// Internal, so only code in this assembly can set these values. GetLocalMatrix returns
        /// them as stored, without recomputing anything.
        /// </summary>
        internal Matrix useMatrix = MatrixEx.Identity;

        public Matrix GetLocalMatrix(out bool isIdentity)
        {
            isIdentity = useMatrixIsIdentity;
            return useMatrix;
        }

        #endregion

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Writes only a version marker, and Deserialize must read the same version 1.
            serializer.WriteVersion(1);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
        }
    }

}
