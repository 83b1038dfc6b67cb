using System;

using Zalrafen.Kernel;
#if USE_M3DOC
using Zalrafen.Kernel.MXML;
#else
#endif
using Zalrafen.Kernel.IO;
using Zalrafen.Utilities;

#if !USE_SLIMDX
using Microsoft.DirectX;
#endif

namespace Zalrafen.Kernel.Animation {
    /// <summary>
    /// Keyframe class for graph controllers
    /// </summary>
    public class GraphControllerKeyFrame : KeyFrameBase {

        /// <summary>
        /// Current Value
        /// </summary>
        GCKFValue _value; 

        /// <summary>
        /// Does this keyframe have a visual representation
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public override bool HasVisualValue {
            get {
                return (_value.Type != GCKFType.Stop) || ((flags & KeyFrameFlags.SingleGlue) == KeyFrameFlags.LeftGlue);
            }
        }

        /// <summary>
        /// Gets the Value of the keyframe
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public GCKFValue Value {
            get { return _value; }
            set {
            }
        }

        /// <summary>
        /// Sets the value (as the actual type is known, we can do it direct)
        /// </summary>
        /// <param name="value"></param>
        public override void SetValue(object value) {
            if (value != null && value is GCKFValue) {
                if ((flags & KeyFrameFlags.SingleGlue) == KeyFrameFlags.LeftGlue) {
                    _value = GCKFValue.STOP;
                    this.glue.rightKF.SetValue(value);
                } else if (!_value.Equals(value)) {
                    _value = (GCKFValue)value;
                    if (glue != null) glue.SetStateValue(value);
                    OnAnimationChanged(this);
                }
            }
        }

        /// <summary>
        /// Gets the value
        /// </summary>
        /// <returns></returns>
        public override object GetValue() {
            return _value;
        }
                       
        bool    invalid;

        /// <summary>
        /// Returns true if the keyframe is valid
        /// </summary>
        public override bool Valid {
            get { return !invalid; }
        }

        /// <summary>
        /// Invalidates the keyframe
        /// </summary>
        public override void Invalidate() {
            kfc.BeginUpdate();
            try {
                this.invalid = true;
                // invalidate self
                base.Invalidate();
            } finally {
                kfc.EndUpdate();
            }
        }

        /// <summary>
        /// Validates the keyframe
        /// </summary>
        public override void Validate() {
            if(!this.invalid) return;
            // keyframe is invalid

            this.invalid = false;
        }

        /// <summary>
        /// Create a new instance of the graph controller keyframe
        /// </summary>
        /// <param name="position"></param>
        public GraphControllerKeyFrame(double position) : base( position ) {
            _value.Type = GCKFType.Stop;
        }

        /// <summary>
        /// Adjusts a given value for use in a new keyframe
        /// </summary>
        /// <param name="value">The value to adjust</param>
        public override object AdjustValueForNewKeyframe(object value) {
            if(value == KeyFrameBase.NOVALUE || !(value is GCKFValue) || ((GCKFValue)value).Type == GCKFType.Stop)
                return new GCKFValue(GCKFType.Play, 0);
            else
                return new GCKFValue(GCKFType.Stop, 0);
        }

        protected override void CopyTo(KeyFrameBase kf) {
            GraphControllerKeyFrame ctkf = (GraphControllerKeyFrame)kf;
            ctkf._value = this._value;
            base.CopyTo(kf);
        }

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context) {
            base.Serialize (serializer, context);
            serializer.WriteVersion(1);
            serializer.Write((int)_value.Type);
            serializer.Write(_value.Offset);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context) {
            base.Deserialize (deserializer, context);
            deserializer.ReadVersion(1);
            _value = new GCKFValue((GCKFType)deserializer.ReadInt32(), deserializer.ReadSingle());
        }

        /// <summary>
        /// Cycles the value to the next (used by timeline)
        /// </summary>
        public void CycleValue() {
            this.SetValue(GCKFValue.CycleValue(this._value));
        }

        GraphControllerKeyFrame nextCKF;
        GraphControllerChannel channel;

        internal override void Setup(int index, int kfCount, KeyFrameCollection kfc, 
            KeyFrameBase prevKF, KeyFrameBase nextKF) {
            base.Setup(index, kfCount, kfc, prevKF, nextKF);
            this.nextCKF = nextKF as GraphControllerKeyFrame;
            this.channel = kfc.Channel as GraphControllerChannel;
        }

        /// <summary>
        /// Gets the duration
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public float? Duration { 
            get { 
                IGraphControl c = channel.ControlledGraph; 
                if(c == null) return null;
                else return c.Duration;
            }
        }

        /// <summary>
        /// Gets the name
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public string DisplayName { 
            get { 
                IGraphControl c = channel.ControlledGraph; 
                if(c == null) return null;
                else return c.DisplayName;
            }
        }

        internal static object MEASURE_SEEK = new object();

