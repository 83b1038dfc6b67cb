/*
 * Plays one audio file as a scene component through a shared, resource-managed audio player.
 * Settings live in V-properties split into BGroup input groups, and ValidateComponent2 acts on
 * whichever groups are dirty. Group A gets or reuses the player resource and publishes it as the
 * Sound output. A or B recomputes output routing, volume/balance mixing and looping, and C syncs
 * the graph controller. Once a controller is attached it drives playback through
 * Scrub/Animate/Pause, and the local play, loop, auto-activate and multi-play settings are hidden
 * and forced off.
 */
namespace Zalrafen.Sound
{
	using System;
	using System.ComponentModel;
	
	using Zalrafen.Kernel;
	using Zalrafen.Kernel.CModel;
	using Zalrafen.Kernel.Gfx;
	using static Zalrafen.Kernel.Tools.PerfMon;
	using Zalrafen.Kernel.IO;
	using Zalrafen.Designer.Shared;
	using Zalrafen.Kernel.Sys;
	using Zalrafen.Video;
	using Zalrafen.Config;
	using Zalrafen.Remoting4;
	using Zalrafen.Kernel.Animation;
	using static Zalrafen.Video.ClipEngine.FFAPI;

	[CustomVerbs("Zalrafen.Designer.Wizards.AudioClipConfigCV, Zalrafen.Designer", typeof(ICustomVerbs))]
    [MetaData()]
	public class SoundBuffer : VComponent, IAudioClip, IGraphControl, IUriLoader, IManagedCategories, Zalrafen.Kernel.CModel.IGlobalComponent, IInterfaceNotification, IPipeIndexDependant, IDoNotOptimize
	{
		/// <summary>
		/// Category order handed to the property editor by GetSortedCats.
		/// </summary>
		[Localizable(false)]
		private static string[] SORTED = new string[] { "Sound", "Audio Control", "Device" };

		/// <summary>
		/// Parameter set describing a DirectSound buffer resource: source URI, output device, and
		/// playback flags.
		/// </summary>
		internal struct PS : IResourcePSName
		{
			/// <summary>
			/// Taken from the player's hash code and used only in ToString.
			/// </summary>
			private int _Hash;
			public Uri URI;
			public Guid devGUID;
			public bool MultiPlay;
			public bool Controlled3D;

			public PS(Uri URI, IVComponent player, Guid devGUID, bool MultiPlay, bool Controlled3D)
			{
				// Multi-play is dropped whenever 3D control is requested, so a 3D buffer is never
				// multi-play.
				this.MultiPlay = MultiPlay && !Controlled3D;

				_Hash = player.GetHashCode();
				this.URI = URI;
				this.devGUID = devGUID;
				this.Controlled3D = Controlled3D;
			}

			[Localizable(false)]
			public override string ToString()
			{
				// Example: a 3D buffer yields "PS 3D-Sound: #<hash>, <uri>, audio <guid>".
				return string.Format("PS {3}Sound: #{0}, {1}, audio {2}", _Hash, URI, devGUID, Controlled3D ? "3D-" : "");
			}

			#region IResourcePSName Members

			[Localizable(false)]
			public string GetResourcePSName()
			{
				// A null URI is reported as "<empty>" instead of throwing.
				return string.Format("Sound: {0}", URI != null ? URI.ToString() : "<empty>");
			}

			#endregion
		}

		/// <summary>
		/// Builds VResSoundBuffer resources from a PS parameter set; one shared instance is exposed
		/// as Singleton.
		/// </summary>
		internal class RG : IResourceGenerator
		{
			public static RG Singleton = new RG();
			#region IResourceGenerator Members

