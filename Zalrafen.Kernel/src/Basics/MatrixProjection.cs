/*
 * Builds the inherited matrix from the selected camera projection preset (field of view,
 * orthogonal or tracked) whenever group A changes, then hands over to the base validation. The
 * icon shown for the component follows the type of the selected preset.
 */
using System;
using System.Drawing;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Basics
{
    [MetaData]
    public class MatrixProjection : MatrixTransformation, IDynamicIcon
    {
        protected VGroupProperty<Camera.CameraProjection> _Projection;

        public MatrixProjection(VSite site, string name) : base(site, name)
        {
            // The group property starts on the field-of-view preset and expanded.
            _Projection = new VGroupProperty<Camera.CameraProjection>(this, BGroup.A) { Favored = true };

            _Projection.SelectPreset<Camera.CameraProjectionFOV>().Collapsed = false;
        }

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);

            serializer.Write(_Projection);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            var version = deserializer.ReadVersion(1);
            _Projection = (VGroupProperty<Camera.CameraProjection>)deserializer.ReadObject();
        }

        [PropertyGroupOption(typeof(Camera.CameraProjectionFOV), typeof(Camera.CameraProjectionOrthogonal), typeof(Camera.CameraProjectionTracked))]
        public Camera.CameraProjection Projection
        {
            get { return _Projection.Value; }
        }
        /// <summary>
        /// Exposes the group property itself, not only its current value.
        /// </summary>
        public VGroupProperty<Camera.CameraProjection> ProjectionProperty
        {
            get { return _Projection; }
        }

        /// <summary>
        /// B and PG are listed as inputs too, but only a change in A rebuilds the projection below.
        /// </summary>
        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.A | BGroup.B | BGroup.PG;
            }
        }

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                // Looks up the parent's first absolute node as a viewport. If the parent is not a
                // VLinkable or the node is not an IAbsViewport, null is passed to
                // GetProjectionMatrix as the layout engine.
                var layoutEngine = (Parent as VLinkable)?.FirstAbsNode as IAbsViewport;

                matrix = Projection.GetProjectionMatrix(layoutEngine?.Layoutengine);
            }

            return base.ValidateComponent2(renderer, device, groups);
        }

        Image IDynamicIcon.GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            try
            {
                // Compares exact types: FOV gives icon 0, orthogonal 1 and tracked 2. Any other
                // type, including a subclass of these, gets the default icon, and so does any
                // exception.
                if (Projection.GetType().Equals(typeof(Camera.CameraProjectionFOV)))
                {
                    return classIconProvider.GetClassIcon(this.GetType(), 0);
                }
                else if (Projection.GetType().Equals(typeof(Camera.CameraProjectionOrthogonal)))
                {
                    return classIconProvider.GetClassIcon(this.GetType(), 1);
                }
                else if (Projection.GetType().Equals(typeof(Camera.CameraProjectionTracked)))
                {
                    return classIconProvider.GetClassIcon(this.GetType(), 2);
                }
                else
                {
                    return classIconProvider.GetClassIcon(this.GetType());
                }
            }
            catch
            {
                return classIconProvider.GetClassIcon(this.GetType());
            }
        }
    }
}
