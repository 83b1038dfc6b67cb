/*
 * Turns renderer uptime into a float output that moves between Min and Max in a shape picked by
 * Function, and fires OnRepeat each time the period count changes. ValidateComponent2 does three
 * passes, one per group. Group A copies the properties into cached fields and sets valuesOk. Group
 * B rebuilds the random generator from GetRandomSeed. Group Z calls GenerateValue, which reads
 * only those cached fields and writes the result into _Value. OneShotInvoke and ResetInvoke change
 * the oneShot state or reseed the generator, then invalidate Z. GenerateValue stamps lastTime on
 * every call, so the Relative, OneShot and Infinite modes move forward by the time elapsed between
 * calls.
 */
using System;
using System.ComponentModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Nodes.Material;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Nodes;
using Zalrafen.Designer.Shared;

using System.Runtime.Serialization;

using static Zalrafen.Kernel.Tools.RandomMurMur;

namespace Zalrafen.Basics
{
  [MetaData]
  [CustomVerbs("Zalrafen.Designer.Wizards.MoverCV, Zalrafen.Designer", typeof(ICustomVerbs))]
  public class Mover : VComponent, IValueGenerator
  {
    #region Variables

    private VStaticEvent  _OnRepeat;
    private VStaticMethod _Nudge;
    private VStaticMethod _Reset;
    private VInt32        _Mode;
    private VSingle       _Duration;
    private VSingle       _Offset;
    private VInt32        _Function;
    private VBoolean      _Swing;
    private VSingle       _Min;
    private VSingle       _Max;
    private VInt32        _Seed;
    private VSingle       _Value;

    #endregion

    #region Constructor

    public Mover(VSite site, [System.ComponentModel.Localizable(false)] string name) :
      base(site, name)
    {
      // Mode, duration and range ports sit in A|Z, so changing one re-caches the values and
      // recomputes the output. Seed sits in B|Z, so changing it also builds a new VRandom.
      _Mode     = new VInt32   (BGroup.A | BGroup.Z, this, (int)MoverMode.Absolute);
      _Seed     = new VInt32   (BGroup.B | BGroup.Z, this, 0);

      _Duration = new VSingle  (BGroup.A | BGroup.Z, this, 1f);
      _Offset   = new VSingle  (BGroup.A | BGroup.Z, this, 0f);

      _Swing    = new VBoolean (BGroup.A | BGroup.Z, this, true);
      _Function = new VInt32   (BGroup.A | BGroup.Z, this, 0);

      _Min      = new VSingle  (BGroup.A | BGroup.Z, this, -1f);
      _Max      = new VSingle  (BGroup.A | BGroup.Z, this, 1f);

      // _Value is the only member of the lowercase z group, which GenerateValue adds to the
      // returned groups when the output changes.
      _Value    = new VSingle  (BGroup.z, this, 0f);

      _OnRepeat = new VStaticEvent 
      ( BGroup.b	, this, "OnRepeat", "Events", 
        SR.Node_Mover_OnRepeat, "*");

      // Each static method is built with the name of its handler, OneShotInvoke or ResetInvoke,
      // which are defined further down.
      _Nudge    = new VStaticMethod(BGroup.Z	, this, "Nudge", "OneShotInvoke");
      _Reset    = new VStaticMethod(BGroup.Z	, this, "Reset", "ResetInvoke");

      _Min.Favored = true;
      _Max.Favored = true;
    }

    public override VSourceType SourceType
    {
      get
      {
        return Zalrafen.Kernel.CModel.VSourceType.Animation;
      }
    }

    /// <summary>
    /// Matches the three branches of ValidateComponent2; a group left out here would never reach
    /// its branch.
    /// </summary>
    protected override BGroup InputGroups
    {
      get
      {
        return BGroup.A | BGroup.B | BGroup.Z;
      }
    }

    #endregion

    #region Properties

    [ VCategory ("Speed") ]
    [ DefaultValue ( MoverMode.Absolute ) ]
    [ VBindable]
    public MoverMode Mode
    {
      get { return  (MoverMode) _Mode.Value; }
      set { _Mode.SetValue((int) value);     }
    }


    [ VCategory ("Speed") ]
    [ DefaultValue ( 1.0f ) ]
    [ MinMax (0.0f) ]
    [ Unit ("s") ]
    [ VBindable]
    public float Duration
    {
      get { return  _Duration.Value;  }
      set { _Duration.SetValue(value);}
    }

    [ VCategory ("Speed")]
    [ DefaultValue ( 0.0f ) ]
    [ VBindable]
    public float Offset
    {
      get { return   (float) _Offset.Value;}
      set { _Offset.SetValue( value);     }
    }

