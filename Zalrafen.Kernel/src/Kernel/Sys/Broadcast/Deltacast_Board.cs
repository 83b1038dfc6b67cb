/*
 * Drives a video board through the DELTACAST wrapper as a BroadcastBoard. The constructor maps the
 * configured format to a board standard, opens or reuses cached board handles, sets genlock and
 * the watchdog, and then, by operation mode, configures the keyer, the output stream and, for
 * internal keying, a background receive stream. Each rendered frame reaches FrameDone, which
 * starts the output late if needed, copies the YUV render target into a locked output slot, mixes
 * and embeds audio, and rearms the watchdog. Deltacast_Input receives slots, keeps their audio in
 * an AudioBuffer and uploads their video, and Pcm24Stream lets MixAudio sum packed 24-bit samples
 * as floats.
 */
using System;
using System.Collections.Generic;
using SlimDX.Direct3D9;
using System.Runtime.InteropServices;
using Zalrafen.Kernel.Gfx;
using System.Drawing;

namespace Zalrafen.Kernel.Sys.Broadcast
{
  class Deltacast_Board : BroadcastBoard
  {
    /// <summary>
    /// Source name for the VLog calls of the board; the embed warning in MixAudio uses its own name
    /// instead.
    /// </summary>
    internal const string MODULE = "Deltacast";

    Deltacast_Configuration config;
    int boardIndex;

    /// <summary>
    /// Output standard chosen by TranslateVideoStandard; it is used for the output stream, the
    /// background stream, receive streams without SD-on-HD, and the per-frame audio sample count.
    /// </summary>
    Zalrafen.Kernel.Sys.DELTACAST.VideoStandard deltacastVideoStandard;
    /// <summary>
    /// PAL or NTSC format of SD inputs on an HD output, or the default value when there is none;
    /// always set in the finally block of TranslateVideoStandard, even when translation fails.
    /// </summary>
    VideoFormat inputVideoFormat;
    /// <summary>
    /// Stays Unknown unless SD-on-HD input is configured with a 50/25 or 59.94/29.97 rate; any
    /// other value makes inputs from the second Deltacast_Input constructor receive in this SD
    /// standard.
    /// </summary>
    Zalrafen.Kernel.Sys.DELTACAST.VideoStandard deltacastInputVideoStandard;
    /// <summary>
    /// True for the 59.94 and 29.97 rates; copied into ClockSystem of each newly created board
    /// handle and passed to AudioBuffer for its sample count.
    /// </summary>
    bool deltacastClockSystem1001;

    /// <summary>
    /// Handle for the board at boardIndex, taken from the cache through GetBoard; Dispose sets it
    /// to null after disposing all cached handles.
    /// </summary>
    Zalrafen.Kernel.Sys.DELTACAST.Board deltacastBoard;
    /// <summary>
    /// One handle per board index, shared by the main board and by inputs that live on other
    /// boards; filled by GetBoard and emptied by Dispose.
    /// </summary>
    Dictionary<int, Zalrafen.Kernel.Sys.DELTACAST.Board> boardInstances;

    Zalrafen.Kernel.Sys.DELTACAST.Stream videoOutStream;
    Zalrafen.Kernel.Sys.DELTACAST.Stream internalKeyBackgroundStream;
    /// <summary>
    /// False until the output stream has started; while false, FrameDone retries the start each
    /// frame and skips the slot copy if the retry fails.
    /// </summary>
    bool videoOutStreamStarted;

    /// <summary>
    /// True when the configured watchdog timer is positive; FrameDone then reloads the timer and
    /// rearms the watchdog after each copied frame.
    /// </summary>
    bool rearmWatchdog;

    /// <summary>
    /// Holds up to sixteen mono 24-bit audio channels in one unmanaged block and the audioInfo
    /// structure that points the library at them. Receive fills it from an input slot,
    /// RetrieveDataSize asks an output slot for its sizes, and Embed writes it back into a slot.
    /// </summary>
    class AudioBuffer : IDisposable
    {
      const Zalrafen.Kernel.Sys.DELTACAST.AudioFormat AUDIO_FORMAT = Zalrafen.Kernel.Sys.DELTACAST.AudioFormat.Bits_24;

      Deltacast_Board.Deltacast_Input input;
      int channelCount;
      int blockSize;
      int maxSamples;
      int maxBuffer;
      int pitch;
      IntPtr buffer;
      int bufferSize;
      
      Zalrafen.Kernel.Sys.DELTACAST.AudioInfo audioInfo;

      /// <summary>
      /// Only channels 0 and 1 of the first group are reachable here, which is all MixAudio asks
      /// for; any other channel reads as size 0.
      /// </summary>
      public int GetDataSize(int channel)
      {
        if (channel == 0)
          return audioInfo.AudioGroups_0.AudioChannels_0.DataSize;
        if (channel == 1)
          return audioInfo.AudioGroups_0.AudioChannels_1.DataSize;
        return 0;
      }

      /// <summary>
      /// A size is stored only when that channel already has an address, which means
      /// PrepareAudioInfo has run; other channels are ignored and the result is always 0.
      /// </summary>
      public int SetDataSize(int channel, int size)
      {
        if (channel == 0)
        {
          if (audioInfo.AudioGroups_0.AudioChannels_0.Data != IntPtr.Zero)
            audioInfo.AudioGroups_0.AudioChannels_0.DataSize = size;
        }
        if (channel == 1)
        {
          if (audioInfo.AudioGroups_0.AudioChannels_1.Data != IntPtr.Zero)
            audioInfo.AudioGroups_0.AudioChannels_1.DataSize = size;
        }
        return 0;
      }

      /// <summary>
      /// Returns the address PrepareAudioInfo gave channel 0 or 1, IntPtr.Zero before that, and
      /// IntPtr.Zero for any other channel.
      /// </summary>
      public IntPtr GetData(int channel)
      {
        if (channel == 0)
          return audioInfo.AudioGroups_0.AudioChannels_0.Data;
        if (channel == 1)
          return audioInfo.AudioGroups_0.AudioChannels_1.Data;
        return IntPtr.Zero;
      }
      
      /// <summary>
      /// Sizes each channel for one frame of 48 kHz audio in the given standard: blockSize bytes
      /// per sample times the sample count, rounded up to a pitch, with channelCount pitches in one
      /// block.
      /// </summary>
      public AudioBuffer(int channelCount, Zalrafen.Kernel.Sys.DELTACAST.VideoStandard videoStandard, bool clockSystem)
      {
        this.channelCount = channelCount;
        this.blockSize = Zalrafen.Kernel.Sys.DELTACAST.Stream.GetAudioBlockSize(Zalrafen.Kernel.Sys.DELTACAST.AudioFormat.Bits_24, Zalrafen.Kernel.Sys.DELTACAST.AudioMode.Mono);
        this.maxSamples = Zalrafen.Kernel.Sys.DELTACAST.Stream.GetAudioNumberOfSamples(videoStandard, clockSystem, Zalrafen.Kernel.Sys.DELTACAST.AudioSamplingRate.ASR_48000);
        this.maxBuffer = blockSize * maxSamples;
        // Rounds up to the next multiple of 1024 bytes: 7680 becomes (7680 + 1023) & ~1023 = 8192,
        // while 8192 stays 8192; with 16 channels the block would be 131072 bytes.
        this.pitch = (this.maxBuffer + 0x3FF) & ~0x3FF;
        bufferSize = this.channelCount * pitch;
        // The block is owned by this object, is not cleared here, and is released only by Dispose.
        this.buffer = Marshal.AllocCoTaskMem(bufferSize);        
      }

