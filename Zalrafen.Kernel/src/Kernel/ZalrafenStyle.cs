/*
 * Holds the application's color theme as static state, read by the rest of the UI through
 * read-only properties. On first use, the static constructor asks an optional license assembly for
 * an edition through reflection and turns it into an automatic scheme choice. It then reads the
 * scheme name saved in the current user's registry and passes both to ApplyColorScheme.
 * ApplyColorScheme installs the global ToolStrip renderer and a SandDock docking renderer, and
 * fills every color field. SetColorScheme only writes the registry value, so a new choice takes
 * effect in a later process, since the static constructor runs once.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Reflection;
using Syncfusion.Windows.Forms;

namespace Zalrafen.Kernel
{
    public static class ZalrafenStyle
    {
        /// <summary>
        /// Registry path under HKEY_CURRENT_USER, shared by GetColorScheme and SetColorScheme.
        /// </summary>
        const string ZALRAFEN_2008 = @"SOFTWARE\Zalrafen Technology Group\Zalrafen 2008";
        const string COLORSCHEME = "ColorScheme";

        /// <summary>
        /// Docking renderer chosen by ApplyColorScheme; it is exposed both as DockingRenderer and
        /// as TabRenderer.
        /// </summary>
        static TD.SandDock.Rendering.RendererBase dockingRenderer;

        /// <summary>
        /// The color fields below are written only by ApplyColorScheme, and every case there
        /// assigns all of them. Because the static constructor runs before any property is read,
        /// callers see the colors of the applied scheme.
        /// </summary>
        static Color defaultForeColor;
        static Color defaultSelectedForeColor;
        static Color popupWindowBackground;
        static Color toolWindowBackground;
        static Color tabBackground;
        static Color tabPageBackground;
        static Color tabContainerBackground;
        static Color tabTopGradientColor;
        static Color documentBackground;
        static Color toolboxBackground;
        static Color familyBackground;
        static Color familyBorder;

        public static Color DefaultForeColor { get { return defaultForeColor; } }
        public static Color DefaultSelectedForeColor { get { return defaultSelectedForeColor; } }
        public static Color PopupWindowBackground { get { return popupWindowBackground; } }
        public static Color ToolWindowBackground { get { return toolWindowBackground; } }
        public static Color TabBackground { get { return tabBackground; } }
        public static Color TabPageBackground { get { return tabPageBackground; } }
        public static Color TabTopGradientColor { get { return tabTopGradientColor; } }
        public static Color TabContainerBackground { get { return tabContainerBackground; } }


        public static Color DocumentBackground { get { return documentBackground; } }
        public static Color ToolboxBackground { get { return toolboxBackground; } }

        public static Color FamilyBackground { get { return familyBackground; } }
        public static Color FamilyBorder { get { return familyBorder; } }

        public static TD.SandDock.Rendering.RendererBase DockingRenderer { get { return dockingRenderer; } }
        /// <summary>
        /// Returns the same object as DockingRenderer, typed as the tab interface; the implicit
        /// conversion compiles because RendererBase implements ITabControlRenderer.
        /// </summary>
        public static TD.SandDock.Rendering.ITabControlRenderer TabRenderer { get { return dockingRenderer; } }

        /// <summary>
        /// Syncfusion theme value that matches the applied scheme; "black flat" reuses the Black
        /// theme.
        /// </summary>
        static Office2007Theme sfOffice2007Theme;
        public static Office2007Theme SfOffice2007Theme { get { return sfOffice2007Theme; } }

        /// <summary>
        /// Runs once per AppDomain, before the first member access. Any failure in the license
        /// lookup leaves the automatic choice at Professional, so styling still comes up when the
        /// license assembly is absent or different.
        /// </summary>
        static ZalrafenStyle()
        {
            ZalrafenAutomaticScheme automatic = ZalrafenAutomaticScheme.Professional;
      
            try
            {
                // Passing false makes GetType return null instead of throwing when the assembly or
                // type cannot be found.
                var licInfoType = Type.GetType("Zalrafen.License.LicInfo, Zalrafen.License", false);
                if (licInfoType != null)
                {
                    var pEdition = licInfoType.GetProperty("Edition", BindingFlags.Public | BindingFlags.Static);
                    var pPle = licInfoType.GetProperty("PLE", BindingFlags.Public | BindingFlags.Static);
                    // Both static properties must exist; if either is missing, the default stays
                    // in place.
                    if (pEdition != null && pPle != null)
                    {
                        var edition = pEdition.GetValue(null, null);
                        // The cast throws if PLE is not a bool, and the catch below absorbs that.
                        var ple = (bool)pPle.GetValue(null, null);

                        // Convert.ToInt32 accepts an enum or any convertible number, so the
                        // edition's declared type does not matter here.
                        var e = Convert.ToInt32(edition);

                        // Only 1, 2, 3, 4 and 8 change the result; any other value keeps
                        // Professional. The PLE flag is consulted only for 2 and 4: for example,
                        // edition 4 with PLE true gives ProfessionalPLE, and with PLE false gives
                        // Professional.
                        switch (e)
                        {
                            case 3:
                                {
                                    automatic = ZalrafenAutomaticScheme.Professional;
                                    break;
                                }

                            case 1:
                                {
                                    automatic = ZalrafenAutomaticScheme.Basic;
                                    break;
                                }

                            case 2:
                            case 4:
                                {
                                    automatic = ple ? ZalrafenAutomaticScheme.ProfessionalPLE : ZalrafenAutomaticScheme.Professional;
                                    break;
                                }

                            case 8:
                                {
                                    automatic = ZalrafenAutomaticScheme.Broadcast;
                                    break;
                                }
                        }
                    }
                }
            }
            catch
            {
                // OK.
            }
            

            // GetColorScheme may return null if the registry read throws; ApplyColorScheme treats
            // null as automatic.
            var scheme = GetColorScheme();
            ApplyColorScheme(scheme, automatic);
        }

        /// <summary>supported colorscheme</summary> 
        public static string[] SupportedColorSchemes => new[] { "Automatic", "Silver", "Black", "Blue", "Black Flat" };

        /// <summary>
        /// Must stay in the same order as SupportedColorSchemes. ApplyColorScheme depends on
        /// "automatic" being at index 0.
        /// </summary>
        public static string[] SupportedColorSchemesLowerCase => new[] { "automatic", "silver", "black", "blue", "black flat" };

        /// <summary> Gets the current color scheme </summary>
        public static string GetColorScheme()
        {
            // Yields "Automatic" when the key or value is missing, when the value is not a string,
            // or when it does not match an entry exactly. The match is case-sensitive, so a stored
            // "blue" also becomes "Automatic".
            try
            {
                var key = Registry.CurrentUser.OpenSubKey(ZALRAFEN_2008);
                var scheme = (key != null ? key.GetValue(COLORSCHEME) as string : null);

                if (Array.IndexOf(SupportedColorSchemes, scheme) < 0)
                    return SupportedColorSchemes[0];
                return scheme;
            }
            catch
            {
                // Null here means the registry could not be read, which is different from the
                // "Automatic" result above.
                return null;
            }
        }

        /// <summary>
        /// Returns true once the value is written or removed, and false if anything throws.
        /// </summary>
        public static bool SetColorScheme(string scheme)
        {
            try
            {
                // Opened writable; if the key does not exist yet, it is created.
                var key = Registry.CurrentUser.OpenSubKey(ZALRAFEN_2008, true);
                if (key == null)
                    key = Registry.CurrentUser.CreateSubKey(ZALRAFEN_2008);

                // A null scheme removes the value instead of storing it. DeleteValue throws when
                // the value is already absent, so in that case the method returns false.
                if (scheme != null)
                    key.SetValue(COLORSCHEME, scheme);
                else
                    key.DeleteValue(COLORSCHEME);

                return true;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Picks a concrete scheme and assigns the static renderers and colors.
        /// </summary>
        private static void ApplyColorScheme(string scheme, ZalrafenAutomaticScheme automatic)
        {
            // IndexOf returns -1 for an unknown name and 0 for "automatic", so "1 >" sends both of
            // them to the edition-based choice. For example, "Automatic" lowercases to index 0 and
            // with Basic becomes "blue", while "Black" lowercases to index 2 and is kept as it is.
            if (scheme == null || 1 > Array.IndexOf(SupportedColorSchemesLowerCase, scheme.ToLower()))
            {
                // automatic or unknown scheme, derive it from the edition
                switch (automatic)
                {
                    case ZalrafenAutomaticScheme.Professional:
                        scheme = "silver";
                        break;

                    case ZalrafenAutomaticScheme.ProfessionalPLE:
                        scheme = "black";
                        break;

                    case ZalrafenAutomaticScheme.Basic:
                        scheme = "blue";
                        break;

                    case ZalrafenAutomaticScheme.Broadcast:
                        scheme = "black flat";
                        break;
                }

            }

            // Lowercasing here lets a scheme kept from the caller in mixed case, such as "Black
            // Flat", match its case.
            switch (scheme.ToLower())
            {
                case "blue":
                    {
                        #region Office 2007 (Blue)

                        sfOffice2007Theme = Office2007Theme.Blue;
                        var rndr = new Office2007Renderer(new Office2007BlueColorTable());
                        rndr.RoundedEdges = false;
                        // ToolStripManager.Renderer is process-wide, so this restyles every
                        // ToolStrip that uses the manager render mode, not just those of one
                        // window.
                        ToolStripManager.Renderer = rndr;

                        var rndrSandDock = new TD.SandDock.Rendering.Office2007Renderer(TD.SandDock.Rendering.Office2007ColorScheme.Blue);
                        dockingRenderer = rndrSandDock;
                        // Taken from the SandDock renderer, so tab containers follow its palette
                        // rather than a fixed value.
                        tabContainerBackground = rndrSandDock.Background;

                        defaultForeColor = Color.FromArgb(122, 122, 122);	// medium-dark gray version
                        defaultSelectedForeColor = Color.FromArgb(0, 0, 0);

                        documentBackground = Color.FromArgb(255, 255, 255);
                        toolboxBackground = Color.FromArgb(221, 236, 254);
                        tabPageBackground = Color.FromArgb(221, 236, 254);
                        tabTopGradientColor = Color.FromArgb(255, 213, 165);

                        familyBackground = Color.FromArgb(243, 243, 240);	// very light gray
                        // Must follow the defaultForeColor assignment above; placed earlier, it
                        // would copy the previous scheme's color or an empty Color.
                        familyBorder = defaultForeColor;

                        toolWindowBackground = Color.FromArgb(221, 236, 254);
                        popupWindowBackground = Color.FromArgb(193, 216, 249);
                        // Reuses the docking renderer's background, as tabContainerBackground
                        // does, so both match.
                        tabBackground = rndrSandDock.Background;

                        #endregion
                        break;
                    }

                case "black":
                    {
                        #region Office 2007 (Black)

                        sfOffice2007Theme = Office2007Theme.Black;

                        var rndr = new Office2007Renderer(new Office2007BlackColorTable());
                        rndr.RoundedEdges = false;
                        ToolStripManager.Renderer = rndr;

                        var rndrSandDock = new TD.SandDock.Rendering.Office2007Renderer(TD.SandDock.Rendering.Office2007ColorScheme.Black);
                        dockingRenderer = rndrSandDock;
                        // Same pattern as the blue case: the container background comes from the
                        // SandDock Black scheme.
                        tabContainerBackground = rndrSandDock.Background;

                        defaultForeColor = Color.FromArgb(122, 124, 129);	// dark gray version
                        defaultSelectedForeColor = Color.FromArgb(0, 0, 0);

                        documentBackground = Color.FromArgb(205, 208, 213);
                        toolboxBackground = Color.FromArgb(222, 224, 229);
                        tabPageBackground = Color.FromArgb(202, 204, 208);
                        tabTopGradientColor = Color.FromArgb(255, 213, 165);

                        familyBackground = Color.FromArgb(225, 228, 233);
                        // Depends on defaultForeColor having been assigned just above.
                        familyBorder = defaultForeColor;

                        toolWindowBackground = Color.FromArgb(202, 204, 208);
                        popupWindowBackground = Color.FromArgb(202, 204, 208);
                        tabBackground = rndrSandDock.Background;
                        #endregion
                        break;
                    }

                case "silver":
                    {
                        #region Office 2007 (Silver)

                        // Silver is also the scheme used when automatic resolves to Professional,
                        // which is the default when no license information is available.
                        sfOffice2007Theme = Office2007Theme.Silver;

                        var rndr = new Office2007Renderer(
                            new Office2007SilverColorTable());
                        rndr.RoundedEdges = false;
                        ToolStripManager.Renderer = rndr;

                        var rndrSandDock = new TD.SandDock.Rendering.Office2007Renderer(TD.SandDock.Rendering.Office2007ColorScheme.Silver);
                        dockingRenderer = rndrSandDock;
                        // The container color comes from the SandDock Silver scheme, like the
                        // other Office 2007 cases.
                        tabContainerBackground = rndrSandDock.Background;

                        defaultForeColor = Color.FromArgb(122, 124, 129);	// dark gray version
                        defaultSelectedForeColor = Color.FromArgb(0, 0, 0);

                        documentBackground = Color.FromArgb(253, 253, 255);
                        toolboxBackground = Color.FromArgb(243, 244, 250);
                        tabPageBackground = Color.FromArgb(243, 244, 250);
                        tabTopGradientColor = Color.FromArgb(255, 213, 165);

                        familyBackground = Color.FromArgb(243, 243, 243);	// very light gray
                        // Depends on defaultForeColor having been assigned just above.
                        familyBorder = defaultForeColor;

                        toolWindowBackground = Color.FromArgb(243, 244, 250);
                        popupWindowBackground = Color.FromArgb(243, 244, 250);
                        tabBackground = rndrSandDock.Background;


                        #endregion
                        break;
                    }
                case "black flat":
                    {
                        #region Office 2007 (Flatter, with some orange)

                        // This orange is used both as the ToolStrip renderer's accent and as the
                        // selected foreground color.
                        var colOrange = Color.FromArgb(255, 150, 20);
                        sfOffice2007Theme = Office2007Theme.Black;
                        // Uses a FlatRenderer built from three explicit colors in place of an
                        // Office 2007 color table, so RoundedEdges is not set here.
                        var rndr = new FlatRenderer(
                            Color.FromArgb(222, 224, 229), Color.FromArgb(122, 124, 129), colOrange);
                        
                        ToolStripManager.Renderer = rndr;

                        // The Whidbey renderer starts from its OrangeBlue palette, and the
                        // assignments below override its title bar and document colors.
                        var rndrSandDock = new TD.SandDock.Rendering.WhidbeyRenderer(TD.SandDock.Rendering.WindowsColorScheme.OrangeBlue);

                        rndrSandDock.ActiveTitleBarBackgroundColor1 = Color.FromArgb(230, 200, 172);
                        rndrSandDock.ActiveTitleBarBackgroundColor2 = Color.FromArgb(230, 200, 172);
                        rndrSandDock.ActiveTitleBarForegroundColor = Color.FromArgb(0, 0, 0);

                        rndrSandDock.InactiveTitleBarBackgroundColor = Color.FromArgb(222, 224, 229);
                        rndrSandDock.InactiveTitleBarForegroundColor = Color.FromArgb(122, 124, 129);

                        rndrSandDock.ActiveDocumentBorderColor = Color.FromArgb(122, 124, 129);
                        // Alpha 0 makes the document shadow fully transparent, so no shadow is
                        // drawn.
                        rndrSandDock.ActiveDocumentShadowColor = Color.FromArgb(0, 0, 0, 0);
                        rndrSandDock.ActiveDocumentHighlightColor = Color.FromArgb(122, 124, 129);

                        rndrSandDock.InactiveDocumentBorderColor = Color.FromArgb(122, 124, 129);
                        rndrSandDock.InactiveDocumentShadowColor = Color.FromArgb(0, 0, 0, 0);
                        rndrSandDock.InactiveDocumentHighlightColor = Color.FromArgb(245, 245, 250);

                        dockingRenderer = rndrSandDock;
                        // Set to a fixed color because the Whidbey renderer's background is not
                        // used in this case.
                        tabContainerBackground = Color.FromArgb(222, 224, 229);

                        defaultForeColor = Color.FromArgb(122, 124, 129);	// dark gray version
                        // Unlike the other schemes, selected text here is orange rather than
                        // black.
                        defaultSelectedForeColor = colOrange;

                        documentBackground = Color.FromArgb(205, 208, 213);
                        toolboxBackground = Color.FromArgb(222, 224, 229);
                        tabPageBackground = Color.FromArgb(202, 204, 208);
                        tabTopGradientColor = Color.FromArgb(255, 255, 255);


                        familyBackground = Color.FromArgb(225, 228, 233);
                        familyBorder = defaultForeColor;

                        toolWindowBackground = Color.FromArgb(202, 204, 208);
                        popupWindowBackground = Color.FromArgb(202, 204, 208);
                        // Must follow the toolWindowBackground assignment; this case copies that
                        // color instead of using the renderer background.
                        tabBackground = toolWindowBackground;

                        #endregion
                        break;
                    }

            }
        }

        /// <summary>
        /// Adds nothing to its base class; the constructor only passes the SandDock color scheme
        /// through.
        /// </summary>
        class VOffice2007Renderer : TD.SandDock.Rendering.Office2007Renderer
        {
            public VOffice2007Renderer(TD.SandDock.Rendering.Office2007ColorScheme colorScheme) : base(colorScheme)
            {
            }
            
        }

    }
}
