/*
 * Abstract MIDI input node on VMidiBase: IsOut returns false, DeviceID reads and writes the
 * inherited _DeviceID value, and disposal unregisters dispatcher callbacks before the base class
 * tears down.
 */
namespace Zalrafen.DeviceIO.MIDI
{
    #region Zalrafen

    using Zalrafen.Kernel;
    using Zalrafen.Kernel.CModel;
    using Zalrafen.Kernel.IO;

    #endregion
    [MetaData]
    public abstract class VMidiIn : VMidiBase, IValueGenerator
    {
        protected override bool IsOut { get { return false; } }

        #region Properties

        /// <summary>
        /// Defaults to 0, and MinMax sets 0 as its lower bound.
        /// </summary>
        [VBindable]
        [VCategory("Device")]
        [System.ComponentModel.DefaultValue(0)]
        [MinMax(0)]
        [VProfile(Config.MachineDeviceType.MidiInputD)]
        public int DeviceID
        {
            get { return _DeviceID.Value; }
            set { _DeviceID.SetValue(value); }
        }

        #endregion

        #region CTOR

        public VMidiIn(VSite site, string name)
            : base(site, name)
        {
        }

        #endregion

        #region Serialisation

        protected override void Dispose(bool disposing)
        {
            // Runs only on explicit disposal with myMidiIn set; each slot from 0 through 15 is
            // unregistered before base.Dispose runs.
            if (disposing && myMidiIn != null)
            {
                // unsubscribe if subscribed
                for (int i = 0; i < 16; i++)
                {
                    UnregisterDispatcherCallback(i);
                }
            }
            base.Dispose(disposing);
        }

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Version 1 is written after the base data, so Deserialize reads the base data first
            // and then the version, in the same order.
            serializer.WriteVersion(1);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
        }

        #endregion
    }
}
