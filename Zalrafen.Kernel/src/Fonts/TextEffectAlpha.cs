/*
 * Fades text in or out character by character, with a moving front followed by a linear alpha
 * ramp. GetParameterSet turns the AlphaStart and AlphaEnd percentages and the inherited progress,
 * direction, range, seed, speed and invert values into a PS value. GenerateResource2 then receives
 * that value and multiplies the alpha of the destination text's characters. GenerateResource2
 * first writes the ramp state in the range, alphaLow, alphaHi and gradient fields, which
 * ConvAlphaLinear then reads. The effect-in and effect-out events fire once each time the
 * animation reaches an end after having been between the ends.
 */
using System;
using System.ComponentModel;
using System.Data.Common;
using System.Runtime.Serialization;
using Zalrafen.Fonts;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.MetaData;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel.Design;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Contexts;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels.Tcp;
using Zalrafen.Kernel.Remoting;
using System.Runtime.InteropServices.ComTypes;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Runtime.CompilerServices;



namespace Zalrafen.Fonts
{
    using Nodes = Zalrafen.Kernel.MetaData.Nodes;
    /// <summary>
    /// Adds two persisted alpha settings to the dissolve base, plus per-instance ramp state and
    /// event flags that carry over between GenerateResource2 calls.
    /// </summary>
    [MetaData]
    public class TextEffectAlpha : TextDissolveFXBase
    {
        /// <summary>
        /// Category names handed out by GetSortedCats; the same static array is returned on every
        /// call.
        /// </summary>
        [Localizable(false)] static string[] SORTED = new string[] { "Progress", "Effect", "Alpha", "Text", };
        protected override string EffectName { get { return Nodes.TextEffectAlpha_ResName; } }
        protected VSingle _AlphaStart;
        protected VSingle _AlphaEnd;
        /// <summary>
        /// Maps each step position to a character index for the Random direction; it is rebuilt
        /// only when the seed or character count changes.
        /// </summary>
        int[] shuffler ;
        /// <summary>
        /// Ramp width in characters and the alphas at its two ends, copied from PS by
        /// GenerateResource2 so that ConvAlphaLinear can read them.
        /// </summary>
        int range;
        float alphaLow;
        float alphaHi;
        /// <summary>
        /// Alpha change per character across the ramp, (alphaLow - alphaHi) / range; it is only
        /// recomputed when range is nonzero.
        /// </summary>
        float gradient;
        /// <summary>
        /// Sentinel values that match no real seed or length, so the shuffler is built on first use
        /// and again after deserialization.
        /// </summary>
        int lastSeed = -2;
        int lastLength = -1;
        bool lastInvert = false;
        /// <summary>
        /// Both start false, so neither event fires until a frame has been rendered between the two
        /// ends; reaching one end disarms that end's event and arms the other.
        /// </summary>
        bool enableOutEvent = false;
        bool enableInEvent = false;
        public TextEffectAlpha(VSite site, string name)
            : base(site, name)
        {
            // Defaults are percentages, 0 for the start and 100 for the end; GetParameterSet
            // divides them by 100.
            _AlphaStart = new VSingle(BGroup.A, this, 0.0f);
            _AlphaEnd = new VSingle(BGroup.A, this, 100.0f);
        }
        /// <summary>
        /// Writes version 1 after the base data; Deserialize must read the two alpha values back in
        /// the same order.
        /// </summary>
        protected override void Serialize(ISerializer serializer, global::System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_AlphaStart);
            serializer.Write(_AlphaEnd);
        }
        protected override void Deserialize(IDeserializer deserializer, global::System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _AlphaStart = (VSingle)deserializer.ReadObject();
            _AlphaEnd = (VSingle)deserializer.ReadObject();
            // Resets the cache keys so the next Random-direction render rebuilds the shuffler.
            lastSeed = -2;
            lastLength = -1;
        }
        [DefaultValue(0.0f), VCategory("Alpha"), MinMax(0.0f, 100.0f, 1.0f), Sort(1)]
        public float AlphaStart
        {
            get { return _AlphaStart.Value; }
            set { _AlphaStart.SetValue(value); }
        }
        [DefaultValue(100f), VCategory("Alpha"), MinMax(0.0f, 100.0f, 1.0f), Sort(2)]
        public float AlphaEnd
        {
            get { return _AlphaEnd.Value; }
            set { _AlphaEnd.SetValue(value); }
        }
        /// <summary>
        /// Snapshots the current property values into an immutable PS, clamping negatives so the
        /// renderer never sees them.
        /// </summary>
        protected override ValueType GetParameterSet()
        {
            // Converts the percentage to a 0..1 multiplier, so AlphaEnd 100 becomes 1 and 50
            // becomes 0.5.
            float alphaEnd = (_AlphaEnd.Value / 100f);
            if (alphaEnd < 0)
            {
                alphaEnd = 0;
            }
            else if (alphaEnd > 100)
            {
                alphaEnd = 100;
            }

            float alphaStart = (_AlphaStart.Value / 100f);
            if (alphaStart < 0)
            {
                alphaStart = 0;
            }
            else if (alphaStart > 100)
            {
                alphaStart = 100;
            }
            // Progress is only capped at 100 in mode 0; in the other mode it can grow without
            // bound, and GenerateResource2 compares it against vcharCount / Speed instead.
            float progress = _Progress.Value;
            if (progress < 0) progress = 0;
            if (_ProgressMode.Value==0  && progress > 100) progress = 100;
            int range = _Range.Value;
            if (range < 0) range = 0;
            float speed = _Speed.Value;
            if (speed < 0) speed = 0;
            // PS takes AlphaEnd before AlphaStart, matching the order of its constructor
            // parameters.
            return new PS(_Active.Value, (VResText)_TextSource.Value,
                    progress, (ProgressType)_ProgressMode.Value, (DirectionType)_Direction.Value, range, _RandomSeed.Value, speed, _Invert.Value,
                    alphaEnd, alphaStart);
        }

