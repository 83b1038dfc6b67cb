/*
 * Defines three image-effect layers (an RGB posterize, an HSV posterize and an edge detect) that
 * each add one stage to an IppBuilder processing chain. Each layer exposes float, int or colour
 * properties backed by value objects in group A. CreateMembers builds these with their defaults,
 * and Serialize and Deserialize write and read them in a fixed order after a version-1 marker. For
 * the two posterize layers, Validate turns the properties into cached vectors when group A is
 * flagged, and CreateIPPInternal later passes those cached values to the builder. The edge-detect
 * layer passes its private fields and the render rectangle's pixel size to a head stage instead.
 */
using System.Runtime.Serialization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Layers;
using Zalrafen.Kernel.Remoting;
namespace Zalrafen.Kernel.Layers
{
    /// <summary>
    /// Posterize over red, green and blue. Nine group-A values are folded by Validate into a
    /// per-channel level vector, a per-channel bias vector and a 0..1 amount, which
    /// CreateIPPInternal hands to a new PosterizeRgb tail stage.
    /// </summary>
    [MetaData]
    public class PgIppPosterizeRGB : Zalrafen.Kernel.Layers.PgIppEffect
    {
        #region ------------- Members -------------

        /// <summary>
        /// Strength as a percentage, 0 to 100 by its MinMax attribute. Amount, like every property
        /// in this file, does nothing beyond forwarding to the value object's Value and SetValue.
        /// </summary>
        protected Zalrafen.Kernel.CModel.VSingle _Amount;
        [Zalrafen.Kernel.CModel.Sort(10, 0)]
        [System.ComponentModel.DefaultValue(100F)]
        [Zalrafen.Kernel.CModel.MinMax(0F, 100F, 0.1F)]
        [Zalrafen.Kernel.CModel.Percentage]
        public float Amount
        {
            get
            {
                return _Amount.Value;
            }
            set
            {
                _Amount.SetValue(value);
            }
        }

        /// <summary>
        /// Shared level count. Validate adds it to each of LevelsR, LevelsG and LevelsB, so the
        /// per-channel values act as offsets from it rather than as counts of their own.
        /// </summary>
        protected Zalrafen.Kernel.CModel.VSingle _Levels;
        [Zalrafen.Kernel.CModel.Sort(10, 1)]
        [System.ComponentModel.DefaultValue(5F)]
        [Zalrafen.Kernel.CModel.MinMax(1F, Single.MaxValue, 0.01F)]
        public float Levels
        {
            get
            {
                return _Levels.Value;
            }
            set
            {
                _Levels.SetValue(value);
            }
        }

        /// <summary>
        /// Per-channel offsets have no lower bound and default to 0, so a negative offset can pull
        /// the sum with Levels below 1. Validate clamps that sum back up to 1.
        /// </summary>
        protected Zalrafen.Kernel.CModel.VSingle _LevelsR;
        [Zalrafen.Kernel.CModel.Sort(11, 1)]
        [System.ComponentModel.DefaultValue(0F)]
        [Zalrafen.Kernel.CModel.MinMax(Single.MinValue, Single.MaxValue, 0.01F)]
        public float LevelsR
        {
            get
            {
                return _LevelsR.Value;
            }
            set
            {
                _LevelsR.SetValue(value);
            }
        }

        protected Zalrafen.Kernel.CModel.VSingle _LevelsG;
        [Zalrafen.Kernel.CModel.Sort(12, 1)]
        [System.ComponentModel.DefaultValue(0F)]
        [Zalrafen.Kernel.CModel.MinMax(Single.MinValue, Single.MaxValue, 0.01F)]
        public float LevelsG
        {
            get
            {
                return _LevelsG.Value;
            }
            set
            {
                _LevelsG.SetValue(value);
            }
        }

        protected Zalrafen.Kernel.CModel.VSingle _LevelsB;
        [Zalrafen.Kernel.CModel.Sort(13, 1)]
        [System.ComponentModel.DefaultValue(0F)]
        [Zalrafen.Kernel.CModel.MinMax(Single.MinValue, Single.MaxValue, 0.01F)]
        public float LevelsB
        {
            get
            {
                return _LevelsB.Value;
            }
            set
            {
                _LevelsB.SetValue(value);
            }
        }

