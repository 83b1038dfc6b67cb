/*
 * Defines graph nodes that produce and apply a Direct3D view matrix. ViewBase holds an output
 * matrix and a coordinate-system choice. ViewCamera builds that matrix from a position and
 * pan/tilt/roll angles, and ViewLookAt builds it from a position, a target and a roll angle; each
 * does so when its Property1 group is validated and writes the result into the inherited Output1
 * matrix. SetView takes a matrix as a bindable Property1 value. Its render-side ABS node derives
 * the camera direction and position from that matrix, passes itself to device.VRS.View.Setup
 * before rendering and calls Restore afterwards. Every class writes its base data, a version
 * number and then its fields, and reads them back in that same order.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Runtime.Serialization;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Basics {
	#region Set View
	

	/// <summary>
	/// Single-linkable node whose only input group is Property1, which holds the matrix in _View;
	/// it also supplies a dynamic icon and a category order.
	/// </summary>
	[
		CategoryAttribute("World"),
		VToolBoxItem("View", "", "Icons.View.png", "Zalrafen.Nodes.Design",
		WizardType = "Zalrafen.Nodes.Design.ViewWizard, Zalrafen.Nodes.Design",
		WizardBaseType = "Zalrafen.Designer.Shared.IToolBoxWizard, Zalrafen.Designer"),
		ClassIcon("Icons.View.png", "Zalrafen.Nodes.Design"),
		Sort(40)
	]
	public class SetView : VSingleLinkable, IDynamicIcon, IManagedCategories {

		/// <summary>
		/// Belongs to Property1, the same group InputGroups returns, and starts as identity.
		/// </summary>
		protected VMatrix _View;

		protected override BGroup InputGroups{
			get { return BGroup.Property1; }
		}

		public override bool CanCollapseContent {
			get { return true; }
		}
		
		#region Constructor

		/// <summary>
		/// With an identity matrix, an unbound, unedited node leaves world coordinates unchanged in
		/// view space.
		/// </summary>
		public SetView (VSite site, string name) : base(site, name){
			_View = new VMatrix(BGroup.Property1, this, Microsoft.DirectX.Matrix.Identity);
		}

		#endregion

		#region Properties

		[
			Category("View"),
			VBindableAttribute(Substitutable = true)
		]
		public Matrix View {
			get { return _View.Value; }
			set { _View.SetValue(value); }
		}

		/// <summary>
		/// Follows the component-model Reset&lt;Property&gt; naming, which property grids find by
		/// reflection, and puts View back to the constructor's identity value.
		/// </summary>
		private void ResetView(){
			View = Matrix.Identity;
		}

		#endregion
		
		#region Marshalling
		/// <summary>
		/// Deserialize must read exactly what is written here, in this order: base data, version 1,
		/// then the matrix.
		/// </summary>
		protected override void Serialize (ISerializer serializer, StreamingContext context){
			base.Serialize (serializer, context);
            serializer.WriteVersion(1);
			serializer.Write(_View);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context) {
			base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
			// The deserialized VMatrix replaces the instance created in the constructor.
			_View = (VMatrix)deserializer.ReadObject();
		}
		#endregion


		#region Absolute Node Management

		protected override AbsNodeBase CreateAbsNode() {
			return new ABS(this);
		}
		
		/// <summary>
		/// If the View matrix is bound to a source that is itself an IDynamicIcon, such as another
		/// SetView, that source's image is shown; otherwise, including when there is no binding,
		/// the class icon for the runtime type is used.
		/// </summary>
		public System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer) {
			if (this._View.Binding != null && this._View.Binding.SourceC is IDynamicIcon) {
				return ((IDynamicIcon)this._View.Binding.SourceC).GetImage(classIconProvider, renderer);
			} else
				return classIconProvider.GetClassIcon(GetType());
		}


		/// <summary>
		/// Render-side node that caches the view matrix, the viewing direction and the camera
		/// position during Validate2 and serves them through IAbsView.
		/// </summary>
		private new class ABS : AbsNode, IAbsView {

			private SetView setView;

			public ABS(SetView setView) : base(setView) {
				this.setView = setView;
			}

            Matrix IAbsView.ViewMatrix
            {
				get { return view; }
			}

			Vector3 IAbsView.ViewDirection {
				get { return viewDir; }
			}

			Vector3 IAbsView.ViewPosition {
				get { return viewPos; }
			}

			/// <summary>
			/// Writes the cached matrix straight to the Direct3D device's view transform, so it
			/// reflects the last Validate2 run.
			/// </summary>
			void IAbsView.ApplyView(VDevice device) {
				device.Device.Transform.View = view;
			}

			#region Validate
			
			/// <summary>
			/// These three caches are refreshed together, so they always describe the same matrix.
			/// </summary>
			private Matrix view;
			private Vector3 viewDir;
			private Vector3 viewPos;

			/// <summary>
			/// Recomputes only when not manually blocked and when one of the two tested input
			/// groups is invalid. An inactive node copies the values already exposed by the
			/// inherited View; an active node derives them from its own matrix.
			/// </summary>
			protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked){
				if(!manualBlocked && (InvalidGroups & (BGroup.InputPropertyThis | BGroup.InputProperty3))!=0){
					if(Inactive){
						view = View.ViewMatrix;
						viewDir = View.ViewDirection;
						viewPos = View.ViewPosition;
					} else {
						view = setView.View;
						// The inverse of a view matrix maps camera space to world space: its third
						// row is the camera's forward axis and its fourth row is the camera
						// position. For example, ViewCamera's default gives M43 = 30; the inverse
						// has M43 = -30, so viewPos is (0,0,-30) and viewDir is (0,0,1).
						Matrix inv = Matrix.Invert(view);
						viewDir = new Vector3(inv.M31, inv.M32, inv.M33);
						viewPos = new Vector3(inv.M41, inv.M42, inv.M43);
					}
					// Called only after all three caches hold the new values.
					InvalidateView();
				}
			}

			#endregion

			/// <summary>
			/// Setup and Restore bracket rendering: this node is handed to the device's view state
			/// as IAbsView, and Restore calls the matching device method afterwards.
			/// </summary>
			protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context){
				device.VRS.View.Setup ((IAbsView)this);
				return true;
			}

			protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context){
				device.VRS.View.Restore ();
			}
		}
		#endregion

		private Matrix useMatrix = Matrix.Identity;
		private Vector3 useDirection = Vector3.Empty;
		private Vector3 usePosition = Vector3.Empty;

		#region IManagedCategories Members

        public bool CanSort
        {
			get { return true; }
		}

		public string[] GetDefaultCollapsed() {
			return null;
		}

		public virtual string[] GetSortedCats() {
			return new string[] { "View", "State" };
		}

		#endregion
	}
	#endregion


	#region View
	/// <summary>
	/// Hidden base for view generators: subclasses fill _View from their own properties, and System
	/// chooses the handedness.
	/// </summary>
	[VToolBoxItem("", "", "Icons.View.png", "Zalrafen.Nodes.Design")]
	[
		ClassIcon("Icons.View.png", "Zalrafen.Nodes.Design"),
		Sort(50)
	]
	[Browsable(false)]
	[CategoryAttribute("World")]
	public class ViewBase : VComponent, IManagedCategories {
		#region Properties
		/// <summary>
		/// Unlike SetView's matrix, this one is in Output1, so it holds a computed result rather
		/// than an input.
		/// </summary>
		protected VMatrix _View;
		/// <summary>
		/// Holds the VCoordinateSystem value as an int, cast in both directions by the System
		/// property.
		/// </summary>
		protected VInt32 _System;
		#endregion

		#region Groups
		protected override BGroup InputGroups {
			get { return BGroup.Property1; }
		}
		#endregion

		#region Properties

		[
			Category("View"),
			VBindable(VBindableSupport.Yes)
		]
		public Matrix View {
			get { return _View.Value; }
			set { _View.SetValue(value); }
		}

		[
			Category("Coordinates"),
			DefaultValue(VCoordinateSystem.LeftHanded)
		]
		public VCoordinateSystem System {
			get { return (VCoordinateSystem)_System.Value; }
			set { _System.SetValue((int)value); }
		}

		#endregion

		#region Constructor

		public ViewBase (VSite site, string name) : base(site, name){
			_View = new VMatrix(BGroup.Output1, this, Matrix.Identity);
			_System = new VInt32(BGroup.Property1, this, (int)VCoordinateSystem.LeftHanded);
		}

		#endregion

		#region Marshalling
		/// <summary>
		/// Version 2 covers both fields; Deserialize reads them in the same order.
		/// </summary>
		protected override void Serialize (ISerializer serializer, StreamingContext context){
			base.Serialize (serializer, context);
            serializer.WriteVersion(2);
			serializer.Write(_View);
			serializer.Write(_System);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context) {
			base.Deserialize(deserializer, context);
            deserializer.ReadVersion(2);
			_View = (VMatrix)deserializer.ReadObject();
			_System = (VInt32)deserializer.ReadObject();
		}
		#endregion


		#region IManagedCategories Members

		public bool CanSort {
			get { return true; }
		}

		/// <summary>
		/// This public method is not virtual; ViewCamera and ViewLookAt re-implement the interface
		/// explicitly, so calls through IManagedCategories on them use their own lists.
		/// </summary>
		public string[] GetSortedCats() {
			return new string[] { "Coordinates", "Position", "Target", "Direction", "Orbit" };
		}

		public string[] GetDefaultCollapsed() {
			return null;
		}

		#endregion
	}
	#endregion

	#region Camera
	/// <summary>
	/// Camera defined by a position and pan, tilt and roll angles in degrees.
	/// </summary>
	[
		Category("World"),
		ClassIcon("Icons.Camera.png", "Zalrafen.Nodes.Design"),
		Browsable(true),
		VToolBoxItem("Camera", "Camera", "Icons.Camera.png", "Zalrafen.Nodes.Design",
			BaseItem = typeof(ViewBase), ParentItem = typeof(SetView))
	]
	public class ViewCamera : ViewBase, IManagedCategories {
		/// <summary>
		/// Degrees divided by this give radians, e.g. 90 / 57.295776 ≈ 1.5708.
		/// </summary>
		private const float RAD = 57.295776f;		// = 180.0f / PI;
		#region Properties
		protected VSingle _PositionX;
		protected VSingle _PositionY;
		protected VSingle _PositionZ;
		protected VSingle _Pan;
		protected VSingle _Tilt;
		protected VSingle _Roll;
		#endregion

		#region Properties

		[Category("Position"), DefaultValue(0.0f)]
		public float PositionX {
			get { return _PositionX.Value; }
			set { _PositionX.SetValue(value); }
		}

		[Category("Position"), DefaultValue(0.0f)]
		public float PositionY {
			get { return _PositionY.Value; }
			set { _PositionY.SetValue(value); }
		}

		[Category("Position"), DefaultValue(-30.0f)]
		public float PositionZ {
			get { return _PositionZ.Value; }
			set { _PositionZ.SetValue(value); }
		}

		[
			Category("Direction"), DefaultValue(0.0f),
			Sort(10)
		]
		public float Pan {
			get { return _Pan.Value; }
			set { _Pan.SetValue(value); }
		}

		[
			Category("Direction"), DefaultValue(0.0f),
			Sort(20)
		]
		public float Tilt {
			get { return _Tilt.Value; }
			set { _Tilt.SetValue(value); }
		}

		[
			Category("Direction"), DefaultValue(0.0f),
			Sort(30)
		]
		public float Roll {
			get { return _Roll.Value; }
			set { _Roll.SetValue(value); }
		}

		#endregion

		#region Constructor

		/// <summary>
		/// Defaults put the camera at (0,0,-30) with no rotation; all six values are marked
		/// Favored.
		/// </summary>
		public ViewCamera (VSite site, string name) : base(site, name){
			_PositionX = new VSingle(BGroup.Property1, this, (float)0);
			_PositionY = new VSingle(BGroup.Property1, this, (float)0);
			_PositionZ = new VSingle(BGroup.Property1, this, -30);
			_Pan = new VSingle(BGroup.Property1, this, (float)0);
			_Tilt = new VSingle(BGroup.Property1, this, (float)0);
			_Roll = new VSingle(BGroup.Property1, this, (float)0);
			_PositionX.Favored = true;
			_PositionY.Favored = true;
			_PositionZ.Favored = true;
			_Pan.Favored = true;
			_Tilt.Favored = true;
			_Roll.Favored = true;
		}

		#endregion

		#region Marshalling
		protected override void Serialize (ISerializer serializer, StreamingContext context){
			base.Serialize (serializer, context);
            serializer.WriteVersion(1);
			serializer.Write(_PositionX);
			serializer.Write(_PositionY);
			serializer.Write(_PositionZ);
			serializer.Write(_Pan);
			serializer.Write(_Tilt);
			serializer.Write(_Roll);
		}

		protected override void Deserialize (IDeserializer deserializer, StreamingContext context){
			base.Deserialize (deserializer, context);
            deserializer.ReadVersion(1);
			_PositionX = (VSingle)deserializer.ReadObject();
			_PositionY = (VSingle)deserializer.ReadObject();
			_PositionZ = (VSingle)deserializer.ReadObject();
			_Pan = (VSingle)deserializer.ReadObject();
			_Tilt = (VSingle)deserializer.ReadObject();
			_Roll = (VSingle)deserializer.ReadObject();
		}
		#endregion
	
		
		#region Validate

		/// <summary>
		/// Runs only when Property1 is among the invalid groups, and returns the groups with
		/// Output1 added when the stored matrix accepts the new value.
		/// </summary>
		override protected BGroup ValidateComponent2 (VRenderer renderer, VDevice device, BGroup groups) {
			
			if ( (groups & BGroup.Property1)!=0 ) {
				Matrix m = Matrix.Identity;

				// The translation row moves every point by minus the camera position, so a camera
				// at z = -30 puts the world origin at z = 30.
				m.M41 = -_PositionX.Value;
				m.M42 = -_PositionY.Value;
				m.M43 = -_PositionZ.Value;

				// Each Multiply post-multiplies, so points are translated first and then rotated
				// by pan about Y, tilt about X and roll about Z, in that order. A zero angle skips
				// its multiplication.
				float f = _Pan.Value;
				if ( f!=0 )
					m.Multiply (Matrix.RotationY (f/RAD));

				f = _Tilt.Value;
				if ( f!=0 )
					m.Multiply (Matrix.RotationX (f/RAD));

				f = _Roll.Value;
				if ( f!=0 )
					m.Multiply (Matrix.RotationZ (f/RAD));

				// Negating the third column flips the sign of view-space z. With the default
				// camera, M43 goes from 30 to -30, so the origin ends up at z = -30, in front of a
				// camera that looks down negative z.
				if ( System == VCoordinateSystem.RightHanded ) {
					m.M13 = -m.M13;
					m.M23 = -m.M23;
					m.M33 = -m.M33;
					m.M43 = -m.M43;
				}

				// When SetValue returns true, Output1 joins the returned groups.
				if ( _View.SetValue(m) )
					groups |= BGroup.Output1;
			}

			return groups;
		}

		#endregion


		#region IManagedCategories Members

		/// <summary>
		/// Explicit re-implementation: these members, not ViewBase's public ones, answer calls made
		/// through the interface.
		/// </summary>
		bool IManagedCategories.CanSort {
			get { return true; }
		}

		string[] IManagedCategories.GetSortedCats() {
            return new string[] { "Coordinates", "Position", "Direction", "State" };
		}

		/// <summary>
		/// The Coordinates category starts collapsed, so the handedness setting stays out of the
		/// way.
		/// </summary>
		string[] IManagedCategories.GetDefaultCollapsed() {
			return new string[] { "Coordinates" };
		}

		#endregion
	}

	#endregion

	#region LookAt
	[
		Category("World"),
		Browsable(true),
		VToolBoxItem("LookAt", "LookAt", "Icons.LookAt.png", "Zalrafen.Nodes.Design",
			BaseItem = typeof(ViewBase), ParentItem = typeof(SetView)),
		ClassIcon("Icons.LookAt.png", "Zalrafen.Nodes.Design")
	]
	public class ViewLookAt : ViewBase, IManagedCategories {
		private const float RAD = 57.295776f;		// = 180.0f / PI;
		#region Properties
		protected VSingle _PositionX;
		protected VSingle _PositionY;
		protected VSingle _PositionZ;
		protected VSingle _TargetX;
		protected VSingle _TargetY;
		protected VSingle _TargetZ;
		protected VSingle _Roll;
		#endregion

		#region Properties
		[Category("Position"), DefaultValue(0.0f)]
		public float PositionX {
			get { return _PositionX.Value; }
			set { _PositionX.SetValue(value); }
		}

		[Category("Position"), DefaultValue(0.0f)]
		public float PositionY {
			get { return _PositionY.Value; }
			set { _PositionY.SetValue(value); }
		}

		[Category("Position"), DefaultValue(-30.0f)]
		public float PositionZ {
			get { return _PositionZ.Value; }
			set { _PositionZ.SetValue(value); }
		}

		[Category("Target"), DefaultValue(0.0f)]
		public float TargetX {
			get { return _TargetX.Value; }
			set { _TargetX.SetValue(value); }
		}

		[Category("Target"), DefaultValue(0.0f)]
		public float TargetY {
			get { return _TargetY.Value; }
			set { _TargetY.SetValue(value); }
		}

		[Category("Target"), DefaultValue(0.0f)]
		public float TargetZ {
			get { return _TargetZ.Value; }
			set { _TargetZ.SetValue(value); }
		}

		[Category("Direction"), DefaultValue(0.0f)]
		public float Roll {
			get { return _Roll.Value; }
			set { _Roll.SetValue(value); }
		}

		#endregion

		#region Constructor

		/// <summary>
		/// Defaults place the camera at (0,0,-30) aiming at the origin with no roll.
		/// </summary>
		public ViewLookAt (VSite site, string name) : base(site, name){
			_PositionX = new VSingle(BGroup.Property1, this, (float)0);
			_PositionY = new VSingle(BGroup.Property1, this, (float)0);
			_PositionZ = new VSingle(BGroup.Property1, this, -30f);
			_TargetX = new VSingle(BGroup.Property1, this, (float)0);
			_TargetY = new VSingle(BGroup.Property1, this, 0f);
			_TargetZ = new VSingle(BGroup.Property1, this, 0f);
			_Roll = new VSingle(BGroup.Property1, this, 0f);
			_PositionX.Favored = true;
			_PositionY.Favored = true;
			_PositionZ.Favored = true;
			_TargetX.Favored = true;
			_TargetY.Favored = true;
			_TargetZ.Favored = true;
			_Roll.Favored = true;
		}

		#endregion

		#region Marshalling
		protected override void Serialize (ISerializer serializer, StreamingContext context){
			base.Serialize (serializer, context);
            serializer.WriteVersion(1);
			serializer.Write(_PositionX);
			serializer.Write(_PositionY);
			serializer.Write(_PositionZ);
			serializer.Write(_TargetX);
			serializer.Write(_TargetY);
			serializer.Write(_TargetZ);
			serializer.Write(_Roll);
		}

		protected override void Deserialize (IDeserializer deserializer, StreamingContext context){
			base.Deserialize (deserializer, context);
            deserializer.ReadVersion(1);
			_PositionX = (VSingle)deserializer.ReadObject();
			_PositionY = (VSingle)deserializer.ReadObject();
			_PositionZ = (VSingle)deserializer.ReadObject();
			_TargetX = (VSingle)deserializer.ReadObject();
			_TargetY = (VSingle)deserializer.ReadObject();
			_TargetZ = (VSingle)deserializer.ReadObject();
			_Roll = (VSingle)deserializer.ReadObject();
		}
		#endregion
	
		#region Validate

		override protected BGroup ValidateComponent2 (VRenderer renderer, VDevice device, BGroup groups) {
			
			if ( (groups & BGroup.Property1)!=0 ) {
				Matrix m;

				// The up vector starts as +Y and is then rolled about the Z axis only, independent
				// of the viewing direction.
				Vector3 position = new Vector3(_PositionX.Value, _PositionY.Value, _PositionZ.Value);
				Vector3 target = new Vector3(_TargetX.Value, _TargetY.Value, _TargetZ.Value);
				Vector3 up = new Vector3(0, 1, 0);

				// TransformNormal rotates up in place without translation. For Roll = 90,
				// RotationZ(-π/2) turns (0,1,0) into (1,0,0).
				up.TransformNormal ( Matrix.RotationZ( -_Roll.Value / 180.0f * (float)Math.PI) );

				// The same position, target and up give a left- or right-handed view depending on
				// System.
				if ( System == VCoordinateSystem.RightHanded ) {
					m = Matrix.LookAtRH(position, target, up);
				} else {
					m = Matrix.LookAtLH(position, target, up);
				}

				if ( _View.SetValue(m) )
					groups |= BGroup.Output1;

			}

			return groups;
		}

		#endregion


		#region IManagedCategories Members

		bool IManagedCategories.CanSort {
			get { return true; }
		}

		string[] IManagedCategories.GetSortedCats() {
            return new string[] { "Coordinates", "Position", "Target", "Direction", "State" };
            }

		/// <summary>
		/// As with ViewCamera, Coordinates starts collapsed, and these explicit members override
		/// ViewBase's lists for interface calls.
		/// </summary>
		string[] IManagedCategories.GetDefaultCollapsed() {
			return new string[] { "Coordinates" };
		}

		#endregion
	}

	#endregion

}
