/*
 * Builds and owns this machine's input pipeline. The constructor reads the machine configuration
 * and picks one of three setups: a local input server connected straight to the client, a
 * multicast server plus client, or a client alone. When a server exists, it also attaches the
 * mouse, keyboard, touch, TUIO and video-pipe sources to it. Each frame, ProcessInput makes the
 * server send its data, polls the client once per active render pass and passes the resulting
 * touch events to ProcessTouchInput. ProcessTouchInput clones those events into cluster space and
 * routes them through the gesture tree with the recursive Project* methods. ActiveGestureRegistry,
 * keyed by touch ID, records which gestures hold each live touch; the move, up, re-emit,
 * exclusivity and cancel paths all read and change it. Recording, playback through an OSC stream
 * and the on-screen diagnostics all work through the same client.
 */
using SlimDX;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Zalrafen.Basics;
using Zalrafen.Config;
using Zalrafen.Designer.Shared;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Layers;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Tools;
using Zalrafen.OSC;
using Vector2 = SlimDX.Vector2;
using Vector3 = SlimDX.Vector3;

namespace Zalrafen.Kernel.Gfx
{
	/// <summary>
	/// Implements IDisposableEx so that one Dispose call releases the server, the client and the
	/// device inputs together.
	/// </summary>
	public class VInputManager : IDisposableEx
	{
		/// <summary>
		/// Null when this machine only receives broadcast input. IsInputServer, device
		/// registration, hardware-profile updates and VR updates all test this field and do nothing
		/// while it is null.
		/// </summary>
		private InputServer inputServer;
		/// <summary>
		/// Always created in the constructor. It holds the virtual devices (mouse, multi-touch, VR,
		/// gamepads) that incoming events are applied to, and it also stores the recorded event
		/// bundles.
		/// </summary>
		private InputClient inputClient;
		private InputWindowsKeyboard inputWindowsKeyboard;
		private InputWindowsTouch inputWindowsTouch;
		private InputWindowsMouse inputWindowsMouse;
		private InputDirectInputKeyboard inputDirectInputKeyboard;
		private InputDirectInputMouse inputDirectInputMouse;
		/// <summary>
		/// Keyed by the gamepad's position in the hardware gamepad list;
		/// UpdateToActiveHardwareProfile uses that position as the device ID.
		/// </summary>
		private Dictionary<int, InputDirectInputGamepad> inputDirectGamePads;
		private Dictionary<int, InputVRController> inputVRControllers;
		private InputTUIO inputTUIO;
		/// <summary>
		/// Assigned inline while the server's input entities are registered, so it stays null on a
		/// receive-only machine.
		/// </summary>
		private readonly InputVideoPipe inputVideoPipe;
		/// <summary>
		/// Created only when the configuration asks for touches to be generated from the mouse; it
		/// reads its events from inputWindowsMouse.
		/// </summary>
		private FilterWindowsMouseToTouch filterMouseToTouch;
		private DeviceWindowsMouse virtualWindowsMouse;
		private DeviceMultiTouch virtualMultiTouch;
		/// <summary>
		/// Filled lazily by GetGamePadForOrdinal and used as that method's lock object.
		/// </summary>
		private Dictionary<int, DeviceDirectInputGamePad> virtualDirectGamePads;
		private DeviceVRController virtualVRController;

		/// <summary>
		/// Maps each touch object reported by virtualMultiTouch to a clone. The clone is created on
		/// Down, or on the first Move of a touch not seen before, and is removed after its Up has
		/// been routed. The clones are refreshed every frame and mapped into cluster space.
		/// </summary>
		private readonly Dictionary<Touch, Touch> aliveTouchDict = new Dictionary<Touch, Touch>();
		/// <summary>
		/// Per-frame work list: UpdateTouchClonesBegin fills it with cloned entries,
		/// AppendVRTouches adds the VR entries, and UpdateTouchClonesEnd empties it.
		/// </summary>
		private readonly List < DeviceMultiTouch.TouchEventEntry> touchEEClones = new List<DeviceMultiTouch.TouchEventEntry>();
		/// <summary>
		/// Clones seen in the current frame, held as a set so each is mapped into cluster space
		/// once even when it has several events in the frame.
		/// </summary>
		private HashSet<Touch> uniqueTouches = new HashSet<Touch>();

		/// <summary>
		/// Forwards subscriptions straight to inputClient's event; the client exists from the
		/// constructor onward, so the accessors always have a target.
		/// </summary>
		public event InputClient.InputEventHandler InputEvent
		{
			add { inputClient.InputEvent += value; }
			remove { inputClient.InputEvent -= value; }
		}

		/// <summary>
		/// Any nonzero value makes ProcessInput pass true as the second argument of
		/// inputClient.Poll for each active render pass.
		/// </summary>
		public int NoDelay { get; set; }

		/// <summary> Get an instance of a virtual gamepad device, The same instance is used on any two calls for the same gamepad </summary>
		public DeviceDirectInputGamePad GetGamePadForOrdinal( int ordinal )
		{
			// Creation and registration happen inside the lock, so two callers asking for the same
			// ordinal end up sharing one device that is added to VirtualDevices only once.
			lock(virtualDirectGamePads)
			{
				if( virtualDirectGamePads.ContainsKey( ordinal ) == false )
				{
					var newDevicePad = new DeviceDirectInputGamePad() { DeviceID = ordinal };
					inputClient.VirtualDevices.Add( newDevicePad );
					virtualDirectGamePads.Add( ordinal, newDevicePad );
				}
			}

			// Example: the first call with ordinal 3 creates a device with DeviceID 3, and every
			// later call with 3 returns that same instance.
			return virtualDirectGamePads[ordinal];
		}


		/// <summary>
		/// Keyed by Touch.ID. An entry exists while at least one gesture path has taken the touch.
		/// It is removed on the touch's Up, or when UnregisterAllTouches or ClearAllTouches runs.
		/// </summary>
		private Dictionary<string, RegisteredGestureEntry> ActiveGestureRegistry { get; set; }
		/// <summary>
		/// The struct is copied whenever it is read from the dictionary. Its gestures list is a
		/// shared reference, though, so edits made through a copy still show in the registry. touch
		/// and teEntry are snapshots taken when the entry was created; the re-emit and cancel paths
		/// use them.
		/// </summary>
		private struct RegisteredGestureEntry
		{
			public Touch touch;
			public DeviceMultiTouch.TouchEventEntry teEntry;
			public List<IAbsGesture> gestures;
		}

		/// <summary>
		/// Last pressure seen per touch ID. ProcessTouchInput writes it after each event has been
		/// routed; gestures read it through GetPreviousTouchPressure.
		/// </summary>
		private Dictionary<string, float> TouchPressureStorage { get; set; }
		/// <summary>
		/// Touches whose gestures asked for re-emission. An entry whose touch also appears in the
		/// current frame's stream is dropped. Every remaining entry is replayed as a move at the
		/// end of ProcessTouchInput, and then the collection is cleared.
		/// </summary>
		private Dictionary<Touch, DeviceMultiTouch.TouchEventEntry> TouchesScheduledForReEmit { get; set; }


		/// <summary>
		/// True whenever this machine produces input itself, in either local or broadcast mode.
		/// </summary>
		internal bool IsInputServer
		{
			get { return inputServer != null; }
		}


		/// <summary>
		/// The registries and the client come first because the virtual devices and the server
		/// set-up below attach to the client.
		/// </summary>
		public VInputManager()
		{
			ActiveGestureRegistry = new Dictionary<string, RegisteredGestureEntry>();
			TouchPressureStorage = new Dictionary<string, float>();
			inputDirectGamePads = new Dictionary<int, InputDirectInputGamepad>();
			virtualDirectGamePads = new Dictionary<int, DeviceDirectInputGamePad>();
			TouchesScheduledForReEmit = new Dictionary<Touch, DeviceMultiTouch.TouchEventEntry>();

			inputClient = new InputClient();
			inputClient.ClusterID = MachineManager.Local.GroupID;

			virtualWindowsMouse = new DeviceWindowsMouse();
			inputClient.VirtualDevices.Add( virtualWindowsMouse );

			virtualMultiTouch = new DeviceMultiTouch();
			// The virtual multi-touch and VR devices use DeviceID -1, whereas gamepad devices use
			// their ordinal.
			virtualMultiTouch.DeviceID = -1;
			// Set now from the current flags; Options_RenderFlagsChanged keeps it in step
			// afterwards.
			virtualMultiTouch.CollectDiagnosticsRawEvents = ShowInputDiagnostics;
			inputClient.VirtualDevices.Add( virtualMultiTouch );

			virtualVRController = new DeviceVRController { DeviceID = -1 };
			inputClient.VirtualDevices.Add( virtualVRController );

			MachineConfigFile.CInteraction interaction = MachineManager.Local.MachineConfig.Interaction;

			// With broadcast disabled, the server hands events directly to the client inside the
			// process and no network address or port is set.
			if( interaction.Network.BroadcastInputStreamEnabled == false )
			{
				VLog.Info(SR.InputSubsystem_Module, SR.InputSubsystem_Using_single_machine_setup_);
				inputServer = new InputServer();
				// Setting DirectConnectedClient is what RenderDiagnosticsSubsystemMode reports as
				// the local-machine mode.
				inputServer.DirectConnectedClient = inputClient;
			}
			else
			{
				// Multicast is used only when the machine belongs to a group (GroupID above 0) and
				// the cluster clock is enabled. Otherwise the code falls back to a loopback
				// server.
				if( MachineManager.Local.GroupID > 0 &&
					MachineManager.LocalInternal.TimingEnableClusterClock == true )
				{
					if( interaction.Network.BroadcastOnlyReceive == false )
					{
						VLog.Info( SR.InputSubsystem_Module, string.Format(SR.InputSubsystem_Listening_to_Port__0___as_input_master_machine_, interaction.Network.BroadcastPort));
						inputServer = new InputServer();
						inputServer.Address = interaction.Network.BroadcastMulticastAddress; 
						inputServer.Port = (ushort)interaction.Network.BroadcastPort;
					}
					else
					{
						VLog.Info(SR.InputSubsystem_Module, string.Format(SR.InputSubsystem_Listening_to_Port__0___as_input_client_machine__, interaction.Network.BroadcastPort));
					}

					// Master and receive-only machines both listen on the multicast endpoint. A
					// receive-only machine leaves inputServer null, so it registers no local
					// devices and sends nothing.
					inputClient.Address = interaction.Network.BroadcastMulticastAddress;
					inputClient.Port = (ushort)interaction.Network.BroadcastPort;
				}
				else
				{
					// Asking for receive-only without a cluster is logged as an error, but this
					// branch still creates a server.
					if( interaction.Network.BroadcastOnlyReceive == true )
						VLog.Error(SR.InputSubsystem_Module, SR.E20027, VPopup.Never);

					VLog.Info(SR.InputSubsystem_Module, string.Format(SR.InputSubsystem_GroupID_not_set_or_cluster_clocked_not_enabled, MachineManager.Local.MachineConfig.Interaction.Network.BroadcastPort));

					inputServer = new InputServer();
					// The loopback address keeps the broadcast on this machine; the client and the
					// server share the configured port.
					inputServer.Address = "127.0.0.1";

					inputClient.Port = (ushort)interaction.Network.BroadcastPort;
					inputServer.Port = (ushort)interaction.Network.BroadcastPort;
				}

				// BroadcastOnlyReceive being false means a server was created in both branches
				// above, so inputServer is not null here. If the client could not connect, the
				// server is wired directly to it so local input still arrives.
				if( interaction.Network.BroadcastOnlyReceive == false &&
					inputServer.DirectConnectedClient == null && 
					inputClient.IsConnected == false )
				{
					VLog.Error(SR.InputSubsystem_Module, SR.E20028, VPopup.Never);
					inputServer.DirectConnectedClient = inputClient;
				}
			}

			// Mouse and keyboard inputs are created even without a server, so
			// RegisterRenderOutputControl and the design-mode direct feed in ProcessInput can use
			// them. The mouse blocks legacy touch messages whenever Windows Touch is enabled.
			inputWindowsMouse = new InputWindowsMouse(1) { BlockLegacyTouchMessages = interaction.WindowsTouch.Enabled };

			inputDirectInputMouse = new InputDirectInputMouse(1);

			inputDirectInputKeyboard = new InputDirectInputKeyboard(1);

			inputWindowsKeyboard = new InputWindowsKeyboard(1);

			// Only a server gets input entities; on a receive-only machine the devices created
			// above are never registered.
			if( inputServer != null )
			{
				inputServer.ClusterID = MachineManager.Local.GroupID;

				inputServer.InputEntities.Add(inputWindowsMouse);
				inputServer.InputEntities.Add(inputDirectInputMouse);
				inputServer.InputEntities.Add(inputDirectInputKeyboard);
				inputServer.InputEntities.Add(inputWindowsKeyboard);
				// The video pipe is created and registered in a single expression, which is why
				// the readonly field is assigned only in this branch.
				inputServer.InputEntities.Add(inputVideoPipe = new InputVideoPipe(1));
			}

			// Windows Touch, TUIO and the mouse-to-touch filter get device IDs 0, 1 and 2, so
			// their touches can be told apart.
			if( interaction.WindowsTouch.Enabled == true && inputServer != null )
			{
				VLog.Info(SR.InputSubsystem_Module, string.Format(SR.InputSubsystem_Windows_Touch_is_active_on_TouchGroup_0, (TouchGroup)interaction.WindowsTouch.TouchGroups));
				inputWindowsTouch = new InputWindowsTouch(interaction.WindowsTouch.TouchGroups);
				inputWindowsTouch.AssignDeviceID(0);
				inputServer.InputEntities.Add(inputWindowsTouch);
			}
			else
			{
				VLog.Info(SR.InputSubsystem_Module, SR.InputSubsystem_Windows_Touch_has_been_disabled);
			}

			if( interaction.TUIO.Enabled == true && inputServer != null )
			{
				VLog.Info(SR.InputSubsystem_Module, string.Format(SR.InputSubsystem_TUIO_listening_to_Port, interaction.TUIO.Port, (TouchGroup)interaction.TUIO.TouchGroups));
				inputTUIO = new InputTUIO(interaction.TUIO.TouchGroups, Zalrafen.Kernel.Sys.UserStartupOptions.MotionAccel2Hover);
				inputTUIO.AssignDeviceID(1);
				inputTUIO.MulticastAddress = interaction.TUIO.MulticastIP;
				inputTUIO.Port = (ushort)interaction.TUIO.Port;
				inputServer.InputEntities.Add(inputTUIO);

				// ConnectedToPort is checked right after the port is set. A failure is logged, but
				// the TUIO input stays registered.
				if( inputTUIO.ConnectedToPort == false )
				{
					VLog.Error(SR.InputSubsystem_Module, string.Format(SR.E20029, (ushort)interaction.TUIO.Port), VPopup.Never);
				}
			}

			if( interaction.General.GenerateTouchForMouse == true && inputServer != null )
			{
				VLog.Info(SR.InputSubsystem_Module, string.Format(SR.InputSubsystem_Generating_Touches_for_Mouse, (TouchGroup)interaction.General.TouchGroupsLeft, (TouchGroup)interaction.General.TouchGroupsRight));
				filterMouseToTouch = new FilterWindowsMouseToTouch(interaction.General.TouchGroupsLeft, interaction.General.TouchGroupsRight);
				filterMouseToTouch.AssignDeviceID(2);

				// The filter takes its events from the Windows mouse input instead of reading
				// hardware itself.
				filterMouseToTouch.FilterInput = inputWindowsMouse;

				inputServer.InputEntities.Add(filterMouseToTouch);
			}

			// The handler is also called once with null arguments so that the current flags take
			// effect immediately, not only on the next change.
			MachineManager.Local.Options.RenderFlagsChanged += Options_RenderFlagsChanged;
			Options_RenderFlagsChanged(null,null);
		}

