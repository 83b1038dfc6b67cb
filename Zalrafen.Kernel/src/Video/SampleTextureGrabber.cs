/*
 * Acts as a DirectShow sample grabber filter that asks for RGB32 video and moves its frames into a
 * Direct3D 9 texture. The grabber's BufferCB callback copies each frame into one of three
 * system-memory surfaces, taking it from the free list and putting it on the ready list.
 * UpdateFrame paces frames against the average frame time and uploads one ready buffer to a
 * render-target texture. Initialize must run once the pin is connected, because it reads the frame
 * size that every buffer and the texture use. lock(this) guards the lists and the disposed flag
 * that the callback and UpdateFrame share. For interlaced input, TransformMatrix picks a
 * texture-coordinate matrix for each field.
 */
using System;

using DS = Zalrafen.Video.DShowInternal;
using SlimDX;
using SlimDX.Direct3D9;
using System.Collections;

namespace Zalrafen.Video
{
    public class SampleTextureGrabber : BaseFilter, IDisposable, DShowInternal.ISampleGrabberCB
    {
        /// <summary>
        /// One system-memory copy of a frame, along with the grabber's sample time and the moment
        /// it arrived.
        /// </summary>
        private class MemoryBuffer : IDisposable
        {
            private SampleTextureGrabber stg;
            private int index;

            public Surface sysmem;
            public double SampleTime;
            public UInt64 ArrivalTime;

            public MemoryBuffer(SampleTextureGrabber stg, int index)
            {
                this.stg = stg;
                this.index = index;
                // Sized from tex_width and tex_height, so it can only be created after Initialize
                // has set them.
                sysmem = Surface.CreateOffscreenPlain(this.stg.device, stg.tex_width, stg.tex_height, SlimDX.Direct3D9.Format.X8R8G8B8, Pool.SystemMemory);
            }

            public override string ToString()
            {
                return string.Format("Buffer {0}", index);
            }

            public bool Disposed
            {
                get
                {
                    // A null surface also counts as disposed, which lets CreateResources rebuild
                    // it.
                    return sysmem == null ? true : sysmem.Disposed;
                }
            }

            public void Dispose()
            {
                if (sysmem != null)
                    sysmem.Dispose();
                sysmem = null;
            }



        }


        FilterGraph filterGraph = null;
        Device device = null;
        DS.ISampleGrabber iSampleGrabber = null;

        Texture texture = null;
        Surface textureSF = null;

        /// <summary>
        /// free holds buffers the callback may fill, and ready holds filled buffers with the oldest
        /// first.
        /// </summary>
        MemoryBuffer[] sysmem = null;
        ArrayList free;
        ArrayList ready;

        InterlaceMode interlaceMode;

        /// <summary>
        /// Texture-coordinate matrices that select the left or the right half of the packed
        /// texture, one for each field.
        /// </summary>
        Matrix M0;
        Matrix M1;
        /// <summary>
        /// 0 right after a new frame is uploaded, and 1 once UpdateFrame has waited at least once
        /// since then.
        /// </summary>
        int fieldCount = 0;



        int src_width = 0;
        int src_height = 0;
        int tex_width = 0;
        int tex_height = 0;
        double avgTimePerFrame = 0;

        UInt64 created;
        UInt64 lastUsedTakeTime;

        bool disposed = false;

        public bool TransformApply { get { return true; } }
        public SlimDX.Matrix TransformMatrix
        {
            get
            {
                // Even shows M0 right after an upload and M1 after a wait; the other interlaced
                // modes use the reverse order.
                switch (this.interlaceMode)
                {
                    case InterlaceMode.None:
                        return Zalrafen.Kernel.Gfx.MatrixEx.Identity;

                    case InterlaceMode.Even:
                        return fieldCount == 1 ? M1 : M0;

                    default:
                        return fieldCount == 0 ? M1 : M0;
                }
            }
        }



        public Texture Texture { get { return this.texture; } }

