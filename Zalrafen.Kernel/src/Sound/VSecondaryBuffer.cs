/*
 * Loads a wave stream into a DirectSound secondary buffer and keeps a copy of its bytes, so more
 * buffers holding the same sound can be made on demand. In multi-play mode the list all holds the
 * main buffer at index 0 followed by clones, and volume, pan, position, play and stop act on every
 * entry; otherwise they act only on the main buffer. PlayMulti reuses an idle buffer or creates a
 * clone, and the indexed methods address a single entry. Scratch plays from an offset while a
 * background loop stops all playback after the given length. A waveform for the file name is
 * created lazily.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using SlimDX;
using SlimDX.DirectSound;
using SlimDX.Multimedia;
using System.IO;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Video;

namespace Zalrafen.Sound
{
    public class VSecondaryBuffer : IDisposable, IWaveformProvider
    {
        DirectSound             parent;
        SoundBufferDescription  description;
        /// <summary>
        /// Holds the main buffer plus its clones, with index 0 being the main buffer. It is only
        /// created in multi-play mode or on the first GetClonedBuffer call.
        /// </summary>
        List<SecondarySoundBuffer> all;
        bool multiPlay;
        string filename;

        /// <summary>
        /// Priority and flags of the last play request, reused whenever clones are started.
        /// </summary>
        int priority;
        PlayFlags bufferFlags;
        /// <summary>
        /// Full sample data from the stream, written into the main buffer and into every clone.
        /// </summary>
        byte[] data;
        bool controlled3D;
        public bool Controlled3D { get { return controlled3D; } }

        private Nullable<float> duration;
        public Nullable<float> Duration { get { return duration; } }

        private SecondarySoundBuffer secondaryBuffer;
        public SecondarySoundBuffer SecondaryBuffer { get { return secondaryBuffer; } }

        /// <summary>
        /// Returns one buffer's bytes times the list length in multi-play mode. For example, 88200
        /// bytes with three entries reports 264600.
        /// </summary>
        public uint GetMemoryUsage()
        {
            var l = (uint)description.SizeInBytes;

            if (multiPlay)
                l *= (uint)all.Count;

            return l;
        }

        public int Pan
        {
            // Reads come from the main buffer only, while writes reach every entry in multi-play
            // mode. Volume and the position setter below follow the same split.
            get { return secondaryBuffer.Pan; }
            set
            {
                if (multiPlay)
                {
                    foreach (var b in all)
                        b.Pan = value;
                }
                else
                    secondaryBuffer.Pan = value;
            }
        }

        public int Volume
        {
            get { return secondaryBuffer.Volume; }
            set
            {
                if (multiPlay)
                {
                    foreach (var b in all)
                        b.Volume = value;
                }
                else
                    secondaryBuffer.Volume = value;
            }
        }

        public void SetCurrentPosition(int newPosition)
        {
            if (multiPlay)
            {
                foreach (var b in all)
                    b.CurrentPlayPosition = newPosition;
            }
            else
                secondaryBuffer.CurrentPlayPosition = newPosition;
        }

        /// <summary>
        /// Reports the main buffer's positions only, even while clones are playing.
        /// </summary>
        public void GetCurrentPosition(out int currentPlayPosition, out int currentWritePosition)
        {
            currentPlayPosition = this.secondaryBuffer.CurrentPlayPosition;
            currentWritePosition = secondaryBuffer.CurrentWritePosition;
        }

        /// <summary>
        /// Every buffer gets volume control and global focus, so it keeps playing when the
        /// application loses focus. 3D buffers add 3D control with the light HRTF algorithm; the
        /// others add pan control instead.
        /// </summary>
        public static VSecondaryBuffer CreateVSecondaryBuffer(
            Stream stream, DirectSound parent, bool multiPlay, bool controlled3D, string filename)
        {
            var desc = new SoundBufferDescription();

            desc.Flags = BufferFlags.ControlVolume;
            
            if (controlled3D)
            {
                desc.Flags |= BufferFlags.Control3D;
                desc.AlgorithmFor3D = DirectSound3DAlgorithmGuid.LightHrt3DAlgorithm;
            }
            else
            {
                desc.Flags |= BufferFlags.ControlPan;
            }

            // we always want background playback
            desc.Flags |= BufferFlags.GlobalFocus;

            return new VSecondaryBuffer(stream, desc, parent, multiPlay, controlled3D, filename);
        }

        public VSecondaryBuffer(
            Stream stream, SoundBufferDescription desc, DirectSound parent, bool multiPlay, bool controlled3D,
            string filename)
        {
            // 3D buffers never start in multi-play mode, whatever was requested.
            this.multiPlay = multiPlay && !controlled3D;
            this.controlled3D = controlled3D;

            this.parent = parent;
            this.description = desc;
            this.filename = filename;

            // The stream's format and length become the buffer description, and all its bytes are
            // read into data before the stream is disposed.
            using (var ws = new SlimDX.Multimedia.WaveStream(stream))
            {
                description.Format = ws.Format;
                description.SizeInBytes = (int)ws.Length;

                // DirectSound 3D buffers must be mono, so a multi-channel stream with 3D control
                // is rejected.
                if (description.Format.Channels > 1 && this.controlled3D)
                    throw new InvalidOperationException(SR.E20815);

                data = new byte[(int)ws.Length];
                ws.Read(data, 0, (int)ws.Length);
            }

            secondaryBuffer = new SecondarySoundBuffer(this.parent, description);
            FillBuffer(secondaryBuffer, LockFlags.EntireBuffer);

            if (this.multiPlay)
            {
                all = new List<SecondarySoundBuffer>();
                all.Add(secondaryBuffer);
            }

            // Duration in seconds is bytes divided by bytes per second, so 176400 bytes at 88200
            // B/s gives 2.0. It stays null if either value is not positive.
            this.duration = null;
            if (description.Format.AverageBytesPerSecond > 0 && description.SizeInBytes > 0)
                this.duration = ((float)description.SizeInBytes) / description.Format.AverageBytesPerSecond;
        }

        private void FillBuffer(SecondarySoundBuffer buffer, LockFlags lockFlags)
        {
            buffer.Write<byte>(data, 0, lockFlags);
        }

        /// <summary>
        /// this methods clones the single buffer we got from DX
        /// so we can play it multiple times at the same time (MultiPlay feature)
        /// </summary>
        /// <returns></returns>
        internal SecondarySoundBuffer GetClonedBuffer(out int secondaryBufferIndex)
        {
            // Returns null with index -1 once the main buffer is gone. Otherwise the clone is
            // appended after the main buffer, so the first clone on an empty list gets index 1. It
            // starts at the main buffer's current position with the last stored priority and
            // flags.
            secondaryBufferIndex = -1;
            if (secondaryBuffer != null)
            {
                SecondarySoundBuffer retVal = new SecondarySoundBuffer(this.parent, description);
                FillBuffer(retVal, LockFlags.EntireBuffer);
                
                if (this.all == null || this.all.Count == 0)
                {
                    this.all = new List<SecondarySoundBuffer>();
                    this.all.Add(secondaryBuffer);
                }
                this.all.Add(retVal);
                secondaryBufferIndex = this.all.Count - 1;

                // Switches to multi-play mode even for 3D buffers, so later volume, position and
                // stop calls reach every entry.
                this.multiPlay = true;
                retVal.CurrentPlayPosition = this.secondaryBuffer.CurrentPlayPosition;
                retVal.Play(this.priority, this.bufferFlags);
                return retVal;
            }

            return null;
        }

        /// <summary>
        /// Stops and disposes the entries from index 1 on, then clears the whole list. The main
        /// buffer is neither stopped nor disposed, and it becomes the only target again as
        /// multi-play is turned off.
        /// </summary>
        internal void RemoveClones()
        {
            if (this.all != null && this.all.Count > 0)
            {
                int numOfbuffers = this.all.Count;
                for (int i = 1; i < numOfbuffers; i++)
                {
                    SecondarySoundBuffer retVal = this.all[i];
                    if (retVal != null && !retVal.Disposed)
                    {
                        retVal.Stop();
                        retVal.Dispose();
                    }
                }
                this.all.Clear();
                this.multiPlay = false;
            }
        }

        /// <summary>
        /// Index 0 always means the main buffer, even when there is no list. Higher indexes need a
        /// matching list entry, and negative or out-of-range indexes are silently ignored. The
        /// play-position, play and stop methods below follow the same rule.
        /// </summary>
        internal void SetVolumeOfClonedBuffer(int cloneIndex, int volume)
        {
            if (cloneIndex >= 0)
            {
                if (cloneIndex == 0)
                {
                    this.secondaryBuffer.Volume = volume;
                    return;
                }
                else if (this.all != null && this.all.Count >= cloneIndex + 1)
                {
                    this.all[cloneIndex].Volume = volume;
                    return;
                }
            }
        }


        internal void SetPlayPositionOfClonedBuffer(int cloneIndex, int position)
        {
            if (cloneIndex >= 0)
            {
                if (cloneIndex == 0)
                {
                    this.secondaryBuffer.CurrentPlayPosition = position;
                    return;
                }
                else if (this.all != null && this.all.Count >= cloneIndex + 1)
                {
                    this.all[cloneIndex].CurrentPlayPosition = position;
                    return;
                }
            }
        }

        internal void PlayClonedBuffer(int cloneIndex)
        {
            if (cloneIndex >= 0)
            {
                if (cloneIndex == 0)
                {
                    this.secondaryBuffer.Play(this.priority, this.bufferFlags);                    
                    return;
                }
                else if (this.all != null && this.all.Count >= cloneIndex + 1)
                {
                    this.all[cloneIndex].Play(this.priority, this.bufferFlags);
                    return;
                }
            }
        }

        internal void StopClonedBuffer(int cloneIndex)
        {
            if (cloneIndex >= 0)
            {
                if (cloneIndex == 0)
                {
                    this.secondaryBuffer.Stop();
                    return;
                }
                else if (this.all != null && this.all.Count >= cloneIndex + 1)
                {
                    this.all[cloneIndex].Stop();
                    return;
                }
            }
        }

        /// <summary>
        /// Converts seconds to a byte offset rounded down to a whole frame. For example, 0.01 s at
        /// 88200 B/s is 882 bytes, and with 4-byte frames 882 / 4 * 4 = 880.
        /// </summary>
        private int GetStreamPosition(float seconds)
        {
            if (seconds <= 0) return 0;
            var retVal = (int)(secondaryBuffer.Format.AverageBytesPerSecond * seconds);

            // Buffer block-align
            var ba = secondaryBuffer.Format.BlockAlignment;
            retVal = (retVal / ba) * ba;
            return retVal;
        }

        /// <summary>
        /// plays a single SecondaryBuffer.
        /// would only restart if the buffer is currently not playing the same song
        /// </summary>
        /// <param name="priority"></param>
        /// <param name="bufferFlags"></param>
        public bool PlayMulti(int priority, PlayFlags flags, Nullable<float> offset)
        {
            // Stored first so that clones created later play with the same settings.
            this.priority = priority;
            this.bufferFlags = flags;

            // Null here means every buffer is busy and no clone could be made, so the call returns
            // false.
            SecondarySoundBuffer b = GetAvailableBuffer();
            if (b != null)
            {
                try
                {
                    // A null offset keeps the buffer's current position. Any exception from
                    // positioning or playing makes the call return false.
                    if (offset != null)
                        b.CurrentPlayPosition = GetStreamPosition((float)offset);
                    b.Play(priority, flags);
                    return true;
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Scratches the play head to the given timeoffset for a specific time
        /// </summary>
        /// <param name="offset">timeOffset in seconds</param>
        /// <param name="length">amount of seconds</param>
        public void Scratch(float offset, float length)
        {
            // Locks on this instance, which the stop loop also locks, so sleepEnd and lastAR
            // change together.
            lock (this)
            {
                StopAll();
                // A negative offset only stops playback.
                if (offset < 0) return;

                PlayMulti(0, PlayFlags.None, offset);
                sleepEnd = DateTime.Now + TimeSpan.FromSeconds((double)length);

                // Only one stop loop runs at a time. A further Scratch while it is active just
                // moves sleepEnd, which changes when the current play stops.
                if (lastAR == null)
                {
                    var d = new StopHandler(Sleep);
                    lastAR = d.BeginInvoke(StopScratch, d);
                }
            }
        }

        IAsyncResult lastAR = null;
        DateTime sleepEnd = DateTime.Now;

        private delegate void StopHandler();

        /// <summary>
        /// Polls every 10 ms. Once sleepEnd has passed, it stops all buffers and clears lastAR
        /// under the lock, so the next Scratch starts a new loop.
        /// </summary>
        private void Sleep()
        {
            while (true)
            {
                lock (this)
                {
                    if (sleepEnd <= DateTime.Now)
                    {
                        StopAll();
                        lastAR = null;
                        break;
                    }
                }
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Completes the asynchronous call started in Scratch and discards any exception from it.
        /// </summary>
        private void StopScratch(IAsyncResult ar)
        {
            try
            {
                var d = ar.AsyncState as StopHandler;
                d.EndInvoke(ar);
            }
            catch { }
        }

        /// <summary>
        /// plays all SecondaryBuffers from the start.
        /// </summary>
        /// <param name="priority"></param>
        /// <param name="bufferFlags"></param>
        public void PlayAll(int priority, PlayFlags flags)
        {
            // Rewinds each target to the start before playing it. Exceptions are swallowed, so a
            // failing buffer quietly ends the loop.
            try
            {
                this.priority = priority;
                this.bufferFlags = flags;
                if (multiPlay)
                {
                    foreach (var b in all)
                    {
                        b.CurrentPlayPosition = 0;
                        b.Play(priority, flags);
                    }
                }
                else
                {
                    secondaryBuffer.CurrentPlayPosition = 0;
                    secondaryBuffer.Play(priority, flags);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// stops all SecondaryBuffers
        /// </summary>
        public void StopAll()
        {
            if (multiPlay)
            {
                foreach (var b in all)
                    b.Stop();
            }
            else
                secondaryBuffer.Stop();
        }

        /// <summary>
        /// Fins a buffer that is not currently playing, or clones a new one
        /// </summary>
        /// <returns></returns>
        private SecondarySoundBuffer GetAvailableBuffer()
        {
            // Returns the first entry that is not playing. If all entries are busy, a new clone is
            // appended, unless the main buffer has effects control, in which case null is
            // returned. Single-play mode returns the main buffer whether or not it is playing.
            if (multiPlay)
            {
                foreach (var b in all)
                    if ((b.Status & SoundStatus.Playing) == 0)
                        return b;

                // if no available buffer is found, we clone the main one...
                if (!secondaryBuffer.Capabilities.ControlEffects)
                {
                    SecondarySoundBuffer retVal = new SecondarySoundBuffer(this.parent, description);
                    FillBuffer(retVal, LockFlags.EntireBuffer);
                    // New clones copy the main buffer's volume, and pan where present, so they sound the same.
                    retVal.Volume = secondaryBuffer.Volume;
                    if (!controlled3D)
                        retVal.Pan = secondaryBuffer.Pan;
                    all.Add(retVal);

                    return retVal;
                }

                return null;
            }
            else
                return secondaryBuffer;
        }

        /// <summary>
        /// True once the main buffer is null or disposed. The multi-play path of Dispose disposes
        /// it through the list without clearing the field.
        /// </summary>
        public bool Disposed { get { return secondaryBuffer == null || secondaryBuffer.Disposed; } }

        /// <summary>
        /// In multi-play mode the main buffer is disposed as entry 0 of the list; otherwise it is
        /// disposed directly and the field is cleared. Any waveform is disposed in both cases.
        /// </summary>
        public void Dispose()
        {
            if (multiPlay)
            {
                foreach (var b in all)
                    b.Dispose();
                all.Clear();
                multiPlay = false;
            }
            else
            {
                secondaryBuffer?.Dispose();
                secondaryBuffer = null;
            }

            if (waveForm != null)
            {
                waveForm.Dispose();
                waveForm = null;
            }
        }

        #region IWaveformProvider Members

        bool IWaveformProvider.HasWaveform { get { return waveForm != null; } }

        private Zalrafen.Video.IWaveForm waveForm;
        /// <summary>
        /// Created once, on the first request, and only when a file name is known. Later calls
        /// return the same object.
        /// </summary>
        Zalrafen.Video.IWaveForm IWaveformProvider.GetWaveForm()
        {
            if (waveForm == null && filename != null)
                waveForm = ClipEngine.CreateWaveForm(this, filename, Guid.Empty);

            return waveForm;
        }

        /// <summary>
        /// Asks the global bridge, when one is set, to refresh editors showing this buffer.
        /// </summary>
        void IWaveformProvider.OnWaveformStatusChanged(object sender, EventArgs e)
        {
            Zalrafen.Kernel.Global.GLOBALBRIDGE?.RefreshEditors(this, false);
        }

        #endregion
    }
}
