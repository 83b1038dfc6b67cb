/*
 * Declares the types that cross the remoting boundary between the kernel and remote callers. These
 * are serializable info structs, enums whose numbers both sides must agree on, the scene
 * interfaces and the error exception. MachineSignaturReceiver is the one active part. After
 * EndInit its own thread reads OSC bundles, turns each /ZALRAFEN/MachineID element into a
 * MachineSignatur and records when it was last seen. A new signature raises SignatureReceived, and
 * one not seen again within the expiry raises SignatureExpired and is dropped. Both events run on
 * the receiving thread unless a synchronizing object marshals them.
 */
using System;
using System.Text;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Messaging;
using System.Collections;
using Zalrafen.OSC;

namespace Zalrafen.Remoting2 {
/// <summary>
/// Immutable snapshot of a machine's identity, mode and frame rate, serialized whole to the caller.
/// The frame rate is kept as a dividend and divisor, so a rate such as 60000/1001 stays exact.
/// </summary>
[System.Serializable] public struct ZalrafenInfo
{
	private Version version;
	private string machineName;
	private int machineID, groupID;
	private ZalrafenMode mode;
	private string editionName;
	private int fpsDividend, fpsDivisor;

	public Version Version { get { return version; } }
	public string MachineName { get { return machineName; } }
	public int MachineID { get { return machineID; } }
	public int GroupID { get { return groupID; } }
	public ZalrafenMode Mode { get { return mode; } }
	public string EditionName { get { return editionName; } }
	public int FPS_Dividend { get { return fpsDividend; } }
	public int FPS_Divisor { get { return fpsDivisor; } }
	/// <summary>
	/// A negative divisor marks a whole-number rate, and the dividend is returned as is. Otherwise
	/// the fraction is evaluated in double: 60000 and 1001 give about 59.94, and 50 and 1 give 50.
	/// </summary>
	public double FPS { get { if (fpsDivisor < 0) return fpsDividend; return (double)fpsDividend / fpsDivisor; } }

	public ZalrafenInfo(Version version, string machineName, int machineID, int groupID, ZalrafenMode mode, string editionName, int fpsDividend, int fpsDivisor)
	{
		this.version = version;
		this.machineName = machineName;
		this.machineID = machineID;
		this.groupID = groupID;
		this.mode = mode;
		this.editionName = editionName;
		this.fpsDividend = fpsDividend;
		this.fpsDivisor = fpsDivisor;
	}

	public override string ToString()
	{
		return string.Format("Name={0} ID={1} Group={2} {3} ({4})", machineName, machineID, groupID, editionName, mode);
	}
}

/// <summary>
/// Pairs a scene's identity with its instance ID; IRemoteScene.GetSceneInfo returns this for an
/// instance ID.
/// </summary>
[System.Serializable] public struct SceneInfo
{
	private string indentity;
	private string instanceID;

	public string Identity { get { return indentity; } }
	public string InstanceID { get { return instanceID; } }

	public SceneInfo(string indentity, string instanceID)
	{
		this.indentity = indentity;
		this.instanceID = instanceID;
	}

	public override string ToString()
	{
		return string.Format("{0} ID=\"{1}\"", indentity, instanceID);
	}
}

[System.Serializable] public struct PortInfo
{
	private string name;
	private int ordinal;

	public string Name { get { return name; } } 
	public int Ordinal { get { return ordinal; } } 

	public PortInfo(string name, int ordinal)
	{
		this.name = name;
		this.ordinal = ordinal;
	}

	public override string ToString()
	{
		// The ordinal is padded to two digits, so ordinal 3 named Main prints as 03: Main.
		return string.Format("{0:00}: {1}", ordinal, name);
	}
}

/// <summary>
/// The data pools of a project (the folders its resources are sorted into). The kernel names this
/// one enum DataPool and DataPoolEx as well (Zalrafen.Kernel's GlobalUsings.cs): the remoting
/// interface, the kernel's file system and its DataPoolAttribute pass the same values. Names that
/// stand for the same pool share its number.
/// </summary>
public enum DataPool
{
	None = 0,
	DataPools = 1,
	Scenes = 2,
	Images = 4,
	Textures = 5,
	Audio = 6,
	Movies = 7,
	Data = 8,
	Geometries = 9,
	Fonts = 12,
	Sounds = 18,

