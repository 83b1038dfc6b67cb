/*
 * Builds a 3D texture transform from alignment, position, rotation in degrees and scaling, and
 * fills in the addressing modes, transform flags and border colour of the mapping data. Group A
 * holds the matrix inputs, group B the mapping settings and group C the border. ValidateComponent2
 * recomputes each group whose bit is set, marks it with the matching lowercase bit, and passes the
 * bits on to the base class. Serialize and Deserialize carry the twenty values in one fixed order
 * after version byte 1.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Runtime.Serialization;

using SlimDX;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.ImageProc
{
    [MetaData]
    public class TextureMapping3D : TextureMappingBase, IManagedCategories
    {
        #region Implementation

		/// <summary>
		/// The group passed to each constructor decides which block of ValidateComponent2
		/// recomputes once that value changes.
		/// </summary>
		protected VInt32		_AlignX;
		protected VInt32		_AlignY;
		protected VInt32		_AlignZ;
		protected VSingle		_PositionX;
		protected VSingle		_PositionY;
		protected VSingle		_PositionZ;
		protected VSingle		_ScalingX;
		protected VSingle		_ScalingY;
		protected VSingle		_ScalingFactorAll;
		protected VSingle		_RotationX;
		protected VSingle		_RotationY;
		protected VSingle		_RotationZ;
		protected VInt32		_MappingType;
		protected VInt32		_MappingU;
		protected VInt32		_MappingV;
		protected VInt32		_MappingW;
		protected VInt32		_MappingMode;
		protected VBoolean		_MappingProjected;
		protected VColor		_BorderColor;
		protected VSingle		_BorderAlpha;

		/// <summary>
		/// Adds groups A and B to whatever groups the base class reports.
		/// </summary>
		protected override BGroup InputGroups
        {
            get { return base.InputGroups | BGroup.A | BGroup.B; }
        }

        /// <summary>
        /// Scaling values start at 1, so the reciprocals in ValidateComponent2 begin as an identity
        /// scale. Border alpha starts at 100 percent.
        /// </summary>
        public TextureMapping3D(VSite site, string name)
            : base(site, name)
        {
			_AlignX			= new VInt32(BGroup.A, this, 0);
			_AlignY			= new VInt32(BGroup.A, this, 0);
			_AlignZ			= new VInt32(BGroup.A, this, 0);
			_PositionX		= new VSingle(BGroup.A, this, 0);
			_PositionY		= new VSingle(BGroup.A, this, 0);
			_PositionZ		= new VSingle(BGroup.A, this, 0);
			_RotationX		= new VSingle(BGroup.A, this, 0);
			_RotationY		= new VSingle(BGroup.A, this, 0);
			_RotationZ		= new VSingle(BGroup.A, this, 0);
			_ScalingX		= new VSingle(BGroup.A, this, 1);
			_ScalingY		= new VSingle(BGroup.A, this, 1);
			_ScalingFactorAll	= new VSingle(BGroup.A, this, 1);
			_MappingType	= new VInt32(BGroup.B, this, 0);
			_MappingU		= new VInt32(BGroup.B, this, 1);
			_MappingV		= new VInt32(BGroup.B, this, 1);
			_MappingW		= new VInt32(BGroup.B, this, 1);
			_MappingMode	= new VInt32(BGroup.B, this, 2);
			_MappingProjected= new VBoolean(BGroup.B, this, false);
			_BorderColor	= new VColor(BGroup.C, this, System.Drawing.Color.White);
			_BorderAlpha	= new VSingle(BGroup.C, this, 100);
        }

        /// <summary>
        /// The order written here must match, value for value, the order Deserialize reads, so
        /// adding, removing or reordering a value means editing both methods together.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            const byte v = 1;
            serializer.WriteVersion(v);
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
        /// Replaces the constructor's objects with the ones read from the stream, so the casts must
        /// follow the written order exactly.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            const byte v = 1;
            deserializer.ReadVersion(v);
			_AlignX			= (VInt32)deserializer.ReadObject();
			_AlignY			= (VInt32)deserializer.ReadObject();
			_AlignZ			= (VInt32)deserializer.ReadObject();
			_PositionX		= (VSingle)deserializer.ReadObject();
			_PositionY		= (VSingle)deserializer.ReadObject();
			_PositionZ		= (VSingle)deserializer.ReadObject();
			_ScalingX		= (VSingle)deserializer.ReadObject();
			_ScalingY		= (VSingle)deserializer.ReadObject();
			_ScalingFactorAll = (VSingle)deserializer.ReadObject();
			_RotationX		= (VSingle)deserializer.ReadObject();
			_RotationY		= (VSingle)deserializer.ReadObject();
			_RotationZ		= (VSingle)deserializer.ReadObject();
			_MappingType	= (VInt32)deserializer.ReadObject();
			_MappingU		= (VInt32)deserializer.ReadObject();
			_MappingV		= (VInt32)deserializer.ReadObject();
			_MappingW		= (VInt32)deserializer.ReadObject();
			_MappingMode	= (VInt32)deserializer.ReadObject();
			_MappingProjected= (VBoolean)deserializer.ReadObject();
			_BorderColor	= (VColor)deserializer.ReadObject();
			_BorderAlpha	= (VSingle)deserializer.ReadObject();
		}

        #endregion

		[VCategory("Align")]
		[DefaultValue(VAlignmentX.Center)]
		public VAlignmentX AlignX
		{
			get { return (VAlignmentX)_AlignX.Value; }
			set { _AlignX.SetValue((int)value); }
		}

		[VCategory("Align")]
		[DefaultValue(VAlignmentY.Center)]
		public VAlignmentY AlignY
		{
			get { return (VAlignmentY)_AlignY.Value; }
			set { _AlignY.SetValue((int)value); }
		}

		[VCategory("Align")]
		[DefaultValue(VAlignmentZ.Center)]
		public VAlignmentZ AlignZ
		{
			get { return (VAlignmentZ)_AlignZ.Value; }
			set { _AlignZ.SetValue((int)value); }
		}

		[VCategory("Position")]
        [DefaultValue(0.0f)]
	    [MinMax(float.MinValue, float.MaxValue, 0.1f)]
		public float PositionX
		{
			get { return _PositionX.Value; }
			set { _PositionX.SetValue(value); }
		}

		[VCategory("Position")]
        [DefaultValue(0.0f)]
	    [MinMax(float.MinValue, float.MaxValue, 0.1f)]
		public float PositionY
		{
			get { return _PositionY.Value; }
			set { _PositionY.SetValue(value); }
		}

		[VCategory("Position")]
        [DefaultValue(0.0f)]
	    [MinMax(float.MinValue, float.MaxValue, 0.1f)]
		public float PositionZ
		{
			get { return _PositionZ.Value; }
			set { _PositionZ.SetValue(value); }
		}

		[VCategory("Scaling")]
        [DefaultValue(1.0f)]
        [MinMax(float.MinValue, float.MaxValue, 0.01f)]
		public float ScalingX
		{
			get { return _ScalingX.Value; }
			set { _ScalingX.SetValue(value); }
		}

		[VCategory("Scaling")]
        [DefaultValue(1.0f)]
        [MinMax(float.MinValue, float.MaxValue, 0.01f)]
		public float ScalingY
		{
			get { return _ScalingY.Value; }
			set { _ScalingY.SetValue(value); }
		}

		[VCategory("ScalingFactor")]
        [DefaultValue(1.0f)]
        [MinMax(float.MinValue, float.MaxValue, 0.01f)]
		public float ScalingFactorAll
		{
			get { return _ScalingFactorAll.Value; }
			set { _ScalingFactorAll.SetValue(value); }
		}

		[VCategory("Rotation")]
        [DefaultValue(0.0f)]
        [MinMax(float.MinValue, float.MaxValue, 1.0f)]
		public float RotationX
		{
			get { return _RotationX.Value; }
			set { _RotationX.SetValue(value); }
		}

		[VCategory("Rotation")]
        [DefaultValue(0.0f)]
        [MinMax(float.MinValue, float.MaxValue, 1.0f)]
		public float RotationY
		{
			get { return _RotationY.Value; }
			set { _RotationY.SetValue(value); }
		}

		[VCategory("Rotation")]
        [DefaultValue(0.0f)]
        [MinMax(float.MinValue, float.MaxValue, 1.0f)]
		public float RotationZ
		{
			get { return _RotationZ.Value; }
			set { _RotationZ.SetValue(value); }
		}

		[VBindable]
		[VCategory("Mapping")]
		[DefaultValue(SlimDxTextureCoordIndex.NONE)]
		public SlimDxTextureCoordIndex MappingType
		{
			get { return (SlimDxTextureCoordIndex)_MappingType.Value; }
			set { _MappingType.SetValue((int)value); }
		}

		[VBindable]
		[VCategory("Mapping")]
		[DefaultValue(TexAddress.Wrap)]
		public TexAddress MappingU
		{
			// The stored int is narrowed to a byte before the enum cast, so only its low 8 bits
			// count; for example, 257 reads back as 1.
			get { return (TexAddress)(byte)_MappingU.Value; }
			set { _MappingU.SetValue((int)value); }
		}

		[VBindable]
		[VCategory("Mapping")]
		[DefaultValue(TexAddress.Wrap)]
		public TexAddress MappingV
		{
			get { return (TexAddress)(byte)_MappingV.Value; }
			set { _MappingV.SetValue((int)value); }
		}

		[VBindable]
		[VCategory("Mapping")]
		[DefaultValue(TexAddress.Wrap)]
		public TexAddress MappingW
		{
			get { return (TexAddress)(byte)_MappingW.Value; }
			set { _MappingW.SetValue((int)value); }
		}

		[VBindable]
		[VCategory("Mapping")]
		[DefaultValue(VTextureTransform.T2D)]
		public VTextureTransform MappingMode
		{
			get { return (VTextureTransform)_MappingMode.Value; }
			set { _MappingMode.SetValue((int)value); }
		}

		[VBindable]
		[VCategory("Mapping")]
	    [DefaultValue(false)]
		public bool MappingProjected
		{
			get { return _MappingProjected.Value; }
			set { _MappingProjected.SetValue(value); }
		}

		[VCategory("Border")]
        [WithAlpha(false)]
	    [DefaultValue(typeof(System.Drawing.Color), "White")]
		public System.Drawing.Color BorderColor
		{
			get { return _BorderColor.Value; }
			set { _BorderColor.SetValue(value); }
		}

		[VCategory("Border")]
        [DefaultValue(100.0f)]
		[Percentage]
		[MinMax(0.0f, 100.0f, 1.0f)]
		public float BorderAlpha
		{
			get { return _BorderAlpha.Value; }
			set { _BorderAlpha.SetValue(value); }
		}

		/// <summary>
		/// GetDefaultCollapsed and GetSortedCats return these same static arrays, so an edit by any
		/// caller changes them for every instance.
		/// </summary>
		[Localizable(false)]
		private static String[] COLLAPSED = new string[] { "Matrix", "Mapping", "Border" };
		[Localizable(false)]
		private static String[] SORTED = new string[] { "Align", "Position", "Rotation", "Scaling", "ScalingFactor", "Mapping", "Border", "Matrix" };

		#region IManagedCategories Members

		public bool CanSort
		{
			get { return true; }
		}

		public string[] GetDefaultCollapsed()
		{
			return COLLAPSED;
		}

		public string[] GetSortedCats()
		{
			return SORTED;
		}

		#endregion

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if((groups & BGroup.A) != 0)
			{
				VAlignmentX	valX		= (VAlignmentX)_AlignX.Value;
				VAlignmentY valY		= (VAlignmentY)_AlignY.Value;
				VAlignmentZ valZ		= (VAlignmentZ)_AlignZ.Value;
				float scalingFactorAll	= (float)_ScalingFactorAll.Value;
				float offx				= 0.0f;
				float offy				= 0.0f;
				float offz				= 0.0f;

				// Each alignment shifts the texture by half a unit on its axis. Left, Bottom and
				// Front add 0.5, while Right, Top and Rear subtract 0.5. Center, and any other
				// value, leaves the offset at 0.
				if(valX == VAlignmentX.Left)
					offx = 0.5f;
				else if(valX == VAlignmentX.Right)
					offx = -0.5f;

				if(valY == VAlignmentY.Bottom)
					offy = 0.5f;
				else if(valY == VAlignmentY.Top)
					offy = -0.5f;

				if(valZ == VAlignmentZ.Rear)
					offz = -0.5f;
				else if(valZ == VAlignmentZ.Front)
					offz = 0.5f;

				// Degrees are converted to radians, so 90 becomes π/2. Rotation Y is passed as
				// yaw, X as pitch and Z as roll.
				Matrix rotVec = Matrix.RotationYawPitchRoll(_RotationY.Value / 180 * (float)Math.PI, _RotationX.Value / 180 * (float)Math.PI, _RotationZ.Value / 180 * (float)Math.PI);

				// The scale is the reciprocal of each axis value times the common factor. ScalingX
				// 2 with factor 1.5 gives 1/3, so the texture appears three times larger. Float
				// division by a zero product yields infinity rather than throwing. The Z scale
				// stays fixed at 1.
				Matrix scalingVec = Matrix.Scaling(1.0f/(_ScalingX.Value*scalingFactorAll), 1.0f/ (_ScalingY.Value*scalingFactorAll), 1.0f);

				// The alignment offsets are added to the user position before the translation is
				// built.
				Matrix posVec = Matrix.Translation((_PositionX.Value + offx), (_PositionY.Value + offy), (_PositionZ.Value + offz));

				// With row vectors, a coordinate is translated first, then rotated, then scaled.
				matrix = Matrix.Multiply(posVec, Matrix.Multiply( rotVec, scalingVec) );
				groups |= BGroup.a;
			}

			if((groups & BGroup.B) != 0)
			{
				// These use the same byte narrowing as the property getters, so the stored values
				// and the applied values agree.
				mappingData.AddrU = (TexAddress)(byte)_MappingU.Value;
				mappingData.AddrV = (TexAddress)(byte)_MappingV.Value;
				mappingData.AddrW = (TexAddress)(byte)_MappingW.Value;
				mappingData.TextureTransform = (SlimDxTextureTransform)_MappingMode.Value;
                if (_MappingProjected.Value) mappingData.TextureTransform |= SlimDxTextureTransform.Projected;
                mappingData.CoordIndex = (SlimDxTextureCoordIndex)_MappingType.Value;
				groups |= BGroup.b;
			}

			if((groups & BGroup.C) != 0)
			{
				// Alpha percent times 2.55 is truncated to an int, so 50 becomes 127. That alpha
				// replaces the colour's own alpha, and ToArgb packs the result into one int.
				mappingData.BorderColor = System.Drawing.Color.FromArgb((int)(_BorderAlpha.Value*2.55f), _BorderColor.Value).ToArgb();
				groups |= BGroup.c;
			}


			// The base class receives the groups only after this class has added its lowercase
			// bits.
			return base.ValidateComponent2(renderer, device, groups);
		}
	}
}
