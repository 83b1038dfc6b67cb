/*
 * Delays a float input by a number of queued samples. Each Input validation pushes the current
 * Input into a FIFO queue, and Frame validations release the oldest value once the queue holds
 * Delay+1 values. Delay is re-read on the Other group: a larger delay pauses output until the
 * queue refills, and a smaller one drops surplus values. With Enabled off no values are added, and
 * the stored ones drain out while queueing is set. The flags queueing and dequeue carry state
 * between validation passes, and the queue itself is rebuilt empty on load.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Basics
{
	[System.Serializable()]
	[VToolBoxItem("Delay", "Delay", "Icons.Delay.png", "Zalrafen.Nodes.Design", ParentItem = typeof(InterpolatorBase), BaseItem = typeof(InterpolatorBase))]
	[Category("Logic")]
	[PropertyBindingTransformer("Input", "Value")]
	[Sort(70)]
	[ClassIcon("Icons.Delay.png", "Zalrafen.Nodes.Design")]
	[Small]
	public class DelayQueue : VComponent, Zalrafen.Kernel.CModel.IValueGenerator
	{
		#region class implementation
		#region Inputs / Output / Properties / Events ...

		// VProperties
		private VSingle _Value;
		private VSingle _Input;
		protected VBoolean _Enabled;
		private VInt32 _Delay;
        /// <summary>
        /// Set after a value has been released at full depth. While it is set, a queue shorter than
        /// Delay+1 still releases one value per call until it is empty.
        /// </summary>
        private bool queueing = false;
        private System.Collections.Queue storage;      //speichert gecachte Werte
        private int delayCounter;           //zaehlt wieviele Elemente gespeichert werden muessen
        private int lastDelay;              //stellt sicher, dass aus dem Queue nur herausgeholt wird, 
                                            //wenn die gespeicherte Elemente groesser als der gesetzte Delay ist
        private bool dequeue = false;       //stellt sicher, dass nur dequeue, wenn der Input-Wert aktualisiert ist.
		protected override BGroup InputGroups
		{
			get
			{
				return BGroup.Input | BGroup.Other | BGroup.Frame;
			}
		}

		public DelayQueue(VSite site, string name)
			: base(site, name)
		{
			_Value = new VSingle(BGroup.Output, this, 0.0f);
			_Input = new VSingle(BGroup.Input, this, 0.0f);
			_Enabled = new VBoolean(BGroup.Input, this, true);
			// Delay is placed in BGroup.Other, the group whose branch in ValidateComponent2
			// re-reads it, separately from the input samples.
			_Delay = new VInt32(BGroup.Other, this, 10);
            storage = new System.Collections.Queue();
        }

        // -- Serialization
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(2);
            serializer.Write(_Value);
            serializer.Write(_Input);
            serializer.Write(_Delay);
            serializer.Write(_Enabled);
        }
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
            base.Deserialize(deserializer, context);

            short version = deserializer.ReadVersion(2);
            _Value = (VSingle)deserializer.ReadObject();
            _Input = (VSingle)deserializer.ReadObject();
            _Delay = (VInt32)deserializer.ReadObject();
            // Version 1 streams have no Enabled value, so it defaults to true.
            if (version >= 2)
            {
                _Enabled = (VBoolean)deserializer.ReadObject();
            }
            else
            {
                _Enabled = new VBoolean(BGroup.Input, this, true);
            }
            // Queued samples are not serialized, so after loading the delay starts from an empty
            // queue.
            storage = new System.Collections.Queue();
        }

		#endregion


		#region Value

        [Category("Value"), VBindable(VBindableSupport.ReadOnly)]
        public float Value
        {
            get { return _Value.Value; }
        }
        #endregion

        #region Input

        [Category("Input"), DefaultValue(0.0f)]
		[VBindable()]
		public float Input
		{
			get { return _Input.Value; }
			set { _Input.SetValue(value); }
		}
		#endregion

        #region Enabled

        [DefaultValue(true)]
        [Category("Input")]
		public bool Enabled
		{
            get { return _Enabled.Value; }
            set { _Enabled.SetValue(value); }
		}

        #endregion

        #region Delay
        [VBindable()]
        [Category("Storage"), DefaultValue(10), MinMax(0)]
		public int Delay
		{
			get { return _Delay.Value; }
			set { _Delay.SetValue(value); }
		}
		#endregion

        // -- Validation
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.Input) != 0)
            {
                // delayCounter is 0 until the first Other pass. Until then nothing is enqueued,
                // and GenerateValue passes Input straight through.
                if (delayCounter > 0 && _Enabled.Value)
                {
                    //speichert so lange Elemente, wie nach delayCounter gefordert.
                    storage.Enqueue(_Input.Value);
                }
                dequeue = true;
            }
            if ((groups & BGroup.Other) != 0) 
            {
                delayCounter = _Delay.Value;
                if (delayCounter < 0) 
                { 
                    delayCounter = 0; 
                }

                //stellt sicher, dass im Queue genug Values gespeichert geworden
                //sind, damit sie endnommen würden.
                if (lastDelay < delayCounter) 
                {
                    // Raising the delay, for example from 3 to 5, stops releases until the queue
                    // holds 6 values again.
                    queueing = false;
                }
                lastDelay = delayCounter;

                //wenn beim letzten Frame kein input aktualisiert wurde, wurde der Wert nicht abgeholt,
                //muss daher abgefangen werden.
                if ((groups & BGroup.Input) == 0)
                {
                    dequeue = false;
                }
            }
            // Enqueueing runs before GenerateValue in the same pass, so a sample pushed now is
            // already counted.
            if ((groups & BGroup.Frame) != 0 && dequeue)
            {
                GenerateValue(renderer, ref groups);
            }
            return groups;
        }

        internal void GenerateValue(VRenderer renderer, ref BGroup groups) 
        { 
            // Delay 0 bypasses the queue entirely.
            if (delayCounter == 0)
            {
                _Value.Value = _Input.Value;

                groups |= BGroup.Output;
                return;
            }

            // Example with Delay 3: inputs v1, v2 and v3 only fill the queue. After v4 the count
            // is 4 and v1 is released, so the output lags three input samples.
            if (storage.Count - delayCounter == 1)
            {
                _Value.Value = (float)storage.Dequeue();

                groups |= BGroup.Output;
                queueing = true;
                return;
            }

            if (storage.Count - delayCounter > 1)
            {
                // The loop bound is re-read after each Dequeue. A surplus of 3 discards one value
                // and then releases one, leaving Delay+1 values; a surplus of 5 leaves Delay+2.
                for (int i = 1; i < (storage.Count - delayCounter); i++)
                {
                    storage.Dequeue();
                }
                _Value.Value = (float)storage.Dequeue();

                groups |= BGroup.Output;
                return;
            }

            // Below full depth, values are released only while queueing is set, for example while
            // Enabled is off and nothing is added. The last value clears queueing, so releases
            // stop until the queue refills. If no case matches, Value and groups are left
            // unchanged.
            if (storage.Count - delayCounter < 1 && queueing) 
            {
                if (storage.Count > 1)
                {
                    _Value.Value = (float)storage.Dequeue();

                    groups |= BGroup.Output;
                    return;
                }
                else if (storage.Count == 1) 
                {
                    _Value.Value = (float)storage.Dequeue();

                    groups |= BGroup.Output;
                    queueing = false;
                }
            }
        }

		#endregion
	}
    
}