		/// <summary>
		/// Only diagnostics collection depends on the render flags; the null check guards calls
		/// made before the device exists.
		/// </summary>
		private void Options_RenderFlagsChanged(object sender, EventArgs e)
		{
			if(virtualMultiTouch != null)
			{
				virtualMultiTouch.CollectDiagnosticsRawEvents = ShowInputDiagnostics;
			}
		}

		// Handle updating settings that can be changed on a running application that reside within project configuration
		public void UpdateToProjectConfiguration(ProjectConfig projectConfig, Form inputForm)
		{
			if(virtualMultiTouch != null)
			{
				virtualMultiTouch.SmoothingWeight = projectConfig.Gestures.InputSmoothingWeight;
				virtualMultiTouch.InterpolationDelay = projectConfig.Gestures.InputInterpolationDelay;
			}
			// Order of the steps: smoothing settings first, then the gamepad update for the given
			// form, then the VR node rebuild, using the vrTouchManager of the render setup reached
			// with the null key.
			UpdateToActiveHardwareProfile(inputForm);
			UpdateToActiveVRHardware(MachineManager.LocalInternal[null].vrTouchManager);
			// Read by ProjectTouchToObjectGestures to decide whether container children are
			// traversed in reverse.
			invertLayerTraversal = projectConfig.Gestures.IntersectHighLevelLayerFirst;
		}

		// Handle updating settings that can be changed on a running application that reside within hardware configuration - 
		public void UpdateToActiveHardwareProfile(Form inputForm)
		{
			// Change in input devices changes the input-server parameters.  If this happens, do it from here:
			if( inputServer == null )
				return;
			
			// Handle GamePad devices:
			int currentGamePadDeviceID = 0;
			// The position in the hardware list is the device ID, and Guid.Empty marks an empty
			// slot. Example: [A, Empty, B] creates pads 0 and 2. A later [Empty, A, B] disposes
			// and removes pad 0, creates pad 1 for A, and leaves pad 2 as it is.
			foreach(Guid gamePadHardwareID in MachineManager.LocalInternal.GetGamepads())
			{
				// New gamePad?
				if(inputDirectGamePads.ContainsKey(currentGamePadDeviceID) == false )
				{
					if(gamePadHardwareID != Guid.Empty)
					{
						var newDevicePad = new InputDirectInputGamepad(1);
						newDevicePad.InputForm = inputForm;
						newDevicePad.GamePadGuid = gamePadHardwareID;
						newDevicePad.AssignDeviceID(currentGamePadDeviceID);
						inputServer.InputEntities.Add( newDevicePad );

						inputDirectGamePads.Add(currentGamePadDeviceID, newDevicePad);
					}
				}

				// Remove Gamepad?
				else if(gamePadHardwareID == Guid.Empty)
				{
					// The pad is disposed before it leaves the server's entities and this
					// dictionary.
					inputDirectGamePads[currentGamePadDeviceID].Dispose();
					inputServer.InputEntities.Remove(inputDirectGamePads[currentGamePadDeviceID]);
					inputDirectGamePads.Remove(currentGamePadDeviceID);
				}

				/// Different gamePad?
				else if(inputDirectGamePads[currentGamePadDeviceID].GamePadGuid != gamePadHardwareID)
				{
					// When a different pad occupies the same slot, the existing input entity is
					// kept and only its GUID is switched.
					inputDirectGamePads[currentGamePadDeviceID].GamePadGuid = gamePadHardwareID;
				}

				++currentGamePadDeviceID;
			}
		}

		/// <summary>
		/// Rebuilds the node map from scratch on every call. Controllers, the HMD and simulated
		/// controllers each get one InputVRController whose device ID equals the VR id.
		/// Dictionary.Add throws if two of them share an ID.
		/// </summary>
		internal void UpdateToActiveVRHardware(VrTouchManager vrTouchManager)
		{
			if(vrTouchManager != null && inputServer != null)
			{

				// Old nodes are taken out of the server before the map is replaced, so no stale VR
				// entity keeps feeding events.
				if(inputVRControllers != null && inputVRControllers.Count > 0)
				{
					foreach(var vrControllerPair in inputVRControllers)
					{
						inputServer.InputEntities.Remove(vrControllerPair.Value);
					}
				}

				inputVRControllers = new Dictionary<int, InputVRController>();

				if(vrTouchManager.Controller != null)
				{
					foreach(VrTouch controller in vrTouchManager.Controller)
					{
						var controllerInputNode = new InputVRController();
						controllerInputNode.AssignDeviceID(controller.id);
						inputServer.InputEntities.Add(controllerInputNode);
						inputVRControllers.Add(controller.id, controllerInputNode);
					}
				}
				if(vrTouchManager.Hmd != null)
				{
					var hmd = vrTouchManager.Hmd;
					var hmdNode = new InputVRController();
					hmdNode.AssignDeviceID(hmd.id);
					inputServer.InputEntities.Add(hmdNode);
					inputVRControllers.Add(hmd.id, hmdNode);
				}
				if(vrTouchManager.SimController != null) {
					foreach(var controller in vrTouchManager.SimController) {
						var controllerInputNode = new InputVRController();
						controllerInputNode.AssignDeviceID(controller.Key);
						inputServer.InputEntities.Add(controllerInputNode);
						inputVRControllers.Add(controller.Key, controllerInputNode);
					}
				}
				// Cleared once the node set matches the manager's current controllers.
				vrTouchManager.ControllerUpdated = false;
			}
		}

		/// <summary>
		/// Sends one event atom per active VR source to its node. A source with no node, for
		/// example one added after the last rebuild, leaves epv null and is skipped.
		/// </summary>
		internal void PerformInputVRCtrlFeed(VrTouchManager vrTouchManager)
		{
			if(vrTouchManager != null && inputVRControllers != null) {
			
				if(vrTouchManager.Controller != null && vrTouchManager.Controller.Count > 0) {
					foreach(VrTouch controller in vrTouchManager.Controller) {
						int deviceId = controller.id;
						InputVRController epv;
						inputVRControllers.TryGetValue(deviceId, out epv);
						if(epv != null && controller.IsTouchActive()) {
							epv.FeedEventBundle(controller.GetEventAtom());
						}
					}
				}

				if(vrTouchManager.Hmd != null) {
					int deviceId = vrTouchManager.Hmd.id;
					InputVRController epv;
					inputVRControllers.TryGetValue(deviceId, out epv);
					if(epv != null && vrTouchManager.Hmd.IsTouchActive()) {
						epv.FeedEventBundle(vrTouchManager.Hmd.GetEventAtom());
					}
				}
				if(vrTouchManager.SimController != null) {
					foreach(KeyValuePair<int, VrTouch> vrTouch in vrTouchManager.SimController) {
						int deviceId = vrTouch.Key;
						InputVRController epv;
						inputVRControllers.TryGetValue(deviceId, out epv);
						if(epv != null && vrTouch.Value.IsTouchActive()) {
							epv.FeedEventBundle(vrTouch.Value.GetEventAtom());
						}
					}
				}
			}
		}



		/// <summary>
		/// DirectInput devices bind to the application form, while Windows-message devices bind to
		/// the render control. Each one is checked for null because Windows Touch, for instance,
		/// may never have been created.
		/// </summary>
		public void RegisterRenderOutputControl(Control initHandle, Form appForm, bool designMode)
		{
			if(inputDirectInputKeyboard != null)
			{
				inputDirectInputKeyboard.ZalrafenDesignerMode = designMode;
				inputDirectInputKeyboard.InputForm = appForm;
			}
			if(inputDirectInputMouse != null)
			{
				inputDirectInputMouse.ZalrafenDesignerMode = designMode;
				inputDirectInputMouse.InputForm = appForm;
			}
			if(inputWindowsKeyboard != null)
			{
				inputWindowsKeyboard.InputControl = initHandle;
			}
			if(inputWindowsTouch != null)
			{
				inputWindowsTouch.InputControl = initHandle;
			}
			if(inputWindowsMouse != null)
			{
				inputWindowsMouse.InputControl = initHandle;
			}
		}

		/// <summary>
		/// Releases the same bindings RegisterRenderOutputControl set; the designer-mode flags keep
		/// their values.
		/// </summary>
		public void UnregisterRenderOutputControl()
		{
            if (inputDirectInputKeyboard != null)
            {
                inputDirectInputKeyboard.InputForm = null;
            }
            if (inputDirectInputMouse != null)
            {
                inputDirectInputMouse.InputForm = null;
            }
            if (inputWindowsKeyboard != null)
            {
                inputWindowsKeyboard.InputControl = null;
            }
            if (inputWindowsTouch != null)
            {
                inputWindowsTouch.InputControl = null;
            }
            if (inputWindowsMouse != null)
            {
                inputWindowsMouse.InputControl = null;
            }
		}

		/// <summary>
		/// Keyed by the touch ID string; each call overwrites the previous value.
		/// </summary>
		void SetPreviousTouchPressure(Touch touch, float pressure)
		{
			TouchPressureStorage[touch.ID] = pressure;
		}

		void UnsetPreviousTouchPressure(Touch touch)
		{
			if(TouchPressureStorage.ContainsKey(touch.ID))
				TouchPressureStorage.Remove(touch.ID);
		}

		/// <summary>
		/// float.MinValue means that no earlier pressure is known. Gestures see this during a Down
		/// event, because ProcessTouchInput clears the value before routing and stores it only
		/// afterwards.
		/// </summary>
		public float GetPreviousTouchPressure(Touch touch)
		{
			float pressure;
			if(TouchPressureStorage.TryGetValue(touch.ID, out pressure))
				return pressure;

			return float.MinValue;
		}
		
		/// <summary>
		/// While playback is active, recorded input replaces live input for the whole call.
		/// </summary>
		public void ProcessInput(VRenderer renderer, IRenderItem renderItem, int pipeIndex)
		{
			// Use playback input record
			if(playbackMode == true)
			{
				PlaybackNext(renderer, renderItem);
				return;
			}

            if (inputWindowsTouch != null)
            {
                // The touch sources need the current screen viewport every frame to map window
                // coordinates into the render area.
                inputWindowsTouch.RenderAreaViewport = renderer.Device.ScreenViewport.AsRectangle();
            }

            if (filterMouseToTouch != null)
            {
                filterMouseToTouch.RenderAreaViewport = renderer.Device.ScreenViewport.AsRectangle();
                filterMouseToTouch.OutputWindowSize = renderer.Device.RenderWindowSize;
			}

            virtualWindowsMouse.OutputWindowSize = renderer.Device.RenderWindowSize;

            // Receive local and remote input events send by the input server through the input client:
            if (inputServer != null)
			{
				// The delay applies only in broadcast mode; in single-machine mode it is 0.
				ulong processingDelayNetwork = (ulong)(MachineManager.Local.MachineConfig.Interaction.Network.BroadcastInputStreamEnabled ? MachineManager.Local.MachineConfig.Interaction.Network.ProcessingDelay : 0);

				try
				{
					// The timestamp is pushed ahead by whole frames. Example: Time 100.0,
					// TimePerFrame 0.02 and a delay of 3 give 100.06.
					inputServer.SendInputData(renderer.ClusterClock.Time + processingDelayNetwork * renderer.ClusterClock.TimePerFrame);
				}
				catch(Exception ex)
				{
					// Send failures are logged with the socket error code when the exception is a
					// SocketException (null otherwise), and input processing continues.
					VLog.Error(SR.InputSubsystem_Module, string.Format(SR.E20030, (ex as System.Net.Sockets.SocketException)?.SocketErrorCode), ex, VPopup.Never);
				}
			}

			// Directly feed input to device without network call (Only possible if inputClient actually received InputServer connection)
			else if(VRenderer.DesignMode == true)
			{
				// Without a server, design mode feeds keyboard and mouse bundles straight into the
				// client at the current cluster time.
				double clusterTime = renderer.ClusterClock.Time;

				// Window Events:
				inputClient.FeedBundles( inputDirectInputKeyboard, clusterTime );
				inputClient.FeedBundles( inputDirectInputMouse, clusterTime );
				inputClient.FeedBundles( inputWindowsKeyboard, clusterTime );

				inputClient.FeedBundles( inputWindowsMouse, clusterTime );
			}

			// The input client receives input events from the server, either remote or local, dependend on the server 
			if(renderItem == null)
			{
				// With no render item, events are polled at time 0.0 and applied to the devices,
				// but no gesture routing happens.
				inputClient.Poll(0.0, true);
				return;
			}
			
			// One poll and one routing step run for each pass that will run. The loop ends when
			// SetCurrentPass returns null. Example: true, false, true, null gives two polls.
			if(renderItem is VModule)
			{
				for(int pass = 0; true; pass++)
				{
					// The out value is discarded; only the tri-state result matters here.
					bool? bWillRun = MachineManager.LocalInternal[pipeIndex].RenderSetup.SetCurrentPass(pass, out _, pipeIndex);
					if(bWillRun == null)
						break;

					if(bWillRun == true)
					{
						inputClient.Poll(renderer.ClusterClock.Time, NoDelay != 0);
						ProcessTouchInput(renderer, renderItem);
					}
				}
			}
		}

