/*
 * A drop-shadow effect built on the blur effect's diameter, aspect, gain and downsampling
 * settings, adding an offset, opacity, gamma and colour. CreateIPPInternal branches the pipeline:
 * it saves the builder state, shifts the source onto black and blurs it. It then tints it to the
 * opacity-premultiplied colour, restores the saved state and adds the shadow back at the inherited
 * Amount. Validate caches the opacity fraction that WantCreateIPP tests. Until Validate has seen
 * BGroup.A, that cache stays 0 and no pipeline is built.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Layers
{
    [MetaDataAttribute]
    public class PgIppDropshadow : PgIppBlur
    {
        protected VSingle _OffsetX;
        protected VSingle _OffsetY;
        protected VSingle _Opacity;
        protected VSingle _Gamma;
        protected VColor _Color;



        public override string StaticName   { get { return DN; } }
        /// <summary>
        /// Example: Diameter 2.5 in pixels shows as "2.5 px"; 5 in percent shows as "5%".
        /// </summary>
        public override string DisplayName { get { return string.Format("{0:#.###}{1}", Diameter, DiameterUnit == IppBuilder.DiameterUnitEnum.InPercent ? "%" : " px"); } }
        public override PgIppEffect.EffectFlag EffectFlags   { get { return PgIppEffect.EffectFlag.NeedMargin; } }

        [Sort(31, 1)]
        [DefaultValue(0.0f)]
        [MinMax(-100.0f, 100.0f, 0.01f)]
        [Percentage()]
        public float OffsetX { get { return _OffsetX.Value; } set { _OffsetX.SetValue(value); } }

        [Sort(32, 1)]
        [DefaultValue(0.0f)]
        [MinMax(-100.0f, 100.0f, 0.1f)]
        [Percentage()]
        public float OffsetY { get { return _OffsetY.Value; } set { _OffsetY.SetValue(value); } }

        [Sort(33, 1)]
        [DefaultValue(100.0f)]
        [MinMax(0.0f, 100.0f, 0.1f)]
        [Percentage()]
        public float Opacity { get { return _Opacity.Value; } set { _Opacity.SetValue(value); } }

        /// <summary>
        /// CreateIPPInternal again raises the value to at least 0.5.
        /// </summary>
        [Sort(34, 1)]
        [DefaultValue(1.0f)]
        [MinMax(0.5f, 3.4028235e+38f, 0.01f)]
        public float Gamma { get { return _Gamma.Value; } set { _Gamma.SetValue(value); } }

        [Sort(35, 1)]
        [DefaultValue(typeof(Color), "Black")]
        public Color Color { get { return _Color.Value; } set { _Color.SetValue(value); } }



        public PgIppDropshadow(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
        {
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();

            _OffsetX = new VSingle(BGroup.A, Component, 0.0f);
            _OffsetY = new VSingle(BGroup.A, Component, 0.0f);
            _Opacity = new VSingle(BGroup.A, Component, 50.0f);
            _Gamma = new VSingle(BGroup.A, Component, 1.0f);
            _Color = new VColor(BGroup.A, Component, Color.Black);
        }

        /// <summary>
        /// These fields follow the blur base's own data. Deserialize reads them back in this order.
        /// </summary>
        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);
            serializer.Write(_OffsetX);
            serializer.Write(_OffsetY);
            serializer.Write(_Opacity);
            serializer.Write(_Gamma);
            serializer.Write(_Color);
        }

        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);
            _OffsetX = (VSingle)deserializer.ReadObject();
            _OffsetY = (VSingle)deserializer.ReadObject();
            _Opacity = (VSingle)deserializer.ReadObject();
            _Gamma = (VSingle)deserializer.ReadObject();
            _Color = (VColor)deserializer.ReadObject();
        }

        private float opacity = 0.0f;
        /// <summary>
        /// Recomputes the cached fraction only when BGroup.A is among the changed groups.
        /// </summary>
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            if (groups.HasFlag(BGroup.A))
                opacity = Opacity / 100.0f;
        }

        protected override bool WantCreateIPP     { get { return opacity > 0.0f; } }
        protected override void CreateIPPInternal(IppBuilder bld, LayoutEngine layout, Action prepare)
        {
            float rx, ry;
            int cl, wd, cp;

            // Saturate keeps the final blend weight within 0–1.
            float amount = Misc.Saturate(_Amount.Value / 100.0f);

            // The state saved here is restored after the shadow chain, so the final blend is
            // appended to the original image's chain.
            bld.Seal();
            IppBuilderState builderState; bld.SaveState(out builderState);
            IppState dropshadow = bld.Current;
            Matrix44A matrix = Matrix44A.Identity;

            // New head matrix
            matrix.l.x = -OffsetX / 100.0f;
            // A negative translation in the sampling matrix moves the shadow by +Offset percent.
            matrix.l.y = -OffsetY / 100.0f;

            // Create initial threshold image from source
            bld.NewHead(IppSampleMode.US_Bilinear);
            bld.Current.HeadBlack();                    // Black initial state
            cp = bld.NewTail(IppProcessType.DST_Blend);   // Blend opaqueness
            // The source is sampled through the shifted matrix, with alpha replacing black.
            // ZeroBorder makes samples outside the source count as empty rather than stretched
            // edge pixels.
            bld.Current.TailBlendTransBorder(cp, dropshadow, IppBlendMode.AlphaMode_Replace, 1.0f, ref matrix, IppSamplerType.ZeroBorder);

            // Downsampling returns the radii, cluster and width that Blur needs, so the two calls
            // must stay in this order.
            bld.Downsample(DiameterUnit, Diameter, Aspect, DownsamplingQuality, layout, out rx, out ry, out cl, out wd);
            bld.Blur(layout, rx, ry, cl, wd, Gain);

            bld.NewHead(IppSampleMode.US_Add);
            cp = bld.NewTail(IppProcessType.SRC_test);
            // The target is premultiplied by opacity: red at opacity 0.5 becomes (0.5, 0, 0, 0.5).
            Vector4 target = new Vector4(Color.R / 255.0f * opacity, Color.G / 255.0f * opacity, Color.B / 255.0f * opacity, opacity);
            bld.Current.TailDropshadowCorrection(cp, Math.Max(0.5f, Gamma), ref target);

            IppState blur = bld.Current;
            bld.LoadState(ref builderState);

            // Reload original image

            bld.Seal();

            // create final image

            matrix = Matrix44A.Identity;
            cp = bld.NewTail(IppProcessType.DST_Blend);   // Compose
            // Adds the shadow onto the restored original, weighted by amount. ClampToEdge is used
            // here because the blurred result is sampled without any offset.
            bld.Current.TailBlendTransBorder(cp, blur, IppBlendMode.BlendMode_Add, amount, ref matrix, IppSamplerType.ClampToEdge);
        }

        /// <summary>
        /// The outline presets differ from Default mainly in their very large Gain.
        /// </summary>
        internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[]
        {
            new PropertyGroupPreset<PgIppDropshadow>("Default", (pg) =>
            {
                pg.Diameter = 5.0f;
                pg.DiameterUnit = IppBuilder.DiameterUnitEnum.InPercent;
                pg.Aspect = 0.0f;
                pg.Gain = 1.0f;
                pg.DownsamplingQuality = 20.0f;
                pg.Opacity = 100.0f;
                pg.Gamma = 1.0f;
            }),
            new PropertyGroupPreset<PgIppDropshadow>("Outline 4%", (pg) =>
            {
                pg.Diameter = 4.0f;
                pg.DiameterUnit = IppBuilder.DiameterUnitEnum.InPercent;
                pg.Aspect = 0.0f;
                pg.Gain = 100.0f;
                pg.Opacity = 100.0f;
                pg.DownsamplingQuality = 16.0f;
                pg.Gamma = 1.0f;
            }),
            new PropertyGroupPreset<PgIppDropshadow>("Outline 8%", (pg) =>
            {
                pg.Diameter = 8.0f;
                pg.DiameterUnit = IppBuilder.DiameterUnitEnum.InPercent;
                pg.Aspect = 0.0f;
                pg.Gain = 1000.0f;
                pg.DownsamplingQuality = 16.0f;
                pg.Opacity = 100.0f;
                pg.Gamma = 1.0f;
            }),
        };
    }
}
