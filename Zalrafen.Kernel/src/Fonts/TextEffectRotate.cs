/*
 * Rotates each character of a text from a start angle to an end angle as progress advances, using
 * the progress, direction, range, speed and seed settings of TextDissolveFXBase. GetParameterSet
 * copies and clamps the current settings into a PS value, and GenerateResource2 unboxes it and
 * prepends rotation matrices to the destination text's VChar transformations. Characters behind a
 * moving front get the end angle and characters ahead of it keep the start angle. Up to Range
 * slots in between get angles from a linear ramp computed by ConvRotationLinear. The Rotate and
 * Convolute helpers walk slots in straight, mirrored-pair or shuffled order, and they read rotEnd,
 * range, gradient and shuffler, which GenerateResource2 has to set before calling them. EffectIn
 * and EffectOut fire when progress reaches an end state, at most once until they are re-armed.
 */
namespace Zalrafen.Fonts
{
    using Zalrafen.Kernel;
    using Zalrafen.Kernel.CModel;
    using Zalrafen.Kernel.Gfx;

    ////////////////////////////////////////////////////////////////////////////

    [MetaData]
    public class TextEffectRotate : TextDissolveFXBase
    {
        /// <summary>
        /// Resource name of this effect, read from the kernel metadata node table.
        /// </summary>
        protected override string EffectName
        {
            get
            {
                return Zalrafen.Kernel.MetaData.Nodes.TextEffectRotate_ResName;
            }
        }

        /// <summary>
        /// Animatable holders for the angles, in degrees, that characters start at and end at.
        /// </summary>
        protected VSingle _RotationStart;
        protected VSingle _RotationEnd;

        /// <summary>
        /// Pivot choices, stored as int holders and cast to VAlignmentX, VCharAlignmentY and
        /// VAlignmentZ by the properties and by GetParameterSet.
        /// </summary>
        protected VInt32 _AlignX, _AlignY, _AlignZ;

        /// <summary>
        /// Per-axis switches: each enabled axis receives the same angle, and each disabled one
        /// receives zero.
        /// </summary>
        protected VBoolean _X, _Y, _Z;

        public TextEffectRotate(VSite site, string name)
            : base(site, name)
        {
            // These defaults (0 to 360 degrees, all axes on, Left, Baseline, Rear) are repeated in
            // the DefaultValue attributes on the properties, so a change to one has to be made in
            // both places.
            _RotationStart = new VSingle(BGroup.A, this, 0.0f);
            _RotationEnd = new VSingle(BGroup.A, this, 360.0f);

            _X = new VBoolean(BGroup.A, this, true);
            _Y = new VBoolean(BGroup.A, this, true);
            _Z = new VBoolean(BGroup.A, this, true);

            _AlignX = new VInt32(BGroup.A, this, (int)VAlignmentX.Left);
            _AlignY = new VInt32(BGroup.A, this, (int)VCharAlignmentY.Baseline);
            _AlignZ = new VInt32(BGroup.A, this, (int)VAlignmentZ.Rear);
        }

        ////////////////////////////////////////////////////////////////////////////

        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        { 
            // The base state goes first and the version byte after it. Deserialize reads in
            // exactly this order, so any new field has to be written and read at the same position
            // in both methods.
            base.Serialize(serializer, context);
            serializer.WriteVersion((byte)1);

            serializer.Write(_RotationStart);
            serializer.Write(_RotationEnd);

            serializer.Write(_X);
            serializer.Write(_Y);
            serializer.Write(_Z);

            serializer.Write(_AlignX);
            serializer.Write(_AlignY);
            serializer.Write(_AlignZ);
        }

        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // Each holder is replaced by the deserialized instance rather than having a value
            // copied into the existing one.
            deserializer.ReadVersion((byte)1);

            _RotationStart = (VSingle)deserializer.ReadObject();
            _RotationEnd = (VSingle)deserializer.ReadObject();

            _X = (VBoolean)deserializer.ReadObject();
			_Y = (VBoolean)deserializer.ReadObject();
            _Z = (VBoolean)deserializer.ReadObject();

            _AlignX = (VInt32)deserializer.ReadObject();
            _AlignY = (VInt32)deserializer.ReadObject();
            _AlignZ = (VInt32)deserializer.ReadObject();

            // Resetting the cache keys makes the Random direction rebuild its shuffle table on the
            // next frame, because a length of -1 never equals a character count.
            lastSeed = -2;
            lastLength = -1;
        }

        ////////////////////////////////////////////////////////////////////////////

        [VCategory("Rotation")]
        [System.ComponentModel.DefaultValue(0.0f)]
        [Sort(1, 0)]
        public float RotationStart
        {
            get { return _RotationStart.Value; }
            set { _RotationStart.SetValue(value); }
        }

        /// <summary>
        /// The Sort numbers 1 to 8 set the order of the properties inside the Rotation category.
        /// </summary>
        [VCategory("Rotation")]
        [System.ComponentModel.DefaultValue(360.0f)]
        [Sort(2, 0)]
        public float RotationEnd
        {
            get { return _RotationEnd.Value; }
            set { _RotationEnd.SetValue(value); }
        }

        /// <summary>
        /// The enum is stored as an int, and the getter casts back whatever int the holder
        /// contains.
        /// </summary>
        [VCategory("Rotation")]
        [System.ComponentModel.DefaultValue(VAlignmentX.Left)]
        [Sort(3, 0)]
        public VAlignmentX AlignX
        {
            get { return (VAlignmentX)_AlignX.Value; }
            set { _AlignX.SetValue((int)(value)); }
        }

        [VCategory("Rotation")]
        [System.ComponentModel.DefaultValue(VCharAlignmentY.Baseline)]
        [Sort(4, 0)]
        public VCharAlignmentY AlignY
        {
            get { return (VCharAlignmentY)_AlignY.Value; }
            set { _AlignY.SetValue((int)(value)); }
        }

        [VCategory("Rotation")]
        [System.ComponentModel.DefaultValue(VAlignmentZ.Rear)]
        [Sort(5, 0)]
        public VAlignmentZ AlignZ
        {
            get { return (VAlignmentZ)_AlignZ.Value; }
            set { _AlignZ.SetValue((int)(value)); }
        }

        /// <summary>
        /// X, Y and Z are independent, so enabling all three rotates by the same angle about each
        /// axis at once.
        /// </summary>
        [VCategory("Rotation")]
        [System.ComponentModel.DefaultValue(true)]
        [Sort(6, 0)]
        public bool X
        {
            get { return _X.Value; }
            set { _X.SetValue(value); }
        }

        [VCategory("Rotation")]
        [System.ComponentModel.DefaultValue(true)]
        [Sort(7, 0)]
        public bool Y
        {
            get { return _Y.Value; }
            set { _Y.SetValue(value); }
        }

        [VCategory("Rotation")]
        [System.ComponentModel.DefaultValue(true)]
        [Sort(8, 0)]
        public bool Z
        {
            get { return _Z.Value; }
            set { _Z.SetValue(value); }
        }

        ////////////////////////////////////////////////////////////////////////////

        protected override System.ValueType GetParameterSet()
        {
            // The rotation angles pass through unclamped, so negative angles or angles above 360
            // reach GenerateResource2 as typed.
            float rotStart = _RotationStart.Value;
            float rotEnd = _RotationEnd.Value;

            float progress = _Progress.Value;
            // Progress is floored at 0 in both modes but capped at 100 only in Relative mode. In
            // Absolute mode it can exceed seg, which GenerateResource2 treats as the end state.
            if (progress < 0)
                progress = 0;
            if ((ProgressType)_ProgressMode.Value == ProgressType.Relative && progress > 100)
                progress = 100;

            // Range and speed are floored at 0. Range 0 turns off the transitional ramp, and speed
            // 0 keeps Absolute mode in the start state.
            int range = _Range.Value;
            if (range < 0)
                range = 0;

            float speed = _Speed.Value;
            if (speed < 0)
                speed = 0;

            // Several parameters share a type, so this argument order has to match the PS
            // constructor exactly.
            return new PS(
                    _Active.Value,
                    (VResText)_TextSource.Value,
                    progress,
                    (ProgressType)_ProgressMode.Value,
                    (DirectionType)_Direction.Value,
                    range,
                    _RandomSeed.Value,
                    speed,
                    _Invert.Value,
                    rotStart,
                    rotEnd,
                    _X.Value,
                    _Y.Value,
                    _Z.Value,
                    (VAlignmentX)_AlignX.Value,
                    (VCharAlignmentY)_AlignY.Value,
                    (VAlignmentZ)_AlignZ.Value);
        }