    [ VCategory ("Range") ]
    [ DefaultValue ( MoveFunction.Linear ) ]
    [ VBindable]
    [ Zalrafen.Kernel.CModel.Sort(10)]
    public MoveFunction Function
    {
      get { return  (MoveFunction) _Function.Value; }
      set { _Function.SetValue((int) value);        }
    }

    [ VCategory ("Range") ]
    [ DefaultValue (true) ]
    [ VBindable]
    [ Zalrafen.Kernel.CModel.Sort(15)]
    public bool Swing
    {
      get { return    _Swing.Value;}
      set { _Swing.SetValue(value);}
    }

    [ VCategory ("Range") ]
    [ DefaultValue ( -1.0f ) ]
    [ VBindable]
    [ Zalrafen.Kernel.CModel.Sort(20)]
    public float Min
    {
      get { return  _Min.Value; }
      set { _Min.SetValue(value);}
    }

    [ VCategory ("Range") ]
    [ DefaultValue (1.0f ) ]
    [ VBindable]
    [ Zalrafen.Kernel.CModel.Sort(30)]
    public float Max
    {
      get { return   _Max.Value; }
      set { _Max.SetValue(value);}
    }

    [ VCategory ("Range") ]
    [ DefaultValue (0) ]
    [ VBindable]
    [ Zalrafen.Kernel.CModel.Sort(40)]
    public int Seed
    {
      get { return   _Seed.Value; }
      set { _Seed.SetValue(value);}
    }

    [ VCategory ("Value") ]
    [VBindable(VBindableSupport.Source)]
    public float Value
    {
      get { return  _Value.Value; }
    }

    #endregion

    #region ComponentImplementation

    /// <summary>
    /// Runtime caches filled by the group A and B passes; GenerateValue reads these, never the V*
    /// ports.
    /// </summary>
    int?      lastSeed;
    double    lastPeriod;
    bool      valuesOk;

    double 	  duration = 0f;
    double    offset   = 0f;

    double 	  min = 0f;
    double 	  max = 0f;
    double    range  = 0f;
    bool      swing = false;
    MoveFunction  func;
    MoverMode     mode;

    private VRandom rdm;


    /// <summary>
    /// The write order here must match the read order in Deserialize exactly, since values are read
    /// back by position. Seed comes last.
    /// </summary>
    protected override void Serialize(ISerializer serializer,	StreamingContext context) 
    {
      const int version = 3;
      base.Serialize(serializer, context);
      serializer.WriteVersion ((byte)version);

      serializer.Write(_Mode);
      serializer.Write(_Duration);
      serializer.Write(_Offset);
      serializer.Write(_Swing);
      serializer.Write(_Function);

      serializer.Write(_Min);
      serializer.Write(_Max);
      serializer.Write(_Value);

      serializer.Write(_OnRepeat);
      serializer.Write(_Nudge);
      serializer.Write(_Reset);

      serializer.Write(_Seed);

    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      const int version = 3;
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion ((byte)version);

      _Mode     = (VInt32)   deserializer.ReadObject();
      _Duration	= (VSingle)  deserializer.ReadObject();
      _Offset 	= (VSingle)  deserializer.ReadObject();
      _Swing     = (VBoolean) deserializer.ReadObject();
      _Function = (VInt32)   deserializer.ReadObject();
      _Min      = (VSingle)  deserializer.ReadObject();
      _Max      = (VSingle)  deserializer.ReadObject();
      _Value	  = (VSingle)  deserializer.ReadObject();

      _OnRepeat = (VStaticEvent) deserializer.ReadObject();
      _Nudge    = (VStaticMethod)deserializer.ReadObject();
      _Reset    = (VStaticMethod)deserializer.ReadObject();

      _Seed = (VInt32) deserializer.ReadObject();

      // reset stream
      newRdmValue = true;
    }

    /// <summary>
    /// The first A pass always counts as a mode change, because the field mode starts as 0 and
    /// MoverMode has no member with that value.
    /// </summary>
    protected override BGroup ValidateComponent2(	VRenderer renderer, VDevice device, BGroup groups)
    {
      if ((groups & BGroup.A) != 0)
      {
        duration 		= _Duration.Value;
        offset 		= _Offset.Value;
        min		= _Min.Value;
        max		= _Max.Value;
        range 		= max - min;
        swing    = _Swing.Value;
        func 		= (MoveFunction) _Function.Value;

        var newMode = (MoverMode) _Mode.Value;
        if (mode != newMode) 
        {
          // A new mode restarts timing from now and leaves the one-shot modes stopped (oneShot -1)
          // until they are nudged.
          lastTime = VRenderer.RendererUpTime;
          relTime = 0;
          mode = newMode;
          oneShot = -1;
        }
        valuesOk = true;
      }

      // The generator is rebuilt on every B pass; with Seed 0 this draws a new time-based seed
      // each time.
      if ((groups & BGroup.B) != 0)
      {
        int hash;
        var seed = GetRandomSeed(false, out hash);
        rdm = new VRandom ((ulong) seed, hash);
      }

      if ((groups & BGroup.Z) != 0)
      {
        GenerateValue(renderer, ref groups);
      }

      return groups;
    }