		/// <summary>
		/// Cancels all touches while the renderer is in edit mode. Otherwise it routes this frame's
		/// cloned and VR events through the ubiquitous, object, screen and marker gesture paths,
		/// then replays scheduled touches. Processed events are discarded on the client in both
		/// cases.
		/// </summary>
		private void ProcessTouchInput(VRenderer renderer, IRenderItem renderItem)
		{
			// In edit mode gestures must not react, so registered touches are cancelled and
			// nothing new is routed.
			if((renderer.InRendererEditModeFlags & VRendererEditModeFlags.EditModeActive) != 0)
			{
				if(ActiveGestureRegistry.Count > 0)
				{
					UnregisterAllTouches(renderer, false, false);
				}
			}
			else
			{
				// UpdateTouchClonesBegin has to run before the loop and UpdateTouchClonesEnd after
				// it: the first fills touchEEClones, AppendVRTouches adds to it, and the last
				// empties it.
				VModule module = (VModule)renderItem;

				// Interpolate master touch events - Create clones in cluster space:
				UpdateTouchClonesBegin();

				// Add touch from other sources
				AppendVRTouches();

				// Now we have a list of clones in the cluster space:
				foreach(DeviceMultiTouch.TouchEventEntry teEntry in touchEEClones)
				{
					// First project touch events to all ubiquitous gestures:
					ProjectTouchToUbiquitousGestures(renderer, teEntry, module.AbsRootNode, teEntry.State);

				
					// Ubiquitous gestures have already received this event, whatever its state;
					// the switch handles the registry-based routing.
					switch(teEntry.State)
					{
						// Handle down events:
						case DeviceMultiTouch.TouchState.Down:
						{
							// Clearing the stored pressure first means gestures see float.MinValue
							// from GetPreviousTouchPressure for a new touch.
							UnsetPreviousTouchPressure(teEntry.Touch);

							ProcessTouchUpdate(renderer, module, teEntry, true);
						}
						break;

						// Handle move events:
						case DeviceMultiTouch.TouchState.Move:
						{
							ProcessTouchMoved(renderer, module, teEntry);
						}
						break;

						// Handle up events:
						case DeviceMultiTouch.TouchState.Up:
						{
							// An Up for a touch that no gesture holds is skipped here. continue
							// also bypasses the pressure update and the re-emit clean-up below.
							if(ActiveGestureRegistry.ContainsKey(teEntry.Touch.ID) == false)
								continue;

							DeviceMultiTouch.TouchEventEntry latestEntry = teEntry;
							// Non-cursor touches get a screen position built from their normalised
							// X/Y and clamped to the base viewport. Example: X 1.02 with width
							// 1920 gives 1958.4, clamped to 1920.
							if(latestEntry.Type != Touch.TouchType.Cursor)
							{
								Viewport renderSetup = renderer.Device.RenderSetupBaseViewport;
								Vector2 screenPosition = new Vector2(teEntry.X * renderSetup.Width, teEntry.Y * renderSetup.Height);
								screenPosition.X = Math.Max(0.0f, Math.Min(renderSetup.Width, screenPosition.X));
								screenPosition.Y = Math.Max(0.0f, Math.Min(renderSetup.Height, screenPosition.Y));
								latestEntry.ScreenPosition = screenPosition;
							}

							// Exceptions from a remove are swallowed, so every remaining gesture
							// still gets its remove and the registry entry is still dropped.
							foreach(IAbsGesture absNode in ActiveGestureRegistry[teEntry.Touch.ID].gestures)
							{
								try
								{
									absNode.HandleTouchRemove(renderer, latestEntry, false);
								}
								catch
								{
									// don't allow users to break the pipeline during "remove" operations
								}

							}
							ActiveGestureRegistry.Remove(teEntry.Touch.ID);
							UnsetPreviousTouchPressure(teEntry.Touch);
						}
						break;
					}

					// Runs for every routed event, Down included, so the next event of the same
					// touch can compare against this pressure.
					SetPreviousTouchPressure(teEntry.Touch, teEntry.Pressure);

					// Remove scheduled reemit touch entries which are in the stream already
					if(TouchesScheduledForReEmit.ContainsKey(teEntry.Touch))
					{
						// A touch already in this frame's stream has been handled normally and
						// must not be replayed as well.
						TouchesScheduledForReEmit.Remove(teEntry.Touch);
					}
				}

				// Re-emitting touches scheduled from previous frames
				foreach(KeyValuePair<Touch, DeviceMultiTouch.TouchEventEntry> pair in TouchesScheduledForReEmit)
				{
					// Each scheduled touch is replayed through the move path, built from the
					// stored touch and the state captured when it was registered.
					ProcessTouchMoved(renderer, module, new DeviceMultiTouch.TouchEventEntry(pair.Key, pair.Value.State));
				}
				// Clearing makes each re-emit request replay only once.
				TouchesScheduledForReEmit.Clear();

				// Unset clones
				UpdateTouchClonesEnd();				
			}

			if(ShowInputDiagnostics == true)
			{
				// Runs only while the InputDiag flag is set and processing is not stopped.
				DiagnosticsStoreTouchEvents();
			}

			// Discard all touch-events that were processed, so every click reaches the gestures only once (BuGS #27559)
			inputClient.PollProcessed();
		}

		/// <summary>
		/// For a registered touch, sends updates to the gestures that have bound it and drops those
		/// that are disabled or throw. If none of them keeps the touch bound, or the touch is not
		/// registered, it falls back to ProcessTouchUpdate with bIsNewTouch false. That fallback
		/// hit-tests again and sends Update, not Begin, to gestures already in the touch's list.
		/// </summary>
		private void ProcessTouchMoved(VRenderer renderer, VModule module, DeviceMultiTouch.TouchEventEntry entry)
		{
			bool bProcessed = false;

			// Touch is registered => Send gesture move event
			if(ActiveGestureRegistry.ContainsKey(entry.Touch.ID))
			{
				// Remove ubiquitous gestures from the list if they are currently disabled
				// (due to runtime changes). Also, determine if we must submit touch to the other gestures
				bool bHasEnabledGestures = false;
				// Created only when needed; removals are applied after the loop so the loop can
				// keep reading the live list.
				List<IAbsGesture> disabledAbsNodes = null;
				// Iterates a copy from the end, because HandleTouchUpdate callbacks may change the
				// registry's list during the loop.
				var absNodes = new List<IAbsGesture>(ActiveGestureRegistry[entry.Touch.ID].gestures);
				for (var i = absNodes.Count - 1; i >= 0; i--) {
				    var absNode = absNodes[i];
				
					// Skips a gesture that an earlier callback in this loop already removed from
					// the live list.
					if (!ActiveGestureRegistry[entry.Touch.ID].gestures.Contains(absNode))
						continue;

					// A gesture whose linkable has no links and is not a container root counts as
					// disabled: it is released and dropped below.
					var absNodeLinkable = ((AbsNode)absNode).Linkable;
					if(absNodeLinkable.Links.Count == 0 && !(absNodeLinkable is IVContainerRoot)) {
						if(disabledAbsNodes == null) disabledAbsNodes = new List<IAbsGesture>();
						disabledAbsNodes.Add(absNode);
						continue;
					}

					// Only gestures that have bound the touch get updates; the others only mark
					// that an unbound gesture is still present.
					if(absNode.HasBoundTouch(entry.Touch))
					{
						try
						{
							// In case we got no new position info for the touch, we have to take the last
							// screen position. Otherwise a gesture could miss the move event and get stuck.
							if(entry.Type != Touch.TouchType.Cursor)
							{
								entry.ScreenPosition = new Vector2(entry.X * renderer.Device.RenderSetupBaseViewport.Width, entry.Y * renderer.Device.RenderSetupBaseViewport.Height);
							}
							absNode.HandleTouchUpdate(renderer, entry);
						}
						catch
						{
							// absNode.HandleTouchUpdate may throw exceptions if during Dispose the touch isn't bound anymore
							// In this case remove gesture from active list
							if(disabledAbsNodes == null) disabledAbsNodes = new List<IAbsGesture>();
							disabledAbsNodes.Add(absNode);
						}
						// Checked after the update, so a gesture that released the touch while
						// handling it does not count as processing it.
						bProcessed |= absNode.HasBoundTouch(entry.Touch);
					}
					else
					{
						bHasEnabledGestures = true;
					}
				}

				if(disabledAbsNodes != null)
				{
					foreach(var absNode in disabledAbsNodes)
					{
						// The gesture releases all of its touches before it leaves this touch's
						// list.
						absNode.ReleaseAllTouches();
						ActiveGestureRegistry[entry.Touch.ID].gestures.Remove(absNode);
					}
				}

				// Process object based gestures and ubiquitous gestures if ObjectSpace gestures have been updated (BuGS #27603)
				if(bProcessed && bHasEnabledGestures)
				{
					// When a bound gesture keeps the touch, each unbound co-holder gets a remove
					// and is dropped. Example: list [A bound, B unbound]; A updates, then B gets
					// HandleTouchRemove with true and the list becomes [A].
					List<IAbsGesture> remainingGestures = new List<IAbsGesture>();
					foreach(var absNode in ActiveGestureRegistry[entry.Touch.ID].gestures)
					{
						if(absNode.HasBoundTouch(entry.Touch) == false)
						{
							remainingGestures.Add(absNode);
						}
					}
					foreach(var absNode in remainingGestures)
					{
						if(entry.Type != Touch.TouchType.Cursor)
						{
							Viewport renderSetup = renderer.Device.RenderSetupBaseViewport;
							Vector2 screenPosition = new Vector2(entry.X * renderSetup.Width, entry.Y * renderSetup.Height);
							screenPosition.X = Math.Max(0.0f, Math.Min(renderSetup.Width, screenPosition.X));
							screenPosition.Y = Math.Max(0.0f, Math.Min(renderSetup.Height, screenPosition.Y));
							entry.ScreenPosition = screenPosition;
						}
						// Each gesture is removed from the live list right after its remove call;
						// the loop runs over the separate remainingGestures list, so this is
						// allowed.
						absNode.HandleTouchRemove(renderer, entry, true);
						ActiveGestureRegistry[entry.Touch.ID].gestures.Remove(absNode);
					}
				}
			}

			// If not processed by any gesture node: Project as move event to screen space gestures:
			if(bProcessed == false) 
				ProcessTouchUpdate(renderer, module, entry, false);
		}

