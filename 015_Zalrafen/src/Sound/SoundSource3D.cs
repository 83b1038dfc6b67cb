/*
 * Plays a sound file as a positional 3D source inside the node graph. Property values live in
 * typed value wrappers tagged with BGroup input groups. ValidateComponent2 reacts to invalidated
 * groups: it reloads the shared secondary buffer, bumps change counters, invalidates the
 * per-instance ABS nodes, and rebinds a graph controller. Each ABS node holds its own Buffer3D,
 * built by RG from a PS parameter set, and turns volume times alpha into a decibel value. Playback
 * starts through the Play and Stop method entries, through AutoActivate on validation or
 * activation, or through an attached controller via IGraphControl.
 */
namespace Zalrafen.Sound
{
	using System;
	using System.ComponentModel;
	using System.Runtime.Serialization;
	using System.Drawing.Design;
	using Microsoft.DirectX;
	using Microsoft.DirectX.Direct3D;
	using Microsoft.DirectX.DirectSound;

	using Zalrafen.Kernel;
	using Zalrafen.Kernel.IO;
	using Zalrafen.Kernel.CModel;
	using Zalrafen.Kernel.Sys;
	using Zalrafen.Kernel.Gfx;
	using Zalrafen.Kernel.Animation;

	using Buffer = Microsoft.DirectX.DirectSound.Buffer;

	[ClassIcon("Icons.Audio.png", Namespace = "Zalrafen.Nodes.Design"), VToolBoxItem("SoundSource 3D", "Sound3D", "Icons.Audio.png", Namespace = "Zalrafen.Nodes.Design")]
	[Sort(30), System.ComponentModel.Category("Sound")]
	public partial class SoundSource3D : VSingleLinkable, IGraphControl, IUriLoader, IManagedCategories, IGlobalComponent
	{
		#region Member

		#region Methods

		/// <summary>
		/// The "Play" and "Stop" strings match the names of the private handlers Play and Stop
		/// below.
		/// </summary>
		private VStaticMethod _Play;
		private VStaticMethod _Stop;

		#endregion

		#region In

		/// <summary>
		/// Group membership is set in the constructor, not by field order: Ordinal, File, Loop and
		/// Unique are Input1; Volume and AlphaVolume are Input2; AutoActivate and StopIfBlocked are
		/// Input16.
		/// </summary>
		private VInt32			_Ordinal;
		private VUri			_File;
        private VBoolean		_Loop;
		private VBoolean		_AutoActivate;
		private VSingle			_Volume;
		private VBoolean		_AlphaVolume;
		private VBoolean		_Unique;
		private VBoolean		_StopIfBlocked;

        /// <summary>
        /// Distance and cone settings are all in group Input4, so changing any of them bumps
        /// newParameters and invalidates the ABS nodes.
        /// </summary>
        protected VInt32		_SoundMode3D;
        protected VSingle		_MinDistance;
        protected VSingle		_MaxDistance;
        protected VInt32		_InnerAngle;
        protected VInt32		_OuterAngle;
        protected VSingle		_OutsideVolume;

        /// <summary>
        /// _Control holds the chosen controller value, while controller remembers the one whose
        /// ControlledGraph currently points here, so a change can detach it first.
        /// </summary>
        private VGraphController _Control = null;
        private IGraphController controller = null;
	
		#endregion

		#region Out

		/// <summary>
		/// secBuffer is the buffer of resSB, or null while the resource is invalid; every playback
		/// path checks it for null before use.
		/// </summary>
		private VResSoundBuffer resSB;
        private VSecondaryBuffer secBuffer;

		#endregion

		#endregion

		#region Constructor / Serialization