        /// <summary>
        /// Applies one frame of the effect by multiplying existing character and text alphas rather
        /// than setting them, so earlier effects on dstText are kept.
        /// </summary>
        protected override void GenerateResource2(Zalrafen.Kernel.Gfx.VResourceManager manager, VText srcText, VText dstText, ValueType ps_vt)
        {
            PS ps = (PS)ps_vt;
            if (!ps.Active)
            {
                return;
            }
            VChar[] vchar = dstText.VChars;
            int vcharCount = dstText.VCharCount;
            float progress = ps.Progress;
            // In Absolute mode maxSpeed is the progress at which the front has crossed all
            // characters; for example, 20 characters at speed 4 gives 5.
            float maxSpeed = 1;
            if (ps.Speed != 0)
                maxSpeed =  vcharCount / ps.Speed;
            range = ps.Range;
            alphaLow = ps.AlphaStart;
            alphaHi = ps.AlphaEnd;
            // Inverting swaps the end alphas and mirrors progress, so the same forward sweep plays
            // backwards.
            if (ps.Invert)
            {
                alphaLow = ps.AlphaEnd;
                alphaHi = ps.AlphaStart;
                if (ps.ProgressMode == ProgressType.Relative)
                {
                    progress = 100 - progress;
                }
                else if (ps.ProgressMode == ProgressType.Absolute)
                {
                    progress = maxSpeed - progress;
                    if (progress < 0)
                    {
                        progress = 0;
                    }
                }
            }
            // At the start end the whole text takes alphaLow; a zero alpha hides the text outright
            // instead of multiplying each character.
            if (progress <= 0 || (ps.ProgressMode == ProgressType.Absolute && ps.Speed <=0) ) 
            {
                if (alphaLow == 0)
                {
                    dstText.IsVisible = false;
                    dstText.TextAlpha = 0;
                }
                else
                {
                    dstText.TextAlpha *= alphaLow;
                }
                // The event is skipped on the frame where Invert has just changed, so toggling
                // Invert alone does not fire it.
                if (this.lastInvert == ps.Invert)
                {
                    if (ps.Invert)
                    {
                        if (enableInEvent)
                        {
                            enableInEvent = false;
                            enableOutEvent = true;
                            _EffectIn.EnqueueFire(EventArgs.Empty);
                        }
                    }
                    else
                    {
                        if (enableOutEvent)
                        {
                            enableOutEvent = false;
                            enableInEvent = true;
                            _EffectOut.EnqueueFire(EventArgs.Empty);
                        }
                    }

                }
                this.lastInvert = ps.Invert;
                return;
            }
            else if ((ps.ProgressMode == ProgressType.Relative && progress >= 100) || (ps.ProgressMode == ProgressType.Absolute && progress >= maxSpeed ))
            {
                // At the finishing end the whole text takes alphaHi, and the mirrored pair of
                // events from the start case applies.
                if (alphaHi == 0)
                {
                    dstText.IsVisible = false;
                    dstText.TextAlpha = 0;
                }
                else
                {
                    dstText.TextAlpha *= alphaHi;
                }
                if (this.lastInvert == ps.Invert)
                {
                    if (ps.Invert)
                    {
                        if (enableOutEvent)
                        {
                            enableOutEvent = false;
                            enableInEvent = true;
                            _EffectOut.EnqueueFire(EventArgs.Empty);
                        }
                    }
                    else
                    {
                        if (enableInEvent)
                        {
                            enableInEvent = false;
                            enableOutEvent = true;
                            _EffectIn.EnqueueFire(EventArgs.Empty);
                        }
                    }
                }
                this.lastInvert = ps.Invert;
                return;
            }
            // Being between the ends re-arms both events, so the next arrival at either end fires
            // exactly once.
            enableInEvent = true;
            enableOutEvent = true;
            // Reversed travel, allowing for right-to-left text, is done by swapping the alphas and
            // mirroring progress, so the loops below always run from index 0 upward.
            if ((!srcText.IsRTL && ps.Direction == DirectionType.FarToNear) ||
                 (srcText.IsRTL && ps.Direction == DirectionType.NearToFar))
            {
                float tmp = alphaLow;
                alphaLow = alphaHi;
                alphaHi = tmp;
                if (ps.ProgressMode == ProgressType.Relative)
                {
                    progress = 100 - progress;
                }
                else if (ps.ProgressMode == ProgressType.Absolute)
                {
                    progress = maxSpeed - progress;
                    if (progress < 0)
                    {
                        progress = 0;
                    }
                }
            }
            int charCount = 0;
            int charCountHalf = 0;
            // Center sweeps only the first half, rounded up, and mirrors each index i to
            // charCountHalf - i, the last index minus i; with 5 characters charCount is 3 and
            // index 2 is its own mirror.
            if (ps.Direction == DirectionType.Center)
            {
                charCount = vcharCount >> 1;
                charCountHalf = vcharCount - 1;
                if ((vcharCount & 1) != 0)
                    charCount++;
            }
            else
            {
                charCount = vcharCount;
            }

            float endOfRange = 0;  // float so we dont need a new extra variable with the double work
            if (ps.ProgressMode == ProgressType.Relative)
            {
                // The front travels charCount + range so that the tail of the ramp also leaves the
                // last character at 100 percent; for example, 10 characters, range 4 and progress
                // 50 give endOfRange 7 and interpolEnd 3.
                endOfRange = (charCount + range) * progress / 100f;
            }
            else if (ps.ProgressMode == ProgressType.Absolute)
            {
                if (progress < maxSpeed) 
                {
                endOfRange = (charCount + range) * progress / maxSpeed;
                }
                else
                {
                    endOfRange = charCount + range;
                }
            }
 
            // Calculate end and begin of the Interpolation.
            float interpolEnd = endOfRange - range;

            int iterateEnd;
            int iterateStart; //involve negative value because of the for-loop.
            // With a whole-number front the ramp covers exactly range characters; a fractional
            // front touches one extra partial character, for example endOfRange 7.5 with range 4
            // gives iterateEnd 8 and iterateStart 3.
            if ((endOfRange - (int)endOfRange) == 0 || range == 0)
            {
                // no interpolation or  the character would  be multiplied after resettung the alpha, therefor set it end and startindex equals.
                iterateEnd = (int)endOfRange;
                iterateStart = iterateEnd - range;
            }
            else
            {
                iterateEnd = (int)endOfRange + 1;
                iterateStart = iterateEnd -( range+1); // +1 for the interpolation.  
            }

            // Calculated maxium i - prevent writing behind arraylength
            int maxSettableChar = iterateEnd;
            // maxSettableChar keeps the unclamped end, so when the front is past the text the
            // trailing partial character is skipped and the final alphaLow loop runs zero times.
            if (iterateEnd > charCount)
            {
                iterateEnd = charCount;
            }
            // With range 0 there is no ramp, only a hard edge: characters before the front get
            // alphaHi and those from it on get alphaLow.
            if (range != 0)
            {
                gradient = (alphaLow - alphaHi) / (float)range;
            }
            if (ps.Direction == DirectionType.NearToFar || ps.Direction == DirectionType.FarToNear)
            {
                // Multiplying by 1 changes nothing, so the fully passed characters are skipped in
                // that case.
                if (alphaHi != 1)
                {
                    for (int i = 0; i < iterateStart; i++)
                    {
                        vchar[i].Alpha *= alphaHi;
                    }
                }
                if (range > 0)
                {
                    // The first ramp character blends alphaHi for the part before interpolEnd with
                    // the ramp average for the rest; in the 7.5 example it is 0.5 times alphaHi
                    // plus 0.5 times the average over 3.5 to 4.
                    if (iterateStart >= 0 && iterateStart < vcharCount)
                    {
                        float conv = alphaHi * (interpolEnd - iterateStart) + ConvAlphaLinear(interpolEnd, interpolEnd, iterateStart + 1) * (1 - (interpolEnd - iterateStart));
                        vchar[iterateStart].Alpha *= conv;
                    }
                    // The last ramp character blends the ramp average up to the front with
                    // alphaLow beyond it; in the 7.5 example character 7 gets half of each. It is
                    // skipped when the front lies beyond the text.
                    if (maxSettableChar == iterateEnd)
                    {
                        float conv = ConvAlphaLinear(interpolEnd, iterateEnd - 1f, endOfRange) * (1 - (iterateEnd - endOfRange)) + alphaLow * (iterateEnd - endOfRange);   
                        iterateEnd--;
                        vchar[iterateEnd].Alpha *= conv;
                    }
                    // A negative start means the ramp has not fully entered the text yet, so the
                    // loop begins at 0; otherwise it begins after the partial character that was
                    // already handled.
                    iterateStart = iterateStart < 0 ? 0 : iterateStart + 1;
                    for (int i = iterateStart; i < iterateEnd; i++)
                    {
                        vchar[i].Alpha *= ConvAlphaLinear(interpolEnd,i,i+1);
                    }
                }
                // Characters the front has not reached yet take alphaLow.
                for (int i = maxSettableChar; i < charCount; i++)
                {
                    vchar[i].Alpha *= alphaLow;
                }
               dstText.Dynamic = true;
            }
            else if (ps.Direction == DirectionType.Center)
            {
                if (alphaHi != 1)
                {
                    for (int i = 0; i < iterateStart; i++)
                    {
                        vchar[i].Alpha *= alphaHi;
                        // The mirror check stops the middle character of an odd-length text from
                        // being multiplied twice.
                        if (charCountHalf - i != i) vchar[charCountHalf - i].Alpha *= alphaHi;
                    }
                }
                if (range > 0)
                {
                    if (iterateStart >= 0)
                    {
                        float conv = alphaHi * (interpolEnd - iterateStart) + ConvAlphaLinear(interpolEnd, interpolEnd, iterateStart + 1) * (1 - (interpolEnd - iterateStart));
                        vchar[iterateStart].Alpha *= conv;
                        if (charCountHalf - iterateStart != iterateStart) vchar[charCountHalf - iterateStart].Alpha *= conv;
                    }
                    if (maxSettableChar == iterateEnd)
                    {
                        float conv = ConvAlphaLinear(interpolEnd, iterateEnd - 1f, endOfRange) * (1 - (iterateEnd - endOfRange)) + alphaLow * (iterateEnd - endOfRange);
                        iterateEnd--;
                        vchar[iterateEnd].Alpha *= conv;
                        if (charCountHalf - iterateEnd != iterateEnd) vchar[charCountHalf - iterateEnd].Alpha *= conv;
                    }
                    iterateStart = iterateStart < 0 ? 0 : iterateStart + 1;
                    for (int i = iterateStart; i < iterateEnd; i++)
                    {
                        float conv = ConvAlphaLinear(interpolEnd, i, i + 1);
                        vchar[i].Alpha *= conv;
                        if (charCountHalf - i != i) vchar[charCountHalf - i].Alpha *= conv;
                    }
                }
                for (int i = maxSettableChar; i < charCount; i++)
                {
                    vchar[i].Alpha *=  alphaLow;
                    if (charCountHalf - i != i) vchar[charCountHalf - i].Alpha *= alphaLow;
                }
                dstText.Dynamic = true;
            }
            else if (ps.Direction == DirectionType.Random)
            {
                // Reuses the cached shuffle while the seed and length are unchanged, so the random
                // order stays stable from frame to frame.
                if ((shuffler == null) || (this.lastSeed != ps.RandomSeed) || (vcharCount != this.lastLength))
                {
                    shuffler = ShuffleArray(vcharCount, ps.RandomSeed, shuffler);
                    this.lastSeed = ps.RandomSeed;
                    this.lastLength = vcharCount;
                }
                if (alphaHi != 1)
                {
                    for (int i = 0; i < iterateStart; i++)
                    {
                        vchar[shuffler[i]].Alpha *=  alphaHi;
                    }
                }
                if (range > 0)
                {
                    if (iterateStart >= 0 && iterateStart < vcharCount)
                    {
                        float conv = alphaHi * (interpolEnd - iterateStart) + ConvAlphaLinear(interpolEnd, interpolEnd, iterateStart + 1) * (1 - (interpolEnd - iterateStart));
                        vchar[shuffler[iterateStart]].Alpha *=  conv;
                    }
                    if (maxSettableChar == iterateEnd)
                    {
                        float conv = ConvAlphaLinear(interpolEnd, iterateEnd - 1f, endOfRange) * (1 - (iterateEnd - endOfRange)) + alphaLow * (iterateEnd - endOfRange);
                        iterateEnd--;
                        vchar[shuffler[iterateEnd]].Alpha  *=  conv;
                    }
                    iterateStart = iterateStart < 0 ? 0 : iterateStart + 1;
                    for (int i = iterateStart; i < iterateEnd; i++)
                    {
                        vchar[shuffler[i]].Alpha *=  ConvAlphaLinear(interpolEnd, i, i + 1);
                    }
                }
                for (int i = maxSettableChar; i < charCount; i++)
                {
                    vchar[shuffler[i]].Alpha *= alphaLow;
                }
                dstText.Dynamic = true;
            }
            this.lastInvert = ps.Invert;
        }
        /// <summary>
        /// Returns the mean ramp alpha over the segment, as the average of the linear ramp at its
        /// two ends; with alphaHi 1, alphaLow 0 and range 4 the gradient is -0.25, so the segment 3
        /// to 4 from ramp start 3 gives (1 + 0.75) / 2 = 0.875.
        /// </summary>
        float ConvAlphaLinear(float rangeStart, float segmStart, float segmEnd)
        {
            segmStart -= rangeStart;
            segmEnd -= rangeStart;
            // The ramp value at offset x is gradient * x + alphaHi, which runs from alphaHi at
            // offset 0 to alphaLow at offset range.
            float term = gradient * (segmStart) + alphaHi + gradient * (segmEnd) + alphaHi;
            if (range != 0)
                return (term / 2);
            return 1;
        }
        struct PS : IResourcePSName
        {
            public VResourceRef<VResText> SourceText;
            /// <summary>
            /// Two sets are equal when their text references match, the referenced resources
            /// compare equal whenever the other set has one, and every scalar field matches.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is PS)) return false;
                PS o = (PS)obj;
                if (!SourceText.Equals(o.SourceText)) return false;
                bool vrtest = false;
                if(o.SourceText.Resource!=null)
                {
                   vrtest = o.SourceText.Resource.Equals(SourceText.Resource);
                }
                else
                {
                    vrtest = true;
                }
                    return vrtest
                    && o.Active == this.Active
                    && o.Progress == this.Progress
                    && o.ProgressMode == this.ProgressMode
                    && o.Direction == this.Direction
                    && o.Range == this.Range
                    && o.RandomSeed == this.RandomSeed
                    && o.Speed == this.Speed
                    && o.Invert == this.Invert
                    && o.AlphaEnd == this.AlphaEnd
                    && o.AlphaStart == this.AlphaStart;
            }
            /// <summary>
            /// Mixes the text reference hash, its Generation scaled by 100, and progress and speed
            /// scaled before truncation to int, so small progress changes still alter the hash.
            /// </summary>
            public override int GetHashCode()
            {
                int hc = SourceText.GetHashCode();
                return hc +
                    SourceText.Generation * 100
                    + (int)(this.Progress * 1000 + this.Speed * 10000);
            }
            public bool Active;
            public float Progress;
            public ProgressType ProgressMode;
            public DirectionType Direction;
            public int Range;
            public int RandomSeed;
            public float Speed;
            public bool Invert;
            public float AlphaEnd;
            public float AlphaStart;
            /// <summary>
            /// Wraps the source text in a new VResourceRef; the remaining values are stored exactly
            /// as GetParameterSet clamped them.
            /// </summary>
            public PS(bool Active, VResText SourceText,
                float Progress, ProgressType ProgressMode, DirectionType Direction, int Range, int RandomSeed, float Speed, bool Invert, float AlphaEnd, float AlphaStart)
            {
                this.Active = Active;
                this.SourceText = new VResourceRef<VResText>(SourceText);
                this.Progress = Progress;
                this.ProgressMode = ProgressMode;
                this.Direction = Direction;
                this.Range = Range;
                this.RandomSeed = RandomSeed;
                this.Speed = Speed;
                this.Invert = Invert;
                this.AlphaEnd = AlphaEnd;
                this.AlphaStart = AlphaStart;
            }
            public string GetResourcePSName()
            {
                return string.Format("Text Effect Alpha");
            }
        }
        /// <summary>
        /// Supplies the category order used to group this effect's properties.
        /// </summary>
        public override string[] GetSortedCats()
        {
            return SORTED;
        }
    }
}
