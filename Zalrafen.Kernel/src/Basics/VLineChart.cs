/*
 * Builds a thick, optionally extruded line chart mesh from an array of float values and publishes
 * derived positions as bindable outputs. The inputs live in group A fields and the outputs in
 * group a fields. When any group A input changes, ValidateComponent2 clamps the inputs, stores a
 * new ParameterSet in the ps field and recomputes the outputs. GetGeometryUnchecked hands ps to
 * the resource manager together with RG.SINGLETON. RG.GenerateResource runs ParameterSet.Update,
 * which turns the values into points and LineInfo sections, and then fills the vertex and index
 * buffers. ps is assigned only in ValidateComponent2, so geometry requested before the first
 * validation sees default(ParameterSet).
 */
namespace Zalrafen.Basics
{
    #region Using Directives
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Runtime.Serialization;
    using System.Windows.Forms;
    using System.Xml.Serialization;

    using Zalrafen.Kernel;
    using Zalrafen.Kernel.CModel;
    using Zalrafen.Kernel.Engine;
    using Zalrafen.Kernel.Gfx;
    using Zalrafen.Kernel.IO;
    using Zalrafen.Kernel.Tools;

    using SlimDX;
    using Vector2 = SlimDX.Vector2;
    using Vector3 = SlimDX.Vector3;
    #endregion

    /// <summary>
    /// Chart models
    /// </summary>
    [MetaData]
    public class VLineChart : VChartBase, IManagedCategories
    {
        #region Categories

        /// <summary> the categories of this node can be sorted</summary>
        public bool CanSort
        {
            // Returns a constant true; the order to sort by comes from GetSortedCats.
            get { return true; }
        }

        /// <summary> returns the categories that are collapsed by default</summary>
        public string[] GetDefaultCollapsed()
        {
            // Hands out the shared static COLLAPSED array itself, not a copy, so every caller
            // receives the same instance.
            return COLLAPSED;
        }

        /// <summary> returns the sorted categories</summary>
        public string[] GetSortedCats()
        {
            // Hands out the shared static SORTED array itself, not a copy, so every caller
            // receives the same instance.
            return SORTED;
        }

        /// <summary>
        /// Shared empty array that ValidateComponent2 substitutes when the Values property is null.
        /// The ParameterSet constructor clones whatever it is given, so it needs a real array. An
        /// empty array later makes Update skip all geometry work, because it requires
        /// ChartValues.Length to be greater than zero.
        /// </summary>
        private static float[] noValues = new float[0];

        /// <summary>
        /// Category order: the category names used by this class's VCategory attributes appear
        /// here, together with Tester and State. The Size, Chart and Visibility inputs come first
        /// and the LastValue, LastPos, MinPos and MaxPos outputs come last.
        /// </summary>
        [Localizable(false)]
        private static readonly string[] SORTED = new string[] { "Size", "Chart", "Visibility", "Line", "Texture", "Tester", "State", "LastValue", "LastPos", "MinPos", "MaxPos" };

        /// <summary>
        /// Subset of SORTED whose categories start collapsed.
        /// </summary>
        [Localizable(false)]
        private static readonly string[] COLLAPSED = new string[] { "Texture", "Tester" };

        #endregion

        #region Fields

        /// <summary> last value set on the X axis</summary>
        protected VSingle _LastValueX;

        /// <summary> last value set on the Y axis</summary>
        protected VSingle _LastValueY;

        /// <summary> Position of the last vertex on the X axis</summary>
        protected VSingle _LastPosX;

        /// <summary> Position of the last vertex on the Y axis</summary>
        protected VSingle _LastPosY;

        /// <summary> Maximum position of chart on the X - axis</summary>
        protected VSingle _MaxPosX;
        /// <summary> Maximum position of chart on the Y - axis</summary>
        protected VSingle _MaxPosY;
        /// <summary> Minimum position of chart on the X - axis</summary>
        protected VSingle _MinPosX;
        /// <summary> Minimum position of chart on the Y - axis</summary>
        protected VSingle _MinPosY;

        /// <summary> contains the Markers for drawing</summary>
        protected VArray<float> _VisibilityXMarker;
        /// <summary> the size of the X Scale in "universal" units (aka virtual pixel)</summary>
        protected VSingle _SizeX;

        /// <summary> the Scale of the Y Scale in "universal" units (aka virtual pixel)</summary>
        protected VSingle _ScaleY;

        /// <summary> the size of the Z Scale in "universal" units (aka virtual pixel)</summary>
        protected VSingle _SizeZ;

        /// <summary> the points to draw </summary>
        protected VArray<float> _Values;

        /// <summary> thickness of the line</summary>
        protected VSingle _Strength;

        /// <summary> sets the smoothening at corners </summary>
        protected VSingle _CornerThreshold;

        /// <summary> visible percentage of values</summary>
        protected VSingle _VisibilityX;

        /// <summary> type of visibilty on Y axis</summary>
        protected VInt32 _VisibilityY;

        /// <summary> draw gaps for zero values</summary>
        protected VBoolean _ShowZeros;

        /// <summary> the value that forces a premature stop of drawing</summary>
        protected VSingle _StopFlag;

        /// <summary> the texture mode</summary>
        protected VInt32 _Texture;

        /// <summary>
        /// Snapshot of the clamped inputs plus a clone of the values, rebuilt by ValidateComponent2
        /// each time group A changes. GetGeometryUnchecked passes it to the resource manager by
        /// value. Until the first validation it is default(ParameterSet), with null ChartValues and
        /// zero Width, so Update produces no geometry from it.
        /// </summary>
        private ParameterSet ps;
        #endregion Fields

        #region Properties

        /// <summary> returns the last value set on the X axis</summary>
        [VCategory("LastValue")]
        [VBindable(VBindableSupport.Source)]
        public float LastValueX
        {
            // The LastValue, LastPos, MinPos and MaxPos getters expose group a fields that only
            // ValidateComponent2 writes. They have no setters and are marked only as binding
            // sources.
            get { return this._LastValueX.Value; }
        }
        /// <summary> returns the last value set on the Y axis</summary>
        [VCategory("LastValue")]
        [VBindable(VBindableSupport.Source)]
        public float LastValueY
        {
            get { return this._LastValueY.Value; }
        }

        /// <summary> returns the position of the last value set on the X axis</summary>
        [VCategory("LastPos")]
        [VBindable(VBindableSupport.Source)]
        public float LastPosX
        {
            get { return this._LastPosX.Value; }
        }
        /// <summary> returns the position of the last value set on the Y axis</summary>
        [VCategory("LastPos")]
        [VBindable(VBindableSupport.Source)]
        public float LastPosY
        {
            get { return this._LastPosY.Value; }
        }

        /// <summary> returns the maximum position of chart on the X - axis</summary>
        [VCategory("MaxPos")]
        [VBindable(VBindableSupport.Source)]
        public float MaxPosX
        {
            get { return this._MaxPosX.Value; }
        }

        /// <summary> returns the maximum position of chart on the Y - axis</summary>
        [VCategory("MaxPos")]
        [VBindable(VBindableSupport.Source)]
        public float MaxPosY
        {
            get { return this._MaxPosY.Value; }
        }

        /// <summary> returns the minimum position of chart on the X - axis</summary>
        [VCategory("MinPos")]
        [VBindable(VBindableSupport.Source)]
        public float MinPosX
        {
            get { return this._MinPosX.Value; }
        }

        /// <summary> returns the minimum position of chart on the Y - axis</summary>
        [VCategory("MinPos")]
        [VBindable(VBindableSupport.Source)]
        public float MinPosY
        {
            get { return this._MinPosY.Value; }
        }

        /// <summary> the Markers for drawing</summary>
        [VCategory("Visibility")]
        [DefaultValue(null)]
        [VBindable(VBindableSupport.Source)]
        public float[] VisibilityXMarker
        {
            // Computed output with no setter. ValidateComponent2 fills it from
            // VChartBase.CalculateVisibilityXArray, using the clamped percentage and the number of
            // values.
            get { return this._VisibilityXMarker.Value; }
        }

        /// <summary> the size of the X - scale in "universal" units (aka virtual pixel).
        /// Set to 0 to disable drawing</summary>
        [VCategory("Size")]
        [DefaultValue(2f)]
        [Sort(1, 0)]
        public float SizeX
        {
            get { return this._SizeX.Value; }
            // SetValue returns a boolean that ValidateComponent2 uses to decide whether to flag
            // group a; here the result is ignored.
            set { this._SizeX.SetValue(value); }
        }

        /// <summary> the Scale of the Y - scale in "universal" units (aka virtual pixel).
        /// Set to 0 to disable drawing</summary>
        [VCategory("Size")]
        [DefaultValue(1f)]
        [Sort(2, 0)]
        public float ScaleY
        {
            get { return this._ScaleY.Value; }
            // A ScaleY other than 1 makes PrepareValues multiply each used value by it. The Flat
            // texture branch also divides vertex Y by it for the V coordinate; at 0 that gives an
            // infinite or NaN coordinate.
            set { this._ScaleY.SetValue(value); }
        }

        /// <summary> the size of the z - scale in "universal" units (aka virtual pixel).
        /// Set to 0 to disable extrusion</summary>
        [VCategory("Size")]
        [DefaultValue(0f)]
        [Sort(3, 0)]
        public float SizeZ
        {
            get { return this._SizeZ.Value; }
            // Any non-zero depth switches on extrusion. Update passes Depth != 0 to
            // CalculatePoints, which doubles the counts, and FillVertexBuffer then copies the
            // front outline to z = Depth.
            set { this._SizeZ.SetValue(value); }
        }

        /// <summary> The Values to draw</summary>
        [VCategory("Chart")]
        [DefaultValue(null)]
        [Sort(1, 0)]
        public float[] Values
        {
            get { return this._Values.Value; }
            // ValidateComponent2 replaces a null array with an empty one, and the ParameterSet
            // constructor clones whatever it receives.
            set { this._Values.SetValue(value); }
        }

        /// <summary> Thickness of the chart in virtual pixel</summary>
        [VCategory("Line")]
        [DefaultValue(0.1f)]
        [MinMax(0f)]
        [Sort(0, 0)]
        public float Strength
        {
            get { return this._Strength.Value; }
            // Negative values are clamped to 0 in ValidateComponent2, and ParameterSet halves the
            // result into Radius. The default 0.1 gives an offset of 0.05 on each side of the
            // centre line.
            set { this._Strength.SetValue(value); }
        }

        /// <summary> The threshold value of the Angle, at which a line bend is considered a rounded corner.
        /// </summary>
        [VCategory("Line")]
        [DefaultValue(90.0f)]
        [MinMax(0.0f, 180.0f, 1f)]
        [Sort(3, 0)]
        public float CornerThreshold
        {
            get { return this._CornerThreshold.Value; }
            // Stored in degrees. ValidateComponent2 clamps it to 0..180 and ParameterSet converts
            // it to radians, so the default 90 becomes EdgeThresh = PI/2 (about 1.5708). Corners
            // whose interior angle is below that get an extra chamfer vertex.
            set { this._CornerThreshold.SetValue(value); }
        }

        /// <summary> percentage of the visible values of the chart on X - Axis</summary>
        [VCategory("Visibility")]
        [DefaultValue(100f)]
        [Percentage]
        [MinMax(0f, 100f, 1f)]
        [Sort(1, 0)]
        public float VisibilityX
        {
            get { return this._VisibilityX.Value; }
            // Stored as a percentage. ValidateComponent2 clamps it to 0..100 and ParameterSet
            // divides it by 100, so 75 becomes the fraction 0.75 that PrepareValues uses to count
            // the visible values.
            set { this._VisibilityX.SetValue(value); }
        }

        /// <summary> which values of the chart are visible on the Y - Axis</summary>
        [VCategory("Visibility")]
        [DefaultValue(ValueVisibility.All)]
        [Sort(2, 0)]
        public ValueVisibility VisibilityY
        {
            get { return (ValueVisibility)this._VisibilityY.Value; }
            // Kept as an int in a VInt32 and cast between int and ValueVisibility. CalculatePoints
            // picks its point-filtering branch from it: All, Positive, or any other value.
            set { this._VisibilityY.SetValue((int)value); }
        }

        /// <summary> shows gaps in the Line on zero values</summary>
        [VCategory("Visibility")]
        [DefaultValue(true)]
        [Sort(3, 0)]
        public bool ShowZeros
        {
            get { return this._ShowZeros.Value; }
            // When false, CalculatePoints treats runs of zero values as gaps instead of drawing
            // line along them, and the end filtering removes the matching points.
            set { this._ShowZeros.SetValue(value); }
        }

        /// <summary> the value that forces a premature stop of drawing</summary>
        [VCategory("Visibility")]
        [DefaultValue(float.NaN)]
        [Sort(4, 0)]
        public float StopFlag
        {
            get { return this._StopFlag.Value; }
            // PrepareValues stops drawing at the first value equal to this one. It compares with
            // float.Equals, so the default NaN matches a NaN in the data, which == would never do.
            set { this._StopFlag.SetValue(value); }
        }

        /// <summary> how to map textures on the chart</summary>
        [VCategory("Texture")]
        [DefaultValue(TextureMode.Flat)]
        public TextureMode Texture
        {
            get { return (TextureMode)this._Texture.Value; }
            // Stored as an int, so deserialized data can hold a number that is not a TextureMode
            // member; OnDeserialization replaces such numbers with Flat.
            set { this._Texture.SetValue((int)value); }
        }

        #endregion Properties

        #region ctor

        /// <summary>
        /// Constructor for VLineChart
        /// </summary>
        public VLineChart(VSite site, string name)
            : base(site, name)
        {

            // Output fields in group a start at zero and are overwritten by every
            // ValidateComponent2 pass in which group A changed.
            this._LastValueX = new VSingle(BGroup.a, this, 0);
            this._LastValueY = new VSingle(BGroup.a, this, 0);
            this._LastPosX = new VSingle(BGroup.a, this, 0);
            this._LastPosY = new VSingle(BGroup.a, this, 0);

            this._MaxPosX = new VSingle(BGroup.a, this, 0);
            this._MaxPosY = new VSingle(BGroup.a, this, 0);
            this._MinPosX = new VSingle(BGroup.a, this, 0);
            this._MinPosY = new VSingle(BGroup.a, this, 0);

            // Input fields in group A start with the values named in their DefaultValue
            // attributes, except Values, which starts with a five-point sample array instead of
            // null.
            this._VisibilityXMarker = new VArray<float>(BGroup.A, this, null);
            this._SizeX = new VSingle(BGroup.A, this, 2);
            this._ScaleY = new VSingle(BGroup.A, this, 1);
            this._SizeZ = new VSingle(BGroup.A, this, 0);
            this._Values = new VArray<float>(BGroup.A, this, new float[]{ 0.4f, 0.8f, 0.6f, 0.9f, 1.7f});
            this._Strength = new VSingle(BGroup.A, this, 0.1f);
            this._CornerThreshold = new VSingle(BGroup.A, this, 90f);
            this._ShowZeros = new VBoolean(BGroup.A, this, true);
            this._VisibilityX = new VSingle(BGroup.A, this, 100f);
            this._VisibilityY = new VInt32(BGroup.A, this, 0);
            this._StopFlag = new VSingle(BGroup.A, this, float.NaN);
            this._Texture = new VInt32(BGroup.A, this, (int)TextureMode.Flat);

            this._SizeX.Favored = true;
            this._ScaleY.Favored = true;
            this._SizeZ.Favored = true;
            this._Values.Favored = true;
        }
        #endregion ctor

        #region Serialization

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Version 5 goes first. Deserialize reads the version back and depends on every field
            // following in exactly this order.
            serializer.WriteVersion(5);

            serializer.Write(this._LastValueX);
            serializer.Write(this._LastValueY);
            serializer.Write(this._LastPosX);
            serializer.Write(this._LastPosY);

            serializer.Write(this._SizeX);
            serializer.Write(this._ScaleY);
            serializer.Write(this._SizeZ);
            serializer.Write(this._Values);
            serializer.Write(this._Strength);
            serializer.Write(this._CornerThreshold);

            serializer.Write(this._ShowZeros);
            serializer.Write(this._VisibilityX);
            serializer.Write(this._VisibilityY);
            serializer.Write(this._Texture);

            // Min/max outputs and StopFlag follow the texture mode, and Deserialize reads them at
            // the same position.
            serializer.Write(this._MaxPosX);
            serializer.Write(this._MaxPosY);
            serializer.Write(this._MinPosX);
            serializer.Write(this._MinPosY);
            serializer.Write(this._StopFlag);

            // Written last because Deserialize expects it only when the stream version is at least
            // 5.
            serializer.Write(this._VisibilityXMarker);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // The returned version is checked at the end to decide whether the marker array is
            // present in the stream.
            short version = deserializer.ReadVersion(5);
            
            // Each read replaces the instance the constructor created. A non-null object of a
            // different type at this position makes the cast throw InvalidCastException.
            this._LastValueX = (VSingle)deserializer.ReadObject();
            this._LastValueY = (VSingle)deserializer.ReadObject();
            this._LastPosX = (VSingle)deserializer.ReadObject();
            this._LastPosY = (VSingle)deserializer.ReadObject();