	// Pools of the kernel's project folders and of its resource attributes.
	Static = 20,
	/// <summary>
	/// Names without a number count up from Static, so Static2 is 21 and External is 54. Inserting
	/// or moving a name here renumbers every later one and so changes the value passed for it.
	/// </summary>
	Static2,
	Dynamic,
	Dynamic2,
	File,
	FileAccessRead,
	Files,
	Misc,
	Snapshot,
	User,
	Workspace,
	Repository,
	Persistent,
	PreProcessed,
	Placeholder,
	Output2,
	VideoMonitor,
	ZalrafenMovies,
	Animation,
	Content,
	Intern,
	Local,
	DataPoolOnly,
	Images_Vectors,
	XMLFILE2,
	VZWorldRig,
	Project,
	ScenesBundle,
	Scripts,
	ImportAssets,
	Pages,
	DESIGN,
	Storage,
	Pfx,
	External,

	// Pools the Designer's file dialogs, importers, find form and repositories name.
	All,
	/// <summary>
	/// All takes the number after External (55), so Archive is 56 and the last name, Zalrafen, is
	/// 76.
	/// </summary>
	Archive,
	AssetVolume,
	CameraTrack,
	ContentData,
	Director,
	Internal,
	InternalDDS,
	InternalMesh,
	InternalTexture,
	MeshBasics,
	Package,
	PresentationFile,
	Presets,
	Preview,
	Profile,
	Server,
	Shaders,
	Text,
	Web,
	Windows,
	Zalrafen
}

/// <summary>
/// A byte split into two nibbles. The high one gives the kind of external (writable or read-only
/// property, method, event) and the low one its value type. A writable float property is Property |
/// Float = 0x12; masking with MajorTypeMask gives 0x10 and with MinorTypeMask gives 0x02.
/// </summary>
public enum ExternalType : byte
{
	Unknown     = 0,

	MajorTypeMask = 0xF0,
	MinorTypeMask = 0x0F,

	Property    = 0x10,
	PropertyReadOnly = 0x20,
	Method      = 0x30,
	Event       = 0x40,

	String      = 0x01,
	Float       = 0x02,
	Integer     = 0x03,
	Boolean     = 0x04,
	AssetURI    = 0x05,
	Color       = 0x06,
	Enumeration = 0x07,

	// The names RemoteScene (013) uses for the masks and kinds above.
	TypeMask = MajorTypeMask,
	MinorMask = MinorTypeMask,
	PropertyWrite = Property,
	PropertyRead = PropertyReadOnly,
	Callback = Event,

	// The names the kernel's SceneHandle (009) uses: a writable item is a Value, a read-only one an
	// Expression; Generic is a property of any other value type.
	Value = Property,
	Expression = PropertyReadOnly,
	Int = Integer,
	Bool = Boolean,
	URL = AssetURI,
	Enum = Enumeration,
	/// <summary>
	/// Generic, Vector and Point take the low-nibble codes after Enumeration (0x07), so they
	/// combine with the kinds in the same way.
	/// </summary>
	Generic = 0x08,

	// The value types VCommonRemoting (009) also reads.
	Vector = 0x09,
	Point = 0x0A,
}

/// <summary>
/// Values 1 to 3 are an application role and 4 to 7 a role in a cluster, so one field holds either
/// kind.
/// </summary>
[System.Serializable] public enum ZalrafenMode
{
	Unknown = 0,
	Presentation = 1,
	Director = 2,
	Designer = 3,
	// The machine's role in a cluster of renderers (VCommonRemoting2.Mode).
	Standalone = 4,
	Master = 5,
	Slave = 6,
	Client = 7
}

}

