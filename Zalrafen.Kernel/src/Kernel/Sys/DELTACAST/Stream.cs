using System;
using System.Threading;

using static Zalrafen.Kernel.Sys.DELTACAST.VHD;
using Single = System.Single;

namespace Zalrafen.Kernel.Sys.DELTACAST
{
    /// <summary>
    /// Wraps one VHD stream handle opened on a Board. The stream disposes itself when its board is
    /// disposed, so it never outlives the board handle it was opened on.
    /// </summary>
    internal class Stream : VHDObject
    {

        private Board board;
        private IntPtr strmhandle;
        private ManualResetEvent wait;

        #region Properties

        public IntPtr Handle
        {
            get
            {
                return this.strmhandle;
            }
        }

        public Board Board
        {
            get
            {
                return this.board;
            }
        }

        public DviMode DviMode
        {
            get
            {
                this.CheckDisposed();
                int v;
                // The raw int from the library is cast straight to DviMode with no range check, so
                // an unknown value comes back as an undefined enum member.
                VHD.CALL(VHD.VHD_GetStreamProperty(this.strmhandle, VHD.DviStreamProperty.MODE, out v), "Get DVI_MODE");
                return (DviMode)v;
            }
            set
            {
                this.CheckDisposed();
                int v = (int)value;
                VHD.CALL(VHD.VHD_SetStreamProperty(this.strmhandle, VHD.DviStreamProperty.MODE, v), "Set DVI_MODE");
            }

        }

        public DviFormat DviFormat
        {
            get
            {
                this.CheckDisposed();
                DviFormat format = new DviFormat();
                // A failed read does not throw here. The format returned keeps the fields read so
                // far, leaves the rest at their defaults, and carries the error text in Message.
                try
                {
                    int width, height, refreshRate, interlaced;
                    VHD.CALL(VHD.VHD_GetStreamProperty(this.strmhandle, VHD.DviStreamProperty.ACTIVE_WIDTH, out width), "Get DVI_ACTIVE_WIDTH");
                    format.Width = width;

                    VHD.CALL(VHD.VHD_GetStreamProperty(this.strmhandle, VHD.DviStreamProperty.ACTIVE_HEIGHT, out height), "Get DVI_ACTIVE_HEIGHT");
                    format.Height = height;

                    VHD.CALL(VHD.VHD_GetStreamProperty(this.strmhandle, VHD.DviStreamProperty.REFRESH_RATE, out refreshRate), "Get DVI_REFRESH_RATE");
                    format.RefreshRate = refreshRate;

                    VHD.CALL(VHD.VHD_GetStreamProperty(this.strmhandle, VHD.DviStreamProperty.INTERLACED, out interlaced), "Get DVI_INTERLACED");
                    format.Interlaced = (interlaced != 0);
                }
                catch (Exception ex)
                {
                    format.Message = ex.Message;
                }
                return format;
            }
            // Like the other setters, a failure throws. It stops at that step and leaves the
            // values set before it applied.
            set
            {
                this.CheckDisposed();
                VHD.CALL(VHD.VHD_SetStreamProperty(this.strmhandle, VHD.DviStreamProperty.ACTIVE_WIDTH, value.Width), "Set DVI_ACTIVE_WIDTH");
                VHD.CALL(VHD.VHD_SetStreamProperty(this.strmhandle, VHD.DviStreamProperty.ACTIVE_HEIGHT, value.Height), "Set DVI_ACTIVE_HEIGHT");
                // RefreshRate is not written back, so only width, height and interlacing take
                // effect from the value assigned.
                VHD.CALL(VHD.VHD_SetStreamProperty(this.strmhandle, VHD.DviStreamProperty.INTERLACED, value.Interlaced ? 1 : 0), "Set DVI_INTERLACED");
            }
        }

        #endregion


        #region Class Methods and Functions

        /// <summary>
        /// Create a new stream
        /// </summary>
        /// <param name="board"></param>
        /// <param name="streamType"></param>
        public Stream(Board board, StreamType streamType)
            : this(board, streamType, false, SdiStreamProcMode.DisjoinedVideo)
        {
        }

        /// <summary>
        /// Passing true makes the library signal a ManualResetEvent owned by this stream. The
        /// event's handle is passed raw and is not released anywhere in this class.
        /// </summary>
        public Stream(Board board, StreamType streamType, bool useWaitHandle)
            : this(board, streamType, useWaitHandle, SdiStreamProcMode.DisjoinedVideo)
        {
        }