		/// <summary>
		/// Hit-tests the touch and reconciles the registry. Marker touches take a separate path.
		/// Other touches are ray-tested against object-space gestures, the closest hit's gesture
		/// path is walked, and screen-space gestures are used only when no object gesture took the
		/// touch. Gestures that held the touch but are no longer chosen get a remove.
		/// </summary>
		private void ProcessTouchUpdate(VRenderer renderer, VModule module, DeviceMultiTouch.TouchEventEntry teEntry, bool bIsNewTouch)
		{
			// Cursor-type entries keep a zero mapped position; the ray tests use the entry itself
			// for them.
			Vector2 mappedPosition = Vector2.Zero;
			if(teEntry.Type != Touch.TouchType.Cursor)
			{
				mappedPosition = new Vector2(teEntry.X * renderer.Device.RenderSetupBaseViewport.Width, teEntry.Y * renderer.Device.RenderSetupBaseViewport.Height);
			}

			// Handle marker based gestures. This shortcuts general gesture processing completely:
			if(teEntry.Touch.Type == Touch.TouchType.Marker)
			{
				// Marker touches skip the rest of this method. The marker recursion registers
				// gestures itself, so the reconciliation below never runs for them.
				ProjectTouchToMarkerGestures(renderer, teEntry, module.AbsRootNode, bIsNewTouch);
				return;
			}


			//
			// For all other touch types, collect gestures and handle events:
			//

			bool onlyBoundingVolumes = true;

			// If this flag is set, gestures which are lower in the 
			// hierarchia than (closestScreenPosition.Z, closestWorldPosition, closestGesturesPath) 
			// will be discarded for matching events (BuGS #25986)
			bool intersectOnlyBeneathGestures = !renderer.ProjectFile.Config.Gestures.IntersectOnlyBeneathGestures;
			
			// gesturesPath is the running root-to-node stack during the search;
			// closestGesturesPath is a copy of that stack taken at the best hit. The flag computed
			// above becomes the root's isBeneathGestures: when true, ray tests may start at the
			// root; when false, they start only under the first object-space gesture.
			List<IAbsGesture> gesturesPath = new List<IAbsGesture>();
			List<IAbsGesture> closestGesturesPath = new List<IAbsGesture>();

			// Z holds the depth of the best hit. float.MaxValue means nothing has been hit yet.
			Vector3 closestScreenPosition = new Vector3(0.0f, 0.0f, float.MaxValue);
			Vector3 closestWorldPosition = new Vector3();
			bool isProxyHit = false;

			// Project to object based gestures:
			ProjectTouchToObjectGestures(renderer, teEntry, mappedPosition, module.AbsRootNode, intersectOnlyBeneathGestures, false, onlyBoundingVolumes, ref isProxyHit, ref gesturesPath, ref closestScreenPosition, ref closestWorldPosition, ref closestGesturesPath);

			// Gestures below receive the mapped screen position and the world point of the closest
			// hit, which is the zero vector when nothing was hit.
			teEntry.ScreenPosition = mappedPosition;
			teEntry.WorldPosition = closestWorldPosition;

			// Project to screen space gestures:
			List<IAbsGesture> newActiveGestures = new List<IAbsGesture>();
			// Walks from the deepest gesture towards the root. Inactive or disabled gestures are
			// skipped and an excluder stops the walk. Each object-space gesture is inserted at the
			// front, so newActiveGestures stays in root-to-leaf order.
			for(int i = closestGesturesPath.Count - 1; i >= 0; i--) 
			{
				VLinkable gestureLinkable = ((AbsNodeBase)closestGesturesPath[i]).Linkable;
				if(gestureLinkable != null && gestureLinkable.__inactive == true)
					continue;

				if(((GestureBase)gestureLinkable).ControlEnabled == false)
					continue;

				if(gestureLinkable is GestureExcluder)
					break;

				if(closestGesturesPath[i].GetGestureMappingType() == GestureMappingType.ObjectSpace)
				{
					// Begin is sent when the touch is new or this gesture does not hold it yet;
					// otherwise Update is sent.
					if(bIsNewTouch == true || 
						ActiveGestureRegistry.ContainsKey(teEntry.Touch.ID) == false || 
						ActiveGestureRegistry[teEntry.Touch.ID].gestures.Contains(closestGesturesPath[i]) == false)
					{
						closestGesturesPath[i].HandleTouchBegin(renderer, teEntry);
					}
					else 
					{
						closestGesturesPath[i].HandleTouchUpdate(renderer, teEntry);
					}

					newActiveGestures.Insert(0, closestGesturesPath[i]);
				}
	
				// A gesture that reports IsGestureProcessing keeps the touch from reaching its
				// ancestors.
				if(((GestureBase)gestureLinkable).IsGestureProcessing == true)
					break;
			}

			// Screen-space gestures are only tried when no object-space gesture accepted the
			// touch.
			if(newActiveGestures.Count == 0)
				ProjectTouchToScreenGestures(renderer, teEntry, module.AbsRootNode, bIsNewTouch, ref newActiveGestures);

			// Insert touch into registry:
			if(newActiveGestures.Count > 0 && ActiveGestureRegistry.ContainsKey(teEntry.Touch.ID) == false)
			{
				// The entry starts with an empty list, which the reconciliation below fills.
				// teEntry is kept so the touch can be re-emitted later.
				RegisteredGestureEntry newEntry;
				newEntry.touch = teEntry.Touch;
				newEntry.teEntry = teEntry;
				newEntry.gestures = new List<IAbsGesture>();
				ActiveGestureRegistry.Add(teEntry.Touch.ID, newEntry);
			}

			// Handle processing of gestures which cannot handle this event 
			// (previously contained in gestures-list, but not containied in actual list, BuGS #25322)
			if(ActiveGestureRegistry.ContainsKey(teEntry.Touch.ID))
			{
				// Example: the registry holds [A, B] and the new set is [B, C]. A gets a remove,
				// and the list becomes [B, C]. An empty new set clears the list but keeps the
				// entry.
				var registryEntry = ActiveGestureRegistry[teEntry.Touch.ID];
				foreach(IAbsGesture appNode in registryEntry.gestures)
				{
					if(newActiveGestures.Contains(appNode) == false)
					{
						appNode.HandleTouchRemove(renderer, teEntry, true);
					}
				}

				// The list is refilled in place rather than replaced, because
				// RegisteredGestureEntry copies share this list object.
				registryEntry.gestures.Clear();
				registryEntry.gestures.InsertRange(0, newActiveGestures);
			}
		}

		/// <summary>
		/// Brings the clone dictionary up to date with this frame's device events. Each live clone
		/// is refreshed from its device touch, its entry is remapped into cluster space, and the
		/// clone paired with the entry is added to touchEEClones.
		/// </summary>
		private void UpdateTouchClonesBegin()
		{
			if(virtualMultiTouch != null && virtualMultiTouch.TouchEvents != null)
			{

				// at first we make clones of the touches of the machine events

				foreach(var entry in virtualMultiTouch.TouchEvents)
				{
					// Move events also create a clone when none exists, so touches already down
					// before StopProcessing or ClearAllTouches emptied the dictionary come back on
					// their next move.
					if(entry.State == DeviceMultiTouch.TouchState.Down)
					{
						aliveTouchDict.Add(entry.Touch, (Touch2D)entry.Touch.Clone());
					}
					else
					{
						if(entry.State == DeviceMultiTouch.TouchState.Move)
						{
							if(aliveTouchDict.ContainsKey(entry.Touch) == false)
							{
								aliveTouchDict.Add(entry.Touch, (Touch2D)entry.Touch.Clone());
							}
						}
					}
				}

				// Cleared each frame so the set only holds clones seen in this frame.
				uniqueTouches.Clear();

				foreach(var entry in virtualMultiTouch.TouchEvents)
				{
					Touch cpy;
					// Events whose touch has no clone, such as an Up whose Down and Move were
					// never seen, are not routed.
					if(aliveTouchDict.TryGetValue(entry.Touch, out cpy))
					{
						cpy.CopyFrom(entry.Touch);
						// Uses render setup 0. When the mapping returns null, the device entry is
						// disabled instead of moved.
						Vector2? pos = MachineManager.LocalInternal[0].RenderSetup.MapMachineTouchToClusterTouch(entry);
						if(pos.HasValue)
							entry.SetNewPosition(pos.Value);
						else 
							entry.Disable();

						// Pairs the clone with the device entry, so gestures hold the clone while
						// the event data comes from the device.
						touchEEClones.Add(new DeviceMultiTouch.TouchEventEntry(cpy, entry));
						uniqueTouches.Add(cpy);
					}
				}

				// Each clone is mapped into cluster space once, after all entries for the frame
				// exist.
				foreach(Touch2D touch in uniqueTouches)
					MachineManager.LocalInternal[0].RenderSetup.MapMachineTouchToClusterTouch(touch);
			}
		}

		/// <summary>
		/// Runs after routing, so gestures still get the clone with its Up event before the clone
		/// is dropped here.
		/// </summary>
		private void UpdateTouchClonesEnd()
		{
			if(virtualMultiTouch != null && virtualMultiTouch.TouchEvents != null)
			{
				// remove touches which are gone
				foreach(var entry in virtualMultiTouch.TouchEvents)
				{
					// Only Up events end a clone; Down and Move clones stay for the next frame.
					if(entry.State == DeviceMultiTouch.TouchState.Up)
					{
						aliveTouchDict.Remove(entry.Touch);
					}
				}
			}

			// GC the temp list
			touchEEClones.Clear();
		}

		/// <summary>
		/// VR entries are appended as they are, without cloning or cluster mapping.
		/// </summary>
		private void AppendVRTouches()
		{
			if(virtualVRController != null && virtualVRController.TouchEvents != null)
			{
				touchEEClones.AddRange(virtualVRController.TouchEvents);
			}
		}

		/// <summary>
		/// Returns the default entry when there is no VR device.
		/// </summary>
		internal DeviceMultiTouch.TouchEventEntry GetLatestVRTouch(int deviceID)
		{
			return virtualVRController != null ? virtualVRController.GetLatestTouchFromHistory(deviceID) : default(DeviceMultiTouch.TouchEventEntry);
		}

		/// <summary>
		/// Set by UpdateToProjectConfiguration from the project's layer-intersection setting.
		/// </summary>
		private bool invertLayerTraversal;

		/// <summary>
		/// Schedules every registered touch held by this gesture. Only the first request per touch
		/// is kept, and the touch is replayed at the next re-emit step of ProcessTouchInput.
		/// </summary>
		public void ReEmitTouchesForAbsNode(VRenderer renderer, VDevice device, IAbsGesture absNode)
		{
			foreach(var entry in ActiveGestureRegistry)
			{
				if(entry.Value.gestures.Contains(absNode) && TouchesScheduledForReEmit.ContainsKey(entry.Value.touch) == false)
				{
					TouchesScheduledForReEmit.Add(entry.Value.touch, entry.Value.teEntry);
				}
			}
		}

		/// <summary>
		/// For each registered touch, every abs node of the linkable that holds it gets a synthetic
		/// Up and is dropped from that touch's list. The registry entries themselves stay.
		/// </summary>
		public void UnregisterTouchesForGesture(VRenderer renderer, VDevice device, VLinkable linkable)
		{
			foreach(var entry in ActiveGestureRegistry)
			{
				var gestures = entry.Value.gestures;
				// A linkable without abs nodes holds no touches, so nothing is cancelled.
				if(linkable.AbsNodes != null)
				{
					for(int i = 0; i < linkable.AbsNodes.Count; i++)
					{
						var absNode = (IAbsGesture)linkable.AbsNodes.Nodes[i];
						if(gestures.Contains(absNode))
						{
							// The screen position comes from the Touch2D X/Y without clamping; for
							// other touch types it stays zero.
							Vector2 screenPosition = Vector2.Zero;
							Touch2D screenTouch;
							if((screenTouch = entry.Value.touch as Touch2D) != null)
							{
								screenPosition = new Vector2(screenTouch.X * renderer.Device.RenderSetupBaseViewport.Width, screenTouch.Y * renderer.Device.RenderSetupBaseViewport.Height);
							}
							DeviceMultiTouch.TouchEventEntry teEntry = new DeviceMultiTouch.TouchEventEntry(entry.Value.touch, DeviceMultiTouch.TouchState.Up) { ScreenPosition = screenPosition };
							
							absNode.HandleTouchRemove(renderer, teEntry, true);
							gestures.Remove(absNode);
						}
					}
				}
			}
		}

		/// <summary>
		/// Setting stopped makes ShowInputDiagnostics false. Dropping the clones means touches come
		/// back through the Move path in UpdateTouchClonesBegin once processing resumes.
		/// </summary>
		internal void StopProcessing(VRenderer renderer)
		{
			stopped = true;
			aliveTouchDict.Clear();
			// Cancel all still active touches
			UnregisterAllTouches(renderer, false, false);
		}

		bool stopped;

		/// <summary>
		/// Only clears the flag; registrations and clones rebuild themselves from later input.
		/// </summary>
		internal void RestoreProcessing()
		{
			stopped = false;
		}

		/// <summary>
		/// Clears touches on the client, then in the clone dictionary, then in the registry,
		/// applying the same local-only filter at each step.
		/// </summary>
		internal void ClearAllTouches(VRenderer renderer, bool ignoreViewport = false, bool localTouchesOnly = false)
		{
			// The client is cleared first, so the next poll no longer delivers the cleared
			// touches.
			inputClient.ClearAllTouches(localTouchesOnly);
			if(localTouchesOnly == false)
			{
				aliveTouchDict.Clear();
			}
			else
			{
				// Keys are collected first because a dictionary cannot be changed while it is
				// being enumerated.
				List<Touch> localTouches = new List<Touch>();
				foreach(var pair in aliveTouchDict)
				{
					if(pair.Key.ExternalSource == false)
					{
						localTouches.Add(pair.Key);
					}
				}
				foreach(Touch touch in localTouches)
				{
					aliveTouchDict.Remove(touch);
				}
			}

			UnregisterAllTouches(renderer, ignoreViewport, localTouchesOnly);
		}