        /// <summary>
        /// Shared bias added to BiasR, BiasG and BiasB in Validate. Each term is limited to -2..2
        /// by its attribute, so the sums can span -4..4, and nothing clamps them.
        /// </summary>
        protected Zalrafen.Kernel.CModel.VSingle _Bias;
        [Zalrafen.Kernel.CModel.Sort(21, 2)]
        [System.ComponentModel.DefaultValue(0F)]
        [Zalrafen.Kernel.CModel.MinMax(-2F, 2F, 0.001F)]
        public float Bias
        {
            get
            {
                return _Bias.Value;
            }
            set
            {
                _Bias.SetValue(value);
            }
        }

        protected Zalrafen.Kernel.CModel.VSingle _BiasR;
        [Zalrafen.Kernel.CModel.Sort(21, 2)]
        [System.ComponentModel.DefaultValue(0F)]
        [Zalrafen.Kernel.CModel.MinMax(-2F, 2F, 0.001F)]
        public float BiasR
        {
            get
            {
                return _BiasR.Value;
            }
            set
            {
                _BiasR.SetValue(value);
            }
        }

        protected Zalrafen.Kernel.CModel.VSingle _BiasG;
        [Zalrafen.Kernel.CModel.Sort(22, 2)]
        [System.ComponentModel.DefaultValue(0F)]
        [Zalrafen.Kernel.CModel.MinMax(-2F, 2F, 0.001F)]
        public float BiasG
        {
            get
            {
                return _BiasG.Value;
            }
            set
            {
                _BiasG.SetValue(value);
            }
        }