		/// <summary>
		/// Defaults are 100 percent volume, distances from 1 to 10 and full 360 degree cones; the
		/// Favored flags mark the entries given prominence.
		/// </summary>
		public SoundSource3D(VSite site, string name) : base(site, name)
		{
			_Ordinal = new VInt32(BGroup.Input1, this, 0);
            _File = new VUri(BGroup.Input1, this);
            _Loop = new VBoolean(BGroup.Input1, this, false);
            _Unique = new VBoolean(BGroup.Input1, this, true);

            _Play = new VStaticMethod(BGroup.Input2, this, "Play", "Play");
			_Stop = new VStaticMethod(BGroup.Input2, this, "Stop", "Stop");
            _Volume = new VSingle(BGroup.Input2, this, 100.0f);
            _AlphaVolume = new VBoolean(BGroup.Input2, this, true);

            _SoundMode3D = new VInt32(BGroup.Input4, this, (int)Mode3D.Normal);
            _MinDistance = new VSingle(BGroup.Input4, this, 1f);
            _MaxDistance = new VSingle(BGroup.Input4, this, 10f);
            _InnerAngle = new VInt32(BGroup.Input4, this, 360);
            _OuterAngle = new VInt32(BGroup.Input4, this, 360);
            _OutsideVolume = new VSingle(BGroup.Input4, this, 100f);

			_Control = new VGraphController(BGroup.Input8, this, null);

            _AutoActivate = new VBoolean(BGroup.Input16, this, false);
            _StopIfBlocked = new VBoolean(BGroup.Input16, this, true);

			_Play.Favored = true;
			_Stop.Favored = true;
			_File.Favored = true;
            _Volume.Favored = true;
			_Unique.Favored = true;
			_StopIfBlocked.Favored = true;
		}

		/// <summary>
		/// Writes version 1 and then the fields in a fixed order that Deserialize reads back one
		/// for one, so any change to this order has to be mirrored there.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			serializer.WriteVersion(1);

			serializer.Write(_Play);
			serializer.Write(_Stop);
			serializer.Write(_Ordinal);
            serializer.Write(_File);
            serializer.Write(_Loop);
			serializer.Write(_AutoActivate);
            serializer.Write(_Volume);
            serializer.Write(_AlphaVolume);
			serializer.Write(_Unique);
			serializer.Write(_StopIfBlocked);

            serializer.Write(_SoundMode3D);
            serializer.Write(_MinDistance);
            serializer.Write(_MaxDistance);
            serializer.Write(_InnerAngle);
            serializer.Write(_OuterAngle);
            serializer.Write(_OutsideVolume);
			
			serializer.Write(_Control);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			// The reads below cast each object in the same sequence Serialize wrote it, so a
			// mismatch would cast the wrong wrapper type.
			deserializer.ReadVersion(1);

			_Play = (VStaticMethod)deserializer.ReadObject();
			_Stop = (VStaticMethod)deserializer.ReadObject();
			_Ordinal = (VInt32)deserializer.ReadObject();
            _File = (VUri)deserializer.ReadObject();
			_Loop = (VBoolean)deserializer.ReadObject();

            _AutoActivate = (VBoolean)deserializer.ReadObject();
            _Volume = (VSingle)deserializer.ReadObject();
            _AlphaVolume = (VBoolean)deserializer.ReadObject();
            _Unique = (VBoolean)deserializer.ReadObject();
            _StopIfBlocked = (VBoolean)deserializer.ReadObject();

            _SoundMode3D = (VInt32)deserializer.ReadObject();
            _MinDistance = (VSingle)deserializer.ReadObject();
            _MaxDistance = (VSingle)deserializer.ReadObject();
            _InnerAngle = (VInt32)deserializer.ReadObject();
            _OuterAngle = (VInt32)deserializer.ReadObject();
            _OutsideVolume = (VSingle)deserializer.ReadObject();
			
			_Control = (VGraphController)deserializer.ReadObject();
		}

		#endregion

		#region Methods

		[Category("Audio Control"), Icon("Icons.Play.ico", Namespace = "Zalrafen.Nodes.Design"), Sort(2)]
		private void Play(object sender, EventArgs e)
		{
			// Without a loaded buffer this is a no-op, and playback errors are logged instead of
			// thrown.
			if (secBuffer != null)
			{
				try
				{
					// Uses the loop copy taken at the last Input1 validation, so toggling Loop
					// only takes effect after the component revalidates.
					secBuffer.PlayAll(0, loop ? BufferPlayFlags.Looping : BufferPlayFlags.Default);
				} 
				catch(Exception ex)
				{
					VLog.Error("Sound", "Error playing Sound", ex);
				}
			}
		}
        /// <summary>
        /// Copy of _Loop refreshed in ValidateComponent2 and read by both Play and
        /// IGraphControl.Play.
        /// </summary>
        private bool loop = false;
		
