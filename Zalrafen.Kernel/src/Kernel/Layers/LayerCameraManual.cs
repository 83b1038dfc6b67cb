/*
 * Builds a camera's view and projection matrices from three user-editable property groups: a
 * selectable view, an ordered list of origin transforms and a selectable projection. CreateMembers
 * sets up the groups with defaults, Serialize and Deserialize store them in a fixed order, and
 * GetCameraInfo combines them into a CameraInfo instance that is kept on the object and reused
 * between calls. Validate makes a change in group A also mark the property-group pass for
 * recomputation.
 */
using System.Windows.Media;
using System.Runtime.Serialization;
using System.ComponentModel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Basics;
using static Zalrafen.Basics.Camera;

namespace Zalrafen.Kernel.Layers
{
    /// <summary>
    /// Provides the camera transformation for a custom camera.
    /// </summary>
    [MetaDataAttribute]
    public class LayerCameraManual : LayerCameraDefinition
    {
        #region PropertyGroups

        /// <summary>
        /// All three groups are registered under BGroup.A, so an edit to any of them triggers the
        /// widening of the group flags in Validate.
        /// </summary>
        protected VGroupProperty<CameraView> _View;
        protected VGroupPropertyList<CameraOrigin> _Origin;
        protected VGroupProperty<CameraProjection> _Projection;


        /// <summary>
        /// Recomputed at the start of every GetCameraInfo call; lets the view steps skip
        /// multiplying by an identity origin.
        /// </summary>
        private bool OriginMatrixIsIdentity;
        private SlimDX.Matrix OriginMatrix;


        #endregion

        #region Live Properties
        /// <summary>
        /// Uses DN as the static name and returns an empty display name.
        /// </summary>
        public override string StaticName => DN;
        public override string DisplayName => "";

        #endregion

        #region non property members
        /// <summary>
        /// The camera info holding the result
        /// </summary>
        CameraInfo cameraInfo = new CameraInfo();
        #endregion

        public LayerCameraManual(Zalrafen.Kernel.CModel.IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
        {
        }

        #region public methods

        [VBindable(VBindableSupport.None)]
        [PropertyGroupOption(typeof(CameraViewPanTiltRoll),
                             typeof(CameraViewLookAt),
                             typeof(CameraViewOrbit),
                             typeof(CameraViewTracked),
                             typeof(CameraViewMatrix))]
        public CameraView View
        {
            get { return _View.Value; }
            set { _View.SetValue(value); }
        }

        /// <summary>
        /// Exposes only a getter; entries are added to the list through Add rather than by
        /// replacing it.
        /// </summary>
        [VBindable(VBindableSupport.None)]
        [PropertyGroupOption(typeof(CameraOriginMatrix), typeof(CameraOriginOffset), typeof(CameraOriginRotate), Label = "Offset")]
        public IGroupPropertyList<CameraOrigin> Origin
        {
            get { return _Origin.Value; }
        }

        /// <summary>
        /// Adds an origin option to the manual camera
        /// </summary>
        public T Add<T>(PropertyGroupPreset preset) where T : CameraOrigin
        {
            return _Origin.Add<T>(preset);
        }

        [VBindable(VBindableSupport.None)]
        [PropertyGroupOption(typeof(CameraProjectionFOV),
                             typeof(CameraProjectionOrthogonal),
                             typeof(CameraProjectionTracked),
                             typeof(CameraProjectionMatrix))]
        public CameraProjection Projection
        {
            get { return _Projection.Value; }
            set { _Projection.SetValue(value); }
        }

        #endregion

        #region VOBject Members
        protected override void CreateMembers()
        {
            base.CreateMembers();

            // View and projection each receive a preset here, while the origin list starts empty,
            // so GetCameraInfo then uses the view matrix unchanged.
            _View = new VGroupProperty<CameraView>(this, BGroup.A) { Favored = true };
            _Projection = new VGroupProperty<CameraProjection>(this, BGroup.A) { Favored = true };

            // set default view and projection
            _View.SelectPreset<CameraViewPanTiltRoll>(null).Collapsed = false;
            _Projection.SelectPreset<CameraProjectionFOV>(null);



            _Origin = new VGroupPropertyList<CameraOrigin>(this, BGroup.A) { Favored = true };
        }

        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Deserialize reads version 1 and the three groups in this same order, so the write
            // order must match the read order.
            serializer.WriteVersion(1);
            serializer.Write(_View);
            serializer.Write(_Projection);

            serializer.Write(_Origin);
        }
        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            // The groups come from the stream instead of CreateMembers, and the cached cameraInfo
            // is then replaced so no result from before loading is returned.
            _View = (VGroupProperty<CameraView>)deserializer.ReadObject();
            _Projection= (VGroupProperty<CameraProjection>)deserializer.ReadObject();

