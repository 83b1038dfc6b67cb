namespace Launcher {
    using System.Drawing;
    using System.Resources;

    /// <summary>
    /// The Launcher's images (Resource1.resx), read through one ResourceManager.
    /// </summary>
    internal class Resource1 {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager {
            get {
                if (resourceMan == null) resourceMan = new ResourceManager("Launcher.Resource1", typeof(Resource1).Assembly);
                return resourceMan;
            }
        }

        internal static Icon ICON { get { return (Icon)ResourceManager.GetObject("ICON"); } }
        internal static Bitmap splash_pro { get { return (Bitmap)ResourceManager.GetObject("splash_pro"); } }
        internal static Bitmap splash_pro_trial { get { return (Bitmap)ResourceManager.GetObject("splash_pro_trial"); } }
        internal static Bitmap splash_expr { get { return (Bitmap)ResourceManager.GetObject("splash_expr"); } }
        internal static Bitmap splash_bc { get { return (Bitmap)ResourceManager.GetObject("splash_bc"); } }
        internal static Bitmap x64beta { get { return (Bitmap)ResourceManager.GetObject("x64beta"); } }
    }
}
