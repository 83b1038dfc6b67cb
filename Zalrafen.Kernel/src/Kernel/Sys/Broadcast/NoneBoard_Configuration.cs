/*
 * Settings for output without a broadcast board; they hold no fields beyond the shared ones.
 */
using System;
using System.Runtime.Serialization;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Sys.Broadcast
{
    class NoneBoard_Configuration : BroadcastConfiguration
    {
        /// <summary>Create a None board Configuration Object</summary>
        public NoneBoard_Configuration()
        {
        }

        /// <summary>Create a copy of the Configuration</summary>
        public override BroadcastConfiguration Clone()
        {
            NoneBoard_Configuration r = new NoneBoard_Configuration();
            r.CopyFrom(this);
            return r;
        }

        /// <summary>
        /// Does not call the base validation. It overwrites the shared settings with fixed values,
        /// whatever was loaded: one buffer, no threaded DMA, no preview, fullscreen mode, no
        /// genlock source and zero genlock offsets.
        /// </summary>
        public override void Validate(BoardDescriptor bd)
        {
            this.BufferSize = 1;
            this.ThreadedDMA = false;
            this.Preview = false;
            this.OperationMode = BoardOperationModes.Fullscreen;
            this.GenlockSource = GenlockSource.NONE;
            this.GenlockH = 0;
            this.GenlockV = 0;
        }
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Version 0 adds no fields after the base data, and Deserialize expects the same
            // version.
            serializer.WriteVersion(0);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(0);
        }
    }


}