      /// <summary>
      /// Points the first channelCount channels at consecutive pitch-sized slices of buffer, in the
      /// order group 0 channels 0 to 3, then groups 1, 2 and 3, and marks each mono 24-bit. With
      /// pitch 8192, channel 1 of group 0 starts at buffer + 8192 and channel 0 of group 1 at
      /// buffer + 32768. A negative dataSize keeps the current sizes; zero or more overwrites them.
      /// Channels past channelCount are left as they were.
      /// </summary>
      void PrepareAudioInfo(int dataSize)
      {
        int chanCount =  0;
        // The address is advanced in 64-bit arithmetic and wrapped back into an IntPtr per
        // channel.
        Int64 address = (Int64)buffer;

        // AudioGroup 0
        if (channelCount > 0)
        {
          audioInfo.AudioGroups_0.AudioChannels_0.Mode = Zalrafen.Kernel.Sys.DELTACAST.AudioMode.Mono;
          if (dataSize >= 0)
            audioInfo.AudioGroups_0.AudioChannels_0.DataSize = dataSize;
          audioInfo.AudioGroups_0.AudioChannels_0.Data = new IntPtr(address);
          audioInfo.AudioGroups_0.AudioChannels_0.BufferFormat = Zalrafen.Kernel.Sys.DELTACAST.AudioFormat.Bits_24;
          chanCount++;
          address += pitch;
        }
        if (channelCount > 1)
        {
          audioInfo.AudioGroups_0.AudioChannels_1.Mode = Zalrafen.Kernel.Sys.DELTACAST.AudioMode.Mono;
          if (dataSize >= 0)
            audioInfo.AudioGroups_0.AudioChannels_1.DataSize = dataSize;
          audioInfo.AudioGroups_0.AudioChannels_1.Data = new IntPtr(address);
          audioInfo.AudioGroups_0.AudioChannels_1.BufferFormat = Zalrafen.Kernel.Sys.DELTACAST.AudioFormat.Bits_24;
          chanCount++;
          address += pitch;
        }
        if (channelCount > 2)
        {
          audioInfo.AudioGroups_0.AudioChannels_2.Mode = Zalrafen.Kernel.Sys.DELTACAST.AudioMode.Mono;
          if (dataSize >= 0)
            audioInfo.AudioGroups_0.AudioChannels_2.DataSize = dataSize;
          audioInfo.AudioGroups_0.AudioChannels_2.Data = new IntPtr(address);
          audioInfo.AudioGroups_0.AudioChannels_2.BufferFormat = Zalrafen.Kernel.Sys.DELTACAST.AudioFormat.Bits_24;
          chanCount++;
          address += pitch;
        }
        if (channelCount > 3)
        {
          audioInfo.AudioGroups_0.AudioChannels_3.Mode = Zalrafen.Kernel.Sys.DELTACAST.AudioMode.Mono;
          if (dataSize >= 0)
            audioInfo.AudioGroups_0.AudioChannels_3.DataSize = dataSize;
          audioInfo.AudioGroups_0.AudioChannels_3.Data = new IntPtr(address);
          audioInfo.AudioGroups_0.AudioChannels_3.BufferFormat = Zalrafen.Kernel.Sys.DELTACAST.AudioFormat.Bits_24;
          chanCount++;
          address += pitch;
        }

        // AudioGroup 1
        if (channelCount > 4)
        {
          audioInfo.AudioGroups_1.AudioChannels_0.Mode = Zalrafen.Kernel.Sys.DELTACAST.AudioMode.Mono;
          if (dataSize >= 0)
            audioInfo.AudioGroups_1.AudioChannels_0.DataSize = dataSize;
          audioInfo.AudioGroups_1.AudioChannels_0.Data = new IntPtr(address);
          audioInfo.AudioGroups_1.AudioChannels_0.BufferFormat = Zalrafen.Kernel.Sys.DELTACAST.AudioFormat.Bits_24;
          chanCount++;
          address += pitch;
        }
        if (channelCount > 5)
        {
          audioInfo.AudioGroups_1.AudioChannels_1.Mode = Zalrafen.Kernel.Sys.DELTACAST.AudioMode.Mono;
          if (dataSize >= 0)
            audioInfo.AudioGroups_1.AudioChannels_1.DataSize = dataSize;
          audioInfo.AudioGroups_1.AudioChannels_1.Data = new IntPtr(address);
          audioInfo.AudioGroups_1.AudioChannels_1.BufferFormat = Zalrafen.Kernel.Sys.DELTACAST.AudioFormat.Bits_24;
          chanCount++;
          address += pitch;
        }
        if (channelCount > 6)
        {
          audioInfo.AudioGroups_1.AudioChannels_2.Mode = Zalrafen.Kernel.Sys.DELTACAST.AudioMode.Mono;
          if (dataSize >= 0)
            audioInfo.AudioGroups_1.AudioChannels_2.DataSize = dataSize;
          audioInfo.AudioGroups_1.AudioChannels_2.Data = new IntPtr(address);
          audioInfo.AudioGroups_1.AudioChannels_2.BufferFormat = Zalrafen.Kernel.Sys.DELTACAST.AudioFormat.Bits_24;
          chanCount++;
          address += pitch;
        }
        if (channelCount > 7)
        {
          audioInfo.AudioGroups_1.AudioChannels_3.Mode = Zalrafen.Kernel.Sys.DELTACAST.AudioMode.Mono;
          if (dataSize >= 0)
            audioInfo.AudioGroups_1.AudioChannels_3.DataSize = dataSize;
          audioInfo.AudioGroups_1.AudioChannels_3.Data = new IntPtr(address);
          audioInfo.AudioGroups_1.AudioChannels_3.BufferFormat = Zalrafen.Kernel.Sys.DELTACAST.AudioFormat.Bits_24;
          chanCount++;
          address += pitch;
        }

        // AudioGroup 2
        if (channelCount > 8)
        {
          audioInfo.AudioGroups_2.AudioChannels_0.Mode = Zalrafen.Kernel.Sys.DELTACAST.AudioMode.Mono;
          if (dataSize >= 0)
            audioInfo.AudioGroups_2.AudioChannels_0.DataSize = dataSize;
          audioInfo.AudioGroups_2.AudioChannels_0.Data = new IntPtr(address);
          audioInfo.AudioGroups_2.AudioChannels_0.BufferFormat = Zalrafen.Kernel.Sys.DELTACAST.AudioFormat.Bits_24;
          chanCount++;
          address += pitch;
        }
        if (channelCount > 9)
        {
          audioInfo.AudioGroups_2.AudioChannels_1.Mode = Zalrafen.Kernel.Sys.DELTACAST.AudioMode.Mono;
          if (dataSize >= 0)
            audioInfo.AudioGroups_2.AudioChannels_1.DataSize = dataSize;
          audioInfo.AudioGroups_2.AudioChannels_1.Data = new IntPtr(address);
          audioInfo.AudioGroups_2.AudioChannels_1.BufferFormat = Zalrafen.Kernel.Sys.DELTACAST.AudioFormat.Bits_24;
          chanCount++;
          address += pitch;
        }
        if (channelCount > 10)
        {
          audioInfo.AudioGroups_2.AudioChannels_2.Mode = Zalrafen.Kernel.Sys.DELTACAST.AudioMode.Mono;
          if (dataSize >= 0)
            audioInfo.AudioGroups_2.AudioChannels_2.DataSize = dataSize;
          audioInfo.AudioGroups_2.AudioChannels_2.Data = new IntPtr(address);
          audioInfo.AudioGroups_2.AudioChannels_2.BufferFormat = Zalrafen.Kernel.Sys.DELTACAST.AudioFormat.Bits_24;
          chanCount++;
          address += pitch;
        }
        if (channelCount > 11)
        {
          audioInfo.AudioGroups_2.AudioChannels_3.Mode = Zalrafen.Kernel.Sys.DELTACAST.AudioMode.Mono;
          if (dataSize >= 0)
            audioInfo.AudioGroups_2.AudioChannels_3.DataSize = dataSize;
          audioInfo.AudioGroups_2.AudioChannels_3.Data = new IntPtr(address);
          audioInfo.AudioGroups_2.AudioChannels_3.BufferFormat = Zalrafen.Kernel.Sys.DELTACAST.AudioFormat.Bits_24;
          chanCount++;
          address += pitch;
        }

        // AudioGroup 3
        if (channelCount > 12)
        {
          audioInfo.AudioGroups_3.AudioChannels_0.Mode = Zalrafen.Kernel.Sys.DELTACAST.AudioMode.Mono;
          if (dataSize >= 0)
            audioInfo.AudioGroups_3.AudioChannels_0.DataSize = dataSize;
          audioInfo.AudioGroups_3.AudioChannels_0.Data = new IntPtr(address);
          audioInfo.AudioGroups_3.AudioChannels_0.BufferFormat = Zalrafen.Kernel.Sys.DELTACAST.AudioFormat.Bits_24;
          chanCount++;
          address += pitch;
        }
        if (channelCount > 13)
        {
          audioInfo.AudioGroups_3.AudioChannels_1.Mode = Zalrafen.Kernel.Sys.DELTACAST.AudioMode.Mono;
          if (dataSize >= 0)
            audioInfo.AudioGroups_3.AudioChannels_1.DataSize = dataSize;
          audioInfo.AudioGroups_3.AudioChannels_1.Data = new IntPtr(address);
          audioInfo.AudioGroups_3.AudioChannels_1.BufferFormat = Zalrafen.Kernel.Sys.DELTACAST.AudioFormat.Bits_24;
          chanCount++;
          address += pitch;
        }
        if (channelCount > 14)
        {
          audioInfo.AudioGroups_3.AudioChannels_2.Mode = Zalrafen.Kernel.Sys.DELTACAST.AudioMode.Mono;
          if (dataSize >= 0)
            audioInfo.AudioGroups_3.AudioChannels_2.DataSize = dataSize;
          audioInfo.AudioGroups_3.AudioChannels_2.Data = new IntPtr(address);
          audioInfo.AudioGroups_3.AudioChannels_2.BufferFormat = Zalrafen.Kernel.Sys.DELTACAST.AudioFormat.Bits_24;
          chanCount++;
          address += pitch;
        }
        if (channelCount > 15)
        {
          audioInfo.AudioGroups_3.AudioChannels_3.Mode = Zalrafen.Kernel.Sys.DELTACAST.AudioMode.Mono;
          if (dataSize >= 0)
            audioInfo.AudioGroups_3.AudioChannels_3.DataSize = dataSize;
          audioInfo.AudioGroups_3.AudioChannels_3.Data = new IntPtr(address);
          audioInfo.AudioGroups_3.AudioChannels_3.BufferFormat = Zalrafen.Kernel.Sys.DELTACAST.AudioFormat.Bits_24;
          chanCount++;
          address += pitch;
        }
      }

