/*
 * Holds the toolbox editor settings, a display mode and two flags, and saves and loads them
 * through the kernel's versioned serializer. The constructor sets the defaults, and the shared
 * DEFAULT instance is what GetDefault returns. Serialize writes a version number followed by the
 * fields, and Deserialize reads them back in the same order, using that version to decide whether
 * a ComplexTexture value is present. CopyValues copies every field from another instance.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Tools;
using System.Runtime.Serialization;

namespace Zalrafen.Designer.Shared
{
    [System.ComponentModel.Browsable(true)]
    [ConfigEntryAttribute("Editors", 300, "Toolbox", 30, "Zalrafen.Designer.CP_Toolbox, Zalrafen.Designer")]
    public class CFG_Toolbox : CFG_Base
    {
        /// <summary>
        /// Built once by the constructor, so it carries Categorized, true and false.
        /// </summary>
        public static readonly CFG_Toolbox DEFAULT = new CFG_Toolbox();

        public CFG_Toolbox()
        {
            // The default is Categorized, unlike the Alphabetical fallback that CFG_TreeEdit
            // applies to its own copy of the mode.
            FastToolboxMode = Shared.FastToolboxMode.Categorized;
            ShowAdvancedItems = true;
            ComplexTexture = false;
        }

        public FastToolboxMode FastToolboxMode;
        public bool ShowAdvancedItems;
        public bool ComplexTexture;

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Version 2 appends ComplexTexture after the mode and ShowAdvancedItems, and
            // Deserialize reads in that order.
            serializer.WriteVersion(2);

            // Stored as the enum's integer value, and Deserialize casts it back unchecked, so
            // renumbering FastToolboxMode members changes how existing saves load.
            serializer.Write((int)FastToolboxMode);
            serializer.Write(ShowAdvancedItems);

            serializer.Write(ComplexTexture);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // Passes the same version number that Serialize writes.
            short version = deserializer.ReadVersion(2);

            FastToolboxMode = (FastToolboxMode)deserializer.ReadInt32();
            ShowAdvancedItems = deserializer.ReadBoolean();

            // Version 1 saves end after ShowAdvancedItems and hold no ComplexTexture value.
            if (version >= 2)
            {
                ComplexTexture = deserializer.ReadBoolean();
            }
            ShowAdvancedItems = true;
            this.ComplexTexture = false;
        }

        protected override IConfiguration GetDefault() { return DEFAULT; }
        protected override void CopyValues(IConfiguration config)
        {
            // The cast throws InvalidCastException when config is not a CFG_Toolbox.
            CFG_Toolbox t = (CFG_Toolbox)config;
            FastToolboxMode = t.FastToolboxMode;
            ShowAdvancedItems = t.ShowAdvancedItems;
            ComplexTexture = t.ComplexTexture;
        }
    }
}
