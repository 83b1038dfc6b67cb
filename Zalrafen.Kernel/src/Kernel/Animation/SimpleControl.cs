/*
 * Drives an animation from a percentage. Progress, clamped to 0–100, is mapped linearly onto the
 * horizontal range of the controlled slice, and the animation is played at that time.
 * ValidateSlice refreshes the cached range first, and ValidateComponent2 uses it when input group
 * A or B changes, skipping the Animate call when the time has not moved.
 */
namespace Zalrafen.Kernel.Animation
{
    using System;
    using System.ComponentModel;
    using System.Runtime.Serialization;
    
    using Zalrafen.Kernel.CModel;
    using Zalrafen.Kernel.Gfx;
    using Zalrafen.Kernel.IO;
    
    [Small]
    [MetaData]
    public class SimpleControl : SliceControllerBase
    {
        #region Slice Metadata
        /// <summary>
        /// Cached slice range, written only by UpdateSliceBounds. All three are NaN, and validSlice
        /// is false, when the slice has no usable range.
        /// </summary>
        private double minX;
        private double maxX;
        private double delta;
        private bool validSlice;
        #endregion
        
        [VBindable]
        [Percentage]
        [VCategory("Animation")]
        [DefaultValue(0f)]
        [MinMax(0f, 100f, 1f)]
        [Sort(0)]
        public float Progress { get { return _Progress.Value; } set { _Progress.SetValue(value); } }
        private VSingle _Progress;
        
        protected override BGroup InputGroups { get { return base.InputGroups | BGroup.A | BGroup.B; } }
        
        /// <summary>
        /// Progress starts at 0 and belongs to group B, one of the input groups that
        /// ValidateComponent2 checks.
        /// </summary>
        public SimpleControl(VSite site, string name) : base(site, name) { _Progress = new VSingle(BGroup.B, this, 0f); }
        
        #region Slice Metadata Methods
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            
            // The version 1 block follows the base data; Deserialize must read the same fields in
            // the same order.
            serializer.WriteVersion(1);
            serializer.Write(_Progress);
        }
        
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            
            deserializer.ReadVersion(1);
            _Progress = (VSingle)deserializer.ReadObject();
        }
        
        #endregion
        
        #region Slice Functions
        void UpdateSliceBounds()
        {
            double scaleMinY, scaleMaxY;
            // A range is accepted only if the slice reports bounds, neither end is NaN and minX is
            // below maxX; an empty or reversed range turns animation off.
            if (slice != null && slice.GetSliceBounds(out minX, out scaleMinY, out maxX, out scaleMaxY))
            {
                if (!double.IsNaN(minX) && !double.IsNaN(maxX) && minX < maxX)
                {
                    delta = maxX - minX;
                    validSlice = true;
                    return;
                }
            }
            validSlice = false;
            minX = double.NaN;
            maxX = double.NaN;
            delta = double.NaN;
        }
        
        public override void ValidateSlice()
        {
            UpdateSliceBounds();
            base.ValidateSlice();
        }
        
        #endregion
        
        #region Overrides
        protected override void OnAnimationChanged()
        {
            // Forgetting the last time forces the next validation to animate even if Progress is
            // unchanged.
            lastAnimatedTime = null;
            base.OnAnimationChanged();
        }
        
        double? lastAnimatedTime = null;
        
        protected override BGroup ValidateComponent2(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, BGroup groups)
        {
            groups = base.ValidateComponent2(renderer, device, groups);
            if ((groups & (BGroup.A | BGroup.B)) != 0 && validSlice)
            {
                double progress = _Progress.Value;
                if (progress < 0)
                    progress = 0;
                else if (progress > 100)
                    progress = 100;
                
                // Example: minX 2 and maxX 12 give delta 10. Progress 25 becomes 0.25 and time
                // 4.5, while Progress 150 is clamped to 100 and gives time 12.
                progress /= 100;
                
                double time = minX + (delta * progress);
                
                if (lastAnimatedTime == null || lastAnimatedTime != time)
                {
                    lastAnimatedTime = time;
                    animation?.Animate(slice, time, AnimateMode.Play, null);
                    // Groups a and b are reported as changed only when the computed time differs
                    // from the last one.
                    groups |= BGroup.a | BGroup.b;
                }
            }
            return groups;
        }
        #endregion
        
    }
}
