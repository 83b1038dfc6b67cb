/*
 * Holds tree-editor preferences: right-mouse behaviour, a pixel count, grid snapping, undo, icon
 * size, a favored-only flag and a toolbox mode. Serialize writes version 6 with six of these
 * values and leaves out the toolbox mode. Deserialize reads the three fields that every version
 * holds, then one field for each later version, and gives defaults to anything an older record
 * lacks. CopyValues copies all seven fields from another instance.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Tools;
using System.Runtime.Serialization;

namespace Zalrafen.Designer.Shared
{
    [ConfigEntryAttribute("Editors", 300, "Tree Editors", 10, "Zalrafen.Designer.CP_TreeEdit, Zalrafen.Designer")]
    [System.ComponentModel.Browsable(true)]
    public class CFG_TreeEdit : CFG_Base
    {
        public static readonly CFG_TreeEdit DEFAULT = new CFG_TreeEdit();

        public CFG_TreeEdit()
        {
            RightMouseCollapse = true;
            // This int is written and read as an Int32 in every version.
            RightMouseContextPixels = 4;
            SnapToGrid = false;
            UndoEnabled = true;
            _FastToolboxMode = FastToolboxMode.Alphabetical;
            CESmallIcons = true;
            HEFavoredOnly = true;
        }

        public bool RightMouseCollapse;
        public int RightMouseContextPixels;
        public bool SnapToGrid;
        /// <summary>
        /// It is read only from version-2 records and reset to Alphabetical otherwise. Serialize
        /// never writes it, so it reaches a stream in no version.
        /// </summary>
        public FastToolboxMode _FastToolboxMode;
        public bool UndoEnabled;
        public bool CESmallIcons;
        public bool HEFavoredOnly;

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            short version = serializer.WriteVersion(6, Zalrafen2008.R5_16, "Designer Options", true);

            // The write order must match the reads in Deserialize; each later field follows the
            // ones before it.
            serializer.Write(RightMouseCollapse);
            serializer.Write(RightMouseContextPixels);
            serializer.Write(SnapToGrid);
            serializer.Write(UndoEnabled);
            serializer.Write(CESmallIcons);
            serializer.Write(HEFavoredOnly);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            short version = deserializer.ReadVersion(6);
            RightMouseCollapse = deserializer.ReadBoolean();
            RightMouseContextPixels = deserializer.ReadInt32();
            SnapToGrid = deserializer.ReadBoolean();

            // Only version 2 stored the toolbox mode at this position. Reading it for version 3 or
            // later would shift every field that follows. For example, a version-4 record skips it
            // and reads the undo flag next.
            if (version == 2)
            {
                _FastToolboxMode = (FastToolboxMode)deserializer.ReadInt32();
            }
            else
            {
                _FastToolboxMode = FastToolboxMode.Alphabetical;
            }

            // Each threshold is the version that appended the field. Older records take the same
            // value the constructor sets.
            if (version >= 4)
            {
                UndoEnabled = deserializer.ReadBoolean();
            }
            else
            {
                UndoEnabled = true;
            }

            if (version >= 5)
            {
                CESmallIcons = deserializer.ReadBoolean();
            }
            else
            {
                CESmallIcons = true;
            }

            if (version >= 6)
            {
                HEFavoredOnly = deserializer.ReadBoolean();
            }
            else
            {
                HEFavoredOnly = true;
            }
        }

        protected override IConfiguration GetDefault() { return DEFAULT; }
        protected override void CopyValues(IConfiguration config)
        {
            // The cast throws InvalidCastException if config is not a CFG_TreeEdit.
            CFG_TreeEdit t = (CFG_TreeEdit)config;
            RightMouseCollapse = t.RightMouseCollapse;
            RightMouseContextPixels = t.RightMouseContextPixels;
            SnapToGrid = t.SnapToGrid;
            _FastToolboxMode = t._FastToolboxMode;
            UndoEnabled = t.UndoEnabled;
            CESmallIcons = t.CESmallIcons;
            HEFavoredOnly = t.HEFavoredOnly;
        }
    }
}
