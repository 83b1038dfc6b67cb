/*
 * A keyframe collection whose keyframes are created as ControllerKeyFrame objects. Connect and
 * Disconnect are passed on to each keyframe. Animate searches from the keyframe it used last time
 * toward the one whose period holds the position, and keeps that keyframe for the next call. After
 * final deserialization, every keyframe is invalidated. GetValueAt returns NOVALUE whatever the
 * position.
 */
using System;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Animation
{
    /// <summary>
    /// Specialized KeyFrameCollection for controller specific functionality.
    /// </summary>
    public class ControllerKeyFrameCollection : KeyFrameCollection, IFinalDeserializationCallback {
        
        /// <summary>
        /// Keyframe reached by the previous Animate call, so the next search starts there instead
        /// of at index 0. It is null before the first Animate and after that keyframe is removed.
        /// </summary>
        private KeyFrameBase lastAnimateCKF;

        public ControllerKeyFrameCollection(ChannelBase channel, Slice slice) : base(channel, slice)
        {
        }

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context) {
            base.Serialize(serializer, context);
            // Written after the base data; Deserialize reads the same version in the same order.
            serializer.WriteVersion(1);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context) {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
        }


        protected override void OnDeserialization(object sender) {
            base.OnDeserialization(sender);
        }

        void IFinalDeserializationCallback.OnDeserialization(object sender, System.Runtime.Serialization.StreamingContext context) {
            this.UpdateAllKeyFrames();
        }

        protected override KeyFrameBase CreateKeyFrameInternal(double position)
        {
            return new ControllerKeyFrame(position);
        }

        internal void Disconnect () {
            foreach(ControllerKeyFrame cf in this) {
                cf.Disconnect();
            }
        }

        internal bool Connect (bool forceValidValues, bool tryOnly) {
            bool allConnected = true;

            foreach(ControllerKeyFrame cf in this) {
                // Failures do not stop the loop, so every keyframe still gets a connect attempt.
                if (!cf.Connect(forceValidValues, tryOnly))
                    allConnected = false;
            }
            return allConnected;
        }

        internal override void OnKeyFrameRemoved(KeyFrameBase kf)
        {
            if (this.lastAnimateCKF == kf)
                this.lastAnimateCKF = null;
        }

        public override void Animate(object sender, double position,
            AnimateMode mode, StateConnection scrubConnection) 
        {
            if (keyFrameCount == 0) return;

            if (lastAnimateCKF == null)
                lastAnimateCKF = keyFrames[0];

            int i;
            // A nonzero FallInPeriod result is taken as an offset from the current keyframe's
            // Index. For example, from index 2 a result of -1 moves the check to index 1. The loop
            // ends only on 0.
            while((i = lastAnimateCKF.FallInPeriod(position)) != 0)
                lastAnimateCKF = keyFrames[lastAnimateCKF.Index + i];

            lastAnimateCKF.Animate(sender, position, mode, scrubConnection);
        }

        public override object GetValueAt(double position)
        {
            return KeyFrameBase.NOVALUE;
        }

        public void UpdateAllKeyFrames () {
            this.BeginUpdate();

            // Only the first keyFrameCount entries are touched.
            for(int i = 0; i < this.keyFrameCount; i++)
                keyFrames[i].Invalidate();
            
            this.EndUpdate();
        }
    }
}
