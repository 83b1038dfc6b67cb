using System;

namespace Zalrafen.Video.FFT
{
	/// <summary>A complex number of two floats, as the audio spectrum analyzer transforms it.</summary>
	public struct ComplexF
	{
		public float Re;
		public float Im;

		public ComplexF(float re, float im)
		{
			Re = re;
			Im = im;
		}
	}

	public enum FourierDirection
	{
		Forward = 1,
		Backward = -1
	}

	/// <summary>Fast Fourier transform of complex data in place.</summary>
	public static class Fourier
	{
		/// <summary>
		/// Transforms length values at data in place (radix-2, so length must be a power of two), unscaled
		/// in both directions.
		/// </summary>
		public static unsafe void FFT_Unsafe(ComplexF* data, int length, FourierDirection direction)
		{
			if (length < 2 || (length & (length - 1)) != 0)
				throw new ArgumentOutOfRangeException("length", "length must be a power of two");

			// bit-reversal permutation
			for (int i = 1, j = 0; i < length; i++)
			{
				int bit = length >> 1;
				for (; (j & bit) != 0; bit >>= 1)
					j ^= bit;
				j ^= bit;
				if (i < j)
				{
					ComplexF t = data[i];
					data[i] = data[j];
					data[j] = t;
				}
			}

			double sign = direction == FourierDirection.Forward ? -1.0 : 1.0;
			for (int size = 2; size <= length; size <<= 1)
			{
				double angle = sign * 2.0 * Math.PI / size;
				double wRe = Math.Cos(angle), wIm = Math.Sin(angle);
				int half = size >> 1;
				for (int start = 0; start < length; start += size)
				{
					double uRe = 1.0, uIm = 0.0;
					for (int k = 0; k < half; k++)
					{
						ComplexF* a = data + start + k;
						ComplexF* b = a + half;
						float tRe = (float)(b->Re * uRe - b->Im * uIm);
						float tIm = (float)(b->Re * uIm + b->Im * uRe);
						b->Re = a->Re - tRe;
						b->Im = a->Im - tIm;
						a->Re += tRe;
						a->Im += tIm;
						double nRe = uRe * wRe - uIm * wIm;
						uIm = uRe * wIm + uIm * wRe;
						uRe = nRe;
					}
				}
			}
		}
	}
}
