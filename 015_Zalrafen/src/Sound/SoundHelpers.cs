/*
 * Wraps a DirectSound secondary buffer so one sound can play on top of itself through clones.
 * While multiPlay is set, Pan, Volume, position, play and stop go to every buffer in the list.
 * Otherwise they go only to the original buffer. PlayMulti picks an idle buffer or clones a new
 * one; Scratch plays a segment and ends it from a background polling loop. The clone-index methods
 * address single buffers handed out by GetClonedBuffer. DSoundDeviceManager keeps one DirectSound
 * Device per driver GUID and reapplies priority cooperative level on each request.
 */
using System;
using System.IO;
using Microsoft.DirectX;
using Microsoft.DirectX.DirectSound;
using System.Collections;
using System.Windows.Forms;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Sound
{
    public class VSecondaryBuffer : IDisposable
    {
        Device parent;
        /// <summary>
        /// Index 0 holds the original secondaryBuffer and later entries are clones; the list exists
        /// only in multi-play mode or after the first clone.
        /// </summary>
        ArrayList all;

        bool multiPlay;
        /// <summary>
        /// Last priority and flags passed to PlayMulti or PlayAll, reused when GetClonedBuffer or
        /// PlayClonedBuffer start a buffer later.
        /// </summary>
        int priority;
        BufferPlayFlags bufferFlags;

        public bool Controlled3D { get { return controlled3D; } } 

        bool controlled3D;
        public SecondaryBuffer SecondaryBuffer { get { return secondaryBuffer; } }
        SecondaryBuffer secondaryBuffer;

        public int Pan
        {
            // Reads only the original buffer, while the setter fans out in multi-play mode.
            get
            {
                return secondaryBuffer.Pan;
            }
            set
            {
                if (multiPlay)
                {
                    foreach (SecondaryBuffer b in all)
                    {
                        b.Pan = value;
                    }
                }
                else
                {
                    secondaryBuffer.Pan = value;
                }
            }
        }

        public int Volume
        {
            get
            {
                return secondaryBuffer.Volume;
            }
            set
            {
                if (multiPlay)
                {
                    foreach (SecondaryBuffer b in all)
                    {
                        b.Volume = value;
                    }

                }
                else
                {
                    secondaryBuffer.Volume = value;
                }
            }
        }

        #region SetCurrentPosition

        public void SetCurrentPosition(int newPosition)
        {
            // In multi-play mode every buffer jumps to the same byte offset.
            if (multiPlay)
            {
                foreach (SecondaryBuffer b in all)
                {
                    b.SetCurrentPosition(newPosition);
                }
            }
            else
            {
                secondaryBuffer.SetCurrentPosition(newPosition);
            }
        }

        #endregion

        #region GetCurrentPosition

        public void GetCurrentPosition(out int currentPlayPosition, out int currentWritePosition)
        {
            // Reports only the original buffer's play and write cursors, even when clones are
            // playing.
            secondaryBuffer.GetCurrentPosition(out currentPlayPosition, out currentWritePosition);
        }

        #endregion


        #region CreateVSecondaryBuffer

        public static VSecondaryBuffer CreateVSecondaryBuffer(Stream stream,
            Microsoft.DirectX.DirectSound.Device parent,
            bool multiPlay,
            bool controlled3D)
        {
            BufferDescription desc = new BufferDescription();
            // 3D buffers get 3D control and light HRTF but no pan; other buffers get pan. Volume
            // control is always on, and GlobalFocus keeps the sound audible when the application
            // loses focus.
            desc.ControlPan = !controlled3D;
            desc.ControlVolume = true;
            desc.Control3D = controlled3D;
            desc.Flags = desc.Flags | BufferDescriptionFlags.GlobalFocus;
            if (controlled3D)
            {
                desc.Guid3DAlgorithm = DSoundHelper.Guid3DAlgorithmHrtfLight;
            }

            return new VSecondaryBuffer(stream, desc, parent, multiPlay, controlled3D);
        }

        #endregion

        private IAsyncResult lastAR = null;

        #region Constructor

        public VSecondaryBuffer(
                Stream stream,
                BufferDescription desc,
                Device parent,
                bool multiPlay,
                bool controlled3D)
        {
            // Multi-play is forced off for 3D buffers, so they use the single buffer until
            // GetClonedBuffer switches it on.
            this.multiPlay = multiPlay && !controlled3D;
            this.controlled3D = controlled3D;
            this.parent = parent;

            secondaryBuffer = new SecondaryBuffer(stream, desc, parent);

            if (this.multiPlay)
            {
                all = new ArrayList();
                all.Add(secondaryBuffer);
            }
        }

        #endregion

        #region Clone buffers

        /// <summary>
        /// Clones the original, ensures the original sits at index 0, appends the clone and returns
        /// its index. The clone starts at the original's play position. With an empty list the
        /// result is [original, clone] and index 1; with no original it returns null and index -1.
        /// Afterwards multiPlay is true, so Pan, Volume and the rest reach the clones too.
        /// </summary>
        internal SecondaryBuffer GetClonedBuffer(out int secondaryBufferIndex)
        {
            secondaryBufferIndex = -1;

            if (secondaryBuffer != null)
            {
                SecondaryBuffer newBuffer = secondaryBuffer.Clone(this.parent);

                if (all == null)
                {
                    all = new ArrayList();
                }

                if (all.Count == 0)
                {
                    all.Add(secondaryBuffer);
                }

                all.Add(newBuffer);

                secondaryBufferIndex = all.Count - 1;

                multiPlay = true;

                newBuffer.SetCurrentPosition(secondaryBuffer.PlayPosition);
                newBuffer.Play(priority, bufferFlags);

                return newBuffer;
            }

            return null;
        }

        internal void RemoveClones()
        {
            if (all != null && all.Count > 0)
            {
                int allCount = all.Count;
                // Starts at 1 so the original is kept alive; only clones are stopped and disposed.
                for (int i = 1; i < allCount; i++)
                {
                    SecondaryBuffer b = (SecondaryBuffer)all[i];

                    if (b != null && !b.Disposed)
                    {
                        b.Stop();
                        b.Dispose();
                    }
                }

                // The list is emptied and multi-play switched off; the next clone re-inserts the
                // original at index 0.
                all.Clear();
                multiPlay = false;
            }
        }

        internal void SetVolumeOfClonedBuffer(int cloneIndex, int volume)
        {
            // Index 0 targets the original directly; negative indices and indices past the end are
            // ignored. The three methods below follow the same rule.
            if (cloneIndex >= 0)
            {
                if (cloneIndex == 0)
                {
                    secondaryBuffer.Volume = volume;
                }
                else
                {
                    if (all != null && all.Count >= cloneIndex + 1)
                    {
                        ((SecondaryBuffer)all[cloneIndex]).Volume = volume;
                    }
                }
            }
        }

        internal void SetPlayPositionOfClonedBuffer(int cloneIndex, int position)
        {
            if (cloneIndex >= 0)
            {
                if (cloneIndex == 0)
                {
                    secondaryBuffer.SetCurrentPosition(position);
                }
                else
                {
                    if (all != null && all.Count >= cloneIndex + 1)
                    {
                        ((SecondaryBuffer)all[cloneIndex]).SetCurrentPosition(position);
                    }
                }
            }
        }

        internal void PlayClonedBuffer(int cloneIndex)
        {
            if (cloneIndex >= 0)
            {
                if (cloneIndex == 0)
                {
                    secondaryBuffer.Play(priority, bufferFlags);
                }
                else
                {
                    if (all != null && all.Count >= cloneIndex + 1)
                    {
                        ((SecondaryBuffer)all[cloneIndex]).Play(priority, bufferFlags);
                    }
                }
            }
        }

        internal void StopClonedBuffer(int cloneIndex)
        {
            if (cloneIndex >= 0)
            {
                if (cloneIndex == 0)
                {
                    secondaryBuffer.Stop();
                }
                else
                {
                    if (all != null && all.Count >= cloneIndex + 1)
                    {
                        ((SecondaryBuffer)all[cloneIndex]).Stop();
                    }
                }
            }
        }

        #endregion

        private int GetStreamPosition(float seconds)
        {
            // Zero or negative offsets start at the beginning.
            if (seconds <= 0)
                return 0;

            // Byte offset rounded down to a whole block: 176400 bytes/s times 0.30001 s gives
            // 52921, and with BlockAlign 4 the result is 52920.
            int nPos = (int)(secondaryBuffer.Format.AverageBytesPerSecond * seconds);
            int blockSize = secondaryBuffer.Format.BlockAlign;

            return (nPos / blockSize) * blockSize;
        }

        public bool PlayMulti(int priority, BufferPlayFlags flags)
        {
            return this.PlayMulti(priority, flags, 0);
        }

        public bool PlayMulti(int priority, BufferPlayFlags flags, float offset)
        {
            // Stored before choosing a buffer so later clones play with the same settings.
            this.priority = priority;
            this.bufferFlags = flags;

            SecondaryBuffer sb = GetAvailableBuffer();

            if (sb != null)
            {
                // Any exception while seeking or starting reports false instead of propagating.
                try
                {
                    sb.SetCurrentPosition(GetStreamPosition(offset));
                    sb.Play(priority, flags);
                    return true;
                }
                catch
                {
                }
            }

            return false;
        }

        private delegate void StopHandler();
        DateTime sleepEnd;

        public void Scratch(float offset, float length)
        {
            // Locked on this, like the polling loop, so the deadline and lastAR change together.
            lock (this)
            {
                this.StopAll();
                this.PlayMulti(0, BufferPlayFlags.Default, offset);

                sleepEnd = DateTime.Now + TimeSpan.FromSeconds(length);

                // Only one background waiter runs; a later Scratch before it ends just moves the
                // deadline forward.
                if (lastAR == null)
                {
                    StopHandler s = new StopHandler(Sleep);
                    lastAR = s.BeginInvoke(new AsyncCallback(StopScratch), s);
                }

            }
        }

        private void Sleep()
        {
            // Polls every 10 ms; once the deadline passes it stops everything and clears lastAR so
            // the next Scratch starts a new waiter.
            while (true)
            {
                lock (this)
                {
                    if (sleepEnd <= DateTime.Now)
                    {
                        this.StopAll();
                        lastAR = null;
                        break;
                    }
                }

                System.Threading.Thread.Sleep(10);
            }
        }

        private void StopScratch(IAsyncResult ar)
        {
            // Completes the asynchronous delegate call, swallowing any exception from it.
            try
            {
                StopHandler h = ar.AsyncState as StopHandler;
                h.EndInvoke(ar);

            }
            catch
            {
            }

        }

        private SecondaryBuffer GetAvailableBuffer()
        {
            // Returns the first buffer that is not playing. If all are busy, it clones a new one
            // only when the original lacks effects control, otherwise returns null. A new clone is
            // returned without being started.
            if (multiPlay)
            {
                foreach (SecondaryBuffer b in all)
                {
                    if (!b.Status.Playing)
                    {
                        return b;
                    }
                }

                if (!secondaryBuffer.Caps.ControlEffects)
                {
                    SecondaryBuffer b = secondaryBuffer.Clone(this.parent);
                    all.Add(b);
                    return b;
                }

                return null;
            }

            // In single mode the original is returned even while playing, so playback restarts it.
            return secondaryBuffer;
        }


        #region PlayAll/StopAll

        public void PlayAll(int priority, BufferPlayFlags flags)
        {
            try
            {
                this.priority = priority;
                this.bufferFlags = flags;

                // Every buffer restarts from byte 0; errors are swallowed below.
                if (multiPlay)
                {
                    foreach (SecondaryBuffer b in all)
                    {
                        b.SetCurrentPosition(0);
                        b.Play(priority, flags);
                    }
                }
                else
                {
                    secondaryBuffer.SetCurrentPosition(0);
                    secondaryBuffer.Play(priority, flags);
                }
            }
            catch
            {
                // Sounds sometimes produce errors
            }
        }

        public void StopAll()
        {
            if (multiPlay)
            {
                foreach (SecondaryBuffer b in all)
                {
                    b.Stop();
                }
            }
            else
            {
                secondaryBuffer.Stop();
            }
        }

        #endregion

        public bool Disposed
        {
            get
            {
                return secondaryBuffer.Disposed;
            }
        }

        #region IDisposable Implementation

        public void Dispose()
        {
            // In multi-play mode this disposes every listed buffer, the original at index 0
            // included.
            if (multiPlay)
            {
                foreach (SecondaryBuffer b in all)
                {
                    b.Dispose();
                }
                all.Clear();
            }
            else
            {
                secondaryBuffer.Dispose();
            }
        }

        #endregion
    }


    class DSoundDeviceManager
    {
        /// <summary>
        /// One shared table keyed by driver GUID for the whole process.
        /// </summary>
        private static Hashtable devices;

        static DSoundDeviceManager()
        {
            devices = new Hashtable();
        }

        internal static Device GetDevice(Guid driverID, Form appForm)
        {
            // An existing device is reused, but the cooperative level is set again so the given
            // form becomes its window.
            Device device = devices[driverID] as Device;
            if (device == null)
            {
                device = new Device(driverID);
                device.SetCooperativeLevel(appForm, CooperativeLevel.Priority);

                devices[driverID] = device;
            }
            else
            {
                device.SetCooperativeLevel(appForm, CooperativeLevel.Priority);
            }
            return device;
        }
    }
}
