/*
 * Holds the machine's live options (machine ID, render setup and a set of statistic and debug
 * display switches) and exposes them both as typed option objects and as a DataModel tree that can
 * be read, set or cloned for remote use. The constructor creates every option, wires its change
 * handler, builds the DataModel and then computes the initial render flags. Changes to the display
 * switches are folded into one VRenderFlags value, and listeners are told of a change only when
 * BeforeRender runs. Reads and writes by path go through _GetSetValue against the working
 * OptionData copy, and SetValue is marshalled onto the dispatcher thread.
 */
namespace Zalrafen.Kernel.Sys
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Net.Sockets;
	using System.Windows.Threading;
	using System.Xml;
	using System.Xml.Serialization;
	using Zalrafen.Config;
	using Zalrafen.Kernel.Gfx;
	using Zalrafen.Kernel.Input;
	using Zalrafen.Kernel.Tools;
	using Zalrafen.Remoting4;
	using Zalrafen.Remoting4.SceneModel;
	using Zalrafen.Remoting4.Templates;
	using Zalrafen.Video;
	using static Zalrafen.Video.VideoPipe;

	internal sealed partial class MachineManagerInternal : MachineManager, IRunlevel, Zalrafen.License.Flow.IInfo
	{
		#region Live Options
		internal partial class OptionManager : DispatcherObject, IOptions, ILiveOptionsAccess
		{
			/// <summary>
			/// Owning machine manager, read for its ID, RS, mode, renderer, video pipe and renderer
			/// flag lock, and written back through IDOverride and RSOverride.
			/// </summary>
			MachineManagerInternal mm;

			/// <summary>
			/// Store exposed through Special; it is a separate dictionary from optionData.Special,
			/// which is where FixRemoteDataModel reads its choice lists.
			/// </summary>
			Dictionary<string, object> special = new Dictionary<string, object>();
			public IDictionary<string, object> Special { get { return special; } }

			#region Statistic Options
            public const string OPT_SHOWSTATS = "Stats";
            public const string OPT_STATSPERF = "StatsPerf";
            public const string OPT_STATSSYSINFO = "StatsSysInfo";
            public const string OPT_STATSGPUINFO = "StatsGPUInfo";
			public const string OPT_STATSAVIO = "StatsAVInOut";
			public const string OPT_STATSMOVIE = "StatsMovie";
            public const string OPT_STATSHIST = "StatsHistory";
            public const string OPT_STATSACCUBARS = "StatsAccuBars";
            public const string OPT_STATSSTALLGPU = "StatsStallGPU";
            public const string OPT_STATSUSER = "StatsUser";
            public const string OPT_STATSWATCHES = "StatsWatches";
            public const string OPT_STATSPREVIEW = "StatsScaleToPreview";
            public const string OPT_STATSIPP = "StatsLayerProcessing";
            public const string OPT_STATSTRACKING = "StatsTracking";
            public const string OPT_STATSFRAMECOUNT = "StatsFrameCount";
            public const string OPT_SHOWBB = "BoundingBoxes";
            public const string OPT_WIREFRAME = "Wireframe";
            public const string OPT_SHOWALPHA = "Alpha";
			public const string OPT_SHOWINPUTDIAG = "InputDiag";
			public const string OPT_PIXELASPECT_TEMP = "PixelAspect";

			OptionBool optShowStats, optStatsPerf, optStatsSysInfo, optStatsGPUInfo, optStatsAVIO, optStatsMovies, optStatsHistory, optStatsAccuBars, optStatsStallGPU, optStatsUser, optStatsWatches, optStatsScaleToPreview, optStatsIppStates, optStatsTracking;
			OptionInt optStatsFrameCount;
            OptionBool optShowBoundingBoxes, optWireframe, optShowAlpha;
			OptionBool optShowInputDiag;
			#endregion

			#region Machine Settings
			public const string OPT_MACHINEID = "ID";
			public const string OPT_RENDERSETUP = "RenderSetup";
			public const string RS_NONE = "<None>";
			OptionInt optMachineID;
			OptionEnum optRenderSetup;
			#endregion

			// Get current Live Option for Machine ID
			public int ID
			{
				get
				{
					// The path is the VZ group name plus the option's name, which matches where
					// CreateDataModel places the item; a negative stored value reads as 0.
					var id = (int)GetValue("VZ." + optMachineID.Name, false);
					if (id < 0) return 0;
					return id;
				}
				set
				{
					// Negative input is clamped to 0 before storing, so this setter never writes a
					// value below zero.
					if (value < 0) value = 0;
					SetValue("VZ." + optMachineID.Name, value, false);
				}
			}

			// Get current Live Option for RenderSetup
			public string RS
			{
				get
				{
					// RS_NONE is the placeholder first entry of the choice list; it reads as null,
					// and the setter writes null back as RS_NONE, so callers never see the
					// placeholder.
					var rs = (string)GetValue("VZ." + optRenderSetup.Name, false);
					if (RS_NONE.Equals(rs)) return null;
					return rs;
				}
				set
				{
					if (value == null) value = RS_NONE;
					SetValue("VZ." + optRenderSetup.Name, value, false);
				}
			}

			// Get current Live Option for Render Flags
            VRenderFlags renderFlags = VRenderFlags.None;
            /// <summary>
            /// Setting an equal value does nothing. A new value updates PerfMon at once but only
            /// marks the change event as pending, and BeforeRender raises it.
            /// </summary>
            public VRenderFlags RenderFlags { 
                get { return renderFlags; }
                set {
                    if (renderFlags != value)
                    {
                        renderFlags = value;
                        PerfMon.SetViewOptions(renderFlags);
                        lock (this)
                            fireRenderFlagsChanged = true;
                    }
                }
            }

            /// <summary>
            /// Pending-change marker shared by the RenderFlags setter and BeforeRender, both of
            /// which guard it with lock(this).
            /// </summary>
            bool fireRenderFlagsChanged = false;
			public event EventHandler RenderFlagsChanged;      // Implements ILiveOptionsAccess
            public int RenderFrameCount { get; set; }           // Implements ILiveOptionsAccess
            /// <summary>
            /// Tests and clears the pending marker in one locked step, so several flag changes
            /// between two calls raise RenderFlagsChanged only once; the event is raised after the
            /// lock is released, so handlers run without it held.
            /// </summary>
            internal void BeforeRender()
            {
                lock (this)
                    if (!fireRenderFlagsChanged)
                        return;
                    else
                        fireRenderFlagsChanged = false;

                if (RenderFlagsChanged != null)
                    RenderFlagsChanged(this, EventArgs.Empty);
            }

			/// <summary>
			/// Guards the set and the following read of non-command values in _GetSetValue, so a
			/// write and its read-back happen as one step.
			/// </summary>
			object lockAccess = new object();

			/// <summary>
			/// Every option object must exist before DataModel is first read, because
			/// CreateDataModel calls CreateDataItem on each of them.
			/// </summary>
			public OptionManager(MachineManagerInternal mm)
			{
				this.mm = mm;

				#region Machine ID Options
				optMachineID = new OptionInt(new SettingFlagsAttribute(OPT_MACHINEID, SettingFlags.DesignerOnly, 100), this.mm.ID, 0, int.MaxValue);
				optMachineID.SettingChanged += optMachineID_SettingChanged;
				#endregion

				#region Machine RenderSetup Options
				// Prepends RS_NONE to the known render setup names: the array grows by one,
				// Array.Copy shifts the entries right (overlapping copies behave as if buffered),
				// and slot 0 gets the placeholder. For example {"A","B"} becomes
				// {"<None>","A","B"}, and with no setups the only choice is RS_NONE.
				var rs = Zalrafen.Config.ConfigIO<RenderSetupFile>.GetConfigNames();
				Array.Resize(ref rs, rs.Length + 1);
				Array.Copy(rs, 0, rs, 1, rs.Length - 1);
				rs[0] = RS_NONE;
				// The initial selection is the manager's current RS.
				optRenderSetup = new OptionEnum(new SettingFlagsAttribute(OPT_RENDERSETUP, SettingFlags.DesignerOnly, 110), rs, this.mm.RS);
				optRenderSetup.SettingChanged += optRenderSetup_SettingChanged;
				#endregion

				#region RenderStats
				// Every display switch shares one handler, which rebuilds the whole flag set
				// instead of toggling one bit.
				optWireframe = new OptionBool(new SettingFlagsAttribute(OPT_WIREFRAME, SettingFlags.DesignerOnly, 100), false);
				optWireframe.SettingChanged += renderOptions_SettingChanged;

				optShowStats = new OptionBool(new SettingFlagsAttribute(OPT_SHOWSTATS, SettingFlags.DesignerOnly, 110), false);
				optShowStats.SettingChanged += renderOptions_SettingChanged;

				optStatsPerf = new OptionBool(new SettingFlagsAttribute(OPT_STATSPERF, SettingFlags.DesignerOnly, 120), true);
				optStatsPerf.SettingChanged += renderOptions_SettingChanged;

				optStatsSysInfo = new OptionBool(new SettingFlagsAttribute(OPT_STATSSYSINFO, SettingFlags.DesignerOnly, 130), true);
				optStatsSysInfo.SettingChanged += renderOptions_SettingChanged;

				optStatsGPUInfo = new OptionBool(new SettingFlagsAttribute(OPT_STATSGPUINFO, SettingFlags.DesignerOnly, 131), true);
				optStatsGPUInfo.SettingChanged += renderOptions_SettingChanged;

				optStatsAVIO = new OptionBool(new SettingFlagsAttribute(OPT_STATSAVIO, SettingFlags.DesignerOnly, 140), false);
				optStatsAVIO.SettingChanged += renderOptions_SettingChanged;

				optStatsMovies = new OptionBool(new SettingFlagsAttribute(OPT_STATSMOVIE, SettingFlags.DesignerOnly, 150), false);
				optStatsMovies.SettingChanged += renderOptions_SettingChanged;

				optStatsHistory = new OptionBool(new SettingFlagsAttribute(OPT_STATSHIST, SettingFlags.DesignerOnly, 170), false);
				optStatsHistory.SettingChanged += renderOptions_SettingChanged;

				optStatsAccuBars = new OptionBool(new SettingFlagsAttribute(OPT_STATSACCUBARS, SettingFlags.DesignerOnly, 180), true);
				optStatsAccuBars.SettingChanged += renderOptions_SettingChanged;

				optStatsStallGPU = new OptionBool(new SettingFlagsAttribute(OPT_STATSSTALLGPU, SettingFlags.DesignerOnly, 190), false);
				optStatsStallGPU.SettingChanged += renderOptions_SettingChanged;

				optStatsUser = new OptionBool(new SettingFlagsAttribute(OPT_STATSUSER, SettingFlags.DesignerOnly, 160), false);
				optStatsUser.SettingChanged += renderOptions_SettingChanged;

				optStatsWatches = new OptionBool(new SettingFlagsAttribute(OPT_STATSWATCHES, SettingFlags.DesignerOnly, 161), false);
				optStatsWatches.SettingChanged += renderOptions_SettingChanged;

				optStatsScaleToPreview = new OptionBool(new SettingFlagsAttribute(OPT_STATSPREVIEW, SettingFlags.DesignerOnly, 200), false);
				optStatsScaleToPreview.SettingChanged += renderOptions_SettingChanged;

				optStatsIppStates = new OptionBool(new SettingFlagsAttribute(OPT_STATSIPP, SettingFlags.DesignerOnly, 210), false);
				optStatsIppStates.SettingChanged += renderOptions_SettingChanged;

				optStatsTracking = new OptionBool(new SettingFlagsAttribute(OPT_STATSTRACKING, SettingFlags.DesignerOnly, 211), false);
				optStatsTracking.SettingChanged += renderOptions_SettingChanged;

				optStatsFrameCount = new OptionInt(new SettingFlagsAttribute(OPT_STATSFRAMECOUNT, SettingFlags.DesignerOnly, 220), 2, 1, 10);
				optStatsFrameCount.SettingChanged += renderOptions_SettingChanged;

				optShowInputDiag = new Zalrafen.Video.VideoPipe.OptionBool(new SettingFlagsAttribute(OPT_SHOWINPUTDIAG, SettingFlags.DesignerOnly, 230), false);
				optShowInputDiag.SettingChanged += renderOptions_SettingChanged;

				// Unlike the other switches, bounding boxes are marked Hidden rather than
				// DesignerOnly.
				optShowBoundingBoxes = new OptionBool(new SettingFlagsAttribute(OPT_SHOWBB, SettingFlags.Hidden, 240), false);
				optShowBoundingBoxes.SettingChanged += renderOptions_SettingChanged;

				optShowAlpha = new OptionBool(new SettingFlagsAttribute(OPT_SHOWALPHA, SettingFlags.DesignerOnly, 250), false);
				optShowAlpha.SettingChanged += renderOptions_SettingChanged;

				// Reading the property here builds the DataModel and OptionData while all options
				// exist; the returned value is not used.
				var dm = DataModel;

				// Computes the first RenderFlags from the defaults; because the sender is this,
				// the input diagnostics are not cleared.
				renderOptions_SettingChanged(this, null);
				#endregion

			}

			// SettingChanged Event Handling
			void renderOptions_SettingChanged(object sender, EventArgs e)
			{
				// The full flag set is rebuilt from every switch under the manager's renderer flag
				// lock, so concurrent changes can't interleave half-built values.
				lock (mm.rendererFlagLock)
				{
					var renderFlags = VRenderFlags.None;
					if (optShowStats.Value) renderFlags |= VRenderFlags.ShowStats;
                    if (optStatsPerf.Value) renderFlags |= VRenderFlags.StatsPerformance;
                    if (optStatsSysInfo.Value) renderFlags |= VRenderFlags.StatsSysInfo;
                    if (optStatsGPUInfo.Value) renderFlags |= VRenderFlags.StatsGPUInfo;
					if (optStatsAVIO.Value) renderFlags |= VRenderFlags.StatsAVInOut;
					if (optStatsMovies.Value) renderFlags |= VRenderFlags.StatsMovies;
                    if (optStatsHistory.Value) renderFlags |= VRenderFlags.StatsHistory;
                    if (optStatsAccuBars.Value) renderFlags |= VRenderFlags.StatsAccuBars;
                    if (optStatsStallGPU.Value) renderFlags |= VRenderFlags.StatsStallGPU;
                    if (optStatsUser.Value) renderFlags |= VRenderFlags.StatsUser;
                    if (optStatsWatches.Value) renderFlags |= VRenderFlags.StatsWatches;
                    if (optStatsIppStates.Value) renderFlags |= VRenderFlags.StatsIppStates;
                    if (optStatsTracking.Value) renderFlags |= VRenderFlags.StatsTracking;

					if (optShowInputDiag.Value) renderFlags |= VRenderFlags.InputDiag;
					// Without ShowStats, the input diagnostics replace all statistic flags
					if ((renderFlags & VRenderFlags.InputDiag) == VRenderFlags.InputDiag) if((renderFlags & VRenderFlags.ShowStats) != VRenderFlags.ShowStats) renderFlags = VRenderFlags.InputDiag;

                    if (optStatsScaleToPreview.Value) renderFlags |= VRenderFlags.StatsScaleToPreview;
                    if (optShowBoundingBoxes.Value) renderFlags |= VRenderFlags.ShowBoundingBoxes;
                    if (optWireframe.Value) renderFlags |= VRenderFlags.Wireframe;
                    if (optShowAlpha.Value) renderFlags |= VRenderFlags.ShowAlpha;

					// Assigns through the property, so PerfMon and the pending event are touched
					// only when the value actually differs.
					RenderFlags = renderFlags;
					RenderFrameCount = optStatsFrameCount.Value;

					// Reset InputDiagnostics when OPT_SHOWINPUTDIAG changed
					if (sender == optShowInputDiag && mm.Renderer != null)
						mm.Renderer.InputManager.ClearInputDiagnostics();
				}
			}

			/// <summary>
			/// The self-assignment makes the manager's setter run again with its current value
			/// after the option changed; this handler passes no new value itself.
			/// </summary>
			void optMachineID_SettingChanged(object sender, EventArgs e) { mm.IDOverride = mm.IDOverride; }

			/// <summary>
			/// Same as for the machine ID: re-running the RSOverride setter with its current value.
			/// </summary>
			void optRenderSetup_SettingChanged(object sender, EventArgs e) { mm.RSOverride = mm.RSOverride; }

			// Returns true if the Machine is in 'Designer Mode'
			public bool IsDesigner { get { return mm.Mode == MachineMode.Designer; } }

			// Setup Live Option (DataModel)
			TemplateData ILiveOptionsAccess.OptionData { get { return optionData; } }
			DataModel dataModel;
			/// <summary>
			/// Created lazily under lock(this); CreateDataModel takes the same lock again, which
			/// Monitor allows on the same thread.
			/// </summary>
			public DataModel DataModel { get { lock (this) { if (dataModel == null) CreateDataModel(); return dataModel; } } }

			#region Fix DataModel for Remote
			// Fix Datamodel by removing ChoiceSources and replacing Named ChoiceSources with supported 'Choices'
			void FixRemoteDataModel(IDataItemChildren data)
			{
				// Walks the tree depth-first. A String item with a ChoiceSource gets the named
				// list from optionData.Special copied into Choices, and its ChoiceSource is
				// cleared. This needs optionData to be built and needs each ChoiceSource to be a
				// key in Special that holds an ICollection<string>.
				foreach (var d in data.Items)
				{
					if (d is Zalrafen.Remoting4.SceneModel.String)
					{
						var s = d as Zalrafen.Remoting4.SceneModel.String;
						if (s.ChoiceSource != null)
						{
							s.Choices = ((ICollection<string>)optionData.Special[s.ChoiceSource]).ToArray();
							s.ChoiceSource = null;
						}
					}
					if (d is IDataItemChildren)
						FixRemoteDataModel(d as IDataItemChildren);
				}
			}
			#endregion

			// Get remote DataModel, that is allowed to be modified without any restrictions
			public DataModel GetRemoteDataModel()
			{
				// Only the clone, made under the lock, is modified, so the shared DataModel keeps
				// its ChoiceSource links; reading DataModel also ensures optionData exists before
				// FixRemoteDataModel uses it.
				DataModel dm;
				lock (this)
					dm = DataModel.Clone();

				FixRemoteDataModel(dm);
				return dm;
			}
			// Get remote DataModel for Xml
			public string GetRemoteDataModelXml()
			{
				var dm = GetRemoteDataModel();
				using (System.IO.StringWriter sw = new System.IO.StringWriter())
				{
					// Serialises the fixed clone as indented XAML into the StringWriter, whose
					// text is returned.
					System.Windows.Markup.XamlWriter.Save(dm, System.Xml.XmlWriter.Create(sw, new System.Xml.XmlWriterSettings { Indent = true }));
					return sw.ToString();
				}
			}

			// Create initial DataModel for Option Data
			void CreateDataModel()
			{
				lock (this)
				{
					var dam = new DataModel();

                    // The names Save and Log are looked up again below as optionData["Save"] and
                    // optionData["Log"], so they must stay in step.
                    dam.Items.Add(new Trigger { 
                        Name = "Save", 
                        Label = global::SR.LIVEOPTION_Save, 
                        Description = global::SR.LIVEOPTION_Save_Desc,
                        Mode = DataMode.Exec | DataMode.Remote,
                    });

                    dam.Items.Add(new Trigger
                    {
                        Name = "Log",
                        Label = global::SR.LIVEOPTION_Log,
                        Description = global::SR.LIVEOPTION_Log_Desc,
                        Mode = DataMode.Exec | DataMode.Remote,
                    });


                    // The name VZ is the path prefix that the ID and RS properties build their
                    // lookups from.
                    var vz = new Group
					{ 
                        Name = "VZ", 
                        Label = global::SR.LIVEOPTION_Zalrafen_Options, 
                        Tag = this, 
                    };

					vz.Items.Add(optMachineID.CreateDataItem());
					vz.Items.Add(optRenderSetup.CreateDataItem());
					dam.Items.Add(vz);

					var ren = new Group
					{
                        Name = "REN",
                        Label = global::SR.LIVEOPTION_Rendering_Options,
                        Tag = this,
                    };
					// REN holds wireframe and ShowStats, then the nested STATS group, then input
					// diagnostics, bounding boxes and alpha; items appear in the model in the
					// order they are added here.
					dam.Items.Add(ren);
                    ren.Items.Add(optWireframe.CreateDataItem());
                    ren.Items.Add(optShowStats.CreateDataItem());

					var rps = new Group
					{
                        Name = "STATS",
                        Label = global::SR.LIVEOPTION_Statistic_Options,
                        Tag = this,
                    };
					ren.Items.Add(rps);
					rps.Items.Add(optStatsPerf.CreateDataItem());
                    rps.Items.Add(optStatsSysInfo.CreateDataItem());
                    rps.Items.Add(optStatsGPUInfo.CreateDataItem());
					rps.Items.Add(optStatsAVIO.CreateDataItem());
					rps.Items.Add(optStatsMovies.CreateDataItem());
                    rps.Items.Add(optStatsHistory.CreateDataItem());
                    rps.Items.Add(optStatsAccuBars.CreateDataItem());
                    rps.Items.Add(optStatsStallGPU.CreateDataItem());
                    rps.Items.Add(optStatsUser.CreateDataItem());
                    rps.Items.Add(optStatsWatches.CreateDataItem());
                    rps.Items.Add(optStatsScaleToPreview.CreateDataItem());
                    rps.Items.Add(optStatsIppStates.CreateDataItem());
                    rps.Items.Add(optStatsTracking.CreateDataItem());
					rps.Items.Add(optStatsFrameCount.CreateDataItem());

					ren.Items.Add(optShowInputDiag.CreateDataItem());
					ren.Items.Add(optShowBoundingBoxes.CreateDataItem());
					ren.Items.Add(optShowAlpha.CreateDataItem());

					// The video pipe adds its own item tree as the last top-level entry;
					// mm.videoPipe must already exist when the DataModel is first read.
					var p3 = mm.videoPipe.DataItem;
					dam.Items.Add(p3);

					// dataModel is assigned before OptionData is built, because OptionData is
					// constructed from it.
					dataModel = dam;

					// Initialize OptioNData with current values
					optionDataInitial = new OptionData(this, dataModel);
					// Builds an initial snapshot with updates suspended, reads all current values
					// into it, and clones it into optionData, the copy that all later gets and
					// sets use; optionDataInitial keeps the values as first read.
					optionDataInitial.SuspendUpdates();

					optionDataInitial.ReadAll();

					optionData = (OptionData)optionDataInitial.Clone();

					cmdSave = optionData["Save"];
					// Save starts as false and Log as true, and UpdateCanExecuteSave runs only
					// after both command items have been fetched.
					cmdSave.SetValue(false);

                    cmdLogStreamStats = optionData["Log"];
                    cmdLogStreamStats.SetValue(true);

					UpdateCanExecuteSave();
				}
			}

			#region Initial and Modified Option Data
			/// <summary>
			/// optionDataInitial is the snapshot taken at creation and optionData is the working
			/// clone; both are null until CreateDataModel has run.
			/// </summary>
			OptionData optionDataInitial;
			OptionData optionData;
			// Modified Parts
			OptionParts partsModified;
			// Command Data Item for Trigger 'Save'
			ITemplateDataValue cmdSave;
			ITemplateDataValue cmdLogStreamStats;
			#endregion

			#region ILiveOptionsAccess Methods
			// Gets Value of DataItem
			public object GetValue(string dataItem, bool throwException) { return _GetSetValue(dataItem, null, false, throwException); }

			// Sets Value of DataItem
			public object SetValue([System.ComponentModel.Localizable(false)] string dataItem, object value, bool throwException)
			{
				// Dispatcher.Invoke executes the method on the dispatcher thread
				if (Dispatcher.CheckAccess()) return _GetSetValue(dataItem, value, true, throwException); 
				// Invoke blocks the caller until the dispatcher thread has run the lambda, then
				// returns its result; GetValue has no such marshalling and relies on lockAccess.
				return Dispatcher.Invoke(() => _GetSetValue(dataItem, value, true, throwException));
			}

			// Gets or sets the value from a Live Option
			object _GetSetValue(string dataItem, object value, bool set, bool throwException)
			{
				try
				{
					// A null or blank path fails at once and ends in the catch below like any
					// other error.
					if (string.IsNullOrWhiteSpace(dataItem)) throw new ArgumentNullException("Invalid DataItem");

					while (dataItem.StartsWith(".")) dataItem = dataItem.Substring(1);

					var di = optionData[dataItem];

					if (di != null)
					{
						// Command items hold no stored value: a set executes the trigger with the
						// value as its parameter, and both get and set return whether the command
						// can currently execute.
						if (di.ValueType == typeof(System.Windows.Input.ICommand))
						{
							if (set) ExecuteTrigger(di, value);
							return ((System.Windows.Input.ICommand)di).CanExecute(value);
						}

						lock (lockAccess)
						{
							if (set) di.SetValue(value);
							return di.GetValue();
						}
					}

					// An unknown path is logged here and logged again by the catch, because the
					// thrown exception passes through it.
					var msg = "Live Option " + dataItem + " not found";
					VLog.Error(MachineManagerInternal.MODULE, msg, VPopup.Never);

					throw new ArgumentException(msg);
				}
				catch (Exception ex)
				{
					// Every failure is logged. With throwException false the caller gets false in
					// place of a value, whatever the item's type and whether it was a get or a
					// set.
					VLog.Error(MachineManagerInternal.MODULE, string.Format((set ? "Set" : "Get") + " Live Option " + dataItem + " failed"), ex, VPopup.Never);

					if (throwException) throw ex;
					return false;
				}
			}
			#endregion
		}
		#endregion
	}
}
