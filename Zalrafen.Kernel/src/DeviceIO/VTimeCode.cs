/*
 * Keeps a time code as one count of fields in a given format and converts it to and from text,
 * seconds and .NET time types for property editing. Each VTimeCode stores totalFields and its
 * format. Hours, minutes, seconds and fields are worked out from that count by ComputeTC on first
 * read and cached in the struct. Static tables indexed by the format's integer value supply the
 * rates, so a change of format always passes through seconds. VTimeCodeTC parses input into its
 * display format, renders values in that format, and sums drag offsets in an instance field until
 * Reset.
 */
using System;
using Zalrafen.Kernel;
using static Zalrafen.Config.MachineConfigFile.CTiming;
using System.Globalization;
using System.ComponentModel;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.DeviceIO
{
   /// <summary>
   /// Conversions through TypeDescriptor use VTimeCodeTC, which renders and parses in its own
   /// display format rather than the value's format.
   /// </summary>
   [TypeConverter(typeof(VTimeCodeTC))]
   public struct VTimeCode
   {
      /// <summary>
      /// The only authoritative state: equality, TotalSeconds and Ticks all read this, while the
      /// tc* fields below are a cache filled by ComputeTC.
      /// </summary>
      uint totalFields;
      ushort tcHours;
      ushort tcFields;
      byte tcMinutes;
      byte tcSeconds;
      /// <summary>
      /// Zero means the cached components are stale; every constructor leaves it zero, so the first
      /// read of Hours and the others recomputes them from totalFields.
      /// </summary>
      byte tcComputed;
      VTimeCodeDirection tcDirection;
      CTimecodeFormat tcType;

      /// <summary>
      /// The default struct: zero fields, and a format equal to whichever CTimecodeFormat member
      /// has the value zero.
      /// </summary>
      public static readonly VTimeCode Empty;


      /// <summary>
      /// All four tables have seven entries indexed by (int)CTimecodeFormat, so every format value
      /// used must lie in 0–6 or the lookups throw IndexOutOfRangeException.
      /// </summary>
      static readonly double[] FPS = { 10000, 48, 50, 59.9400000000599400, 59.9400000000599400, 60, 10000 };
      static readonly uint[] MaxFPS = { 10000, 48, 50, 60, 60, 60, 10000 };
      /// <summary>
      /// Fields per ten-minute block; one entry, 35964, is 36 below its MaxFPS × 600 of 36000, and
      /// ComputeTC and the component constructor account for that gap.
      /// </summary>
      static readonly uint[] FP10M = { 6000000, 28800, 30000, 36000, 35964, 36000, 6000000 };
      static readonly double[] TPF = { 0.0001, 0.02083333333333333333333333333, 0.020, 0.01668335001666666666666666666, 0.01668335001666666666666666666, 0.01666666666666666666666666666, 0.0001 };
      // Built after the tables, which its constructor reads.
      public static readonly VTimeCode Invalid = new VTimeCode(CTimecodeFormat.Invalid, VTimeCodeDirection.Unknown, 0.0);


      /// <summary>
      /// Max fields per second for provided Timecode Type
      /// </summary>
      public static uint MaxFieldsPerSecond(CTimecodeFormat tcType)
      {
         return MaxFPS[(int)tcType];
      }
      /// <summary>
      /// Actuall Fields per minutes for provided Timecode Type
      /// </summary>
      public static uint FieldsPerMinute(CTimecodeFormat tcType)
      {
         // Nominal count, MaxFPS × 60, not a tenth of FP10M: for the 35964 entry this gives 3600
         // rather than 3596.4.
         return MaxFPS[(int)tcType] * 60;
      }
      /// <summary>
      /// Actuall Fields per Ten minutes for provided Timecode Type
      /// </summary>
      public static uint FieldsPer10Minutes(CTimecodeFormat tcType)
      {
         return FP10M[(int)tcType];
      }
      /// <summary>
      /// Actuall Fields per hour for provided Timecode Type
      /// </summary>
      public static uint FieldsPerHour(CTimecodeFormat tcType)
      {
         // Six ten-minute blocks, e.g. 30000 × 6 = 180000.
         return FP10M[(int)tcType] * 6;
      }


      public VTimeCode(CTimecodeFormat tcType, VTimeCodeDirection tcDirection, double totalSeconds)
      {
         // Negative, NaN and infinite inputs are rejected because the cast to uint below would
         // give a meaningless count.
         if (totalSeconds < 0 || double.IsNaN(totalSeconds) || double.IsInfinity(totalSeconds))
            throw new ArgumentException("invalid time for timecode");

         this.tcType = tcType;
         this.tcDirection = tcDirection;
         // Rounds to the nearest whole field, e.g. 1.5 s / 0.020 = 75 fields.
         this.totalFields = (uint)Math.Round(totalSeconds / TPF[(int)tcType]);

         tcHours = tcFields = tcMinutes = tcSeconds = tcComputed = 0;
      }

      /// <summary>
      /// A uint argument binds to the uint overload, not the double one, so ticks become the field
      /// count directly; Ticks returns that count unchanged for Analog, so the value round-trips.
      /// </summary>
      public VTimeCode(VTimeCodeDirection tcDirection, uint ticks)
         : this(CTimecodeFormat.Analog, tcDirection, ticks)
      {
      }

      public VTimeCode(CTimecodeFormat tcType, VTimeCodeDirection tcDirection, uint totalFields)
      {
         this.tcType = tcType;
         this.tcDirection = tcDirection;
         this.totalFields = totalFields;

         tcHours = tcFields = tcMinutes = tcSeconds = tcComputed = 0;
      }
      /// <summary>
      /// Builds the field count from clock components; the given components are stored but not
      /// trusted, since tcComputed stays zero and later reads recompute them.
      /// </summary>
      public VTimeCode(CTimecodeFormat tcType, VTimeCodeDirection tcDirection, ushort mtcHours, byte mtcMinutes, byte mtcSeconds, ushort mtcFrames, byte mtcQFIndex)
      {
         tcComputed = 0;
         this.tcDirection = tcDirection;

         this.tcType = tcType;

         this.tcHours = mtcHours;
         this.tcMinutes = mtcMinutes;
         this.tcSeconds = mtcSeconds;
         // Non-Analog formats count two fields per frame, so frames are doubled here and halved
         // again by the Frames property.
         if (this.tcType == CTimecodeFormat.Analog)
            this.tcFields = mtcFrames;
         else
            this.tcFields = (ushort)(mtcFrames * 2);


         uint fp10m = FP10M[(int)this.tcType];
         // Whole ten-minute blocks use the FP10M count, e.g. 0 h 10 min with 30000 gives 30000
         // fields.
         totalFields = (uint)((this.tcHours * 6 + this.tcMinutes / 10) * fp10m);

         uint tcm = (uint)(this.tcMinutes % 10);
         uint fps = MaxFPS[(int)this.tcType];
         // The rest of the ten-minute block is counted at the whole-number rate, e.g. 24 s and 34
         // fields at 50 give 1234, for 31234 in total.
         totalFields += (((tcm * fps * 60) + (this.tcSeconds * fps) + this.tcFields));

         // Four fields are dropped for each minute past the block start, e.g. minute 1 at 60 gives
         // 3600 − 4 = 3596.
         if (this.DropFrame)
            totalFields -= (tcm * 4);

         // The index adds (q + 1) / 2 fields: 0 adds none, 1 or 2 adds one, 3 adds two.
         totalFields += (uint)((mtcQFIndex + 1) / 2);
      }

      /// <summary>
      /// Calculates a new time code with the new time code type, the old time code is being shifted with ofset in seconds
      /// </summary>
      public VTimeCode GetNewTimeCode(CTimecodeFormat newFormat, double offsetInSeconds)
      {
         // Negative results are clamped to zero because the seconds constructor throws on negative
         // time.
         double total = this.TotalSeconds + offsetInSeconds;
         if (total < 0)
            total = 0;

         return new VTimeCode(newFormat, this.Direction, total);
      }

      /// <summary>
      /// Checks if the provided current timecode lies between this timecode and this timecode plus offset.
      /// Will return false if the current timecode is invalid.
      /// </summary>
      public bool IsInTimeRange(VTimeCode current, VTimeCode offset)
      {
         if (current.TimeCodeType == CTimecodeFormat.Invalid)
            return false;

         // Comparing Ticks instead of fields lets the three values have different formats.
         uint startAt = this.Ticks;
         uint currentTc = current.Ticks;

         if (currentTc < startAt)
            return false;

         uint range = offset.Ticks;

         // Both ends are inclusive, so current equal to this plus offset still counts as in range.
         if (startAt <= currentTc && currentTc <= startAt + range)
            return true;

         return false;

      }

      /// <summary>
      /// Splits totalFields into components once per struct copy; because this is a struct, the
      /// cache only persists when the property is read on a variable rather than a temporary copy.
      /// </summary>
      void ComputeTC()
      {
         if (this.tcComputed != 0) return;
         this.tcComputed = 1;

         uint actualFieldsPerMinute = FP10M[(int)this.tcType];
         // Despite its name, actualFieldsPerMinute holds the FP10M count, so this remainder is the
         // position within the current ten-minute block.
         uint totalFieldsMod = (this.totalFields % actualFieldsPerMinute);
         uint fieldsPerMinute = actualFieldsPerMinute / 10; // Fields per minute (normaly without Dropframe)
         uint maxFPS = MaxFPS[(int)this.tcType];

         uint skipFields = 0;

         // In drop-frame the first minute of a block keeps all its fields; later minutes are
         // located after subtracting those four.
         if (this.DropFrame && totalFieldsMod >= 4)
            skipFields = (totalFieldsMod - 4) / fieldsPerMinute;
         else
            skipFields = totalFieldsMod / fieldsPerMinute;

         this.tcHours = (ushort)(this.totalFields / actualFieldsPerMinute / 6);
         // Tens of minutes come from the block count (mod 60 because hours are taken separately),
         // and skipFields adds the minute within the block.
         this.tcMinutes = (byte)((this.totalFields / actualFieldsPerMinute * 10) % 60 + skipFields);
         this.tcSeconds = (byte)((totalFieldsMod - skipFields * fieldsPerMinute) / maxFPS);
         // Example with 30000 and 50: 31234 gives a remainder of 1234, so 0 h, 10 min, 24 s, 34
         // fields.
         this.tcFields = (ushort)((totalFieldsMod - skipFields * fieldsPerMinute - this.tcSeconds * maxFPS) % maxFPS);
      }

      public double FieldsPerSecond { get { return FPS[(int)this.tcType]; } }
      public double SecondsPerField { get { return TPF[(int)tcType]; } }
      public bool DropFrame { get { return this.tcType == CTimecodeFormat.NTSCDropFrame; } }

      /// <summary>
      /// Scales by the ten-minute count, e.g. 31234 / 30000 × 600 = 624.68 s.
      /// </summary>
      public double TotalSeconds { get { return ((double)totalFields / (double)FP10M[(int)this.tcType]) * 600; } }
      public uint TotalFields { get { return totalFields; } }

      public CTimecodeFormat TimeCodeType { get { return this.tcType; } }
      public VTimeCodeDirection Direction { get { return this.tcDirection; } }
      /// <summary>
      /// Each component getter triggers ComputeTC before reading its cached field.
      /// </summary>
      public int Hours { get { ComputeTC(); return this.tcHours; } }
      public int Minutes { get { ComputeTC(); return this.tcMinutes; } }
      public int Seconds { get { ComputeTC(); return this.tcSeconds; } }

      /// <summary>
      /// Fields / 2
      /// </summary>
      public int Frames { get { ComputeTC(); return this.tcFields / 2; } }
      /// <summary>
      /// True if FF is odd
      /// </summary>
      public bool Field { get { ComputeTC(); return (this.tcFields & 1) != 0; } }
      /// <summary>
      /// Fields ( Frames * 2 + Field)
      /// </summary>
      public int Fields { get { ComputeTC(); return this.tcFields; } }

      public uint Ticks
      {
         get
         {
            // Analog counts are returned as they are; other formats are converted to units of
            // 1/10000 s and truncated.
            if (this.tcType == CTimecodeFormat.Analog)
               return this.totalFields;
            else
               return (uint)(this.TotalSeconds * 10000);
         }
      }

      [System.ComponentModel.Localizable(false)]
      public override string ToString()
      {
         if (this.tcType == CTimecodeFormat.Invalid)
            return "Invalid";

         // Analog shows its field count as four digits after a dot.
         if (this.tcType == CTimecodeFormat.Analog)
            return String.Format("{0:00}:{1:00}:{2:00}.{3:0000}", this.Hours, this.Minutes, this.Seconds, this.Fields);

         // Other formats show frames, with a trailing "." for an odd field and a space otherwise;
         // ConvertFrom accepts that dot back in the editor form.
         return String.Format("{0:00}:{1:00}:{2:00}:{3:00}{4}", this.Hours, this.Minutes, this.Seconds, this.Frames, this.Field ? "." : " ");
      }

      public override bool Equals(object obj)
      {
         if (!(obj is VTimeCode)) return false;
         VTimeCode vtc = (VTimeCode)obj;
         // Direction is ignored, and values of different formats are never equal even when they
         // cover the same time.
         return vtc.totalFields == this.totalFields && vtc.tcType == this.tcType;
      }

      public bool Equals(VTimeCode vtc)
      {
         return vtc.totalFields == this.totalFields && vtc.tcType == this.tcType;
      }

      public override int GetHashCode()
      {
         // Hashing only totalFields stays consistent with Equals, since equal values share it.
         return this.totalFields.GetHashCode();
      }

      public static explicit operator double(VTimeCode tc)
      {
         return tc.TotalSeconds;
      }

      public static explicit operator TimeSpan(VTimeCode tc)
      {
         return TimeSpan.FromSeconds(tc.TotalSeconds);
      }
   }

   /// <summary>
   /// Converts VTimeCode for property grids in the display format chosen at construction, and
   /// implements dragging adjustments through IPropEditInteractiveMove.
   /// </summary>
   public class VTimeCodeTC : TypeConverter, IPropEditInteractiveMove
   {
      CTimecodeFormat tcDisplayType;
      /// <summary>
      /// Running sum of drag steps in fields, applied to the start value on each Move and cleared
      /// by Reset.
      /// </summary>
      long offset = 0;

      public VTimeCodeTC()
         : base()

      {
         try
         {
            // If the lookup throws, the exception is swallowed and the field keeps the enum's zero
            // value.
            tcDisplayType = Zalrafen.Kernel.Sys.MachineManager.IsInitialized ? Zalrafen.Kernel.Sys.MachineManager.LocalInternal.TimeCodeType : CTimecodeFormat.PAL;
         }
         catch { }
      }


      /// <summary>
      /// Fixes the display format instead of reading machine settings.
      /// </summary>
      [EditorBrowsable(EditorBrowsableState.Never)]
      internal VTimeCodeTC(CTimecodeFormat timecodeFormat)
         : base()

      {
         tcDisplayType = timecodeFormat;
      }

      public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
      {
         if (destinationType == typeof(string))
            return true;
         if (destinationType == typeof(double))
            return true;
         if (destinationType == typeof(float))
            return true;
         if (destinationType == typeof(int))
            return true;
         if (destinationType == typeof(DateTime))
            return true;
         if (destinationType == typeof(TimeSpan))
            return true;
         if (destinationType == typeof(VTimeSpan))
            return true;

         // CustomTooltip is only an output; CanConvertFrom does not list it.
         if (destinationType == typeof(CustomTooltip))
            return true;

         return false;
      }

      public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
      {
         if (sourceType == typeof(string))
            return true;
         if (sourceType == typeof(double))
            return true;
         if (sourceType == typeof(float))
            return true;
         if (sourceType == typeof(int))
            return true;
         if (sourceType == typeof(DateTime))
            return true;
         if (sourceType == typeof(TimeSpan))
            return true;
         if (sourceType == typeof(VTimeSpan))
            return true;

         return false;
      }

      public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
      {
         if (value is VTimeCode)
         {
            if (destinationType == typeof(string))
            {
               var tc = (VTimeCode)value;
               // is there already any error in the value?
               if (tc.TimeCodeType != this.tcDisplayType)
                  tc = new VTimeCode(tcDisplayType, tc.Direction, tc.TotalSeconds);
               return tc.ToString();
            }

            if (destinationType == typeof(double))
            {
               var tc = (VTimeCode)value;
               return tc.TotalSeconds;
            }

            if (destinationType == typeof(float))
            {
               var tc = (VTimeCode)value;
               return (float)tc.TotalSeconds;
            }

            if (destinationType == typeof(int))
            {
               var tc = (VTimeCode)value;
               return (int)tc.TotalSeconds;
            }

            if (destinationType == typeof(TimeSpan))
            {
               var tc = (VTimeCode)value;
               // Milliseconds come from the fractional part of TotalSeconds, not from the field
               // count.
               return new TimeSpan(0, tc.Hours, tc.Minutes, tc.Seconds, (int)((tc.TotalSeconds - Math.Truncate(tc.TotalSeconds)) * 1000));
            }

            if (destinationType == typeof(VTimeSpan))
            {
               var tc = (VTimeCode)value;
               return new VTimeSpan(0, tc.Hours, tc.Minutes, tc.Seconds, (int)((tc.TotalSeconds - Math.Truncate(tc.TotalSeconds)) * 1000));
            }

            if (destinationType == typeof(DateTime))
            {
               var tc = (VTimeCode)value;
               // The DateTime constructor throws ArgumentOutOfRangeException when Hours is 24 or
               // more.
               return new DateTime(1, 1, 1, tc.Hours, tc.Minutes, tc.Seconds, (int)((tc.TotalSeconds - Math.Truncate(tc.TotalSeconds)) * 1000));
            }

            if (destinationType == typeof(CustomTooltip))
            {
               var tc = (VTimeCode)value;
               // is there already any error in the value?
               if (tc.TimeCodeType != this.tcDisplayType)
                  return new CustomTooltip(string.Format("original: {0} {1} ({2:0.00}s) [{3}]", tc.ToString(), tc.TimeCodeType, tc.TotalSeconds, tc.Direction));
               return new CustomTooltip(string.Format("{0} {1} ({2:0.00}s) [{3}]", tc.ToString(), tc.TimeCodeType, tc.TotalSeconds, tc.Direction));
            }
         }

         // Other values and target types fall to the base TypeConverter.
         return base.ConvertTo(context, culture, value, destinationType);
      }

      public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
      {
         // The editor is recognised only by the context's runtime type name.
         bool ed = context != null && context.GetType().Name == "SimpleTypeDescriptorContext";


         if (value is string)
         {
            try
            {
               string str = ((string)value).Trim();
               bool hasFraction; bool isMSFraction;
               bool validString = IsValidString(str, ed, out hasFraction, out isMSFraction);

               if (!validString)
                  throw new FormatException(Zalrafen.Kernel.MetaData.Nodes.VTimeCodeTC_Error_Format);


               byte hundreds = 0;
               // A trailing dot marks the odd field (see ToString); it becomes index 1 for the
               // component constructor, adding one field.
               if (tcDisplayType != CTimecodeFormat.Analog && str.EndsWith("."))
               {
                  hundreds = 1;
                  str = str.Substring(0, str.Length - 1);
               }

               // Replace dots with colons
               str = str.Replace('.', ':');

               // Dots and colons now both separate parts, and empty parts vanish, so "1:02.5"
               // yields three parts.
               string[] val = str.Split(new char[] { ':' }, System.StringSplitOptions.RemoveEmptyEntries);

               ushort hh = 0;
               byte mm = 0;
               byte ss = 0;
               ushort ff = 0;

               bool success = true;
               // With a fraction, the last part is the fraction and the earlier ones fill seconds,
               // minutes and hours from the right.
               if (hasFraction)
               {
                  switch (val.Length)
                  {
                     case 1: ff = ParseFF(val[0], isMSFraction); break;
                     case 2:
                        success &= byte.TryParse(val[0], out ss);
                        ff = ParseFF(val[1], isMSFraction);
                        break;
                     case 3:
                        success &= byte.TryParse(val[0], out mm);
                        success &= byte.TryParse(val[1], out ss);
                        ff = ParseFF(val[2], isMSFraction);
                        break;
                     case 4:
                        success &= ushort.TryParse(val[0], out hh);
                        success &= byte.TryParse(val[1], out mm);
                        success &= byte.TryParse(val[2], out ss);
                        ff = ParseFF(val[3], isMSFraction);
                        break;
                  }
               }
               else
               {
                  // Without a fraction, one part is seconds, two are mm:ss and three are hh:mm:ss.
                  switch (val.Length)
                  {
                     case 1:
                        success &= byte.TryParse(val[0], out ss);
                        break;
                     case 2:
                        success &= byte.TryParse(val[0], out mm);
                        success &= byte.TryParse(val[1], out ss);
                        break;
                     case 3:
                        success &= ushort.TryParse(val[0], out hh);
                        success &= byte.TryParse(val[1], out mm);
                        success &= byte.TryParse(val[2], out ss);
                        break;
                  }
               }


               // Any part that failed to parse, for example a minute value over 255, rejects the
               // whole string.
               if (!success)
                  throw new FormatException(Zalrafen.Kernel.MetaData.Nodes.VTimeCodeTC_Error_Format);


               // Check if we are in the editor
               if (ed && !isMSFraction)
                  return new VTimeCode(tcDisplayType, VTimeCodeDirection.Unknown, hh, mm, ss, ff, hundreds);


               // The editor frame form, when not a dot fraction, is built directly in the display
               // format by the return above. Every other form is read as Analog, with ParseFF
               // supplying the fraction, and then converted to the display format through seconds.
               return new VTimeCode(CTimecodeFormat.Analog, VTimeCodeDirection.Unknown, hh, mm, ss, ff, hundreds).GetNewTimeCode(tcDisplayType, 0);

            }
            catch (Exception ex)
            {
               // Every failure, including ParseFF and constructor exceptions, surfaces as a
               // FormatException with the cause as its inner exception.
               throw new FormatException(Zalrafen.Kernel.MetaData.Nodes.VTimeCodeTC_Error_Format, ex);
            }
         }

         // Numeric and time inputs are taken as seconds in the display format; negative values
         // throw ArgumentException from the constructor, outside the try block.
         if (value is double)
            return new VTimeCode(tcDisplayType, VTimeCodeDirection.Unknown, (double)value);

         if (value is float)
            return new VTimeCode(tcDisplayType, VTimeCodeDirection.Unknown, (float)value);

         // An int binds to the double constructor, since int has no implicit conversion to uint,
         // so it means seconds, not fields.
         if (value is int)
            return new VTimeCode(tcDisplayType, VTimeCodeDirection.Unknown, (int)value);

         if (value is TimeSpan)
            return new VTimeCode(tcDisplayType, VTimeCodeDirection.Unknown, ((TimeSpan)value).TotalSeconds);

         if (value is VTimeSpan)
            return new VTimeCode(tcDisplayType, VTimeCodeDirection.Unknown, ((VTimeSpan)value).TotalSeconds);

         // Only the time of day is used; the date part is dropped.
         if (value is DateTime)
            return new VTimeCode(tcDisplayType, VTimeCodeDirection.Unknown, ((DateTime)value).TimeOfDay.TotalSeconds);

         return false;
      }


      [System.ComponentModel.Localizable(false)]
      ushort ParseFF(string str, bool formatToMS)
      {
         // Pads or cuts the fraction to four digits after a leading zero: "5" becomes 5000, "25"
         // 2500, "123456" 1234.
         if (formatToMS)
            str = ("0" + str.Trim() + "0000").Substring(0, 5);

         return ushort.Parse(str);
      }

      /// <summary>
      /// Checks only the layout, not the digits; the parsing in ConvertFrom catches non-numeric
      /// parts.
      /// </summary>
      public static bool IsValidString(string tcString, bool inEditor, out bool hasFraction, out bool isMSFraction)
      {
         hasFraction = false; isMSFraction = false;

         if (string.IsNullOrWhiteSpace(tcString))
            return false;

         // is in editor
         if (inEditor)
         {
            // check syntax for frames 00:00:00:00
            var fragments = tcString.Split(new char[] { ':' }, StringSplitOptions.None);
            // The four-part frame form is accepted only in the editor, and it is accepted before
            // the dot checks, so a trailing odd-field dot passes here.
            if (fragments.Length == 4)
            {
               hasFraction = true;
               return true;
            }
         }

         int length = tcString.Length;
         int dotCount = 0;
         bool onlyDot = false;

         for (int i = 0; i < length; i++)
         {
            if (tcString[i] == '.')
            {
               dotCount++;

               if (i == (length - 1))
                  onlyDot = true;
            }
         }


         if (dotCount > 0)
         {
            hasFraction = true;

            // Outside the editor frame form, a dot as the last character is rejected.
            if (onlyDot)
               return false;

            isMSFraction = true;

            var fragments = tcString.Split(new char[] { ':' }, StringSplitOptions.None);
            // Dot and plain forms both allow one to three colon parts; the dot fraction rides
            // inside the last part.
            if (fragments.Length < 1 || fragments.Length > 3)
               return false;
         }
         else
         {
            var fragments = tcString.Split(new char[] { ':' }, StringSplitOptions.None);
            if (fragments.Length < 1 || fragments.Length > 3)
               return false;
         }

         return true;
      }


      /// <summary>
      /// Starts a new drag, so later Move calls count from the start value again.
      /// </summary>
      void IPropEditInteractiveMove.Reset()
      {
         this.offset = 0;
      }

      /// <summary>
      /// Offsets the drag's start value by the total of all steps since Reset. The modifier sets
      /// the step: one field, Ctrl 100 for Analog display, Shift a second, Alt a nominal minute,
      /// CtrlAlt an hour. Unknown modifiers return the start value and leave the offset unchanged.
      /// </summary>
      object IPropEditInteractiveMove.Move(object startValue, int moved, int modifier)
      {
         if (!(startValue is VTimeCode)) return startValue;

         VTimeCode svtc = (VTimeCode)startValue;
         int tcExtra = 0;

         switch (modifier)
         {
            case (int)PropEditModifier.None:
               tcExtra = moved;
               break;
            case (int)PropEditModifier.Ctrl:
               tcExtra = moved * (this.tcDisplayType == CTimecodeFormat.Analog ? 100 : 1);
               break;
            case (int)PropEditModifier.Shift:
               tcExtra = moved * (int)VTimeCode.MaxFieldsPerSecond(this.tcDisplayType);
               break;
            case (int)PropEditModifier.Alt:
               tcExtra = moved * (int)VTimeCode.FieldsPerMinute(this.tcDisplayType);
               break;
            case (int)PropEditModifier.CtrlAlt:
               tcExtra = moved * (int)VTimeCode.FieldsPerHour(this.tcDisplayType);
               break;
            default: return startValue;
         }

         // Accumulated before the format conversion, so the sum is measured in display-format
         // fields.
         this.offset += tcExtra;


         // Change display format to the current tc format before calculation
         if (svtc.TimeCodeType != this.tcDisplayType)
            svtc = new VTimeCode(this.tcDisplayType, VTimeCodeDirection.Unknown, svtc.TotalSeconds);

         // min = 0

         checked
         {
            ulong fields = svtc.TotalFields;
            uint result = 0;

            try
            {
               // Inside checked, going below zero throws OverflowException, which is caught below
               // and turned into zero fields.
               if (this.offset < 0)
                  fields -= (ulong)-this.offset;
               else
                  fields += (ulong)this.offset;


               // Capped just under 100 hours, e.g. 180000 × 100 − 1 = 17999999 for 30000 per ten
               // minutes.
               if (fields > VTimeCode.FieldsPerHour(this.tcDisplayType) * 100UL)
                  fields = (VTimeCode.FieldsPerHour(this.tcDisplayType) * 100UL) - 1;


               result = (uint)fields;
            }
            catch (OverflowException)
            {
               result = 0;
            }
            // Direction is reset to Unknown, and the result always takes the display format.
            return new VTimeCode(svtc.TimeCodeType, VTimeCodeDirection.Unknown, result);
         }
      }
   }
}