		[Category("Audio Control"), Icon("Icons.Stop.ico", Namespace = "Zalrafen.Nodes.Design"), Sort(3)]
		private void Stop(object sender, EventArgs e)
		{
			if (secBuffer != null)
			{
				try
				{
			        secBuffer.StopAll();
				}
				catch(Exception ex)
				{
					VLog.Error("Sound", "Error stopping Sound", ex);
				}
			}
		}

		/// <summary>
		/// The audio device index passed into the sound buffer parameter set; changing it reloads
		/// the buffer.
		/// </summary>
		[VProfile(HardwareSetType.Audio), Category("Device"), DefaultValue(0), Sort(0), MinMax(0)]
		public int	 Ordinal
		{ 
			get { return _Ordinal.Value; }
			set { _Ordinal.SetValue(value); }
		}

        [Category("Sound"), DataPool(DataPool.Audio), Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor)), DefaultValue(null), VBindable(), Sort(1)]
		public ZalrafenUri	 File
		{ 
			get { return _File.Value; }
			set { _File.SetValue(value); }
		}

		[Category("Sound"), VBindable(), DefaultValue(false), Sort(2)]
		public bool Loop
		{ 
			get { return _Loop.Value; }
			set { _Loop.SetValue(value); }
		}


		[Category("Sound"), VBindable(), DefaultValue(false), Sort(3)]
		public bool AutoActivate
		{ 
			get { return _AutoActivate.Value; }
			set { _AutoActivate.SetValue(value); }
		}

		/// <summary>
		/// A percentage from 0 to 100 that ABS.Validate divides by 100 and multiplies by the node's
		/// alpha.
		/// </summary>
		[Category("Sound"), VBindable(), DefaultValue(100f), Sort(4), Percentage, MinMax(0f, 100f, 1f)]
        public float Volume
		{ 
			get { return _Volume.Value; }
			set { _Volume.SetValue(value); }
		}

		[Category("Sound"), VBindable(), DefaultValue(true), Sort(5)]
        public bool AlphaVolume
		{ 
			get { return _AlphaVolume.Value; }
			set { _AlphaVolume.SetValue(value); }
		}

		[Category("Processing"), VBindable(), DefaultValue(true), Sort(1)]
		public bool	 Unique
		{ 
			get { return _Unique.Value; }
			set { _Unique.SetValue(value); }
		}

		[Category("Processing"), VBindable(), DefaultValue(true), Sort(2)]
		public bool	 StopIfBlocked
		{ 
			get { return _StopIfBlocked.Value; }
			set { _StopIfBlocked.SetValue(value); }
		}

		/// <summary>
		/// Stored as an int in _SoundMode3D and cast in both directions.
		/// </summary>
		[Category("Processing"), VBindable(), DefaultValue(Mode3D.Normal), Sort(3)]
		public Mode3D SoundMode3D
		{ 
			get { return (Mode3D)_SoundMode3D.Value; }
			set { _SoundMode3D.SetValue((int)value); }
		}

		[Category("Processing"), DefaultValue(1f), Sort(4), MinMax(1f, 10000f)]
		public float MinDistance
		{ 
			get { return _MinDistance.Value; }
			set { _MinDistance.SetValue(value); }
		}

		[Category("Processing"), DefaultValue(10f), Sort(5), MinMax(1f, 10000f)]
		public float MaxDistance
		{ 
			get { return _MaxDistance.Value; }
			set { _MaxDistance.SetValue(value); }
		}

		[Category("SoundCone"), DefaultValue(360), MinMax(0, 360)]
		public int	 InnerAngle
		{ 
			get { return _InnerAngle.Value; }
			set { _InnerAngle.SetValue(value); }
		}

		[Category("SoundCone"), DefaultValue(360), MinMax(0, 360)]
		public int	 OuterAngle
		{ 
			get { return _OuterAngle.Value; }
			set { _OuterAngle.SetValue(value); }
		}

		[Category("SoundCone"), DefaultValue(100f), MinMax(0f, 100f, 1f)]
		public float OutsideVolume
		{ 
			get { return _OutsideVolume.Value; }
			set { _OutsideVolume.SetValue(value); }
		}

		#endregion

		#region Setup

		/// <summary>
		/// All five groups are declared so that a change in any of them reaches ValidateComponent2.
		/// </summary>
		protected override BGroup InputGroups { get { return BGroup.Input1 | BGroup.Input2 | BGroup.Input4 | BGroup.Input8 | BGroup.Input16; } }

		/// <summary>
		/// Handles each invalidated group in turn and returns the groups unchanged as handled.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.Input1) != (BGroup)0)
			{
                loop = _Loop.Value;
	            // The old buffer is stopped before secBuffer is replaced, because once the
	            // reference is overwritten it could no longer be stopped.
	            Stop(this, EventArgs.Empty);
			    // The parameter set is built from the file and the device ordinal.
			    SoundBuffer.PS p = new SoundBuffer.PS(_File.Value, this, _Ordinal.Value, false, true);

			    resSB = (VResSoundBuffer)renderer.ResourceManager.GetResource(this, resSB, SoundBuffer.RG.Singleton, p);
				// An invalid resource leaves secBuffer null, which turns Play, Stop and Scratch
				// into no-ops.
				secBuffer = resSB.IsValid ? resSB.Buffer : null;

				if (_AutoActivate.Value)
				{
					Play(this, EventArgs.Empty);		
				}

				// Counters are incremented rather than set, so each reload yields a new value.
				newBuffer++;
			}

			// Input1 also counts here because a freshly loaded buffer needs its volume applied
			// again.
			if ((groups & (BGroup.Input1 | BGroup.Input2)) != (BGroup)0)
			{
				newSecBufferVolume++;
			}

            // Input1 counts because a new buffer needs its 3D parameters again, and Input4 because
            // it holds those parameters.
            if ((groups & BGroup.Input1) != (BGroup)0 || (groups & BGroup.Input4) != (BGroup)0)
            {
                newParameters++;
            }

			if ((groups & (BGroup.Input1 | BGroup.Input2)) != (BGroup)0 || 
                (groups & (BGroup.Input4)) != (BGroup)0)
			{
				// absNodes is null until an ABS node exists; invalidating AbsGroup.Input2 makes
				// ABS.Validate recompute the volume.
				if (absNodes != null) absNodes.Invalidate(AbsGroup.Input2);
			}

			if ((groups & BGroup.Input8) != (BGroup)0)
			{
                // Input8 is the controller group, so only a change of Control reattaches the
                // controller.
                ValidateControllerProperty();
			}

			return groups;
		}

		/// <summary>
		/// Looks up or regenerates a per-instance 3D buffer through the RG singleton, passing the
		/// previous resource along.
		/// </summary>
		private VResBuffer3D GetBuffer3D(VRenderer renderer, VResBuffer3D oldBuffer, PS paramSet)
		{
			return (VResBuffer3D)renderer.ResourceManager.GetResource(this, oldBuffer, RG.Singleton, paramSet);
		}

		/// <summary>
		/// Change counters bumped by ValidateComponent2; they only ever grow.
		/// </summary>
		private int newBuffer = 0;
		private int newParameters = 0;
		private int newSecBufferVolume = 0;

		/// <summary>
		/// Builds VResBuffer3D resources from a PS parameter set.
		/// </summary>
		private class RG : Zalrafen.Kernel.Gfx.IResourceGenerator
		{
			public static RG Singleton = new RG();

			#region IResourceGenerator Members

			public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, System.ValueType parameterSet, Zalrafen.Kernel.Gfx.VDevice device)
			{
				PS ps = (PS)parameterSet;

				Buffer3D b3D = null;

				int ClonedBufferIndex = 0;
				string secHash = "";

				if (ps.VSecBuffer != null)
				{
					SecondaryBuffer sb;

					// Node index 0 uses the original buffer and keeps ClonedBufferIndex at 0;
					// later nodes get a clone and its index.
					if (ps.AbsNodeIndex > 0)
						sb = ps.VSecBuffer.GetClonedBuffer(out ClonedBufferIndex);
					else
						sb = ps.VSecBuffer.SecondaryBuffer;

					// If VSecBuffer is null, b3D stays null and the resource is built without a 3D
					// buffer.
					b3D = new Buffer3D(sb);
				}

				// An existing resource is refilled in place instead of being allocated again;
				// secHash is always the empty string here.
				if (reuse != null)
				{
					((VResBuffer3D)reuse).Set(b3D, ClonedBufferIndex, secHash);
					return reuse;
				}
				else
				{
					return new VResBuffer3D(manager, b3D, ClonedBufferIndex, secHash);
				}
			}

			#endregion
		}

		/// <summary>
		/// Parameter set handed to the resource manager, carrying the buffer, the node index and
		/// the Unique flag.
		/// </summary>
		private struct PS
		{
			public VSecondaryBuffer VSecBuffer;
			public int AbsNodeIndex;
			public bool Unique;

			private int _Hash;

			public PS(
				VSecondaryBuffer VSecBuffer, 
				int AbsNodeIndex,
				bool Unique, 
				IVComponent player)
			{
				this.VSecBuffer = VSecBuffer;
				this.AbsNodeIndex = AbsNodeIndex;
				this.Unique = Unique;
				// Stores the player's hash code alongside the other fields of the set.
				this._Hash = player.GetHashCode();
			}
		}

		#endregion

		#region Abs Node

		/// <summary>
		/// Every existing node is cast to ABS and releases its 3D buffer before the new node is
		/// created.
		/// </summary>
		protected override AbsNodeBase CreateAbsNode()
		{
			int s = AbsNodeCount;

			if (s > 0)
			{
				for (int i = 0; i < s; i++)
				{
					((ABS)AbsNodes.Nodes[i]).ReleaseResources();
				}
			}

			return new ABS(this);
		}

		internal partial class ABS : AbsNode, IAbsWorld, IAbsAlpha
		{
		    private SoundSource3D sound;
		    private Buffer3D buffer3D;
			private VResBuffer3D vResBuffer3D;
			/// <summary>
			/// Index of this node's cloned buffer, set to -1 by ReleaseResources.
			/// </summary>
			private int secBufferIndex;

			private Vector3 lastPosition;
			private double lastTime;
			private bool initialized;

			private int absNodeIndex;
			private bool blocked;

			private bool inactive;

			/// <summary>
			/// These hold counter values from SoundSource3D.
			/// </summary>
			private int lastNewBufferFlag;
			private int lastNewParametersFlag;
			private int lastNewSecBufferVolume;

			#region IAbsBaseExt Members

            /// <summary>
            /// Recomputes volume only when Input2 or Alpha is invalid and only if the node is
            /// active, a buffer exists and AlphaVolume is on.
            /// </summary>
            public override void Validate(VRenderer renderer, VDevice device)
            {
                if ((InvalidGroups & (AbsGroup.Input2 | AbsGroup.Alpha)) != (AbsGroup)0)
                {
                    if (!this.Inactive && sound.secBuffer != null && sound._AlphaVolume.Value)
                    {
                        // For example, a volume of 50 at alpha 1 gives v = 0.5; the result is
                        // clamped to 0..1.
                        float v = (sound._Volume.Value / 100f) * this.AlphaValue;

                        if (v < 0f)
                            v = 0f;
                        else if (v > 1f)
                            v = 1f;

                        // v of 0 is handled separately because Log10(1 / 0) would be infinite.
                        if (v > 0)
                        {
                            // Equal to 20·log10(v): v = 0.5 gives about -6.02 dB, which becomes
                            // -602 in hundredths of a decibel.
                            float db = -20 * (float)Math.Log10(1 / v);

                            sound.secBuffer.SetVolumeOfClonedBuffer(secBufferIndex, (int)(db * 100));
                        }
                        else
                        {
                            // -10000 hundredths of a decibel is the DirectSound silence floor.
                            sound.secBuffer.SetVolumeOfClonedBuffer(secBufferIndex, -10000);
                        }
                    }

                    // The alpha group is invalidated even when no volume was set.
                    InvalidateAlpha();
                }

                base.Validate(renderer, device);
            }

            /// <summary>
            /// Marks the clone index as unused, returns the resource to its manager, disposes it
            /// and clears the field, so a second call does nothing.
            /// </summary>
            internal void ReleaseResources()
            {
				secBufferIndex = -1;

                if (vResBuffer3D != null) 
                { 
                    vResBuffer3D.ResourceManager.UngetResource(sound, vResBuffer3D);
                    vResBuffer3D.Dispose();
                    vResBuffer3D = null;
                }
            }

			#endregion

			#region IAbsWorld Members

			void IAbsWorld.ApplyWorld(VDevice device)
			{
                // Loads this node's world matrix into the Direct3D device transform.
                device.Device.Transform.World = World.WorldMatrix;
			}

			Matrix IAbsWorld.WorldMatrix
			{
				get { return World.WorldMatrix; }
			}

			#endregion

			#region IAbsAlpha Members

			/// <summary>
			/// These IAbsAlpha members forward to the node's Alpha state.
			/// </summary>
			public bool AutoBlocked
			{
				get { return Alpha.AutoBlocked; }
			}

			public VRelation Relation
			{
				get { return Alpha.Relation; }
			}

			public float AlphaValue
			{
				get { return Alpha.AlphaValue; }
			}
			
			#endregion
		}

		#endregion
    	#region IGraphControl Members
		
		public GraphType GraphType
		{
			get 
			{
        		return GraphType.Secondairy;
			}
		}
		
        /// <summary>
        /// Forwards offset and length to the buffer; does nothing while no buffer is loaded.
        /// </summary>
        public void Scratch(float offset, float length)
		{
            if (secBuffer != null)
            {
                secBuffer.Scratch(offset, length);
            }
        }

        [Sort(1), Category("Audio Control"), VBindable(Substitutable = true)]
        public IGraphController Control
        {
            get { return _Control.Value; }
            set
            {
                // The value is stored only when it differs, which avoids revalidating Input8 for
                // the same controller.
                if (value != _Control.Value)
                {
                    _Control.SetValue(value);
                }
            }
        }
        
        #endregion

        #region IGraphControl Members

        /// <summary>
        /// Starts playback at the given offset using the cached loop flag; unlike Play, this path
        /// lets exceptions reach the caller.
        /// </summary>
        void IGraphControl.Play(float offset)
        {
            if (secBuffer != null)
            {
                secBuffer.PlayMulti(0, loop ? BufferPlayFlags.Looping : BufferPlayFlags.Default, offset);
            }
        }

        void IGraphControl.Stop()
        {
            if (secBuffer != null)
            {
                secBuffer.StopAll();
            }
        }

        /// <summary>
        /// On a change, clears the old controller's ControlledGraph before pointing the new one at
        /// this component, so at most one controller stays linked to it.
        /// </summary>
        public void ValidateControllerProperty()
        {
            IGraphController newC = _Control.Value;

            if (controller != newC)
            {
                if (controller != null)
                    controller.ControlledGraph = null;

                controller = newC;

                if (controller != null)
                    controller.ControlledGraph = this;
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

		/// <summary>
		/// Sets the display order of the property categories.
		/// </summary>
		public virtual string[] GetSortedCats()
		{
			return new string[]
            {
                "Sound",
                "Audio Control",
                "Processing",
                "SoundCone",
                "Device",
                "State",
            };
		}

		#endregion

		#region IGlobalComponent Members

		/// <summary>
		/// Starts playback only if AutoActivate is set; Deactivate stops regardless.
		/// </summary>
		public void Activate(VRenderer renderer)
		{
			if (_AutoActivate.Value)
			{
				Play(this, EventArgs.Empty);
			}
		}

		public void Deactivate(VRenderer renderer)
		{
			Stop(this, EventArgs.Empty);
		}

		/// <summary>
		/// Device events need no handling here.
		/// </summary>
		public void DeviceReset(VRenderer renderer)
		{

		}

		public void DeviceCreated(VRenderer renderer)
		{

		}
		#endregion

		#region IUriLoader Members

		/// <summary>
		/// Reports the sound file only when it is set to be serialized; otherwise returns null
		/// instead of an empty array.
		/// </summary>
		public ZalrafenUri[] GetURIs(UriManager uriManager)
		{
            return _File != null && _File.ShouldSerializeUri() ? new ZalrafenUri[] { _File.Value } : null;
		}
		#endregion
	}
}
