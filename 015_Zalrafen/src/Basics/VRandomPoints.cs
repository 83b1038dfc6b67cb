/*
 * Defines a geometry node whose radius, hole percentage, hull shape, point count and seed are
 * network inputs, persists them in a fixed order, and asks the renderer's resource manager for a
 * point-list primitive. The nested ParameterSet clamps raw values into the form the shared RG
 * generator expects. RG either refills the vertex buffer of a reused primitive or builds a new
 * one. Geometry is produced only for the None vertex type, and IManagedCategories fixes the order
 * and default collapsed state of the property categories.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using System;
using Zalrafen.Kernel.IO;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel.Gfx;
using Microsoft.DirectX.Direct3D;

namespace Zalrafen.Basics
{
	/// <summary>
	/// 3D geometry of randomly placed points inside a hull.
	/// </summary>
	[Category("Geometry"), Sort(90), EditorBrowsable(EditorBrowsableState.Advanced)]
	[VToolBoxItem("Random Points", "Points*", "Icons.Points.png", "Zalrafen.Nodes.Design"), ClassIcon("Icons.RandomPoints.png", "Zalrafen.Nodes.Design")]
	public partial class VRandomPoints : VMeshBase, IManagedCategories
	{
		public enum Hull
		{
			Circle		= 1,
			Rectangle	= 2,
			Cylinder    = 3,
			Cube        = 4,
			Sphere      = 5,
		}

		protected VSingle _Radius, _Hole;
		protected VInt32  _HullGeometry;
		protected VInt32  _Points;
		protected VInt32  _Seed;
		private ParameterSet ps;

		#region Property Wrappers
		/// <summary>
		/// Gets/Sets the radius of the hull.
		/// </summary>
		[DefaultValue(1f), Category("Size"), MinMax(0f), Sort(1)]
		public float Radius
		{
			get { return _Radius.Value; }
			set { _Radius.SetValue(value); }
		}

		/// <summary>
		/// Gets/Sets the inner fraction to be hollow.
		/// </summary>
		[DefaultValue(0f), Category("Size"), MinMax(0f, 100f, 1f)]
		[Sort(2)]
		[Percentage]
		public float Hole
		{
			get { return _Hole.Value; }
			set { _Hole.SetValue(value); }
		}

		/// <summary>
		/// Gets/Sets the hull type (geometry wrapper).
		/// </summary>
		[DefaultValue(Hull.Rectangle), Category("Hull")]
		public Hull HullGeometry
		{
			get { return (Hull)_HullGeometry.Value; }
			set { _HullGeometry.SetValue((int)value); }
		}

		/// <summary>
		/// Gets/Sets the number of points.
		/// </summary>
		[DefaultValue(100), Category("Points"), MinMax(0, 65535, 1)]
		public int Points
		{
			get { return _Points.Value; }
			set { _Points.SetValue(value); }
		}

		/// <summary>
		/// Gets/Sets the seed used, depends on this value follows selected hull type.
		/// </summary>
		[DefaultValue(0), Category("Seed")]
		public int Seed
		{
			get { return _Seed.Value; }
			set { _Seed.SetValue(value); }
		}
		#endregion

		public VRandomPoints(VSite site, string name)
			: base(site, name)
		{
			_Radius			= new VSingle(Groups.NETWORK_INPUT, this, 1f);
			_Hole			= new VSingle(Groups.NETWORK_INPUT, this, 0f);
			_HullGeometry	= new VInt32(Groups.NETWORK_INPUT, this, (int)Hull.Rectangle);
			_Points			= new VInt32(Groups.NETWORK_INPUT, this, 100);
			_Seed			= new VInt32(Groups.NETWORK_INPUT, this, 0);
			_Radius.Favored  = true;
			_Points.Favored  = true;
		}

		#region Serialize / Deserialize
		/// <summary>
		/// Serializes content.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			// The version is written before the fields, and Deserialize reads them back in exactly
			// this order, so adding, removing or reordering a field must change both methods
			// together.
			serializer.WriteVersion(1);
			serializer.Write(_Radius);
			serializer.Write(_Hole);
			serializer.Write(_HullGeometry);
			serializer.Write(_Points);
			serializer.Write(_Seed);
		}

		/// <summary>
		/// De-serializes content.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			// Each input object is replaced in the order Serialize wrote them; a cast throws
			// InvalidCastException if the stream holds another type at that position.
			deserializer.ReadVersion(1);
			_Radius			= (VSingle)deserializer.ReadObject();
			_Hole			= (VSingle)deserializer.ReadObject();
			_HullGeometry	= (VInt32)deserializer.ReadObject();
			_Points			= (VInt32)deserializer.ReadObject();
			_Seed			= (VInt32)deserializer.ReadObject();
		}
		#endregion
		#region GetGeometry 
		protected override VResGeometry GetGeometryUnchecked(VRenderer renderer, VDevice device, VResGeometry oldGeometry, VVertexType vertexType)
		{
			// Any other vertex type yields null, so callers that need normals or texture
			// coordinates get no geometry here; for None the ps field and the shared generator go
			// to the resource manager together with oldGeometry.
			if (vertexType == VVertexType.None)
			{
				return renderer.ResourceManager.GetResource(this, oldGeometry, RG.SINGLETON, ps, device);
			}
			else
			{
				return null; // This geometry supports None only!
			}
		}
		#endregion

		#region ParameterSet
		public struct ParameterSet
		{
			public float	Radius;
			public float	InnerRadius;
			public int		NumVerts;
			public Hull		GeomHull;
            public int      Seed;

			/// <summary>
			/// Construct a ready to use parameterset for VGeometry-resource generator.
			/// </summary>
			public ParameterSet(float radius, float innerRadius, int numVerts, Hull hull, int seed)
			{
				// A negative radius becomes 0.
				if (radius < 0f)
				{
					Radius = 0f;
				} 
				else
				{
					Radius = radius;
				}

				// Hole arrives as a percentage, is clamped to 0..100, then turned into an absolute
				// inner radius, e.g. radius 2 and hole 25 give 2 * 25 / 100 = 0.5.
				if (innerRadius < 0)
				{
					innerRadius = 0;
				}
				else if (innerRadius > 100)
				{
					innerRadius = 100;
				}
				InnerRadius = (Radius * innerRadius) / 100f;

				// Negative counts become 0, which makes RG skip the vertex buffer; counts above
				// 65535 throw after the other fields are set, e.g. 70000 raises ArgumentException.
				if (numVerts < 0)
				{
					NumVerts = 0;
				}
				else
				{
					NumVerts = numVerts;
				}

				GeomHull	= hull;
				Seed		= seed;

				if (NumVerts > 65535)
				{
					throw new ArgumentException("Number of vertex for requested geometry exceeds ushort range!");
				}
			}
		}
		#endregion

		#region RG (Resource generator)
		/// <summary>
		/// Random points resource generator class.
		/// </summary>
		public partial class RG : IResourceGenerator
		{
			private RG()
			{
			}

			/// <summary>
			/// Generate or reuse a VResource for these random points.
			/// </summary>
			public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
			{
                ParameterSet ps = (ParameterSet)parameterSet;

                // Points carry only a position, and this stride converts a buffer's byte size into
                // a vertex count below.
                VertexFormats fvf = VertexFormats.Position;
                int vertexSize = CustomVertex.PositionOnly.StrideSize;

                VertexBuffer vb = null;
                Vector3 bMin = Vector3.Empty;
                Vector3 bMax = Vector3.Empty;

                // With zero points no buffer is touched: vb stays null, both bounds stay
                // Vector3.Empty, and a primitive with zero points is still built or updated.
                if (ps.NumVerts > 0)
                {
                    if (reuse != null)
                    {
                        vb = ((VResPrimitive)reuse).VertexBuffer;
                    }

                    // The reused buffer is kept only with the same format and room for NumVerts
                    // vertices, e.g. a 1200-byte buffer at a 12-byte stride holds 100 points and
                    // is replaced when 101 are requested.
                    if (vb == null ||
                        vb.Description.VertexFormat != fvf ||
                        vb.Description.Size / vertexSize < ps.NumVerts)
                    {
                        vb = new VertexBuffer(typeof(CustomVertex.PositionOnly), ps.NumVerts, device.Device, Usage.WriteOnly, fvf, Pool.Managed);
                    }

                    // Writes the positions and reports the bounding box passed to the primitive.
                    FillVertexBuffer(vb, ps, out bMin, out bMax);
                }

                // Make new/edit reuse
                if (reuse != null)
                {
                    ((VResPrimitive)reuse).SetPrimitive(
                        vb,
                        fvf,    // Vertex format
                        null,   // Index buffer
                        PrimitiveType.PointList,
                        ps.NumVerts, // Number of primitives
                        0,      // Start index
                        bMin, bMax);
                    // SetPrimitive has already swapped in the buffer, a point list with one
                    // primitive per point and no index buffer, so the same object is returned.
                    return reuse;
                }
                else
                {
                    return new VResPrimitive(
                        manager,
                        device,
                        vb,
                        fvf,
                        null,
                        PrimitiveType.PointList,
                        ps.NumVerts,
                        0,
                        bMin, bMax);
                }
			}

			/// <summary>
			/// The private constructor and this static instance give one shared generator, which
			/// GetGeometryUnchecked hands to the resource manager.
			/// </summary>
			public static readonly RG SINGLETON = new RG();
		}
		#endregion

		#region IManagedCategories Members

		public bool CanSort
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// GetSortedCats returns this array itself as the category order, and GetDefaultCollapsed
		/// returns COLLAPSED the same way.
		/// </summary>
		static readonly string[] SORTED = new string[]
		{
			"Size",
			"Hull",
			"Points",
			"Seed",
			"Tester"
		};
		static readonly string[] COLLAPSED = new string[]
		{
			"Tester"
		};
		public string[] GetDefaultCollapsed()
		{
			return COLLAPSED;
		}

		public string[] GetSortedCats()
		{
			return SORTED;
		}
		#endregion

		#region MeshBase
		protected override PrimitiveType GetPrimitiveType(out int numPrimitives)
		{
			// One point-list primitive per point; the count is the raw input value, not the
			// clamped count from ParameterSet.
			numPrimitives = _Points.Value;
			return PrimitiveType.PointList;
		} 
		#endregion
	}
}
