/*
 * Wraps the COM surface objects of an Engine so callers get managed types, and every COMException
 * thrown inside their try blocks is rethrown as MvException. SurfaceBase casts its surface to the
 * AV-content interface, wraps its read and write completion handles, and forwards counts,
 * completion signals, flushing and time stamps. SurfacePool links these wrappers into a native
 * pool manager and maps the raw content handed back by Wait or Get to the wrapper registered
 * through Add. Surface2D locks and unlocks the surface's front face to reach its memory.
 * SurfaceUserBuffer points a surface at a caller-supplied buffer.
 */
using System;
using System.Runtime.InteropServices;

namespace Zalrafen.Kernel.Sys.Matrox
{
#pragma warning disable 1591, 1573
    public class SurfaceBase
    {
        internal SurfaceBase(Engine engine, MvInternal.IMvSurface surface, bool isAlias)
        {

            this.engine = engine;
            this.surface = surface;
            this.isAlias = isAlias;

            // This cast and the two handle queries run outside any try, so a failure here comes
            // out as the raw exception rather than MvException.
            this.avContent = (MvInternal.IMvAVContent)this.surface;

            IntPtr p1;
            avContent.GetReadCompletionEvent(out p1);

            IntPtr p2;
            avContent.GetWriteCompletionEvent(out p2);

            readCompletionEvent = new NativeWaitHandle(p1);
            writeCompletionEvent = new NativeWaitHandle(p2);
        }

        internal Engine engine;
        internal MvInternal.IMvSurface surface;
        internal MvInternal.IMvAVContent avContent;

        /// <summary>
        /// Fixed at construction; only aliases accept AssignSurface.
        /// </summary>
        internal bool isAlias;
        public bool IsAlias { get { return isAlias; } }

        NativeWaitHandle readCompletionEvent;
        public NativeWaitHandle ReadCompletionEvent { get { return readCompletionEvent; } }
        NativeWaitHandle writeCompletionEvent;
        public NativeWaitHandle WriteCompletionEvent { get { return writeCompletionEvent; } }

        public void AssignSurface(SurfaceBase sf, ScanMode scanMode, bool readOnly)
        {
            // Rejects non-alias surfaces before any COM call is made.
            if (!isAlias) throw new InvalidOperationException("not an alias");
            try
            {
                // readOnly picks read-only or write alias access; scanMode is passed through
                // unchanged.
                surface.AssignAliasReferenceEx(sf.surface, readOnly ? MvInternal.EMvAliasAccessType.keMvAliasAccessTypeReadOnly : MvInternal.EMvAliasAccessType.keMvAliasAccessTypeWrite, scanMode);
            }
            catch (COMException ex)
            {
                throw new MvException(ex);
            }
        }

        public void Clear(StdColor color, float alpha, int threadPoolIndex)
        {
            try
            {
                // StdColor is cast straight to EMvColor, so both enums must share the same numeric
                // values.
                surface.Clear((MvInternal.EMvColor)color, alpha, threadPoolIndex);
            }
            catch (COMException ex)
            {
                throw new MvException(ex);
            }
        }

        public void Flush()
        {
            try
            {
                avContent.Flush();
            }
            catch (COMException ex)
            {
                throw new MvException(ex);
            }
        }

        /// <summary>
        /// Each read queries the native object again, with no caching; GetReadCount below makes the
        /// same call.
        /// </summary>
        public int ReadCount
        {
            get
            {
                try
                {
                    int v;
                    avContent.GetReadCount(out v);
                    return v;
                }
                catch (COMException ex)
                {
                    throw new MvException(ex);
                }
            }
        }

        public void IncrementReadCount()
        {
            try
            {
                this.avContent.IncrementReadCount();
            }
            catch (COMException ex)
            {
                throw new MvException(ex);
            }
        }

        public int WriteCount
        {
            get
            {
                try
                {
                    int v;
                    avContent.GetWriteCount(out v);
                    return v;
                }
                catch (COMException ex)
                {
                    throw new MvException(ex);
                }
            }
        }

