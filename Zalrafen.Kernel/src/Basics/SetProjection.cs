/*
 * Node that feeds a projection matrix, set directly or through a binding, into rendering. The
 * matrix lives in a VMatrix tied to input group A. When that group is validated,
 * ValidateComponent2 copies its value into useMatrix and invalidates the projection group of the
 * render-side ABS node. ABS.Validate2 then adopts useMatrix, or another projection when the node
 * is inactive, and supplies it to the device through its IAbsProjection members and Setup/Restore.
 */
using System.Collections.Generic;
using System.Drawing;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using ImageList = System.Collections.Generic.List<System.Drawing.Image>;
using SlimDX;

namespace Zalrafen.Basics
{
    [MetaData]
    public class SetProjection : VSingleLinkable, IDynamicIcon
    {
        private VMatrix _Projection;

        protected override BGroup InputGroups { get { return BGroup.A; } }

        public override bool CanCollapseContent { get { return true; } }

        public SetProjection(VSite site, string name)
            : base(site, name)
        {
            // The matrix starts as identity until it is assigned or bound.
            _Projection = new VMatrix(BGroup.A, this, MatrixEx.Identity);
        }

        [VCategory("Projection"),
        VBindable(Substitutable = true)]
        public Matrix Projection { get { return _Projection.Value; } set { _Projection.SetValue(value); } }
        private void ResetProjection() { this.Projection = MatrixEx.Identity; }
        #region Serialization
        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_Projection);
        }
        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            // Replaces the VMatrix made in the constructor. The base state is read first because
            // Serialize wrote it first.
            this._Projection = (VMatrix)deserializer.ReadObject();
        }
        #endregion


        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // Only a change in group A refreshes the cached matrix, and the groups are passed back
            // as received. absNodes can be null, in which case only the cache is updated.
            if ((groups & BGroup.A) != 0)
            {
                useMatrix = _Projection.Value;
                if (absNodes != null)
                    absNodes.Invalidate(AbsGroup.Projection);
            }
            return groups;
        }

        #region IDynamicIcon Member
        protected override AbsNodeBase CreateAbsNode()
        {
            return new ABS(this);
        }

        public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            // When the matrix is bound to a source that provides its own dynamic icon, that icon
            // is shown; otherwise the class icon is used.
            if ((this._Projection.Binding != null) && (this._Projection.Binding.SourceC is IDynamicIcon))
                return ((IDynamicIcon)this._Projection.Binding.SourceC).GetImage(classIconProvider, renderer);
            return classIconProvider.GetClassIcon(this.GetType());
        }
        #endregion

        /// <summary>
        /// Snapshot taken in ValidateComponent2 and read by ABS.Validate2. The Projection setter
        /// does not update it directly, so a new value reaches rendering only after group A
        /// validates.
        /// </summary>
        private SlimDX.Matrix useMatrix = MatrixEx.Identity;

        class ABS : AbsNode, IAbsProjection
        {
            SetProjection setProj;

            public ABS(SetProjection setProj) : base(setProj)
            {
                this.setProj = setProj;
            }

            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
            {
                // Runs only when the projection group is invalid and manual validation is not
                // blocked. An inactive node takes the projection obtained with setup excluded
                // instead of its own matrix, then calls InvalidateProjection.
                if (!manualBlocked && (InvalidGroups & AbsGroup.InactiveProjection) != 0)
                {
                    if (Inactive)
                        proj = Projection.GetProjectionMatrix(device, RenderSetupManipulator.ExcludeSetup);
                    else
                        proj = setProj.useMatrix;
                    this.InvalidateProjection();
                }
            }

            Matrix proj;

            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                device.VRS.Projection.Setup(this);
                return true;
            }

            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {
                device.VRS.Projection.Restore();
            }

            #region IAbsProjection Member
            Matrix IAbsProjection.GetProjectionMatrix(VDevice device, RenderSetupManipulator allowedSetup, Viewport? viewport)
            {
                if (device != null)
                {
                    // When the requested flags contain ExcludeSetup, this node's own flags (with
                    // PrimaryProjection added) replace the caller's. Without a device, the stored
                    // matrix is returned untransformed.
                    if (allowedSetup.HasFlag(RenderSetupManipulator.ExcludeSetup))
                        return device.GetTransform(this.proj, TransformState.Projection, this.RenderSetupFlags(), viewport);
                    else
                        return device.GetTransform(this.proj, TransformState.Projection, allowedSetup, viewport);
                }
                return this.proj;
            }

            void IAbsProjection.ApplyProjection(VDevice device, RenderSetupManipulator allowedSetup)
            {
                if (allowedSetup.HasFlag(RenderSetupManipulator.ExcludeSetup))
                    device.SetTransformRef(TransformState.Projection, RenderSetupFlags(), ref this.proj);
                else
                    device.SetTransformRef(TransformState.Projection, allowedSetup, ref this.proj);
            }
            #endregion

            #region IAbsRenderSetup Member
            /// <summary>
            /// PrimaryProjection is always ORed into the given flags before RenderSetup combines
            /// them. With the default of 0, the result is based on PrimaryProjection alone.
            /// </summary>
            public RenderSetupManipulator RenderSetupFlags(RenderSetupManipulator currentFlags = 0)
            {
                return RenderSetup.RenderSetupFlags(currentFlags | Zalrafen.Kernel.Gfx.RenderSetupManipulator.PrimaryProjection);
            }
            #endregion
        }
    }
}
