/*
 * Turns the arguments of an incoming OSC element into up to four integer values exposed as
 * bindable sources. GetValues walks the arguments in order, converts each supported type to int
 * and writes the first four into the stored properties read by the Arg1 to Arg4 getters. Serialize
 * and Deserialize write and read the base data, a version marker and the four stores in one fixed
 * order that both must keep.
 */
using System;
using System.Timers;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;


namespace Zalrafen.DeviceIO
{
  [MetaData]
  public class OSCInt : OSCBase
  {
    #region Avaliable Properties

    // Store Values
    protected VInt32 _Arg1;
    /// <summary>
    /// Stores start at 0 in BGroup.z and are never reset by GetValues. A message with fewer than
    /// four usable arguments therefore leaves the remaining slots at their earlier values.
    /// </summary>
    protected VInt32 _Arg2;
    protected VInt32 _Arg3;
    protected VInt32 _Arg4;

    [VBindable(VBindableSupport.Source)]
    [VCategory("Arguments")]
    public int Arg1
    {
      get
      {
        // Return Element by index
        return _Arg1.Value;
      }
    }

    [VBindable(VBindableSupport.Source)]
    [VCategory("Arguments")]
    public int Arg2
    {
      get
      {
        // Return Element by index
        return _Arg2.Value;
      }
    }

    [VBindable(VBindableSupport.Source)]
    [VCategory("Arguments")]
    public int Arg3
    {
      get
      {
        // Return Element by index
        return _Arg3.Value;
      }
    }

    [VBindable(VBindableSupport.Source)]
    [VCategory("Arguments")]
    public int Arg4
    {
      get
      {
        // Return Element by index
        return _Arg4.Value;
      }
    }

    #endregion

    public OSCInt(VSite site, string name)
      : base(site, name)
    {
      // Create Store Properties.
      _Arg1 = new VInt32(BGroup.z, this, 0);
      _Arg2 = new VInt32(BGroup.z, this, 0);
      _Arg3 = new VInt32(BGroup.z, this, 0);
      _Arg4 = new VInt32(BGroup.z, this, 0);
    }

    #region Serialization

    protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Serialize(serializer, context);

      // The version written here must match ReadVersion(1) in Deserialize, and the stores follow
      // in the order they are read back.
      serializer.WriteVersion(1);
      serializer.Write(_Arg1);
      serializer.Write(_Arg2);
      serializer.Write(_Arg3);
      serializer.Write(_Arg4);
    }

    protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Deserialize(deserializer, context);

      deserializer.ReadVersion(1);
      // Read back in the exact order Serialize wrote them, replacing the instances the constructor
      // created.
      _Arg1 = (VInt32)deserializer.ReadObject();
      _Arg2 = (VInt32)deserializer.ReadObject();
      _Arg3 = (VInt32)deserializer.ReadObject();
      _Arg4 = (VInt32)deserializer.ReadObject();
    }

    #endregion

    /// <summary>
    /// Only arguments of a recognised type raise count, so nulls and other types are skipped, and
    /// the loop stops after the fourth slot. Example: (null, 2.6f, false, "12") gives Arg1 = 3,
    /// Arg2 = 0 and Arg3 = 12, while Arg4 keeps its earlier value.
    /// </summary>
    protected override void GetValues(Zalrafen.OSC.OscElement element)
    {
      // For Counting Arguments
      int count = 0;
      // Loop through Args
      foreach (object o in element.Args)
      {
        // Each argument has its own try, so a failure is logged and the next argument is still
        // processed. count is raised before converting, so a failed argument still uses up its
        // slot.
        try
        {
          // Check for null
          if (o != null)
          {
            // Set Values on property
            if (o is float)
            {
              // Get Count
              count++;
              // Math.Round sends halves to the even neighbour, so 2.5f gives 2 and 3.5f gives 4.
              if (count == 1)
                _Arg1.SetValue((int)Math.Round((float)o));
              else if (count == 2)
                _Arg2.SetValue((int)Math.Round((float)o));
              else if (count == 3)
                _Arg3.SetValue((int)Math.Round((float)o));
              else if (count == 4)
                _Arg4.SetValue((int)Math.Round((float)o));
            }
            else if (o is int)
            {
              // Get Count
              count++;
              if (count == 1)
                _Arg1.SetValue((int)o);
              else if (count == 2)
                _Arg2.SetValue((int)o);
              else if (count == 3)
                _Arg3.SetValue((int)o);
              else if (count == 4)
                _Arg4.SetValue((int)o);
            }
            else if (o is bool)
            {
              // Get Count
              count++;
              if (count == 1)
                _Arg1.SetValue((bool)o ? 1 : 0);
              else if (count == 2)
                _Arg2.SetValue((bool)o ? 1 : 0);
              else if (count == 3)
                _Arg3.SetValue((bool)o ? 1 : 0);
              else if (count == 4)
                _Arg4.SetValue((bool)o ? 1 : 0);
            }
            else if (o is long)
            {
              // Get Count
              count++;
              // The cast does not clamp. A long or ulong outside the int range does not become
              // int.MaxValue or int.MinValue.
              if (count == 1)
                _Arg1.SetValue((int)(long)o);
              else if (count == 2)
                _Arg2.SetValue((int)(long)o);
              else if (count == 3)
                _Arg3.SetValue((int)(long)o);
              else if (count == 4)
                _Arg4.SetValue((int)(long)o);
            }
            else if (o is ulong)
            {
              // Get Count
              count++;
              if (count == 1)
                _Arg1.SetValue((int)(ulong)o);
              else if (count == 2)
                _Arg2.SetValue((int)(ulong)o);
              else if (count == 3)
                _Arg3.SetValue((int)(ulong)o);
              else if (count == 4)
                _Arg4.SetValue((int)(ulong)o);
            }
            else if (o is string)
            {
              // Get Count
              count++;
              // int.Parse here uses the current culture and accepts integer text only. "12" works,
              // while "2.5" throws and is logged.
              if (count == 1)
                _Arg1.SetValue(int.Parse((string)o));
              else if (count == 2)
                _Arg2.SetValue(int.Parse((string)o));
              else if (count == 3)
                _Arg3.SetValue(int.Parse((string)o));
              else if (count == 4)
                _Arg4.SetValue(int.Parse((string)o));
            }
          }
        }
        catch (Exception ex)
        {
          VLog.Error(this, SR.E20834, ex, VPopup.Never);
        }

        // Stop when Done
        if (count == 4)
          break;
      }
    }
  }
}
