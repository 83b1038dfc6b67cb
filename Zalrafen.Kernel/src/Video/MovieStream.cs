/*
 * Wraps a video player resource as a texture component with bindable movie, audio and state
 * properties. Each input is a V-wrapper tagged with BGroup flags, and ValidateComponent2 reacts to
 * each group. A rebuilds or reuses the player through the resource manager, B applies Enabled, D
 * pushes audio stream parameters, and Z copies player state back into read-only properties.
 * Serialize and Deserialize must keep the same field order, and version checks fill in defaults
 * for older data. Deactivate and Activate share wasPlayingOnDeactivate to pause playback and later
 * resume it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.IO;
using System.Runtime.Serialization;
using System.Windows.Forms;
using static Zalrafen.Video.ClipEngine;
using Zalrafen.Config;
using Zalrafen.Designer.Shared;
using Zalrafen.ImageProc;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Nodes.Material;
using Zalrafen.Kernel.Sys;
using IGlobalComponent = Zalrafen.Kernel.CModel.IGlobalComponent;

namespace Zalrafen.Video
{
    [CustomVerbs("Zalrafen.Designer.Wizards.MovieClipConfigCV, Zalrafen.Designer", typeof(ICustomVerbs))]
    [MetaData]
    public class MovieStream
        : TextureBase, IMovieClip, IManagedCategories, IGlobalComponent, IUriLoader, IDynamicEdit, IDynamicIcon,
          IPipeIndexDependant, IInterfaceNotification, IExposeToSolidLayer
    {
        /// <summary>
        /// Backing value for Options; assigned only through the setter, except in Deserialize,
        /// which writes it directly so loading does not mark the scene as needing a save.
        /// </summary>
        MovieClipOptions options;

        bool IMovieClip.HasOptions { get { return true; } }
        /// <summary>
        /// Assigning an equal value is a no-op; a different value is stored and, when the component
        /// sits in a VScene, flags that scene as needing a save.
        /// </summary>
        public MovieClipOptions Options
        {
            get { return options; }
            set
            {
                if (!MovieClipOptions.IsEqual(ref value, ref options))
                {
                    options = value;
                    if (Site is VScene)
                        ((VScene)Site).NeedSave = true;
                }
            }
        }

        /// <summary>
        /// Groups the base class treats as inputs; the lowercase groups a and z are instead added
        /// by ValidateComponent2 to its returned mask to report output changes.
        /// </summary>
        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.E | BGroup.Z | BGroup.PG;
            }
        }

        /// <summary>
        /// Each property's BGroup mask decides which branch of ValidateComponent2 runs when it
        /// changes. Enabled, for example, is in B only, so toggling it applies Enabled to the
        /// existing player without rebuilding the parameter set, while URL also carries A and
        /// forces a rebuild.
        /// </summary>
        public MovieStream(VSite site, string name)
            : base(site, name)
        {
            Options = MovieClipOptions.Default;

            // URL, video stream, autoplay, mipmap, hint, no-movie colour and buffer size all
            // include A, because each of them feeds the ClipPlayerPS built in ValidateComponent2.
            _URL                    = new VUri(BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.Z, this);
            _Enabled                = new VBoolean(BGroup.B, this, true);
            _VideoStream            = new VInt32(BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.Z, this, (int)StreamIndex.Default);
            _AutoPlay               = new VBoolean(BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.Z, this, true);
            _AutoMipMap             = new VBoolean(BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.Z, this, true);
            _Hint                   = new VInt32(BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.Z, this, (int)GammaAndPremul.SRGB | (int)GammaAndPremul.Premul);
            _NoMovieColor           = new VInt32(BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.Z, this, (int)NullTextureImage.Black);
            _OverrideBufferSize     = new VInt32(BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.Z, this, 0);

            _URL.Favored = true;

            _Audio                  = new VBoolean(BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.Z, this, true);
            _AudioStream            = new VInt32(BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.Z, this, (int)StreamIndex.Default);
            // AudioStream, Ordinal and Balance stay hidden because per-stream settings live in
            // AudioStreams; OnDeserialization moves these old values into a PgAudioStream for data
            // older than version 5.
            _AudioStream.Hidden     = true;
            _Ordinal                = new VInt32(BGroup.D, this, 0);
            _Ordinal.Hidden         = true;
            // Volume is in D only, so changing it just re-sends the audio stream parameters to the
            // current player.
            _Volume                 = new VSingle(BGroup.D, this, 100f);
            _Volume.Favored         = true;
            _Balance                = new VSingle(BGroup.D, this, 0);
            _Balance.Hidden         = true;

            _AudioFlags             = new VInt32(BGroup.A, this, 1/*MergeMono*/);

            _AudioStreams = new VGroupPropertyList<PgAudioStream>(this, BGroup.PG);
            _AudioStreams.Add<PgAudioStream>(null).Collapsed = false; // initial stream configuration

            _Pause                  = new VStaticMethod(BGroup.D, this, "Pause", "Pause", true);
            _Play                   = new VStaticMethod(BGroup.D, this, "Play", "Play", true);

            // Read-only state mirrors start at -1 or false, the same values ValidateComponent2
            // writes while there is no player.
            _Width                  = new VInt32(BGroup.z, this, -1);
            _Height                 = new VInt32(BGroup.z, this, -1);
            _Aspect                 = new VSingle(BGroup.z, this, -1);
            _FPS                    = new VSingle(BGroup.z, this, -1);

            _Meta                   = new VString(BGroup.a, this, "");

            _IsLoaded               = new VBoolean(BGroup.z, this, false);
            _IsPlaying              = new VBoolean(BGroup.z, this, false);
            _IsEnabled              = new VBoolean(BGroup.z, this, false);
            _Loaded                 = new VStaticEvent(BGroup.z, this, "Loaded", "State");
            _Error                  = new VStaticEvent(BGroup.z, this, "Error", "State");
            // The error code starts as Ok; while no player exists, the Z branch replaces it with
            // InternalError.
            _ErrorCode              = new VInt32(BGroup.z, this, (int)AVError.Ok);
            _MemoryMB               = new VSingle(BGroup.z, this, 0);

            // Called only after every wrapper exists, so it sees the full property set;
            // OnDeserialization calls it again once loading is complete.
            __RefreshProperties();
        }

        #region Properties (Movie)

        [SortAttribute(1)]
        [VBindable]
        [VCategory("Movie")]
        [DefaultValue(null)]
        public Uri URL
        {
            get { return _URL.Value; }
            set { _URL.SetValue(value); }
        }

        [VBindable]
        [VCategory("Movie")]
        [DefaultValue(true)]
        [SortAttribute(2)]
        public bool Enabled
        {
            get { return _Enabled.Value; }
            set { _Enabled.SetValue(value); }
        }

        [VBindable]
        [VCategory("Movie")]
        [DefaultValue(StreamIndex.Default)]
        [SortAttribute(3)]
        public StreamIndex VideoStream
        {
            get { return (StreamIndex)_VideoStream.Value; }
            set { _VideoStream.SetValue((int)value); }
        }

        [VBindable]
        [VCategory("Movie")]
        [DefaultValue(true)]
        [SortAttribute(4)]
        public bool AutoPlay
        {
            get { return _AutoPlay.Value; }
            set { _AutoPlay.SetValue(value); }
        }

        [VBindable]
        [VCategory("Movie")]
        [DefaultValue(true)]
        [SortAttribute(6)]
        public bool AutoMipMap
        {
            get { return _AutoMipMap.Value; }
            set { _AutoMipMap.SetValue(value); }
        }

        [VBindable]
        [VCategory("Movie")]
        [DefaultValue(GammaAndPremul.SRGB | GammaAndPremul.Premul)]
        [SortAttribute(7)]
        public GammaAndPremul Hint
        {
            get { return (GammaAndPremul)_Hint.Value; }
            set { _Hint.SetValue((int)value); }
        }

        [VBindable]
        [VCategory("Movie")]
        [DefaultValue(NullTextureImage.Black)]
        [SortAttribute(10)]
        public NullTextureImage NoMovieColor
        {
            get { return (NullTextureImage)_NoMovieColor.Value; }
            set { _NoMovieColor.SetValue((int)value); }
        }

        /// <summary>
        /// Entered in kilobytes; ValidateComponent2 converts it to bytes, caps it at 1 GB and
        /// clamps negative values to 0 before passing it to the player.
        /// </summary>
        [VBindable]
        [VCategory("Movie")]
        [DefaultValue(0)]
        [SortAttribute(4)]
        [Unit("kb")]
        public int OverrideBufferSize
        {
            get { return _OverrideBufferSize.Value; }
            set { _OverrideBufferSize.SetValue(value); }
        }

        #endregion

        #region Properties (_Audio)

        [VBindable]
        [VCategory("Audio")]
        [DefaultValue(true)]
        [SortAttribute(1)]
        public bool Audio
        {
            get { return _Audio.Value; }
            set { _Audio.SetValue(value); }
        }

        [VBindable]
        [VCategory("Audio")]
        [DefaultValue(StreamIndex.Default)]
        [SortAttribute(2)]
        public StreamIndex AudioStream
        {
            get { return (StreamIndex)_AudioStream.Value; }
            set { _AudioStream.SetValue((int)value); }
        }

        [VBindable]
        [VCategory("Audio")]
        [DefaultValue(0)]
        [SortAttribute(3)]
        [VProfile(MachineDeviceType.Channel)]
        public int Ordinal
        {
            get { return _Ordinal.Value; }
            set { _Ordinal.SetValue(value); }
        }

        /// <summary>
        /// Stored as 0 to 100; ValidateComponent2 divides by 100, so 50 becomes a 0.5 gain for the
        /// audio stream parameters.
        /// </summary>
        [VBindable]
        [Percentage]
        [VCategory("Audio")]
        [DefaultValue(100.0f)]
        [MinMax(0.0f, 100.0f, 1.0f)]
        [SortAttribute(4)]
        public float Volume
        {
            get { return _Volume.Value; }
            set { _Volume.SetValue(value); }
        }

        [VBindable]
        [Percentage]
        [VCategory("Audio")]
        [DefaultValue(0.0f)]
        [MinMax(-100.0f, 100.0f, 1.0f)]
        [SortAttribute(5)]
        public float Balance
        {
            get { return _Balance.Value; }
            set { _Balance.SetValue(value); }
        }

        [VBindable]
        [VCategory("Audio")]
        [DefaultValue(0)]
        [SortAttribute(6)]
        public AudioFlags AudioFlags
        {
            get { return (AudioFlags)_AudioFlags.Value; }
            set { _AudioFlags.SetValue((int)value); }
        }

        /// <summary>
        /// Read-only list of per-stream audio settings; ValidateComponent2 turns it into the audio
        /// stream mask and the per-stream parameters.
        /// </summary>
        [VBindable(VBindableSupport.None)]
        [VCategory("Audio")]
        [PropertyGroupOption(typeof(PgAudioStream))]
        [SortAttribute(7)]
        public IGroupPropertyList<PgAudioStream> AudioStreams
        {
            get { return _AudioStreams.Value; }
        }

        #endregion

        #region Methods

        [VCategory("Control")]
        [ManagedIcon("AppIcons.Misc.Control_NextSlide")]
        [SortAttribute(14)]
        void Play(object sender, EventArgs e)
        {
            if (resClipPlayer != null)
            {
                try
                {
                    if (
                      resClipPlayer != null
                      && resClipPlayer.Player != null
                      && Enabled
                    ) {
                        resClipPlayer.Player.Play(PlayMode.Forward);
                    }
                }
                catch (Exception ex) { VLog.Error(this, "Play failed", ex); }
            }
        }

        [VCategory("Control")]
        [ManagedIcon("AppIcons.Misc.Control_Pause")]
        [SortAttribute(13)]
        void Pause(object sender, EventArgs e)
        {
            // An explicit pause clears the resume flag, so a later Activate does not restart a
            // movie the user paused; Deactivate relies on this and restores the flag after calling
            // Pause.
            wasPlayingOnDeactivate = false;
            if (resClipPlayer != null)
            {
                try
                {
                    if (
                      resClipPlayer != null
                      && resClipPlayer.Player != null
                      && Enabled
                    ) {
                        resClipPlayer.Player.Play(PlayMode.Pause);
                    }
                }
                catch (Exception ex) { VLog.Error(this, "Pause failed", ex); }
            }
        }

        #endregion

        #region Properties (State)

        [VCategory("Movie")]
        [VBindable(VBindableSupport.Source)]
        [SortAttribute(1)]
        [Unit("px")]
        public int Width
        {
            get { return _Width.Value; }
        }

        [VCategory("Movie")]
        [VBindable(VBindableSupport.Source)]
        [SortAttribute(2)]
        [Unit("px")]
        public int Height
        {
            get { return _Height.Value; }
        }

        [VCategory("Movie")]
        [VBindable(VBindableSupport.Source)]
        [SortAttribute(3)]
        public float Aspect
        {
            get { return _Aspect.Value; }
        }

        [VCategory("Movie")]
        [VBindable(VBindableSupport.Source)]
        [SortAttribute(4)]
        [Unit("fps")]
        public float FPS
        {
            get { return _FPS.Value; }
        }

        [VCategory("Movie")]
        [VBindable(VBindableSupport.Source)]
        [SortAttribute(6)]
        public string Meta
        {
            get { return _Meta.Value; }
        }

        [VCategory("State")]
        [VBindable(VBindableSupport.Source)]
        [SortAttribute(2)]
        public bool IsLoaded
        {
            get { return _IsLoaded.Value; }
        }

        [VCategory("State")]
        [VBindable(VBindableSupport.Source)]
        [SortAttribute(3)]
        public bool IsEnabled
        {
            get { return _IsEnabled.Value; }
        }

        [VCategory("State")]
        [VBindable(VBindableSupport.Source)]
        [SortAttribute(4)]
        public bool IsPlaying
        {
            get { return _IsPlaying.Value; }
        }

        [VCategory("State")]
        [VBindable(VBindableSupport.Source)]
        [SortAttribute(1)]
        public AVError ErrorCode
        {
            get { return (AVError)_ErrorCode.Value; }
        }

        /// <summary>
        /// Player memory in megabytes, rounded to one decimal in ValidateComponent2; for example,
        /// 5,242,880 bytes gives 5.0.
        /// </summary>
        [VCategory("State")]
        [VBindable(VBindableSupport.Source)]
        [SortAttribute(2)]
        [Unit("MB")]
        public float MemoryMB
        {
            get { return _MemoryMB.Value; }
        }

        #endregion

        #region Properties

        VUri _URL;
        VBoolean _Enabled;
        VInt32 _VideoStream;
        VBoolean _AutoPlay;
        VBoolean _AutoMipMap;
        VInt32 _Hint, _NoMovieColor;
        VInt32 _OverrideBufferSize;

        VBoolean _Audio;
        VInt32 _AudioStream;
        VInt32 _Ordinal;
        VSingle _Volume, _Balance;
        VInt32 _AudioFlags;
        protected VGroupPropertyList<PgAudioStream> _AudioStreams;

        VStaticMethod _Play, _Pause;

        VInt32 _Width, _Height;
        VSingle _Aspect, _FPS;
        VString _Meta;
        VBoolean _IsLoaded, _IsEnabled, _IsPlaying;
        VStaticEvent _Loaded, _Error;
        VInt32 _ErrorCode;
        VSingle _MemoryMB;

        #endregion

        /// <summary>
        /// Format version read in Deserialize; OnDeserialization checks it afterwards to decide
        /// which migrations to run.
        /// </summary>
        byte version;
        protected override void Serialize(
            ISerializer serializer,
            StreamingContext context
        ) {
            // Writes version 6. Deserialize reads fields in exactly this order, so any new field
            // must be appended at the same position in both methods and gated on a higher version
            // there.
            serializer.WriteVersion(6, Zalrafen6.V6_06, "MovieStream");

            serializer.Write(_URL);
            serializer.Write(_Enabled);
            serializer.Write(_AutoPlay);
            serializer.Write(_AutoMipMap);
            serializer.Write(_Hint);
            serializer.Write(_NoMovieColor);
            serializer.Write(_OverrideBufferSize);
            serializer.Write(_Audio);
            serializer.Write(_Ordinal);
            serializer.Write(_Volume);
            serializer.Write(_Balance); //v3
            serializer.Write(_AudioStreams);
            serializer.Write(_AudioFlags);
            serializer.Write(_Play);
            serializer.Write(_Pause);

            serializer.Write(_Width);
            serializer.Write(_Height);
            serializer.Write(_FPS);
            serializer.Write(_Meta);
            serializer.Write(_IsLoaded);
            serializer.Write(_IsPlaying);
            serializer.Write(_IsEnabled);
            serializer.Write(_Loaded);
            serializer.Write(_Error);
            serializer.Write(_Aspect);
            serializer.Write(_VideoStream);
            serializer.Write(_AudioStream);
            serializer.Write(_ErrorCode);
            serializer.Write(_MemoryMB);

            // Options is written as one object after the wrappers; Deserialize reads it into the
            // field directly, bypassing the setter.
            serializer.Write((object)Options);

            base.Serialize(serializer, context);
        }

        protected override void Deserialize(
            IDeserializer deserializer,
            StreamingContext context
        ) {
            // Older data lacks fields added in later versions. Each optional field below is read
            // only when the stored version includes it, and otherwise is created with the same
            // default as the constructor.
            version = deserializer.ReadVersion(6);

            _URL = (VUri)deserializer.ReadObject();
            _Enabled = (VBoolean)deserializer.ReadObject();
            _AutoPlay = (VBoolean)deserializer.ReadObject();
            _AutoMipMap = (VBoolean)deserializer.ReadObject();

            // Hint appeared in version 2, NoMovieColor in version 4 and OverrideBufferSize in
            // version 6.
            _Hint = version >= 2 ? (VInt32)deserializer.ReadObject() : new VInt32(BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.Z, this, (int)GammaAndPremul.SRGB | (int)GammaAndPremul.Premul);
            _NoMovieColor = version >= 4 ? (VInt32)deserializer.ReadObject() : new VInt32(BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.Z, this, (int)NullTextureImage.Black);
            _OverrideBufferSize = version >= 6 ? (VInt32)deserializer.ReadObject() : new VInt32(BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.Z, this, 0);

            _Audio = (VBoolean)deserializer.ReadObject();
            _Ordinal = (VInt32)deserializer.ReadObject();
            _Volume = (VSingle)deserializer.ReadObject();
            // Balance was added in version 3; older data gets a centred balance of 0.
            _Balance = version >= 3 ? (VSingle)deserializer.ReadObject() : new VSingle(BGroup.D, this, 0);

            // From version 5, the audio stream list and audio flags are stored. Earlier data gets
            // an empty list, which OnDeserialization fills from the old single-stream fields.
            if (version >= 5)
            {
                _AudioStreams = (VGroupPropertyList<PgAudioStream>)deserializer.ReadObject();
                _AudioFlags = (VInt32)deserializer.ReadObject();
            }
            else
            {
                int stereoPairs = 0;
                var srcver = deserializer.DeserializedAssemblyVersion();
                // For example, data written by assembly 5.9 or any later 5.x gets flag value 1,
                // while 5.8 or a 4.x build gets 0.
                if (srcver.Major == 5 && srcver.Minor >= 9) stereoPairs = 1; // scenes saved by 5.9 or later merged mono streams, mimic that behavior

                this._AudioStreams = new VGroupPropertyList<PgAudioStream>(this, BGroup.PG);
                this._AudioFlags = new VInt32(BGroup.A, this, stereoPairs);
            }

            // The remaining fields are present in every version, so they are read unconditionally
            // in Serialize order.
            _Play = (VStaticMethod)deserializer.ReadObject();
            _Pause = (VStaticMethod)deserializer.ReadObject();

            _Width = (VInt32)deserializer.ReadObject();
            _Height = (VInt32)deserializer.ReadObject();
            _FPS = (VSingle)deserializer.ReadObject();
            _Meta = (VString)deserializer.ReadObject();
            _IsLoaded = (VBoolean)deserializer.ReadObject();
            _IsPlaying = (VBoolean)deserializer.ReadObject();
            _IsEnabled = (VBoolean)deserializer.ReadObject();
            _Loaded = (VStaticEvent)deserializer.ReadObject();
            _Error = (VStaticEvent)deserializer.ReadObject();
            _Aspect = (VSingle)deserializer.ReadObject();

            _VideoStream = (VInt32)deserializer.ReadObject();
            _AudioStream = (VInt32)deserializer.ReadObject();

            _ErrorCode = (VInt32)deserializer.ReadObject();
            _MemoryMB = (VSingle)deserializer.ReadObject();

            options = (MovieClipOptions)deserializer.ReadObject();

            base.Deserialize(deserializer, context);
        }

        /// <summary>
        /// Runs after Deserialize has filled every field, so the version checks here can rely on
        /// the read objects. The base call comes before refreshing properties.
        /// </summary>
        protected override void OnDeserialization(Object sender)
        {
            // Move old non-bindable properties into an audio stream:
            if (version < 5)
            {
                // Creates the single stream entry that old data implied, then moves the old stream
                // index, ordinal and balance into it.
                var pas = _AudioStreams.Add<PgAudioStream>(null);

                MoveAndHideProperty(_AudioStream, pas.Stream);
                MoveAndHideProperty(_Ordinal, pas.Ordinal);
                MoveAndHideProperty(_Balance, pas.Balance);
            }

            // Before version 4, the no-movie colour lived only in Options, so it is copied from
            // there into the new property.
            if (version < 4) _NoMovieColor.SetValue((int)options.NullTexture);

            base.OnDeserialization(sender);
            __RefreshProperties();
        }

        #region IManagedCategories Members
        /// <summary>
        /// Category order for the property view; GetSortedCats returns this array, and no category
        /// starts collapsed.
        /// </summary>
        [Localizable(false)]
        static string[] SORTED = { "Movie", "Seek", "Control", "Audio", "State" };
        [Localizable(false)]
        static string[] COLLAPSED = new String[] { };

        bool IManagedCategories.CanSort { get { return true; } }
        string[] IManagedCategories.GetSortedCats() { return SORTED; }
        string[] IManagedCategories.GetDefaultCollapsed() { return COLLAPSED; }

        #endregion

        #region Rendering

        /// <summary>
        /// Handles each dirty group in turn and returns the mask with a and z added when texture,
        /// metadata or state values change. The A branch runs first because the B, D and Z branches
        /// use the player it may have just replaced.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // Handle A and B together, since they affect the same stuff
            if ((groups & BGroup.A) > 0)
            {
                // Rebuilding the player discards any pending resume from a previous Deactivate.
                wasPlayingOnDeactivate = false;

                // Create or retrieve resource, depending on the deferred loading option
                IVideoPlayer oldPlayer = resClipPlayer != null ? resClipPlayer.Player : null;

                // Stored so that PipeIndexChanged can later tell whether the pipe index really
                // moved.
                lastPipeIndex = Site.PipeIndex;

                // Playback starts forward only when AutoPlay is on and the pipe index is
                // non-negative; a null or negative index starts the clip paused.
                bool isAutoplayAndPipset = _AutoPlay.Value && lastPipeIndex.HasValue && lastPipeIndex.Value >= 0;

                // The parameter set carries every input that defines the player. Comparing it with
                // lastPS decides whether a new resource is needed or the current player can be
                // adjusted in place.
                var ps = new MovieClipAdvanced.ClipPlayerPS(
                  GetHashCode(), // this is a workaround for the fact that VResManager shares PS based on their equality, but movies can not be shared between instances
                  _URL.Value,
                  Options.Mode,
                  Options.BufferCount,
                  true, // useHardware
                  true, // doColorCorrectHardware
                  _AutoMipMap.Value,
                  isAutoplayAndPipset ? PlayMode.Forward : PlayMode.Pause,
                  _VideoStream.Value,
                  PgAudioStream.GetAudioStreamMask(_Audio.Value, _AudioStreams.Value),
                  0,
                  0,
                  -1, -1,
                  LoopMode.Disable,
                  _Enabled.Value,
                  Options.DeInterlaceMode,
                  Options.ColorSpace,
                  Options.ColorRange,
                  Options.DisableThreading,
                  Options.DisableCompensation,
                  Options.IgnoreDuration,
                  Options.DeClick,
                  Hint,
                  NoMovieColor,
                  0f,
                  AudioFlags.HasFlag(Zalrafen.Video.AudioFlags.MergeMonoStreams),
                  (uint)Math.Max(
                    0,
                    1024 * Math.Min(
                      1024 * 1024, // limit 1GB
                      _OverrideBufferSize.Value
                    )
                  )
                );

                bool permances;
                bool commandChanged;

                // When the sets differ, the manager is given the current resource along with the
                // new parameters and returns the resource to use from now on. When they match, the
                // two out flags report what can be changed on the live player instead.
                if (!lastPS.IsResourceEqual(ps, out permances, out commandChanged))
                {
                    lastPS = ps;
                    resClipPlayer = (MovieClipAdvanced.VResClipPlayer)renderer.ResourceManager.GetResource(this, resClipPlayer, MovieClipAdvanced.ClipPlayerRG.SINGLETON, ps, device);
                }
                else
                {
                    if (resClipPlayer != null && resClipPlayer.Player != null)
                    {
                        // On this path, Enabled is only ever switched on; switching off is left to
                        // the disablePending handling in the Z branch.
                        if (permances && _Enabled.Value)
                            resClipPlayer.Player.Enabled = _Enabled.Value;

                        // Reapplies the play or pause command from isAutoplayAndPipset without
                        // recreating the player.
                        if (commandChanged)
                            resClipPlayer.Player.Play(isAutoplayAndPipset ? PlayMode.Forward : PlayMode.Pause);
                    }
                }


                // Assign.
                disablePending = !_Enabled.Value;

                IVideoPlayer newPlayer = resClipPlayer != null ? resClipPlayer.Player : null;

                // The texture value now refers to the resource, which may be null; a change marks
                // group a.
                if (_Texture.SetValue(resClipPlayer)) groups |= BGroup.a;
                // A missing player, or no resource at all, raises Error.
                if (newPlayer == null) _Error.EnqueueFire(EventArgs.Empty);

                // A different player invalidates metadata from the old one; the new empty list
                // also differs by reference from whatever the player later returns, so the Z
                // branch rebuilds Meta.
                if (oldPlayer != newPlayer)
                {
                    // Reset clip properties
                    lastMetadata = new List<Tuple<int, string, string, string>>();
                    if (_Meta.SetValue("")) groups |= BGroup.a;
                }

                // Tells the possibly new player whether the scene is active, based on the current
                // pipe index.
                UpdateSceneActive();
            }
            // Applies Enabled directly unless a disable is still waiting for the player to reach
            // its play state.
            if ((groups & BGroup.B) > 0 && resClipPlayer != null && resClipPlayer.Player != null && !disablePending)
            {
                resClipPlayer.Player.Enabled = _Enabled.Value;
            }
            // Runs on D and also after A, so a freshly created player receives the audio stream
            // parameters. Nothing is sent while Audio is off.
            if ((groups & BGroup.D) > 0 || (groups & BGroup.A) > 0)
            {
                IVideoPlayer currentplayer = resClipPlayer?.Player;
                if(currentplayer != null)
                {
                    if(_Audio.Value)
                    {
                        var mta = PgAudioStream.GetAudioStreamPara(_AudioStreams.Value, _Volume.Value / 100f);
                        currentplayer.SetAudioStreams(mta);
                    }
                }
            }

            // Copies player state into the read-only properties. Each SetValue that reports a
            // change adds z to the returned mask; with no player, every value falls back to -1,
            // false, 0 or InternalError.
            if ((groups & BGroup.Z) > 0)
            {
                IVideoPlayer currentplayer = resClipPlayer?.Player;
                // Update Meta Data
                List<Tuple<int, string, string, string>> metadata = currentplayer?.Metadata;
                // Metadata is rebuilt only when the player returns a different list instance. If
                // XML generation throws, Meta is cleared rather than the exception being
                // propagated.
                if (!ReferenceEquals(lastMetadata, metadata))
                {
                    lastMetadata = metadata;
                    if(lastMetadata == null) {
                        if(_Meta.SetValue("")) groups|=BGroup.a;
                    } else {
                        try
                        {
                            if (_Meta.SetValue(MovieClipAdvanced.GenerateXmlMetaData(lastMetadata).ToString()))
                              groups |= BGroup.a;
                        }
                        catch (Exception)
                        {
                             if (_Meta.SetValue("")) groups |= BGroup.a;
                        }
                    }
                }

                AVError error = currentplayer != null ? currentplayer.ErrorCode : AVError.InternalError;
                // The following steps run only when the code changes: a switch to FileNotFound
                // fires Error, and any non-Ok value is logged once instead of on every pass.
                if (_ErrorCode.SetValue((int)error))
                {
                    groups |= BGroup.z;
                    if (currentplayer != null && currentplayer.ErrorCode == AVError.FileNotFound)
                        _Error.EnqueueFire(EventArgs.Empty);
                    if (error != AVError.Ok)
                        VLog.Error(this, $"Movie Clip error: {error}");
                }

                // Inform the component if something changed
                if (_FPS.SetValue(currentplayer != null ? currentplayer.FrameRate : -1))
                    groups |= BGroup.z;
                if (_Width.SetValue(currentplayer != null ? currentplayer.Width : -1))
                    groups |= BGroup.z;
                if (_Height.SetValue(currentplayer != null ? currentplayer.Height : -1))
                    groups |= BGroup.z;
                if (_Aspect.SetValue(currentplayer != null ? currentplayer.PixelAspect : -1))
                    groups |= BGroup.z;
                if (_IsPlaying.SetValue(currentplayer != null ? currentplayer.IsPlaying : false))
                    groups |= BGroup.z;
                if (_IsEnabled.SetValue(currentplayer != null ? currentplayer.Enabled : false))
					groups |= BGroup.z;
                if (_IsLoaded.SetValue(currentplayer != null ? currentplayer.Loaded : false))
                    groups |= BGroup.z;
                // Bytes to megabytes rounded to one decimal: 1,572,864 bytes gives 1.5.
                if(_MemoryMB.SetValue(currentplayer != null ? (float)Math.Round(currentplayer.Memory / (1024 * 1024f), 1) : 0))
                    groups |= BGroup.z;

                if (currentplayer != null)
                {
                    // Pulled signals become Loaded and Error events; both are queued through
                    // EnqueueFire.
                    var signals = currentplayer.PullSignals();
                    if (signals.HasFlag(FFAPI.AVSignals.AVS_Loaded))
                        _Loaded.EnqueueFire(EventArgs.Empty);

                    if (signals.HasFlag(FFAPI.AVSignals.AVS_Error))
                        _Error.EnqueueFire(EventArgs.Empty);

                    // Completes the deferred disable from the A branch once the player state is at
                    // least PS_Play; Enabled is rechecked in case it was switched back on
                    // meanwhile.
                    if (disablePending)
                    {
                        var disablestate = currentplayer.State;
                        if (disablestate >= FFAPI.AVPlayerState.PS_Play)
                        {
                            if (resClipPlayer != null && resClipPlayer.Player != null && !_Enabled.Value)
                                resClipPlayer.Player.Enabled = _Enabled.Value;
                            disablePending = false;
                        }
                    }
                }
            }

            return groups;
        }

        /// <summary>
        /// Set by Deactivate when the movie was playing; cleared by Pause, by Activate and whenever
        /// the A branch rebuilds the player.
        /// </summary>
        bool wasPlayingOnDeactivate = false;
        /// <summary>
        /// Resumes playback only if the last Deactivate found the movie playing; the flag is
        /// cleared first so a second Activate does nothing.
        /// </summary>
        void IGlobalComponent.Activate(VRenderer renderer, int delay)
        {
            if (wasPlayingOnDeactivate)
            {
                wasPlayingOnDeactivate = false;
                Play(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Playing state is read before Pause because Pause clears wasPlayingOnDeactivate; storing
        /// it afterwards keeps the value for Activate.
        /// </summary>
        void IGlobalComponent.Deactivate()
        {
            var oldPlayer = resClipPlayer != null ? resClipPlayer.Player : null;
            var wasPlaying = oldPlayer != null && oldPlayer.IsPlaying;

            Pause(this, EventArgs.Empty);

            wasPlayingOnDeactivate = wasPlaying;
        }

        void IGlobalComponent.DeviceReset(VRenderer renderer)
        {
        }

        void IGlobalComponent.DeviceCreated(VRenderer renderer)
        {
        }

        public void SceneHierarchyModified()
        {
        }

        /// <summary>
        /// In the optimization context, the URL wrapper is handed to VModule; otherwise it returns
        /// the single URL, or null when there is none to serialize.
        /// </summary>
        Uri[] IUriLoader.GetURIs(UriManager uriManager, Object context)
        {
            if (context == VModule.OptimizationContext)
                return VModule.OptimizeUriLoader(
                  _URL
                );

            if (_URL == null || !_URL.ShouldSerializeUri()) return null;
            return new Uri[] { _URL.Value };
        }

        /// <summary>
        /// In test mode, nothing changes, and the call reports false only when the URL is bound.
        /// Otherwise it assigns the new URI and invalidates the URL's groups, which include A, so
        /// the next validation loads it.
        /// </summary>
        public bool SetNewUri(Uri newUri, Uri oldUri, bool test)
        {
            if (!test)
            {
                _URL.SetValue(newUri);
                Invalidate(_URL.BGroup);
            }
            else if (_URL.IsBound) return false;
            return true;
        }

        #endregion

        #region Resources
        /// <summary>
        /// Player resource from the resource manager; null until the first A validation, and
        /// possibly null afterwards if no resource was returned.
        /// </summary>
        MovieClipAdvanced.VResClipPlayer resClipPlayer;
        List<Tuple<int, string, string, string>> lastMetadata;
        /// <summary>
        /// Pipe index seen during the last A validation; null until then, so the first
        /// PipeIndexChanged with any value invalidates A.
        /// </summary>
        int? lastPipeIndex = null;
        #endregion

        #region IPipeIndependent Members

        /// <summary>
        /// A changed pipe index invalidates A so that autoplay is re-evaluated against the new
        /// index, and updates scene activity on the existing player right away.
        /// </summary>
        public void PipeIndexChanged(int? newPipeIndex)
        {
            if (newPipeIndex != lastPipeIndex)
            {
                Invalidate(BGroup.A);
                UpdateSceneActive();
            }
        }


        /// <summary>
        /// The scene counts as active only when the site's pipe index has a value of at least 0.
        /// </summary>
        void UpdateSceneActive()
        {
            if (resClipPlayer != null)
            {
                IVideoPlayer player = resClipPlayer.Player;
                if (player != null)
                    resClipPlayer.Player.SetSceneActive(Site.PipeIndex.HasValue && Site.PipeIndex.Value >= 0);
            }
        }

        #endregion

        bool disablePending = false;
        /// <summary>
        /// Parameter set from the last A validation that replaced the resource; compared against
        /// each newly built set.
        /// </summary>
        MovieClipAdvanced.ClipPlayerPS lastPS;

        #region IInterfaceNotification Members

        void IInterfaceNotification.Connecting(IInterfaceMember interfaceMember, IMember peer) { }

        void IInterfaceNotification.Connected(IInterfaceMember interfaceMember, IMember peer) { }

        void IInterfaceNotification.Disconnecting(IInterfaceMember interfaceMember, IMember peer) { }

        void IInterfaceNotification.Disconnected(IInterfaceMember interfaceMember, IMember peer) { }

        #endregion
		#region IDynamicIcon Members

		/// <summary>
		/// Always returns the class icon for MovieStream, whatever the component's state.
		/// </summary>
		public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			return classIconProvider.GetClassIcon(typeof(MovieStream));
		}

		#endregion

		#region IDynamicEdit Members

		/// <summary>
		/// URL is the member opened by default for editing.
		/// </summary>
		public IMember DefaultEditMember
		{
			get { return _URL; }
		}

		#endregion

        #region IExposeToSolidLayer

        /// <summary>
        /// Only the URL and the Play and Pause methods are exposed to the solid layer.
        /// </summary>
        public void ExposeToSolidLayer()
        {
            _URL.Expose(null);
            _Play.Expose(null);
            _Pause.Expose(null);
        }

        #endregion

    }
}
