/*
 * Keeps the CPU from running far ahead of the GPU using two 2x2 offscreen surfaces. Each Flip
 * queues a fill on one surface and reads a pixel back from the other, which was filled in the
 * previous call. The CPU therefore waits until the GPU has processed that earlier work. The
 * surfaces live in the default pool, so they are released when the device is lost and recreated
 * after a reset.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

using SlimDX;
using SlimDX.Direct3D9;

namespace Zalrafen.Kernel.Gfx
{
    class InputLagHelper : IDisposable
    {
        private VDevice device;
        private Surface[] sf = new Surface[2];

        private Rectangle rect;
        private int current;

        public InputLagHelper(VDevice device)
        {
            this.device = device;

            this.device.DeviceLost += new EventHandler(device_DeviceLost);
            this.device.DeviceReset += new EventHandler(device_DeviceReset);

            rect = new Rectangle(0, 0, 2, 2);

            Create();
        }

        /// <summary>
        /// Called once per frame; skips any surface that is null, e.g. while the device is lost.
        /// </summary>
        public void Flip()
        {
            if (sf[current] != null)
                device.Device.ColorFill(sf[current], rect, new Color4());

            current = 1 - current;

            if (sf[current] != null)
            {
                // Locking waits for pending GPU work on the surface; the value read is discarded.
                DataRectangle r = sf[current].LockRectangle(LockFlags.ReadOnly);
                Marshal.ReadInt32(r.Data.DataPointer);
                sf[current].UnlockRectangle();
            }
        }

        void device_DeviceReset(object sender, EventArgs e)
        {
            Destroy();
            Create();
        }

        void device_DeviceLost(object sender, EventArgs e)
        {
            Destroy();
        }

        private void Destroy()
        {
            for (int i = 0; i < 2; ++i)
                if (sf[i] != null)
                {
                    sf[i].Dispose();
                    sf[i] = null;
                }
        }

        private void Create()
        {
            if (device != null)
            {
                for (int i = 0; i < 2; ++i)
                    sf[i] = Surface.CreateOffscreenPlain(device.Device,  2, 2, SlimDX.Direct3D9.Format.A8R8G8B8, Pool.Default);
            }
        }


        public void Dispose()
        {
            Destroy();
            // Removal with new delegates works because delegates for the same method and target
            // compare equal.
            this.device.DeviceLost -= new EventHandler(device_DeviceLost);
            this.device.DeviceReset -= new EventHandler(device_DeviceReset);
            device = null;
        }
    }
}
