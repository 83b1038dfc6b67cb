/*
 * Implements two text effect nodes. TextEffectSpark, built on the progress base, snapshots its
 * settings into a PS value with clamped progress, range, speed and distance. It also holds the
 * routines that push characters along spark vectors while scaling their alpha:
 * ConvoluteCharactersRL walks characters in index order, ConvoluteCharactersCenter also mirrors
 * each step onto the character at last minus the index, and ConvoluteCharactersRandom walks them
 * in the order held in shuffler. All three read the per-instance fields range, gradient and
 * sparkEnd through ConvSparkingLinear, and pick vectors from sparkVectors either cyclically or
 * through randomSpark. TextEffectCircle bends the result characters onto a circle of the given
 * radius, optionally tilted by Angle.
 */
namespace Zalrafen.Text 
{
	using System;
	using System.ComponentModel;
	using Zalrafen.Kernel.Gfx;
	using Zalrafen.Conv;
	using Zalrafen.Kernel.CModel;
	using Zalrafen.Fonts;
    using Zalrafen.OSC;
    using Microsoft.DirectX;
	
	#region TextEffectSpark
    /// <summary>
    /// Spark effect node. It adds alpha use, a travel distance, a sign per axis and a vector
    /// selection mode to the progress settings of TextDissolveFXBase. It keeps per-instance working
    /// state in shuffler, randomSpark, sparkVectors and the last* fields.
    /// </summary>
    [VToolBoxItem("Spark Effect", "Spark", "Icons.TextFXExplode.png", "Zalrafen.Nodes.Design", BaseItem = typeof(TextEffectBase), ParentItem = typeof(TextEffectBase))]
    [ClassIcon("Icons.TextFXExplode.png","Zalrafen.Nodes.Design")]
    [Category("Text")]
    public class TextEffectSpark : TextDissolveFXBase
    {


