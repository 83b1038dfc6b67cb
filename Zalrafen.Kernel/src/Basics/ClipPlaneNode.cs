/*
 * Turns a scene node into a user clip plane that passes through the node's world origin, with its
 * orientation picked by an axis setting and a filter slot. The outer node holds the axis and
 * filter values, saves and loads them, and marks the world group of its runtime nodes invalid when
 * they change. The nested runtime node works out the plane equation and filter index in Validate2.
 * Its recording Setup then claims the next free device clip plane slot and sets needRestore. The
 * render Setup and Restore only turn that slot's mask bit on and off once that flag is set, and
 * the recording Restore hands the slot back.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Layers;
using System.Runtime.Serialization;
using SlimDX;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Basics
{
    [MetaData]
    public class ClipPlaneNode : VSingleLinkable, IDoNotOptimize
    {
        protected VInt32 _Axis;
        protected VInt32 _Filter;

        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.A | BGroup.PG;
            }
        }

        public override bool CanChangeName
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// The name is built from the filter, so a node with Filter B shows as "ClipPlane B";
        /// assigned names are dropped, which matches CanChangeName returning false.
        /// </summary>
        public override string Name
        {
            get
            {
                return String.Format("ClipPlane {0}", Filter);
            }
            set
            {
                // do nothing, because ClipPlane has special handling for Name (see above)
            }
        }

        [Sort(10, 1)]
        [VCategory("ClipPlane")]
        [DefaultValue(MirrorAxis.Y)]
        [Visual(VisualFlag.RepaintAll)]
        public MirrorAxis Axis 
        { 
            get
            {
                return (MirrorAxis)_Axis.Value;
            }
            set
            {
                _Axis.SetValue((int)value);
            }
        }

        [Sort(11, 1)]
        [VCategory("ClipPlane")]
        [DefaultValue(MirrorFilter.A)]
        [Visual(VisualFlag.RepaintAll)]
        public MirrorFilter Filter
        {
            get
            {
                return (MirrorFilter)_Filter.Value;
            }
            set
            {
                _Filter.SetValue((int)value);
            }
        }

        /// <summary>
        /// Both values start favored in group A, with axis Y and filter A, the same values named in
        /// the DefaultValue attributes.
        /// </summary>
        public ClipPlaneNode(VSite site, string name)
            : base(site, name)
        {
            _Axis = new VInt32(BGroup.A, this, (int)MirrorAxis.Y) { Favored = true };
            _Filter = new VInt32(BGroup.A, this, (int)MirrorFilter.A) { Favored = true };
        }

        /// <summary>
        /// Fields are written after a version marker, and Deserialize must read them back in this
        /// same order.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_Axis);
            serializer.Write(_Filter);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _Axis = (VInt32)deserializer.ReadObject();
            _Filter = (VInt32)deserializer.ReadObject();
        }

        /// <summary>
        /// A change to A or PG (the InputGroups) marks the runtime world invalid, so Validate2
        /// works out the plane and filter again; without this, edits to Axis or Filter would not
        /// reach the plane.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if (((groups & (BGroup.A | BGroup.PG)) != BGroup.None) && absNodes != null)
            {
                absNodes.Invalidate(AbsGroup.World);
            }
            return groups;
        }

        protected override AbsNodeBase CreateAbsNode()
        {
            return new ClipPlaneNode.ABS(this);
        }

        #region IDoNotOptimize Members

        public OptimzationBanReason GetReason()
        {
            return OptimzationBanReason.Rendering;
        }

        #endregion

        public enum MirrorAxis
        {
            X,
            Y,
            Z
        }

        public enum MirrorFilter
        {
            A,
            B,
            C,
            D
        }

        #region ABS Node

        internal class ABS : AbsNode, IAbsWorld, IRecordingAbsNode
        {
            ReplayFilter IRecordingAbsNode.RankFilter
            {
                get { return ReplayFilter.None; }
            }

            /// <summary>
            /// needRestore is true only while this node holds a device clip plane slot; it is set
            /// by the recording Setup and cleared by the recording Restore. The render Setup and
            /// Restore check it before they touch the clip mask.
            /// </summary>
            private bool needRestore;
            private bool ErrorReported;
            private byte clipPlaneNumber;
            private byte oldClipMask;
            private SlimDX.Matrix RotatedWorld;
            private Zalrafen.Kernel.Engine.Vector4 Plane;
            private int Filter;

            public ABS(ClipPlaneNode mirror)
                : base(mirror)
            {
            }

            void IRecordingAbsNode.AdviseAbsTree(AbsTree tree)
            {
                Layer3DRoot root = tree.FindNode<Layer3DRoot>(this, false);
                if (root != null)
                {
                    root.RegisterRecordingAbsNode(this);
                }
            }

            /// <summary>
            /// Slots are handed out like a stack: with a count of 2, this node takes plane 2, the
            /// count goes to 3, and bit 4 (1 &lt;&lt; 2) is ORed into the filter entry. Blocked or
            /// inactive nodes take no slot.
            /// </summary>
            void IRecordingAbsNode.Setup(VRenderer renderer, VRenderContext context)
            {
                needRestore = false;
                if (BlockFlags == AbsBlocked.None && !Inactive)
                {
                    VDevice device = renderer.Device;
                    byte clipPlanes = device.GfxState.ClipPlaneCount;
                    if (clipPlanes < 6)
                    {
                        clipPlaneNumber = clipPlanes;
                        device.GfxState.ClipPlaneCount = (byte)(clipPlanes + 1);
                        device.GfxState.SetClipPlane(clipPlanes, ref Plane);
                        device.GfxStateTracker.ClipPlaneFilter[Filter] |= (byte)(1 << clipPlanes);
                        needRestore = true;
                        // Clearing the flag after a success lets a later overflow log its error
                        // again, while overflow after overflow logs only once.
                        ErrorReported = false;
                    }
                    else
                    {
                        if(!ErrorReported)
                        {
                            VLog.Error(this.Linkable.ID, "Shader", "too many clip planes used (maximum is 6)", VPopup.Never);
                            ErrorReported = true;
                        }
                    }
                }
            }

            /// <summary>
            /// This undoes the count increment from Setup, so the next node can use the same slot
            /// again.
            /// </summary>
            void IRecordingAbsNode.Restore(VRenderer renderer, VRenderContext context)
            {
                if (needRestore)
                {
                    VDevice device = renderer.Device;
                    byte clipPlanes = device.GfxState.ClipPlaneCount;
                    device.GfxState.ClipPlaneCount = (byte)(clipPlanes - 1);
                    needRestore = false;
                }
            }

            /// <summary>
            /// The old mask is kept so Restore can put it back exactly, which leaves bits set by
            /// outer clip planes untouched.
            /// </summary>
            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                device.VRS.World.Setup(this);
                if (needRestore)
                {
                    oldClipMask = device.GfxState.ClipPlaneMask;
                    device.GfxState.ClipPlaneMask = (byte)(oldClipMask | (1 << clipPlaneNumber));
                }

                return true;
            }

            SlimDX.Matrix IAbsWorld.WorldMatrix
            {
                get
                {
                    return RotatedWorld;
                }
            }

            public GeoSystem GetGeoSystem
            {
                get
                {
                    return this.World.GetGeoSystem;
                }
            }

            void IAbsWorld.ApplyWorld(VDevice device)
            {
                device.GfxState.SetMs2Ws(ref RotatedWorld);
            }

            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {
                device.VRS.World.Restore();

                if (needRestore)
                {
                    device.GfxState.ClipPlaneMask = oldClipMask;
                }
            }

            /// <summary>
            /// Recomputes only when the world group is invalid and the node isn't manually blocked;
            /// RotatedWorld always starts from the plain world matrix, so an inactive node still
            /// reports that matrix.
            /// </summary>
            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
            {
                if (!manualBlocked && (InvalidGroups & AbsGroup.InactiveWorld) != AbsGroup.None)
                {
                    RotatedWorld = World.WorldMatrix;

                    if (!Inactive)
                    {
                        ClipPlaneNode mirror = Linkable as ClipPlaneNode;

                        SlimDX.Matrix worldMatrix = World.WorldMatrix;
                        Matrix44A wm = Matrix44A.FromSlim(ref worldMatrix);

                        // X turns the frame a quarter turn about Y and Y turns it a quarter turn
                        // about X; Z has no case and keeps the unrotated world matrix.
                        switch (mirror.Axis)
                        {
                            case MirrorAxis.X:
                                SlimDX.Matrix rotateY = SlimDX.Matrix.RotationY(1.5707964f);
                                RotatedWorld = SlimDX.Matrix.Multiply(rotateY, RotatedWorld);
                                break;
                            case MirrorAxis.Y:
                                SlimDX.Matrix rotateX = SlimDX.Matrix.RotationX(1.5707964f);
                                RotatedWorld = SlimDX.Matrix.Multiply(rotateX, RotatedWorld);
                                break;
                        }

                        Matrix44A m = Matrix44A.FromSlim(ref RotatedWorld);
                        // The normal is the negated m.k, and w is minus its dot product with m.l,
                        // so n·l + w = 0 and the point m.l lies on the plane.
                        Plane = -m.k;
                        Plane.w = -(Plane.x * m.l.x + Plane.y * m.l.y + Plane.z * m.l.z);
                        // Clamping keeps the index inside the filter array; if the array held two
                        // entries, filters C and D would both land in slot 1.
                        Filter = Misc.Clamp((int)mirror.Filter, 0, device.GfxStateTracker.ClipPlaneFilter.Length - 1);
                    }

                    // InvalidateWorld is called after the recompute so that nodes depending on
                    // this world pick up RotatedWorld, which IAbsWorld.WorldMatrix returns and
                    // ApplyWorld sends to the device.
                    InvalidateWorld();
                }
            }
        }
        #endregion
    }

    
}
