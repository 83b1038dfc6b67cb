// Nodes strings that the events of EasingMorph, GenericArrayEaseMorph and DMXTrigger name and the
// other Nodes parts lack; read from Nodes.resx like the rest.
namespace Zalrafen.Kernel.MetaData {
    public partial class Nodes {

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
    }
}
