/*
 * Wraps a video player as a texture component. ValidateComponent2 turns the file, playback, seek,
 * audio and control properties into a ClipPlayerPS parameter set whenever group A is invalidated,
 * and the resource manager hands that set to ClipPlayerRG. ClipPlayerRG creates or reuses an
 * IVideoPlayer, loads the file and wraps the player in a VResClipPlayer that exposes its texture.
 * Later validations of groups B to E push enable, scrub, loop and audio changes straight to the
 * existing player, and group Z polls the player's state, metadata, errors and signals into the
 * read-only outputs. A timeline controller attached through Control takes over playback, and
 * Serialize and Deserialize must keep the same field order.
 */
namespace Zalrafen.Video {
	using System;
	using System.Collections.Generic;
	using System.Text;
	using System.ComponentModel;
	using System.Xml.Linq;

	using Zalrafen.Kernel;
	using Zalrafen.Kernel.IO;
	using Zalrafen.Kernel.CModel;
	using Zalrafen.Kernel.Gfx;
	using Zalrafen.Kernel.Sys;
	using IGlobalComponent = Zalrafen.Kernel.CModel.IGlobalComponent;
	using System.Runtime.Serialization;
	using Zalrafen.Kernel.Input;
	using static Zalrafen.Kernel.Tools.PerfMon;
	using static ClipEngine;
	using static ClipEngine.FFAPI;
	using Zalrafen.Kernel.Animation;
	using Zalrafen.ImageProc;
	using Zalrafen.Kernel.Engine;
	using Zalrafen.Kernel.Nodes.Material;
	using Zalrafen.Config;
	using Zalrafen.Designer.Shared;
	using System.Drawing.Design;

	[CustomVerbs("Zalrafen.Designer.Wizards.MovieClipConfigCV, Zalrafen.Designer", typeof(ICustomVerbs))]
	[MetaData]
	public class MovieClipAdvanced : TextureBase, IMovieClip, IManagedCategories, IValueGenerator, IGlobalComponent, IUriLoader, IPipeIndexDependant, IGraphControl, IInterfaceNotification, IDynamicEdit, IDynamicIcon, IExposeToSolidLayer {
		/// <summary>
		/// Choices for OverrideFramerate; ValidateComponent2 maps each member to a rate in frames
		/// per second, with Off mapped to 0 and the two output-based members read from the cluster
		/// clock. The DisplayName attributes supply the labels for the fixed rates.
		/// </summary>
		public enum OverrideFramerateEnum {
			Off,
			OutputFramerate,
			HalfOutputFramerate,

			[Zalrafen.Kernel.CModel.DisplayName("23.98")]
			_23_98,
			[Zalrafen.Kernel.CModel.DisplayName("24")]
			_24,
			[Zalrafen.Kernel.CModel.DisplayName("25")]
			_25,
			[Zalrafen.Kernel.CModel.DisplayName("29.97")]
			_29_97,
			[Zalrafen.Kernel.CModel.DisplayName("30")]
			_30,
			[Zalrafen.Kernel.CModel.DisplayName("50")]
			_50,

			[Zalrafen.Kernel.CModel.DisplayName("59.94")]
			_59_94,
			[Zalrafen.Kernel.CModel.DisplayName("60")]
			_60,
		}

		/// <summary>
		/// Decoder and buffering settings held as one value; ValidateComponent2 copies its mode,
		/// buffer count, deinterlace, colour and flag fields into the parameter set, and Serialize
		/// and Deserialize handle it as one object.
		/// </summary>
		MovieClipOptions options;
		bool IMovieClip.HasOptions { get { return true; } }
		/// <summary>
		/// Only a real change to the options marks the scene as needing to be saved.
		/// </summary>
		public MovieClipOptions Options { get { return options; } set { if (!MovieClipOptions.IsEqual(ref value, ref options)) { options = value; if (Site is VScene) ((VScene)Site).NeedSave = true; } } }
		/// <summary>
		/// The groups this component validates; ValidateComponent2 handles each of these uppercase
		/// groups, while the lowercase groups a and z are only raised by that method as output.
		/// </summary>
		protected override BGroup InputGroups { get { return BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.E | BGroup.Z | BGroup.PG; } }

		/// <summary>
		/// _File belongs to groups A, B, C, D and Z, so a new file runs every input branch of
		/// ValidateComponent2, including the reload in A.
		/// </summary>
		VUri _File;

		/// <summary>
		/// Input properties; the group each one is created with decides which branch of
		/// ValidateComponent2 reacts when it changes.
		/// </summary>
		VBoolean _Enabled;
		VInt32 _VideoStream;
		VBoolean _AutoPlay;
		VBoolean _Async;
		VBoolean _AutoMipMap;
		VInt32 _Hint;
		VInt32 _OverrideFramerate;
		VInt32 _NoMovieColor;

		/// <summary>
		/// The seek settings live in group C only, so changing them runs the scrub branch without
		/// rebuilding the parameter set.
		/// </summary>
		VBoolean _Scrub;
		VSingle _SeekTo;
		VInt32 _AfterSeek;
		VStaticMethod _Seek;

		/// <summary>
		/// Top-level audio settings; since stored version 12 the per-stream values live in
		/// _AudioStreams, and the constructor hides _AudioStream, _Ordinal and _Balance.
		/// </summary>
		VBoolean _Audio;
		VInt32 _AudioStream;
		VInt32 _Ordinal;
		VSingle _Volume;
		VSingle _Balance;
		VInt32 _AudioFlags;
		/// <summary>
		/// Per-stream audio entries; PgAudioStream turns them into the stream mask used for loading
		/// and into the parameters passed to SetAudioStreams.
		/// </summary>
		protected VGroupPropertyList<PgAudioStream> _AudioStreams;

		/// <summary>
		/// _Control holds the bound controller, while controller holds the one actually linked;
		/// ValidateControllerProperty compares the two to detect a change and moves the link.
		/// </summary>
		VController<IGraphController> _Control;
		IGraphController controller;
		VBoolean _Loop;
		VSingle _ControlBegin;
		VSingle _ControlLoopBegin;
		VSingle _ControlLoopEnd;
		VSingle _ControlEnd;

		VStaticMethod _Play;
		VStaticMethod _Pause;
		VStaticMethod _Restart;
		VBoolean _Reverse;

		/// <summary>
		/// Output properties, written only by the Z branch of ValidateComponent2; -1, false or an
		/// empty string stand for no player.
		/// </summary>
		VInt32 _Width;
		VInt32 _Height;
		VSingle _Aspect;
		VSingle _FPS;
		VSingle _Duration;
		VString _Meta;

		VSingle _Position;

		VBoolean _IsLoaded;
		VBoolean _IsEnabled;
		VBoolean _IsPlaying;

		/// <summary>
		/// Events queued from the player's signals and from the error checks in ValidateComponent2.
		/// </summary>
		VStaticEvent _Loaded;
		VStaticEvent _Seeked;
		VStaticEvent _Looped;
		VStaticEvent _Completed;
		VStaticEvent _Error;
		VInt32 _ErrorCode;
		VSingle _MemoryMB;


		/// <summary>
		/// Stored serialization version read by Deserialize, kept so OnDeserialization can migrate
		/// data saved before versions 11 and 12.
		/// </summary>
		byte version;

		/// <summary>
		/// Creates every property with its default value and group; Deserialize assigns the stored
		/// objects to the same fields, so these defaults shape only newly created components.
		/// </summary>
		public MovieClipAdvanced(VSite site, string name) : base(site, name) {
			Options = MovieClipOptions.Default;

			_File = new VUri(BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.Z, this);

			_Enabled = new VBoolean(BGroup.A | BGroup.B, this, true);
			_VideoStream = new VInt32(BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.Z, this, -1);
			_AutoPlay = new VBoolean(BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.Z, this, true);
			_Async = new VBoolean(BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.Z, this, false);
			_AutoMipMap = new VBoolean(BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.Z, this, true);
			// Enum settings are stored as VInt32 and cast back in the property getters, so the
			// enums' numeric values become part of the stored data.
			_Hint = new VInt32(BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.Z, this, (int)(GammaAndPremul.Premul | GammaAndPremul.LinearGamma));
			_OverrideFramerate = new VInt32(BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.Z, this, (int)OverrideFramerateEnum.Off);
			_NoMovieColor = new VInt32(BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.Z, this, (int)NullTextureImage.Black);

			_File.Favored = true;

			_Scrub = new VBoolean(BGroup.C, this, false);
			_SeekTo = new VSingle(BGroup.C, this, 0);
			_AfterSeek = new VInt32(BGroup.C, this, 3);
			_SeekTo.Favored = true;
			_Seek = new VStaticMethod(BGroup.C, this, "Seek", "Seek", true);

			_Audio = new VBoolean(BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.Z, this, true);
			_AudioStream = new VInt32(BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.Z, this, (int)StreamIndex.Default);
			_AudioStream.Hidden = true;
			_Ordinal = new VInt32(BGroup.D, this, 0);
			_Ordinal.Hidden = true;
			_Volume = new VSingle(BGroup.D, this, 100);
			_Volume.Favored = true;
			_Balance = new VSingle(BGroup.D, this, 0);
			_Balance.Hidden = true;
			_AudioFlags = new VInt32(BGroup.A, this, 1);

			// A new component starts with one audio stream entry, shown expanded; data saved
			// before version 12 gets its entry in OnDeserialization instead.
			_AudioStreams = new VGroupPropertyList<PgAudioStream>(this, BGroup.PG);
			var st = _AudioStreams.Add<PgAudioStream>(null);
			st.Collapsed = false;

			// No controller at first, so the clip plays on its own until one is bound.
			_Control = new VController<IGraphController>(BGroup.E, this, null);
			_Loop = new VBoolean(BGroup.D, this, false);
			_ControlBegin = new VSingle(BGroup.D, this, 0.0f);
			_ControlLoopBegin = new VSingle(BGroup.D, this, 0.0f);
			_ControlLoopEnd = new VSingle(BGroup.D, this, float.MaxValue);
			_ControlEnd = new VSingle(BGroup.D, this, float.MaxValue);

			_Restart = new VStaticMethod(BGroup.D, this, "Restart", "Restart", true);
			_Pause = new VStaticMethod(BGroup.D, this, "Pause", "Pause", true);
			_Play = new VStaticMethod(BGroup.D, this, "Play", "Play", true);
			_Reverse = new VBoolean(BGroup.D, this, false);
			// The outputs start at -1 or false until the Z branch copies real values from a
			// player.
			_Width = new VInt32(BGroup.a, this, -1);
			_Height = new VInt32(BGroup.a, this, -1);
			_Aspect = new VSingle(BGroup.a, this, -1.0f);
			_FPS = new VSingle(BGroup.a, this, -1.0f);
			_Duration = new VSingle(BGroup.a, this, -1.0f);
			_Meta = new VString(BGroup.a, this, "");
			_Position = new VSingle(BGroup.z, this, -1.0f);
			_IsLoaded = new VBoolean(BGroup.a, this, false);
			_IsPlaying = new VBoolean(BGroup.a, this, false);
			_IsEnabled = new VBoolean(BGroup.a, this, false);
			_Loaded = new VStaticEvent(BGroup.a, this, "Loaded", "State");
			_Seeked = new VStaticEvent(BGroup.a, this, "Seeked", "State");
			_Looped = new VStaticEvent(BGroup.a, this, "Looped", "State");
			_Completed = new VStaticEvent(BGroup.a, this, "Completed", "State");
			_Error = new VStaticEvent(BGroup.a, this, "Error", "State");
			_ErrorCode = new VInt32(BGroup.a, this, (int)AVError.Ok);
			_MemoryMB = new VSingle(BGroup.z, this, 0.0f);

			__RefreshProperties();
		}


