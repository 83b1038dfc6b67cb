/*
 * Represents a general-editor options entry with no settings of its own. It writes the base data
 * and then version 1, and reads them back in the same order, so the two methods must stay matched.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Tools;
using System.Runtime.Serialization;

namespace Zalrafen.Designer.Shared
{
    [System.ComponentModel.Browsable(true)]
    [ConfigEntryAttribute("Editors", 300, "General", 40, "XXX")]
    public class CFG_GeneralEdit : CFG_Base
    {
        /// <summary>
        /// GetDefault returns this shared instance. Because the class declares no fields, the
        /// instance holds nothing beyond the base type's state.
        /// </summary>
        public static readonly CFG_GeneralEdit DEFAULT = new CFG_GeneralEdit();

        public CFG_GeneralEdit()
        {
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
        }

        protected override IConfiguration GetDefault() { return DEFAULT; }
        protected override void CopyValues(IConfiguration config)
        {
            CFG_GeneralEdit t = (CFG_GeneralEdit)config;
        }
    }
}
