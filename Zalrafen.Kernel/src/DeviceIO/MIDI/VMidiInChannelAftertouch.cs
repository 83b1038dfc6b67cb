/*
 * Exposes MIDI channel aftertouch as a node. Once RegisterDispatcherCallback has subscribed to a
 * channel (0 to 15) of myMidiIn, each incoming aftertouch message stores its pressure in _Pressure
 * and queues the ChannelAT event, with no filtering by note. The callback only sets the newValues
 * flag. ValidateComponent2 later turns that flag into the BGroup.z bit and clears it, so received
 * values are reported on the next validation pass. Serialize and Deserialize handle the version
 * and the two members in the same order.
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
	/// MidiIn Node for channel aftertouch messages
	/// </summary>
	[Zalrafen.Kernel.MetaData]
	public class VMidiInChannelAftertouch : VMidiIn, IValueGenerator
	{
		#region fields		
		/// <summary>
		/// Output slot for the last received pressure, built with BGroup.z, which is the bit
		/// ValidateComponent2 adds when newValues is set.
		/// </summary>
		protected VInt32 _Pressure;		
		private VStaticEvent _ChannelAT;
		#endregion

		#region constructor
		public VMidiInChannelAftertouch(VSite site, string name) : base(site, name)
		{			
			_Pressure = new VInt32(BGroup.z, this, 0);			
			_ChannelAT = new VStaticEvent(BGroup.a, this, "ChannelAT", "Aftertouch", Zalrafen.Kernel.MetaData.Nodes.VMidiInNote_Event_ChannelAfterTouch, "*"); 
		}	
		#endregion

		#region properties			

		[VBindable(VBindableSupport.Source)]
		[VCategory("Aftertouch")]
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
			// The base members come first in the stream, so Deserialize must also call its base
			// first.
			base.Serialize (serializer, context);

			serializer.WriteVersion(1);

			serializer.Write(_Pressure);			
			serializer.Write(_ChannelAT);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{			
			base.Deserialize (deserializer, context);

			deserializer.ReadVersion(1);

			_Pressure = (VInt32)deserializer.ReadObject();			
			_ChannelAT = (VStaticEvent)deserializer.ReadObject();
		}
		#endregion

		#region implements
		private bool newValues = false;
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			groups = base.ValidateComponent2(renderer, device, groups);			
			// When the Z bit is set after the base validation, messages still pending in myMidiIn
			// are discarded.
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
				myMidiIn[channelIndex].ChannelAftertouch += new ChannelAftertouchHandler(VMidiIn_ChannelAftertouch);
			}
		}

		internal override void UnregisterDispatcherCallback(int channelIndex)
		{
			if (myMidiIn != null && channelIndex >= 0 && channelIndex <= 15)
			{
				// Removal passes a fresh delegate for the same method and target, and C# delegate
				// equality matches it against the one added in RegisterDispatcherCallback.
				myMidiIn[channelIndex].ChannelAftertouch -= new ChannelAftertouchHandler(VMidiIn_ChannelAftertouch);
			}
		}
        #endregion

        #region Private Callbacks
        private void VMidiIn_ChannelAftertouch(MidiIn midiIn, int channel, int timeStamp, int pressure)
		{
			// The bool from SetValue is ORed in, so a true result stays set until
			// ValidateComponent2 consumes it, even if later messages return false.
			newValues |= _Pressure.SetValue(pressure);
			_ChannelAT.EnqueueFire(EventArgs.Empty);
		}
        #endregion
    }
}
