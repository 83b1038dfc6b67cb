/*
 * Holds the bloom effect's settings and builds the post-process chain that produces it. Ten
 * settings live in V-typed wrappers that CreateMembers creates with defaults, and Serialize and
 * Deserialize write and read them in one fixed order. Add3dEffects saves the builder state and
 * downsamples, then turns pixels above Threshold into a rescaled mask. It then blurs the mask,
 * tints it and scales it by Amount, before calling Add and restoring the saved state. The Show
 * setting can stop the chain early, so that the output is the mask or the blurred mask instead of
 * the final result.
 */
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.IO;

using Zalrafen.Kernel.Input;
using System.Drawing;
using Zalrafen.Kernel.Gfx;
using System;
using Zalrafen.Kernel.Engine.Rendering;
using Zalrafen.Kernel.Layers;
using DefaultValueAttribute = System.ComponentModel.DefaultValueAttribute;


namespace Zalrafen.Kernel.Layers
{
    [MetaData]
    public class PgBloomSimple : PgBloom
    {

        /// <summary>
        /// Stored as an int in _Show, so the member order is part of the saved format.
        /// </summary>
        public enum PreviewMode
        {
            [DisplayName("Result")]
            Result,
            [DisplayName("Mask")]
            Mask,
            [DisplayName("Blurred Mask")]
            BlurredMask
        };

        //-------------------------------------------------------------------------

        #region  Members
        protected VSingle _Amount;
        protected VSingle _Diameter;
        protected VInt32 _DiameterUnit;
        protected VSingle _Aspect;
        protected VSingle _Gain;
        protected VSingle _DownsamplingQuality;
        protected VInt32 _Show;
        protected VBoolean _Monochrome;
        protected VSingle _Threshold;
        protected VColor _Tint;

        #endregion