        /// <summary>
        /// Degrees-to-radians factor used by the Convolute helpers. GenerateResource2 converts by
        /// dividing by 180 in double precision instead.
        /// </summary>
        private const float degree2rad = (float)System.Math.PI / 180.0f;
        /// <summary>
        /// Cached map from slot to character index for the Random direction, reused until the seed
        /// or the character count changes.
        /// </summary>
        private int[] shuffler = null;
        /// <summary>
        /// Copy of the current PS.Range, read by ConvRotationLinear.
        /// </summary>
        private int range = 0;
        /// <summary>
        /// Working angles for the current call, after any Invert or direction swap, plus the ramp
        /// step in degrees per slot. The helpers read these fields instead of taking them as
        /// arguments.
        /// </summary>
        private float rotStart, rotEnd, gradient;
        /// <summary>
        /// Invert value from the previous call. Events are suppressed on the call where Invert has
        /// just changed.
        /// </summary>
        private bool lastInvert = false;
        /// <summary>
        /// Arming flags for EffectOut and EffectIn. Both start false, so nothing fires until the
        /// in-between state has been reached once.
        /// </summary>
        private bool enableOutEvent, enableInEvent = false;
        /// <summary>
        /// Keys for the shuffler cache; -2 and -1 mean no table has been built for any seed or
        /// length.
        /// </summary>
        private int lastSeed = -2;
        private int lastLength = -1;

