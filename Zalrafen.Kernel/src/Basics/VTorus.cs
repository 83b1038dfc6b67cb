/*
 * Describes a torus mesh component whose radii, alignment, texture mode and tessellation are
 * stored as values in group A. When group A is being validated, ValidateComponent2 clamps the
 * tessellation counts and caches them with the other settings in the ps parameter set.
 * GetGeometryUnchecked writes the requested vertex type into that set and asks the resource
 * manager for geometry from the shared RG generator. RG turns the set into a vertex grid with a
 * seam column and a matching triangle list, and reports an axis-aligned bounding box. Serialize
 * and Deserialize must keep the same value order under version 1.
 */
namespace Zalrafen.Basics
{
	using System;
	using System.ComponentModel;
	using System.Xml.Serialization;
	using System.Runtime.Serialization;
	using Zalrafen.Kernel;
	using Zalrafen.Kernel.Sys;
	using SYSTEM = System;
	using Zalrafen.Kernel.Remoting;
	using SlimDX;
	using S3DX = SlimDX.Direct3D9;
	using Zalrafen.Kernel.IO;
	using Zalrafen.Kernel.Gfx;
	using Zalrafen.Kernel.CModel;

	[VToolBoxItem("Torus", "Torus*", "Icons.Torus.png", "Zalrafen.Designer")]
	[ClassIcon   ("Icons.Torus.png",                    "Zalrafen.Designer")]
	[VCategory   ("Geometry")]
	[Sort(70)]
	[VDynamicHelp("5b3df44e-6f52-e758-fbb0-ad24e2c8663e")]
	public partial class VTorus : VMeshBase, IManagedCategories
	{
		public bool CanSort
		{
			get { return true; } // managed categories
		}

		// sort order
		private static readonly string[] SORTED
			= new string[]
			{
				"Size", "Align", "Tesselation", "Texture", "Tester", "State"
			};

		/// <summary>
		/// Returns the one static array rather than a copy, so every caller sees the same category
		/// order.
		/// </summary>
		public string[] GetSortedCats()
		{
			return SORTED;
		}

		public string[] GetDefaultCollapsed()
		{
			return COLLAPSED;
		}

		/// <summary>
		/// Every name listed here also appears in SORTED.
		/// </summary>
		private static readonly string[] COLLAPSED
			= new string[]
			{
				"Tesselation", "Texture", "Tester",
			};
		
		#region Member variables /////////////////////////////////////////////////
		/// <summary>
		/// Distance from the torus center to the center of the tube (r1 in FillVertexBuffer) and
		/// the radius of the tube itself (r2); the generator does not reject negative values and
		/// takes absolute values only for the bounding box.
		/// </summary>
		protected VSingle   _SizeTorus;
		protected VSingle   _SizeTube;

		/// <summary>
		/// Alignment and texture enums are kept as their int values and cast back in the
		/// properties.
		/// </summary>
		protected VInt32    _AlignX;
		protected VInt32    _AlignY;
		protected VInt32    _AlignZ;
		protected VInt32    _Texture;

		/// <summary>
		/// Raw user counts; ValidateComponent2 clamps each into 1..150 and subtracts one, and the
		/// generator then adds four, so the default 18 yields 21 quads around the tube or the ring.
		/// </summary>
		protected VInt32    _TesselationRing;
		protected VInt32    _TesselationSegment;
		#endregion

		#region Public Properties ////////////////////////////////////////////////

		[VCategory("Size")]
		[DefaultValue(1.0f)]
		public float SizeTorus
		{
			get { return _SizeTorus.Value; }
			set { _SizeTorus.SetValue(value); }
		}
		
		[VCategory("Size")]
		[DefaultValue(0.25f)]
		public float SizeTube
		{
			get { return _SizeTube.Value; }
			set { _SizeTube.SetValue(value); }
		}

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
		
		[VCategory("Texture")]
		[DefaultValue(TextureMode.OuterSeam)]
		public TextureMode Texture
		{
			get { return (TextureMode)_Texture.Value; }
			set { _Texture.SetValue((int)value); }
		}

		[VCategory("Tesselation")]
		[MinMax(1, 150)]
		[DefaultValue(18)]
		public int TesselationRing
		{
			get { return _TesselationRing.Value; }
			set { _TesselationRing.SetValue(value); }
		}