        protected Zalrafen.Kernel.CModel.VSingle _BiasB;
        [Zalrafen.Kernel.CModel.Sort(23, 2)]
        [System.ComponentModel.DefaultValue(0F)]
        [Zalrafen.Kernel.CModel.MinMax(-2F, 2F, 0.001F)]
        public float BiasB
        {
            get
            {
                return _BiasB.Value;
            }
            set
            {
                _BiasB.SetValue(value);
            }
        }
        #endregion ------------- Members -------------

        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return ""; } }
        /// <summary>
        /// None for both posterize layers, whereas the edge-detect layer below reports NeedMargin.
        /// </summary>
        public override EffectFlag EffectFlags { get { return EffectFlag.None; } }

        /// <summary>
        /// Holds no presets; enumerating PRESETS yields nothing.
        /// </summary>
        internal static readonly System.Collections.Generic.IEnumerable<Zalrafen.Kernel.CModel.PropertyGroupPreset> PRESETS =
            new PropertyGroupPreset[]
            {
            };

        // Constructor
        public PgIppPosterizeRGB(Zalrafen.Kernel.CModel.IGroupProperty groupProperty, Zalrafen.Kernel.CModel.PropertyGroupPreset preset)
            : base(groupProperty, preset) {}

        #region ------------- Member Handling -------------
        // Create elements
        protected override void CreateMembers()
        {
            // The base members are created first, then each VSingle in group A with the same
            // default its DefaultValue attribute declares: 100 for Amount, 5 for Levels, 0 for the
            // rest. The attribute and the constructor argument are separate literals and must be
            // changed together.
            base.CreateMembers();
            _Amount = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, Component, 100F);
            _Levels = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, Component, 5F);
            _LevelsR = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, Component, 0F);
            _LevelsG = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, Component, 0F);
            _LevelsB = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, Component, 0F);
            _Bias = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, Component, 0F);
            _BiasR = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, Component, 0F);
            _BiasG = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, Component, 0F);
            _BiasB = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, Component, 0F);
        }
        #endregion ------------- Member Handling -------------

        #region ------------- Serialization -------------
        // Serialize
        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            // Serialize Base
            base.Serialize(serializer, context);
            // The version marker follows the base data, then the nine values in a fixed order.
            // Deserialize reads them back by position, so a field added here must go at the same
            // place there.
            serializer.WriteVersion(1);
            serializer.Write(_Amount);
            serializer.Write(_Levels);
            serializer.Write(_LevelsR);
            serializer.Write(_LevelsG);
            serializer.Write(_LevelsB);
            serializer.Write(_Bias);
            serializer.Write(_BiasR);
            serializer.Write(_BiasG);
            serializer.Write(_BiasB);
        }

        // Deserialize
        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            // Deserialize Base
            base.Deserialize(deserializer, context);
            // Reads in exactly the Serialize order. Each ReadObject result is cast to VSingle, so
            // a stream holding another type at any position throws InvalidCastException at that
            // cast.
            deserializer.ReadVersion(1);
            _Amount = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
            _Levels = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
            _LevelsR = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
            _LevelsG = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
            _LevelsB = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
            _Bias = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
            _BiasR = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
            _BiasG = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
            _BiasB = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
        }
        #endregion ------------- Serialization -------------

        /// <summary>
        /// Cache filled by Validate and read by CreateIPPInternal. Until Validate has run with
        /// group A flagged, these hold their default values rather than anything derived from the
        /// properties.
        /// </summary>
        private Zalrafen.Kernel.Engine.Vector3 levels;
        private Zalrafen.Kernel.Engine.Vector3 bias;
        private float amount;

        // Validate
        public override void Validate(Gfx.VRenderer renderer, Gfx.VDevice device, ref BGroup groups)
        {
            // Every value of this layer was created in group A, so this one branch covers all of
            // them. Calls without that flag leave the cached fields as they were.
            if (groups.HasFlag(BGroup.A))
            {
                var levels = Levels;
                // The level sum is clamped to at least 1. For example, Levels 5 with LevelsR -2
                // gives 3, and with LevelsR -10 gives max(1, -5) = 1. The int literal converts, so
                // Math.Max uses its float overload.
                this.levels.x = Math.Max(1, this.LevelsR + levels);
                this.levels.y = Math.Max(1, this.LevelsG + levels);
                this.levels.z = Math.Max(1, this.LevelsB + levels);

                var bias = Bias;
                // Bias 0.5 with BiasR -0.2, BiasG 0 and BiasB 1.5 yields (0.3, 0.5, 2.0).
                this.bias = new Zalrafen.Kernel.Engine.Vector3(this.BiasR + bias, this.BiasG + bias, this.BiasB + bias);
                // Percentage to fraction: 75 becomes 0.75 and the default 100 becomes 1.0.
                this.amount = this.Amount / 100.0f;
            }
        }

        /// <summary>
        /// Asks for a stage only while Amount is above zero. At 0, no posterize stage is requested,
        /// even though Validate still refreshes the cache.
        /// </summary>
        protected override bool WantCreateIPP { get { return this.Amount > 0; } }

        // Create IPP
        protected override void CreateIPPInternal(IppBuilder ippBuilder, LayoutEngine layout, System.Action prepare)
        {
            // Creates a PosterizeRgb tail and fills it from Validate's cached values, so settings
            // appear here only after Validate has run with group A. ippBuilder.IsHdr is passed
            // through unchanged.
            var tail = ippBuilder.NewTail(IppProcessType.PosterizeRgb);
            var levels = this.levels;
            var bias = this.bias;
            var amount = this.amount;
            ippBuilder.Current.TailPosterizeRgb(tail, amount, levels, bias, ippBuilder.IsHdr);
        }
    }
}
namespace Zalrafen.Kernel.Layers
{
    /// <summary>
    /// Posterize in hue, saturation and value. Thirteen group-A values are folded by Validate into
    /// a per-channel amount vector, level and bias vectors, and a saturation factor, all handed to
    /// a PosterizeHsv tail.
    /// </summary>
    [MetaData]
    public class PgIppPosterizeHSV : Zalrafen.Kernel.Layers.PgIppEffect
    {
        #region ------------- Members -------------

        /// <summary>
        /// Overall strength. Validate multiplies it into each of AmountH, AmountS and AmountV, and
        /// WantCreateIPP checks only this value.
        /// </summary>
        protected Zalrafen.Kernel.CModel.VSingle _Amount;
        [Zalrafen.Kernel.CModel.Sort(11, 0)]
        [System.ComponentModel.DefaultValue(100F)]
        [Zalrafen.Kernel.CModel.MinMax(0F, 100F, 0.1F)]
        [Zalrafen.Kernel.CModel.Percentage]
        public float Amount
        {
            get
            {
                return _Amount.Value;
            }
            set
            {
                _Amount.SetValue(value);
            }
        }

