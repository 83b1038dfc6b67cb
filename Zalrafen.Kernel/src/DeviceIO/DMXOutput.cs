/*
 * Turns a component's channel properties into bytes for one 512-slot DMX universe, and turns
 * pan/tilt angles into normalized DMX values. DMXOutput gets an output universe from the local
 * machine's DMX driver when it validates BGroup.A. On every validation that has a universe, it
 * packs all non-output dynamic properties, one after another, into a byte list and writes it from
 * the cached start channel. Color properties first pass through ColorCorrect, which applies the
 * gains and the chosen gamma. DMXPanTilt asks the selected MethodBase subclass for angles in
 * degrees and maps them to 0..1 Pan and Tilt outputs. The method keeps its last pan and tilt to
 * keep motion continuous.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;
using System.ComponentModel;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.DMX;

namespace Zalrafen.DeviceIO
{
    /// <summary>
    /// Output side of DMX I/O; the universe handle in outUniverse is opened, replaced and disposed
    /// by this class alone.
    /// </summary>
    [MetaData()]
    public class DMXOutput : DMXIOBase, IManagedCategories, IDoNotOptimize
    {
        /// <summary>Backing store for <see cref="Enabled"/></summary>
        protected VBoolean _Enabled;
        /// <summary>Backing store for <see cref="ColorSpace"/></summary>
        protected VInt32 _ColorSpace;
        /// <summary>Backing store for <see cref="GainR"/></summary>
        protected VSingle _GainR;
        /// <summary>Backing store for <see cref="GainG"/></summary>
        protected VSingle _GainG;
        /// <summary>Backing store for <see cref="GainB"/></summary>
        protected VSingle _GainB;

        /// <summary>
        /// Current output universe, or null when output is disabled or the driver gave none. While
        /// null, ValidateComponent2 packs and writes nothing. It is disposed before each
        /// replacement and when the component is disposed.
        /// </summary>
        private IDMXOutputUniverse outUniverse;

        /// <summary>
        /// Create a DMX Output
        /// </summary>
        public DMXOutput(VSite site, string name) : base(site, name)
        {
            // OnDeserialization repeats this flag and the dispose handler below, so a deserialized
            // instance has them too.
            isDMXOutput = true;

            Disposed += (s, e) =>
            {
                outUniverse?.Dispose();
            };

            // Initialize vars
            _Enabled = new VBoolean(BGroup.A, this, true);
            // Enabled lives in BGroup.A, the group that makes ValidateComponent2 reopen the
            // universe. Color space and gains live in BGroup.B, which also gates the
            // channel-overflow error.
            _ColorSpace = new VInt32(BGroup.B, this, 0);
            _GainR = new VSingle(BGroup.B, this, 1.0f);
            _GainG = new VSingle(BGroup.B, this, 1.0f);
            _GainB = new VSingle(BGroup.B, this, 1.0f);
        }

        /// <summary>Universe</summary>
        [CustomStringConverter("Zalrafen.Designer.Wizards.DMXOutputUniverseConverter, Zalrafen.Designer")]
        public override int Universe
        {
            // Getter and setter only forward to the base; the override carries the designer's
            // string converter attribute.
            get
            {
                return base.Universe;
            }

            set
            {
                base.Universe = value;
            }
        }

        /// <summary>Enable the Universe</summary>
        [VBindable()]
        [Category("DMX")]
        [Sort(5, 0)]
        [DefaultValue(true)]
        [Description("Output enabled")]
        public bool Enabled
        {
            get => _Enabled.Value;
            set => _Enabled.SetValue(value);
        }

        /// <summary>Color space</summary>
        [VBindable()]
        [Category("Color correction")]
        [Sort(0, 0)]
        [DefaultValue(DMXGamma.None)]
        [Description("Color space")]
        public DMXGamma ColorSpace
        {
            // Stored as an int and cast back, so any int read here becomes a DMXGamma value.
            get => (DMXGamma)(_ColorSpace.Value);
            set => _ColorSpace.SetValue((int)value);
        }

        /// <summary>Red channel gain</summary>
        [VBindable()]
        [Category("Color correction")]
        [Sort(1, 0)]
        [DefaultValue(1.0f)]
        [MinMax(0.0f, 2.0f, 0.005f)]
        [Description("Gain for red channel")]
        public float GainR
        {
            get => _GainR.Value;
            set => _GainR.SetValue(value);
        }

        /// <summary>Green channel gain</summary>
        [VBindable()]
        [Category("Color correction")]
        [Sort(2, 0)]
        [DefaultValue(1.0f)]
        [MinMax(0.0f, 2.0f, 0.005f)]
        [Description("Gain for green channel")]
        public float GainG
        {
            get => _GainG.Value;
            set => _GainG.SetValue(value);
        }

        /// <summary>Blue channel gain</summary>
        [VBindable()]
        [Category("Color correction")]
        [Sort(3, 0)]
        [DefaultValue(1.0f)]
        [MinMax(0.0f, 2.0f, 0.005f)]
        [Description("Gain for blue channel")]
        public float GainB
        {
            get => _GainB.Value;
            set => _GainB.SetValue(value);
        }

        /// <summary>
        /// Category order returned through IManagedCategories.GetSortedCats.
        /// </summary>
        [Localizable(false)]
        private static readonly string[] SORTED = new string[] { "Channels", "DMX", "Color correction" };
        /// <summary>
        /// Categories reported as collapsed by default; color correction starts folded.
        /// </summary>
        [Localizable(false)]
        private static readonly string[] COLLAPSED = new string[] { "Color correction" };

        /// <summary>
        /// Writes the base state first, then version byte 1, then the five values in a fixed order
        /// that Deserialize reads back in the same order.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion((byte)1);
            serializer.Write(_Enabled);
            serializer.Write(_ColorSpace);
            serializer.Write(_GainR);
            serializer.Write(_GainG);
            serializer.Write(_GainB);
        }
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            // Expects version 1. The five objects after it are cast straight to their V types, so
            // changing the write order in Serialize breaks loading.
            deserializer.ReadVersion((byte)1);
            _Enabled = (VBoolean)(deserializer.ReadObject());
            _ColorSpace = (VInt32)(deserializer.ReadObject());
            _GainR = (VSingle)(deserializer.ReadObject());
            _GainG = (VSingle)(deserializer.ReadObject());
            _GainB = (VSingle)(deserializer.ReadObject());
        }

        /// <summary>
        /// Sets the output flag and the dispose handler again before base handling, matching the
        /// constructor.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            isDMXOutput = true;

            Disposed += (s, e) =>
            {
                outUniverse?.Dispose();
            };

            base.OnDeserialization(sender);
        }

        /// <summary>
        /// Largest value by channel count: index 1 gives 255, index 2 gives 65535. Int and float
        /// properties index it with nchannels, so their channel count must be 0 to 2.
        /// </summary>
        private static readonly float[] chfactors = new float[] { 0f, 255f, 65535f };

        /// <summary>
        /// Reopens the universe when BGroup.A is set, then rebuilds the whole byte run from all
        /// channel properties and writes it. It returns groups unchanged.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            base.ValidateComponent2(renderer, device, groups);

            // The old handle is disposed before a new one is requested, so exactly one universe is
            // held at a time.
            if (groups.HasFlag(BGroup.A))
            {
                if (outUniverse != null)
                {
                    outUniverse.Dispose();
                }

                if (Enabled)
                {
                    // If no DMX driver is present, the null-conditional leaves outUniverse null,
                    // and the warning path below runs.
                    outUniverse = MachineManager.LocalInternal.DMXDriver?.GetOutputUniverse(Universe);
                    if (outUniverse != null)
                    {
                        string devicename = outUniverse.ToString();
                        VLog.Info(this, string.Format(SR.E21209, devicename));
                    }
                    else
                    {
                        VLog.Warning(this, SR.E21212, VPopup.Never);
                    }
                }
                else
                {
                    // The handle was disposed above; nulling it stops writes and keeps the dispose
                    // handler from disposing it again.
                    outUniverse = null;
                }
            }

            if (outUniverse == null)
                return groups;

            // cachedChannel is a 1-based DMX address; pos is the 0-based slot, so channel 1 writes
            // from slot 0.
            int pos = cachedChannel - 1;

            // Accumulate new universe content
            List<byte> univ = new List<byte>(512);
            // Each property adds exactly nchannels bytes in enumeration order. Output properties
            // and descriptors that are not VDynamicPropertyDescriptor are skipped and take no
            // slots.
            foreach (var d in this.Properties)
            {
                VDynamicPropertyDescriptor pd = d as VDynamicPropertyDescriptor;

                if (pd == null || pd.IsOutput)
                    continue;

                // Find type
                ChannelMetadata meta = channelMeta[pd.Name];
                // Channel count comes from metadata keyed by property name, not from the value's
                // size.
                int nchannels = meta.nChannels;

                // Int arrays give one byte per element, clamped to 0..255, cut to nchannels and
                // padded with zeros. With 4 channels, [300, -5] becomes 255, 0, 0, 0.
                if (pd.PropertyType == typeof(int[]))
                {
                    int[] val = (int[])pd.GetValue(this);

                    // Copy
                    int cp = Math.Min(nchannels, val.Length);
                    for (int i = 0; i < cp; i++)
                    {
                        univ.Add((byte)Misc.Clamp(val[i], 0, 255));
                    }

                    // Fill rest
                    for (int i = cp; i < nchannels; i++)
                    {
                        univ.Add(0);
                    }
                }
                else if (pd.PropertyType == typeof(float[]))
                {
                    // Float arrays are clamped to 0..255 and the cast drops the fraction, so 12.9
                    // becomes 12. They are not scaled like scalar floats.
                    float[] val = (float[])pd.GetValue(this);

                    // Copy
                    int cp = Math.Min(nchannels, val.Length);
                    for (int i = 0; i < cp; i++)
                    {
                        univ.Add((byte)Misc.Clamp(val[i], 0.0f, 255.0f));
                    }

                    // Fill rest
                    for (int i = cp; i < nchannels; i++)
                    {
                        univ.Add(0);
                    }
                }
                else
                {
                    // Scalars use the cached endianness, except Color, which is forced to
                    // big-endian so a 3-channel color comes out R, G, B.
                    DMXEndianness endian = cachedEndian;

                    if (pd.PropertyType == typeof(System.Drawing.Color))
                        endian = DMXEndianness.Big;

                    int val = 0;
                    if (pd.PropertyType == typeof(int))
                    {
                        // Int values are clamped to the channel range. With 2 channels, 70000
                        // becomes 65535 and -3 becomes 0.
                        val = (int)pd.GetValue(this);

                        if (val < 0)
                        {
                            val = 0;
                        }
                        if (val > chfactors[nchannels])
                        {
                            val = (int)chfactors[nchannels];
                        }
                    }
                    else if (pd.PropertyType == typeof(float))
                    {
                        // Floats are read as 0..1 fractions of the range. With 2 channels, 0.5
                        // gives (int)32767.5 = 32767; with 1 channel it gives 127.
                        val = (int)(chfactors[nchannels] * (float)pd.GetValue(this));

                        if (val < 0)
                        {
                            val = 0;
                        }
                        if (val > chfactors[nchannels])
                        {
                            val = (int)chfactors[nchannels];
                        }
                    }
                    else if (pd.PropertyType == typeof(bool))
                    {
                        // Bools give 0xFF or 0. With 2 big-endian channels, true sends 0x00, 0xFF.
                        val = (((bool)pd.GetValue(this)) ? 0xFF : 0x00);
                    }
                    else if (pd.PropertyType == typeof(System.Drawing.Color))
                    {
                        var color = (System.Drawing.Color)pd.GetValue(this);

                        float r = color.R;
                        float g = color.G;
                        float b = color.B;

                        // The gains and gamma are applied to the three 0..255 components. Alpha is
                        // ignored.
                        ColorCorrect(ref r, ref g, ref b, GainR, GainG, GainB, ColorSpace);

                        // Packed as 0xRRGGBB. A property type not matched above leaves val at 0,
                        // so its slots are sent as zeros.
                        val = (int)b | (int)g << 8 | (int)r << 16;
                    }

                    if (endian == DMXEndianness.Little)
                    {
                        // LSB first
                        for (int i = 0; i < nchannels; i++)
                        {
                            // Lowest byte first: 0x1234 over 2 channels gives 0x34, 0x12.
                            univ.Add((byte)(val & 0xFF));
                            val = val >> 8;
                        }
                    }
                    else
                    {
                        // MSB first
                        int shift = 8 * (nchannels - 1);
                        // The shift starts at the top byte: 0x1234 over 2 channels uses shift 8
                        // for 0x12, then 0 for 0x34. Over 3 channels a 0xRRGGBB color sends RR,
                        // GG, BB.
                        for (int i = 0; i < nchannels; i++)
                        {
                            univ.Add((byte)((val >> shift) & 0xFF));
                            shift -= 8;
                        }
                    }
                }
            }

            // Set channel values
            int cpch = Math.Min(univ.Count, 512 - pos);
            // Only the bytes that fit before slot 512 are sent. From pos 510, 5 bytes become 2
            // written and 3 dropped. The error is logged only when BGroup.B is part of this
            // validation.
            if (cpch != univ.Count)
                // More channels
                if (groups.HasFlag(BGroup.B))
                    VLog.Error(this, SR.E21211, VPopup.Never);

            // If pos is 512 or more, or nothing was packed, cpch is not positive and no write
            // happens.
            if (cpch > 0)
                outUniverse.SetChannels(pos, univ.ToArray(), cpch, 0);

            return groups;
        }

        /// <summary>
        /// Lets the property grid use SORTED and COLLAPSED.
        /// </summary>
        bool IManagedCategories.CanSort
        {
            get { return true; }
        }
        string[] IManagedCategories.GetSortedCats()
        {
            return SORTED;
        }
        string[] IManagedCategories.GetDefaultCollapsed()
        {
            return COLLAPSED;
        }

        /// <summary>
        /// Reports this component as a sender when asked why it may not be optimized away.
        /// </summary>
        public OptimzationBanReason GetReason()
        {
            return OptimzationBanReason.Sender;
        }

        /// <summary>
        /// Takes 0..255 components and returns floats ready for an int cast. The steps are:
        /// normalize, decode sRGB to linear unless the color space is None, apply gains, re-encode
        /// with the chosen curve, then scale back. With None, gain 1 and 128: 128/255 = 0.502,
        /// which becomes 128.5 and then 128.
        /// </summary>
        internal static void ColorCorrect(ref float r, ref float g, ref float b, float gainR, float gainG, float gainB, DMXGamma colorSpace)
        {
            // Normalize
            r = r / 255f;
            g = g / 255f;
            b = b / 255f;

            // Standard sRGB decoding: a linear segment below 0.04045 and the 2.4 power curve above
            // it.
            if (colorSpace != DMXGamma.None)
            {
                // Linearize
                r = r < 0.04045f ? r / 12.92f : Misc.Pow((r + 0.055f) / 1.055f, 2.4f);
                g = g < 0.04045f ? g / 12.92f : Misc.Pow((g + 0.055f) / 1.055f, 2.4f);
                b = b < 0.04045f ? b / 12.92f : Misc.Pow((b + 0.055f) / 1.055f, 2.4f);
            }

            // Apply gain
            r *= gainR;
            g *= gainG;
            b *= gainB;

            // Perform Gamma correct
            switch (colorSpace)
            {
                // Quadratic encodes with a square root. A linear 0.25 becomes 0.5, so it outputs
                // 128 after scaling.
                case DMXGamma.Quadratic:
                    r = Misc.Sqrt(r);
                    g = Misc.Sqrt(g);
                    b = Misc.Sqrt(b);
                    break;

                // Gamma 2.2 encoding, the inverse of a 2.2 power.
                case DMXGamma.Gamma2_2:
                    r = Misc.Pow(r, 1.0f / 2.2f);
                    g = Misc.Pow(g, 1.0f / 2.2f);
                    b = Misc.Pow(b, 1.0f / 2.2f);
                    break;

                // Standard sRGB encoding, the inverse of the decoding above.
                case DMXGamma.sRGB:
                    r = r < 0.0031308f ? r * 12.92f : (1.055f * Misc.Pow(r, 1.0f / 2.4f) - 0.055f);
                    g = g < 0.0031308f ? g * 12.92f : (1.055f * Misc.Pow(g, 1.0f / 2.4f) - 0.055f);
                    b = b < 0.0031308f ? b * 12.92f : (1.055f * Misc.Pow(b, 1.0f / 2.4f) - 0.055f);
                    break;
            }

            // Values are capped at 1 before scaling, so a gain of 2 on 200 (0.784 × 2 = 1.57)
            // gives 255.5. Adding 0.5 makes the caller's truncating cast round to nearest.
            r = (255F * Math.Min(1.0F, r)) + 0.5f;
            g = (255F * Math.Min(1.0F, g)) + 0.5f;
            b = (255F * Math.Min(1.0F, b)) + 0.5f;
        }
    }

    /// <summary>
    /// Makes 0..1 Pan and Tilt outputs in BGroup.a from angles in degrees produced by the selected
    /// Method.
    /// </summary>
    [MetaData()]
    public class DMXPanTilt : VComponent
    {
        [OrdinaryProperty(Category = "Setup")]
        private VMatrix Orientation;

        /// <summary>
        /// PanCenter is the output for a pan angle of 0, and PanRange is how many degrees span the
        /// full 0..1 output.
        /// </summary>
        [OrdinaryProperty(Category = "Setup", Default = 0.5f, Min = 0.0f, Max = 1.0f, Step = 0.001f)]
        private VSingle PanCenter;

        [OrdinaryProperty(Category = "Setup", Default = 360.0f, Min = 0.0f, Max = 7200.0f, Step = 10.0f, Unit = "°")]
        private VSingle PanRange;

        [OrdinaryProperty(Category = "Setup", Default = false)]
        private VBoolean PanInvert;

        [OrdinaryProperty(Category = "Setup", Default = false)]
        private VBoolean PanIsEndless;

        [OrdinaryProperty(Category = "Setup", Default = 0.5f, Min = 0.0f, Max = 1.0f, Step = 0.001f)]
        private VSingle TiltCenter;

        [OrdinaryProperty(Category = "Setup", Default = 360.0f, Min = 0.0f, Max = 360.0f, Step = 1.0f, Unit = "°")]
        private VSingle TiltRange;

        [OrdinaryProperty(Category = "Setup", Default = false)]
        private VBoolean TiltInvert;

        /// <summary>
        /// Selects how the angles are produced. A change is in BGroup.A, so it triggers a
        /// recompute.
        /// </summary>
        [PropertyGroupOption(typeof(MethodDirect), typeof(MethodMatrix), typeof(MethodXY))]
        [OrdinaryProperty(Category = "Setup", BGroup = BGroup.A)]
        private VGroupProperty<MethodBase> Method;

        /// <summary>
        /// The computed outputs, in BGroup.a, which ValidateComponent2 adds to its result when they
        /// are set.
        /// </summary>
        [OrdinaryProperty(Category = "Pan/Tilt", Default = 0.5f, BGroup = BGroup.a)]
        private VSingle Pan;
        [OrdinaryProperty(Category = "Pan/Tilt", Default = 0.5f, BGroup = BGroup.a)]
        private VSingle Tilt;

        public DMXPanTilt(VSite site, string name)
            : base(site, name)
        {
            // New instances start with the direct-angle method, shown expanded.
            Method.SelectPreset<MethodDirect>().Collapsed = false;
        }

        protected override BGroup InputGroups
        {
            // Recomputes on BGroup.A and on PG changes.
            get { return BGroup.A | BGroup.PG; }
        }

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // Angles are mapped only when BGroup.A is being validated; otherwise the outputs keep
            // their last values.
            if (groups.HasFlag(BGroup.A))
            {
                // If no method is selected, both angles stay at 1 degree.
                float pan = 1.0f;
                float tilt = 1.0f;
                Method.Value?.GenerateValue(out pan, out tilt);

                // Map pan angle to normalized range
                float panScale = (PanInvert.Value ? -1.0f : 1.0f) / PanRange.Value;
                // With range 360 and center 0.5, 90° gives 0.75, or 0.25 when inverted.
                pan = pan * panScale + PanCenter.Value;

                if (pan < 0.0f || pan >= 1.0f)
                {
                    // Endless pan wraps by whole turns in output units. With range 540, a turn is
                    // 0.667, so 1.2 wraps to 0.533.
                    if (PanIsEndless.Value)
                    {
                        float turn = 360.0f / PanRange.Value;
                        while (pan < 0.0f)
                            pan += turn;
                        while (pan >= 1.0f)
                            pan -= turn;
                    }
                }

                // The final clamp covers non-endless pan and any remainder. Pan adds BGroup.a when
                // SetValue returns true.
                pan = Math.Min(Math.Max(pan, 0.0f), 1.0f);
                if (Pan.SetValue(pan))
                    groups |= BGroup.a;

                // Map tilt angle to normalized range
                float tiltScale = (TiltInvert.Value ? -1.0f : 1.0f) / TiltRange.Value;
                // Tilt has no wrap and is only clamped. With range 270 and center 0.5, 135° gives
                // exactly 1.0.
                tilt = tilt * tiltScale + TiltCenter.Value;

                tilt = Math.Min(Math.Max(tilt, 0.0f), 1.0f);
                if (Tilt.SetValue(tilt))
                    groups |= BGroup.a;
            }

            return groups;
        }

        [MetaData()]
        public class MethodDirect : MethodBase
        {
            public override string StaticName { get { return DN; } }
            public override string DisplayName { get { return ""; } }

            [OrdinaryProperty(BGroup = BGroup.A, Unit = "°", Default = 0.0f)]
            private VSingle Pan;

            [OrdinaryProperty(BGroup = BGroup.A, Unit = "°", Default = 0.0f)]
            private VSingle Tilt;

            public MethodDirect(IGroupProperty groupProperty, PropertyGroupPreset preset)
                : base(groupProperty, preset)
            {
            }

            public override void GenerateValue(out float pan, out float tilt)
            {
                DMXPanTilt dmx = (DMXPanTilt)Component;
                pan = Pan.Value;
                tilt = Tilt.Value;
            }
        }

        [MetaData()]
        public class MethodMatrix : MethodBase
        {
            public override string StaticName { get { return DN; } }
            public override string DisplayName { get { return ""; } }

            [OrdinaryProperty(BGroup = BGroup.A)]
            private VMatrix Matrix;

            public MethodMatrix(IGroupProperty groupProperty, PropertyGroupPreset preset)
                : base(groupProperty, preset)
            {
            }

            public override void GenerateValue(out float pan, out float tilt)
            {
                SlimDX.Vector3 s, t;
                SlimDX.Quaternion r;
                Matrix.Value.Decompose(out s, out r, out t);

                var up = SlimDX.Vector3.Transform(SlimDX.Vector3.UnitY, r);

                FromVector(new SlimDX.Vector3(up.X, up.Y, up.Z), true, out pan, out tilt);
            }
        }

        [MetaData()]
        public class MethodXY : MethodBase
        {
            public override string StaticName { get { return DN; } }
            public override string DisplayName { get { return ""; } }

            [Description("Input for X")]
            [OrdinaryProperty(Category = "Target", Sort = 1, Min = 0.0f, Max = 1.0f, Step = 0.001f, DisplayMode = MinMaxDisplayMode.Bar)]
            private VSingle TargetX;

            [Description("Input for Y")]
            [OrdinaryProperty(Category = "Target", Sort = 2, Min = 0.0f, Max = 1.0f, Step = 0.001f, DisplayMode = MinMaxDisplayMode.Bar)]
            private VSingle TargetY;

            [Description("Pan at X 0, Y 0")]
            [OrdinaryProperty(Unit = "°", Sort = 10, Default = -45.0f)]
            private VSingle Pan00;

            [Description("Tilt at X 0, Y 0")]
            [OrdinaryProperty(Unit = "°", Sort = 11, Default = 60.0f)]
            private VSingle Tilt00;

            [Description("Pan at X 1, Y 0")]
            [OrdinaryProperty(Unit = "°", Sort = 12, Default = 45.0f)]
            private VSingle Pan10;

            [Description("Tilt at X 1, Y 0")]
            [OrdinaryProperty(Unit = "°", Sort = 13, Default = 60.0f)]
            private VSingle Tilt10;

            [Description("Pan at X 0, Y 1")]
            [OrdinaryProperty(Unit = "°", Sort = 14, Default = -45.0f)]
            private VSingle Pan01;

            [Description("Tilt at X 0, Y 1")]
            [OrdinaryProperty(Unit = "°", Sort = 15, Default = 90.0f)]
            private VSingle Tilt01;

            [Description("Pan at X 1, Y 1")]
            [OrdinaryProperty(Unit = "°", Sort = 16, Default = 45.0f)]
            private VSingle Pan11;

            [Description("Tilt at X 1, Y 1")]
            [OrdinaryProperty(Unit = "°", Sort = 17, Default = 90.0f)]
            private VSingle Tilt11;

            public MethodXY(IGroupProperty groupProperty, PropertyGroupPreset preset)
                : base(groupProperty, preset)
            {
            }

            public override void GenerateValue(out float pan, out float tilt)
            {
                var v00 = ToVector(Pan00.Value, Tilt00.Value);
                var v01 = ToVector(Pan01.Value, Tilt01.Value);
                var v10 = ToVector(Pan10.Value, Tilt10.Value);
                var v11 = ToVector(Pan11.Value, Tilt11.Value);

                var v0 = SlimDX.Vector3.Lerp(v00, v10, TargetX.Value);
                // Renormalized so the blend along Y is between unit directions. FromVector
                // normalizes the final vector.
                v0.Normalize();
                var v1 = SlimDX.Vector3.Lerp(v01, v11, TargetX.Value);
                v1.Normalize();

                SlimDX.Vector3 v = SlimDX.Vector3.Lerp(v0, v1, TargetY.Value);
                FromVector(v, false, out pan, out tilt);
            }
        }

        [MetaData()]
        public abstract class MethodBase : PropertyGroup
        {
            public abstract void GenerateValue(out float pan, out float tilt);

            public MethodBase(IGroupProperty groupProperty, PropertyGroupPreset preset)
                : base(groupProperty, preset)
            {
            }

            /// <summary>
            /// Any change in the method's properties marks the owning component's BGroup.A invalid,
            /// so DMXPanTilt recomputes.
            /// </summary>
            public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
            {
                Component.Invalidate(BGroup.A);
            }

            /// <summary>
            /// Degrees become radians (× π/180). Pan yaws around Y and tilt pitches, applied to +Y.
            /// Pan 0, tilt 0 gives (0, 1, 0).
            /// </summary>
            protected static SlimDX.Vector3 ToVector(float pan, float tilt)
            {
                var v = SlimDX.Vector3.UnitY;
                pan = pan * 0.017453292f;
                tilt = tilt * 0.017453292f;

                var q = SlimDX.Quaternion.RotationYawPitchRoll(pan, tilt, 0);
                var up = SlimDX.Vector3.Transform(v, q);

                return new SlimDX.Vector3(up.X, up.Y, up.Z);
            }

            float lastPan;
            float lastTilt;
            /// <summary>
            /// Tilt is the angle from +Y and pan is atan2(x, z), both in degrees: (1, 0, 0) gives
            /// tilt 90, pan 90. The rules below keep the result close to the previous call.
            /// </summary>
            protected void FromVector(SlimDX.Vector3 up, bool useOrientation, out float pan, out float tilt)
            {
                var dmx = (DMXPanTilt)Component;

                // Both outputs start from the previous result, so an unchanged pan below keeps its
                // last value.
                pan = lastPan;
                tilt = lastTilt;

                // Inverting the Orientation rotation puts the direction into the fixture's own
                // frame.
                if (useOrientation)
                {
                    SlimDX.Vector3 s, t;
                    SlimDX.Quaternion r;
                    dmx.Orientation.Value.Decompose(out s, out r, out t);

                    r.Invert();

                    var u = SlimDX.Vector3.Transform(up, r);
                    up = new SlimDX.Vector3(u.X, u.Y, u.Z);
                }

                double rad2deg = 180.0 / Math.PI;

                up.Normalize();
                double new_tilt = Math.Acos(up.Y) * rad2deg;
                double new_pan = Math.Atan2(up.X, up.Z) * rad2deg;

                // Special handling for endless pan
                if (dmx.PanIsEndless.Value && Math.Abs(new_pan - lastPan) > 180)
                {
                    // For endless pan, a jump over 180° is unwound by a full turn. Last 170 with
                    // new -175 becomes 185.
                    if (new_pan > lastPan)
                        new_pan -= 360;
                    else
                        new_pan += 360;
                }

                // A jump of 90° or more is replaced by the equivalent pose with pan turned 180°
                // and tilt negated. Without endless pan, last 0 with new 135, tilt 45 becomes pan
                // -45, tilt -45.
                if (Math.Abs(new_pan - lastPan) >= 90)
                {
                    new_tilt = -new_tilt;
                    if (new_pan > (dmx.PanIsEndless.Value ? lastPan : 0))
                        new_pan -= 180;
                    else
                        new_pan += 180;
                }

                // Near straight up, pan from atan2 is unstable, so below 1° of tilt the previous
                // pan is kept.
                if (Math.Abs(new_tilt) >= 1.0)
                {
                    pan = (float)new_pan;
                }

                tilt = (float)new_tilt;

                // Saved for the continuity checks on the next call.
                lastPan = pan;
                lastTilt = tilt;
            }
        }
    }
}
