/*
 * Defines a time-based movie node and an audio-stream property group. QuicktimeMovie holds a file
 * URI, loop flag, rate, start, end and current times, audio output settings, playback speed and a
 * graph controller. Play, Pause and Continue route to PlayFrom and PauseAt, and the graph-side
 * Scrub routes to PauseAt. When an interface connection changes, ValidateControllerProperty
 * detaches the previous controller and attaches the current one. PgAudioStream describes one audio
 * stream per list entry, and its static helpers turn such a list into a stream bitmask and into
 * per-stream mixing parameters bound to a machine audio output.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Linq;
using System.Runtime.Serialization;
using Zalrafen.Config;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Tools;

namespace Zalrafen.Video
{
    [MetaData]
    public class QuicktimeMovie : QuicktimeBase, IDynamicIcon, IUriLoader, IGraphControl, IInterfaceNotification, IManagedCategories
    {
        #region Members

        /// <summary>
        /// Invokable command wrappers for the Movie Control methods below. If deserialization
        /// leaves Prepare or ShowPoster null, OnDeserialization recreates them.
        /// </summary>
        private VStaticMethod _Play;
        private VStaticMethod _Pause;
        private VStaticMethod _Continue;
        private VStaticMethod _Prepare;
        private VStaticMethod _ShowPoster;
        private VUri _File;
        private VBoolean _Loop;
        protected VSingle _Rate;
        protected VSingle _StartTime;
        protected VSingle _EndTime;
        protected VSingle _CurrentTime;
        private VInt32 _AudioDevice;
        protected VSingle _Volume;
        protected VSingle _Balance;
        /// <summary>
        /// Holds the controller requested through the Control property; the separate controller
        /// field further down records which controller is actually attached.
        /// </summary>
        private VController<IGraphController> _Control;
        protected VBoolean _UseAudioClock;
        protected VSingle _Speed;

        #endregion

        #region Platform

        /// <summary>
        /// Widens the base's empty input set to groups A, B, C and Z, as QuicktimeAnimation does.
        /// </summary>
        protected override BGroup InputGroups
        {
            get { return BGroup.A | BGroup.B | BGroup.C | BGroup.Z; }
        }

        protected override BGroup VisualBGroup
        {
            get { return BGroup.B; }
        }

        #endregion

        #region Con-/Destructors

        public QuicktimeMovie(VSite site, string name)
            : base(site, name)
        {
        }

        #endregion

        #region Methods

        [VCategory("Movie Control")]
        private void Play(object sender, EventArgs e)
        {
            // Passes 0, whereas Continue passes NaN to PlayFrom, so the two commands differ only
            // in this argument.
            PlayFrom(0f);
        }

        [VCategory("Movie Control")]
        private void Pause(object sender, EventArgs e)
        {
            // Passes NaN instead of a position, unlike Scrub, which calls PauseAt with an explicit
            // offset.
            PauseAt(float.NaN);
        }

        [VCategory("Movie Control")]
        private void Continue(object sender, EventArgs e)
        {
            PlayFrom(float.NaN);
        }

        [VCategory("Movie Control")]
        private void Prepare(object sender, EventArgs e)
        {
        }

        [VCategory("Movie Control")]
        private void ShowPoster(object sender, EventArgs e)
        {
        }

        private void PlayFrom(float from)
        {
        }

        private void PauseAt(float position)
        {
        }

        #endregion

        #region Serialization

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Version 3 follows the base data, and the seventeen fields after it must be read back
            // in exactly this order.
            serializer.WriteVersion(3);

            serializer.Write(_File);
            serializer.Write(_Play);
            serializer.Write(_Pause);
            serializer.Write(_Continue);
            serializer.Write(_AudioDevice);
            serializer.Write(_Volume);
            serializer.Write(_Balance);
            serializer.Write(_Loop);
            serializer.Write(_Rate);
            serializer.Write(_StartTime);
            serializer.Write(_EndTime);
            serializer.Write(_CurrentTime);
            serializer.Write(_Control);
            serializer.Write(_Prepare);
            serializer.Write(_ShowPoster);
            serializer.Write(_UseAudioClock);
            serializer.Write(_Speed);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            // Reads mirror Serialize one for one. Several neighbours share a type, such as Volume
            // and Balance, and Rate through CurrentTime, which are all VSingle. Reordering those
            // would not throw but would swap their values.
            deserializer.ReadVersion(3);

            _File = (VUri) deserializer.ReadObject();
            _Play = (VStaticMethod) deserializer.ReadObject();
            _Pause = (VStaticMethod) deserializer.ReadObject();
            _Continue = (VStaticMethod) deserializer.ReadObject();
            _AudioDevice = (VInt32) deserializer.ReadObject();
            _Volume = (VSingle) deserializer.ReadObject();
            _Balance = (VSingle) deserializer.ReadObject();
            _Loop = (VBoolean) deserializer.ReadObject();
            _Rate = (VSingle) deserializer.ReadObject();
            _StartTime = (VSingle) deserializer.ReadObject();
            _EndTime = (VSingle) deserializer.ReadObject();
            _CurrentTime = (VSingle) deserializer.ReadObject();
            _Control = (VController<IGraphController>) deserializer.ReadObject();
            _Prepare = (VStaticMethod) deserializer.ReadObject();
            _ShowPoster = (VStaticMethod) deserializer.ReadObject();
            _UseAudioClock = (VBoolean)deserializer.ReadObject();
            _Speed = (VSingle)deserializer.ReadObject();
        }

        protected override void OnDeserialization(object sender)
        {
            // If the stream yielded null for either command, a new command in group Z is created.
            // This happens before the base handler runs.
            if (_Prepare == null)
            {
                _Prepare = new VStaticMethod(BGroup.Z, this, "Prepare", "Prepare");
            }

            if (_ShowPoster == null)
            {
                _ShowPoster = new VStaticMethod(BGroup.Z, this, "ShowPoster", "ShowPoster");
            }

            base.OnDeserialization(sender);

            // This runs after base handling, so the a, c and z setting is the last group
            // assignment the texture receives here.
            _Texture.SetBGroup(BGroup.a | BGroup.c | BGroup.z);
        }

        #endregion

        #region Movie

        [VBindable]
        [VCategory("Movie")]
        [DefaultValue(null)]
        [Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof (UITypeEditor))]
        [DataPool(DataPoolEx.Movies, DataPoolFlags.CheckForExistance)]
        [Sort(1)]
        public Uri File
        {
            get { return _File.Value; }
            set { _File.SetValue(value); }
        }

        [VBindable]
        [VCategory("Movie")]
        [DefaultValue(false)]
        [Sort(2)]
        public bool Loop
        {
            get { return _Loop.Value; }
            set { _Loop.SetValue(value); }
        }

        /// <summary>
        /// Hidden from the property browser but still stored and serialized. Its range is -100 to
        /// 200 percent, with a default of 100.
        /// </summary>
        [VCategory("Movie")]
        [Sort(3)]
        [DefaultValue(100f)]
        [MinMax(-100f, 200f, 1f, DisplayMode = MinMaxDisplayMode.Line)]
        [Percentage]
        [Browsable(false)]
        public float Rate
        {
            get { return _Rate.Value; }
            set { _Rate.SetValue(value); }
        }

        /// <summary>
        /// Start, end and current time are read-only bindable sources, and nothing in this class
        /// writes them outside Deserialize.
        /// </summary>
        [VCategory("Movie")]
        [VBindable(VBindableSupport.Source)]
        [Sort(10)]
        public float StartTime
        {
            get { return _StartTime.Value; }
        }

        [VCategory("Movie")]
        [VBindable(VBindableSupport.Source)]
        [Sort(11)]
        public float EndTime
        {
            get { return _EndTime.Value; }
        }

        [VCategory("Movie")]
        [VBindable(VBindableSupport.Source)]
        [Sort(12)]
        public float CurrentTime
        {
            get { return _CurrentTime.Value; }
        }

        #endregion

        #region Audio

        /// <summary>
        /// Index of the audio output device; MinMax(0) keeps editors to non-negative values.
        /// </summary>
        [VCategory("Audio")]
        [DefaultValue(0)]
        [MinMax(0)]
        [VProfile(MachineDeviceType.WaveOut)]
        public int AudioDevice
        {
            get { return _AudioDevice.Value; }
            set { _AudioDevice.SetValue(value); }
        }

        [VCategory("Audio")]
        [Sort(1)]
        [DefaultValue(100f)]
        [MinMax(0f, 100f, 1f, DisplayMode = MinMaxDisplayMode.Bar)]
        [Percentage]
        public float Volume
        {
            get { return _Volume.Value; }
            set { _Volume.SetValue(value); }
        }

        [VCategory("Audio")]
        [Sort(2)]
        [DefaultValue(0f)]
        [MinMax(-100f, 100f, 1f, DisplayMode = MinMaxDisplayMode.Line)]
        [Percentage]
        public float Balance
        {
            get { return _Balance.Value; }
            set { _Balance.SetValue(value); }
        }

        #endregion

        #region Platform

        Image IDynamicIcon.GetImage(IClassIconProvider classIconProvider, Zalrafen.Kernel.Gfx.VRenderer renderer)
        {
            return classIconProvider.GetClassIcon(GetType());
        }

        #endregion

        #region IUriLoader

        Uri[] IUriLoader.GetURIs(UriManager uriManager, object context)
        {
            // Returns null rather than an empty array when there is no file or it reports nothing
            // to serialize; otherwise it returns a one-element array.
            if ((_File == null) || !_File.ShouldSerializeUri())
                return null;

            return new[] {_File.Value};
        }

        public bool SetNewUri(Uri newUri, Uri oldUri, bool test)
        {
            return false;
        }

        #endregion

        #region IGraphControl

        IWaveForm IGraphControl.GetWaveForm()
        {
            return null;
        }

        float? IGraphControl.Duration
        {
            // Derived as end minus start; for example, a start of 2.5 and an end of 12.5 give 10.
            // The float converts implicitly, so this never yields a null duration.
            get { return _EndTime.Value - _StartTime.Value; }
        }

        string IGraphControl.DisplayName
        {
            // Null when no file is set; otherwise the full URI string, not the local path used in
            // the tool tip.
            get { return _File.Value == null ? null : _File.Value.ToString(); }
        }

        public GraphType GraphType
        {
            get { return GraphType.Movie; }
        }

        public void Scrub(float offset, bool withAudio)
        {
            // Scrubbing maps to PauseAt at the requested offset.
            PauseAt(offset);
        }

        #region IGraphControl Members

        [VCategory("Movie")]
        [VBindable(Substitutable = true)]
        [Sort(4, 0)]
        public IGraphController Control
        {
            get
            {
                return _Control.Value;
            }
            set
            {
                // SetValue is called only when the reference changes, so assigning the same
                // controller again does nothing.
                if(value != _Control.Value)
                {
                    _Control.SetValue(value);
                    
                }
            }
        }

        [VCategory("Movie")]
        [VBindable]
        [DefaultValue(false)]
        [Sort(5)]
        public bool UseAudioClock
        {
            get
            {
                return _UseAudioClock.Value;
            }
            set
            {
                _UseAudioClock.SetValue(value);
            }
        }

        #endregion

        #region Speed

        [VCategory("Movie Control")]
        [VBindable]
        [DefaultValue(100f)]
        [MinMax(-100f, 300f, .1f)]
        [Percentage]
        public float Speed
        {
            get
            {
                return _Speed.Value;
            }
            set
            {
                _Speed.SetValue(value);
            }
        }

        #endregion

        void IGraphControl.Animate(float offset)
        {
        }

        void IGraphControl.Pause()
        {
        }

        /// <summary>
        /// The controller currently attached to this graph. It can differ from the requested
        /// _Control value until ValidateControllerProperty runs.
        /// </summary>
        IGraphController controller;

        /// <summary> call after the control property has changed
        /// </summary>
        public void ValidateControllerProperty()
        {
            // If the controller is unchanged, nothing happens. Otherwise the old controller is
            // released first, by clearing its ControlledGraph and pausing. Only then is the new
            // one given this graph, so the old controller stops referring here before the new one
            // starts.
            var _newController = _Control.Value;
            if (controller != _newController)
            {
                if (controller != null)
                {
                    controller.ControlledGraph = null;
                    Pause(this, EventArgs.Empty);
                }

                controller = _newController;
                if (controller != null)
                {
                    controller.ControlledGraph = this;
                }
            }
        }

        void IInterfaceNotification.Connecting(IInterfaceMember interfaceMember, IMember peer)
        {
        }

        /// <summary>
        /// Both connect and disconnect re-run the controller check, so binding or unbinding Control
        /// updates which controller holds ControlledGraph.
        /// </summary>
        void IInterfaceNotification.Connected(IInterfaceMember interfaceMember, IMember peer)
        {
            (this as IGraphControl).ValidateControllerProperty();
        }

        void IInterfaceNotification.Disconnecting(IInterfaceMember interfaceMember, IMember peer)
        {
        }

        void IInterfaceNotification.Disconnected(IInterfaceMember interfaceMember, IMember peer)
        {
            (this as IGraphControl).ValidateControllerProperty();
        }


        #endregion

        #region IToolTip

        public override string GetToolTip()
        {
            if (_File.Value != null)
                return _File.Value.LocalPath;

            return base.GetToolTip();
        }

        #endregion


        #region IManagedCategories Members

        [Localizable(false)]
        private static string[] SORTED = new[]
                                             {
                                                 "Movie",
                                                 "Audio",
                                                 "Movie Control"
                                             };

        public bool CanSort
        {
            get { return true; }
        }

        public string[] GetSortedCats()
        {
            return SORTED;
        }

        public string[] GetDefaultCollapsed()
        {
            // CanSort is true, but no categories are named as collapsed by default.
            return null;
        }

        #endregion
    }

    #region AudioStream

    [MetaData]
    public partial class PgAudioStream : PropertyGroup, IDynamicIcon
    {
        /// <summary>
        /// The editor bounds this to 0 through 16 as a StreamIndex. GetAudioStreamMask treats any
        /// negative value as a separate case.
        /// </summary>
        [OrdinaryProperty(null, BGroup = BGroup.A, Sort = 10, Min = 0, Max = 16, Default = StreamIndex.Default, PropertyType = typeof(StreamIndex))]
        internal VInt32 Stream;

        [OrdinaryProperty(null, BGroup = BGroup.D, Sort = 11, Default = SourceAudioChannel.Downmix, PropertyType = typeof(SourceAudioChannel))]
        internal VInt32 Channel;

        [OrdinaryProperty(null, BGroup = BGroup.D, Sort = 12, Default = VideoPipe.AudioMatrixFlags.None, PropertyType = typeof(VideoPipe.AudioMatrixFlags))]
        internal VInt32 Flags;

        [VProfile(MachineDeviceType.WaveOut)]
        [OrdinaryProperty(null, BGroup = BGroup.D, Sort = 20, Min = 0, Max = 7, Default = 0)]
        internal VInt32 Ordinal;

        /// <summary>
        /// Gain is in dB from -100 to 30 and is converted to a linear factor in GetAudioStreamPara.
        /// Balance runs from -100 to 100 and is divided by 100 there, giving -1 to 1.
        /// </summary>
        [OrdinaryProperty(null, BGroup = BGroup.D, Sort = 30, Min = -100f, Max = 30f, Default = 0f, Unit = "dB")]
        internal VSingle Gain;

        [OrdinaryProperty(null, BGroup = BGroup.D, Sort = 31, Min = -100f, Max = 100f, Default = 0f, DisplayMode = MinMaxDisplayMode.Line)]
        internal VSingle Balance;

        public PgAudioStream(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        public override string StaticName
        {
            get { return DN; }
        }

        public override string DisplayName
        {
            get { return DN; }
        }

        public override string IconTag
        {
            // Enum.GetName returns null when the stored value matches no named StreamIndex member.
            get { return Enum.GetName(typeof(StreamIndex), (StreamIndex)Stream.Value); }
        }

        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            // Marks the incoming groups invalid on the owning component before base validation
            // runs with the same groups.
            Component.invalidGroups |= groups;
            base.Validate(renderer, device, ref groups);
        }

        internal static uint GetAudioStreamMask(bool enabled, IGroupPropertyList<PgAudioStream> pgList)
        {
            // Disabled yields 0 regardless of the list. Each stream from 0 to 31 sets bit 1
            // shifted by its index, any negative stream sets the top bit, and indices of 32 or
            // more add nothing. For example, streams 2 and 5 give 0x24, and streams 1 and -1 give
            // 0x80000002.
            if (!enabled)
                return 0;

            uint result = 0;

            foreach (var value in pgList.Items)
            {
                var v = value.Stream.Value;
                if (v < 0)
                    result |= 0x80000000;
                else if (v < 32)
                    result |= 1u << v;
            }

            return result;
        }

        internal static ClipEngine.FFAPI.AudioStreamPara[] GetAudioStreamPara(IGroupPropertyList<PgAudioStream> pgList, float volume)
        {
            // An empty list returns null, and so does a missing or negative pipe index. The pipe
            // is taken from the first entry's component, so every entry uses that pipe.
            if (pgList.Count == 0)
                return null;

            var pipe = pgList.Items.First().Component.Site.PipeIndex;
            if (!pipe.HasValue || pipe.Value < 0)
                return null;

            // The master volume is clamped to the range 0 to 4 before scaling; for example, 6
            // becomes 4.
            volume = volume.Clamp(0, 4);

            var list = new List<ClipEngine.FFAPI.AudioStreamPara>(pgList.Count);

            foreach (var pg in pgList.Items)
            {
                // The ordinal is clipped to 0 through 7 before the local machine is asked for the
                // matching audio-out pair.
                int pair = MachineManager.LocalInternal[pipe].GetAudioOut(VMath.ClipToBounds(pg.Ordinal.Value, 0, 7));
                // The per-stream level is the master volume times the gain converted from dB, and
                // a balance of 50 becomes 0.5. Both feed CalcAudioMatrix, together with the
                // stream's flags, to produce the four mixing values.
                float v = volume * VideoPipe.DecibelToLinear(pg.Gain.Value);
                float b = pg.Balance.Value/100;
                float v00, v01, v10, v11;

                VideoPipe.CalcAudioMatrix(v, b, (VideoPipe.AudioMatrixFlags)pg.Flags.Value, out v00, out v01, out v10, out v11);
                
                // Entries whose ordinal maps to a negative pair are skipped. The result can
                // therefore be shorter than the list, or even empty, but it is not null once this
                // point is reached.
                if(pair >= 0) 
                    list.Add(new ClipEngine.FFAPI.AudioStreamPara { Stream = pg.Stream.Value, Channel = pg.Channel.Value, Pair = pair, V00 = v00, V01 = v01, V10 = v10, V11 = v11 });
            }

            return list.ToArray();
        }

        public Image GetImage(IClassIconProvider classIconProvider, Zalrafen.Kernel.Gfx.VRenderer renderer)
        {
            // Returns the class icon for the runtime type, so a subclass would get its own icon.
            return classIconProvider.GetClassIcon(GetType());
        }
    }
    #endregion
}