        #region Accessors
        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return ""; } }

        #endregion
        #region Properties

        [Sort(10, 5), DefaultValue(100f), MinMax(0f, 100f, 0.1f), Percentage]
        public float Amount
        {
            get { return _Amount.Value; }
            set { _Amount.SetValue(value); }
        }

        /// <summary>
        /// The upper bound is float's maximum value, so Diameter is unbounded above in practice;
        /// the same holds for Aspect in both directions and for Gain.
        /// </summary>
        [Sort(11, 5), DefaultValue(5f), MinMax(0f, 3.402823E+38f, 0.1f)]
        public float Diameter
        {
            get { return _Diameter.Value; }
            set { _Diameter.SetValue(value); }
        }

        [Sort(12, 5), DefaultValue(IppBuilder.DiameterUnitEnum.InPercent)]
        public IppBuilder.DiameterUnitEnum DiameterUnit
        {
            get { return (IppBuilder.DiameterUnitEnum)_DiameterUnit.Value; }
            set { _DiameterUnit.SetValue((int)value); }
        }

        [Sort(13, 5), DefaultValue(0f), MinMax(-3.402823E+38f, 3.402823E+38f, 0.01f)]
        public float Aspect
        {
            get { return _Aspect.Value; }
            set { _Aspect.SetValue(value); }
        }

        [Sort(14, 5), DefaultValue(1f), MinMax(0f, 3.402823E+38f, 0.01f)]
        public float Gain
        {
            get { return _Gain.Value; }
            set { _Gain.SetValue(value); }
        }
        /// <summary>
        /// The editor range starts at 2, and the value is passed unchanged to Downsample.
        /// </summary>
        [Sort(15, 5), DefaultValue(20f), MinMax(2f, 3.402823E+38f, 0.1f)]
        public float DownsamplingQuality
        {
            get { return _DownsamplingQuality.Value; }
            set { _DownsamplingQuality.SetValue(value); }
        }

        // Filter Panel

        [Sort(1, 1), DefaultValue(PreviewMode.Result)]
        public PreviewMode Show
        {
            get { return (PreviewMode)_Show.Value; }
            set { _Show.SetValue((int)value); }
        }

        [Sort(2, 1), DefaultValue(false)]
        public bool Monochrome
        {
            get { return _Monochrome.Value; }
            set { _Monochrome.SetValue(value); }
        }

        [Sort(3, 1), DefaultValue(0.5f), MinMax(0f, 1f, 0.01f)]
        public float Threshold
        {
            get { return _Threshold.Value; }
            set { _Threshold.SetValue(value); }
        }

        [Sort(5, 1), DefaultValue(typeof(Color), "White")]
        public Color Tint
        {
            get { return _Tint.Value; }
            set { _Tint.SetValue(value); }
        }
        #endregion

        #region Construction / Init
        public PgBloomSimple(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        /// <summary>
        /// These defaults repeat the DefaultValue attributes on the properties; change both
        /// together.
        /// </summary>
        protected override void CreateMembers()
        {
            base.CreateMembers();
            _Amount = new VSingle(BGroup.A, Component, 100f);
            _Diameter = new VSingle(BGroup.A, Component, 5f);
            _DiameterUnit = new VInt32(BGroup.A, Component, (int)IppBuilder.DiameterUnitEnum.InPercent);
            _Aspect = new VSingle(BGroup.A, Component, 0f);
            _Gain = new VSingle(BGroup.A, Component, 1f);
            _DownsamplingQuality = new VSingle(BGroup.A, Component, 20.0f);
            _Show = new VInt32(BGroup.A, Component, (int)PreviewMode.Result);
            _Monochrome = new VBoolean(BGroup.A, Component, false);
            _Threshold = new VSingle(BGroup.A, Component, 0.5f);
            _Tint = new VColor(BGroup.A, Component, Color.White);
        }
        #endregion



        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);
            serializer.Write(_Amount);
            serializer.Write(_Diameter);
            serializer.Write(_DiameterUnit);
            serializer.Write(_Aspect);
            serializer.Write(_Gain);
            serializer.Write(_DownsamplingQuality);
            serializer.Write(_Show);
            serializer.Write(_Monochrome);
            serializer.Write(_Threshold);
            serializer.Write(_Tint);
        }

        /// <summary>
        /// Reads the members in exactly the order Serialize writes them. Swapping two VSingle
        /// entries would silently swap their values, and a type mismatch throws
        /// InvalidCastException.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            int version = deserializer.ReadVersion(1);

            _Amount = (VSingle)deserializer.ReadObject();
            _Diameter = (VSingle)deserializer.ReadObject();
            _DiameterUnit = (VInt32)deserializer.ReadObject();
            _Aspect = (VSingle)deserializer.ReadObject();
            _Gain = (VSingle)deserializer.ReadObject();
            _DownsamplingQuality = (VSingle)deserializer.ReadObject();
            _Show = (VInt32)deserializer.ReadObject();
            _Monochrome = (VBoolean)deserializer.ReadObject();
            _Threshold = (VSingle)deserializer.ReadObject();
            _Tint = (VColor)deserializer.ReadObject();
        }




        public override void Add3dEffects(IppBuilder bld, LayoutEngine layout, Action prepare)
        {
            prepare();

            float matX;
            float matY;
            int sizeX;
            int sizeY;

            // Threshold is negated so that the ColorAdd below subtracts it, and the gain
            // 1/(1-Threshold) stretches what remains back to the full range. With Threshold 0.5, a
            // value of 0.75 becomes (0.75 - 0.5) * 2 = 0.5, a value of 1.0 stays 1.0, and values
            // under 0.5 end up at zero or below.
            float threshold = -(float)Misc.Clamp(Threshold, 0.0f, 1.0f);
            bool mono = Monochrome;
            float gain = (float)Misc.Clamp(1.0f / (1.0f - Threshold), 0, 65536);

            // The builder is sealed and its state saved here, before any bloom pass, so that
            // LoadState can later return the chain to this point.
            bld.Seal();
            IppBuilderState prevState;
            bld.SaveState(out prevState);

            // Amount is a percentage: dividing by 100 and saturating gives a factor from 0 to 1,
            // so 100 gives 1 and 40 gives 0.4.
            float amount = Misc.Saturate(_Amount.Value / 100.0f);
            // Downsample fills the out values (matrices and size) that are later handed to Blur.
            // Its bool result decides whether the preview branches add an upsample head.
            bool doBlur = bld.Downsample(DiameterUnit,
                                         Diameter,
                                         Aspect,
                                         DownsamplingQuality,
                                         layout,
                                         out matX,
                                         out matY,
                                         out sizeX,
                                         out sizeY,
                                         1f,
                                         mono,
                                         false);

            int idx;

            idx = bld.NewTail(IppProcessType.ColorAdd);
            bld.Current.TailColorAdd(idx, new Vector4(threshold, threshold, threshold, 0));

            // Arithmetic IPP
            idx = bld.NewTail(IppProcessType.ColorMul);
            bld.Current.TailColorMul(idx, new Vector4(gain, gain, gain, 0));


            // Mask preview stops after the threshold passes, with no blur, tint, Add or state
            // restore. The mask is upsampled to renderRect size only when Downsample returned
            // true.
            if (Show == PreviewMode.Mask)
            {
                if (doBlur)
                {
                    bld.NewHead(IppSampleMode.Nearest, false, false);
                    bld.Current.OutputSizeAbs(layout.renderRect.SizeX, layout.renderRect.SizeY);
                    bld.Current.HeadUpsample(false);
                }
            }
            else
            {

                // Blur IPP
                bld.Blur(
                    layout,
                    matX,
                    matY,
                    sizeX,
                    sizeY,
                    Gain,
                    mono,
                    false);

                if (mono)
                {
                    // from mono blur we only have r channel so we expand this to rgb
                    bld.NewHead(IppSampleMode.Linear, false, false);

                    idx = bld.NewTail(IppProcessType.RedToLuma);
                    bld.Current.TailRedToLuma(idx);
                }

                // Arithmetic IPP
                idx = bld.NewTail(IppProcessType.ColorMul);
                // Each tint channel is scaled to the range 0 to 1 and multiplied by amount. For
                // example, Tint (255, 128, 0) with Amount 50 gives (0.5, about 0.25, 0), while
                // white at 100 leaves the blurred mask unchanged.
                bld.Current.TailColorMul(idx, new Vector4((Tint.R / 255.0f) * amount, (Tint.G / 255.0f) * amount, (Tint.B / 255.0f) * amount, 0));

                // Blurred-mask preview returns before Add, so in this mode the saved state is
                // never loaded back.
                if (Show == PreviewMode.BlurredMask)
                {
                    if (doBlur)
                    {
                        bld.NewHead(IppSampleMode.Nearest, false, false);
                        bld.Current.OutputSizeAbs(layout.renderRect.SizeX, layout.renderRect.SizeY);
                        bld.Current.HeadUpsample(false);
                    }
                    return;
                }

                // Only the Result path reaches this point: Add is called, then the state saved
                // before downsampling is restored and sealed again.
                bld.Add();

                bld.LoadState(ref prevState);
                bld.Seal();
            }
        }

    }
}