      /// <summary>
      /// Prepares every channel with the full per-channel capacity as its size and asks the library
      /// to extract the slot's embedded audio; any exception becomes false, which ReceiveFrame
      /// stores as AudioValid.
      /// </summary>
      public bool Receive(IntPtr slotHandle)
      {
        try
        {
          PrepareAudioInfo(maxBuffer);
          Zalrafen.Kernel.Sys.DELTACAST.Stream.ExtractAudio(slotHandle, ref audioInfo);
          return true;
        }
        catch { }
        return false;
      }

      /// <summary>
      /// Used on the output buffer by MixAudio: points the channels at buffer with size 0 and calls
      /// EmbedAudio on the output slot with audioInfo by ref, after which MixAudio reads the
      /// per-channel output sizes through GetDataSize. Any exception gives false and MixAudio
      /// stops.
      /// </summary>
      public bool RetrieveDataSize(IntPtr slotHandle)
      {
          
        try
        {
          PrepareAudioInfo(0);
          Zalrafen.Kernel.Sys.DELTACAST.Stream.EmbedAudio(slotHandle, ref audioInfo, true);
          return true;
        }
        catch { }
        return false;
      }

      /// <summary>
      /// Embeds the channels as they currently stand, without calling PrepareAudioInfo, so it
      /// relies on an earlier Receive on this buffer for addresses and on SetDataSize for sizes;
      /// exceptions give false.
      /// </summary>
      public bool Embed(IntPtr slotHandle)
      {
        try
        {
          Zalrafen.Kernel.Sys.DELTACAST.Stream.EmbedAudio(slotHandle, ref audioInfo, true);
          return true;
        }
        catch { }
        return false;
      }

      #region IDisposable Members

      /// <summary>
      /// Clearing the field after freeing makes a repeated Dispose do nothing.
      /// </summary>
      public void Dispose()
      {
        if (this.buffer != IntPtr.Zero)
        {
          Marshal.FreeCoTaskMem(buffer);
          buffer = IntPtr.Zero;
        }
      }

      #endregion
    }

    /// <summary>
    /// Created only in internal-key mode with a positive background delay; when it exists, inputs
    /// open joined streams with audio buffers, the output stream is opened joined, and MixAudio
    /// mixes instead of just routing.
    /// </summary>
    AudioBuffer audioBufferOut;

    /// <summary>
    /// Sequential cursor over packed 24-bit PCM in unmanaged memory, three bytes per sample with
    /// the low byte first, scaled by level on read and write. Reads past the end give 0 and writes
    /// past the end are dropped, so MixAudio can pair streams of different lengths.
    /// </summary>
    class Pcm24Stream
    {
      float level;
      unsafe byte* buffer;
      int length;
      int pos;

      /// <summary>
      /// The sample count becomes a byte length; a count of 0 with IntPtr.Zero gives a stream that
      /// reads silence and writes nothing.
      /// </summary>
      public unsafe Pcm24Stream(float level, IntPtr buffer, int sampleCount)
      {
        this.level = level;
        this.buffer = (byte*)buffer.ToPointer();
        this.length = sampleCount * 3;
        this.pos = 0;
      }

      /// <summary>
      /// A level of zero or less returns 0 without moving the cursor, so a muted stream is never
      /// dereferenced.
      /// </summary>
      public unsafe float Read()
      {
        if (level <= 0 || pos >= length)
          return 0;

        // Assembles the three bytes low first and then sign-extends bit 23: bytes 00 00 80 give
        // 0x800000, which becomes -8388608 and reads as -1.0 times level.
        int temp = *((buffer)++) | (*((buffer)++) << 8) | (*((buffer)++) << 16);
        if ((temp & 0x800000) != 0)
          temp |= unchecked((int)0xFF000000);

        pos += 3;
        return level * (temp / (float)(1<<23));
      }

      /// <summary>
      /// A zero level still writes, producing zero samples, unlike Read which returns early.
      /// </summary>
      public unsafe void Write(float sample)
      {
        if (pos >= length)
          return;

        sample *= level;

        // The cast truncates toward zero; 0.5 at level 1 gives 4194304, stored as 00 00 40, while
        // 1.2 gives 10066329 and is clamped to 8388607, and the negative limit is -8388607.
        int temp = (int)(sample * (1 << 23));
        if (temp > (1<<23)-1)
          temp = (1 << 23) - 1;
        if (temp < -((1 << 23) - 1))
          temp = -((1 << 23) - 1);
          
        
        
        *((buffer)++) = (byte)(temp & 0xff);
        *((buffer)++) = (byte)((temp >> 8) & 0xFF);
        *((buffer)++) = (byte)((temp >> 16) & 0xff);

        pos += 3;
      }
    }

    /// <summary>
    /// One SDI receive channel, either wrapping the shared internal-key background stream or owning
    /// its own receive stream. It tracks running, signal and deferred-start state, and each
    /// ReceiveFrame copies the newest slot into the base class surface sfMemYUV and uploads it.
    /// </summary>
    class Deltacast_Input : Input
    {
      /// <summary>
      /// Maps the input index parsed from the descriptor to a receive stream type; an index above 3
      /// throws IndexOutOfRangeException in the second constructor.
      /// </summary>
      static readonly Zalrafen.Kernel.Sys.DELTACAST.StreamType[] STREAMTYPES = 
        { 
          Zalrafen.Kernel.Sys.DELTACAST.StreamType.RX0,
          Zalrafen.Kernel.Sys.DELTACAST.StreamType.RX1,
          Zalrafen.Kernel.Sys.DELTACAST.StreamType.RX2,
          Zalrafen.Kernel.Sys.DELTACAST.StreamType.RX3
        };
      Deltacast_Board board;
      Zalrafen.Kernel.Sys.DELTACAST.Board deltacastBoard;
      Zalrafen.Kernel.Sys.DELTACAST.Stream stream;
      int rx;
      int boardIndex;
      bool running;
      bool signal;
      /// <summary>
      /// Set when a start was skipped for lack of signal or failed; ReceiveFrame then starts the
      /// stream as soon as a signal is present.
      /// </summary>
      bool notStartedYet;
      /// <summary>
      /// True when the board has an SD input standard under an HD output; it changes the frame
      /// size, the matrices, the field-based frame skip and the stream standard.
      /// </summary>
      bool sd_on_hd;

      /// <summary>
      /// Set only by the first constructor; Pause and Continue leave such streams alone because the
      /// board constructor starts them.
      /// </summary>
      bool isInternalKeyBackground;

      /// <summary>
      /// Updated only when ReceiveFrame locks a slot, so it keeps the last value across frames
      /// without signal.
      /// </summary>
      uint lastTimestamp;
      public uint LastTimestamp
      {
        get { return this.lastTimestamp; }
      }

      AudioBuffer audioBuffer;
      public AudioBuffer AudioBuffer
      {
        get { return this.audioBuffer; }
      }

      bool audioValid;
      public bool AudioValid
      {
        get { return this.audioValid; }
      }


      public bool NotStartedYet
      {
        get { return notStartedYet; }
        set { notStartedYet = value; }
      }

      string uniqueID;
      public override string UniqueID
      {
        get { return uniqueID; }
      }

      /// <summary>
      /// For SD-on-HD input or an interlaced board the matrix is chosen by the board's current
      /// field, field 0 or any other value; progressive HD input always returns the first one.
      /// </summary>
      public override SlimDX.Matrix TransformMatrix
      {
        get 
        {
          if (sd_on_hd || !board.progressive)
          {
            if (this.board.field == 0)
              return f0;
            else
              return f1;
          }
          else
            return f0;
        }
      }

      /// <summary>
      /// Wraps a stream the board constructor created and starts; the base class is told V210 when
      /// that stream is packed V210. running is set at once, and with an audio output buffer
      /// present a 16-channel AudioBuffer receives its audio.
      /// </summary>
      public Deltacast_Input(Deltacast_Board board, Zalrafen.Kernel.Sys.DELTACAST.Stream stream, BoardInputDescriptor inputDesc) : base(board, stream.VideoPacking == Zalrafen.Kernel.Sys.DELTACAST.VideoPacking.V210)
      {
        this.board = board;
        this.isInternalKeyBackground = true;
        uniqueID = Parse(inputDesc, out boardIndex, out rx);
        deltacastBoard = board.GetBoard(boardIndex);
        this.stream = stream;
        running = true;

        if (board.audioBufferOut != null)
          this.audioBuffer = new AudioBuffer(16, board.deltacastVideoStandard, board.deltacastClockSystem1001);
      }