        public override object Animate(object sender, 
            double position, 
            AnimateMode mode, 
            StateConnection scrubConnection) {
            bool seek = sender == MEASURE_SEEK;

            IGraphControl ctlr = channel.ControlledGraph;
            if (ctlr == null) return null;

            switch(_value.Type) {
             case GCKFType.Stop:
             {
                 if(!seek) {
                     channel.SetLastValue(GCKFValue.STOP);
                     ctlr.Pause();
                 }

                // find the next play or pause keyframe
                GraphControllerKeyFrame kf = this;
                bool scrubbed = false;
                while(kf != null) {

                    if(!seek && mode != AnimateMode.Scratch && mode != AnimateMode.ScratchOff && kf.glue != null) {
                        // scrub works
                        float? val = channel.SeekFromState(kf.glue.stateMark.State);
                        if(val != null) ctlr.Scrub(val.Value, false);
                        scrubbed = true;
                        break;
                    } else {
                        if(kf.Value.Type == GCKFType.Play || kf.Value.Type == GCKFType.Pause) {
                            if(seek) return kf.Value.Offset;
                            ctlr.Scrub(kf.Value.Offset, false);
                            scrubbed = true;
                            break;
                        } else
                            kf = kf.nextCKF;                    
                    }
                }

                if(!scrubbed) {
                    if(mode == AnimateMode.Jump || mode == AnimateMode.ScratchOff) {
                        GraphControllerKeyFrame kf2 = prevKF as GraphControllerKeyFrame;
                        double prp = this.position;
                        while(kf2 != null) {
                            if(kf2.Value.Type != GCKFType.Stop) {
                                double mod = kf2.Value.Type == GCKFType.Pause ? 0 : prp - kf2.position;
                                float v = (float)(kf2.Value.Offset + mod / 10.0);
                                if(seek) return v;
                                ctlr.Scrub(v, false);
                                break;
                            } else {
                                prp = kf2.position;
                                kf2 = kf2.prevKF as GraphControllerKeyFrame;
                            }
                        }
                    }
                }
            
                break;
            }

             case GCKFType.Play:
             {
                double rel = position - this.position;
                if(rel < 0) {
                    if(!seek) {
                        channel.SetLastPlayed(null);
                        ctlr.Scrub(_value.Offset, false);
                    }
                } else {
                    double val       = this._value.Offset + rel / 10.0;

                    if(seek) return (float)val;

                    switch(mode) {
                     case AnimateMode.Jump:
                        channel.SetLastPlayed(null);
                        ctlr.Scrub((float)val, false);
                        break;

                     case AnimateMode.ScratchOff:
                        ctlr.Pause();
                        break;

                     case AnimateMode.Scratch:
                        ctlr.Scrub((float)val, channel.Animation.Scrubbing);
                        channel.SetLastValue(new GCKFValue(_value.Type, (float)val));
                        channel.SetLastPlayed(null);
                        break;
                        
                     case AnimateMode.Play:
                        if(channel.SetLastPlayed(this)) {
                            channel.SetLastValue(new GCKFValue(_value.Type, (float)val));
                        }

                        ctlr.Animate((float)val);
                        break;
                    }
                }

                break;
             }

             case GCKFType.Pause:
             {
                if(position - this.position < 0) {
                    if(!seek) {
                        channel.SetLastPlayed(null);
                        ctlr.Scrub(_value.Offset, false);
                    }
                } else {
                    float pos = _value.Offset;

                    if(seek) return pos;

                    switch(mode) {
                     case AnimateMode.Jump:
                        channel.SetLastPlayed(null);
                        ctlr.Scrub(pos, false);
                        break;
                     case AnimateMode.ScratchOff:
                        ctlr.Pause();
                        break;
                        
                     case AnimateMode.Scratch:
                        ctlr.Scrub(pos, channel.Animation.Scrubbing);
                        channel.SetLastValue(new GCKFValue(_value.Type , pos));
                        channel.SetLastPlayed(null);
                        break;
                       
                     case AnimateMode.Play:
                        if(channel.SetLastPlayed(this)) {
                            channel.SetLastValue(new GCKFValue(_value.Type , pos));
                        }
                        
                        ctlr.Scrub(pos, false);
                        break;
                    }
                }

                break;
             }
            }
            return null;
        }

        public override object GetValueAt(double position) {
            double rp = position - this.position;
            if(rp < 0) {
                return _value;
            } else {
                switch(_value.Type) {
                 case GCKFType.Stop:
                 case GCKFType.Pause:
                    return new GCKFValue(GCKFType.Stop, _value.Offset);

                 case GCKFType.Play:
                    return new GCKFValue(GCKFType.Stop, (float)(_value.Offset + rp / 10.0));
                
                 default:
                    return _value;
                }
            }
        }

        public override double GetDoubleValue() {
            return 0;
        }

        internal override void Split(KeyFrameBase kf) {
            GraphControllerKeyFrame ckf = kf as GraphControllerKeyFrame;
            if(            !IsGlued        || 
                            IsSingleGlue   ||
                            ckf == null) {
                return;

            } else if(     IsRightGlue) {
                ckf.SetValue(_value);
                Invalidate();

            } else if(     IsLeftGlue) {
                _value = GCKFValue.STOP;

            }

        }
        internal override void Join(KeyFrameBase kf, bool isLeft) {
            if(isLeft) {
                _value = nextCKF._value;
                return;
            }

        }

    }   // class GraphControllerKeyFrame

}   // namespace Zalrafen.Kernel.Animation
