/*
 * Holds two output settings, the video packing and the DVI mode, with V208 and DVI_D as defaults.
 * It stores them through the project's serializer as version 1 followed by both values as Int32,
 * in a fixed order that Deserialize reads back the same way.
 */
using System;

using Zalrafen.Kernel.Sys.DELTACAST;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;

namespace Zalrafen.Video
{
    public class NativeDeltacastConfig : IVSerializable, ICloneable
    {
        /// <summary>
        /// A single shared instance: changing its properties changes them for every user of
        /// DEFAULT. Clone gives an independent copy.
        /// </summary>
        public static NativeDeltacastConfig DEFAULT = new NativeDeltacastConfig();

        private VideoPacking videoPacking;
        private DviMode dviMode;

        public VideoPacking VideoPacking
        {
            get { return this.videoPacking; }
            set { this.videoPacking = value; }
        }

        public DviMode DviMode
        {
            get { return this.dviMode; }
            set { this.dviMode = value; }
        }

        public NativeDeltacastConfig()
            : this(VideoPacking.V208, DviMode.DVI_D)
        { }

        public NativeDeltacastConfig(VideoPacking videoPacking, DviMode dviMode)
        {
            this.videoPacking = videoPacking;
            this.dviMode = dviMode;
        }

        #region IVSerializable Members

        void IVSerializable.Serialize(ISerializer serializer, StreamingContext context)
        {
            serializer.WriteVersion(1);
            // Enums are stored by number, so renumbering VideoPacking or DviMode changes what
            // stored data means.
            serializer.Write((int)this.videoPacking);
            serializer.Write((int)this.dviMode);
        }

        void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            // Must read in the order Serialize writes: version, packing, then mode.
            deserializer.ReadVersion(1);
            this.videoPacking = (VideoPacking)deserializer.ReadInt32();
            this.dviMode = (DviMode)deserializer.ReadInt32();
        }

        #endregion

        #region ICloneable Members

        public object Clone()
        {
            return new NativeDeltacastConfig(this.videoPacking, this.dviMode);
        }

        #endregion

        public override string ToString()
        {
            return String.Format("{0} {1}", this.videoPacking, this.dviMode);
        }
    }
}