		/// <summary>
		/// A new File takes effect at the next validation of group A, where a new parameter set is
		/// built and compared with the last one.
		/// </summary>
		[DefaultValue ((string)null)]
		[VBindable, SortAttribute (1, 0), VCategory ("Movie")]
		[DataPool (DataPoolEx.Movies | DataPoolEx.ZalrafenMovies, DataPoolFlags.FixedRoot | DataPoolFlags.RelativePath)]
		[Editor ("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof (UITypeEditor))]
		public Uri File { get { return _File.Value; } set { _File.SetValue (value); } }

		[VBindable, VCategory ("Movie"), DefaultValue (true), SortAttribute (2, 0)]
		public bool Enabled { get { return _Enabled.Value; } set { _Enabled.SetValue (value); } }

		[VBindable, VCategory ("Movie"), DefaultValue (StreamIndex.Default), SortAttribute (3, 0)]
		public StreamIndex VideoStream { get { return (StreamIndex)_VideoStream.Value; } set { _VideoStream.SetValue((int)value); } }

		[VBindable, VCategory ("Movie"), DefaultValue (true), SortAttribute (4, 0)]
		public bool AutoPlay { get { return _AutoPlay.Value; } set { _AutoPlay.SetValue(value); } }

		[VBindable, VCategory ("Movie"), DefaultValue (false), SortAttribute (5, 0)]
		public bool Async { get { return _Async.Value; } set { _Async.SetValue(value); } }

		[VBindable, VCategory("Movie"), DefaultValue(true), SortAttribute(6, 0)]
		public bool AutoMipMap { get { return _AutoMipMap.Value; } set { _AutoMipMap.SetValue(value); } }

		[VBindable, VCategory ("Movie"), DefaultValue (GammaAndPremul.Premul | GammaAndPremul.LinearGamma), SortAttribute (7, 0)]
		public GammaAndPremul Hint { get { return (GammaAndPremul) _Hint.Value; } set { _Hint.SetValue((int)value); } }

		[VBindable, VCategory ("Movie"), DefaultValue (OverrideFramerateEnum.Off), SortAttribute (8, 0)]
		public OverrideFramerateEnum OverrideFramerate { get { return (OverrideFramerateEnum) _OverrideFramerate.Value; } set { _OverrideFramerate.SetValue((int)value); } }

		[VBindable, VCategory("Movie"), DefaultValue(NullTextureImage.Black), SortAttribute(10, 0)]
		public NullTextureImage NoMovieColor { get { return (NullTextureImage)_NoMovieColor.Value; } set { _NoMovieColor.SetValue((int)value); } }

		[VBindable, VCategory ("Seek"), DefaultValue (false), SortAttribute (1, 0)]
		public bool Scrub { get { return _Scrub.Value; } set { _Scrub.SetValue(value); } }

		/// <summary>
		/// Read by the Seek method and, while Scrub is on, on every C or A validation.
		/// </summary>
		[VBindable, VCategory ("Seek"), DefaultValue (0.0f), MinMax (0.0f), SortAttribute (2, 0), Unit ("s")]
		public float SeekTo { get { return _SeekTo.Value; } set { _SeekTo.SetValue(value); } }

		[VBindable, VCategory ("Seek"), DefaultValue (AfterSeekAction.Pause), SortAttribute (3, 0)]
		public AfterSeekAction AfterSeek { get { return (AfterSeekAction)_AfterSeek.Value; } set { _AfterSeek.SetValue((int)value); } }

		/// <summary>
		/// Seeks once to SeekTo and then applies AfterSeek. It does nothing while Scrub is on,
		/// since scrubbing already seeks on every validation, and nothing without a player or while
		/// the clip is disabled. Player errors are logged without a popup.
		/// </summary>
		[VCategory ("Seek"), ManagedIcon ("AppIcons.Misc.Control_Seek"), SortAttribute (4, 0)]
		void Seek (object sender, EventArgs e) {
			if (!Scrub) {
				try {
					if (resClipPlayer != null && resClipPlayer.Player != null && Enabled) {
						bool playoutMode = false;
						if (VCommonRemoting2.Renderer != null)
							playoutMode = VCommonRemoting2.Renderer.ClusterClock.PlayoutMode;

						resClipPlayer.Player.Seek (_SeekTo.Value);

						// A Play action follows Reverse for its direction; any action other than
						// Play or Pause leaves the player in whatever state Seek left it.
						if (AfterSeek == AfterSeekAction.Play)
							resClipPlayer.Player.Play (Reverse ? PlayMode.Backward : PlayMode.Forward);
						else if (AfterSeek == AfterSeekAction.Pause)
							resClipPlayer.Player.Play (PlayMode.Pause);
					}
				} catch(Exception ex) {
					VLog.Error(this, "Seek failed", ex, VPopup.Never);
				}
			}
		}

		[VBindable, VCategory ("Audio"), DefaultValue (true), SortAttribute (1, 0)]
		public bool Audio { get { return _Audio.Value; } set { _Audio.SetValue(value); } }

		[VBindable, VCategory ("Audio"), DefaultValue (StreamIndex.Default), SortAttribute (2, 0)]
		public StreamIndex AudioStream { get { return (StreamIndex)_AudioStream.Value; } set { _AudioStream.SetValue((int)value); } }

		[VBindable, VCategory ("Audio"), DefaultValue (0), VProfile (MachineDeviceType.Audio), SortAttribute (3, 0)]
		public int Ordinal { get { return _Ordinal.Value; } set { _Ordinal.SetValue(value); } }

		[VBindable, VCategory ("Audio"), DefaultValue (100.0f), MinMax (0f, 100f, 1f), SortAttribute (4, 0)]
		[Percentage]
		public float Volume { get { return _Volume.Value; } set { _Volume.SetValue(value); } }

		[VBindable, VCategory ("Audio"), DefaultValue (0.0f), MinMax (-100f, 100f, 1f), SortAttribute (5, 0)]
		[Percentage]
		public float Balance { get { return _Balance.Value; } set { _Balance.SetValue(value); } }

		[VBindable, VCategory ("Audio"), DefaultValue (0), SortAttribute (6, 0)]
		public AudioFlags AudioFlags { get { return (AudioFlags)_AudioFlags.Value; } set { _AudioFlags.SetValue((int)value); } }

		/// <summary>
		/// Not bindable; edited as a group list whose entries feed the audio stream mask and the
		/// stream parameters.
		/// </summary>
		[VBindable(VBindableSupport.None), VCategory ("Audio"), SortAttribute (7, 0)]
		[PropertyGroupOption(typeof(PgAudioStream))]
		public IGroupPropertyList<PgAudioStream> AudioStreams { get { return _AudioStreams.Value; } }

		[VBindable (Substitutable = true), VCategory ("Control"), SortAttribute (0, 0)]
		public IGraphController Control { get { return _Control.Value; } set {
				// Assigning the controller that is already set is ignored.
				if (value != _Control.Value)
					_Control.SetValue (value);
			}
		}
		/// <summary>
		/// True while any controller is bound; the D, A and E branch then leaves the play direction
		/// to the controller.
		/// </summary>
		internal bool IsControlled { get { return (_Control.Value != null); } }

		[VBindable, VCategory ("Control"), DefaultValue (false), SortAttribute (1, 0)]
		public bool Loop { get { return _Loop.Value; } set { _Loop.SetValue(value); } }

		[VBindable, VCategory ("Control"), DefaultValue (0.0f), SortAttribute (2, 0)]
		[MinMax (0.0f)]
		public float ControlBegin { get { return _ControlBegin.Value; } set { _ControlBegin.SetValue(value); } }

		[VBindable, VCategory ("Control"), DefaultValue (0.0f), SortAttribute (3, 0)]
		[MinMax (0.0f)]
		public float ControlLoopBegin { get { return _ControlLoopBegin.Value; } set { _ControlLoopBegin.SetValue(value); } }

		[VBindable, VCategory ("Control"), DefaultValue (float.MaxValue), SortAttribute (4, 0)]
		[MinMax (0.0f)]
		public float ControlLoopEnd { get { return _ControlLoopEnd.Value; } set { _ControlLoopEnd.SetValue(value); } }

		[VBindable, VCategory ("Control"), DefaultValue (float.MaxValue), SortAttribute (5, 0)]
		[MinMax (0.0f)]
		public float ControlEnd { get { return _ControlEnd.Value; } set { _ControlEnd.SetValue(value); } }

		/// <summary>
		/// Starts playback in the direction given by Reverse, only with a player and while the clip
		/// is enabled; failures are logged without a popup.
		/// </summary>
		[VCategory ("Control"), ManagedIcon ("AppIcons.Misc.Control_NextSlide"), SortAttribute (14, 0)]
		void Play (object sender, EventArgs e) {
			if (resClipPlayer != null) {
				try {
					if (resClipPlayer != null && resClipPlayer.Player != null && Enabled) {
						resClipPlayer.Player.Play (Reverse ? PlayMode.Backward : PlayMode.Forward);
					}
				} catch(Exception ex) {
					VLog.Error(this, "Play failed", ex, VPopup.Never);
				}
			}
		}
		/// <summary>
		/// Clears wasPlayingOnDeactivate first, so an explicit pause is not undone by a later
		/// Activate. Unlike Play and Restart, it also pauses a disabled clip.
		/// </summary>
		[VCategory ("Control"), ManagedIcon ("AppIcons.Misc.Control_Pause"), SortAttribute (13, 0)]
		void Pause (object sender, EventArgs e) {
			wasPlayingOnDeactivate = false;
			if (resClipPlayer != null) {
				try {
					if (resClipPlayer != null && resClipPlayer.Player != null)
						resClipPlayer.Player.Play (PlayMode.Pause);
				} catch(Exception ex) {
					VLog.Error(this, "Pause failed", ex, VPopup.Never);
				}
			}
		}

		/// <summary>
		/// Restarts playback from the beginning in the current direction, under the same conditions
		/// as Play.
		/// </summary>
		[VCategory ("Control"), ManagedIcon ("AppIcons.Misc.Control_Next"), SortAttribute (2, 0)]
		void Restart (object sender, EventArgs e) {
			if (resClipPlayer != null) {
				try {
					if (resClipPlayer != null && resClipPlayer.Player != null && Enabled)
						resClipPlayer.Player.Restart (Reverse ? PlayMode.Backward : PlayMode.Forward);
				} catch(Exception ex) {
					VLog.Error(this, "Restart failed", ex, VPopup.Never);
				}
			}
		}

		[VBindable, VCategory ("Control"), DefaultValue (false), SortAttribute (15, 0)]
		public bool Reverse { get { return _Reverse.Value; } set { _Reverse.SetValue(value); } }

		/// <summary>
		/// Read-only outputs filled by the Z branch from the player; they stay at -1 until a player
		/// reports values.
		/// </summary>
		[VBindable(VBindableSupport.Source), VCategory ("Movie"), Unit("px"), SortAttribute (1, 0)]
		public int Width { get { return _Width.Value; } }

		[VBindable(VBindableSupport.Source), VCategory ("Movie"), Unit("px"), SortAttribute (2, 0)]
		public int Height { get { return _Height.Value; } }

		[VBindable(VBindableSupport.Source), VCategory ("Movie"), SortAttribute (3, 0)]
		public float Aspect { get { return _Aspect.Value; } }

		[VBindable(VBindableSupport.Source), VCategory ("Movie"), Unit("fps"), SortAttribute (4, 0)]
		public float FPS { get { return _FPS.Value; } }

		[VBindable(VBindableSupport.Source), VCategory ("Movie"), Unit("s"), SortAttribute (5, 0)]
		public float Duration { get { return _Duration.Value; } }

		[VBindable(VBindableSupport.Source), VCategory ("Movie"), SortAttribute (6, 0)]
		public string Meta { get { return _Meta.Value; } }


		/// <summary>
		/// Position is in group z rather than a, so its frequent changes raise only z.
		/// </summary>
		[VBindable(VBindableSupport.Source), VCategory ("State"), SortAttribute (1, 0)]
		public float Position { get { return _Position.Value; } }

		[VBindable(VBindableSupport.Source), VCategory ("State"), SortAttribute (2, 0)]
		public bool IsLoaded { get { return _IsLoaded.Value; } }

		[VBindable(VBindableSupport.Source), VCategory ("State"), SortAttribute (3, 0)]
		public bool IsEnabled { get { return _IsEnabled.Value; } }

		[VBindable(VBindableSupport.Source), VCategory ("State"), SortAttribute (4, 0)]
		public bool IsPlaying { get { return _IsPlaying.Value; } }

		/// <summary>
		/// Reports Ok both when no resource exists and when the player has no error; a resource
		/// without a player gives InternalError.
		/// </summary>
		[VBindable(VBindableSupport.Source), VCategory ("State"), SortAttribute (1, 0)]
		public AVError ErrorCode { get { return (AVError)_ErrorCode.Value; } }

		[VBindable(VBindableSupport.Source), VCategory ("State"), SortAttribute (2, 0), Unit("MB")]
		public float MemoryMB { get { return _MemoryMB.Value; } }

		#region Serialization
		/// <summary>
		/// Writes the fields in a fixed order under version 12; Deserialize reads the same order,
		/// so a new field has to be added at the same position on both sides and read under a new
		/// version check.
		/// </summary>
		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context) {
			serializer.WriteVersion(12, Zalrafen6.V6_05, "MovieClip", false);
			serializer.Write(_File);
			serializer.Write(_Enabled);
			serializer.Write(_AutoPlay);
			serializer.Write(_Async);
			serializer.Write(_AutoMipMap);
			serializer.Write(_Hint);
			serializer.Write(_OverrideFramerate);
			serializer.Write(_NoMovieColor);
			serializer.Write(_Audio);
			serializer.Write(_SeekTo);
			serializer.Write(_AfterSeek);
			serializer.Write(_Seek);
			serializer.Write(_Ordinal);
			serializer.Write(_Volume);
			serializer.Write(_Balance);
			// _AudioStreams and _AudioFlags are the fields that Deserialize reads only from
			// version 12 on.
			serializer.Write(_AudioStreams);
			serializer.Write(_AudioFlags);															// V12
			serializer.Write(_Loop);
			serializer.Write(_Play);
			serializer.Write(_Pause);
			serializer.Write(_Width);
			serializer.Write(_Height);
			serializer.Write(_FPS);
			serializer.Write(_Duration);
			serializer.Write(_Meta);
			serializer.Write(_Position);
			serializer.Write(_IsLoaded);
			serializer.Write(_IsPlaying);
			serializer.Write(_IsEnabled);
			serializer.Write(_Loaded);
			serializer.Write(_Seeked);
			serializer.Write(_Completed);
			serializer.Write(_Error);
			serializer.Write(_ControlBegin);
			serializer.Write(_ControlLoopBegin);
			serializer.Write(_ControlLoopEnd);
			serializer.Write(_ControlEnd);
			serializer.Write(_Aspect);
			serializer.Write(_Scrub);
			serializer.Write(_Looped);
			serializer.Write(_VideoStream);
			serializer.Write(_AudioStream);
			serializer.Write(_ErrorCode);
			serializer.Write(_MemoryMB);
			// The options struct is written as one object after the output fields.
			serializer.Write(options);

			serializer.Write(_Restart);
			serializer.Write(_Reverse);
			serializer.Write(_Control);

			// Base class data comes last, after every field of this class.
			base.Serialize(serializer, context);
		}

		/// <summary>
		/// Reads each field back in the order Serialize wrote it; if the two orders drift apart,
		/// the casts throw InvalidCastException or pick up the wrong objects.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context) {

			// version keeps the stored version, with 12 passed as the current one;
			// OnDeserialization uses it again for migration.
			version = deserializer.ReadVersion((byte) 12);

			_File = (VUri) deserializer.ReadObject();
			_Enabled = (VBoolean) deserializer.ReadObject();
			_AutoPlay = (VBoolean) deserializer.ReadObject();
			_Async = (VBoolean) deserializer.ReadObject();
			_AutoMipMap = (VBoolean) deserializer.ReadObject();

			// Every versioned read must mirror the order in Serialize exactly; fields added later
			// are read only when the stored version has them, and are otherwise created with their
			// constructor defaults.
			_Hint = version >= 8 ? (VInt32) deserializer.ReadObject() : new VInt32(BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.Z, this, (int)(GammaAndPremul.Premul | GammaAndPremul.LinearGamma));
			if (version >= 10)
				_OverrideFramerate = (VInt32) deserializer.ReadObject();
			else
				_OverrideFramerate = new VInt32(BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.Z, this, (int)OverrideFramerateEnum.Off);

			if (version >= 11)
				_NoMovieColor = (VInt32) deserializer.ReadObject();
			else 
				_NoMovieColor = new VInt32(BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.Z, this, (int)NullTextureImage.Black);

			_Audio = (VBoolean) deserializer.ReadObject();

			_SeekTo = (VSingle) deserializer.ReadObject();
			_AfterSeek = (VInt32) deserializer.ReadObject();
			_Seek = (VStaticMethod) deserializer.ReadObject();

			_Ordinal = (VInt32) deserializer.ReadObject();
			_Volume = (VSingle) deserializer.ReadObject();
			_Balance = version >= 9 ? (VSingle) deserializer.ReadObject() : new VSingle(BGroup.D, this, 0);
			if (version >= 12) {
				_AudioStreams = (VGroupPropertyList<PgAudioStream>) deserializer.ReadObject();
				_AudioFlags = (VInt32) deserializer.ReadObject();
			} else {
				// Files saved before version 12 by an assembly version 5.9 or later default to
				// flag 1 to keep their previous audio behaviour; older files get 0.
				int flagsDefault = 0;
				
				Version ver = deserializer.DeserializedAssemblyVersion();				
				// For example, an assembly version of 5.9 or 5.10 gives 1, while 5.8, 4.x or 6.0
				// gives 0, because only major version 5 is checked.
				if(ver.Major == 5 && ver.Minor >= 9)
					flagsDefault = 1;

				// No stream entry is added here; OnDeserialization adds one and moves the old
				// top-level settings into it.
				_AudioStreams = new VGroupPropertyList<PgAudioStream>(this, BGroup.PG);
				_AudioFlags = new VInt32(BGroup.A, this, flagsDefault);
			}
			_Loop = (VBoolean) deserializer.ReadObject();
			_Play = (VStaticMethod) deserializer.ReadObject();
			_Pause = (VStaticMethod) deserializer.ReadObject();
			_Width = (VInt32) deserializer.ReadObject();
			_Height = (VInt32) deserializer.ReadObject();
			_FPS = (VSingle) deserializer.ReadObject();
			_Duration = (VSingle) deserializer.ReadObject();
			_Meta = (VString) deserializer.ReadObject();
			_Position = (VSingle) deserializer.ReadObject();
			_IsLoaded = (VBoolean) deserializer.ReadObject();
			_IsPlaying = (VBoolean) deserializer.ReadObject();
			_IsEnabled = (VBoolean) deserializer.ReadObject();
			_Loaded = (VStaticEvent) deserializer.ReadObject();
			_Seeked = (VStaticEvent) deserializer.ReadObject();
			_Completed = (VStaticEvent) deserializer.ReadObject();
			_Error = (VStaticEvent) deserializer.ReadObject();

			_ControlBegin = (VSingle) deserializer.ReadObject();
			_ControlLoopBegin = (VSingle) deserializer.ReadObject();
			_ControlLoopEnd = (VSingle) deserializer.ReadObject();
			_ControlEnd = (VSingle) deserializer.ReadObject();
			_Aspect = (VSingle) deserializer.ReadObject();
			_Scrub = (VBoolean) deserializer.ReadObject();
			_Looped = (VStaticEvent) deserializer.ReadObject();
			_VideoStream = (VInt32) deserializer.ReadObject();
			_AudioStream = (VInt32) deserializer.ReadObject();
			_ErrorCode = (VInt32) deserializer.ReadObject();
			_MemoryMB = (VSingle) deserializer.ReadObject();
			options = (MovieClipOptions) deserializer.ReadObject();

			_Restart = (VStaticMethod) deserializer.ReadObject();
			_Reverse = (VBoolean) deserializer.ReadObject();
			// _Control is read last among this class's fields, just before the base data.
			_Control = (VController<IGraphController>) deserializer.ReadObject();

			base.Deserialize(deserializer, context);
		}

