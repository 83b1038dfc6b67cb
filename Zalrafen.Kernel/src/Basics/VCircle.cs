/*
 * Describes an editable flat ellipse that can be a filled disc, a ring with a hole or an angular
 * sector, and builds its triangle mesh. Size, hole, angles, alignment, texture mode and
 * tessellation are held in value objects of group A. When that group changes, ValidateComponent2
 * clamps them and packs them into a ParameterSet, whose constructor converts the angles to radians
 * and works out the vertex and face counts. GetGeometryUnchecked adds the vertex type and asks the
 * resource manager for geometry, using RG.SINGLETON as the generator. RG fills the vertex buffer
 * and then the index buffer. Both use the same layout: an optional centre fan followed by
 * concentric rings, with a second pass when the arc crosses 0°.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Tools;

using SlimDX.Direct3D9;
using SlimDX;

namespace Zalrafen.Basics
{
#pragma warning disable 1591

	/// <summary>
	/// A mesh component. All of its shape values are registered in BGroup.A, so a single validation
	/// step rebuilds the cached parameter set.
	/// </summary>
	[VDynamicHelp("b3126c53-a8a0-3042-9a01-256a1f064b80")]
	[Sort(30)]
	[VCategory("Geometry")]
	[VToolBoxItem("Circle", "Circle*", "Icons.Circle.png", "Zalrafen.Designer")]
	[ClassIcon("Icons.Circle.png", "Zalrafen.Designer")]
	public class VCircle : VMeshBase, IManagedCategories
	{
		/// <summary>
		/// Order of the property categories given to the designer by GetSortedCats. The names must
		/// match the VCategory strings on the properties.
		/// </summary>
		private static readonly string[] SORTED = new[] 
			{
				"Size",
				"Angle",
				"Align",
				"Tesselation",
				"Texture",
				"Tester",
				"State",
			};
		/// <summary>
		/// Categories that start collapsed, returned by GetDefaultCollapsed.
		/// </summary>
		private static readonly string[] COLLAPSED = new[] 
			{
				"Tesselation",
				"Texture",
				"Tester"
			};

		/// <summary>
		/// None produces PositionNormal vertices with no UV. Flat projects x and y onto UV across
		/// the size rectangle. Wrap runs U around the circle and V across the rings.
		/// </summary>
		public enum TextureMode { None, Flat, Wrap };

		/// <summary>
		/// Full extent along x. The outer radius used in FillVertexBuffer is half of this value.
		/// </summary>
		[VCategory("Size")]
		[Sort(1)]
		[DefaultValue(1.0f)]
		public float      SizeX       { get { return this._SizeX.Value;       } set { this._SizeX.SetValue       (value); } }
		[VCategory("Size")]
		[DefaultValue(1.0f)]
		[Sort(2)]
		public float      SizeY       { get { return this._SizeY.Value;       } set { this._SizeY.SetValue       (value); } }
		/// <summary>
		/// Inner radius as a fraction of the outer one. It is clamped to 0..1 in ValidateComponent2
		/// and again in ParameterSet. A value of 0 gives a filled disc with a centre fan instead of
		/// an inner ring.
		/// </summary>
		[Sort(3)]
		[MinMax(0f, 1.0f, 0.01f)]
		[VCategory("Size")]
		[DefaultValue(0.0f)]
		public float      Hole        { get { return this._Hole.Value;        } set { this._Hole.SetValue(value); } }
		/// <summary>
		/// Start angle in degrees. Negative values and values of 360 or more are wrapped into
		/// 0..360 by ParameterSet.
		/// </summary>
		[VCategory("Angle")]
		[DefaultValue(0.0f)]
		[MinMax(0f, 360.0f, 1.0f)]
		public float      AngleStart  { get { return this._AngleStart.Value;  } set { this._AngleStart.SetValue(value); } }
		/// <summary>
		/// Sweep in degrees measured from AngleStart, not an end angle. Any nonzero multiple of 360
		/// gives a full circle, and 0 gives an empty mesh.
		/// </summary>
		[VCategory("Angle")]
		[DefaultValue(360.0f)]
		[MinMax(0f, 360.0f, 1.0f)]
		public float      Angle       { get { return this._Angle.Value;       } set { this._Angle.SetValue(value); } }

		[VCategory("Align")]
		[DefaultValue(VAlignmentX.Center)]
		public VAlignmentX AlignX     { get { return (VAlignmentX)_AlignX.Value; } set { _AlignX.SetValue((int)value); } }
		[VCategory("Align")]
		[DefaultValue(VAlignmentY.Center)]
		public VAlignmentY AlignY     { get { return (VAlignmentY)_AlignY.Value; } set { _AlignY.SetValue((int)value); } }
		
		[VCategory("Texture")]
		[DefaultValue(TextureMode.Flat)]
		public TextureMode Texture    { get { return (TextureMode)_Texture.Value; } set { _Texture.SetValue((int)value); } }

		/// <summary>
		/// Number of concentric rows. ValidateComponent2 stores this value minus one as
		/// TessLevelRing, so 1 with no hole gives only the centre fan.
		/// </summary>
		[VCategory("Tesselation")]
		[DefaultValue(1)]
		[MinMax(1,100)]
		public int TesselationRing    { get { return _TesselationRing.Value;     } set { _TesselationRing.SetValue(value); } }
		/// <summary>
		/// Sets the segment count around the circle, which is this value plus two.
		/// ValidateComponent2 subtracts one and ParameterSet adds three, so the default 18 gives 20
		/// segments of 18° each.
		/// </summary>
		[VCategory("Tesselation")]
		[DefaultValue(18)]
		[MinMax(1,200)]
		public int TesselationSegment { get { return _TesselationSegment.Value;  } set { _TesselationSegment.SetValue(value); } }
		
		protected VSingle _SizeX;
		protected VSingle _SizeY;
		protected VSingle _Hole;
		
		protected VSingle _AngleStart;
		protected VSingle _Angle;
		
		protected VInt32  _AlignX;
		protected VInt32  _AlignY;
		
		protected VInt32  _Texture;

		protected VInt32  _TesselationRing;
		protected VInt32  _TesselationSegment;

		/// <summary>
		/// Cached shape description, rebuilt in ValidateComponent2 and passed to the resource
		/// manager in GetGeometryUnchecked. It keeps the last vertex type across rebuilds.
		/// </summary>
		private ParameterSet ps;

		/// <summary>
		/// Creates every value in group A with initial values equal to the DefaultValue attributes
		/// for size, hole, angles, texture and tessellation.
		/// </summary>
		public VCircle(VSite site, string name)
			: base(site, name)
		{
			_SizeX = new VSingle(BGroup.A, this, 1);
			_SizeY = new VSingle(BGroup.A, this, 1);
			_Hole  = new VSingle(BGroup.A, this, 0);

			_AngleStart = new VSingle(BGroup.A, this, 0);
			_Angle = new VSingle(BGroup.A, this, 360);

			_AlignX = new VInt32(BGroup.A, this, 0);
			_AlignY = new VInt32(BGroup.A, this, 0);

			_Texture = new VInt32(BGroup.A, this, (int)TextureMode.Flat);

			_TesselationRing   = new VInt32(BGroup.A, this, 1);
			_TesselationSegment= new VInt32(BGroup.A, this, 18);

			// delaying so it is before ctor applies init values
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
		/// Writes the base state, a version tag and the ten values in a fixed order. Deserialize
		/// must read them back in exactly this order, with Texture last.
		/// </summary>
		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);

			serializer.WriteVersion(0x01);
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

		/// <summary>
		/// Replaces the value objects created by the constructor with the ones read back. The
		/// version and the order must match Serialize.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(0x01);
			this._SizeX  = (VSingle)deserializer.ReadObject();
			this._SizeY  = (VSingle)deserializer.ReadObject();
			this._Hole   = (VSingle)deserializer.ReadObject();
			this._AngleStart = (VSingle)deserializer.ReadObject();
			this._Angle  = (VSingle)deserializer.ReadObject();
			this._AlignX = (VInt32)deserializer.ReadObject();
			this._AlignY = (VInt32)deserializer.ReadObject();
			this._TesselationRing   = (VInt32)deserializer.ReadObject();
			this._TesselationSegment= (VInt32)deserializer.ReadObject();
			this._Texture= (VInt32)deserializer.ReadObject();
		}

		/// <summary>
		/// The vertex type is stored into the cached ps before the call, so the boxed parameter set
		/// carries it together with the shape values.
		/// </summary>
		protected override VResGeometry GetGeometryUnchecked(VRenderer renderer, VDevice device, VResGeometry oldGeometry, VVertexType vertexType)
		{
			ps.Vertextype = vertexType;
			return (VResGeometry)renderer.ResourceManager.GetResource(this, oldGeometry, RG.SINGLETON, ps, device);
		}

		/// <summary>
		/// Rebuilds ps only when group A is flagged, then lets the base class handle the remaining
		/// groups.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				// Clamps to 0..99 and 0..199, the MinMax ranges minus one. This keeps the ushort
				// casts and the vertex counts bounded even for stored values outside the ranges.
				int ring = _TesselationRing.Value - 1;
				int segm = _TesselationSegment.Value - 1;
				if (ring < 0) ring = 0;
				else if (ring > 99) ring = 99;
				if (segm < 0) segm = 0;
				else if (segm > 199) segm = 199;

				// A negative hole is raised to 0 and one above 1 is lowered to 1.
				float hole = _Hole.Value;
				if (hole < 0) hole = 0;
				else if (hole > 1) hole = 1;

				// Carries over ps.Vertextype from the previous set, because the vertex type
				// arrives only through GetGeometryUnchecked.
				ps = new ParameterSet(_SizeX.Value, _SizeY.Value, hole, _AngleStart.Value, _Angle.Value,
									  (VAlignmentX)_AlignX.Value, (VAlignmentY)_AlignY.Value,
									  (ushort)segm, (ushort)ring, (TextureMode)_Texture.Value, ps.Vertextype);
				// Cleared because size, alignment or angles may have changed.
				haveBB = false;
			}
			return base.ValidateComponent2(renderer, device, groups);
		}

		/// <summary>
		/// Tells the designer to order categories by GetSortedCats.
		/// </summary>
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

		/// <summary>
		/// Describes one mesh. The constructor derives every count and offset, and FillVertexBuffer
		/// and FillIndexBuffer must write exactly the layout these numbers describe.
		/// </summary>
		public struct ParameterSet : IResourcePSName
		{
			public float Width;
			public float Height;
			/// <summary>
			/// Hole fraction: the inner radius divided by the outer radius.
			/// </summary>
			public float RingRadius;

			/// <summary>
			/// Start and end in radians, both within 0..2π. When Angle1 is greater than Angle2 the
			/// arc crosses angle 0 and both fill methods run two passes.
			/// </summary>
			public double Angle1;
			public double Angle2;

			public VAlignmentX AlignX;
			public VAlignmentY AlignY;

			/// <summary>
			/// The number of segments around the circle is TessLevelSegm + 3, and the number of
			/// quad rows depends on TessLevelRing.
			/// </summary>
			public ushort TessLevelRing;
			public ushort TessLevelSegm;
			public TextureMode Texturable;
			public VVertexType Vertextype;
			/// <summary>
			/// Totals over both passes. They size the vertex array and the index array, which holds
			/// NumFaces * 3 indices.
			/// </summary>
			public readonly int NumVerts;
			public readonly int NumFaces;

			/// <summary>
			/// Whole segments removed before Angle1 (Up) and between Angle2 and 2π (Dwn). The
			/// partial flags mean a cut falls inside a segment, which needs an extra vertex at the
			/// intersection.
			/// </summary>
			public readonly int erasedSegmUp;
			public readonly int erasedSegmDwn;
			public readonly bool partialSegmUp;
			public readonly bool partialSegmDwn;
			/// <summary>
			/// Angular width of one segment in degrees, 360 / (TessLevelSegm + 3).
			/// </summary>
			public readonly float deltaPhiDegree;
			/// <summary>
			/// Start of the second pass in the vertex array and in the face list. Both stay 0 for a
			/// single pass.
			/// </summary>
			public readonly int vertsPassOffset;
			public readonly int facePassOffset;

			// dummy is to avoid the unit test discorvering that VCircle is uncomparable.
			// It is not, it contains a double.
			private ushort dummy;

			/// <summary>
			/// Normalises the angles, then counts vertices and faces for a full circle and corrects
			/// those counts for the hole, the erased segments and the wrapped case.
			/// </summary>
			public ParameterSet(float width, float height, float ringRadius,
                                          float angle1, float angle2,
										  VAlignmentX alignX, VAlignmentY alignY,
										  ushort tessLevelSegm, ushort tessLevelRing, TextureMode texturable, VVertexType vertextype)
			{
				if (ringRadius < 0) ringRadius = 0;
				if (ringRadius > 1) ringRadius = 1;

				this.Width = width;
				this.Height = height;
				this.RingRadius = ringRadius;

				this.AlignX = alignX;
				this.AlignY = alignY;

				this.TessLevelRing = tessLevelRing;
				this.TessLevelSegm = tessLevelSegm;
				this.Texturable    = texturable;
				this.Vertextype    = vertextype;

				Double two_pi = Math.PI * 2;

				Double deltaPhi = 0;
				deltaPhi = two_pi / (tessLevelSegm + 3);
				this.deltaPhiDegree = 360f / (tessLevelSegm + 3);
				this.dummy = 0;

				// C# % keeps the sign of the dividend, so -30 stays -30 and is then raised to
				// 330°.
				angle1 = angle1 % 360;
				if (angle1 < 0)
					this.Angle1 = (Double)360 + angle1;
				else
					this.Angle1 = angle1;

				this.Angle1 = (this.Angle1 / 360) * two_pi;
				// in this case, angle shoul be 360 or -360, not 0
				if (angle2 != 0 && angle2 % 360 == 0)
					this.Angle2 = two_pi;
				else
				{
				angle2 = angle2 % 360;
				if (angle2 < 0)
					this.Angle2 = (Double)360 + angle2;
				else
					this.Angle2 = angle2;

				this.Angle2 = (this.Angle2 / 360) * two_pi;
				}

				// A full sweep forces the start to 0, so no segments are erased and the end stays
				// at 2π.
				if (Angle2 == two_pi)
					this.Angle1 = 0;
				else
				{
				// Angle2 becomes the end angle. For example, a start of 300 with a sweep of 90
				// gives 390°, which wraps to 30°; that end is below the start, so the two-pass
				// case follows.
				Angle2 = Angle1 + Angle2;
				if (Angle2 > two_pi)
				{
					Angle2 = Angle2 % two_pi;
				}
				}

				// With N = TessLevelSegm + 3 and no hole, the layout has N duplicated centre
				// vertices and R+1 rings of N+1 vertices each (the last one closes the ring),
				// which gives 2N+1+R(N+1) vertices. The faces are N fan triangles plus 2N
				// triangles for each of the R quad rows.
				this.NumVerts = (this.TessLevelSegm + 3) * 2 + 1 + this.TessLevelRing
                    * (this.TessLevelSegm + 4);
				this.NumFaces = (this.TessLevelSegm + 3) + this.TessLevelRing
                    * (this.TessLevelSegm + 3) * 2;
				this.erasedSegmUp = 0;
				this.erasedSegmDwn = 0;
				this.partialSegmUp = false;
				this.partialSegmDwn = false;
				this.vertsPassOffset = 0;
				this.facePassOffset = 0;

				// The Up count is measured from 0 to Angle1. The Dwn count is measured backwards
				// from 2π to Angle2, which is why it is passed as 2π - Angle2.
				erasedSegmUp = GetNumOfErasedSegments(Angle1, out partialSegmUp);
				erasedSegmDwn = GetNumOfErasedSegments(two_pi - Angle2, out partialSegmDwn);

				// A hole replaces the centre fan with one more ring. That adds 1 vertex overall
				// and N faces, and each erased segment loses one triangle more than the general
				// 2R+1 subtracted below.
				if (Angle1 < Angle2)
				{
					//recalculate NumVerts depending if an angle was applied
					if (ringRadius <= 1 && ringRadius != 0)
					{
						this.NumVerts += 1; //add center vert
						////add faces of center segment
						this.NumFaces += this.TessLevelSegm + 3;
						//take off segments which were erased by a sResources.angle
						this.NumFaces -= erasedSegmUp;

						this.NumFaces -= erasedSegmDwn;
					}
				}
				else
				{
					//we have to move one triangle
					int partialErasedSegm = 0;

					partialErasedSegm = this.erasedSegmUp + this.erasedSegmDwn;

					int saveVerts = 2 * (this.TessLevelSegm + 3) - partialErasedSegm;

					this.vertsPassOffset = this.NumVerts;
					this.facePassOffset = this.NumFaces;

					this.NumVerts *= 2;
					this.NumFaces *= 2;
					if (ringRadius <= 1 && ringRadius != 0)
					{
						this.NumVerts += 2; //add 2 center verts
						////add faces of center segment
						this.NumFaces += 2 * (this.TessLevelSegm + 3);

						this.vertsPassOffset += 1;
						this.facePassOffset += this.TessLevelSegm + 3;

						if (this.erasedSegmUp > 0)
						{
							//take off segments which were erased by a sResources.angle
							this.NumFaces -= this.erasedSegmUp;
						}
						if (this.erasedSegmDwn > 0)
						{
							//take off segments which were erased by a sResources.angle
							this.NumFaces -= this.erasedSegmDwn;
							this.facePassOffset -= this.erasedSegmDwn;
						}
					}
				}

				//take off erased verts
				if (this.erasedSegmUp > 0)
				{
					this.NumVerts -= this.erasedSegmUp * (this.TessLevelRing + 2);
					this.NumFaces -= this.erasedSegmUp * (this.TessLevelRing * 2 + 1);
				}
				if (this.erasedSegmDwn > 0)
				{
					this.NumVerts -= this.erasedSegmDwn * (this.TessLevelRing + 2);
					this.NumFaces -= this.erasedSegmDwn * (this.TessLevelRing * 2 + 1);
					this.vertsPassOffset -= this.erasedSegmDwn * (this.TessLevelRing + 2);
					this.facePassOffset -= this.erasedSegmDwn * (this.TessLevelRing * 2 + 1);
				}

				//if core is as big as the circle we only draw a line, and thas invalid; a zero sweep draws nothing
				if (ringRadius > 1 || Angle2 == 0 || Angle2 == Angle1)
				{
					this.NumFaces = 0;
					this.NumVerts = 0;
				}

                // Indices are 16-bit ushort values, so the counts must stay below 0xFFFF.
                if (this.NumFaces >= 0xFFFF || this.NumVerts >= 0xFFFF)
                    throw new ArgumentException("Number of vertices and faces for requested geometry exceeds limits! Try lower tesselation level.");
			}

			/// <summary>
			/// Counts the whole segments lying between 0 and angle, and reports in partSegm whether
			/// the angle cuts into the next segment. An angle of 0 returns 0 and false.
			/// </summary>
			private int GetNumOfErasedSegments(Double angle, out bool partSegm)
			{
				int erasedSegmUp = 0;
				partSegm = false;
				if (angle != 0)
				{
					Double deltaPhi = (2 * Math.PI) / (TessLevelSegm + 3);
					// On an ellipse the polar angle of vertex i differs from its parameter i *
					// deltaPhi, so the loop measures the real angle. Acos only gives 0..π, so
					// vertices past the middle are mirrored to 2π minus that value.
					if (Width != Height)
					{
						Double x1;
						Double y1;
						Double angle2 = 0;
						int middle = (TessLevelSegm + 3) / 2;

						for (int i = 1; i < TessLevelSegm + 4; i++)
						{
							x1 = Width * Math.Cos(i * deltaPhi);
							y1 = Height * Math.Sin(i * deltaPhi);

							angle2 = Math.Acos(x1 / (Math.Sqrt(x1 * x1 + y1 * y1)));
							if (i > middle)
							{
								angle2 = (2 * Math.PI) - angle2;
							}

							// Stops at the first vertex at or beyond angle. An exact hit counts
							// that segment as whole; otherwise the cut is partial.
							if (angle2 >= angle)
							{
								if (angle2 != angle)
								{
									partSegm = true;
									break;
								}
								else
								{
									erasedSegmUp++;
									break;
								}

							}
							else
							{
								erasedSegmUp++;
							}
						}
					}
					else
					{
						//no side is longer then the other -> we can take one segments which we can erase by hand with modulo
						double kuc = 0.00001;
						// For a circle the count is plain division. For example, 45° with 18°
						// segments gives 2 erased and a remainder of 9°, so partSegm is true. At
						// 54° the float quotient may land just under 3; the tolerance test then
						// raises the count to 3, and the remainder close to deltaPhi keeps
						// partSegm false.
						erasedSegmUp = (int)(angle / deltaPhi);
						double rest = angle % deltaPhi;
						//the < instead of == is important!!
						if (((deltaPhi - (angle - (erasedSegmUp * deltaPhi))) < kuc))
						{
							erasedSegmUp++;
						}
						if ((rest != 0 && ((rest > kuc))) && Math.Abs(rest - deltaPhi) > kuc)
							partSegm = true;
					}
				}
				return erasedSegmUp;
			}

			/// <summary>
			/// A readable label that holds only the size, so shapes differing in other values share
			/// it.
			/// </summary>
			public string GetResourcePSName()
			{
				return String.Format("Circle {0} x {1}", Width, Height);
			}
		}

		/// <summary>
		/// Stateless generator shared through SINGLETON. It turns a ParameterSet into mesh buffers.
		/// </summary>
		public class RG : IResourceGenerator
		{
			public static readonly RG SINGLETON = new RG();

			/// <summary>
			/// Builds the mesh through the Direct3D9 buffers this generator fills; a VResMesh passed in as reuse is refilled.
			/// </summary>
			public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
			{
			    // The index count is NumFaces * 3 because the mesh is a triangle list. Any texture
			    // mode other than None asks for textured vertices.
			    ParameterSet paramSet = (ParameterSet)parameterSet;
			    return GenerateMesh(manager, device, reuse, paramSet.Texturable != TextureMode.None, paramSet.NumVerts, paramSet.NumFaces * 3,
			        (SlimDX.Direct3D9.VertexBuffer vb, SlimDX.Direct3D9.IndexBuffer ib, out SlimDX.Vector3 bbc1, out SlimDX.Vector3 bbc2) =>
			        {
			            FillVertexBuffer(vb, paramSet, out bbc1, out bbc2);
			            FillIndexBuffer(ib, paramSet);
			        });
			}

			/// <summary>
			/// Reports generation under the resource manager's shared geometry token.
			/// </summary>
			public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken
			{
			    get { return VResourceManager.VResGeometryToken; }
			}


			#region IResourceGenerator Members

			/// <summary>
			/// Private, so SINGLETON is the only instance.
			/// </summary>
			private RG() { }

			/// <summary>
			/// Buffers are created in the Direct3D9 managed pool.
			/// </summary>
			public MemoryPools ResourceMemoryPool
			{
				get { return MemoryPools.Managed; }
			}


			/// <summary>
			/// Writes each ring from the cut at the end angle round to the start angle, placing
			/// vertices at angle 2π - j * deltaPhi. It also returns the bounding box of the full
			/// size rectangle. A mesh with no vertices leaves the buffer untouched and returns
			/// empty corners.
			/// </summary>
			private void FillVertexBuffer(VertexBuffer vb, ParameterSet paramSet, out Vector3 bbc1, out Vector3 bbc2)
			{
				bbc1 = Vector3Ex.Empty;
				bbc2 = Vector3Ex.Empty;
				if (paramSet.NumVerts <= 0)
					return;

				float centerX = 0;
				float centerY = 0;

				Double two_pi = Math.PI * 2;
				// This is the step per ring, so a ring factor of R+1 reaches the outer edge. For
				// example, a width of 2 with R = 0 gives 1.
				float radius_x = paramSet.Width / 2 / (paramSet.TessLevelRing + 1);
				float radius_y = paramSet.Height / 2 / (paramSet.TessLevelRing + 1);
				float deltaPhi = (float)(2 * Math.PI) / (paramSet.TessLevelSegm + 3);

				int k = 0;
				int i, j;
				int skippedSegments = paramSet.TessLevelSegm + 3;
				int ringSegments = paramSet.TessLevelRing + 1;

				// The kk of ring i is radius + Core * i. With a hole of 0.5 and R = 0, the rings
				// get 0.5 and 1.0, which means half and full outer radius. With no hole, radius is
				// reset to 1, so ring i sits at (i+1)/(R+1) of the outer radius.
				float Core = 1.0f - paramSet.RingRadius; 
				float radius = paramSet.RingRadius * ringSegments;
				int erasedUp = paramSet.erasedSegmUp;
				int erasedDwn = paramSet.erasedSegmDwn;
				int erasedSegments = erasedUp + erasedDwn;
				bool partUp = paramSet.partialSegmUp;
				bool partDwn = paramSet.partialSegmDwn;

				int countIndex = 1;
				int indexOffset = 0;
				Double angle1Init = 0;

				// Moves the shape so that an edge rather than the centre sits at the origin. For
				// example, Left with a width of 4 gives centerX 2 and a box from x = 0 to 4.
				switch (paramSet.AlignX)
				{
					case VAlignmentX.Left:
						centerX = paramSet.Width / 2;
						break;
					case VAlignmentX.Center:
						break;
					case VAlignmentX.Right:
						centerX = -paramSet.Width / 2;
						break;
				}
				switch (paramSet.AlignY)
				{
					case VAlignmentY.Bottom:
						centerY = paramSet.Height / 2;
						break;
					case VAlignmentY.Center:
						break;
					case VAlignmentY.Top:
						centerY = -paramSet.Height / 2;
						break;
				}

				// Uses the full ellipse rectangle regardless of the angles or the hole.
				bbc1 = new Vector3((-paramSet.Width / 2) + centerX, (-paramSet.Height / 2) + centerY, 0);
				bbc2 = new Vector3((paramSet.Width / 2) + centerX, (paramSet.Height / 2) + centerY, 0);

				//if erasedSegmUp is zero, it is not necessary to think about angle1
				//we just draw a circle
				if (paramSet.Angle1 > paramSet.Angle2)
				{
					countIndex = 2;
					angle1Init = paramSet.Angle1;
					partUp = false;
					erasedSegments = erasedDwn;
					erasedUp = 0;
					paramSet.Angle1 = 0;
				}

				// vertex arrays
				CustomVertex.PositionNormal[] vPosNorm = null;
				CustomVertex.PositionNormalTextured[] vPosNormTexed = null;
				
				// The vertex format must match the texture flag passed to GenerateMesh.
				if (paramSet.Texturable == TextureMode.None)
					vPosNorm = new CustomVertex.PositionNormal[paramSet.NumVerts];
				else
					vPosNormTexed = new CustomVertex.PositionNormalTextured[paramSet.NumVerts];

				// fill arrays
				for (int pass = 1; pass <= countIndex; pass++)
				{
				if (paramSet.Texturable != TextureMode.None)
				{
					if (paramSet.Texturable == TextureMode.Wrap)
					{
						if (paramSet.RingRadius == 0)
						{
							//Center: add verts of the core (same vert x times)
							for (i = erasedDwn; i < skippedSegments - erasedUp; i++)
							{
								// Centre duplicates get their own U, one per fan triangle, and V =
								// 1.
								vPosNormTexed[i - erasedDwn + indexOffset] = new CustomVertex.PositionNormalTextured(centerX, centerY, 0, 0, 0, -1, i / (float)(skippedSegments - 1), 1);
							}
							k = skippedSegments - erasedSegments;
							ringSegments = ringSegments - 1;
							radius = 1;
						}

						// The net result is R+1 rings without a hole and R+2 rings with one.
						ringSegments = ringSegments + 1;
						//to know, if we are about to make a segment which is not skipped
						int savedSegments = skippedSegments;
						int wrapCount = paramSet.TessLevelRing + 1;
						// V is 1 - (i+switcher)/(R+1). With a hole, V runs from 1 on the inner
						// ring to 0 on the outer ring. Without one, the first ring starts below 1
						// because the centre already holds V = 1.
						int switcher = 1;
						if (paramSet.RingRadius != 0)
						{
							switcher = 0;
						}

						skippedSegments = skippedSegments - erasedUp;
						// Wrap always writes the vertex that closes the last whole segment. On a
						// full circle this is j = N with U = 1, so the seam is not shared with the
						// U = 0 vertex.
						if (!partUp) skippedSegments++;

						// A partial cut at the end skips one more segment, and the intersection
						// vertex written first takes its place.
						if (paramSet.Angle2 != two_pi && partDwn) erasedDwn = erasedDwn + 1;


						for (i = 0; i < ringSegments; i++)
						{
							float w = 1.0f - ((i + switcher) / (float)wrapCount);

							float kk = radius + Core * i;
							if (paramSet.Angle2 != two_pi && partDwn)
							{
								// The cut vertex is where the ray at Angle2 meets the chord
								// between the vertices on either side of it. It is computed around
								// the origin and then shifted by the alignment.
								Vector2 vHitP1 = new Vector2(kk * radius_x * (float)Math.Cos(two_pi - ((erasedDwn - 1) * deltaPhi)), kk * radius_y * (float)Math.Sin(two_pi - ((erasedDwn - 1) * deltaPhi)));
								Vector2 vHitP2 = new Vector2(kk * radius_x * (float)Math.Cos(two_pi - ((erasedDwn) * deltaPhi)), kk * radius_y * (float)Math.Sin(two_pi - ((erasedDwn) * deltaPhi)));
								Vector2 vHitP = new Vector2();
								LineIntersect.GetIntersection2D(new Vector2(0, 0), paramSet.Angle2, vHitP1, vHitP2, out vHitP);
								vPosNormTexed[k + indexOffset] = new CustomVertex.PositionNormalTextured(vHitP.X + centerX, vHitP.Y + centerY, 0, 0, 0, -1, (float)(1.0d - (paramSet.Angle2 / two_pi)), w);
								k = k + 1;
							}

							for (j = erasedDwn; j < skippedSegments; j++)
							{
								vPosNormTexed[j + k + indexOffset - erasedDwn] = new CustomVertex.PositionNormalTextured(
																		   kk * radius_x * (float)Math.Cos(two_pi - j * deltaPhi) + centerX,
																		   kk * radius_y * (float)Math.Sin(two_pi - j * deltaPhi) + centerY,
																		   0,
																		   0, 0, -1,
																		   j / (float)savedSegments,
																		   w);
							}

							// A partial cut at the start adds an intersection vertex on the chord
							// that crosses Angle1, after the last whole vertex.
							if (paramSet.Angle1 != 0 && partUp)
							{
								Vector2 vHitP1 = new Vector2(kk * radius_x * (float)Math.Cos(two_pi - ((j - 1) * deltaPhi)),
																											 kk * radius_y * (float)Math.Sin(two_pi - ((j - 1) * deltaPhi)));
								Vector2 vHitP2 = new Vector2(kk * radius_x * (float)Math.Cos(two_pi - ((j) * deltaPhi)),
																											 kk * radius_y * (float)Math.Sin(two_pi - ((j) * deltaPhi)));
								Vector2 vHitP = new Vector2();
								LineIntersect.GetIntersection2D(new Vector2(0, 0), paramSet.Angle1, vHitP1, vHitP2, out vHitP);
								vPosNormTexed[j + k + indexOffset - erasedDwn] = new CustomVertex.PositionNormalTextured(
																			vHitP.X + centerX, vHitP.Y + centerY, 0, 0, 0, -1,
																			(float)(1.0d - (paramSet.Angle1 / two_pi)),
																			w);
								// k advances by the number of vertices written in this ring,
								// including the cut vertex.
								k = k + skippedSegments + 1 - erasedDwn;
							}
							else

								k = k + skippedSegments - erasedDwn;
						}//for (i = 0; i < ringSegments; i++)
					}
					else //typ 1
					{
						float x = 0;
						float y = 0;

						if (paramSet.RingRadius == 0)
						{
							//1Center: add verts of the core (same vert x times)
							for (i = 0; i < skippedSegments - erasedSegments; i++)
							{
								// Centre duplicates all map to the middle of the texture.
								vPosNormTexed[i + indexOffset] = new CustomVertex.PositionNormalTextured(centerX, centerY, 0, 0, 0, -1, 0.5f, 0.5f);
							}
							k = skippedSegments - erasedSegments;
							ringSegments = ringSegments - 1;
							radius = 1;
						}

						ringSegments = ringSegments + 1;

						skippedSegments = skippedSegments - erasedUp;
						// Unlike Wrap, the closing vertex is added only when a whole-segment start
						// cut exists; the other closures are handled after the loop.
						if (paramSet.Angle1 != 0 && !partUp) skippedSegments++;
						if (paramSet.Angle2 != two_pi && partDwn) erasedDwn = erasedDwn + 1;

						for (i = 0; i < ringSegments; i++)
						{
							float kk = radius + Core * i;
							if (paramSet.Angle2 != two_pi && partDwn)
							{

								Vector2 vHitP1 = new Vector2(kk * radius_x * (float)Math.Cos(two_pi - ((erasedDwn - 1) * deltaPhi)), kk * radius_y * (float)Math.Sin(two_pi - ((erasedDwn - 1) * deltaPhi)));
								Vector2 vHitP2 = new Vector2(kk * radius_x * (float)Math.Cos(two_pi - ((erasedDwn) * deltaPhi)), kk * radius_y * (float)Math.Sin(two_pi - ((erasedDwn) * deltaPhi)));
								Vector2 vHitP = new Vector2();
								LineIntersect.GetIntersection2D(new Vector2(0, 0), paramSet.Angle2, vHitP1, vHitP2, out vHitP);
								// Flat UVs use the position before the alignment shift. For
								// example, a point at (Width/2, 0) gets U = 1 and V = 0.5.
								vPosNormTexed[k + indexOffset] = new CustomVertex.PositionNormalTextured(vHitP.X + centerX, vHitP.Y + centerY, 0, 0, 0, -1,
																		   (vHitP.X / paramSet.Width) + 0.5f, 0.5f - (vHitP.Y / paramSet.Height));
								k = k + 1;
							}

							for (int joff = erasedDwn; joff < skippedSegments; joff++)
							{
								x = kk * radius_x * (float)Math.Cos(two_pi - joff * deltaPhi);
								y = kk * radius_y * (float)Math.Sin(two_pi - joff * deltaPhi);
								vPosNormTexed[joff + k + indexOffset - erasedDwn] = new CustomVertex.PositionNormalTextured(x + centerX, y + centerY, 0, 0, 0, -1,
																				   x / paramSet.Width + 0.5f, 0.5f - y / paramSet.Height);
							}

							if (paramSet.Angle1 != 0 && partUp)
							{
								Vector2 vHitP1 = new Vector2(kk * radius_x * (float)Math.Cos(two_pi - ((skippedSegments - 1) * deltaPhi)),
																											 kk * radius_y * (float)Math.Sin(two_pi - ((skippedSegments - 1) * deltaPhi)));
								Vector2 vHitP2 = new Vector2(kk * radius_x * (float)Math.Cos(two_pi - ((skippedSegments) * deltaPhi)),
																											 kk * radius_y * (float)Math.Sin(two_pi - ((skippedSegments) * deltaPhi)));
								Vector2 vHitP = new Vector2();
								LineIntersect.GetIntersection2D(new Vector2(0, 0), paramSet.Angle1, vHitP1, vHitP2, out vHitP);
								vPosNormTexed[skippedSegments + k + indexOffset - erasedDwn] = new CustomVertex.PositionNormalTextured(
																			vHitP.X + centerX, vHitP.Y + centerY, 0, 0, 0, -1,
																			vHitP.X / paramSet.Width + 0.5f, 0.5f - vHitP.Y / paramSet.Height);
								k = k + skippedSegments + 1 - erasedDwn;
							}
							else
							{
								// An arc that starts at 0 but is not full ends with the vertex at
								// angle 0, index skippedSegments.
								if (paramSet.Angle2 != two_pi && paramSet.Angle1 == 0)
								{
									x = kk * radius_x * (float)Math.Cos(two_pi - (skippedSegments * deltaPhi));
									y = kk * radius_y * (float)Math.Sin(two_pi - (skippedSegments * deltaPhi));
									vPosNormTexed[skippedSegments + k + indexOffset - erasedDwn] = new CustomVertex.PositionNormalTextured(x + centerX, y + centerY, 0, 0, 0, -1,
																					   x / paramSet.Width + 0.5f, 0.5f - y / paramSet.Height);
									k = k + skippedSegments + 1 - erasedDwn;
								}
								else
								{
									if (paramSet.Angle1 == 0)
									{
										// On a full circle the closing slot copies the first
										// vertex of the ring.
										vPosNormTexed[k + skippedSegments + indexOffset - erasedDwn] = vPosNormTexed[k + indexOffset];
										k = k + skippedSegments + 1 - erasedDwn;
									}
									else
										k = k + skippedSegments - erasedDwn;
								}
							}
						}//for (i = 0; i < ringSegments; i++)
					}//end else typ 1
				}// if (typ != 0)
				else
					{
						//nur normals
						if (paramSet.RingRadius == 0)
						{
							//Center: add verts of the core (same vert x times)
							for (i = 0; i < skippedSegments - erasedSegments; i++)
							{
								// Same layout as the Flat branch, with positions and normals only.
								vPosNorm[i + indexOffset] = new CustomVertex.PositionNormal(centerX, centerY, 0, 0, 0, -1);
							}
							k = skippedSegments - erasedSegments;
							ringSegments = ringSegments - 1;
							radius = 1;
						}

						ringSegments = ringSegments + 1;

						skippedSegments = skippedSegments - erasedUp;
						if (paramSet.Angle1 != 0 && !partUp) skippedSegments++;
						if (paramSet.Angle2 != two_pi && partDwn) erasedDwn = erasedDwn + 1;

						for (i = 0; i < ringSegments; i++)
						{
							float kk = radius + Core * i;
							if (paramSet.Angle2 != two_pi && partDwn)
							{

								Vector2 vHitP1 = new Vector2(kk * radius_x * (float)Math.Cos(two_pi - ((erasedDwn - 1) * deltaPhi)), kk * radius_y * (float)Math.Sin(two_pi - ((erasedDwn - 1) * deltaPhi)));
								Vector2 vHitP2 = new Vector2(kk * radius_x * (float)Math.Cos(two_pi - ((erasedDwn) * deltaPhi)), kk * radius_y * (float)Math.Sin(two_pi - ((erasedDwn) * deltaPhi)));
								Vector2 vHitP = new Vector2();
								LineIntersect.GetIntersection2D(new Vector2(0, 0), paramSet.Angle2, vHitP1, vHitP2, out vHitP);
								vPosNorm[k+indexOffset ] = new CustomVertex.PositionNormal(vHitP.X + centerX, vHitP.Y + centerY, 0, 0, 0, -1);
								k = k + 1;
							}
							for (int joff =erasedDwn; joff < skippedSegments; joff++)
							{
								vPosNorm[joff + k + indexOffset-erasedDwn] = new CustomVertex.PositionNormal(
																		   kk * radius_x * (float)Math.Cos(two_pi - joff * deltaPhi) + centerX,
																		   kk * radius_y * (float)Math.Sin(two_pi - joff * deltaPhi) + centerY,
																		   0, 0, 0, -1);
							}

							if (paramSet.Angle1 != 0 && partUp)
							{
								Vector2 vHitP1 = new Vector2(kk * radius_x * (float)Math.Cos(two_pi - ((skippedSegments - 1) * deltaPhi)),
																											 kk * radius_y * (float)Math.Sin(two_pi - ((skippedSegments - 1) * deltaPhi)));
								Vector2 vHitP2 = new Vector2(kk * radius_x * (float)Math.Cos(two_pi - ((skippedSegments) * deltaPhi)),
																											 kk * radius_y * (float)Math.Sin(two_pi - ((skippedSegments) * deltaPhi)));
								Vector2 vHitP = new Vector2();
								LineIntersect.GetIntersection2D(new Vector2(0, 0), paramSet.Angle1, vHitP1, vHitP2, out vHitP);
								vPosNorm[skippedSegments + k + indexOffset-erasedDwn] = new CustomVertex.PositionNormal(vHitP.X + centerX, vHitP.Y + centerY, 0, 0, 0, -1);
								k = k + skippedSegments + 1 - erasedDwn;
							}
							else
							{
								if (paramSet.Angle2 != two_pi && paramSet.Angle1 == 0)
								{
									vPosNorm[skippedSegments + k + indexOffset-erasedDwn] = new CustomVertex.PositionNormal(
																			   kk * radius_x * (float)Math.Cos(two_pi - skippedSegments * deltaPhi) + centerX,
																			   kk * radius_y * (float)Math.Sin(two_pi - skippedSegments * deltaPhi) + centerY,
																			   0, 0, 0, -1);
									k = k + skippedSegments + 1 - erasedDwn;
								}
								else
								{
									if (paramSet.Angle1 == 0)
									{
										vPosNorm[k + skippedSegments+indexOffset-erasedDwn] = vPosNorm[k+indexOffset];
										k = k + skippedSegments + 1 - erasedDwn;
									}
									else
										k = k + skippedSegments - erasedDwn;
								}
							}
						}//for (i = 0; i < ringSegments; i++)
					}
					//first we do the first 1 - x verts degree,
					//we are back to start, so it is important to reset
					indexOffset = paramSet.vertsPassOffset;
					// Sets up pass two from the original start up to 2π, with only the Up erasure
					// and no partial end cut.
					k = 0;
					paramSet.Angle1 = angle1Init;
					paramSet.Angle2 = two_pi;
					erasedUp = paramSet.erasedSegmUp;
					erasedDwn = 0;
					erasedSegments = erasedUp;
					partUp = paramSet.partialSegmUp;
					partDwn = false;
					skippedSegments = paramSet.TessLevelSegm + 3;
					ringSegments = paramSet.TessLevelRing + 1;
				}// for (int pass = 1; pass <= countIndex; pass++)

				// Uploads whichever array matches the vertex format.
				if (paramSet.Texturable == TextureMode.None)
					CustomVertex.SetData(vb, vPosNorm, LockFlags.None);
				else
					CustomVertex.SetData(vb, vPosNormTexed, LockFlags.None);
			}

			/// <summary>
			/// Writes triangle indices in the same ring layout as FillVertexBuffer. Each ring row
			/// has skippedSegments+1 vertices. In the two-pass case the second pass begins at
			/// facePassOffset with its vertices offset by vertsPassOffset.
			/// </summary>
			private void FillIndexBuffer(IndexBuffer ib, ParameterSet paramSet)
			{
				if (paramSet.NumFaces == 0)
					return;
				int i, j;
				// Faces per row: N minus all erased segments.
				int skippedSegments = paramSet.TessLevelSegm + 3 - (paramSet.erasedSegmUp+paramSet.erasedSegmDwn);
				int ringSegments = paramSet.TessLevelRing + 1;
				int counter = 0;
				int k = 0;
				int rowOffset = 0;
				int countIndex = 1;
				int indexOffset = 0;
				// Templates for s = skippedSegments. The fan triangle i joins centre duplicate i
				// with ring vertices s+i and s+i+1. The quad j joins s+j, 2s+1+j, 2s+2+j and s+j,
				// 2s+2+j, s+1+j, which are two rings of s+1 vertices each.
				ushort[] kl_in = { 0, (ushort)skippedSegments, (ushort)(skippedSegments + 1) };
				ushort[] quad_in = { (ushort)skippedSegments, (ushort)((skippedSegments + 1) * 2 - 1), (ushort)((skippedSegments + 1) * 2),
								   (ushort)skippedSegments, (ushort)((skippedSegments + 1) * 2), (ushort)(skippedSegments + 1)};
				ushort[] indices = new ushort[paramSet.NumFaces * 3];

				// In the wrapped case pass one covers 0..Angle2 and so loses only the Dwn
				// segments.
				if (paramSet.Angle1 > paramSet.Angle2)
				{
					countIndex = 2;
					skippedSegments = paramSet.TessLevelSegm + 3 - paramSet.erasedSegmDwn;
					kl_in = new ushort[]{ 0, (ushort)skippedSegments, (ushort)(skippedSegments + 1) };
					quad_in = new ushort[]{(ushort)skippedSegments, (ushort)((skippedSegments + 1) * 2 - 1), (ushort)((skippedSegments + 1) * 2),
								   (ushort)skippedSegments, (ushort)((skippedSegments + 1) * 2), (ushort)(skippedSegments + 1)};
				}

				for (int l = 1; l <= countIndex; l++)
				{ 
				//Core 
				if (paramSet.RingRadius == 0)
				{

					// The fan uses the s centre duplicates at the start of the pass.
					for (i = 0; i < skippedSegments; i++)
					{
							indices[i*3 + counter] = (ushort)(kl_in[0] + i + indexOffset);
							indices[i*3 + 1 + counter] = (ushort)(kl_in[1] + i + indexOffset);
							indices[i*3 + 2 + counter] = (ushort)(kl_in[2] + i+indexOffset);
					}
					k = skippedSegments * 3;
				}
				else
				{
					// With a hole there are no centre vertices, so the templates shift down by s
					// to start at the first ring, and one more row of quads is drawn.
					ringSegments = ringSegments + 1;
					for (j = 0; j < 6; j++)
					{
						quad_in[j] -= (ushort)skippedSegments;
					}
				}

				int max, n;
				// Row i joins ring i-1 to ring i, which is offset by rowOffset.
				for (i = 1; i < ringSegments; i++)
				{
					for (j = 0; j < skippedSegments; j++)
					{
						n = (j + rowOffset + indexOffset);
						max = (k + counter);
						indices[max] = (ushort)(quad_in[0]+n);
						indices[max+1] = (ushort)(quad_in[1]+n);
						indices[max+2] = (ushort)(quad_in[2]+n);
						indices[max+3] = (ushort)(quad_in[3]+n);
						indices[max+4] = (ushort)(quad_in[4]+n);
						indices[max+5] = (ushort)(quad_in[5]+n);
						k = k + 6;
					}
					// The next row begins one full ring further on, s+1 vertices.
					rowOffset = rowOffset + (skippedSegments + 1);
				}
				// Pass two writes after pass one's faces, reads vertices after pass one's vertices
				// and loses only the Up segments.
				counter = paramSet.facePassOffset * 3;
				k = 0;
				rowOffset = 0;
				indexOffset = paramSet.vertsPassOffset;
				skippedSegments = paramSet.TessLevelSegm + 3 - (paramSet.erasedSegmUp);
				ringSegments = paramSet.TessLevelRing + 1;
				kl_in = new ushort[]{ 0, (ushort)skippedSegments, (ushort)(skippedSegments + 1) };
				quad_in = new ushort[]{(ushort)skippedSegments, (ushort)((skippedSegments + 1) * 2 - 1), (ushort)((skippedSegments + 1) * 2),
								   (ushort)skippedSegments, (ushort)((skippedSegments + 1) * 2), (ushort)(skippedSegments + 1)};
				}
				// Uploads all indices at once after both passes.
				CustomVertex.SetData(ib, indices, LockFlags.None);
			}

			#endregion
		}

#pragma warning restore 1591
	}
}
