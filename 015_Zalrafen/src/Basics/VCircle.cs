/*
 * Builds a flat circle, ellipse, ring or arc mesh node whose size, ring, start angle, sweep,
 * alignment, texturing and tesselation inputs are created in the constructor and are written and
 * read back in one fixed order. When geometry is needed, the node sets the requested vertex type
 * on its ParameterSet and passes a copy of it, with the RG singleton, to the renderer's resource
 * manager. ParameterSet converts the angles to a start and end in radians. It precomputes the
 * vertex and face counts, removing segments that lie before the start or after the end, and
 * doubles the counts for two passes when the arc wraps past zero. RG then reuses or allocates a
 * Direct3D mesh, fills it and, for other vertex types, clones it and computes tangents.
 */
namespace Zalrafen.Basics {
	using Microsoft.DirectX;
	using Microsoft.DirectX.Direct3D;

	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Runtime.Serialization;

	using Zalrafen.Kernel;
	using Zalrafen.Kernel.CModel;
	using Zalrafen.Kernel.IO;
	using Zalrafen.Kernel.Gfx;


	[ClassIcon("Icons.Circle.png", "Zalrafen.Nodes.Design")]
	[Sort(30)]
	[VToolBoxItem("Circle", "Circle*", "Icons.Circle.png", "Zalrafen.Nodes.Design")]
	[Category("Geometry")]
	public partial class VCircle : VMeshBase, IManagedCategories
	{

		#region -- properties --

		/// <summary>
		/// Each public property reads and writes through its VSingle or VInt32 field instead of a
		/// plain field, and the DefaultValue attributes match the values given in the constructor.
		/// </summary>
		[Category("Size")]
		[DefaultValue(1.0f)]
		[Sort(1)]
		public float SizeX {
			get { return _SizeX.Value; }
			set { _SizeX.SetValue(value); }
		}
		protected VSingle _SizeX;

		[Category("Size")]
		[DefaultValue(1.0f)]
		[Sort(2)]
		public float SizeY {
			get { return _SizeY.Value; }
			set { _SizeY.SetValue(value); }
		}

		protected VSingle _SizeY;

		[MinMax(0f, 1f, 0.01f)]
		[DefaultValue(0.0f)]
		[Category("Size")]
		[Sort(3)]
		public float Hole {
			get { return _Hole.Value; }
			set { _Hole.SetValue(value); }
		}

		protected VSingle _Hole;

		[MinMax(0f, 360f, 1f)]
		[DefaultValue(0.0f)]
		[Category("Angle")]
		public float AngleStart {
			get { return _AngleStart.Value; }
			set { _AngleStart.SetValue(value); }
		}

		protected VSingle _AngleStart;

		[MinMax(0f, 360f, 1f)]
		[DefaultValue(360.0f)]
		[Category("Angle")]
		public float Angle {
			get { return _Angle.Value; }
			set { _Angle.SetValue(value); }
		}

		protected VSingle _Angle;


		/// <summary>
		/// The alignment and texture enums are stored as ints in VInt32 inputs and cast on every
		/// read and write, so any int held there comes back as that enum type even if it names no
		/// defined member.
		/// </summary>
		[Category("Align")]
		[DefaultValue(VAlignmentX.None)]
		public VAlignmentX AlignX {
			get { return (VAlignmentX) _AlignX.Value; }
			set {
				_AlignX.SetValue((int) value);
			}
		}
		protected VInt32 _AlignX;

		[Category("Align")]
		[DefaultValue(VAlignmentY.None)]
		public VAlignmentY AlignY {
			get { return (VAlignmentY) _AlignY.Value; }
			set {
				_AlignY.SetValue((int) value);
			}
		}
		protected VInt32 _AlignY;


		/// <summary>
		/// selects the texturing mode
		/// </summary>
		public enum TextureMode {
			/// <summary>
			/// no uvw calculation
			/// </summary>
			None = 0,
			/// <summary>
			/// convert each position flat from -1...1 to 0...1 for u and v
			/// w is set to mapped z value
			/// </summary>
			Flat = 1,
			/// <summary>
			/// each triangle has the appropriate transformation applied for correct
			/// 3d mapping
			/// </summary>
			Wrap = 2
		}
		/// <summary>
		/// use texture? might be computed tangents too
		/// </summary>
		[Category("Texture")]
		[DefaultValue(TextureMode.Flat)]
		public VCircle.TextureMode Texture {
			get { return (VCircle.TextureMode) _Texture.Value; }
			set { _Texture.SetValue((int) value); }
		}

