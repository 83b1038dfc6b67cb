/*
 * Turns a set of user-editable kaleidoscope settings into one UV-remapping step of an
 * image-processing pipeline. CreateMembers builds one value holder per setting, and the public
 * properties read and write through those holders. Serialize and Deserialize save and restore them
 * in one fixed order after a version marker. When Amount is above zero, CreateIPPInternal folds
 * aspect, scale and center into an offset/scale pair. It then appends a UvKaleidoscope tail to the
 * builder and fills it with those values and the remaining settings.
 */
namespace Zalrafen.Kernel.Layers
{
    using System;
    using System.Collections.Generic;
    using Zalrafen.Kernel;
    using Zalrafen.Kernel.CModel;
    using Zalrafen.Kernel.Engine;
    using Zalrafen.Kernel.Engine.ShPixel;
    using Zalrafen.Kernel.IO;
   
    /// <summary>
    /// Generated snippet class PgIppUvKaleidoscope
    /// </summary>
    [MetaData()]
    public class PgIppUvKaleidoscope : PgIppEffect
    {
        // public members

        /// <summary>
        /// Get the static name of the layer type (explicitly defined as attribute or derived automatically).
        /// </summary>
        public override string StaticName
        {
            get
            {
                return DN;
            }
        }

        /// <summary>
        /// Display name
        /// </summary>
        public override string DisplayName
        {
            get
            {
                return "";
            }
        }

        public override PgIppEffect.EffectFlag EffectFlags
        {
            get
            {
                // Both flags are combined with bitwise OR, so this layer always reports the two of
                // them together.
                return PgIppEffect.EffectFlag.BreaksWithMargin | PgIppEffect.EffectFlag.NoCluster;
            }
        }

        #region Properties
                
        /// <summary>
        /// Percentage from 0 to 100. CreateIPPInternal divides it by 100 before passing it on, and
        /// a value of 0 makes WantCreateIPP false.
        /// </summary>
        protected VSingle _Amount;
        [SortAttribute(11, 1)]
        [System.ComponentModel.DefaultValue(100f)]
        [MinMax(0f, 100f, 0.1f)]
        [Percentage]
        public float Amount
        {
            get { return _Amount.Value; }
            set { _Amount.SetValue(value); }
        }

        /// <summary>
        /// Percentage of half the source scale. In CreateIPPInternal, a CenterX of 100 moves the
        /// offset by an extra 0.5 times ScalingSourceX.
        /// </summary>
        protected VSingle _CenterX;
        [SortAttribute(21, 2)]
        [System.ComponentModel.DefaultValue(0f)]
        [MinMax(-float.MaxValue, float.MaxValue, 0.1f)]
        [Percentage]
        public float CenterX
        {
            get { return _CenterX.Value; }
            set { _CenterX.SetValue(value); }
        }

        protected VSingle _CenterY;
        [SortAttribute(22, 2)]
        [System.ComponentModel.DefaultValue(0f)]
        [MinMax(-float.MaxValue, float.MaxValue, 0.1f)]
        [Percentage]
        public float CenterY
        {
            get { return _CenterY.Value; }
            set { _CenterY.SetValue(value); }
        }

        /// <summary>
        /// Multiplied with ScaleAll, and both are treated as percentages. Because the product is a
        /// float divisor, a zero in either gives an infinite source scale rather than an exception.
        /// </summary>
        protected VSingle _ScaleX;
        [SortAttribute(23, 2)]
        [System.ComponentModel.DefaultValue(100f)]
        [MinMax(-float.MaxValue, float.MaxValue, 0.1f)]
        [Percentage]
        public float ScaleX
        {
            get { return _ScaleX.Value; }
            set { _ScaleX.SetValue(value); }
        }

        protected VSingle _ScaleY;
        [SortAttribute(24, 2)]
        [System.ComponentModel.DefaultValue(100f)]
        [MinMax(-float.MaxValue, float.MaxValue, 0.1f)]
        [Percentage]
        public float ScaleY
        {
            get { return _ScaleY.Value; }
            set { _ScaleY.SetValue(value); }
        }