      /// <summary>
      /// Opens its own receive stream on the board named by the descriptor. Order matters: sd_on_hd
      /// must be set before the frame size, texture size, shader constants and matrices are
      /// derived, and psConstants must be filled before InitializeMatrices reads psConstants[1].
      /// </summary>
      public Deltacast_Input(Deltacast_Board board, BoardInputDescriptor inputDesc)
        : base(board)
      {
        this.board = board;
        sd_on_hd = board.deltacastInputVideoStandard != Zalrafen.Kernel.Sys.DELTACAST.VideoStandard.Unknown;
        if (sd_on_hd)
          this.frameSize = board.inputVideoFormat.Standard.FrameSize;
        int w = this.frameSize.Width;
        int h = this.frameSize.Height;
        GetActualTextureSize(ref w, ref h);
        this.textureSize = new Size(w, h);
        InitializePsConstants(board);
        InitializeMatrices(board);
        uniqueID = Parse(inputDesc, out boardIndex, out rx);
        deltacastBoard = board.GetBoard(boardIndex);

        // With an audio output buffer the stream is opened joined and a 2-channel buffer receives
        // its audio; otherwise it is opened DisjoinedVideo without an AudioBuffer, so AudioValid
        // stays false.
        if (board.audioBufferOut != null)
        {
          stream = new Zalrafen.Kernel.Sys.DELTACAST.Stream(deltacastBoard, STREAMTYPES[rx], false, Zalrafen.Kernel.Sys.DELTACAST.SdiStreamProcMode.Joined);
          audioBuffer = new AudioBuffer(2, board.deltacastVideoStandard, board.deltacastClockSystem1001);
        }
        else
          stream = new Zalrafen.Kernel.Sys.DELTACAST.Stream(deltacastBoard, STREAMTYPES[rx], false, Zalrafen.Kernel.Sys.DELTACAST.SdiStreamProcMode.DisjoinedVideo);

        // SD-on-HD inputs receive in the SD input standard while the output stays in the HD
        // standard.
        if (sd_on_hd)
          stream.VideoStandard = board.deltacastInputVideoStandard;
        else
          stream.VideoStandard = board.deltacastVideoStandard;
        stream.VideoPacking = Zalrafen.Kernel.Sys.DELTACAST.VideoPacking.V208;
        stream.TransferScheme = Zalrafen.Kernel.Sys.DELTACAST.TransferScheme.Slaved;
        // Two slots; ReceiveFrame drains surplus slots so only the newest one is copied.
        stream.BufferDepth = 2;
        // running is still false here, so Continue proceeds and starts the stream only if a signal
        // is present.
        Continue();
      }

      #region IDisposable Members

      /// <summary>
      /// The audio buffer is freed and cleared before base disposal.
      /// </summary>
      protected override void Dispose(bool disposing)
      {
        if (this.audioBuffer != null)
          this.audioBuffer.Dispose();
        audioBuffer = null;
        base.Dispose(disposing);
      }

      #endregion

      /// <summary>
      /// Splits the descriptor's UniqueID on commas, reads the second and third elements as board
      /// and input index, ignores the first, and returns the ID unchanged. An ID of the form X,1,0
      /// gives board 1 and input 0; fewer than three elements throw IndexOutOfRangeException and
      /// non-numeric parts throw FormatException.
      /// </summary>
      public static string Parse(BoardInputDescriptor inputDesc, out int boardIndex, out int inputIndex)
      {
        string[] elements = inputDesc.UniqueID.Split(',');
        boardIndex = int.Parse(elements[1]);
        inputIndex = int.Parse(elements[2]);
        return inputDesc.UniqueID;
      }

      /// <summary>
      /// Progressive HD input gets identity matrices with M32 cleared. Otherwise both get M22 = 0.5
      /// and M32 offsets from psConstants[1]: with 1/1440 there, dominance 0 gives about 0.000347
      /// and 0.499653, dominance 1 gives 0.000347 and 0.501042.
      /// </summary>
      protected override void InitializeMatrices(BroadcastBoard board)
      {
        if (!sd_on_hd && board.Progressive)
        {
          f0 = Gfx.MatrixEx.Identity;
          f0.M32 = 0;
          f1 = f0;
          return;
        }
        f0 = Gfx.MatrixEx.Identity;
        f1 = f0;
        f0.M22 = 0.5f;
        f1.M22 = 0.5f;
        int dominance = board.FieldDominance;
        // SD-on-HD inputs ignore the board's dominance and take it from the SD input format, where
        // InterlacedOdd counts as 1.
        if (sd_on_hd)
          dominance = (this.board.inputVideoFormat.Standard.FrameFormat == VideoFrameFormat.InterlacedOdd) ? 1 : 0;
        if (dominance == 0)
        {
          f0.M32 = 0.00000f + 0.5f * psConstants[1];
          f1.M32 = 0.5000f - 0.5f * psConstants[1];
        }
        else
        {
          f0.M32 = 0.00000f + 0.5f * psConstants[1];
          f1.M32 = 0.5000f + 1.5f * psConstants[1];
        }
      }

      /// <summary>
      /// Only V210 at 1280x720 changes the size, to a texture three times wider and a third as
      /// tall: 1280x720 becomes 3840x240.
      /// </summary>
      protected override void GetActualTextureSize(ref int w, ref int h)
      {
        if (V210 && frameSize.Width == 1280 && frameSize.Height == 720)
        {
          w = w * 3;
          h = h / 3;
        }
      }

      protected override void InitializePsConstants(BroadcastBoard board)
      {
        base.InitializePsConstants(board);
        // Replaces the base value of psConstants[1] with 1/1440 for this layout, which
        // InitializeMatrices then uses for its offsets.
        if (V210 && frameSize.Width == 1280 && frameSize.Height == 720)
          psConstants[1] = 1.0f / (2 * 720);
      }

      public override NoneDirectShowVideoInputStatus Status
      {
        // A stopped stream reports Stopped even without signal; NoSignal needs running with the
        // last frame lacking a signal.
        get
        {
          if (!running)
            return NoneDirectShowVideoInputStatus.Stopped;
          else if (!signal)
            return NoneDirectShowVideoInputStatus.NoSignal;
          else
            return NoneDirectShowVideoInputStatus.Running;
        }
      }

      /// <summary>
      /// Stops a running self-owned stream under the same lock that Continue and ReceiveFrame use;
      /// if Stop throws, the exception is swallowed and running stays true.
      /// </summary>
      public override void Pause()
      {
        if (running && stream != null && isInternalKeyBackground == false)
        {
          try
          {
            lock (this)
            {
              notStartedYet = false;
              stream.Stop();
              running = false;
            }
          }
          catch { }
        }
      }

      /// <summary>
      /// Starts a stopped self-owned stream only when RxSignalPresent reports a signal; without
      /// signal, or if the check or Start throws, notStartedYet is set so ReceiveFrame retries.
      /// </summary>
      public override void Continue()
      {
        if (!running && stream != null && isInternalKeyBackground == false)
        {
          try
          {
            lock (this)
            {
              if (deltacastBoard.RxSignalPresent(rx))
              {
                notStartedYet = false;
                stream.Start();
                running = true;
              }
              else
                notStartedYet = true;
            }
          }
          catch
          {
            notStartedYet = true;
          }
        }
      }

