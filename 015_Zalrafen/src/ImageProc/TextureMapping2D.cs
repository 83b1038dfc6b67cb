/*
 * Turns alignment, position, scaling, rotation, addressing and border settings into the texture
 * transform and sampler data of a mapping node. Each setting is kept in a bindable value object
 * created in the Input, Material or Geometry group. ValidateComponent2 rebuilds only the parts
 * whose group flag is set: Input values become the protected matrix, Material values become
 * addressing, transform and coordinate-index fields of mappingData, and Geometry values become its
 * packed border color. It then passes the flags to TextureMappingBase.ValidateComponent2, which
 * combines matrix with Base and publishes mappingData. Serialize and Deserialize handle the value
 * objects in one fixed order after the base class's own.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Amx = Microsoft.DirectX;
using D3D = Microsoft.DirectX.Direct3D;

namespace Zalrafen.ImageProc
{
	[Category("Texture")]
	[ClassIcon("Icons.Mapping2D.png", "Zalrafen.Nodes.Design")]
	[VToolBoxItem("2D Mapping", "", "Icons.Mapping2D.png", "Zalrafen.Nodes.Design",
		  ParentItem = typeof(TextureMappingBase), BaseItem = typeof(TextureMappingBase))]
	public class TextureMapping2D : TextureMappingBase, IManagedCategories
	{

		/// <summary>
		/// Stored as int; ValidateComponent2 turns it into the horizontal pivot 0, 1 or 0.5 that
		/// scaling and rotation are centred on.
		/// </summary>
		protected VInt32 _AlignX;



		[Category("Align")]
		[DefaultValue(VAlignmentX.Middle)]
		public VAlignmentX AlignX
		{
			get
			{
				return (VAlignmentX)_AlignX.Value;
			}
			set
			{
				_AlignX.SetValue((int)value);
			}
		}



		protected VInt32 _AlignY;

		[Category("Align")]
		[DefaultValue(VAlignmentY.Middle)]
		public VAlignmentY AlignY
		{
			get
			{
				return (VAlignmentY)_AlignY.Value;
			}
			set
			{
				_AlignY.SetValue((int)value);
			}
		}

		/// <summary>
		/// Texture-space offset; ValidateComponent2 subtracts PositionX but adds PositionY, so the
		/// two axes move in opposite senses for the same sign.
		/// </summary>
		protected VSingle _PositionX;

		[Category("Position")]
		[DefaultValue(0f)]
		[MinMax(float.MinValue, float.MaxValue, 0.1f)]
		public float PositionX
		{
			get
			{
				return _PositionX.Value;
			}
			set
			{
				_PositionX.SetValue(value);
			}
		}
		protected VSingle _PositionY;
		[MinMax(float.MinValue, float.MaxValue, 0.1f)]
		[DefaultValue(0f)]
		[Category("Position")]
		public float PositionY
		{
			get
			{
				return _PositionY.Value;
			}
			set
			{
				_PositionY.SetValue(value);
			}
		}



		/// <summary>
		/// Used as a divisor in the matrix together with ScalingFactorAll, so larger values stretch
		/// the texture rather than shrink it.
		/// </summary>
		protected VSingle _ScalingX;

		[MinMax(float.MinValue, float.MaxValue, 0.01f)]
		[DefaultValue((float)(1.0))]
		[Category("Scaling")]
		public float ScalingX
		{
			get
			{
				return _ScalingX.Value;
			}
			set
			{
				_ScalingX.SetValue(value);
			}
		}


		protected VSingle _ScalingY;
		[DefaultValue((float)(1.0))]
		[MinMax(float.MinValue, float.MaxValue, 0.01f)]
		[Category("Scaling")]
		public float ScalingY
		{
			get
			{
				return _ScalingY.Value;
			}
			set
			{
				_ScalingY.SetValue(value);
			}
		}

		protected VSingle _ScalingFactorAll;
		[MinMax(float.MinValue, float.MaxValue, 0.01f)]
		[Category("ScalingFactor")]
		[DefaultValue((float)(1.0))]
		public float ScalingFactorAll
		{
			get
			{
				return _ScalingFactorAll.Value;
			}
			set
			{
				_ScalingFactorAll.SetValue(value);
			}
		}

		/// <summary>
		/// Degrees; ValidateComponent2 converts to radians before building the rotation.
		/// </summary>
		protected VSingle _RotationZ;
		[MinMax(float.MinValue, float.MaxValue, 1.0f)]
		[Category("Rotation")]
		[DefaultValue((float)(0.0))]
		public float RotationZ
		{
			get
			{
				return _RotationZ.Value;
			}
			set
			{
				_RotationZ.SetValue(value);
			}
		}


		/// <summary>
		/// The mapping values sit in the Material group, so changing them refills mappingData
		/// without rebuilding the matrix.
		/// </summary>
		protected VInt32 _MappingType;
		[DefaultValue(D3D.TextureCoordinateIndex.PassThru)]
		[Category("Mapping")]
		[VBindable]
		public D3D.TextureCoordinateIndex MappingType
		{
			get
			{
				return (D3D.TextureCoordinateIndex)_MappingType.Value;
			}
			set
			{
				_MappingType.SetValue((int)value);
			}
		}
		protected VInt32 _MappingU;
		[DefaultValue(D3D.TextureAddress.Wrap)]
		[VBindable]
		[Category("Mapping")]
		public D3D.TextureAddress MappingU
		{
			get
			{
				return (D3D.TextureAddress)_MappingU.Value;
			}
			set
			{
				_MappingU.SetValue((int)value);
			}
		}
		protected VInt32 _MappingV;
		[Category("Mapping")]
		[VBindable]
		[DefaultValue(D3D.TextureAddress.Wrap)]
		public D3D.TextureAddress MappingV
		{
			get
			{
				return (D3D.TextureAddress)_MappingV.Value;
			}
			set
			{
				_MappingV.SetValue((int)value);
			}
		}
		protected VInt32 _MappingW;
		[DefaultValue(D3D.TextureAddress.Wrap)]
		[VBindable]
		[Category("Mapping")]
		public D3D.TextureAddress MappingW
		{
			get
			{
				return (D3D.TextureAddress)_MappingW.Value;
			}
			set
			{
				_MappingW.SetValue((int)value);
			}
		}

		protected VInt32 _MappingMode;
		[VBindable]
		[Category("Mapping")]
		[DefaultValue(VTextureTransform.Count2)]
		public VTextureTransform MappingMode
		{
			get
			{
				return (VTextureTransform)_MappingMode.Value;
			}
			set
			{
				_MappingMode.SetValue((int)value);
			}
		}
		protected VBoolean _MappingProjected;
		[Category("Mapping")]
		[VBindable]
		[DefaultValue(false)]
		public bool MappingProjected
		{
			get
			{
				return _MappingProjected.Value;
			}
			set
			{
				_MappingProjected.SetValue(value);
			}
		}

		protected VColor _BorderColor;
		[Category("Border")]
		[WithAlpha(false)]
		[DefaultValue(typeof(Color), "White")]
		public Color BorderColor
		{
			get
			{
				return _BorderColor.Value;
			}
			set
			{
				_BorderColor.SetValue(value);
			}
		}


		/// <summary>
		/// Percent from 0 to 100, scaled to a 0 to 255 alpha channel in ValidateComponent2.
		/// </summary>
		protected VSingle _BorderAlpha;
		[DefaultValue(100.0f)]
		[MinMax(0f, 100f, 1.0f)]
		[Zalrafen.Kernel.CModel.Percentage]
		[Category("Border")]
		public float BorderAlpha
		{
			get
			{
				return _BorderAlpha.Value;
			}
			set
			{
				_BorderAlpha.SetValue(value);
			}
		}

		/// <summary>
		/// The group each value is created in decides which block of ValidateComponent2 rereads it
		/// when it changes.
		/// </summary>
		public TextureMapping2D(VSite site, string name)
		: base(site, name)
		{
			_AlignX = new VInt32(BGroup.Input, this, 0);
			_AlignY = new VInt32(BGroup.Input, this, 0);
			_ScalingX = new VSingle(BGroup.Input, this, 1.0f);
			_ScalingY = new VSingle(BGroup.Input, this, 1.0f);
			_ScalingFactorAll = new VSingle(BGroup.Input, this, 1.0f);
			_RotationZ = new VSingle(BGroup.Input, this, 0.0f);
			_PositionX = new VSingle(BGroup.Input, this, 0.0f);
			_PositionY = new VSingle(BGroup.Input, this, 0.0f);
			_MappingType = new VInt32(BGroup.Material, this, (int)D3D.TextureCoordinateIndex.PassThru);
			_MappingU = new VInt32(BGroup.Material, this, (int)D3D.TextureAddress.Wrap);
			_MappingV = new VInt32(BGroup.Material, this, (int)D3D.TextureAddress.Wrap);
			_MappingW = new VInt32(BGroup.Material, this, (int)D3D.TextureAddress.Wrap);
			_MappingMode = new VInt32(BGroup.Material, this, (int)VTextureTransform.Count2);
			_MappingProjected = new VBoolean(BGroup.Material, this, false);
			_BorderColor = new VColor(BGroup.Geometry, this, Color.White);
			_BorderAlpha = new VSingle(BGroup.Geometry, this, 100.0f);
		}

		/// <summary>
		/// Writes after the base class, and the order must stay identical to Deserialize, which
		/// reads by position.
		/// </summary>
		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(_AlignX);
			serializer.Write(_AlignY);
			serializer.Write(_ScalingX);
			serializer.Write(_ScalingY);
			serializer.Write(_ScalingFactorAll);
			serializer.Write(_RotationZ);
			serializer.Write(_PositionX);
			serializer.Write(_PositionY);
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
		/// Replaces every value object with the one read, in the same order Serialize wrote them.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_AlignX = (VInt32)deserializer.ReadObject();
			_AlignY = (VInt32)deserializer.ReadObject();
			_ScalingX = (VSingle)deserializer.ReadObject();
			_ScalingY = (VSingle)deserializer.ReadObject();
			_ScalingFactorAll = (VSingle)deserializer.ReadObject();
			_RotationZ = (VSingle)deserializer.ReadObject();
			_PositionX = (VSingle)deserializer.ReadObject();
			_PositionY = (VSingle)deserializer.ReadObject();
			_MappingType = (VInt32)deserializer.ReadObject();
			_MappingU = (VInt32)deserializer.ReadObject();
			_MappingV = (VInt32)deserializer.ReadObject();
			_MappingW = (VInt32)deserializer.ReadObject();
			_MappingMode = (VInt32)deserializer.ReadObject();
			_MappingProjected = (VBoolean)deserializer.ReadObject();
			_BorderColor = (VColor)deserializer.ReadObject();
			_BorderAlpha = (VSingle)deserializer.ReadObject();
		}

		/// <summary>
		/// Adds Input and Material to the base's Geometry, covering all three groups this class's
		/// values were created in.
		/// </summary>
		protected override BGroup InputGroups
		{
			get
			{
				return base.InputGroups
				| BGroup.Input
				| BGroup.Material
				;
			}
		}

		/// <summary>
		/// Builds a texture matrix of translation times rotation times scale, so scaling and
		/// rotation pivot on the alignment point.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.Input) != 0)
			{
				VAlignmentX alignX = (VAlignmentX)_AlignX.Value;
				VAlignmentY alignY = (VAlignmentY)_AlignY.Value;
				float scale = _ScalingFactorAll.Value;
				Amx.Matrix m = Amx.Matrix.Identity;
				// With ScalingX 2 and ScalingFactorAll 1, M11 is 0.5, so coordinates step half as
				// fast and the texture shows twice as large.
				m.M11 = 1.0f / (_ScalingX.Value * scale);
				m.M22 = 1.0f / (_ScalingY.Value * scale);
				// An alignment value of -1 gives pivot 0, Right gives 1, and any other value gives
				// 0.5; vertically, Top gives 0 and -1 gives 1.
				m.M31 = ((int)alignX == -1) ? 0 : (alignX == VAlignmentX.Right) ? 1 : 0.5f;
				m.M32 = (alignY == VAlignmentY.Top) ? 0 : ((int)alignY == -1) ? 1 : 0.5f;
				Amx.Matrix r = Amx.Matrix.Identity;
				// For 90 degrees the angle is pi/2, giving M11 = M22 = 0, M12 = -1 and M21 = 1.
				double ang = (_RotationZ.Value / 180.0 * Math.PI);
				r.M11 = (float)Math.Cos(ang);
				r.M12 = -(float)Math.Sin(ang);
				r.M21 = -r.M12;
				r.M22 = r.M11;
				Amx.Matrix ad = Amx.Matrix.Identity;
				// Moves the pivot to the origin before rotating and scaling, and m.M31/M32 move it
				// back; with Middle, PositionX 0 and ScalingX 2, u = 0 maps to (0 - 0.5) * 0.5 +
				// 0.5 = 0.25.
				ad.M31 = -_PositionX.Value - m.M31;
				ad.M32 = _PositionY.Value - m.M32;
				// The instance Multiply replaces ad with ad times the argument, so this order
				// yields translation, then rotation, then m.
				ad.Multiply(r);
				ad.Multiply(m);
				matrix = ad;
				// Local is a group of the Matrix and Mapping outputs, so it is added to the flags
				// passed on.
				groups |= BGroup.Local;

			}
			if ((groups & BGroup.Material) != 0)
			{
				mappingData.AddrU = VDeviceCaps.TextureAdressCaps((D3D.TextureAddress)_MappingU.Value);
				mappingData.AddrV = VDeviceCaps.TextureAdressCaps((D3D.TextureAddress)_MappingV.Value);
				mappingData.AddrW = VDeviceCaps.TextureAdressCaps((D3D.TextureAddress)_MappingW.Value);
				mappingData.TextureTransform = (D3D.TextureTransform)_MappingMode.Value;
				// Projected is OR-ed onto the chosen count flags rather than replacing them.
				if (_MappingProjected.Value)
				{
					mappingData.TextureTransform |= D3D.TextureTransform.Projected;
				}
				mappingData.CoordIndex = (D3D.TextureCoordinateIndex)_MappingType.Value;
				// LocalMaterial is one of the groups the Mapping output was created in.
				groups |= BGroup.LocalMaterial;
			}
			if ((groups & BGroup.Geometry) != 0)
			{
				// 50 percent gives 127.5, truncated to 127; the clamp keeps out-of-range
				// percentages inside 0 to 255.
				int alpha = (int)(_BorderAlpha.Value * 2.55f);
				if (alpha < 0)
				{
					alpha = 0;
				}
				else if (alpha > 255)
				{
					alpha = 255;
				}
				// FromArgb keeps the RGB of BorderColor and replaces only its alpha, then ToArgb
				// packs it into one int.
				mappingData.BorderColor = Color.FromArgb(alpha, _BorderColor.Value).ToArgb();
				groups |= BGroup.LocalGeometry;
			}
			// The base merges matrix with Base when Input is set and publishes mappingData.
			return base.ValidateComponent2(renderer, device, groups);
		}

		#region IManagedCategories メンバ

		public bool CanSort
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// These names match the Category attributes; Matrix comes from the base class's Order and
		/// Base properties.
		/// </summary>
		public string[] GetDefaultCollapsed()
		{
			return new string[] { "Matrix", "Mapping", "Border" };
		}

		public string[] GetSortedCats()
		{
			return new string[] { "Align", "Position", "Rotation", "Scaling", "ScalingFactor", "Mapping", "Border", "Matrix" };
		}

		#endregion

	}
}
