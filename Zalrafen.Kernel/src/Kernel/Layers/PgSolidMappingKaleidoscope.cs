/*
 * Exposes kaleidoscope-mapping settings as editable, serializable values and turns them into one
 * kaleidoscope UV pass when the image pipeline is built. Each public property reads and writes a
 * backing VSingle or VBoolean that CreateMembers creates. Deserialize later replaces those backing
 * objects with the ones read from the stream. CreateMappingIPP combines the current property
 * values with the layout's display aspect, render size and margin to derive a UV scale and offset.
 * It then registers a new UV tail on the builder and fills it with the kaleidoscope parameters.
 * Serialize and Deserialize must visit the fields in the same order.
 */
using System.Runtime.Serialization;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using System.ComponentModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Engine;

namespace Zalrafen.Kernel.Layers
{
    [MetaData]
    public class PgSolidMappingKaleidoscope : PgSolidMappingBase
    {
        override public string StaticName { get { return DN; } }
        /// <summary>
        /// Always an empty string, unlike the size mappings whose display name shows their
        /// underscan value.
        /// </summary>
        public override string DisplayName { get { return ""; } }

        /// <summary>
        /// Stored as 0..100 per its MinMax attribute; CreateMappingIPP divides it by 100, so the
        /// pass receives 0..1 and the default 100 becomes 1.
        /// </summary>
        protected VSingle _Amount;
        [Sort(11, 1)]
        [DefaultValue(100f)]
        [MinMax(0f, 100f, 0.1f)]
        [Percentage]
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
        /// Percent offset of the centre. CreateMappingIPP multiplies it by 0.005 and by scale.x, so
        /// a value of 100 moves the offset by half of scale.x.
        /// </summary>
        protected VSingle _CenterX;
        [Sort(21, 2)]
        [DefaultValue(0f)]
        [MinMax(float.MinValue, float.MaxValue, 0.1f)]
        [Percentage]
        public float CenterX
        {
            get
            {
                return _CenterX.Value;
            }

            set
            {
                _CenterX.SetValue(value);
            }
        }
        /// <summary>
        /// Same as CenterX on the vertical axis, using scale.y.
        /// </summary>
        protected VSingle _CenterY;
        [Sort(22, 2)]
        [DefaultValue(0f)]
        [MinMax(float.MinValue, float.MaxValue, 0.1f)]
        [Percentage]
        public float CenterY
        {
            get
            {
                return _CenterY.Value;
            }

            set
            {
                _CenterY.SetValue(value);
            }
        }
        /// <summary>
        /// Percent, combined with ScaleAll as ScaleX * ScaleAll / 10000, so the defaults 100 and
        /// 100 give a factor of 1.
        /// </summary>
        protected VSingle _ScaleX;
        [Sort(23, 2)]
        [DefaultValue(100f)]
        [MinMax(float.MinValue, float.MaxValue, 0.1f)]
        [Percentage]
        public float ScaleX
        {
            get
            {
                return _ScaleX.Value;
            }

            set
            {
                _ScaleX.SetValue(value);
            }
        }
        protected VSingle _ScaleY;
        [Sort(24, 2)]
        [DefaultValue(100f)]
        [MinMax(float.MinValue, float.MaxValue, 0.1f)]
        [Percentage]
        public float ScaleY
        {
            get
            {
                return _ScaleY.Value;
            }

            set
            {
                _ScaleY.SetValue(value);
            }
        }
        /// <summary>
        /// Multiplies both axis scales and sits in the divisor of CreateMappingIPP, so lowering it
        /// from 100 to 50 doubles both UV scale components.
        /// </summary>
        protected VSingle _ScaleAll;
        [Sort(25, 2)]
        [DefaultValue(100f)]
        [MinMax(float.MinValue, float.MaxValue, 0.1f)]
        [Percentage]
        public float ScaleAll
        {
            get
            {
                return _ScaleAll.Value;
            }

            set
            {
                _ScaleAll.SetValue(value);
            }
        }


        /// <summary>
        /// A float with an editor lower bound of 1, passed unchanged to the kaleidoscope pass.
        /// </summary>
        protected VSingle _Segments;
        [Sort(31, 3)]
        [DefaultValue(5f)]
        [MinMax(1f, float.MaxValue)]
        public float Segments
        {
            get
            {
                return _Segments.Value;
            }

            set
            {
                _Segments.SetValue(value);
            }
        }

