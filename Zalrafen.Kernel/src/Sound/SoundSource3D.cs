/*
 * Loads a sound file into a shared secondary buffer and plays it in 3D space once for each
 * absolute node of the component. Property changes invalidate groups. ValidateComponent2 reloads
 * the buffer for group A, then bumps three counters: newBuffer, newSecBufferVolume and
 * newParameters. Each ABS node compares these counters with its own last-seen copies to decide
 * what to reapply. A node gets its SoundBuffer3D from the resource manager through RG and PS: node
 * 0 wraps the original buffer and later nodes wrap clones. On each validation the node pushes
 * position, velocity and cone orientation from its world matrix, and it stops its clone while
 * blocked or inactive and restarts it afterwards.
 */
using System;
using System.Drawing.Design;
using System.Runtime.Serialization;
using System.ComponentModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Designer.Shared;
using Zalrafen.Video;
using SlimDX;
using SlimDX.DirectSound;
using System.IO;

namespace Zalrafen.Sound
{
	[MetaData]
	public partial class SoundSource3D : VSingleLinkable, IGraphControl, IUriLoader, IPipeIndexDependant
	{
		#region VMembers / Construction / Serialization

		/// <summary>
		/// Graph controller slot in group D, attached and detached through
		/// ValidateControllerProperty.
		/// </summary>
		private VController<IGraphController> _Control;

		private VStaticMethod _Play;
		private VStaticMethod _Stop;
		private VInt32 _Ordinal;
		private VUri _File;
		private VBoolean _Loop;
		private VBoolean _AutoActivate;
		private VSingle _Volume;
		private VBoolean _AlphaVolume;
		private VBoolean _Unique;
		private VBoolean _StopIfBlocked;

		/// <summary>
		/// 3D settings in group C; ABS nodes read them only when newParameters changes.
		/// </summary>
		protected VInt32 _SoundMode3D;
		protected VSingle _MinDistance;
		protected VSingle _MaxDistance;
		protected VInt32 _InnerAngle;
		protected VInt32 _OuterAngle;
		protected VSingle _OutsideVolume;

		protected override BGroup InputGroups
		{
			get { return BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.E; }
		}

		public SoundSource3D(VSite site, string name)
			: base(site, name)
		{
			// Group A holds what forces a buffer reload, B holds play control and volume, C holds
			// 3D settings, D the controller and E activation and blocking options.
			_Ordinal = new VInt32(BGroup.A, this, 0);
			_File = new VUri(BGroup.A, this);
			_Loop = new VBoolean(BGroup.A, this, false);
			_Unique = new VBoolean(BGroup.A, this, true);

			_Play = new VStaticMethod(BGroup.B, this, "Play", "Play");
			_Stop = new VStaticMethod(BGroup.B, this, "Stop", "Stop");
			_Volume = new VSingle(BGroup.B, this, 100);
			_AlphaVolume = new VBoolean(BGroup.B, this, true);

			_SoundMode3D = new VInt32(BGroup.C, this, 0);
			_MinDistance = new VSingle(BGroup.C, this, 1.0f);
			_MaxDistance = new VSingle(BGroup.C, this, 10.0f);
			_InnerAngle = new VInt32(BGroup.C, this, 360);
			_OuterAngle = new VInt32(BGroup.C, this, 360);
			_OutsideVolume = new VSingle(BGroup.C, this, 100);

			_Control = new VController<IGraphController>(BGroup.D, this, null);
			_AutoActivate = new VBoolean(BGroup.E, this, false);
			_StopIfBlocked = new VBoolean(BGroup.E, this, true);

			_Play.Favored = true;
			_Stop.Favored = true;
			_File.Favored = true;
			_Volume.Favored = true;
			_Unique.Favored = true;
			_StopIfBlocked.Favored = true;
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// The version is written after the base data, and the field order below must match
			// Deserialize exactly.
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

			// Reads fields in the same order Serialize wrote them, so adding a field means
			// changing both methods together.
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

			_Control = (VController<IGraphController>)deserializer.ReadObject();
		}

