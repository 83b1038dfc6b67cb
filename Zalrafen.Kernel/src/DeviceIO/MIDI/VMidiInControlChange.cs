/*
 * Reports MIDI control change data for one selected controller number. Controller is a bindable
 * input. ValidateComponent2 copies it into the private controller field only when the BGroup.B bit
 * is set, and also resets Data to 0. The ControlChange callback compares incoming messages against
 * that cached copy. Matching messages store their data value and queue the ControlChange event,
 * and newValues carries the change into a BGroup.z bit on the next validation. Deserialize must
 * read the three members in the order Serialize writes them.
 */
using System;
using System.Runtime.Serialization;

using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.DeviceIO.MIDI 
{
	/// <summary>
	/// MidiIn Node for control change messages
	/// </summary>
	[Zalrafen.Kernel.MetaData]
	public class VMidiInControlChange : VMidiIn, IValueGenerator
	{
		#region fields
		protected VInt32 _Controller;
		protected VInt32 _Data;
		private VStaticEvent _ControlChange;
		/// <summary>
		/// Cached copy of _Controller used by the callback. It follows the property only after a
		/// validation with BGroup.B set, so a new Controller value does not change filtering until
		/// then.
		/// </summary>
		private int controller;
		#endregion

		#region constructor
		public VMidiInControlChange(VSite site, string name) : base(site, name)
		{			
			// Built with BGroup.B and BGroup.Z, the two bits ValidateComponent2 reacts to by
			// refreshing the cached controller and purging pending messages.
			_Controller = new VInt32(BGroup.B | BGroup.Z, this, 0);
			_Data = new VInt32(BGroup.z, this, 0);
			_ControlChange = new VStaticEvent(BGroup.a, this, "ControlChange", "Controller", Zalrafen.Kernel.MetaData.Nodes.VMidiInNote_Event_ControlChange, "*"); 
		}	
		#endregion

		#region properties

		[VBindable]
		[VCategory("Controller")]
		[System.ComponentModel.DefaultValue(0)]
		[MinMax(0, 127)]
		public int Controller 
		{
			get 
			{
				return _Controller.Value;
			}			
			set
			{
				_Controller.SetValue(value);
			}
		}

		[VBindable(VBindableSupport.Source)]
		[VCategory("Controller")]
		[System.ComponentModel.DefaultValue(0)]
		[MinMax(0, 127)]
		public int Data
		{
			get
			{
				return _Data.Value;
			}						
		}
		#endregion

		#region serialize & deserialize
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{			
			base.Serialize (serializer, context);

			serializer.WriteVersion(1);

			serializer.Write(_Controller);
			serializer.Write(_Data);			
			serializer.Write(_ControlChange);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{			
			base.Deserialize (deserializer, context);

			deserializer.ReadVersion(1);

			_Controller = (VInt32)deserializer.ReadObject();
			_Data = (VInt32)deserializer.ReadObject();			
			_ControlChange = (VStaticEvent)deserializer.ReadObject();
		}
		#endregion

		#region implements
		private bool newValues = false;
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// This block runs before the base call, so the b bit is already in groups when
			// base.ValidateComponent2 sees them. Example: with Controller set to 7 and B set,
			// controller becomes 7 and Data becomes 0.
			if ((groups & BGroup.B) != 0)
			{				
				controller = _Controller.Value;
				_Data.SetValue(0);
				groups |= BGroup.b;
			}

			groups = base.ValidateComponent2(renderer, device, groups);
			if ((groups & BGroup.Z) != 0)
			{
				// Pending messages are discarded only after the base has processed groups.
				if (myMidiIn != null) myMidiIn.PurgeMessages();
			}

			if (newValues)
			{
				groups |= BGroup.z;
				newValues = false;
			}

			return groups;
		}

		internal override void RegisterDispatcherCallback(int channelIndex)
		{
			if (myMidiIn != null && channelIndex >= 0 && channelIndex <= 15)
			{
				myMidiIn[channelIndex].ControlChange += new ControlChangeHandler(VMidiIn_ControlChange);
			}
		}

		internal override void UnregisterDispatcherCallback(int channelIndex)
		{
			if (myMidiIn != null && channelIndex >= 0 && channelIndex <= 15)
			{
				myMidiIn[channelIndex].ControlChange -= new ControlChangeHandler(VMidiIn_ControlChange);
			}
		}
		#endregion

		private void VMidiIn_ControlChange(MidiIn midiIn, int channel, int timeStamp, int controller, int data)
		{
			// Messages for other controller numbers are ignored and leave newValues unchanged.
			if (controller == this.controller)
			{
				newValues |= _Data.SetValue(data);
				_ControlChange.EnqueueFire(EventArgs.Empty);
			}
		}
	}
}