        protected VSingle _RadialScale;
        [Sort(32, 3)]
        [DefaultValue(1f)]
        [MinMax(float.MinValue, float.MaxValue)]
        public float RadialScale
        {
            get
            {
                return _RadialScale.Value;
            }

            set
            {
                _RadialScale.SetValue(value);
            }
        }

        protected VSingle _Bulge;
        [Sort(33, 3)]
        [DefaultValue(0f)]
        [MinMax(float.MinValue, float.MaxValue)]
        public float Bulge
        {
            get
            {
                return _Bulge.Value;
            }

            set
            {
                _Bulge.SetValue(value);
            }
        }
        protected VSingle _Rotate;
        [Sort(34, 3)]
        [DefaultValue(0f)]
        [MinMax(float.MinValue, float.MaxValue)]
        public float Rotate
        {
            get
            {
                return _Rotate.Value;
            }

            set
            {
                _Rotate.SetValue(value);
            }
        }
        protected VSingle _RotateInSegment;
        [Sort(35, 3)]
        [DefaultValue(0f)]
        [MinMax(float.MinValue, float.MaxValue)]
        public float RotateInSegment
        {
            get
            {
                return _RotateInSegment.Value;
            }

            set
            {
                _RotateInSegment.SetValue(value);
            }
        }
        protected VSingle _Swirl;
        [Sort(36, 3)]
        [DefaultValue(0f)]
        [MinMax(float.MinValue, float.MaxValue)]
        public float Swirl
        {
            get
            {
                return _Swirl.Value;
            }

            set
            {
                _Swirl.SetValue(value);
            }
        }

        protected VSingle _ScrollX;
        [Sort(37, 3)]
        [DefaultValue(0f)]
        [MinMax(float.MinValue, float.MaxValue)]
        public float ScrollX
        {
            get
            {
                return _ScrollX.Value;
            }

            set
            {
                _ScrollX.SetValue(value);
            }
        }
        /// <summary>
        /// Defaults to 0.5 while ScrollX defaults to 0; both are packed into one Vector2 for the
        /// pass.
        /// </summary>
        protected VSingle _ScrollY;
        [Sort(38, 3)]
        [DefaultValue(0.5f)]
        [MinMax(float.MinValue, float.MaxValue)]
        public float ScrollY
        {
            get
            {
                return _ScrollY.Value;
            }

            set
            {
                _ScrollY.SetValue(value);
            }
        }

        /// <summary>
        /// Passed to the pass together with PerspectiveAdjust; neither value enters the scale or
        /// offset calculations here.
        /// </summary>
        protected VBoolean _Perspective;
        [Sort(41, 4)]
        [DefaultValue(false)]
        public bool Perspective
        {
            get
            {
                return _Perspective.Value;
            }

            set
            {
                _Perspective.SetValue(value);
            }
        }

        protected VSingle _PerspectiveAdjust;
        [Sort(42, 4)]
        [DefaultValue(0.2f)]
        [MinMax(float.MinValue, float.MaxValue)]
        public float PerspectiveAdjust
        {
            get
            {
                return _PerspectiveAdjust.Value;
            }

            set
            {
                _PerspectiveAdjust.SetValue(value);
            }
        }
        /// <summary>
        /// When false, CreateMappingIPP multiplies the horizontal factor by the layout's display
        /// aspect. When true, that aspect is ignored and only Aspect shapes the ratio.
        /// </summary>
        protected VBoolean _AspectStretch;
        [Sort(43, 4)]
        [DefaultValue(false)]
        public bool AspectStretch
        {
            get
            {
                return _AspectStretch.Value;
            }

            set
            {
                _AspectStretch.SetValue(value);
            }
        }

        /// <summary>
        /// Used as an exponent of sqrt(2): 0 keeps both factors at 1, and 2 doubles the horizontal
        /// factor and halves the vertical one.
        /// </summary>
        protected VSingle _Aspect;
        [Sort(44, 4)]
        [DefaultValue(0f)]
        [MinMax(float.MinValue, float.MaxValue)]
        public float Aspect
        {
            get
            {
                return _Aspect.Value;
            }

            set
            {
                _Aspect.SetValue(value);
            }
        }