		protected VInt32 _Texture;


		[MinMax(1, 100)]
		[Category("Tesselation")]
		[DefaultValue(1)]
		public int TesselationRing {
			get { return (int) _TesselationRing.Value; }
			set { _TesselationRing.SetValue(value); }
		}

		protected VInt32 _TesselationRing;

		[MinMax(1, 200)]
		[DefaultValue(18)]
		[Category("Tesselation")]
		public int TesselationSegment {
			get { return (int) _TesselationSegment.Value; }
			set { _TesselationSegment.SetValue(value); }
		}

		protected VInt32 _TesselationSegment;

		#endregion -- properties --

		#region -- ctor, Serialize, Deserialize --

		/// <summary>
		/// All inputs are created in BGroup.Input with this node passed in, using the same defaults
		/// as the attributes; Deserialize later replaces these objects.
		/// </summary>
		public VCircle(VSite site, string name)
			: base(site, name) {
			_SizeX = new VSingle(BGroup.Input, this, 1);
			_SizeY = new VSingle(BGroup.Input, this, 1);
			_Hole = new VSingle(BGroup.Input, this, 0);
			_AngleStart = new VSingle(BGroup.Input, this, 0);
			_Angle = new VSingle(BGroup.Input, this, 360);

			_AlignX = new VInt32(BGroup.Input, this, (int) VAlignmentX.None);
			_AlignY = new VInt32(BGroup.Input, this, (int) VAlignmentY.None);

			_Texture = new VInt32(BGroup.Input, this, (int) VCircle.TextureMode.Flat);

			_TesselationRing = new VInt32(BGroup.Input, this, 1);
			_TesselationSegment = new VInt32(BGroup.Input, this, 18);

			// Favored is set on the size, ring, angle and tesselation inputs, but not on the align
			// and texture inputs.
			_SizeX.Favored = true;
			_SizeY.Favored = true;
			_SizeX.Favored = true;
			_SizeY.Favored = true;
			_Hole.Favored = true;
			_AngleStart.Favored = true;
			_Angle.Favored = true;
			_TesselationRing.Favored = true;
			_TesselationSegment.Favored = true;
		}

		/// <summary>
		/// After the base state and version 1, the inputs are written in a fixed order in which
		/// Texture follows the two tesselation values; Deserialize reads in exactly this order, so
		/// both methods must change together.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context) {
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(_SizeX);
			serializer.Write(_SizeY);
			serializer.Write(_Hole);
			serializer.Write(_AngleStart);
			serializer.Write(_Angle);

			serializer.Write(_AlignX);
			serializer.Write(_AlignY);

			serializer.Write(_TesselationRing);
			serializer.Write(_TesselationSegment);
			serializer.Write(_Texture);

		}


		protected override void Deserialize(IDeserializer deserializer, StreamingContext context) {
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			// Each read replaces the constructor's input object, and the casts throw
			// InvalidCastException if the stream holds a different type at that position.
			_SizeX = (VSingle)deserializer.ReadObject();
			_SizeY = (VSingle)deserializer.ReadObject();
			_Hole = (VSingle)deserializer.ReadObject();
			_AngleStart = (VSingle)deserializer.ReadObject();
			_Angle = (VSingle)deserializer.ReadObject();

			_AlignX = (VInt32)deserializer.ReadObject();
			_AlignY = (VInt32)deserializer.ReadObject();

			_TesselationRing = (VInt32)deserializer.ReadObject();
			_TesselationSegment = (VInt32)deserializer.ReadObject();
			_Texture = (VInt32)deserializer.ReadObject();
		}

		#endregion -- ctor, Serialize, Deserialize --

		#region -- IManagedCategories --

		/// <summary>
		/// GetSortedCats and GetDefaultCollapsed return these shared arrays themselves, so any
		/// write into them by a caller changes them for every VCircle.
		/// </summary>
		private static readonly string[] SORTED = new string[] { "Size", "Angle", "Align", "Tesselation", "Texture", "Tester", "State" };
		private static readonly string[] COLLAPSED = new string[] { "Tesselation", "Texture", "Tester" };

		public bool CanSort {
			get { return true; }
		}

		public string[] GetDefaultCollapsed() {
			return COLLAPSED;
		}

		public string[] GetSortedCats() {
			return SORTED;
		}

		#endregion -- IManagedCategories --

        #region -- GEOMETRY --

