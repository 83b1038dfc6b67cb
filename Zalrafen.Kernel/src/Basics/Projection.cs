/*
 * Three camera projection components share one base that holds the output matrix, the handedness
 * flag and the near and far depth values. Each subclass rebuilds the matrix in ValidateComponent2
 * whenever group A is flagged, and adds group a to the result when the store into _Projection
 * returns true. Serialization is layered: the base writes its version and fields first, then each
 * subclass appends its own version and fields, and Deserialize must read them back in the same
 * order. ProjectionFovy can also scale its aspect by a value looked up through the site's pipe
 * index, and invalidates group A on device and pipe events.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using SlimDX;

using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;

using DisplayNameAttribute = Zalrafen.Kernel.CModel.DisplayNameAttribute;
using IGlobalComponent = Zalrafen.Kernel.CModel.IGlobalComponent;



namespace Zalrafen.Basics
{
	[MetaData]
	public class ProjectionBase : VComponent
	{
		#region Serialization / Deserialization

		/// <summary>
		/// The base writes its fields after base.Serialize. Subclasses then append their own data,
		/// so this order is the first part of every saved projection.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			serializer.WriteVersion(1);
			serializer.Write(_Projection);
			serializer.Write(_System);
			serializer.Write(_Near);
			serializer.Write(_Far);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			// Reads are positional: each ReadObject returns the next written object. The cast must
			// match the type written in Serialize, and the read value replaces the object the
			// constructor created.
			deserializer.ReadVersion(1);
			_Projection = (VMatrix) deserializer.ReadObject();
			_System = (VInt32) deserializer.ReadObject();
			_Near = (VSingle) deserializer.ReadObject();
			_Far = (VSingle) deserializer.ReadObject();
		}


		#endregion Serialization / Deserialization

		
		/// <summary>
		/// Group A marks the inputs. All settable values below are created in A, and every
		/// subclass's ValidateComponent2 only rebuilds when A is present in the groups passed in.
		/// </summary>
		protected override BGroup InputGroups
		{
			get { return BGroup.A; }
		}
		
		#region Our own properties
		
		//vars
		protected VMatrix _Projection;
		/// <summary>
		/// Exposes the computed matrix as a bindable source. A value set here lasts only until the
		/// next validation with group A, because every subclass then writes its own result over it.
		/// </summary>
		[VCategory("Projection")]
    [VBindable(VBindableSupport.Source)]
		public Matrix Projection
			{
			get {
				return _Projection.Value;
			}
			set {
				_Projection.SetValue(value);
			}
		}

		
		/// <summary>
		/// Stored as an int; the property casts to and from VCoordinateSystem. The subclasses read
		/// it through the System property when choosing between the RH and LH builders.
		/// </summary>
		protected VInt32 _System;
		[VCategory("Coordinates")]
		[DefaultValue(VCoordinateSystem.LeftHanded)]
		public VCoordinateSystem System
		{
			get
			{
				return (VCoordinateSystem)_System.Value;
			}
			set
			{
				_System.SetValue((int)value);
			}
		}

		
		/// <summary>
		/// Near and Far are passed unchanged into the matrix builders of each subclass.
		/// </summary>
		protected VSingle _Near;
		[VCategory("Depth Range")]
		[DefaultValue((float)(1f))]
		[Sort(1)]
		public float Near
		{
			get
			{
				return _Near.Value;
			}
			set
			{
				_Near.SetValue(value);
			}
		}

		protected VSingle _Far;
		[VCategory("Depth Range")]
		[DefaultValue((float)(10000f))]
		[Sort(2)]
		public float Far
		{
			get
			{
				return _Far.Value;
			}
			set
			{
				_Far.SetValue(value);
			}
		}

		#endregion

				
		public ProjectionBase(VSite site, string name) : base(site, name)
		{
			
			// The output matrix is created in group a, not A, so it is a result rather than an
			// input. It stays identity until the first validation with group A.
			_Projection = new VMatrix(BGroup.a, this, MatrixEx.Identity);			
			
			
			_System = new VInt32(BGroup.A, this, 1);			
			
			
			_Near = new VSingle(BGroup.A, this, 1f);
			
			_Far = new VSingle(BGroup.A, this, 10000f);
			
			
		}
		
	}	

	
	[MetaData]		
	public class ProjectionPerspective : global::Zalrafen.Basics.ProjectionBase, IManagedCategories
	{
		#region Serialization / Deserialization

		/// <summary>
		/// Runs after the base has written its version 1 block, so a saved perspective projection
		/// holds two versioned blocks back to back.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			serializer.WriteVersion(1);
			serializer.Write(_Width);
			serializer.Write(_Height);
			serializer.Write(_X);
			serializer.Write(_Y);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1);
			_Width = (VSingle) deserializer.ReadObject();
			_Height = (VSingle) deserializer.ReadObject();
			_X = (VSingle) deserializer.ReadObject();
			_Y = (VSingle) deserializer.ReadObject();
		}


		#endregion Serialization / Deserialization

		#region Our own properties
		
		//vars
		protected VSingle _Width;
		[VCategory("Size")]
		[DefaultValue((float)(10f))]
		[Sort(1)]
		[MinMax(0f)]
		public float Width
		{
			get
			{
				return _Width.Value;
			}
			set
			{
				_Width.SetValue(value);
			}
		}

		protected VSingle _Height;
		[VCategory("Size")]
		[DefaultValue((float)(10f))]
		[Sort(2)]
		[MinMax(0f)]
		public float Height
		{
			get
			{
				return _Height.Value;
			}
			set
			{
				_Height.SetValue(value);
			}
		}

		
		protected VSingle _X;
		[VCategory("Center")]
		[DefaultValue((float)(0f))]
		public float X
		{
			get
			{
				return _X.Value;
			}
			set
			{
				_X.SetValue(value);
			}
		}

		protected VSingle _Y;
		[VCategory("Center")]
		[DefaultValue((float)(0f))]
		public float Y
		{
			get
			{
				return _Y.Value;
			}
			set
			{
				_Y.SetValue(value);
			}
		}

		#endregion

				
		/// <summary>
		/// Note that these construction values (5) differ from the DefaultValue attributes (10) on
		/// Width and Height.
		/// </summary>
		public ProjectionPerspective(VSite site, string name) : base(site, name)
		{
			
			_Width = new VSingle(BGroup.A, this, 5f);
			
			_Height = new VSingle(BGroup.A, this, 5f);
			
			_X = new VSingle(BGroup.A, this, 0f);
			
			_Y = new VSingle(BGroup.A, this, 0f);
			
			// All four size and center values are marked Favored.
			_Width.Favored = true;
			_Height.Favored = true;
			_X.Favored = true;
			_Y.Favored = true;
		}

		#region Validation
		
		/// <summary>
		/// Builds an off-center frustum centered on (X, Y). Example: Width 5, X 1 gives left -1.5
		/// and right 3.5. With X 0 the bounds are -2.5 and 2.5.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if((groups & BGroup.A) != 0)
			{
				float width = _Width.Value;
				float height = _Height.Value;
				float x = _X.Value;
				float y = _Y.Value;
				float near = _Near.Value;
				float far = _Far.Value;
				float left = - width / 2 + x;
				float right = width / 2 + x;
				float bottom = - height / 2 + y;
				float top = height / 2 + y;
				Matrix t;
				// Any System value other than RightHanded takes the LH builder.
				if(System == VCoordinateSystem.RightHanded)
					t = Matrix.PerspectiveOffCenterRH(left, right, bottom, top, near, far);
				else
					t = Matrix.PerspectiveOffCenterLH(left, right, bottom, top, near, far);
				// Group a is added only when SetValue returns true; otherwise groups goes back as
				// it came in.
				if(_Projection.SetValue(t))
					groups |= BGroup.a;
			}
			return groups;
		}
		
		#endregion

		#region Categories

		/// <summary>
		/// SORTED sets the order of the property categories, and COLLAPSED lists the categories
		/// that start folded. Both arrays are returned directly from the explicit interface members
		/// below.
		/// </summary>
		[Localizable(false)]
		private static string[] SORTED = { "Coordinates", "Size", "Center", "Depth Range" };
		[Localizable(false)]
		private static string[] COLLAPSED = { "Coordinates", "Center", "Depth Range" };

		bool IManagedCategories.CanSort { get { return true; } }
		string[] IManagedCategories.GetSortedCats() { return SORTED; }
		string[] IManagedCategories.GetDefaultCollapsed() { return COLLAPSED; }
		#endregion Categories
		
	}	
	

	
	[MetaData]		
	public class ProjectionOrthogonal : global::Zalrafen.Basics.ProjectionBase, IManagedCategories
	{
		#region Serialization / Deserialization

		/// <summary>
		/// Seven fields follow the base block; Deserialize reads the same seven in the same order.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			serializer.WriteVersion(1);
			serializer.Write(_Width);
			serializer.Write(_Height);
			serializer.Write(_X);
			serializer.Write(_Y);
			serializer.Write(_Z);
			serializer.Write(_ZShiftX);
			serializer.Write(_ZShiftY);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1);
			_Width = (VSingle) deserializer.ReadObject();
			_Height = (VSingle) deserializer.ReadObject();
			_X = (VSingle) deserializer.ReadObject();
			_Y = (VSingle) deserializer.ReadObject();
			_Z = (VSingle) deserializer.ReadObject();
			_ZShiftX = (VSingle) deserializer.ReadObject();
			_ZShiftY = (VSingle) deserializer.ReadObject();
		}


		#endregion Serialization / Deserialization

		#region Our own properties
		
		//vars
		protected VSingle _Width;
		[VCategory("Size")]
		[DefaultValue((float)(10f))]
		[Sort(1)]
		[MinMax(0f)]
		public float Width
		{
			get
			{
				return _Width.Value;
			}
			set
			{
				_Width.SetValue(value);
			}
		}

		protected VSingle _Height;
		[VCategory("Size")]
		[DefaultValue((float)(10f))]
		[Sort(2)]
		[MinMax(0f)]
		public float Height
		{
			get
			{
				return _Height.Value;
			}
			set
			{
				_Height.SetValue(value);
			}
		}

		
		protected VSingle _X;
		[VCategory("Center")]
		[DefaultValue((float)(0f))]
		public float X
		{
			get
			{
				return _X.Value;
			}
			set
			{
				_X.SetValue(value);
			}
		}

		protected VSingle _Y;
		[VCategory("Center")]
		[DefaultValue((float)(0f))]
		public float Y
		{
			get
			{
				return _Y.Value;
			}
			set
			{
				_Y.SetValue(value);
			}
		}

		
		/// <summary>
		/// Z is only used in validation when one of the shift values is nonzero. It marks the depth
		/// that the shear leaves in place.
		/// </summary>
		protected VSingle _Z;
		[VCategory("Center")]
		[DefaultValue((float)(30f))]
		public float Z
		{
			get
			{
				return _Z.Value;
			}
			set
			{
				_Z.SetValue(value);
			}
		}
		
		protected VSingle _ZShiftX;
		/// <summary>
		/// The MinMax attribute allows any float, with a step of 0.01.
		/// </summary>
		[VCategory("ZShift")]
		[DefaultValue((float)(0f))]
		[MinMax(Single.MinValue, Single.MaxValue, 0.01f)]
		public float ZShiftX
		{
			get
			{
				return _ZShiftX.Value;
			}
			set
			{
					_ZShiftX.SetValue(value);
			}
		}
		protected VSingle _ZShiftY;
		[VCategory("ZShift")]
		[DefaultValue((float)(0f))]
		[MinMax(Single.MinValue, Single.MaxValue, 0.01f)]
		public float ZShiftY
		{
			get
			{
				return _ZShiftY.Value;
			}
			set
			{
					_ZShiftY.SetValue(value);
			}
		}
		#endregion

				
		public ProjectionOrthogonal(VSite site, string name) : base(site, name)
		{
			
			_Width = new VSingle(BGroup.A, this, 10f);
			
			_Height = new VSingle(BGroup.A, this, 10f);
			
			_X = new VSingle(BGroup.A, this, 0f);
			
			_Y = new VSingle(BGroup.A, this, 0f);
			
			_Z = new VSingle(BGroup.A, this, 30f);
			
			_ZShiftX = new VSingle(BGroup.A, this, 0f);
			
			_ZShiftY = new VSingle(BGroup.A, this, 0f);
			
			_Width.Favored = true;
			_Height.Favored = true;
			_X.Favored = true;
			_Y.Favored = true;
			_Z.Favored = true;
			_ZShiftX.Favored = true;
			_ZShiftY.Favored = true;
		}

		#region Validation
		
		/// <summary>
		/// Computes the same left, right, bottom and top bounds as the perspective variant, then
		/// optionally adds a depth-dependent shift to the orthographic matrix.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if((groups & BGroup.A) != 0)
			{
				float width = _Width.Value;
				float height = _Height.Value;
				float x = _X.Value;
				float y = _Y.Value;
				float z = _Z.Value;
				float near = _Near.Value;
				float far = _Far.Value;
				float left = - width / 2 + x;
				float right = width / 2 + x;
				float bottom = - height / 2 + y;
				float top = height / 2 + y;
				Matrix t;
				if(System == VCoordinateSystem.RightHanded)
					t = Matrix.OrthoOffCenterRH(left, right, bottom, top, near, far);
				else
					t = Matrix.OrthoOffCenterLH(left, right, bottom, top, near, far);
					
					var xShift = _ZShiftX.Value;
					var yShift = _ZShiftY.Value;
					// When both shifts are zero the matrix stays a plain off-center orthographic
					// matrix.
					if(xShift != 0 || yShift != 0)
					{
						// With SlimDX's row-vector layout, M31 and M32 multiply the input z into
						// the output x and y. Each unit of depth therefore moves points by the
						// shift amount.
						t.M31 = xShift;
						t.M32 = yShift;
						
						// Offsetting the translation by shift times Z cancels the shear at depth
						// Z, so geometry at that depth does not move. With ZShiftX 0.1 and Z 30,
						// M41 drops by 3.
						t.M41 -= xShift * z;
						t.M42 -= yShift * z;
					}
				// Same rule as the perspective variant: group a is added only when SetValue
				// returns true.
				if(_Projection.SetValue(t))
					groups |= BGroup.a;
			}
			return groups;
		}
		
		#endregion

		#region Categories

		[Localizable(false)]
		private static string[] SORTED = { "Coordinates", "Size", "Center", "ZShift", "Depth Range" };
		[Localizable(false)]
		private static string[] COLLAPSED = { "Coordinates", "Center", "Depth Range" };

		bool IManagedCategories.CanSort { get { return true; } }
		string[] IManagedCategories.GetSortedCats() { return SORTED; }
		string[] IManagedCategories.GetDefaultCollapsed() { return COLLAPSED; }
		#endregion Categories
		
	}	
	

	
	[MetaData]		
	public class ProjectionFovy : global::Zalrafen.Basics.ProjectionBase, 
		IManagedCategories, 
		IGlobalComponent, 
		IPipeIndexDependant
	{
		#region Serialization / Deserialization

		/// <summary>
		/// Writes version 3 for this class's block, after the base's version 1 block. Deserialize
		/// checks 3 with ReadVersion.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			serializer.WriteVersion(3);
			
						serializer.Write(_Fov);
						serializer.Write(_Aspect);
						serializer.Write(_FovAxis);
						serializer.Write(_AspectRelation);
						serializer.Write(_AspectResult);
						serializer.Write(_X);
						serializer.Write(_Y);
					}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(3);
			
						_Fov = (VSingle) deserializer.ReadObject();
						_Aspect = (VSingle) deserializer.ReadObject();
						_FovAxis = (VInt32) deserializer.ReadObject();
						_AspectRelation = (VInt32) deserializer.ReadObject();
						_AspectResult = (VSingle) deserializer.ReadObject();
						_X = (VSingle) deserializer.ReadObject();
						_Y = (VSingle) deserializer.ReadObject();
					}


		#endregion Serialization / Deserialization

        #region Our own properties

		/// <summary>
		/// Degrees per radian (180/π), used to turn Fov from degrees into radians.
		/// </summary>
		private const float RAD = 57.295776f;

		//vars
		protected VSingle _X;
		/// <summary>
		/// X and Y are percentages; validation divides them by 100 to get a fraction of the frustum
		/// size.
		/// </summary>
		[VCategory("Center")]
		[DefaultValue((float)(0f))]
		[Percentage]
		public float X
		{
			get
			{
				return _X.Value;
			}
			set
			{
				_X.SetValue(value);
			}
		}

		protected VSingle _Y;
		[VCategory("Center")]
		[DefaultValue((float)(0f))]
		[Percentage]
		public float Y
		{
			get
			{
				return _Y.Value;
			}
			set
			{
				_Y.SetValue(value);
			}
		}

		
		protected VInt32 _FovAxis;
		[VCategory("View")]
		[DefaultValue(FovAxisType.Vertical)]
		public FovAxisType FovAxis
		{
			get
			{
				return (FovAxisType)_FovAxis.Value;
			}
			set
			{
				_FovAxis.SetValue((int)value);
			}
		}

		protected VSingle _Fov;
		[VCategory("View")]
		[DefaultValue((float)(45f))]
		public float Fov
		{
			get
			{
				return _Fov.Value;
			}
			set
			{
				_Fov.SetValue(value);
			}
		}

		
		protected VInt32 _AspectRelation;
		[VCategory("View")]
		[DefaultValue(AspectType.Relativ)]
		public AspectType AspectRelation
		{
			// Any stored value other than 0 reads as Fixed, even values outside the enum.
			get
			{
				if(_AspectRelation.Value == 0)
					return AspectType.Relativ;
				else
					return AspectType.Fixed;
			}
			set
			{
				_AspectRelation.SetValue((int)value);
			}
		}

		protected VSingle _Aspect;
		[VCategory("View")]
		[DefaultValue((float)(1f))]
		public float Aspect
		{
			get
			{
				return _Aspect.Value;
			}
			set
			{
				_Aspect.SetValue(value);
			}
		}
		/// <summary>
		/// Read-only output in group a, bindable as a source. It holds the aspect actually used,
		/// after any viewport scaling.
		/// </summary>
		protected VSingle _AspectResult;
		[VCategory("View")]
		[VBindable(VBindableSupport.Source)]
		public float AspectResult
		{
			get
			{
				return _AspectResult.Value;
			}
		}
		#endregion

				
		public ProjectionFovy(VSite site, string name) : base(site, name)
		{
			
			// 0 is the first enum member, Vertical; the same holds for _AspectRelation and
			// Relativ.
			_FovAxis = new VInt32(BGroup.A, this, 0);
			
			_Fov = new VSingle(BGroup.A, this, 45f);
			
			_AspectRelation = new VInt32(BGroup.A, this, 0);
			
			_Aspect = new VSingle(BGroup.A, this, 1f);
			
			_AspectResult = new VSingle(BGroup.a, this, 1f);
			
			_X = new VSingle(BGroup.A, this, 0f);
			
			_Y = new VSingle(BGroup.A, this, 0f);
			
			_FovAxis.Favored = true;
			_Fov.Favored = true;
			_AspectRelation.Favored = true;
			_Aspect.Favored = true;
			_AspectResult.Favored = true;
		}

		#region Validation
		
		/// <summary>
		/// Computes an off-center perspective matrix entry by entry from a field-of-view angle
		/// instead of calling a library builder.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{	
			if((groups & BGroup.A) != 0)
			{
				float fov = _Fov.Value;
				float aspect = _Aspect.Value;
				float near = _Near.Value;
				float far = _Far.Value;
				float cx = _X.Value / 100.0f;
				float cy = _Y.Value / 100.0f;
				// In Relativ mode the stored aspect is multiplied by the value that
				// GetProjectionAspect returns for this site's pipe entry. Example: Aspect 1 and a
				// returned 0.75 give 0.75. That value is published to AspectResult before the
				// matrix is built.
				if(this.AspectRelation != AspectType.Fixed)
					aspect *= MachineManager.LocalInternal[this.Site.PipeIndexPositive].GetProjectionAspect();
				if(_AspectResult.SetValue(aspect))
					groups |= BGroup.a;
				Matrix result = MatrixEx.Identity;
				
				double resultWidth, resultHeight;
				
				// The scale is 1/tan(fov/2). Example: Fov 90 gives 1, and Fov 45 gives about
				// 2.414. With Vertical and aspect 0.75, the height scale is 1 and the width scale
				// is about 1.333. With Horizontal, the width scale is 1 and the height scale is
				// 0.75.
				if(FovAxis == FovAxisType.Vertical)
				{
					resultHeight = 1 / Math.Tan( fov/(double)RAD/2);
					resultWidth = resultHeight / aspect;
				}
				else
				{
					resultWidth = 1 / Math.Tan( fov/(double)RAD/2);
					resultHeight = resultWidth * aspect;
				}

				// Negating the center offsets for right-handed keeps the off-center terms pointing
				// the same way as in left-handed.
				if(this.System == VCoordinateSystem.RightHanded)
				{
					cx = -cx;
					cy = -cy;
				}
				
				// (left+right)/(left-right) reduces to -2·cx, so M31 depends only on the center
				// offset. Example: X 10 gives cx 0.1, so M31 is -0.2 for left-handed and 0.2 for
				// right-handed after the negation above.
				float left =    - (float) resultWidth  / 2 + cx * (float) resultWidth;
				float right =     (float) resultWidth  / 2 + cx * (float) resultWidth;
				float bottom =  - (float) resultHeight / 2 + cy * (float) resultHeight;
				float top =       (float) resultHeight / 2 + cy * (float) resultHeight;
				
				// If System is neither case, result stays the identity matrix.
				switch(this.System)
				{
					case VCoordinateSystem.RightHanded:
						result.M11 = (float)resultWidth;
						result.M22 = (float)resultHeight;
						result.M31 =    (left + right)   / (left - right);
						result.M32 =    (top  + bottom)  / (bottom - top);
						// Depth maps near to 0 and far to 1. Example, left-handed with near 1 and
						// far 10000: M33 is about 1.0001 and M43 about -1.0001. M34 of ±1 copies
						// the view depth into w for the perspective divide.
						result.M33 =     far / (near - far);
						result.M34 =   -1;
						result.M43 = near * far / (near - far);
						result.M44 = 0;
						break;
					case VCoordinateSystem.LeftHanded:
						result.M11 = (float)resultWidth;
						result.M22 = (float)resultHeight;
						result.M31 =    (left + right)   / (left - right);
						result.M32 =    (top  + bottom)  / (bottom - top);
						result.M33 =    far  / (far - near);
						result.M34 =     1;
						result.M43 = - near * far / (far - near);
						result.M44 = 0;
						break;
				}
				// The matrix is stored even when only the aspect changed. Group a is added when
				// either SetValue returns true.
				if(_Projection.SetValue(result))
					groups |= BGroup.a;
			}
			return groups;
		}
		
		#endregion

		#region Categories

		[Localizable(false)]
		private static string[] SORTED = { "Coordinates", "View", "Center", "Depth Range" };
		[Localizable(false)]
		private static string[] COLLAPSED = { "Coordinates", "Center", "Depth Range" };

		bool IManagedCategories.CanSort { get { return true; } }
		string[] IManagedCategories.GetSortedCats() { return SORTED; }
		string[] IManagedCategories.GetDefaultCollapsed() { return COLLAPSED; }
		#endregion Categories
		
		#region Enums
		
		
		/// <summary>
		/// Relativ is 0 and Fixed is 1, matching the 0 test in the AspectRelation getter.
		/// </summary>
		public enum AspectType
		{
			
			[DisplayName("the aspect is multiplied with the aspect of the current viewport")]
			Relativ,
			
			[DisplayName("the aspect is fixed")]
			Fixed,
			
		}
		
		
		public enum FovAxisType
		{
			
			[DisplayName("Field Of View is specified in Y (vertical) angle")]
			Vertical,
			
			[DisplayName("Field Of View is specified in X (horizontal) angle")]
			Horizontal,
			
		}
		
		#endregion
		
		#region IGlobalComponent Members
		
		public void Deactivate()
		{
		}
		
		/// <summary>
		/// DeviceReset, Activate and DeviceCreated invalidate group A only in Relativ mode, since
		/// only that mode reads the viewport aspect. The next validation then picks up the new
		/// value.
		/// </summary>
		public void DeviceReset(VRenderer renderer)
		{
			if(AspectRelation != AspectType.Fixed)
				Invalidate(BGroup.A);
		}
		
		public void Activate(VRenderer renderer, int delay)
		{
			if(AspectRelation != AspectType.Fixed)
				Invalidate(BGroup.A);
		}

		public void DeviceCreated(VRenderer renderer)
		{
			if(AspectRelation != AspectType.Fixed)
				Invalidate(BGroup.A);
		}

		public void SceneHierarchyModified()
		{
		}
		
		#endregion
		
		#region IPipeIndexDependant Members

		/// <summary>
		/// Invalidates whatever the aspect mode is. The pipe index picks which entry
		/// GetProjectionAspect is read from.
		/// </summary>
		public void PipeIndexChanged(int? newPipeIndex)
		{
			Invalidate(BGroup.A);
		}
		#endregion

	}	
	
}
