/*
 * Holds the settings of a radial texture-coordinate mapping layer and turns them into a
 * UV_MAPPING_RADIAL tail on an IppBuilder. Its sixteen settings live in VBoolean and VSingle
 * wrappers. CreateMembers builds them with their defaults, Serialize writes them after the base
 * class data, and Deserialize reads them back in the same order. CreateMappingIPP reads the
 * settings through the public properties and folds aspect, per-axis scale and center into two
 * vectors. It then hands these vectors, with the remaining values, to TailUvPolar.
 */
using System;
using System.ComponentModel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Engine;
using System.Runtime.Serialization;

namespace Zalrafen.Kernel.Layers
{
    /// <summary>
    /// Projects textures on the surface of an object
    /// </summary>
    [MetaData]
    public class PgSolidMappingPolar : PgSolidMappingBase
    {
        #region -- Access Members (full-featured Member definition) --

        /// <summary>
        /// Every property below forwards to a wrapper field: the getter returns its Value and the
        /// setter calls SetValue, so the fields must first be built by CreateMembers or replaced by
        /// Deserialize. Each DefaultValue attribute repeats the initial value passed in
        /// CreateMembers, so the two have to be changed together.
        /// </summary>
        protected VSingle _Amount;
        [Sort(11, 1)]
        [DefaultValue(100f)]
        [MinMax(0.0f, 100.0f, 0.1f)]
        [Percentage]
        public float Amount
        {
            get { return _Amount.Value; }
            set {_Amount.SetValue(value);}
        }

        protected VBoolean _Inverse;
        [Sort(12, 1)]
        [DefaultValue(false)]
        public bool Inverse
        {
            get { return _Inverse.Value; }
            set {_Inverse.SetValue(value);}
        }

        protected VSingle _CenterX;
        [Sort(21, 2)]
        [DefaultValue(0f)]
        [MinMax(float.MinValue, float.MaxValue, 0.1f)]
        [Percentage]
        public float CenterX
        {
            get { return _CenterX.Value; }
            set {_CenterX.SetValue(value);}
        }

        protected VSingle _CenterY;
        [Sort(22, 2)]
        [DefaultValue(0f)]
        [MinMax(float.MinValue, float.MaxValue, 0.1f)]
        [Percentage]
        public float CenterY
        {
            get { return _CenterY.Value; }
            set {_CenterY.SetValue(value);}
        }

        protected VSingle _ScaleX;
        [Sort(23, 2)]
        [DefaultValue(100f)]
        [MinMax(float.MinValue, float.MaxValue, 0.1f)]
        [Percentage]
        public float ScaleX
        {
            get { return _ScaleX.Value; }
            set {_ScaleX.SetValue(value);}
        }

        protected VSingle _ScaleY;
        [Sort(24, 2)]
        [DefaultValue(100f)]
        [MinMax(float.MinValue, float.MaxValue, 0.1f)]
        [Percentage]
        public float ScaleY
        {
            get { return _ScaleY.Value; }
            set {_ScaleY.SetValue(value);}
        }

        protected VSingle _ScaleAll;
        [Sort(25, 2)]
        [DefaultValue(100f)]
        [MinMax(float.MinValue, float.MaxValue, 0.1f)]
        [Percentage]
        public float ScaleAll
        {
            get { return _ScaleAll.Value; }
            set {_ScaleAll.SetValue(value);}
        }

        /// <summary>
        /// Segments and RadialScale take no part in the aspect and scale math; CreateMappingIPP
        /// packs both unchanged into divScale.
        /// </summary>
        protected VSingle _Segments;
        [Sort(31, 3)]
        [DefaultValue(5f)]
        [MinMax(1f, float.MaxValue, 0.001f)]
        public float Segments
        {
            get { return _Segments.Value; }
            set {_Segments.SetValue(value);}
        }

        protected VSingle _RadialScale;
        [Sort(32, 3)]
        [DefaultValue(1f)]
        [MinMax(float.MinValue, float.MaxValue, 0.001f)]
        public float RadialScale
        {
            get { return _RadialScale.Value; }
            set {_RadialScale.SetValue(value);}
        }

