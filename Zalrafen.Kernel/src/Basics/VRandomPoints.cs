/*
 * Builds a point-cloud mesh of randomly placed vertices inside a rectangle, cube, circle, cylinder
 * or sphere of a given radius, with an optional centered hole sized as a percentage of that
 * radius. Radius, hole, hull shape, point count and seed are stored as values in BGroup.A. When
 * that group is validated, ValidateComponent2 clamps them into a ParameterSet kept in ps.
 * GetGeometryUnchecked passes ps and the RG singleton to the resource manager, and
 * RG.GenerateResource fills a static point-list vertex buffer and a bounding box. Rendering
 * switches to point fill mode and turns off thick lines, then restores both afterwards.
 */
using SlimDX;
using System;
using System.ComponentModel;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.IO;
using static Zalrafen.Kernel.Tools.PerfMon;

using System.Runtime.Serialization;
using static Zalrafen.Kernel.Tools.RandomMurMur;
using Vector3 = SlimDX.Vector3;


namespace Zalrafen.Basics
{
    [MetaData]
    public class VRandomPoints : VMeshBase, Zalrafen.Kernel.CModel.IManagedCategories
    {
        /// <summary>
        /// Creates all five values in BGroup.A, so any change to them makes ValidateComponent2
        /// rebuild ps. The initial values match the DefaultValue attributes on the properties.
        /// </summary>
        public VRandomPoints(VSite site, string name)
            : base(site, name)
        {
            _Radius = new VSingle(BGroup.A, this, 1);
            _Hole = new VSingle(BGroup.A, this, 0);
            _HullGeometry = new VInt32(BGroup.A, this, (int)Hull.Rectangle);
            _Points = new VInt32(BGroup.A, this, 100);
            _Seed = new VInt32(BGroup.A, this, 0);

            // Radius, Points, Hole and HullGeometry are marked Favored. Seed is not.
            _Radius.Favored = true;
            _Points.Favored = true;
            _Hole.Favored = true;
            _HullGeometry.Favored = true;
        }

        protected VSingle _Radius;
        [VCategory("Size")]
        [DefaultValue(1f)]
        [MinMax(0.0f)]
        [Sort(1, 0)]
        public float Radius
        {
            get { return _Radius.Value; }
            set { _Radius.SetValue(value); }
        }

        /// <summary>
        /// Backing value for Hole, a percentage of Radius from 0 to 100. It becomes an absolute
        /// inner radius only inside ParameterSet.
        /// </summary>
        protected VSingle _Hole;
        [VCategory("Size")]
        [Percentage]
        [DefaultValue(0f)]
        [MinMax(0f, 100f, 1f)]
        [Sort(2, 0)]
        public float Hole
        {
            get { return _Hole.Value; }
            set { _Hole.SetValue(value); }
        }

        /// <summary>
        /// The Hull enum is stored as an int value, so the property getter and setter cast it each
        /// way.
        /// </summary>
        protected VInt32 _HullGeometry;
        [VCategory("Hull")]
        [DefaultValue(Zalrafen.Kernel.Gfx.Hull.Rectangle)]
        public Hull HullGeometry
        {
            get { return (Hull)_HullGeometry.Value; }
            set { _HullGeometry.SetValue((int)value); }
        }


        protected VInt32 _Points;
        [VCategory("Points")]
        [DefaultValue(100)]
        [MinMax(0, 65535, 1)]
        public int Points
        {
            get { return _Points.Value; }
            set { _Points.SetValue(value); }
        }

        /// <summary>
        /// Zero means no fixed seed: ValidateComponent2 then takes the renderer's frame counter and
        /// sets FullRandom, so the cloud changes per frame instead of repeating.
        /// </summary>
        protected VInt32 _Seed;
        [VCategory("Seed")]
        [DefaultValue(0)]
        public int Seed
        {
            get { return _Seed.Value; }
            set { _Seed.SetValue(value); }
        }


        #region Serialization