        /// <summary>
        /// Per-channel strength for the first component. Because it is multiplied by Amount, both
        /// percentages must be above zero for that channel's amount to be nonzero.
        /// </summary>
        protected Zalrafen.Kernel.CModel.VSingle _AmountH;
        [Zalrafen.Kernel.CModel.Sort(12, 0)]
        [System.ComponentModel.DefaultValue(100F)]
        [Zalrafen.Kernel.CModel.MinMax(0F, 100F, 0.1F)]
        [Zalrafen.Kernel.CModel.Percentage]
        public float AmountH
        {
            get
            {
                return _AmountH.Value;
            }
            set
            {
                _AmountH.SetValue(value);
            }
        }

        protected Zalrafen.Kernel.CModel.VSingle _AmountS;
        [Zalrafen.Kernel.CModel.Sort(13, 0)]
        [System.ComponentModel.DefaultValue(100F)]
        [Zalrafen.Kernel.CModel.MinMax(0F, 100F, 0.1F)]
        [Zalrafen.Kernel.CModel.Percentage]
        public float AmountS
        {
            get
            {
                return _AmountS.Value;
            }
            set
            {
                _AmountS.SetValue(value);
            }
        }

        protected Zalrafen.Kernel.CModel.VSingle _AmountV;
        [Zalrafen.Kernel.CModel.Sort(14, 0)]
        [System.ComponentModel.DefaultValue(100F)]
        [Zalrafen.Kernel.CModel.MinMax(0F, 100F, 0.1F)]
        [Zalrafen.Kernel.CModel.Percentage]
        public float AmountV
        {
            get
            {
                return _AmountV.Value;
            }
            set
            {
                _AmountV.SetValue(value);
            }
        }

        /// <summary>
        /// No upper bound, default 100. Validate turns it into a factor, so 150 becomes 1.5 and 0
        /// becomes 0.
        /// </summary>
        protected Zalrafen.Kernel.CModel.VSingle _Saturation;
        [Zalrafen.Kernel.CModel.Sort(21, 1)]
        [System.ComponentModel.DefaultValue(100F)]
        [Zalrafen.Kernel.CModel.MinMax(0F, Single.MaxValue, 0.1F)]
        [Zalrafen.Kernel.CModel.Percentage]
        public float Saturation
        {
            get
            {
                return _Saturation.Value;
            }
            set
            {
                _Saturation.SetValue(value);
            }
        }

        /// <summary>
        /// Shared level count added to LevelsH, LevelsS and LevelsV, with each sum clamped to at
        /// least 1 exactly as in the RGB layer.
        /// </summary>
        protected Zalrafen.Kernel.CModel.VSingle _Levels;
        [Zalrafen.Kernel.CModel.Sort(31, 2)]
        [System.ComponentModel.DefaultValue(5F)]
        [Zalrafen.Kernel.CModel.MinMax(1F, Single.MaxValue, 0.01F)]
        public float Levels
        {
            get
            {
                return _Levels.Value;
            }
            set
            {
                _Levels.SetValue(value);
            }
        }

        protected Zalrafen.Kernel.CModel.VSingle _LevelsH;
        [Zalrafen.Kernel.CModel.Sort(32, 2)]
        [System.ComponentModel.DefaultValue(0F)]
        [Zalrafen.Kernel.CModel.MinMax(Single.MinValue, Single.MaxValue, 0.01F)]
        public float LevelsH
        {
            get
            {
                return _LevelsH.Value;
            }
            set
            {
                _LevelsH.SetValue(value);
            }
        }

        protected Zalrafen.Kernel.CModel.VSingle _LevelsS;
        [Zalrafen.Kernel.CModel.Sort(33, 2)]
        [System.ComponentModel.DefaultValue(0F)]
        [Zalrafen.Kernel.CModel.MinMax(Single.MinValue, Single.MaxValue, 0.01F)]
        public float LevelsS
        {
            get
            {
                return _LevelsS.Value;
            }
            set
            {
                _LevelsS.SetValue(value);
            }
        }

        protected Zalrafen.Kernel.CModel.VSingle _LevelsV;
        [Zalrafen.Kernel.CModel.Sort(34, 2)]
        [System.ComponentModel.DefaultValue(0F)]
        [Zalrafen.Kernel.CModel.MinMax(Single.MinValue, Single.MaxValue, 0.01F)]
        public float LevelsV
        {
            get
            {
                return _LevelsV.Value;
            }
            set
            {
                _LevelsV.SetValue(value);
            }
        }

