/*
 * Turns the arguments of an incoming OSC element into up to four float values that other
 * components can bind to as sources. GetValues walks the element's arguments in order, converts
 * each supported type to float and writes the first four into the stored properties, which the
 * read-only Arg1 to Arg4 getters then return. Serialize and Deserialize write and read the base
 * data, a version marker and the four stores in one fixed order, so both must change together.
 */
using System;
using System.Globalization;
using System.Timers;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.DeviceIO
{
  [MetaData]
  public class OSCFloat : OSCBase
  {
    #region Avaliable Propeties

    // Store Values
    protected VSingle _Arg1;
    /// <summary>
    /// Each store starts at 0 in BGroup.z. GetValues never resets them, so a slot that no argument
    /// reaches keeps its earlier value.
    /// </summary>
    protected VSingle _Arg2;
    protected VSingle _Arg3;
    protected VSingle _Arg4;

    [VBindable(VBindableSupport.Source)]
    [VCategory("Arguments")]
    public float Arg1
    {
      get
      {
        // Return Element by index
        return _Arg1.Value;
      }
    }

    [VBindable(VBindableSupport.Source)]
    [VCategory("Arguments")]
    public float Arg2
    {
      get
      {
        // Return Element by index
        return _Arg2.Value;
      }
    }

    [VBindable(VBindableSupport.Source)]
    [VCategory("Arguments")]
    public float Arg3
    {
      get
      {
        // Return Element by index
        return _Arg3.Value;
      }
    }
    
    [VBindable(VBindableSupport.Source)]
    [VCategory("Arguments")]
    public float Arg4
    {
      get
      {
        // Return Element by index
        return _Arg4.Value;
      }
    }
    
    #endregion

    public OSCFloat(VSite site, string name)
      : base(site, name)
    {
      // Create Store Properties.
      _Arg1 = new VSingle(BGroup.z, this, 0F);
      _Arg2 = new VSingle(BGroup.z, this, 0F);
      _Arg3 = new VSingle(BGroup.z, this, 0F);
      _Arg4 = new VSingle(BGroup.z, this, 0F);
    }

    #region Serialization

    protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Serialize(serializer, context);

      // This version number is the one Deserialize checks with ReadVersion(1). The four stores
      // follow in the order Deserialize reads them back.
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
      // Replaces the stores created by the constructor with the deserialized instances, read in
      // exactly the order Serialize wrote them.
      _Arg1 = (VSingle)deserializer.ReadObject();
      _Arg2 = (VSingle)deserializer.ReadObject();
      _Arg3 = (VSingle)deserializer.ReadObject();
      _Arg4 = (VSingle)deserializer.ReadObject();
    }

    #endregion

    /// <summary>
    /// Only arguments of a recognised type raise count, so nulls and other types are skipped
    /// without using a slot, and the loop stops once the fourth slot is filled. Example: arguments
    /// (null, 2.5f, true, 7L, 9) give Arg1 = 2.5, Arg2 = 1, Arg3 = 7 and Arg4 = 9.
    /// </summary>
    protected override void GetValues(Zalrafen.OSC.OscElement element)
    {
      // For Counting Arguments
      int count = 0;
      // Loop through Args
      foreach (object o in element.Args)
      {
        // The try covers a single argument, so a failed conversion is logged and the loop goes on
        // with the next one. count is raised before the conversion, so a string that fails to
        // parse still takes its slot. For example, ("x", 3) leaves Arg1 unchanged and sets Arg2 to
        // 3.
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
              if (count == 1)
                _Arg1.SetValue((float)o);
              else if (count == 2)
                _Arg2.SetValue((float)o);
              else if (count == 3)
                _Arg3.SetValue((float)o);
              else if (count == 4)
                _Arg4.SetValue((float)o);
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
              // true is stored as 1 and false as 0.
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
              // A long converts to the nearest float, so values larger than 2^24 in magnitude can
              // lose their lowest digits. For example, 16777217 becomes 16777216. The ulong branch
              // below behaves the same way.
              if (count == 1)
                _Arg1.SetValue((float)(long)o);
              else if (count == 2)
                _Arg2.SetValue((float)(long)o);
              else if (count == 3)
                _Arg3.SetValue((float)(long)o);
              else if (count == 4)
                _Arg4.SetValue((float)(long)o);
            }
            else if (o is ulong)
            {
              // Get Count
              count++;
              if (count == 1)
                _Arg1.SetValue((float)(ulong)o);
              else if (count == 2)
                _Arg2.SetValue((float)(ulong)o);
              else if (count == 3)
                _Arg3.SetValue((float)(ulong)o);
              else if (count == 4)
                _Arg4.SetValue((float)(ulong)o);
            }
            else if (o is string)
            {
              // Get Count
              count++;
              // float.Parse uses the invariant culture, so "1.5" parses the same on every
              // machine. Text that is not a number throws here.
              if (count == 1)
                _Arg1.SetValue(float.Parse((string)o, CultureInfo.InvariantCulture));
              else if (count == 2)
                _Arg2.SetValue(float.Parse((string)o, CultureInfo.InvariantCulture));
              else if (count == 3)
                _Arg3.SetValue(float.Parse((string)o, CultureInfo.InvariantCulture));
              else if (count == 4)
                _Arg4.SetValue(float.Parse((string)o, CultureInfo.InvariantCulture));
            }
          }
        }
        catch (Exception ex)
        {
          // The failure is logged and swallowed, and the slot for this argument keeps its previous
          // value.
          VLog.Error(this, SR.E20834, ex, VPopup.Never);
        }

        // Stop when Done
        if (count == 4)
          break;
      }
    }
  }
}