		protected override void OnDeserialization(object sender) {
			// _Looped and _Restart may be null from older data, so they are created here before
			// the group fixes use them.
			if (_Looped == null)
				_Looped = new VStaticEvent(BGroup.z, this, "Looped", "State");

			if (_Restart == null)
				_Restart = new VStaticMethod(BGroup.D, this, "Restart", "Restart", true);

			// Fix Groups
			_Width.SetBGroup(BGroup.a);
			_Height.SetBGroup(BGroup.a);
			_Aspect.SetBGroup(BGroup.a);
			_FPS.SetBGroup(BGroup.a);
			_Duration.SetBGroup(BGroup.a);
			_Meta.SetBGroup(BGroup.a);
			_IsLoaded.SetBGroup(BGroup.a);
			_IsPlaying.SetBGroup(BGroup.a);
			_IsEnabled.SetBGroup(BGroup.a);
			_Loaded.SetBGroup(BGroup.a);
			_Seeked.SetBGroup(BGroup.a);
			_Looped.SetBGroup(BGroup.a);
			_Completed.SetBGroup(BGroup.a);
			_Error.SetBGroup(BGroup.a);
			_ErrorCode.SetBGroup(BGroup.a);

			// Mixed Groups
			_Enabled.SetBGroup(BGroup.A | BGroup.B);

			// Fix Position
			int i1 = this.Methods.IndexOf(_Play), i2 = this.Methods.IndexOf(_Restart);
			// Restart must come before Play in the method list, so the two entries are swapped
			// when Play comes first. If Restart is not in the list, its index is -1 and no swap
			// happens.
			if ((i1 >= 0) && (i1 < i2))
				this.Methods.SwapSilently(i1, i2);

			// Before version 11 the no-movie colour lived in the options, so it is copied from
			// there.
			if(version < 11)
				_NoMovieColor.SetValue((int)options.NullTexture);

			// Before version 12 the single audio stream's settings were top-level properties; they
			// are moved into one new stream entry and hidden.
			if(version < 12) {
				var str = _AudioStreams.Add<PgAudioStream>(null);
				MoveAndHideProperty<VInt32>(_AudioStream, str.Stream);
				MoveAndHideProperty<VInt32>(_Ordinal, str.Ordinal);
				MoveAndHideProperty<VSingle>(_Balance, str.Balance);
			}

			// Base handling runs after the migrations, and the properties are refreshed
			// afterwards.
			base.OnDeserialization(sender);
			__RefreshProperties();
		}
		#endregion