		#endregion

		#region Methods
		[VCategory("Audio Control")]
		[ManagedIcon("AppIcons.Misc.Control_Next")]
		[Sort(2, 0)]
		void Play(object sender, System.EventArgs e)
		{
			// Plays from the start using the loop flag cached at the last group A validation.
			// Errors are logged without a popup and not rethrown, and nothing happens while no
			// buffer is loaded.
			if (secBuffer != null)
			{
				try
				{
					secBuffer.PlayAll(0, loop ? PlayFlags.Looping : PlayFlags.None);
				}
				catch (Exception ex)
				{
					VLog.Error(this, SR.E20813, ex, VPopup.Never);
				}
			}
		}

		[VCategory("Audio Control")]
		[ManagedIcon("AppIcons.Misc.Control_Stop")]
		[Sort(3, 0)]
		void Stop(object sender, System.EventArgs e)
		{
			if (secBuffer != null)
			{
				try
				{
					// Stops the buffer and its clones; failures are logged the same way as in
					// Play.
					secBuffer.StopAll();
				}
				catch (Exception ex)
				{
					VLog.Error(this, SR.E20814, ex, VPopup.Never);
				}
			}
		}

		#endregion

		#region Properties

		[VCategory("Device")]
		[System.ComponentModel.DefaultValue(0), MinMax(0)]
		[VProfile(Config.MachineDeviceType.SoundBoard)]
		[Sort(0, 0)]
		public int Ordinal
		{
			// Index of the audio board on the pipe's machine, resolved in ValidateComponent2
			// through GetAudioBoard.
			get { return _Ordinal.Value; }
			set { _Ordinal.SetValue(value); }
		}

