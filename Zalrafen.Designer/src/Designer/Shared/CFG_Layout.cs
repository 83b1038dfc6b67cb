/*
 * Holds layout and project-open preferences as four booleans and stores them as a versioned
 * record. Serialize writes version 3 with all four in a fixed order. Deserialize always reads the
 * first two, and reads the later two only when the stored version added them; otherwise it sets
 * them to true. CopyValues copies the four flags from another instance of the same type.
 */
using System;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Tools;
using System.Runtime.Serialization;

namespace Zalrafen.Designer.Shared
{
    [ConfigEntryAttribute("Environment", 200, "Layout", 10, "Zalrafen.Designer.CP_Layout, Zalrafen.Designer")]
    [System.ComponentModel.Browsable(true)]
    public class CFG_Layout : CFG_Base
    {
        public static readonly CFG_Layout DEFAULT = new CFG_Layout();

        public CFG_Layout()
        {
            Autosave = true;
            PreferFullscreen = false;

            OpenSceneDialogAfterOpenProject = true;
            BlankSceneAfterProjectOpened = true;
        }

        public bool Autosave;
        public bool PreferFullscreen;

        /// <summary>
        /// These are set to true here and again in the constructor. True is also the value
        /// Deserialize falls back to for older records.
        /// </summary>
        public bool OpenSceneDialogAfterOpenProject = true;
        public bool BlankSceneAfterProjectOpened = true;

        public string _ColorScheme;     // Back Compatability!

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(3);

            // Version 2 added the third boolean and version 3 the fourth. Deserialize depends on
            // this order.
            serializer.Write(Autosave);
            serializer.Write(PreferFullscreen);
            serializer.Write(OpenSceneDialogAfterOpenProject);
            serializer.Write(BlankSceneAfterProjectOpened);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            short version = deserializer.ReadVersion(3);
            Autosave = deserializer.ReadBoolean();
            PreferFullscreen = deserializer.ReadBoolean();

            // A version-1 record holds only two booleans. Both later flags therefore become true
            // without consuming any more of the stream.
            if (version >= 2)
            {
                OpenSceneDialogAfterOpenProject = deserializer.ReadBoolean();
            }
            else
            {
                OpenSceneDialogAfterOpenProject = true;
            }

            if (version >= 3)
            {
                BlankSceneAfterProjectOpened = deserializer.ReadBoolean();
            }
            else
            {
                BlankSceneAfterProjectOpened = true;
            }
        }

        protected override IConfiguration GetDefault() { return DEFAULT; }
        protected override void CopyValues(IConfiguration config)
        {
            // The cast throws InvalidCastException if config is not a CFG_Layout.
            CFG_Layout t = (CFG_Layout)config;
            Autosave = t.Autosave;
            PreferFullscreen = t.PreferFullscreen;
            OpenSceneDialogAfterOpenProject = t.OpenSceneDialogAfterOpenProject;
            BlankSceneAfterProjectOpened = t.BlankSceneAfterProjectOpened;
        }
    }
}