		#region Category Ordering
		/// <summary>
		/// The categories are shown in the SORTED order, and none starts collapsed.
		/// </summary>
		bool IManagedCategories.CanSort { get { return true; } }
		[Localizable(false)]
		static string[] SORTED = { "Movie", "Seek", "Control", "Audio", "State" };
		[Localizable(false)]
		static string[] COLLAPSED = { };
		string[] IManagedCategories.GetSortedCats() { return SORTED; }
		string[] IManagedCategories.GetDefaultCollapsed() { return COLLAPSED; }
		#endregion

		/// <summary>
		/// Every setting that decides how a player is loaded, used as the parameter set in the
		/// resource manager. hash is the owning component's hash, so each node gets its own player.
		/// A new field has to be set in the constructor and compared in Equals and IsResourceEqual,
		/// or changing it will not request a new resource.
		/// </summary>
		internal struct ClipPlayerPS : IResourcePSName{
			int hash;
			public Uri File;
			public MovieClipBufferMode Mode;
			public int BufferCount;
			public int VideoStream;
			public uint AudioStreamMask;
			public bool MergeAudioStreams;
			public bool Async;
			public bool Stream;
			public bool AutoMipMaps;
			public GammaAndPremul Hint;
			public float OverrideFramerate;
			public uint OverrideBufferSize;

			/// <summary>
			/// The initial play mode computed in the A branch: Forward or Backward when playback
			/// starts at once, otherwise Pause.
			/// </summary>
			public PlayMode AutoPlay;
			public float ClipStart;
			public float LoopStart;
			public float LoopEnd;
			public float ClipEnd;
			public LoopMode Loop;
			public bool Enabled;
			public DeInterlaceMode DeInterlace;
			public ClipEngine.AVColorSpace ColorSpace;
			public OverrideColorRange ColorRange;
                        public bool DisableThreading;
                        public bool DisableCompensation;
						public bool IgnoreDuration;
                        public bool DeClick;
            public NullTextureImage NullTexture;

			/// <summary>
			/// The parameter order differs from the field order. The call in ValidateComponent2
			/// must match it position by position, because several neighbouring parameters share a
			/// type and a swap would still compile.
			/// </summary>
			public ClipPlayerPS(
				int hash,
				Uri file, 
				MovieClipBufferMode mode,
				int BufferCount,
				bool isAsync, 
				bool stream, 
				bool AutoMipMaps,
				PlayMode AutoPlay,
				int videoStream, 
				uint audioStreamMask,

				float clipstart, 
				float loopstart, 
				float loopend, 
				float clipend, 
				LoopMode loopmode,
				bool enabled,
				DeInterlaceMode deinterlace,
				ClipEngine.AVColorSpace colorspace,
				OverrideColorRange colorrange,
				bool disableThreading,
				bool disableCompensation,
				bool ignoreDuration,
				bool deClick,
				GammaAndPremul hint,
				NullTextureImage nullTexture,
				float overrideFramerate,
				bool mergeAudio,
				uint overrideBufferSize)
			{
				this.hash = hash;
				File = file;
				Mode = mode;
				this.BufferCount = BufferCount;
				Async = isAsync;
				Stream = stream;
				VideoStream = videoStream;
				AudioStreamMask = audioStreamMask;
				this.AutoMipMaps = AutoMipMaps;
				Hint = hint;
				OverrideFramerate = overrideFramerate;
				OverrideBufferSize = overrideBufferSize;

				this.AutoPlay = AutoPlay;
				ClipStart = clipstart;
				LoopStart = loopstart;
				LoopEnd = loopend;
				ClipEnd = clipend;
				Loop = loopmode;
				Enabled = enabled;
				DeInterlace = deinterlace;
				ColorSpace = colorspace;
				ColorRange = colorrange;
                                DisableThreading = disableThreading;
                                DisableCompensation = disableCompensation;
                                IgnoreDuration = ignoreDuration;
                                DeClick = deClick;
                                NullTexture = nullTexture;
                                MergeAudioStreams = mergeAudio;

			}

			[Localizable(false)]
			public override string ToString() {
				return String.Format(
						"Movie Clip Adv: #{0}, {1}{2}{3}{4}{5}", 
						hash, File, DisableThreading ? " (No Threading)" : "", 
						DisableCompensation ? " (No Compensation)" : "", 
                                                  IgnoreDuration ? " (Ignore Duration)" : "", 
						NullTexture!=default(NullTextureImage) ? " ("+NullTexture+")" : "");
			}

			/// <summary>
			/// Returns only the component hash, so every parameter set from one node has the same
			/// hash code and Equals tells them apart.
			/// </summary>
			public override int GetHashCode() {
				return hash;
			}

			/// <summary>
			/// Compares every field, including Enabled and AutoPlay.
			/// </summary>
			public override bool Equals(object obj) {
				if (!(obj is ClipPlayerPS))
					return false;

				ClipPlayerPS o = (ClipPlayerPS)obj;

				// The hash comes from the owning component, so two nodes with identical settings
				// still get separate players.
				return o.hash == hash &&
						o.File == File &&
						o.Mode == Mode &&
						o.BufferCount == BufferCount &&
						o.VideoStream == VideoStream &&
						o.AudioStreamMask == AudioStreamMask &&
						o.Async == Async &&
						o.Stream == Stream &&
						o.AutoMipMaps == AutoMipMaps &&
						o.Hint == Hint &&
						o.OverrideFramerate == OverrideFramerate &&
						o.OverrideBufferSize == OverrideBufferSize &&
						o.AutoPlay == AutoPlay &&
						o.ClipStart == ClipStart &&
						o.LoopStart == LoopStart &&
						o.LoopEnd == LoopEnd &&
						o.ClipEnd == ClipEnd &&
						o.Loop == Loop &&
						o.Enabled == Enabled &&
						o.DeInterlace == DeInterlace &&
						o.ColorSpace == ColorSpace &&
						o.ColorRange == ColorRange &&
						o.DisableThreading == DisableThreading &&
						o.DisableCompensation == DisableCompensation &&
						o.IgnoreDuration == IgnoreDuration &&
						o.DeClick == DeClick &&
						o.NullTexture == NullTexture &&
                                                o.MergeAudioStreams == MergeAudioStreams;
			}

			/// <summary>
			/// Works like Equals but leaves out Enabled and AutoPlay and reports their changes
			/// through the out parameters. For example, toggling only Enabled returns true with
			/// enabledChanged set, so ValidateComponent2 keeps the current resource.
			/// </summary>
			internal bool IsResourceEqual(ClipPlayerPS ps, out bool enabledChanged, out bool autoPlayChanged) {
				enabledChanged = ps.Enabled != Enabled;
				autoPlayChanged = ps.AutoPlay != AutoPlay;

				return
						ps.hash == hash &&
						ps.File == File &&
						ps.Mode == Mode &&
						ps.BufferCount == BufferCount &&
						ps.VideoStream == VideoStream &&
						ps.AudioStreamMask == AudioStreamMask &&
						ps.Async == Async &&
						ps.Stream == Stream &&
						ps.AutoMipMaps == AutoMipMaps &&

						ps.ClipStart == ClipStart &&
						ps.LoopStart == LoopStart &&
						ps.LoopEnd == LoopEnd &&
						ps.ClipEnd == ClipEnd &&
						ps.Loop == Loop &&
						ps.Hint == Hint &&
						ps.OverrideFramerate == OverrideFramerate &&
						ps.OverrideBufferSize == OverrideBufferSize &&
						ps.DeInterlace == DeInterlace &&
						ps.ColorSpace == ColorSpace &&
						ps.ColorRange == ColorRange &&
						ps.DisableThreading == DisableThreading &&
						ps.DisableCompensation == DisableCompensation &&
						ps.IgnoreDuration == IgnoreDuration &&
						ps.DeClick == DeClick &&
                                                ps.MergeAudioStreams == MergeAudioStreams &&
                                                ps.NullTexture == NullTexture;
			}

			/// <summary>
			/// Display name without the hash; a null File shows as &lt;empty&gt;.
			/// </summary>
			public string GetResourcePSName() {
				return string.Format("Movie Clip Adv: {0}{1}{2}{3}{4}", File != null ? File.ToString() : "<empty>", DisableThreading ? " (No Threading)" : "", DisableCompensation ? " (No Compensation)" : "", IgnoreDuration ? " (Ignore Duration)" : "", NullTexture!=default(NullTextureImage) ? " (" + NullTexture.ToString() + ")" : "");
			}

		}

		/// <summary>
		/// Stateless generator shared through SINGLETON; the resource manager calls
		/// GenerateResource with the parameter set and the resource to reuse.
		/// </summary>
		internal class ClipPlayerRG : IResourceGenerator {
			public static readonly ClipPlayerRG SINGLETON = new ClipPlayerRG();

