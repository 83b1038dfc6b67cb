using System;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Fonts
{
	/// <summary>
	/// Spark text dissolve effect.
	/// </summary>
	/// <remarks>Each baked character is moved away from its normal position along one of the sparking directions,
	/// by up to the Distance-parameter. The letters may also fade while changing position (Parameter UseAlpha).
	/// <para/>The "SparkingX","SparkingY" and "SparkingZ" parameters set the axes of motion. 
	/// The "AxisSelect" parameter sets how the sparking directions are assigned to the characters.
	/// </remarks>
	[Kernel.MetaDataAttribute]
	public class TextEffectSpark : TextDissolveFXBase
	{
		#region Private member declarations

		[System.ComponentModel.Localizable(false)]
		static string[] SORTED = new string[] { "Progress", "Effect", "Sparking", "Text" };

		protected VBoolean _UseAlpha;
		protected VSingle _Distance;
		protected VInt32 _SparkingX;
		protected VInt32 _SparkingY;
		protected VInt32 _SparkingZ;
		protected VInt32 _AxisSelect;

		#endregion

		#region Local members

		protected override string EffectName
		{
			get { return Kernel.MetaData.Nodes.TextEffectSpark_ResName; }
		}

		#endregion

		#region Construct / Destruct

		///<summary>
		///Constructor for TextEffectSpark. 
		///</summary>
		public TextEffectSpark(VSite site, string name)
			: base(site, name)
		{
			_UseAlpha = new VBoolean(BGroup.A, this, true);
			_Distance = new VSingle(BGroup.A, this, 5);
			_SparkingX = new VInt32(BGroup.A, this, (int)Directions.Positive);
			_SparkingY = new VInt32(BGroup.A, this, (int)Directions.Positive);
			_SparkingZ = new VInt32(BGroup.A, this, (int)Directions.Positive);
			_AxisSelect = new VInt32(BGroup.A, this, (int)InitType.Static);

			sparkVectors = new SlimDX.Vector3[11];   // room for all sparking directions incl. the alternating repeats
		}

		#endregion

		#region Serialization

		protected override void Serialize(Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			// The write order and version must match Deserialize exactly.
			serializer.WriteVersion(1);
			serializer.Write(_UseAlpha);
			serializer.Write(_Distance);
			serializer.Write(_SparkingX);
			serializer.Write(_SparkingY);
			serializer.Write(_SparkingZ);
			serializer.Write(_AxisSelect);
		}

		protected override void Deserialize(Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_UseAlpha = (VBoolean)deserializer.ReadObject();
			_Distance = (VSingle)deserializer.ReadObject();
			_SparkingX = (VInt32)deserializer.ReadObject();
			_SparkingY = (VInt32)deserializer.ReadObject();
			_SparkingZ = (VInt32)deserializer.ReadObject();
			_AxisSelect = (VInt32)deserializer.ReadObject();

			// Reset variables as default
			lastSeed = -2;
			lastLength = -1;
			lastLengthRSP = -1;

			// Reallocated here as well, because the constructor does not run on deserialization.
			sparkVectors = new SlimDX.Vector3[11];   // room for all sparking directions incl. the alternating repeats
			lastSparkDirections = -1;
		}

		#endregion

		#region Properties

		[VCategory("Sparking")]
		[Sort(2)]
		[System.ComponentModel.DefaultValue(true)]
		public bool UseAlpha
		{
			get
			{
				return _UseAlpha.Value;
			}
			set
			{
				_UseAlpha.SetValue(value);
			}
		}


		[VCategory("Sparking")]
		[Sort(1)]
		[System.ComponentModel.DefaultValue(5f)]
		[MinMax(0f)]
		public float Distance
		{
			get
			{
				return _Distance.Value;
			}
			set
			{
				_Distance.SetValue(value);
			}
		}

		[VCategory("Sparking")]
		[Sort(3)]
		[System.ComponentModel.DefaultValue(Directions.Positive)]
		public Directions SparkingX
		{
			get
			{
				return (Directions)_SparkingX.Value;
			}
			set
			{
				_SparkingX.SetValue((int)value);
			}
		}

		[VCategory("Sparking")]
		[Sort(4)]
		[System.ComponentModel.DefaultValue(Directions.Positive)]
		public Directions SparkingY
		{
			get
			{
				return (Directions)_SparkingY.Value;
			}
			set
			{
				_SparkingY.SetValue((int)value);
			}
		}

		[VCategory("Sparking")]
		[Sort(5)]
		[System.ComponentModel.DefaultValue(Directions.Positive)]
		public Directions SparkingZ
		{
			get
			{
				return (Directions)_SparkingZ.Value;
			}
			set
			{
				_SparkingZ.SetValue((int)value);
			}
		}

		[VCategory("Sparking")]
		[Sort(6)]
		[System.ComponentModel.DefaultValue(InitType.Repeat)]
		public InitType AxisSelect
		{
			get
			{
				return (InitType)_AxisSelect.Value;
			}
			set
			{
				_AxisSelect.SetValue((int)value);
			}
		}
		#endregion

		#region FX
		/// <summary>
		/// Clamps progress, range, speed and distance to zero or above. Percent progress is also
		/// capped at 100. The result feeds Equals and GetHashCode, which decide whether the
		/// resource has to be regenerated.
		/// </summary>
		protected override ValueType GetParameterSet()
		{
			float _progress = _Progress.Value;
			if (_progress < 0)
				_progress = 0;
			if (_ProgressMode.Value == (int)ProgressType.Relative && _progress > 100f)
				_progress = 100;

			int _range = _Range.Value;
			if (_range < 0)
				_range = 0;

			float _speed = _Speed.Value;
			if (_speed < 0)
				_speed = 0;

			float _dist = _Distance.Value;
			if (_dist < 0)
				_dist = 0;

			return new PS(
				_Active.Value, (VResText)_TextSource.Value, _progress, (ProgressType)_ProgressMode.Value, (DirectionType)_Direction.Value, _range, _RandomSeed.Value, _speed, _Invert.Value,
				_UseAlpha.Value, _dist, (Directions)_SparkingX.Value, (Directions)_SparkingY.Value, (Directions)_SparkingZ.Value, (InitType)_AxisSelect.Value
				);
		}

		// Caching
		private int lastSeed = -2;
		private int lastLength = -1;

		private int lastLengthRSP = -1;
		private int lastSparkDirections = -1;

		private SlimDX.Vector3[] sparkVectors;

		/// <summary>
		/// Generate the real effect - called once per resource update.
		/// </summary>
		/// <param name="manager">used resource manager (may be null).</param>
		/// <param name="srcText">The source text.</param>
		/// <param name="dstText">The destination resource (always !null).</param>
		/// <param name="ps_vt">Value-Type Parameterset - used for hashing</param>
		protected override void GenerateResource2(Kernel.Gfx.VResourceManager manager, VText srcText, VText dstText, ValueType ps_vt)
		{
			PS ps = (PS)ps_vt;
			if (!ps.Active)
				return;

			VChar[] chrs = dstText.VChars;                       // VChars (Baked text)
			int charCount = dstText.VCharCount;                  // nr VChars (characters)
			float effectProgress = ps.Progress;
			float effectLength = 1;
			// In absolute mode the whole effect takes charCount / Speed progress units. Example:
			// 20 characters at speed 4 take 5 units. A zero speed keeps the length at 1.
			if (ps.Speed != 0)
				effectLength = charCount / ps.Speed;             // Effect length for absolute progress

			// Init default values
			range = ps.Range;								// Convolution range in characters, integer values yield better results 
			sparkStart = ps.Distance;						// Start sparking distance is at max distance			
			sparkEnd = 0;									// End sparking distance is there where the characters are in Normal position
			spvCount = 0;									// Sparking vectors count, default 0

			// Invert makes characters start at rest and end at full distance, with progress
			// mirrored. Example: 30 percent is treated as 70 percent.
			if (ps.Invert)
			{
				sparkStart = 0;
				sparkEnd = ps.Distance;
				if (ps.ProgressMode == ProgressType.Relative)
					effectProgress = 100 - effectProgress;
				else if (ps.ProgressMode == ProgressType.Absolute)
				{
					effectProgress = effectLength - effectProgress;
					if (effectProgress < 0)
						effectProgress = 0;
				}
			}

			// Distance to 0 (i.e. these idle exposing states) 
			if (effectProgress <= 0 || (ps.ProgressMode == ProgressType.Absolute && ps.Speed <= 0))
			{
				if (sparkEnd <= 0)						// Effect in - Convolution is there where the characters are in normal position
					dstText.IsVisible = false;

				// If Previous process was an SpecialEffect, fire an opposite event event (if effect is not stopped progressing)
				if (lastInvert == ps.Invert)		// ignore effect change?
				{
					if (ps.Invert)
					{
						if (enableInEvent)
						{
							_EffectIn.EnqueueFire(EventArgs.Empty, 0);
							enableInEvent = false;
							enableOutEvent = true;
						}
					}
					else
					{
						if (enableOutEvent)
						{
							_EffectOut.EnqueueFire(EventArgs.Empty, 0);
							enableOutEvent = false;
							enableInEvent = true;
						}
					}
				}
			}
			// Progress to idle exposing states
			else if ((ps.ProgressMode == ProgressType.Relative && effectProgress >= 100)
				|| (ps.ProgressMode == ProgressType.Absolute && effectProgress >= effectLength))
			{
				if (sparkStart <= 0)					// Effect inverse out - Just the convolution is visible, but not at the end of the effect -> Invisible
					dstText.IsVisible = false;

				// If Previous process was an SpecialEffect, fire an opposite event event (if effect is not stopped progressing)
				if (lastInvert == ps.Invert)		// ignore effect change?
				{
					if (ps.Invert)
					{
						if (enableOutEvent)
						{
							_EffectOut.EnqueueFire(EventArgs.Empty, 0);
							enableOutEvent = false;
							enableInEvent = true;
						}
					}
					else
					{
						if (enableInEvent)
						{
							_EffectIn.EnqueueFire(EventArgs.Empty, 0);
							enableInEvent = false;
							enableOutEvent = true;
						}
					}
				}
			}
			else
			{
				float convStart;
				int start, end, last, endOrig, count;
				enableInEvent = true;
				enableOutEvent = true;

				// Invert direction, so sorting the calculated distance after spark distance (from positive to negative)
				if (((!srcText.IsRTL) && ps.Direction == DirectionType.FarToNear) || (srcText.IsRTL && ps.Direction == DirectionType.NearToFar))
				{
					float tmpDist = sparkStart;
					sparkStart = sparkEnd;
					sparkEnd = tmpDist;
					if (ps.ProgressMode == ProgressType.Relative)
						effectProgress = 100 - effectProgress;
					else if (ps.ProgressMode == ProgressType.Absolute)
					{
						effectProgress = effectLength - effectProgress;
						if (effectProgress < 0)
							effectProgress = 0;
					}
				}

				// count - number of characters the convolution runs over. In center mode this is one half of the baked characters.
				count = 0;
				last = 0;                                       // Last visible character in center mode
				// Center mode runs both halves at once, so count is the rounded-up half: 7
				// characters give count 4 and last 6. Character i is mirrored by last - i.
				if (ps.Direction == DirectionType.Center)
				{
					count = charCount / 2;
					last = charCount - 1;						// Here we get a convolution vector for both sides
					if ((charCount & 0x1) != 0)						// but convolution vector must stop at the middle
						count++;
				}
				else
				{
					count = charCount;
				}

				// Dissolve progress - Relative to count with range added
				float effectRelProgress = 0;
				if (ps.ProgressMode == ProgressType.Relative)
					effectRelProgress = (count + range) * effectProgress / 100;	// percent progress
				else if (ps.ProgressMode == ProgressType.Absolute)
				{
					if (effectProgress < effectLength)
						effectRelProgress = (count + range) * effectProgress / effectLength;	// absolute progress
					else
						effectRelProgress = (count + range);
				}
				// Example: with effectRelProgress 6.5 and range 3 this is 3.5. While the front is
				// still inside the range the value is negative.
				convStart = effectRelProgress - range;			// Start positon - may be negative

				// !!!CAUTION!!! float(RelativeProgress) is needed to notice the partly convolution
				// not very obvious: without float accuracy, a small conversion is shown after finished
				if ((effectRelProgress - (int)effectRelProgress) == 0 || range == 0)// start at .0
				{
					end = (int)effectRelProgress;		// End of dissolve effect
					start = end - range;
				}
				else											// start position is between if no whole number appears
				{
					end = (int)effectRelProgress + 1;
					start = end - (range + 1);		// -1 cause we start at 0, so the range is range - 1
				}

				// endOrig keeps the unclamped end. The convolute methods use it to skip the
				// leading edge once the front has passed the last character, and the clearing
				// loops start from it.
				endOrig = end;							// Save original end

				if (end > count)							// Is end visible character
					end = count;

				if (range != 0)									// We can't gradient without convolution range
					gradient = (sparkStart - sparkEnd) / range; // Slope initiation

				// Init subsection, calculate sparking vectors
				float directionScale = 1;
				if (ps.Direction == DirectionType.FarToNear)
					directionScale = -1;
				if (ps.Invert)
					directionScale *= -1;

				switch (ps.AxisSelect)
				{
					case InitType.Static:
						// Evolving mode builds one combined diagonal vector from all three axes.
						// Only X takes directionScale. A "Positive" bit anywhere in the setting
						// wins over Negative.
						SlimDX.Vector3 tmpFloat = Kernel.Gfx.Vector3Ex.Empty;
						if ((ps.SparkingX & Directions.Positive) != 0)
							tmpFloat.X = 1 * directionScale;
						else if (ps.SparkingX == Directions.Negative)
							tmpFloat.X = -1 * directionScale;

						if ((ps.SparkingY & Directions.Positive) != 0)
							tmpFloat.Y = 1;
						else if (ps.SparkingY == Directions.Negative)
							tmpFloat.Y = -1;

						if ((ps.SparkingZ & Directions.Positive) != 0)
							tmpFloat.Z = 1;
						else if (ps.SparkingZ == Directions.Negative)
							tmpFloat.Z = -1;
						sparkVectors[spvCount++] = tmpFloat;
						break;

					case InitType.Random:
					case InitType.Repeat:
						// Random and Repeat share the list of unit axis vectors, positives first,
						// then negatives. Repeat then picks vector index % spvCount for each
						// character, and Random picks from randomSpark.
						if ((ps.SparkingX & Directions.Positive) != 0)
							sparkVectors[spvCount++] = new SlimDX.Vector3(1 * directionScale, 0, 0);
						if ((ps.SparkingY & Directions.Positive) != 0)
							sparkVectors[spvCount++] = new SlimDX.Vector3(0, 1, 0);
						if ((ps.SparkingZ & Directions.Positive) != 0)
							sparkVectors[spvCount++] = new SlimDX.Vector3(0, 0, 1);

						if ((ps.SparkingX & Directions.Negative) != 0)
							sparkVectors[spvCount++] = new SlimDX.Vector3(-1 * directionScale, 0, 0);
						if ((ps.SparkingY & Directions.Negative) != 0)
							sparkVectors[spvCount++] = new SlimDX.Vector3(0, -1, 0);
						if ((ps.SparkingZ & Directions.Negative) != 0)
							sparkVectors[spvCount++] = new SlimDX.Vector3(0, 0, -1);

						// Random axis selection: calculate an own random direction per character
						if (ps.AxisSelect == InitType.Random)
						{
							// Packs the three axis settings into one cache key: X in bits 8 and
							// up, Y in bits 4 to 7, Z in the low bits. A change of any axis, or of
							// the character count, rebuilds the per-character direction table.
							int sparkInt = ((int)ps.SparkingX << 8) + ((int)ps.SparkingY << 4) + (int)ps.SparkingZ;
							if (randomSpark == null || charCount != lastLengthRSP || sparkInt != lastSparkDirections)
							{
								randomSpark = RandomArray(charCount, spvCount, 0, randomSpark);
								lastLengthRSP = charCount;
								lastSparkDirections = sparkInt;
							}
						}
						break;

					case InitType.Alternate:
						if ((ps.SparkingX & Directions.Positive) != 0)
							sparkVectors[spvCount++] = new SlimDX.Vector3(1 * directionScale, 0, 0);
						if ((ps.SparkingY & Directions.Positive) != 0)
							sparkVectors[spvCount++] = new SlimDX.Vector3(0, 1, 0);
						if ((ps.SparkingZ & Directions.Positive) != 0)
							sparkVectors[spvCount++] = new SlimDX.Vector3(0, 0, 1);

						if ((ps.SparkingX & Directions.Negative) != 0)
							sparkVectors[spvCount++] = new SlimDX.Vector3(-1 * directionScale, 0, 0);
						if ((ps.SparkingY & Directions.Negative) != 0)
							sparkVectors[spvCount++] = new SlimDX.Vector3(0, -1, 0);
						if ((ps.SparkingZ & Directions.Negative) != 0)
							sparkVectors[spvCount++] = new SlimDX.Vector3(0, 0, -1);

						// Tripple initiation
						int m = spvCount - 2;
						for (int i = m; i > 0; i--)
							sparkVectors[spvCount++] = sparkVectors[i];
						break;
				}

				// Normalize vector
				for (int i = 0; i < spvCount; i++)
					sparkVectors[i].Normalize();

				// Refresh shuffle when shuffle table not initialized or seed or length changed
				if (ps.Direction == DirectionType.Random && (shuffler == null || lastSeed != ps.RandomSeed || charCount != lastLength))
				{
					shuffler = ShuffleArray(charCount, ps.RandomSeed, shuffler);
					lastSeed = ps.RandomSeed;
					lastLength = charCount;
				}

				if (ps.Direction == DirectionType.NearToFar || ps.Direction == DirectionType.FarToNear)
				{
					// Characters before start have already fully travelled. When that travel ends
					// away from rest, they are made transparent.
					if (sparkEnd != 0)							// Empty right side characters until dissolve starts
						for (int i = 0; i < start; i++)			// (this depend on the convolution inversion or its calculation)
							chrs[i].Alpha = 0;						// converts VChars collection

					if (range > 0)								// VChars 0 - charCount is not set by dissolve-----, Ranged value
						ConvoluteCharactersRL(chrs, convStart, effectRelProgress, start, end, endOrig, sparkStart, sparkEnd, sparkVectors, spvCount, ps.UseAlpha, ps.AxisSelect);

					// Characters at or after endOrig are still waiting to travel. When they wait
					// at full distance, they are made transparent.
					if (sparkStart != 0)						// no empty characters needed if the effect ends at rest position
						for (int i = endOrig; i < charCount; i++)	// Empty left side characters after dissolve 
							chrs[i].Alpha = 0;

					dstText.Dynamic = true;						// Dynamic VChars are rewrite every frame, static more likely precalculate (or may be implemented in resource)
				}
				else if (ps.Direction == DirectionType.Center)
				{
					// In center mode each cleared index also clears its mirror at charCount - i -
					// 1.
					if (sparkEnd != 0)							// Empty right side characters until dissolve starts
						for (int i = 0; i < start; i++)			// (this depend on the convolution inversion or its calculation)
						{
							chrs[i].Alpha = 0;					// converts VChars collection
							chrs[charCount - i - 1].Alpha = 0;
						}

					if (range > 0)								// VChars 0 - charCount is not set by dissolve-----, Ranged value
						ConvoluteCharactersCenter(chrs, convStart, effectRelProgress, start, end, last, endOrig, sparkStart, sparkEnd, sparkVectors, spvCount, ps.UseAlpha, ps.AxisSelect);

					if (sparkStart != 0)                        // no empty characters needed if the effect ends at rest position
						for (int i = endOrig; i < count; i++)	// Empty left side characters after dissolve 
						{
							chrs[i].Alpha = 0;
							chrs[charCount - i - 1].Alpha = 0;
						}

					dstText.Dynamic = true;
				}
				else if (ps.Direction == DirectionType.Random)	// seed and length changed - buffer content may be shuffled after reset etc.
				{

					if (sparkEnd != 0)							// Empty right side characters until dissolve starts
						for (int i = 0; i < start; i++)			// (this depend on the convolution inversion or its calculation)
							chrs[shuffler[i]].Alpha = 0;			// converts VChars collection

					if (range > 0)
						ConvoluteCharactersRandom(chrs, convStart, effectRelProgress, start, end, endOrig, sparkStart, sparkEnd, sparkVectors, spvCount, ps.UseAlpha, ps.AxisSelect);

					if (sparkStart != 0)						// no empty characters needed if the effect ends at rest position
						for (int i = endOrig; i < charCount; i++)	// Empty left side characters after dissolve 
							chrs[shuffler[i]].Alpha = 0;

					dstText.Dynamic = true;
				}

			}

			lastInvert = ps.Invert;
		}

		/// <summary>
		/// This method convolutes characters from right to left. It can be used both centered and selectively.
		/// </summary>
		/// <param name="chrs">VChars Collection - cannot change to static collection.</param>
		/// <param name="convStart">Start of convoluting - calculated effect range position</param>
		/// <param name="convEnd">End of convoluting calculated effect range position</param>
		/// <param name="start">Real start position</param>
		/// <param name="end">Real end position - depend on convEnd (dissolve effect end may cut effect down)</param>
		/// <param name="endOrig">Original end value - see above: end</param>
		/// <param name="sparkStart">Distance value where effect starts</param>
		/// <param name="sparkEnd">Distance value where effect end goes in default position</param>
		/// <param name="sparkVectors">Sparking motion vectors</param>
		/// <param name="spvCount">Count of the Vectors, use as %</param>
		/// <param name="useAlpha">Use Alpha in convolution or leave as it is</param>
		private void ConvoluteCharactersRL(VChar[] chrs, float convStart, float convEnd, int start, int end, int endOrig, float sparkStart, float sparkEnd, SlimDX.Vector3[] sparkVectors, int spvCount, bool useAlpha, InitType AxisSelect)
		{
			// Returns without changes when start or end lie outside the character array.
			if (chrs == null || start >= chrs.Length || end > chrs.Length) return;
			int vector = 0;
			float dist = 0;
			float diffDist = Math.Abs(sparkStart - sparkEnd);

			// END VALUES: Sparking Left side of progression:
			if (start >= 0)
			{
				dist = sparkEnd * (convStart - start) + ConvSparkingLinear(convStart, convStart, start + 1f) * (1 - (convStart - start));
				if (useAlpha)
					chrs[start].Alpha *= (1 - (dist / diffDist));
				if (AxisSelect != InitType.Random)
					vector = start % spvCount;				// Choose sparking direction (Hard lined, Square cornered Chessboard like)
				else
					vector = randomSpark[start];			// Else use random direction 
				// Offsets are divided by VFONT_CHAR_SIZE_REF before MovePosition, so Distance is
				// scaled by this constant.
				dist = dist / Zalrafen.Fonts.VFont.VFONT_CHAR_SIZE_REF;
				chrs[start].MovePosition(sparkVectors[vector].X * dist, sparkVectors[vector].Y * dist, sparkVectors[vector].Z * dist);
			}

			// START VALUES: Sparking Right side of progression:
			if (endOrig == end)	// don't convolute end part if dissolve is behind (convolution gets transparent but stays at its actual position)
			{
				dist = ConvSparkingLinear(convStart, end - 1f, convEnd) * (1 - (end - convEnd)) + sparkStart * (end - convEnd); // (end - 1), (end)
				end--;
				if (useAlpha)
					chrs[end].Alpha *= (1 - (dist / diffDist));
				if (AxisSelect != InitType.Random)
					vector = end % spvCount;				// Choose sparking direction (Hard lined, Square cornered Chessboard like)
				else
					vector = randomSpark[end];          // Else use random direction 
				dist = dist / Zalrafen.Fonts.VFont.VFONT_CHAR_SIZE_REF;
				chrs[end].MovePosition(sparkVectors[vector].X * dist, sparkVectors[vector].Y * dist, sparkVectors[vector].Z * dist);
			}

			// ConvolutionStart
			if (start < 0)
				start = 0;
			else
				start += 1;

			if (useAlpha)
			{
				if (AxisSelect != InitType.Random)
					for (int i = start; i < end; i++)
					{
						vector = i % spvCount;
						dist = ConvSparkingLinear(convStart, i, (i + 1));   // VChar i and i + 1
						chrs[i].Alpha *= (1 - (dist / diffDist));
						dist = dist / Zalrafen.Fonts.VFont.VFONT_CHAR_SIZE_REF;
						chrs[i].MovePosition(sparkVectors[vector].X * dist, sparkVectors[vector].Y * dist, sparkVectors[vector].Z * dist);
					}
				else
				{
					for (int i = start; i < end; i++)
					{
						vector = randomSpark[i];
						dist = ConvSparkingLinear(convStart, i, (i + 1));   // VChar i and i + 1
						chrs[i].Alpha *= (1 - (dist / diffDist));
						dist = dist / Zalrafen.Fonts.VFont.VFONT_CHAR_SIZE_REF;
						chrs[i].MovePosition(sparkVectors[vector].X * dist, sparkVectors[vector].Y * dist, sparkVectors[vector].Z * dist);
					}
				}
			}
			else
			{
				if (AxisSelect != InitType.Random)
					for (int i = start; i < end; i++)
					{
						vector = i % spvCount;
						dist = ConvSparkingLinear(convStart, i, (i + 1)) / Zalrafen.Fonts.VFont.VFONT_CHAR_SIZE_REF;   // VChar i and i + 1
						chrs[i].MovePosition(sparkVectors[vector].X * dist, sparkVectors[vector].Y * dist, sparkVectors[vector].Z * dist);
					}
				else
				{
					for (int i = start; i < end; i++)
					{
						vector = randomSpark[i];
						dist = ConvSparkingLinear(convStart, i, (i + 1)) / Zalrafen.Fonts.VFont.VFONT_CHAR_SIZE_REF;   // VChar i and i + 1
						chrs[i].MovePosition(sparkVectors[vector].X * dist, sparkVectors[vector].Y * dist, sparkVectors[vector].Z * dist);
					}
				}
			}
		}

		/// <summary>
		/// This method convolutes characters from right to left and vice versa. It can be used both centered and selectively.
		/// </summary>
		/// <param name="chrs">VChars Collection - cannot change to static collection.</param>
		/// <param name="convStart">Start of convoluting - calculated effect range position</param>
		/// <param name="convEnd">End of convoluting calculated effect range position</param>
		/// <param name="start">Real start position</param>
		/// <param name="end">Real end position - depend on convEnd (dissolve effect end may cut effect down)</param>
		/// <param name="last">Last position</param>
		/// <param name="endOrig">Original end value - see above: end</param>
		/// <param name="sparkStart">Distance value where effect starts</param>
		/// <param name="sparkEnd">Distance value where effect end goes in default position</param>
		/// <param name="sparkVectors">Sparking motion vectors</param>
		/// <param name="spvCount">Count of the Vectors, use as %</param>
		/// <param name="useAlpha">Use Alpha in convolution or leave as it is</param>
		private void ConvoluteCharactersCenter(VChar[] chrs, float convStart, float convEnd, int start, int end, int last, int endOrig, float sparkStart, float sparkEnd, SlimDX.Vector3[] sparkVectors, int spvCount, bool useAlpha, InitType AxisSelect)
		{
			if (chrs == null || start >= chrs.Length || end > chrs.Length) return;
			int vector = 0;
			float dist = 0;
			float diffDist = Math.Abs(sparkStart - sparkEnd);

			// END VALUES: Sparking Left side of progression:
			if (start >= 0)
			{
				dist = sparkEnd * (convStart - start) + ConvSparkingLinear(convStart, convStart, start + 1f) * (1 - (convStart - start));
				if (useAlpha)
				{
					chrs[start].Alpha *= (1 - (dist / diffDist));
					// The mirrored character is touched only if it lies past the current index.
					// This keeps the middle character of an odd-length text from being faded or
					// moved twice.
					if ((last - start) > start)
						chrs[last - start].Alpha *= (1 - (dist / diffDist));
				}
				if (AxisSelect != InitType.Random)
					vector = start % spvCount;				// Choose sparking direction (Hard lined, Square cornered Chessboard like)
				else
					vector = randomSpark[start];            // Else use random direction 
				dist = dist / Zalrafen.Fonts.VFont.VFONT_CHAR_SIZE_REF;
				chrs[start].MovePosition(sparkVectors[vector].X * dist, sparkVectors[vector].Y * dist, sparkVectors[vector].Z * dist);
				if ((last - start) > start)
					chrs[last - start].MovePosition(-sparkVectors[vector].X * dist, sparkVectors[vector].Y * dist, sparkVectors[vector].Z * dist);
			}

			// START VALUES: Sparking Right side of progression:
			if (endOrig == end)	// don't convolute end part if dissolve is behind (convolution gets transparent but stays at its actual position)
			{
				dist = ConvSparkingLinear(convStart, end - 1f, convEnd) * (1 - (end - convEnd)) + sparkStart * (end - convEnd); // (end - 1), (end)
				end--;
				if (useAlpha)
				{
					chrs[end].Alpha *= (1 - (dist / diffDist));
					if ((last - end) > end)
						chrs[last - end].Alpha *= (1 - (dist / diffDist));
				}
				if (AxisSelect != InitType.Random)
					vector = end % spvCount;				// Choose sparking direction (Hard lined, Square cornered Chessboard like)
				else
					vector = randomSpark[end];            // Else use random direction 
				dist = dist / Zalrafen.Fonts.VFont.VFONT_CHAR_SIZE_REF;
				chrs[end].MovePosition(sparkVectors[vector].X * dist, sparkVectors[vector].Y * dist, sparkVectors[vector].Z * dist);
				if ((last - end) > end)
					chrs[last - end].MovePosition(-sparkVectors[vector].X * dist, sparkVectors[vector].Y * dist, sparkVectors[vector].Z * dist);
			}

			// Convolution Values
			if (start < 0)
				start = 0;
			else
				start += 1;

			// The last inner character is handled after the loop, so its mirror can be guarded
			// against hitting the middle character.
			end -= 1;

			if (useAlpha)
			{
				if (AxisSelect != InitType.Random)
				{
					for (int i = start; i < end; i++)
					{
						vector = i % spvCount;
						dist = ConvSparkingLinear(convStart, i, (i + 1));   // VChar i and i + 1
						chrs[i].Alpha *= (1 - (dist / diffDist));
						chrs[last - i].Alpha *= (1 - (dist / diffDist));
						dist = dist / Zalrafen.Fonts.VFont.VFONT_CHAR_SIZE_REF;
						chrs[i].MovePosition(sparkVectors[vector].X * dist, sparkVectors[vector].Y * dist, sparkVectors[vector].Z * dist);
						chrs[last - i].MovePosition(-sparkVectors[vector].X * dist, sparkVectors[vector].Y * dist, sparkVectors[vector].Z * dist);
					}

					if (end >= 0 && start <= end)
					{
						vector = end % spvCount;
						dist = ConvSparkingLinear(convStart, end, (end + 1));   // VChar i and i + 1
						chrs[end].Alpha *= (1 - (dist / diffDist));
						dist = dist / Zalrafen.Fonts.VFont.VFONT_CHAR_SIZE_REF;
						chrs[end].MovePosition(sparkVectors[vector].X * dist, sparkVectors[vector].Y * dist, sparkVectors[vector].Z * dist);
						if ((last - end) > end)
						{
							dist = ConvSparkingLinear(convStart, end, (end + 1));   // VChar i and i + 1
							chrs[last - end].Alpha *= (1 - (dist / diffDist));
							dist = dist / Zalrafen.Fonts.VFont.VFONT_CHAR_SIZE_REF;
							chrs[last - end].MovePosition(-sparkVectors[vector].X * dist, sparkVectors[vector].Y * dist, sparkVectors[vector].Z * dist);
						}
					}
				}
				else
				{
					for (int i = start; i < end; i++)
					{
						vector = randomSpark[i];
						dist = ConvSparkingLinear(convStart, i, (i + 1));   // VChar i and i + 1
						chrs[i].Alpha *= (1 - (dist / diffDist));
						chrs[last - i].Alpha *= (1 - (dist / diffDist));
						dist = dist / Zalrafen.Fonts.VFont.VFONT_CHAR_SIZE_REF;
						chrs[i].MovePosition(sparkVectors[vector].X * dist, sparkVectors[vector].Y * dist, sparkVectors[vector].Z * dist);
						chrs[last - i].MovePosition(-sparkVectors[vector].X * dist, sparkVectors[vector].Y * dist, sparkVectors[vector].Z * dist);
					}

					if (end >= 0 && start <= end)
					{
						vector = randomSpark[end];
						dist = ConvSparkingLinear(convStart, end, (end + 1));   // VChar i and i + 1
						chrs[end].Alpha *= (1 - (dist / diffDist));
						dist = dist / Zalrafen.Fonts.VFont.VFONT_CHAR_SIZE_REF;
						chrs[end].MovePosition(sparkVectors[vector].X * dist, sparkVectors[vector].Y * dist, sparkVectors[vector].Z * dist);
						if ((last - end) > end)
						{
							dist = ConvSparkingLinear(convStart, end, (end + 1));   // VChar i and i + 1
							chrs[last - end].Alpha *= (1 - (dist / diffDist));
							dist = dist / Zalrafen.Fonts.VFont.VFONT_CHAR_SIZE_REF;
							chrs[last - end].MovePosition(-sparkVectors[vector].X * dist, sparkVectors[vector].Y * dist, sparkVectors[vector].Z * dist);
						}
					}
				}
			}
			else if (AxisSelect != InitType.Random)
			{
				for (int i = start; i < end; i++)
				{
					vector = i % spvCount;
					dist = ConvSparkingLinear(convStart, i, (i + 1)) / Zalrafen.Fonts.VFont.VFONT_CHAR_SIZE_REF;   // VChar i and i + 1
					chrs[i].MovePosition(sparkVectors[vector].X * dist, sparkVectors[vector].Y * dist, sparkVectors[vector].Z * dist);
					chrs[last - i].MovePosition(-sparkVectors[vector].X * dist, sparkVectors[vector].Y * dist, sparkVectors[vector].Z * dist);
				}
				if (end >= 0 && start <= end)
				{
					vector = end % spvCount;
					dist = ConvSparkingLinear(convStart, end, (end + 1)) / Zalrafen.Fonts.VFont.VFONT_CHAR_SIZE_REF;   // VChar i and i + 1
					chrs[end].MovePosition(sparkVectors[vector].X * dist, sparkVectors[vector].Y * dist, sparkVectors[vector].Z * dist);
					if ((last - end) > end)
						chrs[last - end].MovePosition(-sparkVectors[vector].X * dist, sparkVectors[vector].Y * dist, sparkVectors[vector].Z * dist);
				}
			}
			else
			{
				for (int i = start; i < end; i++)
				{
					vector = randomSpark[i];
					dist = ConvSparkingLinear(convStart, i, (i + 1)) / Zalrafen.Fonts.VFont.VFONT_CHAR_SIZE_REF;   // VChar i and i + 1
					chrs[i].MovePosition(sparkVectors[vector].X * dist, sparkVectors[vector].Y * dist, sparkVectors[vector].Z * dist);
					chrs[last - i].MovePosition(-sparkVectors[vector].X * dist, sparkVectors[vector].Y * dist, sparkVectors[vector].Z * dist);
				}
				if (end >= 0 && start <= end)
				{
					vector = randomSpark[end];
					dist = ConvSparkingLinear(convStart, end, (end + 1)) / Zalrafen.Fonts.VFont.VFONT_CHAR_SIZE_REF;   // VChar i and i + 1
					chrs[end].MovePosition(sparkVectors[vector].X * dist, sparkVectors[vector].Y * dist, sparkVectors[vector].Z * dist);
					if ((last - end) > end)
						chrs[last - end].MovePosition(-sparkVectors[vector].X * dist, sparkVectors[vector].Y * dist, sparkVectors[vector].Z * dist);
				}
			}
		}

		/// <summary>
		/// This method convolutes characters randomized, from right to left.
		/// </summary>
		/// <param name="chrs">VChars Collection - cannot change to static collection.</param>
		/// <param name="convStart">Start of convoluting - calculated effect range position</param>
		/// <param name="convEnd">End of convoluting calculated effect range position</param>
		/// <param name="start">Real start position</param>
		/// <param name="end">Real end position - depend on convEnd (dissolve effect end may cut effect down)</param>
		/// <param name="endOrig">Original end value - see above: end</param>
		/// <param name="sparkStart">Distance value where effect starts</param>
		/// <param name="sparkEnd">Distance value where effect end goes in default position</param>
		/// <param name="sparkVectors">Sparking motion vectors</param>
		/// <param name="spvCount">Count of the Vectors, use as %</param>
		/// <param name="useAlpha">Use Alpha in convolution or leave as it is</param>
		private void ConvoluteCharactersRandom(VChar[] chrs, float convStart, float convEnd, int start, int end, int endOrig, float sparkStart, float sparkEnd, SlimDX.Vector3[] sparkVectors, int spvCount, bool useAlpha, InitType AxisSelect)
		{
			if (chrs == null || start >= chrs.Length || end > chrs.Length) return;
			int vector = 0;
			int shufflerVal = 0;
			float dist = 0;
			float diffDist = Math.Abs(sparkStart - sparkEnd);

			// START VALUES: Convolution is before dissolve - Don't execute if effect progress too far
			if (start >= 0)
			{
				dist = sparkEnd * (convStart - start) + ConvSparkingLinear(convStart, convStart, start + 1f) * (1 - (convStart - start));
				if (useAlpha)
					chrs[shuffler[start]].Alpha *= (1 - (dist / diffDist));
				if (AxisSelect != InitType.Random)
					vector = shuffler[start] % spvCount;
				else
					vector = randomSpark[shuffler[start]];
				dist = dist / Zalrafen.Fonts.VFont.VFONT_CHAR_SIZE_REF;
				chrs[shuffler[start]].MovePosition(sparkVectors[vector].X * dist, sparkVectors[vector].Y * dist, sparkVectors[vector].Z * dist);
			}

			// END VALUES: Convolution is before dissolve but convolution vector doesn't cut at dissolve
			if (endOrig == end)
			{
				dist = ConvSparkingLinear(convStart, end - 1f, convEnd) * (1 - (end - convEnd)) + sparkStart * (end - convEnd);
				end -= 1;
				if (useAlpha)
					chrs[shuffler[end]].Alpha *= (1 - (dist / diffDist));
				if (AxisSelect != InitType.Random)
					vector = shuffler[end] % spvCount;
				else
					vector = randomSpark[shuffler[end]];
				dist = dist / Zalrafen.Fonts.VFont.VFONT_CHAR_SIZE_REF;
				chrs[shuffler[end]].MovePosition(sparkVectors[vector].X * dist, sparkVectors[vector].Y * dist, sparkVectors[vector].Z * dist);
			}

			// Convolve distant
			if (start < 0)
				start = 0;
			else
				start += 1;

			if (useAlpha)
			{
				if (AxisSelect != InitType.Random)
					for (int i = start; i < end; i++)
					{
						shufflerVal = shuffler[i];
						vector = shufflerVal % spvCount;
						dist = ConvSparkingLinear(convStart, i, (i + 1));
						chrs[shufflerVal].Alpha *= (1 - (dist / diffDist));
						dist = dist / Zalrafen.Fonts.VFont.VFONT_CHAR_SIZE_REF;
						chrs[shufflerVal].MovePosition(sparkVectors[vector].X * dist, sparkVectors[vector].Y * dist, sparkVectors[vector].Z * dist);
					}
				else
					for (int i = start; i < end; i++)
					{
						shufflerVal = shuffler[i];
						vector = randomSpark[shufflerVal];
						dist = ConvSparkingLinear(convStart, i, (i + 1));
						chrs[shufflerVal].Alpha *= (1 - (dist / diffDist));
						dist = dist / Zalrafen.Fonts.VFont.VFONT_CHAR_SIZE_REF;
						chrs[shufflerVal].MovePosition(sparkVectors[vector].X * dist, sparkVectors[vector].Y * dist, sparkVectors[vector].Z * dist);
					}
			}
			else
			{
				if (AxisSelect != InitType.Random)
					for (int i = start; i < end; i++)
					{
						vector = shuffler[i] % spvCount;
						dist = ConvSparkingLinear(convStart, i, (i + 1)) / Zalrafen.Fonts.VFont.VFONT_CHAR_SIZE_REF;
						chrs[shuffler[i]].MovePosition(sparkVectors[vector].X * dist, sparkVectors[vector].Y * dist, sparkVectors[vector].Z * dist);
					}
				else
					for (int i = start; i < end; i++)
					{
						vector = randomSpark[shuffler[i]];
						dist = ConvSparkingLinear(convStart, i, (i + 1)) / Zalrafen.Fonts.VFont.VFONT_CHAR_SIZE_REF;
						chrs[shuffler[i]].MovePosition(sparkVectors[vector].X * dist, sparkVectors[vector].Y * dist, sparkVectors[vector].Z * dist);
					}
			}
		}
		#endregion

		#region Calculations
		/// <summary>
		/// Calculates the linear slope of Sparking. It uses an Integral of gradient from Segment.
		/// </summary>
		/// <param name="rangeStart">The convolution start value. (i.e. the first character to be convoluted)</param>
		/// <param name="segmStart">Linear start function position</param>
		/// <param name="segmEnd">Linear end function position. More precisely the character place where characters meet.</param>
		/// <returns>Float. Use it as size and length for progressing characters.</returns>
		private float ConvSparkingLinear(float rangeStart, float segmStart, float segmEnd)
		{
			// Mean of the linear ramp sparkEnd + gradient * x over the segment, measured from
			// rangeStart. This equals the integral over the segment divided by its length.
			// Example: sparkEnd 0, gradient 1, rangeStart 2 and a segment from 3 to 4 give (1 + 2)
			// / 2 = 1.5.
			segmStart -= rangeStart;
			segmEnd -= rangeStart;
			// With a zero range no gradient was set for this update, so every character gets zero
			// offset.
			if (range != 0)
				return ((gradient * segmStart + sparkEnd + gradient * segmEnd + sparkEnd) / 2f);
			else
				return 0;
		}
		#endregion

		#region Helper: Shuffle et al
		int[] shuffler = null;										// shuffler int[] - Position don't change, random only for progress.
		int range = 0;												// Convolution range in characters
		float sparkStart = 0, sparkEnd = 0;							// Sparking distance limits
		float gradient = 0;											// linear gradient between sparkDist
		bool lastInvert = false;									// Invert state of the last update
		int spvCount = 0;											// number of sparking vectors

		/// <summary>
		/// The index into sparkVectors for each character. This is valid only while spvCount and
		/// the character count match the last build.
		/// </summary>
		int[] randomSpark;											// sparking direction per character for random axis selection
		protected static int[] RandomArray(int arrayLength, int valueRange, int seed, int[] reuse)
		{
			// The buffer is reused when it is long enough. It may then be longer than arrayLength,
			// and entries past arrayLength keep older values.
			if (reuse == null || reuse.Length < arrayLength)
			{
				reuse = new int[arrayLength];
			}

			// A fixed seed gives the same direction table for the same length and vector count.
			// The caller passes 0 as the seed.
			Kernel.Tools.RandomMurMur.VRandom rand = new Kernel.Tools.RandomMurMur.VRandom((ulong)seed, 612553); // 612553 and 612479 primes

			for (int i = 0; i < arrayLength; i++)
				reuse[i] = rand.Next(valueRange);

			return reuse;
		}
		private bool enableOutEvent, enableInEvent = false;			// Fire event after end of effect
		#endregion

		public override string[] GetSortedCats()
		{
			return SORTED;
		}

		#region ps
		struct PS : Kernel.Gfx.IResourcePSName
		{
			public Kernel.Gfx.VResourceRef<VResText> SourceText;
			/// <summary>
			/// Dissolve active.
			/// </summary>
			public bool Active;
			/// <summary>
			/// Dissolve progress of the effect
			/// </summary>
			public float Progress;
			/// <summary>
			/// Progress is Percent or Absolute
			/// </summary>
			public ProgressType ProgressMode;
			/// <summary>
			/// The direction to resolve.
			/// </summary>
			public DirectionType Direction;
			/// <summary>
			/// Range of convolution
			/// </summary>
			public int Range;
			/// <summary>
			/// Random seed if random mode is used.
			/// </summary>
			public int RandomSeed;
			/// <summary>
			/// Effect speed
			/// </summary>
			public float Speed;
			/// <summary>
			/// Whether the effect is inverted.
			/// </summary>
			public bool Invert;

			/// <summary>
			/// Use Alpha to convolute characters
			/// </summary>
			public bool UseAlpha;
			/// <summary>
			/// Distance from center in sparking vectors.
			/// </summary>
			public float Distance;
			/// <summary>
			/// X direction of sparking vectors
			/// </summary>
			public Directions SparkingX;
			/// <summary>
			/// Y direction of sparking vectors
			/// </summary>
			public Directions SparkingY;
			/// <summary>
			/// Z direction of sparking vectors
			/// </summary>
			public Directions SparkingZ;
			/// <summary>
			/// Init type of sparking vectors
			/// </summary>
			public InitType AxisSelect;

			public override bool Equals(object obj)
			{
				if (!(obj is PS)) return false;
				PS o = (PS)obj;

				if (!SourceText.Equals(o.SourceText)) return false;

				// Compares the referenced resources only when the other one has a resource set. A
				// null resource counts as equal here.
				bool same = false;
				if (o.SourceText.Resource != null)
					same = o.SourceText.Resource.Equals(SourceText.Resource);
				else
					same = true;

				return (same
					&& o.Active == Active
					&& o.Progress == Progress
					&& o.ProgressMode == ProgressMode
					&& o.Direction == Direction
					&& o.Range == Range
					&& o.RandomSeed == RandomSeed
					&& o.Speed == Speed
					&& o.Invert == Invert

					&& o.UseAlpha == UseAlpha
					&& o.Distance == Distance
					&& o.SparkingX == SparkingX
					&& o.SparkingY == SparkingY
					&& o.SparkingZ == SparkingZ
					&& o.AxisSelect == AxisSelect
					);
			}

			public override int GetHashCode()
			{
				int hash = SourceText.GetHashCode();
				// Mixes only the source, its generation, progress and speed. Any other parameter
				// change is detected by Equals alone.
				return hash + (SourceText.Generation * 100) + (int)((Progress * 1000) + (Speed * 10000));
			}

			public PS(bool Active, VResText SourceText, float Progress, ProgressType ProgressMode, DirectionType Direction, int Range, int RandomSeed, float Speed, bool Invert,
				bool UseAlpha, float Distance, Directions SparkingX, Directions SparkingY, Directions SparkingZ, InitType AxisSelect
				)
			{
				this.Active = Active;
				this.SourceText = new Kernel.Gfx.VResourceRef<VResText>(SourceText);
				this.Progress = Progress;
				this.ProgressMode = ProgressMode;
				this.Direction = Direction;
				this.Range = Range;
				this.RandomSeed = RandomSeed;
				this.Speed = Speed;
				this.Invert = Invert;

				this.UseAlpha = UseAlpha;
				this.Distance = Distance;
				this.SparkingX = SparkingX;
				this.SparkingY = SparkingY;
				this.SparkingZ = SparkingZ;
				this.AxisSelect = AxisSelect;
			}


			public string GetResourcePSName()
			{
				return String.Format("Text Effect Spark");
			}
		}
		#endregion
	}
}