		[VBindable]
		[VCategory("Sound")]
		[DefaultValue(null)]
		[Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
		[DataPool(DataPoolEx.Sounds)]
		[Sort(1, 0)]
		public Uri File
		{
			get { return _File.Value; }
			set { _File.SetValue(value); }
		}

		[VBindable]
		[VCategory("Sound")]
		[DefaultValue(false)]
		[Sort(2, 0)]
		public bool Loop
		{
			get { return this._Loop.Value; }
			set { this._Loop.SetValue(value); }
		}

		[VBindable]
		[VCategory("Sound")]
		[DefaultValue(false)]
		[Sort(3, 0)]
		public bool AutoActivate
		{
			get { return this._AutoActivate.Value; }
			set { this._AutoActivate.SetValue(value); }
		}

		[VBindable]
		[Percentage]
		[VCategory("Sound")]
		[DefaultValue(100.0f), MinMax(0.0f, 100.0f, 1.0f)]
		[Sort(4, 0)]
		public float Volume
		{
			get { return this._Volume.Value; }
			set { this._Volume.SetValue(value); }
		}

		[VBindable]
		[VCategory("Sound")]
		[DefaultValue(true)]
		[Sort(5, 0)]
		public bool AlphaVolume
		{
			get { return this._AlphaVolume.Value; }
			set { this._AlphaVolume.SetValue(value); }
		}

		[VBindable]
		[VCategory("Processing")]
		[DefaultValue(true)]
		[Sort(1, 0)]
		public bool Unique
		{
			get { return this._Unique.Value; }
			set { this._Unique.SetValue(value); }
		}

		[VBindable]
		[VCategory("Processing")]
		[DefaultValue(true)]
		[Sort(2, 0)]
		public bool StopIfBlocked
		{
			get { return this._StopIfBlocked.Value; }
			set { this._StopIfBlocked.SetValue(value); }
		}

		[VBindable]
		[VCategory("Processing")]
		[DefaultValue(Mode3D.Normal)]
		[Sort(3, 0)]
		public Mode3D SoundMode3D
		{
			// Stored as an int and cast to and from Mode3D, so any int round-trips even if it is
			// not a defined member.
			get { return (Mode3D)this._SoundMode3D.Value; }
			set { this._SoundMode3D.SetValue((int)value); }
		}

		[VCategory("Processing")]
		[DefaultValue(1.0f), MinMax(1.0f, 10000.0f)]
		[Sort(4, 0)]
		public float MinDistance
		{
			// ABS nodes also clamp this to at least 1 when applying it.
			get { return _MinDistance.Value; }
			set { this._MinDistance.SetValue(value); }
		}

		[VCategory("Processing")]
		[DefaultValue(10.0f), MinMax(1.0f, 10000.0f)]
		[Sort(5, 0)]
		public float MaxDistance
		{
			get { return this._MaxDistance.Value; }
			set { this._MaxDistance.SetValue(value); }
		}

		[VCategory("SoundCone")]
		[DefaultValue(360), MinMax(0, 360)]
		public int InnerAngle
		{
			// Degrees; ABS nodes lower this to OuterAngle whenever it is larger.
			get { return this._InnerAngle.Value; }
			set { this._InnerAngle.SetValue(value); }
		}

		[VCategory("SoundCone")]
		[DefaultValue(360), MinMax(0, 360)]
		public int OuterAngle
		{
			get { return this._OuterAngle.Value; }
			set { this._OuterAngle.SetValue(value); }
		}

		[VCategory("SoundCone")]
		[DefaultValue(100.0f), MinMax(0.0f, 100.0f, 1.0f)]
		public float OutsideVolume
		{
			// Percentage that ABS nodes convert to hundredths of a decibel for the cone's outside
			// volume.
			get { return this._OutsideVolume.Value; }
			set { this._OutsideVolume.SetValue(value); }
		}

		#endregion

		#region State

		/// <summary>
		/// resSB is the loaded sound resource; secBuffer is its buffer, or null when the resource
		/// is invalid, which turns Play, Stop and the ABS volume code into no-ops.
		/// </summary>
		VResSoundBuffer resSB;
		VSecondaryBuffer secBuffer;
		/// <summary>
		/// Change counters. Each ABS node keeps its own copy, starting at -1, so a single increment
		/// is picked up independently by every node.
		/// </summary>
		int newBuffer = 0;
		int newParameters = 0;
		int newSecBufferVolume = 0;
		/// <summary>
		/// Loop value cached at the last group A validation, used by Play and Animate.
		/// </summary>
		bool loop = false;
		/// <summary>
		/// Pipe index used for the last buffer load; it is only updated in ValidateComponent2.
		/// </summary>
		int? lastPipeIndex;

		public void PipeIndexChanged(int? newPipeIndex)
		{
			// A different pipe index can mean a different machine and audio board, so groups A and
			// B are invalidated to reload the buffer and reapply the volume.
			if (newPipeIndex != lastPipeIndex) {
				Invalidate(BGroup.A | BGroup.B);
			}
		}

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				lastPipeIndex = Site.PipeIndexPositive;
				loop = _Loop.Value;

				// Current playback is stopped before the buffer is replaced, so the old buffer
				// does not keep playing.
				Stop(this, System.EventArgs.Empty);

				Guid ordinarySoundBoard = Zalrafen.Kernel.Sys.MachineManager.LocalInternal[lastPipeIndex].GetAudioBoard(_Ordinal.Value);
				var ps = new SoundBuffer.PS(_File.Value, this, ordinarySoundBoard, false, true);
				// The previous resource is passed in so the resource manager can reuse it instead
				// of allocating anew.
				resSB = (VResSoundBuffer)renderer.ResourceManager.GetResource(this, resSB, SoundBuffer.RG.Singleton, ps, true);
				secBuffer = resSB.IsValid ? resSB.Buffer : null;

				if (_AutoActivate.Value)
				{
					Play(this, System.EventArgs.Empty);
				}

				// Incremented after the optional autoplay, so every ABS node rebuilds its 3D
				// buffer on its next Validate2.
				newBuffer++;
			}

			if ((groups & (BGroup.A | BGroup.B)) != 0)
			{
				// volume
				newSecBufferVolume++;
			}

			if ((groups & BGroup.A) != 0 || (groups & BGroup.C) != 0)
			{
				// 3d parameter
				newParameters++;
			}