        protected override void GenerateResource2(VResourceManager manager, VText srcText, VText dstText, System.ValueType ps_vt)
        {
            // Unboxes the value built by GetParameterSet. An inactive effect returns here, leaving
            // characters, events and lastInvert untouched.
            PS ps = (PS)ps_vt;
            if (!ps.Active) return;

            // Get all the character data in a raw array
            // NOTE: We may not modify the fields directly, only the Transformation
            VChar[] __chrs = dstText.VChars;
            // Only the first VCharCount entries are treated as characters; the helpers check
            // bounds against the array length.
            int __chrs_count = dstText.VCharCount;
            float progress = ps.Progress;
            // seg is the Absolute progress needed to finish: 20 characters at speed 2 give seg 10.
            // With speed 0 it stays 1, but the start-state test below catches that case first.
            float seg = 1.0f;
            if (ps.Speed != 0.0f)
                seg = __chrs_count / ps.Speed;

            // Stored in fields so that ConvRotationLinear, which only receives positions, can read
            // them.
            range = ps.Range;

            rotStart = ps.RotationStart;
            rotEnd = ps.RotationEnd;

            SlimDX.Matrix trans = SlimDX.Matrix.Identity;
            SlimDX.Matrix rot = SlimDX.Matrix.Identity;

            // Ascent and descent are negated before being used as pivot offsets. Center takes
            // their mean, Top and Bottom take one each, and Baseline leaves Y as initialised.
            float __ascent = -dstText.GetAscent(0);
            float __descent = -dstText.GetDescent(0);
            SlimDX.Vector3 rotCenterOffs = Vector3Ex.Empty;

            if (ps.AlignY == VCharAlignmentY.Center)
                rotCenterOffs.Y = (__ascent + __descent) / 2.0f;
            else if (ps.AlignY == VCharAlignmentY.Top)
                rotCenterOffs.Y = __ascent;
            else if (ps.AlignY == VCharAlignmentY.Bottom)
                rotCenterOffs.Y = __descent;

            // Z pivot: half the reference extrusion depth for Center, the full depth for Front,
            // and unchanged for Rear.
            if (ps.AlignZ == VAlignmentZ.Center)
                rotCenterOffs.Z = (VFontGeneratorMesh.MESH_FONT_EXTRUSION_0_3 / (VFont.VFONT_CHAR_SIZE_REF * 2.0f));
            else if (ps.AlignZ == VAlignmentZ.Front)
                rotCenterOffs.Z = (VFontGeneratorMesh.MESH_FONT_EXTRUSION_0_3 / VFont.VFONT_CHAR_SIZE_REF);

            // Invert swaps the two angles and mirrors progress. Relative 30 becomes 70, Absolute 3
            // with seg 10 becomes 7, and Absolute 12 would give -2, so it is clamped to 0.
            if (ps.Invert)
            {
                rotStart = ps.RotationEnd;
                rotEnd = ps.RotationStart;
                if (ps.ProgressMode == ProgressType.Relative)
                    progress = 100 - progress;
                else if (ps.ProgressMode == ProgressType.Absolute)
                {
                    progress = seg - progress;
                    if (progress < 0)
                        progress = 0;
                }                
            }

            // Start state: no progress, or Absolute mode with zero speed. Every character gets the
            // start angle.
            if (progress <= 0 || (ps.ProgressMode == ProgressType.Absolute && ps.Speed <= 0))
            {                              
                // Exactly 0 and 360 count as no rotation, so no matrix is built and Dynamic is
                // left alone. Other full turns such as 720 or -360 still build a matrix.
                if (rotStart != 0 && rotStart != 360)
                {
                    // Degrees are converted to radians here in double precision, then narrowed to
                    // float.
                    float __converted_rotate = (float)(rotStart / 180.0 * System.Math.PI);

                    float rotXInRad = 0.0f;
                    float rotYInRad = 0.0f;
                    float rotZInRad = 0.0f;
                    // Each enabled axis receives the same angle.
                    if (ps.X) rotXInRad = __converted_rotate;
                    if (ps.Y) rotYInRad = __converted_rotate;
                    if (ps.Z) rotZInRad = __converted_rotate;
                    // RotationYawPitchRoll takes yaw, pitch and roll, so the Y-axis angle goes
                    // first and the X-axis angle second.
                    RotateCharactersRL(ps.AlignX, __chrs, 0, __chrs_count, rotCenterOffs, SlimDX.Matrix.RotationYawPitchRoll(rotYInRad, rotXInRad, rotZInRad));

                    dstText.Dynamic = true;
                }

                // Events fire only when Invert is unchanged since the last call, so flipping
                // Invert cannot trigger one by itself. In the start state a normal run fires
                // EffectOut and an inverted run fires EffectIn, and each firing arms the other
                // event.
                if (lastInvert == ps.Invert)
                {
                    if (ps.Invert)
                    {
                        if (enableInEvent == true)
                        {
                            _EffectIn.EnqueueFire(System.EventArgs.Empty);
                            enableInEvent = false;
                            enableOutEvent = true;
                        }

                    }
                    else
                    {
                        if (enableOutEvent == true)
                        {
                            _EffectOut.EnqueueFire(System.EventArgs.Empty);
                            enableOutEvent = false;
                            enableInEvent = true;
                        }
                    }
                }
            }
            else if ((ps.ProgressMode == ProgressType.Relative && progress >= 100.0f) || (ps.ProgressMode == ProgressType.Absolute && progress >= seg))
            {
                if (rotEnd != 0 && rotEnd != 360)
                {
                    float __converted_rotate = (float)(rotEnd / 180.0 * System.Math.PI);

                    float rotXInRad = 0.0f;
                    float rotYInRad = 0.0f;
                    float rotZInRad = 0.0f;
                    if (ps.X) rotXInRad = __converted_rotate;
                    if (ps.Y) rotYInRad = __converted_rotate;
                    if (ps.Z) rotZInRad = __converted_rotate;
                    RotateCharactersRL(ps.AlignX, __chrs, 0, __chrs_count, rotCenterOffs, SlimDX.Matrix.RotationYawPitchRoll(rotYInRad, rotXInRad, rotZInRad));

                    dstText.Dynamic = true;
                }

                if (lastInvert == ps.Invert)
                {
                    if (ps.Invert)
                    {
                        if (enableOutEvent == true)
                        {
                            _EffectOut.EnqueueFire(System.EventArgs.Empty);
                            enableOutEvent = false;
                            enableInEvent = true;
                        }

                    }
                    else
                    {
                        if (enableInEvent == true)
                        {
                            _EffectIn.EnqueueFire(System.EventArgs.Empty);
                            enableInEvent = false;
                            enableOutEvent = true;
                        }
                    }
                }

            }
            else
            {
                // The in-between state re-arms both events, so the next arrival at either end
                // fires once.
                enableInEvent = true;
                enableOutEvent = true;

                // For left-to-right text running FarToNear, or right-to-left text running
                // NearToFar, the wave is reversed by swapping the angles and mirroring progress
                // while the index walk stays the same. As progress grows, the original end angle
                // then spreads from the highest index downwards.
                if ((!srcText.IsRTL && ps.Direction == DirectionType.FarToNear)
                    || (srcText.IsRTL && ps.Direction == DirectionType.NearToFar))
                {
                    float rotStartTemp = rotStart;
                    rotStart = rotEnd;
                    rotEnd = rotStartTemp;

                    if (ps.ProgressMode == ProgressType.Relative)
                        progress = 100 - progress;
                    else if (ps.ProgressMode == ProgressType.Absolute)
                    {
                        progress = seg - progress;
                        if (progress < 0)
                            progress = 0;                        
                    }                          
                }

                int __center = 0;
                int __center2 = 0;
                // Center direction works on mirrored pairs, so it needs only half the slots. A
                // count of 5 gives __center 3, with the middle character alone in slot 2, and a
                // count of 4 gives 2. __center2 is the last index, which each slot i is mirrored
                // against.
                if (ps.Direction == DirectionType.Center)
                {
                    __center = __chrs_count / 2;
                    __center2 = __chrs_count - 1;

                    if ((__chrs_count & 1) != 0)
                        __center++;
                }
                else
                {
                    __center = __chrs_count;
                }

                // __groupFlt is the front position in slots and runs from 0 to __center + range,
                // so the trailing ramp also clears the last slot. With 7 characters, range 4 and
                // Relative progress 50, it is 11 * 50 / 100 = 5.5; this example is followed below.
                float __groupFlt = 0;
                if (ps.ProgressMode == ProgressType.Relative)
                {
                    __groupFlt = (__center + range) * progress / 100.0f;
                }
                else if (ps.ProgressMode == ProgressType.Absolute)
                {
                    if (progress < seg)
                        __groupFlt = (__center + range) * progress / seg;
                    else
                        __groupFlt = (__center + range);
                }

                // The ramp covers [__rangeStart, __groupFlt]. Its angle goes linearly from rotEnd
                // at __rangeStart to rotStart at the front.
                float __rangeStart = __groupFlt - range;

                int __Char2;
                int __Group;
                // __Char2 is the first slot at or past the front and __Group is the slot holding
                // __rangeStart. A front of 5.5 with range 4 gives __Char2 6 and __Group 1, while
                // 6.0 gives __Char2 6 and __Group 2. __Group is negative early in the run, which
                // leaves no finished slots.
                if (((__groupFlt - (int)__groupFlt) == 0) || (range == 0))
                {
                    __Char2 = (int)__groupFlt;
                    __Group = __Char2 - range;
                }
                else
                {
                    __Char2 = (int)__groupFlt + 1;
                    __Group = __Char2 - (range + 1);
                }

                // This copy is taken before clamping. It marks where the start-angle block begins
                // and shows below whether the clamp changed __Char2.
                int __origGroup = __Char2;

                // Near the end the front passes __center (with 7 characters and range 4 it reaches
                // 11), so __Char2 is clamped to keep every slot inside the text.
                if (__Char2 > __center)
                    __Char2 = __center;

                // gradient is the ramp step in degrees per slot: rotStart 0, rotEnd 360 and range
                // 4 give -90. It is only updated when range is non-zero, and ConvRotationLinear
                // returns 0 otherwise.
                if (range != 0)
                    gradient = (rotStart - rotEnd) / range;

                // rot carries the end angle for finished slots, and trans, despite its name,
                // carries the start angle for slots that have not started. Each stays identity
                // when its angle is 0 or 360.
                if (rotEnd != 0 && rotEnd != 360)
                {
                    float convertedRotate = (float)(rotEnd / 180.0 * System.Math.PI);

                    float rotXInRad = 0.0f;
                    float rotYInRad = 0.0f;
                    float rotZInRad = 0.0f;
                    if (ps.X) rotXInRad = convertedRotate;
                    if (ps.Y) rotYInRad = convertedRotate;
                    if (ps.Z) rotZInRad = convertedRotate;
                    rot = SlimDX.Matrix.RotationYawPitchRoll(rotYInRad, rotXInRad, rotZInRad);
                }

                if (rotStart != 0 && rotStart != 360)
                {
                    float convertedRotate = (float)(rotStart / 180.0 * System.Math.PI);

                    float rotXInRad = 0.0f;
                    float rotYInRad = 0.0f;
                    float rotZInRad = 0.0f;
                    if (ps.X) rotXInRad = convertedRotate;
                    if (ps.Y) rotYInRad = convertedRotate;
                    if (ps.Z) rotZInRad = convertedRotate;
                    trans = SlimDX.Matrix.RotationYawPitchRoll(rotYInRad, rotXInRad, rotZInRad);
                }

                if (ps.Direction == DirectionType.NearToFar || ps.Direction == DirectionType.FarToNear)
                {
                    // Slots [0, __Group) have finished and get the end angle. A negative __Group
                    // gives an empty loop. In the example rotEnd is 360, so this is skipped.
                    if (rotEnd != 360 && rotEnd != 0)
                        RotateCharactersRL(ps.AlignX, __chrs, 0, __Group, rotCenterOffs, rot);

                    if (range > 0)
                    {
                        // Skipped while __Group is negative, because __rangeStart then lies before
                        // the first slot.
                        if (__Group >= 0)
                        {
                            // Slot __Group straddles __rangeStart: the part before it is weighted
                            // at rotEnd and the rest at the ramp mean. With __rangeStart 1.5 and
                            // __Group 1, the mean over [1.5, 2] is 337.5, so the angle is 360 *
                            // 0.5 + 337.5 * 0.5 = 348.75.
                            float __xx = ((rotEnd) * (__rangeStart - __Group) + (ConvRotationLinear(__rangeStart, __rangeStart, __Group + 1)) * (1.0f - (__rangeStart - __Group)));
                            float __converted_rotate = (float)((__xx) / 180.0 * System.Math.PI);

                            ///---rot---converted

                            float rotXInRad = 0.0f;
                            float rotYInRad = 0.0f;
                            float rotZInRad = 0.0f;
                            if (ps.X) rotXInRad = __converted_rotate;
                            if (ps.Y) rotYInRad = __converted_rotate;
                            if (ps.Z) rotZInRad = __converted_rotate;

                            RotateCharactersRL(ps.AlignX, __chrs, __Group, __Group + 1, rotCenterOffs, SlimDX.Matrix.RotationYawPitchRoll(rotYInRad, rotXInRad, rotZInRad));
                        }

                        // Slot __Char2 - 1 straddles the front only when __Char2 was not clamped.
                        // Its part behind the front takes the ramp mean and the rest takes
                        // rotStart. For front 5.5 the mean over [5, 5.5] is 22.5, giving 22.5 *
                        // 0.5 + 0 * 0.5 = 11.25 on slot 5.
                        if (__origGroup == __Char2)
                        {
                            float temp1 = (ConvRotationLinear(__rangeStart, __Char2 - 1, __groupFlt) * (1.0f - (__Char2 - __groupFlt)) + rotStart * (__Char2 - __groupFlt));
                            float __converted_rotate = (float)((temp1) / 180.0 * System.Math.PI);

                            float rotXInRad = 0.0f;
                            float rotYInRad = 0.0f;
                            float rotZInRad = 0.0f;
                            if (ps.X) rotXInRad = __converted_rotate;
                            if (ps.Y) rotYInRad = __converted_rotate;
                            if (ps.Z) rotZInRad = __converted_rotate;

                            //---finishing---converted----

                            __Char2 -= 1;


                            // __Char2 now names the straddling slot, and it also serves as the
                            // exclusive end of the ramp loop below, so that slot is not rotated
                            // twice.
                            RotateCharactersRL(ps.AlignX, __chrs, __Char2, __Char2 + 1, rotCenterOffs, SlimDX.Matrix.RotationYawPitchRoll(rotYInRad, rotXInRad, rotZInRad));
                        }

                        // Moves the ramp start past the straddling slot already handled, or to 0
                        // when __rangeStart lies before the first slot. In the example the full
                        // ramp slots are 2, 3 and 4, which get 270, 180 and 90 degrees.
                        if (__Group < 0)
                            __Group = 0;
                        else
                            __Group += 1;
                        ConvoluteCharactersRL(__rangeStart, ps.AlignX, __chrs, __Group, __Char2, rotCenterOffs, ps.X, ps.Y, ps.Z);
                    }


                    // Slots [__origGroup, __center) have not started and keep the start angle.
                    // When __origGroup is at or past __center the loop is empty.
                    if (rotStart != 0 && rotStart != 360)
                        RotateCharactersRL(ps.AlignX, __chrs, __origGroup, __center, rotCenterOffs, trans);

                    // Dynamic is set whenever this direction branch runs, even if no matrix was
                    // applied.
                    dstText.Dynamic = true;
                }
                else if (ps.Direction == DirectionType.Center)
                {
                    // Same slot plan as the straight branch, but slot i rotates character i and
                    // its mirror __center2 - i. The outermost pair is reached first and the motion
                    // closes in on the middle.
                    if (rotEnd != 0 && rotEnd != 360)
                        RotateCharactersCenter(ps.AlignX, __chrs, __center2, 0, __Group, rotCenterOffs, rot);
                    if (range > 0)
                    {
                        // Same straddling-slot blend as the straight branch, applied to the pair
                        // at slot __Group.
                        if (__Group >= 0)
                        {
                            float __xx = ((rotEnd) * (__rangeStart - __Group) + (ConvRotationLinear(__rangeStart, __rangeStart, __Group + 1)) * (1.0f - (__rangeStart - __Group)));
                            float __converted_rotate = (float)((__xx) / 180.0 * System.Math.PI);

                            ///---rot---converted

                            float rotXInRad = 0.0f;
                            float rotYInRad = 0.0f;
                            float rotZInRad = 0.0f;
                            if (ps.X) rotXInRad = __converted_rotate;
                            if (ps.Y) rotYInRad = __converted_rotate;
                            if (ps.Z) rotZInRad = __converted_rotate;

                            RotateCharactersCenter(ps.AlignX, __chrs, __center2, __Group, __Group + 1, rotCenterOffs, SlimDX.Matrix.RotationYawPitchRoll(rotYInRad, rotXInRad, rotZInRad));
                        }
                        //---finishing


                        if (__origGroup == __Char2)
                        {
                            // Blend for the slot straddling the front, applied to both characters
                            // of that pair.
                            float temp1 = (ConvRotationLinear(__rangeStart, __Char2 - 1, __groupFlt) * (1.0f - (__Char2 - __groupFlt)) + rotStart * (__Char2 - __groupFlt));
                            float __converted_rotate = (float)((temp1) / 180.0 * System.Math.PI);

                            float rotXInRad = 0.0f;
                            float rotYInRad = 0.0f;
                            float rotZInRad = 0.0f;
                            if (ps.X) rotXInRad = __converted_rotate;
                            if (ps.Y) rotYInRad = __converted_rotate;
                            if (ps.Z) rotZInRad = __converted_rotate;

                            ///---finishing---converted


                            __Char2 -= 1;


                            RotateCharactersCenter(ps.AlignX, __chrs, __center2, __Char2, __Char2 + 1, rotCenterOffs, SlimDX.Matrix.RotationYawPitchRoll(rotYInRad, rotXInRad, rotZInRad));
                        }

                        if (__Group < 0)
                            __Group = 0;
                        else
                            __Group += 1;
                        // Ramp slots go to the mirrored helper, so each pair shares one ramp
                        // angle.
                        ConvoluteCharactersCenter(__rangeStart, ps.AlignX, __chrs, __center2, __Group, __Char2, rotCenterOffs, ps.X, ps.Y, ps.Z);
                    }


                    // Slots that have not started keep the start angle on both characters of each
                    // pair.
                    if (rotStart != 0 && rotStart != 360)
                        RotateCharactersCenter(ps.AlignX, __chrs, __center2, __origGroup, __center, rotCenterOffs, trans);

                    dstText.Dynamic = true;
                }
                else if (ps.Direction == DirectionType.Random)
                {

                    // The shuffle table is rebuilt only when it is missing or when the seed or the
                    // character count has changed. ShuffleArray receives the old array, and its
                    // result serves as the map from slot to character index.
                    if (shuffler == null || lastSeed != ps.RandomSeed || __chrs_count != lastLength)
                    {
                        shuffler = ShuffleArray(__chrs_count, ps.RandomSeed, shuffler);
                        lastSeed = ps.RandomSeed;
                        lastLength = __chrs_count;
                    }
                   

                    // Same slot plan again, applied through shuffler, so the finished, ramp and
                    // waiting slots land on scattered characters.
                    if (rotEnd != 360 && rotEnd != 0)
                    {
                        RotateCharactersRandom(ps.AlignX, __chrs, 0, __Group, rotCenterOffs, rot);
                    }
                    if (range > 0)
                    {
                        if (__Group >= 0)
                        {
                            // Blend for the slot holding __rangeStart, as in the straight branch;
                            // the slot is mapped to a character inside the helper.
                            float __xx = ((rotEnd) * (__rangeStart - __Group) + (ConvRotationLinear(__rangeStart, __rangeStart, __Group + 1)) * (1.0f - (__rangeStart - __Group)));
                            float __converted_rotate = (float)((__xx) / 180.0 * System.Math.PI);

                            ///---rot---converted

                            float rotXInRad = 0.0f;
                            float rotYInRad = 0.0f;
                            float rotZInRad = 0.0f;
                            if (ps.X) rotXInRad = __converted_rotate;
                            if (ps.Y) rotYInRad = __converted_rotate;
                            if (ps.Z) rotZInRad = __converted_rotate;

                            RotateCharactersRandom(ps.AlignX, __chrs, __Group, __Group + 1, rotCenterOffs, SlimDX.Matrix.RotationYawPitchRoll(rotYInRad, rotXInRad, rotZInRad));
                        }

                        if (__origGroup == __Char2)
                        {
                            float temp1 = (ConvRotationLinear(__rangeStart, __Char2 - 1, __groupFlt) * (1.0f - (__Char2 - __groupFlt)) + rotStart * (__Char2 - __groupFlt));
                            float __converted_rotate = (float)((temp1) / 180.0 * System.Math.PI);

                            float rotXInRad = 0.0f;
                            float rotYInRad = 0.0f;
                            float rotZInRad = 0.0f;
                            if (ps.X) rotXInRad = __converted_rotate;
                            if (ps.Y) rotYInRad = __converted_rotate;
                            if (ps.Z) rotZInRad = __converted_rotate;

                            ///---finishing---converted

                            __Char2 -= 1;


                            RotateCharactersRandom(ps.AlignX, __chrs, __Char2, __Char2 + 1, rotCenterOffs, SlimDX.Matrix.RotationYawPitchRoll(rotYInRad, rotXInRad, rotZInRad));
                        }

                        if (__Group < 0)
                            __Group = 0;
                        else
                            __Group += 1;
                        // Ramp angles follow slot order, while the characters they land on follow
                        // the shuffle.
                        ConvoluteCharactersRandom(__rangeStart, ps.AlignX, __chrs, __Group, __Char2, rotCenterOffs, ps.X, ps.Y, ps.Z);
                    }


                    // Slots that have not started keep the start angle on their shuffled
                    // characters.
                    if (rotStart != 0 && rotStart != 360)
                        RotateCharactersRandom(ps.AlignX, __chrs, __origGroup, __center, rotCenterOffs, trans);

                    dstText.Dynamic = true;
                }
            }

            // Kept for the event test on the next call. The early return for an inactive effect
            // skips this.
            lastInvert = ps.Invert;
        }

