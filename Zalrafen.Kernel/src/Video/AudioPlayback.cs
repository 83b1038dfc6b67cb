/*
 * Wraps an audio player resource as a scene component. It keeps every setting and output in V*
 * value objects, each tied to a BGroup. ValidateComponent2 reacts to the groups that are dirty:
 * group A reloads the player through the resource manager (RG builds it from a PS key), groups A,
 * B and D push loop, volume and stream settings to it, group C rebinds the graph controller, and
 * group Z polls playback state into the lowercase a/b outputs and fires Complete. While a graph
 * controller is attached, the manual play controls, Loop and AutoActivate are hidden and switched
 * off. Serialize and Deserialize must walk the fields in the same order, with the stored version
 * gating later fields.
 */
using System;
using Zalrafen.Kernel.CModel;
using System.Drawing.Design;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Animation;
using System.ComponentModel;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using Zalrafen.Designer.Shared;
using Zalrafen.Kernel;
using Zalrafen.Config;

namespace Zalrafen.Video
{
    [CustomVerbs("Zalrafen.Designer.Wizards.AudioClipConfigCV, Zalrafen.Designer", typeof(ICustomVerbs))]
    [Zalrafen.Kernel.MetaData]
    public class AudioPlayback : VComponent, IAudioClip, IValueGenerator, IUriLoader, Zalrafen.Kernel.CModel.IGlobalComponent, IGraphControl, IInterfaceNotification, IPipeIndexDependant, IDoNotOptimize
    {
        /// <summary>
        /// True as soon as the Control value holds a controller. It reads _Control rather than the
        /// cached controller field, so it can already be true before ValidateControllerProperty has
        /// attached that controller.
        /// </summary>
        internal bool IsControlled
        {
            get
            {
                return _Control.Value != null;
            }
        }

        #region Properties

        #region Options

        /// <summary>
        /// Compared with AudioClipOptions.IsEqual and written to the stream. Its only use in this
        /// class is EnableCompensation, which is inverted into the PS DisableCompensation flag when
        /// the player is loaded.
        /// </summary>
        private AudioClipOptions options;

        public AudioClipOptions Options
        {
            set
            {
                // A write that equals the current options changes nothing. A different value is
                // stored and flags a VScene site for saving, but no group is invalidated, so the
                // player sees the change only at the next group A validation.
                if (!AudioClipOptions.IsEqual(ref value, ref options))
                {
                    options = value;
                    if (this.Site is VScene)
                        ((VScene)this.Site).NeedSave = true;
                }
            }

            get
            {
                return options;
            }
        }

        #endregion