namespace Zalrafen.Kernel.Remoting {
// Helper classes

// ---------------------------------------------------------------------
public struct MachineSignatur 
{
	/// <summary>
	/// Filled only by the OscElement constructor. hashString caches the hash key so that
	/// GetHashCode need not rebuild it.
	/// </summary>
	private int version;
	private string name;
	private int groupID;
	private int id;
	private bool designMode;
	private int remotingCliPort, remotingDotNetPort, remotingMirandaPort, remotingOscPort;
	private string[] ipAddresses;
	private string hashString;

	public int Version{ get{return version;} } 
	public string Name{ get{return name;} } 
	public int GroupID{ get{return groupID;} } 
	public int ID{ get{return id;} } 
	public bool DesignMode{ get{return designMode;} } 
	/// <summary>
	/// Returns the first address, or null when the list is empty. Addresses keep the order they had
	/// in the message.
	/// </summary>
	public string IPAddress {get {if(ipAddresses.Length<=0) return null;  return ipAddresses[0]; }}
	public string[] IPAddresses { get {return ipAddresses;}}

	public int RemotingCliPort{ get{return remotingCliPort;} } 
	public int RemotingDotNetPort{ get{return remotingDotNetPort;} } 
	public int RemotingMirandaPort{ get{return remotingMirandaPort;} } 
	public int RemotingOscPort{ get{return remotingOscPort;} } 
	
	/// <summary>
	/// Reads a fixed argument layout. Arguments 0 to 8 are version, name, group, ID, design flag
	/// and the four ports. Argument 9 is the address count n, and the addresses follow at 10 to
	/// 9+n; with n = 2 they are arguments 10 and 11. A wrong type in any slot throws on the cast,
	/// which Run catches, skipping that element.
	/// </summary>
	public MachineSignatur(OscElement element)
	{
		this.version = (int)element.Args[0];
		this.name = (string)element.Args[1];
		this.groupID = (int)element.Args[2];
		this.id = (int)element.Args[3];
		this.designMode = (bool)element.Args[4];
		this.remotingCliPort = (int)element.Args[5];
		this.remotingDotNetPort = (int)element.Args[6];
		this.remotingMirandaPort = (int)element.Args[7];
		this.remotingOscPort = (int)element.Args[8];
		int ipc = (int)element.Args[9];
		ipAddresses = new string[ipc];
		for(int i = 0; i < ipc; i++)
			ipAddresses[i] = (string)element.Args[10+i];

		// The hash key is the name followed by the addresses without separators: name n with
		// addresses a and b gives nab. Every field used here is also compared in Equals, so equal
		// signatures hash alike.
		this.hashString = name+string.Concat(ipAddresses);
	}

	public override string ToString()
	{
		StringBuilder sb = new StringBuilder();
		sb.AppendFormat("{0} [", name);
		for(int i = 0; i < ipAddresses.Length; i++)
			sb.AppendFormat("{1}{0}", ipAddresses[i], i>0 ? ", " : "");
		sb.AppendFormat("] {0}", designMode ? "Designer" : "Presenter");
		return sb.ToString();
	}

	public override int GetHashCode()
	{
		// A default struct has no key and hashes to 0.
		if(hashString == null) return 0;
		return hashString.GetHashCode();
	}

	/// <summary>
	/// Addresses must match in count and in order, so the same addresses in another order make a
	/// different signature. All other fields are compared too, so a machine that changes a port
	/// looks to Run like a new signature while the old one expires.
	/// </summary>
	public override bool Equals(object obj)
	{
		if(!(obj is MachineSignatur)) return false;
		MachineSignatur ms = (MachineSignatur)obj;

		if(ms.ipAddresses.Length != this.ipAddresses.Length)
			return false;

		for(int i = 0; i < ms.ipAddresses.Length; i++)
			if(ms.ipAddresses[i] != this.ipAddresses[i])
				return false;

		return (ms.version == this.version) && 
			(ms.name == this.name) && 
			(ms.groupID == this.groupID) && 
			(ms.id == this.id) && 
			(ms.designMode == this.designMode) && 
			(ms.remotingCliPort == this.remotingCliPort) && 
			(ms.remotingDotNetPort == this.remotingDotNetPort) && 
			(ms.remotingMirandaPort == this.remotingMirandaPort) && 
			(ms.remotingOscPort == this.remotingOscPort);
	}
}

// ---------------------------------------------------------------------
public class MachineSignatureEventArgs : EventArgs 
{
	private MachineSignatur ms;

