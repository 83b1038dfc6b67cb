/*
 * Sets the inherited matrix to the result matrix of the selected camera view preset
 * (pan/tilt/roll, look-at, orbit or tracked) whenever group A changes, then continues with base
 * validation. The component's icon shows which preset is chosen.
 */
using System;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Basics
{
    [MetaData]
    public class MatrixView : MatrixTransformation, IDynamicIcon
    {
        protected VGroupProperty<Camera.CameraView> _View;

        public MatrixView(VSite site, string name) : base(site, name)
        {
            // The group property starts on the pan/tilt/roll preset and expanded.
            _View = new VGroupProperty<Camera.CameraView>(this, BGroup.A) { Favored = true };

            _View.SelectPreset<Camera.CameraViewPanTiltRoll>().Collapsed = false;
        }

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);

            serializer.Write(_View);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            var version = deserializer.ReadVersion(1);
            _View = (VGroupProperty<Camera.CameraView>)deserializer.ReadObject();
        }

        [PropertyGroupOption(typeof(Camera.CameraViewPanTiltRoll), typeof(Camera.CameraViewLookAt), typeof(Camera.CameraViewOrbit), typeof(Camera.CameraViewTracked))]
        public Camera.CameraView View
        {
            get { return _View.Value; }
        }
        /// <summary>
        /// Gives access to the group property itself, for code that needs more than the current
        /// view value.
        /// </summary>
        public VGroupProperty<Camera.CameraView> ViewProperty
        {
            get { return _View; }
        }

        /// <summary>
        /// B and PG are inputs too, yet only a change in group A copies the view's matrix below.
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
                // The matrix is taken from the view's ResultMatrix rather than computed here.
                matrix = View.ResultMatrix;
            }

            return base.ValidateComponent2(renderer, device, groups);
        }

        System.Drawing.Image IDynamicIcon.GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            try
            {
                // Picks the icon index by exact preset type: pan/tilt/roll 0, look-at 1, orbit 2
                // and tracked 3. Other types and any exception fall back to the default icon.
                if (View.GetType().Equals(typeof(Camera.CameraViewPanTiltRoll)))
                {
                    return classIconProvider.GetClassIcon(this.GetType(), 0);
                }
                else if (View.GetType().Equals(typeof(Camera.CameraViewLookAt)))
                {
                    return classIconProvider.GetClassIcon(this.GetType(), 1);
                }
                else if (View.GetType().Equals(typeof(Camera.CameraViewOrbit)))
                {
                    return classIconProvider.GetClassIcon(this.GetType(), 2);
                }
                else if (View.GetType().Equals(typeof(Camera.CameraViewTracked)))
                {
                    return classIconProvider.GetClassIcon(this.GetType(), 3);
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
