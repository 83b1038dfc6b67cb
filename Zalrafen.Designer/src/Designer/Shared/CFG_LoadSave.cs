/*
 * Holds load and save preferences: an auto-save value, a run-time-scene flag and an optional
 * compatibility version. They are persisted as version 1 of a record. The version is written as a
 * string of its first three components, or null when unset, and parsed back from that string on
 * read. CopyValues shares the Version reference; it does not build a new one.
 */
using System;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Tools;
using System.Runtime.Serialization;

namespace Zalrafen.Designer.Shared
{
    [System.ComponentModel.Browsable(true)]
    [ConfigEntryAttribute("General", 100, "Load & Save", 20, "Zalrafen.Designer.CP_LoadSave, Zalrafen.Designer")]
    public class CFG_LoadSave : CFG_Base
    {
        public static readonly CFG_LoadSave DEFAULT = new CFG_LoadSave();

        public CFG_LoadSave()
        {
            // 300 matches the value CFG_General assumes for its legacy auto-save field when
            // reading version-1 records.
            AutoSave = 300;
            SaveRunTimeScene = false;
            CompatibilityCheck = null;
        }

        public int AutoSave;
        public bool SaveRunTimeScene;

        public Version CompatibilityCheck;

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            short version = serializer.WriteVersion(1, Zalrafen2008.R5_13, "Designer.Options", true);

            serializer.Write(AutoSave);
            serializer.Write(SaveRunTimeScene);

            serializer.Write(CompatibilityCheck != null ? CompatibilityCheck.ToString(3) : null);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            short version = deserializer.ReadVersion(1);

            AutoSave = deserializer.ReadInt32();
            SaveRunTimeScene = deserializer.ReadBoolean();

            string tmp = deserializer.ReadString();
            // A null string restores the unset state. A string written by Serialize parses back to
            // at most three components, so any revision number is lost.
            CompatibilityCheck = (tmp != null) ? new Version(tmp) : null;
        }

        protected override IConfiguration GetDefault() { return DEFAULT; }
        protected override void CopyValues(IConfiguration config)
        {
            CFG_LoadSave t = (CFG_LoadSave)config;
            AutoSave = t.AutoSave;
            SaveRunTimeScene = t.SaveRunTimeScene;
            CompatibilityCheck = t.CompatibilityCheck;
        }
    }
}