	public MachineSignatur Signatur {get{return ms;}}
	public MachineSignatureEventArgs(MachineSignatur ms) 
	{
		this.ms = ms;
	}
}

// ---------------------------------------------------------------------
public delegate void MachineSignatureEventHandler(object sender, MachineSignatureEventArgs e);

public interface IZalrafenEventHandler 
{
	/// <summary>
	/// OneWay means the remoting caller sends the call without waiting for it to run and gets no
	/// result or exception back.
	/// </summary>
	[OneWay]
	void Callback(string senderName);
}

public delegate void ZalrafenEventHandler(object sender, string senderName);

/// <summary>
/// Base type codes stay below 0x1000 and ReadOnly is added as a flag. A read-only float is 202 |
/// 0x1000 = 0x10CA, and masking with MaskType gives 202 back.
/// </summary>
[Serializable]
[System.Runtime.InteropServices.Guid("8BAA862E-CD7E-436c-8380-3D308630744D")]
[Flags]
[System.Runtime.InteropServices.ComVisible(true)]
public enum VExternalType
{
	Unknown     = 0,

	ReadOnly = 0x1000,
	MaskType = 0xFFF,

	Method      = 101,
	Event       = 102,
	 
	String      = 201,
	Float       = 202,
	Integer     = 203,
	Boolean     = 204,
	AssetURI	= 205,
	Color		= 206,
	Enum		= 207,

	// The types VCommonRemoting (009) also hands out; Property is a read-only property.
	Vector      = 208,
	Point       = 209,
	Property    = 210
}


/// <summary>
/// Keeps the set of machines currently announcing themselves. receivedHash maps each signature to
/// the time it was last seen, and receivedList holds the same signatures in arrival order.
/// </summary>
public class MachineSignaturReceiver : Component, ISupportInitialize
{
	/// <summary>
	/// Seconds without a new announcement after which a signature expires; the constructor sets it
	/// to 5.
	/// </summary>
	double expiry;
	Hashtable receivedHash;
	ArrayList receivedList;

	public event MachineSignatureEventHandler SignatureReceived;
	public event MachineSignatureEventHandler SignatureExpired;

	UdpReader udp;
	System.Threading.Thread thread;

	/// <summary>
	/// Set by Dispose and checked once per loop pass by Run, which then stops and disposes the
	/// reader.
	/// </summary>
	bool disposed;

	private ISynchronizeInvoke synchronizingObject;
	/// <summary>
	/// In design mode with no object set, the getter looks up the designer host. If the host's root
	/// component can marshal calls, it is used and kept for later reads.
	/// </summary>
	public ISynchronizeInvoke SynchronizingObject {
		get {
			if((synchronizingObject == null) && DesignMode) {
				System.ComponentModel.Design.IDesignerHost host = (System.ComponentModel.Design.IDesignerHost)GetService(typeof(System.ComponentModel.Design.IDesignerHost));
				if(host != null) {
					object baseComponent = host.RootComponent;
					if(baseComponent is ISynchronizeInvoke)
						synchronizingObject = (ISynchronizeInvoke)baseComponent;
				}
			}
			return synchronizingObject;
		}
		set {
			synchronizingObject = value;
		}
	}

	public MachineSignaturReceiver() : this(null)
	{

	}

	/// <summary>
	/// Adding itself to the container lets the container dispose it, which ends the receiving loop.
	/// </summary>
	public MachineSignaturReceiver(System.ComponentModel.IContainer container)
	{
		if(container!=null)
			container.Add(this);
		this.expiry = 5;
		this.receivedHash = new Hashtable();
		this.receivedList = new ArrayList();
	}