        public void IncrementWriteCount()
        {
            try
            {
                avContent.IncrementWriteCount();
            }
            catch (COMException ex)
            {
                throw new MvException(ex);
            }
        }

        public int GetReadCount()
        {
            try
            {
                int v;
                this.avContent.GetReadCount(out v);

                return v;
            }
            catch (COMException ex)
            {
                throw new MvException(ex);
            }
        }

        public int GetWriteCount()
        {
            try
            {
                int v;
                this.avContent.GetWriteCount(out v);

                return v;
            }
            catch (COMException ex)
            {
                throw new MvException(ex);
            }
        }

        public bool IsReadyForRead()
        {
            try
            {
                return avContent.IsReadyForRead();
            }
            catch (COMException ex)
            {
                throw new MvException(ex);
            }
        }

        public void SignalReadCompletion()
        {
            try
            {
                avContent.SignalReadCompletion();
            }
            catch (COMException ex)
            {
                throw new MvException(ex);
            }
        }

        public void SignalWriteCompletion()
        {
            try
            {
                avContent.SignalWriteCompletion();
            }
            catch (COMException ex)
            {
                throw new MvException(ex);
            }
        }

        /// <summary>
        /// Each get and set goes to the native object; the setter passes its value by ref.
        /// </summary>
        public ulong TimeStampInfo
        {
            get
            {
                try
                {
                    ulong v;
                    avContent.GetTimeStampInfo(out v);
                    return v;
                }
                catch (COMException ex)
                {
                    throw new MvException(ex);
                }
            }
            set
            {
                try
                {
                    avContent.SetTimeStampInfo(ref value);
                }
                catch (COMException ex)
                {
                    throw new MvException(ex);
                }
            }
        }
    }

    /// <summary>
    /// Passes itself as the completion observer when the pool manager is created.
    /// </summary>
    public class SurfacePool : MvInternal.IMvAVContentCompletionObserver
    {
        MvInternal.IMvAVContentPoolManager pool;

        public int Count
        {
            get { return pool.GetNumberOfLinkedAVContent(); }
        }


        /// <summary>
        /// Maps each linked COM content object to its wrapper, because the pool hands back only the
        /// raw content.
        /// </summary>
        private System.Collections.Hashtable surfaces;

        internal SurfacePool(Engine engine, string name)
        {
            try
            {
                // name and this are passed through to the engine's pool manager.
                engine.engine.CreateAVContentPoolManager(16, this, name, out pool);
                surfaces = new System.Collections.Hashtable();
            }
            catch (COMException ex)
            {
                throw new MvException(ex);
            }
        }

        public void Add(SurfaceBase surface)
        {
            try
            {
                pool.LinkAVContent(surface.avContent);
                // The table entry is written only after LinkAVContent succeeds, so a failed link
                // is not recorded; adding the same surface again overwrites its entry.
                surfaces[surface.avContent] = surface;
            }
            catch (COMException ex)
            {
                throw new MvException(ex);
            }
        }

        /// <summary>
        /// Wait for a free surface, i.e. a surface that is not locked
        /// </summary>
        /// <returns>The surface or <c>null</c> if called during termination of all threads.</returns>
        public SurfaceBase Wait()
        {
            try
            {
                MvInternal.IMvAVContent a;
                // The pool call reports its status as an HRESULT instead of throwing, so it is
                // checked by hand below.
                uint hr = this.pool.WaitForAVContent(out a);

                switch (hr)
                {
                    // Success continues, the shutdown code returns null, and any other code
                    // becomes a COMException carrying that code, which the outer catch rethrows as
                    // MvException.
                    case S_OK:
                        break;
                    case MOTIF_ENGINE_SHUTITNG_DOWN:
                        return null;
                    default:
                        throw new COMException("GetAVContent failed", (int)hr);
                }

                // A null content, or one never registered through Add, gives null.
                return a == null ? null : (SurfaceBase)surfaces[a];
            }
            catch (COMException ex)
            {
                throw new MvException(ex);
            }
        }

