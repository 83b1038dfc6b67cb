/*
 * Builds a flat rounded rectangle in the XY plane, at z = 0 with normals along -Z, as an indexed
 * triangle mesh that uses 16-bit indices. The sixteen property values all belong to group A.
 * ValidateComponent2 reads them, clamps the tessellation, optionally normalizes the size and packs
 * everything into a ParameterSet. The ParameterSet constructor precomputes the vertex and face
 * counts and rejects counts of 65535 or more. GetGeometryUnchecked stamps the vertex type into
 * that set and asks the renderer's resource manager for geometry from the RG singleton, which
 * allocates arrays sized from those counts and fills them patch by patch through shared vertex and
 * face cursors. The counting formulas and the emitting code must stay in step, because the arrays
 * are sized from the counts alone.
 */
#pragma warning disable 1591
namespace Zalrafen.Basics
{
	using System;
	using Zalrafen.Kernel;
	
	
	/// <summary>
	/// <para>Set of 4 rectangles of which one or more corners are rounded</para>
	/// <para>Category: Geometry</para>
	/// </summary>
	[global::Zalrafen.Kernel.CModel.VToolBoxItem("Rounded Rectangle", "RectRounded*", "Icons.RectangleRounded.png", "Zalrafen.Designer")]
	[global::Zalrafen.Kernel.CModel.VCategory("Geometry")]
	[global::Zalrafen.Kernel.VDynamicHelp("af9086e9-d869-44c5-a6a4-bad598d57dbc")]
	[global::Zalrafen.Kernel.CModel.ClassIcon("Icons.RectangleRounded.png", "Zalrafen.Designer")]
	[global::Zalrafen.Kernel.CModel.Sort(15)]
	public partial class VRoundedRectangle : VMeshBase, Zalrafen.Kernel.CModel.IManagedCategories
	{
		/// <summary>
		/// Backing values for the public properties. The constructor creates each one under
		/// BGroup.A, and Deserialize replaces each one with a new instance, so a reference held
		/// across a load would still point at the discarded object.
		/// </summary>
		protected Zalrafen.Kernel.CModel.VSingle _SizeX;
		protected Zalrafen.Kernel.CModel.VSingle _SizeY;
		protected Zalrafen.Kernel.CModel.VBoolean _Normalize;
		protected Zalrafen.Kernel.CModel.VBoolean _RoundedTopLeft;
		protected Zalrafen.Kernel.CModel.VBoolean _RoundedBottomLeft;
		protected Zalrafen.Kernel.CModel.VBoolean _RoundedTopRight;
		protected Zalrafen.Kernel.CModel.VBoolean _RoundedBottomRight;
		protected Zalrafen.Kernel.CModel.VSingle _RoundedSize;
		protected Zalrafen.Kernel.CModel.VInt32 _RoundedAlignment;
		protected Zalrafen.Kernel.CModel.VInt32 _AlignX;
		protected Zalrafen.Kernel.CModel.VInt32 _AlignY;
		protected Zalrafen.Kernel.CModel.VInt32 _Texture;
		protected Zalrafen.Kernel.CModel.VBoolean _SubsetFilled;
		protected Zalrafen.Kernel.CModel.VInt32 _TesselationX;
		protected Zalrafen.Kernel.CModel.VInt32 _TesselationY;
		protected Zalrafen.Kernel.CModel.VInt32 _TesselationRoundness;
		/// <summary>
		/// Snapshot of every geometry input plus the derived vertex and face counts.
		/// ValidateComponent2 rebuilds it when group A is flagged, and GetGeometryUnchecked writes
		/// its Vertextype member just before each resource lookup. Being a struct, it holds all
		/// zeros until the first validation.
		/// </summary>
		private VRoundedRectangle.ParameterSet ps;
		
		/// <summary>
		/// Raw width in model units, before Normalize is applied. With Inner rounding, a width of
		/// zero or below leads to a mesh with no vertices, because ParameterSet finds no positive
		/// body width.
		/// </summary>
		[global::System.ComponentModel.DefaultValue(((float)(1F)))]
		[global::Zalrafen.Kernel.CModel.Sort(1)]
		[global::Zalrafen.Kernel.CModel.VCategory("Size")]
		public float SizeX
		{
			get
			{
				return _SizeX.Value;
			}
			set
			{
				_SizeX.SetValue(value);
			}
		}
		
		[global::System.ComponentModel.DefaultValue(((float)(1F)))]
		[global::Zalrafen.Kernel.CModel.Sort(2)]
		[global::Zalrafen.Kernel.CModel.VCategory("Size")]
		public float SizeY
		{
			get
			{
				return _SizeY.Value;
			}
			set
			{
				_SizeY.SetValue(value);
			}
		}
		
		/// <summary>
		/// When set, ValidateComponent2 scales the longer side to 1 and keeps the aspect ratio; the
		/// worked numbers are given there.
		/// </summary>
		[global::System.ComponentModel.DefaultValue(false)]
		[global::Zalrafen.Kernel.CModel.Sort(3)]
		[global::Zalrafen.Kernel.CModel.VCategory("Size")]
		public bool Normalize
		{
			get
			{
				return _Normalize.Value;
			}
			set
			{
				_Normalize.SetValue(value);
			}
		}
		
		/// <summary>
		/// Each corner flag chooses between a quarter-circle patch and a square patch for its
		/// corner. The Sort values 1 to 4 order the four flags clockwise from the top left in the
		/// property grid.
		/// </summary>
		[global::System.ComponentModel.DefaultValue(true)]
		[global::Zalrafen.Kernel.CModel.Sort(1)]
		[global::Zalrafen.Kernel.CModel.VCategory("Rounded")]
		public bool RoundedTopLeft
		{
			get
			{
				return _RoundedTopLeft.Value;
			}
			set
			{
				_RoundedTopLeft.SetValue(value);
			}
		}
		
		[global::System.ComponentModel.DefaultValue(true)]
		[global::Zalrafen.Kernel.CModel.Sort(4)]
		[global::Zalrafen.Kernel.CModel.VCategory("Rounded")]
		public bool RoundedBottomLeft
		{
			get
			{
				return _RoundedBottomLeft.Value;
			}
			set
			{
				_RoundedBottomLeft.SetValue(value);
			}
		}
		
		[global::System.ComponentModel.DefaultValue(true)]
		[global::Zalrafen.Kernel.CModel.Sort(2)]
		[global::Zalrafen.Kernel.CModel.VCategory("Rounded")]
		public bool RoundedTopRight
		{
			get
			{
				return _RoundedTopRight.Value;
			}
			set
			{
				_RoundedTopRight.SetValue(value);
			}
		}
		
		[global::System.ComponentModel.DefaultValue(true)]
		[global::Zalrafen.Kernel.CModel.Sort(3)]
		[global::Zalrafen.Kernel.CModel.VCategory("Rounded")]
		public bool RoundedBottomRight
		{
			get
			{
				return _RoundedBottomRight.Value;
			}
			set
			{
				_RoundedBottomRight.SetValue(value);
			}
		}
		
		/// <summary>
		/// Requested corner radius, bounded below at 0 by MinMax. A value of zero or below turns
		/// the whole shape into a plain tessellated grid. The radius actually used is clamped again
		/// in ParameterSet and FillVertexAndIndexBuffer, according to RoundedAlignment.
		/// </summary>
		[global::System.ComponentModel.DefaultValue(((float)(0.1F)))]
		[global::Zalrafen.Kernel.CModel.MinMax(0F, 3.4028235E+38F, 0.001F)]
		[global::Zalrafen.Kernel.CModel.VCategory("Rounded")]
		public float RoundedSize
		{
			get
			{
				return _RoundedSize.Value;
			}
			set
			{
				_RoundedSize.SetValue(value);
			}
		}
		
		/// <summary>
		/// Stored as an int in _RoundedAlignment and cast back to the enum on read. With Center or
		/// Outer, the body grows by RoundedSize on every side, as the relWidth and relHeight
		/// calculations in ParameterSet show.
		/// </summary>
		[global::System.ComponentModel.DefaultValue(global::Zalrafen.Basics.VRoundedRectangle.RoundedAlignmentTypes.Inner)]
		[global::Zalrafen.Kernel.CModel.VCategory("Rounded")]
		public global::Zalrafen.Basics.VRoundedRectangle.RoundedAlignmentTypes RoundedAlignment
		{
			get
			{
				return ((global::Zalrafen.Basics.VRoundedRectangle.RoundedAlignmentTypes)(this._RoundedAlignment.Value));
			}
			set
			{
				_RoundedAlignment.SetValue(((int)(value)));
			}
		}
		
		/// <summary>
		/// Sets where the local origin sits horizontally: FillVertexAndIndexBuffer puts the left
		/// edge at 0, at minus half the width, or at minus the full width.
		/// </summary>
		[global::System.ComponentModel.DefaultValue(Zalrafen.Kernel.Gfx.VAlignmentX.Center)]
		[global::Zalrafen.Kernel.CModel.VCategory("Align")]
		public global::Zalrafen.Kernel.Gfx.VAlignmentX AlignX
		{
			get
			{
				return ((global::Zalrafen.Kernel.Gfx.VAlignmentX)(this._AlignX.Value));
			}
			set
			{
				_AlignX.SetValue(((int)(value)));
			}
		}
		
		/// <summary>
		/// Sets where the local origin sits vertically. The body always extends downward from its
		/// top edge, and this value moves that top edge to 0, to half the height, or to the full
		/// height.
		/// </summary>
		[global::System.ComponentModel.DefaultValue(Zalrafen.Kernel.Gfx.VAlignmentY.Center)]
		[global::Zalrafen.Kernel.CModel.VCategory("Align")]
		public global::Zalrafen.Kernel.Gfx.VAlignmentY AlignY
		{
			get
			{
				return ((global::Zalrafen.Kernel.Gfx.VAlignmentY)(this._AlignY.Value));
			}
			set
			{
				_AlignY.SetValue(((int)(value)));
			}
		}
		
		/// <summary>
		/// Chooses both the vertex format and the UV layout: None drops texture coordinates
		/// entirely. Wrap also changes how many rings each corner patch gets.
		/// </summary>
		[global::System.ComponentModel.DefaultValue(global::Zalrafen.Basics.VRoundedRectangle.TextureMode.Flat)]
		[global::Zalrafen.Kernel.CModel.VCategory("Texture")]
		public global::Zalrafen.Basics.VRoundedRectangle.TextureMode Texture
		{
			get
			{
				return ((global::Zalrafen.Basics.VRoundedRectangle.TextureMode)(this._Texture.Value));
			}
			set
			{
				_Texture.SetValue(((int)(value)));
			}
		}
		
		/// <summary>
		/// Controls whether the centre patch is emitted. When false and RoundedSize is zero or
		/// below, nothing is generated at all; otherwise only the frame of corners and edge strips
		/// is generated.
		/// </summary>
		[global::System.ComponentModel.DefaultValue(true)]
		[global::Zalrafen.Kernel.CModel.VCategory("Subset")]
		public bool SubsetFilled
		{
			get
			{
				return _SubsetFilled.Value;
			}
			set
			{
				_SubsetFilled.SetValue(value);
			}
		}
		
		/// <summary>
		/// The user-facing count starts at 1, in the range 1 to 150. ValidateComponent2 subtracts
		/// one, so ParameterSet receives the number of interior subdivisions, and a value n gives n
		/// + 1 cells.
		/// </summary>
		[global::System.ComponentModel.DefaultValue(1)]
		[global::Zalrafen.Kernel.CModel.MinMax(1, 150)]
		[global::Zalrafen.Kernel.CModel.Sort(1)]
		[global::Zalrafen.Kernel.CModel.VCategory("Tesselation")]
		public int TesselationX
		{
			get
			{
				return _TesselationX.Value;
			}
			set
			{
				_TesselationX.SetValue(value);
			}
		}
		
