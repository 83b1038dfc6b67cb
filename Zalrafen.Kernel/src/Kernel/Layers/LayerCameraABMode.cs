/*
 * Defines a layer camera that mixes the camera chosen by its base class with a secondary camera
 * named by CameraB, weighted by Amount. The secondary name is held in a VString that a
 * CameraResolver works from. The resolver is built in CreateMembers and rebuilt after
 * deserialization, because deserializing replaces that VString. Validation, tree-change notices,
 * camera-path validation and referenced-layer collection go to the resolver first and then to the
 * base class. GetCameraInfo blends the base camera info with the resolved one, and IsActiveCamera
 * uses Amount to choose which of the two cameras count as active.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Windows.Forms.Design;
using System.Drawing.Design;
using System.Windows.Forms;

using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Layers;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using CameraList = System.Collections.Generic.List<string>;
using Zalrafen.Basics;

namespace Zalrafen.Kernel.Layers
{
	/// <summary>
    /// Represents a Camera definition for use in Zalrafen layers.
	/// </summary>
	[MetaData]
	public class LayerCameraABMode : LayerCameraDefault
	{		
        #region Constructors / current camera management

        /// <summary>
        /// Resolves the CameraB name to a camera. It is bound to the current _CameraB instance, so
        /// it has to be replaced whenever _CameraB is.
        /// </summary>
        private CameraResolver camResolver;

        #endregion

        #region Definitions / State

        public override String StaticName
        {
            get
            {
                return DN;
            }
        }

        public override string DisplayName
        {
            get
            {
                // Shows both camera names, for example "Main - Side" when Camera is "Main" and
                // CameraB is "Side".
                return String.Format("{0} - {1}", Camera, CameraB);
            }
        }

        #endregion

        #region Variable Definitions
        // CBV1 Definitions ------------------------------------------
        protected VString _CameraB;
        private VSingle _Amount;        
        #endregion

        #region Constructors / Destructors / Members

        /// <summary>
        /// Initializes a new instance of the <see cref="Zalrafen.Kernel.Layers.LayerCameraABMode"/> class.
        /// </summary>
        /// <param name="groupProperty">The group property.</param>
		/// <param name="preset">The default camera</param>
		public LayerCameraABMode( IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
		{
		}

        // CBV1 Dispose ----------------------------------------------
		/// <summary>
		/// Releases unmanaged and - optionally - managed resources
		/// </summary>
		/// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
		protected override void Dispose(bool disposing)
		{
            // The resolver is released before the base class disposes its own members.
            camResolver.Dispose();
			base.Dispose(disposing);
		}

        // CBV1 Create Members ---------------------------------------
        protected override void CreateMembers()
        {
            base.CreateMembers();
            // Created after the base members. The secondary camera starts with the name
            // DefaultCameraName.
            _CameraB =
                new VString(BGroup.A, Component, DefaultCameraName) { Favored = true };
            // The resolver takes the new VString, so it must be created after it.
            camResolver = new CameraResolver(_CameraB, null);            
            _Amount =
                new VSingle(BGroup.A, Component, 0f) { Favored = true };
        }
        #endregion

        #region Member naming and access
        // CameraB ---------------------------------------------------
        [Category("SecondaryCamera")]
		[EditorAttribute(@"Zalrafen.Designer.Wizards.LayerCameraEditor, Zalrafen.Designer",
			typeof(System.Drawing.Design.UITypeEditor))]
        [DefaultValue("(default)")]        
        [Sort(2)]
		public String CameraB
		{
			get { return _CameraB.Value; }
			set { _CameraB.SetValue(value); }
		}
          // Amount ---------------------------------------------------
        [VCategory("SecondaryCamera")]
        [MinMax(0f, 100f)]
        [DefaultValue(0f)]
        [Percentage]
        [VBindable(VBindableSupport.Both)]
        [Sort(3)]
        public float Amount
        {
            get { return _Amount.Value; }
            set { _Amount.SetValue(value); }
        }

        #endregion

        #region Loading/Storage
        // CBV1 Serialization ----------------------------------------
        protected override void Serialize(ISerializer serializer,
            StreamingContext context)
        {
            base.Serialize(serializer, context);
            // These fields follow the base data behind their own version number, and Deserialize
            // must read them back in this same order.
            serializer.WriteVersion(1);
            serializer.Write(_CameraB);
            serializer.Write(_Amount);
        }

        // CBV1 Deserialization --------------------------------------
        protected override void Deserialize(IDeserializer deserializer,
            StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            // These reads replace the instances made in CreateMembers. Any resolver built on the
            // old _CameraB stays out of date until OnDeserialization rebuilds it.
            _CameraB = (VString) deserializer.ReadObject();
            _Amount = (VSingle) deserializer.ReadObject();

        }

        // CBV1 Ondeserialize ----------------------------------------
        protected override void OnDeserialization(Object sender)
		{
			base.OnDeserialization(sender);
            camResolver = new CameraResolver(_CameraB, null);
		}

		#endregion
        
        #region CameraResolving
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            this.camResolver.Validate(this.IsEnabled, ref groups);
            // The BGroup.pg flag is added every time, after the resolver has updated groups and
            // before the base class sees them.
            groups |= BGroup.pg;
            base.Validate(renderer, device, ref groups);
        }
        public override void NotifyAbsTreeChanged()
        {
            this.camResolver.NotifyAbsTreeChanged();
            base.NotifyAbsTreeChanged();
        }
        public override void ValidatePathToCamera(VRenderer renderer, VDevice device, AbsNodeBase target)
        {
            camResolver.ValidatePathToCamera(renderer, device, target);
            base.ValidatePathToCamera(renderer, device, target);
        }
        #endregion

        #region Camera and layout calling

        public override CameraInfo GetCameraInfo(CameraInfo defaultCamera, LayoutEngine le)
        {
            // The base camera is computed first and is the starting point of the blend.
            var camInfoTemp = base.GetCameraInfo(defaultCamera, le);
                        
            Layer3DRoot root = Component as Layer3DRoot;
            CameraInfo camInfo= camResolver.GetCameraInfo();
            // If the secondary name does not resolve, the blend targets the caller's default
            // camera, so Amount then moves the result toward that default.
            if (camInfo == null)
                camInfo = defaultCamera;
            // Amount is passed unscaled, in the 0 to 100 range set by MinMax.
            return CameraInfo.Lerp((float)this.Amount, camInfoTemp, camInfo); 
        }

        public override bool IsActiveCamera(Camera camera)
        {
            bool orig = base.IsActiveCamera(camera);

            // The secondary camera counts only when a camera is given, free flight is off on the
            // owning Layer3DRoot, and the resolver recognizes the camera.
            bool resolved = camera != null && !(Component as Layer3DRoot).UseFreeFlight && camResolver.IsResolvedCamera(camera);
            // Example: at Amount 0 only the base answer counts, at 100 only the resolved one
            // counts, and at 50 a camera is active if either check passes.
            if(this.Amount == 0)
            {
                return orig;
            }
            if (this.Amount == 100)
            {
                return resolved;
            }
            return orig || resolved;
        }

        #endregion

        public override void CollectReferencedLayers(HashSet<Layer3DRoot> collected)
        {
            base.CollectReferencedLayers(collected);
            // Layers reached through the secondary camera are added after the base class has added
            // its own.
            this.camResolver.CollectReferencedLayers(collected);
        }
    }
}
