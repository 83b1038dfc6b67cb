/*
 * Holds the touch-painting brush and fade settings as bindable values and passes them to a
 * TouchPainter, which does the drawing. Every value is created in groups A and Z. When validation
 * sees group A, all settings go to the painter in one SetBrush call and the viewport nodes are
 * invalidated. When it sees group Z and the painter reports a repainted texture, group z is added
 * before the base validation runs. The painter is built in the constructor and again after
 * deserialization, because deserializing replaces the value objects it is built from.
 */
using System;
using System.Runtime.Serialization;

using V = Zalrafen.Kernel.CModel;


namespace Zalrafen.Kernel.Layers
{
    [MetaData]
    public class TouchPainterRoot : Zalrafen.Basics.TouchLayerRootBase, TouchPainter.ITouchPainterParent
    {
        #region VProperties

        protected V.VResourceProperty _BrushTexture;
        protected V.VSingle _BrushSize;
        V.VColor _BrushColor;
        protected V.VBoolean _BrushEraser;
        protected V.VBoolean _BrushAdditive;
        protected V.VBoolean _BehaviorFadeOut;
        /// <summary>
        /// Stored as an integer; the property casts it to and from TouchPainter.FadeStartType, and
        /// the constructor starts it at 0.
        /// </summary>
        protected V.VInt32 _BehaviorFadeStart;
        protected V.VSingle _BehaviorFadeTime;

        [V.VBindable(Substitutable = true)]
        [V.VCategory("Brush")]
        [V.Sort(1, 0)]
        public Zalrafen.Kernel.Gfx.VResTexture BrushTexture
        {
            get { return (Zalrafen.Kernel.Gfx.VResTexture)_BrushTexture.Value; }
            set { _BrushTexture.SetValue(value); }
        }

        [V.VBindable(Substitutable = true)]
        [V.VCategory("Brush")]
        [V.Sort(2, 0)]
        [V.MinMax(0f, 100f)]
        [System.ComponentModel.DefaultValue(25f)]
        [V.Percentage]
        public float BrushSize
        {
            // Limited to the range 0 to 100 and shown as a percentage; the constructor's starting
            // value of 25 matches the declared default.
            get { return _BrushSize.Value; }
            set { _BrushSize.SetValue(value); }
        }
        /// <summary>
        /// Default brush color for touch painting 
        /// </summary>
        [V.VBindable]
        [V.VCategory("Brush")]
        [System.ComponentModel.DefaultValue(typeof(System.Drawing.Color), "#ff0000")]
        [V.WithAlpha(false)]
        [V.Sort(3, 0)]
        public System.Drawing.Color BrushColor
        {
            get { return _BrushColor.Value; }
            set { _BrushColor.SetValue(value); }
        }

        [V.VCategory("Brush")]
        [System.ComponentModel.DefaultValue(false)]
        [V.Sort(4, 0)]
        public bool BrushEraser
        {
            get { return _BrushEraser.Value; }
            set { _BrushEraser.SetValue(value); }
        }

        [V.VCategory("Brush")]
        [System.ComponentModel.DefaultValue(true)]
        [V.Sort(5, 0)]
        public bool BrushAdditive
        {
            get { return _BrushAdditive.Value; }
            set { _BrushAdditive.SetValue(value); }
        }



        [V.VCategory("Behavior")]
        [System.ComponentModel.DefaultValue(false)]
        [V.Sort(2, 0)]
        public bool BehaviorFadeOut
        {
            get { return _BehaviorFadeOut.Value; }
            set { _BehaviorFadeOut.SetValue(value); }
        }

        [V.VCategory("Behavior")]
        [System.ComponentModel.DefaultValue(TouchPainter.FadeStartType.Drawing)]
        [V.Sort(3,0)]
        public TouchPainter.FadeStartType BehaviorFadeStart
        {
            get { return (TouchPainter.FadeStartType)_BehaviorFadeStart.Value; }
            set { _BehaviorFadeStart.SetValue((int)value); }
        }

        /// <summary>
        /// Fade time until touches that are drawn begin to fade out 
        /// </summary>
        [V.VCategory("Behavior")]
        [V.Sort(4, 0)]
        [V.MinMax(0.1f, 100f)]
        [System.ComponentModel.DefaultValue(3f)]
        [V.Unit("s")]
        public float BehaviorFadeTime
        {
            // Limited to 0.1 to 100 seconds; the constructor starts it at 3, which matches the
            // declared default.
            get { return _BehaviorFadeTime.Value; }
            set { _BehaviorFadeTime.SetValue(value); }
        }

        /// <summary>
        /// GetOutputTexture returns this texture; no code in this class assigns it.
        /// </summary>
        public Gfx.VResTextureDepthStencil Texture { get; set; }


        /// <summary>
        /// Both dimensions follow the viewport size rather than a fixed size.
        /// </summary>
        public Zalrafen.Basics.VRenderTargetSize TextureHeight { get { return Zalrafen.Basics.VRenderTargetSize.Viewport; } }
        public Zalrafen.Basics.VRenderTargetSize TextureWidth { get { return Zalrafen.Basics.VRenderTargetSize.Viewport; } }

        public bool CachedScreenAligned { get { return true; } }
        public bool RenderToScreen { get { return false; } }
        #endregion