        public SampleTextureGrabber(FilterGraph filterGraph, Device device, IProfile_VideoInputConfig config, bool forceAlpha, InterlaceMode interlace)
        {

            Init((DShowInternal.IBaseFilter)Activator.CreateInstance(DShowInternal.TYPE_SampleGrabber));


            this.filterGraph = filterGraph;
            this.device = device;

            // A supplied config's Deinterlace setting overrides the interlace argument.
            this.interlaceMode = config == null ? interlace : config.Deinterlace;

            iSampleGrabber = (DS.ISampleGrabber)IBaseFilter;
            // Callback mode 1 selects BufferCB, which receives a pointer to the frame bytes.
            iSampleGrabber.SetCallback(this, 1);

            DShowInternal.AM_MEDIA_TYPE mt = new DShowInternal.AM_MEDIA_TYPE();

            mt.majortype = DShowInternal.VEnum.GetID(MajorType.Video);
            mt.subtype = DShowInternal.VEnum.GetID(SubType.RGB32);
            mt.formattype = DShowInternal.VEnum.GetID(MediaType.MTFormat.Unknown);

            iSampleGrabber.SetMediaType(ref mt);

            // The grabber keeps no internal copy of the frames, so they arrive only through the
            // callback.
            iSampleGrabber.SetBufferSamples(false);

            // 3 Buffers is the best guess for now
            sysmem = new MemoryBuffer[3];
            free = new ArrayList();
            ready = new ArrayList();

            created = Zalrafen.Kernel.Animation.PerformanceTimerHard.Now;

        }


        /// <summary>
        /// Reads the connected format, so it must be called after the grabber's pins are connected.
        /// </summary>
        public void Initialize()
        {
            DS.AM_MEDIA_TYPE mt = new DS.AM_MEDIA_TYPE();

            iSampleGrabber.GetConnectedMediaType(ref mt);

            try
            {
                // Reads the format block as a VIDEOINFOHEADER.
                DS.VIDEOINFOHEADER vih = (DS.VIDEOINFOHEADER)System.Runtime.InteropServices.Marshal.PtrToStructure(mt.pbFormat, typeof(DS.VIDEOINFOHEADER));

                this.src_width = vih.bmiHeader.biWidth;
                this.src_height = vih.bmiHeader.biHeight;


                // Each texture row holds two source rows side by side, so 720x576 becomes 1440x288
                // with the same pixel count. M11 = 0.5 samples half the width, M31 = 0.5 moves M1
                // onto the right half, M22 = -1 flips v, and the M32 values shift each field by
                // half a source line in opposite directions.
                if (this.interlaceMode != InterlaceMode.None)
                {
                    tex_width = src_width * 2;
                    tex_height = src_height / 2;

                    M0 = Zalrafen.Kernel.Gfx.MatrixEx.Identity;
                    M0.M11 = 0.5f;
                    M0.M22 = -1f;
                    M0.M32 = 0.5f / src_height;

                    M1 = M0;
                    M1.M31 = 0.5f;
                    M1.M32 = -0.5f / src_height;

                }
                else
                {
                    this.tex_width = src_width;
                    this.tex_height = src_height;
                }

                // Converts 100 ns units to seconds, the unit that PerformanceTimerHard.GetElapsed
                // is compared against in UpdateFrame.
                this.avgTimePerFrame = (double)vih.AvgTimePerFrame / 10000000.0;
            }

            finally
            {
                // The connected media type's format block is released here after it has been read.
                if (mt.pbFormat != IntPtr.Zero)
                {
                    System.Runtime.InteropServices.Marshal.FreeCoTaskMem(mt.pbFormat);
                    mt.cbFormat = 0;
                    mt.pbFormat = IntPtr.Zero;
                }
            }


            CreateResources();
        }



        private void CreateResources()
        {
            // The Default-pool render target is recreated only when it is missing or has been
            // disposed, for example after DeviceLost.
            if (texture == null || texture.Disposed)
            {
                this.texture = new Texture(device, this.tex_width, this.tex_height,
                    1, SlimDX.Direct3D9.Usage.RenderTarget, SlimDX.Direct3D9.Format.X8R8G8B8, Pool.Default);

                this.textureSF = texture.GetSurfaceLevel(0);
            }

            // Puts every buffer back on the free list and drops any frames still waiting; only
            // missing or disposed surfaces are reallocated.
            lock (this)
            {
                free.Clear();
                ready.Clear();

                for (int i = 0; i < sysmem.Length; i++)
                {
                    if (sysmem[i] == null || sysmem[i].Disposed)
                    {
                        sysmem[i] = new MemoryBuffer(this, i);
                    }
                    free.Add(sysmem[i]);
                }
            }
        }

        /// <summary>
        /// With all set to false, the system-memory surfaces are kept and only the Default-pool
        /// texture is released; with true they are disposed as well.
        /// </summary>
        private void DestroyResources(bool all)
        {
            lock (this)
            {
                if (texture != null)
                    texture.Dispose();
                texture = null;

                if (textureSF != null)
                    textureSF.Dispose();
                textureSF = null;

                if (all)
                    for (int i = 0; i < sysmem.Length; i++)
                    {
                        if (sysmem[i] != null)
                            sysmem[i].Dispose();
                        sysmem[i] = null;
                    }
            }
        }


