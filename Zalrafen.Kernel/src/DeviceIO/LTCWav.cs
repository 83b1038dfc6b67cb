/*
 * Decodes linear timecode from signed 16-bit audio samples. AddData appends samples to a shared
 * buffer and drops the oldest past 6400. Analyse scans the buffer from its start and turns the
 * lengths of runs between level changes into bits. It shifts each bit into a 128-bit register and,
 * from the 80th bit on, asks Check whether the register holds a complete frame. On a hit it drops
 * the consumed samples and returns the timecode; both public methods lock the instance, so
 * appending and scanning never interleave.
 */
using System;
using static Zalrafen.Config.MachineConfigFile.CTiming;

namespace Zalrafen.DeviceIO
{
    class LTCwav
    {

        /// <summary>
        /// Unknown is only the state before the first sample outside the dead band.
        /// </summary>
        enum Level
        {
            Low = -1,
            Unknown = 0,
            High = 1,
        }

        /// <summary>
        /// Samples between -2000 and +2000 are skipped, so noise near zero never counts as a level
        /// change.
        /// </summary>
        const short level_threshold = 2000;
        /// <summary>
        /// Span in samples of 79 bits that separates 30 fps from 25 fps: 20 samples per bit gives
        /// 1580, below it, so 30 fps; 24 samples per bit gives 1896, so 25 fps.
        /// </summary>
        const int system_threshold = 1600;

        /// <summary>
        /// Only the first inBuffer entries are valid, oldest first; the array can be longer.
        /// </summary>
        short[] buffer;
        int inBuffer = 0;
        const int max_buffer = 80 * 80;

        /// <summary>
        /// Reverses the four bits of its index, e.g. 1 (0001) maps to 8 (1000) and 3 (0011) to 12
        /// (1100), giving the digit value Check uses.
        /// </summary>
        static int[] lut = new int[16] { 0, 8, 4, 12, 2, 10, 6, 14, 1, 9, 5, 13, 3, 11, 7, 15 };

        /// <summary>
        /// Ring of the sample index where each recent bit ended, indexed by bit count modulo 80.
        /// </summary>
        int[] pos = new int[80];

        /// <summary>
        /// Shifts the 128-bit value H:L left by one and carries L's top bit into H, so the newest
        /// bit is always bit 0 of L.
        /// </summary>
        void SHLADD(ref System.UInt64 H, ref System.UInt64 L, bool bit)
        {
            H = H << 1;
            if ((L & bit63) == bit63) H = H | 1;
            L = L << 1;
            if (bit) L |= 1;
        }

        /// <summary>
        /// Returns true and fills tc only when L's low 16 bits match the forward sync pattern or
        /// H's low 16 bits match the backward one; otherwise tc is left untouched.
        /// </summary>
        private bool Check(System.UInt64 H, System.UInt64 L, bool is30fps, ref VTimeCode tc)
        {
            if (((int)(L & 0x0ffffL)) == 0x3ffd)
            {
                // Each digit masks its field, shifts it into the upper part of a nibble and
                // reverses it through lut; e.g. (H & 0xc0) >> 4 gives 0, 4, 8 or 12, which lut
                // maps to 0, 2, 1 or 3.
                int hh = lut[(int)((H & 0x0f000L) >> 12)] + lut[(int)((H & 0x0c0L) >> 4)] * 10;
                int mm = lut[(int)((L & 0x0f000000000000000L) >> 60)] + lut[(int)((L & 0x00e0000000000000L) >> 52)] * 10;
                int ss = lut[(int)((L & 0x0f00000000000L) >> 44)] + lut[(int)((L & 0x0e000000000L) >> 36)] * 10;
                int ff = lut[(int)((L & 0x0f0000000L) >> 28)] + lut[(int)((L & 0x0c00000L) >> 20)] * 10;

                // This flag only picks the drop-frame format when is30fps is set.
                bool drop = ((H & 0x0020L) == 0) ? false : true;

                if (is30fps)
                {
                    tc = new VTimeCode(drop ? CTimecodeFormat.LTC2997 : CTimecodeFormat.LTC30, VTimeCodeDirection.Forwards,
                        (ushort)ff, (byte)ss, (byte)mm, (ushort)hh, 0);
                }
                else
                {
                    tc = new VTimeCode(CTimecodeFormat.F25, VTimeCodeDirection.Forwards,
                        (ushort)ff, (byte)ss, (byte)mm, (ushort)hh, 0);
                }
                return true;
            }
            else if (((int)(H & 0x0ffffL)) == 0xbffc)
            {
                int frames = ((int)(L & 0x0fL) >> 0) + ((int)(L & 0x300L) >> 8) * 10;
                int seconds = ((int)(L & 0x0f0000L) >> 16) + ((int)(L & 0x7000000L) >> 24) * 10;
                int minutes = (int)((L & 0x0f00000000L) >> 32) + (int)((L & 0x70000000000L) >> 40) * 10;
                int hours = (int)((L & 0x0f000000000000L) >> 48) + (int)((L & 0x0300000000000000L) >> 56) * 10;

                bool drop = ((L & 0x0400L) == 0) ? false : true;

                if (is30fps)
                {
                    tc = new VTimeCode(drop ? CTimecodeFormat.LTC2997 : CTimecodeFormat.LTC30, VTimeCodeDirection.Backwards,
                        (ushort)hours, (byte)minutes, (byte)seconds, (ushort)frames, 0);
                }
                else
                {
                    tc = new VTimeCode(CTimecodeFormat.F25, VTimeCodeDirection.Backwards,
                        (ushort)hours, (byte)minutes, (byte)seconds, (ushort)frames, 0);
                }
                return true;
            }
            return false;
        }