	/// <summary>
	/// Loop of the receiving thread. Each pass handles at most one bundle and sleeps 100 ms when
	/// none is read. It then sweeps expired entries, so expiry is still checked while no
	/// announcements arrive.
	/// </summary>
	void Run()
	{
		while(!disposed)
		{
			OscBundle bundle = udp.Receive() as OscBundle;
			if(bundle == null)
			{
				System.Threading.Thread.Sleep(100);
			}
			else
			{
				foreach(OscElement el in bundle.Elements)
				{
					// Elements with any other address in the same bundle are ignored.
					if(!el.Match("/ZALRAFEN/MachineID"))
						continue;

					// A malformed element is dropped silently and the rest of the bundle is still
					// read.
					try
					{
						MachineSignatur ms = new MachineSignatur(el);
						// The lookup uses MachineSignatur's Equals and GetHashCode. Only an
						// identical announcement refreshes an entry; any changed field adds a new
						// one.
						if(!receivedHash.ContainsKey(ms))
						{
							receivedHash.Add(ms, DateTime.Now);
							receivedList.Add(ms);
							OnSignatureReceived(ms);
						}
						else
							receivedHash[ms] = DateTime.Now;
					}
					catch{}

				}
			}

			// Expired keys are collected first and removed afterwards, because the Hashtable
			// cannot change while it is being enumerated.
			ArrayList al = new ArrayList();
			foreach(DictionaryEntry de in receivedHash)
			{
				DateTime dt = (DateTime)de.Value;
				// With expiry 5, an entry last refreshed 5.2 seconds ago is removed on this pass,
				// and one refreshed 4.9 seconds ago is kept.
				if((DateTime.Now - dt).TotalSeconds > expiry)
					al.Add(de.Key);
			}

			if(al.Count > 0)
			{
				for(int i = 0; i < al.Count; i++)
				{
					MachineSignatur ms = (MachineSignatur)al[i];
					receivedHash.Remove(ms);
					receivedList.Remove(ms);
					OnSignatureExpired(ms);
				}
			}
		}
		// Reached only after disposed is set.
		if(udp != null) try{udp.Dispose();}catch{}
	}

	/// <summary>
	/// Reads the field rather than the property. With a synchronizing object, Invoke runs the
	/// handlers on its thread and blocks this thread until they return; without one, they run on
	/// the receiving thread. Handler exceptions are swallowed so the loop keeps running.
	/// </summary>
	protected virtual void OnSignatureReceived(MachineSignatur ms)
	{
		if(this.SignatureReceived != null)
			try
			{
				if(this.synchronizingObject != null)
					this.synchronizingObject.Invoke(SignatureReceived, new object[]{this, new MachineSignatureEventArgs(ms)});
				else
					SignatureReceived(this, new MachineSignatureEventArgs(ms));
			}
			catch{}
	}

	/// <summary>
	/// Same dispatch as OnSignatureReceived, called after the entry is already gone from both
	/// collections.
	/// </summary>
	protected virtual void OnSignatureExpired(MachineSignatur ms)
	{
		if(this.SignatureExpired != null)
			try
			{
				if(this.synchronizingObject != null)
					this.synchronizingObject.Invoke(this.SignatureExpired, new object[]{this, new MachineSignatureEventArgs(ms)});
				else
					SignatureExpired(this, new MachineSignatureEventArgs(ms));
			}
			catch{}
	}

	/// <summary>
	/// Only sets the flag; the thread stops on its next loop pass.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		if(disposing)
			disposed = true;
		
		base.Dispose(disposing);
	}

	#region ISupportInitialize Members

	public virtual void BeginInit()
	{

	}

