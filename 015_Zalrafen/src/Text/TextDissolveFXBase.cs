/*
 * Holds the shared settings of the text dissolve effects (progress, progress mode, speed,
 * direction, range, random seed, active and invert flags) and the EffectIn/EffectOut events, and
 * gives derived effects two helpers. Each setting is a V-wrapper object made in the constructor.
 * Typed properties read and write through it, and Serialize/Deserialize persist it in one fixed
 * order. ShuffleArray builds a seeded permutation of character indices for random order.
 * SortDueRTL reorders right-to-left text line by line so a wave can run over it by index.
 */
using System;

using System.ComponentModel;
using System.Runtime.Serialization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

using Zalrafen.Fonts;

namespace Zalrafen.Text
{
  [VToolBoxItem]
  public abstract class TextDissolveFXBase : TextEffectBase  
  {

    /// <summary>
    /// Derived effects fire these two events; the value fields after them back the public
    /// properties below and are persisted by Serialize/Deserialize, so a new field must be added in
    /// all three places.
    /// </summary>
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

    public TextDissolveFXBase(VSite site, string name) : base (site, name)
    {

      // These defaults equal the DefaultValue attributes on the matching properties, which lets
      // the property grid tell a default value from a changed one.
      _Progress = new VSingle(BGroup.Properties, this, 100.0f); // 100% per default
      _ProgressMode = new VInt32(BGroup.Properties, this, (int)ProgressType.Relative);
      _Direction = new VInt32(BGroup.Properties, this, (int)DirectionType.NearToFar);
      _Range = new VInt32(BGroup.Properties, this, 5); // Std. 5
      _RandomSeed = new VInt32(BGroup.Properties, this, 0);
      _Active = new VBoolean(BGroup.Properties, this, true);
      _Invert = new VBoolean(BGroup.Properties, this, false);

      _Speed = new VSingle(BGroup.Properties, this, 5.0f); // Std. 5

      _EffectIn = new VStaticEvent(BGroup.Events, this, "EffectIn", "Events", "Occurs when the effect is completed");
      _EffectOut = new VStaticEvent(BGroup.Events, this, "EffectOut", "Events", "Occurs when the effect is completely reverted");

    }

    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);

      // The version tag follows the base class data; Deserialize reads version 1 at the same
      // point.
      serializer.WriteVersion(1);

      // Write order is the stream format: Speed comes after Invert here, and Deserialize must read
      // in exactly this order.
      serializer.Write(_Progress);
      serializer.Write(_ProgressMode);
      serializer.Write(_Direction);
      serializer.Write(_Range);
      serializer.Write(_RandomSeed);
      serializer.Write(_Active);
      serializer.Write(_Invert);
      serializer.Write(_Speed);