        /// <summary>
        /// GetGeometryUnchecked sets only the Vertextype of this struct before each request.
        /// </summary>
        private ParameterSet ps;

		/// <summary>
		/// Returns a VResGeometry with width 1 and height 1; both 1/2 of diameter; textured flat
		/// </summary>
		protected override VResGeometry GetGeometryUnchecked(VRenderer renderer, VDevice device, VResGeometry oldGeometry, VVertexType vertexType) {
			this.ps.Vertextype = vertexType;
			// Passing the struct as System.ValueType boxes a copy, which RG.GenerateResource
			// unboxes, so later changes to ps do not reach a request that was already made.
			return (VResGeometry) renderer.ResourceManager.GetResource(this, oldGeometry, RG.SINGLETON, this.ps, device);
		}

		/// <summary>
		/// Holds the inputs of one mesh and, computed once in the constructor, the buffer sizes and
		/// pass offsets RG needs; both angles are stored in radians.
		/// </summary>
		public struct ParameterSet {
			public float Width;
			public float Height;
			public float RingRadius;

			public double Angle1;
			public double Angle2;

			public Zalrafen.Kernel.Gfx.VAlignmentX AlignX;
			public Zalrafen.Kernel.Gfx.VAlignmentY AlignY;

			//tesselation
			public ushort TessLevelRing;
			public ushort TessLevelSegm;

			public VCircle.TextureMode Texturable;

			public Zalrafen.Kernel.Gfx.VVertexType Vertextype;

			/// <summary>
			/// Chooses Pos_Nml when texturing is None, otherwise Pos_Nml_Tex1; note that the
			/// segment level comes before the ring level here.
			/// </summary>
			public ParameterSet(float width, float height, float ringRadius, float angle1, float angle2, Zalrafen.Kernel.Gfx.VAlignmentX alignX, Zalrafen.Kernel.Gfx.VAlignmentY alignY, ushort tessLevelSegm, ushort tessLevelRing, VCircle.TextureMode texturable)
				: this(width, height, ringRadius, angle1, angle2, alignX, alignY, tessLevelSegm, tessLevelRing, texturable, (texturable == VCircle.TextureMode.None) ? Zalrafen.Kernel.Gfx.VVertexType.Pos_Nml : Zalrafen.Kernel.Gfx.VVertexType.Pos_Nml_Tex1) {
					//do nothing special	


			}