        /// <summary>
        /// Get a free surface, i.e. a surface that is not locked
        /// </summary>
        /// <returns>The surface or <c>null</c> if called during termination of all threads.</returns>
        public SurfaceBase Get()
        {
            try
            {
                MvInternal.IMvAVContent a;
                // Same status handling as Wait; only the pool call differs.
                uint hr = this.pool.GetAVContent(out a);
                switch (hr)
                {
                    case S_OK:
                        break;
                    case MOTIF_ENGINE_SHUTITNG_DOWN:
                        return null;
                    default:
                        throw new COMException("GetAVContent failed", (int)hr);
                }

                return a == null ? null : (SurfaceBase)surfaces[a];
            }
            catch (COMException ex)
            {
                throw new MvException(ex);
            }
        }

        /// <summary>
        /// Held as uint because the value exceeds int.MaxValue, which lets it be compared directly
        /// with the returned status.
        /// </summary>
        private const uint MOTIF_ENGINE_SHUTITNG_DOWN = 0x89998043;
        private const uint S_OK = 0;

        #region IMvAVContentCompletionObserver Members

        void MvInternal.IMvAVContentCompletionObserver.OnAVContentCompletion(MvInternal.IMvAVContent content)
        {
            // Completion notices are only written to the console; no surface or pool state
            // changes.
            Console.WriteLine("OnAVContentCompletion");
        }

        #endregion
    }

    public class Surface2D : SurfaceBase
    {
        internal Surface2D(Engine engine, MvInternal.IMvSurface surface, bool isAlias)
            : base(engine, surface, isAlias)
        {
        }

        /// <summary>
        /// Locks level 0 of the front face and returns the buffer address with rowPitch set to the
        /// bytes per row, so pixel row y starts at the returned pointer plus y times rowPitch.
        /// Unlock must be called afterwards.
        /// </summary>
        public IntPtr Lock(out int rowPitch)
        {
            try
            {
                MvInternal.SMvLockSurfaceDescription d = new MvInternal.SMvLockSurfaceDescription();
                // The description's size field is set from Engine.SizeOf before it goes to Lock.
                d.size = Engine.SizeOf(d);
                surface.Lock(0, MvInternal.EMvFaceType.keMvFaceTypeFront, ref d);
                rowPitch = (int)d.ulRowPitchInBytes;
                return d.pBuffer;
            }
            catch (COMException ex)
            {
                throw new MvException(ex);
            }
        }

        public void Unlock()
        {
            try
            {
                // Unlocks the same level and face that Lock locks.
                surface.Unlock(0, MvInternal.EMvFaceType.keMvFaceTypeFront);
            }
            catch (COMException ex)
            {
                throw new MvException(ex);
            }
        }

    }

    public class SurfaceUserBuffer : SurfaceBase
    {
        /// <summary>
        /// Kept from construction and reused on every Assign, so only the buffer fields change
        /// between calls.
        /// </summary>
        MvInternal.SMvUserBufferSurfaceDescription desc;

        internal SurfaceUserBuffer(Engine engine, MvInternal.IMvSurface surface, MvInternal.SMvUserBufferSurfaceDescription desc)
            : base(engine, surface, false)
        {
            // Always created as a non-alias, so AssignSurface throws for it.
            this.desc = desc;
        }

        public void Assign(IntPtr buffer, int bufferSizeInBytes, int rowPitchInBytes)
        {
            try
            {
                // The stored description is updated before the call, so it keeps the new values
                // even if the assignment fails.
                desc.pBuffer = buffer;
                desc.ulBufferSizeInBytes = bufferSizeInBytes;
                desc.ulRowPitchInBytes = rowPitchInBytes;
                surface.AssignUserBufferReference(ref desc);
            }
            catch (COMException ex)
            {
                throw new MvException(ex);
            }
        }
    }
#pragma warning restore
}
