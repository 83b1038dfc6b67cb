/*
 * Animates text by scaling its characters in or out as a dissolve effect. GetParameterSet clamps
 * the editable values into a PS snapshot. GenerateResource2 then multiplies a scaling matrix into
 * each character's Transformation on the destination text. Progress becomes a fractional front
 * that sweeps over character positions in index order, from both ends inward, or in a seeded
 * shuffled order: positions behind the front take the end scale, positions ahead take the start
 * scale, and positions inside the Range-wide band are interpolated linearly. GenerateResource2
 * stores range, scaleStart, scaleEnd and gradient in fields before calling the Convolute helpers,
 * because ConvRotationLinear reads them from there; the shuffle order, its cache keys and the
 * event flags also persist between calls.
 */
using System;
using System.ComponentModel;

using SlimDX;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using System.Runtime.Serialization;


namespace Zalrafen.Fonts
{
	/// <summary>
	/// Scaling variant of the text dissolve effect. Progress, mode, direction, range, seed, speed,
	/// invert, active and text source come from inherited fields; this class adds the start and end
	/// scale, per-axis switches and the pivot alignment.
	/// </summary>
	[MetaData]
	public class TextEffectScale : TextDissolveFXBase
	{
		/// <summary>
		/// Category order handed out by GetSortedCats for the property display.
		/// </summary>
		[Localizable(false)]
		static string[] SORTED = {"Progress","Effect","Scaling","Text"};

		protected override string EffectName
		{
			get {return Zalrafen.Kernel.MetaData.Nodes.TextEffectScale_ResName;}
		}


		/// <summary>
		/// Scale at the start and end of the sweep. GenerateResource2 hides characters instead of
		/// scaling when a value is 0, and skips the matrix when it is 1.
		/// </summary>
		protected VSingle _ScalingStart;
		protected VSingle _ScalingEnd;
		/// <summary>
		/// Alignment enums are kept as their int values and cast back in the properties and in
		/// GetParameterSet.
		/// </summary>
		protected VInt32 _AlignX;
		protected VInt32 _AlignY;
		protected VInt32 _AlignZ;
		/// <summary>
		/// Per-axis switches; an axis whose flag is false keeps scale 1 in every matrix built
		/// below.
		/// </summary>
		protected VBoolean _X;
		protected VBoolean _Y;
		protected VBoolean _Z;

		/// <summary>
		/// Defaults scale from 0 up to 1 on all three axes, with the pivot at Left, Baseline and
		/// Rear, matching the DefaultValue attributes on the properties.
		/// </summary>
		public TextEffectScale(VSite site,string name) : base(site,name) 
		{		
			_ScalingStart  = new VSingle (BGroup.A, this, 0);
			_ScalingEnd    = new VSingle (BGroup.A, this, 1);
			_X             = new VBoolean(BGroup.A, this, true);
			_Y             = new VBoolean(BGroup.A, this, true);
			_Z             = new VBoolean(BGroup.A, this, true);
			_AlignX        = new VInt32 (BGroup.A, this, (int) VAlignmentX.Left);
			_AlignY        = new VInt32 (BGroup.A, this, (int) VCharAlignmentY.Baseline);
			_AlignZ        = new VInt32 (BGroup.A, this, (int) VAlignmentZ.Rear);
		}

		/// <summary>
		/// Writes the base state, then version byte 1, then the eight values in a fixed order that
		/// Deserialize reads back one for one; any change to this order must be mirrored there.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer,context);
			serializer.WriteVersion((byte)1);
			serializer.Write(_ScalingStart);
			serializer.Write(_ScalingEnd);
			serializer.Write(_X);
			serializer.Write(_Y);
			serializer.Write(_Z);
			serializer.Write(_AlignX);
			serializer.Write(_AlignY);
			serializer.Write(_AlignZ);
		}

		/// <summary>
		/// Reads the base state and the version, then the values in exactly the order Serialize
		/// wrote them.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer,context);
			deserializer.ReadVersion((byte)1);
			_ScalingStart  = (VSingle)deserializer.ReadObject();
			_ScalingEnd    = (VSingle)deserializer.ReadObject ();
			_X             = (VBoolean)deserializer.ReadObject  ();
			_Y             = (VBoolean)deserializer.ReadObject  ();
			_Z             = (VBoolean)deserializer.ReadObject  ();
			_AlignX        = (VInt32)deserializer.ReadObject  ();
			_AlignY        = (VInt32)deserializer.ReadObject  ();
			_AlignZ        = (VInt32)deserializer.ReadObject  ();