      serializer.Write(_EffectIn);
      serializer.Write(_EffectOut);
      
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);

      deserializer.ReadVersion(1);

      // Each read replaces the instance made in the constructor; reading out of the Serialize
      // order would cast the wrong object and throw.
      _Progress = (VSingle)deserializer.ReadObject();
      _ProgressMode = (VInt32)deserializer.ReadObject();
      _Direction = (VInt32)deserializer.ReadObject();
      _Range = (VInt32)deserializer.ReadObject();
      _RandomSeed = (VInt32)deserializer.ReadObject();     
      _Active = (VBoolean)deserializer.ReadObject();
      _Invert = (VBoolean)deserializer.ReadObject();
      _Speed = (VSingle)deserializer.ReadObject();

      _EffectIn = (VStaticEvent)deserializer.ReadObject();
      _EffectOut = (VStaticEvent)deserializer.ReadObject();
    }
    


    [Category("Progress"), Sort(1), MinMax(0f),
    DefaultValue(100f)]
    public float Progress
    {
      get
      {
        return _Progress.Value;
      }
      set 
      {
        _Progress.SetValue( value );
      }
    }

    [Category("Progress"), Sort(2),
    DefaultValue(ProgressType.Relative)]
    public ProgressType ProgressMode
    {
      get
      {
        // Enums are stored as int in a VInt32 and cast back on read.
        return (ProgressType)_ProgressMode.Value;
      }
      set
      {
        _ProgressMode.SetValue((int)value);
      }
    }

    [Category("Progress"), Sort(3), DefaultValue(5f), MinMax(0f)]
    public float Speed
    {
      get
      {
        return _Speed.Value;
      }
      set
      {
        _Speed.SetValue(value);
      }
    }

    [Category("Progress"), Sort(4), DefaultValue(DirectionType.NearToFar)]
    public DirectionType Direction
    {
      get
      {
        return (DirectionType) _Direction.Value;
      }
      set
      {
        _Direction.SetValue( (int)value );
      }
    }

    [Category("Progress"), Sort(5), DefaultValue(5), MinMax(0)]
    public int Range
    {
      get
      {
        return _Range.Value;
      }
      set
      {
        _Range.SetValue( value );
      }
    }

    [Category("Progress"), Sort(6), DefaultValue(0)]
    public int RandomSeed
    {
      get
      {
        return _RandomSeed.Value;
      }
      set
      {
        _RandomSeed.SetValue( value );
      }
    }

    [Category("Effect"), Sort(1), DefaultValue(true)]
    public bool Active
    {
      get
      {
        return _Active.Value;
      }
      set
      {
         _Active.SetValue( value );
      }
    }

    [Category("Effect"), Sort(2), DefaultValue(false)]
    public bool Invert
    {
      get
      {
        return _Invert.Value;
      }
      set
      {
         _Invert.SetValue( value );
      }
    }


    /// <summary>
    /// Returns an array whose first length entries are a seeded permutation of 0..length-1. It
    /// reuses reuse when that array is long enough, so trailing entries past length keep old
    /// values.
    /// </summary>
    protected int[] ShuffleArray(int length, int seed, int[] reuse)
    {
      if (reuse == null || reuse.Length < length)
      {
        reuse = new int[length];
      }

      for (int n = 0; n < length; n++)
      {
        reuse[n] = n;
      }

      // Seed 0 means a clock-based seed, so two calls with seed 0 usually give different orders.
      if (seed == 0)
      {
        seed = (int)DateTime.Now.Ticks;
      }

      Random rnd = new Random(seed);
      int rand;
      int temp;

      // not very elegant, high dependency toward length
      int limit = length - 1;
      for (int n = 0; n<length; n++)
      {
        rand = rnd.Next(limit);
        temp = reuse[n];
        reuse[n] = reuse[rand];
        reuse[rand] = temp;
      }

      return reuse;
    }

    /// <summary>
    /// sort characters due to RTL stream beginning
    /// single call for fonts with RTL direction
    /// expects source array in original order
    /// returns source in LTOR order
    /// </summary>
    /// <param name="source"></param>
    /// <param name="charCount"></param>
    /// <returns></returns>
    protected VChar[] SortDueRTL(VChar[] source, int charCount)
    {

      // Returns null for no input; a one-element source is returned unchanged.
      if (source == null || source.Length == 0 || charCount < 1)
      {
        return null;
      }

      VChar[] workArray = source;
      int[] sortArray = new int[charCount];

      int start = 0;
      int end = 0;
      // Splits the characters into runs of consecutive entries with the same Line, so each line's
      // characters must be contiguous.
      int currentLine = workArray[0].Line;

      if (source.Length > 1)
      {
        while (end < charCount)
        {
          while (end < charCount && currentLine == workArray[end].Line)
          {
            end++;
          }

          if (end < charCount)
          {
            currentLine = workArray[end].Line;
          }

          // The key reverses the order within the line. With CharInLineIndex 0,1,2 the last is 2,
          // the keys are 2,1,0, and the sort puts the characters in the order 2,1,0.
          int lineIndexOfLastCharInLine = workArray[end - 1].CharInLineIndex;

          for (int n = start; n < end; n++)
          {
            sortArray[n] = lineIndexOfLastCharInLine - workArray[n].CharInLineIndex;
          }

          // Sorts only the run start..end-1 of workArray by the keys; workArray is source itself,
          // so the caller's array is reordered in place.
          System.Array.Sort(sortArray, workArray, start, end - start);

          start = end;
        }

      }

      return workArray;
    }

  }
}
