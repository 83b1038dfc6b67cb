/*
 * Produces pseudo-random doubles in 0..1 by hashing a 64-bit value together with a 32-bit counter
 * through a fixed integer mixing routine. The hash has no state, so identical inputs always give
 * identical output. The parameterless Get mixes the current clock with a process-wide counter.
 * VRandom keeps a fixed seed and steps its counter on each call, so a given seed and starting hash
 * always reproduce the same sequence.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Zalrafen.Kernel.Tools
{
    public static class RandomMurMur
    {
        /// <summary>
        /// Sequential layout lets the struct be read as 32-bit words. Words = 3 covers the 8-byte
        /// UInt64 and the 4-byte Int32, and any trailing padding is never read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Data_UInt64_Int32
        {
            public UInt64 UInt64;
            public Int32 Int32;

            public const UInt32 Words = 3;

            internal Data_UInt64_Int32(UInt64 uint64, Int32 int32)
            {
                UInt64 = uint64;
                Int32 = int32;
            }
        }

        /// <summary>
        /// Folds each 32-bit word into the running result with multiplies, rotates and an add, then
        /// mixes in the byte length (words * 4) and a final shift-and-multiply avalanche. Nearby
        /// inputs such as consecutive counters therefore give unrelated outputs.
        /// </summary>
        private static unsafe UInt32 RandomMap(UInt32* data, UInt32 words)
        {
            UInt32 result = 1540483477;

            for (int i = 0; i < words; i++)
            {
                UInt32 k = data[i];

                k *= 0xcc9e2d51;
                k = (k << 15) | (k >> 17);
                k *= 0x1b873593;

                result ^= k;
                result = (result << 13) | (result >> 19);

                result = result * 5 + 3864292196;
            }

            result ^= words * 4;

            result ^= result >> 16;
            result *= 0x85ebca6b;
            result ^= result >> 13;
            result *= 0xc2b2ae35;
            result ^= result >> 16;

            return result;
        }

        /// <summary>
        /// Interlocked increment gives each call a distinct counter, even across threads, so two
        /// calls in the same clock tick still differ.
        /// </summary>
        static int autoHash;
        public static Double Get()
        {
            return Get(Interlocked.Increment(ref autoHash));
        }

        public static unsafe Double Get(Int32 hash)
        {
            Data_UInt64_Int32 data;
            data.UInt64 = (UInt64)(DateTime.Now.Ticks);
            data.Int32 = hash;

            // Dividing by UInt32.MaxValue maps the hash into 0..1 inclusive at both ends.
            return (Double)RandomMap((UInt32*)&data, Data_UInt64_Int32.Words) / UInt32.MaxValue;
        }

        public static unsafe Double Get(UInt64 time, Int32 hash)
        {
            Data_UInt64_Int32 data;
            data.UInt64 = time;
            data.Int32 = hash;

            return (Double)RandomMap((UInt32*)&data, Data_UInt64_Int32.Words) / UInt32.MaxValue;
        }

        public class VRandom
        {
            private UInt64 seed;
            private Int32 hash;

            public VRandom(UInt64 seed, Int32 hash)
            {
                this.seed = seed;
                this.hash = hash;
            }
            public unsafe Double NextDouble()
            {
                Data_UInt64_Int32 data = new Data_UInt64_Int32(seed, hash++);

                return (Double)RandomMap((UInt32*)&data, Data_UInt64_Int32.Words) / UInt32.MaxValue;
            }
            public unsafe Int32 Next(Int32 maxValue)
            {
                Data_UInt64_Int32 data = new Data_UInt64_Int32(seed, hash++);

                // The result lies in 0..maxValue and reaches maxValue only when the hash is
                // UInt32.MaxValue. With maxValue 10 and a hash of half the range, it returns 5.
                return (Int32)( (Double) RandomMap((UInt32*)&data, Data_UInt64_Int32.Words) / UInt32.MaxValue * maxValue );
            }

        }
    }
}
