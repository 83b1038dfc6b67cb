/*
 * Converts an input timecode plus a float offset into derived outputs: the shifted timecode, total
 * seconds, hour, minute, second, frame, field, direction and an invalid flag. Timecode and Offset
 * are the inputs. Each validation pass with A dirty rewrites every output from them and reports
 * group a as changed. The outputs expose only getters, so in this class they are set only by the
 * constructor, deserialization and ValidateComponent2. Serialization writes all eleven properties
 * in a fixed order under version 3, and the category hooks order the grid as Timecode, Total,
 * Time.
 */
using System;
using System.ComponentModel;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Utilities;
using Zalrafen.Config;




namespace Zalrafen.DeviceIO
{
   [MetaData]
   public class VTCConverter : VComponent, IManagedCategories
   {
      /// <summary>
      /// Inputs live in group A and derived outputs in a (the source group of A), so a change to either input
      /// recomputes every output in one pass.
      /// </summary>
      protected VTimecodeProperty _Timecode;
      /// <summary>
      /// Shift applied to _Timecode through GetNewTimeCode; an offset of exactly zero bypasses that
      /// call.
      /// </summary>
      protected VSingle _Offset;
      protected VTimecodeProperty _TimecodeNew;
      /// <summary>
      /// Held as an int and cast back to VTimeCodeDirection by the Direction getter.
      /// </summary>
      protected VInt32 _Direction;
      /// <summary>
      /// True when the input timecode's format is CTimecodeFormat.Invalid.
      /// </summary>
      protected VBoolean _Invalid;
      protected VSingle _TotalSeconds;
      protected VInt32 _Hour;
      protected VInt32 _Minute;
      protected VInt32 _Second;
      protected VInt32 _Frame;
      protected VInt32 _Field;


      /// <summary>
      /// Only group A counts as input, so writing the a outputs does not send this node back
      /// into validation.
      /// </summary>
      protected override BGroup InputGroups { get { return BGroup.A; } }


      public VTCConverter(VSite site, string name)
         : base(site, name)
      {
         // Every property starts empty or zero, so before the first validation pass the outputs
         // read as these defaults rather than values derived from the input.
         _Timecode = new VTimecodeProperty(BGroup.A, this, VTimeCode.Empty);
         _Offset = new VSingle(BGroup.A, this, 0.0f);
         _TimecodeNew = new VTimecodeProperty(BGroup.a, this, VTimeCode.Empty);
         _TotalSeconds = new VSingle(BGroup.a, this, 0.0f);
         _Hour = new VInt32(BGroup.a, this, 0);
         _Minute = new VInt32(BGroup.a, this, 0);
         _Second = new VInt32(BGroup.a, this, 0);
         _Frame = new VInt32(BGroup.a, this, 0);
         _Field = new VInt32(BGroup.a, this, 0);
         _Direction = new VInt32(BGroup.a, this, 0);
         _Invalid = new VBoolean(BGroup.a, this, false);
      }


#region Serialisation
      protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
      {
         base.Serialize(serializer, context);
         // Version 3 must match the ReadVersion in Deserialize, and this Write order must match
         // the ReadObject order there, or a property would be read into the wrong field and fail
         // its cast.
         serializer.WriteVersion((byte)3);
         serializer.Write(_Timecode);
         serializer.Write(_Offset);
         serializer.Write(_TimecodeNew);
         serializer.Write(_TotalSeconds);
         serializer.Write(_Hour);
         serializer.Write(_Minute);
         serializer.Write(_Second);
         serializer.Write(_Frame);
         serializer.Write(_Field);
         serializer.Write(_Direction);
         serializer.Write(_Invalid);
      }

      protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
      {
         base.Deserialize(deserializer, context);
         deserializer.ReadVersion((byte)3);
         // Property objects are replaced wholesale from the stream, in the same order Serialize
         // wrote them.
         _Timecode = (VTimecodeProperty)deserializer.ReadObject();
         _Offset = (VSingle)deserializer.ReadObject();
         _TimecodeNew = (VTimecodeProperty)deserializer.ReadObject();
         _TotalSeconds = (VSingle)deserializer.ReadObject();
         _Hour = (VInt32)deserializer.ReadObject();
         _Minute = (VInt32)deserializer.ReadObject();
         _Second = (VInt32)deserializer.ReadObject();
         _Frame = (VInt32)deserializer.ReadObject();
         _Field = (VInt32)deserializer.ReadObject();
         _Direction = (VInt32)deserializer.ReadObject();
         _Invalid = (VBoolean)deserializer.ReadObject();
      }
#endregion


#region Properties
      [VCategory("Timecode"), Sort(1)]
      public VTimeCode Timecode
      {
         get
         {
            return _Timecode.Value; 
         }
         set
         {
            // An equal value skips SetValue; the Offset setter below has no such check and always
            // calls it.
            if (!_Timecode.Value.Equals(value))
            {
               _Timecode.SetValue(value);
            }
         }
      }

