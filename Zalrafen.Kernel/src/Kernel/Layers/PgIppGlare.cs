/*
 * Builds a glare layer that adds light to bright areas. It reuses every PgIppBlur setting and adds
 * a preview mode, monochrome, threshold and tint. CreateIPPInternal seals and saves the builder
 * state, then downsamples at full strength and keeps only the light above the threshold. If Show
 * is not Mask, it blurs that light, can convert it to luma and tints it. If Show is BlurredMask,
 * it stops there. Otherwise it restores the saved state and blends the glare over the original in
 * Saturate mode, weighted by Amount. The two preview modes return early without restoring, so
 * their mask becomes the output.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.CModel;
using DisplayNameAttribute = Zalrafen.Kernel.CModel.DisplayNameAttribute;

////////////////////////////////////////////////////////////

namespace Zalrafen.Kernel.Layers
{
    /// <summary>
    /// Inherits Amount, Diameter, its unit, Aspect, Gain and downsampling quality from PgIppBlur.
    /// It also inherits WantCreateIPP, so Amount 0 skips the glare.
    /// </summary>
    [MetaData]
    public class PgIppGlare : PgIppBlur
    {
        #region Property Types

        /// <summary>
        /// Preview Mode
        /// </summary>
        public enum PreviewMode
        {
            /// <summary>
            /// Each value is stored in _Show as its int.
            /// </summary>
            [DisplayName("Result")]
            Result = 0,

            [DisplayName("Mask")]
            Mask = 1,

            [DisplayName("Blurred Mask")]
            BlurredMask = 2,
        }

        #endregion

        /// <summary>
        /// Hides the inherited preset list with an empty one.
        /// </summary>
        internal new static readonly System.Collections.Generic.IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[] { };

        #region Properties

        protected VInt32 _Show;
        protected VBoolean _Monochrome;
        /// <summary>
        /// Bright-pass level from 0 to 1. CreateIPPInternal turns it into an add and a multiply.
        /// </summary>
        protected VSingle _Threshold;
        /// <summary>
        /// Only the R, G and B channels are read, each divided by 255.
        /// </summary>
        protected VColor _Tint;
        

        #endregion

        #region StaticName


        public override string StaticName { get { return DN; } }
        /// <summary>
        /// Uses the same format as PgIppBlur, for example "5%" or "2.5 px".
        /// </summary>
        public override string DisplayName { get { return String.Format("{0:#.###}{1}", Diameter, (DiameterUnit == IppBuilder.DiameterUnitEnum.InPercent) ? "%" : " px"); } }

        #endregion

        #region EffectFlags

        public override EffectFlag EffectFlags
        {
            get { return EffectFlag.NeedMargin; }
        }

        #endregion

        #region Property Accessors

        [Sort(1, 1)]
        [DefaultValue(PreviewMode.Result)]
        public PreviewMode Show {
            get { return (PreviewMode) _Show.Value; }
            set { _Show.SetValue((int) value); }
        }

        [Sort(2, 1)]
        [DefaultValue(false)]
        public bool Monochrome {
            get { return _Monochrome.Value; }
            set { _Monochrome.SetValue(value); }
        }

        [Sort(3, 1)]
        [DefaultValue(0.5f)]
        [MinMax(0f, 1f, 0.01f)]
        public float Threshold {
            get { return _Threshold.Value; }
            set { _Threshold.SetValue(value); }
        }


        [Sort(5, 1)]
        [DefaultValue(typeof (Color), "White")]
        public Color Tint {
            get { return _Tint.Value; }
            set { _Tint.SetValue(value); }
        }

        #endregion

        #region Construction

        public PgIppGlare(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        /// <summary>
        /// Runs the base first, so the inherited values exist, and then adds the four glare values.
        /// </summary>
        protected override void CreateMembers()
        {
            base.CreateMembers();
            _Show = new VInt32(BGroup.A, Component, (int) PreviewMode.Result);
            _Monochrome = new VBoolean(BGroup.A, Component, false);
            _Threshold = new VSingle(BGroup.A, Component, 0.5f);
            _Tint = new VColor(BGroup.A, Component, Color.White);
        }

        #endregion

        #region Serialization

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            // Base fields are written first, then this version 1 block. Deserialize reads them in
            // the same order.
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_Show);
            serializer.Write(_Monochrome);
            serializer.Write(_Threshold);
            serializer.Write(_Tint);
        }

        /// <summary>
        /// Reads the PgIppBlur block first, then this version 1 block, in the same order Serialize
        /// writes them.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _Show = (VInt32) deserializer.ReadObject();
            _Monochrome = (VBoolean) deserializer.ReadObject();
            _Threshold = (VSingle) deserializer.ReadObject();
            _Tint = (VColor) deserializer.ReadObject();
        }

        #endregion

        /// <summary>
        /// Here Amount only weights the final blend. Downsample receives 1 and Blur receives Gain
        /// directly, unlike in PgIppBlur.
        /// </summary>
        protected override void CreateIPPInternal(IppBuilder bld, LayoutEngine layout, Action prepare)
        {
            float fx, fy;
            int sx, sy;

            // Calculate threshold values
            float thresholdAdd = -Misc.Clamp(Threshold, 0f, 1f);
            // Passed to both Downsample and Blur. When set, a later step converts red to luma.
            bool mono = Monochrome;
            // With Threshold 0.5, a channel value of 0.8 becomes (0.8 - 0.5) * 2 = 0.6, and 1.0
            // stays 1.0. With Threshold 1 the division gives infinity, and the clamp caps it at
            // 65536.
            float thresholdMul = Misc.Clamp(1f/(1f - Threshold), 0f, 65536f);

            // Save state
            bld.Seal();
            // Captures the sealed input chain so it can be restored before the final blend.
            IppBuilderState saved;
            bld.SaveState(out saved);


            // Calculate damping factor
            float blend = Misc.Saturate(_Amount.Value/100f);


            // Downsample
            bool downsample = bld.Downsample(DiameterUnit, Diameter, Aspect, DownsamplingQuality, layout, out fx, out fy, out sx, out sy, 1f, mono, false);

            // Threshold
            bld.Current.TailColorAdd(bld.NewTail(IppProcessType.Clamp), new Vector4(thresholdAdd, thresholdAdd, thresholdAdd, 0f));
            // Stretches the values left after the subtraction back toward the full range. Alpha is
            // multiplied by 0.
            bld.Current.TailColorMul(bld.NewTail(IppProcessType.Mul), new Vector4(thresholdMul, thresholdMul, thresholdMul, 0f));

            // Show mask
            if (Show == PreviewMode.Mask)
            {
                // Upsample
                if (downsample)
                {
                    // Scales the reduced mask back to full render size before it is shown.
                    bld.NewHead(IppSampleMode.ClusterClamp, false, false);
                    bld.Current.OutputSizeAbs(layout.renderRect.SizeX, layout.renderRect.SizeY);
                    bld.Current.HeadUpsample(false);
                    bld.Current.SuggestDither = true;
                }

                // Returns with the mask as the current state, so the blend with the original is
                // skipped.
                return;
            }

            // Blur
            bld.Blur(layout, fx, fy, sx, sy, Gain, mono, false);

            // In monochrome mode, downsample and blur ran with mono set. A new head then adds a
            // RedToLuma tail after them.
            if (mono)
            {
                // Opens a new head so that the RedToLuma tail runs on the blurred result.
                bld.NewHead(IppSampleMode.RenderTargetRepeat, false, false);
                bld.Current.TailRedToLuma(bld.NewTail(IppProcessType.RedToLuma));
            }

            // Tint
            bld.Current.TailColorMul(bld.NewTail(IppProcessType.Mul), new Vector4(Tint.R/255f, Tint.G/255f, Tint.B/255f, 0f));

            // Show blurred mask
            if (Show == PreviewMode.BlurredMask)
            {
                // Upsample
                if (downsample)
                {
                    // Same upsample as in the Mask preview, but applied after the blur and tint.
                    bld.NewHead(IppSampleMode.ClusterClamp, false, false);
                    bld.Current.OutputSizeAbs(layout.renderRect.SizeX, layout.renderRect.SizeY);
                    bld.Current.HeadUpsample(false);
                    bld.Current.SuggestDither = true;
                }

                // Returns with the blurred, tinted mask as the output, without blending it over
                // the original.
                return;
            }

            // Restore state
            IppState result = bld.Current;
            // result keeps the glare chain. LoadState then returns the builder to the input saved
            // before the downsample, and sealing it gives a fresh point for the blend tail.
            bld.LoadState(ref saved);
            bld.Seal();

            // Blend with original
            Matrix44A m = Matrix44A.Identity;
            // The glare is combined with the restored input in Saturate mode, weighted by Amount,
            // through an identity matrix.
            int tail = bld.NewTail(IppProcessType.TransBorder);
            // The glare is read through a linear sampler with border handling, blend being the
            // saturated Amount fraction.
            bld.Current.TailBlendTransBorder(tail,
                result,
                IppBlendMode.Saturate,
                blend,
                ref m,
                IppSamplerType.TextureLinearBorder,
                false,
                false);

            // Requests dithering for the blended output.
            bld.Current.SuggestDither = true;
        }
    }
}