      /// <summary>
      /// Called for each input by ReceiveInputs. audioValid is cleared first so a frame that
      /// returns early never carries the previous frame's audio; loss of signal only clears signal
      /// and leaves the stream running.
      /// </summary>
      public override bool ReceiveFrame()
      {
        audioValid = false;
        if (stream == null)
          return false;

        if (!deltacastBoard.RxSignalPresent(rx))
        {
          signal = false;
          return false;
        }

        lock(this)
        {
          // A deferred start is done here under the lock; if Start throws, false is returned and
          // notStartedYet stays set for the next frame.
          if (notStartedYet)
          {
            try
            {
              stream.Start();
              notStartedYet = false;
              running = true;
            }
            catch
            {
              return false;
            }
          }
        }
        // A paused input stops here, after the signal check has updated its state.
        if (!running) return false;

        Zalrafen.Kernel.Sys.DELTACAST.ErrorCode error;

        // Each pass locks and releases one slot unread until at most one is queued, so the newest
        // received frame is used; a failing lock ends the frame.
        while (stream.BufferFilling > 1)
        {
          IntPtr ignored;
          if (!stream.LockSlot(out ignored, out error))
            return false;
          stream.UnlockSlot(ignored);
        }

        // For SD-on-HD on a progressive board, no slot is taken while the board's field is 1.
        if (this.sd_on_hd && this.board.progressive && (this.board.field == 1))
          return false;

        IntPtr slotHandle;
        if (!stream.LockSlot(out slotHandle, out error))
          return false;

        lastTimestamp = stream.GetSlotTimestamp(slotHandle);

        // Audio is extracted while the slot is locked, before the video copy.
        if (audioBuffer != null)
          audioValid = audioBuffer.Receive(slotHandle);

        // Without a system-memory surface the slot is released and nothing is copied.
        if (sfMemYUV == null)
        {
          stream.UnlockSlot(slotHandle);
          return false;
        }

        SlimDX.DataRectangle rect = sfMemYUV.LockRectangle(SlimDX.Direct3D9.LockFlags.None);
        IntPtr slotBuffer;
        int bufferSize;
        // Copies at most the smaller of the slot size and pitch times frame height; if
        // GetSlotBuffer fails, the surface keeps its old contents but is still uploaded below.
        if (stream.GetSlotBuffer(slotHandle, out slotBuffer, out bufferSize))
          CopyMemory(rect.Data.DataPointer, slotBuffer, Math.Min(bufferSize, rect.Pitch * frameSize.Height));
        // The slot is released before the surface is unlocked and sent to the GPU surface.
        stream.UnlockSlot(slotHandle);
        sfMemYUV.UnlockRectangle();

        vDevice.Device.UpdateSurface(sfMemYUV, sfGpuYUV);
        signal = true;
        return true;
      }
    }

    /// <summary>
    /// Parallel to bd.Inputs; entries stay null where an input was not created, and MixAudio reads
    /// entries 0 and 1 directly.
    /// </summary>
    Deltacast_Input[] inputs;

    private int CNT;
    protected override bool AlphaFullRange
    {
      // True whenever the operation mode has any bit of InternalKeyMask set.
      get { return (Config.OperationMode & BoardOperationModes.InternalKeyMask) != 0; }
    }

    /// <summary>
    /// Returns the cached handle for an index or opens, configures and caches a new one, so each
    /// board is opened at most once per Deltacast_Board.
    /// </summary>
    Zalrafen.Kernel.Sys.DELTACAST.Board GetBoard(int index)
    {
      Zalrafen.Kernel.Sys.DELTACAST.Board deltacastBoard;
      if (!boardInstances.TryGetValue(index, out deltacastBoard))
      {
        deltacastBoard = new Zalrafen.Kernel.Sys.DELTACAST.Board(index);
        // ClockSystem is set only on creation, from TranslateVideoStandard, so the constructor
        // must translate the standard before its first GetBoard call.
        deltacastBoard.ClockSystem = deltacastClockSystem1001;

        // A failure to clear the bypass relays is logged and the handle is still cached.
        try
        {
          deltacastBoard.BypassRelay0 = false;
          deltacastBoard.BypassRelay1 = false;
        }
        catch (Exception ex)
        {
          VLog.Warning(MODULE, "Error accessing bypass relays", ex);
        }        
        this.boardInstances.Add(index, deltacastBoard);
      }
      return deltacastBoard;
    }

    /// <summary>
    /// Last genlock status seen by FrameDone; a status is logged only when it differs from this
    /// value.
    /// </summary>
    Zalrafen.Kernel.Sys.DELTACAST.GenlockStatus genlockStatus = (Zalrafen.Kernel.Sys.DELTACAST.GenlockStatus)255;

