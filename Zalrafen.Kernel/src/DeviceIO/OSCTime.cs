/*
 * Converts a 64-bit OSC time tag into a time code exposed as a bindable source. GetValues takes
 * the first ulong argument and reads it according to the Timebase setting. It is either a plain
 * count of seconds, or, through GetTotalSecondsOfTime, an NTP timestamp turned into seconds since
 * the start of the current day in local time or UTC. Serialize and Deserialize keep Timebase and
 * the time code in a fixed order, and OnDeserialization then clears the time code.
 */
using System;
using System.ComponentModel;
using System.Timers;

using Zalrafen.Config;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;


namespace Zalrafen.DeviceIO
{
  [MetaData]
  public class OSCTime : OSCBase
  {
    #region Protected Members

    // Store Values
    VInt32 _Timebase;
    /// <summary>
    /// Timebase is stored in BGroup.A, while the received time code is in BGroup.z.
    /// </summary>
    protected VTimecodeProperty _TimeCode;

    #endregion

    public OSCTime(VSite site, string name)
      : base(site, name)
    {
      // Create Store Properties.
      _Timebase = new VInt32(BGroup.A, this, (int)VTimeBase.LocalTime);
      _TimeCode = new VTimecodeProperty(BGroup.z, this, VTimeCode.Empty);
    }

    #region Serialization

    protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Serialize(serializer, context);
      serializer.WriteVersion(1);
      serializer.Write(_Timebase);
      serializer.Write(_TimeCode);
    }

    protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion(1);
      _Timebase = (VInt32)deserializer.ReadObject();
      _TimeCode = (VTimecodeProperty)deserializer.ReadObject();
    }

    protected override void OnDeserialization(object sender)
    {
      base.OnDeserialization(sender);
      // A loaded component starts with an empty time code instead of the one saved with it.
      if (_TimeCode != null)
        _TimeCode.Value = VTimeCode.Empty;
    }

    #endregion

    public enum VTimeBase
    {
      Zero,
      UTC,
      LocalTime
    }

    [VCategory("Timebase")]
    [DefaultValue(VTimeBase.LocalTime)]
    [VBindable]
    public VTimeBase Timebase
    {
      get { return (VTimeBase)_Timebase.Value; }
      set { _Timebase.SetValue((int)value); }
    }

    [VBindable(VBindableSupport.Source)]
    [VCategory("TimeCode")]
    public VTimeCode TimeCode
    {
      get { return _TimeCode.Value; }
    }

    protected override void GetValues(Zalrafen.OSC.OscElement element)
    {
      // Loop through Args
      foreach (object o in element.Args)
      {
        try
        {
          // Only the first ulong argument is used, and the break after setting the time code ends
          // the loop. If an exception occurs before that, it is logged and the loop tries the next
          // argument.
          if (o != null && o is ulong)
          {
            // Convert to UInt64
            ulong argTimeCode = (ulong)o;
            // Get Selected Timebase
            VTimeBase timebase = (VTimeBase)_Timebase.Value;

            // Declare new timecode
            VTimeCode newTimeCode = VTimeCode.Empty;

            switch (timebase)
            {
              // Assume Seconds
              case VTimeBase.Zero:
                // Seconds to TimeCode
                double TotalSeconds;
                // The upper 32 bits are whole seconds, and the lower 32 bits are a fraction of
                // 2^32. Example: upper 90 and lower 0x80000000 give 90.5 seconds. Results above
                // 36,000,000 seconds (10,000 hours) are capped.
                ulong SecondsFraction = argTimeCode >> 32;
                ulong SecondsBinary = argTimeCode & 0xFFFFFFFF;

                TotalSeconds = SecondsFraction + (SecondsBinary / 4294967296.0);
                if (TotalSeconds > 3600 * 10000)
                  TotalSeconds = 3600 * 10000; // Max Time

                // Every branch passes the F25 format and the Forwards direction, and hands the
                // time to the constructor as seconds.
                newTimeCode = new VTimeCode(
                  MachineConfigFile.CTiming.CTimecodeFormat.F25, //Fixed: fps doesn't matter
                  VTimeCodeDirection.Forwards,
                  TotalSeconds);
                break;
              // Assume LocalTime
              case VTimeBase.LocalTime:
                newTimeCode = new VTimeCode(
                  MachineConfigFile.CTiming.CTimecodeFormat.F25, //Fixed: fps doesn't matter
                  VTimeCodeDirection.Forwards,
                  GetTotalSecondsOfTime(argTimeCode, DateTimeKind.Local));
                break;
              // Assume UTC
              case VTimeBase.UTC:
                newTimeCode = new VTimeCode(
                  MachineConfigFile.CTiming.CTimecodeFormat.F25, //Fixed: fps doesn't matter
                  VTimeCodeDirection.Forwards,
                  GetTotalSecondsOfTime(argTimeCode, DateTimeKind.Utc));
                break;
            }

            // Set Component.
            _TimeCode.SetValue(newTimeCode);
            // Stop Parsing
            break;
          }
        }
        catch (Exception ex)
        {
          VLog.Error(this, SR.E20834, ex, VPopup.Never);
        }
      }
    }

    /// <summary>
    /// Splits the timestamp into whole seconds and a 2^32 fraction, converts both into
    /// 100-nanosecond ticks, and adds those ticks to the base date built below. It then subtracts
    /// the start of the current day for the chosen kind, giving seconds since midnight. Example: a
    /// stamp for today at 01:30 gives 5400, and any time before today's midnight returns 0.
    /// </summary>
    private static double GetTotalSecondsOfTime(ulong timeStamp, DateTimeKind timeKind)
    {

      // Convert Parts of Timestamp
      //https://en.wikipedia.org/wiki/NTP_timestamp_format
      //http://www.pool.ntp.org/de/use.html
      //http://www.ntp.org/ntpfaq/NTP-s-time.htm
      ulong NTPinSeconds = timeStamp >> 32;
      ulong NTPSeconds = timeStamp & 0xFFFFFFFF;

      //Ticks: 100 Nanoseconds
      ulong NTPinTicks = (NTPinSeconds * TimeSpan.TicksPerSecond) + (NTPSeconds * TimeSpan.TicksPerSecond / 4294967296);

      //Start-Date for Timestamp is 01/01/1900 12:00:00 AM
      DateTime baseDate = new DateTime(1900, 01, 01, 0, 0, 0, timeKind);

      // Add Ticks to get new DateTime
      baseDate = baseDate.AddTicks((long)NTPinTicks);

      // Calculate Seconds
      double seconds = 0;
      // The UTC branch measures from the start of today in UTC, and the other from the start of
      // today in local time.
      if (timeKind == DateTimeKind.Utc)
        seconds = baseDate.Subtract(DateTime.UtcNow.Date).TotalSeconds;
      else
        seconds = baseDate.Subtract(DateTime.Now.Date).TotalSeconds;

      // Always return Positive
      if (seconds < 0)
        return 0;
      else
        return seconds;
    }
  }
}