        /// <summary>
        /// Reduces buffer data from the beginning
        /// </summary>
        /// <param name="n"></param>
        private void Reduce(int n)
        {
            // Moves the remaining samples to the front; n must not exceed inBuffer.
            Array.Copy(buffer, n, buffer, 0, inBuffer - n);
            inBuffer -= n;
        }

        const ulong bit63 = 0x8000000000000000L;

        public void AddData(short[] newData)
        {
            lock (this)
            {
                // Null or empty input leaves the buffer unchanged.
                if (newData == null || newData.Length == 0) return;

                // Extend buffer
                if (buffer == null)
                    buffer = new short[newData.Length];
                else if (newData.Length + inBuffer > buffer.Length)
                {

                    // Grows to exactly the needed size; the array never shrinks.
                    short[] tempBuffer = new short[inBuffer + newData.Length];
                    Array.Copy(buffer, tempBuffer, inBuffer);
                    buffer = tempBuffer;
                }

                Array.Copy(newData, 0, buffer, inBuffer, newData.Length);
                inBuffer += newData.Length;

                // E.g. 6000 held plus 1000 new drops the oldest 600.
                if (inBuffer > max_buffer)
                {
                    Reduce(inBuffer - max_buffer);
                }
            }

        }


        /// <summary>
        /// Each call rescans from the first sample, so bits from a failed call are decoded again;
        /// tc stays Empty when false is returned.
        /// </summary>
        public bool Analyse(out VTimeCode tc)
        {
            lock (this)
            {

                tc = VTimeCode.Empty;

                UInt64 data0 = 0;
                UInt64 data1 = 0;

                Level last_level = Level.Unknown;
                // Counts only samples outside the dead band since the last change; -1 until a
                // first level is seen.
                int distFromLastLevelChange = -1;

                int bit_counter = 0;

                int pos_counter = 0;

                for (int pos = 0; pos < inBuffer; pos++)
                {

                    Level newlevel = Level.Unknown;

                    if (buffer[pos] > +level_threshold) newlevel = Level.High;
                    else if (buffer[pos] < -level_threshold) newlevel = Level.Low;
                    else continue;

                    if (newlevel != last_level)
                    {
                        // Runs of 2 samples or fewer produce no bit, but the level and count still
                        // restart.
                        if (distFromLastLevelChange > 2 && last_level != Level.Unknown)
                        {
                            int bitvalue = -1;
                            // A long run of 14 to 25 samples is a 0 bit; after a single short run
                            // it only resynchronises and emits nothing.
                            if (distFromLastLevelChange >= 14 && distFromLastLevelChange <= 25)
                            {
                                if (bit_counter == 1) { bit_counter = 0; pos_counter = 0; }
                                else bitvalue = 0;
                                bit_counter = 0;
                            }
                            else if (distFromLastLevelChange >= 6 && distFromLastLevelChange <= 13)
                            {
                                // A short run of 6 to 13 samples; two in a row make a 1 bit.
                                bit_counter++;
                                if (bit_counter == 2)
                                {
                                    bitvalue = 1;
                                    bit_counter = 0;
                                }
                            }
                            else
                            {
                                // Any other length restarts collection, so 80 new bits are needed
                                // before the next Check.
                                pos_counter = 0;
                                bit_counter = 0;
                            }

                            if (bitvalue >= 0)
                            {

                                SHLADD(ref data0, ref data1, bitvalue == 1);
                                pos_counter++;
                                // (pos_counter + 1) % 80 now holds where the bit 79 positions
                                // earlier ended.
                                this.pos[pos_counter % 80] = pos;

                                if (pos_counter >= 80)
                                {
                                    int l = pos - this.pos[(pos_counter + 1) % 80];

                                    if (Check(data0, data1, l < system_threshold, ref tc))
                                    {
                                        // Drops every sample before the one that ended the frame.
                                        Reduce(pos);
                                        return true;
                                    }
                                }
                            }
                        }
                        distFromLastLevelChange = 0;
                        last_level = newlevel;
                    }
                    else
                    {
                        distFromLastLevelChange++;
                    }

                }
            }

            return false;
        }
    }
}
