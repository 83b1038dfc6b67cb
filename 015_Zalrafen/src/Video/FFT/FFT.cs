/*
 * Reads audio from an input device taken from the active hardware profile and turns it into
 * sixteen smoothed band levels plus a volume level that other nodes can bind to. The Settings pass
 * gets a recorder resource for the chosen driver and channel mode and subscribes to its Data
 * event. Each event reduces the recorder's samples into the bands array, stores the volume and
 * bumps a counter. The Generate pass compares that counter with the last value it saw, then scales
 * each band, averages it over recent updates and flags the outputs. The event handler and the
 * Generate pass share these fields under a lock on the component, and VResRecorder disposes the
 * recorder whenever it is replaced or released.
 */
using System;

using Zalrafen.Kernel;
using Zalrafen.Kernel.En;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Math;
using Zalrafen.Kernel.Shapers;
using Zalrafen.Kernel.IO;

using System.Xml.Serialization;
using System.ComponentModel;

using D3D = Microsoft.DirectX.Direct3D;


namespace Zalrafen.Video.FFT
{
	[ClassIconAttribute("Icons.FFT.png", "Zalrafen.Nodes.Design") ]
	[ CategoryAttribute("Sound") ]
	[SortAttribute(40)]
	[VToolBoxItemAttribute("FFT Audio Analysis", "", "Icons.FFT.png", "Zalrafen.Nodes.Design")]
	public class FFT : VComponent, IValueGenerator
	{
		#region Inputs

		/// <summary>
		/// Settings-group inputs. When Active is false the Generate pass leaves the outputs at
		/// their last values, while the recorder stays subscribed.
		/// </summary>
		protected VBoolean _Active;
		private VInt32 _Ordinal;
		private VInt32 _Channels;
		private VInt32 _Softness;

		private VSingle _Band00;
		private VSingle _Band01;
		private VSingle _Band02;
		private VSingle _Band03;
		private VSingle _Band04;
		private VSingle _Band05;
		private VSingle _Band06;
		private VSingle _Band07;
		private VSingle _Band08;
		private VSingle _Band09;
		private VSingle _Band10;
		private VSingle _Band11;
		private VSingle _Band12;
		private VSingle _Band13;
		private VSingle _Band14;
		private VSingle _Band15;

		private VSingle _Volume;
		
		
		/// <summary>
		/// These are the groups ValidateComponent2 handles: Settings rebinds the recorder, Render
		/// rebuilds the smoothing, and Generate publishes new band values.
		/// </summary>
		protected override BGroup InputGroups { get { return BGroup.Render | BGroup.Settings | BGroup.Generate; } }

		[CategoryAttribute("Device")]
		[DefaultValueAttribute(true)]
		public bool Active { get { return _Active.Value; } set { _Active.SetValue(value); } }

		[CategoryAttribute("Device")]
		[VProfile(HardwareSetType.AudioIn)]
		[MinMaxAttribute(0)]
		[DefaultValueAttribute(0)]
		public int Ordinal { get { return _Ordinal.Value; } set { _Ordinal.SetValue(value); } }

		[CategoryAttribute("Device")]
		[DefaultValueAttribute(RecorderChannels.LeftRight)]
		public RecorderChannels Channels { get { return (RecorderChannels)_Channels.Value; } set { _Channels.SetValue((int)value); } }


		/// <summary>
		/// Softness is the number of past updates each output is averaged over; 0 passes raw values
		/// through.
		/// </summary>
		[CategoryAttribute("Interpolation")]
		[DefaultValueAttribute(0)]
		[MinMaxAttribute(0, 10)]
		public int Softness { get { return _Softness.Value; } set { _Softness.SetValue(value); } }


		/// <summary>
		/// Band outputs are written only by the Generate pass. They are bindable for reading only.
		/// </summary>
		[CategoryAttribute("Bands")]
		[VBindable(VBindableSupport.Read)] 
		public float Band00 { get { return _Band00.Value; } }
		
		[CategoryAttribute("Bands")]
		[VBindable(VBindableSupport.Read)] 
		public float Band01 { get { return _Band01.Value; } }

		[CategoryAttribute("Bands")]
		[VBindable(VBindableSupport.Read)] 
		public float Band02 { get { return _Band02.Value; } }

		[CategoryAttribute("Bands")]
		[VBindable(VBindableSupport.Read)] 
		public float Band03 { get { return _Band03.Value; } }

