/*
 * Holds a VSecondaryBuffer as a resource, alive and valid exactly while one is held. Set disposes
 * the previous wrapper, with all of its buffers, before replacing it. DisposeResource does the
 * same and then runs the base cleanup.
 */
using System;
using System.ComponentModel;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Sound
{
    [Description("Sound")]
    public class VResSoundBuffer : VResource
    {
        VSecondaryBuffer buffer;

        public override bool IsAlive         { get { return buffer != null; } }
        public override bool IsValid         { get { return buffer != null; } }
        public override object Value         { get { return buffer; } }

        public VSecondaryBuffer Buffer       { get { return buffer; } }
        
        public void Set(VSecondaryBuffer buffer, string name)
        {
            // Disposing the old wrapper stops nothing separately; its Dispose releases every
            // buffer it owns.
            if (this.buffer != null) this.buffer.Dispose();

            this.buffer = buffer;  
        }

        public VResSoundBuffer(VResourceManager resManager, VSecondaryBuffer buffer, string name)
            : base(resManager, null, typeof(VSecondaryBuffer))
        {
            Set(buffer, name);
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
