/*
 * Wraps .NET cultures in a static registry that the type initializer fills once: three fixed
 * entries (Machine, System, Invariant), then every installed Win32 culture sorted by English name.
 * Lookups go through a Hashtable keyed by tag or culture name, while an ArrayList keeps the
 * display order returned by GetCultures. Serialisation tags map back through FromSerialisationTag.
 * The Machine entry carries no CultureInfo and becomes a real culture only in GetCultureInfo.
 */
using System;
using System.Collections;
using System.Globalization;

namespace Zalrafen.Kernel
{
	public class VCultureInfo
	{
		private System.Globalization.CultureInfo cultureInfo;
		private string serialisationTag;
		private string zalrafenTitle;

		private static Hashtable culturesHash;
		private static ArrayList culturesList;

		public System.Globalization.CultureInfo CultureInfo { get { return this.cultureInfo; } }
		public string ZalrafenTitle { get { return this.zalrafenTitle;  } }
		internal void SetZalrafenTitle(string zalrafenTitle) 
		{
			this.zalrafenTitle = zalrafenTitle; 
		}

		static VCultureInfo projectCulture;
		static VCultureInfo invariantCulture;
		static VCultureInfo systemCulture;

		public static VCultureInfo InvariantCulture { get { return invariantCulture; } }
		public static VCultureInfo SystemCulture { get { return systemCulture; } }

		public static VCultureInfo GetVCultureInfo(string name) 
		{
			// Hashtable's indexer throws on a null key, so null is answered here; an unknown name
			// gets null from the indexer.
			if(name == null)
				return null;

			return culturesHash[name] as VCultureInfo;
		}

		public string SerialisationTag
		{
			get
			{
				// Entries with a culture serialise as its Name, except System, which keeps its
				// tag; so Invariant gives "" and Machine, having no culture, gives "Machine".
				if ( this.cultureInfo != null && this.serialisationTag != "System" )
				 	return this.cultureInfo.Name;
				 return this.serialisationTag;
			}
		}

		public static VCultureInfo FromSerialisationTag(string serialisationTag) 
		{
			switch(serialisationTag) {
				// The machine entry is returned as is; GetCultureInfo resolves it.
				case("Machine"):
					return projectCulture;
				// Null tells the caller to use the machine default.
				case("Project"):
					return null;
				case("System"):
					return systemCulture;
				case("Invariant"):
					return invariantCulture;
				default:
					// Culture names, including "", land here; a name missing from the registry
					// falls back to the invariant entry rather than null.
					VCultureInfo result = culturesHash[serialisationTag] as VCultureInfo;
					if(result == null) {
						return invariantCulture;
					} else 
						return result;
			}
		}

		public static System.Globalization.CultureInfo GetCultureInfo(string name) 
		{
			VCultureInfo vci = GetVCultureInfo(name);
			if(vci != null) {
				if(vci == projectCulture) {
					// The local machine configuration's culture name is looked up in the registry;
					// if it names no registered culture, the installed UI culture is used.
					VCultureInfo pci = GetVCultureInfo(Zalrafen.Kernel.Sys.MachineManager.Local.MachineConfig.Culture.Culture);
					if(pci != null)
						return pci.CultureInfo;
					else
						return CultureInfo.InstalledUICulture;
				}
				else
					return vci.CultureInfo;
			}
			else
				return null;
		}

		public static VCultureInfo[] GetCultures() 
		{
			// ToArray copies the list, so callers get the display order but cannot change the
			// registry through the array.
			return culturesList.ToArray(typeof(VCultureInfo)) as VCultureInfo[];
		}

		private VCultureInfo(System.Globalization.CultureInfo cultureInfo, string zalrafenTitle) 
		{
			this.cultureInfo = cultureInfo;
			this.serialisationTag = zalrafenTitle;
			// Without a title, the tag becomes the culture's Name and the title its DisplayName;
			// with one, tag and title start equal.
			if(zalrafenTitle == null) {
				zalrafenTitle = cultureInfo.DisplayName;
				serialisationTag = cultureInfo.Name;
			}
			this.zalrafenTitle = zalrafenTitle;
		}

		static VCultureInfo() 
		{
			culturesHash = new Hashtable();
			culturesList = new ArrayList();
			projectCulture = new VCultureInfo(null, "Machine");
			culturesHash.Add("Machine", projectCulture);
			culturesList.Add(projectCulture);

			systemCulture = new VCultureInfo(CultureInfo.InstalledUICulture, "System");
			culturesHash.Add("System", systemCulture);
			culturesList.Add(systemCulture);

			invariantCulture = new VCultureInfo(CultureInfo.InvariantCulture, "Invariant");
			// The empty key lets the Invariant entry's serialisation tag "" map back to it.
			culturesHash.Add("", invariantCulture);
			culturesHash.Add("Invariant", invariantCulture);
			culturesList.Add(invariantCulture);

			CultureInfo[] ci = CultureInfo.GetCultures(CultureTypes.InstalledWin32Cultures);
			string[] ci_Names = new string[ci.Length];
			for(int i = 0; i < ci.Length; i++) 
				ci_Names[i] = ci[i].EnglishName;

			// Sorting the names array moves the entries of ci in step, so the list shows cultures
			// alphabetically by English name.
			Array.Sort(ci_Names, ci);

			foreach(CultureInfo c in ci) {
				VCultureInfo vci = new VCultureInfo(c, null);
				// The indexer, unlike Add, replaces an existing key instead of throwing.
				culturesHash[c.Name] = vci;
				culturesList.Add(vci);
			}
		}

		public override string ToString() 
		{
			return this.zalrafenTitle;
		}

		public override int GetHashCode()
		{
			// The Machine entry has no culture and hashes to 0.
			if(this.cultureInfo == null)
				return 0;
			else
				return this.cultureInfo.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			VCultureInfo c = obj as VCultureInfo;
			if(c == null)
				return false;

			// Equality rests on the tag set at construction, not on the title, which
			// SetZalrafenTitle may change.
			return c.serialisationTag == this.serialisationTag;
		}
	}
}