            this._SizeX = (VSingle)deserializer.ReadObject();
            this._ScaleY = (VSingle)deserializer.ReadObject();
            this._SizeZ = (VSingle)deserializer.ReadObject();
            this._Values = (VArray<float>)deserializer.ReadObject();
            this._Strength = (VSingle)deserializer.ReadObject();
            this._CornerThreshold = (VSingle)deserializer.ReadObject();

            this._ShowZeros = (VBoolean)deserializer.ReadObject();
            this._VisibilityX = (VSingle)deserializer.ReadObject();
            this._VisibilityY = (VInt32)deserializer.ReadObject();
            this._Texture = (VInt32)deserializer.ReadObject();

            this._MaxPosX = (VSingle)deserializer.ReadObject();
            this._MaxPosY = (VSingle)deserializer.ReadObject();
            this._MinPosX = (VSingle)deserializer.ReadObject();
            this._MinPosY = (VSingle)deserializer.ReadObject();
            this._StopFlag = (VSingle)deserializer.ReadObject();
            // Streams older than version 5 end after StopFlag, so a new marker array holding null
            // is created instead.
            if (version >= 5)
                this._VisibilityXMarker = (VArray<float>)deserializer.ReadObject();
            else
                this._VisibilityXMarker = new VArray<float>(BGroup.A, this, null);
        }

        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);

            // The stored int is not limited to the enum, so a number other than 1 (Flat) or 2
            // (Lengthwise), such as 0, is reset to Flat. FillVertexBuffer runs its Lengthwise
            // branch for every value except Flat, but CalculatePoints computes U offsets only for
            // Lengthwise, so the reset keeps the two in step.
            TextureMode tm = Texture;
            if (!Enum.IsDefined(typeof(TextureMode), tm))
                Texture = TextureMode.Flat;
        }


        #endregion Serialization

        #region virtual Implementation

        /// <summary>
        /// Checks the resource
        /// </summary>
        protected override VResGeometry GetGeometryUnchecked(VRenderer renderer, VDevice device, VResGeometry oldGeometry)
        {
            // The base result is discarded. The resource manager is asked for geometry built from
            // the current ps by RG.SINGLETON, and oldGeometry is passed so it can be reused.
            // GenerateResource receives ps as a ValueType and unboxes its own copy.
            base.GetGeometryUnchecked(renderer, device, oldGeometry);
            return (VResGeometry)renderer.ResourceManager.GetResource(this, oldGeometry, RG.SINGLETON, this.ps, device);
        }

        /// <summary> calculates the differences from last call of this method </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // Recomputes only when a group A input changed; otherwise groups pass straight through
            // to the base class.
            if ((groups & BGroup.A) != 0)
            {
                float[] values;
                // A null Values property becomes the shared empty array, so nothing below
                // dereferences null.
                values = noValues;
                if (_Values.Value != null)
                    values = this._Values.Value;               
                // make sure, that the percentage value is within limits
                float newVisibilityX = this._VisibilityX.Value;
                // For example, 130 becomes 100 and -5 becomes 0. The same clamped value feeds ps,
                // the last/min/max helpers and the marker array.
                if (newVisibilityX < 0)
                    newVisibilityX = 0;
                else if (newVisibilityX > 100)
                    newVisibilityX = 100;

                // Only negative thicknesses are corrected; there is no upper bound.
                var newStrength = this._Strength.Value;
                if (newStrength < 0)
                    newStrength = 0;
                var newCornerThreshold = this._CornerThreshold.Value;
                // Keeps the threshold inside the 0..180 degree range that the ParameterSet
                // constructor converts to radians.
                if (newCornerThreshold < 0)
                    newCornerThreshold = 0;
                else if (newCornerThreshold > 180)
                    newCornerThreshold = 180;
                
                // Read once, so the ParameterSet and the position helpers below work from the same
                // numbers.
                var sizeX = this._SizeX.Value;
                var scaleY = this._ScaleY.Value;
                var viy = (ValueVisibility)this._VisibilityY.Value;

                // create the parameter set
                ps = new ParameterSet(
                        sizeX,
                        scaleY,
                        this._SizeZ.Value,
                        newStrength,
                        newCornerThreshold,
                        this._ShowZeros.Value,
                        newVisibilityX,
                        viy,
                        this._StopFlag.Value,
                        (TextureMode)this._Texture.Value,
                        values);

                // This is for the displayed lastvalue on the infobox
                float lastValueX, lastValueY, lastPosX, lastPosY;
                // The helper is given the unscaled values together with sizeX, scaleY, the clamped
                // visibility and the Y mode, and fills the four last-value and last-position
                // outputs.
                CalculateLastXY(values, sizeX, scaleY, newVisibilityX, viy,
                    out lastValueX, out lastValueY, out lastPosX, out lastPosY);

                // Each output whose SetValue reports a change adds BGroup.a to the returned
                // groups, so the base class learns that the outputs changed as well as the inputs.
                if (this._LastValueX.SetValue(lastValueX))
                    groups |= BGroup.a;
                if (this._LastValueY.SetValue(lastValueY))
                    groups |= BGroup.a;
                if (this._LastPosX.SetValue(lastPosX))
                    groups |= BGroup.a;
                if (this._LastPosY.SetValue(lastPosY))
                    groups |= BGroup.a;

                float minPosX, minPosY, maxPosX, maxPosY;
                // Fills the extremes of the chart on both axes from the same inputs as
                // CalculateLastXY.
                CalculateMinMaxXY(values, sizeX, scaleY, newVisibilityX, viy,
                    out minPosX, out minPosY, out maxPosX, out maxPosY);

                if (this._MinPosX.SetValue(minPosX))
                    groups |= BGroup.a;
                if (this._MinPosY.SetValue(minPosY))
                    groups |= BGroup.a;
                if (this._MaxPosX.SetValue(maxPosX))
                    groups |= BGroup.a;
                if (this._MaxPosY.SetValue(maxPosY))
                    groups |= BGroup.a;

                // values is never null here, because null was replaced with noValues above.
                float[] visXMarker = VChartBase.CalculateVisibilityXArray(newVisibilityX, (values != null) ? values.Length : 0);

                if (this._VisibilityXMarker.SetValue(visXMarker))
                    groups |= BGroup.a;

                // Resets the inherited haveBB flag on every input change.
                haveBB = false;
            }

            // Receives the caller's groups, extended with BGroup.a when an output changed.
            return base.ValidateComponent2(renderer, device, groups);
        }
        #endregion

        #region ParameterSet
        
        #region LineInfo struct
        /// <summary>
        /// Store some important information about the line segment
        /// </summary>
        public struct LineInfo
        {
            /// <summary>
            /// Stores the absolute Index of this line in the lines array
            /// </summary>
            public int AbsLineIndex;

            /// <summary>
            /// Type of Turn on this segment
            /// </summary>
            public Turn Turning;

            /// <summary>
            /// the "turning angle" as used for the corner rounding
            /// </summary>
            public float Angle;
           

            /// <summary>
            /// indicates the following Segment on a last point of a chartsection
            /// </summary>
            public PointState NextPointState;
            /// <summary>
            /// stores visibility settings for this point
            /// </summary>
            public bool IsVisible;            
            /// <summary>
            /// indicates that the corner at the end of this section is rounded
            /// </summary>
            public bool SmoothedEdge;

            /// <summary>
            /// the square length of the direction vector of this section
            /// </summary>
            public float DirectionLenSqr;

            /// <summary>
            /// a normalized directional vector from start to end
            /// </summary>
            public Vector2 DirNormalized;


            /// <summary>
            /// If the next point is at <code>PointState.END</code> then here the next point is stored for calculations
            /// </summary>
            public Vector2 LastNext;

            /// <summary>
            /// The Offset of the U-direction until this section on the upper line
            /// </summary>
            public float Upper_U_Offset;

            /// <summary>
            /// The Offset of the U-direction until this section on the lower line
            /// </summary>
            public float Lower_U_Offset;

            /// <summary>
            /// The length of the roundend corner - this is not symetric. The upper line will have 
            /// this fraction in its offset, wheras the lower lien will not
            /// </summary>
            public float RoundeCornerLength;

            /// <summary>
            /// regular constructor
            /// </summary>
            public LineInfo(int absIndex, Turn turning, float angle, Vector2 direction, PointState nextState, bool visible, bool smoothedEdge)
            {
                // Used for Middle pieces. LastNext stays zero because the following point is read
                // from the point array.
                AbsLineIndex = absIndex;
                Turning = turning;
                Angle = angle;
                // The squared length is taken before normalizing, so it keeps the raw segment
                // length. A direction of (3,4) gives DirectionLenSqr 25 and DirNormalized
                // (0.6,0.8).
                DirectionLenSqr = direction.LengthSquared();
                DirNormalized = direction;
                DirNormalized.Normalize();
                NextPointState = nextState;
                IsVisible = visible;
                SmoothedEdge = smoothedEdge;
                // The U offsets and the corner length start at zero; only the Lengthwise pass of
                // CalculatePoints fills them in later.
                LastNext = Vector2.Zero;
                Upper_U_Offset = 0.0f;
                Lower_U_Offset = 0.0f;
                RoundeCornerLength = 0f;
            }

            /// <summary>
            /// constructor with the next point stored for calculations
            /// </summary>
            public LineInfo(int absIndex, Turn turning, float angle, Vector2 direction, PointState nextState, bool visible, Vector2 lastNext)
            {
                // Used for Start and End pieces, which carry in LastNext the neighbouring point
                // outside the drawn run. For a Start piece that is the hidden point before the
                // run; for an End piece it is the following point or an extrapolated one. Pieces
                // built here are never marked as smoothed.
                AbsLineIndex = absIndex;
                Turning = turning;
                Angle = angle;
                DirectionLenSqr = direction.LengthSquared();
                DirNormalized = direction;
                DirNormalized.Normalize();
                NextPointState = nextState;
                IsVisible = visible;
                SmoothedEdge = false;
                LastNext = lastNext;
                Upper_U_Offset = 0.0f;
                Lower_U_Offset = 0.0f;
                RoundeCornerLength = 0.0f;
            }

            /// <summary>
            /// Compares every field except DirectionLenSqr, using exact float equality.
            /// DirNormalized and LastNext are compared component by component.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is LineInfo))
                    return false;
                LineInfo other = (LineInfo)obj;
                return (other.AbsLineIndex == this.AbsLineIndex &&
                        other.Angle == this.Angle &&
                        other.DirNormalized.X == this.DirNormalized.X &&
                        other.DirNormalized.Y == this.DirNormalized.Y &&
                        other.IsVisible == this.IsVisible &&
                        other.LastNext.X == this.LastNext.X &&
                        other.LastNext.Y == this.LastNext.Y &&
                        other.Lower_U_Offset == this.Lower_U_Offset &&
                        other.NextPointState == this.NextPointState &&
                        other.RoundeCornerLength == this.RoundeCornerLength &&
                        other.SmoothedEdge == this.SmoothedEdge &&
                        other.Turning == this.Turning &&
                        other.Upper_U_Offset == this.Upper_U_Offset);
            }

            public override int GetHashCode()
            {
                // Uses only fields that Equals also compares, so equal instances hash alike. For
                // example, Upper_U_Offset 1.5, Lower_U_Offset 2 and AbsLineIndex 3 give (int)(150
                // + 2) + 15000 = 15152.
                return
                    (int)(this.Upper_U_Offset * 100.0f + this.Lower_U_Offset) +
                    this.AbsLineIndex * 5000;
            }

            [System.ComponentModel.Localizable(false)]
            public override string ToString()
            {
                // Debug text; it leaves out the angle, the direction and the U offsets.
                return string.Format("Idx: {0} Turn: {1} Vis: {2} State: {3} Smooth: {4}",
                    AbsLineIndex, Turning, this.IsVisible, this.NextPointState, this.SmoothedEdge);
            }
        }
        #endregion

        #region PointState enum

        /// <summary>
        /// Classifies the position inside a point sequence
        /// </summary>
        public enum PointState
        {
            /// <summary> Point is the first in a sequence of points</summary>
            Start,
            /// <summary> Point is inside a sequence</summary>
            Middle,
            /// <summary> Point is the last in a sequence</summary>
            End
        };
        #endregion PointState enum

        #region ParameterSet Struct
        /// <summary>
        /// This can be used for unique identification of a resource
        /// </summary>
        public struct ParameterSet : IResourcePSName
        {

            /// <summary> the size of the X - scale. Set to 0 to disable drawing</summary>
            public float Width;
            /// <summary> the Scale of the Y - scale</summary>
            public float ScaleY;
            /// <summary> the size of the z - scale in "universal" units (aka virtual pixel).
            /// Set to 0 to disable extrusion</summary>
            public float Depth;
            /// <summary> the calculated length of the upper line - the GIA-Value
            /// is the u-x - Coordinate of the texture in flat texturing mode</summary>
            public float UpperLineLength;
            /// <summary> the calculated length of the lower line - the GIA-Value
            /// is the u-x - Coordinate of the texture in flat texturing mode</summary>
            public float LowerLineLength;
            /// <summary> Thickness of the chart in virtual pixel</summary>
            public float Radius;
            /// <summary>the threshold value of the Angle, at which a line bend is considered a rounded corner. At such situations
            /// there will be added a calculated vertex to avoid "sharp knives" on outside corners.</summary>
            public float EdgeThresh;

            /// <summary> flag that indicates wether gaps are drawn over zero-valued values or not</summary>
            public bool ShowZeroGaps;

            /// <summary> fraction of the values to draw on X - axis</summary>
            public double VisibilityX;

            /// <summary> the aspect of Y - values to show</summary>
            public ValueVisibility VisibilityY;

            /// <summary> the value that forces a premature stop of drawing </summary>
            public float StopFlag;

            /// <summary> does the color vary depending wether GIA-Value is positive or negative and 
            /// a lengthwise texturing?</summary>
            public TextureMode Texturable;

            /// <summary> the Values that are to be drawn
            /// Must not be null</summary>
            public float[] ChartValues;

            /// <summary> internal use only, stores the number of vertex - points to be calculated 
            /// for this Geometry.
            /// </summary>
            internal int NumVerts;

            /// <summary> internal use only, stores the faces - points to be calculated 
            /// for this Geometry.
            /// </summary>
            internal int NumFaces;

            /// <summary> internal use only, stores the Sections - points to be calculated 
            /// for this Geometry.
            /// </summary>
            internal int NumSections;
            /// <summary> internal use only, the calculated points</summary>
            internal Vector2[] Values;
            /// <summary> internal use only, the calculated lines</summary>
            internal LineInfo[] Lines;

            /// <summary>
            /// Compares only inputs set by the constructor. Fields that Update derives, such as the
            /// line lengths, the counts, Values and Lines, take no part. StopFlag uses
            /// float.Equals, so two sets carrying the default NaN stop flag compare equal, which ==
            /// would not allow.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is ParameterSet))
                    return false;

                ParameterSet o = (ParameterSet)obj;

                return (o.Width == Width &&
                    o.ScaleY == ScaleY &&
                    o.Depth == Depth &&
                    o.Radius == Radius &&
                    o.EdgeThresh == EdgeThresh &&
                    o.ShowZeroGaps == ShowZeroGaps &&
                    o.VisibilityX == VisibilityX &&
                    o.VisibilityY == VisibilityY &&
                    o.StopFlag.Equals(this.StopFlag) &&
                    o.Texturable == Texturable &&
                    ValuesEqual(o.ChartValues));
            }

            public override int GetHashCode()
            {
                // The cast binds before the multiplication, so only a VisibilityX of exactly 1
                // adds anything. Width 2, ScaleY 1 and VisibilityX 1.0 give 201 + 5000 = 5201,
                // while VisibilityX 0.5 gives 201. Every field used here is also compared in
                // Equals.
                return (int)(this.Width * 100.0f + this.ScaleY) +
                    (int)this.VisibilityX * 5000;
            }



            /// <summary> checks wether arrays of values contain the same values</summary>
            private bool ValuesEqual(float[] values)
            {
                // Two null arrays count as equal and one null against one non-null does not.
                // Otherwise lengths must match and each element must pass float.Equals, so NaN
                // matches NaN position by position.
                if ((values != null) && (this.ChartValues != null))
                {
                    int l = values.Length;
                    if (l != this.ChartValues.Length)
                        return false;
                    for (int i = 0; i < l; ++i)
                    {
                        if (!values[i].Equals(this.ChartValues[i]))
                            return false;
                    }
                }
                else if ((values == null && this.ChartValues != null) || (values != null && this.ChartValues == null))
                    return false;

                return true;
            }



            #region ParameterSet constructor
            /// <summary>
            /// creates a new parameter set for the Chart with essential variables
            /// </summary>
            /// <param name="width">the size of the X - scale set to 0 to disable drawing</param>
            /// <param name="scaleY">the Scale of the Y - scale</param>
            /// <param name="depth">the size of the z - scale in "universal" units (aka virtual pixel). Set to 0 to disable extrusion</param>
            /// <param name="strength">Thickness of the chart in virtual pixel</param>
            /// <param name="edgeThresh">the threshold value of the Angle, at which a line bend is considered a rounded corner. At such situations
            /// there will be added a calculated vertex to avoid "sharp knives" on outside corners.</param>
            /// <param name="showZeros">flag that indicates wether gaps are drawn over zero-valued values or not</param>
            /// <param name="visibilityX">percentage of values to be shown on X - axis</param>
            /// <param name="visibilityY">type of points to be shown on y</param>
            /// <param name="stopFlag"> the value that forces a premature stop of drawing </param>
            /// <param name="texturable"> does the color vary depending wether GIA-Value is positive or negative and a lengthwise texturing?</param>
            /// <param name="chartValues"> the Values that are to be drawn</param>
            public ParameterSet(float width, float scaleY, float depth,
                float strength, float edgeThresh,
                bool showZeros,
                float visibilityX, ValueVisibility visibilityY, float stopFlag,
                TextureMode texturable, float[] chartValues)
            {

                // Both lengths start at 1 because FillVertexBuffer's Lengthwise branch divides U
                // offsets by them. Update overwrites them only in Lengthwise mode, through the ref
                // arguments of CalculatePoints.
                this.Width = width;
                this.ScaleY = scaleY;
                this.Depth = depth;
                this.UpperLineLength = 1;
                this.LowerLineLength = 1;
                // Half the strength, so the outline lies Radius away from the centre line on each
                // side.
                this.Radius = strength * 0.5f;
                // Converts degrees to radians: 90 gives PI/2, 45 gives PI/4, and anything at or
                // above 180 is pinned to PI. A negative threshold gives 0, which also keeps the
                // radX corner offset at plain Radius later.
                if (edgeThresh >= 180)
                {
                    edgeThresh = 180;
                    this.EdgeThresh = (float)System.Math.PI;
                }
                else if (edgeThresh < 0)
                {
                    edgeThresh = 0;
                    this.EdgeThresh = 0;
                }
                else
                {
                    this.EdgeThresh = (float)((edgeThresh / 180.0) * System.Math.PI);
                }
                this.ShowZeroGaps = showZeros;
                // Clamped again here because the constructor can be called with unclamped values;
                // 250 becomes 100 and then the fraction 1.0.
                if (visibilityX < 0)
                    visibilityX = 0;
                else if (visibilityX > 100)
                    visibilityX = 100;
                this.VisibilityX = visibilityX / 100.0;
                this.VisibilityY = visibilityY;
                this.StopFlag = stopFlag;
                this.Texturable = texturable;

                // Clone throws NullReferenceException on a null array, so callers must pass an
                // array; VLineChart passes noValues instead of null. The clone also keeps the
                // equality key independent of the caller's array.
                this.ChartValues = (float[])chartValues.Clone();

                // Counts stay zero until Update fills them; GenerateResource builds no buffers
                // while they are zero.
                this.NumVerts = 0;
                this.NumFaces = 0;
                this.NumSections = 0;
                Values = null;
                Lines = null;
            }
            #endregion ParameterSet constructor            

            #region ParameterSet internal methods
            /// <summary> calculates the drawable structure </summary>
            internal void Update()
            {
                // Called from GenerateResource on its own unboxed copy, so the counts, points and
                // lines it stores live only in that copy.
                int numVerts = 0;
                int numFaces = 0;
                int valueCount = 0;
                bool recalculateLast = false;
                // A zero or negative width, zero visibility or an empty value array leaves every
                // count at zero and Values and Lines at null.
                if (this.Width > 0 && this.VisibilityX > 0 && this.ChartValues != null && this.ChartValues.Length > 0)
                {
                    try
                    {
                        // Works on a second clone because PrepareValues scales and rounds in
                        // place, and ChartValues must stay unchanged as part of the equality key.
                        float[] usedValues = (float[])this.ChartValues.Clone();
                        // use only visible values
                        usedValues = PrepareValues(usedValues, ref this.VisibilityX,
                            this.VisibilityY, this.StopFlag, 
                            this.ScaleY, this.Texturable, 
                            out valueCount, out recalculateLast);

                        // PrepareValues can lower VisibilityX through its ref argument when a stop
                        // value is found, so the narrowed fraction is what CalculatePoints
                        // receives here.
                        Values = CalculatePoints(usedValues, valueCount, recalculateLast, this.EdgeThresh, (float)this.VisibilityX, this.VisibilityY,
                           (this.Depth != 0), this.Width, this.ShowZeroGaps,
                            out numVerts, out numFaces, out Lines, ref this.UpperLineLength, ref this.LowerLineLength);
                        
                        // CalculatePoints sets lines to null before it can return early, so
                        // NumSections keeps its previous value in that case.
                        if (Lines != null)
                            NumSections = Lines.Length;
                        // if there was an exception in creaing the values this.Values will be null
                        if (Values != null && Values.Length > 0)
                        {
                            this.NumVerts = numVerts;
                            this.NumFaces = numFaces;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure inside the calculation is logged, and the counts keep whatever
                        // they held, normally zero from the constructor.
                        VLog.Error(SR.Charts_Module, SR.E20238, ex, VPopup.Never);
                    }
                }
                // The index buffer uses 16-bit indices (IndexFormat.Bit16), so vertex and face
                // counts must stay below 0xFFFF. GenerateResource calls Update outside its try
                // block, so this exception leaves GenerateResource.
                if (this.NumFaces >= 0xFFFF || this.NumVerts >= 0xFFFF)
                    throw new ArgumentException(SR.E20235);
            }


            /// <summary>
            /// Calculates the (smoothed) visible points to be drawn - real arrays
            /// </summary>
            private static float[] PrepareValues(float[] values, ref double visibilityX, ValueVisibility visibilityY, 
                float stopValue, float scaleY, TextureMode texMode, out int valueCount, out bool recalculateLast)
            {

                // Steps: find the stop value, shrink the visible fraction to end before it, turn
                // the fraction into a value count and a partial-point flag, then scale and round
                // the values the later steps will read.
                recalculateLast = false;
                int allValues = values.Length;
                // Holds the index of the first value equal to stopValue, or -1 when none is found;
                // a NaN stop value matches the first NaN in the data.
                double stopIndex = -1;
                // look for stopValue
                for (int i = 0; i < allValues; ++i)
                {
                    if (values[i].Equals(stopValue))
                    {
                        stopIndex = i;
                        break;
                    }
                }

                // With 5 values and the stop value at index 3, (3 - 1) / 4 = 0.5, so visibility
                // 1.0 drops to 0.5 and drawing ends at index 2. A stop value at index 0 gives
                // -0.25, and then the value count below becomes 0.
                if (stopIndex != -1)
                {
                    // if there is a stopvalue, make sure that it is still visible, even if visibility was
                    // smaller than the position of the stopValue.
                    // this is not true of visibility was set to 0.
                    double additionalVis = (stopIndex - 1) / (float)(allValues - 1);
                    if (additionalVis < visibilityX)
                        visibilityX = additionalVis;

                }
                // now check the value count
                if (visibilityX == 1)
                    valueCount = values.Length;
                else if (visibilityX > 0)
                {
                    // For 5 values and 0.6: 0.6 * 4 = 2.4, truncated to 2, plus 1 gives 3 values
                    // (indices 0..2).
                    valueCount = (int)(visibilityX * (allValues - 1)) + 1;
                    // this bolean is about to checking wether the float visibility value
                    // is bigger than the int valueCount - value. If so, then do recalculate
                    // the last point in a way that it fits
                    double realIndexCount = (valueCount - 1);
                    // Continuing the example, 2 < 2.4, so recalculateLast is set and
                    // GetPointCollection adds an interpolated point at 60% of the width. At 0.5
                    // the product is exactly 2 and no partial point is added.
                    double floatIndexCount = visibilityX * (allValues - 1);
                    if (realIndexCount < floatIndexCount)
                        recalculateLast = true;

                }
                else
                    valueCount = 0;

                // make sure, that needed values are availabe
                if ((scaleY != 1) || (int)visibilityY != 0)
                {
                    // One more value than is visible is processed when it exists, because the
                    // partial last point interpolates towards values[valueCount].
                    int arrayRange = valueCount;
                    if (arrayRange < values.Length)
                        ++arrayRange;
                    // Lengthwise texturing walks the whole value array in CalculatePoints to
                    // measure U lengths, so every value must be scaled.
                    if (texMode == TextureMode.Lengthwise)
                        arrayRange = values.Length;

                    // Mode 0 only scales. The other modes round to PRECISION (5) decimal places,
                    // so 0.1234567 * 2 becomes 0.24691. These values are then tested for being
                    // exactly zero when filtering.
                    if ((int)visibilityY == 0)
                    {
                        for (int i = 0; i < arrayRange; ++i)
                            values[i] = values[i] * scaleY;
                    }
                    else if (scaleY == 1)
                    {
                        for (int i = 0; i < arrayRange; ++i)
                            values[i] = (float)Math.Round(values[i], PRECISION);
                    }
                    else
                    {
                        for (int i = 0; i < arrayRange; ++i)
                            values[i] = (float)Math.Round((values[i] * scaleY), PRECISION);
                    }
                }
                return values;
            }

            /// <summary>
            /// Calculates all (smoothed) points to draw with the given parameters. This is the complete
            /// calculation of all needed data for the pixel shader.
            /// </summary>
            /// <param name="values">The Values that are to be drawn</param>
            /// <param name="edgeThresh">the smoothening threshold</param>
            /// <param name="visibilityType">the visible points on the Y axis</param>
            /// <param name="extruded">is there a depth?</param>
            /// <param name="sizeX">the X - size of the chart in virtual pixels</param>
            /// <param name="showZeros">Show gaps in the Line on zero values</param>
            /// <param name="verts">out: number of actual calculated vertex-points</param>
            /// <param name="faces">out: number of actual calculated faces</param>
            /// <param name="lines">out: the calculated Sections info</param>
            /// <param name="byRef_upper">the Length of all "all lines"</param>
            /// <param name="byRef_lower">the Length of all "fill down lines"</param>
            /// <param name="visibilityX">the fraction of visible values</param>
            /// <returns></returns>
            private Vector2[] CalculatePoints(float[] values, int valueCount, bool recalculateLast, float edgeThresh, float visibilityX, ValueVisibility visibilityY,
                bool extruded, float sizeX, bool showZeros,
               out int verts, out int faces, out LineInfo[] lines, ref float upperLength, ref float lowerLength)
            {
                // Steps: build points with zero crossings, classify each three-point window into a
                // LineInfo while counting vertices and faces, measure U lengths for Lengthwise
                // texturing, drop points that no LineInfo uses, then add extrusion counts.
                verts = 0;
                faces = 0;
                lines = null;
                int l;
                // Number of visible segments; 3 visible values give 2.
                int valueLength = valueCount - 1;
                List<LineInfo> lineCollection = new List<LineInfo>(valueCount);
                List<Vector2> points = new List<Vector2>(valueCount);
                Vector2[] pts = null;
                Vector2 start = default(Vector2);
                Vector2 middle = default(Vector2);
                Vector2 end = default(Vector2);

                // Spacing comes from the full array length, not the visible count, so hiding
                // values does not stretch the rest. A width of 2 over 5 values gives 0.5.
                double xDiff = (sizeX / (float)(values.Length - 1));


                // We won't have enough for that, just skip
                if (valueLength < 1 && !recalculateLast)
                    return null;

                float angle;
                Turn turning;
                Vector2 lastDir = default(Vector2);
                // lastDir is the direction of the final drawn segment. It is used to extrapolate a
                // point past the end, so the End piece has a following point for its bisector.
                if (valueCount > 1)
                {
                    lastDir.X = (float)xDiff;
                    // With the default values at 60%, lastDir is (0.5, 0.9 - 0.6) = (0.5, 0.3).
                    // Without a partial point it is the step between the last two visible values
                    // instead.
                    if (recalculateLast)
                        lastDir.Y = (values[valueCount] - values[valueCount - 1]);
                    else
                        lastDir.Y = (values[valueCount - 1] - values[valueCount - 2]);
                }


                // Only the visible part is turned into points here; the Lengthwise pass below
                // builds its own points over all values.
                points = GetPointCollection(values, valueCount, xDiff, 0.0, sizeX, visibilityX, visibilityY, recalculateLast);

                if (visibilityY == ValueVisibility.All)
                {
                    pts = points.ToArray();
                    // We won't have enough for that, just skip
                   
                    l = pts.Length;
                    // The first two vertices are the pair across the start point, written by
                    // FillVertexBuffer's first-pair step.
                    if (l > 1)
                        verts = 2;
                    // l becomes the number of interior corners, each examined as a
                    // start/middle/end window; with 4 points there are 2.
                    l -= 2;
                    if (showZeros)
                    {
                        // Go trough all sections
                        for (int i = 0; i < l; i++)
                        {
                            start = pts[i];
                            middle = pts[(i + 1)];
                            end = pts[(i + 2)];

                            // Calculate the angle, so we can know if we add rounded corners
                            angle = GetLineSectionsAngle(start.X, start.Y, middle.X, middle.Y, end.X, end.Y, out turning);

                            // store this piece of line
                            lineCollection.Add(new LineInfo(i, turning, angle, middle - start,
                                PointState.Middle, true, angle < edgeThresh));

                            // Each corner adds a pair and two triangles. With the default values
                            // at 60%, the four points give two Middle pieces plus the End piece: 8
                            // vertices and 6 faces when no corner is smoothed.
                            verts += 2;
                            faces += 2;

                            // A corner sharper than EdgeThresh gets one chamfer vertex and one
                            // triangle to close the outside of the bend.
                            if (angle < edgeThresh)
                            {
                                verts += 1;
                                faces += 1;
                            }
                        }

                        // The End piece gets a straight angle (PI) and Turn.None, and its LastNext
                        // is the last point plus lastDir.
                        if (l >= 0)
                        {
                            // Always add the end piece
                            lineCollection.Add(new LineInfo(l, Turn.None, (float)Math.PI, pts[(l + 1)] - pts[l],
                                PointState.End, true, pts[(l + 1)] + lastDir));

                            verts += 2;
                            faces += 2;
                        }
                    }
                    else
                    {
                        // Seeded with 1 so that, if the loop below never runs, the end-piece test
                        // still sees a non-zero middle and adds the End piece.
                        middle.Y = 1;
                        // Go trough all valid sections
                        for (int i = 0; i < l; i++)
                        {
                            start = pts[i];
                            middle = pts[(i + 1)];
                            end = pts[(i + 2)];

                            // Calculate the angle, so we can know if we add rounded corners
                            angle = GetLineSectionsAngle(start.X, start.Y, middle.X, middle.Y, end.X, end.Y, out turning);

                            // are there any visible values at all
                            if (!(start.Y == 0 && middle.Y == 0 && end.Y == 0))
                            {
                                // Windows made of three zeros get no LineInfo at all. A window
                                // whose middle and end are zero closes the run with an End piece.
                                if (middle.Y == 0 && end.Y == 0)
                                {
                                    // The End piece's pair is counted once below, together with
                                    // the two triangles of its last quad.
                                    lineCollection.Add(new LineInfo(i, turning, angle, middle - start,
                                        PointState.End, true, end));
                                    faces += 2;
                                }
                                else if (start.Y == 0 && middle.Y == 0)
                                {
                                    // A window whose start and middle are zero opens a new run:
                                    // the invisible Start piece carries the hidden start point in
                                    // LastNext and adds the new pair but no faces.
                                    lineCollection.Add(new LineInfo(i, turning, angle, middle - start,
                                        PointState.Start, false, start));
                                }
                                else
                                {
                                    // store this piece of line
                                    lineCollection.Add(new LineInfo(i, turning, angle, middle - start,
                                        PointState.Middle, true, angle < edgeThresh));
                                    // Counted only for ordinary visible pieces; the End branch
                                    // counted its faces above and the Start branch has none.
                                    faces += 2;
                                    if (angle < edgeThresh)
                                    {
                                        verts += 1;
                                        faces += 1;
                                    }
                                }

                                // Every window that is not all zero contributes a pair of
                                // vertices.
                                verts += 2;
                            }
                        }

                        // Always add the end piece
                        if (l >= 0 && (middle.Y != 0 || end.Y != 0))
                        {
                            // Added unless the last window ended on two zeros, which would only
                            // draw along the axis.
                            lineCollection.Add(new LineInfo(l, Turn.None, (float)Math.PI, pts[(l + 1)] - pts[l],
                                PointState.End, true, pts[(l + 1)] + lastDir));
                            verts += 2;
                            faces += 2;
                        }
                    }
                }
                else if (visibilityY == ValueVisibility.Positive)
                {
                    // Positive mode: runs break where the line drops below zero.
                    // GetPointCollection splits each sign change at an inserted Y = 0 point, so
                    // the zero tests below find run boundaries.
                    pts = points.ToArray();
                    // We won't have enough for that, just skip
                    l = pts.Length;
                    if (l > 1)
                    {
                        // The starting pair exists only if the chart begins in a drawn part: a
                        // positive first point, a zero followed by a positive point, or two zeros
                        // while zeros are shown.
                        if (pts[0].Y > 0 || (pts[0].Y == 0 && pts[1].Y > 0) ||
                            (showZeros && pts[0].Y == 0 && pts[1].Y == 0))
                            verts = 2;
                    }
                    l -= 2;
                    if (showZeros)
                    {
                        // Go trough all sections
                        for (int i = 0; i < l; i++)
                        {
                            start = pts[i];
                            middle = pts[(i + 1)];
                            end = pts[(i + 2)];

                            // Calculate the angle, so we can know if we add rounded corners
                            angle = GetLineSectionsAngle(start.X, start.Y, middle.X, middle.Y, end.X, end.Y, out turning);
                            // A window starting above zero keeps the run going unless it falls
                            // through a zero point into negatives; then it ends there with an End
                            // piece whose LastNext is the negative point.
                            if (start.Y > 0)
                            {
                                if (middle.Y == 0 && end.Y < 0)
                                    // store this piece of line
                                    lineCollection.Add(new LineInfo(i, turning, angle, middle - start,
                                        PointState.End, true, end));
                                else
                                {
                                    // store this piece of line
                                    lineCollection.Add(new LineInfo(i, turning, angle, middle - start,
                                        PointState.Middle, true, angle < edgeThresh));
                                    if (angle < edgeThresh)
                                    {
                                        verts += 1;
                                        faces += 1;
                                    }
                                }
                                faces += 2;
                                verts += 2;
                            }
                            else if (start.Y == 0)
                            {
                                // From zero upwards is an ordinary piece. A flat zero stays drawn
                                // when zeros are shown and the line does not continue downwards.
                                if (middle.Y > 0)
                                {
                                    faces += 2;
                                    verts += 2;
                                    // store this piece of line
                                    lineCollection.Add(new LineInfo(i, turning, angle, middle - start,
                                        PointState.Middle, true, angle < edgeThresh));
                                    if (angle < edgeThresh)
                                    {
                                        verts += 1;
                                        faces += 1;
                                    }
                                }
                                else if (middle.Y == 0)
                                {
                                    if (end.Y >= 0)
                                    {
                                        // store this piece of line
                                        lineCollection.Add(new LineInfo(i, turning, angle, middle - start,
                                            PointState.Middle, true, angle < edgeThresh));
                                        if (angle < edgeThresh)
                                        {
                                            verts += 1;
                                            faces += 1;
                                        }
                                    }
                                    else
                                    {
                                        // store this piece of line
                                        lineCollection.Add(new LineInfo(i, turning, angle, middle - start,
                                            PointState.End, true, end));
                                    }
                                    faces += 2;
                                    verts += 2;
                                }
                            }
                            else
                            {
                                // A window starting below zero reaches the drawn side only through
                                // a zero point; if the line then stays at or above zero, an
                                // invisible Start piece opens a new run.
                                if (middle.Y == 0 && end.Y >= 0)
                                {
                                    // store this piece of line
                                    lineCollection.Add(new LineInfo(i, turning, angle, middle - start,
                                        PointState.Start, false, start));
                                    verts += 2;
                                }
                            }
                        }

                        // Always add the end piece
                        if (l >= 0)
                        {
                            // The last segment is drawn if it starts above zero, or at zero
                            // without going negative.
                            start = pts[l];
                            end = pts[(l + 1)];
                            if (start.Y > 0 || ((start.Y == 0) && (end.Y >= 0)))
                            {
                                lineCollection.Add(new LineInfo(l, Turn.None, (float)Math.PI, end - start,
                                    PointState.End, true, end + lastDir));
                                verts += 2;
                                faces += 2;
                            }
                        }
                    }
                    else
                    {
                        // Go trough all sections
                        for (int i = 0; i < l; i++)
                        {
                            start = pts[i];
                            middle = pts[(i + 1)];
                            end = pts[(i + 2)];

                            // Calculate the angle, so we can know if we add rounded corners
                            angle = GetLineSectionsAngle(start.X, start.Y, middle.X, middle.Y, end.X, end.Y, out turning);
                            // Without zero gaps, a zero point only continues a run when the line
                            // rises again right after it.
                            if (start.Y > 0)
                            {
                                if (middle.Y > 0 || (middle.Y == 0 && end.Y > 0))
                                {
                                    // store this piece of line
                                    lineCollection.Add(new LineInfo(i, turning, angle, middle - start,
                                        PointState.Middle, true, angle < edgeThresh));
                                    if (angle < edgeThresh)
                                    {
                                        verts += 1;
                                        faces += 1;
                                    }
                                }
                                else
                                {
                                    // store this piece of line
                                    lineCollection.Add(new LineInfo(i, turning, angle, middle - start,
                                        PointState.End, true, end));

                                }

                                faces += 2;
                                verts += 2;
                            }
                            else if (start.Y == 0)
                            {
                                // A zero that leads into a rise starts a visible piece. Two zeros
                                // followed by a rise begin a new run with a Start piece.
                                if (middle.Y > 0)
                                {
                                    faces += 2;
                                    verts += 2;
                                    // store this piece of line
                                    lineCollection.Add(new LineInfo(i, turning, angle, middle - start,
                                        PointState.Middle, true, angle < edgeThresh));
                                    if (angle < edgeThresh)
                                    {
                                        verts += 1;
                                        faces += 1;
                                    }
                                }
                                else if (middle.Y == 0 && end.Y > 0)
                                {
                                    // store this piece of line
                                    lineCollection.Add(new LineInfo(i, turning, angle, middle - start,
                                        PointState.Start, false, start));
                                    verts += 2;
                                }
                            }
                            else
                            {
                                // From a negative point, the only way into a drawn run is through
                                // a zero followed by a positive value.
                                if (middle.Y == 0 && end.Y > 0)
                                {
                                    // store this piece of line
                                    lineCollection.Add(new LineInfo(i, turning, angle, middle - start,
                                        PointState.Start, false, start));
                                    verts += 2;
                                }
                            }
                        }

                        // Always add the end piece
                        if (l >= 0)
                        {
                            start = pts[l];
                            end = pts[(l + 1)];
                            // The final segment is drawn only if either end lies above zero.
                            if (start.Y > 0 || end.Y > 0)
                            {
                                lineCollection.Add(new LineInfo(l, Turn.None, (float)Math.PI, end - start,
                                PointState.End, true, end + lastDir));
                                verts += 2;
                                faces += 2;
                            }
                        }
                    }
                }
                else
                {
                    // Every VisibilityY other than All and Positive takes this branch, which
                    // mirrors the Positive one with the sign tests reversed.
                    pts = points.ToArray();
                    // We won't have enough for that, just skip
                    l = pts.Length;
                    if (l > 1)
                    {
                        // The starting pair exists when the chart begins below zero, at zero and
                        // then falling, or on two zeros while zeros are shown.
                        if (pts[0].Y < 0 || (pts[0].Y == 0 && pts[1].Y < 0) ||
                            (showZeros && pts[0].Y == 0 && pts[1].Y == 0))
                            verts = 2;
                    }
                    l -= 2;
                    if (showZeros)
                    {
                        // Go trough all sections
                        for (int i = 0; i < l; i++)
                        {
                            start = pts[i];
                            middle = pts[(i + 1)];
                            end = pts[(i + 2)];

                            // Calculate the angle, so we can know if we add rounded corners
                            angle = GetLineSectionsAngle(start.X, start.Y, middle.X, middle.Y, end.X, end.Y, out turning);

                            // A window starting below zero ends its run when it climbs through a
                            // zero point into positive values.
                            if (start.Y < 0)
                            {
                                if (middle.Y == 0 && end.Y > 0)
                                    // store this piece of line
                                    lineCollection.Add(new LineInfo(i, turning, angle, middle - start,
                                        PointState.End, true, end));
                                else
                                {
                                    // store this piece of line
                                    lineCollection.Add(new LineInfo(i, turning, angle, middle - start,
                                        PointState.Middle, true, angle < edgeThresh));
                                    if (angle < edgeThresh)
                                    {
                                        verts += 1;
                                        faces += 1;
                                    }
                                }
                                faces += 2;
                                verts += 2;
                            }
                            else if (start.Y == 0)
                            {
                                if (middle.Y < 0)
                                {
                                    faces += 2;
                                    verts += 2;
                                    // store this piece of line
                                    lineCollection.Add(new LineInfo(i, turning, angle, middle - start,
                                        PointState.Middle, true, angle < edgeThresh));
                                    if (angle < edgeThresh)
                                    {
                                        verts += 1;
                                        faces += 1;
                                    }
                                }
                                else if (middle.Y == 0)
                                {
                                    // A flat zero stays drawn unless the line climbs afterwards,
                                    // in which case it becomes an End piece.
                                    if (end.Y <= 0)
                                    {
                                        // store this piece of line
                                        lineCollection.Add(new LineInfo(i, turning, angle, middle - start,
                                            PointState.Middle, true, angle < edgeThresh));
                                        if (angle < edgeThresh)
                                        {
                                            verts += 1;
                                            faces += 1;
                                        }
                                    }
                                    else
                                    {
                                        // store this piece of line
                                        lineCollection.Add(new LineInfo(i, turning, angle, middle - start,
                                            PointState.End, true, end));
                                    }
                                    faces += 2;
                                    verts += 2;
                                }
                            }
                            else
                            {
                                // From a positive point, a new run opens at a zero point that is
                                // followed by a value at or below zero.
                                if (middle.Y == 0 && end.Y <= 0)
                                {
                                    // store this piece of line
                                    lineCollection.Add(new LineInfo(i, turning, angle, middle - start,
                                        PointState.Start, false, start));
                                    verts += 2;
                                }
                            }
                        }

                        // Always add the end piece
                        if (l >= 0)
                        {
                            start = pts[l];
                            end = pts[(l + 1)];
                            // The last segment is drawn if it starts below zero, or at zero
                            // without rising.
                            if (start.Y < 0 || ((start.Y == 0) && (end.Y <= 0)))
                            {
                                lineCollection.Add(new LineInfo(l, Turn.None, (float)Math.PI, end - start,
                                    PointState.End, true, end + lastDir));
                                verts += 2;
                                faces += 2;
                            }
                        }
                    }
                    else
                    {
                        // Go trough all sections
                        for (int i = 0; i < l; i++)
                        {
                            start = pts[i];
                            middle = pts[(i + 1)];
                            end = pts[(i + 2)];
                            // Calculate the angle, so we can know if we add rounded corners
                            angle = GetLineSectionsAngle(start.X, start.Y, middle.X, middle.Y, end.X, end.Y, out turning);

                            // Without zero gaps, a run continues below zero, or through a zero
                            // point only when the line falls again right after it.
                            if (start.Y < 0)
                            {
                                if (middle.Y < 0 || (middle.Y == 0 && end.Y < 0))
                                {
                                    // store this piece of line
                                    lineCollection.Add(new LineInfo(i, turning, angle, middle - start,
                                        PointState.Middle, true, angle < edgeThresh));
                                    if (angle < edgeThresh)
                                    {
                                        verts += 1;
                                        faces += 1;
                                    }
                                }
                                else
                                {
                                    // store this piece of line
                                    lineCollection.Add(new LineInfo(i, turning, angle, middle - start,
                                        PointState.End, true, end));
                                }
                                faces += 2;
                                verts += 2;
                            }
                            else if (start.Y == 0)
                            {
                                // A zero that leads into a fall starts a visible piece; two zeros
                                // followed by a fall open a new run.
                                if (middle.Y < 0)
                                {
                                    faces += 2;
                                    verts += 2;
                                    // store this piece of line
                                    lineCollection.Add(new LineInfo(i, turning, angle, middle - start,
                                        PointState.Middle, true, angle < edgeThresh));
                                    if (angle < edgeThresh)
                                    {
                                        verts += 1;
                                        faces += 1;
                                    }
                                }
                                else if (middle.Y == 0 && end.Y < 0)
                                {
                                    // store this piece of line
                                    lineCollection.Add(new LineInfo(i, turning, angle, middle - start,
                                        PointState.Start, false, start));
                                    verts += 2;
                                }
                            }
                            else
                            {
                                // Coming from above zero, a run starts only at a zero point
                                // followed by a negative value.
                                if (middle.Y == 0 && end.Y < 0)
                                {
                                    // store this piece of line
                                    lineCollection.Add(new LineInfo(i, turning, angle, middle - start,
                                        PointState.Start, false, start));
                                    verts += 2;
                                }
                            }
                        }

                        // Always add the end piece
                        if (l >= 0)
                        {
                            start = pts[l];
                            end = pts[(l + 1)];
                            // The final segment is drawn only if either end lies below zero.
                            if (start.Y < 0 || end.Y < 0)
                            {
                                lineCollection.Add(new LineInfo(l, Turn.None, (float)Math.PI, end - start,
                                    PointState.End, true, end + lastDir));

                                verts += 2;
                                faces += 2;
                            }
                        }
                    }
                }
                // The LineInfo array is fixed here. The Lengthwise pass below writes U offsets
                // into these entries, and FillVertexBuffer and FillIndexBuffer walk them in this
                // order.
                lines = lineCollection.ToArray();

                #region flat texture coord

                // ok, this is quite ugly - this would be drawn anyway in the GeometryLoop below, but 
                // we have to create a temporary array, so there is no other possibilty but to 
                // parse the lines twice...
                if (Texturable == TextureMode.Lengthwise)
                {
                    // Points over all values, not just the visible ones, so U lengths and offsets
                    // do not depend on how much of the chart is visible; PrepareValues scaled the
                    // whole array for this mode.
                    pts = GetPointCollection(values, values.Length, xDiff, 0.0, sizeX, visibilityX, visibilityY, recalculateLast).ToArray();
                    l = pts.Length - 2;
                    LineInfo[] newLines = new LineInfo[(l + 1)];
                    int allLines = newLines.Length;
                   
                    for (int i = 0; i < l; i++)
                    {
                        start = pts[i];
                        middle = pts[(i + 1)];
                        end = pts[(i + 2)];

                        // Calculate the angle, so we can know if we add rounded corners
                        angle = GetLineSectionsAngle(start.X, start.Y, middle.X, middle.Y, end.X, end.Y, out turning);
                        // A corner counts as smoothed only if it is below the threshold by more
                        // than 0.00001, so an angle sitting on the threshold is not chamfered.
                        bool smoothed = Math.Abs(angle - edgeThresh) > 0.00001f && angle < edgeThresh;


                        // Every window here is a visible Middle piece; this array only mirrors the
                        // outline walk of FillVertexBuffer to measure lengths.
                        newLines[i] = new LineInfo(i, turning, angle, middle - start,
                            PointState.Middle, true,
                            smoothed);
                    }

                    // The end piece takes the last slot, with the last point plus lastDir as its
                    // following point.
                    if (l >= 0)
                    {
                        // Always add the end piece
                        newLines[allLines - 1] = new LineInfo(l, Turn.None, (float)Math.PI, pts[(l + 1)] - pts[l],
                            PointState.End, true, pts[(l + 1)] + lastDir);
                    }

                    #region local drawing variables
                    Vector2 point = default(Vector2);
                    Vector2 getToThisPoint = default(Vector2);
                    Vector2 segment = default(Vector2);
                    Vector2 nextDirection = default(Vector2);
                    Vector2 previousDirection = default(Vector2);
                    Vector2 directionBisecting = default(Vector2);
                    Vector2 bisectingNormalized = default(Vector2);
                    Vector2 intersection = default(Vector2);
                    Vector2 rhs = default(Vector2);
                    Vector2 lhs = default(Vector2);
                    Vector2 afterPoint = default(Vector2);
                    Vector2 thlast = default(Vector2);
                    float upperUStart = 0;
                    float lowerUStart = 0;
                    float rEnd = 0;
                    float extend = Radius;
                    float cornerRadius = Radius;
                    float lastCornerRadius = Radius;
                    float radX = Radius;
                    float lastLenSqr, currLenSqr;
                    bool drawFirstPoints = true;
                    int pointSelect = 0;
                    Turn lastTurning = Turn.None;
                    // radX is the distance from the corner point to the chamfer line along the
                    // bisector. With Radius 0.05 and EdgeThresh PI/2 it is 0.05 / sin(PI/4), about
                    // 0.0707.
                    if (this.EdgeThresh > 0)
                        // gets the radius for a threshold turning between each segment in radians
                        radX = (float)((Radius) / Math.Sin(this.EdgeThresh * 0.5));
                    LineInfo n;
                    #endregion
                    // Repeats the outline geometry of FillVertexBuffer, but instead of writing
                    // vertices it sums the distances between consecutive outline points. rhs-side
                    // distances go to lowerUStart and lhs-side distances to upperUStart.
                    for (int lineIndex = 0; lineIndex < allLines; lineIndex++)
                    {
                        n = newLines[lineIndex];


                        rEnd = 0;
                        // prepare Points
                        start = pts[lineIndex];
                        middle = pts[(lineIndex + 1)];
                        // Middle pieces take their third point from the array; the End piece uses
                        // its stored extrapolated point.
                        if (n.NextPointState != PointState.End)
                        {
                            end = pts[(lineIndex + 2)];
                        }
                        else
                            end = n.LastNext;

                        #region get me variables

                        nextDirection = n.DirNormalized;
                        afterPoint = end - middle;

                        // The segment direction rotated by -90 degrees: direction (1,0) gives
                        // (0,-1), so rhs lies below and lhs above the line.
                        previousDirection.X = n.DirNormalized.Y;
                        previousDirection.Y = -n.DirNormalized.X;

                        thlast.X = afterPoint.Y;
                        thlast.Y = -afterPoint.X;
                        thlast.Normalize();

                        // Adds the normals of this and the next segment to get the corner
                        // bisector, and reverses it for left turns, so the corner vertices land on
                        // the proper sides.
                        directionBisecting = previousDirection + thlast;
                        if (n.Turning == Turn.Left)
                            directionBisecting *= -1;
                        directionBisecting.Normalize();
                        #endregion
                        // extend limits how far a corner vertex may move from the middle point:
                        // the square root of the shorter squared neighbour length plus Radius
                        // squared.
                        currLenSqr = nextDirection.LengthSquared();
                        lastLenSqr = afterPoint.LengthSquared();
                        // decide wether we have to restrict the offset at higher velocities
                        if (currLenSqr < lastLenSqr)
                        {
                            extend = (float)Math.Sqrt(currLenSqr + (Radius * Radius));
                        }
                        else
                            extend = (float)Math.Sqrt(lastLenSqr + (Radius * Radius));
                        // cornerRadius = Radius / sin(angle / 2): a straight angle (PI) gives
                        // Radius, and a right angle gives about 1.414 * Radius. extend is never
                        // allowed below it.
                        if (n.Angle > 0)
                            // gets the radius for the last turning in radians
                            cornerRadius = (float)(Radius / Math.Sin(n.Angle * 0.5f));
                        else
                            cornerRadius = Radius;
                        if (extend < cornerRadius)
                            extend = cornerRadius;
                        // draw as often as neccessary
                        if (drawFirstPoints)
                        {
                            // The outline starts with the pair across the first point; both
                            // positions seed the running distance sums.
                            rhs = start + previousDirection * Radius;
                            lhs = start - previousDirection * Radius;
                            // do not retrigger this fragment ;-)
                            drawFirstPoints = false;
                        }
                        // Right turns and straight pieces put the miter point on the rhs side: the
                        // rhs offset line meets the bisector through the middle point.
                        if (n.Turning != Turn.Left)
                        {
                            //rounded intersection for the upper side
                            LineIntersect.GetIntersection2D(start + previousDirection * Radius, nextDirection, middle, directionBisecting, out point);
                            // make sure vectorspace does not 
                            // perform backwards, if it would do so, 
                            // we have asymetric looking points
                            getToThisPoint = point - middle;
                            // A miter farther than extend from the middle is pulled back onto the
                            // bisector. After a right turn the point instead keeps at least
                            // lastCornerRadius from the start, along the previous bisector.
                            if (getToThisPoint.Length() > extend)
                                point = middle + directionBisecting * extend;
                            else if (lastTurning == Turn.Right)
                            {
                                getToThisPoint = start - point;
                                if (getToThisPoint.Length() < lastCornerRadius)
                                    point = start + bisectingNormalized * lastCornerRadius;
                            }
                            segment = point - rhs;
                            rhs = point;
                            lowerUStart += segment.Length();

                            // Unsmoothed corners get a plain miter on the lhs side too. Smoothed
                            // corners cut it with a chamfer line perpendicular to the bisector,
                            // radX from the middle.
                            if (!n.SmoothedEdge)
                            {
                                LineIntersect.GetIntersection2D(start - previousDirection * Radius, nextDirection, middle, -directionBisecting, out point);
                                if (lastTurning == Turn.Left)
                                {
                                    getToThisPoint = start - point;
                                    if (getToThisPoint.Length() < lastCornerRadius)
                                        point = start + bisectingNormalized * lastCornerRadius;
                                }
                                segment = point - lhs;
                                lhs = point;
                                upperUStart += segment.Length();
                            }
                            else
                            {
                                intersection.X = directionBisecting.Y;
                                intersection.Y = -directionBisecting.X;
                                // The lhs outline meets the chamfer line first. The second
                                // intersection with the next segment's offset line gives the
                                // chamfer length rEnd.
                                LineIntersect.GetIntersection2D(middle - directionBisecting * radX, intersection, start - previousDirection * Radius, nextDirection, out point);
                                if (lastTurning == Turn.Left)
                                {
                                    getToThisPoint = start - point;
                                    if (getToThisPoint.Length() < lastCornerRadius)
                                        point = start + bisectingNormalized * lastCornerRadius;
                                }
                                segment = point - lhs;
                                lhs = point;
                                upperUStart += segment.Length();

                                LineIntersect.GetIntersection2D(middle - directionBisecting * radX, intersection, middle - thlast * Radius, afterPoint, out point);
                                segment = point - lhs;
                                lhs = point;
                                rEnd = segment.Length();
                            }
                        }
                        else
                        {

                            // Left turns swap the roles: the rhs side gets the plain or chamfered
                            // point, and the lhs side gets the restricted miter.
                            if (!n.SmoothedEdge)
                            {
                                //rounded intersection for the upper side
                                LineIntersect.GetIntersection2D(start + previousDirection * Radius, nextDirection, middle, -directionBisecting, out point);
                                if (lastTurning == Turn.Right)
                                {
                                    getToThisPoint = start - point;
                                    if (getToThisPoint.Length() < lastCornerRadius)
                                        point = start + bisectingNormalized * lastCornerRadius;
                                }
                                segment = point - rhs;
                                rhs = point;
                                lowerUStart += segment.Length();
                            }
                            else
                            {
                                intersection.X = -directionBisecting.Y;
                                intersection.Y = directionBisecting.X;
                                LineIntersect.GetIntersection2D(start + previousDirection * Radius, nextDirection, middle - directionBisecting * radX, intersection, out point);
                                if (lastTurning == Turn.Right)
                                {
                                    getToThisPoint = start - point;
                                    if (getToThisPoint.Length() < lastCornerRadius)
                                        point = start + bisectingNormalized * lastCornerRadius;
                                }
                                segment = point - rhs;
                                rhs = point;
                                lowerUStart += segment.Length();
                            }
                            LineIntersect.GetIntersection2D(start - previousDirection * Radius, nextDirection, middle, directionBisecting, out point);
                            getToThisPoint = point - middle;
                            if (getToThisPoint.Length() > extend)
                                point = middle + directionBisecting * extend;
                            else if (lastTurning == Turn.Left)
                            {
                                getToThisPoint = start - point;
                                if (getToThisPoint.Length() < lastCornerRadius)
                                    point = start + bisectingNormalized * lastCornerRadius;
                            }
                            segment = point - lhs;
                            lhs = point;
                            upperUStart += segment.Length();

                            // On a smoothed left turn the chamfer lies on the rhs side, and its
                            // length becomes rEnd.
                            if (n.SmoothedEdge)
                            {
                                LineIntersect.GetIntersection2D(middle + thlast * Radius, afterPoint, middle - directionBisecting * radX, intersection, out point);
                                segment = point - rhs;
                                rhs = point;
                                rEnd = segment.Length();
                            }
                        }
                        // store the initial state
                        if (pointSelect < lines.Length)
                        {
                            // lines holds only the pieces CalculatePoints kept, in order. An entry
                            // receives the running sums when its AbsLineIndex equals the current
                            // index, and pointSelect then moves on. From here n is that lines
                            // entry whenever one is left, and the code below reads it.
                            n = lines[pointSelect];
                            if (n.AbsLineIndex == lineIndex)
                            {
                                n.Upper_U_Offset = upperUStart;
                                n.Lower_U_Offset = lowerUStart;
                                n.RoundeCornerLength = rEnd;
                                lines[pointSelect++] = n;
                            }
                        }
                        // The chamfer length is added after storing, so it counts towards the next
                        // piece's offsets: upper on right turns, lower otherwise.
                        if (n.SmoothedEdge)
                        {
                            if (n.Turning == Turn.Right)
                                upperUStart += rEnd;
                            else
                                lowerUStart += rEnd;
                        }
                        // Remembered so the next corner can keep its points at least this far from
                        // its start point.
                        lastCornerRadius = cornerRadius;
                        lastTurning = n.Turning;
                        bisectingNormalized = directionBisecting;
                    }
                    // The totals become UpperLineLength and LowerLineLength through the ref
                    // arguments, and FillVertexBuffer divides the stored offsets by them to get U
                    // in 0..1.
                    upperLength = upperUStart;
                    lowerLength = lowerUStart;
                }
                #endregion
                #region end filtering

                // remove "zero lines" from the mesh

                l = 0;
                // Removes points that no LineInfo refers to, so FillVertexBuffer's point cursor,
                // which moves by one for Middle pieces and by two for End pieces, stays aligned
                // with the pieces.
                if (visibilityY == ValueVisibility.All)
                {
                    // With zeros shown, every point is used. Otherwise a zero is dropped when the
                    // point before it that was kept and the point after it are zero too: 1,0,0,0,2
                    // becomes 1,0,0,2.
                    if (!showZeros)
                    {
                        float current;
                        current = 0.0f;
                        while (l < points.Count - 1)
                        {
                            start.Y = points[l].Y;
                            end.Y = points[(l + 1)].Y;

                            if (start.Y == 0.0f && current == 0.0f && end.Y == 0.0f)
                            {
                                points.RemoveAt(l);
                            }
                            else
                            {
                                ++l;
                                current = start.Y;
                            }
                        }

                        // A trailing zero after a kept zero is also dropped.
                        if (points.Count > 0 &&
                            points[(points.Count - 1)].Y == 0.0f && current == 0.0f)
                            points.RemoveAt(l);
                    }
                }
                else if (visibilityY == ValueVisibility.Positive)
                {
                    // current starts negative and end.Y starts positive so that, for a single
                    // point, the tail test below keeps it.
                    float current = -1;
                    end.Y = 1;

                    while (l < points.Count - 1)
                    {
                        start.Y = points[l].Y;
                        end.Y = points[(l + 1)].Y;

                        // Negative points are always dropped. A zero between negative points goes
                        // too, because no drawn piece reaches it.
                        if (start.Y < 0)
                        {
                            points.RemoveAt(l);
                            current = start.Y;
                        }
                        else if (start.Y == 0.0f && current < 0.0f && end.Y < 0)
                        {
                            points.RemoveAt(l);
                        }
                        else
                        {
                            ++l;
                            current = start.Y;
                        }
                    }

                    if (points.Count > 0)
                    {
                        // A final point below zero, or a zero reached from below, belongs to no
                        // drawn piece.
                        if ((end.Y == 0 && current < 0) || end.Y < 0)
                            points.RemoveAt(points.Count - 1);
                    }
                    // With zero gaps, zeros not next to a positive value carry no drawn line and
                    // are removed as well.
                    if (!showZeros)
                    {
                        l = 0;
                        current = 0;
                        while (l < points.Count - 1)
                        {
                            start.Y = points[l].Y;
                            end.Y = points[(l + 1)].Y;

                            if (start.Y == 0.0f && !(current > 0) && !(end.Y > 0))
                            {
                                points.RemoveAt(l);
                            }
                            else
                            {
                                ++l;
                                current = start.Y;
                            }
                        }

                        if (points.Count > 0 &&
                            points[(points.Count - 1)].Y == 0.0f && current == 0.0f)
                            points.RemoveAt(l);
                    }
                }

                else
                {
                    // Mirror of the Positive filter: positive points and zeros surrounded by
                    // positive points are removed.
                    float current = 1;
                    end.Y = -1;
                    while (l < points.Count - 1)
                    {
                        start.Y = points[l].Y;
                        end.Y = points[(l + 1)].Y;

                        if (start.Y > 0)
                        {
                            points.RemoveAt(l);
                            current = start.Y;
                        }
                        else if (start.Y == 0.0f && current > 0.0f && end.Y > 0)
                        {
                            points.RemoveAt(l);
                        }
                        else
                        {
                            ++l;
                            current = start.Y;
                        }
                    }

                    if (points.Count > 0)
                    {
                        if ((end.Y == 0 && current > 0) || end.Y > 0)
                            points.RemoveAt(points.Count - 1);
                    }
                    if (!showZeros)
                    {
                        l = 0;
                        current = 0;
                        while (l < points.Count - 1)
                        {
                            start.Y = points[l].Y;
                            end.Y = points[(l + 1)].Y;

                            // With zero gaps, zeros not next to a negative value are removed.
                            if (start.Y == 0.0f && !(current < 0) && !(end.Y < 0))
                            {
                                points.RemoveAt(l);
                            }
                            else
                            {
                                ++l;
                                current = start.Y;
                            }
                        }

                        if (points.Count > 0 &&
                            points[(points.Count - 1)].Y == 0.0f && current == 0.0f)
                            points.RemoveAt(l);
                    }
                }
                #endregion
                // These points become ParameterSet.Values, the array FillVertexBuffer reads
                // through its point cursor.
                pts = points.ToArray();

                // account the extrusion as well
                l = lines.Length;
                // Extrusion duplicates the front at Depth, doubling both counts. A cap is added
                // when the chart starts drawn: 2 faces and 4 vertices.
                if (extruded && l > 0)
                {
                    faces *= 2;
                    verts *= 2;

                    // account the start cap
                    if (lines[0].NextPointState != PointState.Start)
                    {
                        faces += 2;
                        verts += 4;
                    }
                    // and the side walls
                    int ends = 0;
                    LineInfo info;
                    // Walls add 4 faces per visible piece, plus 2 per smoothed corner, End piece
                    // and Start piece, with two vertices per face. For two unsmoothed visible
                    // pieces, Middle then End, the front's 6 vertices and 4 faces become 12 and 8,
                    // the cap makes 16 and 10, and ends = 4 + 4 + 2 = 10 gives 20 faces and 36
                    // vertices.
                    for (int i = 0; i < l; ++i)
                    {
                        info = lines[i];
                        if (info.IsVisible)
                            ends += 4;
                        if (info.SmoothedEdge)
                            ends += 2;
                        if (info.NextPointState == PointState.End)
                            ends += 2;
                        if (info.NextPointState == PointState.Start)
                            ends += 2;
                    }

                    faces += ends;
                    verts += ends * 2;
                }

                return pts;
            }



            /// <summary>
            /// returns a collection of points in virtual coordinates from the values-array
            /// </summary>
            /// <param name="values">the data</param>
            /// <param name="valueCount">the number of values</param>
            /// <param name="visibilityX">onVisible fraction</param>
            /// <param name="visibilityY">enum: descriping Visible values fraction</param>
            /// <param name="xDiff">real x - length of a segment calculated by size / number of values</param>
            /// <param name="xOffs">the offset of the X axis</param>
            /// <param name="sizeX">Width in virtual pixels</param>
            private static List<Vector2> GetPointCollection(float[] values, int valueCount, double xDiff, double xOffs, float sizeX, float visibilityX, ValueVisibility visibilityY, bool recalculateLast)
            {

                // Points use virtual X positions starting at xOffs and spaced xDiff apart, with Y
                // taken from the prepared values.
                List<Vector2> points = new List<Vector2>();

                // All mode adds one point per visible value and no zero crossings.
                if (visibilityY == ValueVisibility.All)
                {
                    for (int i = 0; i < valueCount; i++)
                    {
                        points.Add(new Vector2((float)xOffs, values[i]));
                        xOffs += xDiff;
                    }

                    // make sure that xOffs ends up at the last drawn point
                    xOffs -= xDiff;

                    // With 5 values, width 2 and visibility 0.6, the points sit at x = 0, 0.5 and
                    // 1.0. visDrawX is 1.2, and the line from 0.6 to 0.9 gives 0.6 + 0.3 / 0.5 *
                    // 0.2 = 0.72, so (1.2, 0.72) is added.
                    if (recalculateLast && values.Length != valueCount)
                    {
                        float vLast = values[valueCount - 1];
                        float vNext = values[valueCount];

                        float visDrawX = visibilityX * sizeX;
                        // adjust the last point according to the yStep for the 0 crossing
                        float lastYOffs = (float)Math.Round(((vNext - vLast) / (float)xDiff * (visDrawX - (float)xOffs) + vLast), PRECISION);
                        // Nothing is added when the visible end does not lie past the last point.
                        if (visDrawX > points[points.Count - 1].X)
                            points.Add(new Vector2(visDrawX, lastYOffs));
                    }
                }
                else
                {
                    // The other modes also insert a Y = 0 point wherever consecutive values change
                    // sign, so each run boundary falls on an exact zero.
                    float zeroX;
                    // between every segment, calculate a y = 0 - crossing, if there is on,
                    // note this will also reset everytime the segment changes its sign,
                    // if the graph is in UseNegative mode, you may wish to remove those,
                    // since it will add flashing to the end of the visible graph
                    for (int i = 0; i < valueCount - 1; i++)
                    {
                        float vLast = values[i];
                        float vNext = values[(i + 1)];

                        // add one visible point per segment
                        points.Add(new Vector2((float)xOffs, values[i]));
                        // now look for y=0 crossings
                        if (XAxisIntersection(vLast, vNext, (float)xDiff, (float)xOffs, false, out zeroX))
                        {
                            // Inserted between the two values, keeping the points ordered by X.
                            points.Add(new Vector2(zeroX, 0));
                        }
                        xOffs += xDiff;
                    }
                    // add the last point as well
                    points.Add(new Vector2((float)xOffs, values[(valueCount - 1)]));

                    // The partial last point is handled as in All mode, but a sign change before
                    // visDrawX first gets its own zero point.
                    if (recalculateLast && values.Length != valueCount)
                    {
                        float vLast = values[valueCount - 1];
                        float vNext = values[valueCount];

                        float visDrawX = visibilityX * sizeX;
                        // adjust the last point according to the yStep for the 0 crossing
                        float lastYOffs = (float)Math.Round(((vNext - vLast) / (float)xDiff * (visDrawX - (float)xOffs) + vLast), PRECISION);
                        if (visDrawX > points[points.Count - 1].X)
                        {
                            // check wether there is another 0 crossing in between
                            if (XAxisIntersection(vLast, vNext, (float)xDiff, (float)xOffs, false, out zeroX) && zeroX < visDrawX)
                            {
                                points.Add(new Vector2(zeroX, 0));
                            }
                            points.Add(new Vector2(visDrawX, lastYOffs));
                        }
                    }

                }
                return points;

            }

            /// <summary>
            /// Calculates the x value at which an intersection over 0 on the Y-Axis is made
            /// </summary>
            private static Boolean XAxisIntersection(float valueY1, float valueY2, float xDiff, float xOffs, bool considerZeros, out float intersect)
            {
                // Both calls here pass considerZeros as false, so only the second branch is taken
                // in this class.
                intersect = -1;
                // consider possibilite in which a value is zero
                if (considerZeros)
                {
                    // create on segments starting 0
                    if (valueY1 == 0 && valueY2 != 0)
                    {
                        // The crossing is placed at the left end of the segment when only the
                        // first value is zero.
                        intersect = xOffs;
                        return true;
                    }
                    // no additional segment needed, because zero lines will be clocked to left
                    else if (valueY1 != 0 && valueY2 == 0)
                        return false;
                    // normal - zero lines would be on "left" x - pos
                    else
                    {
                        // Equal signs never cross zero.
                        if (Math.Sign(valueY1) == Math.Sign(valueY2))
                            return false;

                        // calculates the on - x - position of the y = 0 line
                        intersect = xOffs - valueY1 * xDiff / (valueY2 - valueY1);

                        return true;
                    }

                }
                //ignore zerocases
                else
                {
                    // Segments touching zero already have a zero point at an end, so no crossing
                    // is added.
                    if (Math.Sign(valueY1) == Math.Sign(valueY2) ||
                        valueY1 == 0 || valueY2 == 0)
                        return false;

                    // calculates the on - x - position of the y = 0 line
                    intersect = xOffs - valueY1 * xDiff / (valueY2 - valueY1);
                    // we already have this position in the collection
                    if (intersect == xOffs)
                        return false;

                    // Linear root: from 0.5 at x = 1.0 to -1.5 at x = 1.5, the crossing is at 1.0
                    // - 0.5 * 0.5 / (-2.0) = 1.125. Results equal to either end point are rejected
                    // because that point already exists.
                    float tmp = xOffs + xDiff;
                    // we already have this position in the collection
                    if (intersect == tmp)
                        return false;

                    return true;
                }
            }

            /// <summary>
            /// returns wether the angle at the point formed by the 3 sections is 
            /// calculated with angle<code>float </code> and the turn<code>Turn</code>
            /// (to avoid using double math, but teh full round angle)
            /// </summary>
            private static float GetLineSectionsAngle(float px1, float py1, float px2, float py2, float px3, float py3, out Turn turn)
            {
                // If LineIntersect does not report Intersecting, the result is PI with Turn.None,
                // which is never smoothed.
                turn = Turn.None;
                if (LineIntersect.IsIntersecting(px1, py1, px2, py2, px3, py3) == IntersectionState.Intersecting)
                {
                    // alpha being the inside angle
                    // atan2 calculates on the unit-circle, arcustangent
                    double alpha1, alpha2;

                    // Direction angles of both segments; a horizontal segment gets 0 directly
                    // instead of calling Atan2.
                    float udx = px2 - px1;
                    float vdx = px3 - px2;

                    float udy = py2 - py1;
                    float vdy = py3 - py2;

                    // avoid calling atan on 0/0
                    if (udy == 0)
                        alpha1 = 0.0;
                    else
                        alpha1 = Math.Atan2(udy, udx);

                    // avoid calling atan on 0/0
                    if (vdy == 0)
                        alpha2 = 0.0;
                    else
                        alpha2 = Math.Atan2(vdy, vdx);


                    // The sign of the 2D cross product gives the turn: positive is left, negative
                    // is right, and below 0.0001 in size counts as straight.
                    float cross = udx * vdy - udy * vdx;
                    if (Math.Abs(cross) < 0.0001f)
                    {
                        turn = Turn.None;
                        // For (0,0), (1,1), (2,0) the cross product is -2, so the turn is right
                        // and the angle is PI - (PI/4 + PI/4) = PI/2. That is not below a
                        // 90-degree threshold, so the corner is not smoothed.
                        return (float)(Math.PI + (alpha1 - alpha2));
                    }
                    else if (cross > 0)
                    {
                        turn = Turn.Left;
                        // The mirrored case (0,0), (1,-1), (2,0) gives cross 2, a left turn, and
                        // PI + (-PI/4 - PI/4) = PI/2 as well.
                        return (float)(Math.PI + (alpha1 - alpha2));
                    }
                    else
                    {
                        turn = Turn.Right;
                        return (float)(Math.PI - (alpha1 - alpha2));
                    }
                }
                return (float)Math.PI;
            }
            #endregion

            /// <summary>
            /// Number of decimal places PrepareValues and GetPointCollection round scaled values
            /// to.
            /// </summary>
            static readonly int PRECISION = 5;

            public override string ToString()
            {
                // Debug text covering the inputs, the counts and the computed points.
                return string.Format(
                       "PS Chart: Size {0}x{1}x{2} LineLength {3},{4} Radius {5} EdgeThresh {6} ShowZeroGaps {7} Visibility {8}x{9} StopFlag {10} Tex {11} NumVerts {12} NumFaces {13} NumSections {14}\\n Values {15}", Width, ScaleY, Depth,
                       UpperLineLength, LowerLineLength,
                       Radius, EdgeThresh, ShowZeroGaps, VisibilityX, VisibilityY,
                       StopFlag, Texturable, NumVerts, NumFaces, NumSections, ValuesToString());
            }

            private string ValuesToString()
            {
                string str = "";
                // Lists the computed points in Values, not ChartValues, so it is empty until
                // Update has produced them.
                if (this.Values != null)
                {
                    int l = Values.Length;
                    for (int i = 0; i < l; ++i)
                        str += " " + Values[i].ToString();
                }
                return str;
            }

            #region IResourcePSName Member

            /// <summary> returns the name of the resource for this parameter set</summary>
            public string GetResourcePSName()
            {
                // The name uses only width, Y scale and depth, so different value arrays share a
                // name.
                return string.Format("Line Chart {0} x {1} x {2}", Width, ScaleY, Depth);
            }

            #endregion
        }
        #endregion ParameterSet Struct
        #endregion

        #region ResourceGenerator
        /// <summary>
        /// Generator calculates mesh data
        /// </summary>
        public class RG : IResourceGenerator
        {
            /// <summary>
            /// Singleton instance
            /// </summary>
            public static readonly RG SINGLETON = new RG();

            /// <summary>
            /// Private, so SINGLETON is the only instance.
            /// </summary>
            private RG()
            {
            }

            /// <summary>
            /// Create a new Resource
            /// 
            /// Hint: 
            /// The Manager may have a VResource to reuse as argument. If its not the one you created,
            /// (you can check the type) then you are expected to get rid of this argument and 
            /// create a new Resource on your own.
            /// </summary>
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                #region calculate the Points-Array
                // Unboxing makes a copy, and Update fills in counts, Values and Lines on that copy
                // only. The ps field of VLineChart stays unchanged.
                ParameterSet ps = (ParameterSet)parameterSet;
                ps.Update();
                Vector3 bbc1 = Vector3Ex.Empty;
                Vector3 bbc2 = Vector3Ex.Empty;
                // A reused mesh is kept when it is a VResMesh; anything else is replaced by a new
                // mesh.
                VResMesh mesh = (reuse is VResMesh) ? reuse as VResMesh : new VResMesh(manager, device);
                try
                {
                    GeometryHandle handle = mesh.GetGeo();

                    // Zero counts skip the buffers entirely, but an empty geometry is still set on
                    // the mesh below.
                    if (ps.NumVerts > 0 && ps.NumFaces > 0)
                    {
                        VertexFormat format = VertexFormat.PositionNormalBinormalTangent |
                                        VertexFormat.Texture0 |
                                        VertexFormat.Texture1;

                        // The sizes come straight from the ParameterSet counts. The vertex and
                        // index fills must write within VertexCount and IndexCount = NumFaces * 3.
                        GeometryPara para = new GeometryPara
                        {
                            UpdatePattern = BufferUpdatePattern.WriteOnlyOnce,
                            Flags =
                                GeometryParaFlags.ComputeBoundingVolume |
                                GeometryParaFlags.ComputeSubsetBoundingVolume,
                            Topology = Topology.TriangleList,
                            VertexFormat = format,
                            IndexFormat = IndexFormat.Bit16,
                            VertexCount = ps.NumVerts,
                            IndexCount = ps.NumFaces * 3,
                            SubsetCount = 1
                        };

                        unsafe
                        {
                            VertexPNBT* va; ushort* ia; GeometrySubset* sa;
                            // BeginLoad supplies raw pointers to the vertex, index and subset
                            // buffers; the fills run in that order and both walk ps.Lines.
                            handle.BeginLoad(ref para, out va, out ia, out sa);
                            try
                            {

                                // Fill the vertex-buffer
                                FillVertexBuffer(va, ps, out bbc1, out bbc2);

                                // Fill the index-buffer
                                FillIndexBuffer(ia, ps);

                                // Fill the subset-info
                                sa->IndexFirst = 0;
                                // One subset covers every vertex and index.
                                sa->IndexCount = para.IndexCount;
                                sa->VertexFirst = 0;
                                sa->VertexCount = para.VertexCount;
                            }
                            catch
                            {
                                // A failed fill cancels the load before rethrowing to the outer
                                // catch, which logs the error.
                                handle.CancelLoad();
                                throw;
                            }

                            handle.EndLoad(-1, -1, -1);
                        }

                    }
                    // Runs even when no buffers were filled, with the bounds still at their
                    // Vector3Ex.Empty starting values.
                    mesh.SetGeo(handle, bbc1, bbc2, false);
                }
                catch
                {
                    // Errors are logged without a popup and the mesh is still returned.
                    VLog.Error(SR.Charts_Module, SR.E20236, VPopup.Never);
                }

                #endregion calculate the Points-Array

                return mesh;
            }

            #region Buffer Fills
            /// <summary>
            /// calculates and fills a fully detailed geometry into the vertex buffer
            /// </summary>
            private unsafe static void FillVertexBuffer(VertexPNBT* verts, ParameterSet paramSet, out Vector3 bbc1, out Vector3 bbc2)
            {
                // iterate over all values
                float minX = Single.MaxValue;
                // Bounds start at the opposite extremes, and BBMinMax widens them with each
                // outline vertex written.
                float maxX = Single.MinValue;
                float minY = Single.MaxValue;
                float maxY = Single.MinValue;

                // vOff is the write position in the vertex buffer. sideVertex and currPoint index
                // the front vertices and the point array.
                int vOff = 0;
                int sideVertex = 0;
                int currPoint = 0;
                int currLine;

                int l = paramSet.Lines.Length;
                LineInfo n;
                // local vars for drawing

                Vector2 start = default(Vector2);

                Vector2 middle = default(Vector2);

                Vector2 end = default(Vector2);

                Vector2 getToThisPoint = default(Vector2);

                Vector2 nextDirection = default(Vector2);

                Vector2 previousDirection = default(Vector2);

                Vector2 directionBisecting = default(Vector2);

                Vector2 bisectingNormalized = default(Vector2);

                Vector2 intersection = default(Vector2);

                Vector2 rhs = default(Vector2);

                Vector2 lhs = default(Vector2);

                Vector2 afterPoint = default(Vector2);

                Vector2 thlast = default(Vector2);

                Vector2 upper, lower, rightEdge, leftEdge;

                IntersectionState intersect;

                // radX, extend and cornerRadius follow the same formulas as the Lengthwise pass in
                // CalculatePoints, so vertex positions match the measured U lengths.
                float radius = paramSet.Radius;
                float extend = radius;
                float cornerRadius = radius;
                float lastCornerRadius = radius;
                float radX = radius;
                if (paramSet.EdgeThresh > 0)
                    // gets the radius for a threshold turning between each segment in radians
                    radX = (float)((radius) / Math.Sin(paramSet.EdgeThresh * 0.5));


                #region local vars
                bool drawFirstPoints = true;
                n = default(LineInfo);
                Turn lastTurning = Turn.None;
                // A chart beginning with a Start piece has no starting pair; that Start piece
                // writes the first pair itself.
                if (paramSet.Lines[0].NextPointState == PointState.Start)
                    drawFirstPoints = false;

                #endregion
                #region TEXTURE MODE Flat

                #region Draw all Lines

                // Flat mode maps position to texture: U is x / Width and V is -y / ScaleY.
                if (paramSet.Texturable == TextureMode.Flat)
                {
                    for (int i = 0; i < l; ++i)
                    {
                        n = paramSet.Lines[i];

                        #region prepare Points

                        // A Middle piece advances the point cursor by one, so the next window
                        // overlaps this one by two points.
                        if (n.NextPointState == PointState.Middle)
                        {
                            start = paramSet.Values[currPoint];
                            middle = paramSet.Values[(currPoint + 1)];
                            end = paramSet.Values[(currPoint + 2)];
                            ++currPoint;
                        }
                        else if (n.NextPointState == PointState.Start)
                        {
                            // A Start piece uses its hidden point as start and the first kept
                            // point as middle, and leaves the cursor in place, so the next piece
                            // begins at that same point.
                            start = n.LastNext;
                            middle = paramSet.Values[currPoint];
                            end = paramSet.Values[(currPoint + 1)];
                        }
                        else
                        {
                            // An End piece uses its stored following point and moves the cursor
                            // past both of its points, to the first point of the next run.
                            start = paramSet.Values[currPoint];
                            middle = paramSet.Values[(currPoint + 1)];
                            end = n.LastNext;
                            currPoint += 2;
                        }

                        #endregion

                        #region get me variables

                        nextDirection = n.DirNormalized;
                        afterPoint = end - middle;

                        // Rotating direction (x, y) to (y, -x): (0.6, 0.8) gives (0.8, -0.6). The
                        // same rotation of the following segment gives thlast.
                        previousDirection.X = n.DirNormalized.Y;
                        previousDirection.Y = -n.DirNormalized.X;

                        thlast.X = afterPoint.Y;
                        thlast.Y = -afterPoint.X;
                        thlast.Normalize();

                        // The sum of both normals points along the corner bisector, and it is
                        // reversed on left turns.
                        directionBisecting = previousDirection + thlast;
                        if (n.Turning == Turn.Left)
                            directionBisecting *= -1;
                        directionBisecting.Normalize();
                        #endregion

                        // decide wether we have to restrict the offset at higher velocities
                        float currLenSqr = n.DirectionLenSqr;
                        // Uses the raw squared segment length stored in LineInfo. For a segment of
                        // squared length 0.25, a following one of 0.04 and radius 0.05, extend is
                        // sqrt(0.04 + 0.0025), about 0.206.
                        float lastLenSqr = afterPoint.LengthSquared();
                        if (currLenSqr < lastLenSqr)
                        {
                            extend = (float)Math.Sqrt(currLenSqr + (radius * radius));
                        }
                        else
                            extend = (float)Math.Sqrt(lastLenSqr + (radius * radius));
                        // A right angle with radius 0.05 gives a cornerRadius of about 0.0707,
                        // below extend in that example, so extend stays 0.206.
                        if (n.Angle > 0)
                            // gets the radius for the last turning in radians
                            cornerRadius = (float)(radius / Math.Sin(n.Angle * 0.5f));
                        else
                            cornerRadius = radius;
                        if (extend < cornerRadius)
                            extend = cornerRadius;
                        // draw as often as neccessary
                        if (drawFirstPoints)
                        {
                            // The starting pair. Arguments four to six give the normal (0,0,-1);
                            // the extruded copy later sets nz to 1. For rhs (1.0, 0.5) with Width
                            // 2 and ScaleY 1, the texture coordinates are (0.5, -0.5).
                            rhs = start + previousDirection * radius;
                            BBMinMax(rhs, ref minX, ref maxX, ref minY, ref maxY);
                            verts[vOff++].Set(rhs.X, rhs.Y, 0.0f, 0, 0, -1.0f, (rhs.X / paramSet.Width), (-rhs.Y / paramSet.ScaleY), 0.0f, 0.0f, 0.0f, 1.0f);

                            lhs = start - previousDirection * radius;
                            BBMinMax(lhs, ref minX, ref maxX, ref minY, ref maxY);
                            verts[vOff++].Set(lhs.X, lhs.Y, 0.0f, 0, 0, -1.0f, (lhs.X / paramSet.Width), (-lhs.Y / paramSet.ScaleY), 0.0f, 0.0f, 0.0f, 1.0f);
                            // do not retrigger this fragment ;-)
                            drawFirstPoints = false;
                        }
                        // Right turns and straight pieces: the first vertex is the miter of the
                        // first offset line with the bisector through the middle point.
                        if (n.Turning != Turn.Left)
                        {
                            //rounded intersection for the upper side
                            intersect = LineIntersect.GetIntersection2D(start + previousDirection * radius, nextDirection, middle, directionBisecting, out upper);
                            // make sure vectorspace does not 
                            // perform backwards, if it would do so, 
                            // we have asymetric looking points
                            if (lastTurning == Turn.Right)
                            {
                                // After a right turn the vertex is kept at least the previous
                                // corner's radius from the start point. Otherwise it may lie no
                                // farther than extend from the middle point.
                                getToThisPoint = start - upper;
                                if (getToThisPoint.Length() < lastCornerRadius)
                                    upper = start + bisectingNormalized * lastCornerRadius;
                            }
                            else
                            {
                                getToThisPoint = upper - middle;
                                if (getToThisPoint.Length() > extend)
                                    upper = middle + directionBisecting * extend;
                            }
                            BBMinMax(upper, ref minX, ref maxX, ref minY, ref maxY);
                            verts[vOff++].Set(upper.X, upper.Y, 0f, 0, 0, -1.0f, (upper.X / paramSet.Width), (-upper.Y / paramSet.ScaleY), 0.0f, 0.0f, 0.0f, 1.0f);

                            // Without smoothing, the second vertex is the miter on the other
                            // offset line, on the reversed bisector.
                            if (!n.SmoothedEdge)
                            {
                                intersect = LineIntersect.GetIntersection2D(start - previousDirection * radius, nextDirection, middle, -directionBisecting, out lower);
                                if (lastTurning == Turn.Left)
                                {
                                    getToThisPoint = start - lower;
                                    if (getToThisPoint.Length() < lastCornerRadius)
                                        lower = start + bisectingNormalized * lastCornerRadius;
                                }
                                BBMinMax(lower, ref minX, ref maxX, ref minY, ref maxY);
                                verts[vOff++].Set(lower.X, lower.Y, 0.0f, 0, 0, -1.0f, (lower.X / paramSet.Width), (-lower.Y / paramSet.ScaleY), 0.0f, 0.0f, 0.0f, 1.0f);
                            }
                            else
                            {
                                // The chamfer line is perpendicular to the bisector and passes
                                // radX from the middle point. Here it meets the second offset
                                // line.
                                intersection.X = directionBisecting.Y;
                                intersection.Y = -directionBisecting.X;
                                intersect = LineIntersect.GetIntersection2D(middle - directionBisecting * radX, intersection, start - previousDirection * radius, nextDirection, out lower);
                                if (lastTurning == Turn.Left)
                                {
                                    getToThisPoint = start - lower;
                                    if (getToThisPoint.Length() < lastCornerRadius)
                                        lower = start + bisectingNormalized * lastCornerRadius;
                                }
                                BBMinMax(lower, ref minX, ref maxX, ref minY, ref maxY);
                                verts[vOff++].Set(lower.X, lower.Y, 0.0f, 0, 0, -1.0f, (lower.X / paramSet.Width), (-lower.Y / paramSet.ScaleY), 0.0f, 0.0f, 0.0f, 1.0f);

                                // The chamfer's other end, on the next segment's offset line,
                                // becomes a third vertex of this piece. FillIndexBuffer closes it
                                // with one extra triangle.
                                intersect = LineIntersect.GetIntersection2D(middle - directionBisecting * radX, intersection, middle - thlast * radius, afterPoint, out rightEdge);
                                BBMinMax(rightEdge, ref minX, ref maxX, ref minY, ref maxY);
                                verts[vOff++].Set(rightEdge.X, rightEdge.Y, 0.0f, 0, 0, -1.0f, (rightEdge.X / paramSet.Width), (-rightEdge.Y / paramSet.ScaleY), 0.0f, 0.0f, 0.0f, 1.0f);
                            }
                        }
                        else
                        {

                            // Left turns write the plain or chamfered vertex first and the
                            // restricted miter second, keeping the same upper-then-lower order in
                            // the buffer.
                            if (!n.SmoothedEdge)
                            {
                                //rounded intersection for the upper side
                                intersect = LineIntersect.GetIntersection2D(start + previousDirection * radius, nextDirection, middle, -directionBisecting, out upper);
                                // make sure vectorspace does not 
                                // perform backwards, if it would do so, 
                                // we have asymetric looking points
                                if (lastTurning == Turn.Right)
                                {
                                    getToThisPoint = start - upper;
                                    if (getToThisPoint.Length() < lastCornerRadius)
                                        upper = start + bisectingNormalized * lastCornerRadius;
                                }
                                BBMinMax(upper, ref minX, ref maxX, ref minY, ref maxY);
                                verts[vOff++].Set(upper.X, upper.Y, 0.0f, 0, 0, -1.0f, (upper.X / paramSet.Width), (-upper.Y / paramSet.ScaleY), 0.0f, 0.0f, 0.0f, 1.0f);
                            }
                            else
                            {
                                intersection.X = -directionBisecting.Y;
                                intersection.Y = directionBisecting.X;
                                intersect = LineIntersect.GetIntersection2D(start + previousDirection * radius, nextDirection, middle - directionBisecting * radX, intersection, out upper);
                                if (lastTurning == Turn.Right)
                                {
                                    getToThisPoint = start - upper;
                                    if (getToThisPoint.Length() < lastCornerRadius)
                                        upper = start + bisectingNormalized * lastCornerRadius;
                                }
                                BBMinMax(upper, ref minX, ref maxX, ref minY, ref maxY);
                                verts[vOff++].Set(upper.X, upper.Y, 0.0f, 0, 0, -1.0f, (upper.X / paramSet.Width), (-upper.Y / paramSet.ScaleY), 0.0f, 0.0f, 0.0f, 1.0f);
                            }
                            intersect = LineIntersect.GetIntersection2D(start - previousDirection * radius, nextDirection, middle, directionBisecting, out lower);

                            // After a left turn the same minimum distance from the start point
                            // applies. Otherwise the miter is limited to extend from the middle
                            // point.
                            if (lastTurning == Turn.Left)
                            {
                                getToThisPoint = start - lower;
                                if (getToThisPoint.Length() < lastCornerRadius)
                                    lower = start + bisectingNormalized * lastCornerRadius;
                            }
                            else
                            {
                                getToThisPoint = lower - middle;
                                if (getToThisPoint.Length() > extend)
                                    lower = middle + (directionBisecting * extend);
                            }
                            BBMinMax(lower, ref minX, ref maxX, ref minY, ref maxY);
                            verts[vOff++].Set(lower.X, lower.Y, 0.0f, 0, 0, -1.0f, (lower.X / paramSet.Width), -lower.Y / paramSet.ScaleY, 0.0f, 0.0f, 0.0f, 1.0f);


                            // A smoothed left turn adds its chamfer end as the third vertex, after
                            // the pair.
                            if (n.SmoothedEdge)
                            {
                                intersect = LineIntersect.GetIntersection2D(middle + thlast * radius, afterPoint, middle - directionBisecting * radX, intersection, out leftEdge);
                                BBMinMax(leftEdge, ref minX, ref maxX, ref minY, ref maxY);
                                verts[vOff++].Set(leftEdge.X, leftEdge.Y, 0.0f, 0, 0, -1.0f, (leftEdge.X / paramSet.Width), (-leftEdge.Y / paramSet.ScaleY), 0.0f, 0.0f, 0.0f, 1.0f);
                            }
                        }
                        // The next piece's restrictions need the radius, turn and bisector of this
                        // corner.
                        lastCornerRadius = cornerRadius;
                        lastTurning = n.Turning;
                        bisectingNormalized = directionBisecting;
                    }
                }
                #endregion
                #endregion TEXTURE MODE Flat
                #region TEXTURE MODE Lengthwise
                // This texture mode works simply on the values of the L - value of the textures
                // so its not easyer than the previous one. Also it could save some
                // if the vertexPNBT would work with the Texcoord, but it doesnt
                else
                {
                    // Same positions as the Flat branch. Texture coordinates follow the measured
                    // outline lengths instead: V is 1 on the first vertex of each pair and 0 on
                    // the second.
                    for (int i = 0; i < l; ++i)
                    {
                        n = paramSet.Lines[i];
                        if (n.NextPointState == PointState.Middle)
                        {
                            start = paramSet.Values[currPoint];
                            middle = paramSet.Values[(currPoint + 1)];
                            end = paramSet.Values[(currPoint + 2)];
                            ++currPoint;
                        }
                        else if (n.NextPointState == PointState.Start)
                        {
                            start = n.LastNext;
                            middle = paramSet.Values[currPoint];
                            end = paramSet.Values[(currPoint + 1)];
                        }
                        else
                        {
                            start = paramSet.Values[currPoint];
                            middle = paramSet.Values[(currPoint + 1)];
                            end = n.LastNext;
                            currPoint += 2;
                        }

                        nextDirection = n.DirNormalized;
                        afterPoint = end - middle;

                        previousDirection.X = n.DirNormalized.Y;
                        previousDirection.Y = -n.DirNormalized.X;

                        thlast.X = afterPoint.Y;
                        thlast.Y = -afterPoint.X;
                        thlast.Normalize();

                        directionBisecting = previousDirection + thlast;
                        if (n.Turning == Turn.Left)
                            directionBisecting *= -1;
                        directionBisecting.Normalize();

                        // decide wether we have to restrict the offset at higher velocities
                        float currLenSqr = n.DirectionLenSqr;
                        float lastLenSqr = afterPoint.LengthSquared();
                        if (currLenSqr < lastLenSqr)
                        {
                            extend = (float)Math.Sqrt(currLenSqr + (radius * radius));
                        }
                        else
                            extend = (float)Math.Sqrt(lastLenSqr + (radius * radius));
                        if (n.Angle > 0)
                            // gets the radius for the last turning in radians
                            cornerRadius = (float)(radius / Math.Sin(n.Angle * 0.5f));
                        else
                            cornerRadius = radius;
                        if (extend < cornerRadius)
                            extend = cornerRadius;

                        // draw as often as neccessary
                        if (drawFirstPoints)
                        {
                            rhs = start + previousDirection * radius;
                            BBMinMax(rhs, ref minX, ref maxX, ref minY, ref maxY);
                            // The starting pair has U = 0 on both sides, the origin of the
                            // lengthwise texture.
                            verts[vOff++].Set(rhs.X, rhs.Y, 0.0f, 0, 0, -1.0f, 0.0f, 1.0f, 0.0f, 0.0f, 0.0f, 1.0f);

                            lhs = start - previousDirection * radius;
                            BBMinMax(lhs, ref minX, ref maxX, ref minY, ref maxY);
                            verts[vOff++].Set(lhs.X, lhs.Y, 0.0f, 0, 0, -1.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 1.0f);
                            // do not retrigger this fragment ;-)
                            drawFirstPoints = false;
                        }
                        if (n.Turning != Turn.Left)
                        {
                            //rounded intersection for the upper side
                            intersect = LineIntersect.GetIntersection2D(start + previousDirection * radius, nextDirection, middle, directionBisecting, out upper);
                            // make sure vectorspace does not 
                            // perform backwards, if it would do so, 
                            // we have asymetric looking points
                            getToThisPoint = upper - middle;
                            if (getToThisPoint.Length() > extend)
                                upper = middle + directionBisecting * extend;
                            else if (lastTurning == Turn.Right)
                            {
                                getToThisPoint = start - upper;
                                if (getToThisPoint.Length() < lastCornerRadius)
                                    upper = start + bisectingNormalized * lastCornerRadius;
                            }
                            BBMinMax(upper, ref minX, ref maxX, ref minY, ref maxY);
                            // Vertices written first take U from Lower_U_Offset, matching the rhs
                            // distances the Lengthwise pass sums into lowerUStart. An offset of
                            // 0.6 over a length of 2.4 gives U = 0.25.
                            verts[vOff++].Set(upper.X, upper.Y, 0.0f, 0, 0, -1.0f, (n.Lower_U_Offset / paramSet.LowerLineLength), 1.0f, 0.0f, 0.0f, 0.0f, 1.0f);
                            if (!n.SmoothedEdge)
                            {
                                intersect = LineIntersect.GetIntersection2D(start - previousDirection * radius, nextDirection, middle, -directionBisecting, out lower);
                                if (lastTurning == Turn.Left)
                                {
                                    getToThisPoint = start - lower;
                                    if (getToThisPoint.Length() < lastCornerRadius)
                                        lower = start + bisectingNormalized * lastCornerRadius;
                                }
                                BBMinMax(lower, ref minX, ref maxX, ref minY, ref maxY);
                                // Vertices written second take U from Upper_U_Offset divided by
                                // UpperLineLength, with V = 0.
                                verts[vOff++].Set(lower.X, lower.Y, 0.0f, 0, 0, -1.0f, (n.Upper_U_Offset / paramSet.UpperLineLength), 0.0f, 0.0f, 0.0f, 0.00f, 1.0f);
                            }
                            else
                            {
                                intersection.X = directionBisecting.Y;
                                intersection.Y = -directionBisecting.X;
                                intersect = LineIntersect.GetIntersection2D(middle - directionBisecting * radX, intersection, start - previousDirection * radius, nextDirection, out lower);
                                if (lastTurning == Turn.Left)
                                {
                                    getToThisPoint = start - lower;
                                    if (getToThisPoint.Length() < lastCornerRadius)
                                        lower = start + bisectingNormalized * lastCornerRadius;
                                }
                                BBMinMax(lower, ref minX, ref maxX, ref minY, ref maxY);
                                verts[vOff++].Set(lower.X, lower.Y, 0.0f, 0, 0, -1.0f, (n.Upper_U_Offset / paramSet.UpperLineLength), 0.0f, 0.0f, 0.0f, 0.00f, 1.0f);
                                LineIntersect.GetIntersection2D(middle - directionBisecting * radX, intersection, middle - thlast * radius, afterPoint, out rightEdge);
                                BBMinMax(rightEdge, ref minX, ref maxX, ref minY, ref maxY);
                                // The chamfer end's U adds the stored chamfer length to the
                                // offset, continuing the texture along the cut corner.
                                verts[vOff++].Set(rightEdge.X, rightEdge.Y, 0.0f, 0, 0, -1.0f, ((n.Upper_U_Offset + n.RoundeCornerLength) / paramSet.UpperLineLength), 0.0f, 0.0f, 0.0f, 0.00f, 1.0f);
                            }
                        }
                        else
                        {

                            if (!n.SmoothedEdge)
                            {
                                //rounded intersection for the upper side
                                intersect = LineIntersect.GetIntersection2D(start + previousDirection * radius, nextDirection, middle, -directionBisecting, out upper);
                                // make sure vectorspace does not 
                                // perform backwards, if it would do so, 
                                // we have asymetric looking points
                                if (lastTurning == Turn.Right)
                                {
                                    getToThisPoint = start - upper;
                                    if (getToThisPoint.Length() < lastCornerRadius)
                                        upper = start + bisectingNormalized * lastCornerRadius;
                                }
                                BBMinMax(upper, ref minX, ref maxX, ref minY, ref maxY);
                                verts[vOff++].Set(upper.X, upper.Y, 0.0f, 0, 0, -1.0f, (n.Lower_U_Offset / paramSet.LowerLineLength), 1.0f, 0.0f, 0.0f, 0.00f, 1.0f);
                            }
                            else
                            {
                                intersection.X = -directionBisecting.Y;
                                intersection.Y = directionBisecting.X;
                                intersect = LineIntersect.GetIntersection2D(start + previousDirection * radius, nextDirection, middle - directionBisecting * radX, intersection, out upper);

                                if (lastTurning == Turn.Right)
                                {
                                    getToThisPoint = start - upper;
                                    if (getToThisPoint.Length() < lastCornerRadius)
                                        upper = start + bisectingNormalized * lastCornerRadius;
                                }
                                BBMinMax(upper, ref minX, ref maxX, ref minY, ref maxY);
                                verts[vOff++].Set(upper.X, upper.Y, 0.0f, 0, 0, -1.0f, (n.Lower_U_Offset / paramSet.LowerLineLength), 1.0f, 0.0f, 0.0f, 0.00f, 1.0f);
                            }
                            intersect = LineIntersect.GetIntersection2D(start - previousDirection * radius, nextDirection, middle, directionBisecting, out lower);

                            getToThisPoint = lower - middle;
                            if (getToThisPoint.Length() > extend)
                                lower = middle + (directionBisecting * extend);
                            else if (lastTurning == Turn.Left)
                            {
                                getToThisPoint = start - lower;
                                if (getToThisPoint.Length() < lastCornerRadius)
                                    lower = start + bisectingNormalized * lastCornerRadius;
                            }
                            BBMinMax(lower, ref minX, ref maxX, ref minY, ref maxY);
                            verts[vOff++].Set(lower.X, lower.Y, 0.0f, 0, 0, -1.0f, (n.Upper_U_Offset / paramSet.UpperLineLength), 0.0f, 0.0f, 0.0f, 0.00f, 1.0f);


                            if (n.SmoothedEdge)
                            {
                                LineIntersect.GetIntersection2D(middle + thlast * radius, afterPoint, middle - directionBisecting * radX, intersection, out leftEdge);

                                BBMinMax(leftEdge, ref minX, ref maxX, ref minY, ref maxY);
                                // On a left turn the chamfer end belongs to the V = 1 side and
                                // advances that side's U by the chamfer length.
                                verts[vOff++].Set(leftEdge.X, leftEdge.Y, 0.0f, 0, 0, -1.0f, ((n.Lower_U_Offset + n.RoundeCornerLength) / paramSet.LowerLineLength), 1.0f, 0.0f, 0.0f, 0.00f, 1.0f);
                            }
                        }
                        lastCornerRadius = cornerRadius;
                        lastTurning = n.Turning;
                        bisectingNormalized = directionBisecting;
                    }
                }
                #endregion
                #region Extrude
                // Extrusion: the whole front outline is copied to z = Depth with nz = 1. Wall
                // vertices are then added, each as a front and back copy of a front vertex with
                // its own normal.
                if (paramSet.Depth != 0)
                {
                    // make a copy of the front side at the given depth
                    int frontCount = vOff;
                    float depth = paramSet.Depth;
                    for (int z = 0; z < frontCount; ++z)
                    {
                        verts[vOff] = verts[z];
                        verts[vOff].z = depth;
                        verts[vOff++].nz = 1.0f;
                    }

                    // Wall building walks each run forward along the second vertex of each pair
                    // and back along the first, capping both ends, so every run ends up as a
                    // closed loop of wall quads.
                    l = paramSet.Lines.Length;
                    #region local drawing variables
                    currLine = 0;
                    currPoint = 0;
                    drawFirstPoints = true;
                    int sectionStart = 0;
                    int nextLine = 0;
                    int nextVertex = 0;
                    int nextPoint = 0;
                    int right;
                    float swap;
                    Vector3 normal;
                    Turn previousSmoothing;
                    lastTurning = Turn.None;
                    // A chart starting with a Start piece has no start cap here. The walk begins
                    // at index 1, the second vertex of the pair that piece wrote.
                    if (paramSet.Lines[0].NextPointState == PointState.Start)
                    {
                        drawFirstPoints = false;
                        lastTurning = paramSet.Lines[0].Turning;
                        sideVertex = 1;
                    }
                    #endregion
                    #region draw left and right Sides

                    while (currLine < l)
                    {
                        // Remembers where the run begins, so the walk back stops there.
                        sectionStart = currLine;
                        do
                        {
                            n = paramSet.Lines[currLine++];
                            if (drawFirstPoints)
                            {
                                // The start cap faces backwards, against the first direction,
                                // across vertices 0 and 1.
                                normal = new Vector3(-n.DirNormalized.X, -n.DirNormalized.Y, 0);
                                AddSideVertices(verts, ref vOff, 0, normal, depth);
                                AddSideVertices(verts, ref vOff, 1, normal, depth);
                                sideVertex = 1;
                                drawFirstPoints = false;
                            }
                            if (n.IsVisible)
                            {
                                // The normal (-dy, dx) points to the side of the second vertices:
                                // direction (1,0) gives (0,1), and those vertices sit at start +
                                // (0, Radius).
                                normal = new Vector3(-n.DirNormalized.Y, n.DirNormalized.X, 0);
                                AddSideVertices(verts, ref vOff, sideVertex, normal, depth);
                                currPoint++;
                                sideVertex += 2;
                                // sideVertex moves by one pair to this piece's second vertex.
                                // After a left chamfer it moves one further, past the extra vertex
                                // written after the pair.
                                if (lastTurning == Turn.Left)
                                    sideVertex++;
                                AddSideVertices(verts, ref vOff, sideVertex, normal, depth);
                            }

                            // lastTurning records only smoothed corners here, so a chamfer wall is
                            // built only where a chamfer vertex exists.
                            if (n.SmoothedEdge)
                            {
                                lastTurning = n.Turning;
                            }
                            else
                            {
                                lastTurning = Turn.None;
                            }
                            // A right chamfer on this side gets its own wall, facing along the
                            // difference of the two directions; sideVertex moves onto the chamfer
                            // vertex.
                            if (lastTurning == Turn.Right)
                            {
                                if (n.NextPointState != PointState.End)
                                {
                                    nextDirection = n.DirNormalized - paramSet.Lines[currLine].DirNormalized;
                                    nextDirection.Normalize();
                                }
                                else
                                {
                                    // An End piece has no next LineInfo, so its following
                                    // direction comes from LastNext minus the current point.
                                    afterPoint = n.LastNext - paramSet.Values[currPoint];
                                    afterPoint.Normalize();
                                    nextDirection = n.DirNormalized - afterPoint;
                                    nextDirection.Normalize();
                                }

                                normal = new Vector3(nextDirection.X, nextDirection.Y, 0);
                                AddSideVertices(verts, ref vOff, sideVertex, normal, depth);
                                sideVertex++;
                                AddSideVertices(verts, ref vOff, sideVertex, normal, depth);
                            }
                        } while (n.NextPointState != PointState.End && currLine < l);

                        // close the end of the section
                        right = -1;
                        // The end cap joins the last vertex to its partner: one index back
                        // normally, one forward after a left chamfer, two back after a right
                        // chamfer.
                        if (n.SmoothedEdge)
                        {
                            if (n.Turning == Turn.Left)
                                right = 1;
                            else
                                right = -2;
                        }

                        normal = new Vector3(
                            verts[sideVertex + right].x - verts[sideVertex].x,
                            verts[sideVertex + right].y - verts[sideVertex].y,
                            verts[sideVertex + right].z - verts[sideVertex].z);
                        // Rotating the joining vector (x, y) to (-y, x): a vector of (0, -0.1)
                        // becomes (0.1, 0), normalized to (1, 0), facing forward out of the run.
                        swap = normal.X;
                        normal.X = -normal.Y;
                        normal.Y = swap;
                        normal.Normalize();

                        AddSideVertices(verts, ref vOff, sideVertex, normal, depth);
                        sideVertex += right;
                        AddSideVertices(verts, ref vOff, sideVertex, normal, depth);

                        // The next run's first vertex lies three past this index, adjusted by one
                        // when the last corner was chamfered.
                        nextVertex = sideVertex + 3;
                        if (n.SmoothedEdge)
                        {
                            if (n.Turning == Turn.Left)
                                --nextVertex;
                            else
                                ++nextVertex;
                        }
                        // Saves the forward position so the next run continues there after the
                        // walk back.
                        nextPoint = currPoint;
                        nextLine = currLine;

                        // walk back along the other side
                        currLine -= 1;
                        // The walk back starts at the End piece and runs towards sectionStart or a
                        // Start piece.
                        do
                        {
                            n = paramSet.Lines[currLine--];
                            if (n.SmoothedEdge)
                            {
                                lastTurning = n.Turning;
                            }
                            else
                            {
                                lastTurning = Turn.None;
                            }
                            // A chamfer on the previous piece shifts where that piece's first
                            // vertex sits, so the step back below is adjusted by one.
                            if (n.NextPointState != PointState.Start && currLine >= 0 && paramSet.Lines[currLine].SmoothedEdge)
                            {
                                previousSmoothing = paramSet.Lines[currLine].Turning;
                            }
                            else
                            {
                                previousSmoothing = Turn.None;
                            }
                            // Left chamfers lie on this side; their wall faces along the
                            // difference of the two directions.
                            if (lastTurning == Turn.Left)
                            {
                                if (n.NextPointState != PointState.End)
                                {
                                    nextDirection = n.DirNormalized - paramSet.Lines[currLine + 2].DirNormalized;
                                    nextDirection.Normalize();
                                }
                                else
                                {
                                    afterPoint = n.LastNext - paramSet.Values[currPoint];
                                    afterPoint.Normalize();
                                    nextDirection = n.DirNormalized - afterPoint;
                                    nextDirection.Normalize();
                                }

                                normal = new Vector3(nextDirection.X, nextDirection.Y, 0);
                                AddSideVertices(verts, ref vOff, sideVertex, normal, depth);
                                sideVertex -= 2;
                                AddSideVertices(verts, ref vOff, sideVertex, normal, depth);
                            }

                            if (n.IsVisible)
                            {
                                // The normal (dy, -dx) is the reverse of the forward side's normal
                                // and faces the first vertices' side.
                                normal = new Vector3(n.DirNormalized.Y, -n.DirNormalized.X, 0);
                                AddSideVertices(verts, ref vOff, sideVertex, normal, depth);
                                --currPoint;
                                sideVertex -= 2;
                                if (previousSmoothing == Turn.Right)
                                    sideVertex -= 1;
                                else if (previousSmoothing == Turn.Left)
                                    sideVertex += 1;
                                AddSideVertices(verts, ref vOff, sideVertex, normal, depth);
                            }
                        } while (n.NextPointState != PointState.Start && currLine >= sectionStart);


                        // A run that began with a Start piece has no cap yet; the cap is built
                        // from the vector to the partner vertex, which faces backwards.
                        if (n.NextPointState == PointState.Start)
                        {
                            normal = new Vector3(
                                verts[sideVertex + 1].x - verts[sideVertex].x,
                                verts[sideVertex + 1].y - verts[sideVertex].y,
                                verts[sideVertex + 1].z - verts[sideVertex].z);
                            swap = normal.X;
                            normal.X = -normal.Y;
                            normal.Y = swap;
                            normal.Normalize();

                            AddSideVertices(verts, ref vOff, sideVertex, normal, depth);
                            ++sideVertex;
                            AddSideVertices(verts, ref vOff, sideVertex, normal, depth);
                        }
                        // Moves on to the next run, resuming the line, point and vertex positions
                        // saved before the walk back.
                        currLine = nextLine;
                        currPoint = nextPoint;
                        sideVertex = nextVertex;
                    }
                    #endregion

                }
                #endregion

                #region Calc bounding Box

                // X and Y come from the front outline; Z spans from 0 to Depth.
                bbc1 = new Vector3(minX, minY, 0.0f);
                bbc2 = new Vector3(maxX, maxY, paramSet.Depth);

                #endregion
            }

            /// <summary>
            /// adds a copy of the given vertex with a new normal on the front and on the back side
            /// </summary>
            private unsafe static void AddSideVertices(VertexPNBT* verts, ref int vOff, int source, Vector3 normal, float depth)
            {
                // Two copies of the source vertex with the given normal: one at the source's z (0
                // for front vertices) and one at depth. Position and texture coordinates are kept.
                verts[vOff] = verts[source];
                verts[vOff].nx = normal.X;
                verts[vOff].ny = normal.Y;
                verts[vOff++].nz = normal.Z;
                verts[vOff] = verts[source];
                verts[vOff].z = depth;
                verts[vOff].nx = normal.X;
                verts[vOff].ny = normal.Y;
                verts[vOff++].nz = normal.Z;
            }

            private static void BBMinMax(Vector2 vertex, ref float minX, ref float maxX, ref float minY, ref float maxY)
            {
                // Widens the running bounds by one outline vertex.
                if (vertex.X < minX) minX = vertex.X; else if (vertex.X > maxX) maxX = vertex.X;
                if (vertex.Y < minY) minY = vertex.Y; else if (vertex.Y > maxY) maxY = vertex.Y;
            }

            private unsafe static void FillIndexBuffer(ushort* indices, ParameterSet paramSet)
            {
                // Quad patterns relative to vertexPointer: a pair (0,1) and the next pair (2,3)
                // form triangles (0,1,2) and (1,3,2).
                ushort[] iTop = new ushort[] { 0, 1, 2 };
                ushort[] iBot = new ushort[] { 1, 3, 2 };
                // After a left chamfer the pointer sits on the lower vertex, with the chamfer end
                // at offset 1. The flipped patterns use the chamfer end in place of the upper
                // vertex.
                ushort[] iTopFlip = new ushort[] { 1, 0, 2 };
                ushort[] iBotFlip = new ushort[] { 0, 3, 2 };
                // After a right chamfer the chamfer end sits at offset 2 and replaces the lower
                // vertex. The next pair moves to offsets 3 and 4.
                ushort[] eTop = new ushort[] { 0, 2, 3 };
                ushort[] eBot = new ushort[] { 2, 4, 3 };

                int ii = 0;
                ushort vertexPointer = 0;
                // Walks the same LineInfo entries as FillVertexBuffer, in the same order, so
                // vertex positions can be derived from the piece types alone.
                int l = paramSet.NumSections;
                bool lucky = false;
                bool startInterrupted = false;
                LineInfo n;
                for (int i = 0; i < l; ++i)
                {
                    n = paramSet.Lines[i];
                    // Visible pieces join the previous pair to their own pair with two triangles
                    // and step to that pair.
                    if (n.IsVisible)
                    {
                        if (lucky)
                        {
                            indices[ii++] = (ushort)(iTopFlip[0] + vertexPointer);
                            indices[ii++] = (ushort)(iTopFlip[1] + vertexPointer);
                            indices[ii++] = (ushort)(iTopFlip[2] + vertexPointer);
                            indices[ii++] = (ushort)(iBotFlip[0] + vertexPointer);
                            indices[ii++] = (ushort)(iBotFlip[1] + vertexPointer);
                            indices[ii++] = (ushort)(iBotFlip[2] + vertexPointer);
                            vertexPointer += 2;
                        }
                        else if (startInterrupted)
                        {
                            indices[ii++] = (ushort)(eTop[0] + vertexPointer);
                            indices[ii++] = (ushort)(eTop[1] + vertexPointer);
                            indices[ii++] = (ushort)(eTop[2] + vertexPointer);
                            indices[ii++] = (ushort)(eBot[0] + vertexPointer);
                            indices[ii++] = (ushort)(eBot[1] + vertexPointer);
                            indices[ii++] = (ushort)(eBot[2] + vertexPointer);
                            vertexPointer += 3;
                        }
                        else
                        {
                            indices[ii++] = (ushort)(iTop[0] + vertexPointer);
                            indices[ii++] = (ushort)(iTop[1] + vertexPointer);
                            indices[ii++] = (ushort)(iTop[2] + vertexPointer);
                            indices[ii++] = (ushort)(iBot[0] + vertexPointer);
                            indices[ii++] = (ushort)(iBot[1] + vertexPointer);
                            indices[ii++] = (ushort)(iBot[2] + vertexPointer);
                            vertexPointer += 2;
                        }
                    }
                    else if (lucky)
                    {
                        // Invisible pieces only skip vertices. A leading Start piece at index 0
                        // skips nothing, because its pair is the first one written.
                        vertexPointer += 2;
                    }
                    else if (startInterrupted)
                    {
                        vertexPointer += 3;
                    }
                    else if (i > 0)
                    {
                        vertexPointer += 2;
                    }

                    // A chamfered corner adds one triangle from its pair and chamfer end, and sets
                    // the pattern the next quad needs.
                    if (n.SmoothedEdge)
                    {
                        if (n.Turning == Turn.Right)
                        {
                            indices[ii++] = (ushort)(iTop[0] + vertexPointer);
                            indices[ii++] = (ushort)(iTop[1] + vertexPointer);
                            indices[ii++] = (ushort)(iTop[2] + vertexPointer);
                            startInterrupted = true;
                            lucky = false;
                        }
                        else
                        {
                            indices[ii++] = (ushort)(iTop[0] + vertexPointer);
                            indices[ii++] = (ushort)(iTop[1] + vertexPointer);
                            indices[ii++] = (ushort)(iTop[2] + vertexPointer);
                            // A left chamfer moves the pointer onto the lower vertex, so the
                            // flipped patterns reach the chamfer end at offset 1.
                            ++vertexPointer;
                            lucky = true;
                            startInterrupted = false;
                        }
                    }
                    else
                    {
                        // Unsmoothed pieces return to the plain patterns.
                        lucky = false;
                        startInterrupted = false;
                    }
                }

                // The back face repeats every front triangle with the second and third indices
                // swapped, reversing the winding.
                if (paramSet.Depth != 0)
                {
                    // copy all "old" indices
                    int fl = (ii / 3);

                    // After the loop the pointer sits on the last pair, so adding 2 gives the
                    // front vertex count when that pair closes the outline; the back copies start
                    // there. Doubling it after the copy gives the first wall vertex.
                    vertexPointer += 2;
                    int iOld = 0;
                    for (int ff = 0; ff < fl; ff++)
                    {
                        indices[ii++] = (ushort)(indices[iOld] + vertexPointer);
                        indices[ii++] = (ushort)(indices[iOld + 2] + vertexPointer);
                        indices[ii++] = (ushort)(indices[iOld + 1] + vertexPointer);
                        iOld += 3;
                    }

                    // fill the remaining buffer
                    vertexPointer *= 2;
                    int fEnd = paramSet.NumFaces * 3;
                    while (ii < fEnd)
                    {

                        // Wall vertices come in groups of four from two AddSideVertices calls:
                        // front a, back a, front b, back b. Each group gets two triangles until
                        // NumFaces * 3 indices are written.
                        indices[ii++] = (ushort)(iTop[0] + vertexPointer);
                        indices[ii++] = (ushort)(iTop[1] + vertexPointer);
                        indices[ii++] = (ushort)(iTop[2] + vertexPointer);
                        indices[ii++] = (ushort)(iBot[0] + vertexPointer);
                        indices[ii++] = (ushort)(iBot[1] + vertexPointer);
                        indices[ii++] = (ushort)(iBot[2] + vertexPointer);
                        vertexPointer += 4;

                    }
                }
            }
            #endregion Buffer Fills

            /// <summary> the memory pool of the generated resources</summary>
            public MemoryPools ResourceMemoryPool
            {
                // Resources from this generator are placed in the managed memory pool.
                get { return MemoryPools.Managed; }
            }

            /// <summary> the performance token of the generated resources</summary>
            public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken
            {
                // Reports generated meshes under the resource manager's geometry performance
                // token.
                get { return VResourceManager.VResGeometryToken; }
            }
        }
        #endregion ResourceGenerator

        #region enums
        #region Turn enum
        /// <summary>
        /// Determines which way a line bends, or wether it does at all
        /// </summary>
        public enum Turn
        {
            /// <summary> the line does not turn at all</summary>
            None,
            /// <summary> the line turns left</summary>
            Left,
            /// <summary> the line turns right</summary>
            Right
        }
        #endregion Turn enum


        #region TextureMode enum

        /// <summary>
        /// How a texture is mapped on the mesh
        /// </summary>
        public enum TextureMode
        {
            /// <summary> just stretching a texture over the mesh</summary>
            Flat = 1,
            /// <summary> "flowing" texture - it follows the current length</summary>
            Lengthwise = 2,
        }
        #endregion TetureMode enum

        #endregion enums

    }

}
