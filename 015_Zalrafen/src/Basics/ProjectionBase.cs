/*
 * Supplies projection matrices as components: a shared base holds the output matrix plus
 * coordinate handedness and near/far depth, and three subclasses compute that matrix from their
 * own settings. Each subclass's ValidateComponent2 runs its work only when the Mandatory group is
 * flagged. It reads the stored values, builds a left- or right-handed matrix and stores it in the
 * base's projection value, adding Output to the returned groups when that store reports true. The
 * perspective and orthogonal variants size an off-center window from width, height and a center,
 * and the orthogonal one can also shear by depth. The field-of-view variant takes its aspect from
 * the viewport and builds an off-center matrix by hand when its center is shifted. Serialization
 * writes the base block first, then each subclass's own versioned block, and reading must follow
 * exactly the same order.
 */
using System;
using System.Drawing.Design;
using System.Runtime.Serialization;
using System.ComponentModel;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Basics
{
	
	/// <summary>
	/// Base class for all Projections (a plugin that provides a Projection Matrix
	/// for a SetProjection Node)
	/// </summary>
	[VToolBoxItem("", "", "Icons.Projection.png", "Zalrafen.Nodes.Design")]
	[Browsable(false)]
	[ClassIcon("Icons.Projection.png", "Zalrafen.Nodes.Design")]
	[Sort(40)]
	[Category("World")]
	public class ProjectionBase : VComponent
	{
		#region Fields
		
		/// <summary>
		/// Output matrix shared by every projection; it is created in the Public group, unlike the
		/// settings below, and starts as identity until a subclass validation replaces it.
		/// </summary>
		protected VMatrix _Projection;
		/// <summary>
		/// Handedness is kept as a plain integer and cast to and from VCoordinateSystem by the
		/// System property; the constructor seeds it with 1.
		/// </summary>
		protected VInt32 _System;
		/// <summary>
		/// Near and far are passed unchanged to every subclass's matrix builder and live in the
		/// Mandatory group, the group each subclass checks before rebuilding.
		/// </summary>
		protected VSingle _Near;
		protected VSingle _Far;
		#endregion

		protected override BGroup InputGroups
		{
			get
			{
				return BGroup.Mandatory;
			}
		}

		/// <summary>
		/// The setter writes straight into the output value, but a subclass's next validation with
		/// Mandatory flagged overwrites it with a computed matrix.
		/// </summary>
		[VBindable(VBindableSupport.Input)]
		[Category("Projection")]
		public Matrix Projection
		{
			get
			{
				return this._Projection.Value;
			}
			set
			{
				this._Projection.SetValue(value);
			}
		}

		#region UI Properties
		
		[Category("Coordinates")]
		[DefaultValue(VCoordinateSystem.LeftHanded)]
		public VCoordinateSystem System
		{
			get { return (VCoordinateSystem)this._System.Value; }
			set { this._System.SetValue((int)value); }
		}
		
		[DefaultValue(1.0f)]
		[Sort(1)]
		[Category("Depth Range")]
		public float Near
		{
			get
			{
				return this._Near.Value;
			}
			set
			{
				this._Near.SetValue(value);
			}
		}

		[DefaultValue(10000.0f)]
		[Sort(2)]
		[Category("Depth Range")]
		public float Far
		{
			get
			{
				return this._Far.Value;
				
			}
			set
			{
				this._Far.SetValue(value);
			}
		}

		#endregion

		/// <summary>
		/// Creates the base values before any subclass constructor runs, so subclasses can read
		/// near, far and handedness; defaults are near 1 and far 10000.
		/// </summary>
		public ProjectionBase(VSite site, string name) : base(site, name) 
		{
			this._Projection = new VMatrix(BGroup.Public, this, Matrix.Identity);
			this._System = new VInt32(BGroup.Mandatory, this, 1);
			this._Near = new VSingle(BGroup.Mandatory, this, 1.0f);
			this._Far = new VSingle(BGroup.Mandatory, this, 10000.0f);
						
			
		}

		/// <summary>
		/// Writes version 1 and then the four values in a fixed order; subclasses call this first
		/// and append their own block after it.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context) 
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			
			serializer.Write(this._Projection);
			serializer.Write(this._System);
			serializer.Write(this._Near);
			serializer.Write(this._Far);
			
		}

		/// <summary>
		/// Replaces the constructor-made values with stored ones; the read order must mirror
		/// Serialize exactly, since each ReadObject result is cast to the type expected at that
		/// position.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context) 
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			this._Projection = (VMatrix)deserializer.ReadObject();
			this._System = (VInt32)deserializer.ReadObject();
			this._Near = (VSingle)deserializer.ReadObject();
			this._Far = (VSingle)deserializer.ReadObject();
		}

	}

	[ClassIcon("Icons.Perspective.png", "Zalrafen.Nodes.Design")]
	[VToolBoxItem("Perspective", "Perspective", "Icons.Perspective.png",
		"Zalrafen.Nodes.Design", BaseItem=typeof (ProjectionBase), ParentItem=typeof (SetProjection))]
	[Browsable(true)]
	[Category("World")]
	public class ProjectionPerspective : ProjectionBase, IManagedCategories
	{
		#region Fields
		/// <summary>
		/// Width and height size the viewing window, and X and Y move its center; all four feed the
		/// off-center perspective builder.
		/// </summary>
		protected VSingle _Width;
		protected VSingle _Height;
		protected VSingle _X;
		protected VSingle _Y;
		#endregion

		#region UI Properties
		[MinMax(0F)]
		[DefaultValue(10.0f)]
		[Sort(1)]
		[Category("Size")]
		public float Width
		{
			get
			{
				return this._Width.Value;
			}
			set
			{
				this._Width.SetValue(value);
			}
		}

		[DefaultValue(10.0f)]
		[Category("Size")]
		[MinMax(0F)]
		[Sort(2)]
		public float Height
		{
			get
			{
				return this._Height.Value;
			}
			set
			{
				this._Height.SetValue(value);
			}
		}
	

		[DefaultValue(0.0f)]
		[Category("Center")]
		public float X
		{
			get
			{
				return this._X.Value;
			}
			set
			{
				this._X.SetValue(value);
			}
		}

		[DefaultValue(0.0f)]
		[Category("Center")]
		public float Y
		{
			get
			{
				return this._Y.Value;
			}
			set
			{
				this._Y.SetValue(value);
			}
		}
	
		#endregion

		#region Constructor/(De)Serialization
		/// <summary>
		/// Width and height start at 5 and the center at the origin; all four values go into the
		/// Mandatory group that triggers a rebuild.
		/// </summary>
		public ProjectionPerspective(VSite site, string name) : base(site, name) {
			this._Width = new VSingle(BGroup.Mandatory, this, 5.0f);
			this._Height = new VSingle(BGroup.Mandatory, this, 5.0f);
			this._X = new VSingle(BGroup.Mandatory, this, 0.0f);
			this._Y = new VSingle(BGroup.Mandatory, this, 0.0f);
			
			this._Width.Favored = true;
			this._Height.Favored = true;
			this._X.Favored = true;
			this._Y.Favored = true;

		}

		/// <summary>
		/// Own block comes after the base block, tagged version 1, and Deserialize reads it back in
		/// the same four-value order.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context) 
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			
			serializer.Write(this._Width);
			serializer.Write(this._Height);
			serializer.Write(this._X);
			serializer.Write(this._Y);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context) 
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			this._Width = (VSingle)deserializer.ReadObject();
			this._Height = (VSingle)deserializer.ReadObject();
			this._X = (VSingle)deserializer.ReadObject();
			this._Y = (VSingle)deserializer.ReadObject();
		}

		#endregion

		/// <summary>
		/// Rebuilds only when Mandatory is flagged; otherwise the incoming groups are returned
		/// unchanged and the previous matrix stays.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.Mandatory) != 0)
			{
				float width = this._Width.Value;
				float height = this._Height.Value;
				float cX = this._X.Value;
				float cY = this._Y.Value;
				float near = this._Near.Value;
				float far = this._Far.Value;

				// The window is centered on (X, Y): width 5, height 5, X 1, Y 0 give left -1.5,
				// right 3.5, bottom -2.5, top 2.5. These bounds lie on the near plane, so the same
				// width spans a wider angle when Near is smaller.
				float left = -(width) / 2.0f + cX;
				float right = (width) / 2.0f + cX;
				float bottom = -(height) / 2.0f + cY;
				float top = (height) / 2.0f + cY;
				
				Matrix proj;

				// Any System value other than RightHanded takes the left-handed builder.
				if (this.System == VCoordinateSystem.RightHanded)
					proj = Matrix.PerspectiveOffCenterRH(left, right, bottom, top, near, far);
				else
					proj = Matrix.PerspectiveOffCenterLH(left, right, bottom, top, near, far);
				

				// Output is added only when SetValue returns true; the other incoming flags are
				// kept either way.
				if (this._Projection.SetValue(proj)) groups |= BGroup.Output;
			}
			return groups;
		}

		#region IManagedCategories Members

		bool IManagedCategories.CanSort
		{
			get
			{
				return true;
			}
		}
		/// <summary>
		/// Category order for the property grid; each name must match a Category attribute used on
		/// this class or its base.
		/// </summary>
		string[] IManagedCategories.GetSortedCats()
		{
			return new string[] {
				               	"Coordinates",
				               	"Size",
				               	"Center",
				               	"Depth Range"
				               };
		}

		/// <summary>
		/// Size is absent from this list, so of the sorted categories only it is not marked
		/// collapsed by default.
		/// </summary>
		string[] IManagedCategories.GetDefaultCollapsed()
		{
			return new string[] {
				               	"Coordinates",
				               	"Center",
				               	"Depth Range"
				               };
		}
		#endregion
	}

	[ClassIcon("Icons.Orthogonal.png", "Zalrafen.Nodes.Design")]
	[VToolBoxItem("Orthogonal", "Ortho", "Icons.Orthogonal.png",
		"Zalrafen.Nodes.Design", BaseItem=typeof (ProjectionBase), ParentItem=typeof (SetProjection))]
	[Browsable(true)]
	[Category("World")]
	public class ProjectionOrthogonal : ProjectionBase, IManagedCategories
	{
		#region Fields
		/// <summary>
		/// Same window fields as the perspective variant, plus Z as the reference depth and two
		/// factors that shear x and y by depth.
		/// </summary>
		protected VSingle _Width;
		protected VSingle _Height;
		protected VSingle _X;
		protected VSingle _Y;
		protected VSingle _Z;
		protected VSingle _ZShiftX;
		protected VSingle _ZShiftY;
		#endregion

		#region UI Properties
		[DefaultValue(10.0f)]
		[Sort(1)]
		[Category("Size")]
		[MinMax(0F)]
		public float Width
		{
			get
			{
				return this._Width.Value;
			}
			set
			{
				this._Width.SetValue(value);
			}
		}
		
		[MinMax(0F)]
		[Category("Size")]
		[DefaultValue(10.0f)]
		[Sort(2)]
		public float Height
		{
			get
			{
				return this._Height.Value;
			}
			set
			{
				this._Height.SetValue(value);
			}
		}

		[DefaultValue(0.0f)]
		[Category("Center")]
		public float X
		{
			get
			{
				return this._X.Value;
			}
			set
			{
				this._X.SetValue(value);
			}
		}

		[DefaultValue(0.0f)]
		[Category("Center")]
		public float Y
		{
			get
			{
				return this._Y.Value;
			}
			set
			{
				this._Y.SetValue(value);
			}
		}
	
		[DefaultValue(30.0f)]
		[Category("Center")]
		public float Z
		{
			get
			{
				return this._Z.Value;
			}
			set
			{
				this._Z.SetValue(value);
			}
		}

		/// <summary>
		/// ZShift factors have no practical bound and a 0.01 step through MinMax, since useful
		/// shears are small fractions.
		/// </summary>
		[DefaultValue(0.0f)]
		[Category("ZShift")]
		[MinMax(Single.MinValue, Single.MaxValue, 0.01f)]
		public float ZShiftX
		{
			get
			{
				return this._ZShiftX.Value;
			}
			set
			{
				this._ZShiftX.SetValue(value);
			}
		}
		
		[MinMax(Single.MinValue, Single.MaxValue, 0.01f)]
		[Category("ZShift")]
		[DefaultValue(0.0f)]
		public float ZShiftY
		{
			get
			{
				return this._ZShiftY.Value;
			}
			set
			{
				this._ZShiftY.SetValue(value);
			}
		}
		#endregion

		#region Constructor/(De)Serialization

		/// <summary>
		/// Width and height start at 10 here and Z at 30; the shear factors start at 0, which
		/// leaves the plain orthographic matrix.
		/// </summary>
		public ProjectionOrthogonal(VSite site, string name) : base(site, name) {
			this._Width = new VSingle(BGroup.Mandatory, this, 10.0f);
			this._Height = new VSingle(BGroup.Mandatory, this, 10.0f);
			this._X = new VSingle(BGroup.Mandatory, this, 0.0f);
			this._Y = new VSingle(BGroup.Mandatory, this, 0.0f);
			this._Z = new VSingle(BGroup.Mandatory, this, 30.0f);
			this._ZShiftX = new VSingle(BGroup.Mandatory, this, 0.0f);
			this._ZShiftY = new VSingle(BGroup.Mandatory, this, 0.0f);
			
			this._Width.Favored = true;
			this._Height.Favored = true;
			this._X.Favored = true;
			this._Y.Favored = true;
			this._Z.Favored = true;
			this._ZShiftX.Favored = true;
			this._ZShiftY.Favored = true;



		}

		/// <summary>
		/// Writes version 1 and the seven values after the base block; Deserialize relies on this
		/// exact order.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context) 
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			
			serializer.Write(this._Width);
			serializer.Write(this._Height);
			serializer.Write(this._X);
			serializer.Write(this._Y);
			serializer.Write(this._Z);
			serializer.Write(this._ZShiftX);
			serializer.Write(this._ZShiftY);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context) 
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			this._Width = (VSingle)deserializer.ReadObject();
			this._Height = (VSingle)deserializer.ReadObject();
			this._X = (VSingle)deserializer.ReadObject();
			this._Y = (VSingle)deserializer.ReadObject();
			this._Z = (VSingle)deserializer.ReadObject();
			this._ZShiftX = (VSingle)deserializer.ReadObject();
			this._ZShiftY = (VSingle)deserializer.ReadObject();
		}
		#endregion

		

		/// <summary>
		/// Rebuilds only when Mandatory is flagged, as in the perspective variant.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.Mandatory) != 0)
			{
				float width = this._Width.Value;
				float height = this._Height.Value;
				float cX = this._X.Value;
				float cY = this._Y.Value;
				float cZ = this._Z.Value;
				float near = this._Near.Value;
				float far = this._Far.Value;

				// Orthographic bounds are in view units at every depth: width 10 and X 0 give left
				// -5 and right 5 regardless of Near.
				float left = -(width) / 2.0f + cX;
				float right = (width) / 2.0f + cX;
				float bottom = -(height) / 2.0f + cY;
				float top = (height) / 2.0f + cY;
				
				Matrix proj;

				if (this.System == VCoordinateSystem.RightHanded)
					proj = Matrix.OrthoOffCenterRH(left, right, bottom, top, near, far);
				else
					proj = Matrix.OrthoOffCenterLH(left, right, bottom, top, near, far);

				float zX = this._ZShiftX.Value;
				float zY = this._ZShiftY.Value;

				//http://www.sco.com/developers/devspecs/sec1040-3.html
				//http://www.opengl.org/discussion_boards/ubbthreads.php?ubb=showflat&Number=127791

				if (zX != 0.0f || zY != 0.0f)
				{
					// Skipped when both factors are zero. Otherwise the third row's x and y
					// entries take the factors, so clip x gains zX times view z, and adding zX*Z
					// to the translation makes the total shift zX*(z + Z). Example: zX 0.01, Z 30
					// moves a point at z 0 by 0.3 and one at z -30 not at all.
					proj.M31 = zX;
					proj.M32 = zY;
					proj.M41 += zX * cZ;
					proj.M42 += zY * cZ;
				}
				// Stored after the optional shear, so Output reflects the final matrix.
				if (this._Projection.SetValue(proj)) groups |= BGroup.Output;

			}
			return groups;
		}

		#region IManagedCategories Members

		bool IManagedCategories.CanSort
		{
			get
			{
				return true;
			}
		}
		/// <summary>
		/// ZShift is placed between Center and Depth Range in the grid.
		/// </summary>
		string[] IManagedCategories.GetSortedCats()
		{
			return new string[] {
				               	"Coordinates",
				               	"Size",
				               	"Center",
				               	"ZShift",
				               	"Depth Range"
				               };
		}

		/// <summary>
		/// Size and ZShift are absent, so they are not marked collapsed by default.
		/// </summary>
		string[] IManagedCategories.GetDefaultCollapsed()
		{
			return new string[] { "Coordinates", "Center", "Depth Range"	};
		}
		#endregion
	}

	[VToolBoxItem("Field of View", "FOV", "Icons.FieldOfView.png",
		"Zalrafen.Nodes.Design", BaseItem=typeof (ProjectionBase), ParentItem=typeof (SetProjection))]
	[ClassIcon("Icons.FieldOfView.png", "Zalrafen.Nodes.Design")]
	[Browsable(true)]
	[Category("World")]
	public class ProjectionFovy : ProjectionBase, IManagedCategories, IGlobalComponent
	{



		#region Fields
		/// <summary>
		/// Degrees per radian, about 57.2958; dividing degrees by it gives radians, e.g. 45 / RAD
		/// is about 0.785.
		/// </summary>
		private const float RAD = 180.0f/(float)global::System.Math.PI;

		/// <summary>
		/// Center offsets are percentages, divided by 100 in validation before they shift the
		/// frustum.
		/// </summary>
		protected VSingle _X;
		protected VSingle _Y;

		/// <summary>
		/// Axis and aspect mode are stored as integers and cast to the nested enums by their
		/// properties.
		/// </summary>
		protected VInt32 _FovAxis;
		protected VSingle _Fov;
		protected VInt32 _AspectRelation;
		protected VSingle _Aspect;
		/// <summary>
		/// Aspect actually used for the matrix, after any viewport scaling; it sits in the Public
		/// group and is written only by validation.
		/// </summary>
		protected VSingle _AspectResult;

		#endregion

		#region Uiproperties
		
		[DefaultValue(0.0f)]
		[Category("Center")]
		[Percentage()]
		public float X
		{
			get
			{
				return this._X.Value;
			}
			set
			{
				this._X.SetValue(value);
			}
		}

		[Percentage()]
		[DefaultValue(0.0f)]
		[Category("Center")]
		public float Y
		{
			get
			{
				return this._Y.Value;
			}
			set
			{
				this._Y.SetValue(value);
			}
		}
		

		#region View settings

		/// <summary>
		/// Relativ multiplies Aspect by the viewport's width over height during validation; Fixed
		/// uses Aspect as given.
		/// </summary>
		public enum AspectType
		{
			[Zalrafen.Kernel.CModel.DisplayName("the aspect is multiplied with the aspect of the current viewport")]

			Relativ = 0,
			[Zalrafen.Kernel.CModel.DisplayName("the aspect is fixed")]
			Fixed = 1
		}

		/// <summary>
		/// A Horizontal angle is converted to a vertical one during validation; a Vertical angle is
		/// used directly.
		/// </summary>
		public enum FovAxisType
		{
			[Zalrafen.Kernel.CModel.DisplayName("Field Of View is specified in Y (vertical) angle")]
			Vertical = 0,
			[Zalrafen.Kernel.CModel.DisplayName("Field Of View is specified in X (horizontal) angle")]

			Horizontal = 1
		}

		[DefaultValue(FovAxisType.Vertical)]
		[Category("View")]
		public FovAxisType FovAxis
		{
			get
			{
				return (FovAxisType)this._FovAxis.Value;
			}
			set
			{
				this._FovAxis.SetValue((int)value);
			}
		}

		[Category("View")]
		[DefaultValue(45.0f)]
		public float Fov
		{
			get
			{
				return this._Fov.Value;
			}
			set
			{
				this._Fov.SetValue(value);
			}
		}

		[DefaultValue(AspectType.Relativ)]
		[Category("View")]
		public AspectType AspectRelation
		{
			get
			{
				// Any stored value other than 0 reads as Fixed.
				if (this._AspectRelation.Value == 0) return AspectType.Relativ;
				return AspectType.Fixed;
			}
			set
			{
				this._AspectRelation.SetValue((int)value);
			}
		}

		[Category("View")]
		[DefaultValue(1.0f)]
		public float Aspect
		{
			get
			{
				return this._Aspect.Value;
			}
			set
			{
				this._Aspect.SetValue(value);
			}
		}

		/// <summary>
		/// No setter: the value changes only when validation stores the computed aspect.
		/// </summary>
		[Category("View")]
		[VBindable(VBindableSupport.Input)]
		public float AspectResult
		{
			get
			{
				return this._AspectResult.Value;
			}
		}
	
		#endregion

		#endregion

		#region Constructor/(De)Serialization

		/// <summary>
		/// Fov starts at 45 degrees with a relative aspect of 1, so the first result follows the
		/// viewport shape.
		/// </summary>
		public ProjectionFovy(VSite site, string name) : base(site, name) {
			this._FovAxis = new VInt32(BGroup.Mandatory, this, 0);
			this._Fov = new VSingle(BGroup.Mandatory, this, 45);
			this._AspectRelation = new VInt32(BGroup.Mandatory, this, 0);
			this._Aspect = new VSingle(BGroup.Mandatory, this, 1.0f);

			this._AspectResult = new VSingle(BGroup.Public, this, 1.0f);
			
			this._X = new VSingle(BGroup.Mandatory, this, 0.0f);
			this._Y = new VSingle(BGroup.Mandatory, this, 0.0f);
			

			this._FovAxis.Favored = true;
			this._Fov.Favored = true;
			this._AspectRelation.Favored = true;
			this._Aspect.Favored = true;
			this._AspectResult.Favored = true;
		}

		/// <summary>
		/// Version 3 layout is Fov, Aspect, FovAxis, AspectRelation, AspectResult, X, Y; this
		/// differs from the constructor's order, and Deserialize follows this one.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context) 
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(3);

			serializer.Write(this._Fov);
			serializer.Write(this._Aspect);

			serializer.Write(this._FovAxis);
			serializer.Write(this._AspectRelation);

			serializer.Write(this._AspectResult);

			serializer.Write(this._X);
			serializer.Write(this._Y);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context) 
		{
			base.Deserialize(deserializer, context);
			// The returned version selects optional values: version 1 streams lack AspectResult
			// and the offsets, version 2 lacks the offsets, and missing ones are recreated with
			// the constructor's defaults.
			short version = deserializer.ReadVersion((byte)3);

			this._Fov = (VSingle)deserializer.ReadObject();
			this._Aspect = (VSingle)deserializer.ReadObject();

			this._FovAxis = (VInt32)deserializer.ReadObject();
			this._AspectRelation = (VInt32)deserializer.ReadObject();

			if (version >= 2) this._AspectResult = (VSingle)deserializer.ReadObject();
			else this._AspectResult = new VSingle(BGroup.Public, this, 1.0f);

			if (version >= 3)
			{
				this._X = (VSingle) deserializer.ReadObject();
				this._Y = (VSingle) deserializer.ReadObject();
			}
			else
			{
				this._X=new VSingle(BGroup.Mandatory, this, 0.0f);
				this._Y=new VSingle(BGroup.Mandatory, this, 0.0f);
			}
			

		}
		#endregion

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.Mandatory) != 0)
			{
				
				float fov = this._Fov.Value;
				float aspect = this._Aspect.Value;
				float near = this._Near.Value;
				float far = this._Far.Value;

				// Percent to fraction: X 25 gives 0.25.
				float x = this._X.Value/100.0f;
				float y = this._Y.Value/100.0f;

				// Relative mode scales by the real render viewport, e.g. Aspect 1 on a 1280 by 720
				// viewport gives about 1.778.
				if (this.AspectRelation != AspectType.Fixed)
				{
					Viewport view = device.RealRenderViewport;
					aspect = aspect * (view.Width/(float)view.Height);
				}

				// A horizontal angle is turned into the vertical angle the matrix expects through
				// the tangent relation. For example, 90 degrees at aspect 2 gives about
				// 53.13.
				float fov2 = FovAxis == FovAxisType.Horizontal ? 2.0f * (float)global::System.Math.Atan(global::System.Math.Tan(fov / RAD / 2.0f) / aspect) * RAD : fov;

				// AspectResult is stored before the matrix, and its own change alone is enough to
				// add Output.
				if (this._AspectResult.SetValue(aspect)) groups |= BGroup.Output;

				// With no offset the library builders are used, with fov2 converted from degrees
				// to radians.
				if (x == 0.0f && y == 0.0f)
				{
					switch (this.System)
					{
						case VCoordinateSystem.RightHanded:
							if (this._Projection.SetValue(Matrix.PerspectiveFovRH(fov2 / RAD, aspect, near, far))) groups |= BGroup.Output;
							break;
						case VCoordinateSystem.LeftHanded:
							if (this._Projection.SetValue(Matrix.PerspectiveFovLH(fov2/ RAD, aspect, near, far))) groups |= BGroup.Output;
							break;
					}
					
				}
				else
				{
					//http://msdn2.microsoft.com/en-us/library/aa14aw5z.aspx

					// C = Center, E = Eye, L = Leftish/top, r = rightish/bottom
					// d = distance of near plane along negative z, h = hight of frustum, w = width

					// tan(?/2)= Lx/d = (rx-Cx)/d;
					// tan(?/2)= Ly/d = (ry-Cy)/d;

					// Ty*(d/h)= Ly = -h/2 - Cy 
					// Tx*(d/w)= Lx = -w/2 - Cx 
					// Cty*(d/h)= ry = h/2-Cy
					// d/w *Ctx=rx= w/2-Cx

					double ctanVF = 1 / global::System.Math.Tan(fov2 / (180.0 / (float)global::System.Math.PI) / 2);
					// ctanVF is the cotangent of half the vertical angle, the y scale, and
					// dividing by aspect gives the x scale; fov2 90 and aspect 2 give ctanVF 1 and
					// ctanHF 0.5.
					double ctanHF = ctanVF/aspect;

					// using the matrix from maya
					Matrix m = Matrix.Identity;

					switch (this.System)
					{
						case VCoordinateSystem.RightHanded:

							if ((int) this.System == 0)
							{
								x = -x;
								y = -y;
							}

							// The window has width ctanHF shifted by x*ctanHF, so in M31 the
							// widths cancel to -2x, and likewise M32 becomes -2y; X 25 therefore
							// gives M31 -0.5 whatever the angle.
							float xMin = (-((float) ctanHF))/2.0f + x*(float) ctanHF;
							float xMax = ((float) ctanHF)/2.0f + x*(float) ctanHF;
							float yMin = (-((float) ctanVF))/2.0f + y*(float) ctanVF;
							float yMax = ((float) ctanVF)/2.0f + y*(float) ctanVF;

							// The remaining entries are the standard right-handed perspective
							// terms, so with zero offsets this matrix equals PerspectiveFovRH's
							// output.
							m.M11 = (float) ctanHF;
							m.M22 = (float) ctanVF;
							m.M31 = (xMin + xMax)/(xMin - xMax);
							m.M32 = (yMax + yMin)/(yMin - yMax);
							m.M33 = far/(near - far);
							m.M34 = -1.0f;
							m.M43 = (near*far)/(near - far);
							m.M44 = 0.0f;


							break;

						case VCoordinateSystem.LeftHanded:

							if ((int) this.System == 0)
							{
								x = -x;
								y = -y;
							}

							xMin = (-((float) ctanHF))/2.0f + x*(float) ctanHF;
							xMax = ((float) ctanHF)/2.0f + x*(float) ctanHF;
							yMin = (-((float) ctanVF))/2.0f + y*(float) ctanVF;
							yMax = ((float) ctanVF)/2.0f + y*(float) ctanVF;

							// Left-handed form: M34 of 1 and a far/(far - near) depth scale match
							// PerspectiveFovLH when both offsets are zero.
							m.M11 = (float) ctanHF;
							m.M22 = (float) ctanVF;
							m.M31 = (xMin + xMax)/(xMin - xMax);
							m.M32 = (yMax + yMin)/(yMin - yMax);
							m.M33 = far/(far - near);
							m.M34 = 1.0f;
							m.M43 = (-near*far)/(far - near);
							m.M44 = 0.0f;


							break;
					}
					// The hand-built matrix follows the same change-to-Output rule as the library
					// path.
					if (this._Projection.SetValue(m)) groups |= BGroup.Output;

				}
				
			}
			return groups;
		}





		#region IManagedCategories Members

		bool IManagedCategories.CanSort
		{
			get
			{
				return true;
			}
		}
		string[] IManagedCategories.GetSortedCats()
		{
			// View is placed right after Coordinates so the angle and aspect settings come first.
			return new string[] {
				               	"Coordinates",
				               	"View",
				               	"Center",
								"Depth Range"
				               	
				               };
		}

		string[] IManagedCategories.GetDefaultCollapsed()
		{
			// View is absent, so it is not marked collapsed by default.
			return new string[] { "Coordinates", "Center", "Depth Range" };
		}
		#endregion

		#region IGlobalComponent Members

		public void Deactivate(VRenderer renderer)
		{
		}

		/// <summary>
		/// A relative aspect depends on the viewport, so device reset, activation and creation flag
		/// Mandatory to make the next validation reread it; a Fixed aspect needs no rebuild.
		/// </summary>
		public void DeviceReset(VRenderer renderer)
		{
			if (this.AspectRelation != AspectType.Fixed) this.Invalidate(BGroup.Mandatory);
		}

		public void Activate(VRenderer renderer)
		{

			
			// Same viewport-driven invalidation as DeviceReset, on activation.
			if (this.AspectRelation != AspectType.Fixed) this.Invalidate(BGroup.Mandatory);
		}

		public void DeviceCreated(VRenderer renderer)
		{
			// Same invalidation when the device is first created.
			if (this.AspectRelation != AspectType.Fixed) this.Invalidate(BGroup.Mandatory);
		}
		#endregion
	}

}
