/*
 * Loads a sound file into a DirectSound secondary buffer through the renderer's resource manager
 * and plays it as a scene component. When the Profile group is revalidated, ValidateComponent2
 * stops playback and builds a PS parameter set from the file, the device ordinal and the
 * multi-play flag. It then asks the manager for a VResSoundBuffer made by RG, and that resource's
 * buffer becomes secBuffer, which Play, Stop, Scratch and the graph-control methods act on. Volume
 * and balance are converted to hundredths of a decibel and written to that buffer. An attached
 * graph controller can drive playback once ValidateControllerProperty links it.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing.Design;
using System.Runtime.InteropServices;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Animation;
using Microsoft.DirectX.DirectSound;

namespace Zalrafen.Sound
{
    [VToolBoxItem("Sound", "Sound", "Icons.Audio.png", "Zalrafen.Nodes.Design")]
    [Category("Sound")]
    [ClassIcon("Icons.Audio.png", "Zalrafen.Nodes.Design")]
    [Zalrafen.Kernel.CModel.Sort(20)]
    public class SoundBuffer : VComponent, IGraphControl, IDisposableEx, IDisposable, IUriLoader, IManagedCategories, IGlobalComponent
	{
		#region Serialisation

        /// <summary>
        /// Resource is not listed here because ValidateComponent2 adds it itself whenever a Profile
        /// change rebuilds the sound resource.
        /// </summary>
        protected override BGroup InputGroups { get { return BGroup.Profile | BGroup.IV | BGroup.IR | BGroup.Init; } }

        private VGraphController		_Control;
		private VStaticMethod			_Play;
		private VStaticMethod			_Stop;

        private VInt32                  _Ordinal;
        private VUri                    _File;
        private VBoolean                _MultiPlay;
        private VBoolean		        _Loop;
        private VSingle			        _Volume;
        private VSingle			        _Balance;
		private VBoolean				_AutoActivate;
		protected VResourceProperty     _Sound;
		
		// constructor
		public SoundBuffer(VSite site, string name) : base(site, name)
		{
			// Each value is registered under the group whose change triggers the matching step in
			// ValidateComponent2: Profile rebuilds the buffer, IV reapplies volume and pan, and IR
			// relinks the controller.
			_Ordinal = new VInt32(BGroup.Profile, this, 0);
			_File = new VUri(BGroup.Profile, this);
			_MultiPlay = new VBoolean(BGroup.Profile, this, true);
			_Loop = new VBoolean(BGroup.Profile, this, false);

			// Volume is a percentage, where 100 means full level, and a balance of 0 is centred.
			_Volume = new VSingle(BGroup.IV, this, 100);
			_Balance = new VSingle(BGroup.IV, this, 0);
            _Play = new VStaticMethod(BGroup.IV, this, "Play", "Play");
            _Stop = new VStaticMethod(BGroup.IV, this, "Stop", "Stop");

            // _Sound is set only from code after each rebuild and is exposed through the read-only
            // Sound property.
            _Sound = new VResourceProperty(BGroup.Resource, this, typeof(VResSoundBuffer));
			
			_Control = new VGraphController(BGroup.IR, this, null);
			_AutoActivate = new VBoolean(BGroup.Init, this, false);

			_File.Favored = true;
			_Volume.Favored = true;
			_Play.Favored = true;
			_Stop.Favored = true;
		}

		protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize (serializer, context);
			
			// The write order must match Deserialize exactly; _AutoActivate was added in version 2
			// as the last item.
			serializer.WriteVersion(2);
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
		}

		protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize (deserializer, context);
			
			// Version 1 data ends after _Control, so _AutoActivate is created with its default of
			// false instead of being read.
			byte version = deserializer.ReadVersion(2);
            _Ordinal = (VInt32)deserializer.ReadObject();
			_File = (VUri) deserializer.ReadObject();
			_MultiPlay = (VBoolean) deserializer.ReadObject();
			_Loop = (VBoolean) deserializer.ReadObject();
			_Volume = (VSingle) deserializer.ReadObject();
			_Balance = (VSingle) deserializer.ReadObject();
			_Play = (VStaticMethod) deserializer.ReadObject();
			_Stop = (VStaticMethod) deserializer.ReadObject();
			
			_Sound = (VResourceProperty)deserializer.ReadObject();

			_Control = (VGraphController)deserializer.ReadObject();
			
			if (version >= 2) _AutoActivate = (VBoolean) deserializer.ReadObject();
			else _AutoActivate = new VBoolean(BGroup.Init, this, false);
		}

		#endregion

		#region Events
		
		[Category("Audio Control"), Sort(2)]
		[Icon("Icons.Play.ico", "Zalrafen.Nodes.Design")]
		private void Play(object sender, EventArgs e)
		{
			// secBuffer stays null until a valid resource is loaded, so Play does nothing before
			// then, and DirectSound errors are logged rather than thrown. The loop flag is the
			// Loop value captured at the last Profile validation, so changing Loop only takes
			// effect after that.
			if (secBuffer != null)
			{
				try
				{
					secBuffer.PlayMulti(0, loop ? BufferPlayFlags.Looping : BufferPlayFlags.Default);
				}
				catch (Exception ex)
				{
					VLog.Error("Sound", "Error playing Sound", ex);
				}
			}
		}
		
		[Category("Audio Control"), Sort(3)]
		[Icon("Icons.Stop.ico", "Zalrafen.Nodes.Design")]
		private void Stop(object sender, EventArgs e)
		{
			// Stop is also called before each rebuild, on deactivation and on dispose, so it has
			// to tolerate a missing buffer.
			if(secBuffer != null)
			{
				try
				{
					secBuffer.StopAll();
				}
				catch (Exception ex)
				{
					VLog.Error("Sound", "Error stopping Sound", ex);
				}
			}
		}

        /// <summary>
        /// The ordinal selects an audio output from the active hardware profile; RG passes it to
        /// GetAudioOutputDeviceDriver.
        /// </summary>
        [VProfile(HardwareSetType.AudioOut)]
        [Category("Device"), Sort(0), DefaultValue(0), MinMaxAttribute(0)]
        public int Ordinal
        {
            get { return _Ordinal.Value; }
            set { _Ordinal.SetValue(value); }
        }

		[VBindable]
        [Category("Sound"), Sort(1), DefaultValue(null)]
        [Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        [DataPool(DataPool.Media)]
        public ZalrafenUri File
		{
            get { return _File.Value; }
            set { _File.SetValue(value); }
		}
		
        [VBindable]
        [Category("Sound"), Sort(4), DefaultValue(true)]
		public bool MultiPlay
		{
            get { return _MultiPlay.Value; }
            set { _MultiPlay.SetValue(value); }
		}
		
		
		[VBindable]
        [Category("Sound"), Sort(2), DefaultValue(false)]
		public bool Loop
		{
            get { return _Loop.Value; }
            set { _Loop.SetValue(value); }
		}
		
		/// <summary>
        /// volume, applied to secondary buffer
        /// </summary>
		[VBindable]
        [Category("Sound"), MinMax(0.0f, 100.0f, 1.0f), Sort(5), DefaultValue(100.0f)]
        [Zalrafen.Kernel.CModel.Percentage]
		public float Volume
		{
            get { return _Volume.Value; }
            set { _Volume.SetValue(value); }
		}
		
		/// <summary>
        /// pan/balance, applied to secondary buffer
        /// </summary>
		[VBindable]
        [Category("Sound"), DefaultValue(0.0f), Sort(6), MinMax(-100.0f, 100.0f, 1.0f, DisplayMode = MinMaxDisplayMode.Text)]
		public float Balance
		{
            get { return _Balance.Value; }
            set { _Balance.SetValue(value); }
		}
		
		[VBindable]
		[Category("Sound"), Sort(3), DefaultValue(false)]
        public bool AutoActivate
		{
			get { return _AutoActivate.Value; }
			set { _AutoActivate.SetValue(value); }
		}

		#endregion

		#region Resource Component

		[VBindable(VBindableSupport.SetGetValue)]
		[Category("Sound")]
		public VResSoundBuffer Sound
		{
			get { return (VResSoundBuffer)_Sound.Value; }
		}

        /// <summary>
        /// Parameter set handed to the resource manager to identify a buffer. With MultiPlay on and
        /// no 3D control, _Hash is 0, so sets for the same file and ordinal compare equal under
        /// default struct equality. Otherwise the player's hash code is stored, which makes the set
        /// specific to that component.
        /// </summary>
        internal struct PS
        {
            private int _Hash;
            public ZalrafenUri URI;
            public int Ordinal;
            public bool MultiPlay;
            public bool Controlled3D;

            public PS(ZalrafenUri URI, IVComponent player, int Ordinal, bool MultiPlay, bool Controlled3D)
            {
                // A 3D-controlled buffer never counts as multi-play: MultiPlay true with
                // Controlled3D true gives MultiPlay false and stores the player's hash.
                this.MultiPlay = MultiPlay && !Controlled3D;
                _Hash = this.MultiPlay ? 0 : player.GetHashCode();
                this.URI = URI;
                this.Ordinal = Ordinal;
                this.Controlled3D = Controlled3D;
            }

            public override string ToString()
            {
                return string.Format("PS {0}Sound: #{1}, {2}, audio {3}", Controlled3D ? "3D-" : "", _Hash, URI, Ordinal);
            }
        }

        internal class RG : IResourceGenerator
        {
            /// <summary>
            /// One shared, stateless generator instance is passed to every GetResource call.
            /// </summary>
            public static RG Singleton = new RG();

            /// <summary>
            /// If the URI is null or loading throws, buffer stays null and a resource is still
            /// returned or refilled with it, so callers must check IsValid. The tooltip is the URI
            /// text, or empty when there is no URI.
            /// </summary>
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                SoundBuffer.PS p = (SoundBuffer.PS)parameterSet;

                VSecondaryBuffer buffer = null;
                string tooltip = "";
                if (p.URI != null)
                {
                    tooltip = p.URI.ToString();
                    try
                    {
                        // devID stays Guid.Empty when there is no profile or no audio-output
                        // entry, or when the lookup throws; those exceptions are swallowed so that
                        // loading still goes on.
                        Guid devID = Guid.Empty;
                        try
                        {
                            if (ActiveProfile.Profile != null)
                            {
                                Video.IProfile_AudioOutput iao = ActiveProfile.Profile[HardwareSetType.AudioOut] as Video.IProfile_AudioOutput;
                                if (iao != null)
                                    devID = iao.GetAudioOutputDeviceDriver(p.Ordinal);
                            }
                        }
                        catch
                        {
                        }

                        Device dev = null;
                        // Serialises the GetDevice calls across threads by locking on the RG type
                        // object.
                        lock (typeof(RG))
                            dev = DSoundDeviceManager.GetDevice(devID, manager.Renderer.AppForm);

                        buffer = VSecondaryBuffer.CreateVSecondaryBuffer(
                            manager.Renderer.UriManager.GetReadStream((System.Uri)p.URI), dev, p.MultiPlay, p.Controlled3D);

                    }
                    catch (Exception ex)
                    {
                        VLog.Error("Sound", "Failed to load Sound.", ex);
                    }
                }

                // When the manager hands back an existing resource, it is refilled in place, so
                // holders of that object see the new buffer.
                if (reuse != null)
                {
                    ((VResSoundBuffer)reuse).Set(buffer, tooltip);
                    return reuse;
                }

                return new VResSoundBuffer(manager, buffer, tooltip);
            }
        }
		#endregion
		
		
		/// <summary>
		/// loop is a snapshot of Loop taken at Profile validation, resSB is passed back as the
		/// reuse candidate, and secBuffer is null whenever resSB is not valid.
		/// </summary>
		private bool loop;
		private VResSoundBuffer resSB;
        private VSecondaryBuffer secBuffer = null;

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
			if ((groups & BGroup.Profile) != 0)
			{
                // Playback on the old buffer is stopped before the resource may be replaced or
                // refilled.
                this.loop = _Loop.Value;
                Stop(this, EventArgs.Empty);
                SoundBuffer.PS p = new SoundBuffer.PS(_File.Value, this, _Ordinal.Value, _MultiPlay.Value, false);
                this.resSB = (VResSoundBuffer)renderer.ResourceManager.GetResource(this, this.resSB, RG.Singleton, p);

                this.secBuffer = resSB.IsValid ? this.resSB.Buffer : null;
                this._Sound.SetValue(this.resSB);

                // Marks Resource as changed so that anything bound to Sound revalidates.
                groups |= BGroup.Resource;
				
				// AutoActivate starts playback again after every Profile rebuild, not only at
				// activation.
				if (_AutoActivate.Value) Play(this, EventArgs.Empty);
			}
			
			if (((groups & (BGroup.Profile | BGroup.IV)) != 0) && this.secBuffer != null)
			{
				// Volume is clamped to 0..1 and converted to hundredths of a decibel. For example,
				// 50 gives 0.5, which gives -20*log10(2), about -6.02 dB, which gives -602; 100
				// gives 0. A value of 0 would make the logarithm infinite, so it maps directly to
				// -10000, the DirectSound minimum.
				float myVol = _Volume.Value/100.0f;
				if (myVol < 0) myVol = 0;
				else if (myVol > 1) myVol = 1;

                if (myVol > 0)
                {
                    float dB = -20 * (float)Math.Log10(1 / myVol);
                    this.secBuffer.Volume = (int)(dB * 100);
                }
                else
                    this.secBuffer.Volume = -10000;


                // Pan is skipped for 3D-controlled buffers. A balance of 50 gives 0.5 and sign 1,
                // so 20*log10(2) is about 6.02, which gives a pan of 602. A balance of -100 gives
                // 1/(1-1), which is infinite, so it is clamped to 100 dB and the pan is -10000. A
                // balance of 0 has sign 0, which gives 0.
                if (!secBuffer.Controlled3D)
                {
                    float myPan = _Balance.Value/100.0f;
                    if (myPan < -1) myPan = -1;
                    else if (myPan > 1) myPan = 1;

                    float sign = Math.Sign(myPan);
                    float dB = 20 * (float)Math.Log10(1 / (1 - (myPan * sign)));
                    if (dB > 100) dB = 100;

                    this.secBuffer.Pan = (int)(dB * 100 * sign);
                }
            }
			
			// Relinks the graph controller whenever the IR group changed.
			if ((groups & BGroup.IR) != 0)
			{
				((IGraphControl)this).ValidateControllerProperty();
			}
			
			return base.ValidateComponent2 (renderer, device, groups);
		}

        #region IGraphControl Members

        /// <summary>
        /// The controller drives this component on a time axis.
        /// </summary>
        public GraphType GraphType
        {
            get { return GraphType.Time; }
        }

        /// <summary>
        /// Forwards scratching to the buffer, and only when one is loaded.
        /// </summary>
        public void Scratch(float offset, float length)
        {
            if (secBuffer != null)
                secBuffer.Scratch(offset, length);
        }

        [VBindable(Substitutable = true)]
        [Category("Audio Control"), Sort(1)]
        public Zalrafen.Kernel.Animation.IGraphController Control
        {
            get { return _Control.Value; }
            // The equality check avoids a SetValue call, and whatever that triggers, when the same
            // controller is assigned again.
            set { if (value != _Control.Value) _Control.SetValue(value); }
        }

        /// <summary>
        /// Same as the Play event, but starts at the offset supplied by the controller, using the
        /// same loop snapshot.
        /// </summary>
        void IGraphControl.Play(float offset)
        {
            if (secBuffer != null)
                secBuffer.PlayMulti(0, loop ? BufferPlayFlags.Looping : BufferPlayFlags.Default, offset);
        }

        void IGraphControl.Stop()
        {
            if (secBuffer != null)
                secBuffer.StopAll();
        }

        /// <summary>
        /// The old controller is detached before the new one is attached, so a replaced controller
        /// no longer points at this component.
        /// </summary>
        public void ValidateControllerProperty()
        {
            IGraphController c = _Control.Value;
            if (controller != c)
            {
                if (controller != null) controller.ControlledGraph = null;
                controller = c;
                if (controller != null) controller.ControlledGraph = this;
            }
        }
        
        private IGraphController controller;
        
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

        /// <summary>
        /// Gives the order in which the property categories are displayed.
        /// </summary>
        public string[] GetSortedCats()
        {
            return new string[] { "Sound", "Audio Control", "Device" };
        }

        #endregion
        /// <summary>
        /// Stops any playback before the base disposal runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            Stop(this, EventArgs.Empty);
            base.Dispose(disposing);
        }

        #region IGlobalComponent Member

        /// <summary>
        /// Starts playback on activation only when AutoActivate is set; DeviceReset and
        /// DeviceCreated need no work here.
        /// </summary>
        public void Activate(VRenderer renderer)
        {
            if (_AutoActivate.Value) Play(this, EventArgs.Empty);
        }

        public void Deactivate(VRenderer renderer)
        {
            Stop(this, EventArgs.Empty);
        }

        public void DeviceReset(VRenderer renderer)
        {
        }

        public void DeviceCreated(VRenderer renderer)
        {
        }

        #endregion

        #region Default URI Loader

        /// <summary>
        /// Reports the file only when its URI property says it should be serialised; otherwise
        /// returns null.
        /// </summary>
        public ZalrafenUri[] GetURIs(UriManager uriManager)
        {
            if ((this._File == null) || (!this._File.ShouldSerializeUri()))
                return null;

            return new ZalrafenUri[] { this._File.Value };
        }

        #endregion
	}
}