        #region Construktor
        /// <summary>
        /// Creates the six Spark values with their defaults and allocates 11 spark vector slots.
        /// spvCount starts at 0 and is the modulus the convolution routines use when AxisSelect is
        /// not Random.
        /// </summary>
        public TextEffectSpark(VSite site, string name)
            : base(site, name)
        {
            this._UseAlpha = new VBoolean(BGroup.Groups1, this, true);
            this._Distance = new VSingle(BGroup.Groups1, this, 5);
            this._SparkingX = new VInt32(BGroup.Groups1, this, (int)Directions.Positive);
            this._SparkingY = new VInt32(BGroup.Groups1, this, (int)Directions.Positive);
            this._SparkingZ = new VInt32(BGroup.Groups1, this, (int)Directions.Positive);
            this._AxisSelect = new VInt32(BGroup.Groups1, this, (int)InitType.Repeat);
            sparkVectors = new Microsoft.DirectX.Vector3[11];
        }
	    #endregion
        #region Serialisierung
        /// <summary>
        /// Appended after TextDissolveFXBase's block: version 1, then UseAlpha, Distance,
        /// SparkingX, SparkingY, SparkingZ and AxisSelect. Only settings are stored, none of the
        /// working fields.
        /// </summary>
        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion((byte)1);
            serializer.Write(this._UseAlpha);
            serializer.Write(this._Distance);
            serializer.Write(this._SparkingX);
            serializer.Write(this._SparkingY);
            serializer.Write(this._SparkingZ);
            serializer.Write(this._AxisSelect);
        }
        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            // Reads in exactly the order Serialize writes; each cast must match the type written
            // at that position.
            this._UseAlpha = (VBoolean)deserializer.ReadObject();
            this._Distance = (VSingle)deserializer.ReadObject();
            this._SparkingX = (VInt32)deserializer.ReadObject();
            this._SparkingY = (VInt32)deserializer.ReadObject();
            this._SparkingZ = (VInt32)deserializer.ReadObject();
            this._AxisSelect = (VInt32)deserializer.ReadObject();
            // Restores lastSeed, lastLength, lastLengthRSP, lastSparkDirections and sparkVectors
            // to their field-initializer values, so a loaded node starts from the same state as a
            // new one. shuffler, randomSpark and spvCount are left as they are.
            this.lastSeed = -2;
            this.lastLength = -1;
            this.lastLengthRSP = -1;
            this.sparkVectors = new Vector3[11];
            lastSparkDirections = -1;
        }
        #endregion
        #region Properties
        /// <summary>
        /// Verwenden der Alpha-Komponente für Effekt.
        /// </summary>
        [Category("Sparking")]
        [Sort(2)]
        [DefaultValue(true)]
        public bool UseAlpha
        {
            // When false, the convolution routines only move characters and leave their Alpha
            // unchanged.
            get { return this._UseAlpha.Value; }
            set { this._UseAlpha.SetValue(value); }
        }
        /// <summary>
        /// Setzt den Abstand, den die Zeichen bei voller Stärke haben sollen.
        /// </summary>
        [Category("Sparking")]
        [Sort(1)]
        [MinMax(0f)]
        [DefaultValue(5f)]
        public float Distance
        {
            // A negative value can still be stored here; GetParameterSet clamps it to 0 for the
            // snapshot.
            get { return this._Distance.Value; }
            set { this._Distance.SetValue(value); }
        }
        /// <summary>
        /// Setzt die Richtung der X-Achse
        /// </summary>
        [Category("Sparking")]
        [Sort(3)]
        [DefaultValue(Directions.Positive)]
        public Directions SparkingX
        {
            // Stored as an int and cast back to Directions on read.
            get { return (Directions)this._SparkingX.Value; }
            set { this._SparkingX.SetValue((int)value); }
        }
        /// <summary>
        /// Setzt die Richtung der Y-Achse
        /// </summary>
        [Category("Sparking")]
        [Sort(4)]
        [DefaultValue(Directions.Positive)]
        public Directions SparkingY
        {
            get { return (Directions)this._SparkingY.Value; }
            set { this._SparkingY.SetValue((int)value); }
        }
        /// <summary>
        /// Setzt die Richtung der Z-Achse
        /// </summary>
        [Category("Sparking")]
        [Sort(5)]
        [DefaultValue(Directions.Positive)]
        public Directions SparkingZ
        {
            get { return (Directions)this._SparkingZ.Value; }
            set { this._SparkingZ.SetValue((int)value); }
        }
        /// <summary>
        /// Richtung bei mehreren Buchstaben-Bewegung
        /// </summary>
        [Category("Sparking")]
        [Sort(6)]
        [DefaultValue(InitType.Repeat)]
        public InitType AxisSelect
        {
            // InitType.Random makes the convolution routines take each character's vector index
            // from randomSpark. Any other value cycles through the first spvCount entries of
            // sparkVectors by character index.
            get { return (InitType)this._AxisSelect.Value; }
            set { this._AxisSelect.SetValue((int)value); }
        }
        #endregion
        #region Variablen
        protected VBoolean _UseAlpha;
        protected VSingle _Distance;
        protected VInt32 _SparkingX;
        protected VInt32 _SparkingY;
        protected VInt32 _SparkingZ;
        protected VInt32 _AxisSelect;

        /// <summary>
        /// Maps a sweep position to a character index in ConvoluteCharactersRandom, so it must hold
        /// an entry for every position that routine visits.
        /// </summary>
        int[] shuffler = null;
        /// <summary>
        /// -2 and -1 are the initial markers that Deserialize restores.
        /// </summary>
        int lastSeed = -2;
        int lastLength = -1;

        /// <summary>
        /// Read by ConvSparkingLinear; a value of 0 makes it return 0 for every segment.
        /// </summary>
        int range;
        /// <summary>
        /// gradient and sparkEnd define the line that ConvSparkingLinear averages. The convolution
        /// routines take their own sparkStart and sparkEnd parameters, so the boundary blends mix
        /// the parameter values with the sparkEnd field read inside ConvSparkingLinear.
        /// </summary>
        float sparkStart, sparkEnd, gradient;

        /// <summary>
        /// Direction table scaled by each character's convolution value. Only the first spvCount of
        /// its 11 slots are reached through the modulo choice.
        /// </summary>
        Microsoft.DirectX.Vector3[] sparkVectors = new Microsoft.DirectX.Vector3[11];
        /// <summary>
        /// Modulus for the cyclic vector choice. A % by 0 throws DivideByZeroException, so it must
        /// be above 0 whenever AxisSelect is not Random.
        /// </summary>
        int spvCount = 0;

        /// <summary>
        /// Vector index per character, indexed by character index, used when AxisSelect is Random.
        /// </summary>
        int[] randomSpark = null;
        int lastLengthRSP = -1;

        int lastSparkDirections = -1;

        bool lastInvert;
        bool enableOutEvent;
        bool enableInEvent;
        #endregion
        #region Init

        /// <summary>
        /// Clamps before building the snapshot. Progress below 0 becomes 0, and only in static mode
        /// does a value above 100 become 100; for example 130 stays 130 in dynamic mode. Range,
        /// Speed and Distance are floored at 0. RandomSeed is copied as it is, so -1 still reaches
        /// the effect, and ProgressSimulation is not part of this snapshot.
        /// </summary>
        protected override ValueType GetParameterSet()
        {
            float progress = this._Progress.Value;
            if (progress < 0)
            {
                progress = 0;
            }
            if (this._ProgressMode.Value == (int)ProgressType.static_ && progress > 100)
            {
                progress = 100;
            }

            int range = this._Range.Value;
            if (range < 0)
            {
                range = 0;
            }
            float speed = this._Speed.Value;
            if (speed < 0)
            {
                speed = 0;
            }

            float distance = this._Distance.Value;
            if (distance < 0)
            {
                distance = 0;
            }

            return new PS(
                (this._Active.Value),
                (VResText)this._TextSource.Value,
                progress,
                (ProgressType)this._ProgressMode.Value,
                (DirectionType)this._Direction.Value,
                range,
                this._RandomSeed.Value,
                speed,
                this._Invert.Value,
                this._UseAlpha.Value,
                distance,
                (Directions)this._SparkingX.Value,
                (Directions)this._SparkingY.Value,
                (Directions)this._SparkingZ.Value,
                (InitType)this._AxisSelect.Value
                );
        }

        /// <summary>
        /// Value snapshot that carries the source resource, its generation and every Spark setting;
        /// two snapshots compare equal only when all of these match.
        /// </summary>
        private struct PS
        {
            public PS(bool Active, VResText SourceText, float Progress, ProgressType ProgressMode, DirectionType Direction, int Range, int RandomSeed, float Speed, bool Invert, bool UseAlpha, float Distance, Directions SparkingX, Directions SparkingY, Directions SparkingZ, InitType AxisSelect)
            {
                // Records the source's Generation now, so two snapshots of the same resource
                // differ once its Generation differs.
                this.SourceTextGeneration = (uint)((SourceText == null) ? 0 : SourceText.Generation);
                this.Active = Active;
                this.SourceText = SourceText;
                this.Progress = Progress;
                this.ProgressMode = ProgressMode;
                this.Direction = Direction;
                this.Range = Range;
                this.RandomSeed = RandomSeed;
                this.Speed = Speed;
                this.Invert = Invert;
                this.UseAlpha = UseAlpha;
                this.Distance = Distance;
                this.SparkingX = SparkingX;
                this.SparkingY = SparkingY;
                this.SparkingZ = SparkingZ;
                this.AxisSelect = AxisSelect;
            }

            // Text
            public VResText SourceText;
            public uint SourceTextGeneration;

            // Alle Parametere des Input-Links
            public bool Active;
            public float Progress;
            public ProgressType ProgressMode;
            public DirectionType Direction;
            public int Range;
            public int RandomSeed;
            public float Speed;
            public bool Invert;
            public bool UseAlpha;
            public float Distance;
            public Directions SparkingX;
            public Directions SparkingY;
            public Directions SparkingZ;
            public InitType AxisSelect;

            public override bool Equals(object obj)
            {
                if (!(obj is PS)) return false;

                PS o = (PS)obj;

                // Exactly one null source makes the snapshots unequal. Two null sources count as
                // equal, and otherwise VResText.Equals decides.
                if ((o.SourceText == null) && (this.SourceText != null) || (o.SourceText != null) && (this.SourceText == null))
                {
                    return false;
                }

                bool res = false;
                if (o.SourceText != null)
                {
                    res = o.SourceText.Equals(this.SourceText);
                }
                else
                {
                    res = true;
                }

                // After the source check, the generation and every setting must match exactly;
                // float fields are compared with ==, so values differing only in the last bits
                // count as different.
                return res &&
                    (o.SourceTextGeneration == this.SourceTextGeneration) &&
                (o.Active == this.Active) &&
                (o.Progress == this.Progress) &&
                (o.ProgressMode == this.ProgressMode) &&
                (o.Direction == this.Direction) &&
                (o.Range == this.Range) &&
                (o.RandomSeed == this.RandomSeed) &&
                (o.Speed == this.Speed) &&
                (o.Invert == this.Invert) &&
                (o.UseAlpha == this.UseAlpha) &&
                (o.Distance == this.Distance) &&
                (o.SparkingX == this.SparkingX) &&
                (o.SparkingY == this.SparkingY) &&
                (o.SparkingZ == this.SparkingZ) &&
                (o.AxisSelect == this.AxisSelect);
            }

            /// <summary>
            /// Combines only the source hash, generation, Progress and Speed. All four are compared
            /// in Equals, so equal snapshots always hash alike. Example without a source:
            /// generation 3, Progress 50 and Speed 1 give 300 + (int)(50000 + 10000) = 60300. Sums
            /// wrap silently in an unchecked context.
            /// </summary>
            public override int GetHashCode()
            {
                int res = 0;
                if (this.SourceText != null)
                {
                    res += this.SourceText.GetHashCode();
                }
                res += ((int)this.SourceTextGeneration * 100) + (int)((Progress * 1000) + (Speed * 10000));
                return res;
            }
        }
        #endregion
        #region Ausführung (Effekt berechnung)

        /// <summary>
        /// Applies one pass to characters start..end in index order. Boundary characters are
        /// blended by how much of their cell lies inside [convStart, convEnd), and interior ones
        /// take ConvSparkingLinear averaged over their cell. Each value v scales Alpha by 1 -
        /// v/|sparkStart - sparkEnd| when useAlpha is set and, divided by VFONT_CHAR_SIZE_REF,
        /// moves the character along its spark vector.
        /// </summary>
        private void ConvoluteCharactersRL(VChar[] chrs, float convStart, float convEnd, int start, int end, int endOrig, float sparkStart, float sparkEnd, Vector3[] sparkVectors, int spvCount, bool useAlpha, InitType AxisSelect)
        {
            // Leaves everything untouched for a null array, a start beyond the last character or
            // an end past the array. A negative start is allowed and means there is no partial
            // first character.
            if (chrs == null || start >= chrs.Length || end > chrs.Length)
            {
                return;
            }

            int svIndex = 0;
            float convF = 0;

            float deltaSpark = (float)Math.Abs(sparkStart - sparkEnd);

            // Weist den Anfangs und End-Buchstaben deren Ausmaß auf Grundlage ihrer Wert-Konvolution zu.
            if (start >= 0)
            {
                // First character: the fraction f = convStart - start of its cell takes sparkEnd,
                // and the rest takes the linear average. For example, convStart 2.25 and start 2
                // give 0.25 * sparkEnd + 0.75 * ConvSparkingLinear(2.25, 2.25, 3).
                convF = (sparkEnd * (convStart - start) + ConvSparkingLinear(convStart, convStart, start + 1) * (1 - (convStart - start)));
                if (useAlpha)
                {
                    chrs[start].Alpha *= (1 - (convF / deltaSpark));
                }
                if (AxisSelect != InitType.Random)
                {
                    // Cyclic choice: with spvCount 4, character 6 uses sparkVectors[2].
                    svIndex = start % spvCount;
                }
                else
                {
                    svIndex = randomSpark[start];
                }
                // Alpha uses the raw value, and the movement uses it divided by the reference
                // glyph size, so the division must follow the alpha step.
                convF /= VFont.VFONT_CHAR_SIZE_REF;
                chrs[start].MovePosition(sparkVectors[svIndex].X * convF, sparkVectors[svIndex].Y * convF, sparkVectors[svIndex].Z * convF);
            }

            // The last character is partial only when end equals endOrig. The linear value gets
            // weight 1 - (end - convEnd) and sparkStart gets end - convEnd. For example, end 5 and
            // convEnd 4.6 give 0.6 and 0.4, applied to character 4 after end is decremented.
            if (endOrig == end)
            {
                convF = (ConvSparkingLinear(convStart, end - 1, convEnd) * (1.0f - ((end ) - (convEnd))) + sparkStart * ((end  ) - convEnd));
                --end;
                if (useAlpha)
                {
                    chrs[end].Alpha *= (1 - (convF / deltaSpark));
                }
                if (AxisSelect != InitType.Random)
                {
                    svIndex = end % spvCount;
                }
                else
                {
                    svIndex = randomSpark[end];
                }
                convF /= VFont.VFONT_CHAR_SIZE_REF;
                chrs[end].MovePosition(sparkVectors[svIndex].X * convF, sparkVectors[svIndex].Y * convF, sparkVectors[svIndex].Z * convF);
            }

            // The interior loop starts after a handled first character, or at 0 when start was
            // negative. end has already been lowered if the last character was handled.
            if (start < 0)
            {
                start = 0;
            }
            else
            {
                ++start;
            }

            if (useAlpha)
            {
                if (AxisSelect != InitType.Random)
                {
                    for (int i = start; i < end; i++)
                    {
                        svIndex = i % spvCount;

                        // Average over the character's unit cell [i, i+1), measured from
                        // convStart.
                        convF = ConvSparkingLinear(convStart, i, i + 1);

                        chrs[i].Alpha *= (1 - (convF / deltaSpark));
                        // Buchstaben bewegen
                        convF /= VFont.VFONT_CHAR_SIZE_REF;
                        chrs[i].MovePosition(sparkVectors[svIndex].X * convF, sparkVectors[svIndex].Y * convF, sparkVectors[svIndex].Z * convF);
                    }
                }
                else
                {
                    for (int i = start; i < end; i++)
                    {
                        svIndex = randomSpark[i];

                        convF = ConvSparkingLinear(convStart, i, i + 1);
                        chrs[i].Alpha *= (1 - (convF / deltaSpark));
                        // Buchstaben bewegen
                        convF /= VFont.VFONT_CHAR_SIZE_REF;
                        chrs[i].MovePosition(sparkVectors[svIndex].X * convF, sparkVectors[svIndex].Y * convF, sparkVectors[svIndex].Z * convF);
                    }
                }
            }
            else
            {
                if (AxisSelect != InitType.Random)
                {
                    for (int i = start; i < end; i++)
                    {
                        svIndex = i % spvCount;

                        // Without alpha only the movement is applied, so the value is divided
                        // right away.
                        convF = ConvSparkingLinear(convStart, i, i + 1) / VFont.VFONT_CHAR_SIZE_REF;
                        // Buchstaben bewegen
                        chrs[i].MovePosition(sparkVectors[svIndex].X * convF, sparkVectors[svIndex].Y * convF, sparkVectors[svIndex].Z * convF);
                    }
                }
                else
                {
                    for (int i = start; i < end; i++)
                    {
                        svIndex = randomSpark[i];

                        convF = ConvSparkingLinear(convStart, i, i + 1) / VFont.VFONT_CHAR_SIZE_REF;
                        // Buchstaben bewegen
                        chrs[i].MovePosition(sparkVectors[svIndex].X * convF, sparkVectors[svIndex].Y * convF, sparkVectors[svIndex].Z * convF);
                    }
                }
            }
        }
        

        /// <summary>
        /// Same pass as ConvoluteCharactersRL, but each processed character i also drives its
        /// mirror last - i, with the X component of the vector negated. Boundary and tail steps
        /// touch the mirror only when last - i &gt; i, so the middle character is not handled
        /// twice. For example, with last 6, index 2 also moves 4, while index 3 moves alone.
        /// </summary>
        private void ConvoluteCharactersCenter(VChar[] chrs, float convStart, float convEnd, int start, int end, int last, int endOrig, float sparkStart, float sparkEnd, Vector3[] sparkVectors, int spvCount, bool useAlpha, InitType AxisSelect)
        {
            if (chrs == null || start >= chrs.Length || end > chrs.Length)
            {
                return;
            }

            int svIndex = 0;
            float convF = 0;

            float deltaSpark = (float)Math.Abs(sparkStart - sparkEnd);
            // Weist den Anfangs und End-Buchstaben deren Ausmaß auf Grundlage ihrer Wert-Konvolution zu.
            if (start >= 0)
            {
                convF = (sparkEnd * (convStart - start) + ConvSparkingLinear(convStart, convStart, start + 1) * (1 - (convStart - start)));
                if (useAlpha)
                {
                    chrs[start].Alpha *= (1 - (convF / deltaSpark));
                    // Mirror alpha is applied with the same factor, and only when the mirror lies
                    // beyond start.
                    if (last - start > start)
                    {
                        chrs[(last) - start].Alpha *= (1 - (convF / deltaSpark));
                    }
                }
                if (AxisSelect != InitType.Random)
                {
                    svIndex = start % spvCount;
                }
                else
                {
                    svIndex = randomSpark[start];
                }
                convF /= VFont.VFONT_CHAR_SIZE_REF;
                chrs[start].MovePosition(sparkVectors[svIndex].X * convF, sparkVectors[svIndex].Y * convF, sparkVectors[svIndex].Z * convF);
                if (last - start > start)
                {
                    // Negating X sends the mirrored character the opposite way horizontally, while
                    // Y and Z match its partner.
                    chrs[(last) - start].MovePosition(-sparkVectors[svIndex].X * convF, sparkVectors[svIndex].Y * convF, sparkVectors[svIndex].Z * convF);
                }
            }

            if (endOrig == end)
            {
                convF = (ConvSparkingLinear(convStart, end - 1, convEnd) * (1.0f - ((end ) - (convEnd))) + sparkStart * ((end ) - convEnd));
                --end;
                if (useAlpha)
                {
                    chrs[end].Alpha *= (1 - (convF / deltaSpark));
                    if (last - end > end)
                    {
                        chrs[(last) - end].Alpha *= (1 - (convF / deltaSpark));
                    }
                }
                if (AxisSelect != InitType.Random)
                {
                    svIndex = end % spvCount;
                }
                else
                {
                    svIndex = randomSpark[end];
                }
                convF /= VFont.VFONT_CHAR_SIZE_REF;
                chrs[end].MovePosition(sparkVectors[svIndex].X * convF, sparkVectors[svIndex].Y * convF, sparkVectors[svIndex].Z * convF);
                if (last - end > end)
                {
                    chrs[(last) - end].MovePosition(-sparkVectors[svIndex].X * convF, sparkVectors[svIndex].Y * convF, sparkVectors[svIndex].Z * convF);
                }
            }

            if (start < 0)
            {
                start = 0;
            }
            else
            {
                ++start;
            }
            // The extra decrement keeps the last interior index out of the loop, whose body
            // updates both partners without testing the mirror condition. The tail block below
            // handles that index and does test it.
            --end;

            if (useAlpha)
            {
                if (AxisSelect != InitType.Random)
                {
                    for (int i = start; i < end; i++)
                    {
                        svIndex = i % spvCount;

                        convF = ConvSparkingLinear(convStart, i, i + 1);
                        chrs[i].Alpha *= (1 - (convF / deltaSpark));
                        chrs[(last) - i].Alpha *= (1 - (convF / deltaSpark));
                        // Buchstaben bewegen
                        convF /= VFont.VFONT_CHAR_SIZE_REF;
                        chrs[i].MovePosition(sparkVectors[svIndex].X * convF, sparkVectors[svIndex].Y * convF, sparkVectors[svIndex].Z * convF);
                        chrs[(last) - i].MovePosition(-sparkVectors[svIndex].X * convF, sparkVectors[svIndex].Y * convF, sparkVectors[svIndex].Z * convF);
                    }
                    // Handles index end itself, plus its mirror when that lies further out; the
                    // condition skips this block when the remaining range is empty.
                    if (end >= 0 && start <= end)
                    {
                        svIndex = end % spvCount;

                        convF = ConvSparkingLinear(convStart, end, end + 1);
                        chrs[end].Alpha *= (1 - (convF / deltaSpark));
                        // Buchstaben bewegen
                        convF /= VFont.VFONT_CHAR_SIZE_REF;
                        chrs[end].MovePosition(sparkVectors[svIndex].X * convF, sparkVectors[svIndex].Y * convF, sparkVectors[svIndex].Z * convF);
                        if (last - end > end)
                        {
                            // Recomputed because convF was already divided by VFONT_CHAR_SIZE_REF
                            // for the first character, and alpha needs the undivided value.
                            convF = ConvSparkingLinear(convStart, end, end + 1);
                            chrs[(last) - end].Alpha *= (1 - (convF / deltaSpark));
                            // Buchstaben bewegen
                            convF /= VFont.VFONT_CHAR_SIZE_REF;
                            chrs[(last) - end].MovePosition(-sparkVectors[svIndex].X * convF, sparkVectors[svIndex].Y * convF, sparkVectors[svIndex].Z * convF);
                        }
                    }
                }
                else
                {
                    for (int i = start; i < end; i++)
                    {
                        svIndex = randomSpark[i];

                        convF = ConvSparkingLinear(convStart, i, i + 1);
                        chrs[i].Alpha *= (1 - (convF / deltaSpark));
                        chrs[(last) - i].Alpha *= (1 - (convF / deltaSpark));
                        // Buchstaben bewegen
                        convF /= VFont.VFONT_CHAR_SIZE_REF;
                        chrs[i].MovePosition(sparkVectors[svIndex].X * convF, sparkVectors[svIndex].Y * convF, sparkVectors[svIndex].Z * convF);
                        chrs[(last) - i].MovePosition(-sparkVectors[svIndex].X * convF, sparkVectors[svIndex].Y * convF, sparkVectors[svIndex].Z * convF);
                    }
                    if (end >= 0 && start <= end)
                    {
                        svIndex = randomSpark[end];

                        convF = ConvSparkingLinear(convStart, end, end + 1);
                        chrs[end].Alpha *= (1 - (convF / deltaSpark));
                        // Buchstaben bewegen
                        convF /= VFont.VFONT_CHAR_SIZE_REF;
                        chrs[end].MovePosition(sparkVectors[svIndex].X * convF, sparkVectors[svIndex].Y * convF, sparkVectors[svIndex].Z * convF);
                        if (last - end > end)
                        {
                            convF = ConvSparkingLinear(convStart, end, end + 1);
                            chrs[(last) - end].Alpha *= (1 - (convF / deltaSpark));
                            // Buchstaben bewegen
                            convF /= VFont.VFONT_CHAR_SIZE_REF;
                            chrs[(last) - end].MovePosition(-sparkVectors[svIndex].X * convF, sparkVectors[svIndex].Y * convF, sparkVectors[svIndex].Z * convF);
                        }
                    }
                }
            }
            else
            {
                if (AxisSelect != InitType.Random)
                {
                    for (int i = start; i < end; i++)
                    {
                        svIndex = i % spvCount;

                        convF = ConvSparkingLinear(convStart, i, i + 1) / VFont.VFONT_CHAR_SIZE_REF;
                        // Buchstaben bewegen
                        chrs[i].MovePosition(sparkVectors[svIndex].X * convF, sparkVectors[svIndex].Y * convF, sparkVectors[svIndex].Z * convF);
                        chrs[(last) - i].MovePosition(-sparkVectors[svIndex].X * convF, sparkVectors[svIndex].Y * convF, sparkVectors[svIndex].Z * convF);
                    }
                    if (end >= 0 && start <= end)
                    {
                        svIndex = end % spvCount;

                        convF = ConvSparkingLinear(convStart, end, end + 1) / VFont.VFONT_CHAR_SIZE_REF;
                        // Buchstaben bewegen
                        chrs[end].MovePosition(sparkVectors[svIndex].X * convF, sparkVectors[svIndex].Y * convF, sparkVectors[svIndex].Z * convF);
                        // Without alpha, the divided value can be reused for the mirror, since
                        // only movement remains.
                        if (last - end > end)
                        {
                            chrs[(last) - end].MovePosition(-sparkVectors[svIndex].X * convF, sparkVectors[svIndex].Y * convF, sparkVectors[svIndex].Z * convF);
                        }
                    }
                }
                else
                {
                    for (int i = start; i < end; i++)
                    {
                        svIndex = randomSpark[i];

                        convF = ConvSparkingLinear(convStart, i, i + 1) / VFont.VFONT_CHAR_SIZE_REF;
                        // Buchstaben bewegen
                        chrs[i].MovePosition(sparkVectors[svIndex].X * convF, sparkVectors[svIndex].Y * convF, sparkVectors[svIndex].Z * convF);
                        chrs[(last) - i].MovePosition(-sparkVectors[svIndex].X * convF, sparkVectors[svIndex].Y * convF, sparkVectors[svIndex].Z * convF);
                    }
                    if (end >= 0 && start <= end)
                    {
                        svIndex = randomSpark[end];

                        convF = ConvSparkingLinear(convStart, end, end + 1) / VFont.VFONT_CHAR_SIZE_REF;
                        // Buchstaben bewegen
                        chrs[end].MovePosition(sparkVectors[svIndex].X * convF, sparkVectors[svIndex].Y * convF, sparkVectors[svIndex].Z * convF);
                        if (last - end > end)
                        {
                            chrs[(last) - end].MovePosition(-sparkVectors[svIndex].X * convF, sparkVectors[svIndex].Y * convF, sparkVectors[svIndex].Z * convF);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same blending as ConvoluteCharactersRL, but sweep position i addresses character
        /// shuffler[i], so the order in which characters fade and move follows the shuffler table.
        /// The vector is chosen from the character index shuffler[i], not from i, so a character
        /// keeps the same vector wherever it falls in the sweep.
        /// </summary>
        private void ConvoluteCharactersRandom(VChar[] chrs, float convStart, float convEnd, int start, int end, int endOrig, float sparkStart, float sparkEnd, Vector3[] sparkVectors, int spvCount, bool useAlpha, InitType AxisSelect)
        {
            if (chrs == null || start >= chrs.Length || end > chrs.Length)
            {
                return;
            }

            int svIndex = 0, shufflerIndex = 0;
            float convF = 0;

            float deltaSpark = (float)Math.Abs(sparkStart - sparkEnd);

            // Weist den Anfangs und End-Buchstaben deren Ausmaß auf Grundlage ihrer Wert-Konvolution zu.
            if (start >= 0)
            {
                // The blend weight still comes from the sweep position start; only the character
                // it lands on is shuffled.
                convF = (sparkEnd * (convStart - start) + ConvSparkingLinear(convStart, convStart, start + 1) * (1 - (convStart - start)));
                if (useAlpha)
                {
                    chrs[shuffler[start]].Alpha *= (1 - (convF / deltaSpark));
                }
                if (AxisSelect != InitType.Random)
                {
                    svIndex = shuffler[start] % spvCount;
                }
                else
                {
                    svIndex = randomSpark[shuffler[start]];
                }
                convF /= VFont.VFONT_CHAR_SIZE_REF;
                chrs[shuffler[start]].MovePosition(sparkVectors[svIndex].X * convF, sparkVectors[svIndex].Y * convF, sparkVectors[svIndex].Z * convF);
            }

            if (endOrig == end)
            {
                convF = (ConvSparkingLinear(convStart, end - 1, convEnd) * (1.0f - ((end ) - (convEnd))) + sparkStart * ((end ) - convEnd));
                --end;
                if (useAlpha)
                {
                    chrs[shuffler[end]].Alpha *= (1 - (convF / deltaSpark));
                }
                if (AxisSelect != InitType.Random)
                {
                    svIndex = shuffler[end] % spvCount;
                }
                else
                {
                    svIndex = randomSpark[shuffler[end]];
                }
                convF /= VFont.VFONT_CHAR_SIZE_REF;
                chrs[shuffler[end]].MovePosition(sparkVectors[svIndex].X * convF, sparkVectors[svIndex].Y * convF, sparkVectors[svIndex].Z * convF);
            }

            if (start < 0)
            {
                start = 0;
            }
            else
            {
                ++start;
            }

            if (useAlpha)
            {
                if (AxisSelect != InitType.Random)
                {
                    for (int i = start; i < end; i++)
                    {
                        shufflerIndex = shuffler[i];
                        // For example, shuffler[i] = 5 with spvCount 4 picks sparkVectors[1] for
                        // character 5.
                        svIndex = shufflerIndex % spvCount;

                        convF = ConvSparkingLinear(convStart, i, i + 1);

                        chrs[shufflerIndex].Alpha *= (1 - (convF / deltaSpark));
                        // Buchstaben bewegen
                        convF /= VFont.VFONT_CHAR_SIZE_REF;
                        chrs[shufflerIndex].MovePosition(sparkVectors[svIndex].X * convF, sparkVectors[svIndex].Y * convF, sparkVectors[svIndex].Z * convF);
                    }
                }
                else
                {
                    for (int i = start; i < end; i++)
                    {
                        shufflerIndex = shuffler[i];
                        // With AxisSelect Random, randomSpark is indexed by the shuffled character
                        // index as well.
                        svIndex = randomSpark[shufflerIndex];

                        convF = ConvSparkingLinear(convStart, i, i + 1);
                        chrs[shufflerIndex].Alpha *= (1 - (convF / deltaSpark));
                        // Buchstaben bewegen
                        convF /= VFont.VFONT_CHAR_SIZE_REF;
                        chrs[shufflerIndex].MovePosition(sparkVectors[svIndex].X * convF, sparkVectors[svIndex].Y * convF, sparkVectors[svIndex].Z * convF);
                    }
                }
            }
            else
            {
                if (AxisSelect != InitType.Random)
                {
                    for (int i = start; i < end; i++)
                    {
                        svIndex = shuffler[i] % spvCount;

                        convF = ConvSparkingLinear(convStart, i, i + 1) / VFont.VFONT_CHAR_SIZE_REF;
                        // Buchstaben bewegen
                        chrs[shuffler[i]].MovePosition(sparkVectors[svIndex].X * convF, sparkVectors[svIndex].Y * convF, sparkVectors[svIndex].Z * convF);
                    }
                }
                else
                {
                    for (int i = start; i < end; i++)
                    {
                        svIndex = randomSpark[shuffler[i]];

                        convF = ConvSparkingLinear(convStart, i, i + 1) / VFont.VFONT_CHAR_SIZE_REF;
                        // Buchstaben bewegen
                        chrs[shuffler[i]].MovePosition(sparkVectors[svIndex].X * convF, sparkVectors[svIndex].Y * convF, sparkVectors[svIndex].Z * convF);
                    }
                }
            }
        }

        /// <summary>
        /// Averages the line gradient * s + sparkEnd at both ends of a segment measured from
        /// rangeStart, which equals sparkEnd + gradient * (s0 + s1) / 2. Example: gradient -2,
        /// sparkEnd 10, rangeStart 1 and segment 3..4 give s0 2, s1 3 and (6 + 4) / 2 = 5. With
        /// range at 0, interior characters neither move nor fade.
        /// </summary>
        private float ConvSparkingLinear(float rangeStart, float segmStart, float segmEnd) {
            segmStart -= rangeStart;
            segmEnd -= rangeStart;
            if (this.range != 0)
            {
                return ((this.gradient * segmStart + this.sparkEnd + this.gradient * segmEnd + this.sparkEnd) / 2);
            }
            return 0;
        }
        /// <summary>
        /// Fills the first arrayLength entries with System.Random(seed).Next(valueRange), each from
        /// 0 to valueRange - 1, so the same seed, length and range give the same table within one
        /// runtime. A passed array is reused when long enough, and any entries past arrayLength
        /// keep their old values. A negative valueRange makes Next throw.
        /// </summary>
        protected int[] RandomArray(int arrayLength, int valueRange, int seed, int[] reuse) {
            if (reuse == null || reuse.Length < arrayLength) {
                reuse = new int[arrayLength];
            }
            System.Random rndm = new System.Random(seed);
            for (int i = 0; i < arrayLength; i++)
            {
                reuse[i] = rndm.Next(valueRange);
            }
            return reuse;
        }
        /// <summary>
        /// Lists the property categories, with Sparking, the group holding this class's own
        /// settings, in third place.
        /// </summary>
        public override string[] GetSortedCats()
        {
            return new string[] { "Progress", "Effect", "Sparking", "Text" };
        }
        #endregion
    }
	#endregion
    #region TextEffectCircle
    /// <summary>
    /// Effect that wraps the result characters around a vertical circle. A character's X offset
    /// becomes arc length on a circle of Radius, and Angle tilts the text, which shrinks the radius
    /// for higher characters.
    /// </summary>
    [VToolBoxItem("Circle Effect", "Circle", "Icons.TextFxCircle.png", "Zalrafen.Nodes.Design", BaseItem = typeof(TextEffectBase), ParentItem = typeof(TextEffectBase))]
    [ClassIcon("Icons.TextFxCircle.png","Zalrafen.Nodes.Design")]
    [Category("Text")]
    public class TextEffectCircle : TextEffectBase
    {
        #region Construktor
        public TextEffectCircle(VSite site, string name)
            : base(site, name)
        {
            this._Radius = new VSingle(BGroup.Groups1, this, 2);
            this._Angle = new VSingle(BGroup.Groups1, this, 0);
        }
        #endregion
        #region Serialisierung
        /// <summary>
        /// Writes version 1, then Radius and Angle after the base's source link; Deserialize reads
        /// them back in that order.
        /// </summary>
        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion((byte)1);
            serializer.Write(this._Radius);
            serializer.Write(this._Angle);
        }
        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            this._Radius = (VSingle)deserializer.ReadObject();
            this._Angle = (VSingle)deserializer.ReadObject();
        }
        #endregion
        #region Properties
        /// <summary>
        /// Setzt den Radius des Kreises, auf dem der Text angeordnet wird
        /// </summary>
        [Category("Circle")]
        [DefaultValue(2f)]
        public float Radius
        {
            get { return this._Radius.Value; }
            set { this._Radius.SetValue(value); }
        }
        /// <summary>
        /// Setzt die Rotation für den Text. Wird nur für Millimeter-oder Meter-Fonts empfohlen.
        /// </summary>
        [Category("Circle")]
        [DefaultValue(0f)]
        public float Angle
        {
            get { return this._Angle.Value; }
            set { this._Angle.SetValue(value); }
        }
        
        #endregion
        #region Variablen
        protected VSingle _Radius;
        protected VSingle _Angle;
        #endregion
        #region Init



        protected override ValueType GetParameterSet()
        {
            // Snapshot of the source resource, the radius and the angle in degrees, fixed for this
            // call.
            return new PS((VResText)this._TextSource.Value, this._Radius.Value, this._Angle.Value);
        }
        #endregion
        #region Ausführung
        /// <summary>
        /// Positions each result character from the matching source character. Its radius is r =
        /// Radius/REF - Y * sin(Angle), its angle a = X / r, and its position (r cos a, Y
        /// cos(Angle), r sin a); it is then rotated to face along the circle. The loop runs over
        /// the source count and writes result entries by the same index.
        /// </summary>
        protected override void GenerateResource2(VResourceManager manager, VText srcText, VText dstText, ValueType ps_vt)
        {
            PS ps = (PS)ps_vt;

            VChar[] srcChars = srcText.VChars, dstChars = dstText.VChars;
            float rad90 = (float)Math.PI / 2.0f;
            float radX = ps.Radius / VFont.VFONT_CHAR_SIZE_REF,
                actRad,
                actAng;
            float angle = (float)(ps.Angle * Math.PI / 180.0d), cosAngle, sinAngle;
            // Angle 0 uses exact cos 1 and sin 0 instead of calling the trigonometric functions.
            if (ps.Angle == 0)
            {
                angle = 0;
                cosAngle = 1;
                sinAngle = 0;
            }
            else
            {
                angle = (float)(ps.Angle * Math.PI / 180.0d);
                cosAngle = (float)Math.Cos(angle);
                sinAngle = (float)Math.Sin(angle);
            }
            // The bounding box is recomputed when the text is not yet Dynamic, or when the
            // renderer ignores bounding boxes. Because Dynamic is set right after, a later call on
            // the same text redoes it only under IgnoreBoundingBoxes.
            if (!(dstText.Dynamic && ((manager.Renderer.RenderFlags & VRendererFlags.IgnoreBoundingBoxes) == 0)))
            {
                // zOffset is the largest radius any character reaches. Since r = radX - Y * sin,
                // it is largest at the bottom edge for a positive sine and at the top edge
                // otherwise. The box spans -zOffset..zOffset in X and Z and the cos-scaled Y
                // extents, and is marked as a sphere with its Z values set.
                float zOffset = radX;
                if (sinAngle > 0)
                {
                    zOffset -= sinAngle * dstText.LowLeftFront.Y;
                }
                else
                {
                    zOffset -= sinAngle * dstText.UpRightRear.Y;
                }
                dstText.SetLowLeftFront(-zOffset, dstText.LowLeftFront.Y * cosAngle, -zOffset);
                dstText.SetUpRightRear(zOffset, dstText.UpRightRear.Y * cosAngle, zOffset);
                dstText.BBType = Zalrafen.Kernel.Sys.AbsBoundingBoxType.Sphere;
                dstText.BB_ZValueSet = true;
            }
            // Set on every call; it decides the bounding-box test above on the next call.
            dstText.Dynamic = true;
            for (int i = 0, lenDstTxt = srcText.VCharCount; i < lenDstTxt; i++) 
            {
                // A tilt moves characters onto a smaller or larger radius by height. For example,
                // radX 0.5, Y 0.1 and Angle 30 give 0.5 - 0.1 * 0.5 = 0.45.
                actRad = radX - (srcChars[i].Transformation.M42 * sinAngle);
                // X offset is used as arc length. Example: radX 0.5, X 0.25 and Angle 0 give r
                // 0.5, a 0.5 rad and a position of about (0.439, 0, 0.240).
                actAng = (srcChars[i].Transformation.M41 / actRad);
                dstChars[i].SetPosition(actRad * (float)Math.Cos((double)actAng), (srcChars[i].Transformation.M42 * cosAngle), actRad * (float)Math.Sin((double)actAng));
                // Yaw -(a + pi/2) turns the character to the circle's tangent, and pitch applies
                // the tilt. The rotation is premultiplied, so it acts before the rest of the
                // character's matrix.
                Matrix rotMatrix = Matrix.RotationYawPitchRoll(-(actAng + rad90), angle, 0);
                dstChars[i].Transformation = Matrix.Multiply(rotMatrix, dstChars[i].Transformation);
            }
        }

        /// <summary>
        /// Values fixed at GetParameterSet time: the source resource, Radius, and Angle in degrees.
        /// </summary>
        private struct PS
        {
            public VResText SourceText;
            public float Radius;
            public float Angle;

            public PS(VResText SourceText, float Radius, float Angle)
            {
                this.SourceText = SourceText;
                this.Radius = Radius;
                this.Angle = Angle;
            }
        }
        #endregion
    }
	#endregion
}
