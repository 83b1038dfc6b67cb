/*
 * Defines property groups that choose an anti-aliasing mode (none, MSAA or FXAA), plus an abstract
 * depth-of-field group, all built on DeferrablePropertyGroup. Each concrete group keeps its
 * editable settings in V-typed wrapper members that CreateMembers creates and Deserialize
 * replaces. Each group writes its own version marker after its base's data, so each class level
 * reads back its own block in order. Validate copies the editable values into plain fields when
 * the groups flags contain BGroup.A. RenderRequirements, DisplayName and Add3dEffects read those
 * copies, so a change takes effect only after Validate has run.
 */
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.Gfx;
using System;
using Zalrafen.Kernel.Engine.Rendering;
using Zalrafen.Kernel.Layers;
using DefaultValueAttribute = System.ComponentModel.DefaultValueAttribute;


namespace Zalrafen.Kernel.Layers
{
    /// <summary>
    /// Abstract base for the anti-aliasing choices: it adds no settings, and subclasses must report
    /// RenderRequirements and may override Add3dEffects to append passes to the builder chain.
    /// </summary>
    [MetaData]
    public abstract class PgAntiAliasing : DeferrablePropertyGroup
    {

        #region  Members

        #endregion


        #region Accessors
        #endregion
        #region Properties
        #endregion
        #region Construction / Init
        public PgAntiAliasing(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();
        }
        #endregion
        /// <summary>
        /// Writes the base data first and then a version marker of 1 with no payload; Deserialize
        /// must mirror this order exactly, or every later read in the stream is shifted.
        /// </summary>
        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
        }

        public abstract RenderRequirements RenderRequirements { get; }