    /// <summary>
    /// Builds the board in a fixed order: translate the standard, open the handle, set the watchdog
    /// and genlock, configure streams and keyer by operation mode, then start the output and
    /// background streams. Failures of the watchdog, genlock or stream starts are logged rather
    /// than thrown; an unmapped format or an unsuitable board type throws.
    /// </summary>
    public Deltacast_Board(BoardDescriptor bd, Deltacast_Configuration config, int boardIndex)
      : base(bd, config)
    {
      this.config = config;
      this.boardIndex = boardIndex;
      this.boardInstances = new Dictionary<int,Zalrafen.Kernel.Sys.DELTACAST.Board>();

      // Throws before any handle is opened when the format and rate pair has no mapping.
      if (!this.TranslateVideoStandard())
      {
        throw new ArgumentException("invalid video format");
      }

      this.deltacastBoard = GetBoard(boardIndex);

      try
      {
        deltacastBoard.WatchdogTimer = config.WatchdogTimer;
        rearmWatchdog = config.WatchdogTimer > 0;
      }
      catch (Exception ex)
      {
        VLog.Warning(MODULE, "Error accessing bypass relays and watchdog", ex);
      }      
      
      bool genlocked = false;

      try
      {
        VideoFormat vf = this.config.VideoFormat;
        Size rfs = vf.RawFrameSize;
        // The genlock offset counts raw-frame pixels: with a raw width of 1000, GenlockV 2 and
        // GenlockH 5, hOffset is 2005.
        int hOffset = this.config.GenlockV * rfs.Width + this.config.GenlockH;
        GenlockSource gs = this.config.GenlockSource;
        Zalrafen.Kernel.Sys.DELTACAST.GenlockSource genlockSource = (Zalrafen.Kernel.Sys.DELTACAST.GenlockSource)gs.Value;
        // Any source other than Local counts as genlocked and is copied into TxGenlock of the
        // streams below; an exception before this line leaves it false.
        genlocked = genlockSource != DELTACAST.GenlockSource.Local;
        deltacastBoard.SetGenlock(genlockSource, Zalrafen.Kernel.Sys.DELTACAST.VideoStandard.Unknown, hOffset);
      }
      catch (Exception ex)
      {
        VLog.Warning(MODULE, "Error setting up genlock", ex);
      }

      Deltacast_Input inp = null;

      switch (config.OperationMode)
      {
        case BoardOperationModes.Fullscreen:
          // Key-capable boards have their keyer disabled so TX0 carries the plain V208 output.
          if (this.deltacastBoard.BoardInfo.BoardType == Zalrafen.Kernel.Sys.DELTACAST.BoardType.HDKEY || this.deltacastBoard.BoardInfo.BoardType == Zalrafen.Kernel.Sys.DELTACAST.BoardType.SDKEY)
            deltacastBoard.Keyer.Enabled = false;
          videoOutStream = new Zalrafen.Kernel.Sys.DELTACAST.Stream(this.deltacastBoard, Zalrafen.Kernel.Sys.DELTACAST.StreamType.TX0);
          videoOutStream.VideoStandard = this.deltacastVideoStandard;
          videoOutStream.VideoPacking = Zalrafen.Kernel.Sys.DELTACAST.VideoPacking.V208;
          videoOutStream.OutputMode = Zalrafen.Kernel.Sys.DELTACAST.OutputMode.Stream;
          videoOutStream.BufferDepth = this.config.BufferSize;
          videoOutStream.TxGenlock = genlocked;
          break;
        case BoardOperationModes.ExternalKeyAdditive:
        case BoardOperationModes.ExternalKeyMultiplicative:
          VideoFormat videoFormat = this.config.VideoFormat;
          VideoCategory category = videoFormat.Standard.Category;
          // SD external key on a board that is not HDKEY uses the AV_TX0 stream with AV208
          // packing.
          if (category == VideoCategory.SD && this.deltacastBoard.BoardInfo.BoardType != Zalrafen.Kernel.Sys.DELTACAST.BoardType.HDKEY )
          {
            if (this.deltacastBoard.BoardInfo.BoardType == Zalrafen.Kernel.Sys.DELTACAST.BoardType.HDKEY || this.deltacastBoard.BoardInfo.BoardType == Zalrafen.Kernel.Sys.DELTACAST.BoardType.SDKEY)
              deltacastBoard.Keyer.Enabled = false;
            videoOutStream = new Zalrafen.Kernel.Sys.DELTACAST.Stream(this.deltacastBoard, Zalrafen.Kernel.Sys.DELTACAST.StreamType.AV_TX0);
            videoOutStream.VideoStandard = this.deltacastVideoStandard;
            videoOutStream.VideoPacking = Zalrafen.Kernel.Sys.DELTACAST.VideoPacking.AV208;
            videoOutStream.OutputMode = Zalrafen.Kernel.Sys.DELTACAST.OutputMode.Stream;
            videoOutStream.BufferDepth = this.config.BufferSize;
            videoOutStream.TxGenlock = genlocked;
          }
          else
          {
            // Other external-key cases need an HDKEY board and throw otherwise; the keyer then
            // takes all inputs from TX0, puts TX0_Fill on TX0 and TX0_Key on TX1.
            if (this.deltacastBoard.BoardInfo.BoardType != Zalrafen.Kernel.Sys.DELTACAST.BoardType.HDKEY)
              throw new InvalidOperationException("Delta-hd-Key board required for HD external key");
            deltacastBoard.Keyer.InputA = Zalrafen.Kernel.Sys.DELTACAST.KeyerInput.TX0;
            deltacastBoard.Keyer.InputB = Zalrafen.Kernel.Sys.DELTACAST.KeyerInput.TX0;
            deltacastBoard.Keyer.InputK = Zalrafen.Kernel.Sys.DELTACAST.KeyerInput.TX0;
            deltacastBoard.Keyer.AlphaBlendFactor = 1023;
            deltacastBoard.Keyer.AlphaClipMin = 0;
            deltacastBoard.Keyer.AlphaClipMax = 1020;
            deltacastBoard.Keyer.AncOutputTX0 = Zalrafen.Kernel.Sys.DELTACAST.KeyerOutput.TX0_Fill;
            deltacastBoard.Keyer.AncOutputTX1 = Zalrafen.Kernel.Sys.DELTACAST.KeyerOutput.TX0_Fill;
            deltacastBoard.Keyer.BlendingType = Zalrafen.Kernel.Sys.DELTACAST.KeyerBlendingType.Additive;
            deltacastBoard.Keyer.InvertKey = true;
            deltacastBoard.Keyer.OutputTX0 = Zalrafen.Kernel.Sys.DELTACAST.KeyerOutput.TX0_Fill;
            deltacastBoard.Keyer.OutputTX1 = Zalrafen.Kernel.Sys.DELTACAST.KeyerOutput.TX0_Key;
            deltacastBoard.Keyer.Enabled = true;
            videoOutStream = new Zalrafen.Kernel.Sys.DELTACAST.Stream(this.deltacastBoard, Zalrafen.Kernel.Sys.DELTACAST.StreamType.TX0);
            videoOutStream.VideoStandard = this.deltacastVideoStandard;
            videoOutStream.VideoPacking = Zalrafen.Kernel.Sys.DELTACAST.VideoPacking.AV208;
            videoOutStream.OutputMode = Zalrafen.Kernel.Sys.DELTACAST.OutputMode.Stream;
            videoOutStream.BufferDepth = this.config.BufferSize;
            videoOutStream.TxGenlock = genlocked;
          }
          break;
        case BoardOperationModes.InternalKeyAdditive:
        case BoardOperationModes.InternalKeyMultiplicative:
          // Internal keying throws unless the board is HDKEY or SDKEY.
          if (deltacastBoard.BoardInfo.BoardType != DELTACAST.BoardType.HDKEY && deltacastBoard.BoardInfo.BoardType != DELTACAST.BoardType.SDKEY)
            throw new InvalidOperationException("Delta-Key board required for internal key");
          {
            // A positive background delay adds a 16-channel output audio buffer, a delayed
            // background stream and audio mixing.
            int bgd = config.InternalKeyBackgroundDelay;
            if (bgd > 0)
              audioBufferOut = new AudioBuffer(16, deltacastVideoStandard, deltacastClockSystem1001);

            // These checks only log warnings; construction goes on with the configured values.
            if (bgd > 0)
            {
              if (config.BufferSize != 2)
                VLog.Warning(MODULE, "Buffersize should be 2 if Background-Delay is enabled");
              if (bgd != 4)
                VLog.Warning(MODULE, "Background-Delay should be 4");
            }

            deltacastBoard.Keyer.InputA = DELTACAST.KeyerInput.TX0;
            // Keyer input B is TX1 when a delay is set and RX0 otherwise; the ancillary outputs
            // below follow the same choice.
            if (bgd > 0)
              deltacastBoard.Keyer.InputB = DELTACAST.KeyerInput.TX1;
            else
              deltacastBoard.Keyer.InputB = DELTACAST.KeyerInput.RX0;
            deltacastBoard.Keyer.InputK = DELTACAST.KeyerInput.TX0;
            deltacastBoard.Keyer.AlphaBlendFactor = 1023;
            deltacastBoard.Keyer.AlphaClipMin = 0;
            deltacastBoard.Keyer.AlphaClipMax = 1020;
            if (bgd > 0)
            {
              deltacastBoard.Keyer.AncOutputTX0 = DELTACAST.KeyerOutput.TX1_Fill;
              deltacastBoard.Keyer.AncOutputTX1 = DELTACAST.KeyerOutput.TX1_Fill;
            }
            else
            {
              deltacastBoard.Keyer.AncOutputTX0 = DELTACAST.KeyerOutput.RX0;
              deltacastBoard.Keyer.AncOutputTX1 = DELTACAST.KeyerOutput.RX1;
            }

            // Only InternalKeyMultiplicative blends multiplicatively; InternalKeyAdditive uses
            // additive blending.
            deltacastBoard.Keyer.BlendingType = config.OperationMode == BoardOperationModes.InternalKeyMultiplicative ? DELTACAST.KeyerBlendingType.Multiplicative : DELTACAST.KeyerBlendingType.Additive;
            deltacastBoard.Keyer.InvertKey = true;
            deltacastBoard.Keyer.OutputTX0 = DELTACAST.KeyerOutput.Keyer;
            deltacastBoard.Keyer.OutputTX1 = DELTACAST.KeyerOutput.Keyer;
            deltacastBoard.Keyer.Enabled = true;
            if (bgd > 0)
            {
              // With a delay the background comes through the RX1_HW_Process_TX1 stream delayed by
              // the configured amount; without one it is the plain RX0 stream.
              this.internalKeyBackgroundStream = new DELTACAST.Stream(deltacastBoard, DELTACAST.StreamType.RX1_HW_Process_TX1, false, DELTACAST.SdiStreamProcMode.Joined);
              this.internalKeyBackgroundStream.Delay = config.InternalKeyBackgroundDelay;
            }
            else
              this.internalKeyBackgroundStream = new DELTACAST.Stream(deltacastBoard, DELTACAST.StreamType.RX0, false, DELTACAST.SdiStreamProcMode.Joined);
            internalKeyBackgroundStream.VideoStandard = deltacastVideoStandard;
            // V210 packing makes the inputs wrapping this stream use the V210 texture layout.
            internalKeyBackgroundStream.VideoPacking = DELTACAST.VideoPacking.V210;
            internalKeyBackgroundStream.BufferDepth = 2;
            if (bgd > 0)
              internalKeyBackgroundStream.TxGenlock = genlocked;

            // The output stream is opened joined only when output audio exists, so MixAudio can
            // embed into its slots.
            if (this.audioBufferOut != null)
              this.videoOutStream = new Zalrafen.Kernel.Sys.DELTACAST.Stream(deltacastBoard, Zalrafen.Kernel.Sys.DELTACAST.StreamType.TX0, false, Zalrafen.Kernel.Sys.DELTACAST.SdiStreamProcMode.Joined);
            else
              this.videoOutStream = new Zalrafen.Kernel.Sys.DELTACAST.Stream(deltacastBoard, Zalrafen.Kernel.Sys.DELTACAST.StreamType.TX0, false, Zalrafen.Kernel.Sys.DELTACAST.SdiStreamProcMode.DisjoinedVideo);
            videoOutStream.VideoStandard = deltacastVideoStandard;
            videoOutStream.VideoPacking = DELTACAST.VideoPacking.AV208;
            videoOutStream.OutputMode = Zalrafen.Kernel.Sys.DELTACAST.OutputMode.Stream;
            videoOutStream.BufferDepth = this.config.BufferSize;
            videoOutStream.TxGenlock = genlocked;

            inputs = new Deltacast_Input[bd.Inputs.Length];
            BoardInputDescriptor[] inputDescs = bd.Inputs;
            int length = inputDescs.Length;
            inputs = new Deltacast_Input[length];
            // Only descriptors on this board with input index 1 (delay set) or 0 (no delay) get an
            // input wrapping the background stream; other entries stay null until
            // InitializeInputs. If several descriptors match, each wraps the same stream and inp
            // ends as the last one.
            for (int i = 0; i < length; ++i)
            {
              int inputBoardIndex, inputIndex;
              Deltacast_Input.Parse(inputDescs[i], out inputBoardIndex, out inputIndex);
              if (inputBoardIndex == this.boardIndex)
              {
                if (bgd > 0 && inputIndex == 1)
                {
                  inp = new Deltacast_Input(this, this.internalKeyBackgroundStream, inputDescs[i]);
                  inputs[i] = inp;
                }
                else if (bgd == 0 && inputIndex == 0)
                {
                  inp = new Deltacast_Input(this, this.internalKeyBackgroundStream, inputDescs[i]);
                  inputs[i] = inp;
                }
              }
            }
          }
          break;
      }
      try
      {
        // A failed start leaves videoOutStreamStarted false so FrameDone retries it.
        videoOutStream.Start();
        videoOutStreamStarted = true;
      }
      catch (Exception ex)
      {
        VLog.Warning(MODULE, "video output not started yet", ex);
      }
      try
      {
        if (this.internalKeyBackgroundStream != null)
          this.internalKeyBackgroundStream.Start();
      }
      catch (Exception ex)
      {
        // Marks the background input as not started so its ReceiveFrame retries Start once a
        // signal is present.
        if (inp != null)
          inp.NotStartedYet = true;
        VLog.Warning(MODULE, "unable to start delayed background stream", ex);
      }
    }

