/*
 * Base class for text effects that dissolve characters, built on the text-effect pipeline of
 * TextEffectBase. It holds the shared progress, speed, direction, range, seed, active and invert
 * values, plus the EffectIn and EffectOut events. Serialization writes and reads these in one
 * fixed order. Two static helpers serve derived effects: ShuffleArray gives a seeded random order
 * of character indices, and SortDueRTL reverses character order inside each line for right-to-left
 * text.
 */
namespace Zalrafen.Fonts
{
  using System;
  using System.ComponentModel;
  using System.Runtime.Serialization;
  
  using Zalrafen.Kernel;
  using Zalrafen.Kernel.CModel;
  using Zalrafen.Kernel.IO;
  using Zalrafen.Kernel.MetaData;
  using static Zalrafen.Kernel.Tools.RandomMurMur;
  
  [MetaData]
  public abstract class TextDissolveFXBase : TextEffectBase
  {
    protected VStaticEvent _EffectIn;
    protected VStaticEvent _EffectOut;

    protected VSingle _Progress;
    protected VInt32 _ProgressMode;
    protected VSingle _Speed;
    protected VInt32 _Direction;
    protected VInt32 _Range;
    protected VInt32 _RandomSeed;
    protected VBoolean _Active;
    protected VBoolean _Invert;

    /// <summary>
    /// Values go in group A, the group TextEffectBase.ValidateComponent2 checks before it
    /// regenerates the result. The two events go in group a, the output group that method sets.
    /// </summary>
    public TextDissolveFXBase (VSite site, string name) : base(site, name)
    {
      _Progress = new VSingle(BGroup.A, this, 100);
      _ProgressMode = new VInt32(BGroup.A, this, 0);
      _Direction = new VInt32(BGroup.A, this, 0);
      _Range = new VInt32(BGroup.A, this, 5);
      _RandomSeed = new VInt32 (BGroup.A, this, 0);
      _Active = new VBoolean(BGroup.A, this, true);
      _Invert = new VBoolean(BGroup.A, this, false);
      _Speed = new VSingle(BGroup.A, this, 5);

      _EffectIn = new VStaticEvent(BGroup.a, this, "EffectIn", "Events", Zalrafen.Kernel.MetaData.Nodes.TextDissolveFXBase_Event_EffectIn, "*");
      _EffectOut = new VStaticEvent(BGroup.a, this, "EffectOut", "Events", Zalrafen.Kernel.MetaData.Nodes.TextDissolveFXBase_Event_EffectOut, "*");
    }

    /// <summary>
    /// The field order here must match Deserialize exactly, because values are read back by
    /// position under version 1.
    /// </summary>
    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize (serializer, context);
      serializer.WriteVersion (1);
      serializer.Write(this._Progress);
      serializer.Write(this._ProgressMode);
      serializer.Write(this._Direction);
      serializer.Write(this._Range);
      serializer.Write (this._RandomSeed);
      serializer.Write(this._Active);
      serializer.Write(this._Invert);
      serializer.Write(this._Speed);
      serializer.Write(this._EffectIn);
      serializer.Write(this._EffectOut);
    }

