/*
 * Holds the settings of a polar UV remap effect as model values, saves and loads them, and turns
 * them into one UvPolar tail on an IppBuilder. CreateMembers builds every value with its default,
 * and Serialize and Deserialize move the same sixteen values in one fixed order after the base
 * data and a version number. CreateIPPInternal converts the percentage-style settings into the
 * scale, center, scroll and segment vectors the engine call takes. WantCreateIPP skips that build
 * whenever Amount is zero or below.
 */
using System;
namespace Zalrafen.Kernel.Layers
{
[MetaDataAttribute]
public partial class PgIppUvPolar : PgIppEffect 
{

/// <summary>
/// Each field backs the public property of the same name, which reads it through Value and writes
/// it through SetValue; the fields are created in CreateMembers and replaced wholesale in
/// Deserialize.
/// </summary>
protected Zalrafen.Kernel.CModel.VSingle _Amount;
protected Zalrafen.Kernel.CModel.VBoolean _Inverse;
protected Zalrafen.Kernel.CModel.VSingle _CenterX;
protected Zalrafen.Kernel.CModel.VSingle _CenterY;
protected Zalrafen.Kernel.CModel.VSingle _ScaleX;
protected Zalrafen.Kernel.CModel.VSingle _ScaleY;
protected Zalrafen.Kernel.CModel.VSingle _ScaleAll;
protected Zalrafen.Kernel.CModel.VSingle _Segments;
protected Zalrafen.Kernel.CModel.VSingle _RadialScale;
protected Zalrafen.Kernel.CModel.VSingle _Swirl;
protected Zalrafen.Kernel.CModel.VSingle _ScrollX;
protected Zalrafen.Kernel.CModel.VSingle _ScrollY;
protected Zalrafen.Kernel.CModel.VBoolean _Perspective;
protected Zalrafen.Kernel.CModel.VSingle _PerspectiveAdjust;
protected Zalrafen.Kernel.CModel.VBoolean _AspectStretch;
protected Zalrafen.Kernel.CModel.VSingle _Aspect;
        