	/// <summary>
	/// Starts receiving only at run time and only once. It creates the reader with a fixed port and
	/// group and starts a below-normal-priority thread running Run. Without a call to EndInit, no
	/// signatures are ever received.
	/// </summary>
	public virtual void EndInit()
	{
		if(!DesignMode)
		if(udp == null)
		{
			udp = new UdpReader(19299, "225.225.225.1");
			thread = new System.Threading.Thread(new System.Threading.ThreadStart(Run));
			thread.Priority = System.Threading.ThreadPriority.BelowNormal;
			thread.Start();
		}
	}

	#endregion
}

}

namespace Zalrafen.Kernel.Remoting {
/// <summary>
/// Remote control surface of one machine: its identity, the scenes it knows and has loaded, and
/// snapshots returned as bytes.
/// </summary>
public interface ISolbeDoremote 
{
	bool Ping();

	System.Version Version { get; }
	string MachineName { get; }
	int MachineID { get; }
	int GroupID { get; }
	bool DesignMode { get; }

	string[] GetExistingScenes();

	IZalrafenScene LoadScene(string sceneName, LoadBehavior load);		
	/// <summary>
	/// The returned handle reports load progress through the out argument of its GetScene.
	/// </summary>
	IZalrafenSceneHandle LoadSceneAsync(string sceneName, LoadBehavior load, string[] properties, object[] values, string[] methods);
	IZalrafenScene ActiveScene { get; }
	
	void Clear();
	void UnloadAll();
	/// <summary>
	/// Returns the loaded scene names, with the active one in the out argument.
	/// </summary>
	string[] GetLoadedScenes(out string activeScene);
	byte[] Snapshot();
	byte[] Snapshot(int w, int h, Filter filter);
	void KillZalrafenProcess();
}

public interface IZalrafenSceneHandle
{
	IZalrafenScene GetScene(out int progress);
}

/// <summary>
/// Each value is its own bit, so behaviours can be combined.
/// </summary>
[Serializable]
[Flags] public enum LoadBehavior
{
	LoadNew = 1,
	Reuse = 2,
	ReuseOrLoad = 4,
	/// <summary>Unloads the scene if it is loaded, then loads it anew.</summary>
	UnloadOrLoad = 8
}

public interface IZalrafenScene 
{
	VExternalInfo[] GetExternals();

	void SetProperty(string name, object value);
	object GetProperty(string name);

	void SetProperties(string[] names, object[] values);
	object[] GetProperties(string[] names);

	void InvokeMethod(string name);

	void InvokeMethods(string[] names);

	void SubscribeEvent(string name, IZalrafenEventHandler handler);
	void UnsubscribeEvent(string name, IZalrafenEventHandler handler);

	void Validate();
	void Activate();

	void UnloadScene();

	/// <summary>
	/// Sets values, invokes methods and, if asked, activates the scene in one remote call.
	/// </summary>
	void SetPropertiesAndInvokeMethods(string[] names, object[] values, string[] methodNames, bool activateScene);
}

public interface ISolbeDoremoteShaping
{
	bool Ping();

	Version Version { get; }
	string MachineName { get; }

	IZalrafenShape[] GetCurrentShapes();
	string[] TestPatternNames { get; }	
}

public interface IZalrafenShape
{
	string ID { get; }

	void LoadSystemShape();
	void SaveSystemShape();

	VShapeData ShapeData {get;set;}
	bool WireframeTest {get;set;}
	void SetTestPattern(string name);
}

[Serializable]
[Flags] public enum Filter
{
	None = 0,
	Low = 1,
	High = 2
}
}


namespace Zalrafen.Remoting2 {
/// <summary>
/// Same numbers as the Filter in Zalrafen.Kernel.Remoting plus aliases, so a value cast between the
/// two keeps its meaning.
/// </summary>
[Serializable]
[Flags] public enum Filter
{
	None = 0,
	Low = 1,
	High = 2,

	// The name RemoteScene (013) uses for the finest filter.
	Best = High,

	// The names the kernel's snapshot (SceneUserBase) resamples by.
	Bilinear = Low,
	HighQualityBicubic = High
}

/// <summary>
/// A scene addressed by instance ID. Calls that change state take a when in the same ulong units as
/// Now and an IAsyncHandler. They return a uint, the same type as the cmdID that handler receives.
/// </summary>
public interface IRemoteScene
{
	ZalrafenInfo ZalrafenInfo { get; }
	string[] GetFiles(DataPool pool);
	ulong Now { get; }