		/// <summary>
		/// Sends an Up to every gesture of each registered touch that passes the filter; with
		/// localTouchesOnly, touches with ExternalSource set are kept.
		/// </summary>
		private void UnregisterAllTouches(VRenderer renderer, bool ignoreViewport, bool localTouchesOnly)
		{
			var registry = ActiveGestureRegistry;
			if(registry.Count > 0)
			{
				Viewport renderSetup;
				// ignoreViewport picks a fixed viewport instead of the device's, so the call also
				// works without a device viewport.
				if(ignoreViewport == false)
				{
				    renderSetup = renderer.Device.RenderSetupBaseViewport;
				}
				else
				{
					// some tests won't have device viewport set. assume 1920x1080 as the default
					renderSetup = new Viewport(0, 0, 1920, 1080);
				}

				// IDs are collected during enumeration and removed afterwards; removing inside the
				// loop would throw.
				List<string> unregisteredIDs = new List<string>();
				foreach(var entry in registry)
				{
					Touch touch = entry.Value.touch;
					// Entries with a null touch are skipped and are removed only by the full Clear
					// below.
					if(touch != null && (localTouchesOnly == false || touch.ExternalSource == false))
					{
						Vector2 screenPosition = Vector2.Zero;
						if(touch is Touch2D)
						{
							Touch2D screenTouch = touch as Touch2D;
							screenPosition = new Vector2(screenTouch.X * renderSetup.Width, screenTouch.Y * renderSetup.Height);
							screenPosition.X = Math.Max(0.0f, Math.Min(renderSetup.Width, screenPosition.X));
							screenPosition.Y = Math.Max(0.0f, Math.Min(renderSetup.Height, screenPosition.Y));
						}

						var gestures = entry.Value.gestures;
						foreach(IAbsGesture absNode in gestures)
						{
							// Each gesture gets its own Up entry carrying the clamped screen
							// position.
							DeviceMultiTouch.TouchEventEntry teEntry = new DeviceMultiTouch.TouchEventEntry(entry.Value.touch, DeviceMultiTouch.TouchState.Up) { ScreenPosition = screenPosition };
							absNode.HandleTouchRemove(renderer, teEntry, true);
						}
						unregisteredIDs.Add(entry.Key);
					}
				}

				// When every touch was cancelled, a full Clear is used; otherwise only the
				// cancelled IDs are removed.
				if(localTouchesOnly == false)
				{
					registry.Clear();
				}
				else
				{
					foreach(string id in unregisteredIDs)
					{
						registry.Remove(id);
					}
				}
			}
		}

		/// <summary>
		/// Returns null when no gesture path has registered the ID.
		/// </summary>
		public Touch FindActiveTouchForID(string ID)
		{
			if(ActiveGestureRegistry.ContainsKey(ID))
				return ActiveGestureRegistry[ID].touch;

			return null;
		}

		/// <summary>
		/// For an unregistered touch, creates an entry held by every abs node of the linkable. For
		/// a registered touch, it cancels gestures that belong to other linkables; the requesting
		/// linkable's nodes are not added if missing. Example: [A of L1, B of L2] with L1
		/// requesting gives B an Up, and the list becomes [A].
		/// </summary>
		public void RequestExclusivityForTouch(VRenderer renderer, VLinkable linkable, Touch touch)
		{
			if(ActiveGestureRegistry.ContainsKey(touch.ID) == false)
			{
				// This entry has no teEntry, so only touch and gestures are filled.
				RegisteredGestureEntry newEntry = new RegisteredGestureEntry() { touch = touch, gestures = new List<IAbsGesture>() };
				if(linkable.AbsNodes != null)
				{
					for(int i = 0; i < linkable.AbsNodes.Count; i++)
					{
						newEntry.gestures.Add((IAbsGesture)linkable.AbsNodes.Nodes[i]);
					}
				}
				ActiveGestureRegistry.Add(touch.ID, newEntry);

				return;
			}

			List<IAbsGesture> gestures = ActiveGestureRegistry[touch.ID].gestures;
			List<IAbsGesture> unexclusiveGestures = new List<IAbsGesture>();
			foreach(IAbsGesture gesture in gestures)
			{
				// Ownership is decided by comparing the AbsNode's Linkable with the requesting
				// linkable.
				if(((AbsNode)gesture).Linkable != linkable)
				{
					unexclusiveGestures.Add(gesture);
				}
			}

			// Cancel foreign gestures first
			foreach(IAbsGesture absNode in unexclusiveGestures)
			{
				Vector2 screenPosition = Vector2.Zero;
				Touch2D screenTouch;
				if((screenTouch = touch as Touch2D) != null)
				{
					screenPosition = new Vector2(screenTouch.X * renderer.Device.RenderSetupBaseViewport.Width, screenTouch.Y * renderer.Device.RenderSetupBaseViewport.Height);
				}
				DeviceMultiTouch.TouchEventEntry teEntry = new DeviceMultiTouch.TouchEventEntry(touch, DeviceMultiTouch.TouchState.Up) { ScreenPosition = screenPosition };

				absNode.HandleTouchRemove(renderer, teEntry, true);
				gestures.Remove(absNode);
			}
		}
			
		/// <summary>
		/// Depth-first ray search. Object-space and excluder nodes are pushed onto gesturesPath
		/// when entered and popped at the end. Whenever a hit beats the current best depth, the
		/// path is copied into closestGesturesPath. The ref parameters carry the best hit across
		/// the whole traversal.
		/// </summary>
		private void ProjectTouchToObjectGestures(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry, Vector2 mappedPosition, IAbsGesture absNode, bool isBeneathGestures, bool isBeneathProxy, bool onlyBoundingVolumes, ref bool isProxyHit, ref List<IAbsGesture> gesturesPath, ref Vector3 closestScreenPosition, ref Vector3 closestWorldPosition, ref List<IAbsGesture> closestGesturesPath)
		{
			// A blocked node cuts off its whole subtree.
			if(((AbsNodeBase)absNode).BlockFlags != 0)
				return;
			
			bool isAlternativeMatch;
			bool isGestureCandidate;
			VLinkable linkable = ((AbsNodeBase)absNode).Linkable;
			bool absNodeDeactivated = linkable != null && (linkable.__inactive == true);
			// An excluder matches only when it is active and accepts the touch's type, group and
			// intersect mode; a proxy is a candidate just by being active.
			isAlternativeMatch = (absNode.GetGestureMappingType() == GestureMappingType.Excluder && absNodeDeactivated == false && absNode.CanHandleTouchType(teEntry.Type, (TouchGroup) teEntry.TouchGroups, teEntry.IntersectMode));
			isGestureCandidate = (absNode.GetGestureMappingType() == GestureMappingType.Proxy && absNodeDeactivated == false);
			bool isObjectGesture = false;

			if(absNodeDeactivated == false)
			{
				if(linkable is RelativeViewPort)
				{
					RelativeViewPort cvp = (RelativeViewPort)linkable;
					// With ClearZ, a point inside the viewport rectangle (edges included) resets
					// the depth, so content in this viewport can win even if earlier content was
					// closer. Example: MachineViewportX 100 with width 200 covers X from 100 to
					// 300.
					if(cvp.ClearZ == true) 
					{
						if(mappedPosition.X >= cvp.MachineViewportX && mappedPosition.X <= (cvp.MachineViewportX + cvp.MachineViewportWidth) &&
							mappedPosition.Y >= cvp.MachineViewportY && mappedPosition.Y <= (cvp.MachineViewportY + cvp.MachineViewportHeight))
						{
						    closestScreenPosition.Z = float.MaxValue;
						    isProxyHit = false;

						}
					}
				}
				else
				{
					if(linkable is BaseLayer)
					{
						BaseLayer lay = (BaseLayer)linkable;
						var absViewport = absNode as IAbsViewport;
						if(absViewport != null)
						{
							// Default layers never reset the depth. The other modes reset it when
							// the layout's display rectangle contains the point. Any mode not
							// listed throws.
							switch(lay.EffectiveLayoutMode)
							{
								case BaseLayer.LayoutModes.Default:
									break;
								case BaseLayer.LayoutModes.Percentage:
								case BaseLayer.LayoutModes.Offscreen:
								case BaseLayer.LayoutModes.Pixels:
								case BaseLayer.LayoutModes.Aspect:
									// An offscreen layer with touch disabled ends the search for
									// its whole subtree.
									if(lay.EffectiveLayoutMode == BaseLayer.LayoutModes.Offscreen && !lay.TouchEnabled)
									{
										return;
									}
									LayoutEngine layEngine = absViewport.Layoutengine;
									if(layEngine.displayRect.Hit(mappedPosition.X, mappedPosition.Y))
									{
										closestScreenPosition.Z = float.MaxValue;
										isProxyHit = false;
									}
									break;
								default:
									throw new NotImplementedException("Unhandled layer layout mode");
							}
						}
					}
				}

				// Once a hit exists, the tiny epsilon lets a later node at equal depth win.
				// Example: best t 0.5 and a new t 0.5 pass t <= 0.5000001, so the node visited
				// later replaces the earlier one.
				float epsilon = closestScreenPosition.Z == float.MaxValue ? 0.0f : 0.0000001f;
				// An object-space gesture turns on ray tests for itself and its subtree.
				if(absNode.GetGestureMappingType() == GestureMappingType.ObjectSpace)
				{
					isBeneathGestures = true;
					isObjectGesture = true;

					if(linkable is GestureObjectBased)
					{
						// onlyBoundingVolumes is a value parameter, so this choice applies only to
						// this node's subtree.
						onlyBoundingVolumes = ((GestureObjectBased)linkable).IntersectionType == GestureObjectBased.IntersectionTestType.BoundingVolume;
					}
				}

				// The node is pushed here and popped at the end of the method, so gesturesPath
				// always describes the current branch.
				if(isObjectGesture || isAlternativeMatch)
					gesturesPath.Add(absNode);

				// Only nodes that implement IRayIntersection, and only where ray tests are
				// enabled, are tested.
				if(isBeneathGestures && absNode is IRayIntersection)
				{
					float t = float.NaN;
					Vector3 pos = new Vector3(float.NaN, float.NaN, float.NaN);

					// Under a proxy, a test is tried only if the current best came from a proxy or
					// nothing has been hit yet; a hit then marks the best as a proxy hit.
					if(isBeneathProxy == true)
					{
						// The gestures are on top of another gesture
						if(isProxyHit == true || closestScreenPosition.Z == float.MaxValue)
						{
							bool hit = false;

							// Without a gesture on the path that accepts the touch, no ray test
							// happens, so such nodes never become or hide the best hit.
							bool gesturesPathContainsMatchingGesture = false;
							foreach(IAbsGesture gestureOnPath in gesturesPath)
							{
								gesturesPathContainsMatchingGesture |= gestureOnPath.CanHandleTouchType(teEntry.Type, (TouchGroup)teEntry.TouchGroups, teEntry.IntersectMode);
							}

							if(gesturesPathContainsMatchingGesture == true)
							{
								// Non-cursor touches are tested with normalised X/Y; cursor-type
								// entries are passed whole.
								if(teEntry.Type != Touch.TouchType.Cursor)
								{
									hit = ((IRayIntersection)absNode).FindIntersection(renderer.Device, teEntry.X, teEntry.Y, closestScreenPosition.Z + epsilon, onlyBoundingVolumes, out t, out pos);
								}
								else
								{
									hit = ((IRayIntersection)absNode).FindIntersection(renderer.Device, teEntry, closestScreenPosition.Z + epsilon, onlyBoundingVolumes, out t, out pos);
								}
							}

							// A hit is accepted only with a non-negative t no farther than the
							// current best plus epsilon.
							if(hit == true && t <= (closestScreenPosition.Z + epsilon) && (t >= 0.0f))
							{
								// fill variables:
								closestScreenPosition = new Vector3(mappedPosition.X, mappedPosition.Y, t);
								closestWorldPosition = pos;
								closestGesturesPath = new List<IAbsGesture>(gesturesPath);

								isProxyHit = true;
							}
						}
					}
					else
					{
						// Normal case (proxy node is not on top of an actual gesture)
						float closestT = isProxyHit == true ? float.MaxValue : closestScreenPosition.Z + epsilon;

						// closestT is float.MaxValue after a proxy hit, so any real hit replaces a
						// proxy result whatever its depth. Otherwise the limit is the best depth
						// plus epsilon.
						bool hit = false;

						bool gesturesPathContainsMatchingGesture = false;
						foreach(IAbsGesture gestureOnPath in gesturesPath)
						{
							gesturesPathContainsMatchingGesture |= gestureOnPath.CanHandleTouchType(teEntry.Type, (TouchGroup)teEntry.TouchGroups, teEntry.IntersectMode);
						}

						if(gesturesPathContainsMatchingGesture == true)
						{
							if(teEntry.Type != Touch.TouchType.Cursor)
							{
								hit = ((IRayIntersection)absNode).FindIntersection(renderer.Device, teEntry.X, teEntry.Y, closestT, onlyBoundingVolumes, out t, out pos);
							}
							else
							{
								hit = ((IRayIntersection)absNode).FindIntersection(renderer.Device, teEntry, closestScreenPosition.Z + epsilon, onlyBoundingVolumes, out t, out pos);
							}
						}

						// A real hit clears isProxyHit, so later proxy subtrees are again tested
						// only under the rule above.
						if(hit == true && t <= closestT && t >= 0.0f)
						{
							// fill variables:
							closestScreenPosition = new Vector3(mappedPosition.X, mappedPosition.Y, t);
							closestWorldPosition = pos;
							closestGesturesPath = new List<IAbsGesture>(gesturesPath);

							// Reset alternative match list in case we got a match on a preceeding object (Ignoring depth test result)
							isProxyHit = false;
						}
					}
				}
			}

			// With the project flag set, scene-port roots, template-port roots and layer groups
			// visit their children last to first. The walk stops once a child subtree leaves any
			// hit recorded.
			bool invert = false;
			if(invertLayerTraversal)
			{
				// Only in basic layer settings "down" is intersected before "up"
				// in all other cases through-put hierarchy is kept  (BuGS #n/a)
				if(linkable is ScenePortContainerRoot || linkable is TemplatePortContainerRoot || linkable is LayerGroup)
				{
					invert = true;
				}
			}
			if(invert == false)
			{
				for(int i = 0; i < absNode.DepGesture.Count; i++)
				{
					// Children inherit isBeneathGestures unless this node matched as an excluder.
					// The proxy flag is inherited or started here, but an object-space node ends
					// it for its children.
					bool bIsBeneathGesture = isBeneathGestures & (isAlternativeMatch == false);
					bool bIsBeneathProxy = (isBeneathProxy | isGestureCandidate) && (absNode.GetGestureMappingType() != GestureMappingType.ObjectSpace);

					ProjectTouchToObjectGestures(renderer, teEntry, mappedPosition, (IAbsGesture)absNode.DepGesture.Nodes[i], bIsBeneathGesture, bIsBeneathProxy, onlyBoundingVolumes, ref isProxyHit, ref gesturesPath, ref closestScreenPosition, ref closestWorldPosition, ref closestGesturesPath);
				}
			}
			else
			{
				// Process nested objects in reversed order (BuGS #27516)
				for(int i = absNode.DepGesture.Count - 1; i >= 0; i--)
				{
					// Same inheritance rules as the forward loop.
					bool bIsBeneathGesture = isBeneathGestures & (isAlternativeMatch == false);
					bool bIsBeneathProxy = (isBeneathProxy | isGestureCandidate) && (absNode.GetGestureMappingType() != GestureMappingType.ObjectSpace);

					ProjectTouchToObjectGestures(renderer, teEntry, mappedPosition, (IAbsGesture)absNode.DepGesture.Nodes[i], bIsBeneathGesture, bIsBeneathProxy, onlyBoundingVolumes, ref isProxyHit, ref gesturesPath, ref closestScreenPosition, ref closestWorldPosition, ref closestGesturesPath);

					// Any recorded depth below float.MaxValue ends the reverse walk, so children
					// visited earlier in this walk take priority.
					if(closestScreenPosition.Z < float.MaxValue)
						break;
				}
			}

			// Pops the node pushed on entry, so sibling branches see the correct path.
			if(isObjectGesture || isAlternativeMatch)
				gesturesPath.Remove(absNode);
		}

