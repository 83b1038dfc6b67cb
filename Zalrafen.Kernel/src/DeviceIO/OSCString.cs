/*
 * Passes the text arguments of an incoming OSC element on as up to four bindable string sources.
 * GetValues stores the first four string arguments, in order, into the stored properties read by
 * the Arg1 to Arg4 getters. Serialize and Deserialize handle the base data, a version marker and
 * the four stores in one fixed order.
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
  public class OSCString : OSCBase
  {
    #region Avaliable Properties

    // Store Values
    protected VString _Arg1;
    /// <summary>
    /// Each store starts as an empty string in BGroup.z. GetValues overwrites only the slots for
    /// which a string arrives, so the others keep their earlier text.
    /// </summary>
    protected VString _Arg2;
    protected VString _Arg3;
    protected VString _Arg4;

    [VBindable(VBindableSupport.Source)]
    [VCategory("Arguments")]
    public string Arg1
    {
      get
      {
        // Return Element by index
        return _Arg1.Value;
      }
    }

    [VBindable(VBindableSupport.Source)]
    [VCategory("Arguments")]
    public string Arg2
    {
      get
      {
        // Return Element by index
        return _Arg2.Value;
      }
    }

    [VBindable(VBindableSupport.Source)]
    [VCategory("Arguments")]
    public string Arg3
    {
      get
      {
        // Return Element by index
        return _Arg3.Value;
      }
    }

    [VBindable(VBindableSupport.Source)]
    [VCategory("Arguments")]
    public string Arg4
    {
      get
      {
        // Return Element by index
        return _Arg4.Value;
      }
    }

    #endregion

    public OSCString(VSite site, string name)
      : base(site, name)
    {
      // Create Store Properties.
      _Arg1 = new VString(BGroup.z, this, "");
      _Arg2 = new VString(BGroup.z, this, "");
      _Arg3 = new VString(BGroup.z, this, "");
      _Arg4 = new VString(BGroup.z, this, "");
    }

    #region Serialization

    protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Serialize(serializer, context);

      // The version and the order of the four stores must match what Deserialize reads.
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
      // Read in the same order Serialize wrote them, replacing the constructor's instances.
      _Arg1 = (VString)deserializer.ReadObject();
      _Arg2 = (VString)deserializer.ReadObject();
      _Arg3 = (VString)deserializer.ReadObject();
      _Arg4 = (VString)deserializer.ReadObject();

    }

    #endregion

    /// <summary>
    /// Only string arguments raise count, so other types neither fill a slot nor shift the later
    /// ones. Example: (1, "a", 2.0f, "b") gives Arg1 = "a" and Arg2 = "b", with Arg3 and Arg4
    /// unchanged. The loop stops after the fourth string.
    /// </summary>
    protected override void GetValues(Zalrafen.OSC.OscElement element)
    {
      // For Counting Arguments
      int count = 0;
      // Loop through Args
      foreach (object o in element.Args)
      {
        try
        {
          // Check for null
          if (o != null)
          {
            // Set Values on property
            if (o is string)
            {
              // Get Count
              count++;
              if (count == 1)
                _Arg1.SetValue((string)o);
              else if (count == 2)
                _Arg2.SetValue((string)o);
              else if (count == 3)
                _Arg3.SetValue((string)o);
              else if (count == 4)
                _Arg4.SetValue((string)o);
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