		public override String StaticName             { get { return DN; } }
		public override String DisplayName             { get { return "";} }
		public override EffectFlag EffectFlags { get { return EffectFlag.BreaksWithMargin | EffectFlag.NoCluster; } }


/// <summary>
/// Amount is a percentage from 0 to 100; CreateIPPInternal passes it on divided by 100, so the
/// default of 100 reaches the engine as 1, and at 0 WantCreateIPP stops the tail from being built.
/// </summary>
[System.ComponentModel.DefaultValue(100f)][Zalrafen.Kernel.CModel.SortAttribute(11, 1)][Zalrafen.Kernel.CModel.MinMaxAttribute(0f, 100f, 0.1f)][Zalrafen.Kernel.CModel.PercentageAttribute] public System.Single Amount { get { return _Amount.Value;} set { _Amount.SetValue(value); } }
[System.ComponentModel.DefaultValue(false)][Zalrafen.Kernel.CModel.SortAttribute(12, 1)] public System.Boolean Inverse { get { return _Inverse.Value;} set { _Inverse.SetValue(value); } }
/// <summary>
/// CenterX and CenterY are percentages scaled by 0.005 and by the matching vScale component, so a
/// value of 100 moves the center by half of that scale.
/// </summary>
[System.ComponentModel.DefaultValue(0f)][Zalrafen.Kernel.CModel.SortAttribute(21, 2)][Zalrafen.Kernel.CModel.MinMaxAttribute(System.Single.MinValue, System.Single.MaxValue, 0.1f)][Zalrafen.Kernel.CModel.PercentageAttribute] public System.Single CenterX { get { return _CenterX.Value;} set { _CenterX.SetValue(value); } }
[System.ComponentModel.DefaultValue(0f)][Zalrafen.Kernel.CModel.SortAttribute(22, 2)][Zalrafen.Kernel.CModel.MinMaxAttribute(System.Single.MinValue, System.Single.MaxValue, 0.1f)][Zalrafen.Kernel.CModel.PercentageAttribute] public System.Single CenterY { get { return _CenterY.Value;} set { _CenterY.SetValue(value); } }
/// <summary>
/// ScaleX and ScaleY are each multiplied by ScaleAll and divided by 10000, so at the defaults of
/// 100 and 100 the product is 1.
/// </summary>
[System.ComponentModel.DefaultValue(100f)][Zalrafen.Kernel.CModel.SortAttribute(23, 2)][Zalrafen.Kernel.CModel.MinMaxAttribute(System.Single.MinValue, System.Single.MaxValue, 0.1f)][Zalrafen.Kernel.CModel.PercentageAttribute] public System.Single ScaleX { get { return _ScaleX.Value;} set { _ScaleX.SetValue(value); } }
[System.ComponentModel.DefaultValue(100f)][Zalrafen.Kernel.CModel.SortAttribute(24, 2)][Zalrafen.Kernel.CModel.MinMaxAttribute(System.Single.MinValue, System.Single.MaxValue, 0.1f)][Zalrafen.Kernel.CModel.PercentageAttribute] public System.Single ScaleY { get { return _ScaleY.Value;} set { _ScaleY.SetValue(value); } }
[System.ComponentModel.DefaultValue(100f)][Zalrafen.Kernel.CModel.SortAttribute(25, 2)][Zalrafen.Kernel.CModel.MinMaxAttribute(System.Single.MinValue, System.Single.MaxValue, 0.1f)][Zalrafen.Kernel.CModel.PercentageAttribute] public System.Single ScaleAll { get { return _ScaleAll.Value;} set { _ScaleAll.SetValue(value); } }
/// <summary>
/// Segments has a lower bound of 1 and is sent as the x part of vSegments, with RadialScale as the
/// y part.
/// </summary>
[System.ComponentModel.DefaultValue(5f)][Zalrafen.Kernel.CModel.SortAttribute(31, 3)][Zalrafen.Kernel.CModel.MinMaxAttribute(1f, System.Single.MaxValue, 0.001f)] public System.Single Segments { get { return _Segments.Value;} set { _Segments.SetValue(value); } }
[System.ComponentModel.DefaultValue(1f)][Zalrafen.Kernel.CModel.SortAttribute(32, 3)][Zalrafen.Kernel.CModel.MinMaxAttribute(System.Single.MinValue, System.Single.MaxValue, 0.001f)] public System.Single RadialScale { get { return _RadialScale.Value;} set { _RadialScale.SetValue(value); } }
[System.ComponentModel.DefaultValue(0f)][Zalrafen.Kernel.CModel.SortAttribute(33, 3)][Zalrafen.Kernel.CModel.MinMaxAttribute(System.Single.MinValue, System.Single.MaxValue, 0.001f)] public System.Single Swirl { get { return _Swirl.Value;} set { _Swirl.SetValue(value); } }
[System.ComponentModel.DefaultValue(0f)][Zalrafen.Kernel.CModel.SortAttribute(34, 3)][Zalrafen.Kernel.CModel.MinMaxAttribute(System.Single.MinValue, System.Single.MaxValue, 0.001f)] public System.Single ScrollX { get { return _ScrollX.Value;} set { _ScrollX.SetValue(value); } }
[System.ComponentModel.DefaultValue(0f)][Zalrafen.Kernel.CModel.SortAttribute(35, 3)][Zalrafen.Kernel.CModel.MinMaxAttribute(System.Single.MinValue, System.Single.MaxValue, 0.001f)] public System.Single ScrollY { get { return _ScrollY.Value;} set { _ScrollY.SetValue(value); } }
[System.ComponentModel.DefaultValue(false)][Zalrafen.Kernel.CModel.SortAttribute(41, 4)] public System.Boolean Perspective { get { return _Perspective.Value;} set { _Perspective.SetValue(value); } }
[System.ComponentModel.DefaultValue(0.2f)][Zalrafen.Kernel.CModel.SortAttribute(42, 4)][Zalrafen.Kernel.CModel.MinMaxAttribute(System.Single.MinValue, System.Single.MaxValue, 0.001f)] public System.Single PerspectiveAdjust { get { return _PerspectiveAdjust.Value;} set { _PerspectiveAdjust.SetValue(value); } }
[System.ComponentModel.DefaultValue(false)][Zalrafen.Kernel.CModel.SortAttribute(43, 4)] public System.Boolean AspectStretch { get { return _AspectStretch.Value;} set { _AspectStretch.SetValue(value); } }
[System.ComponentModel.DefaultValue(0f)][Zalrafen.Kernel.CModel.SortAttribute(44, 4)][Zalrafen.Kernel.CModel.MinMaxAttribute(System.Single.MinValue, System.Single.MaxValue, 0.001f)] public System.Single Aspect { get { return _Aspect.Value;} set { _Aspect.SetValue(value); } }