		[global::System.ComponentModel.DefaultValue(1)]
		[global::Zalrafen.Kernel.CModel.MinMax(1, 150)]
		[global::Zalrafen.Kernel.CModel.Sort(2)]
		[global::Zalrafen.Kernel.CModel.VCategory("Tesselation")]
		public int TesselationY
		{
			get
			{
				return _TesselationY.Value;
			}
			set
			{
				_TesselationY.SetValue(value);
			}
		}
		
		/// <summary>
		/// Sets the number of angular steps around a rounded corner, stored one higher than the
		/// value passed on. The default 9 becomes 8 interior steps, which means 10 vertices along
		/// each arc.
		/// </summary>
		[global::System.ComponentModel.DefaultValue(9)]
		[global::Zalrafen.Kernel.CModel.MinMax(1, 40)]
		[global::Zalrafen.Kernel.CModel.Sort(3)]
		[global::Zalrafen.Kernel.CModel.VCategory("Tesselation")]
		public int TesselationRoundness
		{
			get
			{
				return _TesselationRoundness.Value;
			}
			set
			{
				_TesselationRoundness.SetValue(value);
			}
		}
		
		/// <summary>
		/// Creates every backing value with its default and registers all of them under BGroup.A.
		/// That is the only group ValidateComponent2 tests before rebuilding the parameter set.
		/// </summary>
		public VRoundedRectangle(Zalrafen.Kernel.CModel.VSite site, string name) : 
				base(site, name)
		{
			this._SizeX = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.A, this, ((float)(1F)));
			this._SizeY = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.A, this, ((float)(1F)));
			this._Normalize = new Zalrafen.Kernel.CModel.VBoolean(Zalrafen.Kernel.CModel.BGroup.A, this, false);
			this._RoundedTopLeft = new Zalrafen.Kernel.CModel.VBoolean(Zalrafen.Kernel.CModel.BGroup.A, this, true);
			this._RoundedBottomLeft = new Zalrafen.Kernel.CModel.VBoolean(Zalrafen.Kernel.CModel.BGroup.A, this, true);
			this._RoundedTopRight = new Zalrafen.Kernel.CModel.VBoolean(Zalrafen.Kernel.CModel.BGroup.A, this, true);
			this._RoundedBottomRight = new Zalrafen.Kernel.CModel.VBoolean(Zalrafen.Kernel.CModel.BGroup.A, this, true);
			this._RoundedAlignment = new Zalrafen.Kernel.CModel.VInt32(Zalrafen.Kernel.CModel.BGroup.A, this, ((int)(RoundedAlignmentTypes.Inner)));
			this._RoundedSize = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.A, this, ((float)(0.1F)));
			this._Texture = new Zalrafen.Kernel.CModel.VInt32(Zalrafen.Kernel.CModel.BGroup.A, this, ((int)(TextureMode.Flat)));
			this._SubsetFilled = new Zalrafen.Kernel.CModel.VBoolean(Zalrafen.Kernel.CModel.BGroup.A, this, true);
			this._AlignX = new Zalrafen.Kernel.CModel.VInt32(Zalrafen.Kernel.CModel.BGroup.A, this, ((int)(Zalrafen.Kernel.Gfx.VAlignmentX.Center)));
			this._AlignY = new Zalrafen.Kernel.CModel.VInt32(Zalrafen.Kernel.CModel.BGroup.A, this, ((int)(Zalrafen.Kernel.Gfx.VAlignmentY.Center)));
			this._TesselationX = new Zalrafen.Kernel.CModel.VInt32(Zalrafen.Kernel.CModel.BGroup.A, this, 1);
			this._TesselationY = new Zalrafen.Kernel.CModel.VInt32(Zalrafen.Kernel.CModel.BGroup.A, this, 1);
			this._TesselationRoundness = new Zalrafen.Kernel.CModel.VInt32(Zalrafen.Kernel.CModel.BGroup.A, this, 9);
			// Nine of the sixteen values are marked Favored: both sizes, the four corner flags,
			// the rounding alignment, the rounding size and SubsetFilled.
			this._SizeX.Favored = true;
			this._SizeY.Favored = true;
			this._RoundedTopLeft.Favored = true;
			this._RoundedBottomLeft.Favored = true;
			this._RoundedTopRight.Favored = true;
			this._RoundedBottomRight.Favored = true;
			this._RoundedAlignment.Favored = true;
			this._RoundedSize.Favored = true;
			this._SubsetFilled.Favored = true;
		}
		
		#region Serialization
		
		/// <summary>
		/// Writes the base state, a version byte of 1, and then the sixteen backing values. The
		/// order here differs from the constructor's, and Deserialize must read the values back in
		/// exactly this sequence.
		/// </summary>
		protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Version
			serializer.WriteVersion(((byte)(1)));
			serializer.Write(_SizeX);
			serializer.Write(_SizeY);
			serializer.Write(_AlignX);
			serializer.Write(_AlignY);
			serializer.Write(_TesselationX);
			serializer.Write(_TesselationY);
			serializer.Write(_TesselationRoundness);
			serializer.Write(_Texture);
			serializer.Write(_SubsetFilled);
			serializer.Write(_Normalize);
			serializer.Write(_RoundedTopLeft);
			serializer.Write(_RoundedBottomLeft);
			serializer.Write(_RoundedTopRight);
			serializer.Write(_RoundedBottomRight);
			serializer.Write(_RoundedAlignment);
			serializer.Write(_RoundedSize);
		}
		
		/// <summary>
		/// Mirrors Serialize. After the version byte is read, each ReadObject result replaces the
		/// instance the constructor created. A misordered read either throws on the cast or
		/// silently swaps two values of the same type.
		/// </summary>
		protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(((byte)(1)));
			this._SizeX = ((Zalrafen.Kernel.CModel.VSingle)(deserializer.ReadObject()));
			this._SizeY = ((Zalrafen.Kernel.CModel.VSingle)(deserializer.ReadObject()));
			this._AlignX = ((Zalrafen.Kernel.CModel.VInt32)(deserializer.ReadObject()));
			this._AlignY = ((Zalrafen.Kernel.CModel.VInt32)(deserializer.ReadObject()));
			this._TesselationX = ((Zalrafen.Kernel.CModel.VInt32)(deserializer.ReadObject()));
			this._TesselationY = ((Zalrafen.Kernel.CModel.VInt32)(deserializer.ReadObject()));
			this._TesselationRoundness = ((Zalrafen.Kernel.CModel.VInt32)(deserializer.ReadObject()));
			this._Texture = ((Zalrafen.Kernel.CModel.VInt32)(deserializer.ReadObject()));
			this._SubsetFilled = ((Zalrafen.Kernel.CModel.VBoolean)(deserializer.ReadObject()));
			this._Normalize = ((Zalrafen.Kernel.CModel.VBoolean)(deserializer.ReadObject()));
			this._RoundedTopLeft = ((Zalrafen.Kernel.CModel.VBoolean)(deserializer.ReadObject()));
			this._RoundedBottomLeft = ((Zalrafen.Kernel.CModel.VBoolean)(deserializer.ReadObject()));
			this._RoundedTopRight = ((Zalrafen.Kernel.CModel.VBoolean)(deserializer.ReadObject()));
			this._RoundedBottomRight = ((Zalrafen.Kernel.CModel.VBoolean)(deserializer.ReadObject()));
			this._RoundedAlignment = ((Zalrafen.Kernel.CModel.VInt32)(deserializer.ReadObject()));
			this._RoundedSize = ((Zalrafen.Kernel.CModel.VSingle)(deserializer.ReadObject()));
		}
		
		#endregion
		
		#region Rendering
		
		/// <summary>
		/// Stamps the requested vertex type into the cached set and passes a boxed copy to the
		/// resource manager, with the RG singleton as the generator. ps must already have been
		/// built by ValidateComponent2; otherwise its counts are still zero.
		/// </summary>
		protected override Zalrafen.Kernel.Gfx.VResGeometry GetGeometryUnchecked(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.Gfx.VResGeometry oldGeometry, Zalrafen.Kernel.Gfx.VVertexType vertexType)
		{
			this.ps.Vertextype = vertexType;
			return ((Zalrafen.Kernel.Gfx.VResGeometry)(renderer.ResourceManager.GetResource(this, oldGeometry, VRoundedRectangle.RG.SINGLETON, this.ps, device)));
		}
		
		/// <summary>
		/// Rebuilds ps only when group A is among the flagged groups, and always defers to the base
		/// implementation afterwards. Because the ParameterSet constructor computes the mesh size,
		/// an oversized tessellation shows up here as an ArgumentException.
		/// </summary>
		protected override Zalrafen.Kernel.CModel.BGroup ValidateComponent2(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.CModel.BGroup groups)
		{
			if (((groups & Zalrafen.Kernel.CModel.BGroup.A) 
						!= Zalrafen.Kernel.CModel.BGroup.None))
			{
				// Turns the 1-based property values into subdivision counts clamped to 0..149. For
				// example, TesselationX 1 gives 0 (a single cell) and 200 gives 149. The clamp
				// also keeps the ushort casts below in range.
				int tessX = System.Math.Max(0, System.Math.Min((this.TesselationX - 1), 149));
				int tessY = System.Math.Max(0, System.Math.Min((this.TesselationY - 1), 149));
				int tessRoundness = System.Math.Max(0, System.Math.Min((this.TesselationRoundness - 1), 149));
				float width = this.SizeX;
				float height = this.SizeY;
				// Example: SizeX 4 and SizeY 2 become width 1 and height 0.5, while SizeX 2 and
				// SizeY 5 become width 0.4 and height 1. Equal sides take the else branch, and
				// both sides end up as 1.
				if (this.Normalize)
				{
					if (((0 < width) 
								&& (0 < height)))
					{
						if ((width > height))
						{
							height = (height / width);
							width = 1;
						}
						else
						{
							width = (width / height);
							height = 1;
						}
					}
					else
					{
						// A side of zero or below collapses both dimensions to 0. ParameterSet
						// then produces an empty mesh, unless Center or Outer rounding adds size
						// around it.
						width = 0;
						height = 0;
					}
				}
				// Carries over the previous Vertextype, which GetGeometryUnchecked overwrites
				// before the next lookup.
				this.ps = new VRoundedRectangle.ParameterSet(width, height, this.AlignX, this.AlignY, ((ushort)(tessX)), ((ushort)(tessY)), ((ushort)(tessRoundness)), this.Texture, this.SubsetFilled, this.ps.Vertextype, this.RoundedTopLeft, this.RoundedBottomLeft, this.RoundedTopRight, this.RoundedBottomRight, this.RoundedSize, this.RoundedAlignment);
				this.haveBB = false;
			}
			return base.ValidateComponent2(renderer, device, groups);
		}
		#endregion
		
		#region IManagedCategories Members
		
		/// <summary>
		/// Gets a value indicating whether [can sort].
		/// </summary>
		/// <value><c>true</c> if [can sort]; otherwise, <c>false</c>.</value>
		public bool CanSort
		{
			get
			{
				return true;
			}
		}
		
		/// <summary>
		/// Category order for the property grid. It also names Tester and State, which no property
		/// in this class declares.
		/// </summary>
		private static readonly string[] SORTED = new string[] {
				"Size",
				"Rounded",
				"Subset",
				"Align",
				"Tesselation",
				"Texture",
				"Tester",
				"State"};
		
		/// <summary>
		/// Categories that start collapsed: the tessellation, texture and Tester groups.
		/// </summary>
		private static readonly string[] COLLAPSED = new string[] {
				"Tesselation",
				"Texture",
				"Tester"};
		
		/// <summary>
		/// Gets the default collapsed categories.
		/// </summary>
		public string[] GetDefaultCollapsed()
		{
			// Returns the shared static array itself rather than a copy, so every instance hands
			// out the same object, and GetSortedCats does the same.
			return COLLAPSED;
		}
		
		/// <summary>
		/// Gets the sorted list of categories.
		/// </summary>
		public string[] GetSortedCats()
		{
			return SORTED;
		}
		#endregion
		
		public partial struct ParameterSet : Zalrafen.Kernel.Gfx.IResourcePSName
		{
			
			/// <summary>
			/// Width and Height hold the body size after optional normalization but before Center
			/// or Outer growth.
			/// </summary>
			public float Width;
			
			public float Height;
			
			/// <summary>
			/// Alignment values are copied from the component and applied in
			/// FillVertexAndIndexBuffer; they do not affect the counts.
			/// </summary>
			public Zalrafen.Kernel.Gfx.VAlignmentX hAlign;
			
			public Zalrafen.Kernel.Gfx.VAlignmentY vAlign;
			
			public bool RoundedTopLeft;
			
			public bool RoundedBottomLeft;
			
			public bool RoundedTopRight;
			
			public bool RoundedBottomRight;
			
			public float RoundedSize;
			
			public global::Zalrafen.Basics.VRoundedRectangle.RoundedAlignmentTypes RoundedAlignment;
			
			/// <summary>
			/// Interior subdivision counts, each one less than its property value, so a level n
			/// gives n + 2 vertices along that direction.
			/// </summary>
			public ushort TessLevelX;
			
			public ushort TessLevelY;
			
			public ushort TessLevelRoundness;
			
			/// <summary>
			/// The texture mode selects the vertex struct, the UV formulas and, for Wrap, the
			/// corner ring count.
			/// </summary>
			public global::Zalrafen.Basics.VRoundedRectangle.TextureMode Texturable;
			
			public bool SubsetFilled;
			
			private bool dummy1;
			
			private bool dummy2;
			
			private bool dummy3;
			
			/// <summary>
			/// Set by GetGeometryUnchecked after construction, and copied forward by
			/// ValidateComponent2 when it rebuilds the set.
			/// </summary>
			public global::Zalrafen.Kernel.Gfx.VVertexType Vertextype;
			
			/// <summary>
			/// Computed once in the constructor. FillVertexAndIndexBuffer sizes its vertex array
			/// from NumVerts and its index array from NumFaces times 3, so these formulas must
			/// reproduce exactly what the Create methods write.
			/// </summary>
			public readonly int NumVerts;
			
			public readonly int NumFaces;
			
			/// <summary>
			/// Copies the inputs and derives NumVerts and NumFaces by the same case analysis that
			/// FillVertexAndIndexBuffer uses to emit geometry: empty, plain grid, or corners plus
			/// strips plus an optional centre. It throws for oversized meshes, so building a set is
			/// also the size check.
			/// </summary>
			public ParameterSet(float width, float height, Zalrafen.Kernel.Gfx.VAlignmentX hAlign, Zalrafen.Kernel.Gfx.VAlignmentY vAlign, ushort tessLevelX, ushort tessLevelY, ushort tessLevelRoundness, global::Zalrafen.Basics.VRoundedRectangle.TextureMode texturable, bool subsetFilled, Zalrafen.Kernel.Gfx.VVertexType vertexType, bool roundedTopLeft, bool roundedBottomLeft, bool roundedTopRight, bool roundedBottomRight, float roundedSize, global::Zalrafen.Basics.VRoundedRectangle.RoundedAlignmentTypes roundedAlignment)
			{
				this.Width = width;
				this.Height = height;
				this.hAlign = hAlign;
				this.vAlign = vAlign;
				this.TessLevelX = tessLevelX;
				this.TessLevelY = tessLevelY;
				this.TessLevelRoundness = tessLevelRoundness;
				this.Texturable = texturable;
				this.SubsetFilled = subsetFilled;
				this.Vertextype = vertexType;
				this.RoundedTopLeft = roundedTopLeft;
				this.RoundedBottomLeft = roundedBottomLeft;
				this.RoundedTopRight = roundedTopRight;
				this.RoundedBottomRight = roundedBottomRight;
				this.RoundedSize = roundedSize;
				this.RoundedAlignment = roundedAlignment;
				this.dummy1 = (this.dummy2 = (this.dummy3 = false));
				// Effective corner radius for Inner rounding, never more than half of either side.
				// For example, Width 1, Height 0.4 and RoundedSize 0.3 give min(0.3, 0.5, 0.2) =
				// 0.2.
				float roundedSizeA = System.Math.Min(this.RoundedSize, System.Math.Min(((float)((this.Width / 2))), ((float)((this.Height / 2)))));
				float relHeight = this.Height;
				float relWidth = this.Width;
				// Center grows the body by RoundedSize on each side and lets the radius reach
				// twice RoundedSize. For example, a 1 x 1 body with RoundedSize 0.1 becomes 1.2 x
				// 1.2 with radius min(0.2, 0.6) = 0.2.
				if ((this.RoundedAlignment == VRoundedRectangle.RoundedAlignmentTypes.Center))
				{
					relHeight = (relHeight 
								+ ((float)((this.RoundedSize * 2))));
					relWidth = (relWidth 
								+ ((float)((this.RoundedSize * 2))));
					roundedSizeA = System.Math.Min(((float)((this.RoundedSize * 2))), System.Math.Min(((float)((relWidth / 2))), ((float)((relHeight / 2)))));
				}
				else if ((this.RoundedAlignment == VRoundedRectangle.RoundedAlignmentTypes.Outer))
				{
					// Outer grows the body the same way but keeps the radius at RoundedSize, so a
					// 1 x 1 body with 0.1 becomes 1.2 x 1.2 with radius 0.1.
					relHeight = (relHeight 
								+ ((float)((this.RoundedSize * 2))));
					relWidth = (relWidth 
								+ ((float)((this.RoundedSize * 2))));
					roundedSizeA = System.Math.Min(this.RoundedSize, System.Math.Min(((float)((relWidth / 2))), ((float)((relHeight / 2)))));
				}
				// An empty or inverted body gives no geometry. FillVertexAndIndexBuffer tests the
				// same condition and writes nothing in that case.
				if (((0 
								>= relWidth) 
							|| (0 
								>= relHeight)))
				{
					this.NumVerts = 0;
					this.NumFaces = 0;
				}
				else if ((this.RoundedSize <= 0))
				{
					// Without rounding, the mesh is one grid: TessLevelX 2 and TessLevelY 1 give 4
					// x 3 = 12 vertices and 3 x 2 x 2 = 12 triangles. Without SubsetFilled, a
					// plain rectangle has nothing left to draw.
					if ((this.SubsetFilled == true))
					{
						this.NumVerts = (((tessLevelX + 2) 
									* (tessLevelY + 2)));
						this.NumFaces = ((((tessLevelX + 1) 
									* ((tessLevelY + 1) * 2))));
					}
					else
					{
						this.NumVerts = 0;
						this.NumFaces = 0;
					}
				}
				else
				{
					this.NumVerts = 0;
					this.NumFaces = 0;
					// Subdivision density per unit length, taking the denser of the two axes. For
					// example, TessLevelX 20 over relWidth 2 gives 10. It stays 0 when both levels
					// are 0.
					float ttlLevel = 0;
					if (((0 < this.TessLevelX) 
								&& (0 < relWidth)))
					{
						ttlLevel = (this.TessLevelX / relWidth);
					}
					if (((0 < this.TessLevelY) 
								&& (0 < relHeight)))
					{
						ttlLevel = System.Math.Max(ttlLevel, (this.TessLevelY / relHeight));
					}
					int tessLevelRoundA;
					// Outside Wrap, the corner ring count follows the edge density scaled to the
					// radius, so radius 0.25 at density 10 gives floor(2.5) = 2. In Wrap,
					// TessLevelRoundness sets both the ring count and the angular steps.
					if ((VRoundedRectangle.TextureMode.Wrap != this.Texturable))
					{
						tessLevelRoundA = ((int)(System.Math.Max(0, System.Math.Floor((roundedSizeA * ttlLevel)))));
					}
					else
					{
						tessLevelRoundA = this.TessLevelRoundness;
					}
					// Subdivisions left for the straight parts, proportional to their share of the
					// full length and rounded up. For example, relWidth 2, radius 0.25 and
					// TessLevelX 20 give ceil(0.75 x 20) = 15. resTessRoundness divides the top,
					// bottom and centre patches horizontally; resTessLevelY divides the left,
					// right and centre patches vertically.
					int resTessRoundness = ((int)(System.Math.Max(0, System.Math.Ceiling((((relWidth - (2 * roundedSizeA)) 
											/ relWidth) 
											* this.TessLevelX)))));
					int resTessLevelY = ((int)(System.Math.Max(0, System.Math.Ceiling((((relHeight - (2 * roundedSizeA)) 
											/ relHeight) 
											* this.TessLevelY)))));
					// Rounds down to even and adds one, matching the odd angular count that
					// CreateSharpCorner forces: 8 becomes 9, and 7 stays 7. In Wrap,
					// tessLevelRoundA equals TessLevelRoundness, so this matches what that method
					// emits.
					int wrapTessHalver = ((tessLevelRoundA / 2) 
								* 2)
								+ 1;
					// A rounded corner has TessLevelRoundness + 2 angular vertices on each of
					// tessLevelRoundA + 2 rings. Each angular step has one fan triangle at the
					// centre plus two triangles per outer ring cell. With the defaults of 8 and 0,
					// that is 20 vertices and 9 triangles.
					if (this.RoundedTopLeft)
					{
						this.NumVerts = ((this.NumVerts + ((2 + this.TessLevelRoundness) 
									* (2 + tessLevelRoundA))));
						this.NumFaces = (((this.NumFaces + ((1 + this.TessLevelRoundness) 
									* (1 + (2 * tessLevelRoundA))))));
					}
					else if ((VRoundedRectangle.TextureMode.Wrap == this.Texturable))
					{
						// In Wrap, a square corner keeps the rounded corner's ring-and-step
						// layout, with the step count made odd.
						this.NumVerts = ((this.NumVerts + ((2 + tessLevelRoundA) 
									* (2 + wrapTessHalver))));
						this.NumFaces = (((this.NumFaces + ((1 + wrapTessHalver) 
									* (1 + (2 * tessLevelRoundA))))));
					}
					else
					{
						// In the other modes, a square corner is an ordinary tessLevelRoundA grid
						// with two triangles per cell.
						this.NumVerts = ((this.NumVerts + ((tessLevelRoundA + 2) 
									* (tessLevelRoundA + 2))));
						this.NumFaces = (((this.NumFaces + (((1 + tessLevelRoundA) 
									* (1 + tessLevelRoundA)) 
									* 2))));
					}
					// The remaining three corners repeat the same three-way choice. Only sums are
					// taken, so the order of these blocks does not have to match the emit order.
					if (this.RoundedBottomLeft)
					{
						this.NumVerts = ((this.NumVerts + ((2 + this.TessLevelRoundness) 
									* (2 + tessLevelRoundA))));
						this.NumFaces = (((this.NumFaces + ((1 + this.TessLevelRoundness) 
									* (1 + (2 * tessLevelRoundA))))));
					}
					else if ((VRoundedRectangle.TextureMode.Wrap == this.Texturable))
					{
						this.NumVerts = ((this.NumVerts + ((2 + tessLevelRoundA) 
									* (2 + wrapTessHalver))));
						this.NumFaces = (((this.NumFaces + ((1 + wrapTessHalver) 
									* (1 + (2 * tessLevelRoundA))))));
					}
					else
					{
						this.NumVerts = ((this.NumVerts + ((tessLevelRoundA + 2) 
									* (tessLevelRoundA + 2))));
						this.NumFaces = (((this.NumFaces + (((1 + tessLevelRoundA) 
									* (1 + tessLevelRoundA)) 
									* 2))));
					}
					if (this.RoundedTopRight)
					{
						this.NumVerts = ((this.NumVerts + ((2 + this.TessLevelRoundness) 
									* (2 + tessLevelRoundA))));
						this.NumFaces = (((this.NumFaces + ((1 + this.TessLevelRoundness) 
									* (1 + (2 * tessLevelRoundA))))));
					}
					else if ((VRoundedRectangle.TextureMode.Wrap == this.Texturable))
					{
						this.NumVerts = ((this.NumVerts + ((2 + tessLevelRoundA) 
									* (2 + wrapTessHalver))));
						this.NumFaces = (((this.NumFaces + ((1 + wrapTessHalver) 
									* (1 + (2 * tessLevelRoundA))))));
					}
					else
					{
						this.NumVerts = ((this.NumVerts + ((tessLevelRoundA + 2) 
									* (tessLevelRoundA + 2))));
						this.NumFaces = (((this.NumFaces + (((1 + tessLevelRoundA) 
									* (1 + tessLevelRoundA)) 
									* 2))));
					}
					if (this.RoundedBottomRight)
					{
						this.NumVerts = ((this.NumVerts + ((2 + this.TessLevelRoundness) 
									* (2 + tessLevelRoundA))));
						this.NumFaces = (((this.NumFaces + ((1 + this.TessLevelRoundness) 
									* (1 + (2 * tessLevelRoundA))))));
					}
					else if ((VRoundedRectangle.TextureMode.Wrap == this.Texturable))
					{
						this.NumVerts = ((this.NumVerts + ((2 + tessLevelRoundA) 
									* (2 + wrapTessHalver))));
						this.NumFaces = (((this.NumFaces + ((1 + wrapTessHalver) 
									* (1 + (2 * tessLevelRoundA))))));
					}
					else
					{
						this.NumVerts = ((this.NumVerts + ((tessLevelRoundA + 2) 
									* (tessLevelRoundA + 2))));
						this.NumFaces = (((this.NumFaces + (((1 + tessLevelRoundA) 
									* (1 + tessLevelRoundA)) 
									* 2))));
					}
					// The centre patch is counted only when SubsetFilled is set, as a grid between
					// the four strips.
					if ((this.SubsetFilled == true))
					{
						this.NumVerts = ((this.NumVerts + ((resTessRoundness + 2) 
									* (resTessLevelY + 2))));
						this.NumFaces = (((this.NumFaces + (((resTessRoundness + 1) 
									* (resTessLevelY + 1)) 
									* 2))));
					}
					// Four edge strips: top and bottom are (resTessRoundness+2) x
					// (tessLevelRoundA+2) grids, and left and right are (resTessLevelY+2) x
					// (tessLevelRoundA+2). With every default, the totals come to 80 + 4 + 16 =
					// 100 vertices and 36 + 2 + 8 = 46 triangles.
					this.NumVerts = ((this.NumVerts + ((2 
									* ((resTessRoundness + 2) 
									* (tessLevelRoundA + 2))) 
									+ (2 
									* ((resTessLevelY + 2) 
									* (tessLevelRoundA + 2))))));
					this.NumFaces = (((this.NumFaces + ((4 
									* ((resTessRoundness + 1) 
									* (tessLevelRoundA + 1))) 
									+ (4 
									* ((resTessLevelY + 1) 
									* (tessLevelRoundA + 1)))))));
				}
				//Note: The index buffer is a 16-bit buffer. 65535 indices allowed.
				if (((this.NumFaces >= 65535) 
							|| (this.NumVerts >= 65535)))
				{
					// The running vertex and face cursors in RG are ushort too, so counts at or
					// above 65535 are refused here, before any array is allocated.
					throw new System.ArgumentException(@"Number of vertices and faces for requested geometry exceeds limits! Try lower tesselation level.");
				}
			}
			
			/// <summary>
			/// Lists every input except the vertex type and the derived counts.
			/// </summary>
			public override string ToString()
			{
				return String.Format("PS Rounded Rectangle: Size {0}x{1} Align {2}x{3} Tess {4}x{5}x{6} Tex {7} Corners {8},{9},{10},{11} ({12},{13})", this.Width, this.Height, this.hAlign, this.vAlign, this.TessLevelX, this.TessLevelY, this.TessLevelRoundness, this.Texturable, this.RoundedTopLeft, this.RoundedBottomLeft, this.RoundedTopRight, this.RoundedBottomRight, this.RoundedSize, this.RoundedAlignment);
			}
			
			/// <summary>
			/// A short label that names only the size. Two sets with equal size but different
			/// tessellation give the same text.
			/// </summary>
			public string GetResourcePSName()
			{
				return String.Format("Rounded Rectangle {0} x {1}", Width, Height);
			}
		}
		
		public partial class RG : Zalrafen.Kernel.Gfx.IResourceGenerator
		{
			/// <summary>
			/// The single shared generator instance; the private constructor prevents others, and
			/// RG holds no per-instance state.
			/// </summary>
			public static readonly global::Zalrafen.Basics.VRoundedRectangle.RG SINGLETON = new global::Zalrafen.Basics.VRoundedRectangle.RG();

			/// <summary>
			/// Builds the mesh through the Direct3D9 buffers this generator fills; a VResMesh passed in as reuse is refilled.
			/// </summary>
			public Zalrafen.Kernel.Gfx.VResource GenerateResource(Zalrafen.Kernel.CModel.IVComponent creator, Zalrafen.Kernel.Gfx.VResourceManager manager, Zalrafen.Kernel.Gfx.VResource reuse, System.ValueType parameterSet, Zalrafen.Kernel.Gfx.VDevice device)
			{
			    // The boxed ValueType must be a ParameterSet, or the unboxing cast throws. The
			    // index count is three per triangle. Texture coordinates are requested for every
			    // mode except None, which matches the vertex struct that FillVertexAndIndexBuffer
			    // picks.
			    ParameterSet paramSet = (ParameterSet)parameterSet;
			    return GenerateMesh(manager, device, reuse, paramSet.Texturable != TextureMode.None, paramSet.NumVerts, paramSet.NumFaces * 3,
			        (SlimDX.Direct3D9.VertexBuffer vb, SlimDX.Direct3D9.IndexBuffer ib, out SlimDX.Vector3 bbc1, out SlimDX.Vector3 bbc2) =>
			        {
			            FillVertexAndIndexBuffer(vb, ib, paramSet, out bbc1, out bbc2);
			        });
			}

			/// <summary>
			/// Reports the resource manager's shared geometry token rather than one of its own.
			/// </summary>
			public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken
			{
			    get { return Zalrafen.Kernel.Gfx.VResourceManager.VResGeometryToken; }
			}

			
			private RG()
			{
			}
			
			#region IResourceGenerator Members

			/// <summary>
			/// Buffers are requested from the managed pool.
			/// </summary>
			public global::Zalrafen.Kernel.Gfx.MemoryPools ResourceMemoryPool
			{
				get
				{
					return global::Zalrafen.Kernel.Gfx.MemoryPools.Managed;
				}
			}
			
			/// <summary>
			/// Lays out the whole mesh in Y-up model space, with (x, y) as the top-left of the body
			/// and the body extending right and downward. Patches are emitted clockwise from the
			/// top-left corner, so in Wrap mode the image accumulator walks the perimeter in one
			/// direction. The axis-aligned bounds are returned in bbc1 (the minimum) and bbc2 (the
			/// maximum).
			/// </summary>
			private void FillVertexAndIndexBuffer(SlimDX.Direct3D9.VertexBuffer vb, SlimDX.Direct3D9.IndexBuffer ib, global::Zalrafen.Basics.VRoundedRectangle.ParameterSet paramSet, out SlimDX.Vector3 bbc1, out SlimDX.Vector3 bbc2)
			{
				#region Rectangle dimension preparations
				float x = 0;
				#region Horizontal alignment
				Zalrafen.Kernel.Gfx.VAlignmentX alignX = paramSet.hAlign;
				// Left, and any value not listed, leaves x at 0. Center and Right shift the left
				// edge so the body straddles the origin or ends at it.
				switch (alignX)
				{
					case Zalrafen.Kernel.Gfx.VAlignmentX.Center:
					{
						x = (-paramSet.Width / 2);
						break;
					}
					case Zalrafen.Kernel.Gfx.VAlignmentX.Right:
					{
						x = -paramSet.Width;
						break;
					}
				}
				#endregion
				#region Vertical alignment
				float y = 0;
				Zalrafen.Kernel.Gfx.VAlignmentY alignY = paramSet.vAlign;
				// Top leaves y at 0, so the body lies below the origin. Bottom puts the top edge
				// at Height, so the body ends at y = 0, and Center splits the difference. Example:
				// a 1 x 1 body centred both ways gives x = -0.5 and y = 0.5.
				switch (alignY)
				{
					case Zalrafen.Kernel.Gfx.VAlignmentY.Bottom:
					{
						y = paramSet.Height;
						break;
					}
					case Zalrafen.Kernel.Gfx.VAlignmentY.Center:
					{
						y = paramSet.Height / 2;
						break;
					}
				}
				#endregion
				#region Calculate real width and height of rectangle (including rounded area)
				// This must match the ParameterSet constructor exactly, or the emitted counts
				// drift from the array sizes. Center and Outer also push the top-left point
				// outward by RoundedSize.
				float roundedSizeA = System.Math.Min(paramSet.RoundedSize, System.Math.Min((paramSet.Width / 2), (paramSet.Height / 2)));
				float relHeight = paramSet.Height;
				float relWidth = paramSet.Width;
				if (paramSet.RoundedAlignment == VRoundedRectangle.RoundedAlignmentTypes.Center)
				{
					x -= paramSet.RoundedSize;
					y += paramSet.RoundedSize;
					relHeight += paramSet.RoundedSize * 2;
					relWidth += paramSet.RoundedSize * 2;
					roundedSizeA = System.Math.Min(paramSet.RoundedSize * 2, System.Math.Min(relWidth / 2, relHeight / 2));
				}
				else if (paramSet.RoundedAlignment == VRoundedRectangle.RoundedAlignmentTypes.Outer)
				{
					x -= paramSet.RoundedSize;
					y += paramSet.RoundedSize;
					relHeight += paramSet.RoundedSize * 2;
					relWidth += paramSet.RoundedSize * 2;
					roundedSizeA = System.Math.Min(paramSet.RoundedSize, System.Math.Min(relWidth / 2, relHeight / 2));
				}
				#endregion
				// Bounds come from the expanded body: the centred 1 x 1 Inner example yields
				// (-0.5, -0.5, 0) to (0.5, 0.5, 0).
				bbc1 = new SlimDX.Vector3(x, (-relHeight + y), 0);
				bbc2 = new SlimDX.Vector3((relWidth + x), y, 0);
				#endregion
				#region Vertices and indices preparations
				// Every Create method casts this array to the type that matches its texturable
				// argument. CreateSharpCorner always uses the textured type, which holds because
				// it is reached only in Wrap mode.
				System.Array vertices;
				if (((Zalrafen.Basics.VRoundedRectangle.TextureMode.None != paramSet.Texturable)))
				{
					vertices = new Zalrafen.Kernel.Gfx.CustomVertex.PositionNormalTextured[paramSet.NumVerts];
				}
				else
				{
					vertices = new Zalrafen.Kernel.Gfx.CustomVertex.PositionNormal[paramSet.NumVerts];
				}
				// Running cursors that every Create call shares by reference. Each call appends
				// after the previous patch, so the patch order sets the index offsets.
				ushort vertexIndex = 0;
				ushort faceIndex = 0;
				ushort[] indices = new ushort[paramSet.NumFaces * 3];
				#endregion
				#region Create geometry
				if (((0 < relWidth) 
							&& (0 < relHeight)))
				{
					#region Create plain rectangle
					if ((paramSet.RoundedSize <= 0))
					{
						if ((paramSet.SubsetFilled == true))
						{
							//Note: Careful usage of position and texture variables ahead! Keep in mind that the height goes negative
							//		for intuitively vertical-increasing Y position coordinates (long live horizontalism)
							SlimDX.Vector2 origin = new SlimDX.Vector2(x, y);
							// For the plain grid outside Wrap, the whole body maps to 0..1, with u
							// running left to right and v top to bottom. In Wrap both axes are
							// zero, so every vertex gets (0, 0).
							SlimDX.Vector2 texpos = new SlimDX.Vector2(x, y);
							SlimDX.Vector2 texaxis1 = new SlimDX.Vector2(((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
											? relWidth 
											: 0), 0);
							SlimDX.Vector2 texaxis2 = new SlimDX.Vector2(0, ((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
											? -relHeight 
											: 0));
							SlimDX.Vector2 texoffset = new SlimDX.Vector2(0, 0);
							this.CreateRectangle(ref vertices, ref vertexIndex, ref indices, ref faceIndex, origin, relWidth, relHeight, texpos, texaxis1, texaxis2, texoffset, paramSet.TessLevelX, paramSet.TessLevelY, paramSet.Texturable);
						}
					}
					#endregion
					else
					{
						#region Prepare rounded corner rectangles
						// Same derivation as in ParameterSet; any difference would break the match
						// between what is written and the array sizes.
						float ttlLevel = 0;
						if (((0 < paramSet.TessLevelX) 
									&& (0 < relWidth)))
						{
							ttlLevel = (paramSet.TessLevelX / relWidth);
						}
						if (((0 < paramSet.TessLevelY) 
									&& (0 < relHeight)))
						{
							ttlLevel = System.Math.Max(ttlLevel, (paramSet.TessLevelY / relHeight));
						}
						int tessLevelRoundA;
						if ((VRoundedRectangle.TextureMode.Wrap != paramSet.Texturable))
						{
							tessLevelRoundA = ((int)(System.Math.Max(0, System.Math.Floor((roundedSizeA * ttlLevel)))));
						}
						else
						{
							tessLevelRoundA = paramSet.TessLevelRoundness;
						}
						int resTessRoundness = ((int)(System.Math.Max(0, System.Math.Ceiling((((relWidth - (2 * roundedSizeA)) 
												/ relWidth) 
												* paramSet.TessLevelX)))));
						int resTessLevelY = ((int)(System.Math.Max(0, System.Math.Ceiling((((relHeight - (2 * roundedSizeA)) 
												/ relHeight) 
												* paramSet.TessLevelY)))));
						#endregion
						#region Prepare texture coordinates
						// Wrap maps u around the perimeter, and image is the fraction already
						// walked. totalCircumf adds four straight lengths and four quarter arcs.
						// For a 1 x 1 body with radius 0.1, that is 3.2 + 4 x 0.157 ≈ 3.83, so
						// each corner covers about 0.041 of u.
						float image = 0;
						float quarterCircumference = ((float)((((System.Math.PI / 2) 
										* roundedSizeA))));
						float totalCircumf = (float)(((((2 * (relWidth - (2 * roundedSizeA))) 
										+ (2 * (relHeight - (2 * roundedSizeA)))) 
										+ (4 * quarterCircumference))));
						#endregion
						#region Create top left corner rectangle
						// A corner patch is given as a centre point and two axes from it. For the
						// top-left corner, the centre sits one radius in from both edges; angle 0
						// points left and a quarter turn points up.
						SlimDX.Vector2 origin = new SlimDX.Vector2((x + roundedSizeA), (y - roundedSizeA));
						SlimDX.Vector2 axisX = new SlimDX.Vector2(-roundedSizeA, 0);
						SlimDX.Vector2 axisY = new SlimDX.Vector2(0, roundedSizeA);
						// Outside Wrap, patches keep the whole-body planar mapping: the origin is
						// at the top-left and the axes span relWidth and -relHeight. Wrap instead
						// gives u this patch's share of the perimeter and measures v radially over
						// one radius.
						SlimDX.Vector2 texpos = new SlimDX.Vector2(((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? x 
										: (x + roundedSizeA)), ((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? y 
										: (y - roundedSizeA)));
						SlimDX.Vector2 texaxis1 = new SlimDX.Vector2(((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? relWidth 
										: (quarterCircumference / totalCircumf)), 0);
						SlimDX.Vector2 texaxis2 = new SlimDX.Vector2(0, ((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? -relHeight 
										: roundedSizeA));
						SlimDX.Vector2 texoffset = new SlimDX.Vector2(((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? 0 
										: image), 0);
						#region Texture coordinates for offsetted tex modes
						// Stretch2x2 maps a corner onto a 2r square of texture, so the corner
						// covers half of each range; Stretch4x4 uses 4r, so it covers a quarter.
						// Here the offsets stay 0, which places the top-left corner at the
						// texture's start.
						if (paramSet.Texturable == VRoundedRectangle.TextureMode.Stretch2x2)
						{
							texaxis1.X = (roundedSizeA * 2);
							texaxis2.Y = (-roundedSizeA * 2);
						}
						else if (paramSet.Texturable == VRoundedRectangle.TextureMode.Stretch4x4)
						{
							texaxis1.X = (roundedSizeA * 4);
							texaxis2.Y = (-roundedSizeA * 4);
						}
						#endregion
						// The corner is one of three kinds: a rounded arc; a square with the
						// arc-like layout, so Wrap UVs stay continuous; or an ordinary grid.
						// CreateRectangle needs the top-left point of the square, so the origin
						// moves from the corner centre back to (x, y).
						if (paramSet.RoundedTopLeft)
						{
							this.CreateRoundedCorner(ref vertices, ref vertexIndex, ref indices, ref faceIndex, origin, axisX, axisY, texpos, texaxis1, texaxis2, texoffset, tessLevelRoundA, paramSet.TessLevelRoundness, paramSet.Texturable);
						}
						else if (paramSet.Texturable == VRoundedRectangle.TextureMode.Wrap)
						{
							this.CreateSharpCorner(ref vertices, ref vertexIndex, ref indices, ref faceIndex, origin, axisX, axisY, texpos, texaxis1, texaxis2, texoffset.X, tessLevelRoundA, paramSet.TessLevelRoundness, paramSet.Texturable);
						}
						else
						{
							origin.X -= roundedSizeA;
							origin.Y += roundedSizeA;
							this.CreateRectangle(ref vertices, ref vertexIndex, ref indices, ref faceIndex, origin, roundedSizeA, roundedSizeA, texpos, texaxis1, texaxis2, texoffset, tessLevelRoundA, tessLevelRoundA, paramSet.Texturable);
						}
						// Advances the perimeter fraction by this patch's share; only Wrap reads
						// the value.
						image = (image + (quarterCircumference / totalCircumf));
						#endregion
						#region Create top rectangle
						// The top strip between the corners is relWidth - 2r wide and r tall. It
						// is split vertically by tessLevelRoundA, so its row spacing matches the
						// corner rings beside it.
						origin = new SlimDX.Vector2((x + roundedSizeA), y);
						texpos = new SlimDX.Vector2(((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? x 
										: (x + roundedSizeA)), ((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? y 
										: (y - roundedSizeA)));
						texaxis1 = new SlimDX.Vector2(((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? relWidth 
										: totalCircumf), 0);
						texaxis2 = new SlimDX.Vector2(0, ((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? -relHeight 
										: roundedSizeA));
						texoffset = new SlimDX.Vector2(((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? 0 
										: image), 0);
						#region Texture coordinates for offsetted tex modes
						// Stretch2x2 gives the top strip a zero u axis, so every vertex samples u
						// = 0.5 and v runs 0..0.5 over the radius. Stretch4x4 maps the strip onto
						// an axis twice its length, so u spans 0.25 to 0.75.
						if (paramSet.Texturable == VRoundedRectangle.TextureMode.Stretch2x2)
						{
							texpos.X = (roundedSizeA + x);
							texaxis1.X = 0;
							texaxis2.Y = (-roundedSizeA * 2);
							texoffset.X = 0.5F;
						}
						else if (paramSet.Texturable == VRoundedRectangle.TextureMode.Stretch4x4)
						{
							texpos.X = (roundedSizeA + x);
							texaxis1.X = (2 * (relWidth - (2 * roundedSizeA)));
							texaxis2.Y = (-roundedSizeA * 4);
							texoffset.X = 0.25F;
						}
						#endregion
						this.CreateRectangle(ref vertices, ref vertexIndex, ref indices, ref faceIndex, origin, (relWidth - (2 * roundedSizeA)), roundedSizeA, texpos, texaxis1, texaxis2, texoffset, resTessRoundness, tessLevelRoundA, paramSet.Texturable);
						image = (image + ((relWidth - (2 * roundedSizeA)) / totalCircumf));
						#endregion
						#region Create top right corner rectangle
						// For the top-right corner, angle 0 points up and a quarter turn points
						// right, continuing the clockwise sweep.
						origin = new SlimDX.Vector2((x + relWidth - roundedSizeA), (y - roundedSizeA));
						axisX = new SlimDX.Vector2(0, roundedSizeA);
						axisY = new SlimDX.Vector2(roundedSizeA, 0);
						texpos = new SlimDX.Vector2(((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? x 
										: (x + relWidth - roundedSizeA)), ((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? y 
										: (y - roundedSizeA)));
						texaxis1 = new SlimDX.Vector2(((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? relWidth 
										: (quarterCircumference / totalCircumf)), 0);
						texaxis2 = new SlimDX.Vector2(0, ((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? -relHeight 
										: roundedSizeA));
						texoffset = new SlimDX.Vector2(((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? 0 
										: image), 0);
						#region Texture coordinates for offsetted tex modes
						// These offsets move the corner into the right-hand part of the texture: u
						// runs 0.5..1 for Stretch2x2 and 0.75..1 for Stretch4x4.
						if (paramSet.Texturable == VRoundedRectangle.TextureMode.Stretch2x2)
						{
							texpos.X = (x + relWidth - roundedSizeA);
							texoffset.X = 0.5F;
							texaxis1.X = (roundedSizeA * 2);
							texaxis2.Y = (-roundedSizeA * 2);
						}
						else if (paramSet.Texturable == VRoundedRectangle.TextureMode.Stretch4x4)
						{
							texpos.X = (x + relWidth - roundedSizeA);
							texoffset.X = 0.75F;
							texaxis1.X = (roundedSizeA * 4);
							texaxis2.Y = (-roundedSizeA * 4);
						}
						#endregion
						if (paramSet.RoundedTopRight)
						{
							this.CreateRoundedCorner(ref vertices, ref vertexIndex, ref indices, ref faceIndex, origin, axisX, axisY, texpos, texaxis1, texaxis2, texoffset, tessLevelRoundA, paramSet.TessLevelRoundness, paramSet.Texturable);
						}
						else if (paramSet.Texturable == VRoundedRectangle.TextureMode.Wrap)
						{
							this.CreateSharpCorner(ref vertices, ref vertexIndex, ref indices, ref faceIndex, origin, axisX, axisY, texpos, texaxis1, texaxis2, texoffset.X, tessLevelRoundA, paramSet.TessLevelRoundness, paramSet.Texturable);
						}
						else
						{
							// Only Y moves here: the corner centre already lies on the square's
							// left edge, so lifting it by r reaches the square's top-left point.
							origin.Y += roundedSizeA;
							this.CreateRectangle(ref vertices, ref vertexIndex, ref indices, ref faceIndex, origin, roundedSizeA, roundedSizeA, texpos, texaxis1, texaxis2, texoffset, tessLevelRoundA, tessLevelRoundA, paramSet.Texturable);
						}
						image = (image + (quarterCircumference / totalCircumf));
						#endregion
						#region Create right rectangle
						// The right strip is r wide and relHeight - 2r tall. In Wrap the axes swap
						// roles: u runs down the side through the -totalCircumf Y axis, and v
						// measures outward along X from 0 at the inner edge to 1.
						origin = new SlimDX.Vector2((x + relWidth - roundedSizeA), (y - roundedSizeA));
						texpos = new SlimDX.Vector2(((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? x 
										: (x + relWidth - roundedSizeA)), ((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? y 
										: (y - roundedSizeA)));
						texaxis1 = new SlimDX.Vector2(((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? relWidth 
										: 0), ((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? 0 
										: -totalCircumf));
						texaxis2 = new SlimDX.Vector2(((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? 0 
										: roundedSizeA), ((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? -relHeight 
										: 0));
						texoffset = new SlimDX.Vector2(((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? 0 
										: image), 0);
						#region Texture coordinates for offsetted tex modes
						// Stretch2x2 zeroes the v axis, so the whole side samples v = 0.5.
						// Stretch4x4 anchors v at the strip top and spans 0.25..0.75 down the
						// side.
						if (paramSet.Texturable == VRoundedRectangle.TextureMode.Stretch2x2)
						{
							texpos.X = (x + relWidth - roundedSizeA);
							texaxis1.X = (roundedSizeA * 2);
							texoffset.X = 0.5F;
							texaxis2.Y = 0;
							texoffset.Y = 0.5F;
						}
						else if (paramSet.Texturable == VRoundedRectangle.TextureMode.Stretch4x4)
						{
							texpos.X = (x + relWidth - roundedSizeA);
							texpos.Y = (y - roundedSizeA);
							texaxis1.X = (roundedSizeA * 4);
							texoffset.X = 0.75F;
							texaxis2.Y = (-2 * (relHeight - (2 * roundedSizeA)));
							texoffset.Y = 0.25F;
						}
						#endregion
						this.CreateRectangle(ref vertices, ref vertexIndex, ref indices, ref faceIndex, origin, roundedSizeA, (relHeight - (2 * roundedSizeA)), texpos, texaxis1, texaxis2, texoffset, tessLevelRoundA, resTessLevelY, paramSet.Texturable);
						image = (image + ((relHeight - (2 * roundedSizeA)) / totalCircumf));
						#endregion
						#region Create bottom right rectangle
						// For the bottom-right corner, angle 0 points right and a quarter turn
						// points down.
						origin = new SlimDX.Vector2((x + relWidth - roundedSizeA), (y - relHeight + roundedSizeA));
						axisX = new SlimDX.Vector2(roundedSizeA, 0);
						axisY = new SlimDX.Vector2(0, -roundedSizeA);
						texpos = new SlimDX.Vector2(((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? x 
										: (x + relWidth - roundedSizeA)), ((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? y 
										: (y - relHeight + roundedSizeA)));
						texaxis1 = new SlimDX.Vector2(((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? relWidth 
										: (quarterCircumference / totalCircumf)), 0);
						texaxis2 = new SlimDX.Vector2(0, ((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? -relHeight 
										: -roundedSizeA));
						texoffset = new SlimDX.Vector2(((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? 0 
										: image), 0);
						#region Texture coordinates for offsetted tex modes
						// In both stretch modes, the bottom-right corner lands in the lower-right
						// part of the texture: 0.5..1 or 0.75..1 on each axis.
						if (paramSet.Texturable == VRoundedRectangle.TextureMode.Stretch2x2)
						{
							texpos.X = (x + relWidth - roundedSizeA);
							texpos.Y = (y - relHeight + roundedSizeA);
							texoffset.X = 0.5F;
							texoffset.Y = 0.5F;
							texaxis1.X = (roundedSizeA * 2);
							texaxis2.Y = (-roundedSizeA * 2);
						}
						else if (paramSet.Texturable == VRoundedRectangle.TextureMode.Stretch4x4)
						{
							texpos.X = (x + relWidth - roundedSizeA);
							texpos.Y = (y - relHeight + roundedSizeA);
							texoffset.X = 0.75F;
							texoffset.Y = 0.75F;
							texaxis1.X = (roundedSizeA * 4);
							texaxis2.Y = (-roundedSizeA * 4);
						}
						#endregion
						if (paramSet.RoundedBottomRight)
						{
							this.CreateRoundedCorner(ref vertices, ref vertexIndex, ref indices, ref faceIndex, origin, axisX, axisY, texpos, texaxis1, texaxis2, texoffset, tessLevelRoundA, paramSet.TessLevelRoundness, paramSet.Texturable);
						}
						else if (paramSet.Texturable == VRoundedRectangle.TextureMode.Wrap)
						{
							this.CreateSharpCorner(ref vertices, ref vertexIndex, ref indices, ref faceIndex, origin, axisX, axisY, texpos, texaxis1, texaxis2, texoffset.X, tessLevelRoundA, paramSet.TessLevelRoundness, paramSet.Texturable);
						}
						else
						{
							this.CreateRectangle(ref vertices, ref vertexIndex, ref indices, ref faceIndex, origin, roundedSizeA, roundedSizeA, texpos, texaxis1, texaxis2, texoffset, tessLevelRoundA, tessLevelRoundA, paramSet.Texturable);
						}
						image = (image + (quarterCircumference / totalCircumf));
						#endregion
						#region Create Bottom rectangle
						// The bottom strip continues the clockwise walk. In Wrap, u runs right to
						// left from the bottom-right corner through the negative X axis, and v
						// runs from 0 at the inner edge to 1 at the bottom.
						origin = new SlimDX.Vector2((x + roundedSizeA), (y - relHeight + roundedSizeA));
						texpos = new SlimDX.Vector2(((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? x 
										: (x + relWidth - roundedSizeA)), ((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? y 
										: (y - relHeight + roundedSizeA)));
						texaxis1 = new SlimDX.Vector2(((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? relWidth 
										: -totalCircumf), 0);
						texaxis2 = new SlimDX.Vector2(0, ((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? -relHeight 
										: -roundedSizeA));
						texoffset = new SlimDX.Vector2(((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? 0 
										: image), 0);
						#region Texture coordinates for offsetted tex modes
						// As on the top strip, Stretch2x2 pins u to 0.5. Stretch4x4 spans
						// 0.25..0.75 and moves v into the lowest quarter.
						if (paramSet.Texturable == VRoundedRectangle.TextureMode.Stretch2x2)
						{
							texpos.X = (roundedSizeA + x);
							texpos.Y = (y - relHeight + roundedSizeA);
							texaxis1.X = 0;
							texaxis2.Y = (-roundedSizeA * 2);
							texoffset.X = 0.5F;
							texoffset.Y = 0.5F;
						}
						else if (paramSet.Texturable == VRoundedRectangle.TextureMode.Stretch4x4)
						{
							texpos.X = (roundedSizeA + x);
							texpos.Y = (y - relHeight + roundedSizeA);
							texaxis1.X = (2 * (relWidth - (2 * roundedSizeA)));
							texaxis2.Y = (-roundedSizeA * 4);
							texoffset.X = 0.25F;
							texoffset.Y = 0.75F;
						}
						#endregion
						this.CreateRectangle(ref vertices, ref vertexIndex, ref indices, ref faceIndex, origin, (relWidth - (2 * roundedSizeA)), roundedSizeA, texpos, texaxis1, texaxis2, texoffset, resTessRoundness, tessLevelRoundA, paramSet.Texturable);
						image = (image + ((relWidth - (2 * roundedSizeA)) / totalCircumf));
						#endregion
						#region Create bottom left corner rectangle
						// For the bottom-left corner, angle 0 points down and a quarter turn
						// points left, which closes the sweep toward the left strip.
						origin = new SlimDX.Vector2((x + roundedSizeA), (y - relHeight + roundedSizeA));
						axisX = new SlimDX.Vector2(0, -roundedSizeA);
						axisY = new SlimDX.Vector2(-roundedSizeA, 0);
						texpos = new SlimDX.Vector2(((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? x 
										: (x + roundedSizeA)), ((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? y 
										: (y - roundedSizeA)));
						texaxis1 = new SlimDX.Vector2(((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? relWidth 
										: (quarterCircumference / totalCircumf)), 0);
						texaxis2 = new SlimDX.Vector2(0, ((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? -relHeight 
										: roundedSizeA));
						texoffset = new SlimDX.Vector2(((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? 0 
										: image), 0);
						#region Texture coordinates for offsetted tex modes
						// Only v moves to the lower part of the texture; u keeps the left-hand
						// range starting at x.
						if (paramSet.Texturable == VRoundedRectangle.TextureMode.Stretch2x2)
						{
							texpos.Y = (y - relHeight + roundedSizeA);
							texaxis1.X = (roundedSizeA * 2);
							texaxis2.Y = (-roundedSizeA * 2);
							texoffset.Y = 0.5F;
						}
						else if (paramSet.Texturable == VRoundedRectangle.TextureMode.Stretch4x4)
						{
							texpos.Y = (y - relHeight + roundedSizeA);
							texaxis1.X = (roundedSizeA * 4);
							texaxis2.Y = (-roundedSizeA * 4);
							texoffset.Y = 0.75F;
						}
						#endregion
						if (paramSet.RoundedBottomLeft)
						{
							this.CreateRoundedCorner(ref vertices, ref vertexIndex, ref indices, ref faceIndex, origin, axisX, axisY, texpos, texaxis1, texaxis2, texoffset, tessLevelRoundA, paramSet.TessLevelRoundness, paramSet.Texturable);
						}
						else if (paramSet.Texturable == VRoundedRectangle.TextureMode.Wrap)
						{
							this.CreateSharpCorner(ref vertices, ref vertexIndex, ref indices, ref faceIndex, origin, axisX, axisY, texpos, texaxis1, texaxis2, texoffset.X, tessLevelRoundA, paramSet.TessLevelRoundness, paramSet.Texturable);
						}
						else
						{
							// Shifting left by r reaches the square's top-left point, because Y
							// already sits at the top of the square.
							origin.X -= roundedSizeA;
							this.CreateRectangle(ref vertices, ref vertexIndex, ref indices, ref faceIndex, origin, roundedSizeA, roundedSizeA, texpos, texaxis1, texaxis2, texoffset, tessLevelRoundA, tessLevelRoundA, paramSet.Texturable);
						}
						image = (image + (quarterCircumference / totalCircumf));
						#endregion
						#region Create left rectangle
						// In Wrap, the left strip's u runs upward from the bottom through the
						// positive Y axis, and v measures outward to the left. After this strip,
						// image reaches 1, which is the full perimeter.
						origin = new SlimDX.Vector2(x, (y - roundedSizeA));
						texpos = new SlimDX.Vector2(((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? x 
										: (x + roundedSizeA)), ((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? y 
										: (y - relHeight + roundedSizeA)));
						texaxis1 = new SlimDX.Vector2(((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? relWidth 
										: 0), ((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? 0 
										: totalCircumf));
						texaxis2 = new SlimDX.Vector2(((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? 0 
										: -roundedSizeA), ((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? -relHeight 
										: 0));
						texoffset = new SlimDX.Vector2(((paramSet.Texturable != VRoundedRectangle.TextureMode.Wrap) 
										? 0 
										: image), 0);
						#region Texture coordinates for offsetted tex modes
						// Stretch2x2 collapses v to 0.5 along the side. Stretch4x4 anchors v at
						// the strip's top, y - r, so v spans 0.25..0.75.
						if (paramSet.Texturable == VRoundedRectangle.TextureMode.Stretch2x2)
						{
							texpos.Y = (y - relHeight + roundedSizeA);
							texaxis1.X = (roundedSizeA * 2);
							texaxis2.Y = 0;
							texoffset.Y = 0.5F;
						}
						else if (paramSet.Texturable == VRoundedRectangle.TextureMode.Stretch4x4)
						{
							texpos.Y = (y - roundedSizeA);
							texaxis1.X = (roundedSizeA * 4);
							texaxis2.Y = (-2 * (relHeight - (2 * roundedSizeA)));
							texoffset.Y = 0.25F;
						}
						#endregion
						this.CreateRectangle(ref vertices, ref vertexIndex, ref indices, ref faceIndex, origin, roundedSizeA, (relHeight - (2 * roundedSizeA)), texpos, texaxis1, texaxis2, texoffset, tessLevelRoundA, resTessLevelY, paramSet.Texturable);
						image = (image + ((relHeight - (2 * roundedSizeA)) / totalCircumf));
						#endregion
						#region Create inner rectangle
						// In Wrap, the centre patch gets constant (0, 0) texture coordinates,
						// because both axes are zero. Stretch2x2 pins it to (0.5, 0.5), and
						// Stretch4x4 maps it to the middle square from 0.25 to 0.75.
						if ((paramSet.SubsetFilled == true))
						{
							SlimDX.Vector2 texOrigin;
							if (paramSet.Texturable != Basics.VRoundedRectangle.TextureMode.Wrap)
							{
								texOrigin = new SlimDX.Vector2(x, y);
							}
							else
							{
								texOrigin = new SlimDX.Vector2(0, 0);
							}
							SlimDX.Vector2 texAxisU;
							if (paramSet.Texturable != Basics.VRoundedRectangle.TextureMode.Wrap)
							{
								texAxisU = new SlimDX.Vector2(relWidth, 0);
							}
							else
							{
								texAxisU = new SlimDX.Vector2(0, 0);
							}
							SlimDX.Vector2 texAxisV;
							if (paramSet.Texturable != Basics.VRoundedRectangle.TextureMode.Wrap)
							{
								texAxisV = new SlimDX.Vector2(0, -relHeight);
							}
							else
							{
								texAxisV = new SlimDX.Vector2(0, 0);
							}
							SlimDX.Vector2 texOffset = new SlimDX.Vector2(0, 0);
							#region Texture coordinates for offsetted tex modes
							if (paramSet.Texturable == VRoundedRectangle.TextureMode.Stretch2x2)
							{
								texAxisU.X = 0;
								texAxisV.Y = 0;
								texOffset.X = 0.5F;
								texOffset.Y = 0.5F;
							}
							else if (paramSet.Texturable == VRoundedRectangle.TextureMode.Stretch4x4)
							{
								texOrigin.X = (x + roundedSizeA);
								texOrigin.Y = (y - roundedSizeA);
								texAxisU.X = (2 * (relWidth - (2 * roundedSizeA)));
								texAxisV.Y = (-2 * (relHeight - (2 * roundedSizeA)));
								texOffset.X = 0.25F;
								texOffset.Y = 0.25F;
							}
							#endregion
							this.CreateRectangle(ref vertices, ref vertexIndex, ref indices, ref faceIndex, new SlimDX.Vector2((x + roundedSizeA), (y - roundedSizeA)), (relWidth - (2 * roundedSizeA)), (relHeight - (2 * roundedSizeA)), texOrigin, texAxisU, texAxisV, texOffset, resTessRoundness, resTessLevelY, paramSet.Texturable);
						}
						#endregion
					}
				}
				#endregion
				#region Final steps
				// Uploads using the same struct type that was used to allocate the array. The cast
				// throws if these two choices ever disagree.
				if (((Zalrafen.Basics.VRoundedRectangle.TextureMode.None != paramSet.Texturable)))
				{
					Zalrafen.Kernel.Gfx.CustomVertex.SetData<Zalrafen.Kernel.Gfx.CustomVertex.PositionNormalTextured>(vb, ((Zalrafen.Kernel.Gfx.CustomVertex.PositionNormalTextured[])(vertices)), SlimDX.Direct3D9.LockFlags.None);
				}
				else
				{
					Zalrafen.Kernel.Gfx.CustomVertex.SetData<Zalrafen.Kernel.Gfx.CustomVertex.PositionNormal>(vb, ((Zalrafen.Kernel.Gfx.CustomVertex.PositionNormal[])(vertices)), SlimDX.Direct3D9.LockFlags.None);
				}
				Zalrafen.Kernel.Gfx.CustomVertex.SetData<ushort>(ib, indices, SlimDX.Direct3D9.LockFlags.None);
				#endregion
			}
			
			/// <summary>
			/// Appends a (tessLevelX+2) x (tessLevelY+2) vertex grid from origin, the top-left
			/// point, going right and down column by column, then two triangles per cell. A texture
			/// coordinate is the projection of the position onto texAxisU or texAxisV, measured
			/// from texOrigin in units of that axis's length, plus texOffset. A zero-length axis
			/// yields the offset alone.
			/// </summary>
			private void CreateRectangle(ref System.Array vertices, ref ushort vertexIndex, ref ushort[] indices, ref ushort faceIndex, SlimDX.Vector2 origin, float width, float height, SlimDX.Vector2 texOrigin, SlimDX.Vector2 texAxisU, SlimDX.Vector2 texAxisV, SlimDX.Vector2 texOffset, int tessLevelX, int tessLevelY, global::Zalrafen.Basics.VRoundedRectangle.TextureMode texturable)
			{
				int bufferIndex = vertexIndex;	//Note: Used to guess index position in the faces array.
				#region Generate vertices
				float widthIncr = width / (tessLevelX + 1);
				// The step is negative because the grid grows downward in Y-up space.
				float heightIncr = -height / (tessLevelY + 1);
				float normU = texAxisU.Length();
				float normV = texAxisV.Length();
				for (int x = 0; (x < (tessLevelX + 2)); x++)
				{
					for (int y = 0; (y < (tessLevelY + 2)); y++)
					{
						if ((texturable != Basics.VRoundedRectangle.TextureMode.None))
						{
							SlimDX.Vector2 pos = new SlimDX.Vector2((origin.X + (x * widthIncr)), (origin.Y + (y * heightIncr)));
							float relPosU;
							if ((0 != normU))
							{
								// Example: pos (0, 0), texOrigin (-0.5, 0.5) and texAxisU (1, 0)
								// give u = 0.5, and texAxisV (0, -1) gives v = 0.5.
								relPosU = (SlimDX.Vector2.Dot((pos - texOrigin), texAxisU) / (normU * normU));
							}
							else
							{
								relPosU = 0;
							}
							float u = (relPosU + texOffset.X);
							float relPosV;
							if ((0 != normV))
							{
								relPosV = (SlimDX.Vector2.Dot((pos - texOrigin), texAxisV) / (normV * normV));
							}
							else
							{
								relPosV = 0;
							}
							float v = (relPosV + texOffset.Y);
							((Zalrafen.Kernel.Gfx.CustomVertex.PositionNormalTextured[])(vertices))[vertexIndex] = new Zalrafen.Kernel.Gfx.CustomVertex.PositionNormalTextured(pos.X, pos.Y, 0, 0, 0, -1, u, v);
						}
						else
						{
							((Zalrafen.Kernel.Gfx.CustomVertex.PositionNormal[])(vertices))[vertexIndex] = new Zalrafen.Kernel.Gfx.CustomVertex.PositionNormal((origin.X + (x * widthIncr)), (origin.Y + (y * heightIncr)), 0, 0, 0, -1);
						}
						// In this column-major order, vertex (x, y) of the patch sits at the
						// starting index + x*(tessLevelY+2) + y, and the index template below
						// relies on that.
						vertexIndex++;
					}
				}
				#endregion
				#region Generate triangles
				//Note: Create triangle indices from vertices:
				ushort[] buffer = new ushort[] {
						0,
						((ushort)(2 + tessLevelY)),
						1,
						1,
						((ushort)(2 + tessLevelY)),
						((ushort)(3 + tessLevelY))};
				// Template offsets 0 and 1 are a cell's top and bottom vertex in the current
				// column; tessLevelY+2 and tessLevelY+3 are the same pair in the next column. With
				// a single cell (levels 0 and 0), the relative indices are 0,2,1 and 1,2,3.
				for (int x = 0; (x < (tessLevelX + 1)); x++)
				{
					for (int y = 0; (y < (tessLevelY + 1)); y++)
					{
						int ixStartAtFaceIx = (3 * faceIndex);
						indices[ixStartAtFaceIx] = ((ushort)((buffer[0] + bufferIndex)));
						indices[(ixStartAtFaceIx + 1)] = ((ushort)((buffer[1] + bufferIndex)));
						indices[(ixStartAtFaceIx + 2)] = ((ushort)((buffer[2] + bufferIndex)));
						indices[(ixStartAtFaceIx + 3)] = ((ushort)((buffer[3] + bufferIndex)));
						indices[(ixStartAtFaceIx + 4)] = ((ushort)((buffer[4] + bufferIndex)));
						indices[(ixStartAtFaceIx + 5)] = ((ushort)((buffer[5] + bufferIndex)));
						faceIndex = ((ushort)((faceIndex + 2)));	//Note: Faces can be treated as triangles here.
						bufferIndex++;
					}
					// Skips the column's bottom vertex, which starts no cell, so bufferIndex lands
					// on the top of the next column.
					bufferIndex++;
				}
				#endregion
			}
			
			/// <summary>
			/// Appends a quarter disc made of tessLevelX+2 rings and tessLevelY+2 angular steps
			/// that sweep from axisX to axisY. Ring 0 collapses to the centre. Ring 0 is joined by
			/// single fan triangles and the outer rings by two triangles per cell, for
			/// (tessLevelY+1)(1+2 tessLevelX) triangles in total.
			/// </summary>
			private void CreateRoundedCorner(ref System.Array vertices, ref ushort vertexIndex, ref ushort[] indices, ref ushort faceIndex, SlimDX.Vector2 origin, SlimDX.Vector2 axisX, SlimDX.Vector2 axisY, SlimDX.Vector2 texOrigin, SlimDX.Vector2 texAxisU, SlimDX.Vector2 texAxisV, SlimDX.Vector2 texOffset, int tessLevelX, int tessLevelY, global::Zalrafen.Basics.VRoundedRectangle.TextureMode texturable)
			{
				int bufferIndex = vertexIndex;	//Note: Used to guess index position in the faces array.
				#region Generate vertices
				SlimDX.Vector2 widthIncr = axisX / (tessLevelX + 1);
				// Both step vectors are divided by the ring count. With the equal-length axes
				// every caller passes, ring x lies at radius r * x / (tessLevelX+1).
				SlimDX.Vector2 heightIncr = axisY / (tessLevelX + 1);
				float normU = texAxisU.Length();
				float normV = texAxisV.Length();
				for (int x = 0; (x < (tessLevelX + 2)); x++)
				{
					for (int y = 0; (y < (tessLevelY + 2)); y++)
					{
						// Angle for step y, running from 0 to a quarter turn (π/2 as a float); the
						// last step is set to that constant directly.
						float relationalInfluence = (1.5707964F * ((float)(y) / (tessLevelY + 1)));
						if ((y == (tessLevelY + 1)))
						{
							relationalInfluence = 1.5707964F;
						}
						SlimDX.Vector2 pos = (origin + ((((float)(System.Math.Cos(relationalInfluence))) * x) * widthIncr) + ((((float)(System.Math.Sin(relationalInfluence))) * x) * heightIncr));
						if ((texturable == Basics.VRoundedRectangle.TextureMode.Wrap))
						{
							// In Wrap, u advances linearly with the angle across normU, this
							// corner's share of the perimeter, starting at the accumulated offset.
							// v is the ring fraction: 0 at the centre and 1 on the arc.
							float u = ((((float)(y) / (tessLevelY + 1)) * normU) + texOffset.X);
							float v = (((float)(x) / (tessLevelX + 1)) + texOffset.Y);
							((Zalrafen.Kernel.Gfx.CustomVertex.PositionNormalTextured[])(vertices))[vertexIndex] = new Zalrafen.Kernel.Gfx.CustomVertex.PositionNormalTextured(pos.X, pos.Y, 0, 0, 0, -1, u, v);
						}
						else
						{
							switch (texturable)
							{
								// The planar modes project the curved position exactly as
								// CreateRectangle does, so the corner's UVs line up with the
								// neighbouring strips.
								case Zalrafen.Basics.VRoundedRectangle.TextureMode.Flat:
								case Zalrafen.Basics.VRoundedRectangle.TextureMode.Stretch2x2:
								case Zalrafen.Basics.VRoundedRectangle.TextureMode.Stretch4x4:
								{
									float relPosU;
									if ((0 != normU))
									{
										relPosU = (SlimDX.Vector2.Dot((pos - texOrigin), texAxisU) / (normU * normU));
									}
									else
									{
										relPosU = 0;
									}
									float u = (relPosU + texOffset.X);
									float relPosV;
									if ((0 != normV))
									{
										relPosV = (SlimDX.Vector2.Dot((pos - texOrigin), texAxisV) / (normV * normV));
									}
									else
									{
										relPosV = 0;
									}
									float v = (relPosV + texOffset.Y);
									((Zalrafen.Kernel.Gfx.CustomVertex.PositionNormalTextured[])(vertices))[vertexIndex] = new Zalrafen.Kernel.Gfx.CustomVertex.PositionNormalTextured(pos.X, pos.Y, 0, 0, 0, -1, u, v);
									break;
								}
								// None, and any mode not listed, writes untextured vertices.
								default:
								{
									((Zalrafen.Kernel.Gfx.CustomVertex.PositionNormal[])(vertices))[vertexIndex] = new Zalrafen.Kernel.Gfx.CustomVertex.PositionNormal(pos.X, pos.Y, 0, 0, 0, -1);
									break;
								}
							}
						}
						vertexIndex++;
					}
				}
				#endregion
				#region Generate triangles
				//Note: Create triangle indices from vertices:
				ushort[] buffer = new ushort[6] {
						0,
						((ushort)((2 + tessLevelY))),
						1,
						1,
						((ushort)((2 + tessLevelY))),
						((ushort)((3 + tessLevelY)))};
				// All ring 0 vertices coincide at the centre, so each angular step there needs
				// only one triangle: the centre, ring-1 vertex y and ring-1 vertex y+1. A full
				// quad would add a zero-area triangle.
				for (int y = 0; (y < (tessLevelY + 1)); y++)
				{
					int ixStartAtFaceIx = (3 * faceIndex);
					indices[ixStartAtFaceIx] = ((ushort)(bufferIndex));
					indices[(ixStartAtFaceIx + 1)] = ((ushort)((bufferIndex + (tessLevelY + 2))));
					indices[(ixStartAtFaceIx + 2)] = ((ushort)((bufferIndex + (tessLevelY + 2) + 1)));
					faceIndex = ((ushort)((faceIndex + 1)));
					bufferIndex++;
				}
				bufferIndex++;	//Note: Jump to next column.
				//Note: We start from the second face column on here:
				for (int x = 1; (x < (tessLevelX + 1)); x++)
				{
					// The remaining rings use the same two-triangle template as CreateRectangle,
					// two faces per cell.
					for (int y = 0; (y < (tessLevelY + 1)); y++)
					{
						int ixStartAtFaceIx = (3 * faceIndex);
						indices[ixStartAtFaceIx] = ((ushort)((buffer[0] + bufferIndex)));
						indices[(ixStartAtFaceIx + 1)] = ((ushort)((buffer[1] + bufferIndex)));
						indices[(ixStartAtFaceIx + 2)] = ((ushort)((buffer[2] + bufferIndex)));
						indices[(ixStartAtFaceIx + 3)] = ((ushort)((buffer[3] + bufferIndex)));
						indices[(ixStartAtFaceIx + 4)] = ((ushort)((buffer[4] + bufferIndex)));
						indices[(ixStartAtFaceIx + 5)] = ((ushort)((buffer[5] + bufferIndex)));
						faceIndex = ((ushort)((faceIndex + 2)));
						bufferIndex++;
					}
					bufferIndex++;	//Note: Jump to next column.
				}
				#endregion
			}
			
			/// <summary>
			/// Builds a square corner with the same vertex layout as CreateRoundedCorner, so Wrap
			/// UVs stay continuous with the neighbouring strips. Each ring becomes two straight
			/// legs that meet on the diagonal, instead of an arc. It always writes textured
			/// vertices.
			/// </summary>
			private void CreateSharpCorner(ref System.Array vertices, ref ushort vertexIndex, ref ushort[] indices, ref ushort faceIndex, SlimDX.Vector2 origin, SlimDX.Vector2 axisX, SlimDX.Vector2 axisY, SlimDX.Vector2 texOrigin, SlimDX.Vector2 texAxisU, SlimDX.Vector2 texAxisV, float texOffsetU, int tessLevelX, int tessLevelY, global::Zalrafen.Basics.VRoundedRectangle.TextureMode texturable)
			{
				int bufferIndex = vertexIndex;	//Note: Used to guess index position in the faces array.
				#region Generate vertices
				// Forces the angular count to be odd, so there is a middle step that lands exactly
				// on the diagonal. For example, 8 becomes 9, which gives hlTessLevel 5 among steps
				// 0..10.
				tessLevelY = (((tessLevelY / 2) 
							* 2)
							+ 1);
				int hlTessLevel = ((tessLevelY + 1) / 2);
				SlimDX.Vector2 widthIncr = axisX / (tessLevelX + 1);
				SlimDX.Vector2 heightIncr = axisY / (tessLevelX + 1);
				float normU = texAxisU.Length();
				for (int x = 0; (x < (tessLevelX + 2)); x++)
				{
					for (int y = 0; (y < (tessLevelY + 2)); y++)
					{
						SlimDX.Vector2 pos;
						// Steps below the middle keep the full axisX component and slide toward
						// the diagonal; the middle step is the square's corner point; steps above
						// keep the full axisY component and slide back. Ring x therefore traces
						// the outline of a square whose side is x/(tessLevelX+1) of the patch.
						if ((y < hlTessLevel))
						{
							pos = (origin + (((float)(x)) * widthIncr) + ((((float)(x * y)) / hlTessLevel) * heightIncr));
						}
						else if ((y == hlTessLevel))
						{
							pos = (origin + (((float)(x)) * (widthIncr + heightIncr)));
						}
						else
						{
							pos = (origin + (((float)(x)) * heightIncr) + ((((float)(x * (tessLevelY + 1 - y))) / hlTessLevel) * widthIncr));
						}
						// Uses the same u and v formula as the Wrap branch of CreateRoundedCorner,
						// but with no v offset.
						float u = (((float)(y) / (tessLevelY + 1)) * normU + texOffsetU);
						float v = ((float)(x) / (tessLevelX + 1));
						((Zalrafen.Kernel.Gfx.CustomVertex.PositionNormalTextured[])(vertices))[vertexIndex] = new Zalrafen.Kernel.Gfx.CustomVertex.PositionNormalTextured(pos.X, pos.Y, 0, 0, 0, -1, u, v);
						vertexIndex++;
					}
				}
				#endregion
				#region Generate triangles
				//Note: Create triangle indices from vertices:
				ushort[] buffer = new ushort[6] {
						0,
						((ushort)((2 + tessLevelY))),
						1,
						1,
						((ushort)((2 + tessLevelY))),
						((ushort)((3 + tessLevelY)))};
				// The triangle layout matches CreateRoundedCorner: a fan around the collapsed ring
				// 0, then two triangles per cell.
				for (int y = 0; (y < (tessLevelY + 1)); y++)
				{
					int ixStartAtFaceIx = (3 * faceIndex);
					indices[ixStartAtFaceIx] = ((ushort)(bufferIndex));
					indices[(ixStartAtFaceIx + 1)] = ((ushort)((bufferIndex + (tessLevelY + 2))));
					indices[(ixStartAtFaceIx + 2)] = ((ushort)((bufferIndex + (tessLevelY + 2) + 1)));
					faceIndex = ((ushort)((faceIndex + 1)));
					bufferIndex++;
				}
				bufferIndex++;	//Note: Jump to next column.
				//Note: We start from the second face column on here:
				for (int x = 1; (x < (tessLevelX + 1)); x++)
				{
					for (int y = 0; (y < (tessLevelY + 1)); y++)
					{
						int ixStartAtFaceIx = (3 * faceIndex);
						indices[ixStartAtFaceIx] = ((ushort)((buffer[0] + bufferIndex)));
						indices[(ixStartAtFaceIx + 1)] = ((ushort)((buffer[1] + bufferIndex)));
						indices[(ixStartAtFaceIx + 2)] = ((ushort)((buffer[2] + bufferIndex)));
						indices[(ixStartAtFaceIx + 3)] = ((ushort)((buffer[3] + bufferIndex)));
						indices[(ixStartAtFaceIx + 4)] = ((ushort)((buffer[4] + bufferIndex)));
						indices[(ixStartAtFaceIx + 5)] = ((ushort)((buffer[5] + bufferIndex)));
						faceIndex = ((ushort)((faceIndex + 2)));
						bufferIndex++;
					}
					bufferIndex++;	//Note: Jump to next column.
				}
				#endregion
			}
			#endregion
		}
		
		/// <summary>
		/// Rounding type of the rounded rectangle. This influences where the circle part of the corner is generated.
		/// </summary>
		public enum RoundedAlignmentTypes
		{
			
			/// <summary>
			/// Inner circle limits are on the object's size bounding box (=just like a standard rectangle with Size= given Width x Height)
			/// </summary>
			Inner = 0,
			
			/// <summary>
			/// Outer circle limits are on the object's size bounding box, the resulting actual body of the rectangle is bigger than the defined width and height by roundedsize each direction.
			/// </summary>
			Center = 1,
			
			/// <summary>
			/// Outer circle limits are on the object's size bounding box, the resulting actual body of the rectangle is bigger than the defined width and height by roundedsize each direction.
			/// </summary>
			Outer = 2,
		}
		
		/// <summary>
		/// The texture mode specifies how a particular texture gets mapped onto the geometry of rectangle.
		/// </summary>
		public enum TextureMode
		{
			
			/// <summary>
			/// All textures will be ignored! The resulting geometry contains all vertex normals, but no texture coordinate values. For performance reasons!
			/// </summary>
			None = 0,
			
			/// <summary>
			/// The whole body of the rectangle is mapped in flat mode (according to point of origin) onto the geometry. The rounded corners are all stretched over the entire texture and may be rather distort on the resulting geometry! The rounded parts follow aligning rules and start after a gap of roundedsize from top of geometry.
			/// </summary>
			Flat = 1,
			
			/// <summary>
			/// The whole body of the rectangle is mapped to the texture starting from top left corner of the texture like a tiling mosaic. This means that the U for Width pixels is seperatly in 0..1 (tiling). The V is tiled for heights pixels again from 0..1 (tiling). The rounded part covers exactly the area of an eighth of a circle in each corner and uses tiling shrinking/stretching where required. Therefor it is recommended to use textures with a quadratic shape to avoid heavy distortion.
			/// </summary>
			Wrap = 2,
			
			/// <summary>
			/// The part of the rectangle is mapped to the texture in a flat mode starting at (0/0) up to (0.5,0.5) in a fixed scale. The width and height of the rectangle represent the relative u and v range that are displayed within this 2x2 texture range. The rounded part follows the same rules and has a defined width and height of roundedsize*2. The rounded part too is stretched over the entire texture and may be distort on the resulting geometry, so a quadratic shape is essential for fist look. The edges (bottom and right with coordinates u=1/v=1) of the rectangle are never part of the texture, so textures should respectively have a border of one pixel.
			/// </summary>
			Stretch2x2 = 3,
			
			/// <summary>
			/// The part is mapped to the texture in a flat mode starting at (0.25/0.25) up to (0.75,0.75) in a fixed scale. The width and height of the rectangle represent the relative u and v range that are displayed within this 2x2 texture range. The rounded part follows the same rules and has a defined width and height of roundedsize*4. The rounded part too is stretched over the entire texture and may be distort on the resulting geometry, so a quadratic shape is essential for fist look. The edges (bottom and right with coordinates u=1/v=1) of the rectangle are never part of the texture, so textures should respectively have a border of one pixel.
			/// </summary>
			Stretch4x4 = 4,
		}
	}
}
#pragma warning restore 1591