        private static void RotateCharactersRL(VAlignmentX alignX, VChar[] chrs, int start, int end, SlimDX.Vector3 rotCenterOffs, SlimDX.Matrix rotMatrix)
        {
            // Returns without changes if any index would run past the array. A start at or past
            // the end, including a negative end, simply gives an empty loop.
            if (chrs == null || start >= chrs.Length || end > chrs.Length)
                return;

            // Builds a pivot rotation in row-vector order: translate by the offset, rotate, then
            // undo only the Y and Z parts of the offset.
            SlimDX.Matrix trans = SlimDX.Matrix.Translation(rotCenterOffs);
            trans = SlimDX.Matrix.Multiply(trans, rotMatrix);
            trans.M42 -= rotCenterOffs.Y;
            trans.M43 -= rotCenterOffs.Z;

            SlimDX.Matrix tempTrans = trans;

            float temp = 0.0f;
            // Center and Right move the pivot along X by half or all of each character's WidthB.
            // Adding temp times the first row to the translation and then subtracting temp is the
            // same as translating by temp before the rotation and by -temp after it.
            if (alignX == VAlignmentX.Center)
            {
                for (int __chri = start; __chri < end; ++__chri)
                {
                    // Restores the shared matrix, so one character's width does not carry over to
                    // the next.
                    trans = tempTrans;
                    temp = -chrs[__chri].WidthB / 2.0f;
                    trans.M41 = trans.M41 + (temp * trans.M11 - temp);
                    trans.M42 = trans.M42 + (temp * trans.M12);
                    trans.M43 = trans.M43 + (temp * trans.M13);

                    // Prepending applies the rotation in the character's own space, before its
                    // existing transformation.
                    chrs[__chri].Transformation = SlimDX.Matrix.Multiply(trans, chrs[__chri].Transformation);                    
                }
            }
            else if (alignX == VAlignmentX.Right)
            {
                for (int __chri = start; __chri < end; ++__chri)
                {
                    trans = tempTrans;
                    temp = -chrs[__chri].WidthB;
                    trans.M41 = trans.M41 + (temp * trans.M11 - temp);
                    trans.M42 = trans.M42 + (temp * trans.M12);
                    trans.M43 = trans.M43 + (temp * trans.M13);

                    chrs[__chri].Transformation = SlimDX.Matrix.Multiply(trans, chrs[__chri].Transformation);
                }
            }
            else
            {
                // Left and any other alignment pivot at the character origin, so one matrix serves
                // every character.
                for (int __chri = start; __chri < end; ++__chri)
                {
                    chrs[__chri].Transformation = SlimDX.Matrix.Multiply(trans, chrs[__chri].Transformation);
                }
            }
        }

