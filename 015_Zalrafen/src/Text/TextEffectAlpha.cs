/*
 * Implements an alpha dissolve for text: a soft wave of alpha moves across the characters from
 * AlphaStart to AlphaEnd as Progress advances. GetParameterSet clamps the properties and packs
 * them, with the source text and its generation, into a PS value whose Equals compares every
 * field. GenerateResource2 unpacks such a value and multiplies each character's Alpha in the
 * destination text, or the whole TextAlpha when the effect sits fully at one end. The instance
 * fields range, alphaLow, alphaHi and gradient are set there before ConvAlphaLinear reads them.
 * Flags kept between calls make EffectIn and EffectOut fire once per arrival at each end.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel;

using Zalrafen.Fonts;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Math;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Text
{
  [Category("Text"),
  ClassIcon("Icons.TextFXAlpha.png", "Zalrafen.Nodes.Design"),
  VToolBoxItem("Alpha Effect", "Alpha", "Icons.TextFXAlpha.png", "Zalrafen.Nodes.Design", BaseItem = typeof(TextEffectBase), ParentItem = typeof(TextEffectBase))]
  public class TextEffectAlpha : TextDissolveFXBase
  {   

    protected VSingle _AlphaStart;
    protected VSingle _AlphaEnd;

    /// <summary>
    /// Working values written by GenerateResource2 for the current call and read by
    /// ConvAlphaLinear; they must be set before it is called.
    /// </summary>
    private int range;
    private float alphaLow, alphaHi;
    private float gradient;

    /// <summary>
    /// lastInvert holds the Invert value of the previous active call. The enable flags arm each
    /// event so it fires once per arrival at an end and is re-armed by the other end or by the
    /// dissolve state.
    /// </summary>
    private bool lastInvert = false;
    private bool enableOutEvent = false;
    private bool enableInEvent = false;

    private int[] shuffler = null;
    /// <summary>
    /// Cache key for shuffler: -2 and -1 never match a real seed/length pair on first use, so the
    /// first Random-direction call builds the permutation.
    /// </summary>
    private int lastSeed = -2; // init value (illegal random)
    private int lastLength = -1;

    public TextEffectAlpha(VSite site, string name) : base (site, name)
    {
      _AlphaStart = new VSingle(BGroup.Properties, this, 0.0f);
      _AlphaEnd = new VSingle(BGroup.Properties, this, 100.0f);
    }

    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);

      serializer.WriteVersion(1);

      serializer.Write(_AlphaStart);
      serializer.Write(_AlphaEnd);
      
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);

      deserializer.ReadVersion(1);

      _AlphaStart = (VSingle)deserializer.ReadObject();
      _AlphaEnd = (VSingle)deserializer.ReadObject();
      
      // Resetting the cache key forces the random order to be rebuilt after loading.
      lastSeed = -2; // init value (illegal random)
      lastLength = -1;

    }
    

    [Category("Alpha"), Sort(1), DefaultValue(0f), MinMax(0f, 100f, 1f)]
    public float AlphaStart
    {
      get
      {
        return _AlphaStart.Value;
      }
      set 
      {
        _AlphaStart.SetValue(value);
      }
    }

    [Category("Alpha"), Sort(2), DefaultValue(100f), MinMax(0f, 100f, 1f)]
    public float AlphaEnd
    {
      get
      {
        return _AlphaEnd.Value;
      }
      set 
      {
        _AlphaEnd.SetValue( value );
      }
    }


    protected override System.ValueType GetParameterSet()
    {
      // Percent is scaled to a factor, so inputs 0..100 give 0..1; a negative result becomes 0 and
      // a result above 100 is cut to 100.
      float myAlphaEnd = _AlphaEnd.Value / 100.0f;
      if (myAlphaEnd < 0)
      {
        myAlphaEnd = 0.0f;
      }
      else if (myAlphaEnd > 100.0f)
      {
        myAlphaEnd = 100.0f;
      }
      float myAlphaStart = _AlphaStart.Value / 100.0f;
      if (myAlphaStart < 0)
      {
        myAlphaStart = 0.0f;
      }
      else if (myAlphaStart > 100.0f)
      {
        myAlphaStart = 100.0f;
      }
      // Progress is kept at 0 or more. Only Relative mode is capped at 100 here; Absolute mode is
      // limited in GenerateResource2 against charCount / Speed.
      float myProgress = _Progress.Value;
      if (myProgress < 0.0f)
      {
        myProgress = 0.0f;
      }
      if ( _ProgressMode.Value == (int)ProgressType.Relative &&
           myProgress > 100.0f )
      {
        myProgress = 100.0f;
      } // else absolute out of range check with speed 
      int myRange = _Range.Value;
      if ( myRange < 0)
      {
        myRange = 0;
      }
      float mySpeed = _Speed.Value;
      if (mySpeed < 0.0f)
      {
        mySpeed = 0.0f;
      }


     
      // Packs the clamped values into PS; the source text generation is read inside the PS
      // constructor.
      PS ps = new PS(_Active.Value, (VResText)_TextSource.Value, myProgress, (ProgressType)_ProgressMode.Value, (DirectionType)_Direction.Value, 
                     myRange, _RandomSeed.Value, mySpeed, _Invert.Value, myAlphaEnd, myAlphaStart);

      return ps;
    }

    protected override void GenerateResource2(VResourceManager manager, VText srcText, VText dstText, System.ValueType ps_vt)
    {

      PS ps = (PS)ps_vt;
      // Inactive means pass-through: the destination text is left untouched, and lastInvert is not
      // updated for this call.
      if (!ps.Active)
      { // while Deactive=passThrough
        return;
      }

      VChar[] srcChars = srcText.VChars;
      VChar[] outChar = dstText.VChars;
      int charCount = dstText.VCharCount;

      float progress = ps.Progress;

      // In Absolute mode progress counts in units where charCount / Speed is the end; with 20
      // characters and Speed 5 the end is 4. With Speed 0 the value stays 1.
      float maxAbsProgress = 1.0f; // no local 1%
      if (ps.Speed != 0.0f)
      {
          maxAbsProgress = charCount / ps.Speed;
      }

      range = ps.Range;


      alphaLow = ps.AlphaStart;
      alphaHi = ps.AlphaEnd;
      // Invert swaps the two alphas and mirrors progress, so Relative 30 becomes 70, and Absolute
      // 1 with end 4 becomes 3.
      if (ps.Invert)
      { // exchange start and end values
        alphaLow = ps.AlphaEnd;
        alphaHi = ps.AlphaStart;
        if (ps.ProgressMode == ProgressType.Relative)
        { // adapt progress
          progress = 100.0f - progress;
        }
        else if (ps.ProgressMode == ProgressType.Absolute)
        {
          progress = maxAbsProgress - progress;
          if (progress < 0.0f)
          {
            progress = 0.0f;
          }
        }

      }



      // Start of the wave, or Absolute with no speed: the whole text gets alphaLow, and alpha 0
      // hides the text entirely instead of scaling it.
      if (   progress <= 0 ||  
            (ps.ProgressMode == ProgressType.Absolute && ps.Speed <= 0 ) )
      { // entire text clear ("pass through")
        if (alphaLow == 0.0f)
        {
          dstText.IsVisible = false; // no need to render this text any more
          dstText.TextAlpha = 0; // doesn't matter that much (skipped anyway)
        }
        else
        {
          dstText.TextAlpha *= alphaLow;
        }

        // Events fire only if Invert has not changed since the last active call. Without Invert,
        // reaching the start fires EffectOut; with Invert, the mirrored progress is at the start
        // when the original is at the end, so EffectIn fires.
        if (lastInvert == ps.Invert)
        {
          if (ps.Invert)
          {
            if (enableInEvent)
            {
              enableInEvent = false;
              enableOutEvent = true;
              _EffectIn.EnqueueFire(EventArgs.Empty, 0);
            }
          }
          else
          {
            if (enableOutEvent)
            {
              enableOutEvent = false;
              enableInEvent = true;
              _EffectOut.EnqueueFire(EventArgs.Empty, 0);
            }
          }
        }
      }
      else if ( (ps.ProgressMode == ProgressType.Relative && progress >= 100.0f) || 
                (ps.ProgressMode == ProgressType.Absolute && progress >= maxAbsProgress) )
      { // entire text inactive	


        // End of the wave: the whole text gets alphaHi, and EffectIn fires (EffectOut when
        // inverted) under the same once-per-arrival rule.
        dstText.TextAlpha *= alphaHi;
        if (lastInvert == ps.Invert)
        {
          if (ps.Invert)
          {
            if (enableOutEvent)
            {
              enableOutEvent = false;
              enableInEvent = true;
              _EffectOut.EnqueueFire(EventArgs.Empty, 0);
            }
          }
          else
          {
            if (enableInEvent)
            {
              enableInEvent = false;
              enableOutEvent = true;
              _EffectIn.EnqueueFire(EventArgs.Empty, 0);
            }
          }
        }
      }
      else // process dissolve effect (no full in or out), speed is valid here        
      { 
        
        // Being mid-wave re-arms both events, so either end fires when it is next reached.
        enableInEvent = true;
        enableOutEvent = true;

        // prepare variables
        if (ps.Direction == DirectionType.FarToNear)
        {
          // invert values
          float alphaLowTemp;
          // FarToNear runs the NearToFar wave from the other end by swapping the alphas and
          // mirroring progress again, as Invert does.
          alphaLowTemp = alphaLow;
          alphaLow = alphaHi;
          alphaHi = alphaLowTemp;
          if (ps.ProgressMode == ProgressType.Relative)
          {
            progress = 100.0f - progress;
          }
          else if (ps.ProgressMode == ProgressType.Absolute)
          {
            progress = maxAbsProgress - progress;
            if (progress < 0.0f)
            {
              progress = 0.0f;
            }
          }
        }

        int flexLen = 0;
        int loopMax = 0;
        // Center splits the text into two mirrored waves: with 7 characters flexLen is 4 and
        // loopMax 6, so index n pairs with 6 - n and index 3 pairs with itself.
        if (ps.Direction == DirectionType.Center)
        {
          flexLen = charCount / 2;  // count of chars in each wave
          loopMax = charCount - 1;     // reversed index for wave 2
          if ((charCount & 1) != 0)
          {
            flexLen++;  // one char into the middle on odd text length
          }
        }
        else
        {
          flexLen = charCount; // count of chars in the wave
        }

        float process = 0.0f; // position of the start of the processed wave ( in [step])
        // process is the wave front in character steps, covering flexLen plus range. With flexLen
        // 10, range 5 and progress 50, process is 7.5 and processStart is 2.5.
        if (ps.ProgressMode == ProgressType.Relative)
        {
          process = ((float)flexLen + range) * progress / 100;
        }
        else if (ps.ProgressMode == ProgressType.Absolute)
        {
          if (progress < maxAbsProgress)
          {
            process = ((float)flexLen + range) * progress / maxAbsProgress;
          }
          else
          {
            process = (float)flexLen + range;
          }
        }
        float processStart = process - range;

        int processEnd, processBeg;
        // Whole character bounds of the wave. For process 7.5 and range 5 there is a fraction, so
        // processEnd is 8 and processBeg 2; for process 7 they would be 7 and 2.
        if ((process - (int)process == 0) || range == 0)
        { // no fraction part or no flex range defined
          processEnd = (int)process;
          processBeg = processEnd - range;
        }
        else
        { // some fraction part, add value to one character width
          processEnd = (int)process + 1;
          processBeg = processEnd - (range + 1);
        }
        // processEndMax keeps the uncut end; when it differs from the cut processEnd, the front
        // has passed the text and the end character is not blended.
        int processEndMax = processEnd;
        
        if (processEnd > flexLen)
        {
          processEnd = flexLen; // cut processEnd to maximum wave length
        }


        if (range != 0)
        {
          // Slope of the alpha ramp per step from alphaHi at processStart to alphaLow at process:
          // alphaHi 1, alphaLow 0 and range 5 give -0.2.
          gradient = (alphaLow - alphaHi) / range;
        }


        if (   ps.Direction == DirectionType.NearToFar  ||
               ps.Direction == DirectionType.FarToNear     )
        { // standard left right dissolve effect

          // For right-to-left text outChar becomes the array reordered by SortDueRTL, so the wave
          // runs over each line in reversed character order.
          if (srcText.IsRTL)
          {
            outChar = SortDueRTL(outChar, dstText.VCharCount);
          }

          // Characters fully passed by the wave get alphaHi; the loop is skipped when alphaHi is 1
          // since multiplying would change nothing.
          if (alphaHi != 1.0f)
          { // in is not reverse (then use early out)
            for (int n = 0; n < processBeg; n++)
            {
              outChar[n].Alpha *= alphaHi;
            }
          }


          if (range > 0) // into other alphaHi settings it's finished
          {
            float chAlpha;
            // intermediate values
            if (processBeg >= 0 && processBeg < charCount)
            {
              // The first wave character mixes alphaHi for the part before processStart with the
              // ramp for the rest. In the example processStart 2.5 and processBeg 2 give 1 * 0.5 +
              // 0.95 * 0.5 = 0.975.
              chAlpha = alphaHi * ((float)processStart - processBeg) + ConvAlphaLinear(processStart, processStart, ((float)processBeg + 1.0f)) * (1.0f - ((float)processStart - processBeg));
              outChar[processBeg].Alpha *= chAlpha;
            }

            // The last character (processEnd - 1) mixes the ramp's tail with alphaLow for the part
            // past the front. In the example character 7 gets 0.05 * 0.5 + 0 * 0.5 = 0.025, and
            // processEnd drops to 7 so the loop below skips it.
            if (processEndMax == processEnd)
            {
              float flexConv = (float)processEnd - 1.0f;
              chAlpha = ConvAlphaLinear(processStart, flexConv, process) * (1.0f - ((float)processEnd - process)) + alphaLow * ((float)processEnd - process);
              processEnd--;
              outChar[processEnd].Alpha *= chAlpha;
            }



            // The loop below fills only the characters between the two blended ends. In the
            // example it covers 3..6, getting 0.8, 0.6, 0.4 and 0.2.
            if (processBeg < 0)
            {
              // special case:  make one step less and 
              //   spare out minimum one time on left position
              processBeg = 0;
            }
            else
            {
              // standard case:   spare out step left
              //   too (from left touch index 0: (-2)+1=-1) 
              processBeg++; // make one step less
            }
            for (int n = processBeg; n < processEnd; n++)
            {
              outChar[n].Alpha *= ConvAlphaLinear(processStart, n, (n + 1.0f));
            }

          }

          // Characters the wave has not reached get alphaLow.
          for (int n = processEndMax; n < flexLen; n++)
          {
            outChar[n].Alpha *= alphaLow;
          }
          dstText.Dynamic = true;


        }
        else if (ps.Direction == DirectionType.Center)
        { // also left-right dissolve, but from text center outward


          if (alphaHi != 1.0f)
          { // in is not reverse (then use early out)
            for (int n = 0; n < processBeg; n++)
            {
              outChar[n].Alpha *= alphaHi;
              // Each step writes the character on the left half and its mirror from the end, so
              // both halves change together.
              outChar[loopMax - n].Alpha *= alphaHi;
            }
          }

          if (range > 0) // into other alphaHi settings it's finished
          {
            float chAlpha;

            if (processBeg >= 0) // left side of center wave (first char)
            {
              chAlpha = alphaHi * ((float)processStart - processBeg) + ConvAlphaLinear(processStart, processStart, ((float)processBeg + 1.0f)) * (1.0f - ((float)processStart - processBeg));
              outChar[processBeg].Alpha *= chAlpha;
              outChar[loopMax - processBeg].Alpha *= chAlpha;
            }

            if (processEndMax == processEnd) // last character of wave
            {
              float flexConv = (float)processEnd - 1.0f;
              chAlpha = ConvAlphaLinear(processStart, flexConv, process) * (1.0f - ((float)processEnd - process)) + alphaLow * ((float)processEnd - process);
              processEnd--;
              outChar[processEnd].Alpha *= chAlpha;
              outChar[loopMax - processEnd].Alpha *= chAlpha;
            }

            if (processBeg < 0)
            {
              // special case:  make one step less and 
              //   spare out minimum one time on left position
              processBeg = 0;
            }
            else
            {
              // standard case:   spare out step left
              //   too (from left touch index 0: (-2)+1=-1) 
              processBeg++; // make one step less
            }
            for (int n = processBeg; n < processEnd; n++)
            {
              chAlpha = ConvAlphaLinear(processStart, n, (n + 1.0f));
              outChar[n].Alpha *= chAlpha;
              outChar[loopMax - n].Alpha *= chAlpha;
            }

          }

          for (int n = processEndMax; n < flexLen; n++)
          {
            outChar[n].Alpha *= alphaLow;
            outChar[loopMax - n].Alpha *= alphaLow;
          }

          dstText.Dynamic = true;

        }

        else if (ps.Direction == DirectionType.Random)
        { // completely random dissolve effect

          // The permutation is rebuilt only when the seed or length changes. With seed 0 the
          // clock-based order made on the first call is kept until either changes.
          if (shuffler == null || lastSeed != ps.RandomSeed || charCount != lastLength)
          {
            shuffler = ShuffleArray(charCount, ps.RandomSeed, shuffler);
            lastSeed = ps.RandomSeed;
            lastLength = charCount;
          }
            
          if (alphaHi != 1.0f)
          { // in is not reverse (then use early out)
            for (int n = 0; n < processBeg; n++)
            {
              // Wave position n maps to character shuffler[n], so the same wave arithmetic
              // dissolves characters in random order.
              outChar[shuffler[n]].Alpha *= alphaHi;
            }
          }


          if (range > 0) // into other alphaHi settings it's finished
          {
            float chAlpha;
            // intermediate values
            if (processBeg >= 0 && processBeg < charCount)
            {
              chAlpha = alphaHi * ((float)processStart - processBeg) + ConvAlphaLinear(processStart, processStart, ((float)processBeg + 1.0f)) * (1.0f - ((float)processStart - processBeg));
              outChar[shuffler[processBeg]].Alpha *= chAlpha;
            }

            if (processEndMax == processEnd)
            {
              float flexConv = (float)processEnd - 1.0f;
              chAlpha = ConvAlphaLinear(processStart, flexConv, process) * (1.0f - ((float)processEnd - process)) + alphaLow * ((float)processEnd - process);
              processEnd--;
              outChar[shuffler[processEnd]].Alpha *= chAlpha;
            }



            if (processBeg < 0)
            {
              // special case:  make one step less and 
              //   spare out minimum one time on left position
              processBeg = 0;
            }
            else
            {
              // standard case:   spare out step left
              //   too (from left touch index 0: (-2)+1=-1) 
              processBeg++; // make one step less
            }
            for (int n = processBeg; n < processEnd; n++)
            {
              outChar[shuffler[n]].Alpha *= ConvAlphaLinear(processStart, n, (n + 1.0f));
            }

          }

          for (int n = processEndMax; n < flexLen; n++)
          {
            outChar[shuffler[n]].Alpha *= alphaLow;
          }
          dstText.Dynamic = true;


        }
      }
      lastInvert = ps.Invert;
    }

    /// <summary>
    /// Returns the mean of the linear ramp alphaHi + gradient * x over one segment, with x measured
    /// from rangeStart. For rangeStart 2.5, segment 3..4 and gradient -0.2 this gives (0.9 + 0.7) /
    /// 2 = 0.8; with range 0 it returns 1.
    /// </summary>
    private float ConvAlphaLinear(float rangeStart, float segmStart, float segmEnd)
    {
      // normalize positions
      segmStart -= rangeStart;
      segmEnd -= rangeStart;

      if (range != 0)
      { // linear interpolation (can e.g. be multiplied with additional function)
        return ((gradient * segmStart + alphaHi + gradient * segmEnd + alphaHi) / 2.0f);
      }
      else
      {
        return 1.0f;
      }
    }

    /// <summary>
    /// Order in which the property categories are listed.
    /// </summary>
    public override string[] GetSortedCats()
    {       
        return new string[]{"Progress", "Effect", "Alpha", "Text"};        
    }

    /// <summary>
    /// Snapshot of every input the alpha result depends on; any change in a field makes two
    /// snapshots unequal.
    /// </summary>
    struct PS
    {
      public VResText SourceText;
      public UInt32 SourceTextGeneration;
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
      /// Source texts are equal when both are null or when Equals on them is true; every other
      /// field, the generation included, must match exactly.
      /// </summary>
      public override bool Equals(object obj)
      {
        if (!(obj is PS))
        {
          return false;
        }
        PS ps = (PS)obj;

        // NOTE: recreate resource only if something is relevant !!!

        if (ps.SourceText == null && SourceText != null ||
             ps.SourceText != null && SourceText == null)
        { // one is null -> different
          // both null -> will be always equal below
          return false;
        }
        bool srcTextEq = false;
        if (ps.SourceText != null) // therefore we know "this" is not null
        {
          srcTextEq = ps.SourceText.Equals(SourceText);
        }
        else
        { // both are null
          srcTextEq = true;
        }

        return
          srcTextEq &&
          ps.SourceTextGeneration == SourceTextGeneration &&
          ps.Active == Active &&
          ps.Progress == Progress &&
          ps.ProgressMode == ProgressMode &&
          ps.Direction == Direction &&
          ps.Range == Range &&
          ps.RandomSeed == RandomSeed &&
          ps.Speed == Speed &&
          ps.Invert == Invert &&
          ps.AlphaEnd == AlphaEnd &&
          ps.AlphaStart == AlphaStart;
      }

      /// <summary>
      /// Mixes only the source text, its generation, Progress and Speed; snapshots that differ only
      /// in other fields share a hash and are told apart by Equals.
      /// </summary>
      public override int GetHashCode()
      {
        int hash = 0;
        if (SourceText != null)
        {
          hash += SourceText.GetHashCode();
        }
        return hash + ((int)SourceTextGeneration) * 100 + ((int)(Progress * 1000.0f + Speed * 10000.0f));
      }

      public PS(bool Active, VResText SourceText, float Progress, ProgressType ProgressMode, DirectionType Direction,
                int Range, int RandomSeed, float Speed,
                bool Invert, float AlphaEnd, float AlphaStart)
      {
        // The generation is taken at construction, so a later change to the same source text
        // object still gives a snapshot that differs; a null source gives 0.
        this.SourceTextGeneration = (SourceText != null) ? SourceText.Generation : 0;
        this.Active = Active;
        this.SourceText = SourceText;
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

    }
  }
}
