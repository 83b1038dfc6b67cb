/*
 * Holds a DirectSound Buffer3D as a resource, together with a secondary-buffer index stored and
 * exposed unchanged. The resource counts as alive and valid exactly while a buffer is held. Set
 * disposes any previous buffer before storing the new one. DisposeResource releases the buffer and
 * clears it before the base cleanup.
 */
using System;
using System.ComponentModel;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Sound
{
    [Description("Sound")]
    public class VResBuffer3D : VResource
    {

        private Microsoft.DirectX.DirectSound.Buffer3D buffer;
        private int secondaryBufferIndex;

        public override bool IsAlive { get { return buffer != null; } }
        public override bool IsValid { get { return buffer != null; } }
        public override object Value { get { return buffer; } }

        public Microsoft.DirectX.DirectSound.Buffer3D Buffer { get { return buffer; } }
        public int SecondaryBufferIndex { get { return secondaryBufferIndex; } }

        /// <summary>
        /// The name argument is accepted but not kept.
        /// </summary>
        public void Set(Microsoft.DirectX.DirectSound.Buffer3D buffer, int secondaryBufferIndex, string name)
        {
            // The old buffer is disposed before the new one and its index replace it.
            if (this.buffer!=null)
                this.buffer.Dispose();

            this.buffer = buffer;
            this.secondaryBufferIndex = secondaryBufferIndex;
        }

        public VResBuffer3D(VResourceManager resManager, Microsoft.DirectX.DirectSound.Buffer3D buffer, int secondaryBufferIndex, string name)
            : base(resManager, null, typeof(Microsoft.DirectX.DirectSound.Buffer3D))
        {
            Set(buffer, secondaryBufferIndex, name);
        }

        protected override void DisposeResource()
        {
            // Clearing the field makes IsAlive and IsValid report false afterwards.
            if (buffer != null)
            {
                buffer.Dispose();
                buffer = null;
            }

            base.DisposeResource();
        }
    }
}