	byte[] Snapshot(int width, int height, Filter filter);

	uint LoadScene(string instanceId, string identity, 
		bool useAvailableInMemory,
		out IRemoteScene scene, IAsyncHandler asyncEventhandler);

	IRemoteScene[] GetLoadedScenes(string instanceId);
	SceneInfo GetSceneInfo(string instanceId);
	SceneStatus GetSceneStatus(string instanceId);

	void EnableEvents(string instanceId, ISceneEventHandler handler, bool enable);

	PortInfo[] GetPorts (string instanceId);

	int GetExternals(string instanceId,
		out string[] names,
		out ExternalType[] types,

		bool withAttributes,
		out string[][] attrKeys, 
		out object[][] attrValues);

	IRemoteScene GetScene(string instanceId, int port);
	uint SetScene(string instanceId, int port, IRemoteScene scene, ulong when, IAsyncHandler asyncEventhandler);

	bool GetPortActive(string instanceId, int port);
	uint SetPortActive(string instanceId, int port, bool active, ulong when, IAsyncHandler asyncEventhandler);

	bool GetPort(string instanceId, out IRemoteScene scene, out int port);

	void Get (string instanceId, string[] properties, out object[] values);
	uint Set(string instanceId, string[] properties, object[] values, string[] methods, int[] args, ulong when, IAsyncHandler asyncEventhandler);

	uint SyncPoint(string instanceId, int tag, ulong when, IAsyncHandler asyncEventhandler);
	uint Validate(string instanceId, ulong when, IAsyncHandler asyncEventhandler);
	uint ReleaseScene(string instanceId, ulong when, IAsyncHandler asyncEventhandler);
}


public interface ISceneEventHandler
{
	[OneWay]
	void Callback(ulong time, string[] events, int[] args);
}

/// <summary>
/// Both callbacks are one-way, so the remote side does not wait for the caller's handler to run.
/// </summary>
public interface IAsyncHandler
{
	[OneWay]
	void SyncPoint(uint cmdID, ulong when, Int32 tag);