			// Marks the world group of the ABS nodes so their Validate2 runs and sees the bumped
			// counters.
			if ((groups & (BGroup.A | BGroup.B)) != 0 || (groups & BGroup.C) != 0)
			{
				if (absNodes != null)
					absNodes.Invalidate(AbsGroup.World);
			}

			if ((groups & BGroup.D) != 0)
			{
				(this as IGraphControl).ValidateControllerProperty();
			}

			// Returns the groups unchanged, so all requested groups count as validated.
			return groups;
		}

		private VResBuffer3D GetBuffer3D(VRenderer renderer, VResBuffer3D oldBuffer, PS paramSet)
		{
			return (VResBuffer3D)renderer.ResourceManager.GetResource(this, oldBuffer, RG.Singleton, paramSet);
		}

		protected override AbsNodeBase CreateAbsNode()
		{
			// Existing nodes give their 3D buffer resources back before another node is created.
			int count = AbsNodeCount;
			if (count > 0)
			{
				for (int i = 0; i < count; i++)
				{
					((ABS)AbsNodes.Nodes[i]).ReleaseResources();
				}
			}
			return new ABS(this);
		}

		/// <summary>
		/// Request key for a 3D buffer: the source buffer, the index of the requesting node and the
		/// Unique flag. The hash comes from the owning component, and the resource name is fixed.
		/// </summary>
		private struct PS : IResourcePSName
		{
			int _Hash;
			public VSecondaryBuffer VSecBuffer;
			public int AbsNodeIndex;
			public bool Unique;

			public PS(VSecondaryBuffer VSecBuffer, int AbsNodeIndex, bool Unique, IVComponent player)
			{
				this.VSecBuffer = VSecBuffer;
				this.AbsNodeIndex = AbsNodeIndex;
				this.Unique = Unique;
				_Hash = player.GetHashCode();
			}

			public string GetResourcePSName()
			{
				return string.Format("SoundSource 3D");
			}
		}

		/// <summary>
		/// Builds the SoundBuffer3D for a node. If cloning or wrapping throws, the exception is
		/// swallowed and buffer stays null.
		/// </summary>
		private class RG : IResourceGenerator
		{
			public static RG Singleton = new RG();

			public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
			{
				var ps = (PS)parameterSet;
				SoundBuffer3D buffer = null;
				int secondaryBufferIndex = 0;
				string soundFilename = "";

				if (ps.VSecBuffer != null)
				{
					try
					{
						SecondarySoundBuffer bufB;

						// we clone all sounds except the first one
						if (ps.AbsNodeIndex > 0)
						{
							bufB = ps.VSecBuffer.GetClonedBuffer(out secondaryBufferIndex);
						}
						else
						{
							bufB = ps.VSecBuffer.SecondaryBuffer;
						}

						// The reused resource's old sound buffer is disposed only after the new
						// one has been obtained.
						if (reuse != null)
							((VResBuffer3D)reuse).DisposeSoundBuffer();

						buffer = new SoundBuffer3D(bufB);
					}
					catch { }
				}


				if (reuse != null)
				{
					((VResBuffer3D)reuse).Set(buffer, secondaryBufferIndex, soundFilename, ps.VSecBuffer.GetMemoryUsage());
					return reuse;
				}

				return new VResBuffer3D(manager, buffer, secondaryBufferIndex, soundFilename, ps.VSecBuffer.GetMemoryUsage());
			}

			public MemoryPools ResourceMemoryPool
			{
				get { return MemoryPools.System; }
			}

			public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken
			{
				get { return VResourceManager.VResMiscToken; }
			}
		}

		#endregion

		#region Absolute Node