			// lastLength of -1 cannot match a character count, so the next Random-direction frame
			// rebuilds the shuffle order for the loaded state.
			lastSeed = -2;
			lastLength = -1;
		}


		/// <summary>
		/// Sort numbers 1 to 8 order the Scaling entries; every setter goes through SetValue on its
		/// backing value object.
		/// </summary>
		[VCategory("Scaling"), DefaultValue(0f),Sort(1)]
		public float ScalingStart
		{
			get { return _ScalingStart.Value; }
			set { _ScalingStart.SetValue(value);}
		}
		

		[VCategory("Scaling"), DefaultValue(1f),Sort(2)]
		public float ScalingEnd
		{
			get { return _ScalingEnd.Value; }
			set { _ScalingEnd.SetValue(value);}
		}		


		/// <summary>
		/// The alignment properties convert between the enum and the int stored in the backing
		/// VInt32.
		/// </summary>
		[VCategory("Scaling"), DefaultValue(VAlignmentX.Left),Sort(3)]
		public VAlignmentX AlignX
		{
			get { return (VAlignmentX)_AlignX.Value; }
			set { _AlignX.SetValue((int)value);}
		}		

		[VCategory("Scaling"), DefaultValue(VCharAlignmentY.Baseline),Sort(4)]
		public VCharAlignmentY AlignY
		{
			get { return (VCharAlignmentY)_AlignY.Value; }
			set { _AlignY.SetValue((int)value);}
		}		

		[VCategory("Scaling"), DefaultValue(VAlignmentZ.Rear),Sort(5)]
		public VAlignmentZ AlignZ
		{
			get { return (VAlignmentZ)_AlignZ.Value; }
			set { _AlignZ.SetValue((int)value);}
		}		

		[VCategory("Scaling"), DefaultValue(true),Sort(6)]
		public bool X
		{
			get { return _X.Value; }
			set { _X.SetValue(value);}
		}		

		[VCategory("Scaling"), DefaultValue(true),Sort(7)]
		public bool Y
		{
			get { return _Y.Value; }
			set { _Y.SetValue(value);}
		}		

		[VCategory("Scaling"), DefaultValue(true),Sort(8)]
		public bool Z
		{
			get { return _Z.Value; }
			set { _Z.SetValue(value);}
		}		

		

		/// <summary>
		/// Copies current values into a PS after clamping: progress below 0 becomes 0 and, in
		/// Relative mode, above 100 becomes 100; negative range and speed become 0. Absolute
		/// progress gets no upper clamp here; GenerateResource2 treats anything at or past
		/// totalProg as finished.
		/// </summary>
		protected override ValueType GetParameterSet()
		{
			float scalingStart = _ScalingStart.Value;
			float scalingEnd   = _ScalingEnd.Value;
			float progress = _Progress.Value;
			if(progress < 0) progress = 0;
			if((ProgressType)_ProgressMode.Value == ProgressType.Relative && progress > 100) progress = 100;

			int range = _Range.Value;
			if(range < 0) range = 0;

			float speed = _Speed.Value;
			if(speed < 0) speed = 0;


			return new PS(
				_Active.Value,
				(VResText)_TextSource.Value        ,
				progress        ,
				(ProgressType)_ProgressMode.Value   ,
				(DirectionType)_Direction.Value     ,
				range           ,
				_RandomSeed.Value       ,
				speed,
				_Invert.Value           ,
				scalingStart      ,
				scalingEnd      ,
				_X.Value            ,
				_Y.Value            ,
				_Z.Value            ,
				(VAlignmentX)_AlignX.Value         ,
				(VCharAlignmentY)_AlignY.Value      ,
				(VAlignmentZ)_AlignZ.Value         );
		}


		/// <summary>
		/// Expects the PS built by GetParameterSet. srcText is only read for its right-to-left
		/// flag; all changes go to dstText. There are three cases: not started (whole text at the
		/// start scale), finished (whole text at the end scale), and in between (a band moves
		/// across the characters).
		/// </summary>
		protected override void GenerateResource2(VResourceManager manager, VText srcText, VText dstText, ValueType ps_vt)
		{
			PS ps = (PS)ps_vt;
			if(!ps.Active) return;

			VChar[] chars = dstText.VChars;
			int length = dstText.VCharCount;
			float progress = ps.Progress;
			float totalProg = 1;
			// totalProg is the Absolute progress needed to finish: characters divided by speed,
			// e.g. 10 characters at speed 2 need 5. With speed 0 it stays 1, but the first test
			// below treats Absolute mode with no speed as not started.
			if(ps.Speed != 0) totalProg = (float)length / ps.Speed;

			// Kept in fields because ConvRotationLinear reads range, scaleStart, scaleEnd and
			// gradient instead of taking them as parameters.
			range = ps.Range;
			scaleStart = ps.ScalingStart ;
			scaleEnd = ps.ScalingEnd;
			float scaleX;
			float scaleY;
			float scaleZ;

			// Both vectors start at 1 so axes whose switch is off stay unscaled.
			Vector3 vScaleStart = new Vector3(1,1,1);
			Vector3 vScaleEnd   = vScaleStart;

			// The Y pivot offset uses the negated values of GetAscent(0) and GetDescent(0); Center
			// takes their midpoint. Baseline, or any other value, leaves Y at 0.
			float yAsc = -dstText.GetAscent(0);
			float yDesc = -dstText.GetDescent(0);
			Vector3 scaleCenterOffs = Vector3Ex.Empty;
			if(ps.AlignY == VCharAlignmentY.Center)
				scaleCenterOffs.Y = ((yAsc + yDesc) / 2f);
			else if(ps.AlignY == VCharAlignmentY.Top)
				scaleCenterOffs.Y = yAsc;
			else if(ps.AlignY == VCharAlignmentY.Bottom)
				scaleCenterOffs.Y = yDesc;
			

			// The Z offset is the mesh extrusion constant over the reference character size: half
			// of that ratio for Center, the full ratio for Front. Rear leaves Z at 0.
			if(ps.AlignZ == VAlignmentZ.Center)
				scaleCenterOffs.Z = ((VFontGeneratorMesh.MESH_FONT_EXTRUSION_0_3 / (VFont.VFONT_CHAR_SIZE_REF * 2f)));
			else if(ps.AlignZ == VAlignmentZ.Front)
				scaleCenterOffs.Z = ((VFontGeneratorMesh.MESH_FONT_EXTRUSION_0_3 / (VFont.VFONT_CHAR_SIZE_REF * 1f)));

			// Invert swaps the start and end scales and mirrors progress, e.g. Relative 30 becomes
			// 70, and Absolute 1 with totalProg 5 becomes 4; Absolute results below 0 are raised
			// to 0.
			if(ps.Invert)
			{
				scaleStart = ps.ScalingEnd;
				scaleEnd = ps.ScalingStart;
				if(ps.ProgressMode == ProgressType.Relative)
				{
					progress = 100 - progress;
				}
				else if(ps.ProgressMode == ProgressType.Absolute)
				{
					progress = totalProg - progress;
					if (progress < 0)
						progress = 0;
				}
			}

			// first means nothing has progressed yet, or Absolute mode with no speed; last means
			// Relative progress reached 100 or Absolute progress reached totalProg. first is
			// tested before last, so it wins when both hold.
			bool first = progress <= 0 || (ps.ProgressMode == ProgressType.Absolute && ps.Speed <= 0);
			bool last = (ps.ProgressMode == ProgressType.Relative && progress >= 100) || (ps.ProgressMode == ProgressType.Absolute && progress >= totalProg);

			if(first)
			{
				// A start scale of 0 hides the whole text instead of building a degenerate matrix;
				// a scale of 1 needs no matrix at all.
				if(scaleStart == 0) 
					dstText.IsVisible = false;
				else if(scaleStart != 1)
				{
					if(ps.X) vScaleStart.X = scaleStart;
					if(ps.Y) vScaleStart.Y = scaleStart;
					if(ps.Z) vScaleStart.Z = scaleStart;
					ScaleCharactersRL(ps.AlignX, chars,0,length, scaleCenterOffs, vScaleStart);
					dstText.Dynamic = true;
				}
				
				// Events fire only when Invert has not changed since the previous frame. Arriving
				// here fires EffectOut normally and EffectIn when inverted. Each event then
				// disarms itself and arms the other, so the two alternate. Both flags start false,
				// so nothing fires until an in-between frame has run.
				if(lastInvert == ps.Invert)
					if(ps.Invert)
					{
						if(enableInEvent)
						{
							_EffectIn.EnqueueFire(EventArgs.Empty);
							enableInEvent = false;
							enableOutEvent = true;
						}
					}
					else
					{
						if(enableOutEvent)
						{
							_EffectOut.EnqueueFire(EventArgs.Empty);
							enableOutEvent = false;
							enableInEvent = true;
						}
					}
			}
			else if(last)
			{
				// Mirror of the not-started case using the end scale. Here the event roles swap,
				// so EffectIn fires when not inverted.
				if(scaleEnd == 0) 
					dstText.IsVisible = false;
				else if(scaleEnd != 1)
				{
					if(ps.X) vScaleEnd.X = scaleEnd;
					if(ps.Y) vScaleEnd.Y = scaleEnd;
					if(ps.Z) vScaleEnd.Z = scaleEnd;
					ScaleCharactersRL(ps.AlignX, chars,0,length, scaleCenterOffs, vScaleEnd);
					dstText.Dynamic = true;
				}
				
				if(lastInvert == ps.Invert)
					if(ps.Invert)
					{
						if(enableOutEvent)
						{
							_EffectOut.EnqueueFire(EventArgs.Empty);
							enableOutEvent = false;
							enableInEvent = true;
						}
					}
					else
					{
						if(enableInEvent)
						{
							_EffectIn.EnqueueFire(EventArgs.Empty);
							enableInEvent = false;
							enableOutEvent = true;
						}
					}
			}
			else
			{
				// Any in-between frame re-arms both events, so the next arrival at either end
				// fires.
				enableInEvent = true;
				enableOutEvent = true;

				// Reverses the sweep for FarToNear on left-to-right text and for NearToFar on
				// right-to-left text. It swaps the scales and mirrors progress exactly as Invert
				// does; the && pairs bind before the ||.
				if(!srcText.IsRTL && ps.Direction == DirectionType.FarToNear || srcText.IsRTL && (int)ps.Direction == (int)DirectionType.NearToFar)
				{
					float tempf = scaleStart;
					scaleStart = scaleEnd;
					scaleEnd  = tempf;
					if(ps.ProgressMode == ProgressType.Relative)
					{
						progress = 100 - progress;
					}
					else if(ps.ProgressMode == ProgressType.Absolute)
					{
						progress = totalProg - progress;
						if (progress < 0)
							progress = 0;
					}
				}
				

				// For Center the band runs from both ends inward. maxPos counts one half including
				// the middle character: length 7 gives 3 + 1 = 4, length 6 gives 3. maxPos2 is the
				// last index, used to mirror position i onto maxPos2 - i.
				int maxPos = 0;
				int maxPos2 = 0;
				if(ps.Direction == DirectionType.Center)
				{
					maxPos = length / 2;
					maxPos2 = length - 1;
					if((length & 1) != 0)
						maxPos++;
				}
				else
				{
					maxPos = length;
				}

				
				float floatPosition = 0; // display position from 0 - length

				// The front travels maxPos + range positions so the band can fully leave the text,
				// e.g. Relative 50 with maxPos 10 and range 2 gives 6. Absolute progress spreads
				// the same distance over totalProg and pins the front at its end once progress
				// reaches totalProg.
				if(ps.ProgressMode == ProgressType.Relative)
				{
					floatPosition = ((float)(maxPos + range) * progress) / 100f;
				}
				else if(ps.ProgressMode == ProgressType.Absolute)
				{ 
					if (progress < totalProg)
					{
						floatPosition = ((float)(maxPos + range) * progress) / (float)totalProg;
					}
					else
					{
						floatPosition = (float)(maxPos + range);
					}
				}
				
				// convStart is the trailing edge of the band. Positions before it sit at the end
				// scale, positions from floatPosition on sit at the start scale.
				float convStart = floatPosition - range;

				int val1;
				int val2;
				// val1 is the first whole position at or past the front, val2 the first position
				// the band touches. Fractional example: floatPosition 6.5 with range 2 gives val1
				// 7, val2 4 and convStart 4.5. Integral example: 6 gives val1 6 and val2 4.
				if((floatPosition - (int)floatPosition) == 0 || range == 0)
				{
					val1           = (int)floatPosition;
					val2           = val1 - range;
				}
				else
				{
					val1           = (int)floatPosition + 1;
					val2           = val1 - (range + 1);
				}
		
				int rangeStart     = val2;
				int rangeEnd       = val1;

				// end keeps the unclipped front so the partial front character is only handled
				// when it lies inside the text; rangeEnd is clipped to maxPos.
				int end = rangeEnd;

				if(rangeEnd > maxPos) 
					rangeEnd = maxPos;

				// Slope of the band from the end scale at convStart to the start scale at
				// convStart + range, e.g. start 0, end 1, range 2 gives -0.5. With range 0 the
				// field keeps its earlier value, and ConvRotationLinear returns 0 without reading
				// it.
				if(range != 0)
				{
					gradient = ((scaleStart) - (scaleEnd)) / (float)range;
				}

				// Only scales other than 0 and 1 go into the vectors; 0 is handled by hiding
				// characters and 1 by skipping them.
				if(scaleEnd != 0 && scaleEnd != 1)
				{
					if(ps.X) vScaleEnd.X = scaleEnd;
					if(ps.Y) vScaleEnd.Y = scaleEnd;
					if(ps.Z) vScaleEnd.Z = scaleEnd;
				}
				if(scaleStart != 0 && scaleStart != 1)
				{
					if(ps.X) vScaleStart.X = scaleStart;
					if(ps.Y) vScaleStart.Y = scaleStart;
					if(ps.Z) vScaleStart.Z = scaleStart;
				}

				// Linear directions run in this order: positions 0 to rangeStart-1 at the end
				// scale, the partial trailing character, the interior band, the partial front
				// character, then end to maxPos-1 at the start scale.
				if((ps.Direction == DirectionType.NearToFar || ps.Direction == DirectionType.FarToNear))
				{
					// A zero end scale hides passed characters through alpha rather than a
					// zero-size matrix.
					if(scaleEnd == 0) 
					{
						for (int i = 0; i < rangeStart; i++)
							chars[i].Alpha = 0;
					}
					else if(scaleEnd != 1)
					{
						ScaleCharactersRL(ps.AlignX, chars,0,rangeStart, scaleCenterOffs, vScaleEnd);
					}

					if(range > 0)
					{
						// The trailing character is weighted by how much of it lies before
						// convStart. With convStart 4.5 at position 4, start 0, end 1 and range 2,
						// it gets half of scale 1 plus half of the band average 0.875, giving
						// 0.9375. rangeStart is negative while the band has not fully entered the
						// text, and then this step is skipped.
						if(rangeStart >= 0)
						{
							//set on start of decay
							float vConv = 	scaleEnd * (convStart - rangeStart) + 
								ConvRotationLinear(convStart, convStart, rangeStart + 1) * (1 - (convStart - rangeStart));

							scaleX = 1;
							scaleY = 1;
							scaleZ = 1;
							if(ps.X) scaleX = vConv;
							if(ps.Y) scaleY = vConv;
							if(ps.Z) scaleZ = vConv;

							ScaleCharactersRL(ps.AlignX, chars,rangeStart,rangeStart+1, scaleCenterOffs,new Vector3(scaleX,scaleY,scaleZ));
						}
						// The front character mixes its band value with the start scale by its
						// uncovered fraction. With floatPosition 6.5 and the values above, it gets
						// 0.5 × 0.125 + 0 = 0.0625. rangeEnd is decremented so the interior step
						// excludes this character.
						if(end == rangeEnd)
						{
							float vConv = 
								ConvRotationLinear(convStart, rangeEnd - 1, floatPosition) * (1 - ((float)rangeEnd - floatPosition)) +
								scaleStart * ((float)rangeEnd - floatPosition);

							scaleX = 1;
							scaleY = 1;
							scaleZ = 1;
							if(ps.X) scaleX = vConv;
							if(ps.Y) scaleY = vConv;
							if(ps.Z) scaleZ = vConv;
							rangeEnd--;

							ScaleCharactersRL(ps.AlignX, chars,rangeEnd,rangeEnd+1, scaleCenterOffs,new Vector3(scaleX,scaleY,scaleZ));
						}

						// Step past the partial trailing character, or start at 0 when the band
						// began before the text.
						if(rangeStart < 0)
							rangeStart = 0;
						else
							rangeStart++;
					

						// Interior band characters take the band value at their midpoint, e.g.
						// position 5 with convStart 4.5 gets 0.5.
						ConvoluteCharactersRL(convStart, ps.AlignX, chars, rangeStart, rangeEnd, scaleCenterOffs, ps.X, ps.Y, ps.Z);
					}
					// Positions not yet reached take the start scale, or are hidden when that
					// scale is 0.
					if(scaleStart == 0) 
					{
						for (int i = end; i < maxPos; i++)
							chars[i].Alpha = 0;
					}
					else if(scaleStart != 1)
					{
						ScaleCharactersRL(ps.AlignX, chars,end,maxPos, scaleCenterOffs,vScaleStart);
					}

					dstText.Dynamic = true;
				}
				else if(ps.Direction == DirectionType.Center)
				{
					// Same sequence as the linear case, but each step touches position i and its
					// mirror maxPos2 - i; setting alpha twice on the middle character is harmless.
					if(scaleEnd == 0) 
					{
						for (int i = 0; i < rangeStart; i++)
						{
							chars[i].Alpha = 0;
							chars[maxPos2-i].Alpha = 0;
						}
					}
					else if(scaleEnd != 1)
					{
						// The Center helpers take maxPos2 as the base for mirroring.
						ScaleCharactersCenter(ps.AlignX, chars,maxPos2,0,rangeStart, scaleCenterOffs,vScaleEnd);
					}

					if(range > 0)
					{
						if(rangeStart >= 0)
						{
							//set on start of decay
							float vConv = 	scaleEnd * (convStart - rangeStart) + 
								ConvRotationLinear(convStart, convStart, rangeStart + 1) * (1 - (convStart - rangeStart));

							scaleX = 1;
							scaleY = 1;
							scaleZ = 1;
							if(ps.X) scaleX = vConv;
							if(ps.Y) scaleY = vConv;
							if(ps.Z) scaleZ = vConv;

							ScaleCharactersCenter(ps.AlignX, chars,maxPos2,rangeStart,rangeStart+1, scaleCenterOffs, new Vector3(scaleX,scaleY,scaleZ));
						}
						if(end == rangeEnd)
						{
							float vConv = 
								ConvRotationLinear(convStart, rangeEnd - 1, floatPosition) * (1 - ((float)rangeEnd - floatPosition)) +
								scaleStart * ((float)rangeEnd - floatPosition);

							scaleX = 1;
							scaleY = 1;
							scaleZ = 1;
							if(ps.X) scaleX = vConv;
							if(ps.Y) scaleY = vConv;
							if(ps.Z) scaleZ = vConv;
							rangeEnd--;

							ScaleCharactersCenter(ps.AlignX, chars,maxPos2,rangeEnd,rangeEnd+1, scaleCenterOffs, new Vector3(scaleX,scaleY,scaleZ));
						}

						if(rangeStart < 0)
							rangeStart = 0;
						else
							rangeStart++;

						// rangeStart and rangeEnd here count positions from each end, not
						// character indices.
						ConvoluteCharactersCenter(convStart, ps.AlignX, chars, maxPos2, rangeStart, rangeEnd, scaleCenterOffs, ps.X, ps.Y, ps.Z);
					}
					if(scaleStart == 0) 
					{
						for (int i = end; i < maxPos; i++)
						{
							chars[i].Alpha = 0;
							chars[maxPos2-i].Alpha = 0;
						}
					}
					else if(scaleStart != 1)
					{
						ScaleCharactersCenter(ps.AlignX, chars,maxPos2,end,maxPos, scaleCenterOffs,vScaleStart);
					}

					dstText.Dynamic = true;
				}
				else if(ps.Direction == DirectionType.Random)
				{
					// Rebuilds the shuffled order only when it is missing or when the seed or
					// character count changed, so the order stays the same from frame to frame.
					// ShuffleArray also receives the previous array.
					if(shuffler == null || lastSeed != ps.RandomSeed || length != lastLength)
					{
						shuffler = ShuffleArray(length, ps.RandomSeed, shuffler);
						lastSeed = ps.RandomSeed;
						lastLength = length;
					}

					// Sweep positions index the shuffler here, so position i affects character
					// shuffler[i].
					if(scaleEnd == 0) 
					{
						for (int i = 0; i < rangeStart; i++)
							chars[shuffler[i]].Alpha = 0;
					}
					else if(scaleEnd != 1)
					{
						ScaleCharactersRandom(ps.AlignX, chars, 0,rangeStart, scaleCenterOffs, vScaleEnd);
					}

					if(range > 0)
					{
						if(rangeStart >= 0)
						{
							//set on start of decay
							float vConv = 	scaleEnd * (convStart - rangeStart) + 
								ConvRotationLinear(convStart, convStart, rangeStart + 1) * (1 - (convStart - rangeStart));

							scaleX = 1;
							scaleY = 1;
							scaleZ = 1;
							if(ps.X) scaleX = vConv;
							if(ps.Y) scaleY = vConv;
							if(ps.Z) scaleZ = vConv;

							ScaleCharactersRandom(ps.AlignX, chars,rangeStart,rangeStart+1, scaleCenterOffs, new Vector3(scaleX,scaleY,scaleZ));
						}
						if(end == rangeEnd)
						{
							float vConv = 
								ConvRotationLinear(convStart, rangeEnd - 1, floatPosition) * (1 - ((float)rangeEnd - floatPosition)) +
								scaleStart * ((float)rangeEnd - floatPosition);

							scaleX = 1;
							scaleY = 1;
							scaleZ = 1;
							if(ps.X) scaleX = vConv;
							if(ps.Y) scaleY = vConv;
							if(ps.Z) scaleZ = vConv;
							rangeEnd--;

							ScaleCharactersRandom(ps.AlignX, chars,rangeEnd,rangeEnd+1, scaleCenterOffs, new Vector3(scaleX,scaleY,scaleZ));
						}

						if(rangeStart < 0)
							rangeStart = 0;
						else
							rangeStart++;

						// Uses the same band bounds as the linear case, mapped through the
						// shuffler inside the helper.
						ConvoluteCharactersRandom(convStart, ps.AlignX, chars, rangeStart, rangeEnd, scaleCenterOffs, ps.X, ps.Y, ps.Z);
					}
					if(scaleStart == 0) 
					{
						for (int i = end; i < maxPos; i++)
							chars[shuffler[i]].Alpha = 0;
					}
					else if(scaleStart != 1)
					{
						ScaleCharactersRandom(ps.AlignX, chars,end,maxPos, scaleCenterOffs,vScaleStart);
					}

					dstText.Dynamic = true;
				}
			}
			// Remembered so the event logic can skip the frame on which Invert toggles.
			lastInvert = ps.Invert;
		}


		/// <summary>
		/// Scales characters start to end-1 by vScale about a pivot. Y and Z pivot opposite the
		/// offsets; on X the pivot is at half of WidthB for Center and at WidthB for Right. It
		/// returns without change when start or end lies past the array, and an empty range does
		/// nothing.
		/// </summary>
		private static void ScaleCharactersRL(VAlignmentX alignX, VChar[] chrs, int start, int end, Vector3 scaleCenterOffs, Vector3 vScale)
		{
			if(chrs == null || start >= chrs.Length || end > chrs.Length) return;

			// trans becomes translate-by-offset followed by scale, with its Y and Z translation
			// scaled too. translInv translates back on Y and Z only, so add scales about the point
			// opposite the offsets on those axes.
			Matrix trans = Matrix.Translation(scaleCenterOffs);
			Matrix translInv = trans;
			trans.M11 *= vScale.X;
			trans.M22 *= vScale.Y;
			trans.M42 *= vScale.Y;
			trans.M33 *= vScale.Z;
			trans.M43 *= vScale.Z;
			translInv.M42 = -translInv.M42;
			translInv.M43 = -translInv.M43;
			Matrix add = Matrix.Multiply(trans,translInv);

			// scaleOffs moves the X pivot. Adding WidthB/2 × (1 - sx) keeps the horizontal centre
			// fixed: width 10 at scale 0.5 shifts by 2.5, so x = 5 still maps to 5.
			float scaleOffs = (1 - vScale.X);

			if(alignX == VAlignmentX.Center)
			{
				for(int i = start; i < end; i++)
				{
					// M41 is overwritten for each character. add goes before the existing
					// Transformation, so scaling happens in the character's own space ahead of its
					// placement.
					add.M41 = chrs[i].WidthB / 2f * scaleOffs;
					chrs[i].Transformation = Matrix.Multiply(add,chrs[i].Transformation);
				}
			}
			else
				if(alignX == VAlignmentX.Right)
				{
					for(int i = start; i < end; i++)
					{
						add.M41 = chrs[i].WidthB * scaleOffs;
						chrs[i].Transformation = Matrix.Multiply(add,chrs[i].Transformation);
					}
				}
				else
				{
					// Left alignment adds no per-character shift; the X translation of add comes
					// from the offsets alone.
					for(int i = start; i < end; i++)
						chrs[i].Transformation = Matrix.Multiply(add,chrs[i].Transformation);
				}
		}

		/// <summary>
		/// Mirrored form of ScaleCharactersRL: each position i from start to end-2 is scaled
		/// together with last - i. The final position is scaled after the loop, and its mirror only
		/// when it is a different character. For length 5 (last 4, final position 2) the middle
		/// character is therefore scaled once.
		/// </summary>
		private static void ScaleCharactersCenter(VAlignmentX alignX, VChar[] chrs, int last, int start, int end, Vector3 scaleCenterOffs, Vector3 vScale)
		{
			if(chrs == null || start >= chrs.Length || end > chrs.Length) return;

			Matrix trans = Matrix.Translation(scaleCenterOffs);
			Matrix translInv = trans;
			trans.M11 *= vScale.X;
			trans.M22 *= vScale.Y;
			trans.M42 *= vScale.Y;
			trans.M33 *= vScale.Z;
			trans.M43 *= vScale.Z;
			translInv.M42 = -translInv.M42;
			translInv.M43 = -translInv.M43;

			Matrix add = Matrix.Multiply(trans,translInv);
			float scaleOffs = (1 - vScale.X);

			if(alignX == VAlignmentX.Center)
			{
				end--;
				for(int i = start; i < end; i++)
				{
					add.M41 = chrs[i].WidthB / 2f * scaleOffs;
					chrs[i].Transformation = Matrix.Multiply(add, chrs[i].Transformation);
					add.M41 = chrs[last - i].WidthB / 2f * scaleOffs;
					chrs[last - i].Transformation = Matrix.Multiply(add, chrs[last - i].Transformation);
				}

				// end >= 0 and start <= end guard an empty range after the decrement.
				if(end >= 0 && start <= end)
				{
					add.M41 = chrs[end].WidthB / 2f * scaleOffs;
					chrs[end].Transformation = Matrix.Multiply(add, chrs[end].Transformation);
					if((last - end) > end)
					{
						add.M41 = chrs[last - end].WidthB / 2f * scaleOffs;
						chrs[last - end].Transformation = Matrix.Multiply(add, chrs[last - end].Transformation);
					}
				}
			}
			else if(alignX == VAlignmentX.Right)
			{
				end--;
				for(int i = start; i < end; i++)
				{
					add.M41 = chrs[i].WidthB * scaleOffs;
					chrs[i].Transformation = Matrix.Multiply(add, chrs[i].Transformation);
					add.M41 = chrs[last - i].WidthB * scaleOffs;
					chrs[last - i].Transformation = Matrix.Multiply(add, chrs[last - i].Transformation);
				}

				if(end >= 0 && start <= end)
				{
					add.M41 = chrs[end].WidthB * scaleOffs;
					chrs[end].Transformation = Matrix.Multiply(add, chrs[end].Transformation);
					if((last - end) > end)
					{
						add.M41 = chrs[last - end].WidthB * scaleOffs;
						chrs[last - end].Transformation = Matrix.Multiply(add, chrs[last - end].Transformation);
					}
				}
			}
			else
			{
				end--;
				for(int i = start; i < end; i++)
				{
					chrs[i].Transformation = Matrix.Multiply(add,chrs[i].Transformation);
					chrs[last - i].Transformation = Matrix.Multiply(add,chrs[last - i].Transformation);
				}
				if(end >= 0 && start <= end)
				{
					chrs[end].Transformation = Matrix.Multiply(add,chrs[end].Transformation);
					if((last -end) > end)
					{
						chrs[last - end].Transformation = Matrix.Multiply(add,chrs[last - end].Transformation);
					}
				}
			}
		}

		/// <summary>
		/// Same as ScaleCharactersRL but positions are mapped through the shuffler. It returns
		/// early when no shuffle order has been built.
		/// </summary>
		private void ScaleCharactersRandom(VAlignmentX alignX, VChar[] chrs, int start, int end, Vector3 scaleCenterOffs, Vector3 vScale)
		{
			if(chrs == null || start >= chrs.Length || end > chrs.Length || shuffler == null) return;

			Matrix trans = Matrix.Translation(scaleCenterOffs);
			Matrix translInv = trans;
			trans.M11 *= vScale.X;
			trans.M22 *= vScale.Y;
			trans.M42 *= vScale.Y;
			trans.M33 *= vScale.Z;
			trans.M43 *= vScale.Z;
			translInv.M42 = -translInv.M42;
			translInv.M43 = -translInv.M43;
			Matrix add = Matrix.Multiply(trans,translInv);

			float scaleOffs = (1 - vScale.X);

			int key = 0;
			if(alignX == VAlignmentX.Center)
			{
				for(int i = start; i < end; i++)
				{
					key = shuffler[i];
					add.M41 = chrs[key].WidthB / 2f * scaleOffs;
					chrs[key].Transformation = Matrix.Multiply(add,chrs[key].Transformation);
				}
			}
			else
				if(alignX == VAlignmentX.Right)
				{

					for(int i = start; i < end; i++)
					{
						key = shuffler[i];
						add.M41 = chrs[key].WidthB * scaleOffs;
						chrs[key].Transformation = Matrix.Multiply(add,chrs[key].Transformation);
					}
				}
				else
				{
					for(int i = start; i < end; i++)
						chrs[shuffler[i]].Transformation = Matrix.Multiply(add,chrs[shuffler[i]].Transformation);
				}
		}

		/// <summary>
		/// Scales each interior band character by ConvRotationLinear over its span i to i+1. Values
		/// therefore move linearly from the end scale near convStart to the start scale near the
		/// front. Pivots match ScaleCharactersRL.
		/// </summary>
		private void ConvoluteCharactersRL(float convStart, VAlignmentX alignX, VChar[] chrs, int start, int end, Vector3 scaleCenterOffs, bool x, bool y, bool z)
		{
			if(chrs == null || start >= chrs.Length || end > chrs.Length) return;

			Matrix trans = Matrix.Translation(scaleCenterOffs);
			Matrix scale;
			Matrix toScaling = MatrixEx.Identity;

			float convValue;
			if(alignX == VAlignmentX.Center)
			{
				for(int i = start; i < end; i++)
				{
					convValue = ConvRotationLinear(convStart, i, i+1);
					// toScaling is reused, so all three diagonal entries go back to 1 before the
					// enabled axes take the band value.
					toScaling.M11 = toScaling.M22 = toScaling.M33 = 1;
					if(x) toScaling.M11 = convValue;
					if(y) toScaling.M22 = convValue;
					if(z) toScaling.M33 = convValue;

					// trans puts the X pivot (half width here) at the origin. Multiplying by
					// toScaling and then subtracting trans's translation gives v → (v + t)S - t, a
					// scale about -t.
					trans.M41 = -chrs[i].WidthB / 2f;
					scale = Matrix.Multiply(trans,toScaling);

					scale.M41 -= trans.M41;
					scale.M42 -= trans.M42;
					scale.M43 -= trans.M43;

					chrs[i].Transformation = Matrix.Multiply(scale,chrs[i].Transformation);
				}
			}
			else if(alignX == VAlignmentX.Right)
			{
				for(int i = start; i < end; i++)
				{
					// Same as Center with the pivot at the full WidthB.
					convValue = ConvRotationLinear(convStart, i, i+1);

					toScaling.M11 = toScaling.M22 = toScaling.M33 = 1;
					if(x) toScaling.M11 = convValue;
					if(y) toScaling.M22 = convValue;
					if(z) toScaling.M33 = convValue;

					trans.M41 = -chrs[i].WidthB;

					scale = Matrix.Multiply(trans,toScaling);
					scale.M41 -= trans.M41;
					scale.M42 -= trans.M42;
					scale.M43 -= trans.M43;
					chrs[i].Transformation = Matrix.Multiply(scale,chrs[i].Transformation);
				}
			}
			else
			{
				for(int i = start; i < end; i++)
				{
					convValue = ConvRotationLinear(convStart, i, i+1);
					toScaling.M11 = toScaling.M22 = toScaling.M33 = 1;
					if(x) toScaling.M11 = convValue;
					if(y) toScaling.M22 = convValue;
					if(z) toScaling.M33 = convValue;

					// Left alignment subtracts only the Y and Z translation, leaving the X part as
					// the offsets and scale produce it.
					scale = Matrix.Multiply(trans,toScaling);

					scale.M42 -= trans.M42;
					scale.M43 -= trans.M43;
					chrs[i].Transformation = Matrix.Multiply(scale,chrs[i].Transformation);
				}
			}
		}

		/// <summary>
		/// Mirrored form of ConvoluteCharactersRL. Each position is applied to i and last - i, and
		/// the final position is handled after the loop so a middle character is not scaled twice.
		/// </summary>
		private void ConvoluteCharactersCenter(float convStart, VAlignmentX alignX, VChar[] chrs, int last, int start, int end, Vector3 scaleCenterOffs, bool x, bool y, bool z)
		{
			if(chrs == null || start >= chrs.Length || end > chrs.Length) return;

			Matrix trans = Matrix.Translation(scaleCenterOffs);
			Matrix scale;
			Matrix toScaling = MatrixEx.Identity;

			float convValue;
			if(alignX == VAlignmentX.Center)
			{
				end--;
				for(int i = start; i < end; i++)
				{
					convValue = ConvRotationLinear(convStart, i, i+1);
					toScaling.M11 = toScaling.M22 = toScaling.M33 = 1;
					if(x) toScaling.M11 = convValue;
					if(y) toScaling.M22 = convValue;
					if(z) toScaling.M33 = convValue;

					trans.M41 = -chrs[i].WidthB / 2f;
					scale = Matrix.Multiply(trans,toScaling);

					scale.M41 -= trans.M41;
					scale.M42 -= trans.M42;
					scale.M43 -= trans.M43;

					chrs[i].Transformation = Matrix.Multiply(scale,chrs[i].Transformation);

					trans.M41 = -chrs[last - i].WidthB / 2f;
					scale = Matrix.Multiply(trans,toScaling);

					scale.M41 -= trans.M41;
					scale.M42 -= trans.M42;
					scale.M43 -= trans.M43;

					chrs[last - i].Transformation = Matrix.Multiply(scale,chrs[last - i].Transformation);
				}
				// The same guard as ScaleCharactersCenter, for the final position and its possible
				// mirror.
				if(end >= 0 && start <= end)
				{
					convValue = ConvRotationLinear(convStart, end, end + 1);
					toScaling.M11 = toScaling.M22 = toScaling.M33 = 1;
					if(x) toScaling.M11 = convValue;
					if(y) toScaling.M22 = convValue;
					if(z) toScaling.M33 = convValue;

					trans.M41 = -chrs[end].WidthB / 2f;
					scale = Matrix.Multiply(trans,toScaling);

					scale.M41 -= trans.M41;
					scale.M42 -= trans.M42;
					scale.M43 -= trans.M43;

					chrs[end].Transformation = Matrix.Multiply(scale,chrs[end].Transformation);
					if((last - end) > end)
					{
						trans.M41 = -chrs[last - end].WidthB / 2f;
						scale = Matrix.Multiply(trans,toScaling);

						scale.M41 -= trans.M41;
						scale.M42 -= trans.M42;
						scale.M43 -= trans.M43;

						chrs[last - end].Transformation = Matrix.Multiply(scale,chrs[last - end].Transformation);
					}
				}
			}
			else if(alignX == VAlignmentX.Right)
			{
				end--;
				for(int i = start; i < end; i++)
				{
					convValue = ConvRotationLinear(convStart, i, i+1);

					toScaling.M11 = toScaling.M22 = toScaling.M33 = 1;
					if(x) toScaling.M11 = convValue;
					if(y) toScaling.M22 = convValue;
					if(z) toScaling.M33 = convValue;

					trans.M41 = -chrs[i].WidthB;

					scale = Matrix.Multiply(trans,toScaling);
					scale.M41 -= trans.M41;
					scale.M42 -= trans.M42;
					scale.M43 -= trans.M43;
					chrs[i].Transformation = Matrix.Multiply(scale,chrs[i].Transformation);

					trans.M41 = -chrs[last - i].WidthB;

					scale = Matrix.Multiply(trans,toScaling);
					scale.M41 -= trans.M41;
					scale.M42 -= trans.M42;
					scale.M43 -= trans.M43;
					chrs[last - i].Transformation = Matrix.Multiply(scale,chrs[last - i].Transformation);
				}
				if(end >= 0 && start <= end)
				{
					convValue = ConvRotationLinear(convStart, end, end + 1);

					toScaling.M11 = toScaling.M22 = toScaling.M33 = 1;
					if(x) toScaling.M11 = convValue;
					if(y) toScaling.M22 = convValue;
					if(z) toScaling.M33 = convValue;

					trans.M41 = -chrs[end].WidthB;

					scale = Matrix.Multiply(trans,toScaling);
					scale.M41 -= trans.M41;
					scale.M42 -= trans.M42;
					scale.M43 -= trans.M43;
					chrs[end].Transformation = Matrix.Multiply(scale,chrs[end].Transformation);

					if((last - end) > end)
					{
						trans.M41 = -chrs[last - end].WidthB;

						scale = Matrix.Multiply(trans,toScaling);
						scale.M41 -= trans.M41;
						scale.M42 -= trans.M42;
						scale.M43 -= trans.M43;
						chrs[last - end].Transformation = Matrix.Multiply(scale,chrs[last - end].Transformation);
					}
				}
			}
			else
			{
				end--;
				for(int i = start; i < end; i++)
				{
					convValue = ConvRotationLinear(convStart, i, i+1);
					toScaling.M11 = toScaling.M22 = toScaling.M33 = 1;
					if(x) toScaling.M11 = convValue;
					if(y) toScaling.M22 = convValue;
					if(z) toScaling.M33 = convValue;

					scale = Matrix.Multiply(trans,toScaling);

					scale.M42 -= trans.M42;
					scale.M43 -= trans.M43;
					chrs[i].Transformation = Matrix.Multiply(scale,chrs[i].Transformation);
					chrs[last - i].Transformation = Matrix.Multiply(scale,chrs[last - i].Transformation);
				}
				if(end >= 0 && start <= end)
				{
					convValue = ConvRotationLinear(convStart, end, end + 1);
					toScaling.M11 = toScaling.M22 = toScaling.M33 = 1;
					if(x) toScaling.M11 = convValue;
					if(y) toScaling.M22 = convValue;
					if(z) toScaling.M33 = convValue;

					scale = Matrix.Multiply(trans,toScaling);

					scale.M42 -= trans.M42;
					scale.M43 -= trans.M43;
					chrs[end].Transformation = Matrix.Multiply(scale,chrs[end].Transformation);
					if((last - end) > end)
						chrs[last - end].Transformation = Matrix.Multiply(scale,chrs[last - end].Transformation);
				}
			}
		}

		/// <summary>
		/// Shuffled form of ConvoluteCharactersRL. ConvRotationLinear is evaluated on the sweep
		/// position i, while the matrix goes to character shuffler[i]. It returns early without a
		/// shuffle order.
		/// </summary>
		private void ConvoluteCharactersRandom(float convStart, VAlignmentX alignX, VChar[] chrs, int start, int end, Vector3 scaleCenterOffs, bool x, bool y, bool z)
		{
			if(chrs == null || start >= chrs.Length || end > chrs.Length || shuffler == null) return;

			Matrix trans = Matrix.Translation(scaleCenterOffs);
			Matrix scale;
			Matrix toScaling = MatrixEx.Identity;

			int key = 0;

			float convValue;
			if(alignX == VAlignmentX.Center)
			{
				for(int i = start; i < end; i++)
				{
					convValue = ConvRotationLinear(convStart, i, i+1);
					toScaling.M11 = toScaling.M22 = toScaling.M33 = 1;
					if(x) toScaling.M11 = convValue;
					if(y) toScaling.M22 = convValue;
					if(z) toScaling.M33 = convValue;

					key = shuffler[i];
					trans.M41 = -chrs[key].WidthB / 2f;
					scale = Matrix.Multiply(trans,toScaling);

					scale.M41 -= trans.M41;
					scale.M42 -= trans.M42;
					scale.M43 -= trans.M43;

					chrs[key].Transformation = Matrix.Multiply(scale,chrs[key].Transformation);
				}
			}
			else if(alignX == VAlignmentX.Right)
			{
				for(int i = start; i < end; i++)
				{
					convValue = ConvRotationLinear(convStart, i, i+1);

					toScaling.M11 = toScaling.M22 = toScaling.M33 = 1;
					if(x) toScaling.M11 = convValue;
					if(y) toScaling.M22 = convValue;
					if(z) toScaling.M33 = convValue;

					key = shuffler[i];
					trans.M41 = -chrs[key].WidthB;

					scale = Matrix.Multiply(trans,toScaling);
					scale.M41 -= trans.M41;
					scale.M42 -= trans.M42;
					scale.M43 -= trans.M43;
					chrs[key].Transformation = Matrix.Multiply(scale,chrs[key].Transformation);
				}
			}
			else
			{
				for(int i = start; i < end; i++)
				{
					convValue = ConvRotationLinear(convStart, i, i+1);
					toScaling.M11 = toScaling.M22 = toScaling.M33 = 1;
					if(x) toScaling.M11 = convValue;
					if(y) toScaling.M22 = convValue;
					if(z) toScaling.M33 = convValue;

					scale = Matrix.Multiply(trans,toScaling);

					scale.M42 -= trans.M42;
					scale.M43 -= trans.M43;
					chrs[shuffler[i]].Transformation = Matrix.Multiply(scale,chrs[shuffler[i]].Transformation);
				}
			}
		}

		//Linear inter-/extrapolation of convolution function.
		//Returns the interpolated out-value belonging to the victim value.
		private float ConvRotationLinear(float rangeStart, float segmStart, float segmEnd)
		{	
			// Callers pass convStart as rangeStart, so the shift puts the band's trailing edge at
			// 0. There the line gradient × t + scaleEnd gives the end scale; at t = range it gives
			// scaleStart.
			segmStart -= rangeStart;
			segmEnd -= rangeStart;

			if(range != 0)
			{
				// Averaging the line at both ends of the span gives its value at the span
				// midpoint: span 0.5 to 1.5 with gradient -0.5 and end 1 yields (0.75 + 0.25) / 2
				// = 0.5.
				return ((gradient * segmStart + (scaleEnd))+(gradient * segmEnd + (scaleEnd))) / 2;
			}
			return 0;
		}

		/// <summary>
		/// Permutation of positions for the Random direction, cached together with the seed and
		/// length it was built from.
		/// </summary>
		private int[] shuffler;
		/// <summary>
		/// Per-call copies of the band width and scales, possibly swapped by Invert or direction,
		/// read by ConvRotationLinear.
		/// </summary>
		private int range;
		private float scaleStart;
		private float scaleEnd;
		/// <summary>
		/// Band slope, set in GenerateResource2 only when range is non-zero.
		/// </summary>
		private float gradient;
		/// <summary>
		/// Initial values that make the first Random frame build a shuffle order.
		/// </summary>
		private int lastSeed = -2;
		private int lastLength = -1;

		/// <summary>
		/// Event state carried between frames; both flags start false.
		/// </summary>
		private bool lastInvert = false;
		private bool enableOutEvent = false;
		private bool enableInEvent = false;

		public override string[] GetSortedCats()
		{
			return SORTED;
		}


		/// <summary>
		/// Parameter snapshot handed from GetParameterSet to GenerateResource2. Equality covers
		/// every field plus the referenced text resource.
		/// </summary>
		struct PS : IResourcePSName
		{
			public VResourceRef<VResText> SourceText;
			public bool Active;
			public float Progress;
			public ProgressType ProgressMode;
			public DirectionType Direction;
			public int Range;
			public int  RandomSeed;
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
				if(!(obj is PS)) return false;
				PS o = (PS)obj;
				// The resource references must match first. Then the resources themselves are
				// compared when the other side has one; a null resource on the other side counts
				// as equal.
				if (!SourceText.Equals(o.SourceText)) return false;

				bool eq = false;
				if (o.SourceText.Resource != null)
				{
					eq = o.SourceText.Resource.Equals(SourceText.Resource);
				}
				else
				{
					eq = true;
				}

				return 
					eq &&
					o.Active           == Active         &&
					o.Progress         == Progress       &&
					o.ProgressMode     == ProgressMode   &&
					o.Direction        == Direction      &&
					o.Range            == Range          &&
					o.RandomSeed          == RandomSeed     &&
					o.Speed            == Speed          &&
					o.Invert           == Invert         &&
					o.ScalingStart     == ScalingStart   &&
					o.ScalingEnd       == ScalingEnd   &&
					o.X                == X              &&
					o.Y                == Y              &&
					o.Z                == Z              &&
					o.AlignX           == AlignX         &&
					o.AlignY           == AlignY         &&
					o.AlignZ           == AlignZ;
			}


			/// <summary>
			/// Mixes the reference hash, its Generation times 100, and progress and speed scaled by
			/// 1000 and 10000 and truncated to int; the other fields do not enter the hash.
			/// </summary>
			public override int GetHashCode()
			{
				int hash = SourceText.GetHashCode();
				return
					hash +
						SourceText.Generation * 100 +
					(int)(Progress * 1000 + Speed * 10000);
			}


			public PS(
				bool Active,
				VResText SourceText         ,
				float Progress              ,
				ProgressType ProgressMode   ,
				DirectionType Direction     ,
				int Range               ,
				int RandomSeed              ,
				float Speed           ,
				bool Invert             ,
				float ScalingStart           ,
				float ScalingEnd           ,
				bool X                  ,
				bool Y                  ,
				bool Z                  ,
				VAlignmentX AlignX               ,
				VCharAlignmentY AlignY            ,
				VAlignmentZ AlignZ              )
			{
				this.Active        = Active        ;
				// Only the text is wrapped in a new VResourceRef; every other argument is stored
				// as given.
				this.SourceText    = new VResourceRef<VResText>(SourceText)     ;
				this.Progress      = Progress      ;
				this.ProgressMode  = ProgressMode  ;
				this.Direction     = Direction     ;
				this.Range         = Range         ;
				this.RandomSeed       = RandomSeed    ;
				this.Speed         = Speed       ;
				this.Invert        = Invert        ;
				this.ScalingStart  = ScalingStart  ;
				this.ScalingEnd    = ScalingEnd    ;
				this.X             = X             ;
				this.Y             = Y             ;
				this.Z             = Z             ;
				this.AlignX        = AlignX        ;
				this.AlignY        = AlignY        ;
				this.AlignZ        = AlignZ        ;
			}
			/// <summary>
			/// Fixed display name, independent of the parameter values.
			/// </summary>
			public string GetResourcePSName()
			{
				return string.Format("Text Effect Scale", new object[0]);
			}
		}
	}
}