    /// <summary>
    /// Returns the seed and sets hash for VRandom. With reset true and an earlier seed, the last
    /// seed is reused, so the random sequence plays again. A nonzero Seed mixes in the range. For
    /// example, Seed 5, Duration 1, Min -1 and Max 1 give 5 + 1 - 10 + 100 = 96 with a fixed hash.
    /// Seed 0 XORs the low 32 bits of the clock ticks with the object hash.
    /// </summary>
    int GetRandomSeed(bool reset, out int hash)
    {

      // In testing mode the result is a constant seed unless Seed equals the compared value; in
      // that case a time-based seed is used.
      if (Zalrafen.Kernel.Sys.UserStartupOptions.Testing)
      {
        if (Seed != 222222)
        {
          hash = ID.GetHashCode();
          return 999;
        }
        else
        {
          lastSeed = (int)(DateTime.Now.Ticks & 0xffffffff)
                      ^ GetHashCode();

          hash = GetHashCode();
          return lastSeed.Value;      
        }
      }

      if (reset && lastSeed.HasValue)
      {
        if (Seed != 0)
          hash = 0x872B1;
        else
          hash = GetHashCode();
        
        return lastSeed.Value;
      }

      if (Seed != 0)
      {
        lastSeed = Seed 
          + (int)(Duration+0.5f) 
          + (int)(Min*10) 
          + (int)(Max*100);
        hash = 0x872B1;
      }
      else
      {
        lastSeed = (int)(DateTime.Now.Ticks & 0xffffffff)
                    ^ GetHashCode();
        hash = GetHashCode();
      }

      return lastSeed.Value;
    }

    #endregion

    #region IValueGenerator Implementation

    public enum MoveFunction
    {
      Linear = 0,
      Sine,
      Cosine,
      Alternate,
      Random,
      Infinite,
    }

    /// <summary>
    /// Values start at 1, so a cast from a stored 0 matches no member.
    /// </summary>
    public enum MoverMode
    {
      Absolute = 1,
      Relative,
      OneShot, 
      Infinite
    }

    bool         newRdmValue = true;
    double         lastPerc = 0;
    double		   lastValue=0;

    double		   lastTime=0;
    double         relTime=0;
    /// <summary>
    /// oneShot state: -1 stopped at the start, 0 start requested, 1 running, 2 finished and holding
    /// the end value.
    /// </summary>
    int            oneShot=0;


    [VCategory("Control")]
    [HelpDescription("Starts the Mover if it is in OneShot mode.")]
    [ManagedIcon("AppIcons.Misc.Control_Next")]
    private void OneShotInvoke(object sender, System.EventArgs e)
    {
      if (valuesOk)
      {
        if (mode==MoverMode.OneShot || mode ==  MoverMode.Infinite)
        {
          oneShot = 0;
          Invalidate (BGroup.Z);
        }
      }

    }

    [VCategory("Control")]
    [HelpDescription("Stops the Mover if it is in OneShot mode.")]
    [ManagedIcon("AppIcons.Misc.Reset")]
    private void ResetInvoke(object sender, System.EventArgs e)
    {
      if (valuesOk)
      {
        if (this.func == MoveFunction.Random)
        {
          int hash;
          var seed = GetRandomSeed(true, out hash);
          rdm = new VRandom ((ulong) seed, hash);

          Invalidate (BGroup.Z);
        }
        else
        {
          if (mode==MoverMode.OneShot || mode ==  MoverMode.Infinite)
          {
            oneShot = -1;
            Invalidate (BGroup.Z);
          }
        }
      }
    }


