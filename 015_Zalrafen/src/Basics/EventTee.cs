/*
 * Forwards a trigger as a delayed output event carrying an integer argument. Invoke calls
 * Method_Invoke, which queues Fired with the Argument value after the cached delay, but only while
 * the cached enabled flag is set. Both cached values are refreshed when ValidateComponent2 sees
 * the Init group. A rising edge of the Shot property, detected across Init validations, runs the
 * same path, so setting Shot can fire the event. Serialize and Deserialize share one field order,
 * and version checks supply defaults for Shot and Argument in older streams.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Microsoft.DirectX;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.CModel.Serialization;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Basics
{
	/// <summary>
	/// A simple triggered node to distribute an event with delay
	/// </summary>
	[VToolBoxItem("Event", "Event", "Icons.Event.png", "Zalrafen.Nodes.Design", BaseItem = typeof(BaseValue), ParentItem = typeof(BaseValue))]
	[EventBindingTransformer("Invoke", "Fired")]
	[Category("Logic")]
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	[ClassIcon("Icons.Event.png", "Zalrafen.Nodes.Design")]
	public class EventTee : LogicBase
	{
		public EventTee(VSite site, string name)
			: base(site, name)
		{
			_Delay = new VInt32(BGroup.Init, this, 0);
			_Argument = new VInt32(BGroup.Init, this, 1);
			_Enabled = new VBoolean(BGroup.Init, this, true);
			_Shot = new VBoolean(BGroup.Init, this, false);

			_Invoke = new VStaticMethod(BGroup.Trigger, this, "Invoke", "Method_Invoke");
			_Fired = new VStaticEvent(BGroup.Output, this, "Fired", "Event", "Occurs if Invoke method was called");
		}

		protected VInt32 _Delay;
		protected VInt32 _Argument;
		protected VBoolean _Enabled;

		private VStaticMethod _Invoke;
		private VStaticEvent _Fired;
		protected VBoolean _Shot;

		/// <summary>
		/// Copies of Delay and Enabled taken at Init validation; until the first one, enabled is
		/// false, so Invoke queues nothing.
		/// </summary>
		private int delay;
		private bool enabled;
		/// <summary>
		/// prevShot holds Shot from the last Init validation; notFirst skips edge detection the
		/// first time, so a Shot stored as true does not fire on load.
		/// </summary>
		private bool prevShot;
		private bool notFirst;

		[
		Category("Invokation"),
		VBindable(),
		DefaultValue(0),
		MinMax(0),
		]
		public int Delay
		{
			get { return _Delay.Value; }
			set { _Delay.SetValue(value); }
		}

		[
		Category("Invokation"),
		VBindable(),
		DefaultValue(1),
		]
		public int Argument
		{
			get { return _Argument.Value; }
			set { _Argument.SetValue(value); }
		}

		[
		Category("Invokation"),
		VBindable(),
		DefaultValue(true),
		]
		public bool Enabled
		{
			get { return _Enabled.Value; }
			set { _Enabled.SetValue(value); }
		}

		[
		Category("Event"),
		]
		private void Method_Invoke(object sender, EventArgs e)
		{
			// Argument is read live, while delay and enabled come from the last Init validation.
			if (enabled) _Fired.EnqueueFire(new VEventArgsInt32(Argument), delay);
		}

		[
		VBindable(),
		Category("Event"),
		DefaultValue(false),
		]
		public bool Shot
		{
			get { return _Shot.Value; }
			set { _Shot.SetValue(value); }
		}

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.Init) != 0)
			{
				enabled = _Enabled.Value;
				delay = _Delay.Value;
				// A negative Delay, such as -3, becomes zero.
				if (delay < 0) delay = 0;

				bool cShot = _Shot.Value;

				if (notFirst)
				{
					// Fires only on a false-to-true change; for example, Shot going false, true,
					// true fires once.
					if (cShot && !prevShot) Method_Invoke(this, EventArgs.Empty);
				}
				notFirst = true;
				prevShot = cShot;

			}

			// Output is added on every validation, whatever groups came in.
			groups |= BGroup.Output;
			return groups;
		}

		protected override BGroup InputGroups
		{
			get { return BGroup.Init | BGroup.Trigger; }
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(3);
			serializer.Write(_Enabled);
			serializer.Write(_Delay);
			serializer.Write(_Invoke);
			serializer.Write(_Fired);
			serializer.Write(_Shot);
			serializer.Write(_Argument);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			byte version = deserializer.ReadVersion(3);
			
			_Enabled = (VBoolean)deserializer.ReadObject();
			_Delay = (VInt32)deserializer.ReadObject();
			_Invoke = (VStaticMethod)deserializer.ReadObject();
			_Fired = (VStaticEvent)deserializer.ReadObject();
			// Version 1 streams have no Shot and version 2 streams no Argument; both get the
			// constructor defaults.
			_Shot = version >= 2 ? (VBoolean)deserializer.ReadObject() : new VBoolean(BGroup.Init, this, false);
			_Argument = version >= 3 ? (VInt32)deserializer.ReadObject() : new VInt32(BGroup.Init, this, 1);
		}
	}
}