        protected VSingle _ScaleAll;
        [SortAttribute(25, 2)]
        [System.ComponentModel.DefaultValue(100f)]
        [MinMax(-float.MaxValue, float.MaxValue, 0.1f)]
        [Percentage]
        public float ScaleAll
        {
            get { return _ScaleAll.Value; }
            set { _ScaleAll.SetValue(value); }
        }

        /// <summary>
        /// The minimum is 1 and the step is 0.001, so fractional segment counts are accepted. The
        /// value reaches the tail unchanged.
        /// </summary>
        protected VSingle _Segments;
        [SortAttribute(31, 3)]
        [System.ComponentModel.DefaultValue(5f)]
        [MinMax(1f, float.MaxValue, 0.001f)]
        public float Segments
        {
            get { return _Segments.Value; }
            set { _Segments.SetValue(value); }
        }

        protected VSingle _RadialScale;
        [SortAttribute(32, 3)]
        [System.ComponentModel.DefaultValue(1f)]
        [MinMax(-float.MaxValue, float.MaxValue, 0.001f)]
        public float RadialScale
        {
            get { return _RadialScale.Value; }
            set { _RadialScale.SetValue(value); }
        }

        protected VSingle _Bulge;
        [SortAttribute(33, 3)]
        [System.ComponentModel.DefaultValue(0f)]
        [MinMax(-float.MaxValue, float.MaxValue, 0.001f)]
        public float Bulge
        {
            get { return _Bulge.Value; }
            set { _Bulge.SetValue(value); }
        }

        protected VSingle _Rotate;
        [SortAttribute(34, 3)]
        [System.ComponentModel.DefaultValue(0f)]
        [MinMax(-float.MaxValue, float.MaxValue, 0.001f)]
        public float Rotate
        {
            get { return _Rotate.Value; }
            set { _Rotate.SetValue(value); }
        }

        protected VSingle _RotateInSegment;
        [SortAttribute(35, 3)]
        [System.ComponentModel.DefaultValue(0f)]
        [MinMax(-float.MaxValue, float.MaxValue, 0.001f)]
        public float RotateInSegment
        {
            get { return _RotateInSegment.Value; }
            set { _RotateInSegment.SetValue(value); }
        }

        protected VSingle _Swirl;
        [SortAttribute(36, 3)]
        [System.ComponentModel.DefaultValue(0f)]
        [MinMax(-float.MaxValue, float.MaxValue, 0.001f)]
        public float Swirl
        {
            get { return _Swirl.Value; }
            set { _Swirl.SetValue(value); }
        }

        protected VSingle _ScrollX;
        [SortAttribute(37, 3)]
        [System.ComponentModel.DefaultValue(0f)]
        [MinMax(-float.MaxValue, float.MaxValue, 0.001f)]
        public float ScrollX
        {
            get { return _ScrollX.Value; }
            set { _ScrollX.SetValue(value); }
        }

        /// <summary>
        /// This is the only scroll axis with a non-zero default. Together with ScrollX it is packed
        /// into a single Vector2 before being passed on.
        /// </summary>
        protected VSingle _ScrollY;
        [SortAttribute(38, 3)]
        [System.ComponentModel.DefaultValue(0.5f)]
        [MinMax(-float.MaxValue, float.MaxValue, 0.001f)]
        public float ScrollY
        {
            get { return _ScrollY.Value; }
            set { _ScrollY.SetValue(value); }
        }

        /// <summary>
        /// Passed as the final flag to TailUvKaleidoscope. PerspectiveAdjust is passed alongside it
        /// as a separate value either way.
        /// </summary>
        protected VBoolean _Perspective;
        [SortAttribute(41, 4)]
        [System.ComponentModel.DefaultValue(false)]
        public bool Perspective
        {
            get { return _Perspective.Value; }
            set { _Perspective.SetValue(value); }
        }

        protected VSingle _PerspectiveAdjust;
        [SortAttribute(42, 4)]
        [System.ComponentModel.DefaultValue(0.2f)]
        [MinMax(-float.MaxValue, float.MaxValue, 0.001f)]
        public float PerspectiveAdjust
        {
            get { return _PerspectiveAdjust.Value; }
            set { _PerspectiveAdjust.SetValue(value); }
        }