		private void ProjectTouchToUbiquitousGestures(VRenderer renderer, DeviceMultiTouch.TouchEventEntry entry, IAbsGesture absNode, DeviceMultiTouch.TouchState state)
		{
			// Visits the whole tree except blocked subtrees. A deactivated node gets no event
			// itself, but its children are still visited. Nothing here touches the registry.
			if(((AbsNodeBase)absNode).BlockFlags != 0)
				return;
			
			VLinkable linkable = ((AbsNodeBase)absNode).Linkable;
			bool absNodeDeactivated = linkable != null && (linkable.__inactive == true);
			// The touch state picks Begin, Update or Remove; Remove passes false as its last
			// argument.
			if(absNodeDeactivated == false && absNode.GetGestureMappingType() == GestureMappingType.Ubiquitous && absNode.CanHandleTouchType(entry.Type, (TouchGroup)entry.TouchGroups, entry.IntersectMode))
			{
				switch(state)
				{
					case DeviceMultiTouch.TouchState.Down:
						absNode.HandleTouchBegin(renderer, entry);
						break;
					case DeviceMultiTouch.TouchState.Move:
						absNode.HandleTouchUpdate(renderer, entry);
						break;
					case DeviceMultiTouch.TouchState.Up:
						absNode.HandleTouchRemove(renderer, entry, false);
						break;
				}
			}

			// Children are visited in order after their parent.
			for(int i = 0; i < absNode.DepGesture.Count; i++)
			{
				ProjectTouchToUbiquitousGestures(renderer, entry, (IAbsGesture)absNode.DepGesture.Nodes[i], state);
			}
		}

		private void ProjectTouchToScreenGestures(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry, IAbsGesture absNode, bool bIsNewTouch, ref List<IAbsGesture> newActiveGestures)
		{
			// Collects every enabled, active screen-space gesture that accepts the touch, in
			// pre-order; blocked subtrees are skipped. ProcessTouchUpdate then registers the
			// collected list.
			if(((AbsNodeBase)absNode).BlockFlags != 0)
				return;
			
			VLinkable linkable = ((AbsNodeBase)absNode).Linkable;
			bool absNodeDeactivated = linkable != null && (linkable.__inactive == true);
			if(absNodeDeactivated == false && absNode.GetGestureMappingType() == GestureMappingType.ScreenSpace)
			{
				if(((GestureBase)linkable).ControlEnabled == true && absNode.CanHandleTouchType(teEntry.Type, (TouchGroup)teEntry.TouchGroups, teEntry.IntersectMode))
				{
					// Begin or Update follows the same rule as the object-space walk in
					// ProcessTouchUpdate.
					if(bIsNewTouch == true || ActiveGestureRegistry.ContainsKey(teEntry.Touch.ID) == false || ActiveGestureRegistry[teEntry.Touch.ID].gestures.Contains(absNode) == false)
					{
						absNode.HandleTouchBegin(renderer, teEntry);
					}
					else 
					{
						absNode.HandleTouchUpdate(renderer, teEntry);
					}

					// newActiveGestures is shared across the recursion, so the result holds
					// matches from the whole tree.
					newActiveGestures.Add(absNode);
				}
			}

			for(int i = 0; i < absNode.DepGesture.Count; i++)
			{
				ProjectTouchToScreenGestures(renderer, teEntry, (IAbsGesture)absNode.DepGesture.Nodes[i], bIsNewTouch, ref newActiveGestures);
			}
		}

		private void ProjectTouchToMarkerGestures(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry, IAbsGesture absNode, bool bIsNewTouch)
		{
			// Dispatches a marker touch to every enabled GestureTouchMarker whose MarkerID equals
			// the marker part of the touch ID, and registers each match directly.
			if(((AbsNodeBase)absNode).BlockFlags != 0)
				return;
			
			VLinkable linkable = ((AbsNodeBase)absNode).Linkable;
			bool absNodeDeactivated = linkable != null && (linkable.__inactive == true);
			if(absNodeDeactivated == false && linkable is GestureTouchMarker)
			{
				// The marker ID is taken from the complex touch ID with
				// DeviceMultiTouch.MarkerIDFromComplexID.
				if(((GestureBase)linkable).ControlEnabled == true && ((GestureTouchMarker)linkable).MarkerID == DeviceMultiTouch.MarkerIDFromComplexID(teEntry.Touch.ID))
				{
					if(bIsNewTouch == true || ActiveGestureRegistry.ContainsKey(teEntry.Touch.ID) == false || ActiveGestureRegistry[teEntry.Touch.ID].gestures.Contains(absNode) == false)
					{
						absNode.HandleTouchBegin(renderer, teEntry);
					}
					else 
					{
						absNode.HandleTouchUpdate(renderer, teEntry);
					}

					// Creates the registry entry on the first match; each matching node is then
					// appended to its list.
					if(ActiveGestureRegistry.ContainsKey(teEntry.Touch.ID) == false)
					{
						RegisteredGestureEntry newEntry = new RegisteredGestureEntry() { touch = teEntry.Touch, teEntry = teEntry, gestures = new List<IAbsGesture>() };
						ActiveGestureRegistry.Add(teEntry.Touch.ID, newEntry);
					}
					ActiveGestureRegistry[teEntry.Touch.ID].gestures.Add(absNode);
				}
			}

			for(int i = 0; i < absNode.DepGesture.Count; i++)
			{
				ProjectTouchToMarkerGestures(renderer, teEntry, (IAbsGesture)absNode.DepGesture.Nodes[i], bIsNewTouch);
			}
		}



		// Record input

		private static readonly byte RECORDER_VERSION = 1;

		/// <summary>
		/// Recording starts at the current cluster time; recordingMode then blocks
		/// StartPlaybackInputRecords.
		/// </summary>
		internal void StartInputRecording(VRenderer renderer)
		{
			inputClient.StartEventBundleRecording( renderer.ClusterClock.Time );
			recordingMode = true;
		}

		/// <summary>
		/// Only stops the client's recording; recorded bundles stay until discarded or replaced.
		/// </summary>
		internal void StopInputRecording()
		{
			inputClient.StopEventBundleRecording();
			recordingMode = false;			
		}
		
		/// <summary>
		/// Throws while a recording is running. Otherwise it sets up progress reporting sized to
		/// the recorded bundle count and returns whatever the client reports, which also becomes
		/// playbackMode.
		/// </summary>
		internal bool StartPlaybackInputRecords(VProgressEventHandler progressHandler)
		{
			if(recordingMode == true)
				throw new InvalidOperationException( SR.E21404 );

			// The handler is stored for PlaybackNext; without one, progressItem stays null and no
			// progress is reported.
			this.progressHandler = progressHandler;
			if(this.progressHandler != null)
			{
				progressItem = new VProgressEventArgs(0, inputClient.RecordedBundlesCount);
			}
			else
			{
				progressItem = null;
			}

			// The assignment and the return value are the same flag, so a failed start leaves
			// playback off.
			return (playbackMode = inputClient.StartRecordPlayback());
		}

		/// <summary>
		/// Only clears the flag; ProcessInput returns to live input on its next call.
		/// </summary>
		internal void StopPlaybackInputRecords()
		{
			playbackMode = false;
		}

		bool recordingMode;		
		bool playbackMode;
		/// <summary>
		/// Set only by FIT_ActivateInputPlayback and passed to PlaybackNextRecord on every playback
		/// frame.
		/// </summary>
		bool FIT_playbackMode;

		VProgressEventHandler progressHandler;
		VProgressEventArgs progressItem;
		/// <summary>
		/// Backing delegate for PlaybackFinished; it is raised once, when the recording runs out.
		/// </summary>
		private EventHandler playbackFinished;


		/// <summary>
		/// Advances the recording to the current cluster time, polls and routes touches just as
		/// live input is handled. When the recording ends, that last frame is still processed
		/// before playback is switched off.
		/// </summary>
		private void PlaybackNext(VRenderer renderer, IRenderItem renderItem)
		{
			double clusterTime = renderer.ClusterClock.Time;
			bool result = inputClient.PlaybackNextRecord(clusterTime, FIT_playbackMode);

			// The recorded stream is polled without the no-delay flag, unlike the NoDelay-driven
			// live poll.
			inputClient.Poll(clusterTime, false);
			ProcessTouchInput(renderer, renderItem);
		
			// On the final frame, listeners are told and progress is not advanced.
			if(!result)
			{
				playbackMode = false;

				// Notify all listeners that playback is done:
				if(playbackFinished != null)
					playbackFinished(this, EventArgs.Empty);
			}
			else if(progressHandler != null && progressItem != null)
			{
				// One progress step is reported per successful playback frame.
				progressItem.Advance();
				progressHandler(this, progressItem);
			}
		}

		/// <summary>
		/// Explicit accessors forward to the private delegate that PlaybackNext raises.
		/// </summary>
		internal event EventHandler PlaybackFinished
		{
			add { playbackFinished += value; }
			remove { playbackFinished -= value; }
		}
		

		/// <summary>
		/// Drops the client's recorded bundles.
		/// </summary>
		internal void DiscardInputRecords()
		{
			inputClient.DiscardRecordedBundles();
		}

		/// <summary>
		/// Returns false when the manager or the URI is null. Otherwise the write stream is
		/// disposed after the stream overload finishes.
		/// </summary>
		internal bool SaveInputRecordings(UriManager uriManager, Uri uri)
		{
			if(uriManager == null || uri == null) return false;
			using(var os = uriManager.GetWriteStream(uri))
				return SaveInputRecordings(os);
		}

		/// <summary>
		/// Format: one version byte (RECORDER_VERSION), then the bundle count as 4 bytes from
		/// BitConverter, then, if the count is above zero, one OSC bundle holding a nested bundle
		/// per recorded bundle. Example: two bundles with 3 and 1 atoms give two nested bundles of
		/// 4 and 2 elements.
		/// </summary>
		internal bool SaveInputRecordings(Stream stream)
		{
			// With a start of 0, time codes and atoms are written relative to zero.
			int startTimeCode = 0;
			var recordedBundles = inputClient.RecordedBundles;

			if(stream != null)
			{
				try
				{
					//Write Version
					stream.WriteByte(RECORDER_VERSION);

					int count = 0;
					if(recordedBundles != null) count = recordedBundles.Count;
					// BitConverter uses the machine's byte order, so the count is read back
					// correctly by LoadInputRecordings on a machine with the same order.
					byte[] buf = BitConverter.GetBytes(count);
					stream.Write(buf, 0, 4);

					if(count > 0)
					{
						OscBundle head = new OscBundle();
						foreach(var eventBundle in recordedBundles)
						{
							OscBundle body = new OscBundle();
							// Each nested bundle starts with its time-code message, which
							// LoadInputRecordings recognises by the InputTimecode segment.
							body.AddElement(EventBundle.CreateTimeCodeMessage(startTimeCode, eventBundle.TimeCode));
							foreach(var atom in eventBundle.Atoms)
							{
								body.AddElement(atom.SerializeToOSC(startTimeCode));
							}

							head.AddElement(body);
						}

						// The whole head bundle is written at once after all bodies have been
						// built.
						head.ToStream(stream);
					}
					
					return true;
				}
				catch(Exception e)
				{
					// Errors are logged and false is returned; a stream that was null also returns
					// false.
					VLog.Error(SR.InputSubsystem_Module, string.Format(SR.E21405, e.Message), VPopup.DesignOnly);
				}
			}

			return false;
		}

		/// <summary>
		/// Returns null without touching the client when the manager or the URI is null; otherwise
		/// the client ends up holding the loaded list.
		/// </summary>
		internal List<EventBundle> LoadInputRecordings(UriManager uriManager, Uri uri)
		{
			List<EventBundle> recordedBundles = null;
			if(uriManager == null || uri == null) return recordedBundles;
			using(var os = uriManager.GetReadStream(uri))
				recordedBundles = LoadInputRecordings(os);
		    // The stream overload has already set this; the assignment stores the same list.
		    inputClient.RecordedBundles = recordedBundles;
			return recordedBundles;
		}