		/// <summary>
		/// Per-instance node that owns one 3D buffer and drives its position, volume, cone settings
		/// and blocking state.
		/// </summary>
		internal class ABS : AbsNode, IAbsWorld, IAbsAlpha
		{
			private SoundSource3D sound;
			private SoundBuffer3D buffer3D;
			private VResBuffer3D vResBuffer3D;
			/// <summary>
			/// Previous uptime and position, used to turn movement into a velocity.
			/// </summary>
			private double lastTime;
			private Vector3 lastPosition = Vector3Ex.Empty;
			/// <summary>
			/// -1 until a buffer is assigned; absNodeIndex is looked up lazily in Validate2.
			/// </summary>
			private int secBufferIndex = -1;
			private int absNodeIndex = -1;
			private bool initialized = false;
			/// <summary>
			/// Start at -1 while the counters start at 0, so the first validation always applies
			/// everything.
			/// </summary>
			private int lastNewBufferFlag = -1;
			private int lastNewParametersFlag = -1;
			private int lastNewSecBufferVolume = -1;
			/// <summary>
			/// Remember that this node stopped its clone, so playback can restart once the
			/// condition clears.
			/// </summary>
			private bool blocked = false;
			private bool inactive = false;

			public ABS(SoundSource3D sound)
				: base(sound)
			{
				this.sound = sound;
			}

			public override void Validate(VRenderer renderer, VDevice device)
			{
				if ((InvalidGroups & AbsGroup.InactiveAlpha) != AbsGroup.None)
				{
					if (!Inactive)
					{
						if (sound.secBuffer != null)
						{
							if (sound._AlphaVolume.Value)
							{
								// The volume percentage is scaled by alpha, clamped to 0..1 and
								// converted to hundredths of a decibel. Example: Volume 50 with
								// alpha 1 gives 0.5, so -20*log10(2) ≈ -6.02 dB, sent as -602;
								// zero goes to -10000, the DirectSound minimum.
								float volume = (sound._Volume.Value / 100.0f) * this.AlphaValue;
								if (volume < 0f) volume = 0f;
								else if (volume > 1f) volume = 1f;

								if (volume > 0f)
								{
									float dbVal = -20f * (float)Math.Log10(1f / volume);
									sound.secBuffer.SetVolumeOfClonedBuffer(this.secBufferIndex, (int)(dbVal * 100f));
								}
								else {
									sound.secBuffer.SetVolumeOfClonedBuffer(this.secBufferIndex, -10000);
								}
							}
						}
					}
					InvalidateAlpha();
				}

				if ((InvalidGroups & AbsGroup.InactiveBlockingAndAlpha) != AbsGroup.None)
				{
					AbsBlocked fl = this.Blocking.BlockFlags;
					// Manual blocking applies when the linkable is blocked, alpha auto-blocks, or
					// BlockedInternal is nonzero.
					if (Linkable.__blocked || ((this != null) && this.AutoBlocked) || this.BlockedInternal != 0) fl |= AbsBlocked.Manual;

					bool doRetry = false;
					// A negative BlockedInternal counts up one step per validation and keeps the
					// Blocking group invalid, so it is retried. Example: -2 goes to -1, then 0,
					// taking two validations.
					if (this.BlockedInternal < 0)
					{
						this.BlockedInternal++;
						doRetry = true;
					}

					if (blockFlags != fl)
					{
						blockFlags = fl;
						InvalidateBlocking();
					}

					if (doRetry == false)
					{
						InvalidGroups &= ~AbsGroup.Blocking;
					}

					if ((InvalidGroups & AbsGroup.Inactive) != AbsGroup.None)
					{
						this.Inactive = Linkable.__inactive;
					}
				}

				// While manually blocked, the invalid groups are kept, so all pending work runs
				// again after unblocking.
				bool manualBlocked = (this.blockFlags & AbsBlocked.Manual) != AbsBlocked.None;

				Validate2(renderer, device, manualBlocked);

				if (!manualBlocked)
				{
					InvalidGroups = AbsGroup.None;
				}
			}

			protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
			{
				// Position of this node in the component's node list; 0 is the node that owns the
				// original buffer.
				if (absNodeIndex == -1)
				{
					if (sound.absNodes != null)
						absNodeIndex = sound.absNodes.IndexOf(this);
				}

				if (!manualBlocked)
				{
					if ((InvalidGroups & AbsGroup.InactiveWorld) != AbsGroup.None)
					{
						// An inactive node stops its clone and flags itself, so the resume code
						// below can restart it later.
						if (Inactive)
						{
							if (sound.secBuffer != null)
								sound.secBuffer.StopClonedBuffer(secBufferIndex);
							inactive = true;
						}
						else
						{
							// The 3D buffer is reacquired when the component reloaded its sound or
							// this node has never initialized.
							if (lastNewBufferFlag != sound.newBuffer || !initialized)
							{
								bool bufferSet = false;
								// With Unique set, only node 0 (or a node not found, index -1)
								// gets a buffer, and clones are removed first so only the original
								// plays.
								if (!sound._Unique.Value || absNodeIndex <= 0)
								{
									if (sound.resSB != null && sound.resSB.IsAlive && sound.resSB.IsValid)
									{
										VSecondaryBuffer vSecBuffer = (VSecondaryBuffer)sound.resSB.Value;
										// Only buffers flagged Controlled3D are wrapped.
										if (vSecBuffer != null && vSecBuffer.Controlled3D)
										{
											if (sound._Unique.Value)
												vSecBuffer.RemoveClones();

											vResBuffer3D = sound.GetBuffer3D(renderer, vResBuffer3D, new PS(vSecBuffer, absNodeIndex, sound._Unique.Value, sound));
											if (vResBuffer3D.IsValid && vResBuffer3D.IsAlive)
											{
												buffer3D = vResBuffer3D.Buffer;
												secBufferIndex = vResBuffer3D.SecondaryBufferIndex;
												lastNewBufferFlag = sound.newBuffer;
												bufferSet = true;
											}
										}
									}
								}

								// Without a new buffer, the old one is released and disposed. With
								// Unique set, this silences every node except the first.
								if (!bufferSet && buffer3D != null)
								{
									this.ReleaseResources();
									buffer3D.Dispose();
									buffer3D = null;
								}
							}

							if (lastNewSecBufferVolume != sound.newSecBufferVolume && sound.secBuffer != null)
							{
								// Same percentage-to-decibel conversion as in Validate, with alpha
								// applied only when AlphaVolume is set.
								float volume = (sound._Volume.Value / 100.0f);
								if (sound._AlphaVolume.Value) volume *= this.AlphaValue;
								if (volume < 0f) volume = 0f;
								else if (volume > 1f) volume = 1f;

								if (volume > 0f)
								{
										float dbVal = -20f * (float)Math.Log10(1f / volume);
									sound.secBuffer.SetVolumeOfClonedBuffer(this.secBufferIndex, (int)(dbVal * 100f));
								}
								else
								{
									sound.secBuffer.SetVolumeOfClonedBuffer(this.secBufferIndex, -10000);
								}
								lastNewSecBufferVolume = sound.newSecBufferVolume;
							}

							if (buffer3D != null)
							{
								Buffer3DSettings settings = buffer3D.AllParameters;
								Matrix world = this.World.WorldMatrix;
								// Position comes from the translation row of the world matrix.
								// Facing is local -Z rotated by the world matrix and normalized to
								// give the cone orientation.
								Vector3 pos = new Vector3(world.M41, world.M42, world.M43);
								Vector3 dirDerivationVector = new Vector3(0, 0, -1);
								Vector3 directionVector = Vector3.TransformNormal(dirDerivationVector, world);

								directionVector.Normalize();

								settings.ConeOrientation = new Vector3(directionVector.X, directionVector.Y, directionVector.Z);
							

								double t2 = Zalrafen.Kernel.Gfx.VRenderer.RendererUpTime;
								double dt = t2 - lastTime;
								lastTime = t2;

								// Velocity is displacement over elapsed uptime. Example: moving 2
								// units in 0.5 s gives 4 units per second.
								Vector3 dV = pos - lastPosition;
								dV = Vector3.Multiply(dV, (float)(1.0f / dt));
								lastPosition = pos;

								settings.Velocity = new Vector3(dV.X, dV.Y, dV.Z);
								settings.Position = new Vector3(pos.X, pos.Y, pos.Z);

								if (lastNewParametersFlag != sound.newParameters || !initialized)
								{
									// Cone volume, angles, distances and mode are recomputed only
									// when newParameters changed or the node is still
									// uninitialized.
									float volume = (sound._OutsideVolume.Value / 100.0f);
									if (volume < 0f) volume = 0f;
									else if (volume > 1f) volume = 1f;

									if (volume > 0f)
									{
										float dbVal = -20f * (float)Math.Log10(1f / volume);
										settings.ConeOutsideVolume = ((int)(dbVal * 100f));
									}
									else
									{
										settings.ConeOutsideVolume = -10000;
									}

									// Negative angles become 0, and the inner angle is capped at
									// the outer one. Example: inner 270 and outer 90 give inner
									// 90.
									int fromInner = Math.Max(0, sound._InnerAngle.Value);
									int toOuter = Math.Max(0, sound._OuterAngle.Value);
									if (fromInner > toOuter)
										fromInner = toOuter;

									settings.InsideConeAngle = fromInner;
									settings.OutsideConeAngle = toOuter;

									// Distances below 1 are raised to 1.
									float minDist = Math.Max(1, sound._MinDistance.Value);
									float maxDist = Math.Max(1, sound._MaxDistance.Value);
									settings.MinDistance = minDist;
									settings.MaxDistance = maxDist;

									settings.Mode = (Mode3D)(sound._SoundMode3D.Value);

									lastNewParametersFlag = sound.newParameters;

									initialized = true;
								}

								// Settings are written back on every pass, because position and
								// velocity change each time.
								buffer3D.AllParameters = settings;
							}

							this.InvalidateWorld();
						}
					}

					if (blocked || inactive)
					{
						// Each flag clears once the component's matching state is off. When both
						// are clear, the clone restarts: StopIfBlocked rewinds it to 0 first,
						// otherwise it resumes where it stopped.
						if (blocked)
							if (!sound._Blocked.Value)
								blocked = false;
						if (inactive)
							if (!sound._Inactive.Value)
								inactive = false;

						if (!blocked && !inactive && sound.secBuffer != null)
						{
							if (sound._StopIfBlocked.Value)
							{
								sound.secBuffer.SetPlayPositionOfClonedBuffer(this.secBufferIndex, 0);
								sound.secBuffer.PlayClonedBuffer(this.secBufferIndex);
							}
							else
							{
								sound.secBuffer.PlayClonedBuffer(this.secBufferIndex);
							}
						}
					}

				}
				else
				{
					// While manually blocked, this node's clone is stopped and the node is marked
					// blocked for the resume step.
					if (sound != null && sound.secBuffer != null)
					{
						sound.secBuffer.StopClonedBuffer(secBufferIndex);
					}
					blocked = true;
				}
			}