			public ParameterSet(float width, float height, float ringRadius, float angle1, float angle2, Zalrafen.Kernel.Gfx.VAlignmentX alignX, Zalrafen.Kernel.Gfx.VAlignmentY alignY, ushort tessLevelSegm, ushort tessLevelRing, VCircle.TextureMode texturable, Zalrafen.Kernel.Gfx.VVertexType vertextype) {
				// The ring radius is clamped to 0...1, so 1.5 becomes 1 and -0.2 becomes 0.
				if (ringRadius < 0f)
					ringRadius = 0f;
				if (ringRadius > 1f)
					ringRadius = 1f;

				this.Width = width;
				this.Height = height;
				this.RingRadius = ringRadius;

				this.AlignX = alignX;
				this.AlignY = alignY;

				this.TessLevelRing = tessLevelRing;
				this.TessLevelSegm = tessLevelSegm;
				this.Texturable = texturable;
				this.Vertextype = vertextype;

				double fullCicle = Math.PI * 2d;

				double anglePerSegment = fullCicle / (TessLevelSegm + 3); // angle of one segment
				// TessLevelSegm + 3 is the segment count for a full turn, so there are at least 3
				// segments; a level of 18 gives 21 segments of about 17.14 degrees (0.2992 rad)
				// each.
				deltaPhiDegree = 360.0f / (TessLevelSegm + 3);

				this.dummy = (ushort) (this.dummy = (ushort) 0);

				// The start angle is reduced to 0...360 degrees and converted to radians: -90
				// stays -90 after the modulo, becomes 270 and then 3π/2.
				angle1 = angle1 % 360.0f;

				if (angle1 < 0f) {
					this.Angle1 = 360.0d + angle1;
				} else {
					this.Angle1 = angle1;
				}
				this.Angle1 = this.Angle1 / 360.0d * fullCicle;

				// Any nonzero whole multiple of 360 (360, 720, -360) is a full turn; any other
				// sweep is reduced like the start, so a sweep of 0 stays 0.
				if (angle2 != 0 && angle2 % 360.0f == 0.0f) {
					this.Angle2 = fullCicle;
				} else {
					angle2 = angle2 % 360.0f;

					if (angle2 < 0f) {
						this.Angle2 = 360.0d + angle2;
					} else {
						this.Angle2 = angle2;
					}
					this.Angle2 = this.Angle2 / 360.0d * fullCicle;
				}

				// For a full turn the start is dropped to 0. Otherwise Angle2 becomes the end
				// angle, start plus sweep, wrapped only when it exceeds 2π: a start of 300 and a
				// sweep of 90 give 390, which is kept as 30 degrees (about 0.524 rad), so Angle1
				// ends up larger than Angle2.
				if (this.Angle2 == fullCicle) {
					this.Angle1 = 0.0d;
				} else {
					this.Angle2 = Angle1 + Angle2;
				}
				if (this.Angle2 > fullCicle)
					this.Angle2 %= fullCicle;

				// now determine the space we need for the complete mesh			

				// compute max geometry
				this.NumVerts = (TessLevelSegm + 3) * 2 + 1 + TessLevelRing * (TessLevelSegm + 4);
				// With NumVerts above, these are the counts for one pass before the ring and
				// erased segments adjust them: segment level 18 and ring level 1 give 21*2+1+22 =
				// 65 vertices and 21+42 = 63 faces.
				this.NumFaces = TessLevelSegm + 3 + TessLevelRing * (TessLevelSegm + 3) * 2;

				// These assignments, together with dummy above, give every struct field a value,
				// which C# requires before an instance method such as GetNumOfErasedSegments can
				// be called in a struct constructor.
				this.partialSegmUp = false;
				this.partialSegmDwn = false;
				this.erasedSegmUp = 0;
				this.erasedSegmDwn = 0;
				this.vertsPassOffset = 0;
				this.facePassOffset = 0;

				// erasedSegmUp counts whole segments before the start angle; erasedSegmDwn counts
				// those after the end angle, measured as the gap from the end to 2π.
				erasedSegmUp = this.GetNumOfErasedSegments(this.Angle1, out partialSegmUp);
				erasedSegmDwn = this.GetNumOfErasedSegments(fullCicle - this.Angle2, out partialSegmDwn);

				// Angle1 < Angle2 is an arc that does not cross angle 0 and is counted once;
				// otherwise, which includes start equal to end, the counts are doubled for two
				// passes.
				if (this.Angle1 < this.Angle2) {
					// compute geometry
					if ((ringRadius > 1f) || (ringRadius == 0)) {
						//we only have half geometry (means we can stop circle)
					} else {
						// add vertices for inner ring and half number of faces
						this.NumVerts += 1;

						// A nonzero ring adds one vertex and one face per kept segment:
						// TessLevelSegm + 3 faces less the segments erased on both sides.
						this.NumFaces += (TessLevelSegm + 3);
						this.NumFaces -= erasedSegmUp;
						this.NumFaces -= erasedSegmDwn;
					}

				} else {
					// compute geometry

					// compute first half of geometry
					int erasedSegmentOffset = 0;

					erasedSegmentOffset += erasedSegmUp + erasedSegmDwn;
					erasedSegmentOffset = (2 * (TessLevelSegm + 3)) - erasedSegmentOffset;

					// The one-pass counts become the offsets at which the second pass begins in
					// the same buffers.
					vertsPassOffset = this.NumVerts;
					facePassOffset = this.NumFaces;

					this.NumVerts *= 2;
					this.NumFaces *= 2;


					if ((ringRadius > 1f) || (ringRadius == 0)) {
						//we only have half geometry (means we can stop circle)
					} else {
						// add one vertice for inner ring
						this.NumVerts += 2;
						this.NumFaces += 2 * (TessLevelSegm + 3);

						// offsetting our second part	
						vertsPassOffset += 1;
						// The first pass's ring share, one vertex and TessLevelSegm + 3 faces,
						// moves the second pass's start; faces for segments after the end come out
						// of both the total and the first pass, while those before the start come
						// out of the total only.
						facePassOffset += (TessLevelSegm + 3);

						if (erasedSegmUp > 0)
							this.NumFaces -= erasedSegmUp;
						if (erasedSegmDwn > 0) {
							this.NumFaces -= erasedSegmDwn;
							facePassOffset -= erasedSegmDwn;
						}

					}
				}

				// now subtracting erased segments from full geometry...
				if (erasedSegmUp > 0) {
					// Each erased segment removes TessLevelRing + 2 vertices and 2 * TessLevelRing
					// + 1 faces, so ring level 1 removes 3 vertices and 3 faces per segment.
					this.NumVerts -= erasedSegmUp * (TessLevelRing + 2);
					this.NumFaces -= erasedSegmUp * ((TessLevelRing * 2) + 1);
				}
				if (erasedSegmDwn > 0) {
					this.NumVerts -= erasedSegmDwn * (TessLevelRing + 2);
					this.NumFaces -= erasedSegmDwn * ((TessLevelRing * 2) + 1);

					// Segments after the end angle also shorten the first pass, so the second pass
					// starts that much earlier.
					vertsPassOffset -= erasedSegmDwn * (TessLevelRing + 2);
					facePassOffset -= erasedSegmDwn * ((TessLevelRing * 2) + 1);
				}

				// A zero end angle, a zero sweep or an out-of-range ring gives an empty mesh, which
				// GenerateResource treats as "no mesh".
				if (ringRadius > 1.0f || Angle2 == 0.0d || Angle2 == Angle1) {
					this.NumFaces = 0;
					this.NumVerts = 0;
				}

				// The 16-bit index limit follows from the byte size being divided by 2 in
				// GenerateResource: a full circle with segment level 200, ring level 200 and a
				// nonzero ring needs 203 + 81200 + 203 = 81606 faces and throws.
				if (NumFaces >= ushort.MaxValue || NumVerts >= ushort.MaxValue)
					throw new ArgumentException("Number of vertices and faces for requested geometry exceeds limits! Try lower tesselation level.");

			}

