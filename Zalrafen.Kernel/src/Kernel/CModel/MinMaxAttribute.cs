/*
 * Describes a numeric property's allowed range, step ("speed") and display mode, and does
 * arithmetic on boxed values of the eleven supported types. Four parallel static tables, indexed
 * by a type's position in allowedTypes, give each type's limits, default step and default display
 * mode. The constructor stores that index, and GetPercentage and Move switch on it. The bits of
 * has record which of min, max and speed were given explicitly instead of taken from the tables.
 * Move turns a drag distance into a new value clamped to the range.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Zalrafen.Kernel.Engine;

namespace Zalrafen.Kernel.CModel
{
  [AttributeUsage(AttributeTargets.Property)]
  [global::System.ComponentModel.Localizable(false)]
  public class MinMaxAttribute : Attribute
  {
    /// <summary>
    /// This order is the index shared by every table below and by the switch cases in
    /// GetPercentage, Move and Parse: 4 is int, 9 is double, 10 is decimal. A new type has to be
    /// added at the same position in every table.
    /// </summary>
    private static Type[] allowedTypes = new Type[] 
    { 
      typeof(byte),   typeof(sbyte),   typeof(short), typeof(ushort), 
      typeof(int),    typeof(uint),    typeof(long),  typeof(ulong), 
      typeof(float),  typeof(double),  typeof(decimal)
    };

    private static object[] maxValues = new object[] 
    { 
      byte.MaxValue,   sbyte.MaxValue,   short.MaxValue, ushort.MaxValue, 
      int.MaxValue,    uint.MaxValue,    long.MaxValue,  ulong.MaxValue, 
      float.MaxValue,  double.MaxValue,  decimal.MaxValue
    };
    private static object[] minValues = new object[] 
    { 
      byte.MinValue,   sbyte.MinValue,   short.MinValue, ushort.MinValue, 
      int.MinValue,    uint.MinValue,    long.MinValue,  ulong.MinValue, 
      float.MinValue,  double.MinValue,  decimal.MinValue
    };

    private static object[] defaultSpeed = new object[] 
    { 
      (byte)1,          (sbyte)1,        (short)1,      (ushort)1, 
      (int)1,           (uint)1,           (long)1,       (ulong)1,
      (float)0.1f,      (double)0.1,       0.1m
    };
    /// <summary>
    /// Only byte (Bar) and sbyte (Line) have a default display mode. The constructor can still
    /// change None to Bar.
    /// </summary>
    private static MinMaxDisplayMode[] defaultDisplayModes = new MinMaxDisplayMode[]
    {
      MinMaxDisplayMode.Bar, MinMaxDisplayMode.Line, MinMaxDisplayMode.None, MinMaxDisplayMode.None, MinMaxDisplayMode.None, MinMaxDisplayMode.None, MinMaxDisplayMode.None, MinMaxDisplayMode.None, MinMaxDisplayMode.None, MinMaxDisplayMode.None, MinMaxDisplayMode.None
    };

    private int index;

    /// <summary>
    /// Bit 1 marks an explicit min, bit 2 an explicit max and bit 4 an explicit speed.
    /// </summary>
    short has;
    object min;
    object max;
    object speed;

    MinMaxDisplayMode displayMode;

    public object Min { get { return min; } }
    public bool HasMin { get { return (has & 1) != 0; } }
    public object Max { get { return max; } }
    public bool HasMax { get { return (has & 2) != 0; } }


    public object Speed { get { return speed; } }
    public bool HasSpeed { get { return (has & 4) != 0; } }

    public MinMaxDisplayMode DisplayMode { get { return displayMode; } set { displayMode = value; } }

    public MinMaxAttribute(Type type)
      : this(type, null)
    {
    }

    /// <summary>
    /// The type's table minimum is passed as min so that the type matches, and then bit 1 is
    /// cleared so HasMin is false. max also comes from the table, so only speed can be explicit.
    /// Nullable types are mapped to their underlying type first.
    /// </summary>
    public MinMaxAttribute(Type type, object speed)
      : this(minValues[Array.IndexOf(allowedTypes, (Nullable.GetUnderlyingType(type) != null ? Nullable.GetUnderlyingType(type) : type))], null, speed)
    {
      has = (short)(has & ~1);
    }

    public MinMaxAttribute(object min)
      : this(min, null, null)
    {
    }

    public MinMaxAttribute(object min, object max)
      : this(min, max, null)
    {
    }

    /// <summary>
    /// The type is taken from the first non-null of min, max and speed, and all three must end up
    /// with exactly that runtime type. For example, (0, 10.5) throws because int and double differ.
    /// Bit 1 is set unless min equals float.MinValue or int.MinValue. Bit 2 is set only when max
    /// was given and is not float.MaxValue or int.MaxValue.
    /// </summary>
    public MinMaxAttribute(object min, object max, object speed)
    {
      if (min == null && max == null && speed == null) throw new ArgumentException();

      index = Array.IndexOf(allowedTypes, (min ?? max ?? speed).GetType());

      if (min == null)
        min = minValues[index];
      if (!(min.Equals(float.MinValue) || min.Equals(int.MinValue)))
        has |= 1;

      if (index < 0) throw new ArgumentException("Unsupported Type", "Min");

      if (max == null)
        max = maxValues[index];
      else if (!(max.Equals(float.MaxValue) || max.Equals(int.MaxValue)))
        has |= 2;

      displayMode = defaultDisplayModes[index];

      if (Comparer.Default.Compare(min, max) > 0) throw new ArgumentException("Max must be greater than Min");

      if (speed == null)
        speed = defaultSpeed[index];
      else
        has |= 4;

      if (min.GetType() != max.GetType() || min.GetType() != speed.GetType())
        throw new ArgumentException("Min, Max and Speed must have the same type");

      this.min = min;
      this.max = max;
      this.speed = speed;

      // Example: (0, 100) on int starts with None, but 0 is not int.MinValue and 100 is not
      // int.MaxValue, so the mode becomes Bar. (0) alone keeps None because max is int.MaxValue.
      if (displayMode == MinMaxDisplayMode.None)
        if (!this.min.Equals(minValues[index]) && !this.max.Equals(maxValues[index]))
          displayMode = MinMaxDisplayMode.Bar;
    }

    /// <summary>
    /// Returns where the value lies between min (0) and max (1). For example, int range 0..200 and
    /// value 50 gives 0.25. Out-of-range values give results outside 0..1. The result is NaN for
    /// null, for a value of another runtime type, for mode None, and for decimal, which reaches the
    /// default case.
    /// </summary>
    public double GetPercentage(object value)
    {
      if (value == null || value.GetType() != min.GetType() || displayMode == MinMaxDisplayMode.None)
        return double.NaN;

      switch (index)
      {
        case 0:
          return ((byte)value - (byte)min) / (double)((byte)max - (byte)min);


        case 1:
          return ((sbyte)value - (sbyte)min) / (double)((sbyte)max - (sbyte)min);


        case 2:
          return ((short)value - (short)min) / (double)((short)max - (short)min);


        case 3:
          return ((ushort)value - (ushort)min) / (double)((ushort)max - (ushort)min);


        // From int upward, the operands are converted to double before subtracting, so max - min
        // cannot overflow even for a range like int.MinValue..int.MaxValue.
        case 4:
          return ((double)(int)value - (int)min) / ((double)(int)max - (int)min);


        case 5:
          return ((double)(uint)value - (uint)min) / ((double)(uint)max - (uint)min);


        case 6:
          return ((double)(long)value - (long)min) / ((double)(long)max - (long)min);


        case 7:
          return ((double)(ulong)value - (ulong)min) / ((double)(ulong)max - (ulong)min);


        case 8:
          return ((double)(float)value - (float)min) / ((double)(float)max - (float)min);


        case 9:
          return ((double)value - (double)min) / (double)((double)max - (double)min);


        default:
          return double.NaN;
      }
    }

    /// <summary>
    /// Null or empty text parses as "0". Text not starting with '-' gets a leading "0", so "5"
    /// becomes "05", while "-5" is unchanged. Decimal (10) and unknown indexes return null. Bad
    /// text throws from the standard parsers, which use the current culture.
    /// </summary>
    public static object Parse(int typeIndex, string s)
    {
      if (s == null || s == "")
        s = "0";
      else if (s[0] != '-')
        s = "0" + s;

      switch (typeIndex)
      {
        case 0:
          return byte.Parse(s);


        case 1:
          return sbyte.Parse(s);


        case 2:
          return short.Parse(s);


        case 3:
          return ushort.Parse(s);


        case 4:
          return int.Parse(s);


        case 5:
          return uint.Parse(s);


        case 6:
          return long.Parse(s);


        case 7:
          return ulong.Parse(s);


        case 8:
          return float.Parse(s);


        case 9:
          return double.Parse(s);


        default:
          return null;
      }
    }

    public static bool IsSupportedType(Type type)
    {
      Type t = Nullable.GetUnderlyingType(type);
      if (t != null)
      {
        type = t;
      }
      return (Array.IndexOf (allowedTypes, type) >= 0);
    }

    /// <summary>
    /// Unlike IsSupportedType, this does not unwrap Nullable&lt;T&gt;, so typeof(int?) gives -1
    /// here.
    /// </summary>
    public static int GetTypeIndex (Type type)
    {
      return Array.IndexOf(allowedTypes, type);
    }

    /// <summary>
    /// Any type without a table entry, including nullable ones, yields null for both limits.
    /// </summary>
    public static void GetMinMax(Type t, out object min, out object max)
    {
      int index = GetTypeIndex (t);

      if (index < 0)
      {
        min = null;
        max = null;
      }
      else
      {
        min = minValues[index];
        max = maxValues[index];
      }
    }

    public object Move(object start, int diff, int? width)
    {
      object dummy;
      return Move(start, diff, width, out dummy);
    }

    public object Move(object start, int diff, int? width, out object relChange)
    {
      return Move(start, diff, width, index, min, max, speed, out relChange);
    }

    /// <summary>
    /// Runs the double case (index 9) with boxed arguments and unboxes the result.
    /// </summary>
    public static double Move(double start, int diff, int? width, double min, double max, double speed)
    {
      return (double)Move(start, diff, width, 9, min, max, speed);
    }
    public static object Move(object start, int diff, int? width, int index, object min, object max, object speed)
    {
      object relChange;
      return Move(start, diff, width, index, min, max, speed, out relChange);
    }

    /// <summary>
    /// diff is counted in hundredths of a step. Integer types drop the remainder: int speed 1 with
    /// diff 250 adds 2. Float and double keep it: double speed 0.1 with diff 250 adds 0.25. A null
    /// start becomes zero of min's runtime type. A result past a limit returns that limit object
    /// itself. relChange holds the applied step; the byte and sbyte cases leave it null when they
    /// clamp.
    /// </summary>
    public static object Move(object start, int diff, int? width, int index, object min, object max, object speed, out object relChange)
    {
      relChange = null;
      if (start == null) start = Convert.ChangeType(0, min.GetType());

      int v;

      // For int ranges inside -100..100 with a width given, the step comes from Misc.Lerp(min,
      // max, diff / 100f / width). It is truncated to int, added to start and clamped, and
      // relChange stays null. For example, diff 500 with width 5 passes a fraction of 1.
      if (min != null && max != null && width != null && index == 4 && (int)min >= -100 && (int)max <= 100)
      {
        v = (int)start + (int)Misc.Lerp((int)min, (int)max, diff / 100f / width.Value);
        if (v < (int)min) return min;
        if (v > (int)max) return max;
        return v;
      }

      // Any limit or speed left null falls back to the table values for the index.
      if (speed == null) speed = defaultSpeed[index];
      if (min == null) min = minValues[index];
      if (max == null) max = maxValues[index];

      switch (index)
      {
        case 0:
          // Only the byte case converts start with Convert.ChangeType. The other cases unbox start
          // directly, so it must already have exactly the case's type.
          var b = (int)Convert.ChangeType(start, typeof(int));

          v = b + (diff / 100) * (byte)speed;
          if (v < (byte)min) return min;
          if (v > (byte)max) return max;

          relChange = (diff / 100) * (byte)speed;
          return (byte)v;


        case 1:
          v = (sbyte)start + (diff / 100) * (sbyte)speed;
          if (v < (sbyte)min) return min;
          if (v > (sbyte)max) return max;

          relChange = (diff / 100) * (sbyte)speed;
          return (sbyte)v;


        case 2:
          relChange = (diff / 100) * (short)speed;

          v = (short)start + (diff / 100) * (short)speed;
          if (v < (short)min) return min;
          if (v > (short)max) return max;

          return (short)v;


        case 3:
          relChange = (diff / 100) * (ushort)speed;

          v = (ushort)start + (diff / 100) * (ushort)speed;
          if (v < (ushort)min) return min;
          if (v > (ushort)max) return max;

          return (ushort)v;


        case 4:
          relChange = (diff / 100) * (int)speed;

          v = (int)start + (diff / 100) * (int)speed;
          if (v < (int)min) return min;
          if (v > (int)max) return max;

          return v;


        case 5:
          relChange = (diff / 100) * (uint)speed;

          // uint arithmetic is done in long, so a move below zero is seen and clamped instead of
          // wrapping. For example, start 0, diff -100 and speed 1 give -1, which returns min.
          long t = (((uint)start) + (diff / 100) * ((uint)speed));
          if (t < (uint)min) return min;
          if (t > (uint)max) return max;

          return (uint)t;


        // Moving long, ulong and decimal values is not supported, and throws
        // NotSupportedException.
        case 6:
          throw new NotSupportedException();


        case 7:
          throw new NotSupportedException();


        case 8:
          relChange = (diff / 100f) * (float)speed;

          float f = ((float)start + (diff / 100f) * (float)speed);
          if (f < (float)min) return min;
          if (f > (float)max) return max;

          // Rounding to 4 decimal places keeps repeated fractional steps from piling up binary
          // error: 0.1 plus 0.2 returns 0.3.
          return (float)Math.Round(f, 4);


        case 9:
          relChange = (diff / 100d) * (double)speed;

          double d = Math.Round((double)start + (diff / 100d) * (double)speed, 4);
          d = Math.Round(d, 10);  // fix the SingleDouble Problem.
          if (d < (double)min) return min;
          if (d > (double)max) return max;

          return d;

        case 10:
          throw new NotSupportedException();

        default:
          throw new IndexOutOfRangeException();
      }
    }

    public override bool Equals(object obj)
    {
      if (obj == (object)this) return true;
      MinMaxAttribute a = obj as MinMaxAttribute;
      if (a == null) return false;
      return a.min == min && a.max == max && a.speed == speed;
    }

    public override int GetHashCode()
    {
      return min.GetHashCode() ^ max.GetHashCode() ^ speed.GetHashCode();
    }

    /// <summary>
    /// Always false, so this attribute is never left out as a default one.
    /// </summary>
    public override bool IsDefaultAttribute()
    {
      return false;
    }
  }
}