        /// <summary>
        /// When false, the horizontal aspect factor is also multiplied by the layout's
        /// displayAspectWithPixel. When true, only the Aspect exponent shapes it.
        /// </summary>
        protected VBoolean _AspectStretch;
        [SortAttribute(43, 4)]
        [System.ComponentModel.DefaultValue(false)]
        public bool AspectStretch
        {
            get { return _AspectStretch.Value; }
            set { _AspectStretch.SetValue(value); }
        }

        /// <summary>
        /// Used as an exponent of 1.4142135. An Aspect of 2 gives a factor of about 2, which
        /// doubles the horizontal term and halves the vertical one.
        /// </summary>
        protected VSingle _Aspect;
        [SortAttribute(44, 4)]
        [System.ComponentModel.DefaultValue(0f)]
        [MinMax(-float.MaxValue, float.MaxValue, 0.001f)]
        public float Aspect
        {
            get { return _Aspect.Value; }
            set { _Aspect.SetValue(value); }
        }
        #endregion

        /// <summary>
        /// Layer constructor
        /// </summary>
        /// <param name="groupProperty">Naming group the layer belongs to</param>
        /// <param name="preset">Preset to use to create the layer</param>
        public PgIppUvKaleidoscope(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        /// <summary>
        /// The base members are created first, then one holder per setting in group A. Each initial
        /// value here must match the property's DefaultValue attribute, or fresh layers will
        /// disagree with what the UI treats as default.
        /// </summary>
        protected override void CreateMembers()
        {
            base.CreateMembers();
            

            _AspectStretch = new VBoolean(BGroup.A, Component, false);
            _Perspective = new VBoolean(BGroup.A, Component, false);
            _Amount = new VSingle(BGroup.A, Component, 100f);
            _CenterX = new VSingle(BGroup.A, Component, 0f);
            _CenterY = new VSingle(BGroup.A, Component, 0f);
            _ScaleX = new VSingle(BGroup.A, Component, 100f);
            _ScaleY = new VSingle(BGroup.A, Component, 100f);
            _ScaleAll = new VSingle(BGroup.A, Component, 100f);
            _Segments = new VSingle(BGroup.A, Component, 5f);
            _RadialScale = new VSingle(BGroup.A, Component, 1f);
            _Bulge = new VSingle(BGroup.A, Component, 0f);
            _Rotate = new VSingle(BGroup.A, Component, 0f);
            _RotateInSegment = new VSingle(BGroup.A, Component, 0f);
            _Swirl = new VSingle(BGroup.A, Component, 0f);
            _ScrollX = new VSingle(BGroup.A, Component, 0f);
            _ScrollY = new VSingle(BGroup.A, Component, 0.5f);
            _PerspectiveAdjust = new VSingle(BGroup.A, Component, 0.2f);
            _Aspect = new VSingle(BGroup.A, Component, 0f);
        }

        /// <summary>
        /// Writes the base state first, then version 1, then each holder in a fixed order.
        /// Deserialize reads them back positionally, so adding, removing or reordering a write
        /// changes the stored layout.
        /// </summary>
        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            
            serializer.Write(_AspectStretch);
            serializer.Write(_Perspective);
            serializer.Write(_Amount);
            serializer.Write(_CenterX);
            serializer.Write(_CenterY);
            serializer.Write(_ScaleX);
            serializer.Write(_ScaleY);
            serializer.Write(_ScaleAll);
            serializer.Write(_Segments);
            serializer.Write(_RadialScale);
            serializer.Write(_Bulge);
            serializer.Write(_Rotate);
            serializer.Write(_RotateInSegment);
            serializer.Write(_Swirl);
            serializer.Write(_ScrollX);
            serializer.Write(_ScrollY);
            serializer.Write(_PerspectiveAdjust);
            serializer.Write(_Aspect);
        }

        /// <summary>
        /// Reads mirror Serialize one to one: the same order, the same version and a cast to the
        /// matching holder type. A mismatch assigns the wrong holder or fails the cast.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context); 
            deserializer.ReadVersion(1);
            