			/// <summary>
			/// helper method for calculating space in global geometry object
			/// </summary>
			int GetNumOfErasedSegments(double angle, out bool partSegm) {
				// init out parameter
				int erasedSegs = 0;
				partSegm = false;

				if (angle != 0.0d) {
					// Counts the segments from angle 0 upward that lie wholly inside angle, and
					// sets partSegm when a segment is only partly covered; an angle of 0 gives 0
					// and false.
					double anglePerSegment = (2.0d * Math.PI) / (double) (this.TessLevelSegm + 3);

					// for circular geometry only...
					if (Width == Height) {
						// this is a simple two dimensional case
						// only circular geometry sticks here...
						const double verySmall = 0.00001d;

						// With 21 segments of about 0.2992 rad, 45 degrees (0.7854 rad) gives 2
						// whole segments and a remainder of about 0.187, so partSegm is true; a
						// remainder within 1e-5 of a full segment counts as one more whole
						// segment.
						erasedSegs = (int) (angle / anglePerSegment);
						double partS = angle % anglePerSegment;

						if (anglePerSegment - (angle - erasedSegs * anglePerSegment) < verySmall)
							++erasedSegs;

						if (partS != 0 && partS > verySmall && Math.Abs(partS - anglePerSegment) > verySmall)
							partSegm = true;
					} else {
						// .. for the general ellipse case

						// for elliptical geometry
						double x, z, erAngle = 0.0d;
						int halfTess = ((TessLevelSegm + 3) / 2);
						// On an ellipse the segment boundaries are unevenly spaced in polar angle,
						// so each boundary is placed at parametric angle i * anglePerSegment and
						// its polar angle is taken with Acos, which only spans 0...π; boundaries
						// past the half are mirrored to 2π minus that value. The loop stops at the
						// first boundary at or beyond angle and counts it only when it lands
						// exactly on angle.
						for (int i = 1; i < TessLevelSegm + 4; i++) {
							x = Width * Math.Cos(i * anglePerSegment);
							z = Height * Math.Sin(i * anglePerSegment);

							erAngle = Math.Acos((x / Math.Sqrt((x * x) + (z * z))));

							if (i > halfTess) {
								erAngle = (2d * Math.PI) - erAngle;
							}

							if (erAngle >= angle) {
								if (erAngle != angle) {
									partSegm = true;
									break;
								} else {
									++erasedSegs;
									break;
								}
							}
							++erasedSegs;
						}
					}
				}
				return erasedSegs;
			}


			#region Parameter fields
			public readonly int NumVerts;
			public readonly int NumFaces;
			public readonly int erasedSegmUp;
			public readonly int erasedSegmDwn;
			public readonly bool partialSegmUp;
			public readonly bool partialSegmDwn;
			public readonly float deltaPhiDegree;
			public readonly int vertsPassOffset;
			public readonly int facePassOffset;

