/*
 * Supplies the projection matrix for the part of the scene graph this node links to. The matrix is
 * held in a VMatrix in the LiveUpdate group. ValidateComponent2 copies it into useMatrix and
 * invalidates the projection group of the node's render nodes. The nested ABS node then reads
 * useMatrix during validation and pushes itself onto the device's projection stack in Setup, which
 * Restore pops.
 */
using Microsoft.DirectX;

using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Zalrafen.Basics
{
    [Category("World")]
    [VToolBoxItem("Projection", "", "Icons.Projection.png", "Zalrafen.Nodes.Design",
		WizardType = "Zalrafen.Nodes.Design.ProjectionWizard, Zalrafen.Nodes.Design",
		WizardBaseType = "Zalrafen.Designer.Shared.IToolBoxWizard, Zalrafen.Designer")]
	[ClassIcon("Icons.Projection.png", "Zalrafen.Nodes.Design")]
    [Sort(30)]
    public class SetProjection : VSingleLinkable, IDynamicIcon
    {
        /// <summary>
        /// Backing value object for Projection; the constructor creates it and Deserialize replaces
        /// it with the stored instance.
        /// </summary>
        private VMatrix _Projection;

        [Category("Projection")]
        [VBindable(Substitutable = true)]
        public Matrix Projection
        {
            get { return _Projection.Value; }
            set { _Projection.SetValue(value); }
        }

        /// <summary>
        /// Follows the .NET ResetPropertyName naming that property descriptors find by reflection,
        /// and sets the matrix back to the constructor's default.
        /// </summary>
        private void ResetProjection()
        {
            Projection = Matrix.Identity;
        }

        public SetProjection(VSite site, string name) : base (site, name)
        {
            // Registered in BGroup.LiveUpdate, the same group InputGroups reports and
            // ValidateComponent2 tests, so edits to Projection reach the render nodes.
            _Projection = new VMatrix(BGroup.LiveUpdate, this, Matrix.Identity);
        }

        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.LiveUpdate;
            }
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Version 1 is the only layout; Deserialize must read the same fields in the same
            // order.
            serializer.WriteVersion(1);
            serializer.Write(_Projection);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _Projection = (VMatrix)deserializer.ReadObject();
        }

        public override bool CanCollapseContent
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Snapshot of the projection taken during component validation; ABS nodes read this field
        /// rather than the VMatrix itself.
        /// </summary>
        Matrix useMatrix = Matrix.Identity;

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // Only a LiveUpdate change refreshes the snapshot; groups are returned unchanged
            // either way. The null check skips invalidation when no render nodes exist yet.
            if ((groups & BGroup.LiveUpdate) != 0)
            {
                useMatrix = _Projection.Value;

                if (absNodes != null)
                    absNodes.Invalidate(AbsGroup.Projection);
            }

            return groups;
        }

        /// <summary>
        /// Render-side node that exposes the chosen matrix through IAbsProjection and applies it to
        /// the DirectX device transform.
        /// </summary>
        private class ABS : AbsNode, IAbsProjection
        {
            SetProjection setProj;
            Matrix proj;

            public ABS(SetProjection setProj) : base(setProj)
            {
                this.setProj = setProj;
            }

            Matrix IAbsProjection.ProjectionMatrix
            {
                get { return proj; }
            }

            void IAbsProjection.ApplyProjection(VDevice device)
            {
                device.Device.Transform.Projection = proj;
            }

			protected override void  Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
			{
                // Recomputes on a projection change or on initialization. An inactive node takes
                // the matrix from its own Projection member instead of the owner's snapshot, so it
                // passes the surrounding projection through; InvalidateProjection then propagates
                // the change.
                if (!manualBlocked && (InvalidGroups & (AbsGroup.Projection | AbsGroup.Initialize)) != 0)
                {
                    if (Inactive) proj = Projection.ProjectionMatrix;
                    else proj = setProj.useMatrix;
                    InvalidateProjection();
                }
			}

            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                // Setup always returns true, so the node always takes part in rendering; each
                // Setup must be matched by the Restore below.
                device.VRS.Projection.Setup(this);
                return true;
            }

            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {
                device.VRS.Projection.Restore();
            }
        }

        protected override AbsNodeBase CreateAbsNode()
        {
            return new ABS(this);
        }

        #region IDynamicIcon Members

        public System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            // When the matrix is bound to a source that draws its own icon, that icon is shown;
            // otherwise the static class icon is used.
            if (_Projection.Binding != null && _Projection.Binding.SourceC is IDynamicIcon)
            {
                return ((IDynamicIcon)_Projection.Binding.SourceC).GetImage(classIconProvider, renderer);
            }
            else
            {
                return classIconProvider.GetClassIcon(this.GetType());
            }
        }

        #endregion


    }

}
