/*
 * Defines the machine configuration's sections as XML-serialised classes, each built with its
 * defaults so that a new file, or one that leaves a section out, still holds usable values. Load
 * and LoadFromFullPath pass reading to ConfigIO, while CreateDefault gives the same object without
 * reading any file. Validate reads the Remoting and Interaction.Network sections and adds one
 * error for each enabled listener whose port lies outside 1 to 65535, returning an empty list when
 * none fails.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zalrafen.Config
{
	/// <summary>
	/// The machine configuration's sections and its file handling (ConfigIO, one file per named
	/// machine configuration).
	/// </summary>
	[XmlRoot("MachineConfig")]
	public partial class MachineConfigFile
	{
		/// <summary>
		/// Every section starts as a fresh instance, so code reading Timing, Culture and the rest
		/// needs no null check unless something assigns null.
		/// </summary>
		public CTiming Timing { get; set; } = new CTiming();
		public CCulture Culture { get; set; } = new CCulture();
		public CInteraction Interaction { get; set; } = new CInteraction();
		public CRemoting Remoting { get; set; } = new CRemoting();
		public CDMX DMX { get; set; } = new CDMX();
		public CWebBrowser WebBrowser { get; set; } = new CWebBrowser();
		public CProgress Progress { get; set; } = new CProgress();

		public static MachineConfigFile Load(string name) => ConfigIO<MachineConfigFile>.Load(name);
		public static MachineConfigFile LoadFromFullPath(string path) => ConfigIO<MachineConfigFile>.LoadFromFullPath(path);
		/// <summary>
		/// Returns only the initialiser defaults; no file is read or written.
		/// </summary>
		public static MachineConfigFile CreateDefault() => new MachineConfigFile();

		/// <summary>Checks the ports and universes of the sections.</summary>
		public IList<ConfigValidationIssue> Validate(Zalrafen.Remoting4.MachineMode mode, object hardware, object videoPipe)
		{
			// Port is a local function that appends to issues; a disabled listener is never
			// checked, so a disabled entry with port 0 raises nothing.
			var issues = new List<ConfigValidationIssue>();
			void Port(string what, bool enabled, int port)
			{
				// Valid ports are 1 to 65535: with CLI enabled on 70000 the issue reads "CLI port
				// 70000 is out of range", and an enabled port of 0 fails the same way.
				if (enabled && (port <= 0 || port > 65535))
					issues.Add(new ConfigValidationIssue(ConfigValidationSeverity.Error, what + " port " + port + " is out of range"));
			}
			Port("CLI", Remoting.CLI.Enabled, Remoting.CLI.Port);
			Port(".NET remoting", Remoting.NetRemoting.Enabled, Remoting.NetRemoting.Port);
			Port("Miranda", Remoting.Miranda.Enabled, Remoting.Miranda.Port);
			Port("OSC", Remoting.OSC.Enabled, Remoting.OSC.Port);
			// The OSC out port counts only when OSC itself and its output are both enabled;
			// OutEnabled alone is not enough.
			Port("OSC out", Remoting.OSC.Enabled && Remoting.OSC.OutEnabled, Remoting.OSC.OutPort);
			// The broadcast port is checked only while broadcasting the input stream is enabled.
			Port("Input broadcast", Interaction.Network.BroadcastInputStreamEnabled, Interaction.Network.BroadcastPort);
			return issues;
		}

		public partial class CTiming
		{
			/// <summary>Machines of a group run on the shared cluster clock.</summary>
			public bool EnableClusterClock { get; set; }

			/// <summary>The time code format the machine shows and counts time codes in.</summary>
			public CTimecodeFormat TimecodeFormat { get; set; } = CTimecodeFormat.PAL;
		}

		public class CCulture
		{
			/// <summary>Culture name of the machine's texts; empty for the system's.</summary>
			public string Culture { get; set; } = "";
			/// <summary>
			/// The flags are combined with OR, so the default turns on both the Latin and the
			/// symbol sets.
			/// </summary>
			public Zalrafen.Kernel.Sys.CharacterSets CharSets { get; set; } = Zalrafen.Kernel.Sys.CharacterSets.Latin | Zalrafen.Kernel.Sys.CharacterSets.Symbols;
			public bool DisableText2DExterior { get; set; }
		}

		/// <summary>
		/// Each input source is its own subsection; Windows touch, TUIO and mouse touches are all
		/// off by default.
		/// </summary>
		public class CInteraction
		{
			public CNetwork Network { get; set; } = new CNetwork();
			public COutput Output { get; set; } = new COutput();
			public CWindowsTouch WindowsTouch { get; set; } = new CWindowsTouch();
			public CTUIO TUIO { get; set; } = new CTUIO();
			public CGeneral General { get; set; } = new CGeneral();

			/// <summary>Touches from the operating system; TouchGroups is a mask of the groups they go to.</summary>
			public class CWindowsTouch
			{
				public bool Enabled { get; set; }
				/// <summary>
				/// A value of 1 sets only the lowest bit of the group mask.
				/// </summary>
				public int TouchGroups { get; set; } = 1;
			}

			/// <summary>Touches received as TUIO (OSC over UDP).</summary>
			public class CTUIO
			{
				public bool Enabled { get; set; }
				/// <summary>
				/// 3333 is the default TUIO port; Validate does not check this port.
				/// </summary>
				public int Port { get; set; } = 3333;
				public string MulticastIP { get; set; }
				public int TouchGroups { get; set; } = 1;
			}

			public class CGeneral
			{
				/// <summary>The mouse buttons make touches in the given groups.</summary>
				public bool GenerateTouchForMouse { get; set; }
				/// <summary>
				/// The defaults 1 and 2 are separate bits, so left and right button touches go to
				/// different groups unless changed.
				/// </summary>
				public int TouchGroupsLeft { get; set; } = 1;
				public int TouchGroupsRight { get; set; } = 2;
			}

			public class CNetwork
			{
				public bool BroadcastInputStreamEnabled { get; set; }
				public bool BroadcastOnlyReceive { get; set; }
				/// <summary>
				/// The default address lies in the IPv4 multicast range.
				/// </summary>
				public string BroadcastMulticastAddress { get; set; } = "239.0.0.1";
				public int BroadcastPort { get; set; } = 9100;
				/// <summary>Frames the input is delayed by when it comes over the network.</summary>
				public int ProcessingDelay { get; set; } = 2;
			}

			public class COutput
			{
				public float ScaleFactor { get; set; } = 1;
				public bool ScaleWithSize { get; set; }
			}
		}

		public class CRemoting
		{
			public CCLI CLI { get; set; } = new CCLI();
			/// <summary>
			/// Only .NET remoting is enabled by default; Miranda has a port but stays off until
			/// Enabled is set.
			/// </summary>
			public CEnabledPort NetRemoting { get; set; } = new CEnabledPort { Enabled = true, Port = 19200 };
			public CEnabledPort Miranda { get; set; } = new CEnabledPort { Port = 9002 };
			public COSC OSC { get; set; } = new COSC();
			/// <summary>Where the machine announces itself (MulticastMachineID): the group Remote Shape listens on, or an address of this machine.</summary>
			public string AnnounceIP { get; set; } = Zalrafen.Kernel.Sys.MachineManagerInternal.OscMulticastAddress;

			public class CEnabledPort
			{
				public bool Enabled { get; set; }
				public int Port { get; set; }
			}

			public class CCLI : CEnabledPort
			{
				/// <summary>CN: no command numbers; CNR: numbered, no reply on negative numbers.</summary>
				public enum CIndexing { CN, CI, CNR }

				/// <summary>
				/// Sets the inherited Port, giving the CLI 9001 while Enabled stays false.
				/// </summary>
				public CCLI() { Port = 9001; }
				/// <summary>
				/// Line and command separators both default to CR LF.
				/// </summary>
				public string LineSep { get; set; } = "\r\n";
				public string CmdSep { get; set; } = "\r\n";
				public string Encoding { get; set; } = "utf-8";
				public CIndexing CmdIndexing { get; set; } = CIndexing.CN;
			}

			public class COSC : CEnabledPort
			{
				/// <summary>
				/// Inbound OSC defaults to 9010 and outgoing to 9011; OutEnabled stays false until
				/// set.
				/// </summary>
				public COSC() { Port = 9010; OutPort = 9011; }
				public string MulticastIP { get; set; }
				public bool OutEnabled { get; set; }
				public int OutPort { get; set; }
				public string OutMulticastIP { get; set; }
			}
		}

		public class CDMX
		{
			/// <summary>
			/// General, Art-Net and sACN are created with defaults; Art-Net and sACN stay disabled
			/// until Enabled is set.
			/// </summary>
			public CGeneral General { get; set; } = new CGeneral();
			public CArtNet ArtNet { get; set; } = new CArtNet();
			public CsACN sACN { get; set; } = new CsACN();

			// Named apart from Interaction's CGeneral, which the XML serializer would take it for.
			[XmlType("DMXGeneral")]
			public class CGeneral
			{
				public bool ReceiveProjectData { get; set; }
				public int ProjectDataUniverse { get; set; }
			}

			public class CArtNet
			{
				public enum CSendMode { Broadcast, Directed }
				public bool Enabled { get; set; }
				public string NetworkIP { get; set; } = "2.0.0.0";
				public string NetworkMask { get; set; } = "255.0.0.0";
				/// <summary>
				/// SendMode is not initialised, so it starts as Broadcast, the enum's first value.
				/// </summary>
				public CSendMode SendMode { get; set; }
				public bool LimitSendRate { get; set; } = true;
				/// <summary>
				/// Destination lists start empty rather than null.
				/// </summary>
				public List<string> UnicastDestinations { get; set; } = new List<string>();
				/// <summary>
				/// Network and SubNet both start at 0.
				/// </summary>
				public int Network { get; set; }
				public int SubNet { get; set; }
				public bool BlackoutUnused { get; set; }
			}

			public class CsACN
			{
				public enum CNetworkMode { Multicast, Unicast }
				public bool Enabled { get; set; }
				/// <summary>
				/// NetworkMode starts as Multicast, the enum's first value.
				/// </summary>
				public CNetworkMode NetworkMode { get; set; }
				public List<string> UnicastDestinations { get; set; } = new List<string>();
				/// <summary>
				/// Input and output universes start at 1 while their counts start at 0.
				/// </summary>
				public int InputUniverse { get; set; } = 1;
				public int InputUniverseCount { get; set; }
				public int OutputUniverse { get; set; } = 1;
				public int OutputUniverseCount { get; set; }
				public bool SyncOutputs { get; set; }
				public bool LimitSendRate { get; set; } = true;
				public bool BlackoutUnused { get; set; }
			}
		}

		public class CWebBrowser
		{
			public bool AllowZalrafenUrlsFromExternal { get; set; }
			public bool IgnoreCertificateErrors { get; set; }
			public int AudioOrdinal { get; set; }
			public int AudioInOrdinal { get; set; }
			public List<string> BlockLists { get; set; } = new List<string>();
			public bool DisableJavaScript { get; set; }
			public bool DisablePlugins { get; set; }
			public string Language { get; set; } = "en-US";
		}

		public class CProgress
		{
			public enum CProgressType { Type1_Smallbox, Type2_Linear }
			/// <summary>
			/// ProgressType starts as Type1_Smallbox, the enum's first value.
			/// </summary>
			public CProgressType ProgressType { get; set; }
			public bool ColorEncoded { get; set; } = true;
		}
	}
}