            _Origin = (VGroupPropertyList<CameraOrigin>)deserializer.ReadObject();

            // reset camera info
            cameraInfo = new CameraInfo();
        }
        #endregion

        #region LayerCameraDefinition
        public override CameraInfo GetCameraInfo(CameraInfo defaultCamera, LayoutEngine le)
        {
            TrackingData tdData = new TrackingData();
            bool tdGood = false;

            OriginMatrixIsIdentity = true;
            OriginMatrix = SlimDX.Matrix.Identity;
            // Builds the product as Multiply(item, accumulated), so with origins a then b the
            // result is b times a; null entries are skipped and do not clear the identity flag.
            foreach(var origin in Origin.Items)
            {

                if (origin != null)
                {
                    OriginMatrix = SlimDX.Matrix.Multiply(origin.ResultMatrix, OriginMatrix);
                    OriginMatrixIsIdentity = false;
                }
            }

            if (View == null)
            {
                var xf = SlimDX.Matrix.Identity;
                // With no view selected, an identity matrix with -30 in the z translation is
                // inverted, giving a view matrix that translates by +30 along z.
                xf.M43 = -30;
                xf.Invert();

                cameraInfo.SetView(xf);
            }
            else if (View is Zalrafen.Basics.Camera.CameraViewTracked)
            {
                // tdGood records that tracking data exists, so the tracked-projection step further
                // down does not create a second instance.
                tdData = new TrackingData();
                tdGood = true;
                SlimDX.Matrix xf = OriginMatrix;

                if (OriginMatrixIsIdentity)
                {
                    // Tracked views supply two matrices, Ws2Cs0 and Ws2Cs1, and both are passed to
                    // SetView.
                    cameraInfo.SetView(tdData.Ws2Cs0.ToSlim(), tdData.Ws2Cs1.ToSlim());
                }
                else
                {
                    // The origin is placed on the left, so points pass through the origin
                    // transform before the tracked matrix.
                    SlimDX.Matrix xf0 = SlimDX.Matrix.Multiply(OriginMatrix, tdData.Ws2Cs0.ToSlim());
                    SlimDX.Matrix xf1 = SlimDX.Matrix.Multiply(OriginMatrix, tdData.Ws2Cs1.ToSlim());

                    cameraInfo.SetView(xf0, xf1);
                }

            }
            else
            {
                SlimDX.Matrix mat = View.ResultMatrix;
                if (!OriginMatrixIsIdentity)
                {
                    // The same left-side ordering as the tracked case, applied to the selected
                    // view's ResultMatrix.
                    mat = SlimDX.Matrix.Multiply(OriginMatrix, mat);
                }
                cameraInfo.SetView(mat);
            }
            cameraInfo.SetOrigin(OriginMatrix);


            if (Projection is CameraProjectionTracked)
            {

                // A view that is not tracked leaves tdGood false, so tracking data is created here
                // on demand.
                if (!tdGood)
                {
                    tdData = new TrackingData();
                    tdGood = true;
                }
                cameraInfo.SetProj(tdData.Cs2Ss0.ToSlim(), tdData.Cs2Ss1.ToSlim());
            }
            else
            {
                // For a projection that is not tracked, the LayoutEngine is passed through so the
                // projection can compute its matrix from the layout.
                cameraInfo.SetProj(Projection.GetProjectionMatrix(le));
            }


            // The same cameraInfo instance is returned on every call, so callers that keep it see
            // it change on the next call.
            return cameraInfo;
        }

        public override bool IsActiveCamera(Zalrafen.Basics.Camera camera)
        {
            // Reports this camera as active for any camera argument.
            return true;
        }

        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            // Whenever group A is invalid, the pg group is also set before the base call, so the
            // property groups are recalculated in that pass.
            if ((groups & BGroup.A) != 0)
            {
                // pre-compute on A, but PropertyGroups are calculated in pg
                groups |= BGroup.pg;
            }
            base.Validate(renderer, device, ref groups);
        }
        #endregion
    }
}