		[CategoryAttribute("Bands")]
		[VBindable(VBindableSupport.Read)] 
		public float Band04 { get { return _Band04.Value; } }

		[CategoryAttribute("Bands")]
		[VBindable(VBindableSupport.Read)] 
		public float Band05 { get { return _Band05.Value; } }

		[CategoryAttribute("Bands")]
		[VBindable(VBindableSupport.Read)] 
		public float Band06 { get { return _Band06.Value; } }

		[CategoryAttribute("Bands")]
		[VBindable(VBindableSupport.Read)] 
		public float Band07 { get { return _Band07.Value; } }

		[CategoryAttribute("Bands")]
		[VBindable(VBindableSupport.Read)] 
		public float Band08 { get { return _Band08.Value; } }

		[CategoryAttribute("Bands")]
		[VBindable(VBindableSupport.Read)] 
		public float Band09 { get { return _Band09.Value; } }
		[CategoryAttribute("Bands")]
		[VBindable(VBindableSupport.Read)] 
		public float Band10 { get { return _Band10.Value; } }

		[CategoryAttribute("Bands")]
		[VBindable(VBindableSupport.Read)] 
		public float Band11 { get { return _Band11.Value; } }

		[CategoryAttribute("Bands")]
		[VBindable(VBindableSupport.Read)] 
		public float Band12 { get { return _Band12.Value; } }

		[CategoryAttribute("Bands")]
		[VBindable(VBindableSupport.Read)] 
		public float Band13 { get { return _Band13.Value; } }

		[CategoryAttribute("Bands")]
		[VBindable(VBindableSupport.Read)] 
		public float Band14 { get { return _Band14.Value; } }

		[CategoryAttribute("Bands")]
		[VBindable(VBindableSupport.Read)] 
		public float Band15 { get { return _Band15.Value; } }

		[CategoryAttribute("Volume")]
		[VBindable(VBindableSupport.Read)] 
		public float Volume { get { return _Volume.Value; } }


		#endregion



		/// <summary>
		/// Each value is registered in the group whose pass reacts to it, so a change to Ordinal or
		/// Channels triggers the Settings pass and a change to Softness triggers the Render pass.
		/// </summary>
		public FFT(VSite site, string name) 
			: base(site, name)
		{
			_Ordinal = new VInt32(BGroup.Settings, this, 0);
			_Channels = new VInt32(BGroup.Settings, this, 0);
			_Active = new VBoolean(BGroup.Settings, this, true);
			_Softness = new VInt32(BGroup.Render, this, 0);
			_Band00 = new VSingle(BGroup.OutputRender, this, 0);
			_Band01 = new VSingle(BGroup.OutputRender, this, 0);
			_Band02 = new VSingle(BGroup.OutputRender, this, 0);
			_Band03 = new VSingle(BGroup.OutputRender, this, 0);
			_Band04 = new VSingle(BGroup.OutputRender, this, 0);
			_Band05 = new VSingle(BGroup.OutputRender, this, 0);
			_Band06 = new VSingle(BGroup.OutputRender, this, 0);
			_Band07 = new VSingle(BGroup.OutputRender, this, 0);
			_Band08 = new VSingle(BGroup.OutputRender, this, 0);
			_Band09 = new VSingle(BGroup.OutputRender, this, 0);
			_Band10 = new VSingle(BGroup.OutputRender, this, 0);
			_Band11 = new VSingle(BGroup.OutputRender, this, 0);
			_Band12 = new VSingle(BGroup.OutputRender, this, 0);
			_Band13 = new VSingle(BGroup.OutputRender, this, 0);
			_Band14 = new VSingle(BGroup.OutputRender, this, 0);
			_Band15 = new VSingle(BGroup.OutputRender, this, 0);
			_Volume = new VSingle(BGroup.OutputRender, this, 0);
		}

		/// <summary>
		/// Deserialize reads the fields back in exactly this order. A field added later must be
		/// appended at the end and the version raised.
		/// </summary>
		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context) 
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(3);

			serializer.Write(_Ordinal);
			serializer.Write(_Softness);

			serializer.Write(_Band00);
			serializer.Write(_Band01);
			serializer.Write(_Band02);
			serializer.Write(_Band03);
			serializer.Write(_Band04);
			serializer.Write(_Band05);
			serializer.Write(_Band06);
			serializer.Write(_Band07);
			serializer.Write(_Band08);
			serializer.Write(_Band09);
			serializer.Write(_Band10);
			serializer.Write(_Band11);
			serializer.Write(_Band12);
			serializer.Write(_Band13);
			serializer.Write(_Band14);
			serializer.Write(_Band15);

