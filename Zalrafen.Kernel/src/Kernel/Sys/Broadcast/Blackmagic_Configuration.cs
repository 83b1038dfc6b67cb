/*
 * Holds the Blackmagic output settings: an analog output selection on top of the shared broadcast
 * settings, along with copying, range checks and versioned serialization.
 */
using System;
using System.Runtime.Serialization;

using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Sys.Broadcast
{
    class Blackmagic_Configuration : BroadcastConfiguration
    {
        Blackmagic_AnalogOutput analogOutput;

        public Blackmagic_AnalogOutput AnalogOutput
        {
            get
            {
                return analogOutput;
            }
            set
            {
                this.analogOutput = value;
            }
        }

        /// <summary>Create a BMD Configuration Object</summary>
        public Blackmagic_Configuration()
        {
            // New configurations default to BNC1_Composite.
            analogOutput = Blackmagic_AnalogOutput.BNC1_Composite;
        }

        public override string ExtenedConfigName { get { return "More..."; } }
        /// <summary>Create a copy of the Configuration</summary>
        public override BroadcastConfiguration Clone()
        {
            Blackmagic_Configuration r = new Blackmagic_Configuration();
            r.CopyFrom(this);
            return r;
        }
        public override void CopyFrom(BroadcastConfiguration config)
        {
            base.CopyFrom(config);
            Blackmagic_Configuration bmdc = config as Blackmagic_Configuration;
            // Copying from a configuration of another type resets the analog output to the enum's
            // zero value.
            this.analogOutput = bmdc == null ? 0 : bmdc.analogOutput;
        }

        /// <summary>
        /// Forces the vertical genlock offset to 0 and clamps the horizontal offset to -255..255,
        /// so 300 becomes 255. It clamps BufferSize to 5..12, so 3 becomes 5, and it always turns
        /// threaded DMA off.
        /// </summary>
        public override void Validate(BoardDescriptor bd)
        {
            base.Validate(bd);

            this.GenlockV = 0;

            if (this.GenlockH < -255) GenlockH = -255;
            else if (this.GenlockH > 255) GenlockH = 255;

            if (this.BufferSize < 5) this.BufferSize = 5;
            else if (this.BufferSize > 12) this.BufferSize = 12;

            this.ThreadedDMA = false; 
        }

        public override System.Windows.Forms.Control CreateExtendedConfig(BroadcastConfiguration cfg)
        {
            return new ExtCfg_Blackmagic(cfg);
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // The analog output is written as an Int32 after the base fields, under version 1;
            // Deserialize reads them back in the same order.
            serializer.WriteVersion(1);
            serializer.Write((Int32)analogOutput);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            analogOutput = (Blackmagic_AnalogOutput)deserializer.ReadInt32();
        }

    }

}
