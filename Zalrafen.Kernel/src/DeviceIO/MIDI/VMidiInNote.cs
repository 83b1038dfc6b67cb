/*
 * Turns MIDI note on and note off messages for one selected note into a Velocity output and
 * NoteOn/NoteOff events. When BGroup.B is set, ValidateComponent2 copies the note number and the
 * two VelocityHandling choices into private fields. The two callbacks filter and route messages
 * using those cached copies. The handling settings decide what happens to a note on with velocity
 * 0 and to a note off with nonzero velocity: the message is dropped, fires NoteOn, or fires
 * NoteOff. Received values set newValues, which the next validation turns into the BGroup.z bit.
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
	/// MidiIn Node for note on and note off messages
	/// </summary>
	[Zalrafen.Kernel.MetaData]
	public class VMidiInNote : VMidiIn, IValueGenerator
	{
		/// <summary>
		/// Stored in VInt32 slots as its integer value: Ignore is 0, NoteOn is 1, NoteOff is 2.
		/// </summary>
		public enum VelocityHandling { 
			Ignore,
			NoteOn,
			NoteOff
		}

		#region fields
		protected VInt32 _Note;
		protected VInt32 _Velocity;
		protected VInt32 _NoteOnZeroVelocity;			
		protected VInt32 _NoteOffNoneZeroVelocity;			
		private VStaticEvent _NoteOn, _NoteOff;
		/// <summary>
		/// Cached copies used by the callbacks, refreshed only when ValidateComponent2 sees
		/// BGroup.B.
		/// </summary>
		private int note;

		private VelocityHandling noteOnZeroVlc;
		private VelocityHandling noteOffNoneZeroVlc;
		#endregion

		#region constructor
		public VMidiInNote(VSite site, string name) : base(site, name)
		{
			_Note = new VInt32(BGroup.B | BGroup.Z, this, 0);			
			// The initial value 1 is VelocityHandling.NoteOn, matching the DefaultValue on
			// NoteOnZeroVelocity. The 2 on the next line is VelocityHandling.NoteOff, matching
			// NoteOffNoneZeroVelocity.
			_NoteOnZeroVelocity = new VInt32(BGroup.B | BGroup.Z, this, 1);
			_NoteOffNoneZeroVelocity = new VInt32(BGroup.B | BGroup.Z, this, 2);
			_Velocity = new VInt32(BGroup.z, this, 0);

			_NoteOn		= new VStaticEvent(BGroup.a, this, "NoteOn", "Note", Zalrafen.Kernel.MetaData.Nodes.VMidiInNote_Event_NoteOn, "*"); 
			_NoteOff	= new VStaticEvent(BGroup.a, this, "NoteOff", "Note", Zalrafen.Kernel.MetaData.Nodes.VMidiInNote_Event_NoteOff, "*"); 
		}	
		#endregion

		#region properties

		[VBindable]
		[VCategory("Note")]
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
		[VCategory("Note")]
		[System.ComponentModel.DefaultValue(0)]
		[MinMax(0, 127)]
		public int Velocity
		{
			get
			{
				return _Velocity.Value;
			}
		}

		[VCategory("Velocity")]
		[System.ComponentModel.DefaultValue(VelocityHandling.NoteOn)]
		[VBindable]
		public VelocityHandling NoteOnZeroVelocity
		{
			get
			{
				return (VelocityHandling)_NoteOnZeroVelocity.Value;
			}
			set
			{
				_NoteOnZeroVelocity.SetValue((int)value);
			}
		}

		[VCategory("Velocity")]
		[System.ComponentModel.DefaultValue(VelocityHandling.NoteOff)]
		[VBindable]
		public VelocityHandling NoteOffNoneZeroVelocity
		{
			get
			{
				return (VelocityHandling)_NoteOffNoneZeroVelocity.Value;
			}
			set
			{
				_NoteOffNoneZeroVelocity.SetValue((int)value);
			}
		}
		#endregion

		#region serialize & deserialize
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{			
			base.Serialize (serializer, context);

			// Deserialize reads the members in exactly this order, with the two handling slots
			// after the two events.
			serializer.WriteVersion(3);

			serializer.Write(_Note);
			serializer.Write(_Velocity);			
			serializer.Write(_NoteOn);
			serializer.Write(_NoteOff);
			serializer.Write(_NoteOnZeroVelocity);
			serializer.Write(_NoteOffNoneZeroVelocity);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{			
			base.Deserialize (deserializer, context);

			deserializer.ReadVersion(3);

			_Note = (VInt32)deserializer.ReadObject();
			_Velocity = (VInt32)deserializer.ReadObject();			
			_NoteOn = (VStaticEvent)deserializer.ReadObject();
			_NoteOff = (VStaticEvent)deserializer.ReadObject();
			_NoteOnZeroVelocity = (VInt32)deserializer.ReadObject();
			_NoteOffNoneZeroVelocity = (VInt32)deserializer.ReadObject();
		}
		#endregion

		#region implements
		private bool newValues = false;
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// Refreshes the cached note and both handling modes and clears Velocity to 0, adding b
			// before the base call so the base sees it.
			if ((groups & BGroup.B) != 0)
			{				
				note = _Note.Value;
				_Velocity.SetValue(0);
				noteOnZeroVlc = (VelocityHandling)_NoteOnZeroVelocity.Value;
				noteOffNoneZeroVlc = (VelocityHandling)_NoteOffNoneZeroVelocity.Value;
				groups |= BGroup.b;
			}

			groups = base.ValidateComponent2(renderer, device, groups);
			if ((groups & BGroup.Z) != 0)
			{
				// Pending messages in myMidiIn are discarded when Z is set after the base
				// validation.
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
				// Both handlers are added together and removed together in
				// UnregisterDispatcherCallback, so one node hears both message kinds on a channel.
				myMidiIn[channelIndex].NoteOn += new NoteOnHandler(VMidiInNote_NoteOn);
				myMidiIn[channelIndex].NoteOff += new NoteOffHandler(VMidiInNote_NoteOff);
			}
		}

		internal override void UnregisterDispatcherCallback(int channelIndex)
		{
			if (myMidiIn != null && channelIndex >= 0 && channelIndex <= 15)
			{
				myMidiIn[channelIndex].NoteOn -= new NoteOnHandler(VMidiInNote_NoteOn);
				myMidiIn[channelIndex].NoteOff -= new NoteOffHandler(VMidiInNote_NoteOff);
			}
		}
		#endregion

		private void VMidiInNote_NoteOn(MidiIn midiIn, int channel, int timeStamp, int note, int velocity)
		{
			if (note == this.note)
			{
				// Example: a note on with velocity 0 under Ignore returns here, so Velocity keeps
				// its old value and no event is queued.
				if (velocity == 0 && noteOnZeroVlc == VelocityHandling.Ignore) return;

				newValues |= _Velocity.SetValue(velocity);
				// A note on with velocity 0 under NoteOff mode is reported as a note off. Under
				// NoteOn mode, or with any nonzero velocity, NoteOn fires carrying the received
				// velocity.
				if (velocity == 0 && noteOnZeroVlc == VelocityHandling.NoteOff)
				{
					_NoteOff.EnqueueFire(EventArgs.Empty);
				}
				else
				{
					_NoteOn.EnqueueFire(EventArgs.Empty);
				}
			}
		}

		private void VMidiInNote_NoteOff(MidiIn midiIn, int channel, int timeStamp, int note, int velocity)
		{
			if (note == this.note)
			{
				// A note off with velocity 64 under Ignore is dropped here. Under NoteOn mode it
				// fires NoteOn below. Under NoteOff mode, or with velocity 0 in any mode, NoteOff
				// fires.
				if (velocity != 0 && noteOffNoneZeroVlc == VelocityHandling.Ignore) return;

				newValues |= _Velocity.SetValue(velocity);
				if (velocity != 0 && noteOffNoneZeroVlc == VelocityHandling.NoteOn)
				{
					_NoteOn.EnqueueFire(EventArgs.Empty);
				}
				else
				{
					_NoteOff.EnqueueFire(EventArgs.Empty);
				}
			}
		}
	}
}
