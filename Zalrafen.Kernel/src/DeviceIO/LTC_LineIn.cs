/*
 * Reads linear timecode from an audio line input and publishes it as a bindable TimeCode. When
 * LTC_LineIn validates group A, it maps Ordinal through the site's pipe index to an audio input
 * pair. It then asks the resource manager for a VResLtcRecorder, built by
 * LctRecorderResourceGenerator from a PS key holding that pair and the expected format.
 * LtcRecorder feeds incoming audio to an LtcDecoder and keeps the latest decoded timecode.
 * Validating group Z copies that value into the component while locked on the recorder, and
 * VResLtcRecorder disposes its recorder whenever it is replaced or released.
 */
using System;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using static Zalrafen.Video.VideoPipe;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Config;
using static Zalrafen.Config.MachineConfigFile.CTiming;

namespace Zalrafen.DeviceIO
{
	/// <summary>
	/// Ordinal and ExpectedType in group A choose the input and the format; TimeCode in group z
	/// carries the decoded result.
	/// </summary>
	[MetaData ]
	public class LTC_LineIn : VComponent, IValueGenerator, IPipeIndexDependant
	{
		#region Construction
		public LTC_LineIn(VSite site, string name)
			: base(site, name)
		{
			_Ordinal = new VInt32(BGroup.A, this, 0);
			_TimeCode = new VTimecodeProperty(BGroup.z, this, VTimeCode.Empty);
			// The format is stored as an int and cast to CTimecodeFormat by the ExpectedType
			// property.
			_ExpectedType = new VInt32(BGroup.A, this, (int)CTimecodeFormat.LTC30);

		}
		#endregion

		#region Properties
		/// <summary>
		/// Input input index.
		/// </summary>
		[VCategory("Device")]
		[System.ComponentModel.DefaultValue(0)]
		[MinMax(0)]
		[VProfile(MachineDeviceType.LineIn)]
		public int Ordinal { get => _Ordinal.Value; set => _Ordinal.SetValue(value); }

		[VCategory("Device")]
		[System.ComponentModel.DefaultValue(CTimecodeFormat.LTC30)]
		public CTimecodeFormat ExpectedType { get => (CTimecodeFormat)_ExpectedType.Value; set => _ExpectedType.SetValue((int)value); }

		/// <summary>
		/// The timecode from the timecode reader.
		/// </summary>
		[VCategory("TimeCode")]
		[VBindable(VBindableSupport.Source)]
		public VTimeCode TimeCode => _TimeCode.Value;
		#endregion

		#region VComponent implementation
		protected override BGroup InputGroups => BGroup.A | BGroup.Z;