        public PgIppUvPolar(Zalrafen.Kernel.CModel.IGroupProperty groupProperty, Zalrafen.Kernel.CModel.PropertyGroupPreset preset) : base (groupProperty, preset)
        {
        }

        /// <summary>
        /// The base members are created first, then every value is placed in BGroup.A on
        /// this.Component; each default here matches the DefaultValue attribute on its property, so
        /// changing one default means changing both.
        /// </summary>
        protected override void CreateMembers()
        {
            base.CreateMembers();

            this._Inverse = new Zalrafen.Kernel.CModel.VBoolean(Zalrafen.Kernel.CModel.BGroup.A, this.Component, false);
this._AspectStretch = new Zalrafen.Kernel.CModel.VBoolean(Zalrafen.Kernel.CModel.BGroup.A, this.Component, false);
this._Perspective = new Zalrafen.Kernel.CModel.VBoolean(Zalrafen.Kernel.CModel.BGroup.A, this.Component, false);
this._Amount = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.A, this.Component, 100f);
this._CenterX = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.A, this.Component, 0f);
this._CenterY = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.A, this.Component, 0f);
this._ScaleX = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.A, this.Component, 100f);
this._ScaleY = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.A, this.Component, 100f);
this._ScaleAll = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.A, this.Component, 100f);
this._Segments = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.A, this.Component, 5f);
this._RadialScale = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.A, this.Component, 1f);
this._Swirl = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.A, this.Component, 0f);
this._ScrollX = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.A, this.Component, 0f);
this._ScrollY = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.A, this.Component, 0f);
this._PerspectiveAdjust = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.A, this.Component, 0.2f);
this._Aspect = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.A, this.Component, 0f);
            
        } 

        /// <summary>
        /// An empty preset list, so this effect offers no built-in presets.
        /// </summary>
        static internal readonly System.Collections.Generic.IEnumerable<Zalrafen.Kernel.CModel.PropertyGroupPreset> PRESETS = new Zalrafen.Kernel.CModel.PropertyGroupPreset[]{};

        /// <summary>
        /// Base data is written before this class's version and values, and Deserialize reads in
        /// the same sequence.
        /// </summary>
        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);

            // The three booleans go first, then the singles; this order is the stored layout and
            // must stay identical to the reads in Deserialize.
            serializer.WriteVersion(1);
            serializer.Write(this._Inverse);
serializer.Write(this._AspectStretch);
serializer.Write(this._Perspective);
serializer.Write(this._Amount);
serializer.Write(this._CenterX);
serializer.Write(this._CenterY);
serializer.Write(this._ScaleX);
serializer.Write(this._ScaleY);
serializer.Write(this._ScaleAll);
serializer.Write(this._Segments);
serializer.Write(this._RadialScale);
serializer.Write(this._Swirl);
serializer.Write(this._ScrollX);
serializer.Write(this._ScrollY);
serializer.Write(this._PerspectiveAdjust);
serializer.Write(this._Aspect);
        }

        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // Reads the version number that Serialize writes before the values.
            deserializer.ReadVersion(1);

            // Values are read by position and cast, so any change of order between Serialize and
            // this method gives fields the wrong values or fails a cast at runtime.
            this._Inverse = (Zalrafen.Kernel.CModel.VBoolean) deserializer.ReadObject();
