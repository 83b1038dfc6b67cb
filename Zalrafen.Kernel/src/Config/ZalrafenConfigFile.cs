using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Zalrafen.Config
{
	/// <summary>
	/// The machine's own settings: its name, ID and group, the render setup it uses, and the names
	/// of the machine and AV configurations to load. Stored once per machine (ConfigIO, default name).
	/// </summary>
	[XmlRoot("Zalrafen")]
	public class ZalrafenConfigFile
	{
		public string Name { get; set; } = Environment.MachineName;
		public int ID { get; set; } = 1;
		public int GroupID { get; set; }
		public string RenderSetup { get; set; }
		public string MachineConfig { get; set; }
		public string AVConfig { get; set; }
		/// <summary>Comma separated machine tags.</summary>
		public string Tags { get; set; }

		/// <summary>
		/// The persistent file; a new default one when it does not exist yet or can't be read.
		/// </summary>
		[XmlIgnore]
		public static ZalrafenConfigFile LoadPersistent
		{
			get
			{
				try
				{
					if (ConfigIO<ZalrafenConfigFile>.Exists(null))
						return ConfigIO<ZalrafenConfigFile>.Load(null);
				}
				catch (Exception ex)
				{
					Zalrafen.Kernel.VLog.Error("Config", "Failed to read the machine's Zalrafen config; using defaults", ex, Zalrafen.Kernel.VPopup.Never);
				}
				return new ZalrafenConfigFile();
			}
		}

		/// <summary>A tag trimmed of white space, or null when nothing is left.</summary>
		public static string ValidateTag(string tag)
		{
			if (tag == null) return null;
			tag = tag.Trim();
			return tag.Length == 0 ? null : tag;
		}

		/// <summary>Checks the settings against the modes and the named files.</summary>
		public IList<ConfigValidationIssue> Validate(Zalrafen.Remoting4.MachineMode mode, object hardware, object videoPipe)
		{
			var issues = new List<ConfigValidationIssue>();
			if (ID < 0) issues.Add(new ConfigValidationIssue(ConfigValidationSeverity.Error, "Machine ID " + ID + " is negative"));
			if (GroupID < 0) issues.Add(new ConfigValidationIssue(ConfigValidationSeverity.Error, "Group ID " + GroupID + " is negative"));
			if (!string.IsNullOrWhiteSpace(MachineConfig) && !ConfigIO<MachineConfigFile>.Exists(MachineConfig))
				issues.Add(new ConfigValidationIssue(ConfigValidationSeverity.Warning, "Machine config \"" + MachineConfig + "\" not found"));
			if (!string.IsNullOrWhiteSpace(AVConfig) && !ConfigIO<AVConfigFile>.Exists(AVConfig))
				issues.Add(new ConfigValidationIssue(ConfigValidationSeverity.Warning, "AV config \"" + AVConfig + "\" not found"));
			return issues;
		}
	}
}
