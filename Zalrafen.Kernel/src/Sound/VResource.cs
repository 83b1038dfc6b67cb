/*
 * Wraps sound buffers as managed resources so the resource manager can track their validity,
 * category and memory cost. VResSoundBuffer holds a VSecondaryBuffer and asks it for its size.
 * VResBuffer3D holds a SoundBuffer3D along with a size and buffer index supplied by the caller. In
 * both, Set disposes and replaces the held buffer and increments generation, and
 * DisposeResourceInternal disposes the buffer and clears the reference before base cleanup.
 */
using System;
using Zalrafen.Kernel.Gfx;
using System.ComponentModel;
using SlimDX.Multimedia;
using SlimDX.DirectSound;
using System.Threading;

namespace Zalrafen.Sound 
{
	//--------------------------------------------------------------------------

	[Description("Sound")]
	public class VResSoundBuffer : VResource
	{
        /// <summary>
        /// The resource owns this buffer. IsAlive, IsValid and Value all derive from it, so a null
        /// buffer reads as dead and invalid.
        /// </summary>
        private VSecondaryBuffer buffer;

        public override bool IsAlive { get { return buffer != null; } }
        public override bool IsValid { get { return buffer != null; } }
        public override object Value { get { return buffer; } }
        
        public override ResourceInfo ResourceInformation
        { get 
        {
            // The name is only filled in when the parameter set can supply one; otherwise the info
            // carries null.
            string resName = null;
            if (ParameterSet is IResourcePSName)
                resName = ((IResourcePSName)ParameterSet).GetResourcePSName();

            return new ResourceInfo(ResourceCategories.VideoAudio, resName); 
        } }
        
        public override ResourceMemoryLoad ResourceMemoryUse
        {
            get
            {
                if (buffer == null)
                    return ResourceMemoryLoad.None;

                // Memory comes from the buffer itself, which multiplies one buffer's bytes by its
                // entry count in multi-play mode.
                return new ResourceMemoryLoad(
                    new MemoryUsage((long)buffer.GetMemoryUsage(), true),
                    MemoryUsage.None);
            }
        }

        /// <summary>
        /// Provides the actual Resource. Only call when a SoundBuffer was provided at creation time!!
        /// </summary>
        public VSecondaryBuffer Buffer { get { return buffer; } }

        public VResSoundBuffer(VResourceManager resManager, VSecondaryBuffer buffer, string name)
            : base(resManager, null) { Set(buffer, name); }

        /// <summary>
        /// Disposes any buffer already held before storing the new one, then increments generation
        /// to mark the content as changed.
        /// </summary>
        public void Set(VSecondaryBuffer buffer, string name)
        {
            if (this.buffer != null) this.buffer.Dispose();

            this.buffer = buffer;
            
            generation++;
        }
        
        protected override void DisposeResourceInternal()
        {
            if (buffer != null)
            {
                buffer.Dispose();
                buffer = null;
            }
                
            base.DisposeResourceInternal();
        }
	}

	//--------------------------------------------------------------------------

    [Description("Sound")]
    public class VResBuffer3D : VResource
    {
        /// <summary>
        /// Reported as the memory use. It is taken as given and never measured from the buffer.
        /// </summary>
        private uint memorySize;
        private SoundBuffer3D buffer;
        /// <summary>
        /// Stored with the buffer and returned unchanged by SecondaryBufferIndex.
        /// </summary>
        private int secondaryBufferIndex;

        public override bool IsAlive { get { return buffer != null; } }
        public override bool IsValid { get { return buffer != null; } }
        public override object Value { get { return buffer; } }

        public override ResourceInfo ResourceInformation
        {
            get
            {
                string resName = null;
                if (ParameterSet is IResourcePSName)
                    resName = ((IResourcePSName)ParameterSet).GetResourcePSName();

                return new ResourceInfo(ResourceCategories.VideoAudio, resName); 
            } 
        }

        public override ResourceMemoryLoad ResourceMemoryUse
        {
            get
            {
                if (buffer == null)
                    return ResourceMemoryLoad.None;

                return new ResourceMemoryLoad(new MemoryUsage((long)memorySize, true), MemoryUsage.None);
            }
        }

        /// <summary>
        /// Provides the actual Resource. Only call when a SoundBuffer was provided at creation time!!
        /// </summary>
        public SoundBuffer3D Buffer { get { return buffer; } }

        /// <summary>
        /// Provides the actual Resource. Only call when a SoundBuffer was provided at creation time!!
        /// </summary>
        public int SecondaryBufferIndex { get { return secondaryBufferIndex; } }

        public VResBuffer3D(
            VResourceManager resManager, 
            SoundBuffer3D buffer, 
            int  secondaryBufferIndex, 
            string name, 
            uint memorySize) 
            : base(resManager, null) { Set(buffer, secondaryBufferIndex, name, memorySize); }

        /// <summary>
        /// Follows the same pattern as VResSoundBuffer.Set: dispose the old buffer, store the new
        /// values, then increment generation.
        /// </summary>
        public void Set(SoundBuffer3D buffer, int secondaryBufferIndex, string name, uint memorySize)
        {
            if (this.buffer != null)
                this.buffer.Dispose();

            this.buffer = buffer;
            this.secondaryBufferIndex = secondaryBufferIndex;
            this.memorySize = memorySize;
            
            generation++;
        }
        
        /// <summary>
        /// Warning! Only call the underlying SoundBuffer directly from the Rendering Thread!
        /// use this resource's DisposeResource-Method.
        /// </summary>
        public void DisposeSoundBuffer() { DisposeResource(); }

        /// <summary>
        /// Skips Dispose when the buffer is already disposed, but clears the reference either way.
        /// </summary>
        protected override void DisposeResourceInternal()
        {
            if (buffer != null && !buffer.Disposed)
                buffer.Dispose();

            buffer = null;

            base.DisposeResourceInternal();
        }
    }
}