        /// <summary>
        /// Groups A, B, C, D and Z each select a branch in ValidateComponent2. PG is the group
        /// given to the AudioStreams list. The lowercase groups a and b are only raised as outputs
        /// for Duration/Meta and for Loaded/Playing/Position.
        /// </summary>
        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.A |
                    BGroup.B |
                    BGroup.C |
                    BGroup.D |
                    BGroup.Z |
                    BGroup.PG;
            }
        }

        #region Control

        /// <summary>
        /// Bindable controller value. It can change before the cached controller below is updated,
        /// and ValidateControllerProperty compares the two to detect a switch.
        /// </summary>
        private VController<IGraphController> _Control;

        /// <summary>
        /// Controller most recently attached by ValidateControllerProperty. It is used to detach
        /// the previous controller and, while non-null, to suppress auto-start and looping.
        /// </summary>
        private IGraphController controller;

        #endregion

        #region Ordinal

        /// <summary>
        /// Hidden by the constructor. When a file older than version 10 is loaded,
        /// OnDeserialization passes it to MoveAndHideProperty together with the Ordinal of the
        /// first stream group.
        /// </summary>
        VInt32 _Ordinal;
        [VCategory("Device")]
        [DefaultValue(0)]
        [MinMax(0)]
        [VProfile(MachineDeviceType.Legacy | MachineDeviceType.Pipe)]
        public int Ordinal
        {
            get { return _Ordinal.Value; }
            set { _Ordinal.SetValue(value); }
        }

        #endregion

        #region File

        /// <summary>
        /// In group A, so changing the file makes the next validation request a new player
        /// resource.
        /// </summary>
        VUri _File;
        [VBindable]
        [VCategory("Audio")]
        [DefaultValue(null)]
        [Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        [Kernel.IO.DataPool(DataPoolEx.Audio)]
        [Sort(1)]
        public Uri File
        {
            get
            {
                return _File.Value;
            }
            set { _File.SetValue(value); }
        }

        #endregion

        #region Loop

        VBoolean _Loop;
        [VBindable]
        [VCategory("Audio")]
        [DefaultValue(false)]
        [Sort(2)]
        public bool Loop
        {
            get { return _Loop.Value; }
            set { _Loop.SetValue(value); }
        }

        #endregion

        #region AutoActivate

        VBoolean _AutoActivate;
        [VBindable]
        [VCategory("Audio")]
        [DefaultValue(false)]
        [Sort(3)]
        public bool AutoActivate
        {
            get { return _AutoActivate.Value; }
            set { _AutoActivate.SetValue(value); }
        }

        #endregion

        #region Volume

        /// <summary>
        /// Percentage from 0 to 100, divided by 100 before being passed to SetStreams; for example,
        /// 75 becomes 0.75. Being in group D, it also goes out again after a pipe index change.
        /// </summary>
        VSingle _Volume;
        [VBindable]
        [VCategory("Audio")]
        [DefaultValue(100f)]
        [MinMax(0f, 100f, 1f)]
        [Percentage]
        [Sort(4)]
        public float Volume
        {
            get { return _Volume.Value; }
            set { _Volume.SetValue(value); }
        }

        /// <summary>
        /// In group A, so toggling it reloads the player. The five-argument PS constructor stores
        /// it both as Multiplay and as IsSoundNode.
        /// </summary>
        VBoolean _MultiPlay;
        [VBindable]
        [VCategory("Audio")]
        [DefaultValue(false)]
        [Sort(2)]
        public bool MultiPlay
        {
            get { return _MultiPlay.Value; }
            set { _MultiPlay.SetValue(value); }
        }
        #endregion

        #region Balance

        /// <summary>
        /// Hidden from the constructor on. Like Ordinal and AudioStream, it is handed to
        /// MoveAndHideProperty with the first stream group for files older than version 10.
        /// </summary>
        VSingle _Balance;
        [VBindable]
        [VCategory("Audio")]
        [DefaultValue(0.0f)]
        [MinMax(-100f, 100f, 1f, DisplayMode = MinMaxDisplayMode.Line)]
        [Sort(5)]
        public float Balance
        {
            get { return _Balance.Value; }
            set { _Balance.SetValue(value); }
        }

        #endregion


        #region Duration

        /// <summary>
        /// Output in group a. It holds the player's duration once loaded and -1 while no loaded
        /// player exists.
        /// </summary>
        VSingle _Duration;
        [VCategory("Clip")]
        [VBindable(VBindableSupport.Source)]
        [Sort(1)]
        public float Duration
        {
            get { return _Duration.Value; }
        }
        #endregion

        #region Meta

        /// <summary>
        /// Output in group a. It holds XML text built from the player metadata, or an empty string
        /// when the player is not loaded or building the XML throws.
        /// </summary>
        VString _Meta;
        [VCategory("Clip")]
        [VBindable(VBindableSupport.Source)]
        [Sort(2)]
        public string Meta
        {
            get { return _Meta.Value; }
        }
        #endregion

        #region Loaded

        /// <summary>
        /// Polled from the player in the Z branch; a change raises output group b.
        /// </summary>
        VBoolean _Loaded;
        [VCategory("State")]
        [VBindable(VBindableSupport.Source)]
        [Sort(4)]
        public bool Loaded
        {
            get { return _Loaded.Value; }
        }

        #endregion

        #region Playing

        /// <summary>
        /// Polled in the Z branch as "loaded and not paused", so a paused or unloaded player reads
        /// false.
        /// </summary>
        VBoolean _Playing;
        [VCategory("State")]
        [VBindable(VBindableSupport.Source)]
        [Sort(5)]
        public bool Playing
        {
            get { return _Playing.Value; }
        }

        #endregion

        #region Position
       
        /// <summary>
        /// Polled in the Z branch from the player position. It starts at -1 until a player reports
        /// one.
        /// </summary>
        VSingle _Position;
        [VCategory("State")]
        [VBindable(VBindableSupport.Source)]
        [Sort(6)]
        public float Position
        {
            get { return _Position.Value; }
        }
        #endregion

        #region Audio Stream
        /// <summary>
        /// Stored as an int with an initial -1 and hidden. For files older than version 10 it is
        /// moved into the first stream group.
        /// </summary>
        VInt32 _AudioStream;
        [VBindable]
        [VCategory("Audio")]
        [DefaultValue(StreamIndex.Default)]
        [Sort(2)]
        public StreamIndex AudioStream
        {
            get { return (StreamIndex)_AudioStream.Value; }
            set { _AudioStream.SetValue((int)value); }
        }

        #endregion

        #region AudioStreams
        /// <summary>
        /// Per-stream settings. The resource stream mask and the stream parameters sent by
        /// SetStreams are both computed from this list.
        /// </summary>
        protected VGroupPropertyList<PgAudioStream> _AudioStreams;


        [VCategory("Audio")]
        [VBindable(VBindableSupport.None)]
        [PropertyGroupOption(typeof(PgAudioStream))]
        [Sort(3)]
        public IGroupPropertyList<PgAudioStream> AudioStreams
        {
            get { return _AudioStreams.Value; }

        }
        #endregion

        #endregion

        #region Constructor

        /// <summary>
        /// Each value is created with the group whose validation branch should react to it.
        /// Read-only outputs use the lowercase a and b groups. _Play and _Continue carry the names
        /// Restart and Play, the same names OnDeserialization assigns again.
        /// </summary>
        public AudioPlayback(VSite site, string name) : base(site, name)
        {
            _File = new VUri(BGroup.A, this);
            _Loop = new VBoolean(BGroup.B, this, false);
            _MultiPlay = new VBoolean(BGroup.A, this, false);

            _Volume = new VSingle(BGroup.D, this, 100.0f);
            _Balance = new VSingle(BGroup.B, this, 0.0f);
            _Balance.Hidden = true;

            _Play = new VStaticMethod(BGroup.Z, this, "Restart", "Play");
            _Pause = new VStaticMethod(BGroup.Z, this, "Pause", "Pause");
            _Continue = new VStaticMethod(BGroup.Z, this, "Play", "Continue");
            _Stop = new VStaticMethod(BGroup.Z, this, "Stop", "Stop");

            _AutoActivate = new VBoolean(BGroup.B, this, false);

            _Complete = new VStaticEvent(BGroup.b, this, "Complete", "Events", Kernel.MetaData.Nodes.AudioPlayback_Event_Complete_Tooltip, "*");

            _Ordinal = new VInt32(BGroup.B, this, 0);
            _Ordinal.Hidden = true;

            _Control = new VController<IGraphController>(BGroup.C, this, null);
            _Duration = new VSingle(BGroup.a, this, -1);
            _Position = new VSingle(BGroup.b, this, -1);

            _Loaded = new VBoolean(BGroup.b, this, false);
            _Playing = new VBoolean(BGroup.b, this, false);

            _Meta = new VString(BGroup.a, this, "");
            _AudioStream = new VInt32(BGroup.A, this, -1);

            _AudioStream.Hidden = true;
            _AudioStreams = new VGroupPropertyList<PgAudioStream>(this, BGroup.PG);

            // A new component starts with one expanded stream group, so the stream settings are
            // visible at once.
            _AudioStreams.Add<PgAudioStream>(null).Collapsed = false;

            _File.Favored = true;
            _Volume.Favored = true;
            _AutoActivate.Favored = true;
            _Stop.Hidden = true;
        }

        #endregion

        #region private Props

        #region pause

        VStaticMethod _Pause;

        /// <summary>
        /// Like every playback command, this does nothing until group A validation has created a
        /// resource with a player.
        /// </summary>
        [VCategory("Audio Control")]
        [ManagedIcon("AppIcons.Misc.Control_Pause")]
        void Pause(object sender, EventArgs e)
        {
            if (resAudioPlayer != null && resAudioPlayer.Player != null)
            {
                resAudioPlayer.Player.Pause();
            }
        }

        #endregion

        #region continue

        VStaticMethod _Continue;

        /// <summary>
        /// Resumes from the current position without rewinding.
        /// </summary>
        [VCategory("Audio Control")]
        [ManagedIcon("AppIcons.Misc.Control_NextSlide")]
        void Continue(object sender, EventArgs e)
        {
            if (resAudioPlayer != null && resAudioPlayer.Player != null)
            {
                resAudioPlayer.Player.Play();
            }
        }

        #endregion

        #region play

        VStaticMethod _Play;

        /// <summary>
        /// Rewinds before playing, so this always starts from the beginning of the clip.
        /// </summary>
        [VCategory("Audio Control")]
        [ManagedIcon("AppIcons.Misc.Control_Next")]
        void Play(object sender, EventArgs e)
        {
            if (resAudioPlayer != null && resAudioPlayer.Player != null)
            {
                resAudioPlayer.Player.Restart();
                resAudioPlayer.Player.Play();
            }
        }

        #endregion

        #region stop

        VStaticMethod _Stop;

        /// <summary>
        /// Only pauses and keeps the position. The next Play still starts over because it calls
        /// Restart.
        /// </summary>
        [VCategory("Audio Control")]
        [ManagedIcon("AppIcons.Misc.Control_Stop")]
        void Stop(object sender, EventArgs e)
        {
            if (resAudioPlayer != null && resAudioPlayer.Player != null)
            {
                resAudioPlayer.Player.Pause();
            }
        }

        #endregion

        #region complete

        VStaticEvent _Complete;

        #endregion

        #endregion

        #region Serialization

        /// <summary>
        /// The write order here must match Deserialize exactly. A new field needs a higher
        /// CURVERSION and a version check in Deserialize.
        /// </summary>
        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            const byte CURVERSION = 10;
            base.Serialize(serializer, context);
            serializer.WriteVersion(CURVERSION, Zalrafen.Kernel.IO.Zalrafen6.V6_05, "Audio Clip");
            serializer.Write(_File);
            serializer.Write(_Loop);
            serializer.Write(_MultiPlay);
            serializer.Write(_Volume);
            serializer.Write(_Balance);
            serializer.Write(_Pause);
            serializer.Write(_Continue);
            serializer.Write(_Play);
            serializer.Write(_Stop);
            serializer.Write(_AutoActivate);
            serializer.Write(_Complete);
            serializer.Write(_Ordinal);
            serializer.Write(_Control);
            serializer.Write(_Duration);
            serializer.Write(_Loaded);
            serializer.Write(_Playing);
            serializer.Write(_Position);
            serializer.Write(_Meta);
            serializer.Write(options);
            serializer.Write(_AudioStream);
            serializer.Write(_AudioStreams);
        }

        /// <summary>
        /// Version read from the stream, kept so OnDeserialization can tell whether the old
        /// single-stream fields still need moving into a stream group.
        /// </summary>
        private byte version;

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // Every later version check compares against this value. Fields missing from older
            // streams are built with their constructor defaults instead of being read.
            version = deserializer.ReadVersion((byte)10);
            _File = (VUri)deserializer.ReadObject();
            _Loop = (VBoolean)deserializer.ReadObject();
            // MultiPlay exists in the stream only from version 10 on; older data gets false in
            // group A.
            _MultiPlay = version >= 10 ? (VBoolean)deserializer.ReadObject() : new VBoolean(BGroup.A, this, false);
            _Volume = (VSingle)deserializer.ReadObject();
            _Balance = (VSingle)deserializer.ReadObject();
            _Pause = (VStaticMethod)deserializer.ReadObject();
            _Continue = (VStaticMethod)deserializer.ReadObject();
            _Play = (VStaticMethod)deserializer.ReadObject();
            _Stop = (VStaticMethod)deserializer.ReadObject();
            _AutoActivate = (VBoolean)deserializer.ReadObject();
            _Complete = (VStaticEvent)deserializer.ReadObject();

            _Ordinal = (VInt32)deserializer.ReadObject();
            _Control = (VController<IGraphController>)deserializer.ReadObject();

            _Duration = (VSingle)deserializer.ReadObject();
            // Loaded, Playing and Position were added in version 9; older data gets the same
            // defaults the constructor uses.
            _Loaded = version >= 9 ? (VBoolean)deserializer.ReadObject() : new VBoolean(BGroup.b, this, false);
            _Playing = version >= 9 ? (VBoolean)deserializer.ReadObject() : new VBoolean(BGroup.b, this, false);
            _Position = version >= 9 ? (VSingle)deserializer.ReadObject() : new VSingle(BGroup.b, this, -1);

            _Meta = (VString)deserializer.ReadObject();
            options = (AudioClipOptions)deserializer.ReadObject();

            _AudioStream = (VInt32)deserializer.ReadObject();
            // Before version 10 the list is created empty, and OnDeserialization adds the first
            // group to it.
            if (version >= 10)
                _AudioStreams = (VGroupPropertyList<PgAudioStream>)deserializer.ReadObject();
            else
                _AudioStreams = new VGroupPropertyList<PgAudioStream>(this, BGroup.PG);
        }

        /// <summary>
        /// Loop and Volume are reassigned groups B and D, and the Stop visibility and method names
        /// are set again. Stored values therefore follow the current group layout whatever version
        /// wrote them.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            _Loop.SetBGroup(BGroup.B);
            _Volume.SetBGroup(BGroup.D);
            _Stop.Hidden = true;
            _Play.Name = "Restart";
            _Continue.Name = "Play";
            if (version < 10)
            {
                //converte for Sorting in Property view
                PgAudioStream prop1= _AudioStreams.Add<PgAudioStream>(null);
                // Each older value is paired with the matching member of the newly added stream
                // group.
                this.MoveAndHideProperty<VInt32>(_AudioStream, prop1.Stream);
                this.MoveAndHideProperty<VInt32>(_Ordinal, prop1.Ordinal);
                this.MoveAndHideProperty<VSingle>(_Balance, prop1.Balance);
            }
        }
        #endregion
        #region validate



        /// <summary>
        /// Branch results pile up in groups. The returned value gains group a after a reload and
        /// group b when a polled output changes.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {


                // The PS key covers the file, this component's hash, MultiPlay, the stream mask
                // and the compensation flag. Any change in these yields a different key, and the
                // current resource is passed along so the generator can reuse its player.
                resAudioPlayer = (VResAudioPlayer)renderer.ResourceManager.GetResource(this, resAudioPlayer,
                    RG.Singleton, new PS(this._File.Value, this, MultiPlay, PgAudioStream.GetAudioStreamMask(true, _AudioStreams.Value), !options.EnableCompensation), false);
                IAudioPlayer player = resAudioPlayer.Player;
                if (player != null && player.Loaded)
                {
                    // Duration and Meta are refreshed only for a player that reports Loaded;
                    // otherwise they fall back to -1 and empty.
                    _Duration.SetValue(player.Duration);
                    try
                    {
                        _Meta.SetValue(MovieClipAdvanced.GenerateXmlMetaData(player.Metadata).ToString());
                    }
                    catch (Exception)
                    {
                        _Meta.SetValue("");
                    }
                }
                else
                {
                    _Duration.SetValue(-1);
                    _Meta.SetValue("");
                }
                // Raised after every reload, so bindings on Duration and Meta re-read even when
                // the values did not change.
                groups |= BGroup.a;
                // Auto-start only applies without a controller; a controller drives playback
                // itself.
                if (_AutoActivate.Value && controller == null)
                {
                    Play(this, null);
                }

            }
            // Runs after a reload, or when loop, volume or stream settings change. Looping is
            // forced off while controlled, so the controller's timeline decides what plays.
            if ((groups & (BGroup.A | BGroup.B | BGroup.D)) != 0 && resAudioPlayer != null && resAudioPlayer.Player != null)
            {
                resAudioPlayer.Player.SetStreams(PgAudioStream.GetAudioStreamPara(_AudioStreams.Value, _Volume.Value / 100f));                
                resAudioPlayer.Player.Looped = _Loop.Value && controller == null;
            }



            if ((groups & BGroup.C) != 0)
            {
                ((IGraphControl)this).ValidateControllerProperty();
            }


            // Polling happens whenever group Z is validated, and a complete signal from the player
            // is turned into a queued Complete event.
            if ((groups & BGroup.Z) != 0)
            {
                if (resAudioPlayer != null)
                {

                    IAudioPlayer player = resAudioPlayer.Player;
                    if (player != null)
                    {
                        if (player.GetCompleteSignal())
                        {
                            _Complete.EnqueueFire(EventArgs.Empty);
                        }


                        // Each SetValue that reports a change raises group b, so bindings on these
                        // outputs update only on actual changes.
                        if (_Loaded.SetValue(player.Loaded)) groups |= BGroup.b;

                        if (_Playing.SetValue(player.Loaded && !player.Paused)) groups |= BGroup.b;

                        if (_Position.SetValue(player.Position)) groups |= BGroup.b;
                    }
                }
            }
            return groups;
        }



        #endregion

        #region IUriLoader Members
        /// <summary>
        /// The optimization context is delegated to VModule. Otherwise the file URI is reported
        /// only when ShouldSerializeUri is true, and null is returned in every other case.
        /// </summary>
        Uri[] IUriLoader.GetURIs(UriManager uriManager, object context)
        {
            if (context == VModule.OptimizationContext) return VModule.OptimizeUriLoader(_File);

            if (_File == null || !_File.ShouldSerializeUri()) return null;
            return new Uri[] { _File.Value };
        }
        #endregion

        /// <summary>
        /// In test mode the answer is false only when File is bound. A real call stores the URI and
        /// invalidates group A, so the player reloads from the new location.
        /// </summary>
        public bool SetNewUri(Uri newUri, Uri oldUri, bool test)
        {
            if (!test)
            {
                _File.SetValue(newUri);
                Invalidate(_File.BGroup);
            }
            else if (_File.IsBound) return false;
            return true;
        }

        #region IGlobalComponent Members

        /// <summary>
        /// Same rule as in validation: auto-start only when AutoActivate is set and no controller
        /// is attached.
        /// </summary>
        public void Activate(VRenderer renderer, int delay)
        {
            if (_AutoActivate.Value && controller == null)
            {
                Play(null, null);
            }
        }

        /// <summary>
        /// Goes through Stop, so deactivation pauses the player but keeps its position and
        /// resource.
        /// </summary>
        public void Deactivate()
        {
            Stop(null, null);
        }

        #endregion

        public void DeviceReset(VRenderer renderer)
        {

        }

        public void DeviceCreated(VRenderer renderer)
        {

        }

        public void SceneHierarchyModified()
        {

        }

        /// <summary>
        /// Group D falls into the A|B|D branch, so the volume and stream parameters are sent to the
        /// player again.
        /// </summary>
        public void PipeIndexChanged(int? newPipeIndex)
        {
            Invalidate(BGroup.D);
        }

        #region Privates
        #region ActiveX

        /// <summary>
        /// A pending completeDuePrepare swallows exactly one completion and is then cleared; any
        /// other completion queues Complete.
        /// </summary>
        void myFilterGraph_Complete(object sender, EventArgs e)
        {



            if (!completeDuePrepare) _Complete.EnqueueFire(EventArgs.Empty);
            completeDuePrepare = false;
        }




        #endregion
        #endregion




        #region IInterfacesGraphControl Members

        /// <summary>
        /// Requires a live resource; with none, the result is null rather than an exception.
        /// </summary>
        IWaveForm IGraphControl.GetWaveForm()
        {


            if (resAudioPlayer == null || !resAudioPlayer.IsAlive) return null;

            return resAudioPlayer.Player.GetWaveForm();
        }

        /// <summary>
        /// Unlike the Duration property, which holds -1, this returns null when no player exists.
        /// </summary>
        float? IGraphControl.Duration
        {
            get
            {


                if (resAudioPlayer == null || resAudioPlayer.Player == null) return null;
                return resAudioPlayer.Player.Duration;
            }
        }

        string IGraphControl.DisplayName
        {
            get
            {
                if (!(_File.Value != null)) return null;
                return _File.Value.ToString();
            }
        }

        GraphType IGraphControl.GraphType
        {
            get { return GraphType.Audio; }
        }

        /// <summary>
        /// Scrubbing is passed on only when withAudio is true.
        /// </summary>
        void IGraphControl.Scrub(float offset, bool withAudio)
        {
            if (resAudioPlayer != null && resAudioPlayer.Player != null && withAudio)
            {

                resAudioPlayer.Player.Scrub(offset);


            }
        }

        void IGraphControl.Animate(float offset)
        {
            if (resAudioPlayer != null && resAudioPlayer.Player != null)
            {
                resAudioPlayer.Player.Animate(offset);
            }
        }

        void IGraphControl.Pause()
        {
            if (resAudioPlayer != null && resAudioPlayer.Player != null)
            {
                resAudioPlayer.Player.Pause();
            }
        }

        /// <summary>
        /// Runs only when the bound controller differs from the cached one. The old controller
        /// releases this graph, and the new one claims it. Playback is paused around the switch,
        /// the manual controls are hidden while controlled, and Loop and AutoActivate are forced to
        /// false through their public setters.
        /// </summary>
        void IGraphControl.ValidateControllerProperty()
        {
            IGraphController newController = _Control.Value;
            if (controller != newController)
            {
                if (controller != null)
                {
                    controller.ControlledGraph = null;
                    Stop(this, null);
                }
                controller = newController;
                if (controller != null)
                {
                    controller.ControlledGraph = this;
                    Stop(this, null);
                }
                _Play.Hidden = controller != null;
                _Pause.Hidden = controller != null;
                _Continue.Hidden = controller != null;
                _Stop.Hidden = controller != null;
                _Loop.Hidden = controller != null;
                _AutoActivate.Hidden = controller != null;

                if (controller != null)
                {
                    Loop = false;
                    AutoActivate = false;
                }

                // Editors are refreshed only when a global bridge exists, so the hidden-state
                // changes show up in any open property views.
                Global.GLOBALBRIDGE?.RefreshEditors(this);
            }

        }

        /// <summary>
        /// Setting the same controller again does nothing; a different one goes into _Control and
        /// takes effect at the next ValidateControllerProperty.
        /// </summary>
        [VCategory("Audio Control")]
        [VBindable(Substitutable = true)]
        public IGraphController Control
        {
            get
            {
                return this._Control.Value;
            }
            set
            {
                if (value != this._Control.Value)
                {
                    this._Control.SetValue(value);
                }
            }
        }

        void IInterfaceNotification.Connecting(IInterfaceMember interfaceMember, IMember peer)
        {
        }

        /// <summary>
        /// Connecting or disconnecting an interface peer re-runs the controller check at once,
        /// rather than waiting for a group C validation.
        /// </summary>
        void IInterfaceNotification.Connected(IInterfaceMember interfaceMember, IMember peer)
        {
            ((IGraphControl)this).ValidateControllerProperty();
        }

        void IInterfaceNotification.Disconnecting(IInterfaceMember interfaceMember, IMember peer)
        {
        }

        void IInterfaceNotification.Disconnected(IInterfaceMember interfaceMember, IMember peer)
        {
            ((IGraphControl)this).ValidateControllerProperty();
        }

        #endregion

        #region Resource Management

        /// <summary>
        /// Parameter set identifying a player resource. Components whose keys differ in any field
        /// get separate resources.
        /// </summary>
        internal struct PS : IResourcePSName
        {
            public int playersHash;
            public Uri URI;
            public bool IsSoundNode;
            public bool Multiplay;
            public uint StreamMask;
            public bool DisableCompensation;
            public PS(Uri URI, IVComponent player, bool IsSoundNode, bool Multiplay, StreamIndex audioStream, bool disableCompensation)
            {
                playersHash = player.GetHashCode();
                this.URI = URI;
                this.IsSoundNode = IsSoundNode;
                this.Multiplay = Multiplay;
                // Default maps to int.MinValue, which as a uint is only the top bit (0x80000000).
                // Any other index sets one bit; for example, stream 2 gives 1 << 2 = 4.
                StreamMask = (uint)(audioStream == StreamIndex.Default ? int.MinValue : (1 << (int)audioStream));
                this.DisableCompensation = disableCompensation;
            }

            public PS(Uri URI, IVComponent player, bool Multiplay, uint streamMask, bool disableCompensation)
            {
                playersHash = player.GetHashCode();
                this.URI = URI;
                // This constructor sets IsSoundNode from Multiplay, so for loads keyed by it the
                // player receives a non-null multiplay flag only when MultiPlay is true.
                this.IsSoundNode = Multiplay;
                this.Multiplay = Multiplay;
                this.StreamMask = streamMask;
                this.DisableCompensation = disableCompensation;
            }
            [System.ComponentModel.Localizable(false)]
            public override string ToString()
            {
                // The placeholders are out of order: {4} is the mask in brackets and {3} is the
                // Multiplay text. The mask prints as a signed int, so the Default mask appears as
                // -2147483648.
                return string.Format("PS {0}: #{1}, {2}[{4}], audio {3}{5}"
                    , IsSoundNode ? "Sound" : "Audio"
                    , playersHash, URI != null ? URI.ToString() : "<null>"
                    , Multiplay ? "Multiplay" : ""
                    , (int)StreamMask
                    , DisableCompensation ? " (No Compensation)" : "");
            }
            [System.ComponentModel.Localizable(false)]
            public string GetResourcePSName()
            {
                return string.Format("Audio Clip: {0}", URI != null ? URI.ToString() : "<empty>");
            }
        }

        /// <summary>
        /// Holds no state, so one shared instance serves every component.
        /// </summary>
        internal class RG : IResourceGenerator
        {


            public static RG Singleton = new RG();

            #region IResourceGenerator Members

            /// <summary>
            /// A reused resource keeps its player only while the player handle is not NULL.
            /// Otherwise a new player is created from the machine manager. A reused player is
            /// unloaded, remembers whether it had a waveform and takes the creator's ID.
            /// </summary>
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                PS thisPS = (PS)parameterSet;
                VResAudioPlayer resource = null;
                IAudioPlayer player = null;
                string clipName = "<none>";

                resource = reuse as VResAudioPlayer;
                player = resource != null ? resource.Player : null;

                bool hadWaveform = false;
                if (resource == null || player == null || ((ClipEngine.AudioPlayer)player).PlayerHandle == ClipEngine.FFAPI.AudioPlayerHandle.NULL)
                {
                    player = MachineManager.LocalInternal.CreateAudioPlayer(creator.ID);

                }
                else
                {
                    player = resource.Player;
                    hadWaveform = player.HasWaveform;
                    player.Unload();
                    player.ID = creator.ID;
                }



                long size, timestamp;
                if (thisPS.URI != null)
                {
                    clipName = thisPS.URI.ToString();
                    try
                    {
                        string path = null;

                        try
                        {
                            path = manager.Renderer.UriManager.GetLocalFSPath(thisPS.URI, out size, out timestamp);
                        }
                        catch
                        {
                            // For file and Zalrafen URIs a failed local path lookup is rethrown
                            // and logged below; other URIs fall back to their string form and are
                            // handed to the player as they are.
                            if (thisPS.URI.IsFile || UriEx.IsZalrafen(thisPS.URI)) // we don't want to fake file thats no present!
                                throw;
                            // For URIs that are not file or Zalrafen URIs, a failed lookup falls
                            // back to passing the URI text to the player.
                            path = thisPS.URI.ToString();
                        }


                        // The resource is labelled with just the file name of the resolved path.
                        clipName = System.IO.Path.GetFileName(path);

                        // The multiplay argument is null unless IsSoundNode is set.
                        player.Load(path, 0, thisPS.IsSoundNode ? (bool?)thisPS.Multiplay : (bool?)null, thisPS.StreamMask, thisPS.DisableCompensation);

                        // The waveform is rebuilt only if the reused player had one before
                        // unloading.
                        if (hadWaveform)
                            player.GetWaveForm();
                    }
                    catch (Exception ex)
                    {
                        // A failed load is logged, and the player is still returned inside a new
                        // wrapper rather than failing the call.
                        VLog.Error(creator, SR.E20402, ex, VPopup.Never);
                        resource = null;
                    }
                }
                else
                    resource = null;

                // Every path ends with a non-null resource: a new wrapper when reuse was
                // impossible or loading failed, otherwise the reused one with its player replaced.
                if (resource == null)
                    resource = new VResAudioPlayer(manager, player, clipName);
                else
                    resource.SetPlayer(player, clipName);


                return resource;
            }





            public MemoryPools ResourceMemoryPool => MemoryPools.System;

            public Kernel.Tools.PerfMon.Token PerformanceToken
            {
                get { return VResourceManager.VResMiscToken; }
            }

            #endregion
        }

        /// <summary>
        /// Null until the first group A validation. All playback commands check it, and its Player,
        /// before use.
        /// </summary>
        VResAudioPlayer resAudioPlayer;
        bool completeDuePrepare;

        #endregion

        /// <summary>
        /// Reports Sender as the reason this component is not optimized away.
        /// </summary>
        public OptimzationBanReason GetReason()
        {
            return OptimzationBanReason.Sender;
        }

        #region Hard Coded

        /// <summary>
        /// Shows the file's local path when a file is set, and otherwise the base tooltip.
        /// </summary>
        public override string GetToolTip()
        {
            if (_File.Value != null) return _File.Value.LocalPath;
            return base.GetToolTip();
        }
        #endregion
    }
}