    /// <summary>
    /// Reads in the same order Serialize writes: Progress, ProgressMode, Direction, Range,
    /// RandomSeed, Active, Invert, Speed, EffectIn, EffectOut.
    /// </summary>
    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize (deserializer, context);
      deserializer.ReadVersion (1);
      this._Progress = (VSingle) deserializer.ReadObject ();
      this._ProgressMode = (VInt32) deserializer.ReadObject();
      this._Direction = (VInt32) deserializer.ReadObject ();
      this._Range = (VInt32)deserializer.ReadObject ();
      this._RandomSeed = (VInt32)deserializer.ReadObject ();
      this._Active = (VBoolean) deserializer.ReadObject();
      this._Invert = (VBoolean)deserializer.ReadObject ();
      this._Speed = (VSingle) deserializer.ReadObject ();
      this._EffectIn = (VStaticEvent) deserializer.ReadObject();
      this._EffectOut = (VStaticEvent) deserializer.ReadObject ();
    }

    [VCategory ("Progress")]
    [DefaultValue (100f)]
    [MinMax (0f)]
    [Sort (1)]
    public System.Single Progress { get { return _Progress.Value; } set { _Progress.SetValue(value); } }

    [VCategory ("Progress")]
    [DefaultValue(ProgressType.Relative)]
    [Sort (2)] 
    public ProgressType  ProgressMode { get { return (ProgressType)_ProgressMode.Value; } set { this._ProgressMode.SetValue((int)value); } }

    [VCategory ("Progress")]
    [DefaultValue(5f)]
    [MinMax(0f)]
    [Sort (3)]
    public System.Single Speed { get { return _Speed.Value; } set { _Speed.SetValue(value); } }

    [VCategory ("Progress")]
    [DefaultValue(DirectionType.NearToFar)]
    [Sort (4)]
    public DirectionType Direction { get { return (DirectionType)_Direction.Value; } set { _Direction.SetValue((int)value); } }

    [VCategory ("Progress")]
    [DefaultValue(5)]
    [MinMax(0)]
    [Sort (5)]
    public System.Int32 Range { get { return _Range.Value; } set { _Range.SetValue(value); } }

    /// <summary>
    /// Zero means no fixed seed: ShuffleArray then seeds from the renderer's cluster frame counter.
    /// </summary>
    [VCategory ("Progress")]
    [DefaultValue(0)]
    [Sort (6)]
    public System.Int32 RandomSeed { get { return _RandomSeed.Value; } set { _RandomSeed.SetValue(value); } }

    [VCategory ("Effect")]
    [Sort (1)]
    [DefaultValue(true)]
    public System.Boolean Active { get { return _Active.Value; } set { _Active.SetValue(value); } }

    [VCategory ("Effect")]
    [Sort (2)]
    [DefaultValue(false)]
    public System.Boolean Invert { get { return _Invert.Value; } set { _Invert.SetValue(value); } }

 
    /// <summary>
    /// Returns the first length slots holding 0..length-1 in shuffled order. If reuse is large
    /// enough it is overwritten and returned, and slots past length keep their old values. The loop
    /// only swaps entries, so the result stays a permutation. For example, length 3 starts as
    /// [0,1,2], and each of the three steps swaps slot i with a slot picked by the generator. With
    /// length 0 no swap runs.
    /// </summary>
    protected static int[] ShuffleArray(int length, int seed, int[] reuse)
    {
      // Create unrandom index array (reuse if possible)
      if (reuse == null || reuse.Length < length)
      {
        reuse = new int[length];
      }

      // Fill each element in the array with its index
      for (int i = 0; i < length; i++)
      {
        reuse[i] = i;
      }

      // Initialize random number generator
      if (seed == 0)
      {
        seed = (int)Zalrafen.Kernel.Gfx.VRenderer.INSTANCE.ClusterFrameCounter;
      }
      VRandom rndm = new VRandom(unchecked((ulong)seed), 612553);
      int tempIndex, temp;

      int target = length - 1;

      for (int i = 0; i < length; i++)
      {
        tempIndex = rndm.Next (target);
        temp = reuse[i];
        reuse[i] = reuse[tempIndex];
        reuse[tempIndex] = temp;
      }
      return reuse;
    }

    /// <summary>
    /// Sorts the first charCount entries of source in place and returns that same array, or null
    /// for empty input or charCount below 1. Characters are taken as runs of equal Line values, and
    /// each run is reordered by descending CharInLineIndex. This assumes the characters of one line
    /// are next to each other.
    /// </summary>
    protected static VChar[] SortDueRTL(VChar[] source, int charCount)
    {
      if (source == null || source.Length == 0 || charCount < 1) { return null; }
      VChar[] result = source;

      int[] sortHelper = new int[charCount];

      int startPos = 0;
      int endPos = 0;
      int lastLine = source[0].Line;
      // A single-element array is returned as it is.
      if (source.Length > 1)
      {
        while (endPos < charCount)
        {
          // Find the end of the current line
          while (endPos < charCount && lastLine == result[endPos].Line)
          {
            endPos++;
          }

          if (endPos < charCount)
          {
            lastLine = result[endPos].Line;
          }

          //the range is the same for all items because only the index-level of the font is used into VChar to sort via this way hebrew characters,
          //independent from parent words!
          int range = result[endPos - 1].CharInLineIndex;

          // Keys are stored at absolute positions, so one sortHelper array serves every line. For
          // in-line indices 0,1,2 the last index is 2, giving keys 2,1,0. Sorting by those keys
          // puts the characters in the order 2,1,0.
          for (int i = startPos; i < endPos; i++)
          {
            sortHelper[i] = range - result[i].CharInLineIndex;
          }

          // Sorts the keys and the matching VChar items together, only inside this line's segment.
          Array.Sort(sortHelper, result, startPos, endPos - startPos);
          startPos = endPos;
        }
      }
      return result;
    }
  }
}