        /// <summary>
        /// Shared bias added to BiasH, BiasS and BiasV. With each term in -2..2, the unclamped sums
        /// span -4..4.
        /// </summary>
        protected Zalrafen.Kernel.CModel.VSingle _Bias;
        [Zalrafen.Kernel.CModel.Sort(41, 3)]
        [System.ComponentModel.DefaultValue(0F)]
        [Zalrafen.Kernel.CModel.MinMax(-2F, 2F, 0.001F)]
        public float Bias
        {
            get
            {
                return _Bias.Value;
            }
            set
            {
                _Bias.SetValue(value);
            }
        }

        protected Zalrafen.Kernel.CModel.VSingle _BiasH;
        [Zalrafen.Kernel.CModel.Sort(42, 3)]
        [System.ComponentModel.DefaultValue(0F)]
        [Zalrafen.Kernel.CModel.MinMax(-2F, 2F, 0.001F)]
        public float BiasH
        {
            get
            {
                return _BiasH.Value;
            }
            set
            {
                _BiasH.SetValue(value);
            }
        }

        protected Zalrafen.Kernel.CModel.VSingle _BiasS;
        [Zalrafen.Kernel.CModel.Sort(43, 3)]
        [System.ComponentModel.DefaultValue(0F)]
        [Zalrafen.Kernel.CModel.MinMax(-2F, 2F, 0.001F)]
        public float BiasS
        {
            get
            {
                return _BiasS.Value;
            }
            set
            {
                _BiasS.SetValue(value);
            }
        }