    /// <summary>
    /// The output is written only when valuesOk is set and duration &gt; 0; otherwise _Value keeps
    /// its old value and only lastTime moves.
    /// </summary>
    public void GenerateValue(VRenderer renderer, ref BGroup groups)
    {
      if (valuesOk)
      {

        var ret = min;

        if (duration > 0)
        {
          double repeat = 0 ;
          double perc = 0;

          switch (mode)
          {   
            // Absolute mode uses wall uptime. For example, uptime 3.7, offset 0 and duration 2
            // give p = 1.7, repeat 1 and perc 0.85.
            case MoverMode.Absolute:
              double ti = VRenderer.RendererUpTime;
              ti += offset;

              double p   = ti % duration;
              repeat = System.Math.Floor(ti /duration);
              perc = p / duration;
              break;

            case MoverMode.Relative:
              // Relative mode adds elapsed time divided by the current duration. A new Duration
              // therefore changes the speed from now on without a jump. relTime 2.3 gives repeat 2
              // and perc 0.3.
              relTime += (VRenderer.RendererUpTime - lastTime)/duration;

              repeat = System.Math.Floor(relTime);
              perc = relTime - repeat;   

              break;

            case MoverMode.OneShot:
            case MoverMode.Infinite:

              if (oneShot == -1)
              {

                // While stopped, perc and repeat are 0 and lastPeriod becomes 0, so no OnRepeat
                // fires.
                relTime = 0;
                perc = 0;
                lastPeriod = repeat;

              }
              else
              {
                //restart
                if (oneShot == 0)
                {
                  // Restart: lastPerc -1 and newRdmValue make the Random function draw a fresh
                  // value at the start of the run.
                  relTime = 0;
                  lastTime = VRenderer.RendererUpTime;
                  oneShot = 1;
                  newRdmValue = true;
                  lastPerc = -1;
                }

                // is running
                if (oneShot == 1)
                {
                  relTime +=  (VRenderer.RendererUpTime - lastTime)/duration;

                  // OneShot holds at perc 1 and raises repeat once, so OnRepeat fires a single
                  // time. Infinite keeps the overshoot: relTime 1.2 becomes perc 0.2 in the next
                  // cycle.
                  if (relTime >= 1)
                  {
                    if (mode == MoverMode.OneShot)
                    {
                      //stop it
                      oneShot = 2;
                      perc = 1;
                      repeat = lastPeriod + 1;
                    }
                    else if (mode == MoverMode.Infinite)
                    {
                      relTime -= 1;
                      perc = relTime;
                      repeat = lastPeriod + 1;

                      lastTime = VRenderer.RendererUpTime;
                      oneShot = 1;
                      newRdmValue = true;
                      lastPerc = -1;
                    }                   
                  }
                  else
                  {
                    perc   = relTime;   
                    repeat = lastPeriod;
                  }
                }
                else
                {
                  //keep wait
                  repeat = lastPeriod;
                  // Finished (state 2): the output stays at the end of the curve.
                  perc = 1;
                }
              }   
              break;

          }


          // Each case maps perc in [0,1] to a value around min and range. With swing, the curve
          // goes out and back within one period.
          switch (func)
          {
            case MoveFunction.Linear:
              // Linear swing is a triangle. With min -1 and max 1, perc 0.25 gives (1 - 0.5) * 2 -
              // 1 = 0.
              if (swing)
                ret = (1-System.Math.Abs(perc-0.5)*2) * range + min;
              else
                ret = (perc) * range + min;

              break;

            // Sine with swing is a full wave centred between min and max. Without swing,
            // sin(pi*perc) rises from min to max and falls back once per period.
            case MoveFunction.Sine:
              if (swing)
                ret = (System.Math.Sin ((2*System.Math.PI)*perc)+1)/2 * range + min;
              else
                ret = (System.Math.Sin (System.Math.PI*perc)) * range + min;
              
              break;

            // Cosine without swing falls from max at perc 0 to min at perc 1.
            case MoveFunction.Cosine:
              if (swing)
                ret = (System.Math.Cos ((2*System.Math.PI)*perc)+1)/2 * range + min;
              else
                ret = ((System.Math.Cos (System.Math.PI*perc)+1)/2) * range + min;

              break;

            case MoveFunction.Alternate:
              // Square wave: min in the first half of the period, max in the second.
              if (perc < 0.5)
                ret = min;
              else
                ret = max;

              break;

            case MoveFunction.Random:
              // A new value is drawn once per period, uniformly between min and max whichever is
              // larger. A drop of perc below lastPerc marks a wrap, and the next call then draws.
              if (newRdmValue)
              {
                var smallnum=min;
                if (max < min)
                  smallnum = max;

                lastValue = (rdm.NextDouble()*(System.Math.Abs(max-min))) + smallnum;
                newRdmValue =false;
              }
              else
              {
                if (perc < lastPerc)
                  newRdmValue = true;
                lastPerc = perc;
              }
              ret = lastValue;
              break;
            case MoveFunction.Infinite:
              // Grows without bound. With min 0, max 1, duration 2 and Offset 0, uptime 10 gives
              // 5.
              ret = (VRenderer.RendererUpTime + Offset) / duration * range + min;
              break;
          }


          // _OnRepeat.EnqueueFire is not fired directly from here; the event is queued. Group z is
          // flagged only when SetValue returns true.
          if (_Value.SetValue((float) ret))
            groups |= BGroup.z;

          if (repeat != lastPeriod)
          {
            lastPeriod = repeat;
            _OnRepeat.EnqueueFire( System.EventArgs.Empty);
          }
        }
      }

      // Stamped on every call, including when no value is produced, so relative timing never
      // counts a stale gap twice.
      lastTime = VRenderer.RendererUpTime;
    }
    #endregion

  }
}
