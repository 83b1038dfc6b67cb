/*
 * Reports the last MIDI program change number received on the subscribed channels. There is no
 * selector. Each program change message stores its value in _Program, queues the ProgramChange
 * event and may set newValues. ValidateComponent2 turns that flag into BGroup.z after the base
 * validation and after any purge triggered by BGroup.Z.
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
	/// MidiIn Node for program change messages
	/// </summary>
	[Zalrafen.Kernel.MetaData]
	public class VMidiInProgramChange : VMidiIn, IValueGenerator
	{
		#region fields
		/// <summary>
		/// Output-only slot, exposed as source-bindable through Program with no setter. It changes
		/// only through the callback or through deserialization.
		/// </summary>
		protected VInt32 _Program;		
		private VStaticEvent _ProgramChange;
		#endregion

		#region constructor
		public VMidiInProgramChange(VSite site, string name) : base(site, name)
		{			
			_Program = new VInt32(BGroup.z, this, 0);			
			_ProgramChange = new VStaticEvent(BGroup.a, this, "ProgramChange", "Program", Zalrafen.Kernel.MetaData.Nodes.VMidiInNote_Event_ProgramChange, "*"); 
		}	
		#endregion

		#region properties	

		[VBindable(VBindableSupport.Source)]
		[VCategory("Program")]
		[System.ComponentModel.DefaultValue(0)]
		[MinMax(0, 127)]
		public int Program
		{
			get
			{
				return _Program.Value;
			}						
		}
		#endregion

		#region serialize & deserialize
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{			
			base.Serialize (serializer, context);

			serializer.WriteVersion(1);

			serializer.Write(_Program);
			serializer.Write(_ProgramChange);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{			
			base.Deserialize (deserializer, context);

			// Reads version 1, then the slot and then the event, matching Serialize; changing
			// either order breaks previously stored data.
			deserializer.ReadVersion(1);

			_Program = (VInt32)deserializer.ReadObject();
			_ProgramChange = (VStaticEvent)deserializer.ReadObject();
		}
		#endregion

		#region implements
		private bool newValues = false;
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			groups = base.ValidateComponent2(renderer, device, groups);			
			if ((groups & BGroup.Z) != 0)
			{
				if (myMidiIn != null) myMidiIn.PurgeMessages();
			}

			// Clearing the flag here means each batch of received messages raises z once, on the
			// first validation after the messages arrive.
			if (newValues)
			{
				groups |= BGroup.z;
				newValues = false;
			}

			return groups;
		}

		internal override void RegisterDispatcherCallback(int channelIndex)
		{
			// A null myMidiIn or a channel index outside 0 to 15 leaves the node unsubscribed,
			// with no error.
			if (myMidiIn != null && channelIndex >= 0 && channelIndex <= 15)
			{
				myMidiIn[channelIndex].ProgramChange += new ProgramChangeHandler(VMidiIn_ProgramChange);
			}
		}

		internal override void UnregisterDispatcherCallback(int channelIndex)
		{
			if (myMidiIn != null && channelIndex >= 0 && channelIndex <= 15)
			{
				myMidiIn[channelIndex].ProgramChange -= new ProgramChangeHandler(VMidiIn_ProgramChange);
			}
		}
        #endregion

        #region Private Callbacks
        private void VMidiIn_ProgramChange(MidiIn midiIn, int channel, int timeStamp, int program)
		{
			// No filtering is applied: every program change that reaches this callback updates
			// Program and queues the event.
			newValues |= _Program.SetValue(program);
			_ProgramChange.EnqueueFire(EventArgs.Empty);
		}
        #endregion
    }
}