        private static void RotateCharactersCenter(VAlignmentX alignX, VChar[] chrs, int last, int start, int end, SlimDX.Vector3 rotCenterOffs, SlimDX.Matrix rotMatrix)
        {
            // Bounds are checked on slot indices. The mirrored indices last - i stay inside the
            // array when last is the final index and end does not exceed the half count.
            if (chrs == null || start >= chrs.Length || end > chrs.Length)
                return;

            SlimDX.Matrix trans = SlimDX.Matrix.Translation(rotCenterOffs);
            trans = SlimDX.Matrix.Multiply(trans, rotMatrix);
            trans.M42 -= rotCenterOffs.Y;
            trans.M43 -= rotCenterOffs.Z;

            SlimDX.Matrix tempTrans = trans;

            float temp = 0.0f;
            if (alignX == VAlignmentX.Center)
            {
                // end becomes inclusive. The loop covers pairs for slots start to end - 1, and the
                // last slot is handled separately below so that the middle character of an odd
                // count is rotated only once.
                end -= 1;
                for (int i = start; i < end; ++i)
                {
                    trans = tempTrans;
                    temp = -chrs[i].WidthB / 2.0f;
                    trans.M41 = trans.M41 + (temp * trans.M11 - temp);
                    trans.M42 = trans.M42 + (temp * trans.M12);
                    trans.M43 = trans.M43 + (temp * trans.M13);

                    chrs[i].Transformation = SlimDX.Matrix.Multiply(trans, chrs[i].Transformation);

                    trans = tempTrans;
                    // The mirror of slot i is last - i, and it uses its own width for the pivot
                    // shift.
                    temp = -chrs[last - i].WidthB / 2.0f;
                    trans.M41 = trans.M41 + (temp * trans.M11 - temp);
                    trans.M42 = trans.M42 + (temp * trans.M12);
                    trans.M43 = trans.M43 + (temp * trans.M13);

                    chrs[last - i].Transformation = SlimDX.Matrix.Multiply(trans, chrs[last - i].Transformation);
                }

                // Runs only for a non-empty slot range. With last 4 and end 2 the mirror is 2
                // itself, so the test last - end > end skips the second rotation.
                if (end >= 0 && start <= end)
                {
                    trans = tempTrans;
                    temp = -chrs[end].WidthB / 2.0f;
                    trans.M41 = trans.M41 + (temp * trans.M11 - temp);
                    trans.M42 = trans.M42 + (temp * trans.M12);
                    trans.M43 = trans.M43 + (temp * trans.M13);

                    chrs[end].Transformation = SlimDX.Matrix.Multiply(trans, chrs[end].Transformation);

                    if ((last - (end)) > (end))
                    {
                        trans = tempTrans;
                        temp = -chrs[last - end].WidthB / 2.0f;
                        trans.M41 = trans.M41 + (temp * trans.M11 - temp);
                        trans.M42 = trans.M42 + (temp * trans.M12);
                        trans.M43 = trans.M43 + (temp * trans.M13);

                        chrs[last - end].Transformation = SlimDX.Matrix.Multiply(trans, chrs[last - end].Transformation);
                    }
                }
            }
            else if (alignX == VAlignmentX.Right)
            {
                // Same pairing as the Center case, with the pivot moved by the full width.
                end -= 1;
                for (int i = start; i < end; ++i)
                {
                    trans = tempTrans;
                    temp = -chrs[i].WidthB;
                    trans.M41 = trans.M41 + (temp * trans.M11 - temp);
                    trans.M42 = trans.M42 + (temp * trans.M12);
                    trans.M43 = trans.M43 + (temp * trans.M13);

                    chrs[i].Transformation = SlimDX.Matrix.Multiply(trans, chrs[i].Transformation);

                    trans = tempTrans;
                    temp = -chrs[last - i].WidthB;
                    trans.M41 = trans.M41 + (temp * trans.M11 - temp);
                    trans.M42 = trans.M42 + (temp * trans.M12);
                    trans.M43 = trans.M43 + (temp * trans.M13);

                    chrs[last - i].Transformation = SlimDX.Matrix.Multiply(trans, chrs[last - i].Transformation);
                }

                if (end >= 0 && start <= end)
                {
                    trans = tempTrans;
                    temp = -chrs[end].WidthB;
                    trans.M41 = trans.M41 + (temp * trans.M11 - temp);
                    trans.M42 = trans.M42 + (temp * trans.M12);
                    trans.M43 = trans.M43 + (temp * trans.M13);

                    chrs[end].Transformation = SlimDX.Matrix.Multiply(trans, chrs[end].Transformation);

                    if ((last - (end)) > (end))
                    {
                        trans = tempTrans;
                        temp = -chrs[last - end].WidthB;
                        trans.M41 = trans.M41 + (temp * trans.M11 - temp);
                        trans.M42 = trans.M42 + (temp * trans.M12);
                        trans.M43 = trans.M43 + (temp * trans.M13);

                        chrs[last - end].Transformation = SlimDX.Matrix.Multiply(trans, chrs[last - end].Transformation);
                    }
                }
            }
            else
            {
                // Left alignment: one matrix for both characters of each pair, with the same
                // single-rotation rule for the middle character.
                end -= 1;
                for (int i = start; i < end; ++i)
                {
                    chrs[i].Transformation = SlimDX.Matrix.Multiply(trans, chrs[i].Transformation);
                    chrs[last - i].Transformation = SlimDX.Matrix.Multiply(trans, chrs[last - i].Transformation);
                }

                //---finishing---
                if (end >= 0 && start <= end)
                {

                    chrs[end].Transformation = SlimDX.Matrix.Multiply(trans, chrs[end].Transformation);

                    if ((last - (end)) > (end))
                    {
                        chrs[last - end].Transformation = SlimDX.Matrix.Multiply(trans, chrs[last - end].Transformation);
                    }
                }
            }
        }

