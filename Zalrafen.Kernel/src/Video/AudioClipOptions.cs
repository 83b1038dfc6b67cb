/*
 * Stores one audio-clip compensation flag, with versioned read and write and an equality check.
 */
using System.IO.Compression;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Input;
using System.Runtime.Serialization;

namespace Zalrafen.Video
{
    public struct AudioClipOptions : IVSerializable
    {
        public static AudioClipOptions Default = new AudioClipOptions() {
            EnableCompensation = true
        };

        public bool EnableCompensation;
        #region IVSerializable Members
        public void Serialize(ISerializer serializer, StreamingContext context) {
            serializer.WriteVersion(1);
            // The order of version, padding, then the flag must match the reads in Deserialize.
            serializer.WritePadding(2, 63);

            serializer.Write(EnableCompensation);
        }
        public void Deserialize(IDeserializer deserializer, StreamingContext context) {
            var ver = deserializer.ReadVersion(1);
            var ver2 = deserializer.SkipPadding(63);

            EnableCompensation = deserializer.ReadBoolean();

            // When SkipPadding returns below 2, the flag just read is replaced with true, matching
            // Default.
            if (ver2 < 2)
                EnableCompensation = true;
        }

        #endregion

        /// <summary>
        /// Compares field by field, so any new field needs a check here.
        /// </summary>
        public static bool IsEqual(ref AudioClipOptions a, ref AudioClipOptions b) {
            if (a.EnableCompensation != b.EnableCompensation) return false;

            return true;
        }
    }

}
