/*
 * Receives an event on its Invoke method and re-fires it as the Fired event after a configurable
 * delay. The fired event carries either the fixed Argument or the incoming integer argument. A
 * rising edge on the bindable Shot flag triggers the same path as an incoming event. Validation
 * copies Enabled and Delay into private fields when group A changes. Method_Invoke reads only
 * those copies, so a change takes effect at the next validation. Every validation raises group z.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ComponentModel;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Remoting;

using IENumerable = System.Collections.IEnumerable;

using SM = System.Math;
using SA = System.Activator;

namespace Zalrafen.Basics
{
	[MetaData, EventBindingTransformer("Invoke", "Fired")]
	public class EventTee : VComponent
	{
		protected VInt32 _Delay;
		protected VInt32 _Argument;
		protected VBoolean _Enabled;
		protected VInt32 _EventArgument;

		/// <summary>
		/// Slots that expose Method_Invoke as the Invoke input and Fired as the outgoing event;
		/// both are serialized like the value slots.
		/// </summary>
		private VStaticMethod _Invoke;
		private VStaticEvent _Fired;

		[MetaData, EventBindingTransformer("Invoke", "Fired")] public class AliasEventTB : VComponentAlias<EventTee> { }

		protected VBoolean _Shot;
		protected VBoolean _UseIncomingArgument;

		protected override BGroup InputGroups { get { return BGroup.A | BGroup.Z; } }

		public EventTee(VSite site, string name) : base(site, name)
		{
			_Delay = new VInt32(BGroup.A, this, 0);
			_Argument = new VInt32(BGroup.A, this, 1);
			_EventArgument = new VInt32(BGroup.z, this, 0);
			_Enabled = new VBoolean(BGroup.A, this, true);
			_Shot = new VBoolean(BGroup.A, this, false);
			_UseIncomingArgument = new VBoolean(BGroup.A, this, false);
			_Invoke = new VStaticMethod(BGroup.Z, this, "Invoke", "Method_Invoke");
			_Fired = new VStaticEvent(BGroup.z, this, "Fired", "Event", SR.Node_Event_Fired_Tooltip, "*");
		}

		#region Properties

        [VBindable]
        [VCategory("Invokation")]
        [MinMax(0)]
		[DefaultValue(0)]
        [Unit("f")]
		public int Delay
        {
            get { return _Delay.Value; }
            set { _Delay.SetValue(value); }
        }
        [VBindable]
        [VCategory("Invokation")]
        [DefaultValue(1)]
		public int Argument
        {
            get { return _Argument.Value; }
            set { _Argument.SetValue(value); }
        }

        [VBindable]
        [VCategory("Invokation")]
        [DefaultValue(true)]
		public bool Enabled
        {
            get { return _Enabled.Value; }
            set { _Enabled.SetValue(value); }
        }
        [VBindable(VBindableSupport.Source)]
        [VCategory("Event")]
		public int EventArgument
        {
            get { return _EventArgument.Value; }
        }

		#endregion

		[VCategory("Event")]
		private void Method_Invoke(object sender, EventArgs e)
		{
			// Arguments that are not VEventArgsInt32, including the EventArgs.Empty passed on a
			// Shot edge, count as 0.
			var ea = e as VEventArgsInt32;
			// Invalidation runs only when the recorded argument actually changes.
			if (_EventArgument.SetValue(ea != null ? ea.Arg : 0)) this.Invalidate(BGroup.Z);

			// enabled keeps its default false until the first group A validation, so invocations
			// before then fire nothing.
			if (enabled)
			{
				if (!_UseIncomingArgument.Value)
				{
					// The firing is queued rather than raised here, using the delay copy that
					// validation clamped at zero.
					_Fired.EnqueueFire(new VEventArgsInt32(Argument), delay);
				}
				else
				{
					_Fired.EnqueueFire(new VEventArgsInt32(ea != null ? ea.Arg : 0), delay);
				}
			}
		}

		[VBindable]
		[VCategory("Event")]
		[DefaultValue(false)]
		public bool Shot
		{
			get { return _Shot.Value; }
			set { _Shot.SetValue(value); }
		}

		[VBindable]
		[VCategory("Event")]
		[DefaultValue(false)]
		public bool UseIncomingArgument
		{
			get { return _UseIncomingArgument.Value; }
			set { _UseIncomingArgument.SetValue(value); }
		}
		
		/// <summary>
		/// Copies taken in validation: the delay clamped at zero, the enabled flag, the last Shot
		/// value, and a flag marking that the first pass is done.
		/// </summary>
		private int delay;
		private bool enabled;
		private bool prevShot;
		private bool notFirst = false;

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				enabled = _Enabled.Value;
                delay = _Delay.Value; if (delay < 0) { delay = 0; }

                bool newValue = _Shot.Value;
				// The first pass only records Shot, so a Shot that is already true at load does
				// not fire. After that, only a change from false to true calls Method_Invoke.
				if (notFirst)
				{
					if (newValue && !prevShot)
					{
						Method_Invoke(this, EventArgs.Empty);
					}
				}
				notFirst = true;
				prevShot = newValue;
			}

			groups |= BGroup.z;
			return groups;
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// The write order must match Deserialize, which reads exactly these eight slots after
			// the version.
			serializer.WriteVersion(5);
			serializer.Write(_Enabled);
			serializer.Write(_Delay);
			serializer.Write(_Invoke);
			serializer.Write(_Fired);
			serializer.Write(_Shot);
			serializer.Write(_Argument);
			serializer.Write(_EventArgument);
			serializer.Write(_UseIncomingArgument);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(5);
			_Enabled = (VBoolean)deserializer.ReadObject();
			_Delay = (VInt32)deserializer.ReadObject();
			_Invoke = (VStaticMethod)deserializer.ReadObject();
			_Fired = (VStaticEvent)deserializer.ReadObject();
			_Shot = (VBoolean)deserializer.ReadObject();
			_Argument = (VInt32)deserializer.ReadObject();
			_EventArgument = (VInt32)deserializer.ReadObject();
			_UseIncomingArgument = (VBoolean)deserializer.ReadObject();
		}
	}
}