        private void RotateCharactersRandom(VAlignmentX alignX, VChar[] chrs, int start, int end, SlimDX.Vector3 rotCenterOffs, SlimDX.Matrix rotMatrix)
        {
            // A missing shuffle table makes this a no-op, as well as the bounds that
            // RotateCharactersRL checks.
            if (chrs == null || start >= chrs.Length || end > chrs.Length || shuffler == null)
                return;

            SlimDX.Matrix trans = SlimDX.Matrix.Translation(rotCenterOffs);
            trans = SlimDX.Matrix.Multiply(trans, rotMatrix);
            trans.M42 -= rotCenterOffs.Y;
            trans.M43 -= rotCenterOffs.Z;

            SlimDX.Matrix tempTrans = trans;

            float temp = 0.0f;
            int index = 0;

            if (alignX == VAlignmentX.Center)
            {
                for (int __chri = start; __chri < end; ++__chri)
                {
                    // Slot __chri is mapped to a character through shuffler. Bounds apply to
                    // slots, while width and transformation come from the mapped character.
                    index = shuffler[__chri];
                    trans = tempTrans;
                    temp = -chrs[index].WidthB / 2.0f;
                    trans.M41 = trans.M41 + (temp * trans.M11 - temp);
                    trans.M42 = trans.M42 + (temp * trans.M12);
                    trans.M43 = trans.M43 + (temp * trans.M13);

                    chrs[index].Transformation = SlimDX.Matrix.Multiply(trans, chrs[index].Transformation);
                }
            }
            else if (alignX == VAlignmentX.Right)
            {
                for (int __chri = start; __chri < end; ++__chri)
                {
                    index = shuffler[__chri];
                    trans = tempTrans;
                    temp = -chrs[index].WidthB;
                    trans.M41 = trans.M41 + (temp * trans.M11 - temp);
                    trans.M42 = trans.M42 + (temp * trans.M12);
                    trans.M43 = trans.M43 + (temp * trans.M13);

                    chrs[index].Transformation = SlimDX.Matrix.Multiply(trans, chrs[index].Transformation);
                }
            }
            else
            {
                for (int __chri = start; __chri < end; ++__chri)
                {
                    chrs[shuffler[__chri]].Transformation = SlimDX.Matrix.Multiply(trans, chrs[shuffler[__chri]].Transformation);
                }
            }
        }

        private void ConvoluteCharactersRL(float convStart, VAlignmentX alignX, VChar[] chrs, int start, int end,
            SlimDX.Vector3 rotCenterOffs, bool x, bool y, bool z)
        {
            // Gives each slot in [start, end) its own angle, the mean of the ramp over [slot, slot
            // + 1], around the same pivot that RotateCharactersRL uses.
            if (chrs == null || start >= chrs.Length || end > chrs.Length)
                return;

            // Here the width shift is written straight into M41 before the rotation, and all three
            // translation parts are subtracted afterwards.
            SlimDX.Matrix trans = SlimDX.Matrix.Translation(rotCenterOffs);

            SlimDX.Matrix allMuls;
            float rotInRad, xIn, yIn, zIn;

            if (alignX == VAlignmentX.Center)
            {
                for (int __chri = start; __chri < end; ++__chri)
                {
                    // The ramp is evaluated per slot with the gradient, rotEnd and range fields,
                    // so those have to match the current call.
                    rotInRad = ConvRotationLinear(convStart, __chri, __chri + 1) * degree2rad;

                    xIn = 0.0f;
                    yIn = 0.0f;
                    zIn = 0.0f;

                    if (x)
                        xIn = rotInRad;
                    if (y)
                        yIn = rotInRad;
                    if (z)
                        zIn = rotInRad;

                    // trans is reused across iterations, and M41 is overwritten each time so no
                    // width carries over.
                    trans.M41 = -chrs[__chri].WidthB / 2.0f;

                    allMuls = SlimDX.Matrix.Multiply(trans, SlimDX.Matrix.RotationYawPitchRoll(yIn, xIn, zIn));
                    allMuls.M41 -= trans.M41;
                    allMuls.M42 -= trans.M42;
                    allMuls.M43 -= trans.M43;

                    chrs[__chri].Transformation = SlimDX.Matrix.Multiply(allMuls, chrs[__chri].Transformation);
                }
            }
            else if (alignX == VAlignmentX.Right)
            {
                for (int __chri = start; __chri < end; ++__chri)
                {
                    rotInRad = ConvRotationLinear(convStart, __chri, __chri + 1) * degree2rad;

                    xIn = 0.0f;
                    yIn = 0.0f;
                    zIn = 0.0f;

                    if (x)
                        xIn = rotInRad;
                    if (y)
                        yIn = rotInRad;
                    if (z)
                        zIn = rotInRad;

                    trans.M41 = -chrs[__chri].WidthB;

                    allMuls = SlimDX.Matrix.Multiply(trans, SlimDX.Matrix.RotationYawPitchRoll(yIn, xIn, zIn));
                    allMuls.M41 -= trans.M41;
                    allMuls.M42 -= trans.M42;
                    allMuls.M43 -= trans.M43;

                    chrs[__chri].Transformation = SlimDX.Matrix.Multiply(allMuls, chrs[__chri].Transformation);
                }
            }
            else
            {
                for (int __chri = start; __chri < end; ++__chri)
                {
                    rotInRad = ConvRotationLinear(convStart, __chri, __chri + 1) * degree2rad;

                    xIn = 0.0f;
                    yIn = 0.0f;
                    zIn = 0.0f;

                    if (x)
                        xIn = rotInRad;
                    if (y)
                        yIn = rotInRad;
                    if (z)
                        zIn = rotInRad;

                    // Left keeps the offset's X in the translation before the rotation and removes
                    // only Y and Z, matching RotateCharactersRL.
                    allMuls = SlimDX.Matrix.Multiply(trans, SlimDX.Matrix.RotationYawPitchRoll(yIn, xIn, zIn));
                    allMuls.M42 -= trans.M42;
                    allMuls.M43 -= trans.M43;

                    chrs[__chri].Transformation = SlimDX.Matrix.Multiply(allMuls, chrs[__chri].Transformation);
                }
            }
        }