			internal void ReleaseResources()
			{
				// The index resets to -1 and the 3D resource goes back to the manager before being
				// disposed.
				secBufferIndex = -1;
				if (vResBuffer3D != null)
				{
					vResBuffer3D.ResourceManager.UngetResource(sound, vResBuffer3D);
					vResBuffer3D.Dispose();
					vResBuffer3D = null;
				}
			}

			void Zalrafen.Kernel.Sys.IAbsWorld.ApplyWorld(Zalrafen.Kernel.Gfx.VDevice device)
			{
				this.World.ApplyWorld(device);
			}

			public Zalrafen.Basics.GeoSystem GetGeoSystem
			{
				get { return this.World.GetGeoSystem; }
			}

			Matrix Zalrafen.Kernel.Sys.IAbsWorld.WorldMatrix
			{
				get { return this.World.WorldMatrix; }
			}

			public bool AutoBlocked
			{
				get { return this.Alpha.AutoBlocked; }
			}

			public Zalrafen.Kernel.Gfx.VRelation Relation
			{
				get { return this.Alpha.Relation; }
			}

			/// <summary>
			/// Alpha of the node, used as a volume multiplier when AlphaVolume is set.
			/// </summary>
			public float AlphaValue
			{
				get { return this.Alpha.AlphaValue; }
			}
		}

		#endregion

	}
}
