/*
 * Moves its Value toward Target over Duration time units along one of two curve shapes: a cosine
 * segment for Function_1 and a hyperbolic tangent otherwise. ValidateComponent2 latches duration,
 * target and curve choice whenever the Input group is validated, and it starts interpolation. Each
 * later Input or Frame pass calls GenerateValue, which fits curve coefficients when the target
 * changes and then evaluates the curve at the time accumulated from VRenderer.RendererUpTime. The
 * fields interpolating, lastTime, elapsedSum, velocity and lastTarget carry this state between
 * passes and are reset together when the motion ends or Active is switched off.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Basics
{
	[Serializable()]
    [Category("Logic")]
	[VToolBoxItem("Damper", "Damp", "Icons.Damper.png", "Zalrafen.Nodes.Design", BaseItem = typeof(InterpolatorBase), ParentItem = typeof(InterpolatorBase))]
	[Sort(30)]
	[ClassIcon("Icons.Damper.png", "Zalrafen.Nodes.Design")]
	public class Damper : InterpolatorBase, IManagedCategories
	{
		#region class implementation

		// VProperties
		private VSingle _Duration;
		private VInt32 _Function;
		

		protected override BGroup InputGroups
		{
			get
			{
				return BGroup.Input | BGroup.Other | BGroup.Frame;
			}
		}

		bool interpolating = false;
		IntPolFuncs ipFunc = IntPolFuncs.Function_1;
		float duration;
        float target;
		
        float lastTarget;
        float lastOutput;
        double velocity = 0.0;
		double lastTime = -1;
		double elapsed = 0.0;
		double elapsedSum = 0.0;
	    /// <summary>
	    /// Curve coefficients for output = c * f(a * (t - b)) + d, where f is Cos or Tanh and t is
	    /// elapsedSum.
	    /// </summary>
	    double a = 0.0, b = 0.0, c = 0.0,d = 0.0;
		
		public Damper(VSite site, string name)
			: base(site, name)
		{
			_Duration = new VSingle(BGroup.Input, this, 1.0f);
			_Function = new VInt32(BGroup.Input, this, 1);
		}
        // -- Serialization
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);
            serializer.Write(_Duration);
            serializer.Write(_Function);
        }
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);
            _Duration = (VSingle)deserializer.ReadObject();
            _Function = (VInt32)deserializer.ReadObject();

            //ensure sane values
            lastTime = -1;
            // NaN never equals any target, so the first GenerateValue after loading always refits
            // the curve coefficients.
            lastTarget = float.NaN;
        }

		#endregion

		#region Duration, Function

		[MinMax(0f)]
        [VBindable()]
        [Category("Interpolation"), DefaultValue(1.0f)]
		public float Duration
		{
			get { return _Duration.Value; }
			set { _Duration.SetValue(value); }
		}
        [DefaultValue(IntPolFuncs.Function_1)]
        [Category("Damping"), VBindable()]
		public IntPolFuncs Function
		{
			get { return (IntPolFuncs)_Function.Value; }
			set { _Function.SetValue((int)value); }
		}
		#endregion

		// -- Validation
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.Input) != 0)
			{
				duration = _Duration.Value;
				// A zero or invalid duration makes GenerateValue jump straight to the target.
				if (duration <= 0 || float.IsNaN(duration))
					duration = 0f;

				target = _Target.Value;
				if (float.IsNaN(target))
					target = 0;

				ipFunc = (IntPolFuncs)_Function.Value;
                // This flag is set on every Input pass, so GenerateValue runs again even if the
                // target did not change.
                interpolating = true;
            }
            if ((groups & (BGroup.Input | BGroup.Frame)) != 0 && interpolating)
			{
				if (_Active.Value)
				{
                    GenerateValue(renderer, ref groups);
				}
				else
				{
					// Turning Active off snaps to the raw Target and clears all timing state;
					// Reached is not queued on this path.
					_Value.Value = _Target.Value;
					interpolating = false;
					elapsedSum = 0;
					lastTime = -1;
					velocity = 0.0;
					lastTarget = float.NaN;
					groups |= BGroup.Output;
				}
			}
			return groups;
		}

       

		internal void GenerateValue(VRenderer renderer, ref BGroup groups)
		{
			if (interpolating)
			{

				float output = _Value.Value;
				float delta = target - output;
			
                if (duration != 0 && delta != 0)
				{
				    // Coefficients are fitted only when the target differs from the one last
				    // fitted, so a frame with an unchanged target continues along the existing
				    // curve.
				    if (lastTarget != target)
				    { 
                        if (ipFunc == IntPolFuncs.Function_1)
					    {
                            // From rest, Function_1 uses a half cosine from output to target.
                            // Output 0, target 10 and duration 2 give c -5, a pi/2 and d 5, so t 0
                            // gives 0, t 1 gives 5 and t 2 gives 10.
                            if ( velocity == 0.0)
						    {
							    c = (float) (-delta/2);     //y-Stretch
								
							    a = Math.PI/duration;       //Frequency
							    d = output - c;             //y-Shift
							    b = 0.0;                    //x-Shift
						    }
                            else if (Math.Sign(velocity) == Math.Sign(target - output))
						    {
							    // When the current motion already heads toward the new target, a
							    // quarter cosine starting at cos(-pi/2) begins with a nonzero
							    // slope and reaches output + delta at t = duration. When the
							    // motion heads away, the half cosine from rest is used instead.
							    c = (float) delta;
							    a = Math.PI/(2*duration);
							    d = (float) output;
							    b = (float) duration;
						    }
						    else
						    {
							    c = (float) (-delta/2);
							    a = Math.PI/duration;
							    d = output - c;
							    b = 0.0;
						    }
					    }
					    else
					    {
						    double value = 6.0;
						    if ( velocity == 0.0)
						    {
							    // From rest, the tanh curve is centred at duration/2 with a =
							    // 6/duration. It runs from tanh(-3) to tanh(3), about 99.5% of the
							    // way at each end, and the final snap once elapsedSum exceeds
							    // duration covers the rest.
							    c = (float) (delta/2);        //y-Stretch
								
							    a = value/duration;           //Steigung
							    d = output + c;               //y-Shift
							    b = (float) duration/2;       //x-Shift
							    lastOutput = output;

						    }
                            else if (Math.Sign(velocity) == Math.Sign( target - output))
						    {
							    c = (float) delta;
							    a = value/(2*duration);
							    d = (float) output;
                                b = 0.0;
						    }
						    else
						    {
							    c = (float) (delta/2);
							    a = value/duration;
							    d = output + c;
							    b = (float) duration/2;

						    }
					    }
					    lastTarget = target;
					    elapsedSum = 0;

				    }
                    double curTime = VRenderer.RendererUpTime;
                  
                    // The first frame after a start or restart only records the clock, so the
                    // curve begins at t = 0.
                    if (lastTime == -1)
					{
                        //lastTime wird beim 1. Frame initialisiert
						lastTime = curTime;

					    curTime = 0;
					    elapsed = 0;
					    elapsedSum = 0;
					}
					else
					{
						elapsed = curTime - lastTime;
						elapsedSum += elapsed;
						lastTime = curTime;
					}
				
					if ( ipFunc == IntPolFuncs.Function_1)
					{
						output = (float) ( c*Math.Cos(a*(elapsedSum-b))+d );
					}
					else
					{
						output = (float)( c*Math.Tanh(a*(elapsedSum-b))+d );
					}
			
					// Velocity is the output change per time unit since the previous evaluation.
					// Its sign decides which curve branch is fitted when the target changes
					// mid-motion.
					if(elapsed != 0.0)
					{
						velocity = (output - lastOutput)/elapsed;
					}
					else
					{
						velocity = 0.0;
					}
					lastOutput = output;

					// Once the accumulated time passes the duration, the value is forced exactly
					// onto the target, timing is reset and Reached is queued.
					if ( elapsedSum > duration)
					{
						output = target;
						elapsedSum = 0;
						lastTime = -1;
						velocity = 0.0;
						interpolating = false;
					    _Reached.EnqueueFire(EventArgs.Empty);
					}
				}
				else
				{
					output = target;
					elapsedSum = 0;
					lastTime = -1;
					velocity = 0.0;
					interpolating = false;
					// Reached is queued here only for a zero duration with a real jump; a delta of
					// zero means the value was already at the target.
					if (duration == 0 && delta != 0)
						_Reached.EnqueueFire(EventArgs.Empty);
				}
				_Value.Value = output;
				groups |= BGroup.Output;
			}
		}

        #region IManagedCategories Members

        public bool CanSort
        {
            get { return true; }
        }

        public string[] GetDefaultCollapsed()
        {
            return null;
        }

        public string[] GetSortedCats()
        {

            string[] f = new string[2];
            // Category order for the property grid, matching the Category attributes on Duration
            // and Function.
            f[0] = "Interpolation";
            f[1] = "Damping";
            return f;
        }

        #endregion
    }
}
