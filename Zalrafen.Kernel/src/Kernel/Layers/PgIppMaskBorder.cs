/*
 * Defines a mask whose eleven settings live in value members of group A, with each public property
 * reading and writing its member. CreateMembers builds the members with starting values. Serialize
 * and Deserialize move them in one fixed order behind a version tag. Both IPP methods append a
 * BlendMask tail node, fill it through the inherited MaskVignette with its flag set to true, and
 * then apply MaskInvert to the same node. Settings kept in percent are divided by 100 before they
 * reach the pipeline.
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
    public class PgIppMaskBorder : PgIppBaseMask
    {
        #region Properties

        /// <summary>
        /// Backing members for the properties below. They are created in CreateMembers and replaced
        /// by the objects read in Deserialize, so a property always reads whichever instance is
        /// current.
        /// </summary>
        protected VSingle _Amount;
        protected VBoolean _Invert;
        protected VSingle _Radius;
        protected VSingle _Fuzz;
        protected VSingle _Gamma;
        protected VSingle _CenterX;
        protected VSingle _CenterY;
        protected VSingle _BorderX;
        protected VSingle _BorderY;
        protected VBoolean _AspectStretch;
        protected VSingle _Aspect;

        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return ""; } }
        public override PgIppEffect.EffectFlag EffectFlags { get { return PgIppEffect.EffectFlag.None; } }


        /// <summary>
        /// Amount is kept in percent, and both IPP methods pass Amount / 100 to MaskInvert, so 100
        /// becomes 1.0 and 25 becomes 0.25.
        /// </summary>
        [Sort(10, 1), DefaultValue(100.0f)]
        [MinMax(0.0f, 100.0f, 0.1f)]
        [Percentage]
        public float Amount { get { return _Amount.Value; } set { _Amount.SetValue(value); } }


        [Sort(11, 1), DefaultValue(true)]
        public bool Invert { get { return _Invert.Value; } set { _Invert.SetValue(value); } }

        /// <summary>
        /// Radius, Fuzz and Gamma go to MaskVignette unchanged, without the division by 100 applied
        /// to the percentage settings.
        /// </summary>
        [Sort(12, 2), DefaultValue(0.75f)]
        [MinMax(0f, Single.MaxValue, 0.002f)]
        public float Radius { get { return _Radius.Value; } set { _Radius.SetValue(value); } }

        [Sort(13, 2), DefaultValue(0.25f)]
        [MinMax(0f, Single.MaxValue, 0.002f)]
        public float Fuzz { get { return _Fuzz.Value; } set { _Fuzz.SetValue(value); } }

        [Sort(14, 2), DefaultValue(1.5f)]
        [MinMax(0f, Single.MaxValue, 0.002f)]
        public float Gamma { get { return _Gamma.Value; } set { _Gamma.SetValue(value); } }

        /// <summary>
        /// CenterX, CenterY, BorderX and BorderY are stored in percent and reach MaskVignette
        /// divided by 100; a BorderX of 2, as in the "Round 2%" preset, is passed as 0.02.
        /// </summary>
        [Sort(21, 3), DefaultValue(0f)]
        [MinMax(Single.MinValue, Single.MaxValue, 0.1f)]
        [Percentage]
        public float CenterX { get { return _CenterX.Value; } set { _CenterX.SetValue(value); } }

        [Sort(22, 3), DefaultValue(0f)]
        [MinMax(Single.MinValue, Single.MaxValue, 0.1f)]
        [Percentage]
        public float CenterY { get { return _CenterY.Value; } set { _CenterY.SetValue(value); } }

        [Sort(23, 3), DefaultValue(0f)]
        [MinMax(Single.MinValue, Single.MaxValue, 0.1f)]
        [Percentage]
        public float BorderX { get { return _BorderX.Value; } set { _BorderX.SetValue(value); } }

        [Sort(24, 3), DefaultValue(0f)]
        [MinMax(Single.MinValue, Single.MaxValue, 0.1f)]
        [Percentage]
        public float BorderY { get { return _BorderY.Value; } set { _BorderY.SetValue(value); } }

        [Sort(31, 4), DefaultValue(false)]
        public bool AspectStretch { get { return _AspectStretch.Value; } set { _AspectStretch.SetValue(value); } }

        /// <summary>
        /// Aspect is passed to MaskVignette as it is, right after AspectStretch.
        /// </summary>
        [Sort(32, 4), DefaultValue(0f)]
        [MinMax(Single.MinValue, Single.MaxValue, 0.01f)]
        public float Aspect { get { return _Aspect.Value; } set { _Aspect.SetValue(value); } }


        #endregion

        public PgIppMaskBorder(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        /// <summary>
        /// Calls the base first, then builds every member in group A with its starting value. The
        /// order of the lines here is free, unlike in Serialize and Deserialize.
        /// </summary>
        protected override void CreateMembers()
        {
            base.CreateMembers();

            _Radius = new VSingle(BGroup.A, Component, 0.75f);
            _Fuzz = new VSingle(BGroup.A, Component, 0.25f);
            _Gamma = new VSingle(BGroup.A, Component, 1.5f);
            _CenterX = new VSingle(BGroup.A, Component, 0.0f);
            _CenterY = new VSingle(BGroup.A, Component, 0.0f);
            _BorderX = new VSingle(BGroup.A, Component, 0.0f);
            _BorderY = new VSingle(BGroup.A, Component, 0.0f);
            _AspectStretch = new VBoolean(BGroup.A, Component, true);
            _Aspect = new VSingle(BGroup.A, Component, 0.0f);
            _Invert = new VBoolean(BGroup.A, Component, false);
            _Amount = new VSingle(BGroup.A, Component, 100.0f);
        }

        /// <summary>
        /// Writes the base state, then version 1, then the eleven members. Deserialize reads them
        /// back by position, so adding, removing or reordering a member here needs the same change
        /// there.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);
            serializer.Write(_Radius);
            serializer.Write(_Fuzz);
            serializer.Write(_Gamma);
            serializer.Write(_CenterX);
            serializer.Write(_CenterY);
            serializer.Write(_BorderX);
            serializer.Write(_BorderY);
            serializer.Write(_AspectStretch);
            serializer.Write(_Aspect);
            serializer.Write(_Invert);
            serializer.Write(_Amount);
        }

        /// <summary>
        /// Reads in exactly the order Serialize wrote. Each ReadObject result is cast to its
        /// member's type, so a shifted order either fails at a cast or puts a value into the wrong
        /// setting.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            var v = deserializer.ReadVersion(1);

            _Radius = (VSingle)deserializer.ReadObject();
            _Fuzz = (VSingle)deserializer.ReadObject();
            _Gamma = (VSingle)deserializer.ReadObject();
            _CenterX = (VSingle)deserializer.ReadObject();
            _CenterY = (VSingle)deserializer.ReadObject();
            _BorderX = (VSingle)deserializer.ReadObject();
            _BorderY = (VSingle)deserializer.ReadObject();
            _AspectStretch = (VBoolean)deserializer.ReadObject();
            _Aspect = (VSingle)deserializer.ReadObject();
            _Invert = (VBoolean)deserializer.ReadObject();
            _Amount = (VSingle)deserializer.ReadObject();
        }

        /// <summary>
        /// Builds the mask for a layer outside an effect group. A new BlendMask tail node is
        /// created and filled by MaskVignette with no group head and no head matrix. MaskInvert on
        /// the builder's current state then applies Invert and the Amount fraction to that node.
        /// </summary>
        protected override void CreateIPPInternal(IppBuilder bld, LayoutEngine layout, Action prepare)
        {
            var node = bld.NewTail(IppProcessType.BlendMask);

            // The true flag sets this call apart from PgIppMaskVignette, which passes false with
            // the same argument layout; the Border values take the slots where the vignette passes
            // its Straight values.
            MaskVignette(node, null, bld, layout,
                true, Radius, Fuzz, Gamma, CenterX / 100, CenterY / 100, BorderX / 100, BorderY / 100, AspectStretch, Aspect, null);

            bld.Current.MaskInvert(node, Invert, Amount / 100);
        }

        /// <summary>
        /// Same steps as CreateIPPInternal, but the group head state and its optional matrix are
        /// passed on to MaskVignette instead of null.
        /// </summary>
        public override void CreateEffectGroupIPP(IppBuilder bld, LayoutEngine layout, IppState groupHead, Matrix33ST? groupHeadMat)
        {
            var node = bld.NewTail(IppProcessType.BlendMask);

            MaskVignette(node, groupHead, bld, layout, 
                true, Radius, Fuzz, Gamma, CenterX / 100, CenterY / 100, BorderX/100, BorderY/100, AspectStretch, Aspect, groupHeadMat);

            bld.Current.MaskInvert(node, Invert, Amount / 100);
        }

        #region UI

        public override IMember DefaultEditMember { get { return null; } }

        public override Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            return classIconProvider.GetClassIcon(typeof(PgIppMaskBorder));
        }

        #endregion

        #region Presets

        /// <summary>
        /// Each preset runs its lambda on an instance to set values. None of them sets CenterX,
        /// CenterY or Amount, so those keep their current values when a preset is applied.
        /// </summary>
        internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[] 
        {
            new PropertyGroupPreset<PgIppMaskBorder>(
                "Default", (pg) => 
                {
                    pg.Invert = true;
                    pg.Radius = 0.75f; pg.Fuzz = 0.25f; pg.Gamma = 1.5f;
                    pg.BorderX = 0f; pg.BorderY = 0f;
                    pg.AspectStretch = false; pg.Aspect = 0;

                }),
            new PropertyGroupPreset<PgIppMaskBorder>(
                "Round 2%", (pg) => 
                {
                    pg.Invert = true;
                    pg.Radius = 0.10f; pg.Fuzz = 0.02f; pg.Gamma = 2f;
                    pg.BorderX = 2f; pg.BorderY = 2f;
                    pg.AspectStretch = false; pg.Aspect = 0;
                }),
            new PropertyGroupPreset<PgIppMaskBorder>(
                "Square 2%", (pg) => 
                {
                    pg.Invert = true;
                    // Compared with "Round 2%", only Radius and Fuzz differ, both set to zero
                    // here, while Gamma and the 2 percent borders are the same.
                    pg.Radius = 0.00f; pg.Fuzz = 0.00f; pg.Gamma = 2f;
                    pg.BorderX = 2f; pg.BorderY = 2f;
                    pg.AspectStretch = false; pg.Aspect = 0;
                })
        };

        #endregion
    }
}