		/// <summary>
		/// Reads the format SaveInputRecordings writes. The number of bundles actually loaded comes
		/// from the OSC head's elements, not from the stored count. Nested elements that are not
		/// bundles, or are empty bundles, add nothing.
		/// </summary>
		internal List<EventBundle> LoadInputRecordings(Stream stream)
		{
			var retVal = new List<EventBundle>();

			try
			{
				// Check VERSION
				int nVer = stream.ReadByte();

				// Number od Bundles:
				byte[] buf = new byte[4];
				// The version byte has already been consumed; these four bytes are the stored
				// count.
				stream.Read(buf, 0, 4);
				int nBundleCount = BitConverter.ToInt32(buf, 0);


				// A count of zero means no OSC data follows, so the result is an empty list.
				if(nBundleCount > 0)
				{
					OscBundle head = (OscBundle)OscMessage.FromStream(stream);
					foreach(var element in head.Elements)
					{
						EventBundle newBundle = null;
						var body = element as OscBundle;
						// Elements that are not bundles, and empty bundles, leave newBundle null
						// and are skipped.
						if(body != null && body.Elements.Count > 0)
						{
							newBundle = new EventBundle();
							foreach(var el in body.Elements)
							{
								var atom = el as OscElement;
								if(atom != null)
								{

									// Four segments ending in InputTimecode with one double
									// argument set the bundle time. Seven-segment addresses carry
									// the device type, device ID, event ID and bundle ID at
									// indexes 3 to 6.
									string[] splitAddress = atom.Address.Split('/');

									// Time Code:
									if(splitAddress.Length == 4 &&
										splitAddress[3] == "InputTimecode" &&
										atom.Args.Length == 1 &&
										atom.Args[0] is double )
									{
										newBundle.TimeCode = Convert.ToDouble(atom.Args[0], System.Globalization.CultureInfo.InvariantCulture);
									}
									else
									{
										if(splitAddress.Length == 7)
										{
											string DeviceType = splitAddress[3];
											string DeviceID = splitAddress[4];
											string EventID = splitAddress[5];
											string BundleID = splitAddress[6];

											DeviceTypes enumVal = DeviceTypes.Any;
											// When parsing fails, TryParse sets the result to the
											// enum's default value, overwriting the Any set above;
											// a bad bundle ID likewise becomes 0.
											Enum.TryParse(DeviceType, out enumVal);
											int bundleID;
											int.TryParse(BundleID, out bundleID);

											// A non-numeric device ID makes Convert.ToInt32 throw.
											// That ends the load in the catch, keeping the bundles
											// parsed up to that point.
											EventAtom parsedBundle = InputClient.CreateInputAtomForParameters(enumVal,
												Convert.ToInt32(DeviceID, System.Globalization.CultureInfo.InvariantCulture),
												EventID, bundleID, atom.Args);

											if(parsedBundle != null)
											{
												// The atom keeps the event ID taken from its
												// address.
												parsedBundle.ID = EventID;

												newBundle.Atoms.Add(parsedBundle);
											}
										}
									}
								}
							}
						}

						if(newBundle != null)
						{
							retVal.Add(newBundle);
						}
					}
				}
			}
			catch(Exception e)
			{
				VLog.Error(SR.InputSubsystem_Module, string.Format(SR.E21406, e.Message), VPopup.DesignOnly);
			}
		    // Runs after a failure as well, so the client receives the partial or empty list.
		    inputClient.RecordedBundles = retVal;
			return retVal;
		}

		/// <summary>
		/// Test-only helper. It loads the bundles and starts client playback but leaves
		/// playbackMode off until FIT_ActivateInputPlayback is called.
		/// </summary>
		internal void FIT_SetInputRecordings(List<EventBundle> bundles)
		{
			if(UserStartupOptions.Testing == false)
				throw new InvalidOperationException("Method can only be called in Testing mode!");

			inputClient.RecordedBundles = bundles;
			inputClient.StartRecordPlayback();
		}
		/// <summary>
		/// Test-only. It switches ProcessInput to playback and sets the flag that PlaybackNext
		/// passes to PlaybackNextRecord.
		/// </summary>
		internal void FIT_ActivateInputPlayback()
		{
			if(UserStartupOptions.Testing == false)
				throw new InvalidOperationException("Method can only be called in Testing mode!");

			playbackMode = true;
			FIT_playbackMode = true;
		}
		

		#region Input Diagnostics

		/// <summary>
		/// True only while the machine's InputDiag render flag is set and processing has not been
		/// stopped.
		/// </summary>
		public bool ShowInputDiagnostics
		{
			get
			{
				bool renderFlagsPreference = MachineManager.Local.Options.RenderFlags.HasFlag(VRenderFlags.InputDiag);
				return renderFlagsPreference && !stopped;
			}
		}

		/// <summary>
		/// Checks the renderer's own flags, not the machine options. Rates and percentages are
		/// recomputed after more than 2 seconds of renderer uptime, and the three print and draw
		/// routines run every frame.
		/// </summary>
		public void RenderDiagnostics(VDevice device, VRenderer renderer)
		{
			if(!renderer.RenderFlags.HasFlag(VRenderFlags.InputDiag))
				return;

			// Initialize per-frame measurements
			if(diagnosticsLastRefreshTime == 0)
			{
				// The first call only starts the timing window; the counters begin at zero.
				diagnosticsLastRefreshTime = VRenderer.RendererUpTime;
				diagnosticsAccumulatedFrameCount = 0.0f;
				diagnosticsAccumulatedTouchEventCount = 0.0f;
			}

			var refreshInputDiagnostics = VRenderer.RendererUpTime - diagnosticsLastRefreshTime > 2.0;
			if(refreshInputDiagnostics == true)
			{
				// Update statistics
				diagnosticsTouchEventsPerFrame = diagnosticsAccumulatedTouchEventCount / diagnosticsAccumulatedFrameCount;

				// Example: 240 touch events over 120 frames show 2 events per frame.
				diagnosticsLastRefreshTime = VRenderer.RendererUpTime;
				diagnosticsAccumulatedFrameCount = 0.0f;
				diagnosticsAccumulatedTouchEventCount = 0.0f;

				// Refresh displayed values
				diagnosticsMinimumTouchPerFrameShownValue = diagnosticsMinimumTouchPerFrame;
				// Shown values change only at a refresh, so the display stays steady between
				// refreshes.
				diagnosticsMaximumTouchPerFrameShownValue = diagnosticsMaximumTouchPerFrame;

				// Example: 30 frames with no events, 60 with one and 10 with more give 30%, 60%
				// and 10%.
				diagnosticsFramesWithZeroTouchShownValue = Math.Round(diagnosticsFramesWithZeroTouch * 100 / (diagnosticsFramesWithZeroTouch + diagnosticsFramesWithOneTouch + diagnosticsFramesWithMultipleTouch), 0);
				diagnosticsFramesWithOneTouchShownValue = Math.Round(diagnosticsFramesWithOneTouch * 100 / (diagnosticsFramesWithZeroTouch + diagnosticsFramesWithOneTouch + diagnosticsFramesWithMultipleTouch), 0);
				diagnosticsFramesWithMultipleTouchShownValue = Math.Round(diagnosticsFramesWithMultipleTouch * 100 / (diagnosticsFramesWithZeroTouch + diagnosticsFramesWithOneTouch + diagnosticsFramesWithMultipleTouch), 0);

				if(inputTUIO != null)
				{
					// TUIO activity is sampled only at a refresh.
					diagnosticsTUIOHadActivity = inputTUIO.HasActivity;
				}
			}
			// Counts rendered diagnostic frames, while DiagnosticsStoreTouchEvents adds touch
			// events per routed pass.
			diagnosticsAccumulatedFrameCount++;

			// Drawing happens between the refresh and the reset, so it uses values from the window
			// that just ended.
			RenderDiagnosticsTouchPoints(device);
			RenderDiagnosticsSubsystemMode(device);
			RenderDiagnosticsTouchStatistics(device);

			// Minimum, maximum and frame buckets are reset after drawing.
			if(refreshInputDiagnostics == true)
			{
				// Initialize per-measurement measurements
				diagnosticsMinimumTouchPerFrame = 1000.0;
				// The minimum restarts at 1000, so the first frame's event count replaces it.
				diagnosticsMaximumTouchPerFrame = 0.0;
				diagnosticsFramesWithZeroTouch = 0.0f;
				diagnosticsFramesWithOneTouch = 0.0f;
				diagnosticsFramesWithMultipleTouch = 0.0f;
			}
		}

		[System.ComponentModel.Localizable(false)]
		private void RenderDiagnosticsSubsystemMode(VDevice device)
		{
			// Text goes through PerfMon.PrintSystem.
			Viewport renderSetup = device.RenderSetupBaseViewport;
			int textX = renderSetup.X + 10;
			int textY = renderSetup.Y + 10;

			// A directly connected client means local-machine mode; otherwise the server and
			// client endpoints are printed.
			if(inputServer != null && inputServer.DirectConnectedClient != null)
			{
				PerfMon.PrintSystem("Input subsystem mode: Local machine\n");
			}
			else
			{
				PerfMon.PrintSystem("Input subsystem mode: Broadcast");
				if(inputServer == null)
				{
					PerfMon.PrintSystem(" - Input server: (disabled)");
				}
				else
				{
					PerfMon.PrintSystem(" - Input server: " + inputServer.Address + ":" + inputServer.Port);
				}
				PerfMon.PrintSystem(" - Input client: " + inputClient.Address + ":" + inputClient.Port + "\n");
			}
		}

		[System.ComponentModel.Localizable(false)]
		private void RenderDiagnosticsTouchStatistics(VDevice device)
		{
			Viewport renderSetup = device.RenderSetupBaseViewport;
			// Ratio of base viewport height to screen height, used to scale the text offsets.
			float scaleFactor = device.RenderSetupBaseViewport.Height / (float)device.ScreenViewport.Height;
			int textX = renderSetup.X + (int)(10 * scaleFactor);
			int textY = renderSetup.Y + renderSetup.Height - (int)(16 * scaleFactor);

			// Counts active touches on both the multi-touch and the VR device.
			int nActiveTouches = virtualMultiTouch.ActiveTouches.Count + virtualVRController.ActiveTouches.Count;

			// TUIO status reads active, ready or not available from the connection flag and the
			// last sampled activity.
			if(inputTUIO != null)
			{
				PerfMon.PrintSystem("TUIO Port (" + inputTUIO.Port + "): " + (inputTUIO.ConnectedToPort ? (diagnosticsTUIOHadActivity ? "active" : "ready") : "not available") + "\n");
			}

			PerfMon.PrintSystem(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Interpolation delay: {0} (frames), Smoothing: {1} (factor)\n", virtualMultiTouch.InterpolationDelay, virtualMultiTouch.SmoothingWeight));
			PerfMon.PrintSystem(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Active touches: {0}\n", nActiveTouches));
			PerfMon.PrintSystem(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Touch events per frame:{0}  (min: {1}  max: {2}  0-frames: {3}% 1-frames: {4}% >1-frames: {5}%)\n\f", 
				Math.Round(diagnosticsTouchEventsPerFrame, 2), diagnosticsMinimumTouchPerFrameShownValue, diagnosticsMaximumTouchPerFrameShownValue, diagnosticsFramesWithZeroTouchShownValue, diagnosticsFramesWithOneTouchShownValue, diagnosticsFramesWithMultipleTouchShownValue));

			var touchSetup = MachineManager.Local.RenderSetup1.Touch;
			// The touch area is printed only when the whole cluster is not touchable.
			if(touchSetup != null && touchSetup.IsFullClusterTouchable == false)
			{
				RectangleF clusterRectF = touchSetup.TouchRectangleClusterRelative;
				Rectangle machineRect = touchSetup.TouchRectangle;

				string areaString = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Touch Area: {0}, {1}, {2}, {3} ({4}, {5}, {6}, {7})\n", 
					machineRect.Left, machineRect.Top, machineRect.Width, machineRect.Height,
					clusterRectF.Left, clusterRectF.Top, clusterRectF.Width, clusterRectF.Height);
				PerfMon.PrintSystem(areaString );
			}

			// Prints one line per VR device in the touch history, with its intersect mode, trigger
			// method and whether its pressure is above zero.
			foreach(var controller in virtualVRController.TouchEventsHistory)
			{
				var teEntry = controller.Value;
				string triggerMethod = "None";
				// Only an exact single-button mask is named; any other mask prints as None.
				switch(teEntry.TriggerButtonMask)
				{
					case ((uint) VrTouch.ButtonType.Simulator):
						triggerMethod = "Simulator";
						break;
					case ((uint) VrTouch.ButtonType.GripButton):
						triggerMethod = "Button";
						break;
					case ((uint) VrTouch.ButtonType.TouchpadTouch):
						triggerMethod = "Trackpad";
						break;
					case ((uint) VrTouch.ButtonType.Trigger):
						triggerMethod = "Trigger";
						break;
				}
				string id = controller.Key.ToString();
				// The HMD gets its suffix unless its trigger mask is the simulator value.
				if(controller.Key == (int) VrTouch.Device.Hmd && teEntry.TriggerButtonMask != (uint) VrTouch.ButtonType.Simulator)
				{
					id = id + " HMD";
				}
				string vrString = string.Format(System.Globalization.CultureInfo.InvariantCulture, "3D Controller (ID: {0}): Mode: '{1}' Trigger-Method: '{2}' Trigger Pressed: '{3}' \n",
					id, teEntry.IntersectMode, triggerMethod, teEntry.Pressure > 0.0f );
				PerfMon.PrintSystem(vrString);
			}
		}

