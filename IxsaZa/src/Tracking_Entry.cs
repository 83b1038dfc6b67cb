/*
 * Serves as the abstract base for tracking hardware entries on top of HardwareEntry. It turns off
 * config editing by default, and a subclass can turn it back on. Serialization puts a version tag
 * of 1 in front of the base entry data. Printing is sealed, so every tracking entry prints as one
 * line built from the subclass's GetDeviceName.
 */
using System;
using System.IO;

using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.CModel;
using System.Windows.Forms;

namespace IxsaZa
{
    public abstract partial class Tracking_Entry : HardwareEntry
    {
        #region Creator

        /// <summary>
        /// Edit / Config Possible
        /// </summary>
        public override bool CanEdit { get { return false; } }

        /// <summary>
        /// Tracking_Entry
        /// </summary>
        protected Tracking_Entry()
        {
        }

        /// <summary>
        /// Virtual.
        /// </summary>
        /// <param name="entry"></param>
        /// <param name="clone"></param>
        protected Tracking_Entry(Tracking_Entry entry, bool clone)
            : base(entry, clone)
        {
        }
        #endregion

        #region ISerializable Members

        /// <summary>
        /// The version tag comes before the base data, so Deserialize must read the version first
        /// and then call the base, in the same order.
        /// </summary>
        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            serializer.WriteVersion(1);
            base.Serialize(serializer, context);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            deserializer.ReadVersion(1);
            base.Deserialize(deserializer, context);
        }
        #endregion

        /// <summary>
        /// Does nothing; there is no per-instance setup to run.
        /// </summary>
        public void Init()
        {
        }

        /// <summary>
        /// Sealed so that subclasses vary only GetDeviceName, not the line format; indent is the
        /// number of leading spaces.
        /// </summary>
        public sealed override void Print(TextWriter writer, int indent)
        {
            writer.WriteLine("{0}Tracking device: {1}", new String(' ', indent), GetDeviceName());
        }
    }
}