		[VCategory("Tesselation")]
		[MinMax(1, 150)]
		[DefaultValue(18)]
		public int TesselationSegment
		{
			get { return _TesselationSegment.Value; }
			set { _TesselationSegment.SetValue(value); }
		}
		
		#endregion

		#region Constructor //////////////////////////////////////////////////////
		/// <summary>
		/// Every value is created in BGroup.A, the group ValidateComponent2 tests before it
		/// rebuilds the parameter set, and each default matches the DefaultValue attribute on its
		/// property.
		/// </summary>
		public VTorus(VSite site, string name)
			: base(site, name)
		{
			_SizeTorus = new VSingle(BGroup.A, this, 1.0f);
			_SizeTube = new VSingle(BGroup.A, this, 0.25f);
			_AlignX = new VInt32(BGroup.A, this, (int)VAlignmentX.Center);
			_AlignY = new VInt32(BGroup.A, this, (int)VAlignmentY.Center);
			_AlignZ = new VInt32(BGroup.A, this, (int)VAlignmentZ.Center);
			_Texture = new VInt32(BGroup.A, this, (int)TextureMode.OuterSeam);
			_TesselationRing = new VInt32(BGroup.A, this, 18);
			_TesselationSegment = new VInt32(BGroup.A, this, 18);

			_SizeTorus.Favored = true;
			_SizeTube.Favored = true;
			_TesselationRing.Favored = true;
			_TesselationSegment.Favored = true;

		}
		#endregion Constructor
		#region Serialization ////////////////////////////////////////////////////
		/// <summary>
		/// Deserialize reads these eight values back in this exact order, with the texture mode
		/// last even though the constructor creates it earlier; reordering either side without
		/// changing the version breaks data written before.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);

			serializer.Write(_SizeTorus);
			serializer.Write(_SizeTube);
			serializer.Write(_AlignX);
			serializer.Write(_AlignY);
			serializer.Write(_AlignZ);
			serializer.Write(_TesselationRing);
			serializer.Write(_TesselationSegment);
			serializer.Write(_Texture);
			
		}

		/// <summary>
		/// The objects read here replace the instances made by the constructor, so the properties
		/// afterwards go through the deserialized values.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);