        public PgSolidMappingKaleidoscope(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
        {
        }

        /// <summary>
        /// Calls the base first, then creates each backing value in group A with an initial value
        /// that matches the DefaultValue attribute of its property.
        /// </summary>
        protected override void CreateMembers()
        {
            base.CreateMembers();

            _AspectStretch = new VBoolean(BGroup.A, Component, false);
            _Perspective = new VBoolean(BGroup.A, Component, false);

            _Amount = new VSingle(BGroup.A, Component, 100);
            _CenterX = new VSingle(BGroup.A, Component, 0);
            _CenterY = new VSingle(BGroup.A, Component, 0);
            _ScaleX = new VSingle(BGroup.A, Component, 100);
            _ScaleY = new VSingle(BGroup.A, Component, 100);
            _ScaleAll = new VSingle(BGroup.A, Component, 100);

            _Segments = new VSingle(BGroup.A, Component, 5);
            _RadialScale = new VSingle(BGroup.A, Component, 1);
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
        /// Writes the base state, then version marker 1, then each backing object. This order is
        /// the stream format Deserialize reads back, so adding, removing or reordering a field must
        /// be done in both methods.
        /// </summary>
        override protected void Serialize(ISerializer serializer, StreamingContext context)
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

        override protected void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // The version marker is read before any field. The casts rely on the exact Serialize
            // order: a different type throws InvalidCastException, and two VSingles swapped
            // silently exchange values. The objects read here replace those made in CreateMembers.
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
        /// Derives the UV transform from the current settings and the layout, then appends one
        /// kaleidoscope UV pass. NewUvTail must run first because its returned id identifies the
        /// pass that TailUvKaleidoscope configures on the builder's current item.
        /// </summary>
        internal override void CreateMappingIPP(IppBuilder ippBuilder, LayoutEngine layout)
        {
            // ax = sqrt(2)^Aspect. For example, Aspect 2 gives ax 2, so resX is 2 and resY is 0.5,
            // keeping resX * resY at 1 before the display aspect is applied.
            float ax = Misc.Pow(1.4142135f, Aspect);
            float resX = 1f * ax;
            float resY = 1f / ax;
            if(!AspectStretch)
            {
                // The horizontal factor takes on the display aspect. For example, an aspect of
                // 1.78 with Aspect 0 gives resX 1.78 and leaves resY at 1.
                resX *= layout.displayAspectWithPixel;
            }

            Vector2 scale = new Vector2();
            Vector2 offset = new Vector2();

            // With ScaleX and ScaleAll at 100, the divisor is 100 * 100 / 10000 * 0.5 = 0.5, so
            // scale.x = 2 * resX; larger percentages give a smaller UV scale. A zero ScaleX or
            // ScaleAll makes the divisor 0, and float division then yields infinity or NaN instead
            // of throwing.
            scale.x = (resX / (ScaleX * ScaleAll / 10000f * 0.5f));
            scale.y = (resY / (ScaleY * ScaleAll / 10000f * 0.5f));

            // Starts at minus half the scale and shifts by CenterX percent of half the scale. For
            // example, scale.x 2 with CenterX 0 gives -1, and with CenterX 50 gives -1 - 0.5 =
            // -1.5.
            offset.x = scale.x * -0.5f - CenterX * 0.005f * scale.x;
            offset.y = scale.y * -0.5f - CenterY * 0.005f * scale.y;

            Vector2 scroll = new Vector2(ScrollX, ScrollY);
            // Creates a simple colour pass from the render rect size and the layout margin; the
            // returned id is required by the next call.
            int id = ippBuilder.NewUvTail(IppProcessType.SimpleColorPass, layout.renderRect.SizeX, layout.renderRect.SizeY, layout.margin);
            // Only Amount is converted here, from percent to 0..1; every other setting is passed
            // through unchanged.
            ippBuilder.Current.TailUvKaleidoscope(id, offset, scale, RadialScale, Rotate, Bulge, RotateInSegment, scroll, Amount / 100f, PerspectiveAdjust, Swirl, Segments, Perspective);
        }
    }
}