        private void ConvoluteCharactersCenter(float convStart, VAlignmentX alignX, VChar[] chrs, int last, int start, int end,
            SlimDX.Vector3 rotCenterOffs, bool x, bool y, bool z)
        {
            // Mirrored version of ConvoluteCharactersRL. Both characters of a pair get the same
            // angle because the ramp is computed from slot i.
            if (chrs == null || start >= chrs.Length || end > chrs.Length)
                return;

            SlimDX.Matrix trans = SlimDX.Matrix.Translation(rotCenterOffs);

            SlimDX.Matrix rotMatrix, allMuls;
            float rotInRad, xIn, yIn, zIn;

            if (alignX == VAlignmentX.Center)
            {
                // The last slot is handled after the loop, as in RotateCharactersCenter, so the
                // middle character of an odd count is rotated once.
                end -= 1;
                for (int i = start; i < end; ++i)
                {
                    rotInRad = ConvRotationLinear(convStart, i, i + 1) * degree2rad;

                    xIn = 0.0f;
                    yIn = 0.0f;
                    zIn = 0.0f;

                    if (x)
                        xIn = rotInRad;
                    if (y)
                        yIn = rotInRad;
                    if (z)
                        zIn = rotInRad;

                    // Built once per pair and reused for both characters.
                    rotMatrix = SlimDX.Matrix.RotationYawPitchRoll(yIn, xIn, zIn);

                    trans.M41 = -chrs[i].WidthB * 0.5f;

                    allMuls = SlimDX.Matrix.Multiply(trans, rotMatrix);
                    allMuls.M41 -= trans.M41;
                    allMuls.M42 -= trans.M42;
                    allMuls.M43 -= trans.M43;

                    chrs[i].Transformation = SlimDX.Matrix.Multiply(allMuls, chrs[i].Transformation);

                    // The mirror's own width sets the pivot before the shared rotation is applied.
                    trans.M41 = -chrs[last - i].WidthB * 0.5f;

                    allMuls = SlimDX.Matrix.Multiply(trans, rotMatrix);
                    allMuls.M41 -= trans.M41;
                    allMuls.M42 -= trans.M42;
                    allMuls.M43 -= trans.M43;

                    chrs[last - i].Transformation = SlimDX.Matrix.Multiply(allMuls, chrs[last - i].Transformation);
                }

                if (end >= 0 && start <= end)
                {
                    // Angle for the last slot in the range, computed the same way as in the loop.
                    rotInRad = ConvRotationLinear(convStart, end, end + 1) * degree2rad;

                    xIn = 0.0f;
                    yIn = 0.0f;
                    zIn = 0.0f;

                    if (x)
                        xIn = rotInRad;
                    if (y)
                        yIn = rotInRad;
                    if (z)
                        zIn = rotInRad;

                    rotMatrix = SlimDX.Matrix.RotationYawPitchRoll(yIn, xIn, zIn);

                    trans.M41 = -chrs[end].WidthB / 2.0f;

                    allMuls = SlimDX.Matrix.Multiply(trans, rotMatrix);
                    allMuls.M41 -= trans.M41;
                    allMuls.M42 -= trans.M42;
                    allMuls.M43 -= trans.M43;

                    chrs[end].Transformation = SlimDX.Matrix.Multiply(allMuls, chrs[end].Transformation);

                    if ((last - (end)) > (end))
                    {
                        trans.M41 = -chrs[last - end].WidthB / 2.0f;

                        allMuls = SlimDX.Matrix.Multiply(trans, rotMatrix);
                        allMuls.M41 -= trans.M41;
                        allMuls.M42 -= trans.M42;
                        allMuls.M43 -= trans.M43;

                        chrs[last - end].Transformation = SlimDX.Matrix.Multiply(allMuls, chrs[last - end].Transformation);
                    }
                }
            }
            else if (alignX == VAlignmentX.Right)
            {
                end -= 1;
                for (int i = start; i < end; ++i)
                {
                    rotInRad = ConvRotationLinear(convStart, i, i + 1) * degree2rad;

                    xIn = 0.0f;
                    yIn = 0.0f;
                    zIn = 0.0f;

                    if (x)
                        xIn = rotInRad;
                    if (y)
                        yIn = rotInRad;
                    if (z)
                        zIn = rotInRad;

                    rotMatrix = SlimDX.Matrix.RotationYawPitchRoll(yIn, xIn, zIn);


                    trans.M41 = -chrs[i].WidthB;

                    allMuls = SlimDX.Matrix.Multiply(trans, rotMatrix);
                    allMuls.M41 -= trans.M41;
                    allMuls.M42 -= trans.M42;
                    allMuls.M43 -= trans.M43;

                    chrs[i].Transformation = SlimDX.Matrix.Multiply(allMuls, chrs[i].Transformation);


                    trans.M41 = -chrs[last - i].WidthB;

                    allMuls = SlimDX.Matrix.Multiply(trans, rotMatrix);
                    allMuls.M41 -= trans.M41;
                    allMuls.M42 -= trans.M42;
                    allMuls.M43 -= trans.M43;

                    chrs[last - i].Transformation = SlimDX.Matrix.Multiply(allMuls, chrs[last - i].Transformation);
                }

                if (end >= 0 && start <= end)
                {
                    rotInRad = ConvRotationLinear(convStart, end, end + 1) * degree2rad;

                    xIn = 0.0f;
                    yIn = 0.0f;
                    zIn = 0.0f;

                    if (x)
                        xIn = rotInRad;
                    if (y)
                        yIn = rotInRad;
                    if (z)
                        zIn = rotInRad;

                    rotMatrix = SlimDX.Matrix.RotationYawPitchRoll(yIn, xIn, zIn);

                    trans.M41 = -chrs[end].WidthB;

                    allMuls = SlimDX.Matrix.Multiply(trans, rotMatrix);
                    allMuls.M41 -= trans.M41;
                    allMuls.M42 -= trans.M42;
                    allMuls.M43 -= trans.M43;

                    chrs[end].Transformation = SlimDX.Matrix.Multiply(allMuls, chrs[end].Transformation);

                    if ((last - (end)) > (end))
                    {
                        trans.M41 = -chrs[last - end].WidthB;

                        allMuls = SlimDX.Matrix.Multiply(trans, rotMatrix);
                        allMuls.M41 -= trans.M41;
                        allMuls.M42 -= trans.M42;
                        allMuls.M43 -= trans.M43;

                        chrs[last - end].Transformation = SlimDX.Matrix.Multiply(allMuls, chrs[last - end].Transformation);
                    }
                }
            }
            else
            {
                end -= 1;
                for (int i = start; i < end; ++i)
                {
                    rotInRad = ConvRotationLinear(convStart, i, i + 1) * degree2rad;

                    xIn = 0.0f;
                    yIn = 0.0f;
                    zIn = 0.0f;

                    if (x)
                        xIn = rotInRad;
                    if (y)
                        yIn = rotInRad;
                    if (z)
                        zIn = rotInRad;

                    // Left alignment reuses one combined matrix for both characters of the pair.
                    allMuls = SlimDX.Matrix.Multiply(trans, SlimDX.Matrix.RotationYawPitchRoll(yIn, xIn, zIn));
                    allMuls.M42 -= trans.M42;
                    allMuls.M43 -= trans.M43;

                    chrs[i].Transformation = SlimDX.Matrix.Multiply(allMuls, chrs[i].Transformation);
                    chrs[last - i].Transformation = SlimDX.Matrix.Multiply(allMuls, chrs[last - i].Transformation);
                }

                //---finishing---
                if (end >= 0 && start <= end)
                {
                    rotInRad = ConvRotationLinear(convStart, end, end + 1) * degree2rad;

                    xIn = 0.0f;
                    yIn = 0.0f;
                    zIn = 0.0f;

                    if (x)
                        xIn = rotInRad;
                    if (y)
                        yIn = rotInRad;
                    if (z)
                        zIn = rotInRad;

                    allMuls = SlimDX.Matrix.Multiply(trans, SlimDX.Matrix.RotationYawPitchRoll(yIn, xIn, zIn));
                    allMuls.M42 -= trans.M42;
                    allMuls.M43 -= trans.M43;

                    chrs[end].Transformation = SlimDX.Matrix.Multiply(allMuls, chrs[end].Transformation);

                    if ((last - (end)) > (end))
                    {
                        chrs[last - end].Transformation = SlimDX.Matrix.Multiply(allMuls, chrs[last - end].Transformation);
                    }
                }
            }
        }

