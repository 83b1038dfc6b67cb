// Nodes strings that EasingMorph, GenericArrayEaseMorph, DMXTrigger, DMXIOBase and EventFilter name
// and the other Nodes parts lack; read from Nodes.resx like the rest.
namespace Zalrafen.Kernel.MetaData {
    public partial class Nodes {

        /// <summary>
        /// Each property here looks up the resource whose key is spelled exactly like the
        /// property's name, at every get, since nothing is cached in this class. If a property is
        /// renamed and its key in Nodes.resx is not, ResourceManager.GetString returns null instead
        /// of throwing.
        /// </summary>
        public static string DMXInput_Event_Changed_Tooltip {
            get {
                return ResourceManager.GetString("DMXInput_Event_Changed_Tooltip", resourceCulture);
            }
        }

        public static string DMXIOBase_CM_ReceiveChannels {
            get {
                return ResourceManager.GetString("DMXIOBase_CM_ReceiveChannels", resourceCulture);
            }
        }

        public static string DMXIOBase_CM_SendChannels {
            get {
                return ResourceManager.GetString("DMXIOBase_CM_SendChannels", resourceCulture);
            }
        }

        /// <summary>
        /// The lookup uses resourceCulture. When that culture lacks the key, ResourceManager falls
        /// back through the parent cultures to the neutral resources.
        /// </summary>
        public static string DMXTrigger_Event_Fire_Tooltip {
            get {
                return ResourceManager.GetString("DMXTrigger_Event_Fire_Tooltip", resourceCulture);
            }
        }

        public static string EasingMorph_Event_BeginReached_Tooltip {
            get {
                return ResourceManager.GetString("EasingMorph_Event_BeginReached_Tooltip", resourceCulture);
            }
        }

        public static string EasingMorph_Event_TargetReached_Tooltip {
            get {
                return ResourceManager.GetString("EasingMorph_Event_TargetReached_Tooltip", resourceCulture);
            }
        }

        /// <summary>
        /// Both EventFilter strings are returned as stored. Any format placeholders in them are
        /// left for the caller to fill, for example with string.Format.
        /// </summary>
        public static string EventFilter_Msg_InvalidFilter {
            get {
                return ResourceManager.GetString("EventFilter_Msg_InvalidFilter", resourceCulture);
            }
        }

        public static string EventFilter_Msg_NoFilter {
            get {
                return ResourceManager.GetString("EventFilter_Msg_NoFilter", resourceCulture);
            }
        }
    }
}
