/*
 * Creates key frames of a configured type by reflection, through a constructor taking position,
 * interpolation mode, gradient angle and a further double. It finds the frame for a position by
 * moving a cached cursor. The type is saved by full name after the base data, and its constructor
 * is looked up again once deserialization finishes. Animate and GetValueAt share the cursor, and
 * removing the cached frame clears it.
 */
using System;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;

namespace Zalrafen.Kernel.Animation
{
    public class SimpleKeyFrameCollection : KeyFrameCollection
    {
        private static readonly Type[] ctrParams = new Type[] { typeof(double), typeof(SplineInterpolationMode), typeof(double), typeof(double) };

        private Type kfType;
        private System.Reflection.ConstructorInfo kfCtr;

        /// <summary>
        /// Cursor shared by Animate and GetValueAt; cleared when that frame is removed.
        /// </summary>
        private KeyFrameBase lastAnimateKF;

        public SimpleKeyFrameCollection(ChannelBase channel, Slice slice, Type kfType) : base(channel, slice)
        {
            if (kfType == null) throw new ArgumentNullException("kfType", "No KeyFrame type specified");

            this.kfType = kfType;
            GetKfCtrInfo();
        }

        protected override void Serialize(IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(kfType.FullName);
        }

        protected override void Deserialize(IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            kfType = Type.GetType(deserializer.ReadString());
        }

        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            // The constructor is not serialized, so it is looked up again once kfType has been
            // restored.
            GetKfCtrInfo();
        }

        protected override KeyFrameBase CreateKeyFrameInternal(double position)
        {
            SplineInterpolationMode intMode = SplineInterpolationMode.Bezier;
            double gradAngle = 0.0;
            double helpfulness = 0.0;

            // special handling of discrete types
            if (kfType != typeof(KfBoolean)
                && kfType != typeof(KfColor)
                && kfType != typeof(KfString)
                && kfType != typeof(KfEnum32))
            {
                KeyFrameIndexRelation rel;
                int index = FindIndex(position, out rel);

                // Applies only when position falls strictly between two frames: index is the
                // following frame, so index - 1 is the one before. The new frame copies that
                // frame's interpolation. For Bezier it also takes that frame's gradient at
                // position and 0.9 times the distance to the nearer neighbour: between frames at
                // 10 and 20, position 13 gives 3 and 7, so 2.7.
                if (index > 0 && rel == KeyFrameIndexRelation.Before)
                {
                    SplineKeyFrameBase prevKF = (SplineKeyFrameBase)this[index - 1];

                    intMode = prevKF.Interpolation;
                    if (intMode == SplineInterpolationMode.Bezier)
                    {
                        gradAngle = prevKF.GetGradientAngle(position);

                        double df1 = Math.Abs(position - prevKF.Position);
                        double df2 = Math.Abs(position - prevKF.nextKF.Position);

                        if (df1 < df2)
                        {
                            helpfulness = df1 * 0.9;
                        }
                        else
                        {
                            helpfulness = df2 * 0.9;

                        }
                    }
                }
            }


            return (KeyFrameBase)kfCtr.Invoke(new Object[] { position, intMode, gradAngle, helpfulness });
        }

        private void GetKfCtrInfo()
        {
            this.kfCtr = kfType.GetConstructor(ctrParams);
        }


        internal override void OnKeyFrameRemoved(KeyFrameBase kf)
        {
            // release stored one
            if (object.ReferenceEquals(this.lastAnimateKF, kf))
            {
                this.lastAnimateKF = null;
            }               
        }

        public override void Animate(Object sender, double position, AnimateMode mode, StateConnection scrubConnection)
        {
            if (keyFrameCount == 0) return;

            // asume the kf was used last time
            if (this.lastAnimateKF == null) lastAnimateKF = keyFrames[0];

            // following index
            int fi;

            // step through until we are again in the correct field (this is necessary because nobody knows how much time has elapsed between calls)
            while ((fi = this.lastAnimateKF.FallInPeriod(position)) != 0)
            {
                this.lastAnimateKF = keyFrames[this.lastAnimateKF.Index + fi];
            }

            // The frame's result is also stored on the channel.
            channel.lastAnimatedValue = this.lastAnimateKF.Animate(sender, position, mode, scrubConnection);
        }

        public override object GetValueAt(double position)
        {
            // Empty gives NOVALUE. Otherwise it does the same cursor walk as Animate without
            // writing to the channel, so it moves the shared cursor too.
            if (this.keyFrameCount == 0) return KeyFrameBase.NOVALUE;

            // asume the kf was used last time
            if (this.lastAnimateKF == null) this.lastAnimateKF = this.keyFrames[0];

            // following index
            int fi;

            // step through until we are again in the corect field
            while ((fi = lastAnimateKF.FallInPeriod(position)) != 0)
            {
                this.lastAnimateKF = this.keyFrames[this.lastAnimateKF.Index + fi];
            }

            return this.lastAnimateKF.GetValueAt(position);
        }
    }
}
