/*
 * Plays an animation at an absolute time taken from the Time property, clamped so it is never
 * below zero. ValidateComponent2 reacts to input groups A or B, needs only a slice to be present,
 * and calls Animate only when the time differs from the last one played.
 */
namespace Zalrafen.Kernel.Animation
{
    using System.ComponentModel;
    using System.Runtime.Serialization;

    using Zalrafen.Kernel.CModel;
    using Zalrafen.Kernel.Gfx;
    using Zalrafen.Kernel.IO;

    [Small]
    [MetaData]
    public class TimelineControl : SliceControllerBase
    {
        [VBindable]
        [VCategory("Animation")]
        [DefaultValue(0f)]
        [MinMax(0f, +float.MaxValue, 1f)]
        [Sort(0)]
        public float Time { get { return _Time.Value; } set { _Time.SetValue(value); } }
        private VSingle _Time;

        protected override BGroup InputGroups { get { return base.InputGroups | BGroup.A | BGroup.B; } }

        /// <summary>
        /// Time starts at 0 and belongs to group B, one of the input groups checked in
        /// ValidateComponent2.
        /// </summary>
        public TimelineControl(VSite site, string name) : base(site, name) { _Time = new VSingle(BGroup.B, this, 0f); }

        #region Slice Metadata
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);
            serializer.Write(_Time);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);
            _Time = (VSingle)deserializer.ReadObject();
        }
        #endregion

        protected override void OnAnimationChanged()
        {
            // Cleared so that a new animation is played at the current time on the next validation
            // even if Time is unchanged.
            lastAnimatedTime = null;
            base.OnAnimationChanged();
        }

        double? lastAnimatedTime = null;

        protected override BGroup ValidateComponent2(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, BGroup groups)
        {
            groups = base.ValidateComponent2(renderer, device, groups);
            if ((groups & (BGroup.A | BGroup.B)) != 0 && slice != null)
            {
                double time = _Time.Value;
                // Only the lower bound is enforced here; a time past the end of the slice is
                // passed to Animate unchanged.
                if (time < 0)
                {
                    time = 0;
                }

                if (lastAnimatedTime == null || lastAnimatedTime != time)
                {
                    lastAnimatedTime = time;
                    animation.Animate(slice, time, AnimateMode.Play, null);
                    groups |= BGroup.a | BGroup.b;
                }
            }
            return groups;
        }
    }
}
