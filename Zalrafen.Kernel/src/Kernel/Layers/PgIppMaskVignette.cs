/*
 * Defines a vignette mask whose eleven settings are value members of group A, with each public
 * property reading and writing its member. Validate copies the settings into plain fields and
 * divides the percentages by 100. Both IPP methods build a BlendMask tail node from those copies
 * through the inherited MaskVignette, with its flag set to false, and then apply MaskInvert.
 * Serialization writes version 2 and can still read version 1 data, which holds one extra leading
 * object.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Design;
using System.ComponentModel;
using System.Xml.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Layers;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.CModel;
using CM = Zalrafen.Kernel.CModel;
using System.Runtime.Serialization;

namespace Zalrafen.Kernel.Layers
{
    [MetaData]
    public class PgIppMaskVignette : PgIppBaseMask
    {
        #region Properties

        /// <summary>
        /// Backing members for the properties. They are created in CreateMembers and replaced by
        /// the objects read in Deserialize.
        /// </summary>
        protected VSingle _Amount;
        protected VBoolean _Invert;
        protected VSingle _Radius;
        protected VSingle _Fuzz;
        protected VSingle _Gamma;
        protected VSingle _CenterX;
        protected VSingle _CenterY;
        protected VSingle _StraightX;
        protected VSingle _StraightY;
        protected VBoolean _AspectStretch;
        protected VSingle _Aspect;

        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return ""; } }
        public override PgIppEffect.EffectFlag EffectFlags { get { return PgIppEffect.EffectFlag.None; } }


        [Sort(10, 1), DefaultValue(100.0f)]
        [MinMax(0.0f, 100.0f, 0.1f)]
        [Percentage]
        public float Amount { get { return _Amount.Value; } set { _Amount.SetValue(value); } }


        [Sort(11, 1), DefaultValue(true)]
        public bool Invert { get { return _Invert.Value; } set { _Invert.SetValue(value); } }

        [Sort(12, 2), DefaultValue(0.75f)]
        [MinMax(0f, Single.MaxValue, 0.002f)]
        public float Radius { get { return _Radius.Value; } set { _Radius.SetValue(value); } }

        [Sort(13, 2), DefaultValue(0.25f)]
        [MinMax(0f, Single.MaxValue, 0.002f)]
        public float Fuzz { get { return _Fuzz.Value; } set { _Fuzz.SetValue(value); } }

        [Sort(14, 2), DefaultValue(1.5f)]
        [MinMax(0f, Single.MaxValue, 0.002f)]
        public float Gamma { get { return _Gamma.Value; } set { _Gamma.SetValue(value); } }

        [Sort(21, 3), DefaultValue(0f)]
        [MinMax(Single.MinValue, Single.MaxValue, 0.1f)]
        [Percentage]
        public float CenterX { get { return _CenterX.Value; } set { _CenterX.SetValue(value); } }

        [Sort(22, 3), DefaultValue(0f)]
        [MinMax(Single.MinValue, Single.MaxValue, 0.1f)]
        [Percentage]
        public float CenterY { get { return _CenterY.Value; } set { _CenterY.SetValue(value); } }

        /// <summary>
        /// StraightX and StraightY are stored in percent; the "Horizontal" preset's StraightX of
        /// 100 is cached by Validate as 1.0 and passed on to MaskVignette.
        /// </summary>
        [Sort(23, 3), DefaultValue(0f)]
        [MinMax(Single.MinValue, Single.MaxValue, 0.1f)]
        [Percentage]
        public float StraightX { get { return _StraightX.Value; } set { _StraightX.SetValue(value); } }

        [Sort(24, 3), DefaultValue(0f)]
        [MinMax(Single.MinValue, Single.MaxValue, 0.1f)]
        [Percentage]
        public float StraightY { get { return _StraightY.Value; } set { _StraightY.SetValue(value); } }

        [Sort(31, 4), DefaultValue(true)]
        public bool AspectStretch { get { return _AspectStretch.Value; } set { _AspectStretch.SetValue(value); } }

        [Sort(32, 4), DefaultValue(0f)]
        [MinMax(Single.MinValue, Single.MaxValue, 0.01f)]
        public float Aspect { get { return _Aspect.Value; } set { _Aspect.SetValue(value); } }

        
        #endregion

        public PgIppMaskVignette(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();

            _Radius = new VSingle(BGroup.A, Component, 0.75f);
            _Fuzz = new VSingle(BGroup.A, Component, 0.25f);
            _Gamma = new VSingle(BGroup.A, Component, 1.5f);
            _CenterX = new VSingle(BGroup.A, Component, 0.0f);
            _CenterY = new VSingle(BGroup.A, Component, 0.0f);
            _StraightX = new VSingle(BGroup.A, Component, 0.0f);
            _StraightY = new VSingle(BGroup.A, Component, 0.0f);
            _AspectStretch = new VBoolean(BGroup.A, Component, true);
            _Aspect = new VSingle(BGroup.A, Component, 0.0f);
            _Invert = new VBoolean(BGroup.A, Component, false);
            _Amount = new VSingle(BGroup.A, Component, 100.0f);
        }

        /// <summary>
        /// Writes version 2 and then the members in the order Deserialize reads them.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(2);
            serializer.Write(_Radius);
            serializer.Write(_Fuzz);
            serializer.Write(_Gamma);
            serializer.Write(_CenterX);
            serializer.Write(_CenterY);
            serializer.Write(_StraightX);
            serializer.Write(_StraightY);
            serializer.Write(_AspectStretch);
            serializer.Write(_Aspect);
            serializer.Write(_Invert);
            serializer.Write(_Amount);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            // Version 1 data carries one extra object ahead of Radius. It is read and dropped so
            // the reads that follow line up with the members.
            var v = deserializer.ReadVersion(2);
            if (v == 1)
                deserializer.ReadObject();

            _Radius = (VSingle)deserializer.ReadObject();
            _Fuzz = (VSingle)deserializer.ReadObject();
            _Gamma = (VSingle)deserializer.ReadObject();
            _CenterX = (VSingle)deserializer.ReadObject();
            _CenterY = (VSingle)deserializer.ReadObject();
            _StraightX = (VSingle)deserializer.ReadObject();
            _StraightY = (VSingle)deserializer.ReadObject();
            _AspectStretch = (VBoolean)deserializer.ReadObject();
            _Aspect = (VSingle)deserializer.ReadObject();
            _Invert = (VBoolean)deserializer.ReadObject();
            _Amount = (VSingle)deserializer.ReadObject();
        }

        /// <summary>
        /// Cached copies of the settings, refreshed only by Validate when group A is flagged, with
        /// percentages already divided by 100. Until Validate has run they hold zero and false.
        /// </summary>
        float radius, fuzz, gamma, centerX, centerY, straightX, straightY, aspect, amount;
        bool aspectStretch, invert;

        /// <summary>
        /// Copies only when BGroup.A is among the flagged groups, the group every member here was
        /// created in. For example, a CenterX of 50 is cached as 0.5 and an Amount of 100 as 1.0,
        /// while Radius, Fuzz, Gamma and Aspect are copied unchanged.
        /// </summary>
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            if (groups.HasFlag(BGroup.A))
            {
                radius = Radius;
                fuzz = Fuzz;
                gamma = Gamma;
                centerX = CenterX / 100;
                centerY = CenterY / 100;
                straightX = StraightX / 100;
                straightY = StraightY / 100;
                aspectStretch = AspectStretch;
                aspect = Aspect;
                invert = Invert;
                amount = Amount / 100;
            }
        }


        /// <summary>
        /// Uses the cached fields rather than the properties, so a property change shows up here
        /// only after Validate has run with group A flagged.
        /// </summary>
        protected override void CreateIPPInternal(IppBuilder bld, LayoutEngine layout, Action prepare)
        {
            var node = bld.NewTail(IppProcessType.BlendMask);

            // The false flag is the one difference from the call in PgIppMaskBorder, which passes
            // true and puts its Border values in the slots used here for the Straight values.
            MaskVignette(node, null, bld, layout,
                false, radius, fuzz, gamma, centerX, centerY, straightX, straightY, aspectStretch, aspect, null );

            bld.Current.MaskInvert(node, invert, amount);
        }

        /// <summary>
        /// Same as CreateIPPInternal, except MaskVignette also receives the group head state and
        /// its optional matrix.
        /// </summary>
        public override void CreateEffectGroupIPP(IppBuilder bld, LayoutEngine layout, IppState groupHead, Matrix33ST? groupHeadMat)
        {
            var node = bld.NewTail(IppProcessType.BlendMask);
            MaskVignette(node, groupHead, bld, layout,
                false, radius, fuzz, gamma, centerX, centerY, straightX, straightY, aspectStretch, aspect, groupHeadMat);
            bld.Current.MaskInvert(node, invert, amount);
        }

        #region UI

        public override IMember DefaultEditMember { get { return null; } }

        public override Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            return classIconProvider.GetClassIcon(typeof(PgIppMaskVignette));
        }
       
        #endregion

        #region Presets

        /// <summary>
        /// Presets set values through the properties, and the cached fields follow only after the
        /// next Validate. None of the presets sets CenterX, CenterY or Amount, so those keep their
        /// current values.
        /// </summary>
        internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[] 
        {
            new PropertyGroupPreset<PgIppMaskVignette>(
                "Default", (pg) => 
                {
                    pg.Invert = true;
                    pg.Radius = 0.75f; pg.Fuzz = 0.25f; pg.Gamma = 1.5f;
                    pg.StraightX = 0f; pg.StraightY = 0f;
                    pg.AspectStretch = true; pg.Aspect = 0;

                }),
            new PropertyGroupPreset<PgIppMaskVignette>(
                "Horizontal", (pg) => 
                {
                    pg.Invert = true;
                    // Horizontal and Vertical differ only in which Straight value is 100. Both use
                    // a Radius of 0.96 and a Fuzz of 0.04, against 0.75 and 0.25 in Default.
                    pg.Radius = 0.96f; pg.Fuzz = 0.04f; pg.Gamma = 1.5f;
                    pg.StraightX = 100f; pg.StraightY = 0f;
                    pg.AspectStretch = true; pg.Aspect = 0;
                }),
            new PropertyGroupPreset<PgIppMaskVignette>(
                "Vertical", (pg) => 
                {
                    pg.Invert = true;
                    pg.Radius = 0.96f; pg.Fuzz = 0.04f; pg.Gamma = 1.5f;
                    pg.StraightX = 0f; pg.StraightY = 100f;
                    pg.AspectStretch = true; pg.Aspect = 0;
                }),
        };

        #endregion
    }
}