    /// <summary>
    /// Base disposal runs first, then the output stream is disposed with exceptions swallowed, then
    /// every cached handle has both bypass relays set to true before it is disposed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);

      if (videoOutStream != null)
      {
        try
        {
          this.videoOutStream.Dispose();          
        }
        catch
        {
        }
      }

      foreach (Zalrafen.Kernel.Sys.DELTACAST.Board board in boardInstances.Values)
      {
        try
        {
          board.BypassRelay0 = true;
          board.BypassRelay1 = true;
        }
        catch
        {
        }
        
        // Relay failures are swallowed, but board.Dispose is not guarded, so an exception there
        // leaves later handles in the cache.
        board.Dispose();
      }
      boardInstances.Clear();
      
      this.deltacastBoard = null;
    }

    protected override Input[] Inputs
    {
      // Holds whatever the constructor or InitializeInputs put there.
      get { return inputs; }
    }

    /// <summary>
    /// Creates an input only for null entries, so background inputs from the constructor are kept;
    /// a failed creation is logged and leaves that entry null.
    /// </summary>
    public override void InitializeInputs()
    {
      BoardInputDescriptor[] inputDescs = bd.Inputs;
      int length = inputDescs.Length;
      if (inputs == null)
        inputs = new Deltacast_Input[length];
      for (int i = 0; i < length; ++i)
      {
        try
        {
          if (inputs[i] == null)
            inputs[i] = new Deltacast_Input(this, inputDescs[i]);
        }
        catch (Exception ex)
        {
          VLog.Error(MODULE, "Error initialising video input", ex, VPopup.DesignOnly);
        }
      }
    }

    /// <summary>
    /// Each input receives separately; an exception is logged and the loop continues with the next
    /// input.
    /// </summary>
    protected override void ReceiveInputs()
    {
      for (int i = 0; i < inputs.Length; ++i)
      {
        try
        {
          if (inputs[i] != null)
            inputs[i].ReceiveFrame();
        }
        catch (Exception ex)
        {
          VLog.Error(MODULE, "error receiving input frame", ex);
        }
      }
    }

    /// <summary>
    /// Converts each input's uploaded YUV frame to RGB, logging exceptions per input and
    /// continuing.
    /// </summary>
    protected override void UploadInputs()
    {
      for (int i = 0; i < inputs.Length; ++i)
      {
        try
        {
          if (inputs[i] != null)
            inputs[i].ConvertYUV2RGB();
        }
        catch (Exception ex)
        {
          VLog.Error(MODULE, "error receiving input frame", ex);
        }
      }
    }

    protected override void InitializePsConstants()
    {
      base.InitializePsConstants();
      // psConstants[6] takes psConstants[5] for dominance 0 and its negative for any other
      // dominance.
      if (FieldDominance == 0)
        psConstants[6] = psConstants[5];
      else
        psConstants[6] = -psConstants[5];
    }

    protected override bool BeforeRGB2YUV(VRenderer renderer, ref Texture f0, ref Texture f1)
    {
      // For interlaced output the two render target textures replace the references passed in; the
      // result is always false.
      if (!this.progressive)
      {
        f0 = renderTargetTexture[0];
        f1 = renderTargetTexture[1];
      }
      return false;
    }

    /// <summary>
    /// Picks one of four effect pairs by progressive output and key presence; each pair is an
    /// output effect and its alpha-preview counterpart.
    /// </summary>
    protected override void GetShaderResourceNames(bool progressive, bool withKey, out string srcOutput, out string srcAlphaPreview)
    {
      if (progressive)
      {
        if (withKey)
        {
          srcOutput = "Broadcast.Deltacast.CSC_AV208p.fx";
          srcAlphaPreview = "Broadcast.Deltacast.CSC_AV208p_A.fx";
        }
        else
        {
          srcOutput = "Broadcast.Deltacast.CSC_V208p.fx";
          srcAlphaPreview = "Broadcast.Deltacast.CSC_V208p_A.fx";
        }
      }
      else
      {
        if (withKey)
        {
          srcOutput = "Broadcast.Deltacast.CSC_AV208i.fx";
          srcAlphaPreview = "Broadcast.Deltacast.CSC_AV208i_A.fx";
        }
        else
        {
          srcOutput = "Broadcast.Deltacast.CSC_V208i.fx";
          srcAlphaPreview = "Broadcast.Deltacast.CSC_V208i_A.fx";
        }
      }
    }

    /// <summary>
    /// Maps the configured standard and rate to an output standard and clock system, and for
    /// SD-on-HD to the matching SD input standard. HD_1080i at 59.94 with SD input gives the 1080i
    /// 60 Hz standard, clock system true, NTSC input and the NTSC input format. Rates 60.00 and
    /// 30.00 never set an SD input standard, and any unlisted pair returns false.
    /// </summary>
    bool TranslateVideoStandard()
    {
      VideoFormat videoFormat = config.VideoFormat;
      VideoStandard standard = videoFormat.Standard;
      videoFormat = config.VideoFormat;
      VideoRate rate = videoFormat.Rate;
      // Reset first so a failed or partial translation leaves no SD input standard behind.
      deltacastInputVideoStandard = Zalrafen.Kernel.Sys.DELTACAST.VideoStandard.Unknown;
      try
      {                
        if (standard == VideoStandard.SD_PAL && (rate == VideoRate.R_50_00))
        {
          deltacastVideoStandard = Zalrafen.Kernel.Sys.DELTACAST.VideoStandard.S259M_PAL;
          deltacastClockSystem1001 = false;
        }
        else if (standard == VideoStandard.SD_NTSC && rate == VideoRate.R_59_94)
        {
          deltacastVideoStandard = Zalrafen.Kernel.Sys.DELTACAST.VideoStandard.S259M_NTSC;
          deltacastClockSystem1001 = true;
        }
        else if (standard == VideoStandard.HD_720p)
        {
          if (rate == VideoRate.R_50_00)
          {
            deltacastVideoStandard = Zalrafen.Kernel.Sys.DELTACAST.VideoStandard.S296M_720p_50Hz;
            deltacastClockSystem1001 = false;
            if (config.SD_Input_on_HD_Output)
              deltacastInputVideoStandard = Zalrafen.Kernel.Sys.DELTACAST.VideoStandard.S259M_PAL;
          }
          else if (rate == VideoRate.R_59_94)
          {
            deltacastVideoStandard = Zalrafen.Kernel.Sys.DELTACAST.VideoStandard.S296M_720p_60Hz;
            deltacastClockSystem1001 = true;
            if (config.SD_Input_on_HD_Output)
              deltacastInputVideoStandard = Zalrafen.Kernel.Sys.DELTACAST.VideoStandard.S259M_NTSC;
          }
          else if (rate == VideoRate.R_60_00)
          {
            deltacastVideoStandard = Zalrafen.Kernel.Sys.DELTACAST.VideoStandard.S296M_720p_60Hz;
            deltacastClockSystem1001 = false;
          }
          else
            return false;
        }
        else if (standard == VideoStandard.HD_1080i)
        {
          if (rate == VideoRate.R_50_00)
          {
            deltacastVideoStandard = Zalrafen.Kernel.Sys.DELTACAST.VideoStandard.S274M_1080i_50Hz;
            deltacastClockSystem1001 = false;
            if (config.SD_Input_on_HD_Output)
              deltacastInputVideoStandard = Zalrafen.Kernel.Sys.DELTACAST.VideoStandard.S259M_PAL;
          }
          else if (rate == VideoRate.R_59_94)
          {
            deltacastVideoStandard = Zalrafen.Kernel.Sys.DELTACAST.VideoStandard.S274M_1080i_60Hz;
            deltacastClockSystem1001 = true;
            if (config.SD_Input_on_HD_Output)
              deltacastInputVideoStandard = Zalrafen.Kernel.Sys.DELTACAST.VideoStandard.S259M_NTSC;
          }
          else if (rate == VideoRate.R_60_00)
          {
            deltacastVideoStandard = Zalrafen.Kernel.Sys.DELTACAST.VideoStandard.S274M_1080i_60Hz;
            deltacastClockSystem1001 = false;
          }
          else
            return false;
        }
        else if (standard == VideoStandard.HD_1080p)
        {
          if (rate == VideoRate.R_25_00)
          {
            deltacastVideoStandard = Zalrafen.Kernel.Sys.DELTACAST.VideoStandard.S274M_1080p_25Hz;
            deltacastClockSystem1001 = false;
            if (config.SD_Input_on_HD_Output)
              deltacastInputVideoStandard = Zalrafen.Kernel.Sys.DELTACAST.VideoStandard.S259M_PAL;
          }
          else if (rate == VideoRate.R_29_97)
          {
            deltacastVideoStandard = Zalrafen.Kernel.Sys.DELTACAST.VideoStandard.S274M_1080p_30Hz;
            deltacastClockSystem1001 = true;
            if (config.SD_Input_on_HD_Output)
              deltacastInputVideoStandard = Zalrafen.Kernel.Sys.DELTACAST.VideoStandard.S259M_NTSC;
          }
          else if (rate == VideoRate.R_30_00)
          {
            deltacastVideoStandard = Zalrafen.Kernel.Sys.DELTACAST.VideoStandard.S274M_1080p_30Hz;
            deltacastClockSystem1001 = false;
          }
          else
            return false;
        }
        else
          return false;
        return true;
      }
      finally
      {
        // Runs on every return path, including false ones, so inputVideoFormat always matches
        // deltacastInputVideoStandard.
        if (deltacastInputVideoStandard == Zalrafen.Kernel.Sys.DELTACAST.VideoStandard.S259M_PAL)
          inputVideoFormat = VideoFormat.PAL;
        else if (deltacastInputVideoStandard == Zalrafen.Kernel.Sys.DELTACAST.VideoStandard.S259M_NTSC)
          inputVideoFormat = VideoFormat.NTSC;
        else
          inputVideoFormat = default(VideoFormat);
      }
    }

