/*
 * Holds the keyframes of a graph controller channel and drives them during playback. Animate
 * starts from the keyframe it found on the previous call. It moves by the offsets FallInPeriod
 * returns until the position lies in that keyframe's period, then lets that keyframe animate.
 * Serialization appends a version marker after the base data. Once deserialization completes,
 * every keyframe is invalidated.
 */
using System;
using System.Runtime.Serialization;

using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Animation
{
    public class GraphControllerKeyFrameCollection : KeyFrameCollection, IFinalDeserializationCallback
    {
        /// <summary>
        /// Starting point for the next Animate search; OnKeyFrameRemoved clears it so the search
        /// never starts from a removed keyframe.
        /// </summary>
        private KeyFrameBase lastAnimateGCKF;
        public GraphControllerKeyFrameCollection(ChannelBase channel, Slice slice)
            : base(channel, slice) { }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Deserialize reads this marker back at the same point, after the base data.
            serializer.WriteVersion(1);
        }
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
        }
        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
        }
        void IFinalDeserializationCallback.OnDeserialization(object sender, StreamingContext context)
        {
            UpdateAllKeyFrames();
        }
        #region Protected Class Member Functions

        protected override KeyFrameBase CreateKeyFrameInternal(double position)
        {
            return new GraphControllerKeyFrame(position);
        }
        internal override void OnKeyFrameRemoved(KeyFrameBase kf)
        {
            if (lastAnimateGCKF == kf)
                lastAnimateGCKF = null;
        }

        #endregion

        #region Public Class Member Functions

        public override void Animate(object sender, double position, AnimateMode mode, StateConnection scrubConnection)
        {
            if (keyFrameCount == 0)
            {
                // With no keyframes, the controlled graph, if set, is paused rather than animated.
                if (((GraphControllerChannel)channel).ControlledGraph != null)
                    ((GraphControllerChannel)channel).ControlledGraph.Pause();
                return;
            }
            if (lastAnimateGCKF == null)
                lastAnimateGCKF = keyFrames[0];

            int offset;
            // A nonzero offset means the position is outside this keyframe's period. An offset of
            // 1 moves to the next keyframe, so the search stays short when the position changes
            // little between calls.
            while ((offset = lastAnimateGCKF.FallInPeriod(position)) != 0)
                lastAnimateGCKF = keyFrames[lastAnimateGCKF.Index + offset];
            lastAnimateGCKF.Animate(sender, position, mode, scrubConnection);
        }

        public override object GetValueAt(double position)
        {
            return KeyFrameBase.NOVALUE;
        }

        public void UpdateAllKeyFrames()
        {
            // The loop invalidates keyframes in one batch between BeginUpdate and EndUpdate.
            BeginUpdate();
                for (int i = 0; i < keyFrameCount; i++)
                    keyFrames[i].Invalidate();
            EndUpdate();
        }

        #endregion
    }
}