			/// <summary>
			/// Opens the device and buffer when possible, then either refills the reuse resource or
			/// wraps the result in a new one. The resource is produced even when no buffer could be
			/// made.
			/// </summary>
			public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, System.ValueType parameterSet, VDevice device)
			{
				PS param = (PS)parameterSet;

				var SB = (VSecondaryBuffer ) null;
				// Stays empty when the URI is null, so the resource then holds no buffer and an
				// empty name.
				var file = "";

				if (param.URI != null)
				{
					file = param.URI.ToString();
					
					try
					{
						var guid = param.devGUID;

						SlimDX.DirectSound.DirectSound audio = null;
						// Device lookup is serialized on the RG type. An empty device GUID skips
						// the lookup, leaving the buffer null.
						lock (typeof(RG)) if(guid != System.Guid.Empty) audio = DirectSoundDeviceManager.GetDevice(guid, manager.Renderer.AppForm);

						if (audio != null)
						{
							string localPath = null;
							// A local file-system path is passed only on a standalone machine;
							// otherwise it stays null.
							if (MachineManager.Local.Mode == MachineMode.Standalone)
								localPath = manager.Renderer.UriManager.GetLocalFSPath(param.URI);
							SB = VSecondaryBuffer.CreateVSecondaryBuffer(manager.Renderer.UriManager.GetReadStream(param.URI), audio, param.MultiPlay, param.Controlled3D, localPath);
						}
					}
					catch (Exception ex)
					{
						// Failures are logged without a popup and fall through, so a resource with
						// a null buffer is still returned.
						VLog.Error(creator, SR.E20832, ex, VPopup.Never);
					}
				}

				// Updates the existing resource in place instead of allocating a new one.
				if (reuse != null)
				{
					((VResSoundBuffer)reuse).Set(SB, file);
					return reuse;
				}

				return new VResSoundBuffer(manager, SB, file);
			}

			public MemoryPools ResourceMemoryPool
			{
				get { return MemoryPools.System; }
			}

			public Token PerformanceToken
			{
				get { return VResourceManager.VResMiscToken; }
			}

			#endregion
		}

		/// <summary>
		/// Backing field for Options. It is serialized but is not a V-property.
		/// </summary>
		private AudioClipOptions options;
		public AudioClipOptions Options
		{
			get
			{
				return options;
			}
			set
			{
				// Only a real change is stored, and then the owning scene, if the site is one, is
				// flagged as needing a save.
				if (!AudioClipOptions.IsEqual(ref value, ref options))
				{
					options = value;
					if (Site is VScene)
						((VScene)Site).NeedSave = true;
				}
			}
		}

		/// <summary>
		/// Bound controller property; the controller actually applied is tracked separately in
		/// controller.
		/// </summary>
		private VController<IGraphController> _Control;

		private VStaticMethod _Play;
		private VStaticMethod _Stop;
		private VStaticMethod _Continue;
		private VInt32 _Ordinal;
		private VUri _File;
		private VBoolean _MultiPlay;
		private VBoolean _Loop;
		private VSingle _Volume;
		private VSingle _Balance;
		private VBoolean _AutoActivate;
		protected VResourceProperty _Sound;
		private VInt32 _AudioStream;

		/// <summary>
		/// Player resource from the last group-A validation. It may be null or have no Player, so
		/// every use checks both.
		/// </summary>
		private VResAudioPlayer resAudioPlayer;

		public SoundBuffer(VSite site, string name)
			: base(site, name)
		{
			// Group A holds file, multi-play and stream, whose change re-acquires the player. B
			// holds ordinal, loop, volume, balance and the action methods. C holds the controller,
			// D holds auto-activate, and a holds the Sound output.
			_Ordinal = new VInt32(BGroup.B, this, 0);
			_File = new VUri(BGroup.A, this);
			_MultiPlay = new VBoolean(BGroup.A, this, true);
			_Loop = new VBoolean(BGroup.B, this, false);
			_Volume = new VSingle(BGroup.B, this, 100);
			_Balance = new VSingle(BGroup.B, this, 0);
			_Play = new VStaticMethod(BGroup.B, this, "Play", "Play");
			_Stop = new VStaticMethod(BGroup.B, this, "Stop", "Stop");
			_Continue = new VStaticMethod(BGroup.B, this, "Continue", "Continue");
			_Sound = new VResourceProperty(BGroup.a, this, typeof(VResAudioPlayer));

			_Control = new VController<IGraphController>(BGroup.C, this, null);
			_AutoActivate = new VBoolean(BGroup.D, this, false);

			_AudioStream = new VInt32(BGroup.A, this, -1);

			// Marks the most-used members as favored.
			_File.Favored = true;
			_Volume.Favored = true;
			_Play.Favored = true;
			_Stop.Favored = true;
		}

