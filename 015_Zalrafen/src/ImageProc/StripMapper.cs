/*
 * Builds a texture matrix that picks one cell of a texture divided into a TilesX by TilesY grid,
 * and copies the texture-transform and coordinate-index settings into the mapping data. Each
 * setting is held in a V-typed value bound either to Group00 (tile selection) or to Group01
 * (mapping flags). ValidateComponent2 rebuilds only the parts whose groups are flagged, ORs in the
 * matching VBGroup bit and then passes the groups on to the base class. Serialize and Deserialize
 * write and read the same seven values in one fixed order behind version 1.
 */
using System;
using System.Runtime.Serialization;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.ComponentModel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.ImageProc
{
	/// <summary>
	/// This component is used to map a single tile of a texture that is
	/// divided into a grid of tiles onto a mesh.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Category(VProperty.CategoryTexture)]
	[ClassIcon("Icons.StripMapper.png", "Zalrafen.Nodes.Design"), VToolBoxItem("Strip Mapper", "", "Icons.StripMapper.png", "Zalrafen.Nodes.Design", ParentItem = typeof(TextureMappingBase), BaseItem = typeof(TextureMappingBase))]
	public class StripMapper : TextureMappingBase, IManagedCategories
	{
		/// <summary>
		/// Grid size along U and V. Both feed the tile matrix through Group00 and are raised to at
		/// least 1 when that matrix is built.
		/// </summary>
		protected VInt32 _TilesX;
		protected VInt32 _TilesY;

		/// <summary>
		/// Reduce drops tiles from the end of the row-major tile order. Index picks the tile and
		/// wraps modulo the number of tiles left after Reduce.
		/// </summary>
		protected VInt32 _Reduce;
		protected VInt32 _Index;

		/// <summary>
		/// Group01 values copied into mappingData. MappingMode holds the integer form of a
		/// TextureTransform value.
		/// </summary>
		protected VInt32 _MappingType;
		protected VInt32 _MappingMode;
		protected VBoolean _MappingProjected;

		/// <summary>
		/// Adds both of this class's groups to the groups the base class already takes as inputs.
		/// </summary>
		protected override BGroup InputGroups
		{
			get { return base.InputGroups | (BGroup.Group00 | BGroup.Group01); }
		}

		/// <summary>
		/// With a 1 by 1 grid and tile 0, the tile matrix starts as identity. The mapping starts
		/// with pass-through coordinates and two-component transforms.
		/// </summary>
		public StripMapper(VSite site, string name): base(site, name)
		{
			_TilesX = new VInt32(BGroup.Group00, this, 1);
			_TilesY = new VInt32(BGroup.Group00, this, 1);
			_Reduce = new VInt32(BGroup.Group00, this, 0);
			_Index = new VInt32(BGroup.Group00, this, 0);

			_MappingType = new VInt32(BGroup.Group01, this, (int)TextureCoordinateIndex.PassThru);
			_MappingMode = new VInt32(BGroup.Group01, this, (int)TextureTransform.Count2);
			_MappingProjected = new VBoolean(BGroup.Group01, this, false);
		}

		#region Properties
		// <group connector='true' />
		// <minmax min="1" />
		// <description>The number of tile horizontaly tiles in the UV mapping</description>
		[Category(VProperty.CategoryTiles)]
		[DefaultValue(1)]
		[MinMax(1)]
		public int TilesX
		{
			get { return _TilesX.Value; }
			set { _TilesX.SetValue(value); }
		}

		// <group connector='true' />
		// <minmax min="1" />
		// <description>The number of tile vertically in the UV mapping</description>
		[Category(VProperty.CategoryTiles)]
		[DefaultValue(1)]
		[MinMax(1)]
		public int TilesY
		{
			get { return _TilesY.Value; }
			set { _TilesY.SetValue(value); }
		}


		// <group connector='true' />
		// <minmax min="0" />
		// <description>The number of tiles hidden (from the bottom of the tile index).
		// Used when the number of tiles are not equal on each 'line' in sutting the texture</description>
		[Category(VProperty.CategoryTiles)]
		[DefaultValue(0)]
		[MinMax(0)]
		public int Reduce
		{
			get { return _Reduce.Value; }
			set { _Reduce.SetValue(value); }
		}

		// <group connector='true' />
		// <description>The index at which the tiled is processed.
		// dependant from the 'Reduce' property</description>
		[Category(VProperty.CategoryTiles)]
		[DefaultValue(0)]
		public int Index
		{
			get { return _Index.Value; }
			set { _Index.SetValue(value); }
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
		#endregion

		#region Serialization

		/// <summary>
		/// Writes after the base state, behind version 1. The order of the seven values must stay
		/// matched with Deserialize.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);

			serializer.Write(_TilesX);
			serializer.Write(_TilesY);
			serializer.Write(_Reduce);
			serializer.Write(_Index);

			serializer.Write(_MappingType);
			serializer.Write(_MappingMode);
			serializer.Write(_MappingProjected);
		}


		/// <summary>
		/// Reads the values in the order Serialize wrote them and replaces the objects the
		/// constructor created.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);

			_TilesX = (VInt32)deserializer.ReadObject();
			_TilesY = (VInt32)deserializer.ReadObject();
			_Reduce = (VInt32)deserializer.ReadObject();
			_Index = (VInt32)deserializer.ReadObject();

			_MappingType = (VInt32)deserializer.ReadObject();
			_MappingMode = (VInt32)deserializer.ReadObject();
			_MappingProjected = (VBoolean)deserializer.ReadObject();
		}

		#endregion

		/// <summary>
		/// Recomputes only the groups flagged in groups, adds bits telling the base what changed,
		/// and returns the base's result.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.Group00) != BGroup.None)
			{
				int tilesX = _TilesX.Value;
				int tilesY = _TilesY.Value;

				int reduce = _Reduce.Value;

				// Non-positive sizes become 1, so the count and the divisions below stay positive.
				if (tilesX < 1) tilesX = 1;
				if (tilesY < 1) tilesY = 1;

				int count = tilesX * tilesY;

				// Keeps at least one tile visible by holding Reduce in the range 0 to count - 1.
				if (reduce >= count)
					reduce = count - 1;
				else if (reduce < 0)
					reduce = 0;

				int visible = count - reduce;

				// Worked example: a 4 by 2 grid with Reduce 1 gives count 8 and visible 7, so
				// Index 9 selects tile 2.
				int index = _Index.Value % visible;

				Matrix scale = Matrix.Identity;
				scale.M11 = 1.0f / tilesX;
				scale.M22 = 1.0f / tilesY;

				Matrix trans = Matrix.Identity;
				// Column and row of the tile in row-major order. For two-component coordinates a
				// Direct3D texture matrix takes its translation from the third row. Tile 2 in a
				// 4-wide grid is column 2, row 0.
				trans.M31 = index % tilesX;
				trans.M32 = index / tilesX;

				// Offset first, then scale: u becomes (u + column) / tilesX and v becomes (v +
				// row) / tilesY. For column 2 of 4, a u in 0..1 lands in 0.5..0.75.
				this.matrix = Matrix.Multiply(trans, scale);

				groups |= VBGroup.Texture;
			}

			if ((groups & BGroup.Group01) != BGroup.None)
			{
				// The Projected flag is ORed on top of the chosen coordinate count.
				mappingData.TextureTransform = (TextureTransform)_MappingMode.Value;
				if (_MappingProjected.Value) mappingData.TextureTransform |= TextureTransform.Projected;

				mappingData.CoordIndex = (TextureCoordinateIndex)_MappingType.Value;

				groups |= VBGroup.MappingData;
			}

			// Base validation runs last, so it sees the Texture and MappingData bits added above.
			return base.ValidateComponent2(renderer, device, groups);
		}

		/// <summary>
		/// CanSort, GetDefaultCollapsed and GetSortedCats implement IManagedCategories. They give
		/// the property grid fixed category lists, the same ones TextureMapping3D returns.
		/// </summary>
		public bool CanSort
		{
			get { return true; }
		}
		public string[] GetDefaultCollapsed()
		{
			return new string[]
			{VProperty.CategoryMatrix,  VProperty.CategoryMapping, VProperty.CategoryBorder};
		}

		public string[] GetSortedCats()
		{
			return new string[] {VProperty.CategoryAlign, VProperty.CategoryPosition, VProperty.CategoryRotation, VProperty.CategoryScaling, VProperty.CategoryScalingFactor, VProperty.CategoryMapping, VProperty.CategoryBorder, VProperty.CategoryMatrix};
		}
	}
}