			/// <summary>
			/// Creates a player when there is nothing to reuse. Otherwise it compares the reused
			/// resource's old parameter set with the new one and unloads the player only if they
			/// differ. It then resolves the file to a local path or a URI string, detects image
			/// sequences, and either loads the player or, when nothing changed, only applies the
			/// play mode. The resource is returned even after an error.
			/// </summary>
			public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device) {
				ClipPlayerPS ps = (ClipPlayerPS)parameterSet;
				VResClipPlayer vr = (VResClipPlayer)reuse;

				IVideoPlayer clipPlayer = vr != null ? vr.Player : null;
				bool errored = false;
				string filename = "<none>";
				bool iSeq = false;

				try {

					// reload chooses between Load and a plain Play call further down; haswaveform
					// records whether the old player had a waveform, so it can be requested again.
					bool reload; bool haswaveform;
					if (vr == null || vr.Player == null) {
						clipPlayer = MachineManager.LocalInternal.CreateVideoPlayer(creator.ID);
						reload = true; haswaveform = false;
					} else {
						clipPlayer = vr.Player;
						haswaveform = clipPlayer.HasWaveform;

						// we need to update the AutoPlay to not trigger a reload if no change
						var oldPS = (ClipPlayerPS)vr.ParameterSet;
						// AutoPlay is copied into the old parameter set before comparing, so a
						// change of AutoPlay alone never unloads and reloads the file; it falls
						// through to the Play call in the else branch instead.
						oldPS.AutoPlay = ps.AutoPlay;

						// The comparison includes Enabled and the component hash, so enabling or
						// disabling the clip reloads a reused player here even though
						// IsResourceEqual ignores Enabled.
						reload = !oldPS.Equals(ps);

						if(reload)
							clipPlayer.Unload();

						// The reused player is given the current component ID as well.
						clipPlayer.ID=creator.ID;
					}

					Uri file = ps.File;

					// check for empty URI
					if (file != null && !String.IsNullOrEmpty(file.OriginalString)) {

						// A null or empty File skips all loading, so a reused player that was
						// unloaded above stays empty.
						int sequenceIndex = -1;
						string path = null;

						// A relative URI is first resolved to an absolute local path, so the
						// scheme checks below can be applied to it.
						if (!file.IsAbsoluteUri) {
							string lpath = manager.Renderer.UriManager.GetLocalFSPath(file);
							file = new Uri(lpath);
						}

						if (file.IsFile || UriEx.IsZalrafen(file) || UriEx.IsAsset(file) || UriEx.IsVMSAsset(file)) {

							Uri pattern = null;
							// Only files in the movies data pool are checked for an image
							// sequence; GetWildcard returns the pattern, the mask that becomes the
							// path, and the sequence index.
							if (VideoTools.IMGSEQ.GetDataPool(file) == DataPool.ZalrafenMovies) {
								string mask;
								pattern = ImageSequenceTexture.IMGSEQ.GetWildcard(file, manager.Renderer.UriManager, out mask, out sequenceIndex);
								if (pattern != null && mask != null) {
									path = mask;
									filename = UriEx.DisplayPathLocal(pattern);
									manager.Renderer.UriManager.GetEntries(pattern);
									iSeq = true;
								}
							}

							// Not a sequence: the local file path is used, and the time taken to
							// resolve it is logged.
							if (path == null) {
								System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
								sw.Start();
								path = manager.Renderer.UriManager.GetLocalFSPath(file);
								sw.Stop();
								VLog.Info(string.Format("localPath: '{0}' : {1}ms", path, sw.ElapsedMilliseconds));
		
								filename = System.IO.Path.GetFileName(path);
							}
						} else {

							// Other schemes are passed to the player as a URI string rather than
							// as a local path.
							path = file.IsAbsoluteUri ? file.AbsoluteUri : file.OriginalString;
							filename = System.IO.Path.GetFileName(file.LocalPath);
						}

						MovieClipBufferMode mode = ps.Mode;
						// Image sequences are always fully buffered, whatever buffer mode the
						// options request.
						if (iSeq && ps.Mode != MovieClipBufferMode.BufferAll)
							mode = MovieClipBufferMode.BufferAll;
						// decFile is a decoded form of the URI with the scheme prefixes and
						// leading slashes removed; if a step throws, the value reached so far is
						// kept.
						var decFile = (string)UriExTypeConverter.Singleton.ConvertTo(file.AbsoluteUri, typeof(string));
						try { 
							decFile = UriManager.UrlPathDecode(decFile); 
							decFile = decFile.Replace("zalrafen://movies", "");
							decFile = decFile.Replace("file:", "");
							decFile = decFile.TrimStart(new char[]{ '/'});
						} catch { }

						if(reload) { 
							// A missing local path is only logged; Load is still called with a
							// null path, so the player itself reports the failure through its
							// error code.
							if (path == null)
							VLog.Error ("MovieClipAdvanced", "Unable to locate file for '" + ps.File.ToString () + "'", null, VPopup.Never);

							clipPlayer.ErrorCode = AVError.Ok;
							// Async loading is requested only when the renderer does not force
							// synchronous validation. The sequence index is passed one higher, so
							// -1 stays -1 and an index of 0 becomes 1.
							clipPlayer.Load(
							mode,
							ps.BufferCount,
							path,
							ps.AutoMipMaps,
							ps.VideoStream,
							ps.AudioStreamMask,
							ps.AutoPlay,
							ps.Async && !MachineManager.LocalInternal.Renderer.ForceSyncValidation,
							ps.Stream,

							ps.ClipStart,
							ps.LoopStart, 
							ps.LoopEnd,
							ps.ClipEnd,
							ps.Loop,
							ps.Enabled,
									ps.DeInterlace,
									ps.ColorSpace,
									ps.ColorRange,
                                                                        ps.DisableThreading,
                                                                        ps.DisableCompensation,
						                                                ps.IgnoreDuration,
                                                                        ps.DeClick,
									decFile,
									0,
									(sequenceIndex == -1) ? -1 : sequenceIndex + 1,
									ps.Hint,
									ps.NullTexture,
									ps.OverrideFramerate,
									ps.MergeAudioStreams,
									ps.OverrideBufferSize);
						} else {
							// The parameters are unchanged, so only the play mode is applied: a
							// disabled clip is paused and an enabled one gets the AutoPlay mode.
							clipPlayer.Play(ps.Enabled ? ps.AutoPlay : PlayMode.Pause);
						}
						// If the old player had a waveform, the waveform is requested again from
						// the player.
						if (haswaveform)
							clipPlayer.GetWaveForm();
					}
				}
				catch(System.IO.FileNotFoundException ex) {

					VLog.Error(creator, string.Format("Error creating Movie Resource: {0}", ps.File), ex, VPopup.Never);
					// A failure inside CreateVideoPlayer leaves clipPlayer null, and then this
					// line throws out of the generator.
					clipPlayer.ErrorCode = AVError.FileNotFound;
					errored = true;
				}
				catch (Exception ex) {
					// Any other error is only logged; the player keeps whatever state it had
					// reached.
					VLog.Error(creator, string.Format("Error creating Movie Resource: {0}", ps.File), ex, VPopup.Never);
					errored = true;
				}

				// After any failure the resource is still returned, with no name and not marked as
				// a sequence, so the caller keeps a handle whose ErrorCode reports the problem.
				if (errored) {
					filename = "<none>";
					iSeq = false;
				}

				// A reused resource is updated in place. SetClipPlayer deletes the previous player
				// only when a different instance is passed in.
				if (vr == null)
					return new VResClipPlayer(manager, clipPlayer, filename, iSeq);
				else {
					vr.SetClipPlayer(clipPlayer, filename, iSeq);
					return vr;
				}
			}

			/// <summary>
			/// Reported as managed memory; VResClipPlayer reads this when it picks the GPU memory
			/// category.
			/// </summary>
			public MemoryPools ResourceMemoryPool
			{
				get { return MemoryPools.Managed; }
			}

			public Token PerformanceToken {
				get { return VResourceManager.VResMovieToken; }
			}
		}

		/// <summary>
		/// Texture resource that owns one IVideoPlayer and exposes the player's current texture;
		/// the player is deleted when it is replaced or when the resource is disposed.
		/// </summary>
		internal class VResClipPlayer : VResTexture {
			private IVideoPlayer clipPlayer;
			/// <summary>
			/// The base gets no texture; the Texture property reads it from the player instead.
			/// </summary>
			public VResClipPlayer(VResourceManager manager, IVideoPlayer clipPlayer, string name, bool isImageSequence)
				: base(manager, null, null, name) {
				SetClipPlayer(clipPlayer, name, isImageSequence);
			}

			private bool isImageSequence;
			public bool IsImageSequence {
				get { return isImageSequence; }
			}

			public void SetClipPlayer(IVideoPlayer clipPlayer, string name, bool isImageSequence) {
				// A player is deleted only when it is replaced by another instance, so passing the
				// same player again keeps it alive; disposing passes null, which deletes the
				// current one.
				if (this.clipPlayer != clipPlayer) {
					if (this.clipPlayer != null)
						MachineManager.LocalInternal.DeleteVideoPlayer(this.clipPlayer);

					this.clipPlayer = clipPlayer;
				}
				// The name, the sequence flag and the jitter are updated even when the same player
				// is passed in again.
				this.isImageSequence = isImageSequence;
				this.name = name;
				UpdateJitter();
			}
			/// <summary>
			/// The resource counts as valid only while the player holds a non-empty texture, so a
			/// player that is loaded but still empty is not alive.
			/// </summary>
			public override bool IsValid { get { return IsAlive; } }

			public override bool IsAlive {
				get { return clipPlayer != null && clipPlayer.Texture != null && !clipPlayer.IsTextureEmpty; }
			}

			public override object Value {
				get { return Player; }
			}

			public override int OriginalWidth {
				get { return clipPlayer == null ? 0 : clipPlayer.Width; }
			}

			public override int OriginalHeight {
				get { return clipPlayer == null ? 0 : clipPlayer.Height; }
			}

			/// <summary>
			/// The categories always include video, audio and texture; with a player and a
			/// generator, the memory pool adds a GPU memory category. The second test holds when
			/// the pool has no flags outside Video.
			/// </summary>
			public override ResourceInfo ResourceInformation {
				get {
					string name = null;
					if (ParameterSet is IResourcePSName)
						name = ((IResourcePSName)ParameterSet).GetResourcePSName();

					ResourceCategories cats = ResourceCategories.VideoAudio | ResourceCategories.Texture;
					if (clipPlayer != null && Generator != null) {
						cats |= ResourceCategories.MemoryCritical;

						if (Generator.ResourceMemoryPool == MemoryPools.Managed)
							cats |= ResourceCategories.GPUMemManaged;
						else if ((Generator.ResourceMemoryPool | MemoryPools.Video) == MemoryPools.Video)
							cats |= ResourceCategories.GPUMemDefault;
					}

					return new ResourceInfo(cats, name);
				}
			}