        public Stream(Board board, StreamType streamType, bool useWaitHandle, SdiStreamProcMode procMode)
            : base("Deltacast Stream")
        {
            this.board = board;
            // This subscription is removed in FreeUnmanaged. Without that, a disposed stream would
            // stay reachable from the board's event list.
            this.board.Disposing += board_Disposing;

            if (useWaitHandle)
            {
                this.wait = new ManualResetEvent(false);

                // The native handle is passed without AddRef on the SafeWaitHandle, so the event
                // must stay alive for as long as the stream handle is open.
                VHD.CALL(VHD.VHD_OpenStreamHandle(board.Handle, streamType, procMode, IntPtr.Zero, out strmhandle, this.wait.SafeWaitHandle.DangerousGetHandle()), "OpenStream");
            }
            else
            {
                VHD.CALL(VHD.VHD_OpenStreamHandle(board.Handle, streamType, procMode, IntPtr.Zero, out strmhandle, IntPtr.Zero), "OpenStream");
            }
        }

        void board_Disposing(object sender, EventArgs e)
        {
            this.Dispose();
        }

        /// <summary>
        /// Stops the stream before closing it, and ignores the results of both calls, so teardown
        /// cannot throw. Clearing the handle afterwards makes a second call skip the native calls.
        /// </summary>
        protected override void FreeUnmanaged()
        {
            board.Disposing -= board_Disposing;

            if (this.strmhandle != IntPtr.Zero)
            {
                // A stop on an idle stream is still issued. Its error code is discarded.
                VHD.VHD_StopStream(this.strmhandle);
                VHD.VHD_CloseStreamHandle(this.strmhandle);
            }

            this.strmhandle = IntPtr.Zero;
            base.FreeUnmanaged();
        }

        /// <summary>
        /// Start the stream
        /// </summary>
        public void Start()
        {
            this.CheckDisposed();
            // Every setter that says it must run before start, such as OutputMode, has to be
            // called before this.
            VHD.CALL(VHD.VHD_StartStream(this.strmhandle), "StartStream");
        }

        /// <summary>
        /// Stop the stream
        /// </summary>
        public void Stop()
        {
            this.CheckDisposed();
            VHD.CALL(VHD.VHD_StopStream(this.strmhandle), "StopStream");
        }

        /// <summary>
        /// Gets or sets the Buffer Transfer Scheme for the specified stream (SCHED_[PREFILL | HYBRID | BLIND |NORENDER)
        /// </summary>
        public TransferScheme TransferScheme
        {
            get
            {
                this.CheckDisposed();
                int v;
                VHD.CALL(VHD.VHD_GetStreamProperty(this.strmhandle, CoreStreamProperty.TRANSFER_SCHEME, out v), "Get TRANSFER_SCHEME");
                return (TransferScheme)v;
            }
            set
            {
                this.CheckDisposed();
                int v = (int)value;
                VHD.CALL(VHD.VHD_SetStreamProperty(this.strmhandle, CoreStreamProperty.TRANSFER_SCHEME, v), "Set TRANSFER_SCHEME");
            }
        }

        /// <summary>
        /// Gets or sets the buffer transfer delay in number of frames
        /// </summary>
        public int Delay
        {
            get
            {
                this.CheckDisposed();
                int v;
                VHD.CALL(VHD.VHD_GetStreamProperty(this.strmhandle, CoreStreamProperty.BUFFER_DELAY, out v), "Get BUFFER_DELAY");
                return v;
            }
            set
            {
                this.CheckDisposed();
                int v = value;
                VHD.CALL(VHD.VHD_SetStreamProperty(this.strmhandle, CoreStreamProperty.BUFFER_DELAY, v), "Set BUFFER_DELAY");
            }
        }

        /// <summary>
        /// Gets or sets the video standard (STD_PAL, STD_NTSC, STD_HD, ...)
        /// </summary>
        public VideoStandard VideoStandard
        {
            get
            {
                this.CheckDisposed();
                int v;
                VHD.CALL(VHD.VHD_GetStreamProperty(this.strmhandle, SdiStreamProperty.VIDEO_STANDARD, out v), "Get VIDEO_STANDARD");
                return (VideoStandard)v;
            }
            set
            {
                this.CheckDisposed();
                int v = (int)value;
                VHD.CALL(VHD.VHD_SetStreamProperty(this.strmhandle, SdiStreamProperty.VIDEO_STANDARD, v), "Set VIDEO_STANDARD");
            }
        }