        /// <summary>
        /// Reads the base state first and then the five values in the same order Serialize writes
        /// them. Reordering either method breaks existing streams unless the version number changes
        /// as well.
        /// </summary>
        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);
            _Radius = (VSingle)deserializer.ReadObject();
            _Hole = (VSingle)deserializer.ReadObject();
            _HullGeometry = (VInt32)deserializer.ReadObject();
            _Points = (VInt32)deserializer.ReadObject();
            _Seed = (VInt32)deserializer.ReadObject();
        }

        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);
            serializer.Write(_Radius);
            serializer.Write(_Hole);
            serializer.Write(_HullGeometry);
            serializer.Write(_Points);
            serializer.Write(_Seed);
        }

        #endregion


        #region ParameterSet

        /// <summary>
        /// Clamped, resolved inputs for one generation run. It is passed as the parameter set to
        /// the resource manager, and Equals compares all six fields.
        /// </summary>
        public struct ParameterSet : IResourcePSName
        {
            public float Radius;
            /// <summary>
            /// Absolute inner radius (Radius times the hole percentage / 100), not the percentage
            /// itself.
            /// </summary>
            public float InnerRadius;
            public int NumVerts;
            public Hull GeomHull;
            public ulong Seed;
            public bool FullRandom;

            /// <summary>
            /// Negative radius and point counts clamp to zero, and the hole percentage clamps to
            /// 0..100 before it is scaled. Example: radius 2 with hole 25 gives InnerRadius 0.5. A
            /// count above 65535 throws instead of clamping, so callers clamp first, as
            /// ValidateComponent2 does.
            /// </summary>
            public ParameterSet(float radius, float innerRadius, int numVerts, Hull hull, ulong seed, bool fullRandom)
            {
                if (radius < 0)
                    this.Radius = 0;
                else
                    this.Radius = radius;

                if (innerRadius < 0)
                    innerRadius = 0;
                else if (innerRadius > 100)
                    innerRadius = 100;

                this.InnerRadius = Radius * innerRadius / 100.0f;

                if (numVerts < 0)
                    this.NumVerts = 0;
                else
                    this.NumVerts = numVerts;

                this.GeomHull = hull;
                this.Seed = seed;
                this.FullRandom = fullRandom;

                if (NumVerts > 0xffff)
                    throw new ArgumentException(SR.E20274);
            }

            public override bool Equals(object obj)
            {
                if (!(obj is ParameterSet))
                    return false;

                ParameterSet g = (ParameterSet)obj;
                return g.Radius == Radius &&
                    g.InnerRadius == InnerRadius &&
                    g.NumVerts == NumVerts &&
                    g.GeomHull == GeomHull &&
                    g.FullRandom == FullRandom &&
                    g.Seed == Seed;
            }

            /// <summary>
            /// Uses only Radius, NumVerts and InnerRadius, all of which Equals also compares, so
            /// equal sets hash equally. Example: Radius 1, NumVerts 100, InnerRadius 0.5 gives 200
            /// + 500 = 700.
            /// </summary>
            public override int GetHashCode()
            {
                return
                    (int)(Radius * 100 + NumVerts) +
                    ((int)(InnerRadius * 1000));
            }

            [Localizable(false)]
            public string GetResourcePSName()
            {
                // Example: a rectangle of radius 1 with 100 points yields "Random Points Rectangle
                // 1 x 100".
                return string.Format("Random Points {0} {1} x {2}", GeomHull.ToString(), Radius, NumVerts);
            }
        }


        #endregion


        #region ResourceGenerator

        /// <summary>
        /// Stateless generator used through the SINGLETON instance. The private constructor keeps
        /// callers on that shared instance.
        /// </summary>
        public class RG : IResourceGenerator
        {
            public static readonly RG SINGLETON = new RG();

            RG() { }

            /// <summary>
            /// Reuses the given resource when it is a VResPrimitive and creates one otherwise. With
            /// zero points it clears the geometry and sets the still-empty bounding box. Any
            /// exception in filling is logged against the creator without a popup, and the resource
            /// is returned anyway.
            /// </summary>
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, System.ValueType parameterSet, VDevice device)
            {
                ParameterSet p = (ParameterSet)parameterSet;
                Vector3 bbc1 = Vector3Ex.Empty;
                Vector3 bbc2 = Vector3Ex.Empty;
                int _stride = CustomVertex.PositionOnly.StrideSize;

                VResPrimitive r = reuse as VResPrimitive;
                if (r == null)
                {
                    r = new VResPrimitive(manager, device);
                }
                try
                {
                    if (p.NumVerts > 0)
                    {
                        // The creator ID hash is only used for seeding when FullRandom is set.
                        FillVertexBuffer(r, p, creator.ID.GetHashCode(), out bbc1, out bbc2);
                    }
                    else
                    {
                        r.Geometry.Clear();
                    }
                    r.SetPrimitive(bbc1, bbc2);
                }
                catch
                {
                    VLog.Error(creator, SR.E20273, VPopup.Never);
                }

                return r;
            }

            public MemoryPools ResourceMemoryPool
            {
                get { return MemoryPools.Managed; }
            }


            /// <summary>
            /// The performance token reporting the calculations done by this resource types (for the performance session).
            /// </summary>
            public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken
            {
                get
                {
                    return VResourceManager.VResGeometryToken;
                }
            }

            /// <summary>
            /// Writes exactly NumVerts vertices for each handled hull between BeginLoad and EndLoad
            /// and reports the axis-aligned bounds through bbc1 and bbc2. Points fill the region
            /// between an inner shape of size r and an outer shape of size R.
            /// </summary>
            unsafe static void FillVertexBuffer(VResPrimitive res,
                ParameterSet paramSet,
                int creatorHash,
                out Vector3 bbc1, out Vector3 bbc2)
            {
                bbc1 = Vector3Ex.Empty;
                bbc2 = Vector3Ex.Empty;

                // GenerateResource already skips this call for zero points. This guard resets the
                // resource if it is reached anyway.
                if (paramSet.NumVerts == 0)
                {
                    res.Reset();
                    return;
                }

                int numVerts = paramSet.NumVerts;

                float R = paramSet.Radius;
                float r = paramSet.InnerRadius;
                float Rr = R - r;
                float x, y, z, X, Y;
                // theta holds a full turn (2π) and is used to scale random angles. It is not a
                // polar angle.
                float phi, theta = 2.0f * (float)Math.PI;


                // With a fixed seed the second argument is derived only from the seed, so the same
                // settings give the same cloud. With FullRandom the component's ID hash is mixed
                // in, so two components do not share a sequence.
                VRandom _gen = new VRandom(paramSet.Seed, (paramSet.FullRandom) ? creatorHash : (int)(615243 + paramSet.Seed));


                // Flat hulls lie in the z = 0 plane, so their box has no depth. The 3D hulls use a
                // cube of half-size Radius.
                if (paramSet.GeomHull == Hull.Circle ||
                    paramSet.GeomHull == Hull.Rectangle)
                {
                    bbc1 = new Vector3(-paramSet.Radius, -paramSet.Radius, 0);
                    bbc2 = new Vector3(paramSet.Radius, paramSet.Radius, 0);
                }
                else
                {
                    bbc1 = new Vector3(-paramSet.Radius, -paramSet.Radius, -paramSet.Radius);
                    bbc2 = new Vector3(paramSet.Radius, paramSet.Radius, paramSet.Radius);
                }

                CustomVertex.PositionOnly* vb;
                GeometryPara geo = new GeometryPara();

                geo.UpdatePattern = BufferUpdatePattern.Static;
                geo.Flags = GeometryParaFlags.None;
                geo.VertexFormat = VertexFormat.Position;
                geo.VertexCount = numVerts;
                geo.Topology = Topology.PointList;

                // vb points straight into the locked vertex buffer. Every write below must stay
                // below numVerts, and EndLoad must run after the switch.
                res.BeginLoad(ref geo, (void**)&vb, null, null);

                switch (paramSet.GeomHull)
                {
                    case Hull.Rectangle:

                        // denom equals the ring area (2R)² − (2r)² factored as 4(R−r)(R+r). It
                        // splits points by area among four corner squares of total area 4(R−r)²,
                        // top and bottom strips of total area 4r(R−r), and left and right strips
                        // taking the rest.
                        float denom = 4f * (R - r) * (2 * r + R - r);
                        int rectI, centerI;

                        // Example: R = 1, r = 0.5, 100 points gives denom 3, 33 corner points, 33
                        // top/bottom points and 34 side points. Truncation always leaves the
                        // remainder to the last group.
                        if (denom != 0)
                        {
                            rectI = (int)(((4 * (R - r) * (R - r)) / denom) * numVerts);
                            centerI = (int)(((4 * r * (R - r)) / denom) * numVerts);
                        }
                        else
                        {
                            // denom is zero when the hole is 100% or the radius is zero. Then the
                            // corners get nothing, and the points are split between top/bottom
                            // edges (numVerts / 2) and side edges (the rest).
                            rectI = 0;
                            centerI = numVerts / 2;
                        }

                        for (int i = 0; i < rectI; i++)
                        {
                            // A value in [−Rr, Rr] is pushed outward by r, which gives a magnitude
                            // between r and R. Both coordinates are drawn this way, so the point
                            // lands in a corner square.
                            y = Rr * (1.0f - 2.0f * (float)_gen.NextDouble());
                            x = y + Math.Sign(y) * r;

                            y = Rr * (1.0f - 2.0f * (float)_gen.NextDouble());
                            Y = y + Math.Sign(y) * r;

                            vb[i] = new CustomVertex.PositionOnly(x, Y, 0);
                        }

                        int l = (rectI + centerI);

                        if (Rr != 0)
                        {
                            // Top and bottom strips: x stays inside [−r, r] while |Y| is pushed
                            // into [r, R].
                            for (int i = rectI; i < l; i++)
                            {
                                x = r * (1.0f - 2.0f * (float)_gen.NextDouble());
                                y = Rr * (1.0f - 2.0f * (float)_gen.NextDouble());
                                Y = y + Math.Sign(y) * r;
                                vb[i] = new CustomVertex.PositionOnly(x, Y, 0);
                            }
                        }
                        else
                        {
                            // With no ring width the strips collapse onto the lines Y = ±r. A
                            // random sign picks which edge.
                            for (int i = rectI; i < l; i++)
                            {
                                x = r * (1.0f - 2.0f * (float)_gen.NextDouble());
                                Y = Math.Sign(1.0f + -2.0f * (float)_gen.NextDouble()) * r;
                                vb[i] = new CustomVertex.PositionOnly(x, Y, 0);
                            }
                        }

                        if (Rr != 0)
                        {
                            // Left and right strips: |x| is pushed into [r, R] while Y stays
                            // inside [−r, r].
                            for (int i = l; i < numVerts; i++)
                            {
                                y = Rr * (1.0f - 2.0f * (float)_gen.NextDouble());
                                x = y + Math.Sign(y) * r;
                                Y = r * (1.0f - 2.0f * (float)_gen.NextDouble());
                                vb[i] = new CustomVertex.PositionOnly(x, Y, 0);
                            }
                        }
                        else
                        {
                            for (int i = l; i < numVerts; i++)
                            {
                                x = Math.Sign(1.0f + -2.0f * (float)_gen.NextDouble()) * r;
                                Y = r * (1.0f - 2.0f * (float)_gen.NextDouble());
                                vb[i] = new CustomVertex.PositionOnly(x, Y, 0);
                            }
                        }
                        break;
                    case Hull.Cube:

                        // denom is the shell volume (2R)³ − (2r)³. cubeI takes the eight corner
                        // blocks' share 8(R−r)³, surfaceI takes 8rR(R−r), edgeI repeats that
                        // count, and the final group gets the rest.
                        denom = 8f * (R * R * R - r * r * r);
                        int cubeI, surfaceI, edgeI;

                        if (denom != 0)
                        {
                            cubeI = (int)(((8 * (R - r) * (R - r) * (R - r)) / denom) * numVerts);
                            surfaceI = (int)(((8 * r * (R - r) * R) / denom) * numVerts);
                        }
                        else
                        {
                            // Example: a zero denom with 100 points gives 0 corner points and
                            // groups of 33, 33 and 34.
                            cubeI = 0;
                            surfaceI = numVerts / 3;
                        }

                        edgeI = surfaceI;

                        // Every coordinate is pushed to a magnitude between r and R, which places
                        // the point in one of the eight corner blocks.
                        for (int i = 0; i < cubeI; i++)
                        {
                            y = Rr * (1.0f - 2.0f * (float)_gen.NextDouble());
                            x = y + Math.Sign(y) * r;
                            y = Rr * (1.0f - 2.0f * (float)_gen.NextDouble());
                            Y = y + Math.Sign(y) * r;
                            z = Rr * (1.0f - 2.0f * (float)_gen.NextDouble());
                            float Z = z + Math.Sign(z) * r;

                            vb[i] = new CustomVertex.PositionOnly(x, Y, Z);
                        }

                        l = (cubeI + surfaceI);

                        if (Rr != 0)
                        {
                            // Slab with |Y| in [r, R], z inside [−r, r] and x across the full
                            // width. When Rr is zero, the following branch puts points on the
                            // planes Y = ±r.
                            for (int i = cubeI; i < l; i++)
                            {
                                x = R * (1.0f - 2.0f * (float)_gen.NextDouble());
                                y = Rr * (1.0f - 2.0f * (float)_gen.NextDouble());
                                Y = y + Math.Sign(y) * r;
                                z = r * (1.0f - 2.0f * (float)_gen.NextDouble());
                                vb[i] = new CustomVertex.PositionOnly(x, Y, z);
                            }
                        }
                        else
                        {
                            for (int i = cubeI; i < l; i++)
                            {
                                x = R * (1.0f - 2.0f * (float)_gen.NextDouble());
                                Y = r * Math.Sign(1.0f + -2.0f * (float)_gen.NextDouble());
                                z = r * (1.0f - 2.0f * (float)_gen.NextDouble());
                                vb[i] = new CustomVertex.PositionOnly(x, Y, z);
                            }
                        }

                        int edgeEnd = l + edgeI;
                        if (Rr != 0)
                        {
                            // Slab with |x| in [r, R], Y inside [−r, r] and z across the full
                            // depth. The zero-width branch uses the planes x = ±r.
                            for (int i = l; i < edgeEnd; i++)
                            {
                                y = Rr * (1.0f - 2.0f * (float)_gen.NextDouble());
                                x = y + Math.Sign(y) * r;
                                Y = r * (1.0f - 2.0f * (float)_gen.NextDouble());
                                z = R * (1.0f - 2.0f * (float)_gen.NextDouble());
                                vb[i] = new CustomVertex.PositionOnly(x, Y, z);
                            }
                        }
                        else
                        {
                            for (int i = l; i < edgeEnd; i++)
                            {
                                x = r * Math.Sign(1.0f + -2.0f * (float)_gen.NextDouble());
                                Y = r * (1.0f - 2.0f * (float)_gen.NextDouble());
                                z = R * (1.0f - 2.0f * (float)_gen.NextDouble());
                                vb[i] = new CustomVertex.PositionOnly(x, Y, z);
                            }
                        }

                        if (Rr != 0)
                        {
                            // Slab with |z| in [r, R], x inside [−r, r] and y across the full
                            // height. Every cube group keeps at least one coordinate at magnitude
                            // r or more, so points stay outside the inner cube.
                            for (int i = edgeEnd; i < numVerts; i++)
                            {
                                x = r * (1.0f - 2.0f * (float)_gen.NextDouble());
                                float vy = R * (1.0f - 2.0f * (float)_gen.NextDouble());
                                y = Rr * (1.0f - 2.0f * (float)_gen.NextDouble());
                                float vz = y + Math.Sign(y) * r;
                                vb[i] = new CustomVertex.PositionOnly(x, vy, vz);
                            }
                        }
                        else
                        {
                            for (int i = edgeEnd; i < numVerts; i++)
                            {
                                x = r * (1.0f - 2.0f * (float)_gen.NextDouble());
                                y = R * (1.0f - 2.0f * (float)_gen.NextDouble());
                                z = r * Math.Sign((1.0f + -2.0f * (float)_gen.NextDouble()));
                                vb[i] = new CustomVertex.PositionOnly(x, y, z);
                            }
                        }
                        break;
                    case Hull.Circle:
                        {
                            // k is (r/R)², and the sampled radius is R·sqrt((1−k)u + k), so the
                            // squared radius is uniform between r² and R². Example: r = 0.5, R = 1
                            // gives k = 0.25, and u from 0 to 1 gives a radius from 0.5 to 1.
                            float k = r / R * (r / R);
                            for (int i = 0; i < numVerts; i++)
                            {
                                z = R * (float)Math.Sqrt((1.0f - k) * _gen.NextDouble() + k);
                                phi = theta * (float)_gen.NextDouble();
                                vb[i] = new CustomVertex.PositionOnly(
                                    (z * (float)Math.Cos(phi)),
                                    (z * (float)Math.Sin(phi)),
                                    0
                                );
                            }
                        }
                        break;
                    case Hull.Cylinder:
                        {
                            // Same annulus sampling as the circle, with height drawn uniformly in
                            // [−R, R], which matches the cube-shaped bounding box.
                            float k = r / R * (r / R);
                            for (int i = 0; i < numVerts; i++)
                            {
                                z = R * (float)Math.Sqrt((1.0f - k) * _gen.NextDouble() + k);
                                phi = theta * (float)_gen.NextDouble();
                                vb[i] = new CustomVertex.PositionOnly(
                                    (z * (float)Math.Cos(phi)),
                                    (z * (float)Math.Sin(phi)),
                                    (R * (1.0f - 2.0f * (float)_gen.NextDouble()))
                                );
                            }
                        }
                        break;
                    case Hull.Sphere:
                        {
                            float k = r / R * (r / R);
                            for (int i = 0; i < numVerts; i++)
                            {
                                z = R * (float)(Math.Sqrt((1.0f - k) * _gen.NextDouble() + k));
                                phi = theta * (float)_gen.NextDouble();
                                // acos(2u − 1) gives the polar angle with a uniformly distributed
                                // cosine, so directions spread evenly over the sphere. The
                                // distance from the center uses the same square-root rule as the
                                // circle.
                                float theta_Z = (float)Math.Acos((2.0f * _gen.NextDouble() - 1.0f));
                                x = z * (float)(Math.Cos(phi) * Math.Sin(theta_Z));
                                y = z * (float)(Math.Sin(phi) * Math.Sin(theta_Z));
                                float Z = z * (float)Math.Cos(theta_Z);
                                vb[i] = new CustomVertex.PositionOnly(x, y, Z);
                            }
                        }
                        break;
                }

                res.EndLoad();
            }
        }

        #endregion


        #region CValidateable

        /// <summary>
        /// Lets the base run first. The geometry then comes from the resource manager, keyed by
        /// this component with ps as the parameter set and RG.SINGLETON as the generator, and
        /// oldGeometry is offered for reuse.
        /// </summary>
        protected override VResGeometry GetGeometryUnchecked(VRenderer renderer, VDevice device, VResGeometry oldGeometry)
        {
            base.GetGeometryUnchecked(renderer, device, oldGeometry);
            return (VResGeometry)renderer.ResourceManager.GetResource(this, oldGeometry, RG.SINGLETON, ps, device);
        }

        /// <summary>
        /// Runs only when a BGroup.A value changed. It repeats the ParameterSet clamps and also
        /// caps the count at 65535, so the constructor never throws from here.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != BGroup.None)
            {
                ulong seed = (ulong)this._Seed.Value;
                if (seed == 0)
                {
                    // The frame counter replaces a zero seed, and FullRandom is true exactly in
                    // this case.
                    seed = renderer.ClusterFrameCounter;
                }

                float radius = _Radius.Value;
                if (radius < 0) radius = 0;

                float innerRadius = _Hole.Value;
                if (innerRadius < 0) innerRadius = 0;
                else if (innerRadius > 100) innerRadius = 100;

                int numVerts = _Points.Value;
                if (numVerts < 0) numVerts = 0;
                else if (numVerts > 0xffff) numVerts = 0xffff;

                ps = new ParameterSet(radius, innerRadius, numVerts, (Hull)this._HullGeometry.Value, seed, _Seed.Value == 0);
                // Clears the inherited haveBB flag whenever the parameters are rebuilt.
                haveBB = false;
            }

            return base.ValidateComponent2(renderer, device, groups);
        }

        #endregion


        #region VMeshBase Interface

        /// <summary>
        /// Must run before AfterRenderMesh, because it saves the current thick-line flags into
        /// oldFlags, which AfterRenderMesh restores. Point fill mode makes the point list draw as
        /// dots.
        /// </summary>
        protected override void PreviousRenderMesh(VDevice device, VRenderContext context)
        {
            device.VRS.RenderOptions.Setup(FillMode.Points);
            oldFlags = device.GfxState.ThickLineFlags;
            device.GfxState.ThickLineFlags = ThickLineFlags.None;
        }

        /// <summary>
        /// Undoes PreviousRenderMesh in reverse order: flags first, then the render options pushed
        /// by Setup.
        /// </summary>
        protected override void AfterRenderMesh(VDevice device, VRenderContext context)
        {
            device.GfxState.ThickLineFlags = oldFlags;
            device.VRS.RenderOptions.Restore();
        }

        #endregion


        #region IManagedCategories

        /// <summary>
        /// Category order for the property view. The arrays are shared static instances returned
        /// directly by the methods below.
        /// </summary>
        [Localizable(false)]
        static readonly string[] SORTED = new string[] { "Size", "Hull", "Points", "Seed", "Tester" };
        [Localizable(false)]
        static readonly string[] COLLAPSED = new string[] { "Tester" };

        public bool CanSort { get { return true; } }

        public string[] GetDefaultCollapsed()
        {
            return COLLAPSED;
        }

        public string[] GetSortedCats()
        {
            return SORTED;
        }
        #endregion

        /// <summary>
        /// Set in ValidateComponent2 and read in GetGeometryUnchecked, so validation must run
        /// before geometry is requested.
        /// </summary>
        ParameterSet ps;
        /// <summary>
        /// Holds the device's thick-line flags only between PreviousRenderMesh and AfterRenderMesh.
        /// </summary>
        ThickLineFlags oldFlags;
    }
}