this._AspectStretch = (Zalrafen.Kernel.CModel.VBoolean) deserializer.ReadObject();
this._Perspective = (Zalrafen.Kernel.CModel.VBoolean) deserializer.ReadObject();
this._Amount = (Zalrafen.Kernel.CModel.VSingle) deserializer.ReadObject();
this._CenterX = (Zalrafen.Kernel.CModel.VSingle) deserializer.ReadObject();
this._CenterY = (Zalrafen.Kernel.CModel.VSingle) deserializer.ReadObject();
this._ScaleX = (Zalrafen.Kernel.CModel.VSingle) deserializer.ReadObject();
this._ScaleY = (Zalrafen.Kernel.CModel.VSingle) deserializer.ReadObject();
this._ScaleAll = (Zalrafen.Kernel.CModel.VSingle) deserializer.ReadObject();
this._Segments = (Zalrafen.Kernel.CModel.VSingle) deserializer.ReadObject();
this._RadialScale = (Zalrafen.Kernel.CModel.VSingle) deserializer.ReadObject();
this._Swirl = (Zalrafen.Kernel.CModel.VSingle) deserializer.ReadObject();
this._ScrollX = (Zalrafen.Kernel.CModel.VSingle) deserializer.ReadObject();
this._ScrollY = (Zalrafen.Kernel.CModel.VSingle) deserializer.ReadObject();
this._PerspectiveAdjust = (Zalrafen.Kernel.CModel.VSingle) deserializer.ReadObject();
this._Aspect = (Zalrafen.Kernel.CModel.VSingle) deserializer.ReadObject();
        }


        protected override bool WantCreateIPP
        {
            // Only a positive Amount asks for the effect to be built; zero or a negative value
            // skips it.
            get { return Amount > 0; }
        }

        protected override void CreateIPPInternal(IppBuilder bld, Zalrafen.Kernel.Layers.LayoutEngine layout, System.Action prepare)
        {
            // s is the square root of two raised to Aspect, so Aspect 0 gives 1 and Aspect 2 gives
            // 2; x gets s and y gets 1/s, so their product stays 1 and only the ratio changes.
            var s = Engine.Misc.Pow(1.41421356237f, Aspect);
            var x = s;
            var y = 1 / s;

            // When AspectStretch is off, x is also multiplied by the layout's
            // displayAspectWithPixel value; when it is on, only the Aspect setting shapes the
            // ratio.
            if (!AspectStretch)
                x *= layout.displayAspectWithPixel;

            Engine.Vector2 vScale = new Engine.Vector2();
            Engine.Vector2 vCenter = new Engine.Vector2();

            // The divisor is the combined scale fraction halved: at the defaults 100×100/10000×0.5
            // = 0.5, so vScale.x = 2x; with ScaleX at 50 it becomes 0.25 and vScale.x = 4x.
            vScale.x = x / ((ScaleX * ScaleAll) / 10000f * 0.5f);
            vScale.y = y / ((ScaleY * ScaleAll) / 10000f * 0.5f);

            // The center starts at minus half the scale and shifts by CenterX×0.005 of it: with
            // vScale.x = 2 and CenterX 0 this gives −1, and with CenterX 50 it gives −1 − 0.5 =
            // −1.5.
            vCenter.x = vScale.x * -0.5f - CenterX * 0.005f * vScale.x;
            vCenter.y = vScale.y * -0.5f - CenterY * 0.005f * vScale.y;

            // Scroll, Segments and RadialScale are passed to the engine unchanged, with no
            // percentage conversion.
            Engine.Vector2 vScroll = new Engine.Vector2(ScrollX, ScrollY);
            Engine.Vector2 vSegments = new Engine.Vector2(Segments, RadialScale);

            // Creates the UV tail for the render rectangle's size and the layout margin, sampling
            // with BilinearBorder; the returned handle h ties the following TailUvPolar call to
            // this tail.
            var h = bld.NewUvTail(Engine.IppProcessType.UvPolar, layout.renderRect.SizeX, layout.renderRect.SizeY, layout.margin,
                false, Engine.IppSamplerType.BilinearBorder, true, false, false);



            // Hands the derived vectors and the raw settings to the current builder node, with
            // Amount turned from a percentage into a 0-to-1 fraction.
            bld.Current.TailUvPolar(h, vCenter, vScale, vSegments, vScroll, Amount / 100f, PerspectiveAdjust, Swirl, Inverse, Perspective);
        }

    }
}