        /// <summary>
        /// The default does nothing, not even calling prepare; an override that adds passes calls
        /// prepare before it touches the builder.
        /// </summary>
        public virtual void Add3dEffects(IppBuilder bld, LayoutEngine layout, Action prepare) { }
    }

    /// <summary>
    /// Selects no anti-aliasing: it has no settings and adds no passes, and its requirements are
    /// fixed at RenderRequirements.Noaa.
    /// </summary>
    [MetaData]
    public class PgNoaa : PgAntiAliasing
    {
        #region Accessors
        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return ""; } }

        #endregion
        #region Properties

        #endregion
        #region Construction / Init
        public PgNoaa(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }
        #endregion

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            int version = deserializer.ReadVersion(1);
        }

        public override RenderRequirements RenderRequirements
        {
            get
            {
                return RenderRequirements.Noaa;
            }
        }

    }

    [MetaData]
    public class PgMsaa : PgAntiAliasing
    {
        /// <summary>
        /// Stored as an int in _Quality, so the declaration order (Low = 0, Medium = 1, Best = 2)
        /// is part of the saved format, and reordering would change the meaning of saved values.
        /// </summary>
        public enum MsaaEnum
        {
            Low,
            Medium,
            Best
        };
        #region  Members

        protected VInt32 _Quality;

        #endregion


        #region Accessors
        public override string StaticName { get { return "MSAA"; } }
        /// <summary>
        /// Shows the quality captured by the last Validate, not the live property; before any
        /// Validate the field holds its default, Low.
        /// </summary>
        public override string DisplayName { get { return quality.ToString(); } }

        #endregion
        #region Properties

        [Sort(10, 1), DefaultValue(MsaaEnum.Best)]
        public MsaaEnum Quality
        {
            get
            {
                return (MsaaEnum)_Quality.Value;
            }
            set
            {
                _Quality.SetValue((int)value);
            }
        }
        #endregion
        #region Construction / Init
        public PgMsaa(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();
            // Created with Best, the same default that the DefaultValue attribute on Quality
            // declares; keep the two in step.
            _Quality = new VInt32(BGroup.A, Component, (int)MsaaEnum.Best);
        }
        #endregion
        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);

            // A version 3 block holds only _Quality, while Deserialize expects a version 2 block
            // to carry an extra VBoolean after it.
            serializer.WriteVersion(3);
            serializer.Write(_Quality);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            int version = deserializer.ReadVersion(3);
            _Quality = (VInt32)deserializer.ReadObject();
            // A version 2 stream has a VBoolean after the quality that must be read to keep the
            // stream aligned; its value is dropped.
            if (version == 2)
            {
                VBoolean unsupported = (VBoolean)deserializer.ReadObject();
            }
        }

        /// <summary>
        /// Snapshot of Quality taken in Validate; RenderRequirements and DisplayName read this
        /// field, not _Quality.
        /// </summary>
        MsaaEnum quality;
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            base.Validate(renderer, device, ref groups);

            // The snapshot is refreshed only when BGroup.A is flagged, and BGroup.pg is then added
            // to the flags passed back by reference.
            if (groups.HasFlag(BGroup.A))
            {
                quality = Quality;

                groups |= BGroup.pg;
            }
        }

        public override RenderRequirements RenderRequirements
        {
            get
            {
                // Maps the snapshot as follows: Low gives NoaaX2, Medium gives NoaaX4 and Best
                // gives NoaaX8. Any other int cast into the enum matches no case and keeps the
                // NoaaX2 start value.
                RenderRequirements req = RenderRequirements.NoaaX2;

                switch (quality)
                {
                    case MsaaEnum.Low: req = RenderRequirements.NoaaX2; break;
                    case MsaaEnum.Medium: req = RenderRequirements.NoaaX4; break;
                    case MsaaEnum.Best: req = RenderRequirements.NoaaX8; break;
                }

                return req;
            }
        }

    }

    /// <summary>
    /// FXAA settings group: Validate snapshots the tuning values, and Add3dEffects hands them to a
    /// single FXAA head pass.
    /// </summary>
    [MetaData]
    public class PgFxaa : PgAntiAliasing
    {

        #region  Members

        protected VSingle _Subpixel;
        protected VSingle _EdgeThreshold;
        protected VSingle _EdgeThresholdMin;
        protected VInt32 _Quality;
        protected VBoolean _Alpha;
        protected VBoolean _PerformanceTest;

        #endregion


        #region Accessors
        public override string StaticName { get { return "FXAA"; } }
        public override string DisplayName { get { return quality.ToString(); } }

        #endregion
        #region Properties

        [Sort(10, 1), DefaultValue(0.75f), MinMax(0, 1, 0.001f)]
        public float Subpixel
        {
            get { return _Subpixel.Value; }
            set { _Subpixel.SetValue(value); }
        }

        [Sort(11, 1), DefaultValue(0.166f), MinMax(0, 1, 0.001f)]
        public float EdgeThreshold
        {
            get { return _EdgeThreshold.Value; }
            set { _EdgeThreshold.SetValue(value); }
        }

        [Sort(12, 1), DefaultValue(0.0833f), MinMax(0, 1, 0.001f)]
        public float EdgeThresholdMin
        {
            get { return _EdgeThresholdMin.Value; }
            set { _EdgeThresholdMin.SetValue(value); }
        }

        [Sort(13, 1), DefaultValue(FxaaQuality.Q_16)]
        public FxaaQuality Quality
        {
            get
            {
                return (FxaaQuality)_Quality.Value;
            }
            set
            {
                _Quality.SetValue((int)value);
            }
        }



        [Sort(14, 1), DefaultValue(true)]
        public bool Alpha
        {
            get { return _Alpha.Value; }
            set { _Alpha.SetValue(value); }
        }

        // for GPU perf testing
        [Sort(15, 1), DefaultValue(false)]
        public bool PerformanceTest
        {
            get { return _PerformanceTest.Value; }
            set { _PerformanceTest.SetValue(value); }
        }
        #endregion
        #region Construction / Init
        public PgFxaa(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();
            // These defaults repeat the DefaultValue attributes on the properties; change both
            // together.
            _Subpixel = new VSingle(BGroup.A, Component, 0.75f);
            _EdgeThreshold = new VSingle(BGroup.A, Component, 0.166f);
            _EdgeThresholdMin = new VSingle(BGroup.A, Component, 0.0833f);
            _Quality = new VInt32(BGroup.A, Component, (int)FxaaQuality.Q_16);
            _PerformanceTest = new VBoolean(BGroup.A, Component, false);
            _Alpha = new VBoolean(BGroup.A, Component, true);
        }
        #endregion
        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Deserialize treats streams older than version 2 as ending after _PerformanceTest, so
            // _Alpha must stay the last entry written.
            serializer.WriteVersion(2);
            serializer.Write(_Subpixel);
            serializer.Write(_EdgeThreshold);
            serializer.Write(_EdgeThresholdMin);
            serializer.Write(_Quality);
            serializer.Write(_PerformanceTest);
            serializer.Write(_Alpha);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            int version = deserializer.ReadVersion(2);

            _Subpixel = (VSingle)deserializer.ReadObject();
            _EdgeThreshold = (VSingle)deserializer.ReadObject();
            _EdgeThresholdMin = (VSingle)deserializer.ReadObject();
            _Quality = (VInt32)deserializer.ReadObject();
            _PerformanceTest = (VBoolean)deserializer.ReadObject();
            // Streams below version 2 have no alpha entry, so a fresh VBoolean with the default
            // true is created instead.
            if (version >= 2)
            {
                _Alpha = (VBoolean)deserializer.ReadObject();
            }
            else
            {
                _Alpha = new VBoolean(BGroup.A, Component, true);
            }
        }

        /// <summary>
        /// Copies filled by Validate and read by Add3dEffects and DisplayName; until Validate has
        /// seen BGroup.A they hold type defaults (0 and false).
        /// </summary>
        float edgeThreshold;
        float edgeThresholdMin;
        float subpixel;
        bool performanceTest;
        bool alpha;
        FxaaQuality quality;

        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            // All six copies are refreshed together, and only when BGroup.A is flagged; otherwise
            // the previous snapshot stays in use.
            if (groups.HasFlag(BGroup.A))
            {
                edgeThreshold = EdgeThreshold;
                edgeThresholdMin = EdgeThresholdMin;
                subpixel = Subpixel;
                performanceTest = PerformanceTest;
                quality = Quality;
                alpha = Alpha;
            }
        }

        public override RenderRequirements RenderRequirements { get { return RenderRequirements.Fxaa; } }

        public override void Add3dEffects(IppBuilder bld, LayoutEngine layout, Action prepare)
        {
            // prepare runs before any builder call. Then one head pass with LinearClamp sampling
            // applies FXAA using the snapshot values, with quality passed as its int value.
            prepare();

            bld.NewHead(IppSampleMode.LinearClamp, false, false);
            bld.Current.HeadFxaa(edgeThreshold, edgeThresholdMin, subpixel, performanceTest, (int)quality, alpha);
        }

    }
    /// <summary>
    /// Abstract base for depth-of-field groups, shaped like PgAntiAliasing. Its Add3dEffects also
    /// receives a matrix by reference and a source IppState, and by default adds nothing.
    /// </summary>
    [MetaData]
    public abstract class PgDepthOfField : DeferrablePropertyGroup
    {

        #region  Members

        #endregion


        #region Accessors
        #endregion
        #region Properties
        #endregion
        #region Construction / Init
        public PgDepthOfField(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();
        }
        #endregion
        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
        }

        public abstract RenderRequirements RenderRequirements { get; }

        public virtual void Add3dEffects(IppBuilder bld, LayoutEngine layout, Action prepare, ref Matrix44 cs2ss, IppState source) { }
    }
}
