/*
 * Abstract MIDI output node on VMidiBase: IsOut returns true, DeviceID maps to the inherited
 * _DeviceID value, and through IDoNotOptimize it reports Sender as the reason it must not be
 * optimized away.
 */
namespace Zalrafen.DeviceIO.MIDI
{
	using System.Collections.Generic;
	#region Zalrafen

	using Zalrafen.Kernel;
	using Zalrafen.Kernel.CModel;
	using Zalrafen.Kernel.IO;

	#endregion


	[MetaData]
	public abstract class VMidiOut : VMidiBase, IDoNotOptimize
	{
		#region Private Message Queue Stuff

		protected override bool IsOut { get { return true; } }

		#endregion
		#region Properties

		/// <summary>
		/// Defaults to 0, with 0 as its minimum.
		/// </summary>
		[VBindable]
		[VCategory("Device")]
		[System.ComponentModel.DefaultValue(0)]
		[MinMax(0)]
		[VProfile(Config.MachineDeviceType.MidiOutputD)]
		public int DeviceID
		{
			get { return _DeviceID.Value; }
			set { _DeviceID.SetValue(value); }
		}

		#endregion
		#region CTOR

		public VMidiOut(VSite site, string name) : base(site, name)
	    {
	    }
		#endregion
		#region Serialisation

		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Written after the base data, matching the read order in Deserialize.
			serializer.WriteVersion(1);
		}

		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
		}
		#endregion

		/// <summary>
		/// Returns Sender regardless of device state.
		/// </summary>
		public OptimzationBanReason GetReason()
        {
            return OptimzationBanReason.Sender;
        }
    }
}