        protected Zalrafen.Kernel.CModel.VSingle _BiasV;
        [Zalrafen.Kernel.CModel.Sort(44, 3)]
        [System.ComponentModel.DefaultValue(0F)]
        [Zalrafen.Kernel.CModel.MinMax(-2F, 2F, 0.001F)]
        public float BiasV
        {
            get
            {
                return _BiasV.Value;
            }
            set
            {
                _BiasV.SetValue(value);
            }
        }
        #endregion ------------- Members -------------

        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return ""; } }
        public override EffectFlag EffectFlags { get { return EffectFlag.None; } }

        internal static readonly System.Collections.Generic.IEnumerable<Zalrafen.Kernel.CModel.PropertyGroupPreset> PRESETS =
            new PropertyGroupPreset[]
            {
            };

        // Constructor
        public PgIppPosterizeHSV(Zalrafen.Kernel.CModel.IGroupProperty groupProperty, Zalrafen.Kernel.CModel.PropertyGroupPreset preset)
            : base(groupProperty, preset) {}

        #region ------------- Member Handling -------------
        // Create elements
        protected override void CreateMembers()
        {
            // Thirteen values, all in group A. The defaults match their DefaultValue attributes:
            // 100 for the four amounts and Saturation, 5 for Levels, 0 for the level offsets and
            // biases.
            base.CreateMembers();
            _Amount = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, Component, 100F);
            _AmountH = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, Component, 100F);
            _AmountS = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, Component, 100F);
            _AmountV = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, Component, 100F);
            _Saturation = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, Component, 100F);
            _Levels = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, Component, 5F);
            _LevelsH = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, Component, 0F);
            _LevelsS = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, Component, 0F);
            _LevelsV = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, Component, 0F);
            _Bias = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, Component, 0F);
            _BiasH = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, Component, 0F);
            _BiasS = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, Component, 0F);
            _BiasV = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, Component, 0F);
        }
        #endregion ------------- Member Handling -------------

        #region ------------- Serialization -------------
        // Serialize
        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            // Serialize Base
            base.Serialize(serializer, context);
            // Write order is amounts, Saturation, levels, then biases, and Deserialize reads them
            // back by position in the same sequence.
            serializer.WriteVersion(1);
            serializer.Write(_Amount);
            serializer.Write(_AmountH);
            serializer.Write(_AmountS);
            serializer.Write(_AmountV);
            serializer.Write(_Saturation);
            serializer.Write(_Levels);
            serializer.Write(_LevelsH);
            serializer.Write(_LevelsS);
            serializer.Write(_LevelsV);
            serializer.Write(_Bias);
            serializer.Write(_BiasH);
            serializer.Write(_BiasS);
            serializer.Write(_BiasV);
        }

        // Deserialize
        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            // Deserialize Base
            base.Deserialize(deserializer, context);
            // Reads in the Serialize order. A stream written in another order would assign values
            // to the wrong fields without any error, as long as every entry is still a VSingle.
            deserializer.ReadVersion(1);
            _Amount = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
            _AmountH = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
            _AmountS = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
            _AmountV = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
            _Saturation = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
            _Levels = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
            _LevelsH = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
            _LevelsS = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
            _LevelsV = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
            _Bias = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
            _BiasH = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
            _BiasS = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
            _BiasV = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
        }
        #endregion ------------- Serialization -------------

        /// <summary>
        /// amount is a vector here, one fraction per channel, unlike the single float amount of the
        /// RGB layer.
        /// </summary>
        private Zalrafen.Kernel.Engine.Vector3 amount;
        private Zalrafen.Kernel.Engine.Vector3 levels;
        private Zalrafen.Kernel.Engine.Vector3 bias;
        private float saturation;

        // Validate
        public override void Validate(Gfx.VRenderer renderer, Gfx.VDevice device, ref BGroup groups)
        {
            // All thirteen values live in group A, so this branch rebuilds the whole cache at
            // once. Without that flag, nothing changes.
            if (groups.HasFlag(BGroup.A))
            {
                {
                    // Both Amount and each per-channel amount are percentages, so their product is
                    // divided by 10000. For example, Amount 50 and AmountH 100 give 100 × 0.005 =
                    // 0.5, and the defaults give 1.0 for all three channels.
                    var level = this.Amount / 10000f;
                    this.amount = new Zalrafen.Kernel.Engine.Vector3(this.AmountH * level, this.AmountS * level, this.AmountV * level);
                }

                var levels = Levels;
                // Same clamping as the RGB layer: Levels 5 plus LevelsV -7 gives max(1, -2) = 1.
                this.levels.x = Math.Max(1, this.LevelsH + levels);
                this.levels.y = Math.Max(1, this.LevelsS + levels);
                this.levels.z = Math.Max(1, this.LevelsV + levels);

                var bias = Bias;
                this.bias = new Zalrafen.Kernel.Engine.Vector3(this.BiasH + bias, this.BiasS + bias, this.BiasV + bias);
                // Percentage to factor: 150 becomes 1.5, and the default 100 becomes 1.0.
                this.saturation = this.Saturation / 100.0f;
            }
        }

        /// <summary>
        /// Only the overall Amount is checked. With AmountH, AmountS and AmountV all at 0, a stage
        /// is still requested, carrying a zero amount vector.
        /// </summary>
        protected override bool WantCreateIPP { get { return this.Amount > 0; } }

        // Create IPP
        protected override void CreateIPPInternal(IppBuilder ippBuilder, LayoutEngine layout, System.Action prepare)
        {
            // Passes the four cached values and IsHdr to a new PosterizeHsv tail. They reflect the
            // last Validate run with group A flagged.
            var tail = ippBuilder.NewTail(IppProcessType.PosterizeHsv);
            var amount = this.amount;
            var levels = this.levels;
            var bias = this.bias;
            var saturation = this.saturation;
            ippBuilder.Current.TailPosterizeHsv(tail, amount, levels, bias, saturation, ippBuilder.IsHdr);
        }
    }
}
namespace Zalrafen.Kernel.Layers
{
    /// <summary>
    /// Edge-detect layer with five float values, a channel choice and a tint, all in group A.
    /// CreateIPPInternal opens a head stage in EdgeDetect33 sample mode and passes it per-pixel
    /// step sizes together with this class's private fields.
    /// </summary>
    [MetaData]
    public class PgIppEdgeDetect : Zalrafen.Kernel.Layers.PgIppEffect
    {
        #region ------------- Members -------------