			serializer.Write(_Volume);

			serializer.Write(_Channels);

			serializer.Write(_Active);

		}

		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context) 
		{
			base.Deserialize(deserializer, context);
			// V is the stored format version: version 1 ends after Volume, version 2 adds
			// Channels, and version 3 adds Active.
			byte V = deserializer.ReadVersion(3);
			
			_Ordinal = (VInt32)deserializer.ReadObject();
			_Softness = (VInt32)deserializer.ReadObject();

			_Band00 = (VSingle)deserializer.ReadObject();
			_Band01 = (VSingle)deserializer.ReadObject();
			_Band02 = (VSingle)deserializer.ReadObject();
			_Band03 = (VSingle)deserializer.ReadObject();
			_Band04 = (VSingle)deserializer.ReadObject();
			_Band05 = (VSingle)deserializer.ReadObject();
			_Band06 = (VSingle)deserializer.ReadObject();
			_Band07 = (VSingle)deserializer.ReadObject();
			_Band08 = (VSingle)deserializer.ReadObject();
			_Band09 = (VSingle)deserializer.ReadObject();
			_Band10 = (VSingle)deserializer.ReadObject();
			_Band11 = (VSingle)deserializer.ReadObject();
			_Band12 = (VSingle)deserializer.ReadObject();
			_Band13 = (VSingle)deserializer.ReadObject();
			_Band14 = (VSingle)deserializer.ReadObject();
			_Band15 = (VSingle)deserializer.ReadObject();

			_Volume = (VSingle)deserializer.ReadObject();

			if (V >= 2)
			{
				// For version 1 data _Channels stays null here, and OnDeserialization fills it in.
				_Channels = (VInt32)deserializer.ReadObject();
			}

			if (V >= 3)
			{
				_Active = (VBoolean)deserializer.ReadObject();
			}
			else
			{
				// Older data had no Active flag, so it defaults to true, matching the constructor.
				_Active = new VBoolean(BGroup.Settings, this, true);
			}

		}

		/// <summary>
		/// Creates the default Channels value before the base handler runs, for data saved before
		/// Channels was stored.
		/// </summary>
		protected override void OnDeserialization(object sender)
		{
			if (_Channels == null)
			{
				_Channels = new VInt32(BGroup.Settings, this, 0);
			}
			base.OnDeserialization(sender);
		}

		/// <summary>
		/// Handles each requested group in turn and returns the groups, with OutputRender added
		/// when new band values were published.
		/// </summary>
		protected override BGroup ValidateComponent2(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, BGroup groups)
		{
			
			if ((groups & BGroup.Settings) != 0)
			{
				Recorder newRecorder = null;
				try
				{
					if (Zalrafen.Kernel.Sys.ActiveProfile.Profile != null)
					{
						IProfile_AudioInput vn = (Zalrafen.Kernel.Sys.ActiveProfile.Profile[HardwareSetType.AudioIn] as IProfile_AudioInput);
						if (vn != null)
						{
							// The driver GUID for the selected ordinal and the channel mode form
							// the parameter set handed to RecorderResourceGenerator. Passing the
							// current resRecorder lets the manager hand it back for reuse.
							resRecorder = (VResRecorder)renderer.ResourceManager.GetResource(this, this.resRecorder, RecorderResourceGenerator.Singleton, new PS(vn.GetDriverGuid(_Ordinal.Value), Channels));
							newRecorder = resRecorder == null ? null : resRecorder.Recorder;
						}
					}
				}
				catch (Exception ex)
				{
					// If getting the resource fails, newRecorder stays null, and the block below
					// then detaches from any current recorder.
					VLog.Error("FFT", "Error creating FFT analysis", ex);
				}


				// Swapping recorders under the same lock as recorder_Data stops a late event from
				// the old recorder from writing into freshly reset state.
				lock (this)
				{
					if (newRecorder != recorder)
					{
						// Reset runs only when the recorder changes. It drops the bands buffer so
						// it is sized again from the new recorder's first data.
						ResetParams();

						if (recorder != null)
						{
							recorder.Data -= recorder_Data;
						}

						recorder = newRecorder;

						if (recorder != null)
						{
							recorder.Data += recorder_Data;
						}
					}
				}
			}

			if ((groups & BGroup.Render) != 0) 
			{
				int s = _Softness.Value;
				// Clamped to 0..100, the same range Softener enforces.
				if (s < 0) { s = 0; }
				else if (s > 100) { s = 100; }
				if (s != softness)
				{
					softness = s;
					// Clearing the softeners makes the Generate pass rebuild them at the new
					// length, which discards their history.
					softeners = null;
				}
			}
			
			if ((groups & BGroup.Generate) != 0 && _Active.Value)
			{
				lock (this)
				{
					// dataCount changes only in recorder_Data, so this skips frames with no new
					// audio. Comparing with != still works after the uint wraps.
					if (dataCount != lastDataCount)
					{
						lastDataCount = dataCount;
						// Until at least 16 bands have arrived, the outputs keep their old values.
						if (bandsCount >= 16)
						{
							if (softeners == null)
							{
								softeners = new Softener[16];
								for (int i =0; i<16;i++)
								{
									softeners[i] = new Softener(softness);
								}

								volumeSoftener = new Softener(softness);
							}

							// Band 0 is divided by 20000 and the others by 10000. For example, a
							// raw value of 5000 gives 0.25 for band 0 and 0.5 for band 1, before
							// averaging.
							_Band00.Value = softeners[0].NewValue(bands[0] / 20000f);
							_Band01.Value = softeners[1].NewValue(bands[1] / 10000f);
							_Band02.Value = softeners[2].NewValue(bands[2] / 10000f);
							_Band03.Value = softeners[3].NewValue(bands[3] / 10000f);
							_Band04.Value = softeners[4].NewValue(bands[4] / 10000f);
							_Band05.Value = softeners[5].NewValue(bands[5] / 10000f);
							_Band06.Value = softeners[6].NewValue(bands[6] / 10000f);
							_Band07.Value = softeners[7].NewValue(bands[7] / 10000f);
							_Band08.Value = softeners[8].NewValue(bands[8] / 10000f);
							_Band09.Value = softeners[9].NewValue(bands[9] / 10000f);
							_Band10.Value = softeners[10].NewValue(bands[10] / 10000f);
							_Band11.Value = softeners[11].NewValue(bands[11] / 10000f);
							_Band12.Value = softeners[12].NewValue(bands[12] / 10000f);
							_Band13.Value = softeners[13].NewValue(bands[13] / 10000f);
							_Band14.Value = softeners[14].NewValue(bands[14] / 10000f);
							_Band15.Value = softeners[15].NewValue(bands[15] / 10000f);

							// The recorder's volume is multiplied by 100 and averaged like the
							// bands.
							_Volume.Value = volumeSoftener.NewValue(volume * 100);
						}
						// Set whenever a new data count is seen, even if there are too few bands
						// to publish.
						groups |= BGroup.OutputRender;
					}
				}

			}

			return groups;
		}
 

		/// <summary>
		/// Parameter set for the recorder resource. GenerateResource casts it back to read the
		/// driver and channel mode.
		/// </summary>
		private struct PS
		{
			public Guid DriverGuid;
			public RecorderChannels Channels; 
			public PS(Guid DriverGuid, RecorderChannels Channels)
			{
				this.DriverGuid = DriverGuid;
				this.Channels = Channels;
			}
			public override string ToString()
			{
				return String.Format("PS FFT: AudioIn Driver {0} {1}", DriverGuid, Channels);
			}
		}

		/// <summary>
		/// Builds or refills the recorder resource. It always returns a VResRecorder, which holds a
		/// null recorder and reports IsValid false when construction throws.
		/// </summary>
		private class RecorderResourceGenerator : IResourceGenerator
		{

			public static RecorderResourceGenerator Singleton = new RecorderResourceGenerator();

			public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
			{
				Recorder r = null;
				try 
				{ 
					// Disposes the recorder the reused resource holds before opening a new one on
					// that driver.
					if (reuse != null) { ((VResRecorder)reuse).Set(null); }
					r = new Recorder(((PS)parameterSet).DriverGuid, ((PS)parameterSet).Channels); 
				}
				catch (Exception ex)
				{
					VLog.Error("FFT", "Error creating FFT analysis", ex);
				}

				if (reuse != null)
				{
					((VResRecorder)reuse).Set(r);
					reuse.IsProfileDependent = true;
					return reuse;
				}
				else
				{
					VResRecorder vrm = new VResRecorder(manager, r);
					vrm.IsProfileDependent = true;
					return vrm;
				}
			}

		}

		/// <summary>
		/// Last dataCount consumed by the Generate pass. It is compared there, under the lock, with
		/// dataCount.
		/// </summary>
		private uint lastDataCount = 0;

		/// <summary>
		/// data is the buffer passed back to GetData on each event. bands holds every 8th element
		/// of the reduced data, and bandsCount is its length. dataCount is incremented once per
		/// handled event.
		/// </summary>
		private float[] data = null;
		private float[] bands = null;
		private int bandsCount = 0;
		private float volume = 0f;
		private uint dataCount = 0;


		private Recorder recorder;
		private VResRecorder resRecorder;

		private int softness = 0;
		private Softener[] softeners = null;

		private Softener volumeSoftener = null;

		/// <summary>
		/// Moving average over the last length inputs. The shifter array has length+1 slots: slots
		/// 0..length-1 hold the recent inputs, newest first, and the last slot holds the result.
		/// </summary>
		private class Softener
		{
			private int length = 0;
			private float[] shifter = null;

			public Softener(int length)
			{
				if (length < 0) { length = 0; }
				else if (length > 100) { length = 100; }
				this.length = length;
				shifter = new float[length + 1];
			}

			/// <summary>
			/// With length 0 the input is returned unchanged. With length 3 and inputs 3, 6, 9 the
			/// results are 1, 3 and 6, because the window starts filled with zeros.
			/// </summary>
			public float NewValue(float value)
			{
				if (length > 0)
				{
					for (int i = length; i > 0; i--)
					{
						shifter[i] = shifter[i - 1];
					}
				}
				shifter[0] = value;

				if (length > 0)
				{
					float sum = 0;
					for (int i = 0; i < length; i++)
					{
						sum += shifter[i];
					}
					// The average overwrites the value shifted into the last slot, since only
					// length inputs are kept.
					shifter[length] = sum / length;
				}
				return shifter[length];
			}
		}

		/// <summary>
		/// Called under the lock when the recorder changes. lastDataCount is left as it is.
		/// </summary>
		private void ResetParams()
		{
			softeners = null;
			data = null;
			bands = null;
			bandsCount = 0;
			volume = 0f;
			dataCount = 0;
		}

		void recorder_Data(object sender, EventArgs e)
		{
			lock (this)
			{
			// Events from a recorder that has already been replaced are ignored.
			if (sender == recorder)
			{
				data = recorder.GetData(data);

				if (bands == null)
				{
					// Fixed by the first buffer: 1024 samples give 1024 / 4 / 8 = 32 bands. The
					// count is not recomputed until ResetParams clears bands.
					bandsCount = data.Length / 4 / 8;
					bands = new float[bandsCount];
				}

				// Shorten is applied to the first quarter of the buffer with a step of 8, and
				// every 8th element is then read out as one band.
				Recorder.Shorten(data, data.Length / 4, 8);

				for (int i = 0; i < bandsCount; i++)
				{
					bands[i] = data[i * 8];
				}

				volume = recorder.Volume;

				// bands, volume and the counter are all written under the same lock that the
				// Generate pass holds while reading them.
				dataCount++;
			}
			}
		}
	}


	/// <summary>
	/// Resource wrapper that owns one Recorder. Both IsValid and IsAlive report whether a recorder
	/// is present.
	/// </summary>
	class VResRecorder : VResource
	{
		private Recorder recorder;

		public override object Value { get { return recorder; } }

		public Recorder Recorder { get { return recorder; } }

		public override bool IsValid { get { return recorder != null; } }

		public override bool IsAlive { get { return recorder != null; } }

		/// <summary>
		/// Both dispose paths release the recorder and ignore errors from its Dispose, so the base
		/// cleanup still runs.
		/// </summary>
		protected override void DisposeResource()
		{
			if (recorder != null)
			{
				try { recorder.Dispose(); } catch { }
				recorder = null;
			}
			base.DisposeResource();
		}

		protected override void DisposeUnmanagedResource()
		{
			if (recorder != null)
			{
				try { recorder.Dispose(); } catch { }
				recorder = null;
			}
			base.DisposeUnmanagedResource();
		}


		/// <summary>
		/// Disposes the recorder currently held before taking the new one. Set(null) therefore just
		/// releases the device.
		/// </summary>
		public void Set(Recorder recorder)
		{
			if (this.recorder != null)
			{
				try { this.recorder.Dispose(); } catch { }
				this.recorder = null;
			}

			this.recorder = recorder;
		}

		public VResRecorder(VResourceManager resManager, Recorder recorder)
			: base(resManager, null, typeof(Recorder))
		{
			Set(recorder);
		}
	}



}
