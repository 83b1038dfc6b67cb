/*
 * Reads localized strings from this assembly's embedded resources through one shared
 * ResourceManager, created on first use. Each string property looks up its own key under the
 * culture held in Culture.
 */
using System.Globalization;
using System.Resources;

namespace Zalrafen.Designer.ConfigNS
{
	/// <summary>The accessor of ConfigNS/LS.resx: the group and page names that the project configuration's [ConfigEntry] attributes name.</summary>
	internal class LS
	{
		/// <summary>
		/// Shared by all lookups; it stays null until the ResourceManager property is first read.
		/// </summary>
		static ResourceManager resourceMan;
		/// <summary>
		/// Null until a caller sets Culture; while it is null, GetString looks up under the calling
		/// thread's current UI culture.
		/// </summary>
		static CultureInfo resourceCulture;

		internal static ResourceManager ResourceManager
		{
			get
			{
				// The base name must match the namespace-qualified name under which LS.resx is
				// embedded; if it does not, every lookup throws MissingManifestResourceException.
				if (resourceMan == null)
					resourceMan = new ResourceManager("Zalrafen.Designer.ConfigNS.LS", typeof(LS).Assembly);
				return resourceMan;
			}
		}

		/// <summary>
		/// Setting this switches every later lookup to that culture, with fallback to neutral
		/// resources following ResourceManager's own rules.
		/// </summary>
		internal static CultureInfo Culture
		{
			get { return resourceCulture; }
			set { resourceCulture = value; }
		}

		internal static string CFG_CommonProperties
		{
			// Every property below makes a fresh GetString call, which returns null when the key
			// is missing from every fallback resource set.
			get { return ResourceManager.GetString("CFG_CommonProperties", resourceCulture); }
		}

		internal static string CFG_General
		{
			get { return ResourceManager.GetString("CFG_General", resourceCulture); }
		}

		internal static string CFG_Description
		{
			get { return ResourceManager.GetString("CFG_Description", resourceCulture); }
		}

		internal static string CFG_Data
		{
			get { return ResourceManager.GetString("CFG_Data", resourceCulture); }
		}

		internal static string CFG_ProjectData
		{
			get { return ResourceManager.GetString("CFG_ProjectData", resourceCulture); }
		}

		internal static string CFG_Assets
		{
			get { return ResourceManager.GetString("CFG_Assets", resourceCulture); }
		}

		internal static string CFG_Security
		{
			get { return ResourceManager.GetString("CFG_Security", resourceCulture); }
		}

		internal static string CFG_ProjectLicense
		{
			get { return ResourceManager.GetString("CFG_ProjectLicense", resourceCulture); }
		}

		internal static string CFG_SystemLock
		{
			get { return ResourceManager.GetString("CFG_SystemLock", resourceCulture); }
		}

		internal static string CFG_Text
		{
			get { return ResourceManager.GetString("CFG_Text", resourceCulture); }
		}

		internal static string CFG_Fonts
		{
			get { return ResourceManager.GetString("CFG_Fonts", resourceCulture); }
		}

		internal static string CFG_Emojis
		{
			get { return ResourceManager.GetString("CFG_Emojis", resourceCulture); }
		}

		internal static string CFG_Devices
		{
			get { return ResourceManager.GetString("CFG_Devices", resourceCulture); }
		}

		internal static string CFG_Interaction
		{
			get { return ResourceManager.GetString("CFG_Interaction", resourceCulture); }
		}

		internal static string CFG_Graphics
		{
			get { return ResourceManager.GetString("CFG_Graphics", resourceCulture); }
		}

		internal static string CFG_Layout
		{
			get { return ResourceManager.GetString("CFG_Layout", resourceCulture); }
		}

		internal static string CFG_Format
		{
			get { return ResourceManager.GetString("CFG_Format", resourceCulture); }
		}

		internal static string CFG_LogoWatermark
		{
			get { return ResourceManager.GetString("CFG_LogoWatermark", resourceCulture); }
		}
	}
}
