/*
 * Rotates each glyph of a rendered text from a start angle to an end angle as a progress value
 * advances, by multiplying rotation matrices into every character's Transformation.
 * GetParameterSet snapshots and clamps the node inputs into a PS value, and GenerateResource2
 * unpacks that snapshot against the destination text to pick a start state, an end state or a
 * transition. In a transition, a window of Range characters blends from the end angle to the start
 * angle. The window's position maps to character indices in array order, as mirrored pairs from
 * both ends, or through the shuffler map. The Rotate and Convolute helpers then apply either one
 * whole angle or a per-character ramp angle. The helpers read the range, rotStart, rotEnd and
 * gradient fields that GenerateResource2 sets first, and flags kept between calls fire the in and
 * out events when a transition reaches an end state.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.ComponentModel;
using Zalrafen.ExpSignal;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.CModel.Design;
using Zalrafen.Kernel.Tools;
using Zalrafen.Kernel.CModel.UI;
using Zalrafen.Kernel.CModel.Verse.Compile;
using Zalrafen.Kernel.CModel.Verse.Compile.Library;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Zalrafen.Fonts;

namespace Zalrafen.Text
{
	/// <summary>
	/// Registers the effect under the Text category with its icon and toolbox entry beneath
	/// TextEffectBase. The rotation inputs declared here sit beside the progress, direction, range,
	/// seed, speed, invert and text inputs that GenerateResource2 reads from the inherited members.
	/// </summary>
	[CategoryAttribute("Text"), ClassIconAttribute("Icons.TextFXRotate.png", "Zalrafen.Nodes.Design"), VToolBoxItemAttribute("Rotate Effect", "Rotate", "Icons.TextFXRotate.png", "Zalrafen.Nodes.Design", BaseItem=typeof(TextEffectBase), ParentItem=typeof(TextEffectBase))]
	public class TextEffectRotate : TextDissolveFXBase
	{
        /// <summary>
        /// Start angle in degrees, used before progress begins. Like every input here, it is a node
        /// value created in the InOut group with its default.
        /// </summary>
        protected Zalrafen.Kernel.CModel.VSingle _RotationStart;
        /// <summary>
        /// Degrees-to-radians factor, 2π/360 = π/180. The Convolute helpers multiply by it, while
        /// GenerateResource2 divides by 180 and multiplies by π inline, which gives the same value.
        /// </summary>
        private const float degree2rad = (float)(2 * Math.PI / 360.0);
        protected VSingle _RotationEnd;
        /// <summary>
        /// Axis switches: each enabled axis receives the same angle. With all three on, a 90 degree
        /// setting becomes yaw, pitch and roll of π/2 each rather than a turn about one axis.
        /// </summary>
        protected VBoolean _X, _Y, _Z;
        /// <summary>
        /// Stored as integers and cast to the alignment enums on read. AlignX picks the horizontal
        /// pivot inside each character, while AlignY and AlignZ pick the vertical and depth pivot
        /// shared by all characters.
        /// </summary>
        protected VInt32 _AlignX, _AlignY, _AlignZ;

        /// <summary>
        /// Defaults of 0 and 360 degrees are both treated as no rotation by GenerateResource2. A
        /// fresh node therefore leaves the text unrotated before and after the transition and only
        /// spins characters through the ramp while it runs.
        /// </summary>
        public TextEffectRotate(VSite site, string name) : base(site, name)
        {

            _RotationStart = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.InOut, this, 0);
            _RotationEnd = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.InOut, this, 360);
            _X = new VBoolean(Zalrafen.Kernel.CModel.BGroup.InOut, this, true);
            _Y = new VBoolean(Zalrafen.Kernel.CModel.BGroup.InOut, this, true);
            _Z = new VBoolean(Zalrafen.Kernel.CModel.BGroup.InOut, this, true);
            
            _AlignX = new VInt32(Zalrafen.Kernel.CModel.BGroup.InOut, this, (int)VAlignmentX.Left);
            _AlignY = new VInt32(Zalrafen.Kernel.CModel.BGroup.InOut, this, (int)VCharAlignmentY.Baseline);
            _AlignZ = new VInt32(Zalrafen.Kernel.CModel.BGroup.InOut, this, (int)VAlignmentZ.Front);
            
        }
        /// <summary>
        /// Writes the base state first, then version 1, then the eight rotation values. Deserialize
        /// reads them back in exactly this order, so adding or reordering a value must change both
        /// methods and the version together.
        /// </summary>
        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {

            base.Serialize(serializer, context);
            serializer.WriteVersion(1);

            serializer.Write((object)_RotationStart);
            serializer.Write((object)_RotationEnd);
            serializer.Write((object)_X);
            serializer.Write((object)_Y);
            serializer.Write((object)_Z);
            serializer.Write((object)_AlignX);
            serializer.Write((object)_AlignY);
            serializer.Write((object)_AlignZ);
        }

        /// <summary>
        /// Mirror of Serialize: base state, version 1, then the same eight values cast back to
        /// their node types. A stream holding a different count or order of values would be read
        /// into the wrong fields or fail on a cast.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);

            _RotationStart = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
            _RotationEnd = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
            _X = (Zalrafen.Kernel.CModel.VBoolean)deserializer.ReadObject();
            _Y = (Zalrafen.Kernel.CModel.VBoolean)deserializer.ReadObject();
            _Z = (Zalrafen.Kernel.CModel.VBoolean)deserializer.ReadObject();
            _AlignX = (Zalrafen.Kernel.CModel.VInt32)deserializer.ReadObject();
            _AlignY = (Zalrafen.Kernel.CModel.VInt32)deserializer.ReadObject();
            _AlignZ = (Zalrafen.Kernel.CModel.VInt32)deserializer.ReadObject();
            // lastLength of -1 can never equal a character count, so the next Random-direction
            // call rebuilds shuffler whatever seed was loaded.
            lastSeed = -2;
            lastLength = -1;
        }

        /// <summary>
        /// Each property forwards to its node value. Category and Sort group and order them under
        /// Rotation, and DefaultValue matches the default passed in the constructor.
        /// </summary>
        [DefaultValue(0.0f)]
        [Zalrafen.Kernel.CModel.Sort(1)]
        [CategoryAttribute("Rotation")]
        public float RotationStart
        {
            get { return _RotationStart.Value; }
            set { _RotationStart.SetValue(value); }
        }

        [CategoryAttribute("Rotation")]
        [DefaultValue(360.0f)]
        [Zalrafen.Kernel.CModel.Sort(2)]
        public float RotationEnd
        {
            get { return _RotationEnd.Value; }
            set { _RotationEnd.SetValue(value); }
        }


        /// <summary>
        /// The stored integer is cast back without a range check. The rotation helpers send any
        /// value other than Center or Right down their left-edge branch.
        /// </summary>
        [Sort(3)]
        [CategoryAttribute("Rotation")]
        [DefaultValue(VAlignmentX.Left)]
        public VAlignmentX AlignX
        {
            get { return (VAlignmentX)_AlignX.Value; }
            set { _AlignX.SetValue((int)value); }
        }


        /// <summary>
        /// GenerateResource2 only moves the vertical pivot for CenterLine, Top and Bottom; Baseline
        /// and any other value leave the offset at zero.
        /// </summary>
        [Sort(4)]
        [CategoryAttribute("Rotation")]
        [DefaultValue(VCharAlignmentY.Baseline)]
        public VCharAlignmentY AlignY
        {
            get { return (VCharAlignmentY)_AlignY.Value; }
            set { _AlignY.SetValue((int)value); }
        }


        /// <summary>
        /// Center and Back set a depth offset derived from the mesh font extrusion; Front and any
        /// other value leave it at zero.
        /// </summary>
        [Sort(5)]
        [CategoryAttribute("Rotation")]
        [DefaultValue(VAlignmentZ.Front)]
        public VAlignmentZ AlignZ
        {
            get { return (VAlignmentZ)_AlignZ.Value; }
            set { _AlignZ.SetValue((int)value); }
        }

        /// <summary>
        /// When an axis flag is false, its angle stays zero in every rotation built by
        /// GenerateResource2 and the Convolute helpers. With all three false, every rotation matrix
        /// is the identity.
        /// </summary>
        [CategoryAttribute("Rotation")]
        [Zalrafen.Kernel.CModel.Sort(6)]
        [DefaultValue(true)]
        public bool X
        {
            get { return _X.Value; }
            set { _X.SetValue(value); }
        }

        [CategoryAttribute("Rotation")]
        [Zalrafen.Kernel.CModel.Sort(7)]
        [DefaultValue(true)]
        public bool Y
        {
            get { return _Y.Value; }
            set { _Y.SetValue(value); }
        }

        [CategoryAttribute("Rotation")]
        [Zalrafen.Kernel.CModel.Sort(8)]
        [DefaultValue(true)]
        public bool Z
        {
            get { return _Z.Value; }
            set { _Z.SetValue(value); }
        }

        /// <summary>
        /// Snapshot of every input that shapes the output, built by GetParameterSet and unpacked by
        /// GenerateResource2. Field-by-field equality lets two snapshots taken from unchanged
        /// inputs compare equal.
        /// </summary>
        struct PS
        {
            public uint SourceTextGeneration;
            public float RotationStart, RotationEnd;
            public bool X, Y, Z;
            public VAlignmentX AlignX;
            public VCharAlignmentY AlignY;
            public VAlignmentZ AlignZ;

            /// <summary>
            /// Equal only when every field matches, with floats compared exactly by ==.
            /// SourceTextGeneration is compared as well, so the same text object at a newer
            /// generation counts as different.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is PS)) return false;
                PS other = (PS)obj;

                // Exactly one side null means unequal; both null counts as equal text and skips
                // the Equals call.
                if ((other.SourceText == null && this.SourceText != null)
                   || (other.SourceText != null && this.SourceText == null)) return false;

                bool SourceTextEquals = false;

                if (other.SourceText != null)
                {
                    SourceTextEquals = other.SourceText.Equals(this.SourceText);
                }
                else
                {
                    SourceTextEquals = true;
                }

                return SourceTextEquals && other.SourceTextGeneration == SourceTextGeneration && other.Active == Active
                    && other.Progress == Progress && other.ProgressMode == ProgressMode
                    && other.Direction == Direction && other.Range == Range && other.RandomSeed == RandomSeed
                    && other.Speed == Speed && other.Invert == Invert
                    && other.RotationStart == RotationStart && other.RotationEnd == RotationEnd
                    && other.X == X && other.Y == Y && other.Z == Z
                    && other.AlignX == AlignX && other.AlignY == AlignY && other.AlignZ == AlignZ;
            }

            /// <summary>
            /// Mixes only SourceText, its generation, Progress and Speed. Each of these also takes
            /// part in Equals, so snapshots that compare equal always hash alike, while a change in
            /// any other field alone leaves the hash as it was.
            /// </summary>
            public override int GetHashCode()
            {
                int result = 0;
                if (SourceText != null) result += SourceText.GetHashCode();

                // Example: no text, generation 0, Progress 0.5, Speed 2 gives 0 + 0 + (int)(500 +
                // 20000) = 20500.
                return result = result
                    + (int)SourceTextGeneration * 100
                    + (int)(Progress * 1000 + Speed * 10000);
            }

            public VResText SourceText;
            public bool Active;
            public float Progress;
            public ProgressType ProgressMode;
            public DirectionType Direction;
            public int Range;
            public int RandomSeed;
            public float Speed;
            public bool Invert;

            /// <summary>
            /// The parameter order differs from the field declaration order. GetParameterSet passes
            /// its arguments positionally, so a new field has to be added at matching positions in
            /// both places.
            /// </summary>
            public PS(bool Active, VResText SourceText, float Progress,
            ProgressType ProgressMode, DirectionType Direction, int Range,
            int RandomSeed, float Speed, bool Invert, float RotationStart, float RotationEnd,
            bool X, bool Y, bool Z, VAlignmentX AlignX, VCharAlignmentY AlignY, VAlignmentZ AlignZ)
            {
                // A null SourceText records generation 0, so two snapshots without text agree on
                // this field.
                this.SourceTextGeneration = (uint)(SourceText != null ? SourceText.Generation : 0);
                this.Active = Active;
                this.SourceText = SourceText;
                this.Progress = Progress;
                this.ProgressMode = ProgressMode;
                this.Direction = Direction;
                this.Range = Range;
                this.RandomSeed = RandomSeed;
                this.Speed = Speed;
                this.Invert = Invert;
                this.RotationStart = RotationStart;
                this.RotationEnd = RotationEnd;
                this.X = X;
                this.Y = Y;
                this.Z = Z;
                this.AlignX = AlignX;
                this.AlignY = AlignY;
                this.AlignZ = AlignZ;

            }
        }

        /// <summary>
        /// Reads every input once and clamps the ones the transition arithmetic depends on:
        /// negative Progress, Range and Speed become 0. Progress is capped at 100 only when the raw
        /// progress mode value is 0. Rotation angles pass through unclamped, so values outside 0 to
        /// 360 are used as given.
        /// </summary>
        protected override ValueType GetParameterSet()
        {
            float RotationStart = this._RotationStart.Value;
            float RotationEnd = this._RotationEnd.Value;
            float Progress = this._Progress.Value;
            if (Progress < 0) Progress = 0;
            if (this._ProgressMode.Value == 0 && Progress > 100) Progress = 100;
            int Range = this._Range.Value;
            if (Range < 0) Range = 0;
            float Speed = this._Speed.Value;
            if (Speed < 0) Speed = 0;

            // Mode, direction and alignments are cast from their stored integers. The text source
            // is cast to VResText, and a null source is kept as null in the snapshot.
            return new PS(this._Active.Value, (VResText)this._TextSource.Value, Progress, (ProgressType)this._ProgressMode.Value,
                    (DirectionType)this._Direction.Value, Range, _RandomSeed.Value,
                    Speed, _Invert.Value, RotationStart, RotationEnd, _X.Value, _Y.Value, _Z.Value,
                    (VAlignmentX)_AlignX.Value, (VCharAlignmentY)_AlignY.Value, (VAlignmentZ)_AlignZ.Value);
        }

        /// <summary>
        /// Position-to-character map for the Random direction, built by ShuffleArray.
        /// RotateCharactersRandom and ConvoluteCharactersRandom rotate character shuffler[d] for
        /// window position d.
        /// </summary>
        int[] shuffler = null;
        /// <summary>
        /// Seed and length the current shuffler was built for. The starting values -2 and -1 mean
        /// no map has been built yet, and Deserialize restores them.
        /// </summary>
        private int lastSeed = -2;
        private int lastLength = -1;

        /// <summary>
        /// Working copies written by GenerateResource2 before any helper runs: rotStart and rotEnd
        /// after the Invert and FarToNear swaps, and gradient as degrees per character across the
        /// window. ConvRotationLinear reads these fields, so it only gives meaningful values during
        /// a GenerateResource2 call.
        /// </summary>
        private int range;
        private float rotStart, rotEnd, gradient;
        /// <summary>
        /// Invert value from the previous active call. Events are suppressed on the call where
        /// Invert has just changed.
        /// </summary>
        private bool lastInvert = false;
        /// <summary>
        /// Arm flags for the out and in events. Both start false, and every transition-phase call
        /// sets both true. Each fired event disarms itself and arms the other, so each arrival at
        /// an end state after a transition fires once and staying there fires nothing more.
        /// </summary>
        private bool enableOutEvent = false;
        private bool enableInEvent = false;

        /// <summary>
        /// Turns the PS snapshot into per-character rotations on dstText and marks the text dynamic
        /// whenever it changes a matrix; srcText is only asked whether it is right-to-left. Order
        /// matters: fields are copied and Invert applied first, the phase is chosen next, and only
        /// in the transition phase are FarToNear swaps, window edges and gradient computed before
        /// the helpers run.
        /// </summary>
        protected override void GenerateResource2(VResourceManager manager, Zalrafen.Fonts.VText srcText, Zalrafen.Fonts.VText dstText, ValueType ps_vt)
        {
            PS p = (PS)ps_vt;

            // Inactive => Dynamic Texture will not be changed

            if (!p.Active)
            {
                // An inactive effect returns before touching any matrix or the event state, so
                // lastInvert also keeps its previous value.
                return;
            }

            // VCharCount, not the array length, sets the index ranges below. The helpers' own
            // guards compare against the array length.
            VChar[] charArray = dstText.VChars;
            int charArrayLength = dstText.VCharCount;

            float progress = p.Progress;
            float speed = 1;

            // Enable more intuitive Speed behaviour.
            // Speed is [characters /1000ms]
            if (p.Speed != 0.0f)
            {
                // In Absolute mode, speed is the transition length in progress units: character
                // count divided by Speed. Example: 12 characters at Speed 4 gives 3, so Absolute
                // progress 1.5 is halfway. When Speed is 0, speed stays 1, but Absolute mode then
                // falls into the start phase below.
                speed = (float)charArrayLength / (float)p.Speed;
            }

            // Copied to fields so the helpers and ConvRotationLinear see the same values. The
            // later swaps change these fields, not p.
            this.range = p.Range;
            this.rotStart = p.RotationStart;
            this.rotEnd = p.RotationEnd;

            float angle, rotX, rotY, rotZ;

            Matrix transStart = Matrix.Identity;
            Matrix transEnd = Matrix.Identity;
            // Negated ascent and descent from GetAscent(0) and GetDescent(0) give the vertical
            // offsets for the Top, Bottom and CenterLine pivots.
            float ymax = -dstText.GetAscent(0);
            float ymin = -dstText.GetDescent(0);


            // Offset shared by every helper: they translate by it, rotate, and translate back in Y
            // and Z, so each glyph turns about minus this offset in its own space. X stays zero
            // here, because the horizontal pivot is set per character from AlignX inside the
            // helpers.
            Vector3 rotateOffset = new Vector3();
            if (p.AlignY == VCharAlignmentY.CenterLine)
            {
                rotateOffset.Y = (ymax + ymin) * 0.5f;
            }
            else if (p.AlignY == VCharAlignmentY.Top)
            {
                rotateOffset.Y = ymax;
            }
            else if (p.AlignY == VCharAlignmentY.Bottom)
            {
                rotateOffset.Y = ymin;
            }
            // Depth offset as the extrusion divided by the reference character size: half of that
            // ratio for Center, the whole ratio for Back.
            if (p.AlignZ == VAlignmentZ.Center)
            {
                rotateOffset.Z = VFontGenerator.MESH_FONT_EXTRUSION / (VFont.VFONT_CHAR_SIZE_REF * 2);
            }
            else if (p.AlignZ == VAlignmentZ.Back)
            {
                rotateOffset.Z = VFontGenerator.MESH_FONT_EXTRUSION / VFont.VFONT_CHAR_SIZE_REF;
            }

            // Invert plays the effect backwards: the start and end angles swap and progress is
            // mirrored. In Percentage mode progress becomes 100 minus progress, so 30 becomes 70.
            // In Absolute mode it becomes speed minus progress, clamped at 0.
            if (p.Invert)
            {
                this.rotStart = p.RotationEnd;
                this.rotEnd = p.RotationStart;
                if (p.ProgressMode == ProgressType.Percentage)
                {
                    progress = 100.0f - progress;
                }
                else if (p.ProgressMode == ProgressType.Absolute)
                {
                    progress = speed - progress;
                    if (progress < 0) progress = 0;
                }
            }

            // Character Display
            // Before Probgress Start
            if (progress <= 0.0f || (p.ProgressMode == ProgressType.Absolute && p.Speed <= 0.0f))
            {
                // Start phase, reached when progress is at or below 0 or when Absolute mode has no
                // Speed. Every character gets the start angle, except 0 and 360, which skip the
                // matrix work since they leave the glyph unrotated.
                if (this.rotStart != 0 && this.rotStart != 360.0f) // Special case: not rotated
                {
                    // Degrees to radians. The same angle goes to each enabled axis, with X passed
                    // as pitch, Y as yaw and Z as roll to RotationYawPitchRoll.
                    angle = (float)(this.rotStart / 180.0 * Math.PI);
                    rotX = 0; rotY = 0; rotZ = 0;
                    if (p.X) rotX = angle;
                    if (p.Y) rotY = angle;
                    if (p.Z) rotZ = angle;

                    // The array-order helper serves every direction here, because a uniform angle
                    // does not depend on the order in which characters are visited.
                    RotateCharactersRL(p.AlignX, charArray, 0, charArrayLength, rotateOffset,
                        Matrix.RotationYawPitchRoll(rotY, rotX, rotZ));

                    // Set only when a matrix was changed; in the 0 and 360 cases Dynamic is left
                    // as it was.
                    dstText.Dynamic = true;
                }

                // Event-Service
                if (lastInvert == p.Invert)
                {
                    // On reaching the start state, a forward effect fires the out event and an
                    // inverted one fires the in event, once per arrival. Nothing fires on the call
                    // where Invert has just flipped.
                    if (p.Invert)
                    {
                        if (enableInEvent)
                        {
                            _EffectIn.EnqueueFire(EventArgs.Empty, 0);
                            enableInEvent = false;
                            enableOutEvent = true;
                        }
                    }
                    else
                    {
                        if (enableOutEvent)
                        {
                            _EffectOut.EnqueueFire(EventArgs.Empty, 0);
                            enableOutEvent = false;
                            enableInEvent = true;
                        }
                    }
                }
            }
            // After Progress End
            else if ((p.ProgressMode == ProgressType.Percentage && progress >= 100.0f)
                || (p.ProgressMode == ProgressType.Absolute && progress >= speed))
            {
                // End phase: Percentage progress at or beyond 100, or Absolute progress at or
                // beyond speed. Every character gets the end angle unless that angle is 0 or 360.
                if (this.rotEnd != 0 && this.rotEnd != 360.0f) // Special case: not rotated
                {
                    angle = (float)(this.rotEnd / 180.0 * Math.PI);
                    rotX = 0; rotY = 0; rotZ = 0;
                    if (p.X) rotX = angle;
                    if (p.Y) rotY = angle;
                    if (p.Z) rotZ = angle;

                    RotateCharactersRL(p.AlignX, charArray, 0, charArrayLength, rotateOffset,
                        Matrix.RotationYawPitchRoll(rotY, rotX, rotZ));

                    dstText.Dynamic = true;
                }

                // Event-Service
                if (lastInvert == p.Invert)
                {
                    // The end phase fires the opposite events to the start phase: in when going
                    // forward, out when inverted.
                    if (p.Invert)
                    {
                        if (enableOutEvent)
                        {
                            _EffectOut.EnqueueFire(EventArgs.Empty, 0);
                            enableOutEvent = false;
                            enableInEvent = true;
                        }
                    }
                    else
                    {
                        if (enableInEvent)
                        {
                            _EffectIn.EnqueueFire(EventArgs.Empty, 0);
                            enableInEvent = false;
                            enableOutEvent = true;
                        }
                    }
                }
            }
            // Progress (Rotation)
            else
            {
                // Every transition call arms both events, so the next arrival at either end state
                // fires.
                enableInEvent = true;
                enableOutEvent = true;

                // FarToNear swaps the angles back and mirrors progress again, so as progress rises
                // the window travels from the last position toward the first. Combined with Invert
                // the two swaps cancel, and Percentage progress returns to its original value.
                if (p.Direction == DirectionType.FarToNear)
                {
                    float tmp = this.rotStart;
                    this.rotStart = this.rotEnd;
                    this.rotEnd = tmp;
                    if (p.ProgressMode == ProgressType.Percentage)
                    {
                        progress = 100.0f - progress;
                    }
                    else if (p.ProgressMode == ProgressType.Absolute)
                    {
                        progress = speed - progress;
                        if (progress < 0) progress = 0;
                    }
                }

                // Swithing-Index
                int switchingIndex = 0, last = 0;
                // switchingIndex is the number of positions the window walks over. For Center it
                // counts mirrored pairs from the outside in, rounding up so an odd middle
                // character gets its own position: 7 characters give 4 positions with last 6, and
                // 6 characters give 3. Other directions walk every character and leave last at 0.
                if (p.Direction == DirectionType.Center)
                {
                    switchingIndex = charArrayLength / 2;
                    last = charArrayLength - 1;
                    if ((charArrayLength & 1) != 0)
                        switchingIndex++;
                }
                else
                {
                    switchingIndex = charArrayLength;
                }

                // convolutionStart is the window's leading edge in positions. It runs from 0 to
                // switchingIndex plus Range, so the trailing edge, Range behind it, also clears
                // the final position.
                float convolutionStart = 0;
                if (p.ProgressMode == ProgressType.Percentage)
                {
                    // Example: 10 characters, Range 3, progress 50 gives (10 + 3) × 50 / 100 =
                    // 6.5.
                    convolutionStart = (switchingIndex + this.range) * progress / 100.0f;
                }
                else if (p.ProgressMode == ProgressType.Absolute)
                {
                    // Same mapping with speed as the full scale; progress at or beyond speed pins
                    // the edge at its end.
                    if (progress < speed)
                        convolutionStart = (switchingIndex + this.range) * progress / speed;
                    else convolutionStart = switchingIndex + this.range;
                }

                // Trailing edge: positions before it have finished and show the end angle. In the
                // example it is 6.5 − 3 = 3.5.
                float convolutionEnd = convolutionStart - this.range;

                int rotEndIndex, rotStartIndex;
                // Whole positions touched by the window. On a whole-number edge, or with no Range,
                // the window covers exactly Range positions below the edge. A fractional edge
                // widens it by one so both partly covered characters are included. Range 0 with
                // edge 5.5 gives both indices 5, a hard cut with no blend.
                if (convolutionStart - (int)convolutionStart == 0 || this.range == 0)
                {
                    rotEndIndex = (int)convolutionStart;
                    rotStartIndex = rotEndIndex - this.range;
                }
                else
                {
                    // Example continued: edge 6.5 gives rotEndIndex 7 and rotStartIndex 7 − 4 = 3,
                    // so positions 3 to 6 are involved.
                    rotEndIndex = (int)convolutionStart + 1;
                    rotStartIndex = rotEndIndex - (this.range + 1);
                }

                // temp keeps the unclamped end. When it exceeds switchingIndex, the back partial
                // character would lie past the text and is skipped, and the start-angle pass from
                // temp runs no loop.
                int temp = rotEndIndex;
                if (rotEndIndex > switchingIndex)
                {
                    rotEndIndex = switchingIndex;
                }

                if (this.range != 0)
                {
                    // Degrees per character, running from the end angle at the trailing edge to
                    // the start angle at the leading edge. With angles 0 and 360 and Range 3 it is
                    // (0 − 360) / 3 = −120. It is left unchanged when Range is 0, where
                    // ConvRotationLinear returns 0 without reading it.
                    this.gradient = (this.rotStart - this.rotEnd) / this.range;
                }

                // Begin rotating
                if (this.rotEnd != 0 && this.rotEnd != 360.0f) // Special case: not rotated
                {
                    // Whole-angle matrices for finished and waiting characters. For 0 or 360 the
                    // identity from above is kept, and the passes that would apply it are skipped
                    // by the same tests.
                    angle = (float)(this.rotEnd / 180.0 * Math.PI);
                    rotX = 0; rotY = 0; rotZ = 0;
                    if (p.X) rotX = angle;
                    if (p.Y) rotY = angle;
                    if (p.Z) rotZ = angle;

                    transEnd = Matrix.RotationYawPitchRoll(rotY, rotX, rotZ);

                }
                if (this.rotStart != 0 && this.rotStart != 360.0f) // Special case: not rotated
                {
                    angle = (float)(this.rotStart / 180.0 * Math.PI);
                    rotX = 0; rotY = 0; rotZ = 0;
                    if (p.X) rotX = angle;
                    if (p.Y) rotY = angle;
                    if (p.Z) rotZ = angle;

                    transStart = Matrix.RotationYawPitchRoll(rotY, rotX, rotZ);
                }

                // there are in and out direction to consider
                if (p.Direction == DirectionType.NearToFar || p.Direction == DirectionType.FarToNear)
                {
                    // For right-to-left text the walk uses the array returned by SortDueRTL, so
                    // positions follow that array's order; the Center and Random branches walk
                    // dstText's own array.
                    if (srcText.IsRTL)
                    {
                        charArray = SortDueRTL(charArray, dstText.VCharCount);
                    }

                    //###########################################################
                    //# Rotate already played characters while transition phase #
                    //###########################################################
                    // Rotation end
                    if (this.rotEnd != 360 && this.rotEnd != 0)
                    {
                        // Finished positions 0 to rotStartIndex − 1 get the end angle; a negative
                        // rotStartIndex makes this pass empty.
                        RotateCharactersRL(p.AlignX, charArray, 0, rotStartIndex, rotateOffset, transEnd);
                    }
                    // With Range 0 there is no blend window, and only the end-angle and
                    // start-angle passes run.
                    if (this.range > 0)
                    {
                        // partly rotated character in front of convoluted part
                        if (rotStartIndex >= 0)
                        {
                            // Front partial character at rotStartIndex: the share of its cell
                            // behind the trailing edge, convolutionEnd − rotStartIndex, takes the
                            // end angle, and the rest takes the ramp mean over that rest. Example:
                            // edge 3.5 at index 3 gives 0.5 × rotEnd + 0.5 × (rotEnd + gradient ×
                            // 0.25).
                            float tempRot = this.rotEnd * (convolutionEnd - rotStartIndex)
                                + ConvRotationLinear(convolutionEnd, convolutionEnd, rotStartIndex + (float)1) * (1 - (convolutionEnd - rotStartIndex));
                            angle = (float)(tempRot / 180.0 * Math.PI);
                            rotX = 0; rotY = 0; rotZ = 0;
                            if (p.X) rotX = angle;
                            if (p.Y) rotY = angle;
                            if (p.Z) rotZ = angle;

                            RotateCharactersRL(p.AlignX, charArray, rotStartIndex, rotStartIndex + 1, rotateOffset,
                                Matrix.RotationYawPitchRoll(rotY, rotX, rotZ));
                        }

                        // partly rotated character in back of convoluted part
                        if (temp == rotEndIndex)
                        {
                            // Back partial character at rotEndIndex − 1, skipped when the end was
                            // clamped. The part of its cell inside the window takes the ramp mean,
                            // and the part beyond the leading edge, rotEndIndex −
                            // convolutionStart, keeps the start angle. Example: edge 6.5 at index
                            // 6 gives half the ramp value at offset 2.75 plus half of rotStart.
                            float tempRot =
                                ConvRotationLinear(convolutionEnd, rotEndIndex - 1, convolutionStart)
                                * (1 - (rotEndIndex - convolutionStart)) + this.rotStart * (rotEndIndex - convolutionStart);
                            angle = (float)(tempRot / 180.0 * Math.PI);
                            rotX = 0; rotY = 0; rotZ = 0;
                            if (p.X) rotX = angle;
                            if (p.Y) rotY = angle;
                            if (p.Z) rotZ = angle;

                            // rotEndIndex becomes the exclusive end of the full-ramp characters,
                            // leaving out the back partial just rotated.
                            rotEndIndex--;
                            RotateCharactersRL(p.AlignX, charArray, rotEndIndex, rotEndIndex + 1, rotateOffset,
                                Matrix.RotationYawPitchRoll(rotY, rotX, rotZ));

                        }

                        //##################################
                        //# Rotate convoluted(visible) part #
                        //##################################

                        if (rotStartIndex < 0)
                        {
                            // Full-ramp characters begin after the front partial, or at 0 while
                            // the window's tail is still before the text.
                            rotStartIndex = 0;
                        }
                        else
                        {
                            rotStartIndex++;
                        }
                        // Each character in between gets the ramp value at the midpoint of its own
                        // cell, measured from the trailing edge. In the example, index 4 spans
                        // offsets 0.5 to 1.5 and gets 360 − 120 × 1 = 240 with the default angles.
                        ConvoluteCharactersRL(convolutionEnd, p.AlignX, charArray, rotStartIndex, rotEndIndex, rotateOffset, p.X, p.Y, p.Z);
                    }

                    //##################################
                    //# Rotate not used (visible) part #
                    //##################################
                    // Rotation start
                    if (this.rotStart != 0 && this.rotStart != 360.0f)
                    {
                        // Positions from the unclamped end up to switchingIndex have not been
                        // reached yet and take the start angle.
                        RotateCharactersRL(p.AlignX, charArray, temp, switchingIndex, rotateOffset, transStart);
                    }


                    dstText.Dynamic = true;

                }
                // Rotation from center
                else if (p.Direction == DirectionType.Center)
                {
                    //###########################################################
                    //# Rotate already played characters while transition phase #
                    //###########################################################
                    // Rotation end
                    if (this.rotEnd != 360 && this.rotEnd != 0)
                    {
                        // Same steps as the array-order branch, but each position d rotates the
                        // pair d and last − d, so the transition starts at both outer characters
                        // and moves inward.
                        RotateCharactersCenter(p.AlignX, charArray, last, 0, rotStartIndex, rotateOffset, transEnd);
                    }
                    if (this.range > 0)
                    {
                        // partly rotated character in front of the convoluted part
                        if (rotStartIndex >= 0)
                        {
                            float tempRot = this.rotEnd * (convolutionEnd - rotStartIndex)
                                + ConvRotationLinear(convolutionEnd, convolutionEnd, rotStartIndex + (float)1) * (1 - (convolutionEnd - rotStartIndex));
                            angle = (float)(tempRot / 180.0 * Math.PI);
                            rotX = 0; rotY = 0; rotZ = 0;
                            if (p.X) rotX = angle;
                            if (p.Y) rotY = angle;
                            if (p.Z) rotZ = angle;

                            RotateCharactersCenter(p.AlignX, charArray, last, rotStartIndex, rotStartIndex + 1, rotateOffset,
                                Matrix.RotationYawPitchRoll(rotY, rotX, rotZ));
                        }

                        // partly rotated character in back of the convoluted part
                        if (temp == rotEndIndex)
                        {
                            float tempRot =
                                ConvRotationLinear(convolutionEnd, rotEndIndex - 1, convolutionStart)
                                * (1 - (rotEndIndex - convolutionStart)) + this.rotStart * (rotEndIndex - convolutionStart);
                            angle = (float)(tempRot / 180.0 * Math.PI);
                            rotX = 0; rotY = 0; rotZ = 0;
                            if (p.X) rotX = angle;
                            if (p.Y) rotY = angle;
                            if (p.Z) rotZ = angle;

                            rotEndIndex--;
                            RotateCharactersCenter(p.AlignX, charArray, last, rotEndIndex, rotEndIndex + 1, rotateOffset,
                                Matrix.RotationYawPitchRoll(rotY, rotX, rotZ));

                        }

                        //################################
                        //# Rotate convoluted(visible) part #
                        //################################
                        if (rotStartIndex < 0)
                        {
                            rotStartIndex = 0;
                        }
                        else
                        {
                            rotStartIndex++;
                        }

                        // Both characters of a pair receive the ramp angle for their shared
                        // position.
                        ConvoluteCharactersCenter(convolutionEnd, p.AlignX, charArray, last, rotStartIndex, rotEndIndex, rotateOffset, p.X, p.Y, p.Z);
                    }

                    //################################
                    //# Rotate not used (visible) part #
                    //################################
                    if (this.rotStart != 0 && this.rotStart != 360.0f) // Special case: not rotated
                    {
                        // Pairs from the unclamped end to the middle are still waiting and take
                        // the start angle.
                        RotateCharactersCenter(p.AlignX, charArray, last, temp, switchingIndex, rotateOffset, transStart);
                    }

                    dstText.Dynamic = true;

                }
                else if (p.Direction == DirectionType.Random)
                {
                    //#################################################################
                    //# BEGIN Initialize shuffler: Arry with range's shuffled indices #
                    //#################################################################
                    if (shuffler == null || lastSeed != p.RandomSeed || charArrayLength != lastLength)
                    {
                        // Rebuilt only when missing or when the seed or character count has
                        // changed; the previous array is passed to ShuffleArray along with the new
                        // count and seed.
                        shuffler = ShuffleArray(charArrayLength, p.RandomSeed, shuffler);
                        lastSeed = p.RandomSeed;
                        lastLength = charArrayLength;
                    }

                    if (this.rotEnd != 360 && this.rotEnd != 0)
                    {
                        // Positions are walked as in the array-order branch, but each position is
                        // turned into a character index through shuffler, so characters change in
                        // the order shuffler lists them.
                        RotateCharactersRandom(p.AlignX, charArray, 0, rotStartIndex, rotateOffset, transEnd);
                    }


                    //##############################################
                    //# Rotate tranisition phase (convoluted part) #
                    //##############################################


                    if (this.range > 0)
                    {
                        // partly rotated character in front of the convoluted part
                        if (rotStartIndex >= 0)
                        {
                            float tempRot = this.rotEnd * (convolutionEnd - rotStartIndex)
                                + ConvRotationLinear(convolutionEnd, convolutionEnd, rotStartIndex + (float)1) * (1 - (convolutionEnd - rotStartIndex));
                            angle = (float)(tempRot / 180.0 * Math.PI);
                            rotX = 0; rotY = 0; rotZ = 0;
                            if (p.X) rotX = angle;
                            if (p.Y) rotY = angle;
                            if (p.Z) rotZ = angle;

                            RotateCharactersRandom(p.AlignX, charArray, rotStartIndex, rotStartIndex + 1, rotateOffset,
                                Matrix.RotationYawPitchRoll(rotY, rotX, rotZ));
                        }

                        // partly rotated character in back of the convoluted part
                        if (temp == rotEndIndex)
                        {
                            float tempRot =
                                ConvRotationLinear(convolutionEnd, rotEndIndex - 1, convolutionStart)
                                * (1 - (rotEndIndex - convolutionStart)) + this.rotStart * (rotEndIndex - convolutionStart);
                            angle = (float)(tempRot / 180.0 * Math.PI);
                            rotX = 0; rotY = 0; rotZ = 0;
                            if (p.X) rotX = angle;
                            if (p.Y) rotY = angle;
                            if (p.Z) rotZ = angle;

                            rotEndIndex--;
                            RotateCharactersRandom(p.AlignX, charArray, rotEndIndex, rotEndIndex + 1, rotateOffset,
                                Matrix.RotationYawPitchRoll(rotY, rotX, rotZ));

                        }

                        //##################################
                        //# Rotate convoluted(visible) part #
                        //##################################
                        if (rotStartIndex < 0)
                        {
                            rotStartIndex = 0;
                        }
                        else
                        {
                            rotStartIndex++;
                        }
                        // Window positions rotStartIndex to rotEndIndex − 1 get their ramp angles
                        // on the characters shuffler maps them to.
                        ConvoluteCharactersRandom(convolutionEnd, p.AlignX, charArray, rotStartIndex, rotEndIndex, rotateOffset, p.X, p.Y, p.Z);
                    }

                    //##################################
                    //# Rotate currently-shown (visible) part #
                    //##################################
                    // Rotate start
                    if (this.rotStart != 0 && this.rotStart != 360.0f) // Special case: not rotated
                    {
                        // Waiting positions take the start angle through the same mapping.
                        RotateCharactersRandom(p.AlignX, charArray, temp, switchingIndex, rotateOffset, transStart);
                    }


                    dstText.Dynamic = true;

                }
            }// END Rotation

            // Recorded after every active call, transition calls included, so the event tests
            // compare against the previous call's Invert.
            lastInvert = p.Invert;
        }



        //# BEGIN rotation methods: RL = Right to left #
        private void RotateCharactersRL(VAlignmentX alignX, VChar[] chrs, int start, int end, Vector3 rotCenterOffs, Matrix rotMatrix)
        {
            // Multiplies one fixed rotation into characters start to end − 1 in array order. It
            // returns without change when chrs is null, start is at or past the array length, or
            // end exceeds it, and a start at or above end runs no loop. The pivot matrix is built
            // once, then shifted per character for the horizontal pivot.
            if (chrs == null || start >= chrs.Length || end > chrs.Length)
            {
                return;
            }

            // Translate by the offset, rotate, then subtract the offset in Y and Z: this is a
            // rotation about minus the offset, with the translation applied first in row-vector
            // order.
            Matrix transOffs = Matrix.Translation(rotCenterOffs);
            transOffs = Matrix.Multiply(transOffs, rotMatrix);
            transOffs.M42 = transOffs.M42 - rotCenterOffs.Y;
            transOffs.M43 = transOffs.M43 - rotCenterOffs.Z;
            Matrix preTrans = transOffs;

            float widthOffs = 0;

            if (alignX == VAlignmentX.Center) // Char-Center to Char-OrgPoint
            {
                for (int d = start; d < end; d++) // Rotating characters
                {
                    transOffs = preTrans; 
                    widthOffs = -chrs[d].WidthB / 2; // Char-Center to Char-OrgPoint

                    // Adding widthOffs times the first row to the translation row and subtracting
                    // widthOffs from M41 wraps the matrix in an X translation and its inverse.
                    // This moves the pivot to half the character width, or the full width in the
                    // Right branch. Each character starts again from preTrans because widths
                    // differ.
                    transOffs.M41 = transOffs.M41 + (widthOffs * transOffs.M11 - widthOffs);
                    transOffs.M42 = transOffs.M42 + (widthOffs * transOffs.M12);
                    transOffs.M43 = transOffs.M43 + (widthOffs * transOffs.M13);

                    // Pre-multiplying puts the rotation before the character's existing transform,
                    // so it acts in the glyph's own space around the chosen pivot.
                    chrs[d].Transformation = Matrix.Multiply(transOffs, chrs[d].Transformation);
                }
            }
            else if (alignX == VAlignmentX.Right) // Char-Right to Char-OrgPoint
            {
                for (int d = start; d < end; d++) // Rotating characters
                {
                    transOffs = preTrans;
                    widthOffs = -chrs[d].WidthB; // Char-Right to Char-OrgPoint

                    transOffs.M41 = transOffs.M41 + (widthOffs * transOffs.M11 - widthOffs);
                    transOffs.M42 = transOffs.M42 + (widthOffs * transOffs.M12);
                    transOffs.M43 = transOffs.M43 + (widthOffs * transOffs.M13);

                    chrs[d].Transformation = Matrix.Multiply(transOffs, chrs[d].Transformation);
                }
            }
            else // Center == Char-Left (no translation needed)
            {
                for (int d = start; d < end; d++) // Rotating characters
                {
                    // Left and any unrecognised alignment use the unshifted matrix, pivoting at
                    // the character origin horizontally.
                    chrs[d].Transformation = Matrix.Multiply(transOffs, chrs[d].Transformation);
                }
            }
        }

        /// <summary>
        /// Applies the same rotation as RotateCharactersRL, but position d stands for the mirrored
        /// pair d and last − d. end is decremented so the loop pairs every position but the final
        /// one, which is then done alone, with its mirror added only if it is a different
        /// character. Example: 7 characters, last 6, positions 0 to 4 give pairs (0,6), (1,5),
        /// (2,4), then 3 once.
        /// </summary>
        private void RotateCharactersCenter(VAlignmentX alignX, VChar[] chrs, int last, int start, int end, Vector3 rotCenterOffs, Matrix rotMatrix)
        {
            if (chrs == null || start >= chrs.Length || end > chrs.Length)
            {
                return;
            }

            Matrix transOffs = Matrix.Translation(rotCenterOffs);
            transOffs = Matrix.Multiply(transOffs, rotMatrix);
            transOffs.M42 = transOffs.M42 - rotCenterOffs.Y;
            transOffs.M43 = transOffs.M43 - rotCenterOffs.Z;
            Matrix preTrans = transOffs;

            float widthOffs = 0;

            if (alignX == VAlignmentX.Center) // Char-Center to Char-OrgPoint
            {
                end--;
                for (int d = start; d < end; d++) // Rotating characters
                {
                    transOffs = preTrans; 
                    widthOffs = -chrs[d].WidthB / 2; // Char-Center to Char-OrgPoint
                    transOffs.M41 = transOffs.M41 + (widthOffs * transOffs.M11 - widthOffs);
                    transOffs.M42 = transOffs.M42 + widthOffs * transOffs.M12;
                    transOffs.M43 = transOffs.M43 + widthOffs * transOffs.M13;

                    chrs[d].Transformation = Matrix.Multiply(transOffs, chrs[d].Transformation);

                    transOffs = preTrans; 
                    widthOffs = -chrs[last - d].WidthB / 2; // Char-Center to Char-OrgPoint
                    transOffs.M41 = transOffs.M41 + (widthOffs * transOffs.M11 - widthOffs);
                    transOffs.M42 = transOffs.M42 + widthOffs * transOffs.M12;
                    transOffs.M43 = transOffs.M43 + widthOffs * transOffs.M13;

                    chrs[last - d].Transformation = Matrix.Multiply(transOffs, chrs[last - d].Transformation);
                }
                // Skipped for an empty range: start 3 and end 3 become end 2, and 3 ≤ 2 fails.
                if (end >= 0 && start <= end)
                {
                    transOffs = preTrans; 
                    widthOffs = -chrs[end].WidthB / 2;
                    transOffs.M41 = transOffs.M41 + (widthOffs * transOffs.M11 - widthOffs);
                    transOffs.M42 = transOffs.M42 + widthOffs * transOffs.M12; // Char-Center to Char-OrgPoint
                    transOffs.M43 = transOffs.M43 + widthOffs * transOffs.M13;

                    chrs[end].Transformation = Matrix.Multiply(transOffs, chrs[end].Transformation);

                    // Keeps the middle character of an odd-length text from being rotated twice.
                    // With 6 characters and last 5, position 2 also rotates character 3, since 5 −
                    // 2 > 2.
                    if (last - end > end)
                    {
                        transOffs = preTrans; 
                        widthOffs = -chrs[last - end].WidthB / 2;
                        transOffs.M41 = transOffs.M41 + (widthOffs * transOffs.M11 - widthOffs);
                        transOffs.M42 = transOffs.M42 + widthOffs * transOffs.M12; // Char-Center to Char-OrgPoint
                        transOffs.M43 = transOffs.M43 + widthOffs * transOffs.M13;

                        chrs[last - end].Transformation = Matrix.Multiply(transOffs, chrs[last - end].Transformation);
                    }
                }
            }// Char-Right to Char-OrgPoint
            else if (alignX == VAlignmentX.Right)
            {
                end--;
                for (int d = start; d < end; d++) // Rotating characters
                {
                    transOffs = preTrans;
                    widthOffs = -chrs[d].WidthB; // Char-Right to Char-OrgPoint

                    transOffs.M41 = transOffs.M41 + (widthOffs * transOffs.M11 - widthOffs);
                    transOffs.M42 = transOffs.M42 + widthOffs * transOffs.M12;
                    transOffs.M43 = transOffs.M43 + widthOffs * transOffs.M13;

                    chrs[d].Transformation = Matrix.Multiply(transOffs, chrs[d].Transformation);

                    transOffs = preTrans;
                    widthOffs = -chrs[last - d].WidthB; // Char-Right to Char-OrgPoint

                    transOffs.M41 = transOffs.M41 + (widthOffs * transOffs.M11 - widthOffs);
                    transOffs.M42 = transOffs.M42 + widthOffs * transOffs.M12;
                    transOffs.M43 = transOffs.M43 + widthOffs * transOffs.M13;

                    chrs[last - d].Transformation = Matrix.Multiply(transOffs, chrs[last - d].Transformation);
                }
                if (end >= 0 && start <= end)
                {
                    transOffs = preTrans;
                    widthOffs = -chrs[end].WidthB;
                    transOffs.M41 = transOffs.M41 + (widthOffs * transOffs.M11 - widthOffs);
                    transOffs.M42 = transOffs.M42 + widthOffs * transOffs.M12; // Char-Right to Char-OrgPoint
                    transOffs.M43 = transOffs.M43 + widthOffs * transOffs.M13;

                    chrs[end].Transformation = Matrix.Multiply(transOffs, chrs[end].Transformation);

                    if (last - end > end)
                    {
                        transOffs = preTrans;
                        widthOffs = -chrs[last - end].WidthB;
                        transOffs.M41 = transOffs.M41 + (widthOffs * transOffs.M11 - widthOffs);
                        transOffs.M42 = transOffs.M42 + widthOffs * transOffs.M12; // Char-Right to Char-OrgPoint
                        transOffs.M43 = transOffs.M43 + widthOffs * transOffs.M13;

                        chrs[last - end].Transformation = Matrix.Multiply(transOffs, chrs[last - end].Transformation);
                    }
                }
            }
            else  // Center == Char-Left (no translation needed)
            {
                end--;
                for (int d = start; d < end; d++) // Rotating characters
                {
                    chrs[d].Transformation = Matrix.Multiply(transOffs, chrs[d].Transformation);
                    chrs[last - d].Transformation = Matrix.Multiply(transOffs, chrs[last - d].Transformation);
                }
                if (end >= 0 && start <= end)
                {
                    chrs[end].Transformation = Matrix.Multiply(transOffs, chrs[end].Transformation);
                    if (last - end > end)
                    {
                        chrs[last - end].Transformation = Matrix.Multiply(transOffs, chrs[last - end].Transformation);
                    }
                }
            }
        }

        /// <summary>
        /// Same as RotateCharactersRL, except position d addresses character shuffler[d]. It also
        /// returns unchanged when shuffler is null.
        /// </summary>
        private void RotateCharactersRandom(VAlignmentX alignX, VChar[] chrs, int start, int end, Vector3 rotCenterOffs, Matrix rotMatrix)
        {
            if (chrs == null || start >= chrs.Length || end > chrs.Length || shuffler == null)
            {
                return;
            }

            Matrix transOffs = Matrix.Translation(rotCenterOffs);
            transOffs = Matrix.Multiply(transOffs, rotMatrix);
            transOffs.M42 = transOffs.M42 - rotCenterOffs.Y;
            transOffs.M43 = transOffs.M43 - rotCenterOffs.Z;
            Matrix preTrans = transOffs;

            float widthOffs = 0;

            int index = 0;

            if (alignX == VAlignmentX.Center) // Char-Center to Char-OrgPoint
            {
                for (int d = start; d < end; d++) // Rotating characters
                {
                    // Character indices come from shuffler, so its entries must be valid indices
                    // into chrs.
                    index = shuffler[d];
                    transOffs = preTrans; 
                    widthOffs = -chrs[index].WidthB / 2; // Char-Center to Char-OrgPoint
                    transOffs.M41 = transOffs.M41 + (widthOffs * transOffs.M11 - widthOffs);
                    transOffs.M42 = transOffs.M42 + widthOffs * transOffs.M12;
                    transOffs.M43 = transOffs.M43 + widthOffs * transOffs.M13;

                    chrs[index].Transformation = Matrix.Multiply(transOffs, chrs[index].Transformation);
                }
            }// Char-Right to Char-OrgPoint
            else if (alignX == VAlignmentX.Right)
            {
                for (int d = start; d < end; d++) // Rotating characters
                {
                    index = shuffler[d];
                    transOffs = preTrans; 
                    widthOffs = -chrs[index].WidthB; // Char-Right to Char-OrgPoint

                    transOffs.M41 = transOffs.M41 + (widthOffs * transOffs.M11 - widthOffs);
                    transOffs.M42 = transOffs.M42 + widthOffs * transOffs.M12;
                    transOffs.M43 = transOffs.M43 + widthOffs * transOffs.M13;

                    chrs[index].Transformation = Matrix.Multiply(transOffs, chrs[index].Transformation);
                }
            }
            else  // Center == Char-Left (no translation needed)
            {
                for (int d = start; d < end; d++) // Rotating characters
                {
                    chrs[shuffler[d]].Transformation = Matrix.Multiply(transOffs, chrs[shuffler[d]].Transformation);
                }
            }
        }

        /// <summary>
        /// Gives each character from start to end − 1 its own angle from ConvRotationLinear over
        /// the cell d to d + 1, measured from the trailing edge passed as convStart. The matrix is
        /// rebuilt per character because the angle differs. The translation back subtracts the
        /// whole pivot offset, including the per-character X shift. It has the same early return
        /// for null or out-of-range bounds.
        /// </summary>
        private void ConvoluteCharactersRL(float convStart, VAlignmentX alignX, VChar[] chrs, int start,
            int end, Vector3 rotCenterOffs, bool x, bool y, bool z)
        {
            if (chrs == null || start >= chrs.Length || end > chrs.Length)
            {
                return;
            }
            Matrix transOffs = Matrix.Translation(rotCenterOffs);
            Matrix transMul;

            float angle, rotX, rotY, rotZ;

            if (alignX == VAlignmentX.Center) // Char-Center to Char-OrgPoint
            {
                for (int d = start; d < end; d++) // Rotating characters
                {
                    // Example: gradient −120, rotEnd 360 and edge 3.5; character 5 spans offsets
                    // 1.5 to 2.5 and gets 360 − 120 × 2 = 120 degrees, converted to radians here.
                    angle = ConvRotationLinear(convStart, d, d + 1) * degree2rad;

                    rotX = 0; rotY = 0; rotZ = 0;
                    if (x) rotX = angle;
                    if (y) rotY = angle;
                    if (z) rotZ = angle;

                    // Only M41 changes per character, so transOffs becomes a translation to this
                    // character's horizontal pivot plus the shared Y and Z offset.
                    transOffs.M41 = -chrs[d].WidthB / 2; // Char-Center to Char-OrgPoint
                    transMul = Matrix.Multiply(transOffs, Matrix.RotationYawPitchRoll(rotY, rotX, rotZ));
                    transMul.M41 = transMul.M41 - transOffs.M41; // Translate char-centered rotation back
                    transMul.M42 = transMul.M42 - transOffs.M42; // Translate char-centered rotation back
                    transMul.M43 = transMul.M43 - transOffs.M43; // Translate char-centered rotation back
                    chrs[d].Transformation = Matrix.Multiply(transMul, chrs[d].Transformation); // Rot_CharCenter * (TransOrgCharZero * Rot_CharCenter * Trans_CharCenterCharZero * CharTrans)
                }
            }// Char-Right to Char-OrgPoint
            else if (alignX == VAlignmentX.Right)
            {
                for (int d = start; d < end; d++) // Rotating characters
                {
                    angle = ConvRotationLinear(convStart, d, d + 1) * degree2rad;

                    rotX = 0; rotY = 0; rotZ = 0;
                    if (x) rotX = angle;
                    if (y) rotY = angle;
                    if (z) rotZ = angle;

                    transOffs.M41= -chrs[d].WidthB; // Char-Right to Char-OrgPoint
                    transMul = Matrix.Multiply(transOffs, Matrix.RotationYawPitchRoll(rotY, rotX, rotZ));
                    transMul.M41 = transMul.M41 - transOffs.M41; // Translate char-centered rotation back
                    transMul.M42 = transMul.M42 - transOffs.M42; // Translate char-centered rotation back
                    transMul.M43 = transMul.M43 - transOffs.M43; // Translate char-centered rotation back

                    chrs[d].Transformation = Matrix.Multiply(transMul, chrs[d].Transformation);
                }
            }
            else  // Center == Char-Left (no translation needed)
            {
                for (int d = start; d < end; d++) // Rotating characters
                {
                    angle = ConvRotationLinear(convStart, d, d + 1) * degree2rad;

                    rotX = 0; rotY = 0; rotZ = 0;
                    if (x) rotX = angle;
                    if (y) rotY = angle;
                    if (z) rotZ = angle;

                    // With the pivot at the character origin, transOffs.M41 is zero, so only Y and
                    // Z need undoing.
                    transMul = Matrix.Multiply(transOffs, Matrix.RotationYawPitchRoll(rotY, rotX, rotZ));
                    transMul.M42 = transMul.M42 - transOffs.M42; // Translate char-centered rotation back
                    transMul.M43 = transMul.M43 - transOffs.M43; // Translate char-centered rotation back

                    chrs[d].Transformation = Matrix.Multiply(transMul, chrs[d].Transformation);
                }
            }
        }

        /// <summary>
        /// Per-character ramp angles applied to mirrored pairs, with the same end decrement and
        /// middle-character test as RotateCharactersCenter. Both characters of a pair share one
        /// rotation matrix because they share a window position, though each gets its own width
        /// shift.
        /// </summary>
        private void ConvoluteCharactersCenter(float convStart, VAlignmentX alignX, VChar[] chrs, int last,
            int start, int end, Vector3 rotCenterOffs, bool x, bool y, bool z)
        {
            if (chrs == null || start >= chrs.Length || end > chrs.Length)
            {
                return;
            }
            Matrix transOffs = Matrix.Translation(rotCenterOffs);
            Matrix transMul, discardRotMatrix;

            float angle, rotX, rotY, rotZ;

            if (alignX == VAlignmentX.Center) // Char-Center to Char-OrgPoint
            {
                end--;
                for (int d = start; d < end; d++) // Rotating characters
                {
                    angle = ConvRotationLinear(convStart, d, d + 1) * degree2rad;

                    rotX = 0; rotY = 0; rotZ = 0;
                    if (x) rotX = angle;
                    if (y) rotY = angle;
                    if (z) rotZ = angle;

                    // Built once per position and reused for the mirrored character.
                    discardRotMatrix = Matrix.RotationYawPitchRoll(rotY, rotX, rotZ);

                    transOffs.M41 = -chrs[d].WidthB / 2; // Char-Center to Char-OrgPoint
                    transMul = Matrix.Multiply(transOffs, discardRotMatrix);
                    transMul.M41 = transMul.M41 - transOffs.M41; // Translate char-centered rotation back
                    transMul.M42 = transMul.M42 - transOffs.M42; // Translate char-centered rotation back
                    transMul.M43 = transMul.M43 - transOffs.M43; // Translate char-centered rotation back
                    chrs[d].Transformation = Matrix.Multiply(transMul, chrs[d].Transformation); // Rot_CharCenter * (TransOrgCharZero * Rot_CharCenter * Trans_CharCenterCharZero * CharTrans)

                    transOffs.M41 = -chrs[last - d].WidthB / 2; // Char-Center to Char-OrgPoint
                    transMul = Matrix.Multiply(transOffs, discardRotMatrix);
                    transMul.M41 = transMul.M41 - transOffs.M41; // Translate char-centered rotation back
                    transMul.M42 = transMul.M42 - transOffs.M42; // Translate char-centered rotation back
                    transMul.M43 = transMul.M43 - transOffs.M43; // Translate char-centered rotation back
                    chrs[last - d].Transformation = Matrix.Multiply(transMul, chrs[last - d].Transformation); // Rot_CharCenter * (TransOrgCharZero * Rot_CharCenter * Trans_CharCenterCharZero * CharTrans)
                }
                // The final position is handled alone so an odd-length text's middle character is
                // rotated once.
                if (end >= 0 && start <= end)
                {
                    angle = ConvRotationLinear(convStart, end, end + 1) * degree2rad;

                    rotX = 0; rotY = 0; rotZ = 0;
                    if (x) rotX = angle;
                    if (y) rotY = angle;
                    if (z) rotZ = angle;

                    discardRotMatrix = Matrix.RotationYawPitchRoll(rotY, rotX, rotZ);

                    transOffs.M41 = -chrs[end].WidthB / 2; // Char-Center to Char-OrgPoint
                    transMul = Matrix.Multiply(transOffs, discardRotMatrix);
                    transMul.M41 = transMul.M41 - transOffs.M41; // Translate char-centered rotation back
                    transMul.M42 = transMul.M42 - transOffs.M42; // Translate char-centered rotation back
                    transMul.M43 = transMul.M43 - transOffs.M43; // Translate char-centered rotation back
                    chrs[end].Transformation = Matrix.Multiply(transMul, chrs[end].Transformation); // Rot_CharCenter * (TransOrgCharZero * Rot_CharCenter * Trans_CharCenterCharZero * CharTrans)

                    if (last - end > end)
                    {
                        transOffs.M41 = -chrs[last - end].WidthB / 2; // Char-Center to Char-OrgPoint
                        transMul = Matrix.Multiply(transOffs, discardRotMatrix);
                        transMul.M41 = transMul.M41 - transOffs.M41; // Translate char-centered rotation back
                        transMul.M42 = transMul.M42 - transOffs.M42; // Translate char-centered rotation back
                        transMul.M43 = transMul.M43 - transOffs.M43; // Translate char-centered rotation back
                        chrs[last - end].Transformation = Matrix.Multiply(transMul, chrs[last - end].Transformation); // Rot_CharCenter * (TransOrgCharZero * Rot_CharCenter * Trans_CharCenterCharZero * CharTrans)
                    }
                }
            }// Char-Right to Char-OrgPoint
            else if (alignX == VAlignmentX.Right)
            {
                end--;
                for (int d = start; d < end; d++) // Rotating characters
                {
                    angle = ConvRotationLinear(convStart, d, d + 1) * degree2rad;

                    rotX = 0; rotY = 0; rotZ = 0;
                    if (x) rotX = angle;
                    if (y) rotY = angle;
                    if (z) rotZ = angle;

                    discardRotMatrix = Matrix.RotationYawPitchRoll(rotY, rotX, rotZ);

                    transOffs.M41 = -chrs[d].WidthB; // Char-Right to Char-OrgPoint
                    transMul = Matrix.Multiply(transOffs, discardRotMatrix);
                    transMul.M41 = transMul.M41 - transOffs.M41; // Translate char-centered rotation back
                    transMul.M42 = transMul.M42 - transOffs.M42; // Translate char-centered rotation back
                    transMul.M43 = transMul.M43 - transOffs.M43; // Translate char-centered rotation back

                    chrs[d].Transformation = Matrix.Multiply(transMul, chrs[d].Transformation); // Rot_CharCenter * (TransOrgCharZero * Rot_CharCenter * Trans_CharCenterCharZero * CharTrans)

                    transOffs.M41 = -chrs[last - d].WidthB; // Char-Right to Char-OrgPoint
                    transMul = Matrix.Multiply(transOffs, discardRotMatrix);
                    transMul.M41 = transMul.M41 - transOffs.M41; // Translate char-centered rotation back
                    transMul.M42 = transMul.M42 - transOffs.M42; // Translate char-centered rotation back
                    transMul.M43 = transMul.M43 - transOffs.M43; // Translate char-centered rotation back

                    chrs[last - d].Transformation = Matrix.Multiply(transMul, chrs[last - d].Transformation); // Rot_CharCenter * (TransOrgCharZero * Rot_CharCenter * Trans_CharCenterCharZero * CharTrans)
                }
                if (end >= 0 && start <= end)
                {
                    angle = ConvRotationLinear(convStart, end, end + 1) * degree2rad;

                    rotX = 0; rotY = 0; rotZ = 0;
                    if (x) rotX = angle;
                    if (y) rotY = angle;
                    if (z) rotZ = angle;

                    discardRotMatrix = Matrix.RotationYawPitchRoll(rotY, rotX, rotZ);

                    transOffs.M41 = -chrs[end].WidthB; // Char-Right to Char-OrgPoint
                    transMul = Matrix.Multiply(transOffs, discardRotMatrix);
                    transMul.M41 = transMul.M41 - transOffs.M41; // Translate char-centered rotation back
                    transMul.M42 = transMul.M42 - transOffs.M42; // Translate char-centered rotation back
                    transMul.M43 = transMul.M43 - transOffs.M43; // Translate char-centered rotation back
                    chrs[end].Transformation = Matrix.Multiply(transMul, chrs[end].Transformation); // Rot_CharCenter * (TransOrgCharZero * Rot_CharCenter * Trans_CharCenterCharZero * CharTrans)

                    if (last - end > end)
                    {
                        transOffs.M41 = -chrs[last - end].WidthB; // Char-Right to Char-OrgPoint
                        transMul = Matrix.Multiply(transOffs, discardRotMatrix);
                        transMul.M41 = transMul.M41 - transOffs.M41; // Translate char-centered rotation back
                        transMul.M42 = transMul.M42 - transOffs.M42; // Translate char-centered rotation back
                        transMul.M43 = transMul.M43 - transOffs.M43; // Translate char-centered rotation back
                        chrs[last - end].Transformation = Matrix.Multiply(transMul, chrs[last - end].Transformation); // Rot_CharCenter * (TransOrgCharZero * Rot_CharCenter * Trans_CharCenterCharZero * CharTrans)
                    }
                }
            }
            else  // Center == Char-Left (no translation needed)
            {
                end--;
                for (int d = start; d < end; d++) // Rotating characters
                {
                    angle = ConvRotationLinear(convStart, d, d + 1) * degree2rad;

                    rotX = 0; rotY = 0; rotZ = 0;
                    if (x) rotX = angle;
                    if (y) rotY = angle;
                    if (z) rotZ = angle;

                    transMul = Matrix.Multiply(transOffs, Matrix.RotationYawPitchRoll(rotY, rotX, rotZ));
                    transMul.M42 = transMul.M42 - transOffs.M42; // Translate char-centered rotation back
                    transMul.M43 = transMul.M43 - transOffs.M43; // Translate char-centered rotation back
                    chrs[d].Transformation = Matrix.Multiply(transMul, chrs[d].Transformation);
                    chrs[last - d].Transformation = Matrix.Multiply(transMul, chrs[last - d].Transformation);
                    
                }
                if (end >= 0 && start <= end)
                {
                    angle = ConvRotationLinear(convStart, end, end + 1) * degree2rad;

                    rotX = 0; rotY = 0; rotZ = 0;
                    if (x) rotX = angle;
                    if (y) rotY = angle;
                    if (z) rotZ = angle;

                    transMul = Matrix.Multiply(transOffs, Matrix.RotationYawPitchRoll(rotY, rotX, rotZ));
                    transMul.M42 = transMul.M42 - transOffs.M42; // Translate char-centered rotation back
                    transMul.M43 = transMul.M43 - transOffs.M43; // Translate char-centered rotation back
                    chrs[end].Transformation = Matrix.Multiply(transMul, chrs[end].Transformation);
                    if (last - end > end)
                    {
                        chrs[last - end].Transformation = Matrix.Multiply(transMul, chrs[last - end].Transformation);
                    }
                }
            }
        }

        /// <summary>
        /// Per-character ramp angles in shuffler order: position d sets the angle, and character
        /// shuffler[d] receives it. It returns unchanged when shuffler is null.
        /// </summary>
        private void ConvoluteCharactersRandom(float convStart, VAlignmentX alignX, VChar[] chrs, int start,
            int end, Vector3 rotCenterOffs, bool x, bool y, bool z)
        {
            if (chrs == null || start >= chrs.Length || end > chrs.Length || shuffler == null)
            {
                return;
            }
            Matrix transOffs = Matrix.Translation(rotCenterOffs);
            Matrix transMul;

            float angle, rotX, rotY, rotZ;

            int index = 0;

            if (alignX == VAlignmentX.Center) // Char-Center to Char-OrgPoint
            {
                for (int d = start; d < end; d++) // Rotating characters
                {
                    angle = ConvRotationLinear(convStart, d, d + 1) * degree2rad;

                    rotX = 0; rotY = 0; rotZ = 0;
                    if (x) rotX = angle;
                    if (y) rotY = angle;
                    if (z) rotZ = angle;

                    // The angle comes from the position d, while the width for the pivot comes
                    // from the mapped character.
                    index = shuffler[d];
                    transOffs.M41 = -chrs[index].WidthB / 2; // Char-Center to Char-OrgPoint
                    transMul = Matrix.Multiply(transOffs, Matrix.RotationYawPitchRoll(rotY, rotX, rotZ));
                    transMul.M41 = transMul.M41 - transOffs.M41; // Translate char-centered rotation back
                    transMul.M42 = transMul.M42 - transOffs.M42; // Translate char-centered rotation back
                    transMul.M43 = transMul.M43 - transOffs.M43; // Translate char-centered rotation back
                    chrs[index].Transformation = Matrix.Multiply(transMul, chrs[index].Transformation); // Rot_CharCenter * (TransOrgCharZero * Rot_CharCenter * Trans_CharCenterCharZero * CharTrans)
                }
            }// Char-Right to Char-OrgPoint
            else if (alignX == VAlignmentX.Right)
            {
                for (int d = start; d < end; d++) // Rotating characters
                {
                    angle = ConvRotationLinear(convStart, d, d + 1) * degree2rad;

                    rotX = 0; rotY = 0; rotZ = 0;
                    if (x) rotX = angle;
                    if (y) rotY = angle;
                    if (z) rotZ = angle;

                    index = shuffler[d];
                    transOffs.M41 = -chrs[index].WidthB; // Char-Right to Char-OrgPoint
                    transMul = Matrix.Multiply(transOffs, Matrix.RotationYawPitchRoll(rotY, rotX, rotZ));
                    transMul.M41 = transMul.M41 - transOffs.M41; // Translate char-centered rotation back
                    transMul.M42 = transMul.M42 - transOffs.M42; // Translate char-centered rotation back
                    transMul.M43 = transMul.M43 - transOffs.M43; // Translate char-centered rotation back
                    chrs[index].Transformation = Matrix.Multiply(transMul, chrs[index].Transformation); // Rot_CharCenter * (TransOrgCharZero * Rot_CharCenter * Trans_CharCenterCharZero * CharTrans)
                }
            }
            else  // Center == Char-Left (no translation needed)
            {
                for (int d = start; d < end; d++) // Rotating characters
                {
                    angle = ConvRotationLinear(convStart, d, d + 1) * degree2rad;

                    rotX = 0; rotY = 0; rotZ = 0;
                    if (x) rotX = angle;
                    if (y) rotY = angle;
                    if (z) rotZ = angle;

                    transMul = Matrix.Multiply(transOffs, Matrix.RotationYawPitchRoll(rotY, rotX, rotZ));
                    transMul.M42 = transMul.M42 - transOffs.M42; // Translate char-centered rotation back
                    transMul.M43 = transMul.M43 - transOffs.M43; // Translate char-centered rotation back
                    chrs[shuffler[d]].Transformation = Matrix.Multiply(transMul, chrs[shuffler[d]].Transformation);
                }
            }
        }

        /// <summary>
        /// Mean of the linear ramp over the segment segmStart to segmEnd. The ramp runs from rotEnd
        /// at rangeStart to rotStart at rangeStart plus range, and since it is linear the mean is
        /// its value at the midpoint. Example: rotEnd 360, gradient −120, rangeStart 3.5 and
        /// segment 5.5 to 6 give offsets 2 and 2.5, so the result is 360 − 120 × 2.25 = 90.
        /// </summary>
        private float ConvRotationLinear(float rangeStart, float segmStart, float segmEnd)
        {
            // Shifts the segment so offsets are measured from the trailing edge.
            segmStart -= rangeStart;
            segmEnd -= rangeStart;
            // Without a range there is no ramp and 0 is returned. Every caller in this class only
            // reaches here when range is positive.
            if (this.range != 0)
            {
                return (

                    (this.gradient * segmStart + this.rotEnd + this.gradient * segmEnd + this.rotEnd) / 2);

            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Order of the property categories, with Rotation after Progress and Effect and before
        /// Text.
        /// </summary>
        public override string[] GetSortedCats()
        {
            return new string[] { "Progress", "Effect", "Rotation", "Text" };
        }


    }
}
