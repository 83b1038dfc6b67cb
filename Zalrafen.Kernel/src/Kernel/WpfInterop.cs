using System;

namespace Zalrafen.Kernel
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using WinForms = System.Windows.Forms;
    using System.Windows.Interop;
    using System.Windows.Threading;

    /// <summary>
    /// This is where Control interop lives, to set WPF controls to the DirectorWPF-Style
    /// </summary>
    [System.ComponentModel.Localizable(false)]
    public class WpfInterop
    {
        /// <summary>
        /// Order matters: index 0 is the light colour set, index 1 the default colour set, and
        /// later merged dictionaries take precedence over earlier ones for the same key.
        /// </summary>
        private static string[] ResourceFiles = new string[]
        {
            "pack://application:,,,/Zalrafen.WPF;component/Themes/DirectorSkin.Colors.Light.xaml",
            "pack://application:,,,/Zalrafen.WPF;component/Themes/DirectorSkin.Colors.Default.xaml",
            "pack://application:,,,/Zalrafen.WPF;component/Themes/DirectorSkin.xaml",
            "pack://application:,,,/Zalrafen.WPF;component/Themes/DirectorSkin.Generic.xaml",
            "pack://application:,,,/ZalrafenConfig;component/Theme/LiveOptionsControl.xaml",
            "pack://application:,,,/ZalrafenConfig;component/Theme/RenderSetup.xaml"
        };

        /// <summary>
        /// This is for Controls that are in Designers only, all the Windows and Controls of the Director are handled within
        /// their Common Infrastructure and such not affected
        /// </summary>
        /// <param name="controls"></param>
        public static void Initialize(Control[] controls, bool useLightSkin)
        {
            // Serializes concurrent Initialize calls. Any exception is swallowed, so controls
            // after a failing one keep their previous resources.
            lock (typeof(WpfInterop)) // Taking a static Type for sync because if any Controls are alredy there, this is not threadsafe
            {
                try
                {
                    UpdateApplicationResources(useLightSkin);
                    foreach (Control control in controls)
                    {
                        UpdateControlResources(control, useLightSkin);
                    }
                }
                catch (Exception) { }
            }
        }

        private static void UpdateControlResources(Control control, bool useLightSkin)
        {
            if (control == null) return;
            // Cleared first so repeated calls do not stack duplicate dictionaries.
            control.Resources.MergedDictionaries.Clear();
            // Light starts at 0 and skips index 1 after adding it, loading 0, 2, 3, 4, 5. Dark
            // starts at 1, loading 1, 2, 3, 4, 5. Only one colour set is ever merged.
            for (int i = (useLightSkin ? 0 : 1); i < ResourceFiles.Length; i++)
            {
                control.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri(ResourceFiles[i]) });
                if (i == 0) 
                    i++;
            }
        }

        private static void UpdateApplicationResources(bool useLightSkin)
        {
            // When hosted without a WPF Application, one is created so Application.Current exists.
            // OnExplicitShutdown keeps it alive when its windows close.
            if (Application.Current == null)
            {
                Application app = new Application();
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            }
            Application.Current.Resources.MergedDictionaries.Clear();
            for (int i = (useLightSkin ? 0 : 1); i < ResourceFiles.Length; i++)
            {
                Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri(ResourceFiles[i]) });
                if (i == 0)
                    i++;
            }
        }
    }
}