      [System.ComponentModel.DefaultValue(0f)]
      [VCategory("Timecode"), Sort(2)]
      public float Offset
      {
         get
         {
            return _Offset.Value;
         }
         set
         {
            _Offset.SetValue(value);
         }
      }

      [VBindable(VBindableSupport.Source)]
      [VCategory("Timecode"), Sort(1)]
      public VTimeCode TimecodeNew
      {
         get
         {
            return _TimecodeNew.Value;
         }
      }

      [VBindable(VBindableSupport.Source)]
      [VCategory("Timecode"), Sort(2)]
      public VTimeCodeDirection Direction
      {
         get
         {
            // Reverses the (int) cast made when ValidateComponent2 stores the direction.
            return (VTimeCodeDirection)_Direction.Value;
         }
      }

      [VBindable(VBindableSupport.Source)]
      [VCategory("Timecode"), Sort(2)]
      public bool Invalid
      {
         get
         {
            return _Invalid.Value;
         }
      }

      [VBindable(VBindableSupport.Source)]
      [VCategory("Total")]
      public float TotalSeconds
      {
         get
         {
            return _TotalSeconds.Value;
         }
      }

      [VBindable(VBindableSupport.Source)]
      [VCategory("Time"), Sort(1)]
      public int Hour
      {
         get
         {
            return _Hour.Value;
         }
      }

      [VBindable(VBindableSupport.Source)]
      [VCategory("Time"), Sort(2)]
      public int Minute
      {
         get
         {
            return _Minute.Value;
         }
      }

      [VBindable(VBindableSupport.Source)]
      [VCategory("Time"), Sort(3)]
      public int Second
      {
         get
         {
            return _Second.Value;
         }
      }

      [VBindable(VBindableSupport.Source)]
      [VCategory("Time"), Sort(4)]
      public int Frame
      {
         get
         {
            return _Frame.Value;
         }
      }

      [VBindable(VBindableSupport.Source)]
      [VCategory("Time"), Sort(5)]
      public int Field
      {
         get
         {
            return _Field.Value;
         }
      }

#endregion


      /// <summary>
      /// Recomputes all outputs whenever group A is dirty and reports a as changed so bound
      /// consumers refresh.
      /// </summary>
      protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
      {
       
         if ((groups & BGroup.A) != 0)
         {
            VTimeCode t = _Timecode.Value;
            float offset = _Offset.Value;
            // Exact float comparison: only a zero offset takes the copy branch, so an offset of
            // 0.0001 still goes through GetNewTimeCode.
            if (offset == 0)
            {
               // With no offset the input is mirrored unchanged; for example TotalSeconds becomes
               // (float)t.TotalSeconds of the input itself.
               _TimecodeNew.SetValue(t);
               _TotalSeconds.SetValue((float)t.TotalSeconds);
               _Hour.SetValue(t.Hours);
               _Minute.SetValue(t.Minutes);
               _Second.SetValue(t.Seconds);
               _Frame.SetValue(t.Frames);
               _Field.SetValue(t.Fields);
               _Direction.SetValue((int)t.Direction);
               _Invalid.SetValue(t.TimeCodeType == MachineConfigFile.CTiming.CTimecodeFormat.Invalid);
            }
            else
            {
               // The shifted timecode keeps the input's TimeCodeType, and the time outputs below
               // are read from the shifted value t2.
               VTimeCode t2 = t.GetNewTimeCode(t.TimeCodeType, offset);
               _TimecodeNew.SetValue(t2);
               _TotalSeconds.SetValue((float)t2.TotalSeconds);
               _Hour.SetValue(t2.Hours);
               _Minute.SetValue(t2.Minutes);
               _Second.SetValue(t2.Seconds);
               _Frame.SetValue(t2.Frames);
               _Field.SetValue(t2.Fields);
               _Direction.SetValue((int)t2.Direction);
               _Invalid.SetValue(t.TimeCodeType == MachineConfigFile.CTiming.CTimecodeFormat.Invalid);
            }

            // All outputs were rewritten above, so a is flagged even when no value actually
            // changed.
            groups |= BGroup.a;
         }
         

         // Groups other than A pass through untouched; when A is absent nothing is recomputed and
         // a is not added.
         return groups;
      }




#region Managed Categories
      public bool CanSort
      {
         get
         {
            return true;
         }
      }

      [System.ComponentModel.Localizable(false)]
      private static readonly string[] SORTED = { "Timecode", "Total", "Time" };
      public string[] GetDefaultCollapsed()
      {
         return null;
      }

      public string[] GetSortedCats()
      {
         return SORTED;
      }
#endregion
   }
}
