/*
 * Builds a blur layer whose settings are held in V-typed value objects. CreateMembers creates
 * these objects, Deserialize replaces them from a stream, and the property accessors read and
 * write through them. When the pipeline is built, CreateIPPInternal appends a downsample step, a
 * blur step and, only if the downsample reduced resolution, an upsample step to the IppBuilder.
 * Amount scales both the downsample and the blur gain. At Amount 0 nothing is built.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.CModel;

////////////////////////////////////////////////////////////

namespace Zalrafen.Kernel.Layers
{
    /// <summary>
    /// Blur built as downsample, then blur, then an optional upsample back to render size. All
    /// three steps use the same luminance target setting.
    /// </summary>
    [MetaData]
    public class PgIppBlur : PgIppEffect
    {
        /// <summary>
        /// Hides the base preset list with an empty one, so this effect offers no presets.
        /// </summary>
        internal new static readonly System.Collections.Generic.IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[] { };


        #region Properties

        /// <summary>
        /// Percent from 0 to 100. CreateIPPInternal divides it by 100 and saturates the result, so
        /// a stored 150 acts as 100.
        /// </summary>
        protected VSingle _Amount;

        /// <summary>
        /// Read in the unit given by _DiameterUnit and passed unchanged, together with Aspect, to
        /// Downsample.
        /// </summary>
        protected VSingle _Diameter;
        /// <summary>
        /// Stored as an int. The DiameterUnit accessor casts it to and from
        /// IppBuilder.DiameterUnitEnum.
        /// </summary>
        protected VInt32 _DiameterUnit;
        protected VSingle _Aspect;
        protected VSingle _Gain;
        protected VSingle _DownsamplingQuality;

        #endregion

        #region StaticName


        public override string StaticName { get { return DN; } }
        /// <summary>
        /// "#.###" drops trailing zeros: 5 shows "5%", and 2.5 in pixels shows "2.5 px".
        /// </summary>
        public override string DisplayName { get { return String.Format("{0:#.###}{1}", Diameter, (DiameterUnit == IppBuilder.DiameterUnitEnum.InPercent) ? "%" : " px"); } }

        #endregion

        #region EffectFlags

        /// <summary>
        /// NeedMargin asks for a margin around the render area for the blur to read from.
        /// </summary>
        public override EffectFlag EffectFlags
        {
            get { return EffectFlag.NeedMargin; }
        }

        #endregion

        #region Property Accessors

        /// <summary>
        /// The setter does not clamp to the MinMax range, so CreateIPPInternal saturates the value
        /// itself.
        /// </summary>
        [Sort(10, 5)]
        [DefaultValue(100f)]
        [MinMax(0f, 100f, 0.1f)]
        [Percentage]
        public float Amount {
            get { return _Amount.Value; }
            set { _Amount.SetValue(value); }
        }

        [Sort(11, 5)]
        [DefaultValue(5f)]
        [MinMax(0f, float.MaxValue, 0.1f)]
        public float Diameter {
            get { return _Diameter.Value; }
            set { _Diameter.SetValue(value); }
        }

        [Sort(12, 5)]
        [DefaultValue(IppBuilder.DiameterUnitEnum.InPercent)]
        public IppBuilder.DiameterUnitEnum DiameterUnit {
            get { return (IppBuilder.DiameterUnitEnum) _DiameterUnit.Value; }
            set { _DiameterUnit.SetValue((int) value); }
        }

        [Sort(13, 5)]
        [DefaultValue(0f)]
        [MinMax(float.MinValue, float.MaxValue, 0.01f)]
        public float Aspect {
            get { return _Aspect.Value; }
            set { _Aspect.SetValue(value); }
        }

        /// <summary>
        /// The blur receives Lerp(1, Gain, blend). With Amount 50 and Gain 3 it gets 1 + (3 - 1) *
        /// 0.5 = 2. At Amount 100 it gets Gain itself.
        /// </summary>
        [Sort(14, 5)]
        [DefaultValue(1f)]
        [MinMax(0f, float.MaxValue, 0.01f)]
        public float Gain {
            get { return _Gain.Value; }
            set { _Gain.SetValue(value); }
        }

        /// <summary>
        /// The lower bound of 2 exists only in the MinMax metadata; the value goes straight to
        /// Downsample.
        /// </summary>
        [Sort(15, 5)]
        [DefaultValue(20f)]
        [MinMax(2f, float.MaxValue, 0.1f)]
        public float DownsamplingQuality {
            get { return _DownsamplingQuality.Value; }
            set { _DownsamplingQuality.SetValue(value); }
        }
        #endregion

        #region Construction

        public PgIppBlur(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        /// <summary>
        /// Calls the base first, then creates each value object with the same default as its
        /// DefaultValue attribute.
        /// </summary>
        protected override void CreateMembers()
        {
            base.CreateMembers();

            _Amount = new VSingle(BGroup.A, Component, 100f);

            _Diameter = new VSingle(BGroup.A, Component, 5f);
            _DiameterUnit = new VInt32(BGroup.A, Component, (int) IppBuilder.DiameterUnitEnum.InPercent);
            _Aspect = new VSingle(BGroup.A, Component, 0f);
            _Gain = new VSingle(BGroup.A, Component, 1.0f);
            _DownsamplingQuality = new VSingle(BGroup.A, Component, 20f);
        }

        #endregion

        #region Serialization

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Version 1 layout. Deserialize must read these fields in the same order, and
            // subclasses append their block after it.
            serializer.WriteVersion(1);

            serializer.Write(_Amount);

            serializer.Write(_Diameter);
            serializer.Write(_DiameterUnit);
            serializer.Write(_Aspect);
            serializer.Write(_Gain);
            serializer.Write(_DownsamplingQuality);
        }

        /// <summary>
        /// Replaces the objects made by CreateMembers. If the stream order differs from Serialize,
        /// the casts fail.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);

            _Amount = (VSingle) deserializer.ReadObject();

            _Diameter = (VSingle) deserializer.ReadObject();
            _DiameterUnit = (VInt32) deserializer.ReadObject();
            _Aspect = (VSingle) deserializer.ReadObject();
            _Gain = (VSingle) deserializer.ReadObject();
            _DownsamplingQuality = (VSingle) deserializer.ReadObject();
        }

        #endregion

        /// <summary>
        /// Amount 0 builds nothing. This also holds for PgIppGlare, which does not override it.
        /// </summary>
        protected override bool WantCreateIPP
        {
            get { return Amount > 0.0f; }
        }

        /// <summary>
        /// Example: Amount 100 makes blend 1, so Downsample gets full strength and Blur gets Gain
        /// unchanged. The prepare action is not used here.
        /// </summary>
        protected override void CreateIPPInternal(IppBuilder bld, LayoutEngine layout, Action prepare)
        {
            // Outputs of Downsample, used as the blur factors and sizes in Blur.
            float fx, fy;
            int sx, sy;

            // Calculate damping factor
            float blend = Misc.Saturate(_Amount.Value/100f);

            // Downsample
            const bool targetIsLuminance = true;

            // Downsample fills fx, fy, sx and sy for the Blur call below. It also reports whether
            // resolution was actually reduced.
            bool downsample = bld.Downsample(DiameterUnit, Diameter, Aspect, DownsamplingQuality, layout, out fx, out fy, out sx, out sy, blend, false, targetIsLuminance);

            // Blur
            bld.Blur(layout, fx, fy, sx, sy, Misc.Lerp(1f, Gain, blend), false, targetIsLuminance);

            // Upsample
            if (downsample)
            {
                // Opens a head in ClusterClamp mode that scales the blurred, reduced image back up
                // to the full render size.
                bld.NewHead(IppSampleMode.ClusterClamp, false, targetIsLuminance);
                bld.Current.HeadUpsample(false);
                bld.Current.OutputSizeAbs(layout.renderRect.SizeX, layout.renderRect.SizeY);
                // Requests dithering after the upsample.
                bld.Current.SuggestDither = true;
            }
        }
    }
}