        private void ConvoluteCharactersRandom(float convStart, VAlignmentX alignX, VChar[] chrs, int start, int end,
            SlimDX.Vector3 rotCenterOffs, bool x, bool y, bool z)
        {
            // Shuffled version of ConvoluteCharactersRL; it does nothing without a shuffle table.
            if (chrs == null || start >= chrs.Length || end > chrs.Length || shuffler == null)
                return;

            SlimDX.Matrix trans = SlimDX.Matrix.Translation(rotCenterOffs);

            SlimDX.Matrix allMuls;
            float rotInRad, xIn, yIn, zIn;

            int index = 0;

            if (alignX == VAlignmentX.Center)
            {
                for (int __chri = start; __chri < end; ++__chri)
                {
                    // The angle comes from the slot position, while width and transformation come
                    // from the shuffled character.
                    rotInRad = ConvRotationLinear(convStart, __chri, __chri + 1) * degree2rad;

                    xIn = 0.0f;
                    yIn = 0.0f;
                    zIn = 0.0f;

                    if (x)
                        xIn = rotInRad;
                    if (y)
                        yIn = rotInRad;
                    if (z)
                        zIn = rotInRad;

                    index = shuffler[__chri];
                    trans.M41 = -chrs[index].WidthB / 2.0f;

                    allMuls = SlimDX.Matrix.Multiply(trans, SlimDX.Matrix.RotationYawPitchRoll(yIn, xIn, zIn));
                    allMuls.M41 -= trans.M41;
                    allMuls.M42 -= trans.M42;
                    allMuls.M43 -= trans.M43;

                    chrs[index].Transformation = SlimDX.Matrix.Multiply(allMuls, chrs[index].Transformation);
                }
            }
            else if (alignX == VAlignmentX.Right)
            {
                for (int __chri = start; __chri < end; ++__chri)
                {
                    rotInRad = ConvRotationLinear(convStart, __chri, __chri + 1) * degree2rad;

                    xIn = 0.0f;
                    yIn = 0.0f;
                    zIn = 0.0f;

                    if (x)
                        xIn = rotInRad;
                    if (y)
                        yIn = rotInRad;
                    if (z)
                        zIn = rotInRad;

                    index = shuffler[__chri];
                    trans.M41 = -chrs[index].WidthB;

                    allMuls = SlimDX.Matrix.Multiply(trans, SlimDX.Matrix.RotationYawPitchRoll(yIn, xIn, zIn));
                    allMuls.M41 -= trans.M41;
                    allMuls.M42 -= trans.M42;
                    allMuls.M43 -= trans.M43;

                    chrs[index].Transformation = SlimDX.Matrix.Multiply(allMuls, chrs[index].Transformation);
                }
            }
            else
            {
                for (int __chri = start; __chri < end; ++__chri)
                {
                    rotInRad = ConvRotationLinear(convStart, __chri, __chri + 1) * degree2rad;

                    xIn = 0.0f;
                    yIn = 0.0f;
                    zIn = 0.0f;

                    if (x)
                        xIn = rotInRad;
                    if (y)
                        yIn = rotInRad;
                    if (z)
                        zIn = rotInRad;

                    allMuls = SlimDX.Matrix.Multiply(trans, SlimDX.Matrix.RotationYawPitchRoll(yIn, xIn, zIn));
                    allMuls.M42 -= trans.M42;
                    allMuls.M43 -= trans.M43;

                    chrs[shuffler[__chri]].Transformation = SlimDX.Matrix.Multiply(allMuls, chrs[shuffler[__chri]].Transformation);
                }
            }
        }

        private float ConvRotationLinear(float rangeStart, float segmStart, float segmEnd)
        {
            // Returns the mean of the ramp angle at the segment's two ends, which for a straight
            // line equals its value at the midpoint. Positions are made relative to rangeStart,
            // where the ramp equals rotEnd. For example, gradient -90 and rotEnd 360 turn segment
            // [3, 4] with rangeStart 1.5 into [1.5, 2.5], giving (225 + 135) / 2 = 180.
            segmStart -= rangeStart;
            segmEnd -= rangeStart;

            // With no ramp the gradient field may come from an earlier call, so 0 is returned
            // instead.
            if (range == 0)
                return 0;
            return ((gradient * segmStart + rotEnd + gradient * segmEnd + rotEnd) / 2.0f);
        }

        /// <summary>
        /// Category order returned by GetSortedCats, with Rotation after Progress and Effect.
        /// </summary>
        [System.ComponentModel.Localizable(false)]
        static private string[] SORTED = new string[] { 
            "Progress", 
            "Effect",
            "Rotation",
            "Text",
        };

        public override string[] GetSortedCats()
        {
            // Returns the shared static array itself, not a copy.
            return SORTED;
        }


        ////////////////////////////////////////////////////////////////////////////

        struct PS : Zalrafen.Kernel.Gfx.IResourcePSName
        {
            /// <summary>
            /// Two values are equal only when the source text, its resource and every setting
            /// match. Floats are compared exactly.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is PS)) return false;
                PS other = (PS)obj;

                if (!this.SourceText.Equals(other.SourceText))
                    return false;

                bool sourceTextRes = false;
                // If other's resource is null, this check passes without looking at this value's
                // resource.
                if (other.SourceText.Resource != null) 
                {
                    sourceTextRes = other.SourceText.Resource.Equals(this.SourceText.Resource);
                }
                else
                {
                    sourceTextRes = true; //both are null
                }

                return sourceTextRes &&
                    other.Active == this.Active &&
                    other.Progress == this.Progress &&
                    other.ProgressMode == this.ProgressMode &&
                    other.Direction == this.Direction &&
                    other.Range == this.Range &&
                    other.RandomSeed == this.RandomSeed &&
                    other.Speed == this.Speed &&
                    other.Invert == this.Invert &&
                    other.RotationStart == this.RotationStart &&
                    other.RotationEnd == this.RotationEnd &&
                    other.X == this.X &&
                    other.Y == this.Y &&
                    other.Z == this.Z &&
                    other.AlignX == this.AlignX &&
                    other.AlignY == this.AlignY &&
                    other.AlignZ == this.AlignZ;
            }

            public override int GetHashCode()
            {
                int first_part = SourceText.GetHashCode();
                // Hashes only the source text, its Generation, Progress and Speed; Progress 50 and
                // Speed 1 add 50000 + 10000. Values that differ only in other fields share a hash
                // and are told apart by Equals.
                return (first_part + (SourceText.Generation * 100) + (int)((this.Progress * 1000) + (this.Speed * 10000)));
            }

            /// <summary>
            /// Reference wrapper around the text resource, created by the constructor.
            /// </summary>
            public VResourceRef<VResText> SourceText;

            public bool Active;
            public float Progress;
            public ProgressType ProgressMode;
            public DirectionType Direction;
            public int Range;
            public int RandomSeed;
            public float Speed;
            public bool Invert;
            public float RotationStart, RotationEnd;
            public bool X, Y, Z;
            public VAlignmentX AlignX;
            public VCharAlignmentY AlignY;
            public VAlignmentZ AlignZ;

            public PS(bool Active, VResText SourceText, float Progress, ProgressType ProgressMode, DirectionType Direction, int Range, int RandomSeed, float Speed, bool Invert,
                    float RotationStart, float RotationEnd, bool X, bool Y, bool Z, VAlignmentX AlignX, VCharAlignmentY AlignY, VAlignmentZ AlignZ)
            {
                this.Active = Active;
                // The source text is wrapped in a new VResourceRef each time a value is built.
                this.SourceText = new VResourceRef<VResText>(SourceText);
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

            public string GetResourcePSName()
            {
                // With no arguments and no format items, string.Format returns the literal name
                // unchanged.
                return string.Format("Text Effect Rotate", new object[0]);

            }
        }
    }
}