			_SizeTorus = (VSingle)deserializer.ReadObject();
			_SizeTube   = (VSingle)deserializer.ReadObject();
			_AlignX = (VInt32)deserializer.ReadObject();
			_AlignY = (VInt32)deserializer.ReadObject();
			_AlignZ = (VInt32)deserializer.ReadObject();
			_TesselationRing = (VInt32)deserializer.ReadObject();
			_TesselationSegment = (VInt32)deserializer.ReadObject();
			_Texture = (VInt32)deserializer.ReadObject();
		}
		#endregion

		#region Geometry
		public partial struct ParameterSet : IResourcePSName
		{
			public float TorusRadius;
			public float TubeRadius;
			public float Angle;
						
			public VAlignmentX AlignX;
			public VAlignmentY AlignY;
			public VAlignmentZ AlignZ;

			public ushort TessLevelRing;
			public ushort TessLevelSegm;

			public TextureMode Texturable;
			public VVertexType Vertextype;

			public readonly int NumVerts;
			public readonly int NumFaces;

			/// <summary>
			/// The tessellation arguments come segment first and ring second, the reverse of the
			/// field order; ValidateComponent2 passes them in the same way.
			/// </summary>
			public ParameterSet(float torusRadius, float tubeRadius, float angle,
				VAlignmentX alignX, VAlignmentY alignY, VAlignmentZ alignZ,
				ushort tessLevelSegm, ushort tessLevelRing,
				TextureMode texturable, VVertexType vertextype)
			{
				TorusRadius = torusRadius;
				TubeRadius = tubeRadius;
				Angle = angle;

				AlignX = alignX;
				AlignY = alignY;
				AlignZ = alignZ;

				TessLevelRing = tessLevelRing;
				TessLevelSegm = tessLevelSegm;
				Texturable = texturable;
				Vertextype = vertextype;

				// Example: with both levels at 17, as the default of 18 gives, the grid is 21 by
				// 21 quads, so NumVerts = 22 * 22 = 484 and NumFaces = 21 * 21 * 2 = 882.
				NumVerts = (tessLevelSegm + 5) * (tessLevelRing + 5); // TessLevel + 4 for robustness and +1 for texture
				NumFaces = ((tessLevelSegm + 4) * (tessLevelRing + 4) * 2);

				// Indices are 16-bit, so both counts must stay below 65535; with the clamp to 149
				// in ValidateComponent2, the largest set has 154 * 154 = 23716 vertices and 153 *
				// 153 * 2 = 46818 faces.
				if (NumFaces >= 65535 || NumVerts >= 65535)
				{
					throw new ArgumentException("Number of vertices and faces for requested geometry exceeds limits! Try lower tesselation level.");
				}
			}

			/// <summary>
			/// Uses only the two radii, formatted with the current culture.
			/// </summary>
			public string GetResourcePSName()
			{
				return string.Format("Torus {0} x {1}", TorusRadius, TubeRadius);
			}
		}

		/// <summary>
		/// None selects untextured PositionNormal vertices; any other value makes the generator
		/// emit texture coordinates.
		/// </summary>
		public enum TextureMode
		{
			None,
			OuterSeam,
		};

		public partial class RG : IResourceGenerator
		{
			/// <summary>
			/// The private constructor means all callers share the SINGLETON instance.
			/// </summary>
			private RG()
			{
			}

			public MemoryPools ResourceMemoryPool
			{
				get
				{
					return MemoryPools.Managed;
				}
			}

			public static readonly RG SINGLETON = new RG();

			/// <summary>
			/// Builds the mesh through the Direct3D9 buffers this generator fills; a VResMesh passed in as reuse is refilled.
			/// </summary>
			public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
			{
			    // The boxed set is unboxed into a local copy that the callback captures. The index
			    // count passed on is three per face, and the callback fills both buffers and hands
			    // back the two bounding box corners.
			    ParameterSet paramSet = (ParameterSet)parameterSet;
			    return GenerateMesh(manager, device, reuse, paramSet.Texturable != TextureMode.None, paramSet.NumVerts, paramSet.NumFaces * 3,
			        (SlimDX.Direct3D9.VertexBuffer vb, SlimDX.Direct3D9.IndexBuffer ib, out SlimDX.Vector3 bbc1, out SlimDX.Vector3 bbc2) =>
			        {
			            FillVertexBuffer(vb, paramSet, out bbc1, out bbc2);
			            FillIndexBuffer(ib, paramSet);
			        });
			}

			public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken
			{
			    get { return VResourceManager.VResGeometryToken; }
			}


			/// <summary>
			/// Builds a (tlx + 1) by (tly + 1) grid in which u walks around the tube and v around
			/// the ring, with both angles stepping down from 2π. The last column repeats the first
			/// position, so exactly NumVerts entries are written.
			/// </summary>
			private void FillVertexBuffer(S3DX.VertexBuffer vb, ParameterSet paramSet, out Vector3 bbc1, out Vector3 bbc2)
			{
				float alignX = 0.0f;
				float alignY = 0.0f;
				float alignZ = 0.0f;

				double PIx2 = System.Math.PI * 2;

				float r1 = paramSet.TorusRadius;
				float r2 = paramSet.TubeRadius;
				// Angle step per quad; for level 17, tlx = 21 and each step is 2π / 21.
				float MultU = (float)PIx2 / (paramSet.TessLevelSegm + 4);
				float MultV = (float)PIx2 / (paramSet.TessLevelRing + 4);
				int tlx = paramSet.TessLevelSegm + 4;
				int tly = paramSet.TessLevelRing + 4;

				// Left and Top shift by +(TorusRadius + TubeRadius), Right and Bottom by the negative
				// of that sum. The shift uses the signed radii, while the bounds below use their absolute values.
				switch (paramSet.AlignX)
				{
					case VAlignmentX.Left: alignX = paramSet.TorusRadius + paramSet.TubeRadius; break;
					case VAlignmentX.Center: break;
					case VAlignmentX.Right: alignX = -(paramSet.TorusRadius + paramSet.TubeRadius); break;
				}

				switch (paramSet.AlignY)
				{
					case VAlignmentY.Top: alignY = paramSet.TorusRadius + paramSet.TubeRadius; break;
					case VAlignmentY.Center: break;
					case VAlignmentY.Bottom: alignY = -(paramSet.TorusRadius + paramSet.TubeRadius); break;
				}

				// Only the tube radius matters on Z, because every vertex has z = r2 * sin(...),
				// so the torus spans ±|r2| along Z.
				switch (paramSet.AlignZ)
				{
					case VAlignmentZ.Front: alignZ = paramSet.TubeRadius; break;
					case VAlignmentZ.Center: break;
					case VAlignmentZ.Rear: alignZ = -paramSet.TubeRadius; break;
				}

				// BBC
				float tubRad = Math.Abs(paramSet.TubeRadius);
				float torusRad = Math.Abs(paramSet.TorusRadius);
				float taubaRad = tubRad + torusRad;
				// Example: r1 = 1, r2 = 0.25 and AlignX Left give alignX = 1.25. The box then runs
				// from 0 to 2.5 on X, and from -0.25 to 0.25 on Z when AlignZ is Center.
				bbc1 = new Vector3(-taubaRad + alignX, -taubaRad + alignY, -tubRad + alignZ);
				bbc2 = new Vector3(taubaRad + alignX, taubaRad + alignY, tubRad + alignZ);

				// Texturable is compared with zero, which is TextureMode.None.
				if (paramSet.Texturable != 0)
				{
					var vertices = new CustomVertex.PositionNormalTextured[paramSet.NumVerts];
					int j = 0;

					for (int v = 0; v < (tly + 1); v++)
					{
						for (int u = 0; u < (tlx + 1); u++)
						{
							// Parametric torus; positions are computed around the origin, and the
							// alignment offset is added only when the vertex is stored.
							float x = (r1 + r2 * (float)Math.Cos(PIx2 - u * MultU)) * (float)Math.Cos(PIx2 - v * MultV);
							float y = (r1 + r2 * (float)Math.Cos(PIx2 - u * MultU)) * (float)Math.Sin(PIx2 - v * MultV);
							float z = r2 * (float)Math.Sin(PIx2 - u * MultU);

							float xn, yn, zn;
							float mag;

							// The normal is the gradient of (r1 - sqrt(x² + y²))² + z² - r2²,
							// taken at the unshifted position and then divided by its length.
							float sqrMagXY = x * x + y * y;
							xn = (2.0f * (r1 - (float)Math.Sqrt(sqrMagXY))) * -x / (float)Math.Sqrt(sqrMagXY);
							yn = (2.0f * (r1 - (float)Math.Sqrt(sqrMagXY))) * -y / (float)Math.Sqrt(sqrMagXY);
							zn = (2.0f * z);
							mag = (float)Math.Sqrt(xn * xn + yn * yn + zn * zn);

							// u / tlx and v / tly run from 0 to 1 inclusive, so the last column
							// gets the first column's position but texture coordinate 1 instead of
							// 0, which forms the seam.
							vertices[j] = new CustomVertex.PositionNormalTextured(x + alignX, y + alignY, z + alignZ, xn / mag, yn / mag, zn / mag, u / (float)tlx, v / (float)tly);
							j++;
						}
					}
					CustomVertex.SetData<CustomVertex.PositionNormalTextured>(vb, vertices, 0);
				}
				else
				{
					var vertices = new CustomVertex.PositionNormal[paramSet.NumVerts];
					int j = 0;

					for (int v = 0; v < (tly + 1); v++)
					{
						// Only tlx distinct vertices are made per row. The copy after this loop
						// appends the row's first vertex, so each row still has tlx + 1 entries
						// and FillIndexBuffer can use one stride for both layouts.
						for (int u = 0; u < tlx; u++)
						{
							float x = (r1 + r2 * (float)Math.Cos(PIx2 - u * MultU)) * (float)Math.Cos(PIx2 - v * MultV);
							float y = (r1 + r2 * (float)Math.Cos(PIx2 - u * MultU)) * (float)Math.Sin(PIx2 - v * MultV);
							float z = r2 * (float)Math.Sin(PIx2 - u * MultU);

							float xn, yn, zn;
							float mag;

							float sqrMagXY = x * x + y * y;
							xn = (2.0f * (r1 - (float)Math.Sqrt(sqrMagXY))) * -x / (float)Math.Sqrt(sqrMagXY);
							yn = (2.0f * (r1 - (float)Math.Sqrt(sqrMagXY))) * -y / (float)Math.Sqrt(sqrMagXY);
							zn = (2.0f * z);
							mag = (float)Math.Sqrt(xn * xn + yn * yn + zn * zn);

							vertices[j] = new CustomVertex.PositionNormal(x + alignX, y + alignY, z + alignZ, xn / mag, yn / mag, zn / mag);
							j++;
						}
						// dup first of the row at the end
						vertices[j] = vertices[j - tlx];
						j++;
					}
					CustomVertex.SetData<CustomVertex.PositionNormal>(vb, vertices, 0);
				}
			}

			/// <summary>
			/// Emits two triangles per quad from the top-left vertex tl = v * (tlx + 1) + u,
			/// advancing add by the row stride tlx + 1 each row; for tlx = 21 the first quad gives
			/// 0, 22, 23 and 0, 23, 1.
			/// </summary>
			private void FillIndexBuffer(S3DX.IndexBuffer ib, ParameterSet paramSet)
			{
				int u, v;
				int tesslevelx = paramSet.TessLevelSegm + 4;
				int tesslevely = paramSet.TessLevelRing + 4;

				int add = 0;
				int i = 0;

				// These are the point offsets to the Drawns points
				ushort[] d = new ushort[] { 0, (ushort)(tesslevelx + 1), (ushort)(tesslevelx + 2), 0, (ushort)(tesslevelx + 2), 1 };

				// tlx * tly quads times six indices equals NumFaces * 3, and the highest index
				// reached is (tly + 1) * (tlx + 1) - 1, the last vertex.
				ushort[] indices = new ushort[paramSet.NumFaces * 3];
				for (v = 0; v < tesslevely; v++)
				{
					for (u = 0; u < tesslevelx; u++)
					{
						int tl = u + add;
						indices[i++] = (ushort)(d[0] + tl);
						indices[i++] = (ushort)(d[1] + tl);
						indices[i++] = (ushort)(d[2] + tl);
						
						indices[i++] = (ushort)(d[3] + tl);
						indices[i++] = (ushort)(d[4] + tl);
						indices[i++] = (ushort)(d[5] + tl);
					}
					add += tesslevelx + 1;
				}

				CustomVertex.SetData<ushort>(ib, indices, 0);
			}
		}

		/// <summary>
		/// The vertex type is written into the cached set before the set is boxed for the resource
		/// manager, so the request carries it and later rebuilds in ValidateComponent2 keep it.
		/// </summary>
		protected override VResGeometry GetGeometryUnchecked(VRenderer renderer, VDevice device, VResGeometry oldGeometry, VVertexType vertexType)
		{
			ps.Vertextype = vertexType;
			return (VResGeometry)renderer.ResourceManager.GetResource(this, oldGeometry, RG.SINGLETON, ps, device);
		}

		/// <summary>
		/// Shared between ValidateComponent2, which rebuilds it, and GetGeometryUnchecked, which
		/// sets its vertex type and passes it on.
		/// </summary>
		ParameterSet ps;
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				// Subtracting one and then clamping to 0..149 equals clamping the user count to
				// 1..150 first; a count of 0 becomes level 0 (4 quads) and 200 becomes 149 (153
				// quads).
				int ringMax = _TesselationRing.Value - 1;
				int segmMax = _TesselationSegment.Value - 1;

				// Clamp TesselationRing
				if (ringMax < 0)
				{
					ringMax = 0;
				}
				else if (ringMax > 149)
				{
					ringMax = 149;
				}

				// Clamp TesselationSegment
				if (segmMax < 0)
				{
					segmMax = 0;
				}
				else if (segmMax > 149)
				{
					segmMax = 149;
				}

				// Angle is always 0 here, and the previous Vertextype is carried over because only
				// GetGeometryUnchecked sets it.
				this.ps = new ParameterSet(_SizeTorus.Value, _SizeTube.Value, 0,
					(VAlignmentX)_AlignX.Value, (VAlignmentY)_AlignY.Value, (VAlignmentZ)_AlignZ.Value,
					(ushort)segmMax, (ushort)ringMax,
					(TextureMode)_Texture.Value, ps.Vertextype);

				haveBB = false;
			}

			// Base validation runs with the same groups whether or not group A was handled here.
			return base.ValidateComponent2(renderer, device, groups);
		}
		#endregion
	}
}