		[System.ComponentModel.Localizable(false)]
		private void RenderDiagnosticsTouchPoints(VDevice device)
		{
			// Currently only gets input activity drawn in graph!
			device.DrawTouchDiagnostics(diagnosticsEndFramePoints, diagnosticsIntermediatePoints, diagnosticsMissingPoints, diagnosticsExtrapolatedPoints);

			// Draw labels for active touches
			Viewport renderSetup = device.RenderSetupBaseViewport;

			// With StatsScaleToPreview, labels are placed against the screen viewport instead of
			// the base viewport.
			if(device.VRenderer.RenderFlags.HasFlag(VRenderFlags.StatsScaleToPreview))
			{
				renderSetup = device.ScreenViewport;
			}

			foreach(var touchPair in virtualMultiTouch.ActiveTouches)
			{
				// Touches whose mapping returns null get no label.
				Vector2? pos = MachineManager.LocalInternal[null].RenderSetup.MapClusterInTouchToMachineInPoint(touchPair.Value);
				if(pos.HasValue)
				{
					// Converts the normalised machine point into viewport pixels.
					var drawPos = new Vector2(renderSetup.X + pos.Value.X * renderSetup.Width, renderSetup.Y + pos.Value.Y * renderSetup.Height);
					
					// Keeps a label area of about 100 by 40 pixels inside the view. Example: X 0,
					// width 1920 and touch x 0.99 give 1900.8, clamped to 1820.
					drawPos.X = Math.Max(renderSetup.X, Math.Min(drawPos.X, renderSetup.X + renderSetup.Width - 100));
					drawPos.Y = Math.Max(renderSetup.Y, Math.Min(drawPos.Y, renderSetup.Y + renderSetup.Height - 40));
					
					device.DrawText(string.Format(System.Globalization.CultureInfo.InvariantCulture, "ID: {0}\n({1:0.000}/{2:0.000}/{3:0.000})", touchPair.Value.ID, touchPair.Value.X, touchPair.Value.Y, touchPair.Value.Pressure),
									(int)drawPos.X + 5, (int)drawPos.Y + 5, Color.White.ToArgb());
				}

			}
		}
		
		
		// Cache latest history of touch events and assume interpolated events by detecting
		// gaps when receiving the next event.
		// If no new touch event was received last frame, assume current touch position
		// by extrapolating last two known positions.
		private void DiagnosticsStoreTouchEvents()
		{
			// Counts only received events, not generated ones; the count feeds the per-frame
			// statistics.
			int eventCount = 0;

			// The cache is created on first use.
			if(diagnosticsTouchEventCache == null)
			{
				diagnosticsTouchEventCache = new Dictionary<string, List<DeviceMultiTouch.RawTouchEvent>>();
			}

			// The last position per touch ID in this frame, used for the end-of-frame points and
			// to detect touches that got no event.
			Dictionary<string, Vector2> latestTouchEventPosition = new Dictionary<string, Vector2>();

			foreach(var eventSource in virtualMultiTouch.RawTouchEvents)
			{
				// Raw events are mapped with render setup 0.
				var remappedRawEvent = MachineManager.LocalInternal[0].RenderSetup.MapMachineTouchToClusterTouch(eventSource);
				// Generated events are not counted; they only add distinct extrapolated points
				// with non-negative pressure.
				if(remappedRawEvent.generationType == DeviceMultiTouch.RawTouchEvent.GenerationType.Generated)
				{
					if(remappedRawEvent.pressure >= 0.0f)
					{
						if(!diagnosticsExtrapolatedPoints.Contains(new Vector2(remappedRawEvent.position.X, remappedRawEvent.position.Y)))
						{
							diagnosticsExtrapolatedPoints.Add(new Vector2(remappedRawEvent.position.X, remappedRawEvent.position.Y));
						}
					}
				}
				else
				{
					// Each received event counts toward the frame's total, whatever its pressure.
					eventCount++;

					// Pressure < 0 is the "sleep" state that may be reached after updating the touch
					// several times without having any press / release events to confirm the activity.
					if(remappedRawEvent.pressure >= 0.0f)
					{
						// Every received position with non-negative pressure is drawn as an
						// intermediate point, and the latest one per ID is remembered.
						diagnosticsIntermediatePoints.Add(new Vector2(remappedRawEvent.position.X, remappedRawEvent.position.Y));

						if(latestTouchEventPosition.ContainsKey(remappedRawEvent.ID))
						{
							latestTouchEventPosition[remappedRawEvent.ID] = new Vector2(remappedRawEvent.position.X, remappedRawEvent.position.Y);
						}
						else
						{
							latestTouchEventPosition.Add(remappedRawEvent.ID, new Vector2(remappedRawEvent.position.X, remappedRawEvent.position.Y));
						}
					}

					// A Down resets the touch's cached history, a Move appends to it and an Up
					// drops it.
					switch(remappedRawEvent.state)
					{
						case DeviceMultiTouch.TouchState.Down:
							{
								if(diagnosticsTouchEventCache.ContainsKey(remappedRawEvent.ID))
								{
									diagnosticsTouchEventCache[remappedRawEvent.ID].Clear();
								}
								else
								{
									diagnosticsTouchEventCache.Add(remappedRawEvent.ID, new List<DeviceMultiTouch.RawTouchEvent>());
								}
								diagnosticsTouchEventCache[remappedRawEvent.ID].Add(remappedRawEvent);
							}
							break;
						case DeviceMultiTouch.TouchState.Move:
							{
								if(!diagnosticsTouchEventCache.ContainsKey(remappedRawEvent.ID))
								{
									diagnosticsTouchEventCache.Add(remappedRawEvent.ID, new List<DeviceMultiTouch.RawTouchEvent>());
								}
								diagnosticsTouchEventCache[remappedRawEvent.ID].Add(remappedRawEvent);
							}
							break;
						case DeviceMultiTouch.TouchState.Up:
							{
								if(diagnosticsTouchEventCache.ContainsKey(remappedRawEvent.ID))
								{
									diagnosticsTouchEventCache.Remove(remappedRawEvent.ID);
								}
							}
							break;
					}
				}
			}
			
			// The last position per touch in this frame becomes an end-of-frame point.
			foreach(var positionInfo in latestTouchEventPosition)
			{
				diagnosticsEndFramePoints.Add(new Vector2(positionInfo.Value.X, positionInfo.Value.Y));
			}

			foreach(var cachedTouch in diagnosticsTouchEventCache)
			{
				// A cached touch with no event this frame gets one more missing frame added to its
				// count.
				if(!latestTouchEventPosition.ContainsKey(cachedTouch.Key))
				{
					if(!diagnosticsMarkedAsMissing.ContainsKey(cachedTouch.Key))
					{
						diagnosticsMarkedAsMissing.Add(cachedTouch.Key, 1);
					}
					else
					{
						diagnosticsMarkedAsMissing[cachedTouch.Key]++;
					}
				}
				else
				{
					// Calculate extrapolation:
					if(diagnosticsMarkedAsMissing.ContainsKey(cachedTouch.Key))
					{
						// When events resume after missing frames, points are filled in between
						// the last two cached positions.
						var touchHierarchy = cachedTouch.Value;
						// Need at least two points to ineterpolate in the first place!
						if(touchHierarchy.Count >= 2)
						{
							int numMissing = diagnosticsMarkedAsMissing[cachedTouch.Key];

							Vector3 lastPoint = touchHierarchy[touchHierarchy.Count - 1].position;
							Vector3 secondToLast = touchHierarchy[touchHierarchy.Count - 2].position;

							// Threshold (we don't add these paths):
							if(Vector3.DistanceSquared(lastPoint, secondToLast) > 0.001)
							{
								for(int i = 0; i < numMissing; i++)
								{
									// Example: 3 missing frames, last (0.5, 0.5) and
									// second-to-last (0.4, 0.5) give factors 0.25, 0.5 and 0.75,
									// so X values 0.475, 0.45 and 0.425.
									float lerpFactor = (i+1) / (((float)numMissing) + 1);
									diagnosticsMissingPoints.Add(new Vector2(lastPoint.X + (secondToLast.X - lastPoint.X) * lerpFactor, lastPoint.Y + (secondToLast.Y - lastPoint.Y) * lerpFactor));
								}
							}
						}

						// The missing count is cleared once points have been generated or skipped.
						diagnosticsMarkedAsMissing.Remove(cachedTouch.Key);
					}

				}
			}

			// Minimum and maximum cover the frames since the last reset in RenderDiagnostics.
			diagnosticsMinimumTouchPerFrame = Math.Min(diagnosticsMinimumTouchPerFrame, eventCount);
			diagnosticsMaximumTouchPerFrame = Math.Max(diagnosticsMaximumTouchPerFrame, eventCount);
			diagnosticsAccumulatedTouchEventCount += eventCount;

			// Sorts the frame into the zero, one or several events bucket for the percentages.
			switch(eventCount)
			{
				case 0:
					diagnosticsFramesWithZeroTouch++;
					break;
				case 1:
					diagnosticsFramesWithOneTouch++;
					break;
				default:
					diagnosticsFramesWithMultipleTouch++;
					break;
			}

			// Free up memory again (master changed subsystem or idles for a while)
			if(diagnosticsTouchEventCache.Count == 0)
			{
				// The point lists keep growing while any touch is cached and are emptied once none
				// is left.
				ClearInputDiagnostics();
			}
		}



		/// <summary>
		/// Clears only the four point lists; statistics and caches stay as they are.
		/// </summary>
		public void ClearInputDiagnostics()
		{
			diagnosticsMissingPoints.Clear();
			diagnosticsIntermediatePoints.Clear();
			diagnosticsEndFramePoints.Clear();
			diagnosticsExtrapolatedPoints.Clear();
		}

		// Cached input statistics code (refreshed at ~2 Hz):
		private double diagnosticsLastRefreshTime;

		/// <summary>
		/// Counters for the current 2-second window, divided at each refresh.
		/// </summary>
		private double diagnosticsAccumulatedFrameCount;
		private double diagnosticsAccumulatedTouchEventCount;

		/// <summary>
		/// The minimum starts at the field default until the first refresh sets it to 1000.
		/// </summary>
		private double diagnosticsMinimumTouchPerFrame, diagnosticsMaximumTouchPerFrame;
		private double diagnosticsMinimumTouchPerFrameShownValue, diagnosticsMaximumTouchPerFrameShownValue;
		/// <summary>
		/// Frame buckets, turned into percentages of their combined total.
		/// </summary>
		private double diagnosticsFramesWithZeroTouch, diagnosticsFramesWithOneTouch, diagnosticsFramesWithMultipleTouch;
		private double diagnosticsFramesWithZeroTouchShownValue, diagnosticsFramesWithOneTouchShownValue, diagnosticsFramesWithMultipleTouchShownValue;
		private double diagnosticsTouchEventsPerFrame;
		private bool diagnosticsTUIOHadActivity;
		

		// Touch events per touch-id, store x frames for sanity filtering, number of frames no events were received
		private Dictionary<string, List<DeviceMultiTouch.RawTouchEvent>> diagnosticsTouchEventCache;

		// Current frame position of touches (yellow)
		private List<Vector2> diagnosticsEndFramePoints = new List<Vector2>();

		// Clip paths touches (red):
		private List<Vector2> diagnosticsIntermediatePoints = new List<Vector2>();

		// Recovered prediction of missing points (blue):
		private List<Vector2> diagnosticsMissingPoints = new List<Vector2>();

		// Extrapolated points under system motion (white):
		private List<Vector2> diagnosticsExtrapolatedPoints = new List<Vector2>();

		// Dictionary containing the number of frames events were not received
		private Dictionary<string, int> diagnosticsMarkedAsMissing = new Dictionary<string, int>();

		#endregion // Input Diagnostics

		/// <summary>
		/// Does nothing when the keyboard input is null; bHardwareEmit is passed through unchanged.
		/// </summary>
		public void EmitWindowsKeyStroke(int keyCode, bool bHardwareEmit)
		{
			inputWindowsKeyboard?.EmitKeyStroke(keyCode, bHardwareEmit);
		}

		/// <summary>
		/// Does nothing when the DirectInput keyboard is null.
		/// </summary>
		public void EmitDirectXKeyStroke(int key)
		{
			inputDirectInputKeyboard?.EmitKeyStroke(key);
		}


		#region DisposableEx
		/// <summary>
		/// Guards against running Dispose twice.
		/// </summary>
		private bool disposed;

		public bool IsDisposed => disposed;

		public event EventHandler Disposed;

		/// <summary>
		/// The finalizer path only marks the object disposed; managed inputs are released only by
		/// an explicit Dispose.
		/// </summary>
		~VInputManager()
		{
			Dispose(false);
		}

		/// <summary>
		/// Suppressing finalization avoids a second call once managed disposal has run.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The flag is set before disposing, so a re-entrant call returns at once.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if(disposed)
			{
				return;
			}
			disposed = true;

			// Releases the server and client first, then each device input, the gamepads, TUIO and
			// the video pipe.
			if(disposing)
			{
				inputServer?.Dispose();
				inputClient?.Dispose();
				inputWindowsKeyboard?.Dispose();
				inputWindowsMouse?.Dispose();
				inputWindowsTouch?.Dispose();
				inputDirectInputKeyboard?.Dispose();
				inputDirectInputMouse?.Dispose();
				if(inputDirectGamePads != null)
				{
					foreach(var keyPair in inputDirectGamePads)
						keyPair.Value.Dispose();
				}
			

				inputTUIO?.Dispose();
				inputVideoPipe?.Dispose();

				// Disposed is raised only on an explicit Dispose, after all inputs have been
				// released.
				Disposed?.Invoke(this, EventArgs.Empty);
			}
		}
		#endregion

    }
}