			ushort dummy;
			#endregion
			#endregion
		}

		public partial class RG : IResourceGenerator {
			/// <summary>
			/// The generator keeps no state, so this one shared instance serves every request.
			/// </summary>
			public static readonly RG SINGLETON = new RG();

			private RG() {
				//do nothing special	
			}

			#region IResourceGenerator Members

			public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, System.ValueType parameterSet, VDevice device) {
				// Unboxes the copy handed in by GetGeometryUnchecked; any other value type here
				// throws InvalidCastException.
				ParameterSet initParams = (ParameterSet) parameterSet;

				Mesh mesh = null;
				Vector3 extendsMin = Vector3.Empty;
				Vector3 extendsMax = Vector3.Empty;

				// for abort..
				// this happens if only quad is requested with no hole...
				if (initParams.NumVerts > 0 && initParams.NumFaces > 0) {
					// Any texture mode other than None adds one texture coordinate set and the
					// matching stride.
					VertexFormats vertexFormat = ((initParams.Texturable != VCircle.TextureMode.None))
						? (VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture1)
						: (VertexFormats.Position | VertexFormats.Normal);

					int vertStride = (((initParams.Texturable != VCircle.TextureMode.None)) ? CustomVertex.PositionNormalTextured.StrideSize : CustomVertex.PositionNormal.StrideSize);

					// get prevously allocated mesh
					VertexBuffer vb = null;
					IndexBuffer ib = null;

					if (reuse != null) {
						mesh = reuse.Value as Mesh;
						if (mesh != null) {
							vb = mesh.VertexBuffer;
							ib = mesh.IndexBuffer;
						}
					}

					// allocate new mesh with fit
					if ((mesh == null) || mesh.Disposed || mesh.Device != device.Device || vb.Description.VertexFormat != vertexFormat || vb.Description.Size / vertStride < initParams.NumVerts || ib.Description.Size / 2 < initParams.NumFaces * 3) {
						mesh = new Mesh(initParams.NumFaces, initParams.NumVerts, MeshFlags.Managed, vertexFormat, device.Device);
						vb = mesh.VertexBuffer;
						ib = mesh.IndexBuffer;
					}

					// translate data from our parameterSet to DirectX
					this.FillVertexBuffer(vb, initParams, out extendsMin, out extendsMax);
					this.FillIndexBuffer(ib, initParams);

					// seems to be a little handy for debugging purposes
					int[] attributes = mesh.LockAttributeBufferArray(LockFlags.None);
					attributes = new int[attributes.Length];

					for (int i = initParams.NumFaces; i < attributes.Length; ++i) {
						attributes[i] = 1;
					}
					mesh.UnlockAttributeBuffer(attributes);

					// Any other requested vertex type is made by cloning into that type's elements
					// and disposing of the first mesh; the tangent-only type passes -1 as the
					// binormal index, and the type with binormals passes 0.
					if (initParams.Vertextype != Zalrafen.Kernel.Gfx.VVertexType.Unknown && initParams.Vertextype != Zalrafen.Kernel.Gfx.VVertexType.Pos_Nml && initParams.Vertextype != Zalrafen.Kernel.Gfx.VVertexType.Pos_Nml_Tex1) {
						VertexElement[] elements = Zalrafen.Kernel.Gfx.VVertexTypeElements.Get(initParams.Vertextype);
						Mesh basicMesh = mesh;
						mesh = mesh.Clone(MeshFlags.Managed, elements, device.Device);
						basicMesh.Dispose();

						if (initParams.Vertextype == Zalrafen.Kernel.Gfx.VVertexType.Pos_Nml_Tex1_Tan) {
							mesh.ComputeTangent(0, 0, -1, 0);
						} else if (initParams.Vertextype == Zalrafen.Kernel.Gfx.VVertexType.Pos_Nml_Tex1_Tan_Bin) {
							mesh.ComputeTangent(0, 0, 0, 0);
						}
					}
				}


				// Use a mesh
				ExtendedMaterial[] materials = new ExtendedMaterial[1];

				// A reused resource must be a VResMesh and is updated in place, so the caller
				// keeps the same object; otherwise a new VResMesh is created.
				if (reuse != null) {
					((VResMesh) reuse).SetMesh(mesh, materials, extendsMin, extendsMax);
					return reuse;
				}
				return new VResMesh(manager, device, mesh, materials, extendsMin, extendsMax);
			}

			#endregion
		}
	}
}
