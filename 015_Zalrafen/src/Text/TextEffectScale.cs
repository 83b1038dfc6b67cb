using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Runtime.Serialization;

using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Fonts;
using Microsoft.DirectX;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Text
{

	/// <summary>
	/// The text effect TextEffectScale class.
	/// </summary>
    [ClassIcon("Icons.TextFXScale01.png", "Zalrafen.Nodes.Design")]
    [VToolBoxItem("Scale Effect", "Scale", "Icons.TextFXScale01.png", "Zalrafen.Nodes.Design",
		BaseItem = typeof(TextEffectBase), ParentItem = typeof(TextEffectBase))]
    [Category("Text")]																	
	public class TextEffectScale : TextDissolveFXBase
	{

		#region private - members

			protected VSingle _ScalingStart;
			protected VSingle _ScalingEnd;
			protected VInt32 _AlignX;		// the x allignment of the character matrix
			protected VInt32 _AlignY;		// the y allignment of the character matrix
			protected VInt32 _AlignZ;		// the z allignment of the character matrix
			protected VBoolean _X;			// Define which axis is affected by the effect
			protected VBoolean _Y;
			protected VBoolean _Z;
			private int range;				// calculated range in character cells
			private float scaleStart;		// Start scaling
			private float scaleEnd;			// End scaling
			private float gradient;			// Gradient of turn
			private int[] shuffler = null;	// the current randam shuffling array
			/// <summary>
			/// -2 and -1 cannot match a real seed or length on the first pass, so the first random
			/// frame always builds a new shuffle.
			/// </summary>
			private int lastSeed = -2;		// The last seed, used to detect changes
			private int lastLength = -1;	// the last length of the generated shuffling array
			private bool lastInvert;		// detect last direction shift
			private bool enableOutEvent;	// Enables EffectOut
			private bool enableInEvent;		// Enables EffectIn

		#endregion
	
		public TextEffectScale(VSite site, string name) : base(site, name)
		{
			_ScalingStart = new VSingle(BGroup.Input, this, 0f);
			_ScalingEnd = new VSingle(BGroup.Input, this, 1f);
			_X = new VBoolean(BGroup.Input, this, true);
			_Y = new VBoolean(BGroup.Input, this, true);
			_Z = new VBoolean(BGroup.Input, this, true);
			_AlignX = new VInt32(BGroup.Input, this, -1);
			_AlignY = new VInt32(BGroup.Input, this, 2);
			_AlignZ = new VInt32(BGroup.Input, this, 1);
		}

		#region ISerializable Members

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			// The version number and the write order must match Deserialize, which reads the same
			// eight values in this order after ReadVersion(1).
			serializer.WriteVersion(1);

			serializer.Write(_ScalingStart);
			serializer.Write(_ScalingEnd);
			serializer.Write(_X);
			serializer.Write(_Y);
			serializer.Write(_Z);
			serializer.Write(_AlignX);
			serializer.Write(_AlignY);
			serializer.Write(_AlignZ);

		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1);

			// Read order must match the write order in Serialize exactly, or values land in the
			// wrong fields or the casts fail.
			_ScalingStart = (VSingle)deserializer.ReadObject();
			_ScalingEnd = (VSingle)deserializer.ReadObject();
			_X = (VBoolean)deserializer.ReadObject();
			_Y = (VBoolean)deserializer.ReadObject();
			_Z = (VBoolean)deserializer.ReadObject();
			_AlignX = (VInt32)deserializer.ReadObject();
			_AlignY = (VInt32)deserializer.ReadObject();
			_AlignZ = (VInt32)deserializer.ReadObject();
			// Reset last seed to init randomizing process
			lastSeed = -2;
			// Reset last shuffle length to init randomizing process
			lastLength = -1;
		}

		#endregion

		#region PropertyGrid

		[DefaultValue(VAlignmentX.Center)]
		[Sort(3), Category("Scaling")]
		public VAlignmentX AlignX
		{
			get { return (VAlignmentX)_AlignX.Value; }
			set { _AlignX.SetValue((int)value ); }
		}

		[DefaultValue(VCharAlignmentY.Baseline)]
		[Sort(4), Category("Scaling")]
		public VCharAlignmentY AlignY
		{
			get { return (VCharAlignmentY)_AlignY.Value; }
			set { _AlignY.SetValue((int)value); }
		}

		[DefaultValue(VAlignmentZ.Back)]
		[Sort(5), Category("Scaling")]
		public VAlignmentZ AlignZ
		{
			get { return (VAlignmentZ)_AlignZ.Value; }
			set { _AlignZ.SetValue((int)value); }
		}

		[DefaultValue(0f)]
		[Sort(1), Category("Scaling")]
		public float ScalingStart
		{
			get { return _ScalingStart.Value; }
			set { _ScalingStart.SetValue(value); }
		}

		[DefaultValue(1f)]
		[Sort(2), Category("Scaling")]
		public float ScalingEnd
		{
			get { return _ScalingEnd.Value; }
			set { _ScalingEnd.SetValue(value); }
		}

		[DefaultValue(true)]
		[Sort(6), Category("Scaling")]
		public bool X
		{
			get { return _X.Value; }
			set { _X.SetValue(value); }
		}

		[DefaultValue(true)]
		[Sort(7), Category("Scaling")]
		public bool Y
		{
			get { return _Y.Value; }
			set { _Y.SetValue(value); }
		}

		[DefaultValue(true)]
		[Sort(8), Category("Scaling")]
		public bool Z
		{
			get { return _Z.Value; }
			set { _Z.SetValue(value); }
		}

		#endregion
		
		/// <summary>
		/// Creates the parameter set.
		/// </summary>
		/// <returns>The parameter set for the fx</returns>
		protected override ValueType GetParameterSet()
		{
			// Collect all Properties
			float start		= (float)_ScalingStart.Value;
			float end		= (float)_ScalingEnd.Value;
			// Progress is clamped to 0 or more here. In Percent mode it is also capped at 100;
			// Absolute mode has no upper cap until conv is known.
			float progress	= (float)_Progress.Value;
			// Skip invalid progress
			if (progress < 0f)
				progress = 0f;
			// Skip 'percent' overshoot
			if (_ProgressMode.Value == (int)ProgressType.Percent && progress > 100)
				progress = 100f;
			// Negative range and speed become 0. The effect treats range 0 as a hard edge with no
			// soft band, and speed 0 as "stay in the initial state" in Absolute mode.
			int range			= _Range.Value;
			// Skip negative range
			if (range < 0)
				range = 0;
			float speed			= (float)_Speed.Value;
			// Skip negative speed
			if (speed < 0f)
				speed = 0f;

			// PS equality decides whether the text is regenerated, so every input that changes the
			// output must be passed in here.
			return new PS
			(
				_Active.Value,
				(VResText)this._TextSource.Value,
				progress,
				(ProgressType)_ProgressMode.Value,
				(DirectionType)_Direction.Value,
				range,
				_RandomSeed.Value,
				speed,
				_Invert.Value,
				start,
				end,
				_X.Value,
				_Y.Value,
				_Z.Value,
				(VAlignmentX)_AlignX.Value,
				(VCharAlignmentY)_AlignY.Value,
				(VAlignmentZ)_AlignZ.Value
			);
		}

		/// <summary>
		/// Generate the actual text, sort-function for the characters,...
		/// </summary>
		/// <param name="manager">VResourceManager</param>
		/// <param name="srcText">source text -> VText</param>
		/// <param name="dstText">destination text -> VText</param>
		/// <param name="ps_vt">ParameterSet</param>
		protected override void GenerateResource2(
			VResourceManager manager,
			VText srcText, VText dstText,
			ValueType ps_vt)
		{
			
			PS p = (PS)ps_vt;

			// If deactivated -> no progress
			if (!p.Active)
				return;

			VChar[] chars = dstText.VChars;						// get the characters
			int charCount = dstText.VCharCount;					// get the amount of characters
			float progress = p.Progress;

			// Get percent of paragraph
			float conv = 1f;
			// In Absolute mode, conv is the progress value at which the whole text has finished.
			// For example, 20 characters at speed 4 give conv = 5. With speed 0, conv stays 1, but
			// Absolute mode then never leaves the initial state.
			if (p.Speed != 0f)
				conv = (float)charCount / p.Speed;

			// Prepare variables for calculation
			range = p.Range;
			scaleStart = p.ScalingStart;
			scaleEnd = p.ScalingEnd;

			float sizeX, sizeY, sizeZ;	// define scaling values
			Vector3 mScaleVector = new Vector3(1f, 1f, 1f);
			Vector3 mScaleVectorEnd = mScaleVector;
			Vector3 mScaleCenterOffs = new Vector3(0f, 0f, 0f);

			// get text heights
			float heightA = -dstText.GetAscent(0);
			float heightD = -dstText.GetDescent(0);

			#region Letters allignment

			// Move Baseline to approriate position (Y)
			if (p.AlignY == VCharAlignmentY.Base)
				mScaleCenterOffs.Y = (heightA + heightD) / 2f;
			else if (p.AlignY == VCharAlignmentY.Top)
				mScaleCenterOffs.Y = heightA;
			else if (p.AlignY == VCharAlignmentY.Bottom)
				mScaleCenterOffs.Y = heightD;

			// Fix solid scaling
			if (p.AlignZ == VAlignmentZ.Center)
				mScaleCenterOffs.Z = VFontGenerator.MESH_FONT_EXTRUSION / (VFont.VFONT_CHAR_SIZE_REF * 2.0f);
			else if (p.AlignZ == VAlignmentZ.Front)
				mScaleCenterOffs.Z = VFontGenerator.MESH_FONT_EXTRUSION / VFont.VFONT_CHAR_SIZE_REF;

			#endregion

			#region Invert direction of effect

			// Direction specific adaption
			if (p.Invert)
			{
				// Invert runs the effect backwards. Start and end scales are swapped, and progress
				// is mirrored so that 30% becomes 70%, or 1 of conv 5 becomes 4.
				scaleStart = p.ScalingEnd;
				scaleEnd = p.ScalingStart;
				// For each ProgressMode change direction calulation
				if (p.ProgressMode == ProgressType.Percent)
					progress = 100f - progress;
				else if (p.ProgressMode == ProgressType.Absolute)
				{
					// Mirrored absolute progress can go below 0 when progress exceeds conv. It is
					// clamped so the initial-state test below catches it.
					progress = conv - progress;
					if (progress < 0f)
						progress = 0f;
				}
			}

			#endregion

			// Check for (range of a) character(s) fully displayed
			if ((progress <= 0f) || (p.ProgressMode == ProgressType.Absolute && p.Speed <= 0f))
			{
				#region Inital state

				#region Solid scaling

				// Scale 0 hides the whole text instead of building zero-scale matrices. Scale 1
				// needs no transform at all.
				if (scaleStart == 0f)
				{
					// turn invisible
					dstText.IsVisible = false;
				}
				else if (scaleStart != 1f)
				{
					if (p.X) mScaleVector.X = scaleStart;
					if (p.Y) mScaleVector.Y = scaleStart;
					if (p.Z) mScaleVector.Z = scaleStart;
					ScaleCharactersRL(p.AlignX, chars, 0, charCount, mScaleCenterOffs, mScaleVector);
					// mark it dirty, or other transformations may not be applied
					dstText.Dynamic = true;
				}

				#endregion

				#region Trigger Event

				// Events fire only when Invert did not change since the last frame. This keeps a
				// direction flip from firing a spurious In or Out on the flip frame.
				if (lastInvert == p.Invert)
				{
					// With Invert on, reaching the initial state means the text has fully
					// appeared, so this fires EffectIn rather than EffectOut.
					if (p.Invert)
					{
						// Trigger EffectIn event
						if (enableInEvent)
						{
							// After firing, this event is disarmed and the opposite one is armed,
							// so each end state fires once per arrival.
							_EffectIn.EnqueueFire(EventArgs.Empty, 0);
							enableInEvent = false;
							enableOutEvent = true;
						}
					}
					else
					{
						// Trigger EffectOut event
						if (enableOutEvent)
						{
							_EffectOut.EnqueueFire(EventArgs.Empty, 0);
							enableOutEvent = false;
							enableInEvent = true;
						}
					}
				}

				#endregion

				#endregion
			}
			// Check for finished(last char has left screen
			else if ((p.ProgressMode == ProgressType.Percent && progress >= 100f) ||
				(p.ProgressMode == ProgressType.Absolute && progress >= conv))
			{
				#region Final state

				#region Solid scaling

				// The final state mirrors the initial state: scale 0 hides the text, and scale 1
				// leaves it untouched.
				if (scaleEnd == 0f)
				{
					// turn invisible
					dstText.IsVisible = false;
				}
				else if (scaleEnd != 1f)
				{
					if (p.X) mScaleVectorEnd.X = scaleEnd;
					if (p.Y) mScaleVectorEnd.Y = scaleEnd;
					if (p.Z) mScaleVectorEnd.Z = scaleEnd;
					ScaleCharactersRL(p.AlignX, chars, 0, charCount, mScaleCenterOffs, mScaleVectorEnd);
					// mark it dirty, or other transformations may not be applied
					dstText.Dynamic = true;
				}

				#endregion

				#region Trigger Event

				// Same rule as the initial state: no event on a frame where Invert just changed.
				if (lastInvert == p.Invert)
				{
					// In the final state the events are swapped relative to the initial state.
					// Inverted, the final state means fully gone, so EffectOut fires.
					if (p.Invert)
					{
						// Trigger EffectOut event
						if (enableOutEvent)
						{
							_EffectOut.EnqueueFire(EventArgs.Empty, 0);
							enableOutEvent = false;
							enableInEvent = true;
						}
					}
					else
					{
						// Trigger EffectIn event
						if (enableInEvent)
						{
							_EffectIn.EnqueueFire(EventArgs.Empty, 0);
							enableInEvent = false;
							enableOutEvent = true;
						}
					}
				}

				#endregion

				#endregion
			}
			else
			{
				#region Transition state

				// Any frame in the transition arms both events, so either end state fires once
				// when it is next reached.
				enableInEvent = true;
				enableOutEvent = true;
				
				#region Inverting direction

				// Exchanging Values
				if (p.Direction == DirectionType.FarToNear)
				{
					float temp = scaleStart;
					scaleStart = scaleEnd;
					scaleEnd = temp;
					// For each ProgressMode change direction calulation
					if (p.ProgressMode == ProgressType.Percent)
						progress = 100f - progress;
					else if (p.ProgressMode == ProgressType.Absolute)
					{
						progress = conv - progress;
						if (progress < 0f)
							progress = 0f;
					}
				}

				#endregion

				#region Direction

				// Init converting variables for distinguished(ge) index based behaviour
				int charsAll = 0;
				int charsHalfRoundUp = 0;
				// Center works on mirrored pairs (i, charsHalfRoundUp - i), so only half the
				// indices, rounded up, are stepped. For 7 characters, charsAll is 4 and
				// charsHalfRoundUp is 6, which pairs 0 with 6, 1 with 5, 2 with 4, and 3 with
				// itself.
				if (p.Direction == DirectionType.Center)
				{
					// Index of convergence hallway for 'from-center' direction
					charsAll = charCount / 2;
					// The last character index
					charsHalfRoundUp = charCount - 1;
					// round always up
					if ((charCount & 1) != 0)
						charsAll++;
				}
				else
					charsAll = charCount;

				// Calculate current conversion position
				float convEnd = 0f;
				// convEnd is the leading edge in character units, and it sweeps past all
				// characters plus the band width. For example, 10 characters, range 2 and 50% give
				// convEnd = 6, and convStart is then 4.
				if (p.ProgressMode == ProgressType.Percent)
					convEnd = (charsAll + range) * progress / 100f;
				else if (p.ProgressMode == ProgressType.Absolute)
				{
					if (progress < conv)
						convEnd = (charsAll + range) * progress / conv;
					else
						convEnd = charsAll + range;
				}

				float convStart = convEnd - range;

				// Calculate Index of conversion area
				int iStart;						// calculate 'wiped out' index
				int iEnd;						// calculate index of 'current conversion'
				// A whole-number edge, or no band, gives an exact index. For example, convEnd 6
				// with range 2 gives iStart 6 and iEnd 4. A fractional edge of 6.5 gives iStart 7
				// and iEnd 4, so the band covers the partly reached character too.
				if (convEnd - (int)convEnd == 0f || range == 0)
				{
					iStart = (int)convEnd;
					iEnd = iStart - range;
				}
				else
				{
					iStart = (int)convEnd + 1;
					iEnd = iStart - (range + 1);
				}

				// last keeps the unclamped value. "last == iStart" later means the edge is still
				// inside the text and a partial leading character exists.
				int last = iStart;
				if (iStart > charsAll)
					iStart = charsAll;

				// Calculate gradient of convolution (Range>0)
				if (range != 0)
					gradient = (scaleStart - scaleEnd) / range;

				#endregion

				#region Border Scales (fixed)

				// Scales of 0 and 1 are left at identity here, because those cases are handled by
				// hiding characters or by skipping them.
				if (scaleEnd != 0f && scaleEnd != 1f)
				{
					if (p.X) mScaleVectorEnd.X = scaleEnd;
					if (p.Y) mScaleVectorEnd.Y = scaleEnd;
					if (p.Z) mScaleVectorEnd.Z = scaleEnd;
				}

				if (scaleStart != 0f && scaleStart != 1f)
				{
					if (p.X) mScaleVector.X = scaleStart;
					if (p.Y) mScaleVector.Y = scaleStart;
					if (p.Z) mScaleVector.Z = scaleStart;
				}

				#endregion

				// Apply effects for each specific direction
				if (p.Direction == DirectionType.NearToFar || p.Direction == DirectionType.FarToNear)
				{
					#region Near to far / far to near

					// For right-to-left text, the characters are reordered so that index order
					// follows reading order before the index ranges are applied.
					if (srcText.IsRTL)
						chars = SortDueRTL(chars, dstText.VCharCount);

					// Apply effect for not visible characters -> 'Wiped Out' a.k.a iEnd
					if (scaleEnd == 0f)
					{
						for (int i = 0; i < iEnd; i++)
							chars[i].Alpha = 0f;
					}
					else if (scaleEnd != 1f)
						ScaleCharactersRL(p.AlignX, chars, 0, iEnd, mScaleCenterOffs, mScaleVectorEnd);

					// Range > 0 -> convolute characters
					if (range > 0)
					{
						// Partly scale the useless characters in converging area down/up
						if (iEnd >= 0)
						{
							// tmpValL is how far convStart has passed into the trailing edge
							// character, from 0 to 1. The scale blends the end scale with the band
							// value in that proportion.
							float tmpValL = convStart - iEnd;
							float tmpVall = ConvRotationLinear(convStart, convStart, ((float)iEnd) + 1f);
							float realScale = scaleEnd*tmpValL + tmpVall*(1-tmpValL);
							float tmpValOne = 1f;
							sizeZ = tmpValOne;
							sizeY = tmpValOne;
							sizeX = tmpValOne;
							if (p.X)
								sizeX = realScale;
							if (p.Y)
								sizeY = realScale;
							if (p.Z)
								sizeZ = realScale;
							// The guard above lets iEnd be -1 early in the sweep.
							// ScaleCharactersRL then gets start -1, which is below its bounds
							// check.
							ScaleCharactersRL(p.AlignX, chars, iEnd, iEnd + 1, mScaleCenterOffs, new Vector3(sizeX, sizeY, sizeZ));
						}
						// Partly convolute the useless characters at the other side
						if (last == iStart)
						{
							// tmpValR is the part of the leading character the edge has not
							// reached yet. That part keeps the start scale, and the rest takes the
							// band value.
							float tmpValR = (iStart - convEnd);
							float tmpVall = ConvRotationLinear(convStart, iStart - 1f, convEnd);
							float realScale = tmpVall*(1-tmpValR) + scaleStart*tmpValR;
							float tmpValOne = 1f;
							sizeZ = tmpValOne;
							sizeY = tmpValOne;
							sizeX = tmpValOne;
							if (p.X)
								sizeX = realScale;
							if (p.Y)
								sizeY = realScale;
							if (p.Z)
								sizeZ = realScale;
							// iStart is decremented so that this partly reached character is
							// excluded from the band loop below and is not scaled twice.
							iStart--;
							ScaleCharactersRL(p.AlignX, chars, iStart, iStart + 1, mScaleCenterOffs, new Vector3(sizeX, sizeY, sizeZ));
						}

						// Depending on 'Range mode' correct values to be applied (e.g. 'iEnd+1')
						if (iEnd < 0) iEnd = 0; else iEnd++;
						ConvoluteCharactersRL(convStart, p.AlignX, chars, iEnd, iStart, mScaleCenterOffs,
							p.X, p.Y, p.Z);
					}

					// Setting 'Wiped in' characters to fixed scale a.k.a. to iStart / charsAll
					if (scaleStart == 0f)
					{
						// Untouched characters start at last, not at the decremented iStart,
						// because the partial leading character was scaled separately.
						for (int i = last; i < charsAll; i++)
							chars[i].Alpha = 0f;
					}
					else if (scaleStart != 1f)
						ScaleCharactersRL(p.AlignX, chars, last, charsAll, mScaleCenterOffs, mScaleVector);
					// mark it dirty, or other transformations may not be applied
					dstText.Dynamic = true;

					#endregion
				}
				else if (p.Direction == DirectionType.Center)
				{
					#region Center

					// Apply effect for not visible characters -> 'Wiped Out' a.k.a iEnd
					if (scaleEnd == 0f)
					{
						for (int i = 0; i < iEnd; i++)
						{
							chars[i].Alpha = 0f;
							// Each step index hides both the left character and its mirror from
							// the right end.
							chars[charsHalfRoundUp - i].Alpha = 0f;
						}
					}
					else if (scaleEnd != 1f)
						ScaleCharactersCenter(p.AlignX, chars, charsHalfRoundUp, 0, iEnd, mScaleCenterOffs, mScaleVectorEnd);

					// Range > 0 -> convolute characters
					if (range > 0)
					{
						// Partly scale the useless characters in converging area down/up
						if (iEnd >= 0)
						{
							float tmpValL = convStart - iEnd;
							float tmpVall = ConvRotationLinear(convStart, convStart, ((float)iEnd) + 1f);
							float realScale = scaleEnd*tmpValL + tmpVall*(1-tmpValL);
							float tmpValOne = 1f;
							sizeZ = tmpValOne;
							sizeY = tmpValOne;
							sizeX = tmpValOne;
							if (p.X)
								sizeX = realScale;
							if (p.Y)
								sizeY = realScale;
							if (p.Z)
								sizeZ = realScale;
							ScaleCharactersCenter(p.AlignX, chars, charsHalfRoundUp, iEnd, iEnd + 1, mScaleCenterOffs, new Vector3(sizeX, sizeY, sizeZ));
						}
						// Partly convolute the useless characters at the other side
						if (last == iStart)
						{
							float tmpValR = (iStart - convEnd);
							float tmpVall = ConvRotationLinear(convStart, iStart - 1f, convEnd);
							float realScale = tmpVall*(1-tmpValR) + scaleStart*tmpValR;
							float tmpValOne = 1f;
							sizeZ = tmpValOne;
							sizeY = tmpValOne;
							sizeX = tmpValOne;
							if (p.X)
								sizeX = realScale;
							if (p.Y)
								sizeY = realScale;
							if (p.Z)
								sizeZ = realScale;
							iStart--;
							ScaleCharactersCenter(p.AlignX, chars, charsHalfRoundUp, iStart, iStart + 1, mScaleCenterOffs, new Vector3(sizeX, sizeY, sizeZ));
						}
						// Depending on 'Range mode' correct values to be applied (e.g. 'iEnd+1')
						if (iEnd < 0) iEnd = 0; else iEnd++;
						ConvoluteCharactersCenter(convStart, p.AlignX, chars, charsHalfRoundUp, iEnd, iStart, mScaleCenterOffs,
							p.X, p.Y, p.Z);
					}

					// Setting 'Wiped in' characters to fixed scale a.k.a. to iStart / charsAll
					if (scaleStart == 0f)
					{
						for (int i = last; i < charsAll; i++)
						{
							chars[i].Alpha = 0f;
							chars[charsHalfRoundUp - i].Alpha = 0f;
						}
					}
					else if (scaleStart != 1f)
						ScaleCharactersCenter(p.AlignX, chars, charsHalfRoundUp, last, charsAll, mScaleCenterOffs, mScaleVector);
					// mark it dirty, or other transformations may not be applied
					dstText.Dynamic = true;

					#endregion
				}
				else if (p.Direction == DirectionType.Random)
				{
					#region Random

					// shuffle the array only when the seed changes
					if (shuffler == null || lastSeed != p.RandomSeed || charCount != lastLength)
					{
						this.shuffler = ShuffleArray(charCount, p.RandomSeed, shuffler);
						lastSeed = p.RandomSeed;
						lastLength = charCount;
					}

					// Apply effects for each specific direction
					if (scaleEnd == 0f)
					{
						// shuffler maps a step index to a character index, so the sweep visits
						// characters in shuffled order.
						for (int i = 0; i < iEnd; i++)
							chars[shuffler[i]].Alpha = 0f;
					}
					else if (scaleEnd != 1f)
						ScaleCharactersRandom(p.AlignX, chars, 0, iEnd, mScaleCenterOffs, mScaleVectorEnd);

					// Range > 0 -> convolute characters
					if (range > 0)
					{
						// Partly scale the useless characters in converging area down/up
						if (iEnd >= 0)
						{
							float tmpValL = convStart - iEnd;
							float tmpVall = ConvRotationLinear(convStart, convStart, ((float)iEnd) + 1f);
							float realScale = scaleEnd*tmpValL + tmpVall*(1-tmpValL);
							float tmpValOne = 1f;
							sizeZ = tmpValOne;
							sizeY = tmpValOne;
							sizeX = tmpValOne;
							if (p.X)
								sizeX = realScale;
							if (p.Y)
								sizeY = realScale;
							if (p.Z)
								sizeZ = realScale;
							ScaleCharactersRandom(p.AlignX, chars, iEnd, iEnd + 1, mScaleCenterOffs, new Vector3(sizeX, sizeY, sizeZ));
						}
						// Partly convolute the useless characters at the other side
						if (last == iStart)
						{
							float tmpValR = (iStart - convEnd);
							float tmpVall = ConvRotationLinear(convStart, iStart - 1f, convEnd);
							float realScale = tmpVall*(1-tmpValR) + scaleStart*tmpValR;
							float tmpValOne = 1f;
							sizeZ = tmpValOne;
							sizeY = tmpValOne;
							sizeX = tmpValOne;
							if (p.X)
								sizeX = realScale;
							if (p.Y)
								sizeY = realScale;
							if (p.Z)
								sizeZ = realScale;
							iStart--;
							ScaleCharactersRandom(p.AlignX, chars, iStart, iStart + 1, mScaleCenterOffs, new Vector3(sizeX, sizeY, sizeZ));
						}

						// Depending on 'Range mode' correct values to be applied (e.g. 'iEnd+1')
						if (iEnd < 0) iEnd = 0; else iEnd++;
						ConvoluteCharactersRandom(convStart, p.AlignX, chars, iEnd, iStart, mScaleCenterOffs,
							p.X, p.Y, p.Z);
					}

					// Setting 'Wiped in' characters to fixed scale a.k.a. to iStart / charsAll
					if (scaleStart == 0f)
					{
						for (int i = last; i < charsAll; i++)
							chars[shuffler[i]].Alpha = 0f;
					}
					else if (scaleStart != 1f)
						ScaleCharactersRandom(p.AlignX, chars, last, charsAll, mScaleCenterOffs, mScaleVector);
					// mark it dirty, or other transformations may not be applied
					dstText.Dynamic = true;

					#endregion
				}

				#endregion
			}

			// remind the direction for 'EffectIn' / 'EffectOut'
			lastInvert = p.Invert;

		}
	
		#region Character Rescale

		/// <summary>
		/// Scaling characters without any convolutions (used at start and end).
		/// This one scaling character in reading direction (Right-to-left and otherwise)
		/// </summary>
		/// <param name="alignX">The x allignment of the character matrix</param>
		/// <param name="chrs">VChar array for 'chars'</param>
		private void ScaleCharactersRL(VAlignmentX alignX, VChar[] chrs, int start, int end,
			Vector3 scaleCenterOffs, Vector3 vScale)
		{
			// Do nothing for first start
			if (chrs == null || start >= chrs.Length || end > chrs.Length)
				return;

			// traslate relatively to the VText 'scaleCenter'
			Matrix tMS = Matrix.Translation(scaleCenterOffs);
			// Copy the pure translation before the scaling is applied. Negated, it becomes the
			// back-translation.
			Matrix tMSbackInv = tMS;
			
			// scalings for each axis
			tMS.M11 = tMS.M11 * vScale.X;
			tMS.M22 = tMS.M22 * vScale.Y;
			tMS.M42 = tMS.M42 * vScale.Y;
			tMS.M33 = tMS.M33 * vScale.Z;
			tMS.M43 = tMS.M43 * vScale.Z;

			// equivalent to tMSbackInv = Matrix.Multiply(Matrix.Invert(Matrix.Translation(scaleCenterOffs)), tMS);
			tMSbackInv.M42 = -tMSbackInv.M42;
			tMSbackInv.M43 = -tMSbackInv.M43;

			// Halfway change to the center and multiply with scale-matrix.
			Matrix mTcharM = Matrix.Multiply(tMS, tMSbackInv);

			// Invert X scale for Left Alignment
			float leftInv = 1f - vScale.X;

			// 'if' inside for loop eliminate to improve time complexity
			if (alignX == VAlignmentX.Left)
			{
				for (int i = start; i < end; i++)
				{
					// M41 is overwritten for every character because the shift depends on each
					// character's own width. The matrix is a local copy, so nothing leaks out.
					mTcharM.M41 = chrs[i].WidthB / 2f * leftInv;
					// Apply matrix transformation.
					chrs[i].Transformation = Matrix.Multiply(mTcharM, chrs[i].Transformation);
				}
			}
			else if (alignX == VAlignmentX.Right)
			{
				for (int i = start; i < end; i++)
				{
					mTcharM.M41 = chrs[i].WidthB * leftInv;
					// Apply matrix transformation.
					chrs[i].Transformation = Matrix.Multiply(mTcharM, chrs[i].Transformation);
				}
			}
			else
			{
				for (int i = start; i < end; i++)
				{
					// Apply matrix transformation.
					chrs[i].Transformation = Matrix.Multiply(mTcharM, chrs[i].Transformation);
				}
			}
		}

		/// <summary>
		/// Scaling characters without any convolutions (used at start and end).
		/// This one scaling character from center and outwards (or inwards).
		/// </summary>
		/// <param name="alignX">The x allignment of the character matrix</param>
		/// <param name="chrs">VChar array for 'chars'</param>
		private void ScaleCharactersCenter(VAlignmentX alignX, VChar[] chrs, int last, int start, int end,
			Vector3 scaleCenterOffs, Vector3 vScale)
		{
			// Do nothing for first start
			if (chrs == null || start >= chrs.Length || end > chrs.Length)
				return;

			// traslate relatively to the VText 'scaleCenter'
			Matrix tMS = Matrix.Translation(scaleCenterOffs);
			Matrix tMSbackInv = tMS;

			// scalings for each axis
			tMS.M11 = tMS.M11 * vScale.X;
			tMS.M22 = tMS.M22 * vScale.Y;
			tMS.M42 = tMS.M42 * vScale.Y;
			tMS.M33 = tMS.M33 * vScale.Z;
			tMS.M43 = tMS.M43 * vScale.Z;

			// equivalent to tMSbackInv = Matrix.Multiply(Matrix.Invert(Matrix.Translation(scaleCenterOffs)), tMS);
			tMSbackInv.M42 = -tMSbackInv.M42;
			tMSbackInv.M43 = -tMSbackInv.M43;

			// Halfway change to the center and multiply with scale-matrix.
			Matrix mTcharM = Matrix.Multiply(tMS, tMSbackInv);

			// Invert X scale for Left Alignment
			float leftInv = 1f - vScale.X;

			// 'if' inside for loop eliminate to improve time complexity
			if (alignX == VAlignmentX.Left)
			{
				// The final index of the range is handled outside the loop so the middle character
				// of an odd-length text is not scaled twice.
				end--;
				for (int i = start; i < end; i++)
				{
					mTcharM.M41 = chrs[i].WidthB / 2f * leftInv;
					// Apply matrix transformation.
					chrs[i].Transformation = Matrix.Multiply(mTcharM, chrs[i].Transformation);

					mTcharM.M41 = chrs[last - i].WidthB / 2f * leftInv;
					// Apply matrix transformation.
					chrs[last - i].Transformation = Matrix.Multiply(mTcharM, chrs[last - i].Transformation);

				}
				// Shouldn't to happen
				if (end >= 0 && start <= end)
				{
					mTcharM.M41 = chrs[end].WidthB / 2f * leftInv;
					// Apply matrix transformation.
					chrs[end].Transformation = Matrix.Multiply(mTcharM, chrs[end].Transformation);
					// Ensure different characters
					if (last - end > end)
					{
						mTcharM.M41 = chrs[last - end].WidthB / 2f * leftInv;
						// Apply matrix transformation.
						chrs[last - end].Transformation = Matrix.Multiply(mTcharM, chrs[last - end].Transformation);
					}
				}
			}
			else if (alignX == VAlignmentX.Right)
			{
				end--;
				for (int i = start; i < end; i++)
				{
					mTcharM.M41 = chrs[i].WidthB * leftInv;
					// Apply matrix transformation.
					chrs[i].Transformation = Matrix.Multiply(mTcharM, chrs[i].Transformation);

					mTcharM.M41 = chrs[last - i].WidthB * leftInv;
					// Apply matrix transformation.
					chrs[last - i].Transformation = Matrix.Multiply(mTcharM, chrs[last - i].Transformation);


				}
				// Shouldn't to happen
				if (end >= 0 && start <= end)
				{
					mTcharM.M41 = chrs[end].WidthB * leftInv;
					// Apply matrix transformation.
					chrs[end].Transformation = Matrix.Multiply(mTcharM, chrs[end].Transformation);
					// Ensure different characters
					if (last - end > end)
					{
						mTcharM.M41 = chrs[last - end].WidthB * leftInv;
						// Apply matrix transformation.
						chrs[last - end].Transformation = Matrix.Multiply(mTcharM, chrs[last - end].Transformation);
					}
				}
			}
			else
			{
				end--;
				for (int i = start; i < end; i++)
				{
					// Apply matrix transformation.
					chrs[i].Transformation = Matrix.Multiply(mTcharM, chrs[i].Transformation);
					chrs[last - i].Transformation = Matrix.Multiply(mTcharM, chrs[last - i].Transformation);
				}
				// Shouldn't to happen
				if (end >= 0 && start <= end)
				{
					chrs[end].Transformation = Matrix.Multiply(mTcharM, chrs[end].Transformation);
					// Ensure different characters
					if (last - end > end)
						chrs[last - end].Transformation = Matrix.Multiply(mTcharM, chrs[last - end].Transformation);
				}
			}
		}

		/// <summary>
		/// Scaling characters without any convolutions (used at start and end).
		/// This one scaling character in a random pattern.
		/// </summary>
		/// <param name="alignX">The x allignment of the character matrix</param>
		/// <param name="chrs">VChar array for 'chars'</param>
		private void ScaleCharactersRandom(VAlignmentX alignX, VChar[] chrs, int start, int end,
			Vector3 scaleCenterOffs, Vector3 vScale)
		{
			// Do nothing for first start
			if (chrs == null || start >= chrs.Length || end > chrs.Length || shuffler == null)
				return;


			// traslate relatively to the VText 'scaleCenter'
			Matrix tMS = Matrix.Translation(scaleCenterOffs);
			Matrix tMSbackInv = tMS;

			// scalings for each axis
			tMS.M11 = tMS.M11 * vScale.X;
			tMS.M22 = tMS.M22 * vScale.Y;
			tMS.M42 = tMS.M42 * vScale.Y;
			tMS.M33 = tMS.M33 * vScale.Z;
			tMS.M43 = tMS.M43 * vScale.Z;

			// equivalent to tMSbackInv = Matrix.Multiply(Matrix.Invert(Matrix.Translation(scaleCenterOffs)), tMS);
			tMSbackInv.M42 = -tMSbackInv.M42;
			tMSbackInv.M43 = -tMSbackInv.M43;

			// Halfway change to the center and multiply with scale-matrix.
			Matrix mTcharM = Matrix.Multiply(tMS, tMSbackInv);

			// Invert X scale for Left Alignment
			float leftInv = 1f - vScale.X;
			int index = 0;

			// 'if' inside for loop eliminate to improve time complexity
			if (alignX == VAlignmentX.Left)
			{
				for (int i = start; i < end; i++)
				{
					index = shuffler[i];
					mTcharM.M41 = chrs[index].WidthB / 2f * leftInv;
					// Apply matrix transformation.
					chrs[index].Transformation = Matrix.Multiply(mTcharM, chrs[index].Transformation);
				}
			}
			else if (alignX == VAlignmentX.Right)
			{
				for (int i = start; i < end; i++)
				{
					index = shuffler[i];
					mTcharM.M41 = chrs[index].WidthB * leftInv;
					// Apply matrix transformation.
					chrs[index].Transformation = Matrix.Multiply(mTcharM, chrs[index].Transformation);
				}
			}
			else
			{
				for (int i = start; i < end; i++)
				{
					// Apply matrix transformation.
					chrs[shuffler[i]].Transformation = Matrix.Multiply(mTcharM, chrs[shuffler[i]].Transformation);
				}
			}
		}

		#endregion

		#region Convolution

		/// <summary>
		/// Convolute characters that are only partly invisible
		/// Has to be done separately, because this matrix include axis-motions, too.
		/// This one convolutes charcters in reading direction (Right-to-left and otherwise)
		/// </summary>
		/// <param name="convStart">Range start of the convolution</param>
		/// <param name="alignX">The x allignment of the character matrix</param>
		/// <param name="chrs">VChar array for 'chars'</param>
		private void ConvoluteCharactersRL(float convStart, VAlignmentX alignX, VChar[] chrs, int start, int end,
			Vector3 scaleCenterOffs, bool x, bool y, bool z)
		{
			// Do nothing for first start
			if (chrs == null || start >= chrs.Length || end > chrs.Length)
				return;

			// traslate relatively to the VText 'scaleCenter'
			Matrix tMS = Matrix.Translation(scaleCenterOffs);
			
			// tScale is reused for every character. Its diagonal is reset to 1 first so that a
			// disabled axis does not keep the previous character's value.
			Matrix tMtemp;
			Matrix tScale = Matrix.Identity;
			float rotVal;

			// 'if' inside for loop eliminate to improve time complexity
			if (alignX == VAlignmentX.Left)
			{
				for (int i = start; i < end; i++)
				{
					// Each character takes the band value averaged over its own cell [i, i+1],
					// measured from convStart.
					rotVal = ConvRotationLinear(convStart, i, i + 1);
					tScale.M11 = tScale.M22 = tScale.M33 = 1f;
					if (x) tScale.M11 = rotVal;
					if (y) tScale.M22 = rotVal;
					if (z) tScale.M33 = rotVal;

					// The X pivot shifts by half the width for Left and the full width for Right,
					// which matches the offsets used in ScaleCharactersRL.
					tMS.M41 = -chrs[i].WidthB / 2f;

					tMtemp = Matrix.Multiply(tMS, tScale);

					//Half-Way correction
					tMtemp.M41 = tMtemp.M41 - tMS.M41;
					tMtemp.M42 = tMtemp.M42 - tMS.M42;
					tMtemp.M43 = tMtemp.M43 - tMS.M43;

					// Apply matrix transformation.
					chrs[i].Transformation = Matrix.Multiply(tMtemp, chrs[i].Transformation);
				}
			}
			else if (alignX == VAlignmentX.Right)
			{
				for (int i = start; i < end; i++)
				{
					rotVal = ConvRotationLinear(convStart, i, i + 1);
					tScale.M11 = tScale.M22 = tScale.M33 = 1f;
					if (x) tScale.M11 = rotVal;
					if (y) tScale.M22 = rotVal;
					if (z) tScale.M33 = rotVal;

					tMS.M41 = -chrs[i].WidthB;

					tMtemp = Matrix.Multiply(tMS, tScale);

					//Half-Way correction
					tMtemp.M41 = tMtemp.M41 - tMS.M41;
					tMtemp.M42 = tMtemp.M42 - tMS.M42;
					tMtemp.M43 = tMtemp.M43 - tMS.M43;

					// Apply matrix transformation.
					chrs[i].Transformation = Matrix.Multiply(tMtemp, chrs[i].Transformation);
				}
			}
			else
			{
				for (int i = start; i < end; i++)
				{
					rotVal = ConvRotationLinear(convStart, i, i + 1);
					tScale.M11 = tScale.M22 = tScale.M33 = 1f;
					if (x) tScale.M11 = rotVal;
					if (y) tScale.M22 = rotVal;
					if (z) tScale.M33 = rotVal;

					// In the centre X case, M41 keeps the scaled X offset, which is 0 because only
					// the Y and Z offsets are ever set.
					tMtemp = Matrix.Multiply(tMS, tScale);

					//Half-Way correction
					tMtemp.M42 = tMtemp.M42 - tMS.M42;
					tMtemp.M43 = tMtemp.M43 - tMS.M43;

					// Apply matrix transformation.
					chrs[i].Transformation = Matrix.Multiply(tMtemp, chrs[i].Transformation);
				}
			}
		}

		/// <summary>
		/// Convolute characters that are only partly invisible
		/// Has to be done separately, because this matrix include axis-motions, too.
		/// This one convolutes chars from center and outwards (or inwards).
		/// </summary>
		/// <param name="convStart">Range start of the convolution</param>
		/// <param name="alignX">The x allignment of the character matrix</param>
		/// <param name="chrs">VChar array for 'chars'</param>
		private void ConvoluteCharactersCenter(float convStart, VAlignmentX alignX, VChar[] chrs, int last, 
			int start, int end, Vector3 scaleCenterOffs, bool x, bool y, bool z)
		{
			// Do nothing for first start
			if (chrs == null || start >= chrs.Length || end > chrs.Length)
				return;

			// traslate relatively to the VText 'scaleCenter'
			Matrix tMS = Matrix.Translation(scaleCenterOffs);
			
			Matrix tMtemp;
			Matrix tScale = Matrix.Identity;
			float rotVal;

			// 'if' inside for loop eliminate to improve time complexity
			if (alignX == VAlignmentX.Left)
			{
				// This uses the same mirrored-pair scheme as ScaleCharactersCenter. The last index
				// is handled apart so the middle character is not convoluted twice.
				end--;
				for (int i = start; i < end; i++)
				{
					rotVal = ConvRotationLinear(convStart, i, i + 1);
					tScale.M11 = tScale.M22 = tScale.M33 = 1f;
					if (x) tScale.M11 = rotVal;
					if (y) tScale.M22 = rotVal;
					if (z) tScale.M33 = rotVal;

					tMS.M41 = -chrs[i].WidthB / 2f;

					tMtemp = Matrix.Multiply(tMS, tScale);

					//Half-Way correction
					tMtemp.M41 = tMtemp.M41 - tMS.M41;
					tMtemp.M42 = tMtemp.M42 - tMS.M42;
					tMtemp.M43 = tMtemp.M43 - tMS.M43;

					// Apply matrix transformation.
					chrs[i].Transformation = Matrix.Multiply(tMtemp, chrs[i].Transformation);

					tMS.M41 = -chrs[last - i].WidthB / 2f;

					tMtemp = Matrix.Multiply(tMS, tScale);

					//Half-Way correction
					tMtemp.M41 = tMtemp.M41 - tMS.M41;
					tMtemp.M42 = tMtemp.M42 - tMS.M42;
					tMtemp.M43 = tMtemp.M43 - tMS.M43;

					// Apply matrix transformation.
					chrs[last - i].Transformation = Matrix.Multiply(tMtemp, chrs[last - i].Transformation);

				}
				// Shouldn't to happen
				if (end >= 0 && start <= end)
				{
					rotVal = ConvRotationLinear(convStart, end, end + 1);
					tScale.M11 = tScale.M22 = tScale.M33 = 1f;
					if (x) tScale.M11 = rotVal;
					if (y) tScale.M22 = rotVal;
					if (z) tScale.M33 = rotVal;

					tMS.M41 = - chrs[end].WidthB / 2f;

					tMtemp = Matrix.Multiply(tMS, tScale);

					//Half-Way correction
					tMtemp.M41 = tMtemp.M41 - tMS.M41;
					tMtemp.M42 = tMtemp.M42 - tMS.M42;
					tMtemp.M43 = tMtemp.M43 - tMS.M43;

					// Apply matrix transformation.
					chrs[end].Transformation = Matrix.Multiply(tMtemp, chrs[end].Transformation);
					// Ensure different characters
					if (last - end > end)
					{
						tMS.M41 = - chrs[last - end].WidthB / 2f;

						tMtemp = Matrix.Multiply(tMS, tScale);

						//Half-Way correction
						tMtemp.M41 = tMtemp.M41 - tMS.M41;
						tMtemp.M42 = tMtemp.M42 - tMS.M42;
						tMtemp.M43 = tMtemp.M43 - tMS.M43;

						// Apply matrix transformation.
						chrs[last - end].Transformation = Matrix.Multiply(tMtemp, chrs[last - end].Transformation);
					}
				}
			}
			else if (alignX == VAlignmentX.Right)
			{
				end--;
				for (int i = start; i < end; i++)
				{
					rotVal = ConvRotationLinear(convStart, i, i + 1);
					tScale.M11 = tScale.M22 = tScale.M33 = 1f;
					if (x) tScale.M11 = rotVal;
					if (y) tScale.M22 = rotVal;
					if (z) tScale.M33 = rotVal;

					tMS.M41 = -chrs[i].WidthB;

					tMtemp = Matrix.Multiply(tMS, tScale);

					//Half-Way correction
					tMtemp.M41 = tMtemp.M41 - tMS.M41;
					tMtemp.M42 = tMtemp.M42 - tMS.M42;
					tMtemp.M43 = tMtemp.M43 - tMS.M43;

					// Apply matrix transformation.
					chrs[i].Transformation = Matrix.Multiply(tMtemp, chrs[i].Transformation);

					tMS.M41 = -chrs[last - i].WidthB;

					tMtemp = Matrix.Multiply(tMS, tScale);

					//Half-Way correction
					tMtemp.M41 = tMtemp.M41 - tMS.M41;
					tMtemp.M42 = tMtemp.M42 - tMS.M42;
					tMtemp.M43 = tMtemp.M43 - tMS.M43;

					// Apply matrix transformation.
					chrs[last - i].Transformation = Matrix.Multiply(tMtemp, chrs[last - i].Transformation);
				}
				// Shouldn't to happen
				if (end >= 0 && start <= end)
				{
					rotVal = ConvRotationLinear(convStart, end, end + 1);
					tScale.M11 = tScale.M22 = tScale.M33 = 1f;
					if (x) tScale.M11 = rotVal;
					if (y) tScale.M22 = rotVal;
					if (z) tScale.M33 = rotVal;

					tMS.M41 = - chrs[end].WidthB;

					tMtemp = Matrix.Multiply(tMS, tScale);

					//Half-Way correction
					tMtemp.M41 = tMtemp.M41 - tMS.M41;
					tMtemp.M42 = tMtemp.M42 - tMS.M42;
					tMtemp.M43 = tMtemp.M43 - tMS.M43;

					// Apply matrix transformation.
					chrs[end].Transformation = Matrix.Multiply(tMtemp, chrs[end].Transformation);
					// Ensure different characters
					if (last - end > end)
					{
						tMS.M41 = - chrs[last - end].WidthB;

						tMtemp = Matrix.Multiply(tMS, tScale);

						//Half-Way correction
						tMtemp.M41 = tMtemp.M41 - tMS.M41;
						tMtemp.M42 = tMtemp.M42 - tMS.M42;
						tMtemp.M43 = tMtemp.M43 - tMS.M43;

						// Apply matrix transformation.
						chrs[last - end].Transformation = Matrix.Multiply(tMtemp, chrs[last - end].Transformation);
					}
				}
			}
			else
			{
				end--;
				for (int i = start; i < end; i++)
				{
					rotVal = ConvRotationLinear(convStart, i, i + 1);
					tScale.M11 = tScale.M22 = tScale.M33 = 1f;
					if (x) tScale.M11 = rotVal;
					if (y) tScale.M22 = rotVal;
					if (z) tScale.M33 = rotVal;

					tMtemp = Matrix.Multiply(tMS, tScale);

					//Half-Way correction
					tMtemp.M42 = tMtemp.M42 - tMS.M42;
					tMtemp.M43 = tMtemp.M43 - tMS.M43;

					// Apply matrix transformation.
					chrs[i].Transformation = Matrix.Multiply(tMtemp, chrs[i].Transformation);
					chrs[last - i].Transformation = Matrix.Multiply(tMtemp, chrs[last - i].Transformation);
				}
				// Shouldn't to happen
				if (end >= 0 && start <= end)
				{
					rotVal = ConvRotationLinear(convStart, end, end + 1);
					tScale.M11 = tScale.M22 = tScale.M33 = 1f;
					if (x) tScale.M11 = rotVal;
					if (y) tScale.M22 = rotVal;
					if (z) tScale.M33 = rotVal;

					tMtemp = Matrix.Multiply(tMS, tScale);

					//Half-Way correction
					tMtemp.M42 = tMtemp.M42 - tMS.M42;
					tMtemp.M43 = tMtemp.M43 - tMS.M43;

					// Apply matrix transformation.
					chrs[end].Transformation = Matrix.Multiply(tMtemp, chrs[end].Transformation);
					// Ensure different characters
					if (last - end > end)
						chrs[last - end].Transformation = Matrix.Multiply(tMtemp, chrs[last - end].Transformation);
				}
			}
		}

		/// <summary>
		/// Convolute characters that are only partly invisible
		/// Has to be done separately, because this matrix include axis-motions, too.
		/// This one convolutes charcters in a random pattern.
		/// </summary>
		/// <param name="convStart">Range start of the convolution</param>
		/// <param name="alignX">The x allignment of the character matrix</param>
		/// <param name="chrs">VChar array for 'chars'</param>
		private void ConvoluteCharactersRandom(float convStart, VAlignmentX alignX, VChar[] chrs, int start, int end,
			Vector3 scaleCenterOffs, bool x, bool y, bool z)
		{
			// Do nothing for first start
			if (chrs == null || start >= chrs.Length || end > chrs.Length || shuffler == null)
				return;

			// traslate relatively to the VText 'scaleCenter'
			Matrix tMS = Matrix.Translation(scaleCenterOffs);
			
			Matrix tMtemp;
			Matrix tScale = Matrix.Identity;
			float rotVal;
			int index = 0;

			// 'if' inside for loop eliminate to improve time complexity
			if (alignX == VAlignmentX.Left)
			{
				for (int i = start; i < end; i++)
				{
					rotVal = ConvRotationLinear(convStart, i, i + 1);
					tScale.M11 = tScale.M22 = tScale.M33 = 1f;
					if (x) tScale.M11 = rotVal;
					if (y) tScale.M22 = rotVal;
					if (z) tScale.M33 = rotVal;

					// The band value comes from the step index i, but it is applied to the
					// shuffled character, so position in the band follows the shuffle order.
					index = shuffler[i];
					tMS.M41 = -chrs[index].WidthB / 2f;

					tMtemp = Matrix.Multiply(tMS, tScale);

					//Half-Way correction
					tMtemp.M41 = tMtemp.M41 - tMS.M41;
					tMtemp.M42 = tMtemp.M42 - tMS.M42;
					tMtemp.M43 = tMtemp.M43 - tMS.M43;

					// Apply matrix transformation.
					chrs[index].Transformation = Matrix.Multiply(tMtemp, chrs[index].Transformation);
				}
			}
			else if (alignX == VAlignmentX.Right)
			{
				for (int i = start; i < end; i++)
				{
					rotVal = ConvRotationLinear(convStart, i, i + 1);
					tScale.M11 = tScale.M22 = tScale.M33 = 1f;
					if (x) tScale.M11 = rotVal;
					if (y) tScale.M22 = rotVal;
					if (z) tScale.M33 = rotVal;

					index = shuffler[i];
					tMS.M41 = -chrs[index].WidthB;

					tMtemp = Matrix.Multiply(tMS, tScale);

					//Half-Way correction
					tMtemp.M41 = tMtemp.M41 - tMS.M41;
					tMtemp.M42 = tMtemp.M42 - tMS.M42;
					tMtemp.M43 = tMtemp.M43 - tMS.M43;

					// Apply matrix transformation.
					chrs[index].Transformation = Matrix.Multiply(tMtemp, chrs[index].Transformation);
				}
			}
			else
			{
				for (int i = start; i < end; i++)
				{
					rotVal = ConvRotationLinear(convStart, i, i + 1);
					tScale.M11 = tScale.M22 = tScale.M33 = 1f;
					if (x) tScale.M11 = rotVal;
					if (y) tScale.M22 = rotVal;
					if (z) tScale.M33 = rotVal;

					tMtemp = Matrix.Multiply(tMS, tScale);

					//Half-Way correction
					tMtemp.M42 = tMtemp.M42 - tMS.M42;
					tMtemp.M43 = tMtemp.M43 - tMS.M43;

					// Apply matrix transformation.
					chrs[shuffler[i]].Transformation = Matrix.Multiply(tMtemp, chrs[shuffler[i]].Transformation);
				}
			}
		}

		/// <summary>
		/// Convolute one character (used in ConvoluteCharactersXX  methods).
		/// half way version of convoluting
		/// </summary>
		/// <param name="rangeStart">Current range start (converge/diverge line) of the convolution</param>
		private float ConvRotationLinear(float rangeStart, float segmStart, float segmEnd)
		{
			// Calculate character range within xGLine
			segmStart = segmStart - rangeStart;
			// Both ends of the segment are made relative to the band start. The band then runs
			// from offset 0, at scale scaleEnd, to offset range, at scale scaleStart.
			segmEnd = segmEnd - rangeStart;
			// Construct function within charact's range
			if (range != 0)
				return ((gradient * segmStart + scaleEnd) + (gradient * segmEnd + scaleEnd)) / 2f;
			else
				return 0f;
		}

		#endregion

		#region Categories

		/// <summary>
		/// Returns the categories belonging to this class.
		/// </summary>
		public override string[] GetSortedCats()
		{
			// The property grid shows the categories in this order.
			return new string[] { "Progress", "Effect", "Scaling", "Text" };
		}

		#endregion

		#region PS

		/// <summary>
		/// This is an immutable snapshot of all inputs for one frame. Equals decides whether
		/// GenerateResource2 must run again.
		/// </summary>
		struct PS
		{
			public VResText SourceText;
			/// <summary>
			/// The generation is included so that editing the text content counts as a change even
			/// when the same VResText instance is kept.
			/// </summary>
			public uint SourceTextGeneration;
			public bool Active;
			public float Progress;
			public ProgressType ProgressMode;
			public DirectionType Direction;
			public int Range;
			public int RandomSeed;
			public float Speed;
			public bool Invert;
			public float ScalingStart;
			public float ScalingEnd;
			public bool X;
			public bool Y;
			public bool Z;
			public VAlignmentX AlignX;
			public VCharAlignmentY AlignY;
			public VAlignmentZ AlignZ;

			public override bool Equals(object obj)
			{
				if (!(obj is PS))
					return false;

				PS o = (PS)obj;

				// A null source text on exactly one side means the two are unequal. Null on both
				// sides counts as the same text.
				if (o.SourceText == null && SourceText != null || o.SourceText != null && SourceText == null)
					return false;

				bool teq = false;
				if (o.SourceText != null)
					teq = o.SourceText.Equals(SourceText);
				else
					teq = true;

				return (teq
					&& o.SourceTextGeneration == SourceTextGeneration
					&& o.Active == Active
					&& o.Progress == Progress
					&& o.ProgressMode == ProgressMode
					&& o.Direction == Direction
					&& o.Range == Range
					&& o.RandomSeed == RandomSeed
					&& o.Speed == Speed
					&& o.Invert == Invert
					&& o.ScalingStart == ScalingStart
					&& o.ScalingEnd == ScalingEnd
					&& o.X == X
					&& o.Y == Y
					&& o.Z == Z
					&& o.AlignX == AlignX
					&& o.AlignY == AlignY
					&& o.AlignZ == AlignZ
					);
			}

			public override int GetHashCode()
			{
				// Only a few fields feed the hash. Values that are equal still get equal hashes,
				// and those that differ only in other fields simply collide.
				int iHash = 0;
				if (SourceText != null)
					iHash += SourceText.GetHashCode();

				return iHash
					+ (int)SourceTextGeneration * 100
					+ (int)(this.Progress * 1000f + this.Speed * 10000f);
			}

			public PS(
				bool Active,
				VResText SourceText,
				float Progress,
				ProgressType ProgressMode,
				DirectionType Direction,
				int Range,
				int RandomSeed,
				float Speed,
				bool Invert,
				float ScalingStart,
				float ScalingEnd,
				bool X,
				bool Y,
				bool Z,
				VAlignmentX AlignX,
				VCharAlignmentY AlignY,
				VAlignmentZ AlignZ)
			{
				// Without a source text, the generation is 0.
				this.SourceTextGeneration = (uint)(SourceText != null ? SourceText.Generation : 0);
				this.Active = Active;
				this.SourceText = SourceText;
				this.Progress = Progress;
				this.ProgressMode = ProgressMode;
				this.Direction = Direction;
				this.Range = Range;
				this.RandomSeed = RandomSeed;
				this.Speed = Speed;
				this.Invert = Invert;
				this.ScalingStart = ScalingStart;
				this.ScalingEnd = ScalingEnd;
				this.X = X;
				this.Y = Y;
				this.Z = Z;
				this.AlignX = AlignX;
				this.AlignY = AlignY;
				this.AlignZ = AlignZ;
			}
		}

		#endregion

	}

}