			/// <summary>
			/// Each read updates the jitter, so the deinterlace offset follows the field the player
			/// currently shows.
			/// </summary>
			public override VTexture Texture {
				get {
					if (clipPlayer == null)
						return null;

					UpdateJitter();

					return clipPlayer.Texture;
				}

			}

			/// <summary>
			/// Memory is reported only for an enabled player, after UpdateState; the System flag of
			/// the pool selects CPU memory and the Video flag selects GPU memory.
			/// </summary>
			public override ResourceMemoryLoad ResourceMemoryUse {
				get {
					if (clipPlayer != null && clipPlayer.Enabled) {
						clipPlayer.UpdateState();
						MemoryUsage usageSystem = MemoryUsage.None, 
								    usageVideo = MemoryUsage.None;

						MemoryPools pool = Generator.ResourceMemoryPool;
						if ((pool & MemoryPools.System) != 0)
							usageSystem = new MemoryUsage(clipPlayer.CPUMemory, true);

						if ((pool & MemoryPools.Video) != 0)
							usageVideo = new MemoryUsage(clipPlayer.GPUMemory, true);

						return new ResourceMemoryLoad(usageSystem, usageVideo);
					}
					return ResourceMemoryLoad.None;
				}
			}

			public IVideoPlayer Player {
				get { return clipPlayer; }
			}

			/// <summary>
			/// Sets a vertical scale and offset on the player's texture to line up deinterlaced
			/// fields; with deinterlacing off it passes zero for all three values.
			/// </summary>
			public override void UpdateJitter() {
				if (clipPlayer == null)
					return;

				VTexture tex = clipPlayer.Texture;
				if (tex == null || !tex.IsValid)
					return;

				// The placeholder texture gets no jitter setting; it is applied once the player
				// delivers a real texture.
				if (tex.Handle.Handle == TextureHandle.Dummy.Handle)
					return;

				if (clipPlayer.DeInterlace != DeInterlaceMode.Off) {
					int fld = Player.DeInterlaceField;
					float horz, vert;

					// The jitter offsets are fractions of one source line. For example, with a
					// height of 1080, yfact is about 0.000926 and a quarter line is about
					// 0.000231. A height of 0 gives an infinite factor.
					float yfact = 1.0f / OriginalHeight;

					// For example, with odd lines on field 0, horz is +0.25 and vert is -0.25
					// lines, so the scale is 1 minus half a line and the shift is plus a quarter
					// line. Without odd lines both values are equal, so the scale stays 1 and the
					// texture shifts by plus or minus a quarter line, depending on the field.
					if (Player.DeInterlaceOddLines) {
						if (fld == 0) {
							horz = yfact * 0.25f;
							vert = yfact * -0.25f;
						} else {
							horz = yfact * -0.25f;
							vert = yfact * -0.75f;
						}
					} else {
						horz = (fld == 1 ? -yfact : yfact) * 0.25f;
						vert = horz;
					}


					// The texture is stretched by the gap between the two offsets and moved by the
					// first one. For example, with odd lines on field 1, horz is -0.25 and vert is
					// -0.75 lines, so the scale is 1 minus half a line and the shift is minus a
					// quarter line.
					float scale_y = 1.0f + vert - horz;
					float move_y = horz;
					EngineApi.SetTextureJitter(tex.Handle, 1, scale_y, move_y);
				} else {
					EngineApi.SetTextureJitter(tex.Handle, 0, 0, 0);
				}
			}
			protected override void DisposeResourceInternal() {
				SetClipPlayer(null, null, false);
			}
		}





		/// <summary>
		/// Behaves like the Control property: assigning the same controller again is ignored.
		/// </summary>
		IGraphController IGraphControl.Control { get { return _Control.Value; } set {
						if (value != _Control.Value)
							_Control.SetValue(value);
		}

		}
		/// <summary>
		/// Identifies this graph to its controller as a movie.
		/// </summary>
		GraphType IGraphControl.GraphType { get { return GraphType.Movie; } }

		/// <summary>
		/// Links the bound controller to this clip and unlinks the previous one before the new link
		/// is made, so a detached controller no longer refers to this clip. It then hides or shows
		/// the manual playback members.
		/// </summary>
		void IGraphControl.ValidateControllerProperty() {
			IGraphController newController = _Control.Value as IGraphController;

			// Detaching from or attaching to a controller pauses the player, so the controller
			// decides when playback resumes.
			if (controller != newController) {
				if (controller != null) {
					controller.ControlledGraph = null;
					this.Pause(this, System.EventArgs.Empty);
				}

				controller = newController;

				if (controller != null) {
					controller.ControlledGraph = this;
					this.Pause(this, System.EventArgs.Empty);
				}

				// These members are hidden while a controller is attached and shown again once it
				// is removed.
				_AutoPlay.Hidden = controller != null;
				_Scrub.Hidden = controller != null;
				_SeekTo.Hidden = controller != null;
				_Seek.Hidden = controller != null;
				_AfterSeek.Hidden = controller != null;
				_Seeked.Hidden = controller != null;
				_Loop.Hidden = controller != null;
				_ControlBegin.Hidden = controller != null;
				_ControlLoopBegin.Hidden = controller != null;
				_ControlLoopEnd.Hidden = controller != null;
				_ControlEnd.Hidden = controller != null;
				_Reverse.Hidden = controller != null;
				_Restart.Hidden = controller != null;
				_Pause.Hidden = controller != null;
				_Play.Hidden = controller != null;

				// The properties the controller replaces are reset so that they cannot fight it
				// once they are hidden.
				if (controller != null) {
					this.Loop = false;
					this.AutoPlay = false;
					this.Scrub = false;
				}

				// Editors are refreshed so the new hidden state shows at once; with no bridge,
				// nothing is refreshed.
				Global.GLOBALBRIDGE?.RefreshEditors(this, false);
			}
		}

		/// <summary>
		/// The controller's calls are forwarded to the player and ignored while there is none.
		/// </summary>
		void IGraphControl.Animate(float offset) {
			if (resClipPlayer != null && resClipPlayer.Player != null)
				resClipPlayer.Player.Animate(offset);
		}
		void IGraphControl.Pause() {
			if (resClipPlayer != null && resClipPlayer.Player != null)
				resClipPlayer.Player.Pause();
		}
		void IGraphControl.Scrub(float offset, bool withAudio) {
			if (resClipPlayer != null && resClipPlayer.Player != null)
				resClipPlayer.Player.Scrub(offset, withAudio);
		}

		/// <summary>
		/// null when there is no player, so the controller can tell an unknown duration from a
		/// duration of zero.
		/// </summary>
		float? IGraphControl.Duration => resClipPlayer == null || resClipPlayer.Player == null ? (float?)null : resClipPlayer.Player.Duration;

		string IGraphControl.DisplayName => _File.Value == null ? null : _File.Value.ToString();

		/// <summary>
		/// Requires a live player, that is one whose texture is not empty.
		/// </summary>
		IWaveForm IGraphControl.GetWaveForm() {
			if (resClipPlayer == null || !resClipPlayer.IsAlive)
				return null;

			return resClipPlayer.Player.GetWaveForm();
		}