        protected VSingle _Swirl;
        [Sort(33, 3)]
        [DefaultValue(0f)]
        [MinMax(float.MinValue, float.MaxValue, 0.001f)]
        public float Swirl
        {
            get { return _Swirl.Value; }
            set {_Swirl.SetValue(value);}
        }

        protected VSingle _ScrollX;
        [Sort(34, 3)]
        [DefaultValue(0f)]
        [MinMax(float.MinValue, float.MaxValue, 0.001f)]
        public float ScrollX
        {
            get { return _ScrollX.Value; }
            set {_ScrollX.SetValue(value);}
        }

        protected VSingle _ScrollY;
        [Sort(35, 3)]
        [DefaultValue(0f)]
        [MinMax(float.MinValue, float.MaxValue, 0.001f)]
        public float ScrollY
        {
            get { return _ScrollY.Value; }
            set {_ScrollY.SetValue(value);}
        }

        protected VBoolean _Perspective;
        [Sort(41, 4)]
        [DefaultValue(false)]
        public bool Perspective
        {
            get { return _Perspective.Value; }
            set {_Perspective.SetValue(value);}
        }

        protected VSingle _PerspectiveAdjust;
        [Sort(42, 4)]
        [DefaultValue(0.2f)]
        [MinMax(float.MinValue, float.MaxValue, 0.001f)]
        public float PerspectiveAdjust
        {
            get { return _PerspectiveAdjust.Value; }
            set {_PerspectiveAdjust.SetValue(value);}
        }

        protected VBoolean _AspectStretch;
        [Sort(43, 4)]
        [DefaultValue(false)]
        public bool AspectStretch
        {
            get { return _AspectStretch.Value; }
            set {_AspectStretch.SetValue(value);}
        }