        /// <summary>
        /// The only value WantCreateIPP checks; at 0, no edge-detect stage is requested.
        /// </summary>
        protected Zalrafen.Kernel.CModel.VSingle _Amount;
        [Zalrafen.Kernel.CModel.Sort(10, 1)]
        [System.ComponentModel.DefaultValue(100F)]
        [Zalrafen.Kernel.CModel.MinMax(0F, 100F, 0.1F)]
        [Zalrafen.Kernel.CModel.Percentage]
        public float Amount
        {
            get
            {
                return _Amount.Value;
            }
            set
            {
                _Amount.SetValue(value);
            }
        }

        /// <summary>
        /// Marked as a percentage, yet it defaults to 1000 and is unbounded above, unlike
        /// Background, which stops at 100.
        /// </summary>
        protected Zalrafen.Kernel.CModel.VSingle _Foreground;
        [Zalrafen.Kernel.CModel.Sort(11, 1)]
        [System.ComponentModel.DefaultValue(1000F)]
        [Zalrafen.Kernel.CModel.MinMax(0F, Single.MaxValue, 2F)]
        [Zalrafen.Kernel.CModel.Percentage]
        public float Foreground
        {
            get
            {
                return _Foreground.Value;
            }
            set
            {
                _Foreground.SetValue(value);
            }
        }

        protected Zalrafen.Kernel.CModel.VSingle _Background;
        [Zalrafen.Kernel.CModel.Sort(12, 1)]
        [System.ComponentModel.DefaultValue(0F)]
        [Zalrafen.Kernel.CModel.MinMax(0F, 100F, 0.1F)]
        [Zalrafen.Kernel.CModel.Percentage]
        public float Background
        {
            get
            {
                return _Background.Value;
            }
            set
            {
                _Background.SetValue(value);
            }
        }

        /// <summary>
        /// AllDirections is a 0..100 percentage with default 100. Direction, below it, has no
        /// bounds at all and defaults to 0.
        /// </summary>
        protected Zalrafen.Kernel.CModel.VSingle _AllDirections;
        [Zalrafen.Kernel.CModel.Sort(21, 1)]
        [System.ComponentModel.DefaultValue(100F)]
        [Zalrafen.Kernel.CModel.MinMax(0F, 100F, 0.1F)]
        [Zalrafen.Kernel.CModel.Percentage]
        public float AllDirections
        {
            get
            {
                return _AllDirections.Value;
            }
            set
            {
                _AllDirections.SetValue(value);
            }
        }

        protected Zalrafen.Kernel.CModel.VSingle _Direction;
        [Zalrafen.Kernel.CModel.Sort(22, 1)]
        [System.ComponentModel.DefaultValue(0F)]
        [Zalrafen.Kernel.CModel.MinMax(Single.MinValue, Single.MaxValue, 0.1F)]
        public float Direction
        {
            get
            {
                return _Direction.Value;
            }
            set
            {
                _Direction.SetValue(value);
            }
        }

        /// <summary>
        /// A byte-backed enum, but persisted through a VInt32. Values run from Red = 0 to Luma = 4,
        /// and an int outside that range casts to an unnamed enum value rather than failing.
        /// </summary>
        public enum ChannelEnum : byte
        {
            Red,
            Green,
            Blue,
            Alpha,
            Luma
        }
        /// <summary>
        /// The getter casts the stored int back to ChannelEnum, and the setter widens the enum to
        /// int. The default Luma is stored as 4.
        /// </summary>
        protected Zalrafen.Kernel.CModel.VInt32 _Channel;
        [Zalrafen.Kernel.CModel.Sort(31, 1)]
        [System.ComponentModel.DefaultValue(PgIppEdgeDetect.ChannelEnum.Luma)]
        public PgIppEdgeDetect.ChannelEnum Channel
        {
            get
            {
                return (PgIppEdgeDetect.ChannelEnum)_Channel.Value;
            }
            set
            {
                _Channel.SetValue((int)value);
            }
        }