	[OneWay]
	void ASyncError(uint cmdID, ulong time, SolbeDoremotingException ex);
}
}
namespace Zalrafen.Remoting2 {
/// <summary>
/// A uint laid out in fields. The low byte is progress, 0x100 is the loaded bit, 0x200 the
/// validated bit, 0x400 busy, and the top 16 bits the error. For example 0x132 is loaded with
/// progress 0x32 = 50, and Ready is 0x300.
/// </summary>
[Serializable]
[Flags] public enum SceneStatus : uint
{
	None     = 0,
	ProgressMask = 0xff,
	Loaded   = 0x100,
	Validated   = 0x200 | Loaded,
	Ready    = Validated,
	ErrorMask = 0xffff0000,
	/// <summary>
	/// The named error states all include 0x80000000, so a test against Error or ErrorMask finds
	/// any of them; Disposed is 0x80010000.
	/// </summary>
	Disposed = 0x80000000 | 0x00010000,
	LoadFailed = 0x80000000 | 0x00020000,

	// The names the kernel's scene handling (009 Kernel/Sys) uses: the deserialized (loaded) and
	// the validated bit, the validation progress in the low byte, a scene being loaded or released,
	// and the error states.
	Deserialized = Loaded,
	ValidateDone = 0x200,
	ValidateStepMask = ProgressMask,
	Busy = 0x400,
	Error = 0x80000000,
	ErrorLoad = LoadFailed,
	DeserializeFailed = 0x80000000 | 0x00040000,

	// The names the Presenter (020) uses: load progress, loaded bit, and loaded and validated.
	PIPELINE_PROGRESS = ProgressMask,
	LOADED = Loaded,
	PIPELINE_DONE = Ready,

	/// <summary>A scene made in memory (not loaded from a file) that is ready and still written to.</summary>
	Writing = Ready | 0x400

}

/// <summary>
/// Values run without gaps from 0 to 27, because the exception uses them as indexes into its
/// message table.
/// </summary>
public enum SolbeDoremotingError
{
	None = 0,
	Failed = 1,
	NotImplementedYet = 2,
	NoOpenProject = 3,
	InvalidPort = 4,
	SceneNotFound = 5,
	SceneDisposed = 6,
	InvalidOperation = 7,
	Unspecific = 8,
	ReadOnlyViolation = 9,
	ProjectItemReadOnly = 10,
	Value = 11,
	Argument = 12,
	NotOpen = 13,
	NotConnected = 14,
	UnknownID = 15,
	PortVerify = 16,
	// Used by the kernel's scene handling (009 Kernel/Sys).
	UnsupportedBySceneObject = 17,
	SceneDeleted = 18,
	UnexpectedException = 19,
	Unknown = 20,
	NotFound = 21,
	NullReference = 22,
	InvalidScene = 23,
	LoadFailed = 24,
	InternalException = 25,
	InstanceMissing = 26,
	R2D = 27
}

[Serializable] public class SolbeDoremotingException : Exception
{
	private SolbeDoremotingError error;

	public SolbeDoremotingError Error { get {return error;} }

	/// <summary>
	/// The entries are indexed by SolbeDoremotingError value and must stay in enum order.
	/// </summary>
	static string[] ERROR_MESSAGES = {
		"None",
		"Failed",
		"Not implemented yet",
		"No project opened yet",
		"Invalid Port",
		"Invalid Scene",
		"Scene Disposed",
		"Invalide Operation",
		"Unspecific error",
		"Read-only violation",
		"Project item is read-only",
		"Invalid value",
		"Invalid argument",
		"Not open",
		"Not connected",
		"Unknown ID",
		"Port verification failed",
		"Not supported by the scene object",
		"Scene deleted",
		"Unexpected exception",
		"Unknown",
		"Not found",
		"Null reference",
		"Invalid Scene",
		"Load failed",
		"Internal exception",
		"Instance missing",
		"Render to disk"
	};

	/// <summary>
	/// Any value outside the table, for example a cast 28 or -1, yields Unknown instead of
	/// throwing.
	/// </summary>
	private static string GetMessage(SolbeDoremotingError error)
	{
		int i = (int)error;
		if(i < 0 || i >= ERROR_MESSAGES.Length)
			return "Unknown";
		return ERROR_MESSAGES[i];
	}

	public SolbeDoremotingException(SolbeDoremotingError error) : base(GetMessage(error))
	{
		this.error = error;
	}
	
	/// <summary>
	/// The caller's text comes first, so InvalidPort with the message port 9 gives port 9: Invalid
	/// Port.
	/// </summary>
	public SolbeDoremotingException(SolbeDoremotingError error, string msg) : base(msg+": "+GetMessage(error))
	{
		this.error = error;
	}

	public SolbeDoremotingException(SolbeDoremotingError error, Exception inner) : base(GetMessage(error), inner)
	{
		this.error = error;
	}

	/// <summary>
	/// Adds the error code to the serialized exception so it survives a remoting boundary. The
	/// deserializing constructor reads the same Error key back, so both must keep that name in
	/// step.
	/// </summary>
	public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
	{
		base.GetObjectData (info, context);
		info.AddValue("Error", (int)error);
	}

	public SolbeDoremotingException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
	{
		error = (SolbeDoremotingError)info.GetInt32("Error");
	}
}
}

namespace Zalrafen.Kernel.Remoting {
	/// <summary>
	/// COM-visible callback that passes only the event name.
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(true)]
	[System.Runtime.InteropServices.Guid("EAE28CAC-0062-48fc-8D71-EB665F978105")]
	public delegate void ZalrafenSceneCallbackAx(string eventName);
}
