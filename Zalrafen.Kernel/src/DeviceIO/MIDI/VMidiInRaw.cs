/*
 * Exposes raw MIDI messages as four integer outputs plus a Message event. For each subscribed
 * channel in the range 0 to 15, the Raw callback stores the message value and the three values
 * passed with it, then queues Message, with no filtering. The combined SetValue results set
 * newValues, which ValidateComponent2 turns into the BGroup.z bit after the base validation and
 * after any purge of pending messages on BGroup.Z. Serialization uses version 1 and writes the
 * four slots before the event.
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
	/// MidiIn Node for raw messages
	/// </summary>
	[Zalrafen.Kernel.MetaData]
	public class VMidiInRaw : VMidiIn, IValueGenerator
	{
		#region fields
		/// <summary>
		/// Four output-only slots, all built with BGroup.z, so a change in any of them is reported
		/// through the same bit.
		/// </summary>
		protected VInt32 _Raw;
		protected VInt32 _V1;
		protected VInt32 _V2;
		protected VInt32 _V3;
		private VStaticEvent _Message;
		#endregion

		#region constructor
		public VMidiInRaw(VSite site, string name) : base(site, name)
		{
			_Raw = new VInt32(BGroup.z, this, 0);
			_V1 = new VInt32(BGroup.z, this, 0);
			_V2 = new VInt32(BGroup.z, this, 0);
			_V3 = new VInt32(BGroup.z, this, 0);

			_Message = new VStaticEvent(BGroup.a, this, "Message", "Data", Zalrafen.Kernel.MetaData.Nodes.VMidiInRaw_Event_Data, "*");
		}	
		#endregion

		#region properties		
		[VBindable(VBindableSupport.Source)]
		[VCategory("Data")]			
		public int Raw 
		{
			get 
			{
				return _Raw.Value;
			}			
		}

		[VBindable(VBindableSupport.Source)]
		[VCategory("Data")]			
		public int V1
		{
			get
			{
				return _V1.Value;
			}
		}

		[VBindable(VBindableSupport.Source)]
		[VCategory("Data")]			
		public int V2
		{
			get
			{
				return _V2.Value;
			}
		}

		[VBindable(VBindableSupport.Source)]
		[VCategory("Data")]			
		public int V3
		{
			get 
			{
				return _V3.Value;
			}			
		}
		#endregion

		#region serialize & deserialize
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{			
			base.Serialize (serializer, context);

			serializer.WriteVersion(1);

			serializer.Write(_Raw);
			serializer.Write(_V1);
			serializer.Write(_V2);
			serializer.Write(_V3);

			serializer.Write(_Message);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{			
			base.Deserialize (deserializer, context);

			// Must read the four slots and then the event in the same order that Serialize wrote
			// them.
			deserializer.ReadVersion(1);

			_Raw = (VInt32)deserializer.ReadObject();
			_V1 = (VInt32)deserializer.ReadObject();
			_V2 = (VInt32)deserializer.ReadObject();
			_V3 = (VInt32)deserializer.ReadObject();

			_Message = (VStaticEvent)deserializer.ReadObject();
		}
		#endregion

		#region implements
		/// <summary>
		/// Shared between the callback, which sets it, and ValidateComponent2, which reads it and
		/// clears it.
		/// </summary>
		bool newValues = false;
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			groups = base.ValidateComponent2(renderer, device, groups);	
			if ((groups & BGroup.Z) != 0)
			{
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
				myMidiIn[channelIndex].Raw += new RawHandler(VMidiInRaw_Raw);
			}
		}

		internal override void UnregisterDispatcherCallback(int channelIndex)
		{
			if (myMidiIn != null && channelIndex >= 0 && channelIndex <= 15)
			{
				myMidiIn[channelIndex].Raw -= new RawHandler(VMidiInRaw_Raw);
			}
		}
		#endregion

		private void VMidiInRaw_Raw(MidiIn midiIn, int channel, int timeStamp, int msg, int v1, int v2, int v3)
		{
			// For bools, the |= operator does not short-circuit, so all four SetValue calls run
			// even once newValues is already true. The flag ends up true if any call returned
			// true.
			newValues |= _Raw.SetValue(msg);
			newValues |= _V1.SetValue(v1);
			newValues |= _V2.SetValue(v2);
			newValues |= _V3.SetValue(v3);			
			// Message is queued once per raw message, whether or not any SetValue returned true.
			_Message.EnqueueFire(EventArgs.Empty);
		}
	}
}