		/// <summary>
		/// Version 2 layout: base data, then Ordinal, TimeCode and ExpectedType in that order,
		/// which Deserialize reads back by position.
		/// </summary>
		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(2);
			serializer.Write(_Ordinal);
			serializer.Write(_TimeCode);
			serializer.Write(_ExpectedType);
		}

		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(2);
			_Ordinal = (VInt32)deserializer.ReadObject();
			_TimeCode = (VTimecodeProperty)deserializer.ReadObject();
			_ExpectedType = (VInt32)deserializer.ReadObject();

		}
		#endregion

		#region IPipeIndexDependant implementation
		/// <summary>
		/// Compares against the pipe index seen at the last group A validation; only a change
		/// invalidates A, which rebuilds the recorder for the new input. Null and any number count
		/// as different.
		/// </summary>
		public void PipeIndexChanged(int? newPipeIndex)
		{
			if (newPipeIndex != lastPipeIndex)
				Invalidate(BGroup.A);
		}
		#endregion

		#region Resource Generation
		/// <summary>
		/// Resource key built from the audio pair and the expected format that the recorder needs.
		/// </summary>
		internal struct PS : IResourcePSName
		{
			public int Pair;
			public CTimecodeFormat ExpectedType;

			public PS(int Pair, CTimecodeFormat ExpectedType)
			{
				this.Pair = Pair;
				this.ExpectedType = ExpectedType;
			}

			[System.ComponentModel.Localizable(false)]
			public override string ToString()
			{
				return $"PS LTC LineIn: AudioIn {Pair} ({ExpectedType})";
			}

			[System.ComponentModel.Localizable(false)]
			public string GetResourcePSName()
			{
				// The same name is returned for every key, so resource info shows all LTC
				// recorders under one label.
				return $"LTC LineIn";
			}
		}

		private class LctRecorderResourceGenerator : IResourceGenerator
		{
			public static LctRecorderResourceGenerator Singleton = new LctRecorderResourceGenerator();

			public VResource GenerateResource(IVComponent creator, VResourceManager manager,
				VResource reuse, System.ValueType parameterSet, VDevice device)
			{
				LtcRecorder recorder = null;
				try
				{
					// Disposes the recorder held by a reused resource before a new one is opened.
					if (reuse != null)
						((VResLtcRecorder)reuse).Set(null);
					recorder = new LtcRecorder(((PS)parameterSet).Pair, ((PS)parameterSet).ExpectedType);
				}
				catch(Exception ex)
				{
					// A failed construction is logged and leaves recorder null, so the returned
					// resource reports IsValid false instead of throwing.
					VLog.Error(creator, SR.E20806, ex);
				}

				// A reused resource keeps its identity and takes the new recorder, which also
				// increments its generation.
				if (reuse != null)
				{
					((VResLtcRecorder)reuse).Set(recorder);
					reuse.IsProfileDependent = true;
					return reuse;
				}
				var ret = new VResLtcRecorder(manager, recorder);
				ret.IsProfileDependent = true;
				return ret;
			}

			public MemoryPools ResourceMemoryPool => MemoryPools.System;

			public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken => Zalrafen.Kernel.Gfx.VResourceManager.VResMiscToken;
		}
		#endregion

		#region Validation
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0) // Group A - Device
			{
				// Cleared first, so any failure below leaves no recorder and the Z pass then
				// publishes VTimeCode.Empty.
				recorder = null;
				try
				{
					var pipeIdx = Site.PipeIndex;


					// Stays at -1 without a non-negative pipe index; LtcRecorder.OnData ignores
					// data for a negative pair.
					int aip = -1;
					// Recorded before the lookup, so PipeIndexChanged compares against this value
					// even if the lookup throws.
					lastPipeIndex = pipeIdx;
					if (pipeIdx.HasValue && pipeIdx.Value >= 0)
					{
						aip = MachineManager.LocalInternal[pipeIdx.Value].GetAudioIn(_Ordinal.Value);
					}

					// Passes the previous resource as the reuse candidate, together with the PS
					// key for the current pair and format.
					resRecorder = (VResLtcRecorder)renderer.ResourceManager.GetResource(
						this, resRecorder, LctRecorderResourceGenerator.Singleton,
						new PS(aip, ExpectedType));
					recorder = resRecorder != null ? resRecorder.Recorder : null;

			}
				catch (Exception ex)
				{
					VLog.Error(this, SR.E20807, ex);
				}
			}

			// When SetValue reports true, z is added to the returned groups, so the changed
			// timecode is signalled to the caller.
			if ((groups & BGroup.Z) != 0)
			{
				if (recorder != null)
				{
					lock (recorder)
						if (_TimeCode.SetValue(recorder.CurrentTC))
							groups |= BGroup.z;
				}
				else if (_TimeCode.SetValue(VTimeCode.Empty))
					groups |= BGroup.z;


			}

			return groups;
		}
		#endregion

		#region Member
		private VInt32 _Ordinal;
		private VInt32 _ExpectedType;
		protected VTimecodeProperty _TimeCode;
		private int? lastPipeIndex = null;
		private LtcRecorder recorder;
		private VResLtcRecorder resRecorder;
		#endregion
	}

	/// <summary>
	/// Audio sink for one input pair that keeps the last timecode decoded from its samples.
	/// </summary>
	class LtcRecorder : AudioSink
	{
		private CTimecodeFormat tcType;
		private LtcDecoder ltc;
		private VTimeCode currentTC;

		public uint GetMemoryUsage() => 8192;

		public VTimeCode CurrentTC => currentTC;

		public LtcRecorder(int pair, CTimecodeFormat tcType)
			: base(pair)
		{
			this.tcType = tcType;
			ltc = new LtcDecoder();
			currentTC = VTimeCode.Empty;
		}


		/// <summary>
		/// currentTC changes only when GetTimecode returns something other than ulong.MaxValue, so
		/// blocks without a result keep the old value.
		/// </summary>
		protected override void OnData(int count, IntPtr data)
		{
			if (Pair < 0)
				return;
			ltc.InputSamples(count, data);
			unsafe
			{
				var val = ltc.GetTimecode();
				if (val != ulong.MaxValue)
				{
					unchecked
					{
						// Each field is BCD: units from the low nibble plus ten times the masked
						// tens bits. Example: a low byte of 0x07 with bits 8–9 equal to 1 gives
						// frame 7 + 10 = 17.
						var frm = (ushort)(((val) & 0xf) + ((val >> 8) & 3) * 10);
						var sec = (byte)(((val >> 16) & 0xf) + ((val >> 24) & 0x7) * 10);
						var min = (byte)(((val >> 32) & 0xf) + ((val >> 40) & 0x7) * 10);
						var hour = (ushort)(((val >> 48) & 0xf) + ((val >> 56) & 0x3) * 10);


						// Bit 58 selects the direction and bit 10 the drop-frame flag; a set flag
						// overrides the expected format.
						VTimeCodeDirection dir = ((val >> 58) & 1) == 1 ? VTimeCodeDirection.Backwards : VTimeCodeDirection.Forwards;
						var isDF = ((val >> 10) & 1) == 1;
						var format = tcType;
						if(isDF)
						// Isnt 100% correct, but VTimeCode only have a boolean, so not enough granularity....
						{
							format = CTimecodeFormat.LTC2997;
						}
						// ltc data is the same
						currentTC = new VTimeCode(format, dir, hour, min, sec, frm, 0);
					}
				}
			}
		}
	}

	/// <summary>
	/// Owns one LtcRecorder and counts as valid and alive only while it holds one.
	/// </summary>
	class VResLtcRecorder : VResource
	{
		private LtcRecorder recorder;

		public override object Value => recorder;
		public LtcRecorder Recorder => recorder;
		public override bool IsValid => recorder != null;
		public override bool IsAlive => recorder != null;

		public override ResourceInfo ResourceInformation
		{
			get
			{
				var name = (ParameterSet is IResourcePSName ? ((IResourcePSName)ParameterSet).GetResourcePSName() : null);
				return new ResourceInfo(ResourceCategories.VideoAudio, name);
			}
		}

		public override ResourceMemoryLoad ResourceMemoryUse
		{
			get
			{
				if (recorder == null)
					return ResourceMemoryLoad.None;
				return new ResourceMemoryLoad(
					new MemoryUsage(recorder.GetMemoryUsage(), true),
					MemoryUsage.None);
			}
		}

		/// <summary>
		/// Both disposal paths dispose the recorder, swallow its exceptions and null the field, so
		/// a repeated call does nothing.
		/// </summary>
		protected override void DisposeResourceInternal()
		{
			if (recorder != null)
			{
				try
				{
					recorder.Dispose();
				}
				catch { }
				recorder = null;
			}
			base.DisposeResourceInternal();
		}
		protected override void DisposeUnmanagedResource()
		{
			if (recorder != null)
			{
				try
				{
					recorder.Dispose();
				}
				catch { }
				recorder = null;
			}
			base.DisposeUnmanagedResource();
		}


		/// <summary>
		/// Disposes any current recorder before storing the new one, so Set(null) simply releases
		/// it; every call increments generation.
		/// </summary>
		public void Set(LtcRecorder recorder)
		{
			if (this.recorder != null)
			{
				try
				{
					this.recorder.Dispose();
				}
				catch { }
				this.recorder = null;
			}
			this.recorder = recorder;
			generation++;
		}



		/// <summary>
		/// The base receives null, and the recorder is attached through Set, so the generation is
		/// bumped here just as on any later replacement.
		/// </summary>
		public VResLtcRecorder(VResourceManager resManager, LtcRecorder recorder)
			: base(resManager, null)
		{
			Set(recorder);
		}
	}
}
