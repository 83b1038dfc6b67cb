/*
 * Reports polyphonic aftertouch pressure for a single selected note. Note is the bindable
 * selector. When BGroup.B is set, ValidateComponent2 copies it into the private note field and
 * resets Pressure to 0. The callback drops messages for any other note. A matching message stores
 * its pressure, queues the PolyAT event and sets newValues, which the next validation turns into
 * the BGroup.z bit. Serialize and Deserialize use version 1 and the same member order.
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
	/// MidiIn Node for polyphonic aftertouch messages
	/// </summary>
	[Zalrafen.Kernel.MetaData]
	public class VMidiInPolyphonicAftertouch : VMidiIn, IValueGenerator
	{
		#region fields
		protected VInt32 _Note;
		protected VInt32 _Pressure;
		private VStaticEvent _PolyAT;
		/// <summary>
		/// Copy of _Note that the callback filters on. A new Note value takes effect only after a
		/// validation with BGroup.B set.
		/// </summary>
		private int note;
		#endregion

		#region constructor
		public VMidiInPolyphonicAftertouch(VSite site, string name) : base(site, name)
		{			
			// Built with BGroup.B and BGroup.Z, the two bits ValidateComponent2 reacts to by
			// refreshing the cached note and purging pending messages.
			_Note = new VInt32(BGroup.B | BGroup.Z, this, 0);
			_Pressure = new VInt32(BGroup.z, this, 0);
			_PolyAT = new VStaticEvent(BGroup.a, this, "PolyAT", "Note", Zalrafen.Kernel.MetaData.Nodes.VMidiInNote_Event_PolyAfterTouch, "*"); 
		}	
		#endregion

		#region properties

		[VBindable]
		[VCategory("Controller")]
		[System.ComponentModel.DefaultValue(0)]
		[MinMax(0, 127)]
		public int Note 
		{
			get 
			{
				return _Note.Value;
			}			
			set
			{
				_Note.SetValue(value);
			}
		}

		[VBindable(VBindableSupport.Source)]
		[VCategory("Controller")]
		[System.ComponentModel.DefaultValue(0)]
		[MinMax(0, 127)]
		public int Pressure
		{
			get
			{
				return _Pressure.Value;
			}						
		}
		#endregion

		#region serialize & deserialize
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{			
			base.Serialize (serializer, context);

			serializer.WriteVersion(1);

			serializer.Write(_Note);
			serializer.Write(_Pressure);			
			serializer.Write(_PolyAT);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{			
			base.Deserialize (deserializer, context);

			deserializer.ReadVersion(1);

			_Note = (VInt32)deserializer.ReadObject();
			_Pressure = (VInt32)deserializer.ReadObject();			
			_PolyAT = (VStaticEvent)deserializer.ReadObject();
		}
		#endregion

		#region implements
		private bool newValues = false;
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// This runs before the base call, so the b bit added here is already in groups when
			// the base validates.
			if ((groups & BGroup.B) != 0)
			{				
				note = _Note.Value;
				_Pressure.SetValue(0);
				groups |= BGroup.b;
			}

			groups = base.ValidateComponent2(renderer, device, groups);
			if ((groups & BGroup.Z) != 0)
			{
				if (myMidiIn != null) myMidiIn.PurgeMessages();
			}

			// The flag is cleared once it is reported, so each batch of received messages raises z
			// on only one validation.
			if (newValues)
			{
				groups |= BGroup.z;
				newValues = false;
			}

			return groups;
		}

		internal override void RegisterDispatcherCallback(int channelIndex)
		{
			// Channel indices outside 0 to 15 are skipped without error, and so is the case where
			// myMidiIn is null.
			if (myMidiIn != null && channelIndex >= 0 && channelIndex <= 15)
			{
				myMidiIn[channelIndex].PolyphonicAftertouch += new PolyphonicAftertouchHandler(VMidiIn_PolyphonicAftertouch);
			}
		}

		internal override void UnregisterDispatcherCallback(int channelIndex)
		{
			if (myMidiIn != null && channelIndex >= 0 && channelIndex <= 15)
			{
				myMidiIn[channelIndex].PolyphonicAftertouch -= new PolyphonicAftertouchHandler(VMidiIn_PolyphonicAftertouch);
			}
		}
        #endregion

        #region Private Callbacks
        private void VMidiIn_PolyphonicAftertouch(MidiIn midiIn, int channel, int timeStamp, int note, int pressure)
		{
			if (note == this.note)
			{
				// Example: with Note set to 60, a pressure of 90 for note 60 sets Pressure to 90
				// and queues PolyAT, while the same message for note 61 does nothing.
				newValues |= _Pressure.SetValue(pressure);
				_PolyAT.EnqueueFire(EventArgs.Empty);
			}
		}
        #endregion
    }
}
