/*
 * Selects one tile from a grid laid over a texture and builds a 2D texture matrix that maps
 * coordinates into that tile. It also copies the coordinate-source and transform settings into the
 * mapping data. Tile values belong to group A and mapping values to group B. ValidateComponent2
 * rebuilds only the groups whose bits are set, marks each one as rebuilt with its lowercase bit,
 * and then hands the bits to the base class. Serialize and Deserialize move the seven values in
 * the same fixed order after version byte 1.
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

using Dx9 = SlimDX.Direct3D9;

namespace Zalrafen.ImageProc
{
    [MetaData]
	public class StripMapper : TextureMappingBase, IManagedCategories
	{
		#region Implementation

		/// <summary>
		/// Each of these objects is created with its group and owner in the constructor, and
		/// Deserialize replaces the whole object.
		/// </summary>
		protected VInt32	_TilesX;
		protected VInt32	_TilesY;
		protected VInt32	_Reduce;
		protected VInt32	_Index;
		protected VInt32	_MappingType;
		protected VInt32	_MappingMode;
		protected VBoolean	_MappingProjected;

		/// <summary>
		/// Reports only groups A and B and does not combine them with the base class's groups.
		/// </summary>
		protected override BGroup InputGroups
		{
			get { return BGroup.A | BGroup.B; }
		}

		public StripMapper(VSite site, string name)
			: base(site, name)
		{
			_TilesX	= new VInt32(BGroup.A, this, 1);
			_TilesY	= new VInt32(BGroup.A, this, 1);
			_Reduce = new VInt32(BGroup.A, this, 0);
			_Index  = new VInt32(BGroup.A, this, 0);
			_MappingType		= new VInt32(BGroup.B, this, 0);
			_MappingMode		= new VInt32(BGroup.B, this, 2);
			_MappingProjected	= new VBoolean(BGroup.B, this, false);
		}
		#endregion

        [VCategory("Tiles")]
        [DefaultValue(1)]
        [MinMax(1)]
		public int TilesX
		{
			get { return _TilesX.Value; }
			set { _TilesX.SetValue(value); }
		}

        [VCategory("Tiles")]
        [DefaultValue(1)]
        [MinMax(1)]
		public int TilesY
		{
			get { return _TilesY.Value; }
			set { _TilesY.SetValue(value); }
		}

        [VCategory("Tiles")]
        [DefaultValue(0)]
        [MinMax(0)]
		public int Reduce
		{
			get { return _Reduce.Value; }
			set { _Reduce.SetValue(value); }
		}

        [VCategory("Tiles")]
        [DefaultValue(0)]
		public int Index
		{
			get { return _Index.Value; }
			set { _Index.SetValue(value); }
		}

        [VCategory("Mapping")]
        [DefaultValue(SlimDxTextureCoordIndex.NONE)]
		[VBindable]
		public SlimDxTextureCoordIndex MappingType
		{
			get { return (SlimDxTextureCoordIndex)_MappingType.Value; }
			set { _MappingType.SetValue((int)value); }
		}

        [VCategory("Mapping")]
        [DefaultValue(VTextureTransform.T2D)]
		[VBindable]
		public VTextureTransform MappingMode
		{
			get { return (VTextureTransform)_MappingMode.Value; }
			set { _MappingMode.SetValue((int)value); }
		}

        [VCategory("Mapping")]
        [DefaultValue(false)]
		[VBindable]
		public bool MappingProjected
		{
			get { return _MappingProjected.Value; }
			set { _MappingProjected.SetValue(value); }
		}

     

        /// <summary>
        /// The order written here must match, value for value, the order Deserialize reads, so a
        /// change in one method needs the same change in the other.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            const byte v = 1;
            serializer.WriteVersion(v);
            serializer.Write(_TilesX);
            serializer.Write(_TilesY);
            serializer.Write(_Reduce);
            serializer.Write(_Index);
            serializer.Write(_MappingType);
            serializer.Write(_MappingMode);
            serializer.Write(_MappingProjected);
        }

        /// <summary>
        /// Replaces the constructor's objects with the ones read from the stream, so both the read
        /// order and the casts must mirror Serialize.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            const byte v = 1;
            deserializer.ReadVersion(v);
            _TilesX = (VInt32)deserializer.ReadObject();
            _TilesY = (VInt32)deserializer.ReadObject();
            _Reduce = (VInt32)deserializer.ReadObject();
            _Index  = (VInt32)deserializer.ReadObject();
            _MappingType = (VInt32)deserializer.ReadObject();
            _MappingMode = (VInt32)deserializer.ReadObject();
            _MappingProjected = (VBoolean)deserializer.ReadObject();
        }

		/// <summary>
		/// GetDefaultCollapsed and GetSortedCats hand out these same static arrays, so an edit by
		/// any caller shows up for every instance.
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
                int x = _TilesX.Value;
                int y = _TilesY.Value;
                int r = _Reduce.Value;

                // Clamping keeps the grid at least 1×1, so the divisions below stay finite.
                if (x < 1) x = 1;
                if (y < 1) y = 1;

                int total = x*y;

                // Reduce is clamped to 0..total-1, so count is at least 1 and the modulo cannot
                // divide by zero. For example, a 4×2 grid with Reduce 3 gives count 5, and Index 7
                // then selects tile 2.
                if (r >= total) r = total - 1;
                else if (r < 0) r = 0;

                int count = total - r;

                int index = _Index.Value %count;

                Matrix scalingVec = MatrixEx.Identity;
                scalingVec.M11 = 1.0f / x;
                scalingVec.M22 = 1.0f / y;

                Matrix trans = MatrixEx.Identity;
                // The tile's column and row go into the third row, which holds the translation of
                // a 2D texture transform.
                trans.M31 = index % x;
                trans.M32 = index / x;

			    // With (u, v, 1) as a row vector, the product maps it to ((u + col)/x, (v +
			    // row)/y). For x 4, y 2 and index 5, that is column 1 and row 1, so u falls in
			    // 0.25..0.5 and v in 0.5..1.
			    matrix = Matrix.Multiply(trans, scalingVec);
				groups |= BGroup.a;
            }

			if((groups & BGroup.B) != 0)
			{
				mappingData.TextureTransform = (SlimDxTextureTransform)_MappingMode.Value;
                // The stored mode is cast straight from its int, and the Projected flag is OR'd in
                // on top when it is set.
                if (_MappingProjected.Value) mappingData.TextureTransform |= SlimDxTextureTransform.Projected;
                mappingData.CoordIndex = (SlimDxTextureCoordIndex)_MappingType.Value;
				groups |= BGroup.b;
			}

			return base.ValidateComponent2(renderer, device, groups);
		}
	}
}