        public void DeviceLost(Device device)
        {
            DestroyResources(false);
        }

        public void DeviceReset(Device device)
        {
            CreateResources();
        }


        /// <summary>
        /// Returns false when disposed or when it decides to wait. It returns true otherwise, even
        /// if no buffer was uploaded. With avgTimePerFrame at 0.04 s, it waits while less than 0.03
        /// s has passed since the last upload. Otherwise it looks at the oldest ready buffer: at an
        /// age of 0.02 s or less it waits, at 0.06 s or more it recycles the buffer and checks the
        /// next one, and in between it uploads it.
        /// </summary>
        public bool UpdateFrame()
        {
            lock (this)
            {
                if (disposed)
                    return false;
                UInt64 now = Zalrafen.Kernel.Animation.PerformanceTimerHard.Now;


                if (lastUsedTakeTime != 0)
                {
                    double elapsedSinceLastTaken = Zalrafen.Kernel.Animation.PerformanceTimerHard.GetElapsed(lastUsedTakeTime, now);

                    // check if its the right time
                    if (elapsedSinceLastTaken < this.avgTimePerFrame * 0.75)
                    {
                        // wait some time
                        fieldCount = 1;
                        return false;
                    }
                }

                while (ready.Count > 0)
                {
                    MemoryBuffer b = (MemoryBuffer)ready[0];

                    double elapsed = Zalrafen.Kernel.Animation.PerformanceTimerHard.GetElapsed(b.ArrivalTime, now);

                    // This return leaves fieldCount unchanged.
                    if (elapsed <= this.avgTimePerFrame * 0.5)
                        // not the right time, take this one later
                        return false;

                    else if (elapsed >= this.avgTimePerFrame * 1.5)
                    {
                        // too late, just free this one
                        ready.RemoveAt(0);
                        free.Add(b);
                    }

                    else
                    {
                        lastUsedTakeTime = now;
                        // good buffer, use this one
                        ready.RemoveAt(0);
                        free.Add(b);
                        fieldCount = 0;
                        // The buffer is already back on the free list, but the callback cannot
                        // refill it until this lock is released.
                        device.UpdateSurface(b.sysmem, textureSF);
                        break;
                    }
                }
                return true;
            }
        }




        #region ISampleGrabberCB Members

        /// <summary>
        /// Left empty because SetCallback selected BufferCB.
        /// </summary>
        void DShowInternal.ISampleGrabberCB.SampleCB(double SampleTime, DShowInternal.IMediaSample pSample)
        {
        }

        void DShowInternal.ISampleGrabberCB.BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen)
        {

            lock (this)
            {
                if (disposed)
                    return;

                MemoryBuffer b = null;

                // When no buffer is free, the newest ready frame is overwritten; when none is
                // ready either, the incoming frame is dropped.
                if (free.Count > 0)
                {
                    b = (MemoryBuffer)free[0];
                    free.RemoveAt(0);
                }
                else
                {
                    // this shouldn't happen
                    int last = ready.Count - 1;
                    if (last < 0)
                        return;

                    b = (MemoryBuffer)ready[last];
                    ready.RemoveAt(last);

                }
                b.SampleTime = SampleTime;
                b.ArrivalTime = Zalrafen.Kernel.Animation.PerformanceTimerHard.Now;


                bool locked = false;
                bool added = false;
                DataRectangle r = b.sysmem.LockRectangle(LockFlags.None);
                locked = true;
                try
                {

                    int bl = BufferLen;
                    // Copies at most one source frame of 4 bytes per RGB32 pixel, for example
                    // 720*576*4 = 1658880 bytes.
                    if (bl > src_width * src_height * 4)
                        bl = src_width * src_height * 4;

                    Zalrafen.Kernel.Native.FastCopy.Copy(r.Data.DataPointer, pBuffer, bl);
                    b.sysmem.UnlockRectangle();
                    locked = false;
                    ready.Add(b);
                    added = true;

                }
                finally
                {

                    // If the copy throws, the surface is unlocked and the buffer goes back to free
                    // rather than to ready.
                    if (locked) b.sysmem.UnlockRectangle();
                    if (!added)
                    {
                        free.Add(b);
                    }
                }
            }
        }

        #endregion



        #region IDisposable Members

        /// <summary>
        /// The flag makes BufferCB and UpdateFrame return early from now on; all surfaces and the
        /// texture are then released.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
            this.DestroyResources(true);
        }



        #endregion
    }


}