        protected VSingle _Aspect;
        [Sort(44, 4)]
        [DefaultValue(0f)]
        [MinMax(float.MinValue, float.MaxValue, 0.001f)]
        public float Aspect
        {
            get { return _Aspect.Value; }
            set {_Aspect.SetValue(value);}
        }
        #endregion
        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return ""; } }


        #region Con/De-Structors

        /// <summary>
        /// Passes both arguments to the base constructor and adds no state of its own.
        /// </summary>
        public PgSolidMappingPolar(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        #endregion
        #region Member Creation
        /// <summary>
        /// Creates one wrapper per setting, each in BGroup.A on this Component, with the initial
        /// value matching its DefaultValue attribute.
        /// </summary>
        protected override void CreateMembers()
        {
            // Runs the base first so its members exist before this class adds its own.
            base.CreateMembers();


            _Inverse = new VBoolean(BGroup.A, Component, false);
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
            _Swirl = new VSingle(BGroup.A, Component, 0f);
            _ScrollX = new VSingle(BGroup.A, Component, 0f);
            _ScrollY = new VSingle(BGroup.A, Component, 0f);
            _PerspectiveAdjust = new VSingle(BGroup.A, Component, 0.2f);
            _Aspect = new VSingle(BGroup.A, Component, 0f);
        }
        #endregion

        #region Serialization



        #region -- Documentation --

        /// <summary>
        /// Serialize version 1
        /// 
        /// byte     Version      = 1
        /// </summary>
        #endregion

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            // The base data comes first, then the version and the sixteen wrappers. Deserialize
            // consumes the stream in exactly this order, so adding, removing or reordering a field
            // needs the same change there and a matching version.
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_Inverse); 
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
            serializer.Write(_Swirl); 
            serializer.Write(_ScrollX); 
            serializer.Write(_ScrollY); 
            serializer.Write(_PerspectiveAdjust); 
            serializer.Write(_Aspect); 
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // Checks the version written by Serialize before any field of this class is read.
            deserializer.ReadVersion(1);
            // Each ReadObject result replaces the wrapper built in CreateMembers and is cast to
            // the type written at the same position. A stream in another order would fail the cast
            // or load values into the wrong settings.
            _Inverse = (VBoolean) deserializer.ReadObject();
            _AspectStretch = (VBoolean) deserializer.ReadObject();
            _Perspective = (VBoolean) deserializer.ReadObject();

            _Amount = (VSingle) deserializer.ReadObject();
            _CenterX = (VSingle) deserializer.ReadObject();
            _CenterY = (VSingle) deserializer.ReadObject();
            _ScaleX = (VSingle) deserializer.ReadObject();
            _ScaleY = (VSingle) deserializer.ReadObject();
            _ScaleAll = (VSingle) deserializer.ReadObject();
            _Segments = (VSingle) deserializer.ReadObject();
            _RadialScale = (VSingle) deserializer.ReadObject();
            _Swirl = (VSingle) deserializer.ReadObject();
            _ScrollX = (VSingle) deserializer.ReadObject();
            _ScrollY = (VSingle) deserializer.ReadObject();
            _PerspectiveAdjust = (VSingle) deserializer.ReadObject();
            _Aspect = (VSingle) deserializer.ReadObject();
        }
        #endregion
        #region IPP

        /// <summary>
        /// Converts the percentage-based settings into the center, scale, segment and scroll
        /// vectors of a polar UV stage and appends that stage to ippBuilder.
        /// </summary>
        internal override void CreateMappingIPP(IppBuilder ippBuilder, LayoutEngine layout)
        {
            // Polar is special, because it also div/mod-ulos the texture coordinates.
            float mul = Engine.Misc.Pow((float)System.Math.Sqrt(2.0), Aspect);
            // mul is sqrt(2) raised to Aspect, so every 2 steps of Aspect double x and halve y.
            // Aspect 0 gives factors 1 and 1, Aspect 2 gives 2 and 0.5, and Aspect -2 gives 0.5
            // and 2.
            float xaspect = 1f * mul;
            float yaspect = (1f / mul);
            // When AspectStretch is off, the layout's displayAspectWithPixel is also folded into
            // the x factor.
            if (!AspectStretch)
                xaspect *= layout.displayAspectWithPixel;

            var scale = default(Vector2);
            var center = default(Vector2);

            // ScaleX and ScaleAll are both percentages, so their product over 10000 is the
            // combined fraction, which is then halved. With the defaults (100, 100) and an aspect
            // factor of 1, this gives 1 / 0.5 = 2 on each axis; ScaleAll 200 gives 1 / 1 = 1.
            scale.x = xaspect / (ScaleX * ScaleAll / 10000f * 0.5f);
            scale.y = yaspect / (ScaleY * ScaleAll / 10000f * 0.5f);

            // Equivalent to -scale * (0.5 + Center / 200), so the offset is measured in scaled
            // units. With scale 2, CenterX 0 gives -1 and CenterX 100 gives -2.
            center.x = scale.x * -0.5f - CenterX * 0.005f * scale.x;
            center.y = scale.y * -0.5f - CenterY * 0.005f * scale.y;

            // Scroll and the Segments/RadialScale pair pass through without any conversion, unlike
            // the percentage settings.
            var scroll = new Vector2(ScrollX, ScrollY);
            var divScale = new Vector2(Segments, RadialScale);

            // The returned index p identifies the new tail and is what TailUvPolar receives on
            // ippBuilder.Current. The sampler wraps with linear filtering.
            int p = ippBuilder.NewUvTail(
                Engine.IppProcessType.UV_MAPPING_RADIAL
                , layout.renderRect.SizeX, layout.renderRect.SizeY
                , layout.margin
                , false
                , Engine.IppSamplerType.WRAP | Engine.IppSamplerType.FILTER_LINEAR
                , true, true, false
                );

            // Amount is turned from a 0 to 100 percentage into a 0 to 1 fraction here; the other
            // values are passed as they are.
            ippBuilder.Current.TailUvPolar(p, center, scale, divScale, scroll
                , Amount / 100.0f, PerspectiveAdjust, Swirl, Inverse, Perspective);
        }

        #endregion
    }
}
