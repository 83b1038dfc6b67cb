/*
 * Delays a float input by a number of round trips. Inputs go into a FIFO queue, and each generate
 * step pops one entry. Round trips with no new input push NaN placeholders so the queue keeps its
 * timing; a NaN is discarded on output, leaving Value at its last real input. A change of Delay
 * pads or trims the queue, and a Delay of zero passes Input straight to Value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using SER = System.EventArgs;

namespace Zalrafen.Basics
{

	///<summary>
	/// Generate a value by queueing input values for a given amount of frames / roundtrips
	///</summary>
	[Zalrafen.Kernel.MetaData]
	[PropertyBindingTransformer(typeof(float), typeof(VSingle), "Input", "Value")]
    [Small]
	public class DelayQueue : VComponent, IValueGenerator
	{
		#region Public Properties

		[VBindable(VBindableSupport.Source)]
		[VCategory("Value")]
		public float Value
		{
			get { return _Value.Value; }
		}

		[VCategory("Input")]
		[DefaultValue(0f)]
		[VBindable]
		public float Input
		{
			get { return _Input.Value; }
			set { _Input.SetValue(value); }
		}

		[VCategory("Input")]
		[DefaultValue(true)]
		public bool Enabled
		{
			get { return _Enabled.Value; }
			set { _Enabled.SetValue(value); }
		}

		[VCategory("Storage")]
		[DefaultValue(10)]
		[MinMax(0)]
		[VBindable]
		[Unit("f")]
		public int Delay
		{
			get { return _Delay.Value; }
			set { _Delay.SetValue(value); }
		}
		#endregion

		#region Variables

		private VSingle _Value;
		private VSingle _Input;
		protected VBoolean _Enabled;
		private VInt32 _Delay;


		/// <summary>
		/// Pending inputs and NaN placeholders, oldest first.
		/// </summary>
		private Queue<float> storage;
		/// <summary>
		/// Delay clamped to zero or more; applied only when group B is validated.
		/// </summary>
		private int delayCounter;
		private int lastDelay;
		/// <summary>
		/// Placeholders pushed since the last real input; reset whenever an input is queued.
		/// </summary>
		private int wait;
		private ulong lastRoundTrip;
		/// <summary>
		/// Generate steps to skip after an idle reset before dequeuing resumes.
		/// </summary>
		private int delayCountdown;
		private bool dequeue;


		#endregion

		#region Generator


		protected override BGroup InputGroups
		{
			get { return BGroup.A | BGroup.B | BGroup.Z; }
		}
 
		public DelayQueue(VSite site, string name) : base(site, name) 
		{
			_Value = new VSingle(BGroup.z, this, 0);
			_Input = new VSingle(BGroup.A | BGroup.Z, this, 0);
			_Enabled = new VBoolean(BGroup.A, this, true);
			_Delay = new VInt32(BGroup.B, this, 10);
			storage = new Queue<float>();
		}
		
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(2);

			serializer.Write(_Value);
			serializer.Write(_Input);
			serializer.Write(_Delay);
			serializer.Write(_Enabled);
		}
		
		protected override void Deserialize (IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize (deserializer, context);
			deserializer.ReadVersion(2);

			_Value = (VSingle)deserializer.ReadObject();
			_Input = (VSingle)deserializer.ReadObject();
			_Delay = (VInt32)deserializer.ReadObject();
			_Enabled = (VBoolean)deserializer.ReadObject();

			// Queue contents are not stored, so a loaded component starts with an empty queue and
			// dequeuing switched on.
			storage = new System.Collections.Generic.Queue<float>();
			dequeue = true;
		}	

		#region Validation
		
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// Input
			if ((groups & BGroup.A) != 0)
			{
				// With a delay of 0 nothing is queued, because GenerateValue then copies Input
				// directly.
				if (delayCounter > 0 && _Enabled.Value)
				{
					storage.Enqueue(_Input.Value);

					dequeue = true;
					wait = 0;
					lastRoundTrip = renderer.RoundTrip;
				}
				else if (!_Enabled.Value)
				{
					// Disabling stops output, but queued entries stay until a new input turns
					// dequeuing back on.
					dequeue = false;
				}
			} 
			else if (((groups & BGroup.B) == 0) && lastRoundTrip != renderer.RoundTrip && _Enabled.Value)//sometimes groups B is not set
			{
				if (delayCounter > 0)
				{
					// Example with Delay 3: up to three NaNs are queued after the last input. On
					// the fourth idle round trip the queue is emptied, output stops and
					// delayCountdown is set to 3.
					if (wait < delayCounter)
					{
						storage.Enqueue(Single.NaN);
						wait++;
					}
					else
					{
						storage.Clear();
						delayCountdown = delayCounter;
						dequeue = false;
					}
					lastRoundTrip = renderer.RoundTrip;
				}
			}
			// Delay
			if ((groups & BGroup.B) != 0)
			{
				delayCounter = _Delay.Value;
				if (delayCounter < 0) delayCounter = 0;
				int diff = delayCounter - lastDelay;
				// Padding pushes existing entries diff steps further back; for example, going from
				// Delay 4 to 6 adds two NaNs.
				if (diff > 0) // InOut-Queue is growing
				{
					// padding the queue with NaNs
					if (dequeue)
					{
						for (int i = 0; i < diff; i++)
						{
							storage.Enqueue(Single.NaN);
						}
					}
				}
				else if (diff < 0) // InOut-Queue is shrinking
				{
					// Example: with 10 entries and Delay cut to 4, diff is 6 and the six oldest
					// entries are dropped. If the queue already holds fewer entries than Delay,
					// diff is negative and nothing is removed.
					diff = storage.Count - delayCounter;
					if (diff >= storage.Count)
					{
						storage.Clear();
					}
					else
					{
						for (int i = 0; i < diff; i++)
						{
							storage.Dequeue();
						}
					}
				}
				lastDelay = delayCounter;
			}
			// Generate
			if ((groups & BGroup.Z) != 0)
			{
				GenerateValue(renderer, ref groups);
			}
			
			return groups;
		}

		internal void GenerateValue(VRenderer renderer, ref BGroup groups)
		{
			// With a delay of zero there is no queue: Value follows Input directly, and z is
			// raised only on a change.
			if (delayCounter == 0)
			{
				if (_Value.SetValue(_Input.Value))
					groups |= BGroup.z;
				return;
			}

			if (dequeue && (delayCountdown > 0))
			{
				delayCountdown--;
				return;
			}

			if (dequeue)
			{
				if (storage.Count > 0)
				{
					var f = storage.Dequeue();
					// A NaN placeholder uses up one step but leaves Value unchanged.
					if (!float.IsNaN(f))
					{
						if (_Value.SetValue(f))
						{
							groups |= BGroup.z;
						}
					}
				}
			}
		}

		#endregion
		#endregion
	}


}
