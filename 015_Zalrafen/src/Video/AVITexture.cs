/*
 * Shows a movie clip as a texture node whose file, audio and cue settings are bindable properties.
 * Validation turns these into a filter-graph texture taken from the renderer's resource manager. A
 * nested generator builds a MovieGraph for each PS key when the active profile supplies the chosen
 * audio output device, and it rebuilds or drops the texture on device reset or loss.
 * ValidateComponent2 looks at which groups changed and reloads the file, pushes loop, volume and
 * balance, sets seek windows and preloads a cued clip. The playback commands seek and run the
 * current graph, and its Complete event drives looping, cue swaps and the Complete, Swapping and
 * Swapped events.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Microsoft.DirectX;
using d3d = Microsoft.DirectX.Direct3D;
using DShowInternal = Zalrafen.Video.DirectShowInterface2;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;

using Zalrafen.Util;

namespace Zalrafen.Video
{
	[Zalrafen.Kernel.CModel.VToolBoxItem("Movie Clip", "Movie", "Icons.Movie.png", "Zalrafen.Nodes.Design", BaseItem = typeof(Zalrafen.ImageProc.TextureBase), ParentItem = typeof(Zalrafen.ImageProc.SetTexture))]
	[System.ComponentModel.Category("Texture")]
	[Zalrafen.Kernel.CModel.ClassIconAttribute("Icons.Movie.png", "Zalrafen.Nodes.Design")]
	[System.ComponentModel.Browsable(true)]
	public class AVITexture : Zalrafen.ImageProc.TextureBase, Zalrafen.Kernel.CModel.IValueGenerator, Zalrafen.Kernel.CModel.IDynamicIcon, Zalrafen.Kernel.CModel.IUriLoader, Zalrafen.Kernel.Sys.IGlobalComponent, Zalrafen.Kernel.CModel.IManagedCategories
	{
		#region Resource Generator

		/// <summary>
		/// Key handed to the resource manager: two requests share a resource only if owner hash,
		/// URI, audio ordinal, alpha flag and interlace mode all match.
		/// </summary>
		struct PS
		{ // texture parameter set
			/// <summary>
			/// Hash of the owning component, so the same file used by two nodes yields two separate
			/// keys.
			/// </summary>
			public int playersHash;
			public Zalrafen.Kernel.IO.ZalrafenUri URI;
			public int Ordinal;
			/// <summary>
			/// Stored as -1 for true and 0 for false; GenerateResource treats any nonzero value as
			/// true.
			/// </summary>
			public int ForceAlpha;
			public InterlaceMode Interlace;
			
			/// <summary>
			/// Captures the owner's hash at construction, so player must not be null.
			/// </summary>
			public PS(Zalrafen.Kernel.IO.ZalrafenUri URI, Zalrafen.Kernel.CModel.IVComponent player, int Ordinal, bool ForceAlpha, InterlaceMode Interlace)
			{
				playersHash = player.GetHashCode();
				this.URI = URI;
				this.Ordinal = Ordinal;
				this.ForceAlpha = ForceAlpha ? -1 : 0;
				this.Interlace = Interlace;
			}

			public override string ToString()
			{
				return string.Format("PS Movie: #{0}, {1}, audio {2} Alpha={3} Interlace={4}", playersHash, URI, Ordinal, ForceAlpha, Interlace);
			}
		}

		/// <summary>
		/// Builds and maintains VResFilterGraphTexture resources for PS keys; stateless, so the
		/// single shared instance serves every AVITexture.
		/// </summary>
		class AVIResourceGenerator : Zalrafen.Kernel.Gfx.IResourceGeneratorEx
		{
			public static AVIResourceGenerator Singleton = new AVIResourceGenerator();
			
			#region IResourceGenerator Members
			/// <summary>
			/// Resolves the URI to a playable location, builds a MovieGraph only when the active
			/// profile yields an audio device for the ordinal, and then fills either the reused
			/// resource or a new one. If the URI is null, no device is found or construction
			/// throws, the resource still comes back, holding a null texture and graph.
			/// </summary>
			public Zalrafen.Kernel.Gfx.VResource GenerateResource(Zalrafen.Kernel.CModel.IVComponent creator, Zalrafen.Kernel.Gfx.VResourceManager manager, Zalrafen.Kernel.Gfx.VResource reuse, System.ValueType parameterSet, Zalrafen.Kernel.Gfx.VDevice device)
			{
				AVITexture.PS ps = (AVITexture.PS) parameterSet;
				FilterGraph fg = null;
				d3d.Texture t = null;
				// Carries the URI text into the resource; stays empty when no URI is set.
				string debug = "";

				if (ps.URI != null)
				{
					debug = ps.URI.ToString();
					try
					{
						long start, end;
						string loc;
						string scheme = ps.URI.Scheme.ToLower();
						try
						{
							loc = manager.Renderer.UriManager.GetLocalFSPath(ps.URI, out start, out end);
						}
						catch
						{
							// File and Zalrafen URIs must resolve to a local path, so their
							// failure propagates to the outer catch; other schemes fall back to
							// the raw URI string.
							if (ps.URI.IsFile || ps.URI.IsZalrafen) throw;
							loc = ps.URI.ToString();
						}

						int ordinal = ps.Ordinal;

						// use setup profile to see if the correct audio device is present
						if (Zalrafen.Kernel.Sys.ActiveProfile.Profile != null)
						{
							// Without an active profile, or without an audio-output entry in it,
							// no movie is created.
							IProfile_AudioOutput p_audio = Zalrafen.Kernel.Sys.ActiveProfile.Profile[HardwareSetType.AudioOutput] as IProfile_AudioOutput;
							if (p_audio != null)
							{
								AudioOutputDevice device2 = null;
								try
								{
									// A failing lookup is swallowed and leaves device2 null, which
									// skips movie creation.
									device2 = p_audio.GetAudioOutputDevice(ordinal);
								}
								catch { }
								
								if (device2 != null)
								{
									// create movie
									MovieGraph movie = new MovieGraph(device.Device, device2, loc, ps.ForceAlpha != 0, ps.Interlace);
									fg = movie;
									t = movie.Texture;
								}
							}
						}
					}
					catch (Exception ex)
					{
						// Errors are logged, not thrown, so validation continues with an empty
						// resource.
						Zalrafen.Kernel.VLog.Error("MovieClip", "Failed to initialize Movie Filtergraph", ex);
					}
				}

				// When the manager offers an existing resource it is refilled in place through Set
				// instead of being replaced.
				if (reuse != null)
				{
					((VResFilterGraphTexture) reuse).Set(t, fg, debug);

					// Marked profile dependent on both paths, since the result depends on the
					// profile's audio device list.
					reuse.IsProfileDependent = true;
					return reuse;
				}
				else
				{
					VResFilterGraphTexture rfgt = new VResFilterGraphTexture(manager, device, t, fg, debug);
					rfgt.IsProfileDependent = true;
					return rfgt;
				}
			}

			/// <summary>
			/// After a device reset, lets the graph rebuild against the new device and then
			/// installs its current texture; resources without a MovieGraph get a null texture.
			/// </summary>
			public void DeviceReset(Zalrafen.Kernel.Gfx.VResourceManager manager, Zalrafen.Kernel.Gfx.VDevice vDevice, Zalrafen.Kernel.Gfx.VResource res) 
			{
				VResFilterGraphTexture resFg = res as VResFilterGraphTexture;
				if (resFg != null)
				{
					MovieGraph fg = resFg.FilterGraph as MovieGraph;
					if (fg != null)
					{
						fg.DeviceReset(vDevice.Device);
						resFg.SetTextureInternal(fg.Texture);
					}
					else
					{
						resFg.SetTextureInternal(null);
					}
				}
			}

			/// <summary>
			/// Notifies the graph of the lost device and always clears the resource texture,
			/// because it is invalid until DeviceReset runs.
			/// </summary>
			public void DeviceLost(Zalrafen.Kernel.Gfx.VResourceManager manager, Zalrafen.Kernel.Gfx.VDevice vDevice, Zalrafen.Kernel.Gfx.VResource res) 
			{
				VResFilterGraphTexture resFg = res as VResFilterGraphTexture;
				if (resFg != null)
				{
					MovieGraph fg = resFg.FilterGraph as MovieGraph;
					if (fg != null)
					{
						fg.DeviceLost(vDevice.Device);
					}
					resFg.SetTextureInternal(null);
				}
			}
			#endregion
		}

		#endregion


		#region Properties

		#region IO

		/// <summary>
		/// Index into the active profile's audio output devices; it is part of the PS key, so
		/// changing it yields a different resource.
		/// </summary>
		Zalrafen.Kernel.CModel.VInt32 _Ordinal;
		[System.ComponentModel.Category("Device")]
		[Zalrafen.Kernel.CModel.MinMax(0)]
		[Zalrafen.Kernel.CModel.VProfile(Zalrafen.Kernel.CModel.HardwareSetType.AudioOutput)]
		[System.ComponentModel.DefaultValue(0)]
		public int Ordinal
		{
			get { return _Ordinal.Value; }
			set { _Ordinal.SetValue(value); }
		}

		Zalrafen.Kernel.CModel.VUri _File;
		[System.ComponentModel.Category("Movie")]
		[Zalrafen.Kernel.CModel.Sort(1)]
		[Zalrafen.Kernel.IO.DataPool(Zalrafen.Kernel.IO.DataPool.Movies)]
		[System.ComponentModel.Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof (System.Drawing.Design.UITypeEditor))]
		[VBindable]
		[System.ComponentModel.DefaultValue(null)]
		public ZalrafenUri File
		{
			get { return _File.Value; }
			set { _File.SetValue(value); }
		}

		Zalrafen.Kernel.CModel.VBoolean _Loop;
		[System.ComponentModel.Category("Movie")]
		[Zalrafen.Kernel.CModel.Sort(2)]
		[Zalrafen.Kernel.CModel.VBindable()]
		[System.ComponentModel.DefaultValue(false)]
		public bool Loop
		{
			get { return _Loop.Value; }
			set { _Loop.SetValue(value); }
		}

		Zalrafen.Kernel.CModel.VBoolean _Alpha;
		[System.ComponentModel.Category("Movie")]
		[Zalrafen.Kernel.CModel.Sort(3)]
		[Zalrafen.Kernel.CModel.VBindable()]
		[System.ComponentModel.DefaultValue(false)]
		public bool Alpha
		{
			get { return _Alpha.Value; }
			set { _Alpha.SetValue(value); }
		}

		Zalrafen.Kernel.CModel.VInt32 _Interlace;
		[Zalrafen.Kernel.CModel.VBindable]
		[System.ComponentModel.Category("Movie")]
		[Zalrafen.Kernel.CModel.Sort(4)]
		[System.ComponentModel.DefaultValue(InterlaceMode.None)]
		public InterlaceMode Interlace
		{
			// Stored as an int pop and cast back, so values outside the enum pass through
			// unchanged.
			get { return (InterlaceMode)_Interlace.Value; }
			set { _Interlace.SetValue((int)value); }
		}

		Zalrafen.Kernel.CModel.VBoolean _AutoActivate;
		[Zalrafen.Kernel.CModel.Sort(5)]
		[Zalrafen.Kernel.CModel.VBindable()]
		[System.ComponentModel.Category("Movie")]
		[System.ComponentModel.DefaultValue(false)]
		public bool AutoActivate
		{
			get { return _AutoActivate.Value; }
			set { _AutoActivate.SetValue(value); }
		}

		Zalrafen.Kernel.CModel.VSingle _MovieStartTime;
		/// <summary>
		/// Movie start time in seconds (inclusive)
		/// </summary>
		[Zalrafen.Kernel.CModel.Sort(6)]
		[Zalrafen.Kernel.CModel.MinMaxAttribute(0f)]
		[Zalrafen.Kernel.CModel.VBindable()]
		[System.ComponentModel.Category("Movie")]
		[System.ComponentModel.DefaultValue(0f)]
		public float MovieStartTime
		{
			get { return _MovieStartTime.Value; }
			set { _MovieStartTime.SetValue(value); }
		}

		Zalrafen.Kernel.CModel.VSingle _MovieEndTime;
		/// <summary>
		/// Movie end time in seconds (inclusive). 
		/// 0f for no end time.
		/// </summary>
		[Zalrafen.Kernel.CModel.Sort(7)]
		[Zalrafen.Kernel.CModel.VBindable()]
		[System.ComponentModel.Category("Movie")]
		[System.ComponentModel.DefaultValue(0f)]
		public float MovieEndTime
		{
			get { return _MovieEndTime.Value; }
			set { _MovieEndTime.SetValue(value); }
		}

		/// <summary>
		/// Output only: written by SetPosition whenever the main graph is seeked, and 0 when the
		/// clip cannot report a duration.
		/// </summary>
		Zalrafen.Kernel.CModel.VSingle _MovieDuration;
		[System.ComponentModel.Category("Movie")]
		[Zalrafen.Kernel.CModel.VBindable(Zalrafen.Kernel.CModel.VBindableSupport.Output)]
		public float MovieDuration 
		{
			get 
			{
				return _MovieDuration.Value;
			}
		}

		/// <summary>
		/// Backed by an int pop but exposed as float; set from the graph's clip size during CLocal
		/// validation and reset to 0 when no movie is loaded.
		/// </summary>
		Zalrafen.Kernel.CModel.VInt32 _MovieWidth;
		[System.ComponentModel.Category("Movie")]
		[Zalrafen.Kernel.CModel.VBindable(Zalrafen.Kernel.CModel.VBindableSupport.Output)]
		public float MovieWidth 
		{
			get 
			{ 
				return _MovieWidth.Value; 
			}
		}

		Zalrafen.Kernel.CModel.VInt32 _MovieHeight;
		[System.ComponentModel.Category("Movie")]
		[Zalrafen.Kernel.CModel.VBindable(Zalrafen.Kernel.CModel.VBindableSupport.Output)]
		public float MovieHeight 
		{
			get 
			{ 
				return _MovieHeight.Value; 
			}
		}

		Zalrafen.Kernel.CModel.VSingle _MovieFPS;
		[System.ComponentModel.Category("Movie")]
		[Zalrafen.Kernel.CModel.VBindable(Zalrafen.Kernel.CModel.VBindableSupport.Output)]
		public float MovieFPS 
		{
			get 
			{ 
				return _MovieFPS.Value; 
			}
		}

		/// <summary>
		/// Percent of full volume; ValidateComponent2 maps it to a logarithmic attenuation in
		/// hundredths of a decibel.
		/// </summary>
		Zalrafen.Kernel.CModel.VSingle _Volume;
		[System.ComponentModel.Category("Audio")]
		[Zalrafen.Kernel.CModel.Percentage]
		[System.ComponentModel.DefaultValue(100f)]
		[Zalrafen.Kernel.CModel.VBindable]
		[Zalrafen.Kernel.CModel.MinMax(0f, 100f, 1f)]
		[Zalrafen.Kernel.CModel.Sort(1)]
		public float Volume
		{
			get { return _Volume.Value; }
			set { _Volume.SetValue(value); }
		}

		/// <summary>
		/// -100 is full left and 100 full right; converted to a signed attenuation of the opposite
		/// channel in ValidateComponent2.
		/// </summary>
		Zalrafen.Kernel.CModel.VSingle _Balance;
		[System.ComponentModel.Category("Audio")]
		[System.ComponentModel.DefaultValue(0f)]
		[Zalrafen.Kernel.CModel.VBindable()]
		[Zalrafen.Kernel.CModel.MinMax(-100f, 100f, 1f, DisplayMode = Zalrafen.Kernel.CModel.MinMaxDisplayMode.OneZeroOne)]
		[Zalrafen.Kernel.CModel.Sort(2)]
		public float Balance
		{
			get { return _Balance.Value; }
			set { _Balance.SetValue(value); }
		}

		#endregion

		#region Input

		/// <summary>
		/// The groups this node handles in ValidateComponent2: CLocal reloads the file,
		/// CUpdatableBgValidate pushes loop and audio settings, FUserEditable1 resets seek windows
		/// and FUserEditable2 refreshes the cue. The FUserEditable4 outputs are not listed.
		/// </summary>
		protected override Zalrafen.Kernel.CModel.BGroup InputGroups
		{
			get
			{
				return
					Zalrafen.Kernel.CModel.BGroup.CLocal |
					Zalrafen.Kernel.CModel.BGroup.CUpdatableBgValidate |
					Zalrafen.Kernel.CModel.BGroup.FUserEditable2 |
					Zalrafen.Kernel.CModel.BGroup.FUserEditable1 |
					Zalrafen.Kernel.CModel.BGroup.CStaticInvoke;
			}
		}

		/// <summary>
		/// The clip to play next, loaded as a second resource while the current one plays and moved
		/// into File by DoSwap.
		/// </summary>
		Zalrafen.Kernel.CModel.VUri _Cue;
		[System.ComponentModel.Category("Cue")]
		[Zalrafen.Kernel.CModel.Sort(1)]
		[Zalrafen.Kernel.IO.DataPool(Zalrafen.Kernel.IO.DataPool.Movies)]
		[System.ComponentModel.Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof (System.Drawing.Design.UITypeEditor))]
		[Zalrafen.Kernel.CModel.VBindable()]
		[System.ComponentModel.DefaultValue(null)]
		public ZalrafenUri Cue
		{
			get { return _Cue.Value; }
			set { _Cue.SetValue(value); }
		}

		/// <summary>
		/// None disables cueing; Automatic swaps as soon as the current clip completes; Manual only
		/// fires Swapping and waits for the Swap method.
		/// </summary>
		Zalrafen.Kernel.CModel.VInt32 _CueMode;
		[System.ComponentModel.Category("Cue")]
		[Zalrafen.Kernel.CModel.Sort(2)]
		[Zalrafen.Kernel.CModel.VBindable()]
		[System.ComponentModel.DefaultValue(AVICueMode.None)]
		public AVICueMode CueMode
		{
			get { return (AVICueMode)_CueMode.Value; }
			set { _CueMode.SetValue((int)value); }
		}
		
		Zalrafen.Kernel.CModel.VSingle _CueStartTime;
		[System.ComponentModel.Category("Cue")]
		[Zalrafen.Kernel.CModel.Sort(3)]
		[Zalrafen.Kernel.CModel.MinMaxAttribute(0f)]
		[Zalrafen.Kernel.CModel.VBindable()]
		[System.ComponentModel.DefaultValue(0f)]
		public float CueStartTime
		{
			get { return _CueStartTime.Value; }
			set { _CueStartTime.SetValue(value); }
		}

		Zalrafen.Kernel.CModel.VSingle _CueEndTime;
		[System.ComponentModel.Category("Cue")]
		[Zalrafen.Kernel.CModel.Sort(4)]
		[Zalrafen.Kernel.CModel.VBindable()]
		[System.ComponentModel.DefaultValue(0f)]
		public float CueEndTime
		{
			get { return _CueEndTime.Value; }
			set { _CueEndTime.SetValue(value); }
		}

		#endregion

		#endregion


		#region Constructor

		/// <summary>
		/// Each pop is created with the group whose change should trigger its part of
		/// ValidateComponent2, for example CLocal for File so that a new URI reloads the resource.
		/// </summary>
		public AVITexture(Zalrafen.Kernel.CModel.VSite site, string name)
			: base(site, name)
		{
			// init pops
			_File = new Zalrafen.Kernel.CModel.VUri(Zalrafen.Kernel.CModel.BGroup.CLocal, this);
			_Loop = new Zalrafen.Kernel.CModel.VBoolean(Zalrafen.Kernel.CModel.BGroup.CUpdatableBgValidate, this, false);
			_Alpha = new Zalrafen.Kernel.CModel.VBoolean(Zalrafen.Kernel.CModel.BGroup.CLocal, this, false);
			_Interlace = new Zalrafen.Kernel.CModel.VInt32(Zalrafen.Kernel.CModel.BGroup.CLocal, this, (int)InterlaceMode.None);

			_Volume = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.CUpdatableBgValidate, this, 100f);
			_Balance = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.CUpdatableBgValidate, this, 0.0f);

			_MovieStartTime = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.FUserEditable1, this, 0);
			_MovieEndTime = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.FUserEditable1, this, 0);
			_MovieDuration = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.FUserEditable4, this, 0);

			_MovieWidth = new Zalrafen.Kernel.CModel.VInt32(Zalrafen.Kernel.CModel.BGroup.FUserEditable4, this, 0);
			_MovieHeight = new Zalrafen.Kernel.CModel.VInt32(Zalrafen.Kernel.CModel.BGroup.FUserEditable4, this, 0);
			_MovieFPS = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.FUserEditable4, this, 0);

			_CueStartTime = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.FUserEditable1, this, 0);
			_CueEndTime = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.FUserEditable1, this, 0);


			// Each VStaticMethod is bound to the private handler of the same name (Prepare, Play,
			// Pause, Continue, Stop), so renaming a handler means changing these strings.
			this._Prepare = new VStaticMethod(Zalrafen.Kernel.CModel.BGroup.CStaticInvoke, this, "Prepare", "Prepare");
			this._Play = new VStaticMethod(Zalrafen.Kernel.CModel.BGroup.CStaticInvoke, this, "Play", "Play");
			this._Pause = new VStaticMethod(Zalrafen.Kernel.CModel.BGroup.CStaticInvoke, this, "Pause", "Pause");
			this._Continue = new VStaticMethod(Zalrafen.Kernel.CModel.BGroup.CStaticInvoke, this, "Continue", "Continue");
			this._Stop = new VStaticMethod(Zalrafen.Kernel.CModel.BGroup.CStaticInvoke, this, "Stop", "Stop");

			this._AutoActivate = new Zalrafen.Kernel.CModel.VBoolean(Zalrafen.Kernel.CModel.BGroup.CUpdatableBgValidate, this, false);

			_Complete =  new VStaticEvent(Zalrafen.Kernel.CModel.BGroup.FStaticEvent1, this, "Complete", "Events", "occurs if the media has been completely played");

			_Ordinal = new Zalrafen.Kernel.CModel.VInt32(Zalrafen.Kernel.CModel.BGroup.CLocal, this, 0);

			// use very special settings for this pop
			this._File.Favored = true;
			this._Volume.Favored = true;
			this._Loop.Favored = true;

			this._Prepare.Favored = true;
			this._Play.Favored = true;
			this._Stop.Favored = true;
			this._Pause.Favored = true;
			this._Continue.Favored = true;

			this._AutoActivate.Favored = true;

			// Cue Mode

			_Cue = new Zalrafen.Kernel.CModel.VUri(Zalrafen.Kernel.CModel.BGroup.FUserEditable2, this);
			// Belongs to both CLocal and FUserEditable2, so changing the mode also triggers the
			// reload branch.
			_CueMode = new Zalrafen.Kernel.CModel.VInt32(Zalrafen.Kernel.CModel.BGroup.CLocal | Zalrafen.Kernel.CModel.BGroup.FUserEditable2, this, (int)AVICueMode.None);


			// Swap is built with an extra false argument, which the other methods do not take.
			this._Swap = new VStaticMethod(Zalrafen.Kernel.CModel.BGroup.FUserEditable2, this, "Swap", "Swap", false);

			this._Swapping = new VStaticEvent(BGroup.QSystem, this, "Swapping", "Cue");
			this._Swapped = new VStaticEvent(BGroup.QSystem, this, "Swapped", "Cue");
			this._EndOfCue = new VStaticEvent(BGroup.QSystem, this, "EndOfCue", "Cue");

		}


		#endregion


		#region Public Methods

		/// <summary>
		/// Pauses the current graph; it does nothing without a graph, and errors are ignored.
		/// </summary>
		[System.ComponentModel.Category("Movie Control")]
		[Zalrafen.Kernel.CModel.Icon("Icons.Pause.ico", "Zalrafen.Nodes.Design")]
		private void Pause(object sender, System.EventArgs e)
		{
			if (myFilterGraph != null)
			{
				try
				{
					myFilterGraph.Pause();
				}
				catch { }
			}
		}

		/// <summary>
		/// Resumes the current graph from where it stands, with no seek.
		/// </summary>
		[System.ComponentModel.Category("Movie Control")]
		[Zalrafen.Kernel.CModel.Icon("Icons.Continue.ico", "Zalrafen.Nodes.Design")]
		private void Continue(object sender, System.EventArgs e)
		{
			if (myFilterGraph != null)
			{
				try
				{
					myFilterGraph.Run();
				}
				catch { }
			}
		}

		/// <summary>
		/// Preloads the clip: it seeks to MovieStartTime with the stop also at that point, then
		/// runs, so the graph reaches its end at once and shows the first frame. completeDuePrepare
		/// marks the Complete event this causes so the handler ignores it.
		/// </summary>
		[System.ComponentModel.Category("Movie Control")]
		[Zalrafen.Kernel.CModel.Icon("Icons.Prepare.ico", "Zalrafen.Nodes.Design")]
		private void Prepare(object sender, System.EventArgs e)
		{
			if (myFilterGraph != null)
			{
				try
				{
					// test for IMediaSeeking, because the filtergraph does not has to be a movie (e.g. still image)
					if (myFilterGraph.mediaSeeking != null)
					{
						SetPosition(myFilterGraph, this._MovieStartTime.Value, float.NaN, true);
						myFilterGraph.Run();
						// Set only after Run succeeds; the Complete handler clears it again.
						this.completeDuePrepare = true;
					}
				}
				catch {}
			}
		}

		/// <summary>
		/// Seeks to the configured start and end window and runs; graphs without seeking, such as
		/// still images, are only run.
		/// </summary>
		[System.ComponentModel.Category("Movie Control")]
		[Zalrafen.Kernel.CModel.Icon("Icons.Play.ico", "Zalrafen.Nodes.Design")]
		private void Play(object sender, System.EventArgs e)
		{
			if (myFilterGraph != null)
			{
				try
				{
					// test for IMediaSeeking, because the filtergraph does not has to be a movie (e.g. still image)
					if (myFilterGraph.mediaSeeking != null)
					{
						SetPosition(myFilterGraph, this._MovieStartTime.Value, this._MovieEndTime.Value, true);
					}
					// Runs even when no seek took place, so non-seekable graphs still start.
					myFilterGraph.Run();
				}
				catch { }
			}
		}

		[System.ComponentModel.Category("Movie Control")]
		[Zalrafen.Kernel.CModel.Icon("Icons.Stop.ico", "Zalrafen.Nodes.Design")]
		private void Stop(object sender, System.EventArgs e)
		{
			if (myFilterGraph != null)
			{
				try
				{
					myFilterGraph.Stop();
				}
				catch { }
			}
		}

		/// <summary>
		/// Checks the cueMode field cached at the last FUserEditable2 validation, not the CueMode
		/// property.
		/// </summary>
		[System.ComponentModel.Category("Cue")]
		private void Swap(object sender, System.EventArgs e)
		{
			if (this.cueMode != AVICueMode.None) 
				DoSwap();
		}

		#endregion


		#region Serialize

		/// <summary>
		/// Write order must match the read order in Deserialize exactly; new fields go at the end
		/// together with a version bump.
		/// </summary>
		protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);    // Save base class first!
			// Version 10 is the newest layout; Deserialize gates each later addition on the
			// version it was introduced in.
			serializer.WriteVersion(10);

			serializer.Write(this._File);
			serializer.Write(this._Loop);
			serializer.Write(this._Volume);
			serializer.Write(this._Balance);

			serializer.Write(this._Pause);
			serializer.Write(this._Continue);
			serializer.Write(this._Play);
			serializer.Write(this._Stop);

			serializer.Write(this._AutoActivate);
			serializer.Write(this._Prepare);
			serializer.Write(this._Complete);
			serializer.Write(this._Ordinal);
			serializer.Write(this._Alpha);

			serializer.Write(this._Cue);
			serializer.Write(this._CueMode);
			serializer.Write(this._Swap);
			serializer.Write(this._Swapping);
			serializer.Write(this._Swapped);
			serializer.Write(this._EndOfCue);

			serializer.Write(this._Interlace);

			serializer.Write(this._MovieStartTime);
			serializer.Write(this._MovieEndTime);
			serializer.Write(this._MovieDuration);
			serializer.Write(this._CueStartTime);
			serializer.Write(this._CueEndTime);

			serializer.Write(this._MovieWidth);
			serializer.Write(this._MovieHeight);
			serializer.Write(this._MovieFPS);
		}

		/// <summary>
		/// Reads the fields in Serialize's order, creating defaults for those added after the
		/// stored version. Data older than 7 has no cue fields, and this method leaves them null
		/// for OnDeserialization to fill.
		/// </summary>
		protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);  // Load base class first!

			byte version = deserializer.ReadVersion(10);

			this._File = (Zalrafen.Kernel.CModel.VUri)deserializer.ReadObject();
			this._Loop = (Zalrafen.Kernel.CModel.VBoolean)deserializer.ReadObject();
			this._Volume = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
			this._Balance = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();

			this._Pause = (Zalrafen.Kernel.CModel.VStaticMethod)deserializer.ReadObject();
			this._Continue = (Zalrafen.Kernel.CModel.VStaticMethod)deserializer.ReadObject();
			this._Play = (Zalrafen.Kernel.CModel.VStaticMethod)deserializer.ReadObject();
			this._Stop = (Zalrafen.Kernel.CModel.VStaticMethod)deserializer.ReadObject();

			// Each block below matches a version step; its else branch rebuilds the pop with the
			// same group and default as the constructor.
			if (version >= 2)
				this._AutoActivate = (Zalrafen.Kernel.CModel.VBoolean)deserializer.ReadObject();
			else
				this._AutoActivate = new Zalrafen.Kernel.CModel.VBoolean(Zalrafen.Kernel.CModel.BGroup.CUpdatableBgValidate, this, false);

			if (version >= 3)
				this._Prepare = (Zalrafen.Kernel.CModel.VStaticMethod)deserializer.ReadObject();
			else
				this._Prepare = new VStaticMethod(Zalrafen.Kernel.CModel.BGroup.CStaticInvoke, this, "Prepare", "Prepare");

			if (version >= 4)
				this._Complete = (Zalrafen.Kernel.CModel.VStaticEvent)deserializer.ReadObject();
			else
				this._Complete =  new VStaticEvent(Zalrafen.Kernel.CModel.BGroup.FStaticEvent1, this, "Complete", "Events", "occurs if the media has been completely played");


			if (version >= 5)
				this._Ordinal = (Zalrafen.Kernel.CModel.VInt32)deserializer.ReadObject();
			else
				this._Ordinal = new Zalrafen.Kernel.CModel.VInt32(Zalrafen.Kernel.CModel.BGroup.CLocal, this, 0);

            if (version >= 6)
            {
                this._Alpha = (Zalrafen.Kernel.CModel.VBoolean)deserializer.ReadObject();
            }
            else
            {
    			this._Alpha = new Zalrafen.Kernel.CModel.VBoolean(Zalrafen.Kernel.CModel.BGroup.CLocal, this, false);
            }

			// No else branch here: cue fields stay null for older data and are created in
			// OnDeserialization.
			if (version >= 7)
			{
				this._Cue = (Zalrafen.Kernel.CModel.VUri)deserializer.ReadObject();
				this._CueMode = (Zalrafen.Kernel.CModel.VInt32)deserializer.ReadObject();
				this._Swap = (VStaticMethod)deserializer.ReadObject();
				this._Swapping = (VStaticEvent)deserializer.ReadObject();
				this._Swapped = (VStaticEvent)deserializer.ReadObject();
				this._EndOfCue = (VStaticEvent)deserializer.ReadObject();
			}

            if (version >= 8)
            {
                this._Interlace = (Zalrafen.Kernel.CModel.VInt32)deserializer.ReadObject();
            }
            else
            {
                this._Interlace = new Zalrafen.Kernel.CModel.VInt32(Zalrafen.Kernel.CModel.BGroup.CLocal, this, (int)InterlaceMode.None);
            }

			if (version >= 9)
			{
				this._MovieStartTime = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
				this._MovieEndTime = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
				this._MovieDuration = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
				this._CueStartTime = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
				this._CueEndTime = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
			}
			else
			{
				_MovieStartTime = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.FUserEditable1, this, 0);
				_MovieEndTime = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.FUserEditable1, this, 0);
				_MovieDuration = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.FUserEditable4, this, 0);
				_CueStartTime = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.FUserEditable1, this, 0);
				_CueEndTime = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.FUserEditable1, this, 0);
			}

			if (version >= 10)
			{
				this._MovieWidth = (Zalrafen.Kernel.CModel.VInt32)deserializer.ReadObject();
				this._MovieHeight = (Zalrafen.Kernel.CModel.VInt32)deserializer.ReadObject();
				this._MovieFPS = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
			}
			else
			{
				_MovieWidth = new Zalrafen.Kernel.CModel.VInt32(Zalrafen.Kernel.CModel.BGroup.FUserEditable4, this, 0);
				_MovieHeight = new Zalrafen.Kernel.CModel.VInt32(Zalrafen.Kernel.CModel.BGroup.FUserEditable4, this, 0);
				_MovieFPS = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.FUserEditable4, this, 0);
			}

		}

		/// <summary>
		/// Runs after Deserialize; a null _Cue means the data came from before version 7, so all
		/// cue pops and events are created here before the base class finishes.
		/// </summary>
		protected override void OnDeserialization(object sender)
		{
			if (this._Cue == null)
			{ // Init old ones from previous versions
				_Cue = new Zalrafen.Kernel.CModel.VUri(Zalrafen.Kernel.CModel.BGroup.FUserEditable2, this);
				_CueMode = new Zalrafen.Kernel.CModel.VInt32(Zalrafen.Kernel.CModel.BGroup.FUserEditable2, this, 0);


				this._Swap = new VStaticMethod(Zalrafen.Kernel.CModel.BGroup.FUserEditable2, this, "Swap", "Swap", false);

				this._Swapping = new VStaticEvent(BGroup.QSystem, this, "Swapping", "Cue");
				this._Swapped = new VStaticEvent(BGroup.QSystem, this, "Swapped", "Cue");
				this._EndOfCue = new VStaticEvent(BGroup.QSystem, this, "EndOfCue", "Cue");

			}

			base.OnDeserialization(sender);
		}

		#endregion


		#region Validating

		/// <summary>
		/// Handles changed groups in a fixed order: load the resource, push audio settings, refresh
		/// the cue, reset seek windows, then auto-play or prepare. Later steps depend on
		/// myFilterGraph being set by the first. The returned groups gain QTexturedObjects whenever
		/// the texture or its timing changed.
		/// </summary>
		protected override Zalrafen.Kernel.CModel.BGroup ValidateComponent2(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.CModel.BGroup groups)
		{
			if ((groups & Zalrafen.Kernel.CModel.BGroup.CLocal) != 0) // if file has changed, load
			{
				// On the very first CLocal validation with a cue mode set, both File and Cue are
				// cleared before loading, so no clip starts from saved values.
				if (!after_first_validation && this.CueMode != AVICueMode.None)
				{
					_File.Value = null;
					_Cue.Value = null;
				}

				// Passing the current texture as reuse lets the manager refill it; any change to
				// the PS fields produces a different key and therefore a fresh movie.
				VResFilterGraphTexture t = (VResFilterGraphTexture) renderer.ResourceManager.GetResource(this, this._Texture.Value, AVIResourceGenerator.Singleton, new PS(_File.Value, this, this._Ordinal.Value, this._Alpha.Value, this.Interlace), device, true);
				_Texture.Value = t;

				// retrieve filter graph from res manager
				FilterGraph fg = null;
				// A resource with a null texture (failed load, missing device) counts as having no
				// graph.
				if (t != null && t.Texture != null && t.FilterGraph != null)
				{
					fg = t.FilterGraph;
				}
				else
				{
					fg = null;
				}

				// Only a MovieGraph reports size and frame rate; anything else resets the outputs
				// to 0.
				MovieGraph mg_ = fg as MovieGraph;
				if (mg_ != null)
				{
					this._MovieWidth.SetValue(mg_.ClipSize.Width);
					this._MovieHeight.SetValue(mg_.ClipSize.Height);
					this._MovieFPS.SetValue(mg_.FPS);
				}
				else
				{
					this._MovieWidth.SetValue(0);
					this._MovieHeight.SetValue(0);
					this._MovieFPS.SetValue(0f);
				}

				// register events
				if (fg != this.myFilterGraph)
				{
					// The Complete handler is moved from the old graph to the new one, so each
					// graph a node holds has exactly one subscription from it.
					if (this.myFilterGraph != null)
						this.myFilterGraph.Complete -= new System.EventHandler(this.myFilterGraph_Complete);

					this.myFilterGraph = fg;

					if (this.myFilterGraph != null)
						this.myFilterGraph.Complete += new System.EventHandler(this.myFilterGraph_Complete);
				}

				// Tells dependent textured objects that the texture may have changed.
				groups |= BGroup.QTexturedObjects;
			}

			if (((groups & (Zalrafen.Kernel.CModel.BGroup.CLocal | Zalrafen.Kernel.CModel.BGroup.CUpdatableBgValidate)) != 0) && myFilterGraph != null)
			{ // if looping/volume changed, update filter graph
				// Also runs after a CLocal reload, so a freshly built graph receives the current
				// loop and audio settings.
				myFilterGraph.Looping = this._Loop.Value;
				try
				{
					// Volume is clamped to 0..1 and converted to decibels. For example, 50% gives
					// vol 0.5, 1/0.5 = 2, log10(2) ≈ 0.301, so db ≈ -6.02, which is sent as -602.
					float vol = this._Volume.Value / 100f;
					if (vol < 0) vol = 0; else if (vol > 1f) vol = 1f;
					// At vol 0 the logarithm is infinite, giving negative infinity, which the next
					// line clamps to -100 dB (-10000).
					float db = -20 * (float) Math.Log10(1f / vol);
					if (db < -100) db = -100;
                    
					myFilterGraph.Volume = (int)(db * 100f);

					// Balance is clamped to -1..1. For example, 50 gives bal 0.5, 1/(1-0.5) = 2,
					// db ≈ 6.02, and the graph receives 602; -50 gives -602.
					float bal = this._Balance.Value / 100f;
					if (bal < -1) bal = -1; else if (bal > 1) bal = 1;
					// The sign carries the direction while the logarithm uses |bal|; at |bal| = 1
					// the result is infinite and is capped at 100 dB.
					float signum = Math.Sign(bal);
					db = 20 * (float)Math.Log10(1 / (1 - bal * signum));
					if (db > 100) db = 100;
					myFilterGraph.Balance = (int)(db * 100f * signum);
				}
				catch { }
			}
                  
			if ((groups & Zalrafen.Kernel.CModel.BGroup.FUserEditable2) != 0)
			{
				// set cue mode
				this.cueMode = CueMode;

				if (cueMode != AVICueMode.None)
				{ // Create cued texture if one is in cue
					// The cue resource is fetched with the same ordinal, alpha and interlace as
					// the main clip and reuses cuedResFGT, which after a swap holds the previous
					// main texture.
					this.cuedResFGT = (VResFilterGraphTexture)renderer.ResourceManager.GetResource(this, cuedResFGT, AVIResourceGenerator.Singleton, new PS(_Cue.Value, this, this._Ordinal.Value, this._Alpha.Value, this.Interlace), device, true);

					// retrieve filter graph from res manager
					if (cuedResFGT != null && cuedResFGT.Texture != null && cuedResFGT.FilterGraph != null)
					{
						this.cuedFilterGraph = cuedResFGT.FilterGraph;
					}
					else
					{
						this.cuedFilterGraph = null;
					}
					
					// prepare cued graph
					this.PrepareCued();
				}
			}

			
			if ((groups & (Zalrafen.Kernel.CModel.BGroup.CLocal | Zalrafen.Kernel.CModel.BGroup.FUserEditable1)) != 0 && myFilterGraph != null)
			{ // reset start/end time

				// setCurrent is false, so only stop positions change and playback does not jump.
				this.SetPosition(myFilterGraph, this._MovieStartTime.Value, this._MovieEndTime.Value, false);
				// The cued graph gets the cue window; SetPosition2 ignores a null graph.
				this.SetPosition(this.cuedFilterGraph, this._CueStartTime.Value, this._CueEndTime.Value, false);

				groups |= BGroup.QTexturedObjects;
			}

			if ((groups & Zalrafen.Kernel.CModel.BGroup.CLocal) != 0) // if active, start/prepare
			{
				// Runs only on CLocal, so a reload either starts playback or preloads the first
				// frame.
				if (this._AutoActivate.Value) 
					this.Play(this, System.EventArgs.Empty);
				else
					this.Prepare(this, System.EventArgs.Empty);
			}

			// Set on every call, so the cue clearing above happens only once per instance.
			after_first_validation = true;
			return groups;
		}

		#endregion



		#region Misc Backend

		/// <summary>
		/// Seeks through SetPosition2 and publishes the returned duration to MovieDuration only
		/// when fg is the main graph.
		/// </summary>
		private float SetPosition(FilterGraph fg, float beg, float end, bool setCurrent)
		{
			float movieDuration = this.SetPosition2(fg, beg, end, setCurrent);

			// update duration if wanted
			if (fg == this.myFilterGraph)
				_MovieDuration.SetValue(movieDuration);

			return movieDuration;
		}

		/// <summary>
		/// Works in seconds and converts to 100-nanosecond units (10,000,000 per second). It
		/// returns the clip duration in seconds, or 0 when the graph is null, cannot seek, reports
		/// no duration or throws.
		/// </summary>
		private float SetPosition2(FilterGraph fg, float beg, float end, bool setCurrent)
		{
            if (fg != null)
			if (fg.mediaSeeking != null)
			{
				try
				{
					// Switches seeking to media time so that the duration and positions below are
					// in 100-nanosecond units.
					fg.SetTimeFormat(TimeFormat.Time);

					// get duration
					long dur = 0;
					fg.mediaSeeking.GetDuration(out dur);

					if (dur > 0)
					{
						// For example, dur = 600,000,000 gives durf = 60 seconds.
						float durf = dur / 10000000f;

						if (beg < 0f) beg = 0f;

						// A NaN end sets both current and stop to beg, which is the preload used
						// by Prepare and PrepareCued.
						if (float.IsNaN(end))
						{
							long rtBeg = (long)(beg * 10000000f);
							long xxx = rtBeg;
							fg.mediaSeeking.SetPositions(ref rtBeg, DShowInternal.SeekingFlags.AbsolutePositioning, ref xxx, DShowInternal.SeekingFlags.AbsolutePositioning);
						}
						else
						{ 
							// A negative end counts back from the end: with durf = 60, end = -5
							// becomes 55; end = 70 is capped at 60.
							if (end < 0) end = durf + end;
							if (end > durf) end = durf;

							// A positive end before beg is raised to beg, so the window is empty
							// rather than reversed.
							if (end > 0 && end < beg) end = beg;

							long rtBeg = (long)(beg * 10000000f);
							// An end of 0 means no end, and the stop is set to long.MaxValue.
							long rtEnd = end == 0f ? long.MaxValue : (long)(end * 10000000f);

							long xx;
							// With setCurrent true the playhead also jumps to beg; otherwise
							// NoPositioning leaves it where it is and only the stop moves.
							if (setCurrent) 
							{
								fg.mediaSeeking.SetPositions(ref rtBeg, DShowInternal.SeekingFlags.AbsolutePositioning, ref rtEnd, DShowInternal.SeekingFlags.AbsolutePositioning);
							}
							else
							{
								xx = 0;
								fg.mediaSeeking.SetPositions(ref xx, DShowInternal.SeekingFlags.NoPositioning, ref rtEnd, DShowInternal.SeekingFlags.AbsolutePositioning);
							}
						}

						return durf;
					}

				}
				catch (System.Exception ex)
				{
                    Zalrafen.Kernel.VLog.Error("MovieClip", "Failed to seek positions", ex);
				}
			}

                        // Reached when the graph is null, cannot seek, reports no duration or
                        // throws.
                        return 0f;
		}


		/// <summary>
		/// Promotes the cued clip to the main clip: it moves the Complete subscription, texture,
		/// file and times over, clears the cue, fires Swapped and plays. Nothing happens when
		/// cueing is off or no cued graph was built.
		/// </summary>
		private void DoSwap()
		{
            if (this.cueMode != AVICueMode.None)
			if (cuedFilterGraph != null)
			{
				VResFilterGraphTexture old_t = this._Texture.Value as VResFilterGraphTexture;


				// register events
				if (this.myFilterGraph != null)
					this.myFilterGraph.Complete -= new System.EventHandler(this.myFilterGraph_Complete);

				// The old main graph loses its handler here, so its later completion no longer
				// reaches this node.
				this.myFilterGraph = cuedFilterGraph;

				if (this.myFilterGraph != null)
					this.myFilterGraph.Complete += new System.EventHandler(this.myFilterGraph_Complete);


				// move movie infos to movie params
				_Texture.SetValue(cuedResFGT);
				_File.SetValue(_Cue.Value);

				_MovieStartTime.SetValue(_CueStartTime.Value);
				_MovieEndTime.SetValue(_CueEndTime.Value);

				// clear cue info
				_Cue.SetValue(null);
				_CueStartTime.SetValue( 0);
				_CueEndTime.SetValue(0);

				cuedFilterGraph = null;
				// The old main texture becomes cuedResFGT, and the next cue validation passes it
				// as the reuse resource.
				cuedResFGT = old_t;
				
				this._Swapped.EnqueueFire(EventArgs.Empty);

				// Play seeks to the start and end times copied from the cue just above.
				this.Play(null, System.EventArgs.Empty);
			}
		}

		/// <summary>
		/// Preloads the cued graph with the same start-only seek as Prepare, using MovieStartTime
		/// as the seek point; completeDuePrepare is not set here.
		/// </summary>
		private void PrepareCued()
		{
            if (cuedFilterGraph != null)
            {
                if (cuedFilterGraph.mediaSeeking != null)
                {
                    // move to start pos
                    SetPosition(cuedFilterGraph, this._MovieStartTime.Value, float.NaN, true);
                    cuedFilterGraph.Run();
                }
            }
		}
		
		#endregion

		/// <summary>
		/// Read and set only by ValidateComponent2.
		/// </summary>
		private bool after_first_validation;

		#region IDynamicIcon Members

		public Image GetImage(IClassIconProvider classIconProvider, Zalrafen.Kernel.Gfx.VRenderer renderer)
		{
			return classIconProvider.GetClassIcon(GetType());
		}

		#endregion


		#region IUriLoader Members
		/// <summary>
		/// Reports the file URI for resource gathering; returns null when no file pop exists or its
		/// URI is not to be serialized.
		/// </summary>
		Zalrafen.Kernel.IO.ZalrafenUri[] Zalrafen.Kernel.CModel.IUriLoader.GetURIs(Zalrafen.Kernel.IO.UriManager uriManager)
		{
			if (_File == null || !_File.ShouldSerializeUri()) return null;
			Zalrafen.Kernel.IO.ZalrafenUri[] result = new Zalrafen.Kernel.IO.ZalrafenUri[1];
			result[0] = _File.Value;
			return result;	
		}
		#endregion

		#region IGlobalComponent Members

		/// <summary>
		/// Only clips with AutoActivate are started here, and Deactivate stops only those.
		/// </summary>
		public void Activate(Zalrafen.Kernel.Gfx.VRenderer renderer)
		{
			if (_AutoActivate.Value)
				this.Play(null, System.EventArgs.Empty);
		}

		public void Deactivate(Zalrafen.Kernel.Gfx.VRenderer renderer)
		{
			if (_AutoActivate.Value)
				this.Stop(null, System.EventArgs.Empty);
		}
		#endregion

		#region IGlobalComponent Members


		/// <summary>
		/// Device handling for the movie texture happens in AVIResourceGenerator's DeviceReset and
		/// DeviceLost.
		/// </summary>
		public void DeviceReset(Zalrafen.Kernel.Gfx.VRenderer renderer)
		{
			// nothing here
		}

		public void DeviceCreated(Zalrafen.Kernel.Gfx.VRenderer renderer)
		{
			// nothing here
		}

		#endregion

		#region IManagedCategories Members

		public bool CanSort { get { return true; } }

		/// <summary>
		/// The Cue category starts collapsed in the property view.
		/// </summary>
		public string[] GetDefaultCollapsed() 
		{
			return new string[]{"Cue"};
		}

		public string[] GetSortedCats() 
		{
			// Order of categories in the property view.
			return new string[]{"Movie", "Audio", "Movie Control", "Device", "Cue"};
		}
		#endregion

		/// <summary>
		/// Handles completion of the main graph. A completion caused by Prepare is swallowed; any
		/// other one fires Complete and then, by cue mode, swaps, signals a pending manual swap, or
		/// replays when Loop is set. The flag is cleared in every case.
		/// </summary>
		private void myFilterGraph_Complete(object sender, System.EventArgs e)
		{
			if (!this.completeDuePrepare)
			{
				_Complete.EnqueueFire(EventArgs.Empty);


				switch (cueMode)
				{
					case AVICueMode.Automatic:
						_Swapping.EnqueueFire(EventArgs.Empty);
						DoSwap();
						break;
					// Manual mode only announces the pending swap; the Swap method must then be
					// invoked.
					case AVICueMode.Manual:
						_Swapping.EnqueueFire(EventArgs.Empty);
						break;
					default:
						if (this.Loop)
							Play(this, EventArgs.Empty);
						break;
				}
			}

			// Cleared after every completion, so only the first completion following a Prepare is
			// suppressed.
			this.completeDuePrepare = false;
		}

		#region Private Fields

		/// <summary>
		/// The graph currently shown; the Complete handler is subscribed on it, and every playback
		/// command acts on it.
		/// </summary>
		FilterGraph myFilterGraph;

		// cue mode dependent
		AVICueMode cueMode = AVICueMode.None;
		/// <summary>
		/// The resource for the next clip, or the previous main texture after a swap, kept for
		/// reuse.
		/// </summary>
		private VResFilterGraphTexture cuedResFGT = null;
		FilterGraph cuedFilterGraph;
		/// <summary>
		/// Set by Prepare after running the preload seek, so the Complete event it causes is not
		/// treated as the end of playback.
		/// </summary>
		private bool completeDuePrepare = false;
		#endregion
	}


}
