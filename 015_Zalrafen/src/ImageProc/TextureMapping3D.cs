/*
 * Builds a 3D texture-coordinate matrix from alignment, position, rotation and scaling settings.
 * It also fills the mapping data with address modes, transform flags, the coordinate index and a
 * border colour. Settings are V-typed values bound to Group00 (matrix), Group01 (addressing and
 * transform flags) or Group02 (border). ValidateComponent2 recomputes each part only when its
 * group is flagged, adds a bit telling the base class what changed, and then defers to the base.
 * Serialize and Deserialize handle all twenty values in one fixed order behind version 1, and the
 * IManagedCategories members order and collapse the property-grid categories.
 */
using System;
using System.Drawing;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Zalrafen.ImageProc
{
	/// <summary>
	/// Render a texture in 3D on an input mesh.
	/// </summary>
	[ClassIcon("Icons.Mapping.png", "Zalrafen.Nodes.Design"), EditorBrowsable(EditorBrowsableState.Never)]
	[Category(VProperty.CategoryTexture)]
	[VToolBoxItem("3D Mapping", "", "Icons.Mapping.png", "Zalrafen.Nodes.Design", ParentItem = typeof(TextureMappingBase), BaseItem = typeof(TextureMappingBase))]
	public class TextureMapping3D : TextureMappingBase, IManagedCategories
	{
		/// <summary>
		/// Alignment enums stored as int. Each one selects a half-unit offset that is added to the
		/// position when the matrix is built.
		/// </summary>
		protected VInt32 _AlignX;
		protected VInt32 _AlignY;
		protected VInt32 _AlignZ;

		/// <summary>
		/// Offset along each axis, added to the alignment step in the translation matrix.
		/// </summary>
		protected VSingle _PositionX;
		protected VSingle _PositionY;
		protected VSingle _PositionZ;

		/// <summary>
		/// ScalingX and ScalingY are each multiplied by ScalingFactorAll and then inverted. A value
		/// of 2 halves the coordinate, so the texture shows twice as large. There is no Z scaling
		/// value.
		/// </summary>
		protected VSingle _ScalingX;
		protected VSingle _ScalingY;
		protected VSingle _ScalingFactorAll;

		/// <summary>
		/// Angles in degrees, converted to radians when the matrix is built.
		/// </summary>
		protected VSingle _RotationX;
		protected VSingle _RotationY;
		protected VSingle _RotationZ;

		/// <summary>
		/// Group01 settings: coordinate index, an address mode per axis, and the transform count
		/// with an optional Projected flag.
		/// </summary>
		protected VInt32 _MappingType;
		protected VInt32 _MappingU;
		protected VInt32 _MappingV;
		protected VInt32 _MappingW;
		protected VInt32 _MappingMode;
		protected VBoolean _MappingProjected;

		/// <summary>
		/// Border colour and opacity in percent, combined into one ARGB integer when Group02 is
		/// validated.
		/// </summary>
		protected VColor _BorderColor;
		protected VSingle _BorderAlpha;

		/// <summary>
		/// Adds Group00 and Group01 to the groups the base class takes as inputs.
		/// </summary>
		protected override BGroup InputGroups
		{
			get { return base.InputGroups | (BGroup.Group00 | BGroup.Group01); }
		}

		/// <summary>
		/// Defaults are centred alignment, zero offsets and angles, unit scale, Wrap on all three
		/// axes, pass-through coordinates, two-component transforms, and a white border at 100
		/// percent alpha.
		/// </summary>
		public TextureMapping3D(VSite site, string name)
			: base(site, name)
		{
			_AlignX = new VInt32(BGroup.Group00, this, (int)(VAlignmentX.Center));
			_AlignY = new VInt32(BGroup.Group00, this, (int)(VAlignmentY.Center));
			_AlignZ = new VInt32(BGroup.Group00, this, (int)(VAlignmentZ.Center));

			_PositionX = new VSingle(BGroup.Group00, this, 0.0f);
			_PositionY = new VSingle(BGroup.Group00, this, 0.0f);
			_PositionZ = new VSingle(BGroup.Group00, this, 0.0f);

			_RotationX = new VSingle(BGroup.Group00, this, 0.0f);
			_RotationY = new VSingle(BGroup.Group00, this, 0.0f);
			_RotationZ = new VSingle(BGroup.Group00, this, 0.0f);

			_ScalingX = new VSingle(BGroup.Group00, this, 1.0f);
			_ScalingY = new VSingle(BGroup.Group00, this, 1.0f);
			_ScalingFactorAll = new VSingle(BGroup.Group00, this, 1.0f);

			_MappingType = new VInt32(BGroup.Group01, this, (int)TextureCoordinateIndex.PassThru);
			_MappingU = new VInt32(BGroup.Group01, this, (int)TextureAddress.Wrap);
			_MappingV = new VInt32(BGroup.Group01, this, (int)TextureAddress.Wrap);
			_MappingW = new VInt32(BGroup.Group01, this, (int)TextureAddress.Wrap);
			_MappingMode = new VInt32(BGroup.Group01, this, (int)TextureTransform.Count2);
			_MappingProjected = new VBoolean(BGroup.Group01, this, false);


			_BorderColor = new VColor(BGroup.Group02, this, Color.White);
			_BorderAlpha = new VSingle(BGroup.Group02, this, 100);
		}

		#region Serialization
		/// <summary>
		/// Writes after the base state, behind version 1. The twenty values must stay in the same
		/// order as in Deserialize.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);

			serializer.Write(_AlignX);
			serializer.Write(_AlignY);
			serializer.Write(_AlignZ);
			serializer.Write(_PositionX);
			serializer.Write(_PositionY);
			serializer.Write(_PositionZ);
			serializer.Write(_ScalingX);
			serializer.Write(_ScalingY);
			serializer.Write(_ScalingFactorAll);
			serializer.Write(_RotationX);
			serializer.Write(_RotationY);
			serializer.Write(_RotationZ);
			serializer.Write(_MappingType);
			serializer.Write(_MappingU);
			serializer.Write(_MappingV);
			serializer.Write(_MappingW);
			serializer.Write(_MappingMode);
			serializer.Write(_MappingProjected);

			serializer.Write(_BorderColor);
			serializer.Write(_BorderAlpha);
		}

		/// <summary>
		/// Reads the values in exactly the order Serialize wrote them and replaces the objects
		/// created by the constructor.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);

			_AlignX = (VInt32)deserializer.ReadObject();
			_AlignY = (VInt32)deserializer.ReadObject();
			_AlignZ = (VInt32)deserializer.ReadObject();
			_PositionX = (VSingle)deserializer.ReadObject();
			_PositionY = (VSingle)deserializer.ReadObject();
			_PositionZ = (VSingle)deserializer.ReadObject();
			_ScalingX = (VSingle)deserializer.ReadObject();
			_ScalingY = (VSingle)deserializer.ReadObject();
			_ScalingFactorAll = (VSingle)deserializer.ReadObject();
			_RotationX = (VSingle)deserializer.ReadObject();
			_RotationY = (VSingle)deserializer.ReadObject();
			_RotationZ = (VSingle)deserializer.ReadObject();
			_MappingType = (VInt32)deserializer.ReadObject();
			_MappingU = (VInt32)deserializer.ReadObject();
			_MappingV = (VInt32)deserializer.ReadObject();
			_MappingW = (VInt32)deserializer.ReadObject();
			_MappingMode = (VInt32)deserializer.ReadObject();
			_MappingProjected = (VBoolean)deserializer.ReadObject();

			_BorderColor = (VColor)deserializer.ReadObject();
			_BorderAlpha = (VSingle)deserializer.ReadObject();
		}
		#endregion

		#region Properties
		// <group connector='true' />
		// <description>sets the horizontal align of the position of the mapping</description>
		[Category(VProperty.CategoryAlign)]
		[DefaultValue(VAlignmentX.Center)]
		public VAlignmentX AlignX
		{
			get { return (VAlignmentX)_AlignX.Value; }
			set { _AlignX.SetValue((int)value); }
		}

		// <group connector='true' />
		// <description>sets the vertical align of the position of the mapping</description>
		[Category(VProperty.CategoryAlign)]
		[DefaultValue(VAlignmentY.Center)]
		public VAlignmentY AlignY
		{
			get { return (VAlignmentY)_AlignY.Value; }
			set { _AlignY.SetValue((int)value); }
		}

		// <group connector='true' />
		// <description>sets the depth align of the position of the mapping</description>
		[Category(VProperty.CategoryAlign)]
		[DefaultValue(VAlignmentZ.Center)]
		public VAlignmentZ AlignZ
		{
			get { return (VAlignmentZ)_AlignZ.Value; }
			set { _AlignZ.SetValue((int)value); }
		}

		// <group connector='true' />
		// <minmax min="float.MinValue" max="float.MaxValue" smallchange="0.1" />
		// <description>the horizontal position of the mapping mesh relative to its alignment. Any change must trigger recalculation of connected matrix</description>
		[Category(VProperty.CategoryPosition)]
		[DefaultValue(0f)]
		[MinMax(Single.MinValue, Single.MaxValue, 0.1f)]
		public float PositionX
		{
			get { return _PositionX.Value; }
			set { _PositionX.SetValue(value); }
		}

		// <group connector='true' />
		// <minmax min="float.MinValue" max="float.MaxValue" smallchange="0.1" />
		// <description>the vertical position of the mapping mesh relative to its alignment. Any change must trigger recalculation of connected matrix</description>
		[Category(VProperty.CategoryPosition)]
		[DefaultValue(0f)]
		[MinMax(Single.MinValue, Single.MaxValue, 0.1f)]
		public float PositionY
		{
			get { return _PositionY.Value; }
			set { _PositionY.SetValue(value); }
		}

		// <group connector='true' />
		// <minmax min="float.MinValue" max="float.MaxValue" smallchange="0.1" />
		// <description>the depth position of the mapping mesh relative to its alignment. Any change must trigger recalculation of connected matrix</description>
		[Category(VProperty.CategoryPosition)]
		[DefaultValue(0f)]
		[MinMax(Single.MinValue, Single.MaxValue, 0.1f)]
		public float PositionZ
		{
			get { return _PositionZ.Value; }
			set { _PositionZ.SetValue(value); }
		}

		// <group connector='true' />
		// <description>the horizontal scale of the matrix at start up</description>
		[Category(VProperty.CategoryScaling)]
		[DefaultValue(1f)]
		[MinMax(Single.MinValue, Single.MaxValue, 0.01f)]
		public float ScalingX
		{
			get { return _ScalingX.Value; }
			set { _ScalingX.SetValue(value); }
		}

		// <group connector='true' />
		// <description>the vertical scale of the matrix at start up</description>
		[Category(VProperty.CategoryScaling)]
		[DefaultValue(1f)]
		[MinMax(Single.MinValue, Single.MaxValue, 0.01f)]
		public float ScalingY
		{
			get { return _ScalingY.Value; }
			set { _ScalingY.SetValue(value); }
		}

		// <group connector='true' />
		// <description>the overall scale of the matrix at start up</description>
		[Category(VProperty.CategoryScalingFactor)]
		[DefaultValue(1f)]
		[MinMax(Single.MinValue, Single.MaxValue, 0.01f)]
		public float ScalingFactorAll
		{
			get { return _ScalingFactorAll.Value; }
			set { _ScalingFactorAll.SetValue(value); }
		}

		// <group connector='true' />
		// <minmax min="float.MinValue" max="float.MaxValue" smallchange="1" />
		// <description>the x rotation of the mapping mesh. Any change must trigger recalculation of connected matrix</description>
		[Category(VProperty.CategoryRotation)]
		[DefaultValue(0f)]
		[MinMax(Single.MinValue, Single.MaxValue, 1f)]
		public float RotationX
		{
			get { return _RotationX.Value; }
			set { _RotationX.SetValue(value); }
		}

		// <group connector='true' />
		// <minmax min="float.MinValue" max="float.MaxValue" smallchange="1" />
		// <description>the y rotation of the mapping mesh. Any change must trigger recalculation of connected matrix</description>
		[Category(VProperty.CategoryRotation)]
		[DefaultValue(0f)]
		[MinMax(Single.MinValue, Single.MaxValue, 1f)]
		public float RotationY
		{
			get { return _RotationY.Value; }
			set { _RotationY.SetValue(value); }
		}

		// <group connector='true' />
		// <minmax min="float.MinValue" max="float.MaxValue" smallchange="1" />
		// <description>the z rotation of the mapping mesh. Any change must trigger recalculation of connected matrix</description>
		[Category(VProperty.CategoryRotation)]
		[DefaultValue(0f)]
		[MinMax(Single.MinValue, Single.MaxValue, 1f)]
		public float RotationZ
		{
			get { return _RotationZ.Value; }
			set { _RotationZ.SetValue(value); }
		}

		[Category(VProperty.CategoryMapping)]
		[DefaultValue(TextureCoordinateIndex.PassThru)]
		[VBindable]
		public TextureCoordinateIndex MappingType
		{
			get { return (TextureCoordinateIndex)_MappingType.Value; }
			set { _MappingType.SetValue((int)value); }
		}

		[Category(VProperty.CategoryMapping)]
		[DefaultValue(TextureAddress.Wrap)]
		[VBindable]
		public TextureAddress MappingU
		{
			get { return (TextureAddress)_MappingU.Value; }
			set { _MappingU.SetValue((int)value); }
		}

		[Category(VProperty.CategoryMapping)]
		[DefaultValue(TextureAddress.Wrap)]
		[VBindable]
		public TextureAddress MappingV
		{
			get { return (TextureAddress)_MappingV.Value; }
			set { _MappingV.SetValue((int)value); }
		}

		[Category(VProperty.CategoryMapping)]
		[DefaultValue(TextureAddress.Wrap)]
		[VBindable]
		public TextureAddress MappingW
		{
			get { return (TextureAddress)_MappingW.Value; }
			set { _MappingW.SetValue((int)value); }
		}

		/// <summary>
		/// The property is typed VTextureTransform, while the field is filled from and read as
		/// TextureTransform; both conversions go through int.
		/// </summary>
		[Category(VProperty.CategoryMapping)]
		[DefaultValue(VTextureTransform.Count2)]
		[VBindable]
		public VTextureTransform MappingMode
		{
			get { return (VTextureTransform)_MappingMode.Value; }
			set { _MappingMode.SetValue((int)value); }
		}

		[Category(VProperty.CategoryMapping)]
		[DefaultValue(false)]
		[VBindable]
		public bool MappingProjected
		{
			get { return _MappingProjected.Value; }
			set { _MappingProjected.SetValue(value); }
		}

		// <group connector='true' />
		[WithAlpha(false)]
		[DefaultValue(typeof(Color), "White")]
		[Category(VProperty.CategoryBorder)]
		public Color BorderColor
		{
			get { return _BorderColor.Value; }
			set { _BorderColor.SetValue(value); }
		}

		// <group connector='true' />
		[Category(VProperty.CategoryBorder)]
		[MinMax(0f, 100f, 1f)]
		[DefaultValue(100f)]
		[Percentage]
		public float BorderAlpha
		{
			get { return _BorderAlpha.Value; }
			set { _BorderAlpha.SetValue(value); }
		}
		#endregion

		/// <summary>
		/// Rebuilds the matrix, the mapping flags and the border colour only for their flagged
		/// groups, ORs in the change bits, and returns what the base validation returns.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.Group00) != BGroup.None)
			{
				VAlignmentX ax = (VAlignmentX)_AlignX.Value;
				VAlignmentY ay = (VAlignmentY)_AlignY.Value;
				VAlignmentZ az = (VAlignmentZ)_AlignZ.Value;

				float scaleFactorAll = _ScalingFactorAll.Value;

				// Any alignment other than the named sides leaves its step at 0. Otherwise the
				// axis shifts by half a unit, e.g. Left gives StepX +0.5 and Right gives -0.5.
				float StepX = 0.0f;
				float StepY = 0.0f;
				float StepZ = 0.0f;

				if (ax == VAlignmentX.Left)
					StepX = +0.5f;
				else if (ax == VAlignmentX.Right)
					StepX = -0.5f;

				if (ay == VAlignmentY.Top)
					StepY = +0.5f;
				else if (ay == VAlignmentY.Bottom)
					StepY = -0.5f;

				// The depth steps run the other way round from the Left and Top cases: Back is
				// -0.5 and Front is +0.5.
				if (az == VAlignmentZ.Back)
					StepZ = -0.5f;
				else if (az == VAlignmentZ.Front)
					StepZ = +0.5f;

				// Degrees become radians by value / 180 * pi, so 90 gives about 1.5708. Yaw takes
				// RotationY, pitch takes RotationX and roll takes RotationZ.
				Matrix RotationPreScale = Matrix.RotationYawPitchRoll(
					(float)(_RotationY.Value / 180 * Math.PI)
					, (float)(_RotationX.Value / 180 * Math.PI)
					, (float)(_RotationZ.Value / 180 * Math.PI)
				);

				// The scale is reciprocal: ScalingX 2 with ScalingFactorAll 1.5 gives 1 / 3 on U.
				// Z stays 1.
				Matrix ScalingMatrix = Matrix.Scaling(1.0f / (_ScalingX.Value * scaleFactorAll),
					1.0f / (_ScalingY.Value * scaleFactorAll),
					1.0f
				);

				// The translation adds the alignment step to the user position, so Left with
				// PositionX 0.25 gives 0.75. The instance Multiply calls below store this *
				// argument in the instance, so the final matrix is translation * rotation *
				// scaling. With Direct3D row vectors, a coordinate therefore meets the translation
				// first, then the rotation, then the reciprocal scaling.
				Matrix PositioningMatrix = Matrix.Translation(
					_PositionX.Value + StepX,
					_PositionY.Value + StepY,
					_PositionZ.Value + StepZ
				);

				// First: Rotate
				RotationPreScale.Multiply(ScalingMatrix);
				// Second: Scale (From the already rotated state)
				PositioningMatrix.Multiply(RotationPreScale);
				// Third: Position (From the already rotated and scaled state)
				// Thus, the effect: Rotate
				//						then scale
				//						then position
				this.matrix = PositioningMatrix;

				// Tells the base class that the texture matrix changed.
				groups |= VBGroup.Texture;
			}

			if ((groups & BGroup.Group01) != BGroup.None)
			{
				// Each address mode goes through VDeviceCaps.TextureAdressCaps before it is
				// stored.
				mappingData.AddrU = VDeviceCaps.TextureAdressCaps((TextureAddress)_MappingU.Value);
				mappingData.AddrV = VDeviceCaps.TextureAdressCaps((TextureAddress)_MappingV.Value);
				mappingData.AddrW = VDeviceCaps.TextureAdressCaps((TextureAddress)_MappingW.Value);

				// The Projected flag is ORed onto the stored coordinate count.
				mappingData.TextureTransform = (TextureTransform)_MappingMode.Value;
				if (_MappingProjected.Value) mappingData.TextureTransform |= TextureTransform.Projected;

				mappingData.CoordIndex = (TextureCoordinateIndex)_MappingType.Value;

				groups |= VBGroup.MappingData;
			}


			// The percent is scaled by 2.55 and truncated, so BorderAlpha 50 gives 127.
			// Color.FromArgb throws an ArgumentException for an alpha outside 0..255, for example
			// from BorderAlpha 101.
			if ((groups & BGroup.Group02) != BGroup.None)
			{
				mappingData.BorderColor = Color.FromArgb((int)(_BorderAlpha.Value * 2.55f), _BorderColor.Value).ToArgb();
				// Border changes set Group10 rather than a VBGroup bit.
				groups |= BGroup.Group10;
			}

			// Base validation runs last so it receives every bit added above.
			return base.ValidateComponent2(renderer, device, groups);
		}
		/// <summary>
		/// CanSort, GetDefaultCollapsed and GetSortedCats implement IManagedCategories and give the
		/// property grid fixed category lists.
		/// </summary>
		public bool CanSort
		{
			get { return true; }
		}
		/// <summary>
		/// Matrix, Mapping and Border start collapsed.
		/// </summary>
		public string[] GetDefaultCollapsed()
		{
			return new string[]
			{VProperty.CategoryMatrix,  VProperty.CategoryMapping, VProperty.CategoryBorder};
		}

		/// <summary>
		/// Lists the categories in display order, with Matrix placed last.
		/// </summary>
		public string[] GetSortedCats()
		{
			return new string[] {VProperty.CategoryAlign, VProperty.CategoryPosition,VProperty.CategoryRotation,VProperty.CategoryScaling, VProperty.CategoryScalingFactor, VProperty.CategoryMapping, VProperty.CategoryBorder, VProperty.CategoryMatrix};
		}
	}
}