        /// <summary>
        /// Every setting is created with this root as owner in groups A and Z, the same groups
        /// InputGroups reports. The starting values for size, color (opaque red), additive, eraser,
        /// fade-out and fade time match their DefaultValue attributes.
        /// </summary>
        internal TouchPainterRoot(V.VSite site)
            : base(site, "")
        {
            _BrushTexture = new V.VResourceProperty(V.BGroup.A | V.BGroup.Z, this, typeof(Zalrafen.Kernel.Gfx.VResTexture));
            _BrushSize = new V.VSingle(V.BGroup.A | V.BGroup.Z, this, 25f);
            _BrushColor = new V.VColor(V.BGroup.A | V.BGroup.Z, this, System.Drawing.Color.FromArgb(255, 255, 0, 0));
            _BrushAdditive = new V.VBoolean(V.BGroup.A | V.BGroup.Z, this, true);
            _BrushEraser = new V.VBoolean(V.BGroup.A | V.BGroup.Z, this, false);
            _BehaviorFadeOut = new V.VBoolean(V.BGroup.A | V.BGroup.Z, this, false);
            _BehaviorFadeStart = new V.VInt32(V.BGroup.A | V.BGroup.Z, this, 0);
            _BehaviorFadeTime = new V.VSingle(V.BGroup.A | V.BGroup.Z, this, 3f);
            
            // Every value except BrushTexture is marked Favored.
            _BrushSize.Favored = true;
            _BrushColor.Favored = true;
            _BrushAdditive.Favored = true;
            _BrushEraser.Favored = true;
            _BehaviorFadeOut.Favored = true;
            _BehaviorFadeStart.Favored = true;
            _BehaviorFadeTime.Favored = true;


            // The painter is given this root and is created last, once every value has been set
            // up.
            painter = new TouchPainter(this);
        }

        protected override void Serialize(Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Version 3 is followed by eight values in a fixed order, with BrushEraser last.
            // Deserialize reads them back in exactly this order, so reordering or adding a value
            // means changing both methods and the version number together.
            serializer.WriteVersion(3);

            serializer.Write(_BrushTexture);
            serializer.Write(_BrushSize);
            serializer.Write(_BrushColor);
            serializer.Write(_BrushAdditive);
            serializer.Write(_BehaviorFadeOut);
            serializer.Write(_BehaviorFadeStart);
            serializer.Write(_BehaviorFadeTime);
            serializer.Write(_BrushEraser);
        }

        protected override void Deserialize(Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(3);

            // Each read replaces the field's value object; the casts fail if the stream order
            // differs from Serialize.
            _BrushTexture = (V.VResourceProperty)deserializer.ReadObject();
            _BrushSize = (V.VSingle)deserializer.ReadObject();
            _BrushColor = (V.VColor)deserializer.ReadObject();
            _BrushAdditive = (V.VBoolean)deserializer.ReadObject();
            _BehaviorFadeOut = (V.VBoolean)deserializer.ReadObject();
            _BehaviorFadeStart = (V.VInt32)deserializer.ReadObject();
            _BehaviorFadeTime = (V.VSingle)deserializer.ReadObject();
            _BrushEraser = (V.VBoolean)deserializer.ReadObject();
        }

        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            // Rebuilds the painter after every field is read, so that it is built from the
            // deserialized value objects.
            painter = new TouchPainter(this);
        }

        public override bool IsGestureActive { get { return painter.IsGestureActive; } }

        #region Render Code

        protected override Kernel.Sys.AbsNodeBase CreateAbsNode()
        {
            // The render node receives this root and the same painter instance that SetBrush and
            // Reset act on.
            return new TouchPainter.ABS(this, painter);
        }


        public TouchPainter painter;
        public Gfx.VResTexture CachedBrushTextureResource;

        protected override V.BGroup InputGroups
        {
            get
            {
                return V.BGroup.A | V.BGroup.Z;
            }
        }

        public override Gfx.VResTextureDepthStencil GetOutputTexture()
        {
            return this.Texture;
        }
        protected override V.BGroup ValidateComponent2(Gfx.VRenderer renderer, Gfx.VDevice device, V.BGroup groups)
        {
            // Group A causes a full brush update: all eight settings go to the painter in one
            // call, with the color converted to Color4 and the fade start cast back to its enum.
            if ((groups & V.BGroup.A) != 0)
            {
                painter.SetBrush(renderer, device,
                    (Zalrafen.Kernel.Gfx.VResTexture)_BrushTexture.Value, _BrushAdditive.Value, _BrushEraser.Value, (SlimDX.Color4)BrushColor,
                    _BrushSize.Value,
                    _BehaviorFadeOut.Value,
                    (TouchPainter.FadeStartType)_BehaviorFadeStart.Value,
                    _BehaviorFadeTime.Value);

                // The viewport nodes are invalidated only when the node collection already exists.
                if(absNodes!=null)
                    absNodes.Invalidate(Zalrafen.Kernel.Sys.AbsGroup.Viewport);

            }

            // Group z is added only when group Z is being validated and the painter reports a
            // repainted texture. For example, groups A|Z with a repainted texture become A|Z|z
            // before the base call.
            if ((groups & V.BGroup.Z) != 0 && painter.TextureWasRepainted)
                groups |= V.BGroup.z;

            return base.ValidateComponent2(renderer, device, groups);
        }

        protected override void OnGestureReset()
        {
            // Calls the painter's Reset; none of the stored brush or behavior settings change.
            painter.Reset();
        }

        #endregion
    }
}
