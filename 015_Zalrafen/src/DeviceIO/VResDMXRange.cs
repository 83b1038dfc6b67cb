/*
 * Wraps a DMX Range as a renderer resource that owns it. Validity and liveness both mean that a
 * range is held. The constructor and SetRange both go through DisposeResource, so storing a range
 * first disposes and drops the one held before.
 */
using System;
using Zalrafen.Kernel.Gfx;
using Microsoft.DirectX.Direct3D;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Remoting;

namespace Zalrafen.DeviceIO
{
    public class VResDMXRange : VResource
    {
        private Zalrafen.DeviceIO.DMX.Range range;

        public override bool IsValid { get { return range != null; } }

        public override bool IsAlive { get { return range != null; } }

        public override object Value { get { return range; } }

        public Zalrafen.DeviceIO.DMX.Range Range { get { return range; } }

        public void SetRange(Zalrafen.DeviceIO.DMX.Range range)
        {
            // DisposeResource also runs the base class disposal, not only the range's own Dispose.
            DisposeResource();
            this.range = range;
        }

        #region IDisposable Members

        public VResDMXRange(VResourceManager manager, Zalrafen.DeviceIO.DMX.Range range)
            : base(manager, null, typeof(Zalrafen.DeviceIO.DMX.Range))
        {
            SetRange(range);
        }

        /// <summary>
        /// Errors from the range's Dispose are ignored and the field is cleared either way, so a
        /// second call reaches only the base disposal.
        /// </summary>
        protected override void DisposeResource()
        {
            if (range != null)
            {
                try
                {
                    range.Dispose();
                }
                catch
                {
                }
                range = null;
            }
            base.DisposeResource();
        }

        #endregion
    }
}