        /// <summary>
        /// Gets or sets the bit packing of the video buffers (BUFF_NONPACKED_8B, BUFF_NONPACKED_10B, BUFF_PACKED_8B, BUFF_PACKED_10B, BUFF_HDYC_8B, BUFF_PACKED_12B, BUFF_PACKED_16B)
        /// </summary>
        public VideoPacking VideoPacking
        {
            get
            {
                this.CheckDisposed();
                int v;
                VHD.CALL(VHD.VHD_GetStreamProperty(this.strmhandle, CoreStreamProperty.BUFFER_PACKING, out v), "Get VIDEO_PACKING");
                return (VideoPacking)v;
            }
            set
            {
                this.CheckDisposed();
                int v = (int)value;
                VHD.CALL(VHD.VHD_SetStreamProperty(this.strmhandle, CoreStreamProperty.BUFFER_PACKING, v), "Set VIDEO_PACKING");
            }
        }

        /// <summary>
        /// Gets or sets the buffer queue Depth in number of slots. The default value is 7, max is 60.
        /// </summary>
        public int BufferDepth
        {
            get
            {
                this.CheckDisposed();
                int v;
                VHD.CALL(VHD.VHD_GetStreamProperty(this.strmhandle, CoreStreamProperty.BUFFERQUEUE_DEPTH, out v), "Get BUFFER_DEPTH");
                return v;
            }
            set
            {
                this.CheckDisposed();
                int v = value;
                VHD.CALL(VHD.VHD_SetStreamProperty(this.strmhandle, CoreStreamProperty.BUFFERQUEUE_DEPTH, v), "Set BUFFER_DEPTH");
            }
        }

        /// <summary>
        /// Gets the current number of Slots in the BufferQueue
        /// </summary>
        public int BufferFilling
        {
            get
            {
                this.CheckDisposed();
                int v;
                VHD.CALL(VHD.VHD_GetStreamProperty(this.strmhandle, CoreStreamProperty.BUFFERQUEUE_FILLING, out v), "Get BUFFER_FILLING");
                return v;
            }
        }

        /// <summary>
        /// Gets or sets the preload depth of the buffer queue, in number of frames.
        /// </summary>
        public int BufferPreload
        {
            get
            {
                this.CheckDisposed();
                int v;
                VHD.CALL(VHD.VHD_GetStreamProperty(this.strmhandle, CoreStreamProperty.BUFFERQUEUE_PRELOAD, out v), "Get BUFFERQUEUE_PRELOAD");
                return v;
            }
            set
            {
                this.CheckDisposed();
                int v = value;
                VHD.CALL(VHD.VHD_SetStreamProperty(this.strmhandle, CoreStreamProperty.BUFFERQUEUE_PRELOAD, v), "Set BUFFERQUEUE_PRELOAD");
            }
        }

        /// <summary>
        /// Gets the total number of SDI frames processed by the stream
        /// </summary>
        public int FramesCount
        {
            get
            {
                this.CheckDisposed();
                int v;
                // This reads the slot count. Whether a slot equals a frame depends on the stream's
                // processing mode.
                VHD.CALL(VHD.VHD_GetStreamProperty(this.strmhandle, CoreStreamProperty.SLOTS_COUNT, out v), "Get FRAMES_COUNT");
                return v;
            }
        }

        /// <summary>
        /// Gets the number of dropped frames
        /// </summary>
        public int FramesDropped
        {
            get
            {
                this.CheckDisposed();
                int v;
                VHD.CALL(VHD.VHD_GetStreamProperty(this.strmhandle, CoreStreamProperty.SLOTS_DROPPED, out v), "Get FRAMES_DROPPED");
                return v;
            }
        }

        /// <summary>
        /// Gets or sets a flag disabling the use of Explicit Video Cycle Output
        /// </summary>
        public bool ForceExclusive
        {
            get
            {
                this.CheckDisposed();
                int v;
                VHD.CALL(VHD.VHD_GetStreamProperty(this.strmhandle, CoreStreamProperty.FORCE_EXCLUSIVE, out v), "Get FORCE_EXCLUSIVE");
                return (v != 0);
            }
            set
            {
                this.CheckDisposed();
                int v = value ? 1 : 0;
                VHD.CALL(VHD.VHD_SetStreamProperty(this.strmhandle, CoreStreamProperty.FORCE_EXCLUSIVE, v), "Set FORCE_EXCLUSIVE");
            }
        }