		protected override BGroup InputGroups
		{
			// The output group a is not listed as an input.
			get { return BGroup.A | BGroup.B | BGroup.C | BGroup.D; }
		}

		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			// The write order below must match Deserialize exactly.
			serializer.WriteVersion((byte)5);

			serializer.Write(_Ordinal);
			serializer.Write(_File);
			serializer.Write(_MultiPlay);
			serializer.Write(_Loop);
			serializer.Write(_Volume);
			serializer.Write(_Balance);
			serializer.Write(_Play);
			serializer.Write(_Stop);
			serializer.Write(_Sound);
			serializer.Write(_Control);
			serializer.Write(_AutoActivate);
			serializer.Write(_Continue);
			serializer.Write(_AudioStream);
			serializer.Write(options);
		}

		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			// Reads fields in the same order Serialize writes them.
			deserializer.ReadVersion(5);
			_Ordinal = (VInt32)deserializer.ReadObject();
			_File = (VUri)deserializer.ReadObject();
			_MultiPlay = (VBoolean)deserializer.ReadObject();
			_Loop = (VBoolean)deserializer.ReadObject();
			_Volume = (VSingle)deserializer.ReadObject();
			_Balance = (VSingle)deserializer.ReadObject();
			_Play = (VStaticMethod)deserializer.ReadObject();
			_Stop = (VStaticMethod)deserializer.ReadObject();
			_Sound = (VResourceProperty)deserializer.ReadObject();
			_Control = (VController<IGraphController>)deserializer.ReadObject();
			_AutoActivate = (VBoolean)deserializer.ReadObject();
			_Continue = (VStaticMethod)deserializer.ReadObject();
			_AudioStream = (VInt32)deserializer.ReadObject();
			options = (AudioClipOptions)deserializer.ReadObject();
		}

		/// <summary>
		/// Rewinds before playing, so Play always starts from the beginning. Errors are logged
		/// without a popup.
		/// </summary>
		[VCategory("Audio Control")]
		[ManagedIcon("AppIcons.Misc.Control_Next")]
		[Sort(2, 0)]
		private void Play(object sender, EventArgs e)
		{
			if (resAudioPlayer != null && resAudioPlayer.Player != null)
			{
				try
				{
					resAudioPlayer.Player.Restart();
					resAudioPlayer.Player.Play();
				}
				catch (Exception ex)
				{
					VLog.Error(this, SR.E20813, ex, VPopup.Never);
				}
			}
		}

		/// <summary>
		/// Pauses instead of rewinding, which lets Continue resume at the same position.
		/// </summary>
		[VCategory("Audio Control")]
		[ManagedIcon("AppIcons.Misc.Control_Stop")]
		[Sort(3, 0)]
		private void Stop(object sender, EventArgs e)
		{
			if (resAudioPlayer != null && resAudioPlayer.Player != null)
				resAudioPlayer.Player.Pause();
		}

		[VCategory("Audio Control")]
		[ManagedIcon("AppIcons.Misc.Control_NextSlide")]
		[Sort(4, 0)]
		private void Continue(object sender, EventArgs e)
		{
			if (resAudioPlayer != null && resAudioPlayer.Player != null)
			{
				try
				{
					resAudioPlayer.Player.Play();
				}
				catch (Exception ex)
				{
					VLog.Error(this, SR.E20813, ex, VPopup.Never);
				}
			}
		}

		/// <summary>
		/// Index of the audio output on the machine of the site's pipe; it is resolved in
		/// ValidateComponent2.
		/// </summary>
		[VCategory("Device")]
		[DefaultValue(0)]
		[MinMax(0)]
		[VProfile(MachineDeviceType.AudioOut)]
		[Sort(0, 0)]
		public int Ordinal
		{
			get { return _Ordinal.Value; }
			set { _Ordinal.SetValue(value); }
		}

		[VBindable]
		[VCategory("Sound")]
		[DefaultValue(null)]
		[Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
		[DataPool(DataPoolEx.Audio)]
		[Sort(1, 0)]
		public Uri File
		{
			get { return _File.Value; }
			set { _File.SetValue(value); }
		}

		[VBindable]
		[VCategory("Sound")]
		[DefaultValue(true)]
		[Sort(4, 0)]
		public bool MultiPlay
		{
			get { return _MultiPlay.Value; }
			set { _MultiPlay.SetValue(value); }
		}

		[VBindable]
		[VCategory("Sound")]
		[DefaultValue(false)]
		[Sort(2, 0)]
		public bool Loop
		{
			get { return _Loop.Value; }
			set { _Loop.SetValue(value); }
		}

		/// <summary>
		/// Percentage 0–100, scaled to 0..1 before the mixing matrix is computed.
		/// </summary>
		[VBindable]
		[VCategory("Sound")]
		[DefaultValue(100f)]
		[Percentage]
		[MinMax(0f, 100f, 1f)]
		[Sort(5, 0)]
        public float Volume
		{
			get { return _Volume.Value; }
			set { _Volume.SetValue(value); }
		}

		/// <summary>
		/// Range -100..100, scaled to -1..1 for the mixing matrix.
		/// </summary>
		[VBindable]
		[VCategory("Sound")]
		[DefaultValue(0f)]
        [MinMax(-100f, 100f, 1f, DisplayMode = MinMaxDisplayMode.Line)]
		[Sort(6, 0)]
        public float Balance
		{
			get { return _Balance.Value; }
			set { _Balance.SetValue(value); }
		}

		[VBindable]
		[VCategory("Sound")]
		[DefaultValue(false)]
		[Sort(3, 0)]
		public bool AutoActivate
		{
			get { return _AutoActivate.Value; }
			set { _AutoActivate.SetValue(value); }
		}

		/// <summary>
		/// Read-only output holding the current player resource.
		/// </summary>
		[VBindable(VBindableSupport.Source)]
		[VCategory("Sound")]
		[Browsable(false)]
		public VResource Sound
		{
			get { return _Sound.Value; }
		}

		[VBindable]
		[VCategory("Sound")]
		[DefaultValue(StreamIndex.Default)]
		[Sort(2,0)]
		public StreamIndex AudioStream
		{
			get { return (StreamIndex)_AudioStream.Value; }
			set { _AudioStream.SetValue((int)value); }
		}

		/// <summary>
		/// Pipe index used at the last A/B validation, so a notification with an unchanged index
		/// does not invalidate.
		/// </summary>
		private int? lastPipeIndex = null;

		public void PipeIndexChanged(int? newPipeIndex)
		{
			// Comparison of nullable ints: null versus 0 counts as a change.
			if (newPipeIndex != lastPipeIndex)
				this.Invalidate(BGroup.B);
		}

		/// <summary>
		/// Runs the dirty group handlers in order A, then A|B, then C, and finally hands the
		/// groups, including the added a, to the base.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				bool MP = _MultiPlay.Value;
				// A controller forces multi-play off regardless of the property.
				if (this.controller != null)
					MP = false;

				// The inverted EnableCompensation option is passed as the last argument.
				var PSFile = new AudioPlayback.PS(_File.Value, this, true, MP, AudioStream, !options.EnableCompensation);

				// beware of a change of resAudioPlayer

				VResAudioPlayer newAudioPlayer = (VResAudioPlayer)renderer.ResourceManager.GetResource(
					this, resAudioPlayer,
					AudioPlayback.RG.Singleton,
					PSFile);

				// Only a different object from the resource manager counts as a change. Stop runs
				// before the assignment, so it pauses the old player.
				bool changed = false;
				if (newAudioPlayer != resAudioPlayer)
				{
					Stop(this, EventArgs.Empty);
					changed = true;

					resAudioPlayer = newAudioPlayer;
				}
				// Sound is republished on every group-A pass, even when the player did not change.
				_Sound.SetValue(resAudioPlayer);

				// now store processing result: _Sound
				groups |= BGroup.a;

				// should we autoactivate?
				// happens once, i.e. if something changed (moving a bit later is impossible because of playing sound if not yet played)
				if (_AutoActivate.Value && changed && this.controller == null)
				{
					// Auto-play happens only when the player was replaced and no controller is
					// attached, so revalidating an unchanged file does not restart it.
					Play(this, EventArgs.Empty);
				}
			}

			// Also runs on A alone, so a freshly acquired player receives its streams and loop
			// flag.
			if ((groups & (BGroup.A | BGroup.B)) != 0)
			{
				// Falls back to pair 1 when there is no pipe or the lookup returns a negative
				// value. Example: pipe index null gives pair 1; pipe 2 with GetAudioOut returning
				// -1 also gives 1.
				int pair = -1;

				int? pipeIdx = Site.PipeIndex;
				lastPipeIndex = pipeIdx;

				if (pipeIdx != null && pipeIdx >= 0)
				{
					pair = MachineManager.LocalInternal[pipeIdx].GetAudioOut(_Ordinal.Value);
				}

				if (pair < 0)
				{
					pair = 1;
				}

				// but only when it is ready
				if (resAudioPlayer != null && resAudioPlayer.Player != null)
				{
					float v00, v01, v10, v11;
					// Example: volume 50 and balance -20 pass 0.5 and -0.2, producing the four
					// coefficients of a 2x2 matrix.
					VideoPipe.CalcAudioMatrix(_Volume.Value / 100f, _Balance.Value / 100f, VideoPipe.AudioMatrixFlags.None, out v00, out v01, out v10, out v11);

					// A single stream entry with channel 64 carries the output pair and the mixing
					// matrix.
					resAudioPlayer.Player.SetStreams(new AudioStreamPara[]
						{
							new AudioStreamPara
							{
								Stream = _AudioStream.Value,
								Channel = 64,
								Pair = pair,

								V00 = v00,
								V01 = v01,
								V10 = v10,
								V11 = v11,
							}
						});

					// Looping is suppressed while a controller owns playback.
					resAudioPlayer.Player.Looped = _Loop.Value && this.controller == null;
				}
			}

			// Group C means the controller binding may have changed.
			if ((groups & BGroup.C) != 0)
			{
				((IGraphControl)this).ValidateControllerProperty();
			}

			return base.ValidateComponent2(renderer, device, groups);
		}

		#region IGraphControl Members

		IWaveForm IGraphControl.GetWaveForm()
		{
			// Checks IsAlive, not just Player, before asking for the waveform.
			if (this.resAudioPlayer == null || !this.resAudioPlayer.IsAlive)
				return null;
			else
				return this.resAudioPlayer.Player.GetWaveForm();
		}

		float? IGraphControl.Duration
		{
			get
			{
				// Unknown (null) until a player exists.
				if (this.resAudioPlayer == null || this.resAudioPlayer.Player == null)
					return null;
				else
					return this.resAudioPlayer.Player.Duration;
			}
		}

		string IGraphControl.DisplayName
		{
			get { return this._File.Value == null ? null : this._File.Value.ToString(); }
		}

		public GraphType GraphType
		{
			get { return GraphType.Audio; }
		}

		/// <summary>
		/// Controller currently applied; it can differ from _Control.Value until
		/// ValidateControllerProperty runs.
		/// </summary>
		private IGraphController controller = null;
		[VBindable(Substitutable= true)]
		[VCategory("Audio Control")]
		[Sort(1, 0)]
		public IGraphController Control
		{
			get { return this._Control.Value; }
			set
			{
				// Skips SetValue when the value is unchanged.
				if (value != _Control.Value)
					this._Control.SetValue(value);
			}
		}

		void IGraphControl.Scrub(float offset, bool withAudio)
		{
			// Scrubbing is applied only when audio is requested.
			if (resAudioPlayer != null && resAudioPlayer.Player != null && withAudio)
				resAudioPlayer.Player.Scrub(offset);
		}

		void IGraphControl.Animate(float offset)
		{
			if (resAudioPlayer != null && resAudioPlayer.Player != null)
				resAudioPlayer.Player.Animate(offset);
		}

		void IGraphControl.Pause()
		{
			if (resAudioPlayer != null && resAudioPlayer.Player != null)
				resAudioPlayer.Player.Pause();
		}

		/// <summary>
		/// Detaches the old controller, attaches the new one, and pauses playback in both steps. It
		/// then hides the local playback members and forces AutoActivate, MultiPlay and Loop off
		/// while a controller is attached. Nothing happens when the controller is unchanged.
		/// </summary>
		public void ValidateControllerProperty()
		{
			var newController = this._Control.Value;
			if (this.controller != newController)
			{
				if (this.controller != null)
				{
					this.controller.ControlledGraph = null;
					this.Stop(this, EventArgs.Empty);
				}

				this.controller = newController;

				if (this.controller != null)
				{
					this.controller.ControlledGraph = this;
					this.Stop(this, EventArgs.Empty);
				}

				_Loop.Hidden = controller != null;
				_AutoActivate.Hidden = controller != null;
				_MultiPlay.Hidden = controller != null;
				_Play.Hidden = controller != null;
				_Stop.Hidden = controller != null;
				_Continue.Hidden = controller != null;
				if (controller != null)
				{
					this.AutoActivate = false;
					this.MultiPlay = false;
					this.Loop = false;
				}

				// Editors are refreshed only when the global bridge exists.
				Global.GLOBALBRIDGE?.RefreshEditors(this, false);
			}
		}

		#endregion

		#region IManagedCategories Members

		public bool CanSort
		{
			get { return true; }
		}

		public string[] GetDefaultCollapsed()
		{
			return null;
		}

		//Sorted Categories, see SORTED array
		public string[] GetSortedCats()
		{
			// Returns the shared static array, not a copy.
			return SORTED;
		}

		#endregion

		protected override void Dispose(bool disposing)
		{
			// Pauses the player before base disposal.
			Stop(this, EventArgs.Empty);
			base.Dispose(disposing);
		}

		#region IInteractive Members

		public void Activate(VRenderer renderer, int delay)
		{
			// Mirrors the auto-activate rule in ValidateComponent2: play only without a
			// controller.
			if (_AutoActivate.Value && this.controller == null)
				Play(this, EventArgs.Empty);
		}

		public void Deactivate()
		{
			// Pauses, so a later Continue resumes where it left off.
			Stop(this, EventArgs.Empty);
		}
		#endregion

		#region IDevice Members

		public void DeviceReset(VRenderer renderer)
		{
		}

		public void DeviceCreated(VRenderer renderer)
		{
		}
		#endregion

		#region ISceneElementVisitor Members

		public void SceneHierarchyModified()
		{
		}

		#endregion

		#region IUriLoader Members

		public Uri[] GetURIs(Zalrafen.Kernel.IO.UriManager uriManager, object context)
		{
			// The optimization context is delegated to VModule.
			if (context == VModule.OptimizationContext)
				return VModule.OptimizeUriLoader(this._File);

			// Returns null when the file URI would not be serialized.
			if (_File == null || !_File.ShouldSerializeUri())
				return null;
			return new Uri[] { _File.Value };
		}

		public bool SetNewUri(Uri newUri, Uri oldUri, bool test)
		{
			// In test mode the swap is refused only when the file property is bound. Otherwise the
			// new URI is stored and the file's group is invalidated, so the player is re-acquired
			// on the next validation.
			if (test == false)
			{
				this._File.SetValue(newUri);
				this.Invalidate(_File.BGroup);
			}
			else
				if (_File.IsBound)
				return false;

			return true;
		}

		#endregion

		#region IInterfaceNotification Members

		void IInterfaceNotification.Connecting(IInterfaceMember interfaceMember, IMember peer) { }
		/// <summary>
		/// Connecting or disconnecting an interface re-syncs the controller immediately instead of
		/// waiting for validation.
		/// </summary>
		void IInterfaceNotification.Connected(IInterfaceMember interfaceMember, IMember peer)
		{
			((IGraphControl)this).ValidateControllerProperty();
		}

		void IInterfaceNotification.Disconnecting(IInterfaceMember interfaceMember, IMember peer) { }
		void IInterfaceNotification.Disconnected(IInterfaceMember interfaceMember, IMember peer)
		{
			((IGraphControl)this).ValidateControllerProperty();
		}

		#endregion

		public override string GetToolTip()
		{
			// Falls back to the base tooltip when no file is set.
			return _File.Value != null ? _File.Value.LocalPath : base.GetToolTip();
		}

		public OptimzationBanReason GetReason()
		{
			// Always reports Sender as the reason.
			return OptimzationBanReason.Sender;
		}
	}
}