        /// <summary>
        /// Tint is a System.Drawing.Color held in a VColor, defaulting to White both in its
        /// attribute and in CreateMembers.
        /// </summary>
        protected Zalrafen.Kernel.CModel.VColor _Tint;
        [Zalrafen.Kernel.CModel.Sort(41, 2)]
        [System.ComponentModel.DefaultValue(typeof(System.Drawing.Color), "White")]
        public System.Drawing.Color Tint
        {
            get
            {
                return _Tint.Value;
            }
            set
            {
                _Tint.SetValue(value);
            }
        }
        #endregion ------------- Members -------------

        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return ""; } }
        /// <summary>
        /// NeedMargin sets this layer apart from the two posterize layers, which report None.
        /// </summary>
        public override EffectFlag EffectFlags { get { return EffectFlag.NeedMargin; } }

        internal static readonly System.Collections.Generic.IEnumerable<Zalrafen.Kernel.CModel.PropertyGroupPreset> PRESETS =
            new PropertyGroupPreset[]
            {
            };

        // Constructor
        public PgIppEdgeDetect(Zalrafen.Kernel.CModel.IGroupProperty groupProperty, Zalrafen.Kernel.CModel.PropertyGroupPreset preset)
            : base(groupProperty, preset) {}

        #region ------------- Member Handling -------------
        // Create elements
        protected override void CreateMembers()
        {
            // Seven values in group A. Channel starts as the int value of Luma and Tint as
            // Color.White, matching their DefaultValue attributes.
            base.CreateMembers();
            _Amount = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, Component, 100F);
            _Foreground = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, Component, 1000F);
            _Background = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, Component, 0F);
            _AllDirections = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, Component, 100F);
            _Direction = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, Component, 0F);
            _Channel = new Zalrafen.Kernel.CModel.VInt32(BGroup.A, Component, (int)PgIppEdgeDetect.ChannelEnum.Luma);
            _Tint = new Zalrafen.Kernel.CModel.VColor(BGroup.A, Component, System.Drawing.Color.White);
        }
        #endregion ------------- Member Handling -------------

        #region ------------- Serialization -------------
        // Serialize
        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            // Serialize Base
            base.Serialize(serializer, context);
            // Writes float values first, then Channel as a VInt32 and Tint as a VColor.
            // Deserialize casts each position to exactly these types.
            serializer.WriteVersion(1);
            serializer.Write(_Amount);
            serializer.Write(_Foreground);
            serializer.Write(_Background);
            serializer.Write(_AllDirections);
            serializer.Write(_Direction);
            serializer.Write(_Channel);
            serializer.Write(_Tint);
        }

        // Deserialize
        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            // Deserialize Base
            base.Deserialize(deserializer, context);
            // Seven reads in the Serialize order. The sixth and seventh are cast to VInt32 and
            // VColor, so a stream with other types at those positions throws InvalidCastException.
            var v = deserializer.ReadVersion(1);
            _Amount = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
            _Foreground = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
            _Background = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
            _AllDirections = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
            _Direction = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
            _Channel = (Zalrafen.Kernel.CModel.VInt32)deserializer.ReadObject();
            _Tint = (Zalrafen.Kernel.CModel.VColor)deserializer.ReadObject();
        }
        #endregion ------------- Serialization -------------

        /// <summary>
        /// State handed to HeadMatrix33 on each CreateIPPInternal call. matrix goes by reference,
        /// so anything that call writes into it stays in this field for the next call.
        /// </summary>
        private float foreground;
        private float background;
        private Zalrafen.Kernel.Engine.Vector4 mix;
        private Zalrafen.Kernel.Engine.Vector3 tint;
        private Zalrafen.Kernel.Engine.Matrix33 matrix;

        /// <summary>
        /// Requests a stage only while Amount is above zero; the other values do not affect this
        /// check.
        /// </summary>
        protected override bool WantCreateIPP { get { return this.Amount > 0; } }

        // Create IPP
        protected override void CreateIPPInternal(IppBuilder ippBuilder, LayoutEngine layout, System.Action prepare)
        {
            // Reciprocal of the render size: a 1920-wide rectangle gives pw = 1/1920 ≈ 0.00052,
            // one pixel's step along x. A zero size gives float infinity rather than an exception.
            var pw = 1.0f / layout.renderRect.SizeX;
            var ph = 1.0f / layout.renderRect.SizeY;
            // Opens a head stage, unlike the tails the posterize layers create, and selects the
            // EdgeDetect33 sample mode for it.
            ippBuilder.NewHead(IppSampleMode.EdgeDetect33, false, false);
            // Passes the cached values and both pixel steps, with matrix by reference so the call
            // can update the stored field.
            ippBuilder.Current.HeadMatrix33(this.foreground, this.background, this.mix, this.tint, pw, ph, ref this.matrix);
        }
    }
}
