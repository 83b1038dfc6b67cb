/*
 * Defines a mask that, inside an effect group, takes the output built so far and blends it onto a
 * new state fed by the group head, using a chosen blend mode and opacity. Setting ShowEffect skips
 * that step. Outside an effect group it adds nothing, because CreateIPPInternal is empty. Its
 * three settings are value members of group A, built in CreateMembers and written and read in one
 * fixed order behind version 1.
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
using Zalrafen.Kernel.Engine.Layout;

namespace Zalrafen.Kernel.Layers
{
    [MetaData]
    public class PgIppMaskSelf : PgIppBaseMask
    {
        #region Properties

        protected VInt32 _Mode;
        protected VSingle _Opacity;
        protected VBoolean _ShowEffect;

        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return ""; } }
        public override PgIppEffect.EffectFlag EffectFlags { get { return PgIppEffect.EffectFlag.None; } }

        [Sort(10, 1), DefaultValue(LayerBlending.BlendModes.Normal)]
        public LayerBlending.BlendModes  Mode { get { return (LayerBlending.BlendModes)_Mode.Value; } set { _Mode.SetValue((int)value); } }


        /// <summary>
        /// Kept in percent and divided by 100 before blending, so an Opacity of 75 becomes 0.75.
        /// </summary>
        [Sort(11, 1), DefaultValue(100.0f)]
        [MinMax(0.0f, 100.0f, 0.1f)]
        [Percentage]
        public float Opacity { get { return _Opacity.Value; } set { _Opacity.SetValue(value); } }

        
        /// <summary>
        /// When true, CreateEffectGroupIPP adds no states or nodes.
        /// </summary>
        [Sort(12, 1), DefaultValue(false)]
        public bool ShowEffect { get { return _ShowEffect.Value; } set { _ShowEffect.SetValue(value); } }

        #endregion

        public PgIppMaskSelf(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();

            _Mode = new VInt32(BGroup.A, Component, 0);
            _Opacity = new VSingle(BGroup.A, Component, 100.0f);
            _ShowEffect = new VBoolean(BGroup.A, Component, false);
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Base state first, then version 1, then Mode, Opacity and ShowEffect; Deserialize
            // reads these back in the same positions.
            serializer.WriteVersion(1);
            serializer.Write(_Mode);
            serializer.Write(_Opacity);
            serializer.Write(_ShowEffect);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            var v = deserializer.ReadVersion(1);

            _Mode = (VInt32)deserializer.ReadObject();
            _Opacity = (VSingle)deserializer.ReadObject();
            _ShowEffect = (VBoolean)deserializer.ReadObject();
        }

        protected override void CreateIPPInternal(IppBuilder bld, LayoutEngine layout, Action prepare)
        {
            // Nothing to do here...
        }

        public override void CreateEffectGroupIPP(IppBuilder bld, LayoutEngine layout, IppState groupHead, Matrix33ST? groupHeadMat)
        {
            if (!ShowEffect)
            {
                int layerNode = -1;
                float opacity = Opacity / 100;

                // Seal closes the current state, which is captured as eff before NewState. After
                // NewState, bld.Current refers to the new state, so capturing it later would make
                // the blend use the new state as its own source.
                bld.Seal();
                var eff = bld.Current;

                bld.NewState();

                bld.Current.ModeBlit();
                bld.Current.HeadDefault();

                // The new state reads the group head as its input and outputs at the size of the
                // layout's render rectangle.
                bld.Current.HeadInput(groupHead);
                bld.Current.OutputSizeAbs(layout.renderRect.SizeX, layout.renderRect.SizeY);

                layerNode = bld.NewTail(IppProcessType.Blend);
                // The captured state eff is blended in at the fractional opacity with linear
                // sampling, using the mode returned by LayerBlending.ConvertBlendMode with false
                // as its second argument.
                bld.Current.TailBlend(layerNode, eff, LayerBlending.ConvertBlendMode(Mode, false), opacity, Zalrafen.Kernel.Engine.IppSamplerType.Linear, false, false);
            }
        }

        #region UI

        public override IMember DefaultEditMember { get { return null; } }

        public override Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            return classIconProvider.GetClassIcon(typeof(PgIppMaskSelf));
        }

        #endregion

        #region Presets

        /// <summary>
        /// No presets are offered for this mask.
        /// </summary>
        internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[] { };

        #endregion
    }
}
