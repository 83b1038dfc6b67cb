/*
 * Stores a frame rate as an integer counter over a divisor, such as 30000/1001, so rates that are
 * not whole numbers stay exact. The all-zero value, Default, means no rate: FrameRate gives NaN
 * and ToString gives "None". Every nonzero rate is set through Initialize, which accepts only
 * positive parts.
 */
using System;

namespace Zalrafen.Kernel.Sys.Bink
{
	public struct BinkFrameRate
	{
		public static BinkFrameRate Default = new BinkFrameRate();
		public static BinkFrameRate FPS24 = new BinkFrameRate(24,1);
		public static BinkFrameRate FPS25 = new BinkFrameRate(25,1);
		public static BinkFrameRate FPS30 = new BinkFrameRate(30,1);
		public static BinkFrameRate FPS30M = new BinkFrameRate(30000,1001);
		public static BinkFrameRate FPS50 = new BinkFrameRate(50,1);
		public static BinkFrameRate FPS60 = new BinkFrameRate(60,1);
		public static BinkFrameRate FPS60M = new BinkFrameRate(60000,1001);

		private int frameRate;
		private int frameRateDiv;

		public float FrameRate
		{
			get
			{
				if (frameRateDiv == 0)
					return float.NaN;
				else
					return frameRate / (float)frameRateDiv;
			}
		}
		public int Counter
		{
			get
			{
				return frameRate;
			}
		}
		public int Divisor
		{
			get
			{
				return frameRateDiv;
			}
		}

		/// <summary>
		/// Tries 0 to 3 decimal places and keeps the first precision at which rounding leaves the
		/// value unchanged; at 4 places the value is taken as is. Example: for 25.5, rounding to 0
		/// places gives 26, which differs, and 1 place gives 25.5, so pot is 10 and the rate
		/// becomes 255/10. A rate of 0 leaves both parts at zero, which equals Default.
		/// </summary>
		public BinkFrameRate(float frameRate)
		{
			this.frameRate = 0;
			this.frameRateDiv = 0;

			if (frameRate < 0)
				throw new ArgumentException("invalid frame rate", "frameRate");

			if (frameRate > 0)
			{
				for(int i = 0; i < 5; i++)
				{
					if (i == 4 || (float)Math.Round(frameRate, i) == frameRate)
					{
						int pot = (int)Math.Pow(10, i);
						Initialize((int)(frameRate * pot), pot);
						return;
					}
				}
			}
		}

		public BinkFrameRate(int frameRate, int frameRateDiv)
		{
			this.frameRate = 0;
			this.frameRateDiv = 0;

			Initialize(frameRate,frameRateDiv);
		}

		public void Initialize(int frameRate, int frameRateDiv)
		{
			if (frameRate <= 0)
				throw new ArgumentException("must be greater that zero", "frameRate");
			
			if (frameRateDiv <= 0)
				throw new ArgumentException("must be greater that zero", "frameRateDiv");

			this.frameRate = frameRate;
			this.frameRateDiv = frameRateDiv;
		}

		public override int GetHashCode()
		{
			// Puts the counter in the upper bits and the divisor in the lower bits, so FPS24
			// hashes as 24<<16 | 1.
			return frameRate << 16 | frameRateDiv;
		}

		public override bool Equals(object obj)
		{
			if (!(obj is BinkFrameRate))
				return false;

			BinkFrameRate other = (BinkFrameRate)obj;
			// Compares the raw parts, so 60/2 and 30/1 are unequal even though both are 30 fps.
			return (other.frameRate == frameRate && other.frameRateDiv == frameRateDiv);
		}

		public override string ToString()
		{
			// Shows three decimals; for example, FPS30M prints "29.970 fps".
			return frameRateDiv == 0
				? "None"
				: String.Format("{0:0.000} fps", this.FrameRate);
		}
	}
}