            _AspectStretch = (VBoolean)deserializer.ReadObject();
            _Perspective = (VBoolean)deserializer.ReadObject();
            _Amount = (VSingle)deserializer.ReadObject();
            _CenterX = (VSingle)deserializer.ReadObject();
            _CenterY = (VSingle)deserializer.ReadObject();
            _ScaleX = (VSingle)deserializer.ReadObject();
            _ScaleY = (VSingle)deserializer.ReadObject();
            _ScaleAll = (VSingle)deserializer.ReadObject();
            _Segments = (VSingle)deserializer.ReadObject();
            _RadialScale = (VSingle)deserializer.ReadObject();
            _Bulge = (VSingle)deserializer.ReadObject();
            _Rotate = (VSingle)deserializer.ReadObject();
            _RotateInSegment = (VSingle)deserializer.ReadObject();
            _Swirl = (VSingle)deserializer.ReadObject();
            _ScrollX = (VSingle)deserializer.ReadObject();
            _ScrollY = (VSingle)deserializer.ReadObject();
            _PerspectiveAdjust = (VSingle)deserializer.ReadObject();
            _Aspect = (VSingle)deserializer.ReadObject();
        }

        /// <summary>
        /// Amount is the only gate here. At 0 this property is false, and every other setting is
        /// ignored for pipeline creation.
        /// </summary>
        protected override bool WantCreateIPP
        {
            get
            {
                return Amount > 0;
            }
        }

        protected override void CreateIPPInternal(IppBuilder bld, LayoutEngine layout, Action prepare)
        {

            // SA scales the two axes in opposite directions. With Aspect 0, SA is 1, so ASX and
            // ASY both start at 1 before any display aspect is applied.
            float SA = Misc.Pow(1.4142135f, Aspect);
            float ASX = 1.0f * SA;
            float ASY = 1.0f / SA;

            if (!AspectStretch)
                ASX *= layout.displayAspectWithPixel;

            // ScaleX times ScaleAll over 10000 turns two percentages into a factor, and 0.5 halves
            // it. With both at 100 the divisor is 0.5, so ScalingSourceX is 2×ASX. With ScaleAll
            // at 200 the divisor becomes 1, so a larger scale means a smaller source step.
            var ScalingSourceX = ASX / (ScaleX * ScaleAll / (100f * 100f) * 0.5f);
            var ScalingSourceY = ASY / (ScaleY * ScaleAll / (100f * 100f) * 0.5f);

            // The base offset is minus half the source scale, and the center adds 0.005×Center of
            // it. With ScalingSourceX 2 and CenterX 0, OffsetX is −1. With CenterX 100, it is −1 −
            // 100×0.005×2 = −2.
            var OffsetX = ScalingSourceX * -0.5f - CenterX * (0.5f * 0.01f) * ScalingSourceX;
            var OffsetY = ScalingSourceY * -0.5f - CenterY * (0.5f * 0.01f) * ScalingSourceY;

            Vector2 scroll = new Vector2(ScrollX, ScrollY);

            // Sizes the new tail to the layout's render rectangle and margin, with a bilinear
            // border sampler and clamping. The returned paramID identifies this tail in the call
            // below.
            int paramID = bld.NewUvTail(IppProcessType.UvKaleidoscope, layout.renderRect.SizeX, layout.renderRect.SizeY, layout.margin, false, IppSamplerType.BilinearBorder_0, doClamp: true);
            // Arguments are positional, so their order must match TailUvKaleidoscope's parameter
            // list. Only Amount is rescaled, from 0–100 to 0–1, and the other settings pass
            // through as stored.
            bld.Current.TailUvKaleidoscope(
                paramID,
                new Vector2(OffsetX, OffsetY),
                new Vector2(ScalingSourceX, ScalingSourceY),
                RadialScale,
                Rotate,
                Bulge,
                RotateInSegment,
                scroll,
                Amount / 100f,
                PerspectiveAdjust,
                Swirl,
                Segments,
                Perspective);
        }

        // presets
        internal static readonly System.Collections.Generic.IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[]    
            { 
                
            };
    }
}
