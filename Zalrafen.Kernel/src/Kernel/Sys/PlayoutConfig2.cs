/*
 * Holds the settings for rendering playout to disk, including timing, frame counters, image size
 * and format, alpha, audio and output location, and stores them as a versioned binary record. The
 * default constructor calls Init, which reads the current project format and the output data pool,
 * so Renderer must be ready first. Deserialize also calls Init before reading, so fields missing
 * from older versions keep their defaults. FromFile/FromStream and ToFile/ToStream wrap the
 * Serialize/Deserialize pair in a formatter built with the same label on both sides.
 */
using System;
using System.Linq;
using System.Text;

using System.Runtime.Serialization;

using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Sys
{
	using Remoting2;
	using static Zalrafen.Video.VideoPipe;
	using static Zalrafen.Kernel.CModel.VCommonRemoting2;

	public class PlayoutConfig2 : IVSerializable
	{

		public SceneEventModes FireSceneEventsMode;

		public enum SceneEventModes
		{
			None = 0,
			OnPrepare = 1,
			OnStart = 2,
		}

		public TimingModes TimingMode;
		public enum TimingModes
		{
			ProjectFPS,
			CustomFPS,
		}

		/// <summary>
		/// Not copied, not set by Init and not serialized, so it keeps the default false on every
		/// path shown here.
		/// </summary>
		public bool TimelineR2D; // legacy, not used anymore


		public double CapturedTime;
		public UInt64 PrepareStartedFrame;
		public UInt64 CaptureStartedFrame;
		public UInt64 CaptureStoppedFrame;

		public bool CapturedInteraction;
		public bool CapturedRemoteCommands;

		public UInt16 FPS;
		public bool UseTimeBase1001; // real TB of frame rate, for 29.97 & 59.94

		public bool Alpha;
        public StreamInfo.AlphaOutputEnum AlphaOutput;

		public PlayoutImageFormat ImageFormat;

		public UInt32 ImageWidth;
		public UInt32 ImageHeight;

		public PlayoutInterlacing InterlaceMode;

		public bool WriteAudio;

        /// <summary>
        /// Advanced TGA-Encoder Flags (VTGA_ENCODEFLAG_XXX)
        /// </summary>
		public UInt32 EncodeFlags;

		public bool Use16Bit;

		public bool DesignerLocal;

		public string BaseFilename; // should not contain an extension
		public string OutputFolder;

		public PlayoutConfig2()
		{
			this.Init();
		}

		/// <summary>
		/// Copies every field except TimelineR2D and does not call Init, so unlike the default
		/// constructor it never touches Renderer. A null source throws NullReferenceException.
		/// </summary>
		public PlayoutConfig2(PlayoutConfig2 poc)
		{
			if (poc == null) throw new NullReferenceException("Cannot create PlayoutConfig2 from null value!");

			this.FireSceneEventsMode = poc.FireSceneEventsMode;
			this.TimingMode = poc.TimingMode;

			this.CapturedTime = poc.CapturedTime;
			this.PrepareStartedFrame = poc.PrepareStartedFrame;
			this.CaptureStartedFrame = poc.CaptureStartedFrame;
			this.CaptureStoppedFrame = poc.CaptureStoppedFrame;

			this.CapturedInteraction = poc.CapturedInteraction;
			this.CapturedRemoteCommands = poc.CapturedRemoteCommands;

			this.FPS = poc.FPS;
			this.UseTimeBase1001 = poc.UseTimeBase1001;

			this.Alpha = poc.Alpha;
			this.AlphaOutput = poc.AlphaOutput;

			this.ImageFormat = poc.ImageFormat;
			this.ImageWidth = poc.ImageWidth;
			this.ImageHeight = poc.ImageHeight;
			this.InterlaceMode = poc.InterlaceMode;

			this.WriteAudio = poc.WriteAudio;

			this.BaseFilename = poc.BaseFilename;
			this.OutputFolder = poc.OutputFolder;

			this.EncodeFlags = poc.EncodeFlags;
			this.Use16Bit = poc.Use16Bit;
			this.DesignerLocal = poc.DesignerLocal;
		}


		#region Init

		private void Init()
		{
			this.FireSceneEventsMode = SceneEventModes.OnStart;
			this.TimingMode = TimingModes.ProjectFPS;

			this.CapturedTime = 0;
			this.PrepareStartedFrame = 0;
			this.CaptureStartedFrame = 0;
			this.CaptureStoppedFrame = 0;

			this.CapturedInteraction = false;
			this.CapturedRemoteCommands = false;

			this.FPS = 30;
			this.UseTimeBase1001 = false;

			this.Alpha = true;
			this.AlphaOutput = StreamInfo.AlphaOutputEnum.Combined;

			this.ImageFormat = PlayoutImageFormat.TGA;
			this.InterlaceMode = PlayoutInterlacing.Progressive;

			// The default size comes from the loaded project's format, so the config starts at the
			// project's resolution until it is overridden or deserialized.
			this.ImageWidth = (UInt32)Renderer.ProjectFile.Config.Format.Width;
			this.ImageHeight = (UInt32)Renderer.ProjectFile.Config.Format.Height;


			this.WriteAudio = false;

			this.EncodeFlags = 0;
			this.Use16Bit = false;

			this.BaseFilename = "Zalrafen";
			// Defaults to the local file system path of a "RenderToDisk" location in the Output2
			// data pool.
			this.OutputFolder = Renderer.UriManager.GetLocalFSPathUnchecked(UriEx.FromDataPool(DataPoolEx.Output2,"RenderToDisk"));
		}

		#endregion


		#region "Serialization"

		/// <summary>
		/// The write order here is the binary layout and must match Deserialize read for read.
		/// Later fields are appended at the end with a version bump: AlphaOutput came with 5,
		/// EncodeFlags and Use16Bit with 6. PrepareStartedFrame sits after OutputFolder, away from
		/// the other frame counters, and enums are written as Int32.
		/// </summary>
		void IVSerializable.Serialize(ISerializer serializer, StreamingContext context)
		{
			// Must be raised together with the ReadVersion argument and the version checks in
			// Deserialize whenever a field is appended.
			serializer.WriteVersion(6);

			serializer.Write((Int32)this.FireSceneEventsMode);

			serializer.Write(this.CapturedTime);
			serializer.Write(this.CaptureStartedFrame);
			serializer.Write(this.CaptureStoppedFrame);

			serializer.Write(this.CapturedInteraction);
			serializer.Write(this.CapturedRemoteCommands);

			serializer.Write(this.FPS);
			serializer.Write(this.UseTimeBase1001);

			serializer.Write(this.Alpha);

			serializer.Write((Int32)this.ImageFormat);

			serializer.Write(this.BaseFilename);
			serializer.Write(this.OutputFolder);

			serializer.Write(this.PrepareStartedFrame);

			serializer.Write((Int32)this.TimingMode);

			serializer.Write(this.ImageWidth);
			serializer.Write(this.ImageHeight);

			serializer.Write((Int32)this.InterlaceMode);

			serializer.Write(this.WriteAudio);

            serializer.Write((Int32)this.AlphaOutput);

			serializer.Write(this.EncodeFlags);
			serializer.Write(this.Use16Bit);
		}

		void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			// Resets every field to its default, so anything an older stream lacks ends up at the
			// same values a new instance would have.
			this.Init();

			// ver is the version stored in the stream. Only the trailing fields depend on it;
			// everything up to WriteAudio is read the same way for every version.
			var ver = deserializer.ReadVersion(6);

			this.FireSceneEventsMode = (SceneEventModes)deserializer.ReadInt32();

			this.CapturedTime = deserializer.ReadDouble();
			this.CaptureStartedFrame = deserializer.ReadUInt64();
			this.CaptureStoppedFrame = deserializer.ReadUInt64();

			this.CapturedInteraction = deserializer.ReadBoolean();
			this.CapturedRemoteCommands = deserializer.ReadBoolean();

			this.FPS = deserializer.ReadUInt16();
			this.UseTimeBase1001 = deserializer.ReadBoolean();

			this.Alpha = deserializer.ReadBoolean();
			this.ImageFormat = (PlayoutImageFormat)deserializer.ReadInt32();


			this.BaseFilename = deserializer.ReadString();
			this.OutputFolder = deserializer.ReadString();

			this.PrepareStartedFrame = deserializer.ReadUInt64();

			this.TimingMode = (TimingModes)deserializer.ReadInt32();

			this.ImageWidth = deserializer.ReadUInt32();
			this.ImageHeight = deserializer.ReadUInt32();

			this.InterlaceMode = (PlayoutInterlacing)deserializer.ReadInt32();

			this.WriteAudio = deserializer.ReadBoolean();

            // Streams written before version 5 end after WriteAudio. Combined matches the default
            // Init sets.
            if (ver >= 5)
            {
                this.AlphaOutput = (StreamInfo.AlphaOutputEnum)deserializer.ReadInt32(); 
            }
            else
            {
                this.AlphaOutput = StreamInfo.AlphaOutputEnum.Combined;
            }


			// Before version 6 the record ends here. The zero flags and false Use16Bit match
			// Init's defaults.
			if (ver >= 6)
			{
				this.EncodeFlags = deserializer.ReadUInt32();
				this.Use16Bit = deserializer.ReadBoolean();
			}
			else
			{
				this.EncodeFlags = 0;
				this.Use16Bit = false;
			}
		}


		#endregion

		#region Serialization Helpers

		/// <summary>
		/// The file is opened read-only and disposed after reading. Because of the `as` cast in
		/// FromStream, a stream holding some other type yields null instead of throwing.
		/// </summary>
		public static PlayoutConfig2 FromFile(string path)
		{
			using (var fs = System.IO.File.OpenRead(path))
			{
				return FromStream(fs);
			}
		}

		public static PlayoutConfig2 FromStream(System.IO.Stream stream)
		{
			// The label must match the one ToStream uses, "R2D Config".
			var bf = new VBinaryFormatter("R2D Config");
			return bf.Deserialize(stream) as PlayoutConfig2;
		}

		/// <summary>
		/// File.Create overwrites any existing file at path.
		/// </summary>
		public void ToFile(string path)
		{
			using (var fs = System.IO.File.Create(path))
			{
				this.ToStream(fs);
			}
		}

		public void ToStream(System.IO.Stream stream)
		{
			var bf = new VBinaryFormatter("R2D Config");
			bf.Serialize(stream, this);
		}

		#endregion
	}
}