        /// <summary>
        /// Gets or sets the IO Timeout for specified stream.
        /// </summary>
        public int IOTimeout
        {
            get
            {
                this.CheckDisposed();
                int v;
                VHD.CALL(VHD.VHD_GetStreamProperty(this.strmhandle, CoreStreamProperty.IO_TIMEOUT, out v), "Get IO_TIMEOUT");
                return v;
            }
            set
            {
                this.CheckDisposed();
                int v = value;
                VHD.CALL(VHD.VHD_SetStreamProperty(this.strmhandle, CoreStreamProperty.IO_TIMEOUT, v), "Set IO_TIMEOUT");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the SDI stream must slave its output frequency on the board's genlock input.
        /// </summary>
        public bool TxGenlock
        {
            get
            {
                this.CheckDisposed();
                int v;
                VHD.CALL(VHD.VHD_GetStreamProperty(this.strmhandle, SdiStreamProperty.TX_GENLOCK, out v), "Get TX_GENLOCK");
                return (v != 0);
            }
            set
            {
                this.CheckDisposed();
                int v = value ? 1 : 0;
                VHD.CALL(VHD.VHD_SetStreamProperty(this.strmhandle, SdiStreamProperty.TX_GENLOCK, v), "Set TX_GENLOCK");
            }
        }

        /// <summary>
        /// OutputMode must be set before the SDI stream is started.
        /// </summary>
        public OutputMode OutputMode
        {
            get
            {
                this.CheckDisposed();
                int v;
                VHD.CALL(VHD.VHD_GetStreamProperty(this.strmhandle, CoreStreamProperty.TX_OUTPUT, out v), "Get TX_OUTPUT");
                return (OutputMode)v;
            }
            set
            {
                this.CheckDisposed();
                int v = (int)value;
                VHD.CALL(VHD.VHD_SetStreamProperty(this.strmhandle, CoreStreamProperty.TX_OUTPUT, v), "Set TX_OUTPUT");
            }
        }

        /// <summary>
        /// Prevents the slot from being recycled. The slotHandle can hold here the first slot to be recycled, which is not always the first available slot.
        /// </summary>
        /// <param name="slotHandle">The locked slot or the first available slot to be locked</param>
        /// <param name="err">whether there is any available slot</param>
        /// <returns>True on success</returns>
        public bool LockSlot(out IntPtr slotHandle, out ErrorCode err)
        {
            this.CheckDisposed();
            // This does not throw on failure. The caller must check err, because a timeout or no
            // available slot comes back as a code rather than an exception. slotHandle is only
            // valid when the call returns true.
            err = VHD.VHD_LockSlotHandle(this.strmhandle, out slotHandle);

            return (err == ErrorCode.NOERROR);
        }

        /// <summary>
        /// Gets the buffer and associated size of the specified slot
        /// </summary>
        /// <param name="slotHandle">The slot for which the buffer is requested.</param>
        /// <param name="buffer">A pointer to the slot buffer.</param>
        /// <param name="size">The size of the buffer.</param>
        /// <returns>True on success</returns>
        public bool GetSlotBuffer(IntPtr slotHandle, out IntPtr buffer, out int size)
        {
            // Buffer index 0 is always requested, which is the first buffer of the slot. Unlike
            // the other members, this call does not check disposal.
            ErrorCode err = VHD.VHD_GetSlotBuffer(slotHandle, 0, out buffer, out size);

            return (err == ErrorCode.NOERROR);
        }

        /// <summary>
        /// Releases the slot that has been previously locked so that it can be recycled by the system.
        /// </summary>
        /// <param name="slotHandle">The slot to release.</param>
        public void UnlockSlot(IntPtr slotHandle)
        {
            this.CheckDisposed();
            // Each slot that was locked must be unlocked exactly once, or the queue runs out of
            // slots to recycle.
            VHD.CALL(VHD.VHD_UnlockSlotHandle(slotHandle), "UnlockSlot");
        }

        /// <summary>
        /// Retrieves the timestamp for the specified slot. If the stream is not a capture stream, 0 will be returned.
        /// </summary>
        /// <param name="slotHandle">The slot for which the timestamp is requested</param>
        /// <returns>The timestamp retrieved for the specified slot.</returns>
        public uint GetSlotTimestamp(IntPtr slotHandle)
        {
            this.CheckDisposed();
            uint timestamp;
            VHD.CALL(VHD.VHD_GetSlotTimestamp(slotHandle, out timestamp), "GetSlotTimestamp");
            return timestamp;
        }

        /// <summary>
        /// Retrieves the audio buffers contained in the specified SDI slot.
        /// </summary>
        /// <param name="slotHandle">The slot for which audio buffers must be extracted.</param>
        /// <param name="audioInfo">The audio buffers obtained.</param>
        public static void ExtractAudio(IntPtr slotHandle, ref AudioInfo audioInfo)
        {
            // audioInfo is passed by ref so the library can fill in its buffer sizes and pointers
            // in place. The caller must set up the buffers before the call.
            VHD.CALL(VHD.VHD_SlotExtractAudio(slotHandle, ref audioInfo), "SlotExtractAudio");
        }

        /// <summary>
        /// Embeds the specified audio buffers in the specified SDI slot.
        /// </summary>
        /// <param name="slotHandle">The slot handle  used to embed audio buffers.</param>
        /// <param name="audioInfo">The audio buffers to embed.</param>
        /// <param name="ignoreBufferTooSmall">Determines if the buffer too small exception should throw </param>
        public static void EmbedAudio(IntPtr slotHandle, ref AudioInfo audioInfo, bool ignoreBufferTooSmall)
        {
            // A too-small buffer can be tolerated because the library skips that audio block
            // instead of writing past the buffer end. Every other error still throws through CALL.
            ErrorCode err = VHD.VHD_SlotEmbedAudio(slotHandle, ref audioInfo);

            // If the buffer passed to the function is too small, the audio block is skipped.
            // So we don't need some of the related audio blocks when this method failed.
            if (err == ErrorCode.BUFFERTOOSMALL && ignoreBufferTooSmall)
                return;
            VHD.CALL(err, "SlotEmbedAudio");
        }

        /// <summary>
        /// Gets the size in number of samples for the audio block for the specified format and mode.
        /// </summary>
        /// <param name="format">The audio format (AUDIO_FORMAT_32 or AUDIO_FORMAT_16).</param>
        /// <param name="mode">The audio mode (AUDIO_MODE_MONO, AUDIO_MODE_DOUBLE or AUDIO_MODE_QUAD).</param>
        /// <returns>The size of the audio block in number of samples per channel</returns>
        public static int GetAudioBlockSize(AudioFormat format, AudioMode mode)
        {
            return VHD.VHD_GetBlockSize(format, mode);
        }

        /// <summary>
        /// Computes the number of audio samples to embed in an SDI frame, given its frame number.
        /// </summary>
        /// <param name="videoStd">The SDI video standard.</param>
        /// <param name="clock1001">Set to TRUE if the SDI is at 1001 factor.</param>
        /// <param name="samplingRate">The audio sampling rate (see ::HD_AUDIO_SAMPLING_RATE).</param>
        /// <param name="frameNumber">The frame number to compute the audio samples for (use 0 for the first frame of the captured SDI stream).</param>
        /// <returns>This function returns the computed number of samples for the specified frame.</returns>
        public static int GetAudioNumberOfSamples(VideoStandard videoStd, bool clock1001, AudioSamplingRate samplingRate, int frameNumber)
        {
            // The sample count can differ from frame to frame, for example at a 1001 clock, so
            // frameNumber must count from 0 on the first frame captured.
            return VHD.VHD_GetNbSamples(videoStd, clock1001 ? 1 : 0, samplingRate, frameNumber);
        }

        /// <summary>
        /// The largest number of audio samples of any frame: the count repeats every five frames.
        /// </summary>
        public static int GetAudioNumberOfSamples(VideoStandard videoStd, bool clock1001, AudioSamplingRate samplingRate)
        {
            int max = 0;
            for (int frame = 0; frame < 5; frame++)
                max = Math.Max(max, GetAudioNumberOfSamples(videoStd, clock1001, samplingRate, frame));
            return max;
        }
        #endregion
    }
}