		public System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer) {
			return classIconProvider.GetClassIcon(typeof(MovieClipAdvanced));
		}
		public IMember DefaultEditMember {
			get {
				return _File;
			}
		}

		#region IInterfaceNotification Members

		void IInterfaceNotification.Connecting(IInterfaceMember interfaceMember, IMember peer) {
		}

		/// <summary>
		/// Connecting or disconnecting an interface re-runs the controller check right away,
		/// without waiting for group E to be validated.
		/// </summary>
		void IInterfaceNotification.Connected(IInterfaceMember interfaceMember, IMember peer) {
			((IGraphControl)this).ValidateControllerProperty();
		}

		void IInterfaceNotification.Disconnecting(IInterfaceMember interfaceMember, IMember peer) {
		}

		void IInterfaceNotification.Disconnected(IInterfaceMember interfaceMember, IMember peer) {
			((IGraphControl)this).ValidateControllerProperty();
		}

		#endregion
		/// <summary>
		/// Exposes File, Control, Loop, Restart, Play, Pause, Audio and Volume; no other member is
		/// exposed here.
		/// </summary>
		public void ExposeToSolidLayer() {
			_File.Expose (null);
			_Control.Expose (null);
			_Loop.Expose (null);
			_Restart.Expose (null);
			_Play.Expose (null);
			_Pause.Expose (null);
			_Audio.Expose (null);
			_Volume.Expose (null);
		}

		/// <summary>
		/// Handles each invalidated input group in turn and returns the groups with a or z added
		/// for every output that changed. A rebuilds the parameter set and requests the resource, B
		/// applies Enabled, C and A apply scrubbing, E revalidates the controller, D, A and E push
		/// direction, audio and loop settings, and Z copies the player's state into the outputs.
		/// The A branch replaces resClipPlayer before the later branches use it.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups) {

			if ((groups & BGroup.A) != 0) {
				// A rebuild clears wasPlayingOnDeactivate, so an older play state is not resumed
				// on Activate.
				wasPlayingOnDeactivate = false;
				IVideoPlayer old = resClipPlayer != null ? resClipPlayer.Player : null;

                                // The pipe index is stored here; PipeIndexChanged compares new
                                // values against it.
                                lastPipeIndex = Site.PipeIndex;

				float ctrlBegin = ControlBegin;
				float ctrlLoopBegin = ControlLoopBegin;
				float ctrlLoopEnd = ControlLoopEnd;
				float ctrlEnd = ControlEnd;

				if (ctrlBegin < 0.0f)
					ctrlBegin = 0.0f;
				if (ctrlLoopBegin < 0.0f)
					ctrlLoopBegin = 0.0f;
				// float.MaxValue is the property default meaning "to the end"; the player is given
				// -1 for that. Negative begin points are clamped to 0.
				if (ctrlLoopEnd == float.MaxValue)
					ctrlLoopEnd = -1.0f;
				if (ctrlEnd == float.MaxValue)
					ctrlEnd = -1.0f;

				// AutoPlay starts playback only when the clip is enabled, no timeline controller
				// drives it, and the site currently has a pipe index of 0 or more, meaning it is
				// active in a pipe.
				bool playFirstImage = this._AutoPlay.Value && this._Enabled.Value && controller == null
                                                                    && lastPipeIndex != null && lastPipeIndex.Value >= 0;

				// Setting resValid to null makes the Z branch see a change and raise a, whatever
				// validity it finds.
				resValid = null;

				float ovrr = 0.0f;
				// ovrr of 0 means no override. For example, with the cluster clock at 50 fps,
				// OutputFramerate gives 50 and HalfOutputFramerate gives 25.
				switch (OverrideFramerate) {
					case OverrideFramerateEnum.Off: ovrr = 0.0f; break;
					case OverrideFramerateEnum.OutputFramerate: ovrr = MachineManager.LocalInternal.Renderer.ClusterClock.FPS; break;
					// The output-based rates are read from the cluster clock at validation time,
					// so a later change of output rate takes effect only on the next A validation.
					case OverrideFramerateEnum.HalfOutputFramerate: ovrr = MachineManager.LocalInternal.Renderer.ClusterClock.FPS * 0.5f; break;
					// The NTSC rates are the exact rational values: 24000/1001 = 23.976025,
					// 30000/1001 = 29.970030 and 60000/1001 = 59.940060.
					case OverrideFramerateEnum._23_98: ovrr = 23.976025f; break;
					case OverrideFramerateEnum._24: ovrr = 24f; break;
					case OverrideFramerateEnum._25: ovrr = 25f; break;
					case OverrideFramerateEnum._29_97: ovrr = 29.970030f; break;
					case OverrideFramerateEnum._30: ovrr = 30; break;
					case OverrideFramerateEnum._50: ovrr = 50f; break;
					case OverrideFramerateEnum._59_94: ovrr = 59.940060f; break;
					case OverrideFramerateEnum._60: ovrr = 60; break;
				}

				// The component hash goes into the parameter set, so nodes with equal settings
				// still get separate resources.
				int hash = base.GetHashCode();
				var fileUri = _File.Value;
				MovieClipBufferMode mode = Options.Mode;
				int bufCount = Options.BufferCount;
				bool async = _Async.Value;
				// stream is always false from this node.
				bool stream = false;
				bool autoMip = _AutoMipMap.Value;
				// For example, AutoPlay on, clip enabled, no controller, pipe index 0 and Reverse
				// off give Forward; the same settings with a pipe index of -1 give Pause.
				PlayMode playmode = playFirstImage ? (Reverse ? PlayMode.Backward : PlayMode.Forward) : PlayMode.Pause;
				int videoStream = _VideoStream.Value;
				// The mask combines the Audio switch with the stream entries.
				uint audioStr = PgAudioStream.GetAudioStreamMask(_Audio.Value, _AudioStreams.Value);
				float clipStart = ctrlBegin;
				float loopStart = ctrlLoopBegin;
				float loopEnd = ctrlLoopEnd;
				float clipEnd = ctrlEnd;
				// Under a timeline controller the player always loops, regardless of the Loop
				// property, so the controller's offset can wrap around the clip.
				LoopMode loopMode = (_Loop.Value || controller != null) ? LoopMode.Normal : LoopMode.Disable;
				bool en = _Enabled.Value;
				DeInterlaceMode di = Options.DeInterlaceMode;
				ClipEngine.AVColorSpace colorspace = Options.ColorSpace;
				OverrideColorRange colorrange = Options.ColorRange;
                                bool disableThreading = Options.DisableThreading;
                                bool disableCompensation = Options.DisableCompensation;
                                bool ignoreDuration = Options.IgnoreDuration;
                                bool deClick = Options.DeClick;
                                GammaAndPremul hint = Hint;
                                NullTextureImage nt = (NullTextureImage)_NoMovieColor.Value;
				// No override buffer size is passed from this node, so it is always 0.
				bool audd = AudioFlags.HasFlag(AudioFlags.MergeMonoStreams);
				uint obs = 0;

				var ps = new ClipPlayerPS(
								hash, 
								fileUri, 
								mode,
								bufCount,
								async,
								stream,
								autoMip,
								playmode,
								videoStream,
								audioStr,

								clipStart,
								loopStart,
								loopEnd,
								clipEnd,
								loopMode,
								en, 
								di,
								colorspace,
								colorrange,
                                                                disableThreading,
                                                                disableCompensation,
                                                                ignoreDuration,
                                                                deClick,
                                                                hint,
                                                                nt,
								ovrr,
								audd,
								obs);

				bool enabledChanged; bool autoPlayChanged;
				// With the clip disabled and DoNotLoadMetaData set, no resource is requested at
				// all, so Width, Height, Duration and Meta stay at their -1 or empty defaults.
				if (_Enabled.Value || !Options.DoNotLoadMetaData) {
					// Enabled and AutoPlay are left out of IsResourceEqual, so toggling either one
					// only reaches the existing player instead of rebuilding the resource.
					if (!lastPS.IsResourceEqual(ps, out enabledChanged, out autoPlayChanged)) {
						// lastPS changes only when a new resource is requested. It starts as the
						// default struct, so the first A validation requests a resource unless
						// every field equals its default. The current resource is passed as reuse,
						// so GenerateResource can update it in place.
						lastPS = ps;
						this.resClipPlayer = (VResClipPlayer)renderer.ResourceManager.GetResource(this, this.resClipPlayer, ClipPlayerRG.SINGLETON, lastPS, device);
					} else {
						if (this.resClipPlayer != null && this.resClipPlayer.Player != null) {
							// Only a switch to enabled is applied here; a switch to disabled goes
							// through disablePending so that the GPU memory accounting runs first.
							if (enabledChanged && _Enabled.Value)
								this.resClipPlayer.Player.Enabled = _Enabled.Value;

							// The play mode is the one computed for playFirstImage, so AutoPlay
							// switched on while a controller is attached still gives Pause.
							if (autoPlayChanged)
								this.resClipPlayer.Player.Play(playFirstImage ? (Reverse ? PlayMode.Backward : PlayMode.Forward) : PlayMode.Pause);
						}
					}
				}
				// When Enabled is false the player is loaded enabled and switched off later,
				// either in the B branch or once it has reached Seeked in the Z branch; this flag
				// carries that pending request between passes.
				disablePending = !_Enabled.Value;

				IVideoPlayer cur = resClipPlayer != null ? resClipPlayer.Player : null;
				// Publishing a different resource as the texture raises a, so consumers pick it
				// up.
				if (_Texture.SetValue(resClipPlayer))
					groups |= BGroup.a;

                                // Error fires on every A validation that leaves no player.
                                if (resClipPlayer == null || resClipPlayer.Player == null)
					_Error.EnqueueFire(EventArgs.Empty);

                                // playerEnabled records the enabled state that the GPU memory
                                // accounting last used, so the B and Z branches update that
                                // accounting once per transition.
                                if (cur != null)
                                    playerEnabled = cur.Enabled;
                                else
                                    playerEnabled = false;
                                
                                // When the player instance changes, the metadata cache is replaced
                                // with an empty list rather than null, so the Z branch sees a
                                // difference and rebuilds Meta from the new player.
                                if (old != cur) {
					lastMetadata = new List<Tuple<int, string, string, string>>();
					if (_Meta.SetValue(""))
						groups |= BGroup.a;
				}

				// The scene activity follows the site's pipe index: an index of 0 or more marks
				// the player as active.
				UpdateSceneActive();
			}

			if ((groups & BGroup.B) != 0) {
				// While a disable is pending, an already disabled clip is left alone so that it
				// can finish loading; re-enabling cancels the pending disable.
				if (resClipPlayer != null && resClipPlayer.Player != null && (!disablePending || _Enabled.Value)) {
					if (_Enabled.Value)
						disablePending = false;

                                        // The GPU memory values are refreshed before the player is
                                        // disabled, and playerEnabled records the state so the
                                        // refresh is not repeated.
                                        if(playerEnabled && !_Enabled.Value) {
                                            renderer.ResourceManager.UpdateGPUMemoryValues(resClipPlayer, true);
                                            playerEnabled = false;
                                        }

					// Enabled is pushed on every B validation that passes the check above, even
					// when it has not changed.
					resClipPlayer.Player.Enabled = _Enabled.Value;
				}
			}

			if ((groups & BGroup.C) != 0 || (groups & BGroup.A) != 0) {
				IVideoPlayer ply = resClipPlayer != null ? resClipPlayer.Player : null;
				if(ply != null && Enabled) {
					// Scrub holds the player paused and seeks to SeekTo on every C or A
					// validation, so binding SeekTo gives continuous scrubbing.
					ply.ForcePause(Scrub);
					if(Scrub)
						ply.Seek(_SeekTo.Value);
				}
			}

			// Group E holds the controller property, so a change to it links or unlinks the
			// controller.
			if ((groups & BGroup.E) != 0)
				((IGraphControl)this).ValidateControllerProperty();

			// didn't check for C along, because static onlu, too clunky
			if ((groups & BGroup.D) != 0 || (groups & BGroup.A) != 0 || (groups & BGroup.E) != 0) {

				IVideoPlayer ply = resClipPlayer != null ? resClipPlayer.Player : null;
				// With a player, the direction, audio streams and loop points are reapplied.
				// Volume is a percentage, so 100 passes a gain of 1.0 to the stream parameters and
				// 50 passes 0.5.
				if (ply != null) {

					// This restarts an already playing player in the current direction so that a
					// change of Reverse takes effect; a controlled clip is left to its controller.
					if (!IsControlled && resClipPlayer.Player.IsPlaying)
						resClipPlayer.Player.Play(_Reverse.Value ? PlayMode.Backward : PlayMode.Forward);

					// Audio stream settings are pushed only while Audio is on; turning Audio off
					// here leaves the last settings on the player.
					if (_Audio.Value)
						ply.SetAudioStreams(PgAudioStream.GetAudioStreamPara(_AudioStreams.Value, _Volume.Value / 100.0f));

					// The loop points are clamped the same way as in the A branch, so a bound
					// change takes effect on the player directly.
					float clipbegin = ControlBegin;
					float loopbegin = ControlLoopBegin;
					float loopEnd = ControlLoopEnd;
					float clipend = ControlEnd;

					if (clipbegin < 0.0f)
						clipbegin = 0.0f;
					if (loopbegin < 0.0f)
						loopbegin = 0.0f;
					if (loopEnd == float.MaxValue)
						loopEnd = -1.0f;
					if (clipend == float.MaxValue)
						clipend = -1.0f;

					ply.SetLoopPoints(clipbegin, loopbegin, loopEnd, clipend);
					ply.SetLoopMode((_Loop.Value || controller != null) ? LoopMode.Normal : LoopMode.Disable);
				}
			}

			// Copies the player's state into the output properties; each value that changes raises
			// a, except Position and MemoryMB, which raise z.
			if ((groups & BGroup.Z) != 0) {

				IVideoPlayer cur = resClipPlayer != null ? resClipPlayer.Player : null;

				var valid = resClipPlayer != null && resClipPlayer.IsValid;
				if (resValid != valid) {
					resValid = valid;
					groups |= BGroup.a;
				}

				// A new texture from the player also raises a.
				if (cur != null && cur.CheckTextureChangeAndReset())
					groups |= BGroup.a;

				var meta = cur != null ? cur.Metadata : null;
				// This is a reference comparison, so Meta is rebuilt only when the player returns
				// a different list object.
				if (lastMetadata != meta) {
					lastMetadata = meta;

					// Missing metadata clears Meta; metadata that fails to convert to XML clears
					// it too.
					if (lastMetadata == null) {
						if (_Meta.SetValue(""))
							groups |= BGroup.a;
					} else {
						try {
							if (_Meta.SetValue(GenerateXmlMetaData(lastMetadata).ToString()))
								groups |= BGroup.a;
						} catch (Exception) {
							if (_Meta.SetValue(""))
								groups |= BGroup.a;
						}
					}
				}

				AVError err;
				// With no resource at all the error code stays Ok; a resource without a player
				// reports InternalError.
				if (resClipPlayer == null)
					err = AVError.Ok;
				else if (cur == null)
					err = AVError.InternalError;
				else
					err = cur.ErrorCode;

				if (_ErrorCode.SetValue((int)err)) {
					groups |= BGroup.a;

					// FileNotFound fires the Error event only when the code first changes to it,
					// because SetValue returns true only on a change.
					if (cur != null && cur.ErrorCode == AVError.FileNotFound)
						_Error.EnqueueFire(EventArgs.Empty);

					if (err != AVError.Ok) {
						VLog.Error(this, string.Format("Movie Clip error: {0}", err), VPopup.Never);
					}
				}


                                // Once the player reports being enabled again, its GPU memory is
                                // counted again, once per transition.
                                if(!playerEnabled && cur != null && cur.Enabled) {
                                    renderer.ResourceManager.UpdateGPUMemoryValues(resClipPlayer, false);
                                    playerEnabled = true;
                                }
                                

				if (_Position.SetValue(cur != null ? cur.Position : -1.0f))
					groups |= BGroup.z;
				
				if (_Duration.SetValue(cur != null ? cur.Duration : -1.0f))
					groups |= BGroup.a;
				if (_FPS.SetValue(cur != null ? cur.FrameRate : -1.0f))
					groups |= BGroup.a;
				if (_Width.SetValue(cur != null ? cur.Width : -1))
					groups |= BGroup.a;
				if (_Height.SetValue(cur != null ? cur.Height : -1))
					groups |= BGroup.a;
				// Aspect is reported only while the player is enabled; a disabled player gives -1.
				if (_Aspect.SetValue(cur != null && cur.Enabled ? cur.PixelAspect : -1.0f))
					groups |= BGroup.a;
				if (_IsPlaying.SetValue(cur != null ? cur.IsPlaying : false))
					groups |= BGroup.a;
				if (_IsEnabled.SetValue(cur != null ? cur.Enabled : false))
					groups |= BGroup.a;
				if (_IsLoaded.SetValue(cur != null ? cur.Loaded : false))
					groups |= BGroup.a;
				// Memory is reported in mebibytes rounded to one decimal. For example, 157286400
				// bytes gives 150.0.
				if (_MemoryMB.SetValue(cur != null ? (float)Math.Round(cur.Memory / 1048576f, 1) : 0.0f))
					groups |= BGroup.z;

				if (cur != null) {
					// Signals are pulled once per Z validation and each raised flag becomes one
					// queued event.
					var sig = cur.PullSignals();

					if (sig.HasFlag(AVSignals.AVS_Loaded))
						_Loaded.EnqueueFire(EventArgs.Empty);
					if (sig.HasFlag(AVSignals.AVS_Error))
						_Error.EnqueueFire(EventArgs.Empty);
					if (sig.HasFlag(AVSignals.AVS_Completed))
						_Completed.EnqueueFire(EventArgs.Empty);
					if (sig.HasFlag(AVSignals.AVS_Seeked))
						_Seeked.EnqueueFire(EventArgs.Empty);
					if (sig.HasFlag(AVSignals.AVS_Looped))
						_Looped.EnqueueFire(EventArgs.Empty);


					// Disabling is deferred until the player reaches at least the Seeked state, so
					// a clip disabled while loading still loads far enough to report its metadata
					// and first frame before it is switched off.
					if (disablePending && cur.State >= AVPlayerState.PS_Play) {
						if (resClipPlayer != null && resClipPlayer.Player != null) {
                                                    if(playerEnabled && !_Enabled.Value) {
                                                        renderer.ResourceManager.UpdateGPUMemoryValues(resClipPlayer, true);
                                                        playerEnabled = false;
                                                    }

                                                    resClipPlayer.Player.Enabled = _Enabled.Value;
                                                }

						disablePending = false;
					}

				}
			}
			return groups;
		}

		/// <summary>
		/// Builds an info element from tuples in which Item1 is the stream index, Item3 the entry
		/// name and Item4 the value. For example, (-1, title, A), (0, streamtype, video) and (0,
		/// codec, x) give a container element holding a meta named title with text A, then a stream
		/// element with index 0, a streamtype attribute of video, and a meta named codec with text
		/// x.
		/// </summary>
		[Localizable(false)]
		internal static XElement GenerateXmlMetaData(List<Tuple<int, string, string, string>> lastMetadata) {
			XElement ret = new XElement("info");
			XElement container = null;
			StringBuilder sb;

			int? lastIdx = null;

			foreach(var tup in lastMetadata) {
				// Tuples are grouped by Item1 into consecutive runs, so the input must be ordered
				// by index; a later run with an earlier index starts a second element. Negative
				// indices become "container" with no index attribute.
				if(lastIdx != tup.Item1) {
					lastIdx = tup.Item1;
					container = new XElement(tup.Item1 < 0 ? "container" : "stream");
					ret.Add(container);
					if(tup.Item1 >=0)
						container.Add(new XAttribute("index", tup.Item1));
				}

				sb = new StringBuilder(tup.Item4);
				// Control characters are replaced by spaces so that the values serialize as valid
				// XML text.
				for(int i=0; i<sb.Length; i++) {
					// For example, a tab or a newline inside a value becomes a space.
					if(char.IsControl(sb[i]) || sb[i] < ' ')
						sb[i] = ' ';
				}

				// An entry named "streamtype" becomes an attribute, so a second one for the same
				// stream throws on the duplicate attribute name; the caller catches that and
				// clears Meta.
				if(tup.Item3 == "streamtype")
					container.Add(new XAttribute("streamtype", sb.ToString()));
				else
					container.Add(
						new XElement("meta",
							new XAttribute("name", tup.Item3),
							sb.ToString()
						));
			}
			return ret;
		}

		#region IGlobalComponent Members
		void IGlobalComponent.Activate(VRenderer renderer, int delay) {
			if (UserStartupOptions.Testing) {
				this.Restart(this, EventArgs.Empty);
			} else {
				// Only a clip that was playing when the component was deactivated is resumed. In
				// testing mode every clip restarts instead.
				if (wasPlayingOnDeactivate) {
					wasPlayingOnDeactivate = false;
					this.Play(this, EventArgs.Empty);
				}

			}
		}

		void IGlobalComponent.Deactivate() {
			IVideoPlayer cur = resClipPlayer != null ? resClipPlayer.Player : null;
			// The playing state is read before Pause, because Pause clears wasPlayingOnDeactivate.
			bool wpOD = (cur != null && cur.IsPlaying);

			this.Pause(this, EventArgs.Empty);

			wasPlayingOnDeactivate = wpOD;
		}

		void IGlobalComponent.DeviceReset(VRenderer renderer) {
		}

		void IGlobalComponent.DeviceCreated(VRenderer renderer) {
		}

		#endregion

		#region ISceneModifiedNotifictation Members

		public void SceneHierarchyModified() {
		}

		#endregion


		#region IUriLoader Members
		/// <summary>
		/// In the optimization context, the File member goes to VModule's optimizer. Otherwise the
		/// file is reported only when its URI would be serialized, and null means there is no URI.
		/// </summary>
		Uri[] IUriLoader.GetURIs(UriManager uriManager, object context) {
			if (context == VModule.OptimizationContext)
				return VModule.OptimizeUriLoader(this._File);

			if (_File == null || !_File.ShouldSerializeUri())
				return null;

			return new Uri[] { _File.Value };
		}

		/// <summary>
		/// Used in two passes: with test set, it only reports whether the file can be changed,
		/// which fails when File is bound. Otherwise it stores the new URI and invalidates File's
		/// groups, which reloads the player in the A branch.
		/// </summary>
		public bool SetNewUri(Uri newUri, Uri oldUri, bool test) {
			if (!test) {
				this._File.SetValue(newUri);
				Invalidate(_File.BGroup);
			} else {
				// A bound File cannot be retargeted, so the test step refuses it.
				if (this._File.IsBound)
					return false;
			}
			return true;
		}
		#endregion

		#region IPipeIndexDependant Members

		/// <summary>
		/// The pipe index seen at the last A validation; null until then.
		/// </summary>
		private int? lastPipeIndex;

		/// <param name="newPipeIndex">the new pipe index value or null</param>
		public void PipeIndexChanged(int? newPipeIndex) {
			// A pipe index change revalidates group A, because whether AutoPlay starts playback
			// depends on the index.
			if (newPipeIndex != lastPipeIndex) {
				Invalidate(BGroup.A);
				UpdateSceneActive();
			}
		}

		/// <summary>
		/// Reads the site's current pipe index rather than a passed value and does nothing until a
		/// player exists; ValidateComponent2 calls it again at the end of every A validation.
		/// </summary>
		private void UpdateSceneActive() {
			if (resClipPlayer != null) {
				var ply = resClipPlayer.Player;
				if (ply != null) {
					var idx = Site.PipeIndex;
					resClipPlayer.Player.SetSceneActive(idx != null && idx.Value >= 0);
				}
			}
		}

		#endregion

		/// <summary>
		/// Set in A when Enabled is false, and cleared once the player is switched off in B or Z,
		/// or when Enabled turns true again.
		/// </summary>
		bool disablePending;

		/// <summary>
		/// The current resource; replaced in the A branch and read by every other branch and by the
		/// playback handlers.
		/// </summary>
		VResClipPlayer resClipPlayer;
		/// <summary>
		/// Enabled state that the GPU memory accounting was last updated for.
		/// </summary>
		bool playerEnabled;

		/// <summary>
		/// Parameter set of the last requested resource; compared with the new one in the A branch.
		/// </summary>
		ClipPlayerPS lastPS;
		/// <summary>
		/// Last metadata list seen; the Z branch compares it by reference.
		/// </summary>
		List<Tuple<int, string, string, string>> lastMetadata;

		/// <summary>
		/// Last validity reported through a; null makes the next Z pass raise a.
		/// </summary>
		bool? resValid;
		/// <summary>
		/// Set by Deactivate and consumed by Activate, which resumes playback only when it is true.
		/// </summary>
		bool wasPlayingOnDeactivate;
	}
}
