/*
 * Stores two general designer options, an auto-update flag and a statistics display mode, as a
 * versioned record. Serialize always writes the version-5 layout: base data, version, flag, then
 * the mode as an int. Deserialize also accepts layouts 1 to 4. It reads each field that those
 * versions held, so the stream stays aligned, and fills the gaps with fixed values. CopyValues
 * moves every field from another instance, including the two legacy fields.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Tools;
using System.Runtime.Serialization;

namespace Zalrafen.Designer.Shared
{
    [ConfigEntryAttribute("General", 100, "General", 10, "Zalrafen.Designer.CP_General, Zalrafen.Designer")]
    [System.ComponentModel.Browsable(true)]
    public class CFG_General : CFG_Base
    {
        public static readonly CFG_General DEFAULT = new CFG_General();

        public CFG_General()
        {
            AutoUpdate = true;
            PerfStatsDisplayMode = StatisticsDisplayMode.Off;
        }

        public bool AutoUpdate;

        /// <summary>
        /// These legacy fields are never written by Serialize. They get values only from a
        /// pre-version-5 record or through CopyValues.
        /// </summary>
        public int _AutoSave;    //Back Compat (removed)
        public bool _SaveRunTimeScene;    //Back Compat (removed)

        public StatisticsDisplayMode PerfStatsDisplayMode;

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            short version = serializer.WriteVersion(5, Zalrafen2008.R5_13, "Designer.Options", true);

            // The order of these writes must match the version-5 branch of Deserialize.
            serializer.Write(AutoUpdate);

            serializer.Write((int)PerfStatsDisplayMode);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            short version = deserializer.ReadVersion(5);

            // Versions 1 to 4 kept the auto-save interval and the run-time-scene flag at this
            // position. They must be consumed even though they only land in the legacy fields. For
            // example, a version-3 record reads a bool, an int and a bool, and leaves the mode at
            // 0.
            if (version < 5)
            {
                AutoUpdate = deserializer.ReadBoolean();

                // A version-1 record has no interval in the stream, so 300 is used instead.
                _AutoSave = (version < 2) ? 300 : deserializer.ReadInt32();
                _SaveRunTimeScene = (version < 3) ? false : deserializer.ReadBoolean();
                PerfStatsDisplayMode = (StatisticsDisplayMode)((version < 4) ? 0 : deserializer.ReadInt32());

                return;
            }
            else
            {
                AutoUpdate = deserializer.ReadBoolean();

                // Version is at least 5 in this branch, so the version < 4 test is false and the
                // int is always read.
                PerfStatsDisplayMode = (StatisticsDisplayMode)((version < 4) ? 0 : deserializer.ReadInt32());
            }
        }

        protected override IConfiguration GetDefault() { return DEFAULT; }
        protected override void CopyValues(IConfiguration config)
        {
            // The cast throws InvalidCastException if config is a different configuration type.
            CFG_General t = (CFG_General)config;
            AutoUpdate = t.AutoUpdate;

            _AutoSave = t._AutoSave;
            _SaveRunTimeScene = t._SaveRunTimeScene;

            PerfStatsDisplayMode = t.PerfStatsDisplayMode;
        }
    }
}