    /// <summary>
    /// Sends one rendered frame to the output: starts the stream late if needed, logs genlock
    /// status changes, waits for a master timestamp when nothing is queued, then fills a locked
    /// slot with video and audio.
    /// </summary>
    protected override void FrameDone(Surface yuvkSurface)
    {
      if (!videoOutStreamStarted)
      {
        try
        {
          // TxGenlock is recomputed from the current configuration before each retry.
          videoOutStream.TxGenlock = (Zalrafen.Kernel.Sys.DELTACAST.GenlockSource)this.config.GenlockSource.Value != DELTACAST.GenlockSource.Local;

          if (videoOutStream.TxGenlock)
          {
            Zalrafen.Kernel.Sys.DELTACAST.GenlockSource src;
            Zalrafen.Kernel.Sys.DELTACAST.VideoStandard vs;
            int hOffset;
            deltacastBoard.GetGenlock(out src, out vs, out hOffset);
          }
          videoOutStream.Start();
          videoOutStreamStarted = true;
        }
        catch (Exception ex)
        {
          Zalrafen.Kernel.Sys.DELTACAST.DeltacastException dex = ex as Zalrafen.Kernel.Sys.DELTACAST.DeltacastException;
          // A bad reference signal is expected while genlock settles and is not logged; in every
          // failure case the frame is dropped and the start is retried next frame.
          if (dex == null || dex.ErrorCode != Zalrafen.Kernel.Sys.DELTACAST.ErrorCode.BADREFERENCESIGNAL)
            VLog.Error(MODULE, "Error starting output stream", ex);
          return;
        }
        VLog.Info(MODULE, "deferred start of video output");
        videoOutStreamStarted = true;
      }

      Zalrafen.Kernel.Sys.DELTACAST.GenlockStatus status;
      try
      {
        // Status 0 is logged as information, any other as a warning, and only when it changes;
        // failures to read it are ignored.
        status = deltacastBoard.GenlockStatus;
        if (status != this.genlockStatus)
        {
          if (status == 0)
            VLog.Info(MODULE, String.Format("Genlock status: {0}", status));
          else
            VLog.Warning(MODULE, String.Format("Genlock status: {0}", status));
        }
        this.genlockStatus = status;
      }
      catch { }
      // With an empty output queue the call waits for the board's next master timestamp, which
      // paces rendering to the output.
      if (videoOutStream.BufferFilling == 0)
      {
        try
        {
          deltacastBoard.WaitNextMasterTimestamp();
        }
        catch (Exception)
        {
        }
      }

      Zalrafen.Kernel.Sys.DELTACAST.ErrorCode error;
      IntPtr slotHandle;
      // If no slot can be locked the frame is dropped without logging.
      if (videoOutStream.LockSlot(out slotHandle, out error))
      {
        try
        {
          Device device = vDevice.Device;
          // Copies the GPU render target into the system-memory surface so its bytes can be read.
          device.GetRenderTargetData(yuvkSurface, sysMemFrame);

          SlimDX.DataRectangle rect = sysMemFrame.LockRectangle(LockFlags.None);
          try
          {
            IntPtr slotBuffer;
            int bufferSize;
            if (videoOutStream.GetSlotBuffer(slotHandle, out slotBuffer, out bufferSize))
              CopyMemory(slotBuffer, rect.Data.DataPointer, Math.Min(bufferSize, rect.Pitch * frameSize.Height));
            // Audio is mixed and embedded while the slot is still locked, after the video copy.
            MixAudio(slotHandle);
            if (this.rearmWatchdog)
            {
              // The timer is reloaded from the configuration before rearming, each frame that
              // reaches this point.
              this.deltacastBoard.WatchdogTimer = this.config.WatchdogTimer;
              this.deltacastBoard.RearmWatchdog();
            }

          }
          finally
          {
            sysMemFrame.UnlockRectangle();
          }
        }
        finally
        {
          videoOutStream.UnlockSlot(slotHandle);
        }
      }
    }

    /// <summary>
    /// Mixes channels 0 and 1 of input 0 and input 1 into input 1's audio buffer and embeds it into
    /// the output slot. Without an output buffer, or without valid audio on input 1, only the TX1
    /// ancillary routing is set: TX0_Fill when there is no output buffer, TX1_Fill otherwise.
    /// </summary>
    private void MixAudio(IntPtr slotHandle)
    {
      if (this.audioBufferOut == null || this.inputs[1] == null || !this.inputs[1].AudioValid)
      {
        if (this.audioBufferOut == null)
          this.deltacastBoard.Keyer.AncOutputTX1 = DELTACAST.KeyerOutput.TX0_Fill;
        else
          this.deltacastBoard.Keyer.AncOutputTX1 = DELTACAST.KeyerOutput.TX1_Fill;
        return;
      }

      // Reads the output slot's per-channel sizes into audioBufferOut; a failure leaves the
      // routing as it was.
      if (!this.audioBufferOut.RetrieveDataSize(slotHandle))
        return;

      for (int channel = 0; channel < 2; ++channel)
      {
        int outputSize = audioBufferOut.GetDataSize(channel);

        int size;
        Pcm24Stream input1;
        // Without valid audio on input 0, its stream is silent and the loop length falls back to
        // the output size.
        if (inputs[0] != null && inputs[0].AudioValid)
        {
          size = inputs[0].AudioBuffer.GetDataSize(channel);
          input1 = new Pcm24Stream(TemporaryAudioMixing.LevelInput1, inputs[0].AudioBuffer.GetData(channel), size / 3);
        }
        else
        {
          size = outputSize;
          input1 = new Pcm24Stream(0, IntPtr.Zero, 0);
        }
        
        int size2;
        Pcm24Stream input2;
        if (inputs[1] != null && inputs[1].AudioValid)
        {
          size2 = inputs[1].AudioBuffer.GetDataSize(channel);
          input2 = new Pcm24Stream(TemporaryAudioMixing.LevelInput2, inputs[1].AudioBuffer.GetData(channel), size2 / 3);
        }
        else
        {
          size2 = outputSize;
          input2 = new Pcm24Stream(0, IntPtr.Zero, 0);
        }
        // Output writes into input 1's own channel memory; the argument is evaluated before Write,
        // so sample k of input 2 is read before the same bytes are overwritten.
        Pcm24Stream output = new Pcm24Stream(
          TemporaryAudioMixing.LevelOutput, inputs[1].AudioBuffer.GetData(channel), outputSize / 3);

        // The loop runs over input 1's samples; writes past the output size and reads past either
        // input's end are ignored or read as 0 by Pcm24Stream.
        int length = size / 3;
        for (int index = 0; index < length; ++index)
          output.Write(input1.Read() + input2.Read());

        // Input 1's buffer then claims the output size for this channel, which Embed sends below.
        inputs[1].AudioBuffer.SetDataSize(channel, outputSize);
      }

      // After a successful embed, TX1 ancillary data is TX0_Fill when TemporaryAudioMixing is
      // enabled and TX1_Fill otherwise; a failed embed only logs a warning.
      if (this.inputs[1].AudioBuffer.Embed(slotHandle))
      {
        if (TemporaryAudioMixing.Enabled)
          this.deltacastBoard.Keyer.AncOutputTX1 = DELTACAST.KeyerOutput.TX0_Fill;
        else
          this.deltacastBoard.Keyer.AncOutputTX1 = DELTACAST.KeyerOutput.TX1_Fill;
      }
      else
        VLog.Warning("BCA", "failed to embed audio");
    }
  }
}
