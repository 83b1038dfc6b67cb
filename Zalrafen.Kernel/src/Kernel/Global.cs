
/*
 * Keeps one shared IGlobalBridge, settable from anywhere, readable only within this assembly.
 */
namespace Zalrafen.Kernel
{
    public sealed class Global
    {

        internal static IGlobalBridge GLOBALBRIDGE;
        public static IGlobalBridge GlobalBridge { set { GLOBALBRIDGE = value; } }
    }
}
